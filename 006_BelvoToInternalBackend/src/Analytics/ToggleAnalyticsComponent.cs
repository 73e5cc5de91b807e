using UnityEngine.UI;

namespace BelvoTo.InternalBackend.Analytics
{
    [System.Serializable]
    public class ToggleAnalyticsEntry : BaseExposedAnalyticsEntry<Toggle>
    {
        public ToggleAnalyticsEntry(string key) : base(key) { }
    }
    
    [System.Serializable]
    public class ToggleAnalyticsEntryCollection : AnalyticsExposedEntryCollection<ToggleAnalyticsEntry>
    {
        
    }
}
