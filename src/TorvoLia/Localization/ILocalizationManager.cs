/*
 * Lists languages, switches the active one (optionally from a file) and returns localized text by
 * key.
 */
using TorvoLia;

namespace TorvoLia.Localization
{
	public interface ILocalizationManager
	{
		LanguageEnum[] GetAvailableLanguages ();
		bool SetActiveLanguage (LanguageEnum newActiveLanguage, string languageFilePath = null);
		LanguageEnum GetActiveLanguage ();
		string GetLocalizedText (string key);
	}
}
