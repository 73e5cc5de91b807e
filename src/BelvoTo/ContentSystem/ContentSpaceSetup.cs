using UnityEngine;
using BelvoTo.InternalBackend;
using System.Collections.Generic;
using System.Linq;
using System;
using BelvoTo.UnityUtil;

namespace BelvoTo.ContentSystem
{

    /// <summary>
    ///     The ContentSpaceSetup class is the data representation of a room Generally, whenever the instantiated objects
    ///     (viewers etc.) states are changed, the data representation is also updated (this process is called "loading content"
    ///     ), so the Room State Manager can easily retrieve the latest state when asked.
    /// </summary>
    public class ContentSpaceSetup
    {
        /// <summary>
        /// Where the QR code an AR space is aligned by sits.
        /// </summary>
        public enum EQrCodeType
        {
            None,
            Floor,
            Wall
        }

        /// <summary>
        /// Types used in polymorphic json serialization
        /// </summary>
        public static readonly JsonHelper.TypeDict RestrictedJsonTypes = new JsonHelper.TypeDict(new[]
        {
            typeof(ModelViewerSetup),
            typeof(MediaViewerSetup),
            typeof(EmptyViewerSetup),
            typeof(DrawingViewerSetup),
            typeof(AnimationViewerSetup),
            typeof(TextViewerSetup),
            typeof(WebBrowserViewerSetup),
            typeof(PortalViewerSetup),
            typeof(VideoViewerSetup),
            typeof(PdfViewerSetup),
            typeof(GenericJsonSetup),
            typeof(ProcedureViewerSetup),
            typeof(IoTViewerSetup),
            typeof(MeasurementViewerSetup)
        });

        /// <summary>
        ///     The list of EnvironmentViewerSetups.
        /// </summary>
        public List<ContentViewerSetup> EnvironmentViewers = new List<ContentViewerSetup>();
        /// <summary>
        ///     The list of PermanentContentViewerSetups.
        /// </summary>
        public List<ContentViewerSetup> PermanentContentViewers = new List<ContentViewerSetup>();
        /// <summary>
        ///     The list of Scenario Meta Data.
        /// </summary>
        public List<ScenarioSpaceSetup> Scenarios = new List<ScenarioSpaceSetup>();
        /// <summary>
        /// The saved drawings in a Global Drawing Viewer
        /// </summary>
        public byte[] Drawings = new byte[0];

        public string Title;
        public string Description;

        public ContentSetup Image;

        public byte[] thumbnail;
        public byte[] Panoramathumbnail;

        public string ActiveScenario;
        public Vector3 DefaultSpawnPosition;
        public Vector3 DefaultSpawnOrientation;
        public bool IsQuickAR;
        public bool IsLargeScaleAR;
        public bool UseInches;
        /// <summary>
        /// Created as an AR space, aligned to the room by QR code or by hand.
        /// </summary>
        public bool ARSpace;
        public bool QrSpace;
        public EQrCodeType QrCodeType;
        public int AnchorSystemVersion;

        public string WorldAnchorId;
        public string MasterAnchorIdentifier;

        /// <summary>
        /// Missing content from previous sessions
        /// </summary>
        public List<BackendFileInfo> OrphanedFiles = new List<BackendFileInfo>();

        /// <summary>
        /// Walks permanent viewers depth first, content setups before children. UpdateSpaceSubFiles
        /// relies on this exact order to pair its lists by index.
        /// </summary>
        public List<BackendFileInfo> GetSpaceSubFiles()
        {
            List <BackendFileInfo> subFiles = new List<BackendFileInfo>();
            foreach(var permanentViewer in PermanentContentViewers)
            {
                permanentViewer.GetSpaceSubFiles(ref subFiles);
            }

            return subFiles;
        }

        /// <summary>
        /// Both lists must come from GetSpaceSubFiles on this same setup, in the same order and
        /// with equal counts. The shared index advances across all viewers so each file lines up
        /// with its replacement.
        /// </summary>
        internal void UpdateSpaceSubFiles(List<BackendFileInfo> subFiles, List<BackendFileInfo> newFiles)
        {
            int index = 0;
            foreach(var permanentViewer in PermanentContentViewers)
            {
                permanentViewer.UpdateSpaceSubFiles(ref subFiles, ref newFiles,ref index);
            }
        }

        /// <summary>
        /// Only the types in RestrictedJsonTypes are accepted for polymorphic viewer entries.
        /// </summary>
        public static ContentSpaceSetup DecodeFromJson(string contentSpaceJson)
        {
            return JsonHelper.FromJson<ContentSpaceSetup>(contentSpaceJson,RestrictedJsonTypes);
        }

        /// <summary>
        ///     Return if any state of this space indicate that it is an AR enabled space.
        /// </summary>
        public bool IsARSpace()
        {
            // A non-empty WorldAnchorId alone is enough to count the space as AR, even when both
            // AR flags are false.
            if(IsQuickAR || IsLargeScaleAR || !string.IsNullOrEmpty(WorldAnchorId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the Environment BackendInfo of the Space. Returns null if there is no EnvironmentViewer or it doesnt contain any ContentSetup with a File inside
        /// </summary>
        /// <returns></returns>
        public BackendFileInfo GetEnvironmentInfo()
        {
            // Each step is null-conditional, so an empty or null viewer list, content list or file
            // yields null rather than throwing.
            return EnvironmentViewers?.FirstOrDefault()?.ContentSetups?.FirstOrDefault()?.File;
        }
    }
}
