/*
 * Collects analytics events, stores each one as its own JSON file under the app's persistent data
 * folder, and uploads all stored files together in one POST. QueueEvent puts events in a bounded
 * in-memory queue and signals a semaphore. A single background loop takes events in order, and
 * Process writes each one to a file. After writing, Process either uploads at once when the
 * written size reaches a threshold, or restarts a short idle timer that uploads later. DoDumpFiles
 * holds _pathLock for the whole list, read, upload and delete, so writes wait for it. Start must
 * run first: it creates the lock, resolves the endpoint and folder, and uploads files already in
 * the folder before the loop starts.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using BelvoTo.UnityUtil;
using TorvoLia.UnityUtil;

namespace BelvoTo.InternalBackend.Analytics
{
    public class AnalyticsManager : MonoBehaviour
    {
        private const string _analyticsFolderName = "AnalyticsEvents";
        /// <summary>
        /// Measured in JSON string length (UTF-16 characters) and compared with _cacheSize after
        /// each write.
        /// </summary>
        private const long _sizeDumpThreshold = 5000;
        /// <summary>
        /// Seconds, applied as the HttpClient timeout for each upload.
        /// </summary>
        private const float _uploadTimout = 10;
        /// <summary>
        /// Milliseconds without a new event before the stored files are uploaded.
        /// </summary>
        private const int _idleUploadTimeMillis = 3000;

        /// <summary>
        /// Uploaded files are only deleted if this was true when the upload started (unless Offline is set).
        /// </summary>
        public static bool DidCheckVersion = false;
        /// <summary>
        /// If true, uploaded files are deleted regardless of DidCheckVersion.
        /// </summary>
        public static bool Offline = false;

        private static string _analyticsPath;
        private static string _analyticsEndPoint;

        /// <summary>
        /// Characters written by Process since the last deletion. It does not count files already
        /// present at startup. It is reset only when files are deleted, so kept files leave it high
        /// and the next event triggers another upload.
        /// </summary>
        private static long _cacheSize = 0;

        private static readonly object _idleTimeoutLock = new object();
        /// <summary>
        /// Source for the pending idle upload; it is replaced or cleared only under
        /// _idleTimeoutLock.
        /// </summary>
        private static CancellationTokenSource _idleUploadTimeCts = null;

        // 1000 limit to avoid building up too much memory in edge cases.
        // Note that indivudal files can still be large (several MB) during lengthy play sessions.
        private const int _maxQueueEntries = 1000;
        /// <summary>
        /// Counts events ready to take. It is released only after an enqueue, under the queue lock,
        /// while the queue holds fewer than 1000 items, and it never exceeds the queue count, so
        /// Release cannot pass the maximum.
        /// </summary>
        private static readonly SemaphoreSlim _queueSemaphore = new SemaphoreSlim(0, _maxQueueEntries);
        private static readonly Queue<BaseAnalyticsEvent> _eventQueue = new();
        /// <summary>
        /// Process writes under this lock and DoDumpFiles lists, reads, uploads and deletes under
        /// it, so a file written during an upload is left for the next upload instead of being
        /// deleted unsent.
        /// </summary>
        private static SemaphoreSlim _pathLock;

        private async void Start()
        {
            // Must exist before DumpFilesOnInit and Process, which both wait on it.
            _pathLock = new SemaphoreSlim(1, 1);

            _analyticsEndPoint = BackendEnvironmentSetup.GetStorageUrl("/api/v3/log/logs");
            _analyticsPath = Path.Combine(Application.persistentDataPath, _analyticsFolderName);

            // Awaited so files already stored are sent before the queue loop starts writing new
            // ones.
            await DumpFilesOnInit();

            StartProcessQueue();
        }

        private void OnDestroy()
        {
            _pathLock?.Dispose();
        }

        private static async Task DumpFilesOnInit()
        {
            Debug.Log("[Analytics] Dumping files on initialization");
            await Task.Run(async () =>
            {
                // Creating the folder first keeps GetFiles in DoDumpFiles and the writes in
                // Process from failing on a missing directory.
                if (!Directory.Exists(_analyticsPath)) Directory.CreateDirectory(_analyticsPath);

                await DoDumpFiles();
            });
        }

        public static void QueueEvent(BaseAnalyticsEvent e)
        {
            lock (_eventQueue)
            {
                // Once 1000 events are waiting, further events are dropped without notice.
                if (_eventQueue.Count < _maxQueueEntries)
                {
                    _eventQueue.Enqueue(e);
                    _queueSemaphore.Release();
                }
            }
        }

        private static void StartProcessQueue()
        {
            // Fire-and-forget: the loop runs for the life of the process and its task is never
            // observed.
            _ = Task.Run(ProcessQueueAsync);
        }

        private static async Task ProcessQueueAsync()
        {
            while (true)
            {
                // Each successful wait matches one earlier enqueue, so Dequeue always finds an
                // item.
                await _queueSemaphore.WaitAsync();
                BaseAnalyticsEvent next;
                lock (_eventQueue)
                {
                    next = _eventQueue.Dequeue();
                }

                // Process is awaited, so events are written one at a time in queue order; a null
                // event only consumes its signal.
                if (next != null)
                    await Process(next);
            }
        }

        private static void CancelIdleTimer()
        {
            lock (_idleTimeoutLock)
            {
                if (_idleUploadTimeCts != null)
                {
                    // Cancelling makes the pending Task.Delay throw TaskCanceledException, which
                    // RunIdleTimer swallows; an upload already past the delay keeps running.
                    _idleUploadTimeCts.Cancel();
                    _idleUploadTimeCts.Dispose();
                    _idleUploadTimeCts = null;
                }
            }
        }

        private static void StartIdleTimer()
        {
            lock (_idleTimeoutLock)
            {
                if (_idleUploadTimeCts != null)
                {
                    _idleUploadTimeCts.Cancel();
                    _idleUploadTimeCts.Dispose();
                    _idleUploadTimeCts = null;
                }

                // Each call restarts the 3000 ms wait, so the timer upload fires only after three
                // seconds with no newer event.
                _idleUploadTimeCts = new CancellationTokenSource();
                _ = RunIdleTimer(_idleUploadTimeCts.Token);
            }
        }

        private static async Task RunIdleTimer(CancellationToken cancellationToken)
        {
            try
            {
                // Only the delay observes the token; a started DoDumpFiles cannot be cancelled.
                await Task.Delay(_idleUploadTimeMillis, cancellationToken);
                await DoDumpFiles();
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Cancels a pending timer upload before writing. Example: with events of about 1200
        /// characters, the fifth write brings _cacheSize to 6000, which meets the 5000 threshold
        /// and uploads at once; after four writes (4800) only the idle timer is restarted.
        /// </summary>
        private static async Task Process(BaseAnalyticsEvent e)
        {
            CancelIdleTimer();

            // A fresh GUID gives each event a unique file name, so writes never collide; upload
            // order follows Directory.GetFiles, which does not promise write order.
            var fileId = System.Guid.NewGuid().ToString();
            var path = Path.Combine(_analyticsPath, fileId);

            // Each file holds exactly one JSON object, which DoDumpFiles later joins with commas.
            var json = JsonHelper.ToJson(e, false, TypeNameHandling.None, NullValueHandling.Include);

            //Multiple threads may access this function in the same call, but file ids are always
            //unique, so we only need a try-finally block here.
            await _pathLock.WaitAsync();
            try
            {
                await File.WriteAllTextAsync(path, json);
                _cacheSize += json.Length;
            }
            finally
            {
                _ = _pathLock.Release();
            }

            if (_cacheSize >= _sizeDumpThreshold)
            {
                await DoDumpFiles();
            }
            else
            {
                StartIdleTimer();
            }
        }

        /// <summary>
        /// Every exit releases _pathLock once: a GetFiles failure releases and returns, and all
        /// other paths release in finally. That includes the early return on an empty folder, which
        /// deletes nothing but resets _cacheSize to zero.
        /// </summary>
        private static async Task DoDumpFiles()
        {
            await _pathLock.WaitAsync();

            var sb = new StringBuilder("{\"events\":[");

            var i = 0;
            // Starts true, so if reading a file throws, finally still deletes every listed file
            // before the exception propagates.
            var shouldDeleteFiles = true;
            // A snapshot taken at the start, so a change to DidCheckVersion during the upload does
            // not decide this batch.
            var didCheckVersionBeforeUploadStarted = DidCheckVersion;

            string[] files;
            try
            {
                files = Directory.GetFiles(_analyticsPath);
            }
            catch
            {
                Debug.LogError("[Analytics] Could not read analytics files for uploading");
                _ = _pathLock.Release();
                return;
            }

            try
            {
                if (files.Length == 0) return;

                // Inserting the first element
                sb.Append(await File.ReadAllTextAsync(files[i]));
                i++;

                for (; i < files.Length; i++)
                {
                    sb.Append("," + await File.ReadAllTextAsync(files[i]));
                }

                sb.Append("]}");

                var (success, whatToDoNow) = await SendDataToEndpoint(sb.ToString());
                Debug.Log("[Analytics] " + (success ? "Uploaded successfully" : "Upload failed"));

                // Deletion follows the command, not success: an HTTP error status returns
                // DeleteFiles, so those files are dropped too when Offline is set or the version
                // check had run; TryAgain keeps them.
                if(Offline)
                    shouldDeleteFiles = whatToDoNow == PostUpdateCommand.DeleteFiles;
                else
                    shouldDeleteFiles = whatToDoNow == PostUpdateCommand.DeleteFiles && didCheckVersionBeforeUploadStarted;
            }
            finally
            {
                if (shouldDeleteFiles)
                {
                    // Delete uploaded files
                    foreach (var t in files)
                    {
                        try
                        {
                            File.Delete(t);
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError("[Analytics] Error deleting files: " + e);
                        }
                    }

                    _cacheSize = 0;
                }

                _ = _pathLock.Release();
            }
        }

        private enum PostUpdateCommand
        {
            DeleteFiles, //On error, we still want to clear out old errors despite uploading failing
            TryAgain //On error, we want to try again
        }

        /// <summary>
        /// Never throws to its caller: every path returns a success flag and a command for
        /// DoDumpFiles. A new HttpClient is created and disposed on each call.
        /// </summary>
        private static async Task<(bool, PostUpdateCommand)> SendDataToEndpoint(string json)
        {
            try
            {
                using var httpClient = SXRHTTP.NewHttpClient(
                    addInfoHeaders: true
                );

                // Set timeout
                httpClient.Timeout = System.TimeSpan.FromSeconds(_uploadTimout);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The hash covers the exact body string that is sent, so both must come from the
                // same json value.
                var hash = HashGenerator.ComputeHmacSha256(json);
                var url = _analyticsEndPoint + "?hash=" + hash;
                var result = await httpClient.PostAsync(url, content);

                // Any HTTP response, whatever its status, leads to DeleteFiles;
                // IsSuccessStatusCode only changes the logged message.
                return (result.IsSuccessStatusCode, PostUpdateCommand.DeleteFiles);

            }
            catch (TaskCanceledException e) when (e.InnerException is TimeoutException)
            {
                // Reached only when the cancellation wraps a TimeoutException; the files are kept
                // for another attempt.
                Debug.LogException(e);
                return (false, PostUpdateCommand.TryAgain);
            }
            catch (HttpRequestException e)
            {
                Debug.LogException(e);
                if (e.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    // With a socket cause, the error code alone decides: the five listed codes
                    // keep the files and every other code deletes them.
                    switch (socketException.SocketErrorCode)
                    {
                        // if we're offline we don't want to delete
                        case System.Net.Sockets.SocketError.TimedOut:
                        case System.Net.Sockets.SocketError.HostUnreachable:
                        case System.Net.Sockets.SocketError.HostNotFound:
                        case System.Net.Sockets.SocketError.NetworkDown:
                        case System.Net.Sockets.SocketError.NetworkUnreachable:
                            return (false, PostUpdateCommand.TryAgain);
                    }

                    // if the connection failed for any other reason, the user might be online, so delete the file
                    return (false, PostUpdateCommand.DeleteFiles);
                }
                // Without a socket cause, only an inner TimeoutException keeps the files.
                return (false, e.InnerException is TimeoutException ? PostUpdateCommand.TryAgain : PostUpdateCommand.DeleteFiles); // Probably offline or unreachable
            }
            catch (System.Exception e)
            {
                // Any other failure keeps the files, including a TaskCanceledException that does
                // not wrap a TimeoutException.
                Debug.LogException(e);
                return (false, PostUpdateCommand.TryAgain);
            }
        }
    }
}
