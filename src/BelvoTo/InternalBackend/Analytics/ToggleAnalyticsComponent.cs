/*
 * Reports a UI Toggle's on or off state as an analytics value, with a serializable collection type
 * for such entries.
 */
using UnityEngine.UI;

namespace BelvoTo.InternalBackend.Analytics
{
    [System.Serializable]
    public class ToggleAnalyticsEntry : BaseExposedAnalyticsEntry<Toggle>
    {
        public ToggleAnalyticsEntry(string key) : base(key) { }

        /// <summary>
        /// Evaluated on each access, giving the toggle's current state as a boxed bool.
        /// </summary>
        public override object Value => Component.isOn;
    }
    
    [System.Serializable]
    public class ToggleAnalyticsEntryCollection : AnalyticsExposedEntryCollection<ToggleAnalyticsEntry>
    {
        
    }
}
