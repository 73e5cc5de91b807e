/*
 * Turns a byte array into a Language object and reports the outcome as an int. It returns 0 when
 * the data parsed and passed the duplicate-key check, -2 when it parsed but failed that check, and
 * -1 when any exception was thrown.
 */
using System;
using System.Linq;
using UnityEngine;
using BelvoTo.Utilities.LocalizationSystem;
using static TorvoLia.Core;

namespace TorvoLia.Localization
{
    public static class LanguageLoader
    {
        /// <summary>
        /// Load the data from the byte array into an instance of the language class.
        /// </summary>
        public static int LoadLanguage(byte[] byteArray, out BelvoTo.Utilities.LocalizationSystem.Language language)
        {
            var text = BelvoTo.Utilities.StringEncoding.BytesToString(byteArray);
            try 
            {
                language = JsonUtility.FromJson<BelvoTo.Utilities.LocalizationSystem.Language>(text);
                // A null result or null TextGroups makes the check throw, which lands in the catch
                // and yields -1 instead of -2.
                if (!validateLanguageData(language)) 
                {
                    Log.LogError("Language file could not be deserialized properly.");
                    return -2;
                }
            }
            catch (System.Exception e)
            {
                Core.Log.Log(String.Format("#Exception!!\r\nMessage: {0}\r\nStackTrace: {1}", e.Message, e.StackTrace));
                // The out parameter must be assigned on every path, so the failure path hands back
                // a fresh empty Language.
                language = new BelvoTo.Utilities.LocalizationSystem.Language();
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Keys are compared across all text groups together, so the same key in two different
        /// groups also fails; each duplicated key is logged once.
        /// </summary>
        public static bool validateLanguageData(BelvoTo.Utilities.LocalizationSystem.Language languageData)
        {
            // Check for duplicate key values 
            var duplicates = languageData.TextGroups.SelectMany(textGroup => textGroup.Texts)  
                .GroupBy(text => text.Key)  
                .Where(group => group.Count() > 1);
            bool doDuplicatesExist = duplicates.Any();
            if (doDuplicatesExist) 
            {
                Log.LogError("Language '" + languageData.DisplayName + "' has texts with duplicate keys:");
                foreach (var duplicate in duplicates) 
                {
                    Log.LogError("\t\t" + duplicate.Key);
                }
            }
            return !doDuplicatesExist;
        }
    }
}
