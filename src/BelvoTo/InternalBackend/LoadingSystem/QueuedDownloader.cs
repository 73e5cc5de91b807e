/*
 * Runs HTTP calls for the backend through a queue that limits how many run at once, with REST
 * calls returning text or bytes and downloads streaming into a cache file. Unless they pass
 * skipQueue, callers of RunWrappedRequest, RunWrappedRequestBytes and RunWrappedDownload wait in
 * WaitInQueue until the polling loop in RunOnlineQueue sets their QueuePackage to ShouldRun. The
 * request then runs on an HttpClient taken from one of two pools, and the package is marked
 * Completed so the loop can free its slot. Downloads go through DownloadToStream, where a reader
 * task and a writer task pass a ring of buffers between network and file. A SimErrorState can
 * inject error responses or redirect calls to a slow endpoint, offline mode returns an error from
 * REST calls and runs queued offline actions instead, and changing the workspace cancels every
 * package still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ListExtensions = BelvoTo.CSharpUtil.ListExtensions;

namespace BelvoTo.InternalBackend.LoadingSystem
{
    public class QueuedDownloader : IDisposable
    {
        /// <summary>
        /// Slow endpoint that RunPackage and RunPackageFileStream call instead of the real URI when
        /// the SimErrorState asks for a simulated timeout.
        /// </summary>
        private static readonly string _dummyTimeoutURI = "https://beta-storage.backend.example/api/v3/debug/slowendpoint";

        /// <summary>
        /// Idle clients for REST calls, each created with a BaseAddress from _baseURI; a client is
        /// pushed back only after a call that did not throw, and is disposed otherwise.
        /// </summary>
        private readonly Stack<HttpClient> _restClientPool = new Stack<HttpClient>();
        /// <summary>
        /// Idle clients for file downloads; RunPackageFileStream returns one here only after a 200
        /// OK download.
        /// </summary>
        private readonly Stack<HttpClient> _downloadClientPool = new Stack<HttpClient>();

        /// <summary>
        /// Packages waiting for a slot. WaitInQueue fills it from any caller thread, while the
        /// online loop and SetWorkspace empty it, so every access takes lock(_queue).
        /// </summary>
        private readonly List<QueuePackage> _queue = new List<QueuePackage>();
        /// <summary>
        /// Packages the online loop has started. Only RunOnlineQueue touches this list, which is
        /// why it has no lock; its count against _maxActiveDownloads limits concurrency, and
        /// skipQueue packages never enter it, so they never count toward the limit.
        /// </summary>
        private readonly List<QueuePackage> _activeRequests = new List<QueuePackage>();
        /// <summary>
        /// Header sent with each authenticated request, carrying the value of _activeWorkspace.
        /// </summary>
        private const string WorkspaceHeader = "US-Workspace";
        private readonly int _maxActiveDownloads;
        /// <summary>
        /// Bytes read by DownloadToStream across all instances, added with Interlocked.Add and read
        /// with Interlocked.Read so the 64-bit value is never seen half-written.
        /// </summary>
        private static long _totalNumberOfBytesRead = 0;
        public static long TotalNumberOfBytesRead => Interlocked.Read(ref _totalNumberOfBytesRead);
        /// <summary>
        /// Actions stored by AddOfflineRequest; RunOfflineQueue runs them only while offline mode
        /// is on, so actions added while online wait.
        /// </summary>
        private ConcurrentQueue<Action> _offlineActionQueue = new ConcurrentQueue<Action>();
        /// <summary>
        /// When this is null, or when a call passes bypassAuthentication, requests go out without
        /// the Bearer token and workspace headers.
        /// </summary>
        private readonly Func<CancellationToken, Task<string>> _authenticationTokenGetter;
        private string _activeWorkspace;
        private bool _isAlive;
        private bool _offlineMode;
        private string _baseURI;
        private SimErrorState _simErrorState;
        /// <summary>
        /// Shared 200 response returned by every successful DownloadToStream, so callers of
        /// RunWrappedDownload receive this same instance rather than a new one.
        /// </summary>
        private static HttpResponseMessage _okResponse = new HttpResponseMessage(HttpStatusCode.OK);
        private bool _disposed;
        /// <summary>
        /// activeRequests is the number of queued packages allowed to run at once. RunOnlineQueue
        /// must start first: it sets _isAlive to true before its first await, and RunOfflineQueue
        /// would leave its loop at once if it saw the flag still false.
        /// </summary>
        public QueuedDownloader(string baseUri, int activeRequests, Func<CancellationToken, Task<string>> authenticationTokenGetter = null)
        {
            _baseURI = baseUri;
            _maxActiveDownloads = activeRequests;
            _authenticationTokenGetter = authenticationTokenGetter;
            RunOnlineQueue();
            RunOfflineQueue();
        }

        /// <summary>
        /// In offline mode RunWrappedRequest and RunWrappedRequestBytes return an OfflineMode error
        /// without queueing, the online loop stops promoting queued packages, and RunOfflineQueue
        /// starts draining offline actions. RunWrappedDownload does not check this flag.
        /// </summary>
        public void ChangeToOfflineMode() => _offlineMode = true;
        public void ChangeToOnlineMode() => _offlineMode = false;


        /// <summary>
        /// Calls Dispose only if it has not already run.
        /// </summary>
        ~QueuedDownloader()
        {
            if (!_disposed)
            {
                Dispose(); //One way or another we are cleaning up
            }
        }

        /// <summary>
        /// Only clears _isAlive so both polling loops leave at their next check; pooled clients and
        /// packages still waiting in _queue are left as they are.
        /// </summary>
        public void Dispose()
        {
            _isAlive = false;
            _disposed = true;
        }

        public void AddOfflineRequest(Action action) => _offlineActionQueue.Enqueue(action);

        /// <summary>
        /// Polls every 5 ms, plus 100 ms more while online. In offline mode it drains every action
        /// queued so far in one pass; an exception from one action is logged and the remaining
        /// actions still run.
        /// </summary>
        private async void RunOfflineQueue()
        {
            while (_isAlive)
            {
                await Task.Delay(5);
                if (!_offlineMode)
                {
                    await Task.Delay(100);
                }
                else
                {
                    while (_offlineActionQueue.TryDequeue(out var f))
                        try
                        {
                            f?.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                }
            }
        }

        /// <summary>
        /// Promotes at most one queued package per pass, about every 5 ms. Each pass first drops
        /// Completed packages from _activeRequests, then, if a slot is free, takes one package from
        /// _queue under the lock and sets it to ShouldRun, which fires its StateChanged callback
        /// and wakes the caller in WaitInQueue. While offline nothing is promoted, so waiting
        /// callers stay queued.
        /// </summary>
        private async void RunOnlineQueue()
        {
            // Set before the first await so the flag is already true when the constructor goes on
            // to RunOfflineQueue.
            _isAlive = true;
            while (_isAlive)
            {
                await Task.Delay(5);
                if (_offlineMode)
                {
                    await Task.Delay(100);
                }
                else
                {
                    // The index advances only when nothing is removed, so the element shifted into
                    // position i is also checked.
                    for (int i = 0; i < _activeRequests.Count;)
                        if (_activeRequests[i].Completed)
                            _activeRequests.RemoveAt(i);
                        else
                            i++;

                    if (_activeRequests.Count < _maxActiveDownloads)
                    {
                        QueuePackage package = null;
                        bool hasUpdate = false;
                        lock (_queue)
                        {
                            if (_queue.Count > 0)
                            {
                                package = ListExtensions.Pop(_queue);
                                hasUpdate = true;
                            }
                        }

                        if (hasUpdate)
                        {
                            package.State = QueuePackage.PackageState.ShouldRun;
                            _activeRequests.Add(package);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns once the package leaves Idle or the token is cancelled. The callback is attached
        /// before the package is added, so the loop can never change the state before anyone
        /// listens; TrySetResult and TrySetCanceled let whichever comes first win and turn the
        /// other into a no-op.
        /// </summary>
        internal async Task<QueuePackage> WaitInQueue(OperationPriority priority, CancellationToken cancellationToken)
        {
            QueuePackage package = new QueuePackage(priority);
            TaskCompletionSource<QueuePackage.PackageState> cSource = new TaskCompletionSource<QueuePackage.PackageState>();
            // Disposing the registration at the end of the block means a later cancellation of the
            // token no longer touches this source.
            using (cancellationToken.Register(() => { cSource.TrySetCanceled(); }))
            {
                package.StateChanged = state => { cSource.TrySetResult(state); };

                lock (_queue)
                {
                    _queue.Add(package);
                }

                try
                {
                    await cSource.Task;
                }
                catch (OperationCanceledException) // When cancellation is called, the package is marked as cancelled.
                {
                    package.State = QueuePackage.PackageState.Cancelled;
                }
            }

            package.StateChanged = null;
            // The caller reads package.State to choose its path: ShouldRun runs the request, while
            // Cancelled, from the token or from SetWorkspace, leads to a 204 No Content result.
            return package;
        }

        /// <summary>
        /// Returns either the unpacked text with a null error or null text with an error. The
        /// offline check comes before queueing, so offline calls never wait.
        /// </summary>
        public async Task<(string, SynergyHttpError)> RunWrappedRequest(RequestWrapper wrapper, CancellationToken cancellationToken, bool skipQueue = false, bool bypassAuthentication = false)
        {
            if (_offlineMode)
                return (null, new SynergyHttpError(SynergyErrorStatus.OfflineMode, "Offline Mode"));

            var (file, error) = await DoRunWrappedRequest(wrapper, cancellationToken, skipQueue, bypassAuthentication);

            if (error != null)  
                return (null, error);
            
            // Only a 200 OK response reaches this point, since DoRunWrappedRequest turns every
            // other status into an error.
            string result = await USBackendTools.UnpackResponseString(file);
            return (result, error);
        }

        /// <summary>
        /// Same flow as RunWrappedRequest, but unpacks the body as bytes.
        /// </summary>
        public async Task<(byte[], SynergyHttpError)> RunWrappedRequestBytes(RequestWrapper wrapper, CancellationToken cancellationToken, bool skipQueue = false, bool bypassAuthentication = false)
        {
            if (_offlineMode)
                return (null, new SynergyHttpError(SynergyErrorStatus.OfflineMode, "Offline Mode"));

            var (file, error) = await DoRunWrappedRequest(wrapper, cancellationToken, skipQueue, bypassAuthentication);
            
            if (error != null)
                return (null, error);
            
            var result = await USBackendTools.UnpackResponseBytes(file);
            return (result, error);
        }

        /// <summary>
        /// skipQueue builds a ShouldRun package directly, so the call neither waits nor takes one
        /// of the _maxActiveDownloads slots. After the wait, a simulated error replaces the real
        /// call, a ShouldRun package runs through RunPackage and a Cancelled one yields 204 No
        /// Content. Any status other than 200 OK, including that 204, becomes a SynergyHttpError
        /// and the response is not returned.
        /// </summary>
        private async Task<(HttpResponseMessage, SynergyHttpError)> DoRunWrappedRequest(RequestWrapper wrapper, CancellationToken cancellationToken, bool skipQueue = false, bool bypassAuthentication = false)
        {
            QueuePackage package;
            if (skipQueue)
            {
                package = new QueuePackage(OperationPriority.Immediate);
                package.State = QueuePackage.PackageState.ShouldRun;
            }
            else
            {
                package = await WaitInQueue(wrapper.Priority, cancellationToken);
            }

            HttpResponseMessage result = null;
            
            // Tested after the wait, so a simulated error still queues like a real call and
            // replaces even a cancelled package's outcome.
            if (_simErrorState != null && _simErrorState.TestIfCallShouldError())
            {
                result = CreateTestErrorResponse();
            }
            else
            {
                try
                {
                    switch (package.State)
                    {
                        case QueuePackage.PackageState.ShouldRun:
                        {
                            result = await RunPackage(wrapper, cancellationToken, bypassAuthentication, package);
                        }
                            break;
                        case QueuePackage.PackageState.Cancelled:
                        {
                            result = new HttpResponseMessage(HttpStatusCode.NoContent);
                        }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // Unused (306) is the marker for unexpected exceptions. The full exception
                    // text goes into ReasonPhrase.
                    result = new HttpResponseMessage(HttpStatusCode.Unused){ReasonPhrase = "Unexpected exception: " + e.ToString()};
                }
            }

            package.Completed = true;

            // Completed was set just above so the online loop frees this package's slot on its
            // next pass. A null result also takes the error path.
            if (result == null || result.StatusCode != HttpStatusCode.OK)
            {
                var error = await SynergyHttpError.BuildSynergyHttpErrorAsync(result);
                return (null, error);
            }
            else
            {
                return (result, null);
            }
        }

        /// <summary>
        /// Builds and sends one REST call on a pooled client; failures come back as responses
        /// rather than exceptions. A relative RequestUri resolves against the client's BaseAddress,
        /// while the absolute slow endpoint overrides it.
        /// </summary>
        private async Task<HttpResponseMessage> RunPackage(RequestWrapper wrapper, CancellationToken cancellationToken, bool bypassAuthentication, QueuePackage package)
        {
            // Swap to a delayed endpoint if a timeout has been set on SimError
            var alteredRequestURI = wrapper.RequestUri;
            // The swap changes the wrapper object itself, so its Method and FormData stay altered
            // for any later use of the same wrapper.
            if (_simErrorState != null && _simErrorState.TestIfCallShouldTimeout())
            {
                alteredRequestURI = _dummyTimeoutURI;
                wrapper.Method = HttpMethod.Get;
                wrapper.FormData = null; // We cannot call a request with post or form data now
            }
            
            using (var requestMessage = new HttpRequestMessage(wrapper.Method, alteredRequestURI))
            {
                try
                {
                    // The token is fetched for every request, using the request's cancellation
                    // token, and the workspace header is sent alongside it.
                    if (_authenticationTokenGetter != null && !bypassAuthentication)
                    {
                        string token = await _authenticationTokenGetter(cancellationToken);
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        requestMessage.Headers.Add(WorkspaceHeader, _activeWorkspace);
                    }
                }
                catch(Exception e)
                {
                    // Any failure getting the token, including cancellation, becomes a 401
                    // response, which DoRunWrappedRequest then reports as an error.
                    Debug.LogException(e);
                    return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                }
                
                // FormData takes precedence when both FormData and FromBody are set.
                if (wrapper.FormData != null)
                    requestMessage.Content = wrapper.FormData;
                else if (wrapper.FromBody != null)
                    requestMessage.Content = wrapper.FromBody;

                long postContentLength = requestMessage.Content?.Headers.ContentLength ?? 0;
                // 1 << 19 is 524,288 bytes, half a mebibyte, so mbPostSize counts half-mebibyte
                // units. For example, an 8 MiB body (8,388,608 bytes) gives 16, so 16 seconds is
                // passed to SetTimeout, while a body under 5,767,168 bytes (11 units) keeps the
                // client's default. No content, or an unknown length, counts as 0.
                long mbPostSize = postContentLength / (1 << 19);
                if (mbPostSize > 10)
                {
                    // More than 10 mb should be considered something that requires a mb/s software upload
                    requestMessage.SetTimeout(TimeSpan.FromSeconds(mbPostSize));
                }

                Debug.Log($"Request URI {requestMessage.RequestUri}");
                
                HttpClient client = null;
                try
                {
                    // SendAsync does not throw for error statuses, so a non-200 response still
                    // returns the client to the pool; only exceptions, including cancellation,
                    // dispose it and become a response through ExceptionToResponseMessage.
                    client = GetPooledRestClient();
                    var messageResult = await client.SendAsync(requestMessage, cancellationToken);
                    ReturnRestClientToPool(ref client);
                    return messageResult;
                }
                catch (Exception e)
                {
                    var errorResponse = ExceptionToResponseMessage(e);
                    DisposeClient(ref client);
                    return errorResponse;
                }
            }
        }

        /// <summary>
        /// Unlike the wrapped requests, this returns the raw response, leaves checking its status
        /// to the caller and has no offline check. The simulated error is tested before queueing,
        /// so it returns at once without waiting or taking a slot; a cancelled package gives 204 No
        /// Content.
        /// </summary>
        public async Task<HttpResponseMessage> RunWrappedDownload(RequestWrapper wrapper, string cacheFilePath, CancellationToken cancellationToken, bool skipQueue = false, ProgressHolder progressHolder = null)
        {
            if (_simErrorState != null && _simErrorState.TestIfCallShouldError())
            {
                return CreateTestErrorResponse();
            }
            
            QueuePackage package;
            if (skipQueue)
            {
                package = new QueuePackage(OperationPriority.Immediate);
                package.State = QueuePackage.PackageState.ShouldRun;
            }
            else
            {
                package = await WaitInQueue(wrapper.Priority, cancellationToken);
            }

            HttpResponseMessage result = null;
            try
            {
                switch (package.State)
                {
                    case QueuePackage.PackageState.ShouldRun:
                    {
                        result = await RunPackageFileStream(wrapper, cacheFilePath, cancellationToken, progressHolder);
                    }
                        break;
                    case QueuePackage.PackageState.Cancelled:
                    {
                        result = new HttpResponseMessage((HttpStatusCode.NoContent));
                    }
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                result = new HttpResponseMessage(HttpStatusCode.Unused);
                result.ReasonPhrase = "Unexpected exception: " + e.ToString();
            }

            package.Completed = true;

            return result;
        }

        /// <summary>
        /// Opens the cache file, downloads into it, then keeps the client in the pool after 200 OK
        /// or disposes it otherwise. FileMode.Create replaces any existing file at cacheFilePath.
        /// An empty or whitespace URI, or a file that cannot be opened, returns 409 Conflict
        /// without any network call.
        /// </summary>
        private async Task<HttpResponseMessage> RunPackageFileStream(RequestWrapper wrapper, string cacheFilePath, CancellationToken cancelToken, ProgressHolder progressHolder = null)
        {
            FileStream fileStream = null;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            if (string.IsNullOrEmpty(wrapper.RequestUri) || string.IsNullOrEmpty(wrapper.RequestUri.Trim()))
            {
                response.StatusCode = HttpStatusCode.Conflict;
                response.ReasonPhrase ="Empty request ";

                Debug.LogError("Empty request in wrapper");
                return response;
            }
            try
            {
                fileStream = new FileStream(cacheFilePath, FileMode.Create, FileAccess.ReadWrite);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("Error making filestream in packageFileStream", e));
                response.StatusCode = HttpStatusCode.Conflict;
                response.ReasonPhrase ="Exception: " + e;
            }

            if (fileStream == null) return response;

            
            HttpClient client = null;
            try
            {
                client = GetPooledDownloadClient();

                var requestAdress = wrapper.RequestUri;
                if (_simErrorState != null && _simErrorState.TestIfCallShouldTimeout())
                {
                    requestAdress = _dummyTimeoutURI;
                }
                    
                response = await DownloadToStream(cancelToken, client, requestAdress, fileStream, wrapper.ExpectedLength, progressHolder);
            }
            catch (Exception e)
            {
                response = ExceptionToResponseMessage(e);
            }

            // The file is flushed and closed on every path that gets this far; a failed download
            // leaves whatever bytes were already written in it.
            fileStream.Flush();
            fileStream.Dispose();

            if (HttpStatusCode.OK != response.StatusCode)
            {
                // Both helpers take the client by ref and clear the local; DisposeClient does
                // nothing when GetPooledDownloadClient threw and client is still null.
                DisposeClient(ref client);
            }
            else
            {
                ReturnDownloadClientToPool(ref client);
            }

            return response;
        }

        /// <summary>
        /// Copies the body of requestUri into output through a ring of buffers: a reader task fills
        /// buffers from the network while a writer task drains them to output, so network and disk
        /// work overlap. Success returns _okResponse; any exception becomes a response through
        /// ExceptionToResponseMessage. The buffer set and input are released in finally, while
        /// output stays open for the caller.
        /// </summary>
        private static async Task<HttpResponseMessage> DownloadToStream(CancellationToken cancelToken, HttpClient client,
            string requestUri, Stream output, long expectedLength, ProgressHolder progressHolder = null)
        {
            Stream input = null;
            var response = _okResponse;
            DownloadBuffer[] bufferSet = null;

            try
            {
                try
                {
                    // cancelToken is not passed here, so a TaskCanceledException comes from the
                    // client itself, such as its Timeout, and is rethrown as TimeoutException so
                    // it maps to 408.
                    input = await client.GetStreamAsync(requestUri);
                }
                catch (TaskCanceledException e)
                {
                    Debug.LogException(e);
                    throw new TimeoutException($"GetStreamAsync timeout ");
                }

                bufferSet = DownloadBuffer.GetBufferSet();
                int produceIndex = 0;
                int consumeIndex = 0;
                int bufferRounds = bufferSet.Length;

                // readyToWrite counts filled buffers and starts at 0; readyToRead counts free
                // buffers and starts at bufferRounds. A capacity of bufferRounds + 1 leaves room
                // for the extra wake-up releases at the end of a transfer or after a failure.
                using (var readyToWrite = new SemaphoreSlim(0, bufferRounds + 1))
                {
                    using (var readyToRead = new SemaphoreSlim(bufferRounds, bufferRounds + 1))
                    {
                        bool running = true;
                        Task writeTask = null;
                        Task readTask = null;
                        try
                        {
                            // The writer takes buffers in the order the reader filled them, using
                            // its own consumeIndex, and stops at a buffer whose Count is 0. Its
                            // final release lets the reader's trailing wait complete even when
                            // every buffer was in use, as with a single buffer.
                            writeTask = Task.Run(async () =>
                            {
                                while (running)
                                {
                                    await readyToWrite.WaitAsync(cancelToken);
                                    if (!running)
                                    {
                                        break;
                                    }

                                    var buffer = bufferSet[consumeIndex];
                                    consumeIndex = (consumeIndex + 1) % bufferRounds;
                                    if (buffer.Count == 0)
                                    {
                                        break;
                                    }

                                    try
                                    {
                                        await output.WriteAsync(buffer.Buffer, 0, buffer.Count);
                                    }
                                    catch (Exception)
                                    {
                                        // Wake the reader for its loop wait and its trailing wait.
                                        running = false;
                                        readyToRead.Release(2);
                                        throw;
                                    }

                                    readyToRead.Release();
                                }

                                readyToRead.Release();
                            });

                            // The stream's own Length replaces expectedLength as the progress
                            // total when it reports a nonzero value; streams that cannot report a
                            // length throw here and the passed value is kept.
                            readTask = Task.Run(async () =>
                            {
                                try
                                {
                                    var fileStreamLength = input.Length;
                                    if (fileStreamLength != 0)
                                    {
                                        expectedLength = fileStreamLength;
                                    }
                                }
                                catch (Exception)
                                {
                                    //Ignore setting expectedLength
                                }

                                long numBytesRead = 0;
                                while (running)
                                {
                                    await readyToRead.WaitAsync(cancelToken);
                                    if (!running)
                                    {
                                        break;
                                    }

                                    var buffer = bufferSet[produceIndex];
                                    produceIndex = (produceIndex + 1) % bufferRounds;

                                    int bytesRead;
                                    try
                                    {
                                        bytesRead = await input.ReadAsync(buffer.Buffer, 0, buffer.Buffer.Length);
                                    }
                                    catch (Exception)
                                    {
                                        // Wake the writer so it can leave its loop.
                                        running = false;
                                        readyToWrite.Release();
                                        throw;
                                    }

                                    // Added to the static total right after each read, including
                                    // the final zero-byte read.
                                    Interlocked.Add(ref _totalNumberOfBytesRead, bytesRead);

                                    buffer.Count = bytesRead;
                                    // Released before the cancellation check so the buffer just
                                    // read still reaches the writer before the reader stops.
                                    readyToWrite.Release();

                                    cancelToken.ThrowIfCancellationRequested();

                                    numBytesRead += bytesRead;
                                    // Progress gets the running total after every read; chunks of
                                    // 1000, 1000 and 500 bytes report 1000, 2000, 2500, then 2500
                                    // again for the empty read.
                                    progressHolder?.SetProgress(numBytesRead, expectedLength);
                                    if (bytesRead == 0)
                                    {
                                        break;
                                    }
                                }


                                // After the loop, waits for one more free buffer and writes a
                                // zero-count end marker into it, so the writer always finds one;
                                // if the writer already stopped on the end-of-stream buffer, this
                                // marker is never read.
                                await readyToRead.WaitAsync(cancelToken);
                                bufferSet[produceIndex].Count = 0;
                                readyToWrite.Release();
                            });

                            await Task.WhenAll(readTask, writeTask);
                        }
                        catch (Exception)
                        {
                            // Stops both loops and waits for both tasks, so neither still touches
                            // the buffers or streams when finally frees them.
                            running = false;

                            await Task.WhenAll(readTask, writeTask);

                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                response = ExceptionToResponseMessage(e);
                Debug.Log("Request uri was " + requestUri);
                Debug.Log("Is now statuscode " + response.StatusCode);
            }
            finally
            {
                // bufferSet is still null when GetStreamAsync failed, so only a set actually taken
                // is returned.
                if (bufferSet != null)
                {
                    DownloadBuffer.FreeBufferSet(bufferSet);
                }

                if (input != null)
                {
                    input.Dispose();
                }
            }

            return response;
        }

        /// <summary>
        /// Timeouts become 408. An HttpRequestException that carries a status code (a failed
        /// GetStreamAsync) gives that code. For other exceptions, the first three characters of the
        /// message are parsed as the status code, so "404 (Not Found)" becomes 404. Messages that do
        /// not start with a number, or are shorter than three characters, become 306 Unused.
        /// </summary>
        private static HttpResponseMessage ExceptionToResponseMessage(Exception e)
        {
            Debug.LogError(e);
            var response = new HttpResponseMessage();
            // An HttpRequestException wrapping a WebException counts as a timeout only when the
            // inner message contains "timed out" in any letter case.
            if (e is TimeoutException || 
                e is HttpRequestException && e.InnerException != null 
                && e.InnerException is WebException && e.InnerException.Message.ToLower().Contains("timed out"))
            {
                response = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
                response.ReasonPhrase = "Timeout";
            }
            else
            {
                int value;
                try
                {
                    // An HttpRequestException whose StatusCode is null falls through to the
                    // message parse, so a message such as "500 Internal Server Error" gives 500.
                    value = e is HttpRequestException { StatusCode: HttpStatusCode code } ? (int) code : int.Parse(e.Message.Substring(0, 3));
                }
                catch (Exception ee)
                {
                    value = (int) HttpStatusCode.Unused;
                    Debug.LogException(ee);
                    Debug.LogError("Error parsing http error ");
                }

                response.StatusCode = (HttpStatusCode) value;
                response.ReasonPhrase = e.Message;
            }
            
            return response;
        }

        /// <summary>
        /// Builds the injected response from the status code and phrase configured on the
        /// SimErrorState.
        /// </summary>
        private HttpResponseMessage CreateTestErrorResponse()
        {
            return new HttpResponseMessage(_simErrorState.ErrorCode.Value){ReasonPhrase = _simErrorState.ErrorPhrase.Value};
        }

        /// <summary>
        /// On a change, every package still waiting in _queue is removed and set to Cancelled, so
        /// its caller takes the 204 No Content path; requests already running keep going. The queue
        /// is copied and cleared under the lock and states are set outside it, since each change
        /// runs a waiter's callback. Passing the current workspace changes nothing, and RunPackage
        /// reads the new value for requests that start later.
        /// </summary>
        public void SetWorkspace(string activeWorkspace)
        {
            if (_activeWorkspace != activeWorkspace)
            {
                List<QueuePackage> oldQueue;
                lock (_queue)
                {
                    oldQueue = new List<QueuePackage>(_queue);
                    _queue.Clear();
                }

                foreach (var oldRequest in oldQueue)
                {
                    oldRequest.State = QueuePackage.PackageState.Cancelled;
                }
            }

            _activeWorkspace = activeWorkspace;
        }

        public string GetWorkSpace()
        {
            return _activeWorkspace;
        }

        /// <summary>
        /// Reuses the most recently returned download client if one exists, otherwise makes a new
        /// one with a 10-second timeout. The pool has no size limit.
        /// </summary>
        private HttpClient GetPooledDownloadClient()
        {
            HttpClient client = null;
            lock (_downloadClientPool)
            {
                if (_downloadClientPool.Count > 0)
                {
                    client = _downloadClientPool.Pop();
                }
            }

            if (client == null)
            {
                client = SXRHTTP.NewHttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
            }

            return client;
        }

        /// <summary>
        /// Clears the caller's reference so it cannot use or dispose a client that is back in the
        /// pool.
        /// </summary>
        private void ReturnDownloadClientToPool(ref HttpClient client)
        {
            lock (_downloadClientPool)
            {
                _downloadClientPool.Push(client);
                client = null;
            }
        }

        /// <summary>
        /// Like GetPooledDownloadClient, but a new client gets its BaseAddress from _baseURI, so
        /// relative request URIs in RunPackage resolve against it; _baseURI must parse as a Uri.
        /// </summary>
        private HttpClient GetPooledRestClient()
        {
            HttpClient client = null;
            lock (_restClientPool)
            {
                if (_restClientPool.Count > 0)
                {
                    client = _restClientPool.Pop();
                }
            }

            if (client == null)
            {
                client = SXRHTTP.NewHttpClientWithTimeout();
                client.BaseAddress = new Uri(_baseURI);
            }

            return client;
        }

        private void ReturnRestClientToPool(ref HttpClient client)
        {
            lock (_restClientPool)
            {
                _restClientPool.Push(client);
                client = null;
            }
        }

        /// <summary>
        /// Does nothing for a null client; otherwise disposes it and clears the caller's reference.
        /// </summary>
        private void DisposeClient(ref HttpClient client)
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Passing null turns off both simulated errors and simulated timeouts.
        /// </summary>
        public void SetSimErrorState(SimErrorState simErrorState) => _simErrorState = simErrorState;


        /// <summary>
        /// Token a caller holds while waiting for a slot. WaitInQueue, the online loop and
        /// SetWorkspace change its State, and the caller sets Completed when done so the loop can
        /// release the slot. Ordering compares Priority only.
        /// </summary>
        internal class QueuePackage : IComparable<QueuePackage>
        {
            public readonly OperationPriority Priority;
            public bool Completed;
            public Action<PackageState> StateChanged;

            public enum PackageState
            {
                Idle,
                ShouldRun,
                Cancelled,
            }

            private PackageState _state;

            public PackageState State
            {
                get { return _state;}
                // Every assignment fires StateChanged, even when the value does not change.
                set
                {
                    _state = value;
                    StateChanged?.Invoke(_state);
                }
            }

            public QueuePackage(OperationPriority priority)
            {
                // The field is set directly so construction raises no StateChanged call.
                _state = PackageState.Idle;
                Priority = priority;
            }

            public int CompareTo(QueuePackage other)
            {
                return Priority.CompareTo(other.Priority);
            }
        }
    }
}
