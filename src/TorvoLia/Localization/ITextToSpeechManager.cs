/*
 * Toggles speech and delivers audio for a key by callback, optionally for a chosen language.
 */
using System;

namespace TorvoLia.Localization
{
	public interface ITextToSpeechManager
	{
		void SetEnabled (bool enabled);
		void GetAudioForKey (string key, Action<object> callback);
		void GetAudioForKey (string key, LanguageEnum languageEnum, Action<object> callback);
	}
}
