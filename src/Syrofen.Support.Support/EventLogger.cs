using System;

namespace Syrofen.Support.Support
{
    /// <summary>
    /// Logs the events of the application to the standard error stream.
    /// </summary>
    public class EventLogger
    {
        private static readonly EventLogger s_instance = new EventLogger();

        private EventLogger()
        { }

        /// <summary>
        /// The logger of the application.
        /// </summary>
        public static EventLogger Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Logs a line that tells what the code is doing.
        /// </summary>
        public void LogDebugEvent(string message, EventDetailsType detailsType)
        {
            Write(detailsType.ToString(), message);
        }

        /// <summary>
        /// Logs an event.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="isError">True for an error, false for information.</param>
        /// <param name="includeException">True to log the exception's details after the message.</param>
        /// <param name="exception">The exception behind the event, or null.</param>
        public void LogEvent(string message, bool isError, bool includeException, Exception exception)
        {
            if (includeException && exception != null)
            {
                message += Environment.NewLine + exception;
            }
            Write(isError ? "Error" : "Information", message);
        }

        private void Write(string kind, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + kind + ": " + message);
        }
    }
}
