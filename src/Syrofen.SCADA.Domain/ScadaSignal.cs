namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// A signal of a data source.
    /// </summary>
    public class ScadaSignal
    {
        private string m_tableName;
        private string m_signalName;

        /// <summary>
        /// Constructor
        /// </summary>
        public ScadaSignal(string tableName, string signalName)
        {
            m_tableName = tableName;
            m_signalName = signalName;
        }

        /// <summary>
        /// The table that holds the signal.
        /// </summary>
        public string TableName
        {
            get { return m_tableName; }
        }

        /// <summary>
        /// The name of the signal in its data source.
        /// </summary>
        public string SignalName
        {
            get { return m_signalName; }
        }
    }
}
