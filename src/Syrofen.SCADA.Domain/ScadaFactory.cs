using System;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// Creates the signals and signal values of the SCADA domain.
    /// </summary>
    public class ScadaFactory
    {
        /// <summary>
        /// Only static creation methods, so there are no instances.
        /// </summary>
        private ScadaFactory()
        { }

        public static ScadaSignal NewScadaSignal(string tableName, string signalName)
        {
            return new ScadaSignal(tableName, signalName);
        }

        public static ISignalValue NewSignalValue(object value, DateTime timeStamp, SignalValueQuality quality)
        {
            return new SignalValue(value, timeStamp, quality);
        }
    }
}
