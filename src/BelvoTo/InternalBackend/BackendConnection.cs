/*
 * Wraps the backend's REST API for files, metadata, users, IoT, speech, meetings, LMS sessions and
 * tips, and turns backend files into local paths and shared Unity objects. Most requests are
 * relative paths built from the API version prefix and run through the QueuedDownloader, which
 * returns (value, error) tuples; callback methods await these and pass errors either straight to
 * the caller or through ProcessError, which also raises OnContentError. A file read goes from
 * GetFilePath or GetUnityObject to GetFile, which bundles concurrent requests, and then to
 * LoadFromCacheOrBackend. That step refreshes the info through GetLatestInfo, asks the CacheLoader
 * for a matching copy and otherwise downloads through RunDownloadRequest. Unity objects are
 * registered once per prefab key in _prefabDict, and the instances handed out are tracked in
 * _instanceDict until ReleaseUnityObject returns them. The _latestInfos map, filled by searches
 * and refreshes, lets recently stamped infos skip another refresh.
 */
using Modules.BackendConnection;
using Newtonsoft.Json;
using Synergy.StateManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.InternalBackend.Caching;
using BelvoTo.InternalBackend.LoadingSystem;
using BelvoTo.UnityUtil;
using TorvoLia.UnityUtil;
using Object = UnityEngine.Object;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Holds all per-connection state: the version prefix, the downloader and cache, the request
    /// bundler, the latest-info map and the Unity object registry. Public methods come in callback
    /// and Task forms, and the two forms often route errors differently.
    /// </summary>
    public class BackendConnection
    {
        /// <summary>
        /// Relative endpoint paths. Each is appended to _endpointVersionString, so with endpoint
        /// version 2, /Files/search becomes /api/v2/Files/search.
        /// </summary>
        private const string FilesSearchEndpoint = "/Files/search";
        private const string FilesRefreshEndpoint = "/Files/refresh";
        private const string FilesRefreshMultipleEndpoint = "/Files/refresh-multiple";
        private const string FilesUploadEndpoint = "/Files/upload";
        private const string FilesUpdateEndpoint = "/Files/update";
        private const string FilesDeleteEndpoint = "/Files/delete";
        private const string SpeechListVoiceEndpoint = "/speech/list-voices";
        private const string SpeechTextToSpeechEndpoint = "/speech/text-to-speech";

        /// <summary>
        /// Settings, user, metadata and temporary storage paths. They are joined to the version
        /// prefix in the same way as the file paths.
        /// </summary>
        private const string SettingsGetSettings = "/Settings/settings";
        private const string UsersVersionCheck = "/users/version-check";
        private const string UsersGetOrganizationInformation = "/users/info";
        private const string UsersSetNameInformation = "/users/update-name";
        private const string UsersSetCustomDataInformation = "/users/update-custom-data";
        private const string MetaContainersEndpoint = "/MetaData/containers";
        private const string MetaTagsEndpoint = "/MetaData/tags";
        private const string MetaLanguagesEndpoint = "/MetaData/languages";
        private const string TempDataStorageSet = "/cache/set";

        /// <summary>
        /// IoT client paths. The device list is read with a plain request, and the latest values
        /// are requested with a multipart POST.
        /// </summary>
        private const string IotListDevicesEndpoint = "/iot-client/list-devices";
        private const string IotDataPointsValuesEndpoint = "/iot-client/latest-values";

        /// <summary>
        /// Where tips are read from; a setting the scene may point elsewhere.
        /// </summary>
        public static string TipsAndTricksBaseEndpoint = "https://guidance-content.example";
        /// <summary>
        /// Index file names appended to TipsAndTricksBaseEndpoint. PreDownloadOfflineTips fetches
        /// the offline index while still online.
        /// </summary>
        private const string TipsAndTricksJsonEndpoint = "/index.json";
        private const string TipsAndTricksJsonEndpointOffline = "/index_offline.json";

        /// <summary>
        /// LMS paths are appended to GetFullEndpointURL rather than to the bare prefix. They are
        /// posted with a separate HttpClient instead of the downloader queue.
        /// </summary>
        private const string LmsAuthenticationEndpoint = "/Lms/authenticate";
        private const string LmsCreateSessionEndpoint = "/Lms/createsession";
        private const string LmsEventEndpoint = "/Lms/report";
        private const string LmsKeepSessionAliveEndpoint = "/Lms/keepsessionalive";

        /// <summary>
        /// Meetings list path, requested through the downloader with GET.
        /// </summary>
        private const string SynergyMeetingsListEndpoint = "/Meetings/list";

        /// <summary>
        /// Base URL exactly as given to the constructor. It is also handed to QueuedDownloader,
        /// while most request paths built in this class are relative and leave it out.
        /// </summary>
        private readonly string _baseEndpoint;
        /// <summary>
        /// One of /api/v1, /api/v2 or /api/v3, chosen in the constructor. It prefixes nearly every
        /// request path in this class.
        /// </summary>
        private readonly string _endpointVersionString;

        /// <summary>
        /// Raised by ProcessError for every error except NoContent, after logging and before the
        /// caller's own error callback. Methods that call onError directly do not raise it.
        /// </summary>
        public Action<SynergyHttpError> OnContentError { get; set; }
        /// <summary>
        /// When true, searches, info refreshes, downloads, IoT values and tip images are answered
        /// from the cache or the offline queue. This class only reads the flag, so it stays false
        /// unless a derived class sets it.
        /// </summary>
        protected bool IsOffline;

        /// <summary>
        /// Answers cache path lookups, stores eTags and written files, keeps infos for offline mode
        /// and serves offline searches.
        /// </summary>
        public CacheLoader Cache { get; }
        /// <summary>
        /// Queues the HTTP requests and downloads of this connection, with the concurrency passed
        /// to the constructor.
        /// </summary>
        public readonly QueuedDownloader Downloader;

        /// <summary>
        /// Bundles concurrent executions by string key. File loads use id plus branch, while Unity
        /// object loads from a path use the prefab key, so both kinds of key share one key space.
        /// </summary>
        private readonly RunningRequestBundler<(string, SynergyHttpError)> _runningRequests = new RunningRequestBundler<(string, SynergyHttpError)>();

        /// <summary>
        /// Newest known info per file id. Searches and refreshes stamp each info with
        /// Time.realtimeSinceStartup when they store it, and IsStillValid on that info decides
        /// whether a refresh can be skipped.
        /// </summary>
        private readonly Dictionary<string, BackendFileInfo> _latestInfos = new Dictionary<string, BackendFileInfo>();
        /// <summary>
        /// Maps a prefab key to its master object and the list of instances handed out. For
        /// GameObjects the instances are clones; for other assets each entry is the master itself.
        /// </summary>
        private readonly Dictionary<string, (UnityEngine.Object, List<UnityEngine.Object>)> _prefabDict = new Dictionary<string, (UnityEngine.Object, List<UnityEngine.Object>)>();
        /// <summary>
        /// Reverse map from a handed-out instance to its prefab key, used by ReleaseUnityObject,
        /// RenameUnityObject and the rename helpers.
        /// </summary>
        private readonly Dictionary<UnityEngine.Object, string> _instanceDict = new Dictionary<UnityEngine.Object, string>();

        /// <summary>
        /// Turns a local file path into a Unity object. A null object with no error means success
        /// with nothing registered.
        /// </summary>
        public delegate Task<(UnityEngine.Object, SynergyHttpError)> InnerUnpackFunc(string path);
        /// <summary>
        /// Optional step that LoadFromCacheOrBackend runs on the resolved local path. Its error
        /// becomes the error of the whole load.
        /// </summary>
        public delegate Task<SynergyHttpError> OuterUnpackFunc(string path);

        /// <summary>
        /// Optional. It is passed to the downloader and returned unchanged by
        /// GetAuthenticationTokenGetter.
        /// </summary>
        private readonly Func<CancellationToken, Task<string>> _authenticationTokenGetter;
        /// <summary>
        /// Set only once the SimErrorState singleton exists and null before that, so every use
        /// checks for null first.
        /// </summary>
        private SimErrorState _simErrorState;

        /// <summary>
        /// Builds the downloader and the cache at once. The simulation error state arrives later
        /// through a callback, so requests made before it exists run without any simulated errors.
        /// </summary>
        public BackendConnection(string endpoint, int endpointVersion, int concurrentDownloads = 1, int concurrentCacheOperations = 1, Func<CancellationToken, Task<string>> authenticationTokenGetter = null)
        {
            _baseEndpoint = endpoint;
            _authenticationTokenGetter = authenticationTokenGetter;
            switch (endpointVersion)
            {
                // Any endpoint version other than 1, 2 or 3 only logs an error and leaves the
                // prefix null. String concatenation then treats the prefix as empty.
                case 1:
                    _endpointVersionString = "/api/v1";
                    break;
                case 2:
                    _endpointVersionString = "/api/v2";
                    break;
                case 3:
                    _endpointVersionString = "/api/v3";
                    break;
                default:
                    Debug.LogError("Unsupported endpoint version selected ");
                    break;
            }
            Debug.Log("endpoint: " + _endpointVersionString);

            // The downloader is created before the singleton wait below, so the callback can
            // always hand the state to it.
            Downloader = new QueuedDownloader(_baseEndpoint, concurrentDownloads, _authenticationTokenGetter);

            Cache = new CacheLoader(concurrentCacheOperations);

            // WaitForSingleton runs the callback once SimErrorState is available. The callback
            // stores the state here and passes it to the downloader as well.
            SynergyStateManager.WaitForSingleton<SimErrorState>(this, () =>
            {
                _simErrorState = SynergyStateManager.GetSingleton<SimErrorState>(false);
                Downloader.SetSimErrorState(_simErrorState);
            });
        }


        #region Public Functions

        /// <summary>
        /// Joins base and prefix by Uri rules. Because the prefix starts with a slash, it replaces
        /// any path on the base: a base ending in path /x combined with /api/v2 ends in /api/v2.
        /// The result has no trailing slash, so the LMS paths can be appended directly.
        /// </summary>
        public string GetFullEndpointURL()
        {
            return new Uri(new Uri(_baseEndpoint), _endpointVersionString).ToString();
        }
        /// <summary>
        /// Returns the base URL as stored, without the version prefix.
        /// </summary>
        public string GetEndpointURL()
        {
            return _baseEndpoint;
        }
        
        public Func<CancellationToken, Task<string>> GetAuthenticationTokenGetter()
        {
            return _authenticationTokenGetter;
        }

        /// <summary>
        /// Raised from RunVersionTest with the parsed response whenever the version check returns a
        /// non-empty body.
        /// </summary>
        public event Action<VersionResponse> OnEndPointsChanged;

        /// <summary>
        /// Repeats the version check until it passes or onError declines a retry. It returns true
        /// after onVersionAccepted runs, and false when onError is null or returns false. Each
        /// retry waits 1000 ms before sending the next request.
        /// </summary>
        public async Task<bool> CheckVersion(Action onVersionAccepted, Func<SynergyHttpError, bool> onError)
        {
            while (true)
            {
                SynergyHttpError error = await RunVersionTest();
                if (error == null)
                {
                    // Sent analytics are deleted only once the version was accepted.
                    Analytics.AnalyticsManager.DidCheckVersion = true;
                    onVersionAccepted?.Invoke();
                    return true;
                }

                // onError decides whether to retry. A null callback counts as a refusal, because
                // the null-coalescing fallback is false.
                if (!(onError?.Invoke(error) ?? false))
                {
                    return false;
                }
                Debug.Log("[VersionChecker] Will retry shortly...");
                // The delay comes after the decision, so a refused retry returns at once without
                // waiting.
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Search results are sorted by display title before delivery, and errors pass through
        /// ProcessError. When offline, the cache is searched with the same inclusive and exclusive
        /// settings instead.
        /// </summary>
        public async void SearchBackendForFiles(SearchSettings inclusiveSettings, SearchSettings exclusiveSettings, bool includeSharedWorkspace, OperationPriority priority, Action<List<BackendFileInfo>> onFileListReceived, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            if (IsOffline)
            {

                // The offline answer is built inside a callback handed to the downloader's offline
                // queue. This method returns without awaiting it.
                Downloader.AddOfflineRequest(() =>
                {
                    var localInfos = Cache.SearchFileInfos(inclusiveSettings, exclusiveSettings);
                    onFileListReceived.Invoke(localInfos);
                });
                return;
            }
            var (files, error) = await RunDownloadInfoListRequest(inclusiveSettings, exclusiveSettings, includeSharedWorkspace, priority, onProgress);
            if (error == null)
            {
                // string.Compare is culture-sensitive, so the order follows the current culture.
                // List.Sort is unstable, so files with equal titles keep no fixed order.
                files.Sort((BackendFileInfo x, BackendFileInfo y) => string.Compare(x.GetDisplayTitle(), y.GetDisplayTitle()));
                onFileListReceived.Invoke(files);
            }
            else
            {
                ProcessError(error, onError);
            }

        }

        /// <summary>
        /// Refreshes one info from the server, or reads it from the cache when offline, and stores
        /// it in the latest-info map. Errors go straight to onError, so OnContentError is not
        /// raised.
        /// </summary>
        public async void GetNewestFileInfo(string fileInfoId, OperationPriority priority, Action<BackendFileInfo> onComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            var (info, error) = await RunRefreshInfoRequest(fileInfoId, priority, onProgress);
            if (error == null)
            {
                onComplete.Invoke(info);
            }
            else
            {
                onError.Invoke(error);
            }
        }
        /// <summary>
        /// The same refresh as the callback overload, without progress reporting. The info is
        /// returned only together with a null error.
        /// </summary>
        public async Task<(BackendFileInfo, SynergyHttpError)> GetNewestFileInfoAsync(string fileInfoId, OperationPriority priority)
        {
            var (info, error) = await RunRefreshInfoRequest(fileInfoId, priority, null);
            if (error == null)
            {
                return (info, null);
            }
            return (null, error);
        }
        /// <summary>
        /// A null or empty id list finishes at once with progress 1 and an empty list, and sends no
        /// request. Otherwise all ids are refreshed in one request. lazyRefresh keeps its default
        /// of false, so every id goes to the server.
        /// </summary>
        public async void GetNewestFileInfo(List<string> fileInfoIds, OperationPriority priority, Action<List<BackendFileInfo>> onComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            if (fileInfoIds == null || fileInfoIds.Count == 0)
            {
                Debug.Log("Trying to get newest version of empty list of fieldids");
                onProgress?.Invoke(1);
                onComplete?.Invoke(new List<BackendFileInfo>());
                return;
            }
            var (returnInfos, error) = await RunRefreshMultipleInfoRequest(fileInfoIds, priority, onProgress);
            if (error == null)
            {
                onComplete.Invoke(returnInfos);
            }
            else
            {
                onError.Invoke(error);
            }
        }

        /// <summary>
        /// A file without a thumbnail completes with null bytes rather than an error, unlike
        /// GetPanoramaThumbnail. The thumbnail branch is read through the usual cache-or-download
        /// path at High priority.
        /// </summary>
        public void GetThumbnail(BackendFileInfo fileInfo, Action<byte[]> onComplete, Action<SynergyHttpError> onError)
        {
            if (string.IsNullOrEmpty(fileInfo.Thumbnail))
            {
                onComplete.Invoke(null);
                return;
            }
            GetFileBytes(fileInfo, OperationPriority.High, onComplete, onError, new ProgressHolder("GetThumbnail"), false, BackendFileInfo.FileBranch.Thumbnail);
        }
        /// <summary>
        /// Returns (null, null) when the info has no thumbnail, so callers must check the bytes as
        /// well as the error. It reads at Higher priority where the callback overload uses High.
        /// </summary>
        public async Task<(byte[], SynergyHttpError)> GetThumbnailAsync(BackendFileInfo fileInfo)
        {
            if (string.IsNullOrEmpty(fileInfo.Thumbnail))
            {
                return (null, null);
            }
            var (value, error) = await GetFileBytesAsync(fileInfo, OperationPriority.Higher, new ProgressHolder("GetThumbnail"), false, BackendFileInfo.FileBranch.Thumbnail);
            if (value == null || error != null)
            {
                return (null, error);
            }
            return (value, null);
        }

        /// <summary>
        /// A missing panorama thumbnail reports NotFound straight to onError, without ProcessError,
        /// and no request is made.
        /// </summary>
        public virtual void GetPanoramaThumbnail(BackendFileInfo fileInfo, Action<byte[]> onComplete, Action<SynergyHttpError> onError)
        {
            if (string.IsNullOrEmpty(fileInfo.PanoramaThumbnail))
            {
                var error = new SynergyHttpError(SynergyErrorStatus.NotFound, "No thumbnail found for file " + fileInfo.originalFileName);
                onError?.Invoke(error);
                return;
            }
            GetFileBytes(fileInfo, OperationPriority.Higher, onComplete, onError, new ProgressHolder("GetPanorama"), false, BackendFileInfo.FileBranch.PanoramaThumbnail);
        }

        /// <summary>
        /// Same shape as the panorama getter. An info with no metadata file name fails with
        /// NotFound before any request.
        /// </summary>
        public virtual void GetContentMetadata(BackendFileInfo fileInfo, Action<byte[]> onComplete, Action<SynergyHttpError> onError)
        {
            if (string.IsNullOrEmpty(fileInfo.ContentMetadataFile))
            {
                var error = new SynergyHttpError(SynergyErrorStatus.NotFound, "No content metadata found for file " + fileInfo.originalFileName);
                onError?.Invoke(error);
                return;
            }
            GetFileBytes(fileInfo, OperationPriority.Higher, onComplete, onError, new ProgressHolder("GetContentMetadata"), false, BackendFileInfo.FileBranch.ContentMetadata);
        }

        /// <summary>
        /// Resolves the file to a local path through GetFilePath, then reads the whole file
        /// synchronously inside the completion callback. Errors reach onError through ProcessError.
        /// Exceptions from the read itself are not caught here.
        /// </summary>
        public void GetFileBytes(BackendFileInfo fileInfo, OperationPriority priority, Action<byte[]> onFileReady, Action<SynergyHttpError> onError, ProgressHolder progressHolder = null, bool ignoreId = false, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
        {
            GetFilePath(fileInfo, priority, (string path) =>
            {
                var fileBytes = File.ReadAllBytes(path);
                onFileReady.Invoke(fileBytes);

            }, onError, progressHolder, ignoreId, fileBranch);
        }
        /// <summary>
        /// Awaits the local path and then reads the file asynchronously. Errors from the path step
        /// are returned unchanged, without ProcessError.
        /// </summary>
        public async Task<(byte[], SynergyHttpError)> GetFileBytesAsync(BackendFileInfo fileInfo, OperationPriority priority, ProgressHolder progressHolder = null, bool ignoreId = false, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
        {
            var (path, error) = await GetFilePathAsync(fileInfo, priority, progressHolder, ignoreId, fileBranch);
            if (error != null)
            {
                return (null, error);
            }
            var fileBytes = await File.ReadAllBytesAsync(path);
            if (fileBytes != null)
            {
                return (fileBytes, null);
            }
            return (null, new SynergyHttpError(SynergyErrorStatus.Other, "Could not read bytes from file path."));
        }
        #endregion
        #region Private Communication Methods

        /// <summary>
        /// Common entry for all file loads. It chooses between a direct load and a bundled one and
        /// passes the optional unpack step along.
        /// </summary>
        private async Task<(string, SynergyHttpError)> GetFile(BackendFileInfo fileInfo, OperationPriority priority, ProgressHolder progressHolder, CancellationToken token, OuterUnpackFunc unpackFunc = null, bool ignoreId = false, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
        {
            if (ignoreId)
            {
                return await LoadFromCacheOrBackend(token, fileInfo, fileBranch, priority, unpackFunc, progressHolder, ignoreId);
            }
            // Concurrent requests for the same file id and branch share one running execution
            // through _runningRequests. The key joins the id and the branch name, so the thumbnail
            // and the main file of one id are fetched separately. With ignoreId the request skips
            // this bundling, because the id may not identify the content.
            var requestKey = fileInfo.id + fileBranch.ToString();
            // Inside the bundle, the bundler's own token and progress holder are used. ignoreId is
            // fixed to false here, because this branch only runs without it.
            return await _runningRequests.RequestExecution(requestKey, async (t, p) => { return await LoadFromCacheOrBackend(t, fileInfo, fileBranch, priority, unpackFunc, p, false); }, progressHolder, token);
        }

        /// <summary>
        /// Predicts whether GetUnityObject would unpack again for this info and branch, or for the
        /// preloaded path when one is given.
        /// </summary>
        public bool WillCauseANewObjectToLoad(BackendFileInfo fileInfo, BackendFileInfo.FileBranch fileBranch, string preloadedPath, bool ignoreId)
        {
            if (ignoreId)
            {
                return true;
            }

            // This key must be built exactly as in GetUnityObject and ClearCachedUnityObject: id,
            // branch and eTag joined by underscores, or the local file path when one is given. A
            // change in the eTag therefore gives a new key, so a newer version loads as a separate
            // object.
            var prefabKey = preloadedPath ?? fileInfo.id + "_" + fileBranch.ToString() + "_" + GetEtagFromFileInfo(fileInfo);

            bool doLoad = !_prefabDict.ContainsKey(prefabKey);
            Debug.Log("file prefabKey " + prefabKey + " will cause new load " + doLoad);
            if (doLoad) return doLoad;
            

            // The key can still exist while its master object is null, for example after the
            // object was destroyed by Unity. In that case a new load is reported, so callers do
            // not hand out instances of a dead object.
            if (_prefabDict[prefabKey].Item1 == null)
            {
                Debug.Log("BACKENDCACHE Key " + prefabKey + " does not have valid object but has " + _prefabDict[prefabKey].Item2.Count + " instances");
                return true;
            }


            return false;
        }

        /// <summary>
        /// Supplies the last segment of the prefab key. For example, the id abc, the Default branch
        /// and the eTag e1 give the key abc_Default_e1.
        /// </summary>
        private string GetEtagFromFileInfo(BackendFileInfo fileInfo)
        {
            if (!string.IsNullOrEmpty(fileInfo.eTag))
            {
                return fileInfo.eTag;
            }
            // A missing eTag becomes an empty segment, so prefab keys stay well formed, as in
            // "abc_Default_".
            return "";
        }

        /// <summary>
        /// Progress is split between loading and unpacking. Without an unpack function, only the
        /// load child is registered, so loading alone fills half of the holder's weight before
        /// SetFinished completes it.
        /// </summary>
        private async Task<(string, SynergyHttpError)> LoadFromCacheOrBackend(CancellationToken token, BackendFileInfo fileInfo, BackendFileInfo.FileBranch fileBranch, OperationPriority priority, OuterUnpackFunc unpackFunc, ProgressHolder progressHolder, bool ignoreId = false)
        {
            
            // Stays null unless the cache lookup matches or a download completes. The method
            // returns this value as the path.
            string cachedPathFound = null;

            // Both child holders are created up front. The unpack holder is attached only when
            // there is an unpack step, so no idle child adds to the parent's total.
            ProgressHolder progressLoad = new ProgressHolder("LoadCache");
            ProgressHolder progressUnpack = new ProgressHolder("UnpackCache");
            progressHolder.AddChild(0.5f, progressLoad);

            if (unpackFunc != null)
            {
                progressHolder.AddChild(0.5f, progressUnpack);

            }
            SynergyHttpError error = null;

            // With ignoreId the info is neither refreshed nor looked up in the cache. The file is
            // always downloaded to the external caching path.
            if (!ignoreId)
            {
                (fileInfo, error) = await GetLatestInfo(fileInfo, priority);
                if (error != null)
                {
                    return (null, error);
                }

                bool cachingDone = false;

                // The cache lookup reports back through a callback. The flag set inside it is
                // polled every 10 ms until the lookup has answered. The delay observes the token,
                // so a cancellation ends the wait by throwing.
                Cache.AddRequest(new CacheLoader.CacheGetPathOperation(fileInfo, priority, (status, cachePath) =>
                {
                    if (status == CacheLoader.CacheFileStatus.Matching)
                    {
                        // A simulated cache miss ignores a matching cached path, so the download
                        // path is taken even though the file is present.
                        if (_simErrorState == null || !_simErrorState.SimulateCacheMiss.Value)
                        {
                            cachedPathFound = cachePath;
                        }
                    }
                    cachingDone = true;

                }, fileBranch));
                while (!cachingDone)
                {
                    await Task.Delay(10, token);

                }
            }

            if (string.IsNullOrWhiteSpace(cachedPathFound))
            {
                // The download writes to the external caching path and reports to the load child,
                // so a fresh download fills the first half of the outer holder.
                error = await RunDownloadRequest(fileInfo, priority, progressLoad, fileBranch, token, ignoreId);
                // A cancelled download leaves cachedPathFound empty even without an error. The
                // unpack step is then skipped and the caller receives a null path.
                if (error == null && token.IsCancellationRequested == false)
                {
                    // The path is derived again from the same info and branch that
                    // RunDownloadRequest used, so it names the file just written.
                    cachedPathFound = Cache.GetPathForExternalCaching(fileInfo, ignoreId, fileBranch);
                }


            }

            // Unpacking runs only when a path exists, so a failed download returns the download
            // error unchanged.
            if (!string.IsNullOrWhiteSpace(cachedPathFound) )
            {
                // A cache hit never touches the load child, so the child is completed here to fill
                // its half in either case.
                progressLoad.SetFinished();
                // What was read online is kept for offline mode (CacheLoader.ChangeToOfflineMode).
                if (!ignoreId && !IsOffline)
                {
                    // The info is saved as JSON under its id.
                    Cache.SaveFileOfflineMode(JsonHelper.ToJson(fileInfo), fileInfo.id);
                }
                if (unpackFunc != null)
                {
                    // The unpack error replaces the null download error. Unpacking runs after
                    // cache hits as well as after fresh downloads.
                    error = await unpackFunc(cachedPathFound);
                }
            }

            // The outer holder is finished on every path that reaches this point, success or
            // failure. An early return on an info error skips it.
            progressHolder.SetFinished();
            return (cachedPathFound, error);
        }

        /// <summary>
        /// Callback wrapper around GetFile without an unpack step. A default holder is created when
        /// none is given, because LoadFromCacheOrBackend attaches children to it without a null
        /// check.
        /// </summary>
        public async void GetFilePath(BackendFileInfo fileInfo, OperationPriority priority, Action<string> onComplete, Action<SynergyHttpError> onError, ProgressHolder progressHolder = null
            , bool ignoreId = false, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default, CancellationToken token = default)
        {
            if (progressHolder == null)
            {
                progressHolder = new ProgressHolder("DefaultGetFile");
            }

            // The path is delivered on success only. Errors go through ProcessError, which also
            // raises OnContentError.
            var (path, error) = await GetFile(fileInfo, priority, progressHolder, token, null, ignoreId, fileBranch);

            if (error != null)
            {
                ProcessError(error, onError);
            }
            else
            {
                onComplete?.Invoke(path);
            }

        }
        /// <summary>
        /// Task-based twin of GetFilePath. Errors are returned instead of going through
        /// ProcessError, so OnContentError is not raised.
        /// </summary>
        public async Task<(string, SynergyHttpError)> GetFilePathAsync(BackendFileInfo fileInfo, OperationPriority priority, ProgressHolder progressHolder = null
             , bool ignoreId = false, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
        {
            if (progressHolder == null)
            {
                progressHolder = new ProgressHolder("DefaultGetFile");
            }

            // A fresh source that nothing cancels, so the load cannot be cut short from outside
            // this method.
            var cancelSource = new CancellationTokenSource();
            var (path, error) = await GetFile(fileInfo, priority, progressHolder, cancelSource.Token, null, ignoreId, fileBranch);

            if (error != null)
            {
                return (null, error);
            }
            
            return (path, null);

        }

        /// <summary>
        /// Returns a new instance of the object unpacked from a backend file or a preloaded local
        /// file. The first call for a key unpacks and registers the master, and later calls reuse
        /// it. Backend files are bundled by id and branch inside GetFile, and preloaded files by
        /// the prefab key.
        /// </summary>
        public async Task<(UnityEngine.Object, SynergyHttpError)> GetUnityObject(string preloadedPath, BackendFileInfo fileInfo, OperationPriority priority, ProgressHolder progressHolder, InnerUnpackFunc unpackFunc, BackendFileInfo.FileBranch fileBranch)
        {
            SynergyHttpError error = null;

            // A preloaded local path is used directly as the prefab key. Otherwise the key is the
            // id, branch and eTag of the info passed in. When this info is outdated, the key can
            // differ from the refreshed info that is actually downloaded.
            var prefabKey = preloadedPath;
            // Only backend files go through GetFile. A preloaded path is never refreshed,
            // downloaded or checked against the cache.
            if (prefabKey == null)
            {
                prefabKey = fileInfo.id + "_" + fileBranch.ToString() + "_" + GetEtagFromFileInfo(fileInfo);
                (_, error) = await GetFile(fileInfo, priority, progressHolder, new CancellationTokenSource().Token, (path) =>
                {
                    // The unpack function registers the master object under the prefab key once.
                    // Later calls with the same key find it and skip unpacking.
                    return UnpackFileToRegisteredUnityObject(path, prefabKey, unpackFunc);
                }, false, fileBranch);
            }
            else
            {
                (_, error) = await _runningRequests.RequestExecution(prefabKey, async (t, p) => {
                    // Concurrent callers with the same preloaded path share this execution, so the
                    // file is unpacked at most once for them.
                    var inner_error = await UnpackFileToRegisteredUnityObject(preloadedPath, prefabKey, unpackFunc);
                    // The path is returned only on success, in the path-and-error shape the
                    // bundler carries for every key.
                    return (inner_error == null ? preloadedPath : null, inner_error);
                },
                progressHolder, new CancellationTokenSource().Token);

            }

            UnityEngine.Object obj = null;
            // The shared load can succeed for many callers at once, but each caller still receives
            // its own instance here.
            if (error == null)
            {
                // Each successful call adds one instance to the key's list. Every returned object
                // must be handed back through ReleaseUnityObject, so the master is destroyed only
                // when the last instance goes.
                obj = AddNewInstance(prefabKey, out error);
            }
            return (obj, error);


        }

        /// <summary>
        /// An object from an absolute URL (no backend file info), downloaded once into path, then unpacked and
        /// registered under prefabKey like a backend file.
        /// </summary>
        public async Task<(UnityEngine.Object, SynergyHttpError)> GetUnityObject(string url, string path, string prefabKey, OperationPriority priority, ProgressHolder progressHolder, InnerUnpackFunc unpackFunc, CancellationToken token)
        {
            // Uses the same bundler as file loads, keyed by prefabKey, so parallel callers for one
            // key download and unpack only once.
            var (_, error) = await _runningRequests.RequestExecution(prefabKey, async (t, p) =>
            {
                // A file already at path is used as it is, with no version check. Only a missing
                // file is downloaded.
                if (!File.Exists(path))
                {
                    // The folder is created first, since the download writes straight to path.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var result = await Downloader.RunWrappedDownload(new RequestWrapper(url) { Priority = priority }, path, t, false, p);
                    if (result.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // A non-OK answer removes whatever was written, so the next call downloads
                        // again instead of reusing a partial file.
                        File.Delete(path);
                        return (null, await SynergyHttpError.BuildSynergyHttpErrorAsync(result));
                    }
                }
                var innerError = await UnpackFileToRegisteredUnityObject(path, prefabKey, unpackFunc);
                return (innerError == null ? path : null, innerError);
            }, progressHolder, token);
            // An instance is added only when the bundled step succeeded. AddNewInstance can still
            // fail when the unpack registered nothing.
            return error == null ? (AddNewInstance(prefabKey, out error), error) : (null, error);
        }

        /// <summary>
        /// Registers an already built GameObject as the master for a file path key, with no
        /// instances. Later GetUnityObject calls that pass this path as preloadedPath find the key,
        /// skip unpacking and clone this object.
        /// </summary>
        public GameObject InsertUnityObjectIntoCache(string localFilePath, GameObject gameObject)
        {
            string prefabKey = localFilePath;
            // Inserting a key that already exists is refused and returns null, so an already
            // registered master and its instances are never overwritten.
            if (_prefabDict.ContainsKey(prefabKey))
            {
                Debug.LogError("Erro: Trying to insert an existing object into the backend cache" + prefabKey);
                return null;
            }

            (UnityEngine.Object, List<UnityEngine.Object>) objectPackage = (gameObject, new List<UnityEngine.Object>());
            Debug.Log("BACKENDCACHE Pretending to have loaded gameobject from " + prefabKey);
            _prefabDict[prefabKey] = objectPackage;

            // The same object is returned. It is the master, not a tracked instance, so
            // ReleaseUnityObject would destroy it while the key still pointed at it.
            return gameObject;
        }

        /// <summary>
        /// Releases every instance under the key and then drops the entry. A given localFilePath
        /// takes the place of the id, branch and eTag key.
        /// </summary>
        public void ClearCachedUnityObject(string fileId, BackendFileInfo.FileBranch fileBranch, string eTag = "", string localFilePath = null)
        {
            // The key rules must match GetUnityObject, with the eTag passed here standing in for
            // the info's eTag. A wrong eTag finds nothing and clears nothing.
            string prefabKey = localFilePath ?? fileId + "_" + fileBranch.ToString() + "_" + eTag;

            Debug.Log("Clear prefabkey " + prefabKey);

            if (_prefabDict.TryGetValue(prefabKey, out (UnityEngine.Object pref, List<UnityEngine.Object> instances) fileVersions))
            {
                if (fileVersions.instances.Count > 0)
                {
                    // The list is copied because ReleaseUnityObject removes entries from the live
                    // list while this loop runs.
                    foreach (UnityEngine.Object obj in new List<UnityEngine.Object>(fileVersions.instances))
                    {
                        // When the last instance is released, ReleaseUnityObject already removes
                        // the key and destroys the master. The Remove below then finds nothing.
                        ReleaseUnityObject(obj);
                    }
                }
                // The key is removed even when it had no instances. In that case the master object
                // itself is not destroyed here.
                _prefabDict.Remove(prefabKey);
            }

        }
        /// <summary>
        /// Hands out one more use of the object registered for a key and records it in both maps.
        /// Failures come back through the out parameter, with a null object.
        /// </summary>
        private Object AddNewInstance(string prefabKey, out SynergyHttpError error)
        {
            // Both failure returns below give null and set the error before returning.
            Object instanceObject = null;
            error = null;
            // A missing key can mean unpacking returned no object:
            // UnpackFileToRegisteredUnityObject reports success without registering anything, and
            // this check turns that into a NotFound error.
            if (!_prefabDict.ContainsKey(prefabKey))
            {
                error = new SynergyHttpError(SynergyErrorStatus.NotFound, "Unknown prefab key " + prefabKey);
                return instanceObject;
            }
            (Object masterObj, List<Object> instances) = _prefabDict[prefabKey];
            if (masterObj == null)
            {
                error = new SynergyHttpError(SynergyErrorStatus.FileContentInconsistent, "File " + prefabKey + " did not load as an object");
                return null;
            }
            // A null list is replaced by an empty one, so the count and add steps below work for
            // entries registered without a list.
            if (instances == null)
            {
                instances = new List<Object>();
            }

            // The master is deactivated before cloning, so the clone is created inactive and its
            // components do not start early. Toggling the clone active and then inactive again
            // leaves it inactive for the caller to enable.
            if (masterObj is GameObject)
            {
                (masterObj as GameObject).SetActive(false);
                GameObject instance = UnityEngine.Object.Instantiate(masterObj as GameObject);
                instance.SetActive(true);
                instance.SetActive(false);
                instanceObject = instance;
            }
            else
            {
                // An asset that is not a GameObject is shared rather than copied. The same object
                // is then recorded once per request in the instance list.
                instanceObject = masterObj;
            }

            instances.Add(instanceObject);
            // The tuple is stored back because the list may have been freshly created above.
            _prefabDict[prefabKey] = (masterObj, instances);
            // For a shared asset, this overwrites the reverse entry with the same key on every
            // request.
            _instanceDict[instanceObject] = prefabKey;

            return instanceObject;
        }

        /// <summary>
        /// Unpacks only when the key is not registered yet. An existing master is kept even if path
        /// now holds a newer file.
        /// </summary>
        private async Task<SynergyHttpError> UnpackFileToRegisteredUnityObject(string path, string prefabKey, InnerUnpackFunc unpackFunc)
        {
            if (!_prefabDict.TryGetValue(prefabKey, out (UnityEngine.Object, List<UnityEngine.Object>) fileVersions))
            {
                Debug.Log("BACKENDCACHE unpacking " + prefabKey);
                // The unpack function receives the local path. Its error is returned unchanged,
                // and nothing is registered in that case.
                var (unpackedObj, unpackError) = await unpackFunc(path);
                if (unpackError != null)
                {
                    return unpackError;
                }
                if (unpackedObj == null)
                {
                    // An unpack that yields no object and no error counts as success without
                    // registering anything. AddNewInstance then reports the key as unknown.
                    return null;
                }
                fileVersions = (unpackedObj, new List<Object>());
                // Registered with an empty instance list. AddNewInstance adds the instances
                // afterwards.
                _prefabDict[prefabKey] = fileVersions;

            }
            else
            {
                Debug.Log("BACKENDCACHE already unpacked " + prefabKey);
            }
            return null;

        }

        /// <summary>
        /// Objects that this class did not hand out are ignored without any log.
        /// </summary>
        public void RenameUnityObject(Object instance, string newName)
        {
            if (_instanceDict.TryGetValue(instance, out string prefabKey))
            {

                Debug.Log("Renaming key " + prefabKey + " to " + newName);
                // The instance's prefab key is treated as a file path, so the new key is derived
                // from its folder and extension.
                RenameUnityObjectFilePath(prefabKey, newName);
            }
        }

        public void RenameUnityObjectFilePath(string oldFilePath, string newName)
        {

            // A key such as abc_Default_e1 has no folder and no extension, so renaming it to new
            // produces the key new.
            var folder = Path.GetDirectoryName(oldFilePath);

            string extension = Path.GetExtension(oldFilePath);
            // The new key keeps the old folder and extension. For example, "C:/a/old.glb" renamed
            // to "new" becomes "C:/a/new.glb". This fits only keys that are file paths.
            string newPreABKey = Path.Combine(folder, newName + extension);

            RenameUnityObjectKeyAndName(oldFilePath, newPreABKey, newName);
        }

        /// <summary>
        /// Moves a registry entry to a new key and renames the master and every instance to
        /// newName. A missing old key leaves everything as it is.
        /// </summary>
        public void RenameUnityObjectKeyAndName(string oldPrefabKey, string newPrefabKey, string newName)
        {
            if (_prefabDict.TryGetValue(oldPrefabKey, out var value))
            {
                // The master, every instance and the reverse lookup are renamed before the entry
                // moves. Add throws if the new key is already present.
                value.Item1.name = newName;

                foreach (UnityEngine.Object go in value.Item2)
                {
                    go.name = newName;
                    _instanceDict[go] = newPrefabKey;
                }

                // The old key is removed before the new one is added. If the add throws because
                // the new key exists, the entry has already left the dictionary while the names
                // are already changed.
                _prefabDict.Remove(oldPrefabKey);
                _prefabDict.Add(newPrefabKey, value);
            }
        }

        /// <summary>
        /// Hands one instance back. The last release for a key also removes the registry entry and
        /// destroys the master. A null argument only logs an error.
        /// </summary>
        public void ReleaseUnityObject(Object instance)
        {
            if (instance == null)
            {
                Debug.LogError("ReleaseUnityObject called with NULL");
                return;
            }

            if (_instanceDict.TryGetValue(instance, out string prefabKey))
            {
                // Both maps must agree. An instance whose key is already gone, for example after
                // ClearCachedUnityObject, returns here without being destroyed.
                if (!_prefabDict.TryGetValue(prefabKey, out (UnityEngine.Object, List<UnityEngine.Object>) fileVersions))
                {
                    return;
                }
                // The tuple is written back after the removal. The list is shared by reference,
                // but writing it back keeps the stored value consistent.
                fileVersions.Item2.Remove(instance);
                _prefabDict[prefabKey] = fileVersions;
                // Shared non-GameObject assets may appear several times in the list, so their
                // reverse entry is kept until the last reference is gone.
                if (fileVersions.Item2.Count == 0 || instance is GameObject)
                {
                    // List.Remove drops only the first match. A shared asset recorded three times
                    // therefore needs three releases before its reverse entry and its master go.
                    _instanceDict.Remove(instance);
                }
                if (fileVersions.Item2.Count == 0)
                {
                    // When the last instance is released, the cache entry is removed and the
                    // master object is destroyed. The next load unpacks the file again.
                    _prefabDict.Remove(prefabKey);
                    // Unity performs Destroy at the end of the current frame, so the master can
                    // still be reached for the rest of this frame.
                    UnityEngine.Object.Destroy(fileVersions.Item1);
                }
            }
            else
            {
                Debug.Log("Prefabkey " + prefabKey + "not found ");
            }

            // A GameObject instance is always destroyed here, even when it was not tracked.
            if (instance is GameObject)
            {
                // Only GameObjects are destroyed per instance. Shared assets are destroyed only
                // through their master above.
                UnityEngine.Object.Destroy(instance as GameObject);
            }
        }

        /// <summary>
        /// Updates an existing file with whichever parts are supplied, then writes those parts into
        /// the cache under the returned info. Errors go straight to onError, not through
        /// ProcessError.
        /// </summary>
        public async void ModifyFileFullCall(BackendFileInfo fileInfo, UploadSettings settings, byte[] vanillaFileBytes, string vanillaFileName, byte[] fileBytes, string fileName, byte[] thumbnailBytes, string thumbnailFileName, byte[] panoramaThumbnailBytes, string panoramaThumbnailFileName, byte[] contentMetadataBytes, string contentMetadataFileName, CustomMetaData metaData, OperationPriority priority, Action<BackendFileInfo> onUpdateComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            // A file name without an extension receives the info's extension, adding a leading dot
            // when missing. For example, "scene" with the extension "glb" becomes "scene.glb".
            if (!string.IsNullOrEmpty(fileName))
            {
                string extension = Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(extension))
                {
                    extension = fileInfo.fileExtension;
                    // fileInfo.fileExtension must not be null here whenever fileName has no
                    // extension, because StartsWith is called on it.
                    if (!extension.StartsWith("."))
                    {
                        extension = "." + fileInfo.fileExtension;
                    }
                    fileName += extension;
                }
            }

            var (returnInfo, error) = await RunFullModifyFileRequest(fileInfo, settings, vanillaFileBytes, vanillaFileName, fileBytes, fileName, thumbnailBytes, thumbnailFileName, panoramaThumbnailBytes, panoramaThumbnailFileName, contentMetadataBytes, contentMetadataFileName, metaData, priority
                    , onProgress);
            if (error == null)
            {
                // After a successful update, each uploaded part is written into the cache under
                // the returned info. The next read can then match the cache without a download.
                if (fileBytes != null)
                {
                    // The cache writes are queued with empty completion callbacks, so
                    // onUpdateComplete below runs without waiting for them. They use returnInfo,
                    // so the cached copies carry the server's new version.
                    Cache.AddRequest(new CacheLoader.CacheWriteOperation(returnInfo, fileBytes, OperationPriority.Medium, () => { }, BackendFileInfo.FileBranch.Default));
                }

                if (thumbnailBytes != null)
                {
                    Cache.AddRequest(new CacheLoader.CacheWriteOperation(returnInfo, thumbnailBytes, OperationPriority.Medium, () => { }, BackendFileInfo.FileBranch.Thumbnail));
                }

                if (panoramaThumbnailBytes != null)
                {
                    Cache.AddRequest(new CacheLoader.CacheWriteOperation(returnInfo, panoramaThumbnailBytes, OperationPriority.Medium, () => { }, BackendFileInfo.FileBranch.PanoramaThumbnail));
                }

                if (contentMetadataBytes != null)
                {
                    Cache.AddRequest(new CacheLoader.CacheWriteOperation(returnInfo, contentMetadataBytes, OperationPriority.Medium, () => { }, BackendFileInfo.FileBranch.ContentMetadata));
                }
                if (vanillaFileBytes != null)
                {
                    Cache.AddRequest(new CacheLoader.CacheWriteOperation(returnInfo, vanillaFileBytes, OperationPriority.Medium, () => { }, BackendFileInfo.FileBranch.Vanilla));
                }

                // Runs right after the writes are queued, not after they finish.
                onUpdateComplete?.Invoke(returnInfo);
            }
            else
            {
                onError?.Invoke(error);
            }


        }

        /// <summary>
        /// Uploads a new file. Unlike ModifyFileFullCall, nothing is written to the cache
        /// afterwards, so the first read of the new file downloads it.
        /// </summary>
        public async void SaveFile(UploadSettings settings, byte[] vanillaFileBytes, string vanillaFileName, byte[] fileBytes, string filename, byte[] thumbnailBytes, string thumbnailFileName, byte[] panoramaThumbnailBytes, string panoramaThumbnailFileName, byte[] contentMetadataBytes, string contentMetadataFileName, CustomMetaData metaData, OperationPriority priority, Action<BackendFileInfo> onUploadComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            var (fileInfo, error) = await RunUploadFileRequest(settings, vanillaFileBytes, vanillaFileName, fileBytes, filename, thumbnailBytes, thumbnailFileName, metaData, priority, onProgress, panoramaThumbnailBytes, panoramaThumbnailFileName, contentMetadataBytes, contentMetadataFileName);
            if (error == null)
            {
                Debug.Log("Saved file: " + fileInfo.id);

                onUploadComplete?.Invoke(fileInfo);
            }
            else
            {
                onError?.Invoke(error);
            }


        }

        /// <summary>
        /// Deletes the file on the server first, then removes the local copy. onComplete and
        /// onError are invoked without null checks, so both must be given.
        /// </summary>
        public async void DeleteFile(BackendFileInfo fileInfo, OperationPriority priority, Action onComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            var error = await RunRemoveFileRequest(fileInfo, priority, onProgress);
            if (error == null)
            {
                // The cache entry is removed only after the server has confirmed the deletion. A
                // failed delete keeps the local copy.
                Cache.AddRequest(new CacheLoader.CacheDeleteOperation(fileInfo, priority));
                // The cache delete is queued and not awaited, so onComplete can run before the
                // local copy is gone.
                onComplete.Invoke();
            }
            else
            {
                onError.Invoke(error);
            }
        }
        
        

        public void ClearCache()
        {
            Cache.ClearCache();
            // Infos must be dropped along with the files. Otherwise GetLatestInfo could return
            // infos whose files are no longer cached.
            _latestInfos.Clear();
            Debug.Log("Cleared Cache");

        }

        /// <summary>
        /// Drops only the stored infos and keeps the cached files. The next GetLatestInfo for any
        /// id must fetch the info again.
        /// </summary>
        public void ClearInfoCache()
        {
            _latestInfos.Clear();
        }

        /// <summary>
        /// The three metadata getters differ only in endpoint. Each delivers a dictionary from
        /// strings to integers, and errors go to onError without ProcessError.
        /// </summary>
        public async void GetMetaDataContainers(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            await GetMetaData(MetaContainersEndpoint, includeSharedWorkspace, priority, onComplete, onError);
        }

        public virtual async void GetMetaDataTags(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            await GetMetaData(MetaTagsEndpoint, includeSharedWorkspace, priority, onComplete, onError);
        }

        public virtual async void GetMetaDataLanguages(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            await GetMetaData(MetaLanguagesEndpoint, includeSharedWorkspace, priority, onComplete, onError);
        }
      
        /// <summary>
        /// The boolean from the request is ignored, and only the error picks the callback. Both
        /// callbacks must be given.
        /// </summary>
        public virtual async void UpdatePlayerUsername(string updatedName, OperationPriority priority, Action onComplete, Action<SynergyHttpError> onError)
        {

            var (ok, error) = await RunUpdateUsernameReguest(updatedName, priority);
            if (error != null)
            {
                onError.Invoke(error);
            }
            else
            {
                onComplete.Invoke();

            }
        }

        /// <summary>
        /// Same pattern as the name update, with the caller's JSON string sent unchanged.
        /// </summary>
        public virtual async void UpdatePlayerCustomData(string updatedJsonData, OperationPriority priority, Action onComplete, Action<SynergyHttpError> onError)
        {

            var (ok, error) = await RunUpdatePlayerCustomDataReguest(updatedJsonData, priority);
            if (error != null)
            {
                onError.Invoke(error);
            }
            else
            {
                onComplete.Invoke();

            }
        }

        private async Task GetMetaData(string endpoint, bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {

            // The shared-workspace flag is added to the URI by USBackendTools.ConstructURI.
            string uri = USBackendTools.ConstructURI(_endpointVersionString + endpoint, includeSharedWorkspace);
            var (result, error) = await RunMetaDateRequest(uri, priority);

            if (error != null)
            {
                onError.Invoke(error);
            }
            else
            {
                onComplete.Invoke(result);
            }
        }

        /// <summary>
        /// Settings and error are delivered exclusively. When RunSettingsRequest returns partly
        /// read settings together with an error, only the error is passed on, through ProcessError.
        /// </summary>
        public async void GetApplicationSettings(Action<ApplicationSettings> settingsReceived, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            var (settings, error) = await RunSettingsRequest(onProgress);

            if (error == null)
            {
                settingsReceived.Invoke(settings);
            }
            else
            {
                ProcessError(error, onError);
            }
        }

        public async void GetIotDevices(OperationPriority priority, Action<List<IotDevice>> onComplete, Action<SynergyHttpError> onError, Action<float> onProgress)
        {
            var url = _endpointVersionString + IotListDevicesEndpoint;
            var (result, error) = await RunIotDevicesRequest(url, priority);

            if (error == null)
            {
                // Devices are sorted by display name with the same culture-sensitive comparison as
                // file search results.
                result.Sort((IotDevice x, IotDevice y) => string.Compare(x.GetDisplayName(), y.GetDisplayName()));
                onComplete.Invoke(result);
            }
            else
            {
                onError.Invoke(error);
            }
        }

        /// <summary>
        /// When offline, the offline queue answers with an empty list rather than an error, so
        /// callers cannot tell no data from offline.
        /// </summary>
        public async void GetIotLatestValues(List<string> compositeKeys, OperationPriority priority, Action<List<IotDataPoint>> onComplete, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            if (IsOffline)
            {
                Downloader.AddOfflineRequest(() =>
                {
                    onComplete.Invoke(new List<IotDataPoint>());
                });
                return;
            }
            var url = _endpointVersionString + IotDataPointsValuesEndpoint;
            var (result, error) = await RunIotLatestValuesRequest(compositeKeys, url, priority);

            if (error == null)
            {
                onComplete.Invoke(result);
            }
            else
            {
                onError.Invoke(error);
            }
        }
        #endregion
        #region Meetings

        /// <summary>
        /// Lists meetings through the downloader with GET. A null parse becomes an empty list, and
        /// any exception, including JSON errors, becomes a BadRequest error that carries the
        /// exception text.
        /// </summary>
        public async Task<(IEnumerable<SynergyMeeting>, SynergyHttpError)> GetSynergyMeetings()
        {
            try
            {
                RequestWrapper req = new RequestWrapper(_endpointVersionString + SynergyMeetingsListEndpoint);
                req.Method = HttpMethod.Get;

                var source = new CancellationTokenSource();
                var (result, error) = await Downloader.RunWrappedRequest(req, source.Token, false, false);
                if (error != null)
                {
                    return (null, error);
                }

                var meetings = JsonHelper.FromJson<IEnumerable<SynergyMeeting>>(result);
                if (meetings == null)
                {
                    meetings = new List<SynergyMeeting>();
                }
                return (meetings, null);
            }
            catch (Exception e)
            {
                return (null, new SynergyHttpError(SynergyErrorStatus.BadRequest, string.Format("Error getting list of scheduled meetings. Response: {0}", e)));
            }
        }
        #endregion
        #region LMS

        /// <summary>
        /// Posts the pin as a query parameter with no body. A response that parses to null becomes
        /// an empty PinResponse instead of an error.
        /// </summary>
        public async Task<(PinResponse, SynergyHttpError)> GetPinResponse(string pin)
        {
            try
            {
                string url = _endpointVersionString + LmsAuthenticationEndpoint;
                string query = "?pin=" + pin;
                RequestWrapper req = new RequestWrapper(url + query);
                req.Method = HttpMethod.Post;

                var source = new CancellationTokenSource();
                var (result, error) = await Downloader.RunWrappedRequest(req, source.Token, false, false);
                if (error != null)
                {
                    return (null, error);
                }

                var response = JsonHelper.FromJson<PinResponse>(result);
                if (response == null)
                {
                    response = new PinResponse();
                }
                return (response, null);
            }
            catch (Exception e)
            {
                return (null, new SynergyHttpError(SynergyErrorStatus.BadRequest, string.Format("Error getting pin response: {0}", e)));
            }
        }

        /// <summary>
        /// Posts the session fields as JSON to the full LMS URL, with an HMAC of that exact JSON in
        /// the query, using its own HttpClient instead of the downloader. Returns the
        /// trainingSessionId value, or null when the response lacks that key.
        /// </summary>
        public async Task<(string, SynergyHttpError)> CreateLmsSession(string userEmail, string workspaceId, string spaceId, string spaceVersion, string packageId, string packageVersion, string lmsHost, string learnerId, string learnerName, DateTime timestamp)
        {
            try
            {
                using (HttpClient client = SXRHTTP.NewHttpClient(null, true))
                {
                    var sessionData = new Dictionary<string, string>();
                    sessionData.Add("UserEmail", userEmail);
                    sessionData.Add("WorkspaceId", workspaceId);
                    sessionData.Add("SpaceId", spaceId);
                    sessionData.Add("SpaceVersion", spaceVersion);
                    sessionData.Add("ScormPackageId", packageId);
                    sessionData.Add("ScormPackageVersion", packageVersion);
                    sessionData.Add("LmsHost", lmsHost);
                    sessionData.Add("LearnerId", learnerId);
                    sessionData.Add("LearnerName", learnerName);
                    // The round-trip format O writes ISO 8601 text that keeps the DateTime kind
                    // and sub-second precision.
                    sessionData.Add("Timestamp", timestamp.ToString("O"));

                    // Null values are kept, so every key appears in the JSON. The hash below is
                    // computed over this exact string, and that same string is sent as the body.
                    string json = JsonHelper.ToJson(sessionData, false, TypeNameHandling.Auto, NullValueHandling.Include);
                    string hash = HashGenerator.ComputeHmacSha256(json);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    string url = GetFullEndpointURL() + LmsCreateSessionEndpoint;
                    string query = "?hash=" + hash;
                    HttpResponseMessage responseMessage = await client.PostAsync(url + query, content);
                    string responseString = await USBackendTools.UnpackResponseString(responseMessage);
                    // A null response body counts as a failure even when the status code signals
                    // success.
                    if (!responseMessage.IsSuccessStatusCode || responseString == null)
                    {
                        return (null, new SynergyHttpError(responseMessage.StatusCode, responseMessage.ReasonPhrase));
                    }

                    var response = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseString);
                    // An empty JSON object is rejected as a decode failure, just like a null
                    // result.
                    if (response == null || response.Count == 0)
                    {
                        return (null, new SynergyHttpError(SynergyErrorStatus.JsonDecodeFail, "Error creating LMS session"));
                    }
                    // GetValueOrDefault yields null when the key is missing, which the caller
                    // receives together with a null error.
                    return (response.GetValueOrDefault("trainingSessionId"), null);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return (null, new SynergyHttpError(SynergyErrorStatus.BadRequest, string.Format("Error creating LMS session: {0}", e)));
            }
        }

        /// <summary>
        /// Sends one report as JSON, with the same hash scheme as session creation. Success returns
        /// null. Exceptions are logged and returned as BadRequest.
        /// </summary>
        public async Task<SynergyHttpError> SendLmsReport(LmsReport lmsReport)
        {
            try
            {
                using (HttpClient client = SXRHTTP.NewHttpClient(null, true))
                {
                    string json = JsonHelper.ToJson(lmsReport, false, TypeNameHandling.Auto, NullValueHandling.Include);
                    string hash = HashGenerator.ComputeHmacSha256(json);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    string url = GetFullEndpointURL() + LmsEventEndpoint;
                    string query = "?hash=" + hash;
                    HttpResponseMessage responseMessage = await client.PostAsync(url + query, content);
                    string responseString = await USBackendTools.UnpackResponseString(responseMessage);
                    if (!responseMessage.IsSuccessStatusCode || responseString == null)
                    {
                        return new SynergyHttpError(responseMessage.StatusCode, responseMessage.ReasonPhrase);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return new SynergyHttpError(SynergyErrorStatus.BadRequest, string.Format("Error sending LMS event: {0}", e));
            }
        }

        /// <summary>
        /// Keeps a session alive by id, posting a small JSON payload hashed the same way as the
        /// other LMS calls.
        /// </summary>
        public async Task<SynergyHttpError> SendLmsKeepAlivePing(string trainingSessionId, DateTime timestamp)
        {
            try
            {
                using (HttpClient client = SXRHTTP.NewHttpClient(null, true))
                {
                    var pingData = new Dictionary<string, string>();
                    pingData.Add("sessionId", trainingSessionId);
                    pingData.Add("timestamp", timestamp.ToString("O"));

                    string json = JsonHelper.ToJson(pingData, false, TypeNameHandling.Auto, NullValueHandling.Include);
                    string hash = HashGenerator.ComputeHmacSha256(json);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    string url = GetFullEndpointURL() + LmsKeepSessionAliveEndpoint;
                    string query = "?hash=" + hash;
                    HttpResponseMessage responseMessage = await client.PostAsync(url + query, content);
                    string responseString = await USBackendTools.UnpackResponseString(responseMessage);
                    if (!responseMessage.IsSuccessStatusCode || responseString == null)
                    {
                        return new SynergyHttpError(responseMessage.StatusCode, responseMessage.ReasonPhrase);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return new SynergyHttpError(SynergyErrorStatus.BadRequest, string.Format("Error sending LMS keepalive ping: {0}", e));
            }
        }
        #endregion
        #region Tips

        /// <summary>
        /// With offlineModeTips set, cached tips are delivered through the offline queue. Otherwise
        /// the online index is fetched.
        /// </summary>
        public async Task GetAllTips(bool offlineModeTips, Action<Tips> onTipsReady, Action<SynergyHttpError> onError)
        {
            if (offlineModeTips)
            {
                Downloader.AddOfflineRequest(() =>
                {
                    var tips = Cache.GetOfflineTips();
                    onTipsReady.Invoke(tips);
                });
                return;
            }
            await FetchTips(onTipsReady, onError, false);
        }

        /// <summary>
        /// Fetches the offline variant of the index from the server. The tips reach onTipsReady
        /// just as in a normal fetch.
        /// </summary>
        public async Task PreDownloadOfflineTips(Action<Tips> onTipsReady, Action<SynergyHttpError> onError)
        {
            await FetchTips(onTipsReady, onError, true);
        }

        /// <summary>
        /// Reads the tips index from TipsAndTricksBaseEndpoint. A non-OK status becomes an error
        /// built from the response, a null parse becomes an empty Tips object, and any exception
        /// becomes a BadRequest error.
        /// </summary>
        public async Task FetchTips(Action<Tips> onTipsReady, Action<SynergyHttpError> onError, bool offlineVariant)
        {
            using (HttpClient client = SXRHTTP.NewHttpClient(null, false))
            {
                try
                {
                    // Only the index file differs between the two variants; the base URL is the
                    // same.
                    string endpoint = offlineVariant ? TipsAndTricksJsonEndpointOffline : TipsAndTricksJsonEndpoint;
                    string url = TipsAndTricksBaseEndpoint + endpoint;
                    HttpResponseMessage response = await client.GetAsync(url);
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var tips = JsonHelper.FromJson<Tips>(await USBackendTools.UnpackResponseString(response));
                        if (tips == null)
                        {
                            tips = new Tips();
                        }
                        onTipsReady.Invoke(tips);
                        return;
                    }
                    var error = await SynergyHttpError.BuildSynergyHttpErrorAsync(response);
                    onError.Invoke(error);
                }
                catch (Exception e)
                {
                    onError.Invoke(new SynergyHttpError(SynergyErrorStatus.BadRequest, "Error retrieving tips: " + e?.ToString()));
                }
            }
        }

        /// <summary>
        /// When offline, the image comes from the cache. Online, it is read from
        /// TipsAndTricksBaseEndpoint followed by imagePath.
        /// </summary>
        public async Task GetTipsImage(string imagePath, Action<byte[]> onImageReady, Action<SynergyHttpError> onError)
        {
            if (IsOffline)
            {
                Downloader.AddOfflineRequest(() =>
                {
                    var imageBytes = Cache.GetOfflineTipImage(imagePath);
                    onImageReady.Invoke(imageBytes);
                });
                return;
            }
            using (HttpClient client = SXRHTTP.NewHttpClient(null, false))
            {
                try
                {
                    // GetByteArrayAsync throws on a non-success status. Such failures land in the
                    // catch, are logged, and then lead to the generic error below.
                    byte[] imageBytes = await client.GetByteArrayAsync(TipsAndTricksBaseEndpoint + imagePath);
                    if (imageBytes != null)
                    {
                        onImageReady.Invoke(imageBytes);
                        return;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
                Debug.LogError("Error fetching image: " + imagePath);
                // Every failed path ends here with the same BadRequest error, whatever the cause.
                onError.Invoke(new SynergyHttpError(SynergyErrorStatus.BadRequest, "Failed to retrieve image data from server"));
            }
        }
        #endregion
        /// <summary>
        /// Unlike most requests here, this one is given the base URL explicitly. Its path is the
        /// base, then the version prefix, then /users/version-check.
        /// </summary>
        private async Task<SynergyHttpError> RunVersionTest()
        {
            string fullEndpoint = _baseEndpoint + _endpointVersionString + UsersVersionCheck;

            RequestWrapper req = new RequestWrapper(fullEndpoint);
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token, true, true);
            if (error != null)
            {
                Debug.Log("[VersionChecker] HTTP error while checking version: " + error.StatusCode);
                return error;
            }

            Debug.Log("Got OK response " + result);
            // The body is trimmed first. A reply that is only whitespace counts as empty, still
            // passes the check and does not raise OnEndPointsChanged.
            result = result?.Trim();
            if (!string.IsNullOrEmpty(result))
            {
                var response = JsonHelper.FromJson<VersionResponse>(result);

                Debug.Log("Got version endpoint response\nidentity " + response.identityServerBaseUrl + "\nstorage " + response.storageBaseUrl + "\nwatermark " + (response.watermark ?? "NULL"));
                SetEndPoints(response);
            }
            else
            {
                Debug.Log("No endpoint version response");
            }
            return null;
        }

        /// <summary>
        /// Only forwards the response. Listeners decide which endpoints to change.
        /// </summary>
        private void SetEndPoints(VersionResponse vr)
        {
            OnEndPointsChanged?.Invoke(vr);
        }

        /// <summary>
        /// Can return settings together with a decode error when photonGameVersion is missing. Each
        /// caller chooses what to use.
        /// </summary>
        private async Task<(ApplicationSettings, SynergyHttpError)> RunSettingsRequest(Action<float> onProgress)
        {
            string fullEndpoint = _endpointVersionString + SettingsGetSettings;

            RequestWrapper req = new RequestWrapper(fullEndpoint);


            // Progress moves to 0.5 before the request is sent and to 1 after it, with no steps in
            // between.
            onProgress?.Invoke(0.5f);

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            if (error != null)
            {
                onProgress?.Invoke(1f);
                return (null, error);
            }
            ApplicationSettings settings = null;
            SynergyHttpError jsonError = null;
            try
            {
                settings = JsonHelper.FromJson<ApplicationSettings>(result);
                // A settings object without photonGameVersion is treated as a decode failure. The
                // partly read settings are still returned together with the error.
                if (String.IsNullOrEmpty(settings.photonGameVersion))
                {
                    throw new JsonSerializationException("ApplicationSettings.photonGameVersion cannot be null or empty");
                }
            }
            catch (JsonSerializationException settingsException)
            {
                jsonError = new SynergyHttpError(SynergyErrorStatus.FileContentInconsistent, settingsException.Message);
            }

            onProgress?.Invoke(1f);

            return (settings, jsonError);
        }

        #region Private Communication Methods

        /// <summary>
        /// Builds one search URL from the inclusive and exclusive filter lists, runs it, and stores
        /// every returned info as the latest for its id. On a request or decode error, an empty
        /// list is returned together with the error.
        /// </summary>
        private async Task<(List<BackendFileInfo>, SynergyHttpError)> RunDownloadInfoListRequest(SearchSettings settings, SearchSettings exclusiveSettings, bool includeSharedWorkspace, OperationPriority priority, Action<float> onProgress)
        {
            string fullEndpoint = USBackendTools.ConstructSearchURI(_endpointVersionString + FilesSearchEndpoint, settings.Containers, settings.Tags, settings.Languages, settings.FileExtensions,
                exclusiveSettings.Containers, exclusiveSettings.Tags, exclusiveSettings.Languages, exclusiveSettings.FileExtensions, includeSharedWorkspace);

            // Progress steps: 0.25 once the URL is built, 0.5 after the response, and 1 at the end
            // or on error.
            onProgress?.Invoke(0.25f);

            RequestWrapper req = new RequestWrapper(fullEndpoint);

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            if (error != null)
            {

                onProgress?.Invoke(1f);
                return (new List<BackendFileInfo>(), error);
            }

            onProgress?.Invoke(0.5f);

            try
            {
                // One time value is read before the loop, so all infos from one search expire
                // together.
                var time = Time.realtimeSinceStartup;
                // add results to recent infos
                var fileInfos = JsonHelper.FromJson<List<BackendFileInfo>>(result);
                // Every search result is stamped with the same time and stored as the latest info.
                // Later file requests can then skip the refresh while IsStillValid holds.
                foreach (BackendFileInfo info in fileInfos)
                {
                    info.SetTimeStamp(time);
                    _latestInfos[info.id] = info;
                }
                onProgress?.Invoke(1f);
                return (fileInfos, null);
            }
            catch (JsonReaderException e)
            {

                // Only JsonReaderException becomes a decode error. Other exceptions propagate to
                // the caller.
                error = new SynergyHttpError(SynergyErrorStatus.JsonDecodeFail, e.ToString());
            }

            onProgress?.Invoke(1f);

            return (new List<BackendFileInfo>(), error);
        }

        /// <summary>
        /// Downloads one branch to its external caching path. When the info is not known to be
        /// valid, the first attempt is skipped and the info is refreshed before the only download.
        /// For example, a valid info that gets a 401 is refreshed, and the download is tried once
        /// more with the new info.
        /// </summary>
        private async Task<SynergyHttpError> RunDownloadRequest(BackendFileInfo fileInfo, OperationPriority priority, ProgressHolder progressHolder, BackendFileInfo.FileBranch fileBranch, CancellationToken token, bool ignoreId)
        {
            // The cache path comes from the passed info and is kept for the retry, so a refreshed
            // info is written to the same file.
            string cacheFilePath = Cache.GetPathForExternalCaching(fileInfo, ignoreId, fileBranch);

            ProgressHolder loadProgress = new ProgressHolder("RunDownload");
            progressHolder.AddChild(1f, loadProgress);
            SynergyHttpError error = null;

            // A still-valid info is first tried as it is. Only an Unauthorized answer leads to
            // refreshing the info and retrying once. Any other result, success or error, is
            // returned at once.
            if (ignoreId || fileInfo.IsStillValid())
            {
                error = await TryDownloadURL(fileInfo, fileBranch, cacheFilePath, token, loadProgress);
                if (error == null || error.StatusCode != SynergyErrorStatus.Unauthorized)
                {
                    progressHolder.SetFinished();
                    return error;
                }
            }

            // Without an id no refresh is possible, so the first error is final.
            if (ignoreId)
            {
                progressHolder.SetFinished();
                return error;
            }

            ProgressHolder refreshProgress = new ProgressHolder("RundownRefresh");
            // The refresh child weighs 0.2 against the load child's 1, so the holder's total grows
            // only when a refresh happens.
            progressHolder.AddChild(0.2f, refreshProgress);
            // The refresh reports to an empty progress callback and stores the new info in the
            // latest-info map.
            var (refreshedInfo, refreshError) = await RunRefreshInfoRequest(fileInfo.id, priority, (f) => { });
            if (refreshError != null)
            {

                progressHolder.SetFinished();
                return refreshError;
            }
            refreshProgress.SetFinished();

            error = await TryDownloadURL(refreshedInfo, fileBranch, cacheFilePath, token, loadProgress);
            progressHolder.SetFinished();
            return error;
        }

        /// <summary>
        /// Makes one download attempt. When offline, it succeeds only if the cache file already
        /// exists. Online, it needs a URL for the branch and splits progress into 0.9 for the
        /// transfer and 0.1 for the eTag step.
        /// </summary>
        private async Task<SynergyHttpError> TryDownloadURL(BackendFileInfo fileInfo, BackendFileInfo.FileBranch fileBranch, string cacheFilePath, CancellationToken token, ProgressHolder progressHolder)
        {
            SynergyHttpError error = null;

            if (IsOffline)
            {
                return File.Exists(cacheFilePath) ? null : new SynergyHttpError(SynergyErrorStatus.FileHasBeenDeleted, "File does not exist");
            }


            string url = fileInfo.GetBranchUrl(fileBranch);
            // A branch without a URL fails at once. The holder is still finished, so the parent's
            // progress does not stall.
            if (string.IsNullOrEmpty(url))
            {
                progressHolder.SetFinished();
                return new SynergyHttpError(SynergyErrorStatus.BadRequest, "Null URL");
            }

            ProgressHolder loadingProgress = new ProgressHolder("TryDownloadURL load");
            progressHolder.AddChild(0.9f, loadingProgress);
            ProgressHolder etagProgress = new ProgressHolder("TryDownloadURL ETag");
            progressHolder.AddChild(0.1f, etagProgress);

            // The expected file size from the info is passed together with the URL.
            RequestWrapper req = new RequestWrapper(url, fileInfo.fileSize);
            var result = await Downloader.RunWrappedDownload(req, cacheFilePath, token, false, loadingProgress);
            // On a failed download, the partial file and its eTag are removed, so the cache never
            // matches an incomplete file. Errors during this cleanup are ignored.
            if (result.StatusCode != System.Net.HttpStatusCode.OK)
            {
                try
                {
                    File.Delete(cacheFilePath);
                    Cache.ClearEtag(cacheFilePath);
                    Debug.Log("Deleted file " + cacheFilePath + " because " + error?.ToString());
                }
                catch (Exception)
                {
                }
                error = await SynergyHttpError.BuildSynergyHttpErrorAsync(result);
            }
            else
            {
                
                // The cache picks the eTag from the info, and it is stored against the file path.
                // On the retry path this is the refreshed info's value.
                string eTag = Cache.GetRelevantEtag(fileInfo);
                // The eTag is recorded for the cache file so later cache lookups can compare
                // versions.
                Cache.StoreEtag(cacheFilePath, eTag);
                // On failure the response goes to BuildSynergyHttpErrorAsync instead, which reads
                // it to build the error.
                result.Dispose();
                progressHolder.SetFinished();
            }



            return error;
        }

        /// <summary>
        /// Posts a new file as a multipart form. MakeFormContent gets a null info because no file
        /// exists yet. The returned JSON is parsed into the new info only when there is no error.
        /// </summary>
        private async Task<(BackendFileInfo, SynergyHttpError)> RunUploadFileRequest(UploadSettings settings, byte[] vanillaFileBytes, string vanillaFileName, byte[] fileBytes, string filename, byte[] thumbnailBytes, string thumbnailFileName, CustomMetaData metaData, OperationPriority priority, Action<float> onProgress, byte[] panoramaThumbnailBytes, string panoramaThumbnailFileName, byte[] contentMetadataBytes, string contentMetadataFileName)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + FilesUploadEndpoint);
            req.Method = HttpMethod.Post;
            req.Priority = priority;

            req.FormData = USBackendTools.MakeFormContent(null, vanillaFileBytes, vanillaFileName, fileBytes, filename, settings, metaData, thumbnailBytes, thumbnailFileName, panoramaThumbnailBytes, panoramaThumbnailFileName, contentMetadataBytes, contentMetadataFileName);

            onProgress?.Invoke(0.25f);

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            onProgress?.Invoke(0.5f);
            BackendFileInfo fileInfo = null;
            if (error == null)
            {
                fileInfo = JsonHelper.FromJson<BackendFileInfo>(result);
            }
            onProgress?.Invoke(1f);

            return (fileInfo, error);
        }

        /// <summary>
        /// Sends the same form as an upload, but built from the existing info and sent as PUT. The
        /// parsed result is the server's updated info.
        /// </summary>
        private async Task<(BackendFileInfo, SynergyHttpError)> RunFullModifyFileRequest(BackendFileInfo fileInfo, UploadSettings settings, byte[] vanillaFileBytes, string vanillaFileName, byte[] fileBytes, string filename, byte[] thumbnailBytes, string thumbnailFileName, byte[] panoramaThumbnailBytes, string panoramaThumbnailFileName, byte[] contentMetadataBytes, string contentMetadataFileName, CustomMetaData metaData, OperationPriority priority, Action<float> onProgress)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + FilesUpdateEndpoint);
            req.Method = HttpMethod.Put;
            req.Priority = priority;

            req.FormData = USBackendTools.MakeFormContent(fileInfo, vanillaFileBytes, vanillaFileName, fileBytes, filename, settings, metaData, thumbnailBytes, thumbnailFileName, panoramaThumbnailBytes, panoramaThumbnailFileName, contentMetadataBytes, contentMetadataFileName);

            onProgress?.Invoke(0.25f);

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            BackendFileInfo fileInfo2 = null;
            onProgress?.Invoke(0.5f);
            if (error == null)
            {
                fileInfo2 = JsonHelper.FromJson<BackendFileInfo>(result);
            }
            onProgress?.Invoke(1f);

            return (fileInfo2, error);

        }

        /// <summary>
        /// Deletes by id through a query string. The response body is discarded, and only the error
        /// is returned.
        /// </summary>
        private async Task<SynergyHttpError> RunRemoveFileRequest(BackendFileInfo fileInfo, OperationPriority priority, Action<float> onProgress)
        {
            string uri = ConstructDeleteURI(fileInfo.id);
            RequestWrapper req = new RequestWrapper(uri);
            req.Method = HttpMethod.Delete;
            req.Priority = priority;

            onProgress?.Invoke(0.25f);

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            // The two progress reports follow each other directly, so listeners see 0.9 and then 1
            // at the same moment.
            onProgress?.Invoke(0.9f);
            onProgress?.Invoke(1f);

            return error;
        }

        /// <summary>
        /// When offline, the info is read from the cache after a 5 ms delay and returned with no
        /// error, whatever the cache holds. Online, a successful refresh replaces the stored info.
        /// </summary>
        private async Task<(BackendFileInfo, SynergyHttpError)> RunRefreshInfoRequest(string fileInfoId, OperationPriority priority, Action<float> onProgress)
        {
            if (IsOffline)
            {
                onProgress?.Invoke(0.5f);
                await Task.Delay(5);
                var newInfo = Cache.GetFileInfoById(fileInfoId);
                onProgress?.Invoke(1f);
                return (newInfo, null);
            }
            string uri = ConstructRefreshQuery(fileInfoId);
            RequestWrapper req = new RequestWrapper(uri);
            req.Priority = priority;

            onProgress?.Invoke(0.25f);
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            BackendFileInfo fileInfo = null;
            onProgress?.Invoke(0.5f);
            if (error == null)
            {
                fileInfo = JsonHelper.FromJson<BackendFileInfo>(result);

                // The refreshed info replaces any stored one and gets a new timestamp, which
                // restarts its validity for GetLatestInfo.
                _latestInfos[fileInfo.id] = fileInfo;
                fileInfo.SetTimeStamp(Time.realtimeSinceStartup);

            }
            onProgress?.Invoke(1f);
            return (fileInfo, error);
        }

        /// <summary>
        /// Public so callers can turn on lazyRefresh, which the GetNewestFileInfo list overload
        /// leaves off. When offline, the infos for all ids come from the cache.
        /// </summary>
        public async Task<(List<BackendFileInfo>, SynergyHttpError)> RunRefreshMultipleInfoRequest(List<string> fileInfoIds, OperationPriority priority, Action<float> onProgress, bool lazyRefresh = false)
        {
            var returnInfos = new List<BackendFileInfo>();
            if (IsOffline)
            {
                onProgress?.Invoke(0.5f);
                await Task.Delay(5);
                returnInfos = Cache.GetFileInfoById(fileInfoIds);
                onProgress?.Invoke(1f);
                return (returnInfos, null);
            }

            // In lazy mode, ids with a still-valid stored info are answered locally and only the
            // rest are requested. If all are known, no request is sent. The result then lists
            // local infos first, so its order can differ from the input.
            if (lazyRefresh)
            {
                // check if we already have info here, and if not add the id to list of missing ones
                var missingIds = new List<string>();
                foreach(var id in fileInfoIds)
                {
                    if (_latestInfos.TryGetValue(id, out var info) && info.IsStillValid())
                    {
                        returnInfos.Add(info);
                    } else
                    {
                        missingIds.Add(id);
                    }
                }
                if (missingIds.Count== 0)
                {
                    return (returnInfos, null);
                }
                fileInfoIds = missingIds;
            }
            
            // Always includes the shared workspace and posts the ids as form data, whatever the
            // search settings were.
            var uri = USBackendTools.ConstructURI(_endpointVersionString + FilesRefreshMultipleEndpoint, true);
            RequestWrapper req = new RequestWrapper(uri);
            req.Method = HttpMethod.Post;

            req.FormData = USBackendTools.MakeFormIdList(fileInfoIds);
            req.Priority = priority;

            onProgress?.Invoke(0.25f);
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);


            onProgress?.Invoke(0.5f);
            if (error == null)
            {
                var infosFromServer = JsonHelper.FromJson<List<BackendFileInfo>>(result);
                float realtime = Time.realtimeSinceStartup;
                // All infos from one response share one timestamp, so they become stale together.
                foreach (var info in infosFromServer)
                {
                    info.SetTimeStamp(realtime);
                    _latestInfos[info.id] = info;
                }
                // For example, ids a, b and c with only a still valid give a from memory first,
                // then b and c from the server, in that order.
                if (returnInfos.Count != 0)
                {
                    returnInfos.AddRange(infosFromServer);
                } else
                {
                    returnInfos = infosFromServer;
                }

            }
            onProgress?.Invoke(1f);
            return (returnInfos, error);
        }
        #region Speech

        /// <summary>
        /// Returns the raw voice list text without parsing it.
        /// </summary>
        public async Task<(string, SynergyHttpError)> RunVoiceListRequest(OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + SpeechListVoiceEndpoint);
            req.Method = HttpMethod.Get;
            req.Priority = priority;

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);

            return (result, error);
        }

        /// <summary>
        /// Sends the SSML text and the output format as two form fields and returns the raw
        /// response bytes.
        /// </summary>
        public async Task<(byte[], SynergyHttpError)> RunTextToSpeechRequest(string ssmlText, string outputFormat, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + SpeechTextToSpeechEndpoint);
            req.Method = HttpMethod.Post;
            req.FormData = new MultipartFormDataContent();

            req.FormData.Add(new StringContent(ssmlText), "ssmlText");
            req.FormData.Add(new StringContent(outputFormat), "outputFormat");
            req.Priority = priority;

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequestBytes(req, source.Token);

            return (result, error);
        }
        #endregion
        #region Meta Data

        /// <summary>
        /// Used by GetMetaData with a URI that already carries the version prefix and the
        /// shared-workspace flag.
        /// </summary>
        private async Task<(Dictionary<string, int>, SynergyHttpError)> RunMetaDateRequest(string fullUrl, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(fullUrl);
            req.Priority = priority;

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            var metaData = new Dictionary<string, int>();
            if (error == null)
            {
                // The response is unescaped before parsing. On error an empty dictionary is
                // returned together with the error.
                metaData = JsonHelper.FromJson<Dictionary<string, int>>(Uri.UnescapeDataString(result));

            }

            return (metaData, error);
        }
        #endregion
        #region IoT 

        /// <summary>
        /// Reads the device list. An empty list is returned together with any request error. Parse
        /// errors are not caught here.
        /// </summary>
        private async Task<(List<IotDevice>, SynergyHttpError)> RunIotDevicesRequest(string fullUrl, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(fullUrl);
            req.Priority = priority;

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            var iotDevices = new List<IotDevice>();
            if (error == null)
            {
                iotDevices = JsonHelper.FromJson<List<IotDevice>>(result);
            }


            return (iotDevices, error);
        }


        /// <summary>
        /// Each key is added as its own form part named compositeKeys, so three keys post three
        /// fields with that name. Parse failures become Other errors, returned with the empty list.
        /// </summary>
        private async Task<(List<IotDataPoint>, SynergyHttpError)> RunIotLatestValuesRequest(List<string> compositeKeys, string fullUrl, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(fullUrl);
            req.Priority = priority;
            req.Method = HttpMethod.Post;
            req.FormData = new MultipartFormDataContent();
            foreach(var compositeKey in compositeKeys)
            {
                req.FormData.Add(new StringContent(compositeKey), "compositeKeys");
            }


            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            var iotDataPoints = new List<IotDataPoint>();
            if (error == null)
            {
                try
                {
                    iotDataPoints = JsonHelper.FromJson<List<IotDataPoint>>(result);
                }
                catch (Exception e)
                {
                    error = new SynergyHttpError(SynergyErrorStatus.Other, e.ToString());
                    Debug.Log("Error deserializing IoT data points");
                    Debug.LogError(e);
                }
            }


            return (iotDataPoints, error);
        }

        #endregion
        /// <summary>
        /// Reports only whether the request succeeded. Both callbacks are optional.
        /// </summary>
        public async void PingServer(Action onComplete, Action<SynergyHttpError> onError)
        {
            var error = await RunPingRequest();
            if (error == null)
            {
                onComplete?.Invoke();
            }
            else
            {
                onError?.Invoke(error);
            }
        }

        private async Task<SynergyHttpError> RunPingRequest()
        {
            // The request path is empty. The response body is dropped, and only the error is kept.
            RequestWrapper req = new RequestWrapper("");

            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            return error;
        }

        /// <summary>
        /// Posts the new name in the form field name. Success is simply the absence of an error.
        /// </summary>
        private async Task<(bool, SynergyHttpError)> RunUpdateUsernameReguest(string newUsername, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + UsersSetNameInformation);
            req.Method = HttpMethod.Post;
            req.Priority = priority;
            req.FormData = USBackendTools.MakeSimpleFormContent(newUsername, "name");
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            return (error == null, error);

        }

        /// <summary>
        /// Same as the name update, but uses the form field customData and sends the caller's JSON
        /// string unchanged.
        /// </summary>
        private async Task<(bool, SynergyHttpError)> RunUpdatePlayerCustomDataReguest(string newCustomData, OperationPriority priority)
        {
            RequestWrapper req = new RequestWrapper(_endpointVersionString + UsersSetCustomDataInformation);
            req.Method = HttpMethod.Post;
            req.Priority = priority;
            req.FormData = USBackendTools.MakeSimpleFormContent(newCustomData, "customData");
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            return (error == null, error);

        }

        #endregion
        #region Endpoint Query Constructors

        private string ConstructRefreshQuery(string id)
        {
            // The refresh always includes the shared workspace, regardless of the caller's search
            // settings.
            var queryString = $"{_endpointVersionString + FilesRefreshEndpoint}?id={id}&IncludeSharedWorkspace={true}";

            // For the id abc at version 2 this gives
            // /api/v2/Files/refresh?id=abc&IncludeSharedWorkspace=True, since a bool is
            // interpolated as True.
            return queryString;
        }

        private string ConstructDeleteURI(string fileId)
        {
            // For the id abc at version 2 this gives /api/v2/Files/delete?id=abc.
            string uri = _endpointVersionString + FilesDeleteEndpoint + "?id=" + fileId;
            return uri;
        }

        #endregion
        #region User Utilities

        /// <summary>
        /// Uses the caller's token, unlike most requests here, which create their own source. The
        /// response is parsed without a try, so JSON errors propagate.
        /// </summary>
        public async Task<(UserInfo, SynergyHttpError)> GetUserInformationAsync(CancellationToken cancellationToken)
        {
            string url = _endpointVersionString + UsersGetOrganizationInformation;
            RequestWrapper req = new RequestWrapper(url);

            var (result, serverError) = await Downloader.RunWrappedRequest(req, cancellationToken, true);
            if (serverError != null)
            {
                return (null, serverError);
            }

            var info = JsonHelper.FromJson<UserInfo>(result);

            return (info, null);
        }

        /// <summary>
        /// The active workspace is kept by the downloader, and this class only forwards it.
        /// </summary>
        public void SetWorkspace(string activeWorkspace)
        {
            Downloader.SetWorkspace(activeWorkspace);
        }
        public string GetWorkSpace()
        {
            if (Downloader != null) return Downloader.GetWorkSpace();
            return null;
        }
        #endregion

        /// <summary>
        /// Stores bytes on the server under a key and returns the response text. After a failure it
        /// calls onError and returns null.
        /// </summary>
        public async Task<string> TemporarilyStoreData(byte[] data, Action<SynergyHttpError> onError = null, OperationPriority priority = OperationPriority.Low, string key = null)
        {
            if (String.IsNullOrEmpty(key))
            {
                // Without a key, a new lowercase GUID is used, so each upload gets a distinct key.
                key = Guid.NewGuid().ToString().ToLower();
            }
            string url = _endpointVersionString + TempDataStorageSet;
            RequestWrapper req = new RequestWrapper(url);
            req.Method = HttpMethod.Post;
            req.Priority = priority;
            req.FormData = USBackendTools.MakeSimpleFormContent(data, key, "");
            
            var source = new CancellationTokenSource();
            var (result, error) = await Downloader.RunWrappedRequest(req, source.Token);
            
            if (error != null)
            {
                onError?.Invoke(error);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Downloads data from an absolute URL with its own HttpClient, but first waits for a slot
        /// in the downloader's queue at the given priority. Any exception, including a non-success
        /// status from GetByteArrayAsync, ends in a NoContent error and null.
        /// </summary>
        public async Task<byte[]> GetTemporaryStoredData(string url, Action<SynergyHttpError> onError = null, OperationPriority priority = OperationPriority.Low)
        {
            try
            {
                var token = new CancellationToken();
                QueuedDownloader.QueuePackage package = await Downloader.WaitInQueue(priority, token);
                // A cancelled slot reports a Cancelled error, so callers can tell it apart from a
                // failed download.
                if (package.State == QueuedDownloader.QueuePackage.PackageState.Cancelled)
                {
                    onError?.Invoke(new SynergyHttpError(SynergyErrorStatus.Cancelled, "Request cancelled"));
                    package.Completed = true;
                    return null;
                }
                
                try
                {
                    using (HttpClient client = SXRHTTP.NewHttpClient(null, true))
                    {

                        // The URL is parsed as an absolute Uri. A relative string throws and ends
                        // in the NoContent error below.
                        byte[] data = await client.GetByteArrayAsync(new Uri(url));

                        return data;
                    }
                }
                finally
                {
                    package.Completed = true;
                }
            }
            catch (Exception)
            {
                onError?.Invoke(new SynergyHttpError(SynergyErrorStatus.NoContent, "Exception caught"));
                return null;
            }
        }

        /// <summary>
        /// Callback form of the store. onDataStored receives the response text returned by the Task
        /// overload.
        /// </summary>
        public async void TemporarilyStoreData(byte[] data, Action<string> onDataStored, Action<SynergyHttpError> onError = null, OperationPriority priority = OperationPriority.Low, string key = null)
        {
            bool didFail = false;
            void onTempDataStorageError(SynergyHttpError httpError)
            {
                onError?.Invoke(httpError);
                didFail = true;
            }
            
            // The error callback sets the flag, so a failed store does not also report success
            // with a null URL.
            var url = await TemporarilyStoreData(data, onTempDataStorageError, priority, key);
            if (didFail)
            {
                return;
            }

            onDataStored?.Invoke(url);
        }

        /// <summary>
        /// Callback form of the read. The local error handler sets a flag, so a failed read is not
        /// also reported as null data.
        /// </summary>
        public async void GetTemporaryStoredData(string url, Action<byte[]> onDataRetrieved, Action<SynergyHttpError> onError = null, OperationPriority priority = OperationPriority.Low)
        {
            bool didFail = false;
            void onBytesFetching(SynergyHttpError httpError)
            {
                onError?.Invoke(httpError);
                didFail = true;
            }
            
            byte[] bytes = await GetTemporaryStoredData(url, onBytesFetching, priority);
            if (didFail)
            {
                return;
            }
            
            onDataRetrieved?.Invoke(bytes);
        }

        /// <summary>
        /// Stores the passed info when it is new or newer, then resolves it through the id
        /// overload, which may still refresh it. A null info or an empty id fails with BadRequest.
        /// When offline, the passed info is returned as it is.
        /// </summary>
        private async Task<(BackendFileInfo, SynergyHttpError)> GetLatestInfo(BackendFileInfo myInfo, OperationPriority priority)
        {
            if (string.IsNullOrEmpty(myInfo?.id))
            {
                if (myInfo == null)
                {
                    Debug.LogError("NULL info");
                }
                else
                {
                    Debug.LogError("NULL ID for " + myInfo.GetDisplayTitle());
                }
                return (null, new SynergyHttpError(SynergyErrorStatus.BadRequest, "NULL ID"));
            }

            if (IsOffline)
            {
                return (myInfo, null);
            }

            // A passed info replaces the stored one only when it is newer by its realtime stamp,
            // or when none is stored yet. Older infos never overwrite fresher ones.
            if (!_latestInfos.TryGetValue(myInfo.id, out BackendFileInfo newest) || myInfo.RealtimeStamp > newest.RealtimeStamp)
            {
                _latestInfos[myInfo.id] = myInfo;
            }

            return await GetLatestInfo(myInfo.id, priority);
            
        }

        /// <summary>
        /// Returns the stored info while it is valid. Otherwise RunRefreshInfoRequest answers, from
        /// the server or, when offline, from the cache.
        /// </summary>
        public async Task<(BackendFileInfo, SynergyHttpError)> GetLatestInfo(string id, OperationPriority priority)
        {
            // A stored info is reused while IsStillValid holds. Otherwise it is fetched again,
            // which also refreshes the stored copy.
            if (_latestInfos.TryGetValue(id, out BackendFileInfo newest))
            {
                if (newest.IsStillValid())
                {
                    return (newest, null);
                }
            }

            return await RunRefreshInfoRequest(id, priority, null);
        }

        /// <summary>
        /// Central error route for the callback methods that use it. The order is: log the error,
        /// raise OnContentError, then call the caller's redirect.
        /// </summary>
        protected void ProcessError(SynergyHttpError error, Action<SynergyHttpError> errorRedirect, bool shouldLogAsWarning = false)
        {
            Debug.Log("StorageManager ProcessError " + error.StatusCode + " error " + error.ErrorStatus);
            // NoContent is forwarded without logging and without raising OnContentError.
            if (error.StatusCode == SynergyErrorStatus.NoContent)
            {
                errorRedirect?.Invoke(error);
                return;
            }
            // Missing thumbnails and callers asking for warnings are logged as warnings. Every
            // other error is logged as an exception before OnContentError is raised.
            if (error.StatusCode == SynergyErrorStatus.NotFound && (shouldLogAsWarning || error.ErrorText.Contains("No thumbnail found for")))
            {
                // The text check matches errors like the one GetPanoramaThumbnail builds, although
                // that method reports to its caller directly.
                Debug.LogWarning("Error: " + error);
            }
            else 
            {
                Debug.LogException(new Exception("Error: " + error));
            }

            OnContentError?.Invoke(error);

            errorRedirect?.Invoke(error);
        }
    }
}
