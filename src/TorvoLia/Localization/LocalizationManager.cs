/*
 * Keeps one active language and a key-to-text dictionary, loading language JSON files on request.
 * SetActiveLanguage builds a path and starts a download through NetUtil, and WhenLanguageIsLoaded
 * receives the result. processLanguage parses it on a thread-pool thread, swaps in the new
 * dictionary and language, and announces the change. threadLock guards the shared fields, and
 * loadingNewLanguage stays true from the request until the load ends.
 */
using MessageSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using BelvoTo.Utilities;

namespace TorvoLia.Localization
{
    public class LocalizationManager : ILocalizationManager, IMessageSubscriber
    {
        LanguageEnum currentActiveLanguage;
        // Store localization in a dictionary for fast access
        private static readonly object threadLock = new object();
        private bool loadingNewLanguage;
        Dictionary<string, string> localizationCache;
        string previousURL;

        public event Action<LanguageEnum> LanguageChanged;

        public void Initialize()
        {
        }
        public void Destroy()
        {
        }
        public void SetupMessageSubscription()
        {
        }
        public void TearDownMessageSubscription()
        {
        }
        public LanguageEnum[] GetAvailableLanguages()
        {
            return Core.ApplicationManager.GetAvailableLanguages();
        }
        public bool SetActiveLanguage(LanguageEnum newActiveLanguage, string languageFilePath = null)
        {
            lock (threadLock) {
                // While a load is in flight, further requests are refused with false, not queued.
                if (loadingNewLanguage == true) {
                    return false;
                }
                string tempPath;
                if (string.IsNullOrEmpty(languageFilePath))
                {
                    var temp = LocalizationUtil.GetLanguageName(newActiveLanguage);
                    var scene = Core.ApplicationManager.GetActiveSceneName();
                    // With no path given, the file comes from the active scene and the enum's
                    // name: for a scene Menu and a value printing as Fr it is StreamingAssetsPath
                    // + "/Languages/Menu-Fr.json".
                    tempPath = Core.System.StreamingAssetsPath + "/Languages/" + scene + "-" + newActiveLanguage.ToString() + ".json";
                }
                else tempPath = languageFilePath;
                // previousURL starts null and any string compares greater than null, so the first
                // request always loads, even when the new language equals the default value of
                // currentActiveLanguage; a repeat of the same language and path returns false
                // without loading.
                if (newActiveLanguage != currentActiveLanguage || tempPath.CompareTo(previousURL) != 0) { // if Language is different
                    previousURL = tempPath;
                    loadingNewLanguage = true;
                    // The language travels as the int cookie, and currentActiveLanguage changes
                    // only once parsing succeeds, so GetActiveLanguage keeps reporting the old
                    // language during the load.
                    NetUtil.Instance.loadWWWFile("file://" + tempPath, WhenLanguageIsLoaded, (int)newActiveLanguage);
                    return true;
                }
                return false;
            }
        }
        public LanguageEnum GetActiveLanguage()
        {
            lock (threadLock) {
                return currentActiveLanguage;
            }
        }
        public string GetLocalizedText(string key)
        {
            lock (threadLock)
            {
                // Both the not-yet-loaded case and an unknown key return null after logging, so
                // the result alone does not tell them apart.
                if (localizationCache == null)
                {
                    Core.Log.LogError("Localization Manager has not loaded a language yet");
                    return null;
                }
                if (!localizationCache.ContainsKey(key))
                {
                    Core.Log.LogError("Text with key \"" + key + "\" could not found!");
                    return null;
                }
                return localizationCache[key];
            }
        }
        /// <summary>
        /// Called from the NetUtil coroutine; download errors and empty files end the load here,
        /// and parsing is moved onto the thread pool.
        /// </summary>
        void WhenLanguageIsLoaded(WWW www, int cookie = 0)
        {
            if (!string.IsNullOrEmpty(www.error))
            {
                Core.Log.LogWarning("Could not load Language json file " + www.url + ". Error: " + www.error);
                loadingNewLanguage = false;
                return;
            }
            var byteArray = www.bytes;
            if (byteArray.Length == 0)
            {
                Core.Log.LogWarning("Empty json file at" + www.url);
                loadingNewLanguage = false;
                return;
            }
            ThreadPool.QueueUserWorkItem( (WaitCallback) => {
                try
                {
                    processLanguage(byteArray, cookie);
                }
                catch (Exception e)
                {
                    Core.Log.Log(String.Format("#Exception!!\r\nMessage: {0}\r\nStackTrace: {1}", e.Message, e.StackTrace));
                }
            });
        }

        private void processLanguage(byte[] byteArray, int cookie)
        {
            BelvoTo.Utilities.LocalizationSystem.Language loadedLanguage;
            if (LanguageLoader.LoadLanguage(byteArray, out loadedLanguage) == 0)
            {
                lock (threadLock)
                {
                    // ToDictionary would throw on a repeated key, but LanguageLoader returns 0
                    // only after its duplicate check passed.
                    localizationCache = loadedLanguage.TextGroups.SelectMany(g => g.Texts).ToDictionary(t => t.Key, t => t.Value);
                    currentActiveLanguage = (LanguageEnum)cookie;
                    loadingNewLanguage = false;
                    // The message and the LanguageChanged event both run on the pool thread while
                    // threadLock is held.
                    MessageManager.SendMessage(MessageID.LanguageChanged, this.currentActiveLanguage);
                    if (LanguageChanged != null)
                    {
                        LanguageChanged(currentActiveLanguage);
                    }
                }
            }
            else
            {
                lock (threadLock)
                {
                    loadingNewLanguage = false;
                }
            }
        }
    }
}
