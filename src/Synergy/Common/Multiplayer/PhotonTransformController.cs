/*
 * Syncs a transform over Photon in coordinates relative to the active content space, so that
 * clients whose content spaces sit in different world places still agree on where the object is.
 * OnPhotonSerializeView writes or reads a leading bool, then position, rotation, scale and holder
 * id through one control per channel. On clients that do not own the view, Update converts the
 * current pose into content-space terms, passes it to those controls, and applies what they
 * return, but only after at least one packet has arrived. The first packet read after enabling, or
 * any packet read while the viewer is nested, snaps the transform directly.
 */
using Photon.Pun;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Controller for PhotonViews that are transform synced.
    /// </summary>
    [RequireComponent(typeof(PhotonView))]
    public class PhotonTransformController : MonoBehaviour, IPunObservable
    {
        #region Private & Protected Var(s)

        /// <summary>
        /// When set, a viewer nested under another CommonViewerRoot stops sending poses and skips
        /// the Update smoothing path.
        /// </summary>
        [SerializeField]
        private bool _disableNetworkIfViewerIsChild;

        /// <summary>
        /// Recomputed each frame only while _disableNetworkIfViewerIsChild is on; otherwise it
        /// stays false.
        /// </summary>
        private bool _viewerIsChild;

        [SerializeField]
        private PhotonTransformViewPositionModel _positionModel = new PhotonTransformViewPositionModel();

        [SerializeField]
        private PhotonTransformViewRotationModel _rotationModel = new PhotonTransformViewRotationModel();

        [SerializeField]
        private PhotonTransformViewScaleModel _scaleModel = new PhotonTransformViewScaleModel();

        [SerializeField]
        private PhotonTransformViewHolderClientIDModel _holderClientID = new PhotonTransformViewHolderClientIDModel();

        private PhotonView _photonView;

        private PhotonTransformViewPositionControl _positionControl;

        private PhotonTransformViewRotationControl _rotationControl;

        private PhotonTransformViewScaleControl _scaleControl;

        private PhotonTransformViewHolderClientIDControl _holderClientIDControl;

        /// <summary>
        /// Set when a packet is read; until then Update leaves the transform where it is.
        /// </summary>
        private bool _receivedNetworkUpdate = false;

        /// <summary>
        /// When true, the next packet read is applied directly to the transform. Update also sets
        /// it every frame while the viewer is nested, so each packet snaps the transform in that
        /// state.
        /// </summary>
        private bool _firstTake = false;

        /// <summary>
        /// Cleared for environment viewers; no code here sets it back to true.
        /// </summary>
        private bool _doSync = true;

        #endregion Private & Protected Var(s)

        #region Public Properties

        public PhotonTransformViewHolderClientIDControl HolderClientIDControl
        {
            get { return _holderClientIDControl; }
        }

        private CommonViewerRoot _viewerRoot;

        [SerializeField]
        private Transform _controlledTransform;

        public Transform ControlledTransform
        {
            get { return _controlledTransform; }
            set { _controlledTransform = value; }
        }

        #endregion Public Properties

        #region Unity Methods

        private void Awake()
        {
            _photonView = GetComponent<PhotonView>();

            // Falls back to this object's own transform when none is assigned in the Inspector.
            if(_controlledTransform == null)
            {
                _controlledTransform = transform;
            }

            // The Inspector-set models decide which channels each control syncs.
            _positionControl = new PhotonTransformViewPositionControl(_positionModel);
            _rotationControl = new PhotonTransformViewRotationControl(_rotationModel);
            _scaleControl = new PhotonTransformViewScaleControl(_scaleModel);
            _holderClientIDControl = new PhotonTransformViewHolderClientIDControl(_holderClientID);
            
            _viewerRoot = GetComponent<CommonViewerRoot>();
        }

        void OnEnable()
        {
            _firstTake = true;
        }

        private void Update()
        {
            if (_viewerRoot != null)
            {
                // Environment viewers stop syncing and disable this component, so Update stops
                // running and any later write sends only a false flag.
                if (_viewerRoot.IsEnvironmentViewer)
                {
                    this._doSync = false;
                    this.enabled = false;
                }
                else if (_disableNetworkIfViewerIsChild)
                {
                    _viewerIsChild = _viewerRoot.transform.parent != null &&
                        _viewerRoot.transform.parent.GetComponentInParent<CommonViewerRoot>() != null;

                    if (_viewerIsChild)
                    {
                        _firstTake = true;
                    }
                }
            }

            // The owner is the source of the pose, so only remote copies are moved. A missing
            // active content space also stops this, because poses are stored relative to it.
            if (_photonView == null || _photonView.IsMine || !PhotonNetwork.IsConnected ||
                MonoSingleton<ContentSpaceManager>.Instance == null ||
                MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace == null ||
                _viewerIsChild || _controlledTransform == null) return;

            if (_doSync)
            {
                UpdatePosition();
                UpdateRotation();
                UpdateScale();
            }
        }

        #endregion Unity Methods

        #region Public Methods

        public void SetSynchronizedValues(Vector3 speed, float turnSpeed)
        {
            _positionControl.SetSynchronizedValues(speed, turnSpeed);
        }

        /// <summary>
        /// Client to client serialization. Used when sending or receiving object's transform data.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // The leading bool tells readers whether a pose follows. When it is false, both sides
            // return before the channel controls run, so no further values are written or read.
            if (stream.IsWriting)
            {
                if (_viewerIsChild || !_doSync || _controlledTransform == null)
                {
                    stream.SendNext(false);
                    return;
                }

                stream.SendNext(true);
            }
            else if (!(bool)stream.ReceiveNext()) return;
            
            // Both writer and reader reach this point. If no content space is active, any
            // ContentSpace in the scene is used instead.
            ContentSpace contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;

            if (contentSpace == null)
            {
                contentSpace = FindObjectOfType<ContentSpace>();
            }

            Vector3 position = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            Vector3 scale = Vector3.one;

            Transform contentSpaceTransform = null;

            // Example: with the content space at world (10,0,0) and unrotated, a transform at
            // (12,1,0) is sent as (2,1,0). A receiver whose content space sits at (0,0,5) then
            // places it at (2,1,5).
            if (_controlledTransform != null)
            {
                // With no content space at all, the transform is measured against itself.
                contentSpaceTransform = contentSpace == null ? _controlledTransform : contentSpace.transform;
                position = contentSpaceTransform.InverseTransformPoint(_controlledTransform.position);
                rotation = Quaternion.Inverse(contentSpaceTransform.rotation) * _controlledTransform.rotation;
                scale = _controlledTransform.localScale;
            }

            // Channels are processed in a fixed order, and writer and reader must use the same
            // order to read the same values.
            _positionControl.OnPhotonSerializeView(position, stream, info);
            _rotationControl.OnPhotonSerializeView(rotation, stream, info);
            _scaleControl.OnPhotonSerializeView(scale, stream, info);

            // When writing, the stored holder id is sent. When reading, this argument is ignored
            // and the stored id is replaced by the received one.
            _holderClientIDControl.OnPhotonSerializeView(_holderClientIDControl.GetHolderClientID(), stream, info);

            if (!stream.IsReading) return;

            _receivedNetworkUpdate = true;

            // After the snap, later packets are left for Update to apply.
            if (!_firstTake) return;

            _firstTake = false;

            if (_controlledTransform != null)
            {
                if (_positionModel.SynchronizeEnabled)
                {
                    Vector3 networkPosition = _positionControl.GetNetworkPosition();
                    // contentSpaceTransform is non-null here because it was assigned whenever
                    // _controlledTransform exists.
                    Vector3 convertedPosition = contentSpaceTransform.TransformPoint(networkPosition);
                    _controlledTransform.position = convertedPosition;
                }

                if (_rotationModel.SynchronizeEnabled)
                {
                    Quaternion networkRotation = _rotationControl.GetNetworkRotation();
                    Quaternion convertedRotation = contentSpaceTransform.rotation * networkRotation;
                    _controlledTransform.rotation = convertedRotation;
                }

                if (_scaleModel.SynchronizeEnabled)
                {
                    Vector3 networkScale = _scaleControl.GetNetworkScale();
                    _controlledTransform.localScale = networkScale;
                }
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Update the position of the transform relative to the active content space if synchronize is enabled.
        /// </summary>
        private void UpdatePosition()
        {
            // Update has already checked that the manager and its active content space exist.
            if (!_positionModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;

            ContentSpace contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;

            // The pose is round-tripped through content space: it is converted in, adjusted by the
            // control, then converted back to world space.
            Vector3 convertedPosition = contentSpace.transform.InverseTransformPoint(_controlledTransform.position);
            Vector3 synchronizedPosition = _positionControl.UpdatePosition(convertedPosition);
            _controlledTransform.position = contentSpace.transform.TransformPoint(synchronizedPosition);
        }

        /// <summary>
        /// Update the rotation of the transform relative to the active content space if synchronize is enabled.
        /// </summary>
        private void UpdateRotation()
        {
            if (!_rotationModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;

            ContentSpace contentSpace = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace;

            // Same conversion as the position, done for rotation: strip the content-space
            // rotation, let the control adjust it, then reapply the content-space rotation.
            Quaternion convertedRotation = Quaternion.Inverse(contentSpace.transform.rotation) * _controlledTransform.rotation;
            Quaternion synchronizedRotation = _rotationControl.GetRotation(convertedRotation);
            _controlledTransform.rotation = contentSpace.transform.rotation * synchronizedRotation;
        }

        /// <summary>
        /// Update the scale of the transform if synchronize is enabled.
        /// </summary>
        private void UpdateScale()
        {
            if (!_scaleModel.SynchronizeEnabled || !_receivedNetworkUpdate) return;

            // Scale uses localScale directly and is not converted through the content space.
            Vector3 synchronizedScale = _scaleControl.GetScale(_controlledTransform.localScale);
            _controlledTransform.localScale = synchronizedScale;
        }

        #endregion Private Methods
    }
}
