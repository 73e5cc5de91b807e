/*
 * Makes a networked, draggable marker that follows the pointer and removes itself when its content
 * space unloads. A pointer press requests Photon ownership of the view, applies the highlight
 * material and attaches the object to the pointer. While it is attached, dragging or waiting for
 * ownership, Update moves it to the point where a camera ray through the pointer hits something.
 * Deletion and ownership requests wait in flags until this client owns the view. Every instance is
 * registered in the static SpawnedBeacons list and announced through OnBeaconSpawned.
 */
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;
using Photon.Pun;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;
using Camera = UnityEngine.Camera;
using Color = UnityEngine.Color;

namespace Synergy.Common.Multiplayer {
    /// <summary>
    /// Awake fetches both components with GetComponent and never checks them for null, so this
    /// attribute is what guarantees they exist.
    /// </summary>
    [RequireComponent(typeof(Collider), typeof(PhotonView))]
    public class BeaconController : MonoBehaviour, IMixedRealityPointerHandler, IMixedRealityFocusHandler {
        /// <summary>
        /// These renderers all get _highlightMaterial while highlighted. On unhighlight they all go
        /// back to the material that Start read from the first renderer.
        /// </summary>
        [SerializeField]
        private MeshRenderer[] _highlightRenderers = null;
        [SerializeField]
        private Material _highlightMaterial = null;
        /// <summary>
        /// The mask is inverted in FollowMousePosition, so the drag raycast skips exactly these
        /// layers.
        /// </summary>
        [SerializeField]
        private LayerMask _raycastDragExclusionMask = 0;
        /// <summary>
        /// When set, only the rotation about the vertical axis is changed, and only in frames where
        /// the object is not attached to the pointer.
        /// </summary>
        [SerializeField]
        private bool _alwaysFaceUser = false;
        [Header("Rotation by Camera")]
        [SerializeField]
        private bool _rotateByCameraForward = false;
        /// <summary>
        /// This is the local axis turned to match the camera's forward direction while following
        /// the pointer.
        /// </summary>
        [SerializeField]
        private Axis _cameraRotationAxis = Axis.Forward;
        [Header("Rotation by Hit Normal")]
        [SerializeField]
        private bool _rotateByHitNormal = false;
        /// <summary>
        /// On a raycast hit this axis is aligned with the surface normal. It runs after the camera
        /// rotation, so when both are enabled the normal sets the final rotation.
        /// </summary>
        [SerializeField]
        private Axis _normalRotationAxis = Axis.Forward;

        public enum Axis { Up, Right, Forward }

        /// <summary>
        /// Awake adds to this list and OnDestroy removes from it. Because it is static, it is
        /// shared by every instance.
        /// </summary>
        public static readonly List<GameObject> SpawnedBeacons = new List<GameObject>();
        public static event Action<BeaconController> OnBeaconSpawned = null;

        /// <summary>
        /// Set on pointer down and cleared when the left mouse button is released or on pointer up.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// While true, Update follows the pointer and does nothing else. Only OnPointerUp clears
        /// it.
        /// </summary>
        private bool _isAttached = false;
        private bool _mouseIsOver = false;
        /// <summary>
        /// Keeps Update following the pointer until the view becomes ours, then the flag is
        /// cleared.
        /// </summary>
        private bool _isAwaitingOwnership = false;
        private bool _isAwaitingDestruction = false;

        private Material _defaultHighlightRendererMaterial = null;
        private Collider _collider = null;
        private PhotonView _photonView = null;

        private IMatchMaker _imatchMaker = null;
        private MultiplayerManager _multiplayerManager = null;
        /// <summary>
        /// This is the distance in world units along the camera ray used for iOS AR placement and
        /// by PlaceInFrontOfCamera.
        /// </summary>
        private const float _defaultDistanceToCameraInArMode = 2f;
        private SynergyAppState.PlatformState _platformState = null;

        /// <summary>
        /// Everything before the await runs synchronously. _platformState stays null until the
        /// singleton resolves, and FollowMousePosition checks for that null.
        /// </summary>
        private async void Awake() {
            _collider = GetComponent<Collider>();
            _photonView = GetComponent<PhotonView>();
            _imatchMaker = MatchMakerReference.Implementation;
            _imatchMaker.EventRemotePlayerLeftRoom += IMathchMaker_EventRemotePlayerLeftRoom;
            BeaconController.SpawnedBeacons.Add(this.gameObject);
            BeaconController.OnBeaconSpawned?.Invoke(this);
            if (ContentSpaceManager.SafeInstance != null) {
                ContentSpaceManager.SafeInstance.ContentSpaceUnloaded += ContentSpaceManager_ContentSpaceUnloaded;
            }

            _platformState = await SynergyStateManager.GetSingletonAsync<SynergyAppState.PlatformState>(this);
        }

