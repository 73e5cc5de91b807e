/*
 * Describes one HTTP request to be sent: its URI, method (GET by default), an optional multipart
 * form or string body, a priority (Medium by default) and an expected response length (0 when not
 * given).
 */
using System.Net.Http;

namespace BelvoTo.InternalBackend
{
    public class RequestWrapper
    {
        public string RequestUri;
        public HttpMethod Method = HttpMethod.Get;
        public MultipartFormDataContent FormData;
        public OperationPriority Priority = OperationPriority.Medium;
        public long ExpectedLength;
        public StringContent FromBody;

        public RequestWrapper(string requestUri, long expectedLength = 0)
        {
            RequestUri = requestUri;
            ExpectedLength = expectedLength;
        }
    }
}
