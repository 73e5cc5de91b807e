using System;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Defines the basic interface between content systems and viewers
    /// A Viewer presents the given file
    /// </summary>
    public abstract class Base2DViewer : MonoBehaviour, IViewer
    {		
        [SerializeField]
        protected Canvas _canvas; // communication to the rest of synergy is done with a plane.

        /// <summary>
        /// Content setup for the current viewer
        /// </summary>
        protected ContentSetup _contentSetup;
        /// <summary>
        /// Call this action once the content is loaded
        /// </summary>
        protected Action _contentLoadedSuccesfully;
        /// <summary>
        /// Action to be invoked when an error has occurred while loading content
        /// </summary>
        protected Action<SynergyHttpError> _contentLoadError;
        /// <summary>
        /// Parent of content to load
        /// </summary>
        protected Transform _contentParent;
        /// <summary>
        /// Root
        /// </summary>
        protected ViewerRoot _viewerRoot;
        /// <summary>
        /// Method that load files specific to the viewer
        /// </summary>
        protected abstract void LoadContentForType();

        /// <summary>
        /// Viewer setup of the media content, created on first access
        /// </summary>
        private MediaViewerSetup MediaViewerSetup
        {
            get
            {
                // The setup object is created lazily and stored on the root, so later calls return
                // the same instance. If the root already holds a setup of another type, the cast
                // yields null.
                if(_viewerRoot.ContentViewerSetup == null) _viewerRoot.ContentViewerSetup = new MediaViewerSetup();
                return _viewerRoot.ContentViewerSetup as MediaViewerSetup;
            }
        }
        /// <summary>
        /// See <see cref="IViewer.contentShown"/>
        /// </summary>
        public virtual bool contentShown
        {
            get
            {
                // A missing canvas is logged and reported as not shown rather than throwing, so
                // callers polling visibility keep running.
                if (_canvas == null)
                {
                    Debug.LogError("Base2DViewer canvas property not set!");
                    return false;
                }
                return _canvas.enabled;
            }
            set
            {
                // Without a canvas the assignment is dropped after logging, so visibility silently
                // stays unchanged.
                if (_canvas == null)
                {
                    Debug.LogError("Base2DViewer canvas property not set!");
                    return;
                }
                _canvas.enabled = value;
            }
        }

        /// <summary>
        /// Base2DViewer is 2D and it will handle the entire collider initialisation and thus this returns NULL
        /// The CMS will null check and use placeholder value instead.
        /// </summary>
        public BoxCollider ContentCollider => null;

        public int Layer => gameObject.layer;

        /// <summary>
        /// See <see cref="IViewer.UpdateViewerStates"/>.
        /// <para>
        /// This is currently unused, may be used later.
        /// </para>
        /// </summary>
        public virtual void UpdateViewerStates()
        {
        }

        /// <summary>
        /// See <see cref="IViewer.GetSpecificContentViewerSetup"/>
        /// </summary>
        /// <returns></returns>
        public virtual ContentViewerSetup GetSpecificContentViewerSetup()
        {
            // Viewer state is refreshed before the setup is returned, so overrides of
            // UpdateViewerStates can write into it first.
            UpdateViewerStates();
            return MediaViewerSetup;
        }

        /// <summary>
        /// Setup the viewer
        /// </summary>
        /// <param name="contentParent">Parent of instantiated viewer</param>
        /// <param name="viewerRoot"></param>
        /// <param name="contentSetup">Category of the content</param>
        public virtual void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {			
			_contentParent = contentParent;			
			// Only a ViewerRoot is kept; any other IContentViewer leaves the root null, and later
			// root access then throws.
			_viewerRoot = viewerRoot as ViewerRoot;
            setupError = null;
        }

        /// <summary>
        /// Load the Content given with the category and content name.
        /// </summary>
        /// <param name="setup">Category setup of the content</param>
        /// <param name="contentLoadedSuccessfully">Action called after successful loading</param>
        /// <param name="contentLoadError">Action called when loading content has failed</param>
        public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            // The setup and both callbacks are stored before the type-specific load runs, because
            // LoadContentForType reads them from these fields.
            _contentSetup = setup;
            _contentLoadedSuccesfully = contentLoadedSuccessfully;
            _contentLoadError = contentLoadError;
            LoadContentForType();
        }

        /// <summary>
        /// Returns whether the viewer is 3D or not
        /// </summary>
        /// <returns></returns>
        public virtual bool Is3DViewer()
        {
            return false;
        }

        /// <summary>
        /// Returns if the viewer has a background that should be backface culled
        /// </summary>
        /// <returns></returns>
        public virtual bool HasBackfacingBackground()
        {
            return true;
        }

        /// <summary>
        /// see <see cref="IViewer.GetContentSize"/>
        /// </summary>
        /// <returns></returns>
        public virtual Vector3 GetContentSize()
        {
            // The content size is the parent's local scale, which image viewers set to the image
            // aspect ratio.
            return transform.parent.localScale;
        }

        /// <summary>
        /// see <see cref="IViewer.GetContentSize"/>
        /// </summary>
        /// <returns></returns>
        public virtual Vector3 GetBoundsSize()
        {
            return GetContentSize();
        }

        /// <summary>
        /// see <see cref="IViewer.DestroyViewer"/>
        /// </summary>
        public virtual void DestroyViewer()
        {
        }

        /// <summary>
        /// see <see cref="IViewer.ValidateAgainstEnvironment"/>
        /// </summary>
        public virtual void ValidateAgainstEnvironment()
        {
        }

        /// <summary>
        /// see <see cref="IViewer.IsDrawable"/>
        /// </summary>
        public virtual bool IsDrawable()
        {
            return true;
        }
    }
}
