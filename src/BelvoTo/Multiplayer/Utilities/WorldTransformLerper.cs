/*
 * Syncs one transform's world position, rotation and local scale over Photon and smooths them on
 * non-owning clients. The owner writes the current values in OnPhotonSerializeView. Receivers
 * store them as the target, record the pose currently shown as the start, and Update blends
 * between the two using the lerp calculator's scalar. Scale is always sent but is applied only
 * when TransferScale is set.
 */
using Photon.Pun;
using UnityEngine;

namespace BelvoTo.Multiplayer.Utilities
{
    [RequireComponent(typeof(PhotonView))]
    public class WorldTransformLerper : MonoBehaviourPun, IPunObservable
    {
        public enum InterpolationType
        {
            None,
            Positions,
            Rotations,
            Both
        }

        public InterpolationType Interpolation = InterpolationType.Both;

        [Tooltip("Optional: If no transform is set the transform of \"this\" gameobject will be used.")]
        [SerializeField]
        private Transform _transformToUpdate;

        private Vector3 _latestCorrectPos;
        private Vector3 _onUpdatePos;
        private Quaternion _onUpdateRot;
        private Quaternion _latestCorrectRot;

        public bool TransferScale;
        private Vector3 _latestCorrectScale;
        private Vector3 _onUpdateScale;

        private LerpCalculator _lerpCalculator;

        /// <summary>
        /// Editor-only check: if this component is not in the view's observed list,
        /// OnPhotonSerializeView is never called and nothing syncs.
        /// </summary>
        void OnValidate() {
            if (photonView == null) return;
            if (photonView.ObservedComponents == null) return;

            bool found = false;
            foreach (var item in photonView.ObservedComponents) {
                if (item == this) {
                    found = true;
                    break;
                }
            }

            if (!found) {
                Debug.LogWarning(GetType().Name + " on " + gameObject.name + " is not set as an Observed Component on PhotonView and will not work!", this);
            }
        }

        void Awake() {
            if (_transformToUpdate == null) {
                _transformToUpdate = transform;
            }

            _lerpCalculator = new LerpCalculator();

            _latestCorrectPos = _transformToUpdate.position;
            _latestCorrectRot = _transformToUpdate.rotation;
            _latestCorrectScale = _transformToUpdate.localScale;

            _onUpdatePos = _transformToUpdate.position;
            _onUpdateRot = _transformToUpdate.rotation;
            _onUpdateScale = _transformToUpdate.localScale;
        }

        void Update() {
            // The owner keeps both start and target equal to its own transform, so if it stops
            // being the owner the blend starts from where the object is rather than from an old
            // pose.
            if (photonView.IsMine) {
                _latestCorrectPos = _transformToUpdate.position;
                _latestCorrectRot = _transformToUpdate.rotation;
                _latestCorrectScale = _transformToUpdate.localScale;

                _onUpdatePos = _transformToUpdate.position;
                _onUpdateRot = _transformToUpdate.rotation;
                _onUpdateScale = _transformToUpdate.localScale;
                return;
            }

            // Modes that do not interpolate a channel snap that channel straight to the target.
            var t = _lerpCalculator.GetScalar();

            if (Interpolation == InterpolationType.Positions || Interpolation == InterpolationType.Both) {
                _transformToUpdate.position = Vector3.Lerp(_onUpdatePos, _latestCorrectPos, t);
            }
            else {
                _transformToUpdate.position = _latestCorrectPos;
            }
            if (Interpolation == InterpolationType.Rotations || Interpolation == InterpolationType.Both) {
                _transformToUpdate.rotation = Quaternion.Lerp(_onUpdateRot, _latestCorrectRot, t);
            }
            else {
                _transformToUpdate.rotation = _latestCorrectRot;
            }

            // Without TransferScale the local scale is left untouched, even though it is received.
            if (TransferScale) {
                _transformToUpdate.localScale = Vector3.Lerp(_onUpdateScale, _latestCorrectScale, t);
            }
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
            if (stream.IsWriting) {
                var position = _transformToUpdate.position;
                var rotation = _transformToUpdate.rotation;
                var scale = _transformToUpdate.localScale;
                // The read branch must use the same order: position, rotation, scale.
                stream.Serialize(ref position);
                stream.Serialize(ref rotation);
                stream.Serialize(ref scale);
            }
            else {
                var position = Vector3.zero;
                var rotation = Quaternion.identity;
                var scale = Vector3.zero;
                stream.Serialize(ref position);
                stream.Serialize(ref rotation);
                stream.Serialize(ref scale);

                _latestCorrectPos = position;
                _latestCorrectRot = rotation;
                _latestCorrectScale = scale;

                // Blends from what is shown now rather than from the previous target, so a packet
                // arriving mid-blend does not cause a jump.
                _onUpdatePos = _transformToUpdate.position;
                _onUpdateRot = _transformToUpdate.rotation;
                _onUpdateScale = _transformToUpdate.localScale;
            }

            // Runs on both sides; on the owner it restarts a timer whose scalar Update never uses.
            _lerpCalculator.UpdateInterval();
        }
    }
}
