/*
 * Wraps BackendConnection with a file-storage API tied to one backend container, which is set at
 * construction and can be changed with SetBackendContainer. Each call forwards to a base method.
 * Most wrap the caller's error callback so errors pass through ProcessError first, while the
 * newest-file-info and player calls pass onError straight through. Uploads and modifications build
 * UploadSettings for the current container and derive names for the thumbnail, panorama thumbnail
 * and metadata attachments from the file name. VersionCheck records the resolved version from the
 * base's endpoint-change event, and the offline and online switches change IsOffline together with
 * the Downloader and Cache modes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem
{
    public class StorageManager : BackendConnection
    {
        private const int ConcurrentDownloads = 5;
        private const int ConcurrentCacheLoads = 5;

        /// <summary>
        /// Null from the start of each VersionCheck until the base raises OnEndPointsChanged.
        /// </summary>
        public VersionResponse ResolvedVersion { get; private set; }

        /// <summary>
        /// The container is set after the base constructor runs, through SetBackendContainer, so a
        /// null container becomes an empty string.
        /// </summary>
        public StorageManager(string temporaryEndpoint, string backendContainer, ClientInformation clientInfo, Func<System.Threading.CancellationToken, Task<string>> authenticationTokenGetter)
            : base(temporaryEndpoint, 3, ConcurrentDownloads, ConcurrentCacheLoads, authenticationTokenGetter)
        {
            SetBackendContainer(backendContainer);
        }

        /// <summary>
        /// Marked async but awaits nothing, so the returned task carries no result. The outcome
        /// arrives only through onSuccess or onNetworkError.
        /// </summary>
        public async Task VersionCheck(Action<SynergyHttpError> onNetworkError, Action onSuccess)
        {
            // Each call subscribes a handler that stores the version reported whenever endpoints
            // change. ResolvedVersion is reset to null right after, so it reads null until that
            // event fires.
            OnEndPointsChanged += vr => { ResolvedVersion = vr; };
            // Set to null so that each world load has to do its own version check.
            ResolvedVersion = null;

            // The error callback always returns true and passes network failures to
            // onNetworkError so the caller is told about them.
            CheckVersion(
                () => { onSuccess?.Invoke(); },
                error => { onNetworkError?.Invoke(error); return true; });
        }

        /// <summary>
        /// Returns this same instance, typed as its base.
        /// </summary>
        public BackendConnection GetBackend()
        {
            return this;
        }

        private string _backendContainer = "";
        public string GetBackendContainer()
        {
            return _backendContainer;
        }

        public void SetBackendContainer(string backendContainer)
        {
            // Null is stored as an empty string, so the container lists built for searches and
            // uploads never get null from this field.
            _backendContainer = backendContainer ?? "";
        }

        public void SearchForFiles(List<string> tags, List<string> languages, List<string> fileExtensions, List<string> excludeTags, List<string> excludeLanguages, List<string> excludeFileExtensions, bool includeSharedWorkspace, OperationPriority priority, Action<List<BackendFileInfo>> onListReady, Action<SynergyHttpError> onError, string overrideContainer = null)
        {
            // A non-null overrideContainer is searched instead, for this call only; the stored
            // container is left unchanged.
            var container = overrideContainer ?? _backendContainer;
            // Include filters apply within the one container. The exclusion settings carry no
            // containers, only the tags, languages and extensions to leave out.
            var targetArea = new SearchSettings(new List<string>(new string[] { container }), tags, languages, fileExtensions);
            var excludedArea = new SearchSettings(new List<string>(), excludeTags, excludeLanguages, excludeFileExtensions);
            SearchBackendForFiles(targetArea, excludedArea, includeSharedWorkspace, priority, onListReady, onError, null);
        }

        public void GetPanoramaThumbnail(BackendFileInfo fileInfo, OperationPriority priority, Action<byte[]> onComplete,
            Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // The priority argument is ignored; panorama thumbnails are always fetched at the
            // base's Higher priority.
            base.GetPanoramaThumbnail(fileInfo, onComplete, error => { ProcessError(error, onError);});
        }
        
        public void GetContentMetadata(BackendFileInfo fileInfo, OperationPriority priority, Action<byte[]> onComplete,
            Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // As with panorama thumbnails, the priority argument is ignored and Higher is used.
            base.GetContentMetadata(fileInfo, onComplete, error => { ProcessError(error, onError);});
        }
        
        public void ReadFileAsBytes(BackendFileInfo fileInfo, OperationPriority priority, Action<byte[]> onComplete,
            Action<SynergyHttpError> onError, ProgressHolder progressHolder)
        {
            // ignoreId is fixed to false here, unlike the string readers, which let the caller
            // choose it.
            GetFileBytes(fileInfo, priority, onComplete, error => { ProcessError(error, onError); }, progressHolder, false);
        }

        public void ReadFileAsAsciiString(BackendFileInfo fileInfo, OperationPriority priority, Action<string> onComplete,
            Action<SynergyHttpError> onError, ProgressHolder progressHolder = null, bool ignoreId = false)
        {
            // Decoding happens inside the byte-completion callback, once the whole file is in
            // memory.
            GetFileBytes(fileInfo, priority, fileBytes =>
            {
                // ASCII decoding turns every byte above 127 into '?', so non-ASCII text is lost;
                // ReadFileAsUTF8String keeps it.
                string encodedString = System.Text.Encoding.ASCII.GetString(fileBytes);
                onComplete.Invoke(encodedString);
            }, error => { ProcessError(error, onError); }, progressHolder, ignoreId);
        }

        public void ReadFileAsUTF8String(BackendFileInfo fileInfo, OperationPriority priority, Action<string> onComplete,
            Action<SynergyHttpError> onError, ProgressHolder progressHolder = null, bool ignoreId = false)
        {
            GetFileBytes(fileInfo, priority, fileBytes =>
            {
                // Invalid UTF-8 sequences decode to the replacement character U+FFFD instead of
                // throwing.
                string encodedString = System.Text.Encoding.UTF8.GetString(fileBytes);
                onComplete.Invoke(encodedString);
            }, error => { ProcessError(error, onError); }, progressHolder, ignoreId);
        }

        public void Upload(List<string> tags, List<string> languages, string fileName, byte[] data,
            byte[] thumbnailData, byte[] panoramaThumbnailData, byte[] contentMetadataData, CustomMetaData metaData, OperationPriority priority, Action<BackendFileInfo> onCompleted,
            Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            var settings = new UploadSettings(new List<string>(new string[] { _backendContainer }), tags, languages);

            // Attachment names are derived from the main file name. For example, "part.glb" gives
            // "part_thumbnail.jpg" if RemoveExtension strips ".glb". An attachment without data
            // gets an empty name.
            string thumbnailName = GenerateThumbnailFileName(fileName, thumbnailData);
            string panoramaThumbnailName = GeneratePanoramaThumbnailFileName(fileName, panoramaThumbnailData);
            string contentMetadataName = GenerateContentMetadataFileName(fileName, contentMetadataData);

            // SaveFile gets null for the two arguments after settings. The caller's onError is
            // wrapped so ProcessError handles each reported error first.
            base.SaveFile(settings, null, null, data, fileName, thumbnailData, thumbnailName, panoramaThumbnailData, panoramaThumbnailName, contentMetadataData, contentMetadataName, metaData, priority,
                onCompleted, error => { ProcessError(error, onError); }, onProgress);
        }
        
        public void UploadNoCache(List<string> tags, List<string> languages, string fileName, byte[] data,
            byte[] thumbnailData, byte[] panoramaThumbnailData, byte[] contentMetadataData, CustomMetaData metaData, OperationPriority priority, Action<BackendFileInfo> onCompleted,
            Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // Apart from this logging, the call built here matches the one in Upload exactly.
            Debug.Log($"BackendContainer == null {_backendContainer == null}.");
            Debug.Log($"BackendContainer == '' {_backendContainer == ""}.");
            var settings = new UploadSettings(new List<string>(new string[] { _backendContainer }), tags, languages);
            string thumbnailName = GenerateThumbnailFileName(fileName, thumbnailData);
            string panoramaThumbnailName = GeneratePanoramaThumbnailFileName(fileName, panoramaThumbnailData);
            string contentMetadataName = GenerateContentMetadataFileName(fileName, contentMetadataData);

            Debug.Log($"Settings = {settings}");
            Debug.Log($"thumbnailName = {thumbnailName}");
            Debug.Log($"panoramathumbnailName = {panoramaThumbnailName}");
            base.SaveFile(settings, null, null, data, fileName, thumbnailData, thumbnailName, panoramaThumbnailData, panoramaThumbnailName, contentMetadataData, contentMetadataName, metaData, priority,
                onCompleted, error => { ProcessError(error, onError); }, onProgress);
        }

        public void ModifyFileFullCall(List<string> tags, List<string> languages, BackendFileInfo fileInfo, 
            string newFileName, 
            byte[] fileBytes, 
            byte[] thumbnailBytes, 
            byte[] panoramaThumbnailBytes,
            byte[] contentMetadataBytes,
            CustomMetaData metaData, OperationPriority priority, 
            Action<BackendFileInfo> onCompleted,
            Action<SynergyHttpError> onError, 
            Action<float> onProgress = null)
        {
            // Attachment names come from newFileName, not from the name in fileInfo.
            var settings = new UploadSettings(new List<string>(new string[] { _backendContainer }), tags, languages);
            string thumbnailName = GenerateThumbnailFileName(newFileName, thumbnailBytes);
            string panoramaThumbnailName = GeneratePanoramaThumbnailFileName(newFileName, panoramaThumbnailBytes);
            string contentMetadataName = GenerateContentMetadataFileName(newFileName, contentMetadataBytes);

            base.ModifyFileFullCall(fileInfo,
                settings, null, null, fileBytes, newFileName, 
                thumbnailBytes, thumbnailName, 
                panoramaThumbnailBytes, panoramaThumbnailName,
                contentMetadataBytes, contentMetadataName,
                metaData, priority,
                onCompleted, error => { ProcessError(error, onError); }, onProgress);
        }

        public void GetMetaDataTags(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            base.GetMetaDataTags(includeSharedWorkspace, priority, onComplete, error => { ProcessError(error, onError); });
        }

        public void GetMetaDataLanguages(bool includeSharedWorkspace, OperationPriority priority, Action<Dictionary<string, int>> onComplete, Action<SynergyHttpError> onError)
        {
            base.GetMetaDataLanguages(includeSharedWorkspace, priority, onComplete, error => { ProcessError(error, onError); });
        }

        public void DeleteFile(BackendFileInfo fileInfo, OperationPriority priority, Action onComplete,
            Action<SynergyHttpError> onError)
        {
            base.DeleteFile(fileInfo, priority, onComplete, error => { ProcessError(error, onError); }, null);
        }

        public void GetNewestFileInfo(string fileInfoId, OperationPriority priority,
            Action<BackendFileInfo> onComplete, Action<SynergyHttpError> onError)
        {
            // Unlike most calls here, onError is passed on as given, without ProcessError.
            base.GetNewestFileInfo(fileInfoId, priority, onComplete, onError, null);
        }

        public void GetNewestFileInfos(List<string> fileInfoIds, OperationPriority priority,
            Action<List<BackendFileInfo>> onComplete, Action<SynergyHttpError> onError)
        {
            // Forwards to the list overload of the base GetNewestFileInfo, with the same direct
            // error handling as the single-id version.
            base.GetNewestFileInfo(fileInfoIds, priority, onComplete, onError, null);
        }

        public void UpdatePlayerUsername(string updatedName, OperationPriority priority, Action onComplete, Action<SynergyHttpError> onError)
        {
            // The player updates also skip ProcessError and hand onError to the base directly.
            base.UpdatePlayerUsername(updatedName, priority, onComplete, onError);
        }

        public void UpdatePlayerCustomData(string updatedJsonData, OperationPriority priority, Action onComplete, Action<SynergyHttpError> onError)
        {
            base.UpdatePlayerCustomData(updatedJsonData, priority, onComplete, onError);
        }

        public void PingServer(Action onComplete, Action<SynergyHttpError> onError)
        {
            base.PingServer(onComplete, error => { ProcessError(error, onError); });
        }

        /// <summary>
        /// Enters offline mode: requests fail at once, lists and infos come from the offline store of
        /// what was read online, and cached files are trusted without a request.
        /// </summary>
        public void SetOfflineMode()
        {
            // IsOffline is set first, then the Downloader and Cache are switched. SetOnlineMode
            // reverses all three in the same order.
            IsOffline = true;
            Downloader.ChangeToOfflineMode();
            Cache.ChangeToOfflineMode();
        }

        /// <summary>
        /// Leaves offline mode: requests, downloads and cache lookups go to the server again.
        /// </summary>
        public void SetOnlineMode()
        {
            IsOffline = false;
            Downloader.ChangeToOnlineMode();
            Cache.ChangeToOnlineMode();
        }

        /// <summary>
        /// Deletes the offline file infos and tips, so nothing is listed offline any more.
        /// </summary>
        public void DeleteOfflineCache()
        {
            Cache.DeleteOfflineCache();
        }

        private string GenerateThumbnailFileName(string fileName, byte[] thumbnailData)
        {
            string thumbnailName = "";
            // The image thumbnail needs a non-empty array. The panorama and metadata names are
            // made for any non-null array, including an empty one.
            if (thumbnailData != null && thumbnailData.Length > 0)
            {
                thumbnailName = BelvoTo.ContentSystem.DataManagement.FileUtilities.RemoveExtension(fileName) + "_thumbnail.jpg";
            }

            return thumbnailName;
        }
        
        private string GeneratePanoramaThumbnailFileName(string fileName, byte[] thumbnailData)
        {
            string thumbnailName = "";
            if (thumbnailData != null)
            {
                // Uses the suffix "_PanoramaThumbnail.jpg", which differs from the
                // "_thumbnail.jpg" of the normal thumbnail.
                thumbnailName = BelvoTo.ContentSystem.DataManagement.FileUtilities.RemoveExtension(fileName) + "_PanoramaThumbnail.jpg";
            }

            return thumbnailName;
        }
        
        private string GenerateContentMetadataFileName(string fileName, byte[] contentMetadataData)
        {
            string metadataName = "";
            if (contentMetadataData != null)
            {
                // For example, "part.glb" gives "part.metadata" if RemoveExtension strips the
                // extension. With null data the name stays empty.
                metadataName = BelvoTo.ContentSystem.DataManagement.FileUtilities.RemoveExtension(fileName) + ".metadata";
            }

            return metadataName;
        }
    }
}
