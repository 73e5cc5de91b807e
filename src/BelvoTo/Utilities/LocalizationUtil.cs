using TorvoLia.Localization;

namespace BelvoTo.Utilities
{
    public static class LocalizationUtil
    {
        /// <summary>
        /// The language's name as the language files are named, e.g. "English".
        /// </summary>
        public static string GetLanguageName(LanguageEnum language)
        {
            return language.ToString();
        }
    }
}
