/*
 * Queues content loads, orders them by priority and estimated memory cost, and starts each one
 * only when MemoryManager says its estimate fits beside what is already loading. GetContent and
 * PreBookContent build queue entries with weighted progress trees. ProcessSizeQueue admits
 * entries, and DoLoad sends each one down one of three paths: image or model unpacking through the
 * backend object cache, a temp-cache download, or a storage download followed by UnpackContent.
 * Each finish or failure path calls RemoveFromLoading, then ProcessSizeQueue and UpdateProgress,
 * so freed memory lets waiting entries start. _requestedLoads doubles as the cancellation set, and
 * Init must run before any load.
 */
using Newtonsoft.Json;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using UnityEngine.SceneManagement;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using static BelvoTo.InternalBackend.BackendConnection;
using BelvoTo.ModelImportExport;
using BelvoTo.UnityUtil;
using BelvoTo.CSharpUtil;
using BelvoTo.Utilities;
using BelvoTo.Utilities.GraphicsUtil;
using Debug = UnityEngine.Debug;
using Time = UnityEngine.Time;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class LoadingSystem : MonoBehaviour
    {
        /// <summary>
        /// Maps each live ContentSetup to its download and unpack fractions. Having a key here is
        /// what marks a load as active: CheckForCancel treats a missing key as cancellation, so
        /// clearing this map aborts every in-flight load at its next check. It is a concurrent map
        /// because progress callbacks from importers may arrive off the main thread. UpdateProgress
        /// counts loading as finished only when this map and _waitingForNestedContent are both
        /// empty.
        /// </summary>
        private readonly ConcurrentDictionary<ContentSetup, (float LoaderProgress, float UnpackProgress)> _requestedLoads = new ConcurrentDictionary<ContentSetup, (float LoaderProgress, float UnpackProgress)>();
        /// <summary>
        /// Procedure entries whose own file has finished unpacking but whose memory estimate stays
        /// reserved for their nested children. The reservation is kept until ReleaseReservedMemory
        /// is called for the viewer.
        /// </summary>
        private readonly Dictionary<IViewer, SizeQueueEntry> _waitingForNestedContent = new Dictionary<IViewer, SizeQueueEntry>(5);

        /// <summary>
        /// Per-viewer progress trees for setups with nested content. GetProgress averages each of
        /// them with the root tree, so each viewer counts equally however many files it holds.
        /// </summary>
        private readonly Dictionary<IViewer, ProgressHolder> _nestedContentProgressHolders =
            new Dictionary<IViewer, ProgressHolder>(5);

        /// <summary>
        /// Root progress tree for every load since the last LoadingDone. LoadingDone replaces it
        /// with a fresh holder, so finished children do not skew the next batch.
        /// </summary>
        private ProgressHolder _progressSinceReset = new ProgressHolder("OverallLoad");

        /// <summary>
        /// Pending entries, kept sorted by AddOrdered and read with Peek and Pop. The lock on this
        /// list also guards _loadingEntries, _preBookedEntries and the estimate counter in most
        /// methods, so they change together.
        /// </summary>
        private readonly List<SizeQueueEntry> _sizeQueue = new List<SizeQueueEntry>();
        /// <summary>
        /// Entries popped from the queue that are now downloading or unpacking. Each one's estimate
        /// is included in _estimatedSizeOfCurrentlyLoading until RemoveFromLoading takes it out.
        /// </summary>
        HashSet<SizeQueueEntry> _loadingEntries = new HashSet<SizeQueueEntry>();
        /// <summary>
        /// Entries built ahead of time by PreBookContent. A later GetContent for the same setup
        /// reuses the entry, so its progress child, already attached to a parent tree, is not added
        /// a second time.
        /// </summary>
        private Dictionary<ContentSetup, SizeQueueEntry> _preBookedEntries = new Dictionary<ContentSetup, SizeQueueEntry>();


        /// <summary>
        /// One queued load: a weighted progress tree, an estimated memory cost used for admission
        /// and ordering, and the callbacks to run when the load ends.
        /// </summary>
        private class SizeQueueEntry : IComparable<SizeQueueEntry>
        {
            /// <summary>
            /// Progress is the parent node; LoadProgress and UnpackProgress are weighted children
            /// attached in the constructor, and the whole node is added to a viewer or root tree by
            /// its creator.
            /// </summary>
            public ProgressHolder Progress = new ProgressHolder("Sqe Overall");
            public ProgressHolder LoadProgress = new ProgressHolder("Sqe Load");
            public ProgressHolder UnpackProgress = new ProgressHolder("Sqe Unpack");

            public OperationPriority Priority;
            public long EstimatedMemoryUsage;
            public ContentSetup Setup;
            public Action<ContentSetup> OnComplete;
            public Action<SynergyHttpError> OnError;
            public Action OnProcessStarted;

            /// <summary>
            /// Estimate = diskToMemoryMultiplier × MetaData.MemoryUsage + fileToMemoryMultiplier ×
            /// fileSize. For example, a Model with 10 MB usage and a 4 MB file gives 2×10 + 1×4 =
            /// 24 MB, while a Video with the same numbers gives 1×10 + 0×4 = 10 MB. Progress
            /// weights default to 0.95 load and 0.05 unpack. Models and images drop the unpack
            /// weight to zero, and a FileIndex puts almost all of its weight on unpack, where its
            /// inner file is fetched.
            /// </summary>
            public SizeQueueEntry(ContentSetup setup, OperationPriority priority, Action<ContentSetup> onComplete, Action<SynergyHttpError> onError, Action onProcessStarted)
            {
                float loadProgressPercentage = 0.95f;
                float unpackProgressPercentage = 0.05f;
                // These are quite hard to estimate but we can not do more than estimate since a file on the server can be smaller than
                // it's actual decompressed (file size) and is also compressed again in the cache when reading as string.
                Setup = setup;
                Priority = priority;
                float diskToMemoryMultiplier = 1f;
                float fileToMemoryMultiplier = 1f;
                int fileSizeBytes = setup.File.fileSize;
                long memoryUsageBytes = setup.File.MetaData.MemoryUsage;
                switch (setup.ContentType)
                {
                    case ContentType.Model:
                        diskToMemoryMultiplier = 2f; // Compressed on disk
                        unpackProgressPercentage = 0f;
                        break;
                    case ContentType.Image:
                        diskToMemoryMultiplier = 1.5f; // Compressed on disk
                        unpackProgressPercentage = 0f;
                        break;
                    case ContentType.Video:
                        diskToMemoryMultiplier = 1f;
                        fileToMemoryMultiplier = 0f; // Stream data
                        break;
                    case ContentType.Document:
                        diskToMemoryMultiplier = 6; // PDF in memory at zoomlevel 4 takes between 2 and 6 times the disk space
                        break;
                    // When the metadata carries a measured memory usage, only that value counts.
                    // Otherwise the file size is added on top of it.
                    case ContentType.Addressable:
                        if (memoryUsageBytes > 0)
                        {
                            diskToMemoryMultiplier = 1f;
                            fileToMemoryMultiplier = 0f;
                        }
                        else
                        {
                            diskToMemoryMultiplier = 1f;
                            fileToMemoryMultiplier = 1f;
                        }
                        break;
                    case ContentType.FileIndex:
                        loadProgressPercentage = 0.005f;
                        unpackProgressPercentage = 0.995f;
                        break;
                }
                // The two weights are relative shares of Progress. With 0.95 and 0.05, a finished
                // download alone shows the entry as 95% done.
                Progress.AddChild(loadProgressPercentage, LoadProgress);
                Progress.AddChild(unpackProgressPercentage, UnpackProgress);
                // The cast truncates the fraction, so a 1.5 × 3-byte image estimate becomes 4
                // bytes, not 4.5.
                EstimatedMemoryUsage =
                    (long)(diskToMemoryMultiplier * memoryUsageBytes + fileToMemoryMultiplier * fileSizeBytes);
                OnComplete = onComplete;
                OnError = onError;
                OnProcessStarted = onProcessStarted;
            }

            /// <summary>
            /// Compares by Priority first and by estimated memory second, so among entries of equal
            /// priority the size decides the rank. Which end Peek and Pop take from is set by
            /// AddOrdered and the list helpers. Equal priority and size compare as 0, so neither
            /// entry outranks the other.
            /// </summary>
            public int CompareTo(SizeQueueEntry other)
            {
                if (Priority < other.Priority) return -1;
                if (Priority > other.Priority) return 1;
                if (EstimatedMemoryUsage < other.EstimatedMemoryUsage) return -1;
                if (EstimatedMemoryUsage > other.EstimatedMemoryUsage) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Completion callbacks. LoadingDone invokes each one once and then unsubscribes it, so a
        /// registration covers only the next time all loading is done.
        /// </summary>
        Action _allLoadingDone;
        /// <summary>
        /// Set by any download failure. Only ClearAllLoadingQueues resets it; a finished batch
        /// leaves it set.
        /// </summary>
        public bool ContentLoadFailed;
        /// <summary>
        /// Counts setups registered for progress since the last LoadingDone. While it is zero,
        /// UpdateProgress reports idle without inspecting the queues.
        /// </summary>
        int _totalLoadsSinceReset;
        public StorageManager StorageManager => _storageManager;
        const string ProgressResetName = "OverallLoad";

        StorageManager _storageManager;
        BackendConnection _backend;
        public LoadingSystemState State => _state;

        /// <summary>
        /// Backup wrapper fetched at most once per instance by a successful GetBackupEnvironment.
        /// Later file indexes with no platform id reuse it.
        /// </summary>
        FilePlatformWrapper _backupEnvWrapper;
        
        LoadingSystemState _state;
        SynergyUserState _userState;
        ContentSpaceManagerState _contentSpaceManagerState;

        /// <summary>
        /// Backing field for _estimatedSizeOfCurrentlyLoading. Write through the property so
        /// MemoryManager is told of each change.
        /// </summary>
        long _internalEstimatedSize;

        /// <summary>
        /// async void: the state is created and published at once, but the user and space state
        /// singletons arrive only after the awaits finish. PrioritizeFrameRate and
        /// GetBackupEnvironment read those fields, so loads that reach them depend on Init having
        /// completed.
        /// </summary>
        public async void Init(StorageManager storageManager)
        {
            _storageManager = storageManager;
            _backend = storageManager.GetBackend();
            _state = new LoadingSystemState();
            _state.Publish();
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _contentSpaceManagerState = await SynergyStateManager.GetSingletonAsync<ContentSpaceManagerState>(this);
        }

        /// <summary>
        /// True unless a fast load is forced or the content space is in its Loading phase. The
        /// model importer receives this flag, so imports are paced for frame rate only while the
        /// space is idle.
        /// </summary>
        private bool PrioritizeFrameRate()
        {
            return !_contentSpaceManagerState.ForceFastLoad &&
                   _contentSpaceManagerState.LoadState.Value != ContentSpaceManagerState.SpaceLoadState.Loading;
        }

        /// <summary>
        /// Running total of memory reserved by admitted entries. It is raised when ProcessSizeQueue
        /// admits an entry and lowered by RemoveFromLoading, by ReleaseReservedMemory, or by the
        /// clear methods. Each write is forwarded to MemoryManager as this component's
        /// preallocation, so later CanUseSafely checks account for it.
        /// </summary>
        private long _estimatedSizeOfCurrentlyLoading
        {
            get => _internalEstimatedSize;
            set
            {
                _internalEstimatedSize = value;
                MemoryManager.SetPreAllocated(this, _internalEstimatedSize);
            }
        }

        // Call this when a space is changed to throw everything loading in the prev space away
        public void ClearAllLoadingQueues()
        {
            // Emptying _requestedLoads makes CheckForCancel report every in-flight load as
            // cancelled, so their callbacks stop at their next check. Progress holders and
            // _totalLoadsSinceReset are kept until the next LoadingDone.
            lock (_sizeQueue)
            {
                _sizeQueue.Clear();
                _loadingEntries.Clear();
                _preBookedEntries.Clear();
                _estimatedSizeOfCurrentlyLoading = 0;
                _waitingForNestedContent.Clear();
                _requestedLoads.Clear();
                ContentLoadFailed = false;
            }
        }

        /// <summary>
        /// Entry point for a load. It runs onProcessStarted before anything else, picks the parent
        /// progress tree, registers the setup for progress and cancellation, builds or reuses a
        /// queue entry, queues it, and runs the queue at once. A setup flagged as deleted fails
        /// with FileDeletedError before it is registered or queued. Nothing happens while the
        /// platform is quitting, and no callback fires.
        /// </summary>
        public void GetContent(ContentSetup setup, OperationPriority priority, Action<ContentSetup> onComplete, Action<SynergyHttpError> onError = null, Action onProcessStarted = null, IViewer parentViewer = null)
        {
            if (PlatformState.IsQuitting)
                return;

            if (onProcessStarted != null)
                onProcessStarted();

            // A setup with nested content gets its own progress tree keyed by its viewer. Its
            // children pass that viewer as parentViewer so their progress lands in the same tree.
            if (setup.HasNestedContent && !_nestedContentProgressHolders.ContainsKey(setup.Viewer))
            {
                _nestedContentProgressHolders.Add(setup.Viewer, new ProgressHolder("Procedure"));
            }

            // Children of a known nested viewer report into that viewer's tree. All other loads
            // report into the root tree.
            var progressToUse = parentViewer != null && _nestedContentProgressHolders.ContainsKey(parentViewer)
                ? _nestedContentProgressHolders[parentViewer]
                : _progressSinceReset;

            if (setup.FileDeletedFromBackend)
            {
                onError?.Invoke(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.FileDeletedError));
                return;
            }

            // Registering the setup is what makes later CheckForCancel calls pass. A repeated
            // request for a setup that is still active keeps its progress entry and does not raise
            // the load count again.
            if (!_requestedLoads.ContainsKey(setup))
            {
                SetupProgressFor(setup);
                _totalLoadsSinceReset++;
            }

            // Pre-booked setups already ran SetTypeAndFileSize in PreBookContent, so the call is
            // skipped for them.
            if (!_preBookedEntries.ContainsKey(setup))
            {
                setup.SetTypeAndFileSize();
            }

            // A FileIndex points to one inner file. Its child setup is created and registered now
            // so the child's progress and cancellation are tracked; LoadFileIndex later fills in
            // its File and loads it through GetContent again. Each call replaces any earlier child
            // setup.
            if (setup.ContentType == ContentType.FileIndex)
            {
                setup.ChildSetup = new ContentSetup { Title = setup.Title };
                SetupProgressFor(setup.ChildSetup);
                _totalLoadsSinceReset++;
            }

            SizeQueueEntry sqe = null;
            // A pre-booked entry takes on the caller's priority and callbacks. It keeps its memory
            // estimate and its progress child, which was already attached in PreBookContent.
            if (_preBookedEntries.TryGetValue(setup, out var preBookedEntry))
            {
                sqe = preBookedEntry;
                preBookedEntry.Priority = priority;
                preBookedEntry.OnComplete = onComplete;
                preBookedEntry.OnError = onError;
                preBookedEntry.OnProcessStarted = onProcessStarted;
            }
            else
            {
                sqe = new SizeQueueEntry(setup, priority, onComplete, onError, onProcessStarted);
                // Children are weighted by file size in the parent tree. A 4 MB file and a 1 MB
                // file under the same parent count 4:1 toward its progress.
                progressToUse.AddChild(sqe.Setup.File.fileSize, sqe.Progress);
            }

            lock (_sizeQueue)
            {
                _sizeQueue.AddOrdered(sqe);
            }

            // Running the queue here may start this entry, or other entries it outranks, on the
            // same call stack.
            ProcessSizeQueue();

            UpdateProgress();
        }

        /// <summary>
        /// Builds low-priority entries with no callbacks so their estimates and progress weights
        /// exist before the loads are requested. They are not added to _requestedLoads or to the
        /// queue, so nothing loads until GetContent is called with the same setup. TryAdd ignores a
        /// setup that is already pre-booked.
        /// </summary>
        public void PreBookContent(IEnumerable<ContentSetup> contentSetups, IViewer procedureViewer = null)
        {
            ProgressHolder progressToUse = null;
            if (procedureViewer != null)
            {
                progressToUse = new ProgressHolder("Procedure");
            }

            foreach (var setup in contentSetups)
            {
                // For procedures uploaded with IndividualMemUsages, the procedure's own usage is
                // set to 1 MB. Its children carry their own estimates, so the parent entry does
                // not reserve their memory a second time.
                if (setup.DetectContentType() == ContentType.Procedure)
                {
                    var choices = setup.File.MetaData.UploadChoices;
                    if (!choices.IsNullOrEmpty() && choices.Contains("IndividualMemUsages"))
                    {
                        Debug.Log("Procedure with individual model estimates");

                        // Previewing a model caches child setups to PreBook, remove their memory usage
                        // to not poison the estimate of the parent procedure
                        setup.File.MetaData.MemoryUsage = (long) MemoryUtil.ConvertMegabytesToBytes(1);
                    }
                    else
                    {
                        Debug.Log("Procedure with pre-2.7 memory estimates");
                    }
                }
                
                setup.SetTypeAndFileSize();
                var sqe = new SizeQueueEntry(setup, OperationPriority.Low, null, null, null);
                if (_preBookedEntries.TryAdd(setup, sqe))
                {
                    if (procedureViewer != null)
                    {
                        progressToUse.AddChild(sqe.Setup.File.fileSize, sqe.Progress);
                    }
                    else
                    {
                        _progressSinceReset.AddChild(sqe.Setup.File.fileSize, sqe.Progress);
                    }
                }
            }

            // The procedure's tree is stored under its viewer and replaces any tree already there.
            // Children later loaded with this viewer as parentViewer report into it.
            if (procedureViewer != null)
            {
                _nestedContentProgressHolders[procedureViewer] = progressToUse;
            }
        }

        /// <summary>
        /// Loops until the queue head cannot proceed. Under the lock it inspects the head. If its
        /// priority is below the minimum, the loop stops. If it would create a new object and does
        /// not fit in memory, it either waits (the loop stops) or is popped and given up. Otherwise
        /// it is popped and admitted. Loads and error callbacks run outside the lock. Because only
        /// the head is inspected, a blocked head also holds back every entry behind it.
        /// </summary>
        void ProcessSizeQueue()
        {
            var processQueue = true;

            while (processQueue)
            {
                SizeQueueEntry sqe = null;
                var loadEntryAsLoading = false;
                lock (_sizeQueue)
                {
                    if (_sizeQueue.Count > 0)
                    {
                        // Always prioritize the combination of priority and size
                        sqe = _sizeQueue.Peek();
                        if (sqe.Priority < _minimumPriority)
                        {
                            sqe = null;
                        }
                        else
                        {
                            // An object the backend already holds in its cache skips the memory
                            // check. For example, with 500 MB already reserved, a new 300 MB entry
                            // asks CanUseSafely about 800 MB.
                            if (_backend.WillCauseANewObjectToLoad(sqe.Setup.File,
                                BackendFileInfo.FileBranch.Default,
                                sqe.Setup.LocalFilePath, false)
                                && !MemoryManager.CanUseSafely(sqe.EstimatedMemoryUsage +
                                                               _estimatedSizeOfCurrentlyLoading))
                            {
                                // Waiting makes sense only while other loads may still free
                                // memory. When nothing is loading, the entry is dropped instead,
                                // because no release would ever make it fit.
                                if (ShouldWaitForMemoryToLoosen(sqe.Setup))
                                {
                                    Debug.Log("Wait for later");
                                    sqe = null;
                                }
                                else
                                {
                                    Debug.Log("Give up on too big file");
                                    // size too big, give it up
                                    sqe = _sizeQueue.Pop();
                                    sqe.Progress.SetFinished();
                                }
                            }
                            else
                            {
                                sqe = _sizeQueue.Pop();
                                _loadingEntries.Add(sqe);
                                // The estimate is added before the lock is released, so the next
                                // iteration's memory check already counts this entry.
                                _estimatedSizeOfCurrentlyLoading += sqe.EstimatedMemoryUsage;
                                loadEntryAsLoading = true;
                            }
                        }
                    }
                }

                if (sqe != null)
                {
                    if (loadEntryAsLoading)
                    {
                        DoLoad(sqe);
                    }
                    else
                    {
                        // Entry for removal
                        try
                        {
                            // Exceptions from the popup or from the callback are logged, so
                            // RemoveFromProgress still runs and the entry no longer counts as
                            // active.
                            var memoryError = new MemoryError(sqe.Setup.File, sqe.EstimatedMemoryUsage);
                            // Trigger the display of the memory error popup
                            ContentSpaceManager.Instance.MemoryErrorInvoked(memoryError);
                            // Invoke the error action in order to quit ungracefully
                            sqe.OnError(memoryError.ToHttpError());
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        RemoveFromProgress(sqe.Setup);
                    }
                }
                else
                {
                    // No more entries to load
                    processQueue = false;
                }
            }
        }

        /// <summary>
        /// Returns false for FileIndex and Addressable files, which are dropped rather than kept
        /// waiting, and false when nothing is loading, since no memory would be freed. It returns
        /// true only when some load is in flight that might still release memory.
        /// </summary>
        bool ShouldWaitForMemoryToLoosen(ContentSetup contentSetup)
        {
            var fileType = FileUtilities.GetFileType(contentSetup.File.fileExtension);
            // Don't block lighweight data viewers
            if (fileType is FileType.FileIndex or FileType.Addressable)
            {
                return false;
            }

            // Really big contents, but not as bad as single models (like a model with 30 models)
            if (_loadingEntries.Count == 0)
            {
                return false;
            }

            return true;
        }

        string ToMeg(double value)
        {
            // Formats a byte count as megabytes with one decimal place.
            return MemoryUtil.ConvertBytesToMegabytes(value).ToString("F1");
        }

        // Needs to be run on main thread for _estimatedSizeOfCurrentlyLoading
        void RemoveFromLoading(SizeQueueEntry sqe, bool removeChildren = true)
        {
            // Progress is marked finished first. The estimate is subtracted only if the entry is
            // still in the loading set, so a second call for the same entry only logs a warning
            // and never subtracts twice. A procedure with nested content keeps its reservation
            // until ReleaseReservedMemory. Finally the setup leaves _requestedLoads; passing
            // removeChildren false keeps a FileIndex child registered.
            sqe.Progress.SetFinished();
            bool removeEntryWhenNotInList = false;
            lock (_sizeQueue)
            {
                if (_loadingEntries.Contains(sqe))
                {
                    _loadingEntries.Remove(sqe);
                    if (!sqe.Setup.HasNestedContent || sqe.Setup.ContentType != ContentType.Procedure)
                    {
                        // When this entry finished loading a procedure it reserved memory for future children is removed in ReleaseReservedMemory()
                        _estimatedSizeOfCurrentlyLoading -= sqe.EstimatedMemoryUsage;
                    }
                }
                else
                {
                    removeEntryWhenNotInList = true;
                }
            }

            if (removeEntryWhenNotInList)
            {
                Debug.LogWarning("Trying to remove Size Queue Entry from queue twice. Maybe loading was cancelled");
            }
            
            RemoveFromProgress(sqe.Setup, removeChildren);
        }

        /// <summary>
        /// Picks one of three routes. With a local path, it goes straight to image or model
        /// unpacking. If the temp cache holds a newer revision than the saved one, it fetches those
        /// bytes. Otherwise it tries image or model unpacking through the backend and, for any
        /// other file type, downloads the file through the storage manager. Each route ends in a
        /// callback that finishes the entry.
        /// </summary>
        void DoLoad(SizeQueueEntry sqe, bool allowTempCacheLoad = true)
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            var setup = sqe.Setup;
            var priority = sqe.Priority;

            if (!string.IsNullOrEmpty(setup.LocalFilePath))
            {
                GetContentAsObject(sqe, priority);
            }
            else if (allowTempCacheLoad && setup.TempCacheRevision > setup.SavedRevision)
            {
                GetTemporaryFile(setup.TempCacheURI, priority,
                    data => OnGetTempSuccess(sqe, data),
                    error => OnGetContentFailed(sqe, error));
            }
            else if (!GetContentAsObject(sqe, priority))
            {
                GetContentForFile(setup.File, priority,
                    path => OnGetContentSuccess(sqe, path),
                    error => OnGetContentFailed(sqe, error),
                    sqe.LoadProgress);
            }
        }

        // Only Images and Models are interpreted in a quick manner without checking cache and file
        bool GetContentAsObject(SizeQueueEntry sqe, OperationPriority priority)
        {
            // A true result means an unpack task now owns the entry and will finish it. A false
            // result leaves the route choice to DoLoad.
            if (PlatformState.IsQuitting)
            {
                return false;
            }

            var setup = sqe.Setup;
            switch (FileUtilities.GetFileType(setup.File.fileExtension))
            {
                case FileType.Image:
                    UnpackImageAsync(sqe, setup, priority);
                    return true;
                case FileType.Model:
                    UnpackModelAsync(sqe, setup, priority);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the backend for the object, passing UnpackModel as the factory that builds it from
        /// a cache path. A load cancelled while this awaited destroys the returned model and ends
        /// without callbacks. Any exception, or a missing GameObject, becomes FileContentNotLoaded.
        /// After that, progress is finished, a callback runs, and the queue advances.
        /// </summary>
        private async void UnpackModelAsync(SizeQueueEntry sqe, ContentSetup setup, OperationPriority priority)
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            SynergyHttpError modelErr = null;
            GameObject modelGo = null;

            try
            {
                var (unityObject, error) = await _backend.GetUnityObject(setup.LocalFilePath, setup.File, priority,
                    sqe.LoadProgress,
                    async (string s) => await UnpackModel(s, sqe, setup), BackendFileInfo.FileBranch.Default);
                modelGo = unityObject as GameObject;
                modelErr = error;

                if (CheckForCancel(setup))
                {
                    if (unityObject != null)
                    {
                        Destroy(modelGo);
                    }

                    return;
                }

                if (modelGo == null)
                {
                    modelErr = new SynergyHttpError((SynergyErrorStatus) SynergyCustomErrors.FileContentNotLoaded,
                        "File " + setup.LocalFilePath + " did not load as 3D model");
                }
            }
            catch (Exception e)
            {
                modelErr = new SynergyHttpError((SynergyErrorStatus) SynergyCustomErrors.FileContentNotLoaded,
                    e?.ToString());
            }

            sqe.Progress.SetFinished();
            if (modelGo != null)
            {
                setup.Model = modelGo;
                // The model is stored on the setup before OnComplete runs, so the callback can
                // read it from there.
                sqe.OnComplete(setup);
            }
            else
            {
                sqe.OnError?.Invoke(modelErr);
            }

            RemoveFromLoading(sqe, false);
            ProcessSizeQueue();
            UpdateProgress();
        }

        /// <summary>
        /// Imports the cached model and reports importer progress as the setup's unpack fraction.
        /// On failure it returns (null, error): out-of-memory failures raise the memory popup, and
        /// other failures send an analytics event. Any partly built object is destroyed in both
        /// cases.
        /// </summary>
        private async Task<(UnityEngine.Object Obj, SynergyHttpError Err)> UnpackModel(string cachePath, SizeQueueEntry sqe,
            ContentSetup setup)
        {
            if (PlatformState.IsQuitting)
            {
                return (null, null);
            }

            var (success, modelGo, e) = await ModelImportExportSingleton.Instance.Importer.LoadModelAsync(cachePath,
                (msg, progress) => UpdateProgressFor(setup, progress), PrioritizeFrameRate(), CancellationToken.None);

            if (!success)
            {
                SynergyHttpError newErr = null;
                if (e is OutOfMemoryException)
                {
                    Debug.LogError("Memory error while spawning content: " + setup?.File?.fileName);
                    Debug.LogException(e);
                    var memoryError = new MemoryError(setup.File, sqe.EstimatedMemoryUsage);
                    // Trigger the display of the memory error popup
                    ContentSpaceManager.Instance.MemoryErrorInvoked(memoryError);
                    newErr = memoryError.ToHttpError();
                }
                else
                {
                    Debug.LogError("Error spawning content: " + setup?.File?.fileName);
                    Debug.LogException(e);
                    new CustomAnalyticsEvent("ContentSpawnedError",
                        new Dictionary<string, object>
                        {
                            {"Exception", e?.ToString()},
                            {"ContentType", ContentType.Model},
                            {"File", setup?.File?.fileName},
                            {"FileExtension", setup?.File?.fileExtension},
                            {"Memory", MemoryUtil.AsDictionary()},
                            {"ContentMemoryMb", setup?.File != null ? MemoryUtil.ConvertBytesToMegabytes(setup.File.MetaData.MemoryUsage) : -1}
                        });
                    newErr = new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.FileContentNotLoaded,
                        e?.ToString());
                }

                if (modelGo != null)
                {
                    // Delete failed model
                    ModelViewerUtility.DestroyModelObject(ref modelGo);
                }

                return (null, newErr);
            }

            if (modelGo != null)
            {
                // The object is active while ModelCleaner is added, so Unity runs the component's
                // Awake at once. The object is then left inactive for the caller to place.
                modelGo.SetActive(true);
                modelGo.AddComponent<ModelCleaner>().SetCleanMode(ModelCleaner.CleanupMode.Destroy);
                modelGo.SetActive(false);
            }
            return (modelGo, null);
        }

        /// <summary>
        /// Same flow as UnpackModelAsync for textures, except the whole entry's Progress is given
        /// to the backend rather than LoadProgress. A non-null result is cast to Texture2D and
        /// stored on the setup before OnComplete runs.
        /// </summary>
        private async void UnpackImageAsync(SizeQueueEntry sqe, ContentSetup setup, OperationPriority priority)
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }
            SynergyHttpError texErr = null;
            UnityEngine.Object texObj = null;
            try
            {
                (texObj, texErr) = await _backend.GetUnityObject(setup.LocalFilePath, setup.File, priority, sqe.Progress,
                    (string s) => UnpackImage(s, setup), BackendFileInfo.FileBranch.Default);
                
                if (texObj != null)
                {
                    setup.Image = texObj as Texture2D;
                    sqe.OnComplete(setup);
                }
                else
                {
                    if (texErr == null)
                    {
                        texErr = new SynergyHttpError((SynergyErrorStatus) SynergyCustomErrors.FileContentNotLoaded,
                            "File " + setup.LocalFilePath + " did not load as Texture2D");
                    }

                    sqe.OnError?.Invoke(texErr);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Error during load callback " + e);
                sqe.OnError?.Invoke(texErr);
            }

            RemoveFromLoading(sqe, false);
            ProcessSizeQueue();
            UpdateProgress();
        }

        /// <summary>
        /// Loads a texture from the cache path and reports its progress as the unpack fraction. If
        /// the load was cancelled meanwhile, the texture is released through the backend and null
        /// is returned. A failed load returns an error with the PartialContent status. The result
        /// is stored on the setup and the unpack fraction is set to 1.
        /// </summary>
        private async Task<(UnityEngine.Object Obj, SynergyHttpError Err)> UnpackImage(string cachePath, ContentSetup setup)
        {
            (bool success, Texture2D image) = await
                LoaderUtilities.LoadImageAsync(cachePath, CancellationToken.None,
                    progress => { UpdateProgressFor(setup, progress); });

            SynergyHttpError error = null;

            if (CheckForCancel(setup))
            {
                if (image != null)
                {
                    // Not registered
                    _backend.ReleaseUnityObject(image);
                }

                image = null;
            }

            if (!success)
            {
                image = null;
                error = new SynergyHttpError(HttpStatusCode.PartialContent, "Could not load texture " + cachePath);
            }

            setup.Image = image;
            UpdateProgressFor(setup, 1);

            return (image, error);
        }

        void GetTemporaryFile(string tempURI, OperationPriority priority, Action<byte[]> OnSuccess,
            Action<SynergyHttpError> OnFailure)
        {
            // Null callbacks are allowed; the lambdas skip them.
            _backend.GetTemporaryStoredData(tempURI, (data) => { OnSuccess?.Invoke(data); },
                (error) => { OnFailure?.Invoke(error); },
                priority);
        }

        /// <summary>
        /// The unsaved bytes and revision are stored before the cancel check, so a cancelled setup
        /// still keeps the fetched data.
        /// </summary>
        void OnGetTempSuccess(SizeQueueEntry sqe, byte[] data)
        {
            sqe.Setup.UnsavedBytes = data;
            sqe.Setup.UnsavedRevision = sqe.Setup.TempCacheRevision;

            if (CheckForCancel(sqe.Setup))
            {
                return;
            }

            UnpackContent(sqe, () => OnUnpackSuccess(sqe), (error) => OnUnpackFailure(sqe, error));
        }

        void OnGetContentProgress(SizeQueueEntry sqe, float progress)
        {
            if (sqe.Setup == null)
            {
                Debug.LogError("Setting activeloads with null setup " + progress);
            }
            else if (_requestedLoads.ContainsKey(sqe.Setup))
            {
                _requestedLoads[sqe.Setup] = (progress, 0);
            }
            UpdateProgress();
        }

        /// <summary>
        /// A NotFound status is turned into FileDeletedError so callers treat the file as removed
        /// from the backend. The error callback runs before the entry is removed. A timeout then
        /// aborts every other download as well, on the assumption that they would time out too.
        /// </summary>
        void OnGetContentFailed(SizeQueueEntry sqe, SynergyHttpError error)
        {
            Debug.LogError("Error downloading content setup : " + error);
            ContentLoadFailed = true;
            if (error.StatusCode == SynergyErrorStatus.NotFound)
            {
                error = new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.FileDeletedError);
            }

            sqe.OnError?.Invoke(error);

            RemoveFromLoading(sqe, true);
            if (error.StatusCode == SynergyErrorStatus.Timeout)
            {
                StopRemainingDownloadsOnTimeout(error);
            }
            ProcessSizeQueue();
            UpdateProgress();
        }

        /// <summary>
        /// Removes each admitted entry through RemoveFromLoading, which takes the first element
        /// each time until the set is empty, and pops every queued entry under the lock. The errors
        /// are collected and fired only after both lists are emptied, so callbacks see a cleared
        /// queue.
        /// </summary>
        private void StopRemainingDownloadsOnTimeout(SynergyHttpError error)
        {
            Debug.Log("StopRemainingDownloadsOnTimeOut");

            var sqesToError = new List<SizeQueueEntry>();

            while (_loadingEntries.Count != 0)
            {
                var sqe =_loadingEntries.First();
                sqesToError.Add(sqe); 
                RemoveFromLoading(sqe, true);
            }

            lock (_sizeQueue)
            {
                while (_sizeQueue.Count > 0)
                {
                    var queuedSqe = _sizeQueue.Pop();
                    sqesToError.Add(queuedSqe);
                    RemoveFromProgress(queuedSqe.Setup);
                }
            }

            foreach (var sqe in sqesToError)
            {
                sqe.OnError?.Invoke(error);
            }
        }

        void OnGetContentSuccess(SizeQueueEntry sqe, string path)
        {
            // The path is stored on the setup before any early return, so it is known even for a
            // cancelled load.
            sqe.Setup.CachePath = path;

            // If deleted, no unpacking thread, no future
            if (this == null)
            {
                return;
            }

            if (CheckForCancel(sqe.Setup))
            {
                return;
            }

            UnpackContent(sqe, () => OnUnpackSuccess(sqe), (error) => OnUnpackFailure(sqe, error));
        }

        /// <summary>
        /// The cached file is deleted, with any delete error ignored, so the next request downloads
        /// a fresh copy instead of failing on the same file. The queue advances before the error
        /// callback runs, and exceptions from that callback are logged.
        /// </summary>
        void OnUnpackFailure(SizeQueueEntry sqe, SynergyHttpError error)
        {
            Debug.Log("Unpack error " + error.StatusCode);

            try
            {
                if (File.Exists(sqe.Setup.CachePath))
                {
                    File.Delete(sqe.Setup.CachePath);
                    Debug.Log("Removed cached file " + sqe.Setup.CachePath);
                }
            }
            catch (Exception)
            {
            }

            RemoveFromLoading(sqe);
            ProcessSizeQueue();
            UpdateProgress();
            try
            {
                sqe.OnError?.Invoke(error);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        void OnUnpackSuccess(SizeQueueEntry sqe)
        {
            // A procedure with nested content is parked under its viewer, so its memory stays
            // reserved and UpdateProgress does not report done until ReleaseReservedMemory.
            // Dictionary.Add throws if that viewer is already parked.
            if (sqe.Setup.HasNestedContent && sqe.Setup.ContentType == ContentType.Procedure)
            {
                _waitingForNestedContent.Add(sqe.Setup.Viewer, sqe);
            }

            // An exception thrown by OnComplete is turned into SetContentFailedError for the same
            // entry, and the entry is still removed afterwards.
            try
            {
                sqe.OnComplete?.Invoke(sqe.Setup);
            }
            catch (Exception e)
            {
                Debug.LogError("OnComplete failed for setup " + e);
                sqe.OnError?.Invoke(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.SetContentFailedError,
                    e.ToString()));
            }

            RemoveFromLoading(sqe, false);
            ProcessSizeQueue();
            UpdateProgress();
        }

        /// <summary>
        /// An UnsavedViewer id completes at once with a null path, since there is nothing to
        /// download. An empty URI fails with FileContentNotLoaded. Every other file is resolved to
        /// a local path by the storage manager, with progress reported into the given holder.
        /// </summary>
        void GetContentForFile(BackendFileInfo fileInfo, OperationPriority priority, Action<string> onComplete,
            Action<SynergyHttpError> onError, ProgressHolder progressHolder)
        {
            if (fileInfo.id == "UnsavedViewer")
            {
                onComplete(null);
                return;
            }

            if (String.IsNullOrEmpty(fileInfo.uri))
            {
                if (onError != null)
                {
                    onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.FileContentNotLoaded,
                        "File '" + fileInfo.originalFileName + "' has empty URI"));
                }

                return;
            }

            if (_simulateFileFail)
            {
                // The counter is compared before it is decremented. Starting from 10, the calls
                // that see 10 down to 1 pass, the eleventh sees 0 and fails, and every later call
                // fails as the counter goes negative.
                if (_failAfterCalls-- <= 0)
                {
                    onError(new SynergyHttpError(_failAfterCode, "Simulated file load fail "));
                    return;
                }
            }

            _storageManager.GetFilePath(fileInfo, priority, onComplete, onError, progressHolder);
        }

        /// <summary>
        /// Resolves the newest file info at High priority whatever priority is given, reads it as
        /// UTF-8 JSON, decodes the scenario, and refreshes its viewers' file infos before calling
        /// onReady. onReady receives a no-op action as its second argument. A failure in either
        /// fetch goes to onError; a refresh failure still calls onReady with the old infos.
        /// </summary>
        public void GetScenario(BackendFileInfo fileinfo, OperationPriority priority,
            Action<ContentScenarioSetup, Action> onReady, Action<SynergyHttpError> onError = null)
        {
            var setup = new ContentSetup();
            setup.File = fileinfo;

            _storageManager.GetNewestFileInfo(fileinfo.id, OperationPriority.High, newInfo =>
                {
                    _storageManager.ReadFileAsUTF8String(newInfo, priority, json =>
                    {
                        ContentScenarioSetup scenarioSetup = ContentScenarioSetup.DecodeFromJson(json);
                        RefreshScenarioFileInfo(scenarioSetup, () =>
                        {
                            onReady?.Invoke(scenarioSetup, () => { });
                        });
                    }, error =>
                    {
                        Debug.Log("Error downloading scenario");
                        onError?.Invoke(error);
                    });
                },
                error =>
                {
                    Debug.Log("Error finding scenario to load");
                    onError?.Invoke(error);
                });
        }

        /// <summary>
        /// Registers a placeholder load so the count is non-zero and _requestedLoads is not empty.
        /// After 500 ms the placeholder is removed and the queue and progress are re-run. If no
        /// real load was started meanwhile, LoadingDone then runs and the completion callbacks
        /// fire.
        /// </summary>
        public void StartEmptyRequestToEnsureCompleteIsCalled()
        {
            var dummy = new ContentSetup();
            dummy.CachePath = "DummyRequestCachePath";
            dummy.File = new BackendFileInfo { originalFileName = "DummyRequest", id = "123456789" };
            SetupProgressFor(dummy);
            _totalLoadsSinceReset++;

            ProgressHolder dummyProgress = new ProgressHolder("Dummy");
            // a bit faster than a generic load when prioritizing fast load
            _progressSinceReset.AddChild(100, dummyProgress);
            UpdateProgress();

            WaitAndExecuteAsync(500, () =>
            {
                dummyProgress.SetFinished();
                UpdateProgressFor(dummy, 1);
                RemoveFromProgress(dummy, false);
                ProcessSizeQueue();
                UpdateProgress();
            });
        }

        /// <summary>
        /// With onlyOnce, any earlier subscription of the same delegate is removed first (removing
        /// one that is absent does nothing), so it stays subscribed only once.
        /// </summary>
        public void RegisterLoadingCompleteCallback(Action loadingComplete, bool onlyOnce = false)
        {
            if (onlyOnce)
            {
                // To avoid adding the same callback twice
                _allLoadingDone -= loadingComplete;
            }

            _allLoadingDone += loadingComplete;
        }

        /// <summary>
        /// Runs post-download processing by file type. Addressables and file indexes start
        /// coroutines. Videos, JSON, PDFs, drawings, animations and procedures need no processing
        /// and complete at once. Images and models are rejected, since GetContentAsObject handles
        /// them, and unknown types fail. Cancelled or quitting loads return without callbacks.
        /// </summary>
        void UnpackContent(SizeQueueEntry sqe, Action onComplete, Action<SynergyHttpError> onError)
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            var setup = sqe.Setup;
            var priority = sqe.Priority;

            if (CheckForCancel(setup))
            {
                return;
            }


            var type = FileUtilities.GetFileType(setup.File.fileExtension);
            switch (type)
            {
                case FileType.Image:
                case FileType.Model:
                    onError(new SynergyHttpError((SynergyErrorStatus) SynergyCustomErrors.FileContentNotLoaded,
                        "Images and models should not be unpacked here but unpacked in the instancing system"));
                    RemoveFromLoading(sqe, false);
                    ProcessSizeQueue();
                    UpdateProgress();
                    break;
                case FileType.Addressable:
                    StartCoroutine(LoadEnvironmentScene(sqe.UnpackProgress, setup, onComplete, onError));
                    break;
                case FileType.Video:
                case FileType.Json:
                case FileType.Pdf:
                case FileType.Drawing:
                case FileType.Animation:
                    // These viewers do not need a post processing
                    onComplete();
                    break;
                case FileType.Procedure:
                    // A procedure is a fileindex with only two files and on the second file (its own viewer) we need
                    // to only load the json
                    onComplete();
                    break;
                case FileType.FileIndex:
                    StartCoroutine(LoadFileIndex(setup, priority, onComplete, onError));
                    break;
                default:
                    onError(new SynergyHttpError((SynergyErrorStatus) SynergyCustomErrors.FileContentNotLoaded,
                        "Unknown content type '" + type + "'"));
                    break;
            }
        }

        /// <summary>
        /// Creates a placeholder GameObject holding a BundleModelReference and stores it as the
        /// setup's model before loading the bundle. Bundle loading fills 0–0.5 of the unpack
        /// progress and scene loading fills 0.5–0.9. For example, a scene at 50% shows 0.5 × 0.4 +
        /// 0.5 = 0.7. Cancellation at either stage unloads what was loaded and ends without
        /// callbacks.
        /// </summary>
        IEnumerator LoadEnvironmentScene(ProgressHolder progressHolder, ContentSetup setup, Action onComplete, Action<SynergyHttpError> onError)
        {
            UpdateProgressFor(setup, 0.1f);
            var modelGo = new GameObject("BundleSceneModelReference");
            var reference = modelGo.AddComponent<BundleModelReference>();

            setup.Model = modelGo;

            AssetBundleCreateRequest assetRequest;
            try
            {
                assetRequest = AssetBundle.LoadFromFileAsync(setup.CachePath);
            }
            catch (Exception bundleErr)
            {
                onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError, bundleErr.ToString()));
                yield break;
            }

            while (!assetRequest.isDone)
            {
                progressHolder.SetProgress(assetRequest.progress * 0.5f);
                yield return null;
            }
            // The request is already done at this point, so this yield only resumes on the next
            // frame.
            yield return assetRequest;

            if (CheckForCancel(setup))
            {
                try
                {
                    var cancelledBundle = assetRequest.assetBundle;
                    if (cancelledBundle != null)
                    {
                        cancelledBundle.Unload(false);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                Destroy(modelGo);
                yield break;
            }
            progressHolder.SetProgress(0.5f);

            AssetBundle assetBundle;
            try
            {
                assetBundle = assetRequest.assetBundle;
            }
            catch (Exception bundle2Err)
            {
                onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError,
                    "Unable to use loaded assetbundle " + bundle2Err));
                yield break;
            }

            if (assetBundle == null)
            {
                onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError,
                    "Unable to load AssetBundle"));
                yield break;
            }

            // Only scene bundles are handled. The first scene in the bundle is loaded additively
            // and its name is stored on the reference for later unloading.
            if (assetBundle.isStreamedSceneAssetBundle)
            {
                string[] scenePaths = assetBundle.GetAllScenePaths();
                string sceneName = Path.GetFileNameWithoutExtension(scenePaths[0]);

                reference.SceneName = sceneName;

                AsyncOperation sceneLoadRequest;
                try
                {
                    sceneLoadRequest =
                        SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                }
                catch (Exception sceneLoadErr)
                {
                    onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError, sceneLoadErr.ToString()));
                    yield break;
                }

                while (!sceneLoadRequest.isDone)
                {
                    progressHolder.SetProgress(sceneLoadRequest.progress * 0.4f + 0.5f);
                    yield return null;
                }

                yield return sceneLoadRequest;

                try
                {
                    if (CheckForCancel(setup))
                    {
                        // We can get in to a situation where the viewer is deleted and the application loaded whilst an asset bundle
                        // Is still being unpacked. This does not feel in 'any way unsafe' since the delay is pressumably under one second.
                        if (PlatformState.IsQuitting)
                        {
                            yield break;
                        }

                        Debug.Log("Detected need to unload partially loaded scene");
                        ModelViewerUtility.UnloadScene(sceneName);
                        assetBundle.Unload(false);
                        yield break;
                    }

                    progressHolder.SetProgress(0.9f);

                    try
                    {
                        // FindObjectOfType searches every loaded scene, so it finds the first
                        // BundleModelInfo present anywhere. Shaders are converted only when the
                        // pipeline in use is not LWRP.
                        BundleModelInfo rootModel = FindObjectOfType<BundleModelInfo>();

                        if (rootModel != null)
                        {
                            if (ContentSystemStaticSettngs.CurrentRenderPipeline != ContentSystemStaticSettngs.RenderPipeline.LWRP)
                            {
                                LWRPConverter.ConvertToStandardShaders(rootModel.gameObject);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }

                    progressHolder.SetFinished();
                    onComplete();
                }
                catch (Exception ex)
                {
                    try
                    {
                        ModelViewerUtility.UnloadScene(sceneName);
                        assetBundle.Unload(false);
                    }
                    catch (Exception)
                    {
                    }

                    onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError, ex.ToString()));
                    yield break;
                }
            }
            else
            {
                onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.FileContentNotLoaded,
                    "Unknown AssetBundle type."));
            }
            // Unload(false) frees the bundle file but keeps the scene objects already loaded from
            // it.
            assetBundle.Unload(false);
        }

        /// <summary>
        /// Reads the cached index as ASCII JSON and takes its versioned platform id. If the id is
        /// empty, it falls back to the backup environment, fetched once and cached. It then
        /// resolves the newest file info, points the child setup at it, and loads that child
        /// through GetContent. The child's model and image are copied to the index setup before
        /// onComplete. Unpack progress steps through 0.1, 0.25, 0.75 and 1.
        /// </summary>
        IEnumerator LoadFileIndex(ContentSetup setup, OperationPriority priority, Action onComplete,
            Action<SynergyHttpError> onError)
        {
            UpdateProgressFor(setup, 0.1f);
            yield return null;

            string bundleFileId;
            try
            {
                byte[] fileBytes = File.ReadAllBytes(setup.CachePath);
                var content = Encoding.ASCII.GetString(fileBytes);

                FilePlatformWrapper wrapper = JsonHelper.FromJson<FilePlatformWrapper>(content);
                bundleFileId = wrapper.GetVersionedPlatformID();
            }
            catch (Exception e)
            {
                onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError,
                    "Could not load file data: " + e));
                yield break;
            }

            if (string.IsNullOrEmpty(bundleFileId))
            {
                if(_backupEnvWrapper is null)
                {
                    // A coroutine cannot await, so the task is polled once per frame until it
                    // completes.
                    var task = GetBackupEnvironment();
                    while (!task.IsCompleted)
                    {
                        yield return null;
                    }

                    if (task.IsFaulted)
                    {
                        onError(new SynergyHttpError((SynergyErrorStatus)SynergyCustomErrors.NoFileError,
                            "Could not load backup environment: " + task.Exception));
                        yield break;
                    }
                    _backupEnvWrapper = task.Result;
                }
                
                if (_backupEnvWrapper is not null)
                {
                    bundleFileId = _backupEnvWrapper.GetVersionedPlatformID();
                }
            }
            
            yield return null;
            UpdateProgressFor(setup, 0.25f);

            _storageManager.GetNewestFileInfo(bundleFileId, priority, info =>
            {
                if (CheckForCancel(setup))
                {
                    return;
                }

                UpdateProgressFor(setup, 0.75f);

                var fileSetup = setup.ChildSetup;
                fileSetup.File = info;

                GetContent(fileSetup, priority, contentSetup =>
                {
                    if (CheckForCancel(setup))
                    {
                        return;
                    }

                    UpdateProgressFor(setup, 1);
                    setup.Model = fileSetup.Model;
                    setup.Image = fileSetup.Image;
                    onComplete();
                }, onError);
            }, onError);
        }

        /// <summary>
        /// A null setup counts as cancelled. Otherwise a load counts as cancelled once its setup is
        /// gone from _requestedLoads, whether through RemoveFromLoading, a clear, or a timeout
        /// abort.
        /// </summary>
        bool CheckForCancel(ContentSetup setup)
        {
            if (setup == null)
            {
                return true;
            }

            bool cancelled = !_requestedLoads.ContainsKey(setup);

            if (cancelled)
            {
                Debug.LogWarning("Cancelling load of " + setup.File.GetDisplayTitle());
            }

            return cancelled;
        }

        /// <summary>
        /// Collects the id of each viewer's first setup (including child viewers) and each scenario
        /// pointer, then fetches all newest infos in one request. Viewers whose id is missing from
        /// the reply are flagged as deleted from the backend, so GetContent will fail them with
        /// FileDeletedError. On error the lists stay unchanged and onError is called.
        /// </summary>
        public void RefreshContentSpaceFileInfo(ContentSpaceSetup contentSpace, Action onUpdated,
            Action<SynergyHttpError> onError)
        {
            List<string> fileInfoIds = new List<string>();
            AddViewerIdsToList(fileInfoIds, contentSpace.EnvironmentViewers);
            AddViewerIdsToList(fileInfoIds, contentSpace.PermanentContentViewers);
            AddScenarioIdsToList(fileInfoIds, contentSpace.Scenarios);

            _storageManager.GetNewestFileInfos(fileInfoIds, OperationPriority.High, refreshedFiles =>
            {
                var refreshDict = BuildRefreshDict(refreshedFiles);

                contentSpace.EnvironmentViewers = RefreshContentViewers(contentSpace.EnvironmentViewers, refreshDict);
                contentSpace.PermanentContentViewers = RefreshContentViewers(contentSpace.PermanentContentViewers, refreshDict);
                contentSpace.Scenarios = RefreshScenarios(contentSpace.Scenarios, refreshDict);

                onUpdated();
            }, error =>
            {
                Debug.LogError("Error refreshing content space content files continuing with old files.\n" + error);
                onError(error); // downloading will handle errors anyway
            });
        }

        private void AddScenarioIdsToList(List<string> fileInfoIds, List<ScenarioSpaceSetup> scenarios)
        {
            // Any InvalidOperationException while reading an id is logged and that scenario is
            // skipped.
            foreach (var scenario in scenarios)
            {
                try
                {
                    fileInfoIds.Add(scenario.ScenarioPointer.id);
                }
                catch (InvalidOperationException e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void AddViewerIdsToList(List<string> fileInfoIds, List<ContentViewerSetup> contentViewers)
        {
            foreach (var contentViewer in contentViewers)
            {
                try
                {
                    // First() throws InvalidOperationException when a viewer has no setups. Such a
                    // viewer is logged and skipped, but its child viewers are still visited.
                    fileInfoIds.Add(contentViewer.ContentSetups.First().File.id);
                }
                catch (InvalidOperationException e)
                {
                    Debug.LogException(e);
                }

                if (contentViewer != null && contentViewer.ChildViewerSetups != null)
                {
                    AddViewerIdsToList(fileInfoIds, contentViewer.ChildViewerSetups);
                }
            }
        }

        /// <summary>
        /// Uses FirstOrDefault, so a viewer with no setups adds a null id instead of throwing. If
        /// the fetch fails, onUpdated still runs and the scenario keeps its old file infos.
        /// </summary>
        public void RefreshScenarioFileInfo(ContentScenarioSetup scenarioSetup, Action onUpdated)
        {
            List<string> fileInfoIds = new List<string>();

            foreach (var scenarioViewer in scenarioSetup.ScenarioViewers)
            {
                fileInfoIds.Add(scenarioViewer.ContentSetups.FirstOrDefault()?.File.id);
            }

            _storageManager.GetNewestFileInfos(fileInfoIds, OperationPriority.High, refreshedFiles =>
            {
                var refreshDict = BuildRefreshDict(refreshedFiles);

                scenarioSetup.ScenarioViewers = RefreshContentViewers(scenarioSetup.ScenarioViewers, refreshDict);

                onUpdated();
            }, error =>
            {
                Debug.LogError("Error refreshing content space content files continuing with old files");
                onUpdated();
            });
        }

        /// <summary>
        /// Indexes the fetched infos by id. Dictionary.Add throws if the reply holds the same id
        /// twice.
        /// </summary>
        private Dictionary<string, BackendFileInfo> BuildRefreshDict(List<BackendFileInfo> refreshedInfo)
        {
            Dictionary<string, BackendFileInfo> dict = new Dictionary<string, BackendFileInfo>();
            foreach (var info in refreshedInfo)
            {
                dict.Add(info.id, info);
            }

            return dict;
        }

        /// <summary>
        /// Changes the setups in place and returns the same list. An id found in the reply replaces
        /// the file info, and an id missing from it sets FileDeletedFromBackend. Setups with no
        /// file are left as they are.
        /// </summary>
        private List<ContentViewerSetup> RefreshContentViewers(List<ContentViewerSetup> contentViewers,
            Dictionary<string, BackendFileInfo> refreshedInfoDict)
        {
            foreach (var contentViewer in contentViewers)
            {
                try
                {
                    ContentSetup setup = contentViewer.ContentSetups.First();

                    if (setup.File != null)
                    {
                        if (refreshedInfoDict.ContainsKey(setup.File.id))
                        {
                            setup.File = refreshedInfoDict[setup.File.id];
                        }
                        else
                        {
                            setup.FileDeletedFromBackend = true;
                        }
                    }
                }
                catch (InvalidOperationException e)
                {
                    Debug.LogException(e);
                }

                if (contentViewer != null && contentViewer.ChildViewerSetups != null)
                {
                    RefreshContentViewers(contentViewer.ChildViewerSetups, refreshedInfoDict);
                }
            }

            return contentViewers;
        }

        /// <summary>
        /// Unlike viewers, a scenario whose id is missing from the reply keeps its old pointer and
        /// is not flagged.
        /// </summary>
        private List<ScenarioSpaceSetup> RefreshScenarios(List<ScenarioSpaceSetup> scenarios,
            Dictionary<string, BackendFileInfo> refreshDict)
        {
            foreach (var scenario in scenarios)
            {
                try
                {
                    if (refreshDict.ContainsKey(scenario.ScenarioPointer.id))
                    {
                        scenario.ScenarioPointer = refreshDict[scenario.ScenarioPointer.id];
                    }
                }
                catch (InvalidOperationException e)
                {
                    Debug.LogException(e);
                }
            }

            return scenarios;
        }


        void Update()
        {
            // Nothing runs until Init has created the state.
            if (_state == null) return;

            // At 60 frames per second, the active-load log runs about every 8 seconds and the
            // progress refresh about six times a second.
            if (Time.frameCount % 500 == 0)
            {
                DebugActiveLoads();
            }

            // To make sure a race condition does not lock load state
            if (Time.frameCount % 10 == 0)
            {
                UpdateProgress();
            }
        }

        void DebugActiveLoads()
        {
            if (_requestedLoads == null || _requestedLoads.Count == 0)
            {
                return;
            }

            Debug.Log("Active loads: " + _requestedLoads.Count + ". Priority: " + _minimumPriority);
        }

        /// <summary>
        /// With no registered loads it publishes not-loading with progress 0. Otherwise loading
        /// counts as done when both _requestedLoads and _waitingForNestedContent are empty.
        /// Leftover queue state at that point sets canary bits: 1 for a non-empty queue, 2 for
        /// loading entries, 4 for a non-zero estimate. For example, one queued entry plus a 5-byte
        /// estimate gives 1 | 4 = 5. That state is logged and reset. It then either starts
        /// LoadingDone or publishes the current progress.
        /// </summary>
        void UpdateProgress()
        {
            // Return 1 if nothing is set
            if (_totalLoadsSinceReset == 0)
            {
                SynergyStateManager.CallbackAsOne(() =>
                {
                    _state.IsLoading.Set(false);
                    _state.Progress.Set(0f);
                });
                return;
            }

            bool loadingComplete = false;
            int canaryCode = 0;
            lock (_sizeQueue)
            {
                if (_requestedLoads.Count == 0 && _waitingForNestedContent.Count == 0)
                {
                    loadingComplete = true;

                    // Test if the lists are not empty
                    if (_sizeQueue.Count != 0)
                    {
                        canaryCode |= 1;
                    }

                    if (_loadingEntries.Count != 0)
                    {
                        canaryCode |= 1 << 1;
                    }

                    if (_estimatedSizeOfCurrentlyLoading != 0)
                    {
                        Debug.Log("EstimatedSizeOfLoading " + _estimatedSizeOfCurrentlyLoading);
                        canaryCode |= 1 << 2; // _estimatedSizeOfCurrentlyLoading is only calculated in RemoveFromLoading. This might not even be an error
                    }
                }
            }

            if (canaryCode != 0)
            {
                Debug.LogException(new Exception("_requestedLoads empty mismatch code " + canaryCode + "\n" + "SizeQueue " + _sizeQueue.Count +
                                   " _loadingEntries " + _loadingEntries.Count + " _estimatedSize " +
                                   _estimatedSizeOfCurrentlyLoading));
                _sizeQueue.Clear();
                _loadingEntries.Clear();
                _estimatedSizeOfCurrentlyLoading = 0;
            }

            if (loadingComplete)
            {
                StartCoroutine(LoadingDone());
            }
            else
            {
                var progress = GetProgress();
                SynergyStateManager.CallbackAsOne(() =>
                {
                    _state.IsLoading.Set(true);
                    _state.Progress.Set(progress);
                });
            }
        }

        /// <summary>
        /// Waits one frame, then invokes each completion callback on its own, so one throwing
        /// callback does not stop the rest, and unsubscribes it. It then resets the load count, the
        /// root and nested progress trees and the pre-booked entries, and publishes not-loading
        /// with progress 1.
        /// </summary>
        IEnumerator LoadingDone()
        {
            yield return null; // Future done is set from within task is called before ContinueWith so a task on another thread must anyway be called to reduce risk for race conditions.

            if (_allLoadingDone != null)
            {
                foreach (var del in _allLoadingDone.GetInvocationList())
                {
                    try
                    {
                        del.DynamicInvoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }

                    _allLoadingDone -= (Action) del;
                }
            }

            _totalLoadsSinceReset = 0;
            _progressSinceReset = new ProgressHolder(ProgressResetName);
            _nestedContentProgressHolders.Clear();
            _preBookedEntries.Clear();


            SynergyStateManager.CallbackAsOne(() =>
            {
                _state.IsLoading.Set(false);
                _state.Progress.Set(1f);
            });
        }

        /// <summary>
        /// Takes the plain average of the root tree and every nested tree. For example, a root at
        /// 0.8 with one nested tree at 0.2 gives (0.8 + 0.2) / 2 = 0.5.
        /// </summary>
        float GetProgress()
        {
            float progress = _progressSinceReset.GetProgress();
            int holderCount = 1;
            foreach (var holder in _nestedContentProgressHolders.Values)
            {
                progress += holder.GetProgress();
                holderCount++;
            }

            return progress / holderCount;
        }

        /// <summary>
        /// Entries below this priority stay queued. Because ProcessSizeQueue looks only at the
        /// head, a head below the minimum stops the whole pass.
        /// </summary>
        OperationPriority _minimumPriority;

        /// <summary>
        /// The value is set under the queue lock, and the queue is then re-run, so lowering the
        /// minimum starts entries that were held back.
        /// </summary>
        internal void SetMinimumPriority(OperationPriority priority)
        {
            lock (_sizeQueue)
            {
                _minimumPriority = priority;
            }
            ProcessSizeQueue();
        }
        
        /// <summary>
        /// Drops the setup from _requestedLoads, which also marks it as cancelled for any callback
        /// still running. For a FileIndex it drops the inner child too, unless removeChildren is
        /// false.
        /// </summary>
        void RemoveFromProgress(ContentSetup setup, bool removeChildren = true)
        {
            if (setup == null)
            {
                Debug.LogError("Trying to remove null setup ");
                return;
            }

            _requestedLoads.TryRemove(setup, out _);
            if (removeChildren &&
                setup.ContentType == ContentType.FileIndex)
            {
                // Remove inner content file
                _requestedLoads.TryRemove(setup.ChildSetup, out _);
            }
        }

        void SetupProgressFor(ContentSetup setup)
        {
            if (setup == null)
            {
                Debug.LogError("Trying to setupprogress for null setup ");
            }

            // Registers the setup with both fractions reset to zero and overwrites any earlier
            // entry for it.
            _requestedLoads[setup] = (0, 0);
        }

        /// <summary>
        /// Keeps the download fraction and replaces the unpack fraction. Cancelled setups are
        /// skipped. Because the map is shared with other threads, the setup can vanish between the
        /// check and the read; the resulting exception is wrapped with the file name and logged
        /// rather than thrown.
        /// </summary>
        void UpdateProgressFor(ContentSetup setup, float progress)
        {
            try
            {
                if (setup == null)
                {
                    Debug.LogError("Trying to updateprogress for null setup");
                    return;
                }

                if (CheckForCancel(setup))
                {
                    Debug.LogError("Load has been cancelled");
                    return;
                }

                _requestedLoads[setup] = (_requestedLoads[setup].LoaderProgress, progress);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("ContentSetup " + setup.File?.originalFileName + " not found in Active Loads", e));
            }
        }

        /// <summary>
        /// async void: the delay runs without blocking the caller, and onWaitDone runs once it
        /// ends.
        /// </summary>
        private async void WaitAndExecuteAsync(int msDelay, Action onWaitDone)
        {
            await Task.Delay(msDelay);
            onWaitDone?.Invoke();
        }

        /// <summary>
        /// Drops every completion callback and clears requests, the queue, the estimate, parked
        /// procedures and nested trees. Unlike ClearAllLoadingQueues, it leaves _loadingEntries,
        /// _preBookedEntries and ContentLoadFailed as they are.
        /// </summary>
        public void ClearAllCallbacks()
        {
            _allLoadingDone = null;
            Debug.Log("Cleared Progress Callback");

            lock (_sizeQueue)
            {
                _requestedLoads.Clear();
                _sizeQueue.Clear();
                _estimatedSizeOfCurrentlyLoading = 0;
                _waitingForNestedContent.Clear();
                _nestedContentProgressHolders.Clear();
            }
        }
        
        /// <summary>
        /// Returns the memory a parked procedure reserved for its nested children. The counter is
        /// clamped at zero with a warning. Removing the viewer may empty _waitingForNestedContent,
        /// so UpdateProgress runs to detect completion.
        /// </summary>
        public void ReleaseReservedMemory(IViewer viewer)
        {
            if (!_waitingForNestedContent.TryGetValue(viewer, out var sqe))
            {
                Debug.LogWarning($"[LoadingSystem] Tried to release reserved memory for viewer with no reserved memory.");
                return;
            }

            _estimatedSizeOfCurrentlyLoading -= sqe.EstimatedMemoryUsage;
            if (_estimatedSizeOfCurrentlyLoading < 0)
            {
                Debug.LogWarning($"[{nameof(LoadingSystem)}] {nameof(_estimatedSizeOfCurrentlyLoading)} went below zero: {_estimatedSizeOfCurrentlyLoading}");
                _estimatedSizeOfCurrentlyLoading = 0;
            }

            _waitingForNestedContent.Remove(viewer);
            UpdateProgress();
        }

        /// <summary>
        /// Clears the backend's cached Unity object for this id on the default branch, so the next
        /// load of that file builds a new object.
        /// </summary>
        public void InvalidateCache(string id, string localFilePath = null)
        {
            Debug.Log("Invalidate cache id " + id);
            _backend.ClearCachedUnityObject(id, BackendFileInfo.FileBranch.Default, "", localFilePath);
        }
        
        /// <summary>
        /// Wraps the callback-based backend and storage calls in a TaskCompletionSource so
        /// LoadFileIndex can poll the result. The file id comes from the user state's version
        /// response. A failure in either fetch, or in JSON parsing, faults the task, which
        /// LoadFileIndex reports as NoFileError.
        /// </summary>
        private async Task<FilePlatformWrapper> GetBackupEnvironment()
        {
            var id_backupEnv = _userState.VersionResponse.Value.quickARAdressable;

            TaskCompletionSource<FilePlatformWrapper> tcs = new TaskCompletionSource<FilePlatformWrapper>();
            
            _backend.GetNewestFileInfo(
                id_backupEnv,
                OperationPriority.Low,
                (info) => _storageManager.ReadFileAsUTF8String(info, OperationPriority.Low,
                    (json) => {
                        try
                        {
                            var res = JsonConvert.DeserializeObject<FilePlatformWrapper>(json);
                            tcs.SetResult(res);
                        }
                        catch (Exception e)
                        {
                            tcs.SetException(e);
                        }
                    }, 
                    (error) => { tcs.SetException(new Exception("Error reading file as string")); }),
                (error) => { tcs.SetException(new Exception("Error getting newest file info")); },
                (f) => { });
            return await tcs.Task;
        }
        
        /// <summary>
        /// Failure simulation settings read by GetContentForFile. They are static, so every
        /// LoadingSystem instance shares the same counter.
        /// </summary>
        private static int _failAfterCalls = 10;
        private static SynergyErrorStatus _failAfterCode = SynergyErrorStatus.NotFound;
        private static bool _simulateFileFail = false;
    }
}
