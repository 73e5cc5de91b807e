using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.Utilities;
using BelvoTo.InternalBackend;
using System.Collections.Generic;
using System;
using BelvoTo.UnityUtil;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using BelvoTo.ContentSystem;
using System.Linq;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// The ContentViewerSetup class is the parent class for all Sub-data representations of a ContentSpace. 
    /// Implementations of this class are saved inside the overall <see cref="ContentSpaceSetup"/> which is saved via <see cref="ContentSpaceManager.SaveContentSpaceSetup"/>.
    ///
    /// The internals of this class are not guaranteed to be stable. 
    /// The <see cref="ContentSpaceSetup"/> should be used instead for guaranteed API cohesion. 
    /// </summary>
    public abstract class ContentViewerSetup
    {
        /// <summary>
        ///     The setups of generic content, e.g. the source URL.
        /// </summary>
        public List<ContentSetup> ContentSetups = new List<ContentSetup>();

        public string Version;

        public string Title;

        public Vector3 Position;
        public Vector3 Rotation;

        /// <summary>
        ///     The local Scale Multiplier of the viewer gameObject.
        /// </summary>
        public Vector3 Scale = Vector3.one;

        /// <summary>
        ///     The Lock state of the viewer.
        /// </summary>
        public bool LockedState;

        /// <summary>
        ///     The Info state of the viewer.
        /// </summary>
        public bool InfoPanelState;

        /// <summary>
        ///     Whether or not the viewer can be toggled.
        /// </summary>
        public bool Toggleable;
        /// <summary>
        ///     Whether or not the viewer is on or off when toggleable.
        /// </summary>
        public bool StartToggledOn;
        /// <summary>
        ///     Offset in Terms of DirectionCoords
        /// </summary>
        public Vector3 TogglePosition;

        /// <summary>
        /// Whether or not the viewer can be toggled via State Events
        /// </summary>
        public bool EventToggle;


        /// <summary>
        /// Which ScenarioIndex this viewer belongs to
        /// </summary>
        public int ScenarioIndex;

        /// <summary>
        ///     Stores the unique ID of the viewer.
        /// </summary>
        public string UniqueId = "-1";

        /// <summary>
        ///     The drawings on top of the model.
        ///     This field is now deprecated as of v2.2.0. Drawings were moved from the ModelViewer to a "DrawingContentType"
        /// </summary>
        public List<byte[]> Drawings;

        /// <summary>
        ///     Whether or not the model is an environment.
        /// </summary>
        public bool EnvironmentViewer;

        /// <summary>
        ///     Determines if the user can interact with the model.
        /// </summary>
        public bool EnvironmentLocked;

        /// <summary>
        /// Determines if the viewer is revealed only on a specific Scenario/Step
        /// </summary>
        public bool ScenarioStep;

        /// <summary>
        /// The child viewers of this content setup
        /// </summary>
        public List<ContentViewerSetup> ChildViewerSetups = new List<ContentViewerSetup>();

        /// <summary>
        /// Appends to the caller's list instead of building a new one, so recursion into children
        /// collects everything into one list in depth-first order.
        /// </summary>
        public void GetSpaceSubFiles(ref List<BackendFileInfo> subFiles)
        {
            foreach (var content in ContentSetups)
            {
                var subFile = content.GetSpaceSubFile();
                if (subFile != null)
                {
                    subFiles.Add(subFile);
                }
            }

            foreach (var childViewer in ChildViewerSetups)
            {
                childViewer.GetSpaceSubFiles(ref subFiles);
            }
        }

        /// <summary>
        /// Must visit content and children in the same order as GetSpaceSubFiles, or index pairs
        /// the wrong files. For example, with three files across a viewer and its child, the viewer
        /// takes indices 0 to 1 and the child takes 2.
        /// </summary>
        internal void UpdateSpaceSubFiles(ref List<BackendFileInfo> subFiles, ref List<BackendFileInfo> newFiles, ref int index)
        {
            /*
             * subsFiles are the list created by this viewer, an Exact count match, any resolved file should be in here
             * newFiles are the list retrieved from the BackendContentManager, an Exact count match to subFiles, any resolved file should be in here
             * index is the index in said file lists that refer to the same file
             */

            // This index Stack is in reverse order so it can iterate in forward order to erase ContentSetups with unresolved files
            Stack<int> rindex = new Stack<int>();
            // Counts every content setup, including those without a file, so a pushed value is its
            // real position in ContentSetups.
            int fileCounter = 0;
            foreach (var content in ContentSetups)
            {
                var subFile = content.GetSpaceSubFile();
                if (subFile != null)
                {
                    // Only logs on a mismatch and still applies newFiles[index], so ordering
                    // errors do not stop the update.
                    if (subFile != subFiles[index]) Debug.LogError("Mismatched file reference ");
                    // A null entry in newFiles marks the file as unresolved and its content setup
                    // for removal.
                    if (newFiles[index] == null) rindex.Push(fileCounter); //This means that that subfile is unresolved, push the index to a stack in reverse order
                    // The file is replaced even when null, but that setup is removed in the loop
                    // below.
                    content.File = newFiles[index];
                    // Increments only for setups that returned a file, matching the entries
                    // GetSpaceSubFiles added.
                    index++;
                }
                fileCounter++;
            }

            // Remove unresolved files
            while (rindex.Count > 0)
            {
                var i = rindex.Pop();
                // Positions come off the stack highest first, so removing one never shifts a
                // position still waiting. For example, pushing 1 and then 3 removes 3 and then 1.
                ContentSetups.RemoveAt(i);
            }

            // Handle Child Viewers subfiles
            Stack<int> rChildIndex = new Stack<int>();
            int childFileCounter = 0;
            foreach (var childViewer in ChildViewerSetups)
            {
                // Recursing before the emptiness check lets the child drop its unresolved content
                // first. A child left with no content setups is then removed as well.
                childViewer.UpdateSpaceSubFiles(ref subFiles, ref newFiles, ref index);

                if (childViewer.ContentSetups.Count == 0)
                {
                    rChildIndex.Push(childFileCounter);
                }
                childFileCounter++;
            }

            // Remove Child viewers that have no content setups
            while (rChildIndex.Count > 0)
            {
                // Same reverse order as above, so earlier positions stay valid while removing.
                var i = rChildIndex.Pop();
                ChildViewerSetups.RemoveAt(i);
            }
        }

        /// <summary>
        /// Migrate this Instance of ContentViewerSetup to the current format
        /// </summary>
        public virtual void Migrate()
        {
            // Overrides call their own version checks first and this base last, because stamping
            // the current version earlier would make IsVersionLessThan return false.
            Version = ApplicationInformationUtility.Instance.VersionString;
        }

        /// <summary>
        /// Treats a missing or unparsable Version as older, so migrations run on data that has no
        /// usable version.
        /// </summary>
        protected bool IsVersionLessThan(string version)
        {
            if (Version == null)
            {
                return true;
            }

            try
            {
                Version thisVersion = new Version(Version);
                Version otherVersion = new Version(version);
                // Compares numerically by component, so "2.10.0" counts as newer than "2.4.0".
                return thisVersion.CompareTo(otherVersion) < 0;
            }
            catch
            {
                return true;
            }
            
        }

        /// <summary>
        /// Migrate Drawings from old non-standalone format to the standalone drawing content type
        /// </summary>
        public void MigrateDrawings()
        {
            // Runs only when the old Drawings list has content, and sets it to null afterwards, so
            // a second call does nothing.
            if (Drawings.HasContent())
            {
                // Deserialize all drawings
                List<DrawingItem> drawings = GetDrawingItems();
                if (drawings.Count == 0) { Drawings = null; return; }

                // Save all drawings as a byte array of bytes
                var bytes = DrawingItem.GetSaveBytes(drawings, 1);
                // The new content starts with UnsavedRevision 1 above SavedRevision 0, holding its
                // bytes in UnsavedBytes until they are written.
                var drawingInfo = ContentSpaceManager.GenerateDrawingViewerFileInfo();
                // Create a DrawingContentType for these drawings
                ContentSetup drawingContent = new ContentSetup()
                {
                    ContentType = ContentType.Drawing,
                    File = drawingInfo,
                    SavedRevision = 0,
                    TempCacheRevision = 0,
                    UnsavedRevision = 1,
                    UnsavedBytes = bytes
                };
                var contentSetups = new List<ContentSetup>();
                contentSetups.Add(drawingContent);

                // Create a DrawingViewerSetup
                var drawingViewer = new DrawingViewerSetup()
                {
                    // We assume all drawings belong to their original viewer because it was the simplest solution
                    UniqueId = drawings[0].SimpleRootViewerId,
                    ContentSetups = contentSetups,
                };

                // Add it as a child of this viewer setup
                ChildViewerSetups.Add(drawingViewer);

                // Remove the now deprecated Drawings list of byte arrays
                Drawings = null;
            }
        }

        private List<DrawingItem> GetDrawingItems()
        {
            Debug.Log("Converting pre 1_9 drawings: " + Drawings.Count);
            List<DrawingItem> drawings = new List<DrawingItem>();

            List<byte[]> rawDrawings = new List<byte[]>(Drawings);
            int i = 0;
            // Prepare a "SimpleRootViewerId"/"SimpleContentViewerId" unique ID for your drawings. This is useful in rooms that have multiple drawings viewers and need to be distinguished
            var id = ContentViewerUniqueIdManager.GetAvailable();
            foreach (byte[] drawingItemBytes in rawDrawings)
            {
                bool unused;
                DrawingItem drawingItem = DrawingItem.Deserialize(drawingItemBytes, out unused);
                drawingItem.SimpleRootViewerId = id;
                // Old drawings were saved one per byte array and one emptyDrawing was added to List<DrawingItem> where isReady=true
                /// Specifically, this was used as a null case on segments that wouldn't draw until finished. As a result of this, there is a possibility that an empty/invalid Segment could be deserialized as an actually valid Segment (but empty)
                bool skip = false;
                // we check if the drawingItem is empty (no accumulated points should not happen on valid saved drawings)
                if (drawingItem.AccumulatedPoints == null || drawingItem.AccumulatedPoints.Count <= 0) skip = true;
                else
                {
                    // Check if a segment with the exact same data has already been deserialized, this is only to catch another case of the above comment
                    foreach (var _drawingItem in drawings)
                    {
                        // Relies on DrawingItem.Equals, and the check is quadratic in the number
                        // of drawings.
                        if (drawingItem.Equals(_drawingItem))
                        {
                            skip = true;
                            break;
                        }
                    }
                }
                // Remove the item if it was determined invalid
                if (skip)
                {
                    // Skip any empty Drawings
                    Debug.Log("Skipped drawing deserialization because data was empty or a duplicate");
                    // Skipped items are destroyed here, so only the items returned in the list
                    // stay alive.
                    drawingItem.Destroy();
                }
                else
                {
                    drawings.Add(drawingItem);
                    i++;
                }
            }
            return drawings;
        }

        /// <summary>
        ///     Encodes the given ContentViewerSetups to a JSON string
        /// </summary>
        public static string EncodeToJson(ContentViewerSetup instance)
        {
            // The setup is wrapped in a one-element array so the type name of the root object is
            // written under TypeNameHandling.Auto. DecodeFromJson expects this array shape.
            return JsonHelper.ToJson(new ContentViewerSetup[1] { instance }, false, TypeNameHandling.Auto, NullValueHandling.Include);
        }

        /// <summary>
        ///     Decodes the given JSON string to a ContentViewerSetup
        /// </summary>
        public static ContentViewerSetup DecodeFromJson(string viewerSetupJson)
        {
            // Reads only element 0 of the decoded array, the shape EncodeToJson writes.
            return JsonHelper.FromJson<ContentViewerSetup[]>(viewerSetupJson,ContentSpaceSetup.RestrictedJsonTypes)[0];
        }

        /// <summary>
        ///     Returns a typed copy of the current ContentViewerSetup instance
        /// </summary>
        public static T GetTypedCopy<T>(T instance) where T : ContentViewerSetup
        {
            var result = GetCopy(instance);

            // The copy keeps its runtime type, which can be a subclass of T. A copy that failed
            // comes back null and also ends up here.
            if (!(result is T))
            {
                Debug.LogError("Copy did not return expected type " + typeof(T));
                return default(T);
            }

            return result as T;
        }

        /// <summary>
        ///     Returns a deep copy of the given ContentViewerSetup instance
        /// </summary>
        public static ContentViewerSetup GetCopy(ContentViewerSetup instance)
        {
            try
            {
                // Deep copy by a JSON round trip, so only members that survive serialization are
                // copied. Any failure is logged and returns null.
                return DecodeFromJson(JsonHelper.ToJson(new ContentViewerSetup[1] { instance }, false, TypeNameHandling.Auto, NullValueHandling.Include));
            }
            catch (Exception e)
            {
                Debug.LogError($"Could not create copy of ContentViewerSetup instance. {e}");
                return null;
            }
        }

        /// <summary>
        /// Converts BackendFileInfo into ContentViewerSetup
        /// </summary>
        public static ContentViewerSetup WrapBackendFileInfo(BackendFileInfo fileInfo)
        {
            ContentSetup standardContentSetup = new ContentSetup(fileInfo);
            ContentType contentType = standardContentSetup.DetectContentType();

            // FileIndex becomes an environment model viewer, and ContentSpaceSave maps to a portal
            // just like Portal. Any other type gives null.
            ContentViewerSetup contentViewerSetup = contentType switch
            {
                ContentType.Image => new MediaViewerSetup(),
                ContentType.Video => new VideoViewerSetup(),
                ContentType.Model => new ModelViewerSetup(),
                ContentType.FileIndex => new ModelViewerSetup() {EnvironmentViewer = true },
                ContentType.Document => new PdfViewerSetup(),
                ContentType.Text => new TextViewerSetup(),
                ContentType.EmptyViewer => new EmptyViewerSetup(),
                ContentType.WebBrowser => new WebBrowserViewerSetup(),
                ContentType.Portal => new PortalViewerSetup(),
                ContentType.ContentSpaceSave => new PortalViewerSetup(),
                ContentType.Procedure => new ProcedureViewerSetup(),
                ContentType.Drawing => new DrawingViewerSetup(),
                ContentType.Animation => new AnimationViewerSetup(),
                ContentType.IotDashboard => new IoTViewerSetup(),
                ContentType.Measurement => new MeasurementViewerSetup(),
                _ => null
            };

            if (contentViewerSetup != null)
            {
                contentViewerSetup.Version = ApplicationInformationUtility.Instance.VersionString;
            }

            // A null result means the content type is not supported, and nothing is added.
            contentViewerSetup?.ContentSetups.Add(standardContentSetup);
            return contentViewerSetup;
        }
    }
}
