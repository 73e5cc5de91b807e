/*
 * Shows a portal to another space file. Setup reads the target file; if the read succeeds it
 * requests the file's panorama thumbnail for the RawImage, and if it fails the headline marks the
 * target as missing. The viewer shows the space's title, shrinks its parent to 0.75, and raises
 * OnPortalSetupEvent during Setup and OnPortalClickedEvent on click. It subscribes to the space
 * manager's save start so it can lock the viewer root, and DestroyViewer removes that
 * subscription. LoadContent reports success at once, because all loading starts in Setup.
 */
using System;
using Synergy.StateManager;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    public class PortalViewer : MonoBehaviour, IViewer
    {
        [Header("Fallback Behaviour")]
        [SerializeField] private Sprite _hololensDefaultThumbnail = null;

        [Header("UI References")]
        [SerializeField] private RawImage _imageHolder = null;
        [SerializeField] private TMP_Text _headlineText;
        [SerializeField] private TMP_Text _text;

        public MeshRenderer PorralFrame;
        
        /// <summary>
        /// Uniform scale applied to the parent in Setup. GetContentSize and GetBoundsSize read it
        /// back as (0.75, 0.75, 0.75).
        /// </summary>
        private readonly float _portalScale = 0.75f;

        /// <summary>
        /// Stays null when the root passed to Setup is not a ViewerRoot.
        /// </summary>
        private ViewerRoot _viewerRoot;

        private string _roomName;
        private BackendFileInfo _roomFileInfo;

        private bool _isContentShown;

        public event Action<BackendFileInfo> OnPortalSetupEvent;
        public event Action<BackendFileInfo, string> OnPortalClickedEvent;
        
        /// <summary>
        /// The last decoded thumbnail, kept so it can be destroyed when a newer one arrives.
        /// </summary>
        private Texture2D _lastTexture;

        #region IViewer Implementation

        public BoxCollider ContentCollider => null;
        public int Layer => gameObject.layer;
        public bool contentShown
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }
        
        public void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            if (viewerRoot is ViewerRoot root)
            {
                _viewerRoot = root;
            }
            
            ContentSpaceManager.Instance.SaveProcessStarted += OnContentSpaceSaveStarted;

            _roomFileInfo = contentSetup.File;
            _roomName = _roomFileInfo.GetDisplayTitle();

            // The file text is ignored. A successful read only leads to the thumbnail request for
            // the same file.
            ContentSystemManager.Instance.StorageManager.ReadFileAsUTF8String(_roomFileInfo, OperationPriority.Medium,
                                                                                envData =>  // check if env setup file exists
                                                                                OnGetFreshEnvFileInfo(contentSetup.File),
                                                                                OnPortalSpaceFileError);
            
            // Setup never returns an error itself; a missing target shows only in the headline.
            setupError = null;

            if (_roomFileInfo.tags.Contains("|milarex|physical_space"))
            {
                _imageHolder.texture = _hololensDefaultThumbnail.texture;
            }

            OnPortalSetupEvent?.Invoke(_roomFileInfo);
            
            // Set text
            TextUtil.SetStringConstrainedToHeight(_text, _roomName, 300);
            transform.parent.localScale = Vector3.one * _portalScale;
        }

        private void OnContentSpaceSaveStarted()
        {
            LockPortalOnSpaceSave();
        }

        /// <summary>
        /// Locks the viewer root's toggle as soon as a save of the space begins.
        /// </summary>
        private void LockPortalOnSpaceSave()
        {
            _viewerRoot.SetToggleLock(true, true);
        }

        private void OnPortalSpaceFileError(SynergyHttpError obj)
        {
            _headlineText.text = "Target space missing";
            _headlineText.color = Color.red;
        }

        private void OnGetFreshEnvFileInfo(BackendFileInfo envFile)
        {
            Debug.Log($"Looking for thumbnail on file {envFile.id}");
            
            ContentSpaceManager.Instance.StorageManager.GetPanoramaThumbnail(envFile, OperationPriority.Medium,
                                                                             OnThumbnailLoaded, OnThumbnailError);
        }

        /// <summary>
        /// Thumbnail errors leave the current image unchanged.
        /// </summary>
        private void OnThumbnailError(SynergyHttpError obj)
        {
        }

        private void OnThumbnailLoaded(byte[] bytes)
        {
            // The previous texture is destroyed before the new bytes are decoded, so repeated
            // loads do not keep old textures alive.
            if (_lastTexture != null)
            {
                Destroy(_lastTexture);
                _lastTexture = null;
            }
            
            _lastTexture = LoaderUtilities.LoadImageFromMemory(bytes);

            if (_imageHolder != null)
            {
                _imageHolder.texture = _lastTexture;
            }
            
        }

        public void DestroyViewer()
        {
            // The singleton is checked first so teardown does not touch a manager that no longer
            // exists.
            if (MonoSingleton<ContentSpaceManager>.Instance != null)
            {
                ContentSpaceManager.Instance.SaveProcessStarted -= OnContentSpaceSaveStarted;
            }
        }

        public Vector3 GetBoundsSize()
        {
            return GetContentSize();
        }

        public Vector3 GetContentSize()
        {
            return transform.parent.localScale;
        }
        
        public void UpdateViewerStates()
        {
        }

        /// <summary>
        /// Returns a new, empty setup on each call; the portal stores no state in it.
        /// </summary>
        public ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return new PortalViewerSetup();
        }

        public bool HasBackfacingBackground()
        {
            return false;
        }

        public bool Is3DViewer()
        {
            return false;
        }

        public bool IsDrawable()
        {
            return false;
        }

        /// <summary>
        /// See: <see cref="IViewer.LoadContent"/>.
        /// </summary>
        public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            contentLoadedSuccessfully?.Invoke();
        }

        public void ValidateAgainstEnvironment()
        {
        }

        #endregion //IViewer Implementation

        public void OnPortalClicked()
        {
            OnPortalClickedEvent?.Invoke(_roomFileInfo, _roomName);
        }
    }
}
