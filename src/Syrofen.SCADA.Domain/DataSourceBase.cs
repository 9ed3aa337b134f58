using System;
using System.Collections.Generic;
using Syrofen.Support.Database;
using Syrofen.Support.Support;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// A source of SCADA signals and their values, reached through a connection.
    /// </summary>
    public abstract class DataSourceBase
    {
        private IDataSourceConnection m_connection;

        /// <summary>
        /// Constructor
        /// </summary>
        protected DataSourceBase(IDataSourceConnection connection)
        {
            m_connection = connection;
        }

        /// <summary>
        /// The connection that the signals are read and written through.
        /// </summary>
        public IDataSourceConnection Connection
        {
            get { return m_connection; }
        }

        /// <summary>
        /// The table that holds the signals.
        /// </summary>
        public abstract string TableName { get; set; }

        /// <summary>
        /// The signals that the source holds.
        /// </summary>
        public abstract IEnumerable<ScadaSignal> GetAvailableSignals();

        /// <summary> Read signal data. </summary>
        public abstract IEnumerable<ISignalValue> ReadSignalValues(string signalName,
            DateTime fromDateTime, DateTime toDateTime);

        /// <summary> Read signal data, for realtime automation when isRealtime is true. </summary>
        protected abstract IEnumerable<ISignalValue> ReadSignalValues(string signalName,
            DateTime fromDateTime, DateTime toDateTime, bool isRealtime);

        /// <summary>
        /// Logs an error of the data source.
        /// </summary>
        protected void HandleError(string message)
        {
            EventLogger.Instance.LogEvent(message, true, false, null);
        }
    }
}
