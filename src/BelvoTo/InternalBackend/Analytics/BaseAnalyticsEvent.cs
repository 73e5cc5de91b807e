using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics.DictionaryExtensions;

namespace BelvoTo.InternalBackend.Analytics
{
    /// <summary>
    /// Each subclass constructor queues itself through RuntimeInfo.OnInfoSetup, so creating an
    /// instance is how an event gets logged.
    /// </summary>
    [System.Serializable]
    public abstract class BaseAnalyticsEvent
    {
        /// <summary>
        /// Entries that are always included with each event
        /// </summary>
       private static readonly Dictionary<string, object> AlwaysIncludeEntries = new();
       
        /// <summary>
        /// Adds an analytics entry to always include in all events
        /// </summary>
        /// <param name="entry">Name of the entry to include</param>
        /// <param name="value">The value of the entry</param>
        /// <param name="overwriteExisting">Overwrite an existing value with the new one or keep the old</param>
        public static void AddPersistentEntry(string entry, object value, bool overwriteExisting = true)
        {
            var option = overwriteExisting ? 
                AnalyticsDataHelper.DictionaryCombineOption.Overwrite :
                AnalyticsDataHelper.DictionaryCombineOption.KeepInitialValue;
            AnalyticsDataHelper.AddEntry(AlwaysIncludeEntries, entry, value, option);
        }
        
        /// <summary>
        /// Removes an entry from always included entries.
        /// Simply a wrapper for AlwaysIncludeEntries.Remove()
        /// </summary>
        /// <param name="entry">The Entry to remove</param>
        public static void RemovePersistentEntry(string entry)
        {
            AlwaysIncludeEntries.Remove(entry);
        }

        /// <summary>
        /// Removes entries (if they are in the list) from always included entries
        /// </summary>
        public static void RemovePersistentEntries(params string[] entries)
        {
            foreach (var entry in entries)
            {
                RemovePersistentEntry(entry);
            }
        }

        /// <summary>
        /// Fixed UTC format with seven fractional digits, for example 2000-01-02T03:04:05.0000000Z.
        /// </summary>
        private const string TimeStampFormat = "yyyy-MM-ddTHH':'mm':'ss'.'fffffffZ";
        
        /// <summary>
        /// The type of event. Should be static in subclasses
        /// </summary>
        protected abstract EventType Type { get; }

        [UnityEngine.HideInInspector] public string TimeStamp;
        [UnityEngine.HideInInspector] public string Event;
        [UnityEngine.HideInInspector] public RuntimeInfo RuntimeInfo;

        /// <summary>
        /// Extra fields that are unique to this event.
        /// Use AnalyticsDataHelper Dictionary Add functions to add your data.
        /// </summary>
        public readonly Dictionary<string, object> CustomEntries;
        
        /// <summary>
        /// Special persistent fields around this event. Includes persistent entries.
        /// Use AnalyticsDataHelper or Persistent Entries to add/remove entries.
        /// </summary>
        public readonly Dictionary<string, object> PersistentEntries = new();

        public BaseAnalyticsEvent(Dictionary<string, object> entries)
        {
            TimeStamp = DateTime.UtcNow.ToString(TimeStampFormat);
            // Type is an abstract property read inside the base constructor, so subclasses must
            // provide it from an initializer or constant and not from constructor state.
            Event = Type.ToString();
            CustomEntries = entries;
            // When RuntimeInfo is ready this calls Log right away; otherwise Log runs later once
            // setup completes.
            RuntimeInfo.OnInfoSetup += Log;
        }

        private void Log(RuntimeInfo runtimeInfo)
        {
            this.RuntimeInfo = runtimeInfo;
            
            // Persistent entries are copied when Log runs, not when the event is built.
            foreach (var entry in AlwaysIncludeEntries)
            {
                // Add throws if Log runs twice for the same event, because these keys would
                // already be there.
                PersistentEntries.Add(entry.Key, entry.Value);
            }
            
            AnalyticsManager.QueueEvent(this);
        }
        ~BaseAnalyticsEvent()
        {
            RuntimeInfo.OnInfoSetup -= Log;
        }
    }
}