        /// <summary>
        /// Undoes the subscriptions and the registration made in Awake. It also drops any
        /// state-manager subscriptions held for this instance.
        /// </summary>
        private void OnDestroy() {
            if (ContentSpaceManager.SafeInstance != null) {
                ContentSpaceManager.SafeInstance.ContentSpaceUnloaded -= ContentSpaceManager_ContentSpaceUnloaded;
            }

            if(_imatchMaker != null) {
                _imatchMaker.EventRemotePlayerLeftRoom -= IMathchMaker_EventRemotePlayerLeftRoom;
            }

            BeaconController.SpawnedBeacons.Remove(this.gameObject);
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void Start() {
            if (_highlightRenderers == null || _highlightRenderers.Length == 0) {
                Debug.LogWarning("BeaconController: Missing renderer reference");
                return;
            }

            // Accessing .material gives this renderer's own material, which is kept as the restore
            // material. If the array is empty, the method returns early and this field stays null.
            _defaultHighlightRendererMaterial = _highlightRenderers[0].material;
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData) {
            if (!enabled) {
                return;
            }

            // Pressing the right mouse button during a drag highlights the object.
            if (InputUtil.GetInputState(InputIndex.Mouse_Right) == TouchPhase.Began) {
                HighlightBeacon();
            }
        }

        public void OnFocusEnter(FocusEventData eventData) {
            _mouseIsOver = true;
        }

        public void OnFocusExit(FocusEventData eventData) {
            _mouseIsOver = false;
        }

        /// <summary>
        /// The ownership request is not waited for. Highlighting and attaching happen at once,
        /// whether or not the transfer has finished.
        /// </summary>
        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            if (_photonView.Owner != PhotonNetwork.LocalPlayer)
            {
                _photonView.RequestOwnership();
            }
            
            HighlightBeacon();
            _isDragging = true;
            AttachToMouse();
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData) {
            if(!enabled) {
                return;
            }

            // OnPointerDown always attaches, so a pointer up after it ends both the attachment and
            // the drag.
            if(_isAttached) {
                _isAttached = false;
                _isDragging = false;
            }
        }

        private void Update() {
            // Deletion waits until this client owns the view. It is attempted on every frame in
            // which both flags hold.
            if(_photonView.IsMine && _isAwaitingDestruction && _multiplayerManager != null) {
                _multiplayerManager.DeleteObject(this.gameObject);
            }

            if(_photonView.IsMine && _isAwaitingOwnership) {
                _isAwaitingOwnership = false;
            }

            // When attached, the object follows the pointer and skips facing, unhighlighting and
            // the drag checks below.
            if(_isAttached) {
                FollowMousePosition();
                return;
            }

            FaceUser();

            // A left click while the pointer is not focused on this object removes the highlight.
            if(!_mouseIsOver && InputUtil.GetInputState(InputIndex.Mouse_Left) == TouchPhase.Began) {
                UnhighlightBeacon();
            }

            // The code below runs only while dragging or waiting for ownership.
            if (!_isDragging && !_isAwaitingOwnership) {
                return;
            }

            // The release ends the drag, but the object still follows the pointer once more in
            // this frame.
            if (InputUtil.GetInputState(InputIndex.Mouse_Left) == TouchPhase.Ended ) {
                _isDragging = false;
            }

            FollowMousePosition();
        }

        /// <summary>
        /// If this client already owns the view, the next Update deletes the object. Otherwise
        /// deletion waits until ownership arrives.
        /// </summary>
        public void MarkForDestruction(MultiplayerManager multiplayerManager) {
            _multiplayerManager = multiplayerManager;
            _isAwaitingDestruction = true;
        }

        /// <summary>
        /// Setting the flag makes Update keep following the pointer until the transfer completes.
        /// </summary>
        public void RequestOwnership() {
            _isAwaitingOwnership = true;
            _photonView.RequestOwnership();
        }

        public void AttachToMouse() {
            _isAttached = true;
        }

        public Collider GetBeaconCollider() {
            if(_collider != null) {
                return _collider;
            }

            return null;
        }

