/*
 * Tags events as EventType.Custom; the second constructor wraps one id and value in a new
 * dictionary for the base.
 */
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class CustomAnalyticsEvent : BaseAnalyticsEvent
    {
        protected override EventType Type { get; } = EventType.Custom;
        public CustomAnalyticsEvent(Dictionary<string, object> entries) : base(entries) { }
        public CustomAnalyticsEvent(string id, object value) : base(new Dictionary<string, object> { { id, value } }) { }
    }
}
