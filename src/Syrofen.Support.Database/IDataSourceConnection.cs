using Syrofen.SCADA.Domain;
using Syrofen.Support.User;

namespace Syrofen.Support.Database
{
    /// <summary>
    /// A connection of a data source to the system that holds its data.
    /// </summary>
    public interface IDataSourceConnection
    {
        /// <summary>
        /// True while the connection is open.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Opens the connection; true when it is open afterwards.
        /// </summary>
        bool Open(IMessageHandler messageHandler);

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Tells whether the connection can be opened with its properties.
        /// </summary>
        TestConnectionResult TestConnection(IMessageHandler messageHandler);
    }
}
