/*
 * Keeps an on-disk cache of backend files under a per-instance root folder, plus an offline store
 * of file-info JSON and tips. Callers queue write, delete and path-lookup operations with
 * AddRequest. A coroutine started in the constructor starts at most one queued operation per tick,
 * and only while fewer than the configured maximum are active and the next operation's priority
 * meets the minimum. Each operation then runs on a background thread and hops back to the Unity
 * thread before it invokes its callback and leaves the active list. Freshness is tracked by a
 * sidecar ".etag" file beside each cached file, which is compared with the file info's eTag on
 * lookup; offline mode reloads the offline lists from disk and accepts any existing file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BelvoTo.CSharpUtil;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Debug = UnityEngine.Debug;
using Directory = System.IO.Directory;
using Path = System.IO.Path;


namespace BelvoTo.InternalBackend.Caching
{
    public class CacheLoader
    {
        /// <summary>
        /// Base for every queued request; the subclass constructors fill in the fields that match
        /// their OperationType. CompareTo looks at Priority alone, so two operations of equal
        /// priority compare as equal whatever their file or type.
        /// </summary>
        public class CacheOperation : IComparable<CacheOperation>
        {
            public OperationPriority Priority;
            public BackendFileInfo FileInfo;
            public OperationType OperationType;
            public Action OnComplete;
            /// <summary>
            /// Picks the subfolder and extension that GetPathForExternalCaching uses, so a write
            /// and a later lookup must pass the same branch to hit the same file.
            /// </summary>
            public BackendFileInfo.FileBranch FileBranch;

            public int CompareTo(CacheOperation other)
            {
                return Priority.CompareTo(other.Priority);
            }
        }

        /// <summary>
        /// Write request: OnComplete runs on the Unity thread only after the bytes, the ETag
        /// sidecar and the UTC timestamp have all been written.
        /// </summary>
        public class CacheWriteOperation : CacheOperation
        {
            public byte[] FileBytes;

            public CacheWriteOperation(BackendFileInfo info, byte[] fileBytes, OperationPriority priority,
                Action onComplete, BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
            {
                FileInfo = info;
                Priority = priority;
                OperationType = OperationType.CacheFile;
                OnComplete = onComplete;
                FileBytes = fileBytes;
                FileBranch = fileBranch;
            }
        }

        /// <summary>
        /// Lookup request: the result arrives through OnPathLookupComplete as a status plus a path,
        /// and the path is null for NoFile; the base OnComplete is never set here.
        /// </summary>
        public class CacheGetPathOperation : CacheOperation
        {
            public Action<CacheFileStatus, string> OnPathLookupComplete;

            public CacheGetPathOperation(BackendFileInfo info, OperationPriority priority,
                Action<CacheFileStatus, string> onComplete,
                BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
            {
                FileInfo = info;
                Priority = priority;
                OperationType = OperationType.GetPath;
                OnPathLookupComplete = onComplete;
                FileBranch = fileBranch;
            }
        }

        /// <summary>
        /// Delete request with no callback; its completion shows only as removal from the active
        /// list.
        /// </summary>
        public class CacheDeleteOperation : CacheOperation
        {
            public CacheDeleteOperation(BackendFileInfo info, OperationPriority priority)
            {
                FileInfo = info;
                Priority = priority;
                OperationType = OperationType.DeleteFile;
            }
        }

        /// <summary>
        /// Caps the lock-file attempts in GetVacantCachePath at suffixes "", "1" to "9"; if every
        /// one is held, the cache path is null.
        /// </summary>
        private const int MAX_SYNERGY_INSTANCES = 10;
        /// <summary>
        /// Used only on Windows, where the instance suffix is appended to it. The relative paths
        /// below all end in '/' because paths are built by plain concatenation onto _cachePath,
        /// which also ends in '/'.
        /// </summary>
        private const string CacheLocalPath = "/BackendCache";
        private const string ProcedureCacheRelativePath = "ProcedureCache/";
        private const string ThumbnailRelativePath = "Thumbnail/";
        private const string PanoramaThumbnailRelativePath = "PanoramaThumbnail/";
        private const string ContentMetadataRelativePath = "ContentMetadata/";
        private const string VanillaRelativePath = "Vanilla/";
        private const string OfflineDBRelativePath = "Offline_DB/";
        private const string OfflineTipsRelativePath = "Offline_Tips/";

        private const string FileInfoOfflineExt = ".fileinfo";
        private const string OfflineTipsFile = "OfflineTips.tips";


        /// <summary>
        /// _cacheQueue is only touched inside a lock on itself. _activeOperations counts in-flight
        /// work against _maxActiveOperations: Update adds to it, and each operation removes itself
        /// after switching back to the Unity thread.
        /// </summary>
        private readonly List<CacheOperation> _cacheQueue = new List<CacheOperation>();
        private readonly List<CacheOperation> _activeOperations = new List<CacheOperation>();
        private readonly int _maxActiveOperations;
        private string _cachePath;
        private string _procedureCachePath;
        private string _thumbnailPath;
        private string _panoramaThumbnailPath;
        private string _contentMetadataPath;
        private string _vanillaPath;
        private string _offlineDBPath;
        private string _offlineTipsPath;
        private string _ssoAuthIndexHtmlPath;
        private bool _isAlive;
        /// <summary>
        /// Filled only by BuildOfflineAvailableInfo, which runs when switching to offline mode or
        /// in DeleteOfflineCache; until then the ID and search queries return empty lists.
        /// </summary>
        private readonly List<BackendFileInfo> _offlineAvailableInfo = new List<BackendFileInfo>();
        private Tips _offlineAvailableTips = new Tips();
        /// <summary>
        /// Defaults to Background (0), the lowest priority, so every operation passes until
        /// SetMinimumPriority raises it.
        /// </summary>
        private OperationPriority _minimumPriority;
        private bool _isOfflineMode;
        public string CachePath => _cachePath;

        public string GetSsoAuthIndexHtmlPath()
        {
            return _ssoAuthIndexHtmlPath;
        }

        /// <summary>
        /// The default of 1 makes operations run strictly one after another. The constructor
        /// resolves the root (on Windows this also takes the lock file), derives every subfolder
        /// path from it, then creates the folders.
        /// </summary>
        public CacheLoader(int maxSimultaniousOperations = 1)
        {
            _maxActiveOperations = maxSimultaniousOperations;

            _isAlive = true;

            USCoroutines.StartCoroutine(Update());

            _cachePath = GetCachePath();

            _procedureCachePath = _cachePath + ProcedureCacheRelativePath;
            _thumbnailPath = _cachePath + ThumbnailRelativePath;
            _panoramaThumbnailPath = _cachePath + PanoramaThumbnailRelativePath;
            _contentMetadataPath = _cachePath + ContentMetadataRelativePath;
            _vanillaPath = _cachePath + VanillaRelativePath;
            _offlineDBPath = _cachePath + OfflineDBRelativePath;
            _offlineTipsPath = _cachePath + OfflineTipsRelativePath;
            _ssoAuthIndexHtmlPath = _cachePath + "sso-auth.html";

            CreateMissingDirectories();
            
            Debug.Log($"Cache path: {_cachePath} (Offline: {_isOfflineMode})");
        }

        /// <summary>
        /// Creates the root and each subfolder except the procedure cache folder, which ClearCache
        /// empties but never removes.
        /// </summary>
        private void CreateMissingDirectories()
        {
            CreateDirectoryIfMissing(_cachePath);
            CreateDirectoryIfMissing(_thumbnailPath);
            CreateDirectoryIfMissing(_panoramaThumbnailPath);
            CreateDirectoryIfMissing(_contentMetadataPath);
            CreateDirectoryIfMissing(_vanillaPath);
            CreateDirectoryIfMissing(_offlineDBPath);
            CreateDirectoryIfMissing(_offlineTipsPath);
        }

        private void CreateDirectoryIfMissing(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Set by GetVacantCachePath on Windows. The stream stays open with FileShare.None so other
        /// instances fail to open the same lock; the finalizer closes it and deletes the file.
        /// </summary>
        private string _lockFilePath;
        private FileStream _cacheLockFile;

        private string GetCachePath()
        {
            //Return a unique path to avoid cross-contamination of synergy instances
            return GetVacantCachePath();
        }

        /// <summary>
        /// This will use the last offline DB that was built from the previous online session.
        /// </summary>
        public void ChangeToOfflineMode()
        {
            // Because of the early return, the offline lists are read from disk once for each
            // switch into offline mode; switching online and back reloads them.
            if(_isOfflineMode)
                return;
            _isOfflineMode = true;
            
            // Rebuild lists
            BuildOfflineAvailableInfo();
            BuildOfflineAvailableTips();
        }

        public void ChangeToOnlineMode()
        {
            // Leaves the loaded offline lists in memory; it only turns the ETag comparison in
            // GetPath back on.
            _isOfflineMode = false;
        }

        public BackendFileInfo GetFileInfoById(string id)
        {
            // Both an empty id and a miss return a default BackendFileInfo rather than null, so
            // callers must inspect its fields to tell a miss.
            if (string.IsNullOrEmpty(id))
                return new BackendFileInfo();
            
            var list = new List<string> {id};
            var resultList = GetFileInfoById(list);
            return resultList.Count <= 0 ? new BackendFileInfo() : resultList.First();
        }

        public List<BackendFileInfo> GetFileInfoById(List<string> ids)
        {
            // Build list of matching files
            List<BackendFileInfo> queryResultList = new List<BackendFileInfo>();

            if (_offlineAvailableInfo == null) 
                return queryResultList;
            
            // The set gives fast lookups and ignores duplicate ids. Results follow the order of
            // _offlineAvailableInfo, not the order of ids.
            HashSet<string> idsToMatch = new HashSet<string>(ids);
            foreach (var file in _offlineAvailableInfo)
            {
                if (idsToMatch.Contains(file.id))
                {
                    queryResultList.Add(file);
                }
            }
            
            return queryResultList;
        }
        /// <summary>
        /// Filters the offline list. The inclusive settings keep a file whose extension matches any
        /// listed extension (an empty list matches all) and that carries every listed tag. The
        /// exclusive settings drop a file whose extension matches any listed extension or that
        /// carries any listed tag. Null settings let everything through.
        /// </summary>
        public List<BackendFileInfo> SearchFileInfos(SearchSettings inclusiveSettings, SearchSettings exclusiveSettings)
        {
            List<BackendFileInfo> filteredResults = new List<BackendFileInfo>();

            if (_offlineAvailableInfo == null)
                return filteredResults;

            foreach (BackendFileInfo file in _offlineAvailableInfo)
            {
                // For example, inclusive tags {"a","b"} reject a file tagged only "A", because "a"
                // matches without regard to case but "b" is missing; inclusive extensions {".FBX"}
                // accept a file with extension "fbx", since both normalize to "fbx".
                bool passesInclusive = inclusiveSettings == null
                                       || ((inclusiveSettings.FileExtensions.Count == 0
                                            || inclusiveSettings.FileExtensions.Any(ext =>
                                                string.Equals(NormalizeExtension(ext),
                                                    NormalizeExtension(file.fileExtension),
                                                    StringComparison.OrdinalIgnoreCase)))
                                           && (inclusiveSettings.Tags.Count == 0 || inclusiveSettings.Tags.All(tag =>
                                               file.tags.Any(existing => string.Equals(existing, tag,
                                                   StringComparison.OrdinalIgnoreCase)))));
 
                // For example, exclusive tags {"draft"} drop any file that carries "Draft", while
                // an empty exclusive tag list together with empty extensions removes nothing.
                bool passesExclusive = exclusiveSettings == null
                                       || ((exclusiveSettings.FileExtensions.Count == 0
                                            || !exclusiveSettings.FileExtensions.Any(ext =>
                                                string.Equals(NormalizeExtension(ext),
                                                    NormalizeExtension(file.fileExtension),
                                                    StringComparison.OrdinalIgnoreCase)))
                                           && (exclusiveSettings.Tags.Count == 0 || !exclusiveSettings.Tags.Any(tag =>
                                               file.tags.Any(existing => string.Equals(existing, tag,
                                                   StringComparison.OrdinalIgnoreCase)))));

                if (passesInclusive && passesExclusive)
                {
                    filteredResults.Add(file);
                }
            }

            return filteredResults;
        }

        public Tips GetOfflineTips()
        {
            return _offlineAvailableTips;
        }

        /// <summary>
        /// The path is relative to the offline tips folder, so subfolders written by
        /// SaveTipImageOffline resolve the same way; a missing file returns null.
        /// </summary>
        public byte[] GetOfflineTipImage(string path)
        {
            string fullPath = _offlineTipsPath + path;
            return File.Exists(fullPath) ? File.ReadAllBytes(fullPath) : null;
        }

        /// <summary>
        /// The name becomes the file name with ".fileinfo" appended. BuildOfflineAvailableInfo
        /// reads only files with that extension as BackendFileInfo JSON, and a new file is not seen
        /// until the next rebuild.
        /// </summary>
        public void SaveFileOfflineMode(string content, string name)
        {
            File.WriteAllText(_offlineDBPath + name + FileInfoOfflineExt, content);
        }

        public void RemoveFileInfoOffline(string name)
        {
            string fullPath = _offlineDBPath + name + FileInfoOfflineExt;
            
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                Debug.Log($"[OfflineCache] Removed file: {fullPath}");
                return;
            }
            
            Debug.Log($"[OfflineCache] Tried to remove file, but it doesn't exist: {fullPath}");
        }
        
        /// <summary>
        /// Overwrites the single tips file that BuildOfflineAvailableTips reads back.
        /// </summary>
        public void SaveTipOfflineMode(string content)
        {
            File.WriteAllText(_offlineTipsPath + OfflineTipsFile, content);
        }

        /// <summary>
        /// A path may contain subfolders, which are created first; null bytes write nothing.
        /// </summary>
        public void SaveTipImageOffline(string path, byte[] bytes)
        {
            if(bytes == null) return;
            
            string fullPath = _offlineTipsPath + path;
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? string.Empty);
            File.WriteAllBytes(fullPath, bytes);
        }

        /// <summary>
        /// Removes both offline folders completely; the rebuild calls then recreate them empty and
        /// clear the in-memory file-info list.
        /// </summary>
        public void DeleteOfflineCache()
        {
            // Delete offline DB
            if (Directory.Exists(_offlineDBPath))
            {
                Directory.Delete(_offlineDBPath, true);
            }

            // Delete tips
            if (Directory.Exists(_offlineTipsPath))
            {
                Directory.Delete(_offlineTipsPath, true);
            }
                
            BuildOfflineAvailableInfo();
            BuildOfflineAvailableTips();
        }

        private void BuildOfflineAvailableInfo()
        {
            _offlineAvailableInfo.Clear();
            
            // Make sure path exists
            CreateDirectoryIfMissing(_offlineDBPath);

            // Each matching file adds one entry, in the order Directory.GetFiles returns them.
            foreach (string file in Directory.GetFiles(_offlineDBPath,"*"+FileInfoOfflineExt))
            {
                var backendFileInfo = JsonHelper.FromJson<BackendFileInfo>(File.ReadAllText(file),null);
                _offlineAvailableInfo.Add(backendFileInfo);
            }
        }
        
        private void BuildOfflineAvailableTips()
        {
            // Make sure the offline tips folder exist
            CreateDirectoryIfMissing(_offlineTipsPath);
            
            string fileName = _offlineTipsPath + OfflineTipsFile;
            // No tip file, no need to do anything
            if (File.Exists(fileName))
            {
                Tips tips = JsonHelper.FromJson<Tips>(File.ReadAllText(fileName),null);
                _offlineAvailableTips = tips;
            }
        }

        /// <summary>
        /// On Windows, tries lock files in persistentDataPath with suffixes "", "1", "2" and so on;
        /// the first it can open exclusively decides the cache folder. For example, if two other
        /// instances hold the lock files with suffixes "" and "1", the third attempt succeeds and
        /// the root becomes persistentDataPath + "/BackendCache2/".
        /// </summary>
        private string GetVacantCachePath()
        {
            //Only Windows editor and player use a lock file per instance
            if (Application.platform != RuntimePlatform.WindowsEditor &&
                Application.platform != RuntimePlatform.WindowsPlayer)
            {
                return Application.persistentDataPath + "/BackendCache/";
            }

            string instanceNumber = "";
            int instanceNumberInt = 0;
            var postfix = "MeltaTro_CacheLock";

            for (; instanceNumberInt < MAX_SYNERGY_INSTANCES; instanceNumberInt++)
            {
                string proposedLockFilename = postfix + instanceNumber + ".lock";
                _lockFilePath = Path.Combine(Application.persistentDataPath, proposedLockFilename);

                try
                {
                    // OpenOrCreate creates a missing lock file, and FileShare.None makes the open
                    // throw IOException while another process holds it.
                    _cacheLockFile = new FileStream(_lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.None);
                    Debug.Log($"Got cache lock file {_lockFilePath}");
                }
                catch (IOException)
                {
                    Debug.Log($"Blocked on cache lock file {_lockFilePath}");
                    _cacheLockFile?.Dispose();
                    _cacheLockFile = null;
                    //Path already blocked, try next instanceNumber
                    instanceNumber = (instanceNumberInt + 1).ToString();
                    continue;
                }

                // Breaking leaves instanceNumberInt below MAX_SYNERGY_INSTANCES; only running out
                // of attempts makes it equal and yields null.
                break;
            }

            if (instanceNumberInt == MAX_SYNERGY_INSTANCES)
            {
                Debug.LogError($"Could not get unique cachePath ");
                return null;
            }

            return Application.persistentDataPath + CacheLocalPath + instanceNumber + "/";
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object. It releases the lock only when not
        /// in offline mode, logs any failure instead of throwing, and clears _isAlive so the Update
        /// loop ends at its next check.
        /// </summary>
        ~CacheLoader()
        {
            try
            {
                if (!_isOfflineMode)
                {
                    _cacheLockFile?.Close();
                    
                    if (!string.IsNullOrEmpty(_lockFilePath) && File.Exists(_lockFilePath))
                    {
                        File.Delete(_lockFilePath);
                        Debug.Log($"Released cache lock file {_lockFilePath}");
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log($"Issue releasing lock file:{e}");
            }

            _isAlive = false;
        }

        /// <summary>
        /// Takes the same lock Update uses to pop, so queue inserts and removals never interleave.
        /// </summary>
        public void AddRequest(CacheOperation operation)
        {
            lock (_cacheQueue)
            {
                _cacheQueue.AddOrdered(operation);
            }
        }

        /// <summary>
        /// Update starts an operation only when the one returned by Peek has at least this
        /// priority; otherwise nothing is started that tick.
        /// </summary>
        public void SetMinimumPriority(OperationPriority priority)
        {
            _minimumPriority = priority;
        }

        public string GetPathForDirectFileDownload()
        {
            return _cachePath;
        }

        /// <summary>
        /// With ignoreId, every call returns the same fixed file name, so successive id-less
        /// downloads overwrite each other. Otherwise the path is built from the branch folder, the
        /// id and an extension; for example, id "abc" with ThumbnailExtension "png" on the
        /// Thumbnail branch gives _thumbnailPath + "abc.png".
        /// </summary>
        public string GetPathForExternalCaching(BackendFileInfo fileinfo, bool ignoreId,
            BackendFileInfo.FileBranch fileBranch = BackendFileInfo.FileBranch.Default)
        {
            if (ignoreId)
            {
                return _cachePath + "Current_Idless_UnCached_Download" + fileinfo.fileExtension;
            }

            switch (fileBranch)
            {
                case BackendFileInfo.FileBranch.Thumbnail:
                    return _thumbnailPath + fileinfo.id + "." + fileinfo.ThumbnailExtension;
                case BackendFileInfo.FileBranch.PanoramaThumbnail:
                    return _panoramaThumbnailPath + fileinfo.id + "." + fileinfo.ThumbnailExtension;
                case BackendFileInfo.FileBranch.Vanilla:
                    return _vanillaPath + fileinfo.id + "." + fileinfo.OriginalExtension;
                case BackendFileInfo.FileBranch.ContentMetadata:
                    return _contentMetadataPath + fileinfo.id + ".metadata";
                default:
                    return _cachePath + fileinfo.id + "." + fileinfo.fileExtension;
            }
        }

        /// <summary>
        /// Each pass starts at most one operation and then yields, so the start rate is at most one
        /// per tick. With a maximum of 1, nothing new starts until the running operation removes
        /// itself from _activeOperations.
        /// </summary>
        private IEnumerator Update()
        {
            while (_isAlive)
            {
                bool doOperation = false;
                CacheOperation operation = null;

                lock (_cacheQueue)
                {
                    if (_cacheQueue.Count > 0 && _activeOperations.Count < _maxActiveOperations &&
                        _cacheQueue.Peek().Priority >= _minimumPriority)
                    {
                        operation = _cacheQueue.Pop();
                        doOperation = true;
                    }
                }

                if (doOperation)
                {
                    // Added before the background coroutine starts, so the active count already
                    // includes it on the next pass.
                    _activeOperations.Add(operation);
                    DoCacheOperation(operation);
                    yield return null;
                    continue;
                }

                yield return null; //No operation
            }
        }

        private void DoCacheOperation(CacheOperation cacheOperation)
        {
            BackendFileInfo fileinfo = cacheOperation.FileInfo;
            // ignoreId is false, so every queued operation works on an id-based path built from
            // its FileInfo and FileBranch.
            string filepath = GetPathForExternalCaching(fileinfo, false, cacheOperation.FileBranch);

            if (cacheOperation.OperationType == OperationType.CacheFile)
            {
                USCoroutines.StartCoroutine(CacheFile(cacheOperation, filepath), ThreadType.BackgroundThread);
            }

            if (cacheOperation.OperationType == OperationType.DeleteFile)
            {
                USCoroutines.StartCoroutine(DeleteFile(cacheOperation, filepath), ThreadType.BackgroundThread);
            }

            if (cacheOperation.OperationType == OperationType.GetPath)
            {
                USCoroutines.StartCoroutine(GetPath(cacheOperation, filepath), ThreadType.BackgroundThread);
            }
        }

        /// <summary>
        /// Runs on a background thread. It writes the bytes, the ETag sidecar and the file's
        /// last-write time, then returns to the Unity thread for the callback and cleanup. The cast
        /// holds because only CacheWriteOperation sets OperationType.CacheFile.
        /// </summary>
        private IEnumerator CacheFile(CacheOperation cacheOperation, string filepath)
        {
            var operation = (CacheWriteOperation) cacheOperation;
            Directory.CreateDirectory(Path.GetDirectoryName(filepath));
            File.WriteAllBytes(filepath, operation.FileBytes);

            // Cache the response's ETag alongside the file
            string etag = GetRelevantEtag(operation.FileInfo);
            // Stores the info's eTag, or an empty string when it has none; GetPath later compares
            // the sidecar with GetRelevantEtag on the same info.
            StoreEtag(filepath, etag);

            // Store the timestamp in UTC to avoid time-zone offsets
            File.SetLastWriteTimeUtc(filepath, operation.FileInfo.lastModified);


            // The thread switch comes before the callback so callers can touch Unity objects
            // inside OnComplete.
            yield return USCoroutines.ToUnityThread;
            operation.OnComplete?.Invoke();
            _activeOperations.Remove(cacheOperation);
        }

        /// <summary>
        /// The ETag sidecar is cleared only when the main file existed. Both branches finish on the
        /// Unity thread by removing the operation from the active list.
        /// </summary>
        private IEnumerator DeleteFile(CacheOperation cacheOperation, string filepath)
        {
            //Use try catch here, since if it gets deleted while method is called, it will break
            if (File.Exists(filepath))
            {
                try
                {
                    File.Delete(filepath);
                }
                catch (Exception e)
                {
                    Debug.LogException(new Exception("[CacheLoader] Error deleting file: " + filepath, e));
                }

                // Also remove the corresponding ETag file so stale metadata doesn't linger.
                ClearEtag(filepath);
                    
                yield return USCoroutines.ToUnityThread;
                _activeOperations.Remove(cacheOperation);
                yield break;
            }

            yield return USCoroutines.ToUnityThread;
            _activeOperations.Remove(cacheOperation);
        }

        /// <summary>
        /// Reads the cached ETag value for a specific cached file.
        /// </summary>
        private string GetCachedEtag(string filePath)
        {
            // Returns the sidecar's text as written by StoreEtag. When the sidecar is missing or
            // unreadable, it returns a new GUID, which differs from any stored eTag, so GetPath
            // reports Different and deletes the file.
            string etagFilePath = filePath + ".etag";
            if (File.Exists(etagFilePath))
            {
                try
                {
                    // Read the cached ETag text
                    string cachedEtag = File.ReadAllText(etagFilePath);

                    return cachedEtag;
                }
                catch (Exception e)
                {
                    Debug.LogException(
                        new Exception("[CacheLoader] Error reading etag-file in GetCachedEtag", e));

                }
            }
            
            // Return a one-time random ETag
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Writes the server-provided ETag to the associated .etag file at the given path.
        /// </summary>
        public void StoreEtag(string filePath, string etag)
        {
            // Overwrites any earlier sidecar. Failures are logged, not thrown, so CacheFile still
            // sets the timestamp and completes.
            string etagFilePath = filePath + ".etag";
            try
            {
                File.WriteAllText(etagFilePath, etag);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("[CacheLoader] Error writing etag file: " + etagFilePath, e));
            }
        }

        /// <summary>
        /// Removes up the stored .etag file (if any) for the specified file path, so no stale ETag is left behind.
        /// </summary>
        public void ClearEtag(string filePath)
        {
            // Failures are only logged, so both delete paths go on to finish and remove their
            // operation.
            string etagFilePath = filePath + ".etag";
            try
            {
                if (File.Exists(etagFilePath))
                    File.Delete(etagFilePath);
            }
            catch (Exception e)
            {
                Debug.LogException(new Exception("[CacheLoader] Error deleting etag file: " + etagFilePath, e));
            }
        }

        public enum OperationType
        {
            CacheFile = 0,
            DeleteFile = 1,
            GetPath = 2
        }

        /// <summary>
        /// NoFile comes with a null path. Matching comes with the cached file's path. Different
        /// comes with the path the file occupied before it and its sidecar were deleted.
        /// </summary>
        public enum CacheFileStatus
        {
            NoFile = 0,
            Matching = 1,
            Different = 2
        }

        /// <summary>
        /// Runs on a background thread. A missing file reports NoFile. In offline mode any existing
        /// file counts as Matching. Online, the sidecar ETag is compared with the info's; for
        /// example, a sidecar "y" against an info eTag "x" deletes the file and its sidecar and
        /// reports Different. Every branch ends on the Unity thread.
        /// </summary>
        private IEnumerator GetPath(CacheOperation cacheOperation, string filepath)
        {
            var operation = (CacheGetPathOperation) cacheOperation;

            // If file doesn't exist, no need to do more
            if (!File.Exists(filepath))
            {
                yield return USCoroutines.ToUnityThread;
                operation.OnPathLookupComplete?.Invoke(CacheFileStatus.NoFile, null);
                _activeOperations.Remove(cacheOperation);
                yield break;
            }

            // Offline files: We trust whatever is on the disk but don't
            // want to send a webrequest.
            if (_isOfflineMode)
            {
                yield return USCoroutines.ToUnityThread;
                operation.OnPathLookupComplete?.Invoke(CacheFileStatus.Matching, filepath);
            }
            else
            {
                string etag = GetCachedEtag(filepath); //Will never get id-less files here
                string modified = GetRelevantEtag(operation.FileInfo);

                // Match answers do nothing
                if (etag == modified)
                {
                    yield return USCoroutines.ToUnityThread;
                    operation.OnPathLookupComplete?.Invoke(CacheFileStatus.Matching, filepath);
                }
                else
                {
                    // Remove the previous file
                    try
                    {
                        Debug.Log($"[ETAG CACHE] Mismatched ETag path {filepath}\n{etag} (file)\n{modified} (info)");
                        // A failed delete is logged, and the result is still reported as
                        // Different.
                        File.Delete(filepath);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(new Exception("[CacheLoader] Error deleting file: " + filepath, e));
                    }

                    // Also remove the corresponding ETag file so stale metadata doesn't linger.
                    ClearEtag(filepath);

                    yield return USCoroutines.ToUnityThread;
                    operation.OnPathLookupComplete?.Invoke(CacheFileStatus.Different, filepath);
                }
            }

            _activeOperations.Remove(cacheOperation);
        }

        /// <summary>
        /// Used both when writing the sidecar in CacheFile and when checking it in GetPath, so both
        /// sides of the comparison come from this method.
        /// </summary>
        public string GetRelevantEtag(BackendFileInfo backendFileInfo)
        {
            if (!string.IsNullOrEmpty(backendFileInfo.eTag))
            {
                return backendFileInfo.eTag;
            }

            //Return a value that never matches and doesn't hit cache, because
            //if none is available (E.g. for textures) we generally want to
            //just redownload.
            return "";
        }

        /// <summary>
        /// Clears the entire cache, leaving just folder structure
        /// </summary>
        public void ClearCache()
        {
            // Deletes the top-level files in the root and the listed subfolders; only the
            // procedure cache also loses its subfolders. The offline DB and tips folders are not
            // listed, so the offline store survives.
            string[] deleteDirRecursive = { _procedureCachePath };
            List<string> cacheDirectories = new()
            {
                _cachePath,
                _procedureCachePath,
                _thumbnailPath,
                _panoramaThumbnailPath,
                _contentMetadataPath,
                _vanillaPath,
            };

            foreach (string dir in cacheDirectories)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(dir);
                if (directoryInfo.Exists)
                {
                    foreach (System.IO.FileInfo file in directoryInfo.GetFiles())
                    {
                        try
                        {
                            File.Delete(file.FullName);
                        }
                        catch (IOException ex)
                        {
                            Debug.LogWarning($"[Clear Cache] Could not delete {file.FullName}: {ex.Message}");
                        }
                    }

                    // The root is not in deleteDirRecursive, so its subfolders stay and are
                    // emptied only because each one is listed separately.
                    if (deleteDirRecursive.Contains(dir))
                    {
                        foreach (DirectoryInfo subDir in directoryInfo.GetDirectories())
                        {
                            try
                            {
                                Directory.Delete(subDir.FullName, true);
                            }
                            catch (Exception ex)
                            {
                                Debug.LogWarning(
                                    $"[Clear Cache] Could not delete {subDir.FullName}: {ex.Message}");
                            }
                        }
                    }
                }
            }

            // Recreates any listed folder that was removed during clearing; existing folders are
            // left as they are.
            CreateMissingDirectories();
        }

        /// <summary>
        /// For example, " .FBX " becomes "fbx", and null or whitespace becomes an empty string, so
        /// extensions compare alike with or without a leading dot.
        /// </summary>
        private string NormalizeExtension(string ext)
        {
            if (string.IsNullOrWhiteSpace(ext))
            {
                return string.Empty;
            }

            return ext.Trim().TrimStart('.').ToLowerInvariant();
        }
    }
}
