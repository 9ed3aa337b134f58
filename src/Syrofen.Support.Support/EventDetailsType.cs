namespace Syrofen.Support.Support
{
    /// <summary>
    /// How detailed a debug event is.
    /// </summary>
    public enum EventDetailsType
    {
        Debug,
        Verbose
    }
}
