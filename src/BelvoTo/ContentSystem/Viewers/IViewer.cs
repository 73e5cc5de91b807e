using System;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// A viewer presents one loaded content (image, model, document...) under a viewer root.
    /// </summary>
    public interface IViewer
    {
        /// <summary>
        /// Collider around the content, or null when the viewer leaves colliders to its root.
        /// </summary>
        BoxCollider ContentCollider { get; }

        int Layer { get; }

        bool contentShown { get; set; }

        void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError);

        void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError);

        /// <summary>
        /// Writes the viewer's own state into the root's setup and returns that setup.
        /// </summary>
        ContentViewerSetup GetSpecificContentViewerSetup();

        void UpdateViewerStates();

        Vector3 GetContentSize();

        Vector3 GetBoundsSize();

        bool Is3DViewer();

        bool HasBackfacingBackground();

        bool IsDrawable();

        void ValidateAgainstEnvironment();

        void DestroyViewer();
    }
}
