using System.Globalization;
using System.Resources;

namespace Syrofen.Support.User
{
    /// <summary>
    /// Gives the texts of the application by key, from the resource TextManager.resx.
    /// </summary>
    public class TextManager
    {
        private static readonly TextManager s_current = new TextManager();
        private readonly ResourceManager m_resourceManager = new ResourceManager(typeof(TextManager));

        private TextManager()
        { }

        /// <summary>
        /// The texts of the current culture.
        /// </summary>
        public static TextManager Current
        {
            get { return s_current; }
        }

        /// <summary>
        /// The text of the key with its {0}.. placeholders filled from args.
        /// </summary>
        public string this[string key, params object[] args]
        {
            get { return string.Format(CultureInfo.CurrentCulture, m_resourceManager.GetString(key), args); }
        }
    }
}
