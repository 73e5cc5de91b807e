/*
 * Stores content spaces, scenarios, room scans, world maps and new content on the backend, and
 * reports back only through callbacks because every method returns void. Each save takes the bytes
 * or setup to store and reports the stored file's BackendFileInfo on success, a SynergyHttpError
 * on failure, and, when given, upload progress as a float. SaveUnsavedSubFiles is the one method
 * without these callbacks; it reports through the ProgressTracker it is handed.
 */
using System;
using System.Collections.Generic;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.DataManagement
{
    /// <summary>
    /// Stores spaces, scenarios, scans, world maps and new content on the backend.
    /// </summary>
    public interface IContentSaver
    {
        /// <summary>
        /// The space setup is saved together with its thumbnail and panorama thumbnail bytes, and
        /// any additionalTags are attached to the saved file.
        /// </summary>
        void SaveContentSpace(ContentSpaceSetup contentSpaceSetup, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, byte[] thumbnailBytes, byte[] panoramaThumbnailData, Action<SynergyHttpError> onError, Action<float> onProgress = null, List<string> additionalTags = null);

        void SaveUnsavedSubFiles(ContentSpaceSetup contentSpaceSetup, ProgressTracker tracker, bool tempSave = false);

        void SaveContentScenario(ContentScenarioSetup setup, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null);

        void SaveRoomScan(byte[] bytes, string fileName, CustomMetaData customMentaData, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null);

        /// <summary>
        /// Unlike SaveRoomScan, this method takes an existingFile, as the space and scenario saves
        /// do.
        /// </summary>
        void SaveWorldMap(byte[] bytes, string fileName, CustomMetaData customMetaData, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null);

        void SaveNewContent(byte[] bytes, byte[] thumbnailBytes, byte[] panoramaThumbnailData, string name, List<string> tags, List<string> languages, Action<BackendFileInfo> fileReady, Action<SynergyHttpError> fileUploadFailed, Action<float> onProgress = null, CustomMetaData metaData = null);
    }
}
