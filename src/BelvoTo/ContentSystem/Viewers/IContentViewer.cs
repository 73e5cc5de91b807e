using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The root object of one piece of content in a content space: it spawns the viewer, keeps the
    /// viewer's setup and id, and shows, hides or destroys it.
    /// </summary>
    public interface IContentViewer
    {
        string UniqueID { get; set; }
        bool IsScenarioStep { get; set; }
        int ScenarioIndex { get; set; }
        bool MarkedDeleted { get; }
        bool ContentShown { get; }
        bool MediaReady { get; }
        List<byte[]> Drawings { get; set; }
        Material DrawingMaterial { get; }

        /// <summary>
        /// Raised with the setup when the viewer starts loading, and whether other clients should
        /// be told about it.
        /// </summary>
        Action<ContentViewerSetup, bool> OnInfoFileAdded { get; set; }

        event Action<IContentViewer> OnDestroyed;
        event Action<bool> OnContentShow;
        event Action<string, bool> OnTitleChanged;
        event Action<ContentType> OnMediaContentLoaded;
        event Action<ContentSetup, SynergyHttpError, FileLoadError> OnMediaLoadError;

        void Initialize(ContentViewerSetup contentViewerSetup, ContentViewerSpawner spawner, ContentSpace contentSpace);
        ContentViewerSetup GenerateSetupBasedOnInputFields();
        ContentViewerSetup GetContentViewerSetup();
        List<ContentSetup> GetContentSetups();
        ContentType GetContentType();
        Transform GetTransform();
        List<Renderer> GetRenderers();
        void ShowContent(bool show);
        void SetCurrentTitle(string title, bool send);
        void LockViewer(bool lockState);
        void SetEnvironmentActiveState(bool active);
        void TurnOnContentAndColliders();
        void TurnOffContentAndColliders(bool keepCollidersEnabled = false);
        void ValidateAgainstEnvironment();

        /// <summary>
        /// Marks the viewer deleted and destroys it; localOnly skips the spawner's (network)
        /// destroy method.
        /// </summary>
        void DestroyViewer(bool localOnly);

        /// <summary>
        /// Called when the viewer's object goes away without DestroyViewer: it stops counting as
        /// content of the space.
        /// </summary>
        void RemoveFromContentManagement();
    }
}
