// Stand-in for Unity's web requests (UnityEngine.Networking.UnityWebRequest, legacy UnityEngine.WWW): real
// requests handed on to System.Net.Http.HttpClient (a file:// URL or a plain path reads the file); the
// operation completes on the main thread in the frame after the answer arrives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation { }

    public partial class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public partial class UnityWebRequest
    {
        internal static readonly HttpClient Http = new HttpClient();
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        string _url;

        public DownloadHandler downloadHandler { get; set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { _url = uri, downloadHandler = new DownloadHandler() };
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s);
        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            var task = Task.Run(() => Send(_url, _headers));
            task.ContinueWith(t => Engine.Post(() =>
            {
                var r = t.Result;
                (isNetworkError, isHttpError, error, responseCode) = (r.code == 0, r.code >= 400, r.error, r.code);
                if (downloadHandler != null) downloadHandler.data = r.data;
                op.Complete();
            }));
            return op;
        }

        // A GET; status 0 means no answer (the host, or the file, could not be reached).
        internal static async Task<(long code, byte[] data, string error)> Send(string url, Dictionary<string, string> headers)
        {
            try
            {
                if (!url.Contains("://") || url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    string path = url.Contains("://") ? Uri.UnescapeDataString(url.Substring("file://".Length)) : url;
                    return File.Exists(path) ? (200, await File.ReadAllBytesAsync(path), null) : (0, new byte[0], "Cannot open file " + path);
                }
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var res = await Http.SendAsync(req);
                var data = await res.Content.ReadAsByteArrayAsync();
                int code = (int)res.StatusCode;
                return (code, data, code >= 400 ? "HTTP/1.1 " + code + " " + res.ReasonPhrase : null);
            }
            catch (Exception e)
            {
                return (0, new byte[0], e.GetBaseException().Message);
            }
        }
    }
}

namespace UnityEngine
{
    /// <summary>Waited on by yielding it: as an IEnumerator it keeps the coroutine waiting until the answer is in.</summary>
    public partial class WWW : IEnumerator
    {
        bool _done;

        public WWW(string url)
        {
            this.url = url;
            var task = Task.Run(() => Networking.UnityWebRequest.Send(url, new Dictionary<string, string>()));
            task.ContinueWith(t => Engine.Post(() => { (bytes, error, _done) = (t.Result.data, t.Result.error, true); }));
        }

        public string url { get; }
        public string error { get; private set; }
        public byte[] bytes { get; private set; }
        /// <summary>
        /// Returns an empty clip named after the URL's file, with none of the downloaded audio,
        /// where Unity builds the clip from the downloaded bytes.
        /// </summary>
        public AudioClip GetAudioClip(bool threeD, bool stream) => new AudioClip { name = Path.GetFileNameWithoutExtension(url) };
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !_done;
        void IEnumerator.Reset() { }
    }
}
