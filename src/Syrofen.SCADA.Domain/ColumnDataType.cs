namespace Syrofen.SCADA.Domain
{
    /// <summary>
    /// The kinds of data that a signal's values hold.
    /// </summary>
    public enum ColumnDataType
    {
        Number,
        Text,
        TrueFalse,
        DateTimeStamp,
        ByteArray,
        /// <summary>Any other data type.</summary>
        Unknown
    }
}
