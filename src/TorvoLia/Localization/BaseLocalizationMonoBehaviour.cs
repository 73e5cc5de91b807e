/*
 * Base for localized components. On first enable it subscribes to the LanguageLoaded and
 * LanguageChanged messages, and both call UpdateLocalization, which subclasses override. It
 * unsubscribes only in OnDestroy, so a disabled object still gets updates.
 */
using UnityEngine;
using MessageSystem;

namespace TorvoLia.Localization
{
    public abstract class BaseLocalizationMonoBehaviour : MonoBehaviour
    {
        private bool _isInitialized;
        private MessageObserverHandler _languageLoadedHandler;
        private MessageObserverHandler _languageChangedHandler;

        [Tooltip("The translation key to use for this element.")]
        public string Key;
        [Tooltip("Optional text group name for using editor tools and better organization of large translation files.")]
        public string TextGroup;

        public virtual void OnEnable()
        {
            // Subscribes only once, so disabling and re-enabling does not add duplicate handlers.
            // Overrides of OnEnable, Initialize or OnDestroy need to call the base method to keep
            // this.
            if (!_isInitialized)
            {
                Initialize();
            }
        }

        public virtual void Initialize()
        {
            _isInitialized = true;
            // Each message gets its own handler instance so each can be unsubscribed separately in
            // OnDestroy.
            _languageLoadedHandler = new MessageObserverHandler(OnLanguageChanged);
            _languageChangedHandler = new MessageObserverHandler(OnLanguageChanged);

            MessageManager.SetSubscribeToMessageState(MessageID.LanguageLoaded, true, _languageLoadedHandler);
            MessageManager.SetSubscribeToMessageState(MessageID.LanguageChanged, true, _languageChangedHandler);
        }

        private void OnLanguageChanged(MessageID messageID, object contentObject)
        {
            UpdateLocalization();
        }

        public virtual void UpdateLocalization() { }

        public virtual void OnDestroy()
        {
            MessageManager.SetSubscribeToMessageState(MessageID.LanguageLoaded, false, _languageLoadedHandler);
            MessageManager.SetSubscribeToMessageState(MessageID.LanguageChanged, false, _languageChangedHandler);
        }
    }
}
