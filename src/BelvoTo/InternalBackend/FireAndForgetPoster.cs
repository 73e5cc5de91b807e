using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
    // FIFO queue, post takes the next message and throws it in the http system.
    public class FireAndForgetPoster : MonoBehaviour
    {
        private Queue<byte[]> _queue = new Queue<byte[]>();
        private HttpClient _httpClient;
        private SemaphoreSlim _semaphore;
        private bool _quit = false;
        private string _postUrl;
        public string UNAVAILABLE = "Unavailable";
        // Post class. Factory creates a monobehaviour to post the data.
        public static FireAndForgetPoster Create(string postUrl)
        {

            FireAndForgetPoster helper = new GameObject(
                "FireAndForgetPoster", typeof(FireAndForgetPoster))
                .GetComponent<FireAndForgetPoster>();

            helper.Init(postUrl);

            return helper;

        }

        public void SetURL(string url)
        {
            _postUrl = url;
        }

        private void Init(string postUrl)
        {
            if (String.IsNullOrEmpty(postUrl))
            {
                Debug.LogError("No URL given to FireAndForgetPoster");
                return;
            }

            this._postUrl = postUrl;
            // Starts at zero so the runner blocks until a message arrives; the cap of two allows
            // one wake-up from PostMessage plus one from OnDestroy.
            this._semaphore = new SemaphoreSlim(0, 2); // No fancy control of async, just once per thing waiting.
            this._httpClient = SXRHTTP.NewHttpClient();

            // The runner loops on a pool thread for the life of the object and only leaves once
            // OnDestroy sets the quit flag.
            Task.Run(PostQueueRunner); // No await because we just want posters to go fire-and-forget

        }

        void OnDestroy()
        {
            lock (this._queue)
            {
                // Setting the flag, clearing the queue and waking the runner under one lock means
                // the runner sees the quit flag when it resumes and posts nothing further.
                this._quit = true;
                this._queue.Clear();
                this._semaphore?.Release();
            }
        }

        // Post something into the ether
        public void PostMessage(byte[] content)
        {
            // A failed Init leaves the URL null, and then messages are dropped instead of queued.
            if (_postUrl == null) { 
                return; // No server to post to
            }

            bool release = false;
            lock (this._queue)
            {
                // Only the move from empty to non-empty wakes the runner; while the queue holds
                // items the runner keeps draining without waiting.
                if (this._queue.Count == 0) { release = true; }
                this._queue.Enqueue(content);
            }

            // The release happens outside the lock, and the count check keeps the semaphore from
            // going past its maximum of two.
            if (release && this._semaphore != null && this._semaphore.CurrentCount == 0) { this._semaphore.Release(); }
        }

        // This one is currently set up to take messages and forget about them. Could set a timer for cancellation,
        // Could queue them up so that they wait for a future signal, could sit and do nothing until some flag
        // Is set elsewhere. Adapt at will.
        private async void PostQueueRunner()
        {
            while (true)
            {
                bool wait = false;
                byte[] content = null;
                lock (this._queue)
                {
                    // The dequeue happens under the lock but the post happens outside it, so
                    // PostMessage is never blocked by a slow request.
                    if (this._queue.Count == 0) { wait = true; }
                    else { content = this._queue.Dequeue(); }//We carry the content out of the lock
                }

                if (wait)
                {
                    await _semaphore.WaitAsync();
                    // Any wake-up other than quitting just loops back to check the queue again.
                    if (_quit) break;
                    continue;
                }


                try
                {
                    HttpResponseMessage response = await _httpClient.PostAsync(_postUrl,
                        new ByteArrayContent(content));

                    // Any status other than 200 is logged and the message is dropped, with no
                    // retry.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        Debug.LogError($"Could not log to {_postUrl} : {response}");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Could not post to {_postUrl} : {e}");

                }

            }

            // This cleanup is reached only after the loop breaks on quit.
            try
            {
                this._httpClient.Dispose();
                this._semaphore.Dispose();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not close down poster cleanly " + e);
            }

        }
    }
}
