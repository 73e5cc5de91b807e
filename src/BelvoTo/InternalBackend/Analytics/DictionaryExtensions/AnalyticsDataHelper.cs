using System;
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics.DictionaryExtensions
{
    public static class AnalyticsDataHelper
    {
        /// <summary>
        /// What to do with keys uses that already exist in a Dictionary.
        /// MakeKeysUnique will append increasing numbers to the key until its unique.
        /// Overwrite will overwrite the old value but return what the new key was.
        /// KeepInitialValue will discard the new key, value pair and return null.
        /// </summary>
        public enum DictionaryCombineOption
        {
            MakeKeysUnique,
            Overwrite,
            KeepInitialValue
        }

        /// <summary>
        /// Appends a dictionary to this one.
        /// For conflicts, keep old values and append the new ones.
        /// Similar a String.Insert where the old string is unchanged and the new goes after.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="add">Dictionary to add</param>
        /// <param name="combineOption">Specify how to handle overwrites</param>
        public static void AddDictionary(this Dictionary<string, object> target, Dictionary<string, object> add,
            DictionaryCombineOption combineOption = DictionaryCombineOption.MakeKeysUnique)
        {
            // A null or empty source changes nothing.
            if (add == null || add.Count == 0) return;
            foreach (var entry in add)
            {
                AddEntry(target, entry.Key, entry.Value, combineOption);
            }
        }

        /// <summary>
        /// Add an entry to a Dictionary. If null, create a dictionary 
        /// </summary>
        /// <param name="target">Dictionary that will be added to. Can be null</param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="combineOption">Specify how to handle overwrites</param>
        /// <returns>Returns the key used to enter in the dictionary. Null if nothing happened</returns>
        public static string AddEntry(this Dictionary<string, object> target, string key, object value,
            DictionaryCombineOption combineOption = DictionaryCombineOption.MakeKeysUnique)
        {
            // A null target is replaced only inside this method. The caller never sees the new
            // dictionary, so the entry is lost.
            target ??= new Dictionary<string, object>();
            if (target.ContainsKey(key))
            {
                switch (combineOption)
                {
                    case DictionaryCombineOption.MakeKeysUnique:
                    {
                        // Numbers are added one after another, not swapped in. A taken "k" tries
                        // "k0", then "k01", then "k012".
                        var suffix = 0;
                        key += suffix;
                        while (target.ContainsKey(key))
                        {
                            suffix++;
                            key += suffix;
                        }
                        break;
                    }
                    case DictionaryCombineOption.Overwrite:
                        target[key] = value;
                        return key;
                    case DictionaryCombineOption.KeepInitialValue:
                        return null;
                }
            }
            // Reached when the key was free, or after MakeKeysUnique has found an unused key.
            target.Add(key, value);
            return key;
        }
    }
}
