/*
 * Stores an optional per-request timeout in an HttpRequestMessage's Properties bag and reads it
 * back. TimeoutHandler uses its own default when none is stored.
 */
namespace BelvoTo.InternalBackend
{
    using System;
    using System.Net.Http;
    
    public static class HttpRequestExtensions {
        private const string TimeoutProperty = "RequestTimeout";

        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout) {
            if (request == null) {
                throw new ArgumentNullException(nameof(request));
            }

            request.Properties[TimeoutProperty] = timeout;
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request) {
            if (request == null) {
                throw new ArgumentNullException(nameof(request));
            }

            // A stored null fails the pattern match, so SetTimeout(null) reads back as null.
            if(request.Properties.TryGetValue(TimeoutProperty, out object value) 
            && value is TimeSpan timespan)
                return timespan;

            return null;
        }
    }

}
