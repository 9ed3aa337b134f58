using System;

namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// A value of a signal at a point in time.
    /// </summary>
    public interface ISignalValue
    {
        /// <summary>
        /// The value, null for none.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// When the value was taken.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// How far the value can be trusted.
        /// </summary>
        SignalValueQuality Quality { get; }
    }
}
