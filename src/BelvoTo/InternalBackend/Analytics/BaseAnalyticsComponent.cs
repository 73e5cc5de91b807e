/*
 * Base for components that report an analytics event of type TAnalyticsEvent, built from three
 * serialized entry collections. The target component is filled from the same GameObject when
 * unset, both in the editor and on Awake. OnSubmitEvent merges the collections into one tag
 * dictionary and constructs the event by reflection. The event's base constructor subscribes to
 * RuntimeInfo.OnInfoSetup, whose handler queues the event with AnalyticsManager.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics.DictionaryExtensions;

namespace BelvoTo.InternalBackend.Analytics
{
    public abstract class BaseAnalyticsComponent<TComponent, TAnalyticsEvent> : MonoBehaviour 
        where TComponent : Component
        where TAnalyticsEvent: BaseAnalyticsEvent
    {
        [SerializeField]
        protected TComponent component;
        
        [SerializeField]
        private TMPTextAnalyticsEntryCollection _tmpTextCollection;

        [SerializeField]
        private ToggleAnalyticsEntryCollection _toggleCollection;

        [SerializeField]
        private StringAnalyticsEntryCollection _stringCollection;
        
        public void AutoSetup(string goName)
        {
        }
        
        private void Awake()
        {
            OnValidate();
        }
        
        private void OnValidate()
        {
            if (component == null)
            {
                component = GetComponent<TComponent>();
            }
        }

        protected virtual void OnSubmitEvent()
        {
            var tags = new Dictionary<string, object>();
            // AddEntry renames duplicate keys: a second "Name" becomes "Name0" and a third becomes
            // "Name01".
            tags.AddDictionary(_tmpTextCollection.ToDictionary, 
                AnalyticsDataHelper.DictionaryCombineOption.MakeKeysUnique);
            tags.AddDictionary(_toggleCollection.ToDictionary,
                AnalyticsDataHelper.DictionaryCombineOption.MakeKeysUnique);
            tags.AddDictionary(_stringCollection.ToDictionary,
                AnalyticsDataHelper.DictionaryCombineOption.MakeKeysUnique);
            
            // TAnalyticsEvent needs a public constructor that takes one Dictionary<string,
            // object>; the created object is discarded.
            System.Activator.CreateInstance(typeof(TAnalyticsEvent), new object[] { tags });
        }
    }
}
