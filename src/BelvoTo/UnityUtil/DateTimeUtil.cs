using System;
using System.Globalization;

namespace BelvoTo.UnityUtil
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// Reads a date from the backend as UTC; MinValue when there is none or it does not parse.
        /// </summary>
        public static DateTime GetDateTime(string dateTime)
        {
            return DateTime.TryParse(dateTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result)
                ? result
                : DateTime.MinValue;
        }

        /// <summary>
        /// How long ago a UTC time was, in its largest whole unit ("5 min ago"); null for MinValue.
        /// </summary>
        public static string GetElapsedTimeString(DateTime utcTime)
        {
            if (utcTime == DateTime.MinValue)
            {
                return null;
            }

            TimeSpan elapsed = DateTime.UtcNow - utcTime;
            if (elapsed.TotalMinutes < 1)
            {
                return $"{System.Math.Max(0, (int)elapsed.TotalSeconds)} s ago";
            }

            if (elapsed.TotalHours < 1)
            {
                return $"{(int)elapsed.TotalMinutes} min ago";
            }

            if (elapsed.TotalDays < 1)
            {
                return $"{(int)elapsed.TotalHours} h ago";
            }

            return $"{(int)elapsed.TotalDays} d ago";
        }
    }
}
