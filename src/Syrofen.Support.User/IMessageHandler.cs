namespace Syrofen.Support.User
{
    /// <summary>
    /// Shows messages to the user. The application hands one in to the calls that may need it.
    /// </summary>
    public interface IMessageHandler
    {
        /// <summary>
        /// Shows a warning or an error.
        /// </summary>
        void ShowWarning(string message);

        /// <summary>
        /// Shows information.
        /// </summary>
        void ShowInformation(string message);
    }
}
