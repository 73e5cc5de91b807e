using System.Text;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using System;
using TMPro;

using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BelvoTo.Utilities.Physics;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Defines the basic interface between content systems and viewers
    /// A Viewer presents the given file
    /// </summary>
    public abstract class GenericJsonViewer : MonoBehaviour, IViewer
    {
        protected BackendFileInfo _fileInfo;

        public BackendFileInfo FileInfo
        {
            get { return _fileInfo; }
        }

        protected string _fileName;

        private Transform _contentParent;

        protected ViewerRoot _viewerRoot;

        private bool _isContentShown = false;

        [Header("UI Prefabs")]
        [SerializeField]
        protected TMP_Text _text;

        private Bounds? _bounds;

        /// <summary>
        /// GenericJsonViewer is 2D and it will handle the entire collider initialisation and thus this returns NULL
        /// The CMS will null check and use placeholder value instead.
        /// </summary>
        public BoxCollider ContentCollider => null;

        public int Layer => gameObject.layer;

        /// <summary>
        /// see <see cref="IViewer.contentShown"/>
        /// </summary>
        public bool contentShown
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }

        /// <summary>
        /// see <see cref="IViewer.Setup"/>
        /// </summary>
        /// <param name="contentParent"></param>
        /// <param name="viewerRoot"></param>
        /// <param name="contentSetup"></param>
        public virtual void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            _viewerRoot = viewerRoot as ViewerRoot;
            _fileInfo = contentSetup.File;
            // The display title is cached here and shown on the label straight away, before any
            // content loads.
            _fileName = _fileInfo.GetDisplayTitle();
            _text.text = _fileName;
            setupError = null;
            this._contentParent = contentParent;
        }

        /// <summary>
        /// see <see cref="IViewer.DestroyViewer"/>
        /// </summary>
        public virtual void DestroyViewer()
        {

        }

        /// <summary>
        /// see <see cref="IViewer.GetContentSize"/>
        /// </summary>
        /// <returns></returns>
        public Vector3 GetBoundsSize()
        {
            return GetContentSize();
        }

        /// <summary>
        /// Returns the size of the content
        /// </summary>
        /// <returns>the size of the content</returns>
        public virtual Vector3 GetContentSize()
        {
            // Bounds are measured once and cached; later changes to the object's size are not
            // picked up.
            if(!_bounds.HasValue)
            {
                _bounds = ColliderUtilities.GetBounds(gameObject);                
            }
            return _bounds.Value.size;
        }

        public abstract ContentViewerSetup GetSpecificContentViewerSetup();

        public void UpdateViewerStates()
        {
            
        }

        public bool HasBackfacingBackground()
        {
            return false;
        }


        public abstract void RequestSetToggleLock(bool locked);

        /// <summary>
        /// Returns whether the viewer is 3D or not
        /// see <see cref="IViewer.Is3DViewer"/>
        /// </summary>
        /// <returns></returns>
        public virtual bool Is3DViewer()
        {
            return false;
        }

        /// <summary>
        /// Checks if the content type is eligible to be drawn on using the Drawing System
        /// </summary>
        /// <returns>Returns true if content is drawable; otherwise, returns false</returns>
        public bool IsDrawable()
        {
            // Json is not drawable
            return false;
        }

        /// <summary>
        /// Load the Content given with the category and content name.
        /// </summary>
        /// <param name="setup">Category setup of the content</param>
        /// <param name="contentLoadedSuccessfully">Action called after successful loading</param>
        /// <param name="contentLoadError">Action called when loading content has failed</param>
        public async void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            Debug.Log("GenericJsonViewer LoadContent ");
            // Reading the instance forces the manager singleton to exist before loading continues.
            _ = ContentSystemManager.Instance;
            bool contentLoaded;
            SynergyHttpError contentLoadErrorMessage;
            try
            {
                // load the contents of the file from the cache path (where the downloaded file is stored)
                var fileContents = File.ReadAllBytes(setup.CachePath);
                // convert the downloaded file contents into a usable string
                var jsonStr = Encoding.UTF8.GetString(fileContents);

                await UnpackJson(jsonStr);

                // Success requires both the flag and a null error; any error, even with the flag set,
                // goes to the error callback.
                (contentLoaded, contentLoadErrorMessage) = await ContentLoaded();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                contentLoadError?.Invoke(null);
                return;
            }

            if (contentLoaded && contentLoadErrorMessage == null)
            {
                contentLoadedSuccessfully?.Invoke();
            }
            else
            {
                contentLoadError?.Invoke(contentLoadErrorMessage);
            }
        }

        /// <summary>
        /// The default reports success with no error; subclasses override this to veto loading
        /// after unpacking.
        /// </summary>
        protected virtual async Task<(bool loaded, SynergyHttpError error)> ContentLoaded()
        {
            return (true, null);
        }

        protected virtual async Task UnpackJson(string jsonStr)
        {
        }

        /// <summary>
        /// see <see cref="IViewer.ValidateAgainstEnvironment"/>
        /// </summary>
        public void ValidateAgainstEnvironment()
        {

        }
    }
}
