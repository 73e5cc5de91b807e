/*
 * Tags events as EventType.Button; the second constructor wraps one id and value in a new
 * dictionary for the base.
 */
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class ButtonPressAnalyticsEvent : BaseAnalyticsEvent
    {
        protected override EventType Type { get; } = EventType.Button;
        public ButtonPressAnalyticsEvent(Dictionary<string, object> entries) : base(entries) { }
        public ButtonPressAnalyticsEvent(string id, object value) : base(new Dictionary<string, object> { { id, value } }) { }
    }
}
