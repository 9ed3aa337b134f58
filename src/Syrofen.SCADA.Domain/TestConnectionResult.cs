namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// The result of testing a connection.
    /// </summary>
    public enum TestConnectionResult
    {
        /// <summary>The connection could be opened.</summary>
        Success,
        /// <summary>The connection properties are not filled in.</summary>
        Incomplete,
        /// <summary>The connection could not be opened.</summary>
        Failed
    }
}
