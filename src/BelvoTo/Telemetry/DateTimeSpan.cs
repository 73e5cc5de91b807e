/*
 * Holds a pair of timestamps, FromTime and ToTime, set together by the constructor with no
 * ordering check.
 */
using System;
using Newtonsoft.Json;

namespace BelvoTo.Telemetry
{
    [Serializable]
    public class DateTimeSpan
    {
        public DateTime FromTime;
        public DateTime ToTime;

        public DateTimeSpan(DateTime from, DateTime to)
        {
            FromTime = from;
            ToTime = to;
        }
    }
}
