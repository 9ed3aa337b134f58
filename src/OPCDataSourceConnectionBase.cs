using System;
using Syrofen.Support.Database;
using Syrofen.Support.Support;
using Syrofen.Support.User;

namespace Syrofen.SCADA.Domain.OPC
{
    /// <summary>
    /// Base of the connections to OPC servers: opens, closes and tests through the Impl methods
    /// that the connections override, and reports errors.
    /// </summary>
    public abstract class OPCDataSourceConnectionBase : IDataSourceConnection
    {
        /// <summary>
        /// The rate, in milliseconds, at which the server updates the groups of the connection.
        /// </summary>
        protected const int OPCUpdateRate = 1000;

        /// <summary>
        /// Opens the connection; true when it is open afterwards.
        /// </summary>
        public bool Open(IMessageHandler messageHandler)
        {
            bool wasOpened;
            return OpenImpl(messageHandler, out wasOpened);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Close()
        {
            CloseImpl();
        }

        /// <summary>
        /// Checks the connection properties, then opens the connection and closes it again when
        /// this call opened it.
        /// </summary>
        public TestConnectionResult TestConnection(IMessageHandler messageHandler)
        {
            TestConnectionResult result = TestConnectionPreValidation(messageHandler);
            if (result != TestConnectionResult.Success)
            {
                return result;
            }
            bool wasOpened;
            if (!OpenImpl(messageHandler, out wasOpened))
            {
                return TestConnectionResult.Failed;
            }
            if (wasOpened)
            {
                CloseImpl();
            }
            return TestConnectionResult.Success;
        }

        /// <summary>
        /// True while the connection is open.
        /// </summary>
        public abstract bool IsOpen { get; }

        /// <summary>
        /// Opens nothing itself: false when the connection is already open, so that the
        /// connection does not open it again.
        /// </summary>
        /// <param name="messageHandler"></param>
        /// <param name="wasOpened">True when this call opened the connection.</param>
        protected virtual bool OpenImpl(IMessageHandler messageHandler, out bool wasOpened)
        {
            wasOpened = false;
            return !IsOpen;
        }

        /// <summary>
        /// Runs before the connection opens; false stops the opening.
        /// </summary>
        protected virtual bool BeforeOpenImpl()
        {
            return true;
        }

        /// <summary>
        /// Runs after the connection has opened.
        /// </summary>
        protected virtual void AfterOpenImpl()
        { }

        protected virtual void CloseImpl()
        { }

        /// <summary>
        /// Checks the connection properties before a test opens the connection.
        /// </summary>
        protected virtual TestConnectionResult TestConnectionPreValidation(IMessageHandler messageHandler)
        {
            return TestConnectionResult.Success;
        }

        /// <summary>
        /// Logs the error and shows it on the message handler when one is given.
        /// </summary>
        protected void HandleError(string message, IMessageHandler messageHandler)
        {
            EventLogger.Instance.LogEvent(message, true, false, null);
            if (messageHandler != null)
            {
                messageHandler.ShowWarning(message);
            }
        }

        /// <summary>
        /// Logs the exception and shows its message on the message handler when one is given.
        /// </summary>
        protected void HandleError(Exception ex, IMessageHandler messageHandler)
        {
            EventLogger.Instance.LogEvent(ex.Message, true, true, ex);
            if (messageHandler != null)
            {
                messageHandler.ShowWarning(ex.Message);
            }
        }

        /// <summary>
        /// Logs the information and shows it on the message handler when one is given.
        /// </summary>
        protected void HandleInformation(string message, IMessageHandler messageHandler)
        {
            EventLogger.Instance.LogEvent(message, false, false, null);
            if (messageHandler != null)
            {
                messageHandler.ShowInformation(message);
            }
        }
    }
}
