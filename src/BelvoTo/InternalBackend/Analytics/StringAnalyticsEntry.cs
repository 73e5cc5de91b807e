/*
 * Closes the generic entry and collection types over string so Unity can serialize them as fields.
 */
namespace BelvoTo.InternalBackend.Analytics
{
    [System.Serializable]
    public class StringAnalyticsEntry : AnalyticsEntry<string>
    {
        public StringAnalyticsEntry(string key) : base(key) {}
    }
    
    [System.Serializable]
    public class StringAnalyticsEntryCollection : AnalyticsExposedEntryCollection<StringAnalyticsEntry> {}
}
