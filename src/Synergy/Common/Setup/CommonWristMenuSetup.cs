using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Synergy.Common.Drawing;
using BelvoTo.GenericWristMenu;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using Photon.Pun;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.Synergy.Shared.WristMenu;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// The wrist menu every platform shares: ties a created menu's pen and eraser buttons to the
    /// tool manager, tells subclasses when the room is ready or left, and spawns browsers for
    /// other flows. Subclasses place the tools and build the menu for their platform.
    /// </summary>
    public class CommonWristMenuSetup : MonoBehaviour
    {
        public enum SpawnBrowserType
        {
            Frame
        }

        [SerializeField] protected WristMenu _wristMenu;
        [SerializeField] protected string _penPrefabResourceString = "DrawingPen";
        [SerializeField] protected string _laserPrefabResourceString = "LaserPointer";
        [SerializeField] protected string _attentionPingPrefabResourceString = "AttentionPing";
        [SerializeField] private GameObject _browserFramePrefab;
        [SerializeField] private LayerMask _browserPlacementMask = ~0;

        protected CommonSetupScript _commonSetup;
        private ImageCaptureUploaderUI _imageCaptureUploader;

        /// <summary>
        /// The room counts as ready once the session state is synchronised.
        /// </summary>
        public virtual void Initialize(CommonSetupScript commonSetup)
        {
            _commonSetup = commonSetup;
            _imageCaptureUploader = FindObjectOfType<ImageCaptureUploaderUI>(true);
            if (_imageCaptureUploader != null)
            {
                _imageCaptureUploader.OnUpload += OnUploadCapturedImage;
                _imageCaptureUploader.OnCancel += _imageCaptureUploader.Hide;
            }
            if (commonSetup.MultiplayerStateManager != null)
            {
                commonSetup.MultiplayerStateManager.OnSynchronized += OnRoomReady;
            }
            if (commonSetup.MatchMaker != null)
            {
                commonSetup.MatchMaker.EventLeftRoom += OnLeftRoom;
            }
        }

        protected virtual void OnDestroy()
        {
            if (_commonSetup == null)
            {
                return;
            }
            if (_commonSetup.MultiplayerStateManager != null)
            {
                _commonSetup.MultiplayerStateManager.OnSynchronized -= OnRoomReady;
            }
            if (_commonSetup.MatchMaker != null)
            {
                _commonSetup.MatchMaker.EventLeftRoom -= OnLeftRoom;
            }
        }

        protected virtual void CreateWristMenu(WristMenu wristMenu)
        {
            _wristMenu = wristMenu;
            WristMenuFunctions functions = wristMenu.GetComponent<WristMenuFunctions>();
            functions.OnPenColorGrabEvent += OnPenColorGrabbed;
            functions.OnEraserGrabEvent += OnEraserGrabbed;
            functions.OnDrawingMenuGroupClosed += OnDrawingMenuGroupClosed;
            functions.OnAttentionPing += OnAttentionPing;
            functions.OnCaptureImageEvent += OnCaptureImage;
        }

        protected virtual void DestroyWristMenu(WristMenu wristMenu)
        {
            if (wristMenu == null)
            {
                return;
            }
            WristMenuFunctions functions = wristMenu.GetComponent<WristMenuFunctions>();
            if (functions != null)
            {
                functions.OnPenColorGrabEvent -= OnPenColorGrabbed;
                functions.OnEraserGrabEvent -= OnEraserGrabbed;
                functions.OnDrawingMenuGroupClosed -= OnDrawingMenuGroupClosed;
                functions.OnAttentionPing -= OnAttentionPing;
                functions.OnCaptureImageEvent -= OnCaptureImage;
            }
        }

        protected virtual void OnRoomReady()
        {
        }

        protected virtual void OnLeftRoom()
        {
        }

        protected virtual void OnDrawingMenuGroupClosed(WristMenuGroup menu)
        {
        }

        protected virtual Transform GetVRCameraTransform()
        {
            return Camera.main.transform;
        }

        /// <summary>
        /// By default a pen put away shrinks back to the button it came from.
        /// </summary>
        protected virtual void OnSpawnedPen(GameObject penObject, WristButton button, BaseEventData data)
        {
            PaintBrushBase brush = penObject.GetComponent<PaintBrushBase>();
            if (brush != null)
            {
                brush.LerpBackToPosition = button.transform;
            }
        }

        protected virtual void OnSpawnedEraser(GameObject eraserObject, WristButton button, BaseEventData data)
        {
        }

        /// <summary>
        /// Places a new browser in front of the user.
        /// </summary>
        public void SpawnBrowser(SpawnBrowserType type)
        {
            GameObject browser = Instantiate(_browserFramePrefab);
            WorldspacePlacer.SetValidUIWorldspacePosition(browser, _browserPlacementMask);
        }

        /// <summary>
        /// Spawns a floor beacon for everyone in the room; this client's copy follows the user until
        /// its animation has played, then goes for everyone.
        /// </summary>
        private void OnAttentionPing()
        {
            ObjectSpawner.Instance.SpawnObjectWithLocalReference(_attentionPingPrefabResourceString,
                ping => ping.GetComponent<AttentionPingController>().RunLocalBehaviour(PhotonNetwork.Destroy));
        }

        private void OnCaptureImage(WristButton button)
        {
            _imageCaptureUploader.ShowLoading();
            StartCoroutine(CaptureImage());
        }

        /// <summary>
        /// Once the frame is rendered, the main camera renders the user's view again into a texture
        /// of its own size; with no camera there is no picture and the no-image popup shows.
        /// </summary>
        private IEnumerator CaptureImage()
        {
            yield return new WaitForEndOfFrame();
            Camera camera = Camera.main;
            if (camera == null)
            {
                _imageCaptureUploader.ShowNoImagePopup(_imageCaptureUploader.Hide);
                yield break;
            }
            RenderTexture renderTexture = new RenderTexture(camera.pixelWidth, camera.pixelHeight, 24);
            RenderTexture cameraTarget = camera.targetTexture;
            camera.targetTexture = renderTexture;
            camera.Render();
            camera.targetTexture = cameraTarget;
            RenderTexture.active = renderTexture;
            Texture2D picture = new Texture2D(renderTexture.width, renderTexture.height);
            picture.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0);
            picture.Apply();
            RenderTexture.active = null;
            Destroy(renderTexture);
            _imageCaptureUploader.Show(string.Empty, picture);
        }

        /// <summary>
        /// Saves the picture as new PNG content named after its title, with the tags the panel chose.
        /// </summary>
        private void OnUploadCapturedImage(Texture2D picture, string title, List<string> tags)
        {
            _imageCaptureUploader.ShowLoading();
            _commonSetup.ContentSystemManager.ContentSaver.SaveNewContent(picture.EncodeToPNG(), null, null, title + ".png",
                new List<string>(tags), new List<string>(),
                file => _imageCaptureUploader.ShowFileUploadedPopup(_imageCaptureUploader.Hide),
                error => _imageCaptureUploader.ShowErrorPopup(), null, new CustomMetaData { Title = title });
        }

        /// <summary>
        /// The button's position among its siblings picks the colour from the tool manager.
        /// </summary>
        private void OnPenColorGrabbed(WristButton button, BaseEventData data, int colorIndex)
        {
            GameObject pen = ToolManager.StaticReference.SpawnDrawingPen();
            PaintBrushBase brush = pen.GetComponent<PaintBrushBase>();
            var colors = ToolManager.StaticReference.PenColors;
            if (brush != null && colorIndex >= 0 && colorIndex < colors.Count)
            {
                brush.DrawingColor = colors[colorIndex];
            }
            OnSpawnedPen(pen, button, data);
        }

        private void OnEraserGrabbed(WristButton button, BaseEventData data)
        {
            OnSpawnedEraser(ToolManager.StaticReference.SpawnEraser(), button, data);
        }
    }
}
