namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// How far a signal value can be trusted.
    /// </summary>
    public enum SignalValueQuality
    {
        Good,
        Uncertain,
        Bad
    }
}
