/*
 * Limits each request to the timeout stored by SetTimeout, or ten seconds when none is stored, and
 * reports expiry as TimeoutException instead of a cancellation.
 */
namespace BelvoTo.InternalBackend {
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    public class TimeoutHandler : DelegatingHandler {
        public TimeSpan DefaultTimeout { get; } = TimeSpan.FromSeconds(DefaultTimeOutInSeconds);

        public const int DefaultTimeOutInSeconds = 10;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            using (var cts = GetCancellationTokenSource(request, cancellationToken)) {
                try {
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
                    throw new TimeoutException();
                }
            }
        }
        
        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken) {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;

            // InfiniteTimeSpan skips the linked source; using accepts the null, and SendAsync then
            // passes the caller's token on.
            if (timeout == Timeout.InfiniteTimeSpan) {
                return null;
            } else {
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);
                return cts;
            }
        }
    }
}
