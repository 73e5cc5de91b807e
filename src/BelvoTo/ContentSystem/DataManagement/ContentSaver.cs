/*
 * Saves content spaces, scenarios, room scans, world maps and new content files to the backend
 * through the shared StorageManager. SaveContentSpace runs in two stages joined by a
 * ProgressTracker. First it uploads every content setup whose unsaved revision is newer than its
 * saved one, recursing through child viewers. Only when all of those finish without error does it
 * serialize the space to JSON, upload it, and then delete the files listed as orphaned. Sub-file
 * saves write their revision, backend file record and temp-cache state back into the setups, so
 * they must finish before the space is serialized. The UploadFile overloads decide between
 * modifying an existing backend file and uploading a new one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class ContentSaver : IContentSaver
    {
        /// <summary>
        /// Appended to the URI-escaped title to form the space's file name, so a title "My Room" is
        /// saved as "My%20Room.space". ScenarioFileExtension is used the same way by
        /// SaveContentScenario.
        /// </summary>
        public static string ContentFileExtension = ".space";
        public static string ScenarioFileExtension = ".scenario";

        readonly StorageManager _storageManager;

        public ContentSaver(StorageManager storageManager)
        {
            _storageManager = storageManager;
        }

        /// <summary>
        /// Progress is reported in two bands: sub-file uploads fill 0 to 0.3 and the space upload
        /// fills 0.3 to 1.0. A sub-file progress of 0.5 is reported as 0.15, and an upload progress
        /// of 0.5 as 0.65. onContentSaved fires only after both the space upload and the orphan
        /// cleanup have completed.
        /// </summary>
        public  void SaveContentSpace(ContentSpaceSetup contentSpaceSetup, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, byte[] thumbnailBytes, byte[] panoramaThumbnailData, Action<SynergyHttpError> onError, Action<float> onProgress = null, List<string> additionalTags = null)
        {
            string fileName = Uri.EscapeUriString(contentSpaceSetup.Title) + ContentFileExtension;

            List<string> tags = new List<string>();
            // Marker tags come first, then additionalTags as given (not deduplicated), then each
            // tag of the existing file that is not already in the list, so re-saving keeps the
            // tags the file already had.
            if (!string.IsNullOrEmpty(contentSpaceSetup.WorldAnchorId))
            {
                tags.Add("|milarex|physical_space");
            }
            if (contentSpaceSetup.IsQuickAR || contentSpaceSetup.IsLargeScaleAR)
            {
                tags.Add("|milarex|ar_without_scan");
            }
            if (additionalTags != null)
            {
                tags.AddRange(additionalTags);
            }
            if (existingFile != null)
            {
                foreach (var personalTag in existingFile.tags)
                {
                    if (!tags.Contains(personalTag))
                    {
                        tags.Add(personalTag);
                    }
                }
            }

            ProgressTracker tracker = new ProgressTracker((float p) => onProgress?.Invoke(p * 0.3f));

            // Starts all sub-file uploads on the shared tracker before the completion callback is
            // registered; each upload reports its success or failure to the tracker
            // asynchronously.
            SaveUnsavedSubFiles(contentSpaceSetup, tracker);

            // A failed sub-file fails the save with its error, and the space is not uploaded.
            tracker.CallbackWhenComplete((t, errorList) =>
            {
                if (errorList.Count > 0)
                {
                    Debug.LogError("Failed to save some subfiles");
                    // Only the first recorded error is passed on, and the cast uses as, so an
                    // error object of another type arrives as null.
                    onError?.Invoke(errorList[0] as SynergyHttpError);
                    return;
                }

                // Orphans are detached before serialization so the saved JSON holds an empty
                // OrphanedFiles list; the error path below puts them back so a later save still
                // knows about them.
                List<BackendFileInfo> orphans = contentSpaceSetup.OrphanedFiles;
                contentSpaceSetup.OrphanedFiles = new List<BackendFileInfo>();

                // TypeNameHandling.Auto writes type names where the runtime type differs from the
                // declared one, so polymorphic setups can be read back; null values are kept in
                // the output.
                string json = JsonHelper.ToJson(contentSpaceSetup, false, TypeNameHandling.Auto, NullValueHandling.Include);
                CustomMetaData metaData = new CustomMetaData
                {
                    Title = contentSpaceSetup.Title,
                    Description = contentSpaceSetup.Description,
                    MemoryUsage = DataManagement.Memory.MemoryManager.GetEstimatedUsageForContentSpace(contentSpaceSetup, true)
                };

                UploadFile(fileName, existingFile, json, tags, thumbnailBytes, panoramaThumbnailData, metaData, (BackendFileInfo savedFile) =>
                {
                    // Cleanup completes whether or not the deletes succeed, so a failed orphan
                    // delete never turns a successful save into an error.
                    CleanupOrphanFiles(orphans, () =>
                    {
                        onContentSaved?.Invoke(savedFile);
                    });
                }, (SynergyHttpError error) =>
                {
                    contentSpaceSetup.OrphanedFiles = orphans;
                    onError?.Invoke(error);
                }, (float p) => onProgress?.Invoke(p * 0.7f + 0.3f));
            });
        }

        /// <summary>
        /// Deletes each orphaned file at low priority, tracked by its id, and calls onComplete once
        /// the tracker reports completion; delete errors are logged and then ignored. Entries that
        /// delete successfully are removed from the passed list, so afterwards it holds only the
        /// failures. A null list tracks nothing.
        /// </summary>
        void CleanupOrphanFiles(List<BackendFileInfo> orphans, Action onComplete)
        {
            ProgressTracker tracker = new ProgressTracker((float p) => { });

            if (orphans != null)
            {
                for (int i = 0; i < orphans.Count; i++)
                {
                    BackendFileInfo info = orphans[i]; // we will need an explicitly declared variable whose scope is the for loop iteration for the closure below
                    tracker.TrackObject(info.id);
                    _storageManager.DeleteFile(info, OperationPriority.Low, () =>
                    {
                        Debug.Log("Deleted orphan " + info.id);
                        tracker.SetProgress(info.id, true, 1.0f);
                        orphans.Remove(info);
                    }, (SynergyHttpError error) =>
                    {
                        Debug.LogError("Failed to delete orphaned file " + info.id + info.fileName);
                        tracker.SetFailure(info.id, error);
                    });
                }
            }

            tracker.CallbackWhenComplete((t, errorObjects) => onComplete?.Invoke());
        }

        /// <summary>
        /// Saves each dirty content setup in the permanent viewers and all their child viewers,
        /// registering every upload on the caller's tracker; with tempSave the bytes go to
        /// temporary backend storage instead of a file.
        /// </summary>
        public void SaveUnsavedSubFiles(ContentSpaceSetup contentSpaceSetup, ProgressTracker tracker, bool tempSave = false)
        {
            SaveUnsavedSetups(contentSpaceSetup.PermanentContentViewers, tracker, tempSave);
        }

        void SaveUnsavedSetups(List<ContentViewerSetup> contentViewerSetups, ProgressTracker tracker, bool tempSave = false)
        {
            foreach (var setup in contentViewerSetups)
            {
                SaveUnsavedSetup(setup, tracker, tempSave);
            }
        }

        /// <summary>
        /// Saves this viewer's own content setups before recursing into its children;
        /// ChildViewerSetups may be null, but ContentSetups is iterated without a null check.
        /// </summary>
        void SaveUnsavedSetup(ContentViewerSetup setup, ProgressTracker tracker, bool tempSave = false)
        {
            foreach (var contentSetup in setup.ContentSetups)
            {
                SaveUnsavedContent(contentSetup, tracker, tempSave);
            }
            if (setup.ChildViewerSetups != null)
            {
                foreach (var child in setup.ChildViewerSetups)
                {
                    SaveUnsavedSetup(child, tracker, tempSave);
                }
            }
        }

        void SaveUnsavedContent(ContentSetup contentSetup, ProgressTracker tracker, bool tempSave = false)
        {
            // The revision is captured before the asynchronous upload so edits made during it stay
            // unsaved. With UnsavedRevision 5 and SavedRevision 3 the upload starts; if an edit
            // raises UnsavedRevision to 6 meanwhile, success sets SavedRevision to 5, and 6 > 5
            // keeps the setup dirty.
            long revision = contentSetup.UnsavedRevision;
            if (revision > contentSetup.SavedRevision)
            {
                if (tempSave)
                {
                    // Skips the temp upload when the cache already holds this revision or a newer
                    // one and has a URI, so repeated temp saves of an unchanged setup upload
                    // nothing.
                    if (revision <= contentSetup.TempCacheRevision && !string.IsNullOrEmpty(contentSetup.TempCacheURI))
                        return;

                    string trackName = Guid.NewGuid().ToString() + "." + contentSetup.File.fileExtension;
                    tracker.TrackObject(trackName);
                    _storageManager.GetBackend().TemporarilyStoreData(contentSetup.UnsavedBytes, (string savedURI) =>
                    {
                        contentSetup.TempCacheRevision = revision;
                        contentSetup.TempCacheURI = savedURI;
                        tracker.SetProgress(trackName, true, 1.0f);
                    }, (SynergyHttpError error) =>
                    {
                        Debug.LogError(error);
                        tracker.SetFailure(trackName, error);
                    }, OperationPriority.Immediate, null
                    );
                }
                else
                {
                    // A permanent save drops the temp cache state before the upload result is
                    // known.
                    contentSetup.TempCacheRevision = 0;
                    contentSetup.TempCacheURI = null;
                    // A file with a real id is modified in place under its original name. A
                    // missing id, or the id "UnsavedViewer", gets a new upload under a GUID name
                    // instead. Both paths read from File, so File is expected to be set.
                    if (contentSetup.File != null && !string.IsNullOrEmpty(contentSetup.File.id) && contentSetup.File.id != "UnsavedViewer")
                    {
                        string fileName = Uri.EscapeUriString(contentSetup.File.originalFileName);
                        tracker.TrackObject(fileName);
                        // No tags, languages or thumbnails are sent, and the memory estimate is
                        // just the byte count of the unsaved data.
                        _storageManager.ModifyFileFullCall(new List<string>(), new List<string>(), contentSetup.File, fileName, contentSetup.UnsavedBytes, null, null, null, new CustomMetaData
                        {
                            MemoryUsage = contentSetup.UnsavedBytes.Length
                        }, OperationPriority.Immediate, (BackendFileInfo file) =>
                        {
                            contentSetup.SavedRevision = revision;
                            contentSetup.File = file;
                            Debug.Log("filename from backend " + file.fileName);
                            tracker.SetProgress(fileName, true, 1.0f);
                        }, (SynergyHttpError error) =>
                        {
                            Debug.LogError(error);
                            tracker.SetFailure(fileName, error);
                        }
                        );
                    }
                    else
                    {
                        string fileName = Guid.NewGuid().ToString() + "." + contentSetup.File.fileExtension;
                        tracker.TrackObject(fileName);
                        _storageManager.UploadNoCache(new List<string>(), new List<string>(), fileName, contentSetup.UnsavedBytes, null, null, null, new CustomMetaData
                        {
                            MemoryUsage = contentSetup.UnsavedBytes.Length
                        }, OperationPriority.Immediate, (BackendFileInfo file) =>
                        {
                            contentSetup.SavedRevision = revision;
                            contentSetup.File = file;
                            Debug.Log("filename from backend " + file.fileName + " original " + file.originalFileName + " id " + file.id);
                            tracker.SetProgress(fileName, true, 1.0f);
                        }, (SynergyHttpError error) =>
                        {
                            Debug.LogError(error);
                            tracker.SetFailure(fileName, error);
                        }
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the JSON without any viewer whose ScenarioIndex is 1 or higher: it decodes,
        /// filters the permanent viewer list in place, and serializes again with the same settings
        /// as SaveContentSpace.
        /// </summary>
        private string FilterOutScenarioViewers(string json)
        {
            ContentSpaceSetup spaceSetup = ContentSpaceSetup.DecodeFromJson(json);
            var viewers = spaceSetup.PermanentContentViewers;
            // The index advances only when a viewer is kept, so adjacent removals are not skipped:
            // ScenarioIndex values [0, 2, 1, 0] leave [0, 0].
            for (int i = 0; i < viewers.Count;)
            {
                if (viewers[i].ScenarioIndex >= 1)
                    viewers.RemoveAt(i);
                else
                    i++;
            }
            json = JsonHelper.ToJson(spaceSetup, false, TypeNameHandling.Auto, NullValueHandling.Include);
            return json;
        }



        /// <summary>
        /// Serializes and uploads the scenario in one step, with no tags and no sub-file or orphan
        /// handling; thumbnails come from the setup and the memory figure from its viewers.
        /// </summary>
        public void SaveContentScenario(ContentScenarioSetup setup, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
			string fileName = Uri.EscapeUriString(setup.Title) + ScenarioFileExtension;

            string json = JsonHelper.ToJson(setup, false, TypeNameHandling.Auto, NullValueHandling.Include);

			CustomMetaData metaData = new CustomMetaData
			{
				Description = setup.Description,
                MemoryUsage = DataManagement.Memory.MemoryUtil.GetSizeOfViewers(setup.ScenarioViewers)
			};

            UploadFile(fileName, existingFile, json, null, setup.Thumbnail, setup.PanoramaThumbnail, metaData, onContentSaved, onError, onProgress);
        }
		
		public void SaveRoomScan(byte[] bytes, string fileName, CustomMetaData customMentaData, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // Room scans always create a new file with a fixed tag and are never modified in
            // place.
            List<string> tags = new List<string>() { "|milarex|room_scan" };
            _storageManager.UploadNoCache(tags, new List<string>(), fileName, bytes, null, null, null, customMentaData, OperationPriority.Immediate, onContentSaved, onError, onProgress);
        }

		public void SaveWorldMap(byte[] bytes, string fileName, CustomMetaData customMetaData, BackendFileInfo existingFile, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
			// Unlike room scans, world maps go through UploadFile, so passing an existing file
			// that has an id overwrites it.
			UploadFile(fileName, existingFile, bytes, null, null, null, customMetaData, onContentSaved, onError, onProgress);
        }

		public void SaveNewContent(byte[] bytes, byte[] thumbnailBytes, byte[] panoramaThumbnailData, string name, List<string> tags, List<string> languages, Action<BackendFileInfo> fileReady, Action<SynergyHttpError> fileUploadFailed, Action<float> onProgress = null, CustomMetaData metaData = null)
		{
			// Always creates a new file via Upload, passing tags, languages and metadata through
			// unchanged.
			_storageManager.Upload(tags, languages, name, bytes, thumbnailBytes, panoramaThumbnailData, null, metaData, OperationPriority.Immediate, fileReady, fileUploadFailed, onProgress);
		}

        void UploadFile(string fileName, BackendFileInfo existingFile, string json, List<string> tags, byte[] thumbnailBytes, byte[] panoramaThumbnailBytes, CustomMetaData metaData, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // UTF-8 encoding keeps non-ASCII characters in the JSON intact.
            byte[] fileBytes = Encoding.UTF8.GetBytes(json);
            UploadFile(fileName, existingFile, fileBytes, tags, thumbnailBytes, panoramaThumbnailBytes, metaData, onContentSaved, onError, onProgress);
        }

        void UploadFile(string fileName, BackendFileInfo existingFile, byte[] fileBytes, List<string> tags, byte[] thumbnailBytes, byte[] panoramaThumbnailBytes, CustomMetaData metaData, Action<BackendFileInfo> onContentSaved, Action<SynergyHttpError> onError, Action<float> onProgress = null)
        {
            // An existing file counts only if it has a non-empty id, in which case it is modified
            // with the new name, bytes and tags; otherwise a new file is uploaded. tags may be
            // null here, since scenario and world map saves pass none.
            if (existingFile != null && !string.IsNullOrEmpty(existingFile.id))
            {
                Debug.Log("Modifying existing file " + existingFile.originalFileName + " with ID " + existingFile.id);

                _storageManager.ModifyFileFullCall(tags, new List<string>(), existingFile, fileName, fileBytes, thumbnailBytes, panoramaThumbnailBytes, null, metaData, OperationPriority.Immediate, onContentSaved, onError, onProgress);
            }
            else
            {
                Debug.Log("Uploading new file " + fileName);

                _storageManager.UploadNoCache(tags, new List<string>(), fileName, fileBytes, thumbnailBytes, panoramaThumbnailBytes, null, metaData, OperationPriority.Immediate, onContentSaved, onError, onProgress);
            }
        }
    }
}
