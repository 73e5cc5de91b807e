/*
 * Reports a TextMesh Pro text component's text as an analytics value, with a serializable
 * collection type for such entries.
 */
using TMPro;

namespace BelvoTo.InternalBackend.Analytics
{
    [System.Serializable]
    public class TMPTextAnalyticsEntry : BaseExposedAnalyticsEntry<TMP_Text>
    {
        public TMPTextAnalyticsEntry(string key) : base(key) { }

        /// <summary>
        /// Evaluated on each access, so it gives the text at that moment.
        /// </summary>
        public override object Value => Component.text;
    }
    
    [System.Serializable]
    public class TMPTextAnalyticsEntryCollection : AnalyticsExposedEntryCollection<TMPTextAnalyticsEntry>
    {
        
    }
}
