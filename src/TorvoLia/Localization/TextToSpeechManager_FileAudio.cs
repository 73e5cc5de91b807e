using MessageSystem;
using UnityEngine;
using BelvoTo.Utilities.Audio;
using TorvoLia;
using BelvoTo.Utilities;

namespace TorvoLia.Localization
{
    public class TextToSpeechManager_FileAudio : ITextToSpeechManager, IMessageSubscriber
    {
        private MessageSystem.MessageObserverHandler oOnLanguageChangedObserver;

        public void Initialize()
        {
        }
        public void Destroy()
        {
        }
        public virtual void SetupMessageSubscription()
        {
            if (oOnLanguageChangedObserver == null)
            {
                oOnLanguageChangedObserver = new MessageObserverHandler(OnLanguageChanged);
                MessageManager.SetSubscribeToMessageState(MessageID.LanguageChanged, true, oOnLanguageChangedObserver);
            }
        }

        public virtual void TearDownMessageSubscription()
        {
            MessageManager.SetSubscribeToMessageState(MessageID.LanguageChanged, false, oOnLanguageChangedObserver);
            oOnLanguageChangedObserver = null;
        }
        public virtual void OnLanguageChanged(MessageID messageID, object contentObject)
        {
            LanguageEnum language = (LanguageEnum)contentObject;
            this.SetLanguage(language);
        }
        public virtual void SetLanguage(LanguageEnum languageEnum)
        {
            // Base class does not do anything yet
        }
        public void SetEnabled(bool enabled)
        {

        }
        /// <summary>
        /// Return the AudioClip using the current active Language.
        /// Returns null if Language specific Audio File for the key could not be found.
        /// </summary>
        public virtual void GetAudioForKey(string key, System.Action<object> callback)
        {
            var languageEnum = Core.LocalizationManager.GetActiveLanguage();
            this.GetAudioForKey(key, languageEnum, callback);
        }
        /// <summary>
        /// Return the AudioClip using the provided Language. 
        /// Returns null if Language specific Audio File for the key could not be found.
        /// </summary>
        public virtual void GetAudioForKey(string key, LanguageEnum languageEnum, System.Action<object> callback)
        {
            var temp = LocalizationUtil.GetLanguageName(languageEnum);
            var scene = Core.ApplicationManager.GetActiveSceneName();

            // audio File path path in Android has to be loaded through WWW class
            string tempPath = Core.System.StreamingAssetsPath + "/Languages/" + scene + "-" + languageEnum.ToString() + "/" + key + ".ogg";

            NetUtil.Instance.loadWWWFile(tempPath, WhenAudioFileIsLoaded, callback);
        }
        protected void WhenAudioFileIsLoaded(WWW www, System.Action<object> callback)
        {
            AudioClip clip = null;
            if (string.IsNullOrEmpty(www.error))
            {
                clip = www.GetAudioClip(true, true);
            }
            else
            {
                Core.Log.LogWarning("Could not load Audio File " + www.url + ". Error: " + www.error);
            }
            callback.Invoke(clip);
        }
    }
}
