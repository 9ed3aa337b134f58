using System;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// A value of a signal at a point in time.
    /// </summary>
    public class SignalValue : ISignalValue
    {
        /// <summary>
        /// Stands for a signal that has no value.
        /// </summary>
        public static readonly SignalValue None = new SignalValue(null, DateTime.MinValue, SignalValueQuality.Bad);

        private object m_value;
        private DateTime m_timeStamp;
        private SignalValueQuality m_quality;

        /// <summary>
        /// Constructor
        /// </summary>
        public SignalValue(object value, DateTime timeStamp, SignalValueQuality quality)
        {
            m_value = value;
            m_timeStamp = timeStamp;
            m_quality = quality;
        }

        public object Value
        {
            get { return m_value; }
        }

        public DateTime TimeStamp
        {
            get { return m_timeStamp; }
        }

        public SignalValueQuality Quality
        {
            get { return m_quality; }
        }
    }
}
