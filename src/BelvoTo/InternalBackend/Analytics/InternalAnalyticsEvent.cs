/*
 * Tags events as EventType.Internal; the second constructor wraps one id and value in a new
 * dictionary for the base.
 */
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class InternalAnalyticsEvent : BaseAnalyticsEvent
    {
        protected override EventType Type { get; } = EventType.Internal;
        public InternalAnalyticsEvent(Dictionary<string, object> entries) : base(entries) { }
        public InternalAnalyticsEvent(string id, object value) : base(new Dictionary<string, object> { { id, value } }) { }
    }
}
