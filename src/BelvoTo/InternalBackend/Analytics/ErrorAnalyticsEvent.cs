/*
 * Tags events as EventType.Error; the second constructor wraps one id and value in a new
 * dictionary for the base.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.InternalBackend.Analytics
{
    public class ErrorAnalyticsEvent : BaseAnalyticsEvent
    {
        protected override EventType Type { get; } = EventType.Error;
        public ErrorAnalyticsEvent(Dictionary<string, object> entries) : base(entries) { }
        public ErrorAnalyticsEvent(string id, object value) : base(new Dictionary<string, object> { { id, value } }) { }
    }
}
