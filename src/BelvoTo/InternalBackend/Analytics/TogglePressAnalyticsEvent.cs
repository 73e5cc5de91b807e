/*
 * Tags events as EventType.Toggle; the second constructor wraps one id and value in a new
 * dictionary for the base.
 */
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class TogglePressAnalyticsEvent : BaseAnalyticsEvent
    {
        protected override EventType Type { get; } = EventType.Toggle;
        public TogglePressAnalyticsEvent(Dictionary<string, object> entries) : base(entries) { }
        public TogglePressAnalyticsEvent(string id, object value) : base(new Dictionary<string, object> { { id, value } }) { }
    }
}
