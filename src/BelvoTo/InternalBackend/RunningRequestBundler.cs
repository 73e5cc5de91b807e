namespace BelvoTo.InternalBackend {
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /*
     * This class is supposed to optimize the number of http requests sent for each asset that Unity tries to download.
     * ResourceLoader only actually sends a request to Unity to download an AssetBundle if it is not already cached
     * on the client. The Unity download request is also async, adding potentially many seconds of time where each
     * subsequent GetAsset(assetId) call would register as a cache miss, triggering a redundant download if the first
     * download hasn't finished.
     *
     * This class is supposed to cache download Task objects, allowing subsequent requests to register to the download
     * result of the original download.
     */
    public class RunningRequestBundler<TResult> {
        /// <summary>
        /// One queue per key while a download is running. The queue is removed once its task ends,
        /// so a later request for that key starts a fresh download.
        /// </summary>
        private Dictionary<string, RunningTaskQueue> _requests = new Dictionary<string, RunningTaskQueue>();
        private SemaphoreSlim _requestLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// All callers with the same key share a single task, started by the first caller's
        /// taskStartFunc; later callers' functions are ignored. Each caller can cancel
        /// independently.
        /// </summary>
        public async Task<TResult> RequestExecution(string key, Func<CancellationToken, ProgressHolder, Task<TResult>> taskStartFunc, ProgressHolder requesterProgress, CancellationToken requesterToken) {
            RunningTaskQueue runningQueue = null;
            bool isNewRequester;
            WaitingTaskHolder holder = null;

            // The lookup and registration happen under the lock so two concurrent first requests
            // cannot both create a queue for one key.
            await _requestLock.WaitAsync();
            try {
                if (!_requests.TryGetValue(key, out runningQueue) || (runningQueue.TokenSource != null && runningQueue.TokenSource.IsCancellationRequested)) {
                    runningQueue = new RunningTaskQueue(this, key);
                    _requests[key] = runningQueue;
                }

                isNewRequester = runningQueue.RegisterHolder(requesterToken, requesterProgress, out holder);
            }
            finally {
                _requestLock.Release();
            }

            // The task starts outside the lock, so its synchronous part never runs while the lock
            // is held.
            if(isNewRequester)
                runningQueue.RequestExecution(taskStartFunc);

            return await holder.CompletionSource.Task;
        }

        private async Task DetachQueue(string key, RunningTaskQueue queue) {
            await _requestLock.WaitAsync();
            try {
                if (_requests.TryGetValue(key, out var current) && current == queue)
                    _requests.Remove(key);
            }
            finally {
                _requestLock.Release();
            }}

        private class WaitingTaskHolder {
            public string HolderId;
            public CancellationTokenRegistration Registration;
            public readonly TaskCompletionSource<TResult> CompletionSource = new TaskCompletionSource<TResult>();

            public WaitingTaskHolder() {
                HolderId = Guid.NewGuid().ToString();
            }
        }
        
        private class RunningTaskQueue {
            private string _key;
            private RunningRequestBundler<TResult> _bundler;
            private List<WaitingTaskHolder> _holders = new List<WaitingTaskHolder>();

            public CancellationTokenSource TokenSource;
            private ProgressHolder _innerProgress = new ProgressHolder("RunningTaskQueue Inner");

            public RunningTaskQueue(RunningRequestBundler<TResult> bundler, string key) {
                _bundler = bundler;
                _key = key;
            }

            /// <returns>true if request is new, false if it should share an existing request</returns>
            internal bool RegisterHolder(CancellationToken requesterToken, ProgressHolder requesterProgress, out WaitingTaskHolder holder) {
                // Each caller gets its own completion source, so cancelling one caller does not
                // fault the others.
                holder = new WaitingTaskHolder();

                // All requesters watch the same inner progress, with weight 1 inside their own
                // tree.
                requesterProgress.AddChild(1, _innerProgress);
                
                lock (_holders) {
                    _holders.Add(holder);
                }

                // If we haven't started executing yet, start now
                bool isNewRequest = TokenSource == null;
                if (isNewRequest) {
                    // A null TokenSource means nothing is running yet, so the caller that sees it
                    // first starts execution.
                    TokenSource = new CancellationTokenSource();
                }

                // On cancellation, call OneRequestCancelled with holder
                var registration = requesterToken.Register(OneRequestCancelled, holder);
                holder.Registration = registration;
                return isNewRequest;
            }

            public void RequestExecution(Func<CancellationToken, ProgressHolder, Task<TResult>> taskStartFunc) {
                StartRunningTask(taskStartFunc, TokenSource.Token);
            }

            /// <summary>
            /// async void: exceptions from taskStartFunc are caught and forwarded to the holders
            /// instead of escaping.
            /// </summary>
            private async void StartRunningTask(Func<CancellationToken, ProgressHolder, Task<TResult>> taskStartFunc, CancellationToken token) {
                Exception error = null;
                TResult result = default;
                try {
                    result = await taskStartFunc(token, _innerProgress);
                } catch (Exception e) {
                    error = e;
                }

                // Detaching before results are sent means a new request arriving now starts its
                // own download rather than joining one that has finished.
                await _bundler.DetachQueue(_key, this);

                // The task has ended, clean up the TokenSource
                if (TokenSource != null) {
                    TokenSource.Dispose();
                    TokenSource = null;
                }

                WaitingTaskHolder[] holders;
                lock (_holders) {
                    holders = _holders.ToArray();
                }

                // Cleanup
                foreach (var concurrentTaskHolder in holders) {
                    // Registrations are disposed before results are sent, so a late cancellation
                    // cannot remove holders while the lists below are walked.
                    await concurrentTaskHolder.Registration.DisposeAsync();
                }

                _innerProgress.SetFinished();
                // Send results
                if (error == null) {
                    foreach (var holder in holders) {
                        // TrySet is used because a holder may already be cancelled.
                        holder.CompletionSource.TrySetResult(result);
                    }
                }
                else {
                    foreach (var holder in holders) {
                        holder.CompletionSource.TrySetException(error);
                    }
                }
            }

            // Registered as the callback to each requester's CancellationToken
            public void OneRequestCancelled(object holderObject) {
                var holder = holderObject as WaitingTaskHolder;
                if (holder == null)
                    return;
                
                // Cancel that request
                try {
                    // Try-variant, because the task may already be complete.
                    holder.CompletionSource.TrySetCanceled();
                } catch (Exception) {
                    // Eat any SynchronizationContext invalid operations (e.g. from Unity.Main.SynchronizationContext)
                }

                // Detach handlers
                bool noneLeft;
                lock (_holders) {
                    _holders.Remove(holder);
                    noneLeft = _holders.Count == 0;
                }

                // If there are no more cancellation tokens to listen for, then cancel the original task
                if (noneLeft) {
                    TokenSource?.Cancel();
                }
            }
        }
    }
}
