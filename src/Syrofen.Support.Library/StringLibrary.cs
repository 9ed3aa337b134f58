namespace Syrofen.Support.Library
{
    /// <summary>
    /// Functions on strings.
    /// </summary>
    public class StringLibrary
    {
        private StringLibrary()
        { }

        /// <summary>
        /// True when the text is null, empty or only white space.
        /// </summary>
        public static bool IsBlank(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }
    }
}