        /// <summary>
        /// The camera rotation is applied first, then a ray is cast up to 50 units from the main
        /// camera through the pointer position. On a miss the position is kept unless the platform
        /// is iOS in the AR sub-state.
        /// </summary>
        private void FollowMousePosition() {
            RotationByCamera();

            Ray ray = Camera.main.ScreenPointToRay(InputUtil.GetInputPosition());
            if (Physics.Raycast(ray, out RaycastHit hit, 50f, ~_raycastDragExclusionMask)) {
                transform.position = hit.point;
                RotationByNormal(hit.normal);
            }
            else //Nothing was hit by the raycast!
            {
                //Special placement for IOS devices:
                if (_platformState != null){
                    if ((bool)_platformState.IsIOS && 
                         _platformState.PlatformSubState.Value == SynergyAppState.PlatformState.SubState.AR)
                    {
                        // The object is placed 2 units along the pointer ray.
                        transform.position = ray.origin + (ray.direction * _defaultDistanceToCameraInArMode);
                    }
                }
            }
        }

        /// <summary>
        /// The ray passes through the screen centre, for example (960, 540) on a 1920×1080 screen.
        /// The object is then placed 2 units along it.
        /// </summary>
        public void PlaceInFrontOfCamera() {
            Ray ray = Camera.main.ScreenPointToRay(new Vector2(Screen.width / 2f, Screen.height / 2f));
            transform.position = ray.origin + (ray.direction * _defaultDistanceToCameraInArMode);
        }
        private void FaceUser() {
            if(!_alwaysFaceUser) {
                return;
            }

            Vector3 beaconPosition = transform.position;
            var cam = Camera.main;
            Vector3 cameraPosition = cam.transform.position;

            // Flattening both heights limits the rotation to yaw, so the object never tilts toward
            // the camera.
            beaconPosition.y = 0f;
            cameraPosition.y = 0f;

            // The direction runs from the camera to the object, so the object's forward axis
            // points away from the viewer.
            Quaternion toCam = Quaternion.LookRotation(beaconPosition - cameraPosition, Vector3.up);
            transform.rotation = toCam;
        }

        private void RotationByCamera() {
            if(!_rotateByCameraForward) {
                return;
            }

            // Assigning one axis rotates the whole transform, and the other two axes follow.
            switch(_cameraRotationAxis) {
                case Axis.Up:
                    transform.up = Camera.main.transform.forward;
                    break;

                case Axis.Right:
                    transform.right = Camera.main.transform.forward;
                    break;

                case Axis.Forward:
                    transform.forward = Camera.main.transform.forward;
                    break;
            }
        }

        private void RotationByNormal(Vector3 normal) {
            if(!_rotateByHitNormal) {
                return;
            }

            switch(_normalRotationAxis) {
                case Axis.Up:
                    transform.up = normal;
                    break;

                case Axis.Right:
                    transform.right = normal;
                    break;

                case Axis.Forward:
                    transform.forward = normal;
                    break;
            }
        }

        private void HighlightBeacon() {
            if (_highlightRenderers == null) {
                return;
            }

            for(int i = 0; i < _highlightRenderers.Length; i += 1) {
                _highlightRenderers[i].material = _highlightMaterial;
            }
        }

        private void UnhighlightBeacon() {
            if (_highlightRenderers == null) {
                return;
            }

            for(int i = 0; i < _highlightRenderers.Length; i += 1) {
                _highlightRenderers[i].material = _defaultHighlightRendererMaterial;
            }
        }

        /// <summary>
        /// Any content space unload destroys only this local copy, with no network call.
        /// </summary>
        private void ContentSpaceManager_ContentSpaceUnloaded(ContentSpace contentSpace) {
            Destroy(gameObject);
        }

        private void IMathchMaker_EventRemotePlayerLeftRoom(string id, string displayName) {
            // Only the master client acts, and only on beacons left with no owner. If the network
            // destroy throws, the error is logged and the object is destroyed locally instead.
            if(PhotonNetwork.IsMasterClient && _photonView.Owner == null) {
                try {
                    PhotonNetwork.Destroy(gameObject);
                }
                catch(Exception ex) {
                    Debug.LogError($"{nameof(BeaconController)}: Exception trying to self destroy photon object'{gameObject.name}': {ex.Message}");
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// This empty handler exists only because the interface requires it.
        /// </summary>
        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {}
    }
}
