/*
 * Builds a local player's pose from external head and hand transforms rather than from network
 * updates. SetPositions runs the transforms through PoseProvider, moves the local head object to
 * the head pose, and records the poses in a TransformPackage marked valid. GetTransformValues
 * hands out a copy of that package. Color and the networked player are only stored;
 * UpdateControllerPointer forwards pointer visibility to the player last passed to
 * ControllerPointerDisplayUpdated.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using BelvoTo.Multiplayer.PlayerHandling;
using static UnityEngine.UI.GridLayoutGroup;

namespace BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations
{
    public class DecoupledAvatar : MonoBehaviour, IPlayerAvatar
    {
        /// <summary>
        /// Stored by SetTrackingReferences and returned by GetTrackedAvatar; nothing else shown
        /// reads it.
        /// </summary>
        Transform _trackedAvatar;

        [SerializeField] private GameObject _localHead;

        Color _avatarColor;

        NetworkedPlayer _networkedPlayer;
        public Transform GetTrackedAvatar()
        {
            return _trackedAvatar;
        }

        private async void Awake()
        {
            // A missing head gets an empty "Head" child, so SetHead and HeadTrackerObject have an
            // object after Awake.
            if (_localHead == null)
            {
                _localHead = new GameObject("Head");
                _localHead.transform.SetParent(transform, false);
            }
        }
        void Start()
        {
            // Resets the package, discarding any poses or flags set before Start, although the
            // field initializer already made one.
            _transformValues = TransformPackage.CreateNew();
        }

        public void SetTrackingReferences(Transform trackedAvatar)
        {
            _trackedAvatar = trackedAvatar;
        }

        public void SetPositions(Transform headTransform, Transform leftHandTransform, Transform rightHandTransform)
        {
            // The result depends on the provider: the standard one copies the transforms, while
            // the tablet one derives both hands and the head from the head transform.
            AvatarPose avatarPose = PoseProvider.GetPose(headTransform, leftHandTransform, rightHandTransform);

            // A null pose leaves that part's previous values and valid flag untouched, so a part
            // that drops out keeps its last pose and still reads as valid.
            if (avatarPose.HeadPose != null)
                SetHead(avatarPose.HeadPose.Position, avatarPose.HeadPose.Rotation);

            if (avatarPose.LeftHandPose != null)
                SetLeftHand(avatarPose.LeftHandPose.Position, avatarPose.LeftHandPose.Rotation);

            if (avatarPose.RightHandPose != null)
                SetRightHand(avatarPose.RightHandPose.Position, avatarPose.RightHandPose.Rotation);
        }

        /// <summary>
        /// Only the head moves a scene object; hand poses go into the package alone.
        /// </summary>
        private void SetHead(Vector3 position, Quaternion rotation)
        {
            _localHead.transform.position = position;
            _localHead.transform.rotation = rotation;

            _transformValues.HeadPosition = position;
            _transformValues.HeadRotation = rotation;

            _transformValues.SetValid(TransformPackage.InvalidFlagsEnum.Head, true);
        }

        public void SetLeftHand(Vector3 position, Quaternion rotation)
        {
            _transformValues.LeftHandPosition = position;
            _transformValues.LeftHandRotation = rotation;

            SetLeftValid(true);
        }

        public void SetRightHand(Vector3 position, Quaternion rotation)
        {
            _transformValues.RightHandPosition = position;
            _transformValues.RightHandRotation = rotation;

            SetRightValid(true);
        }

        /// <summary>
        /// Lets a caller mark a hand lost without giving a new pose; the last position stays in the
        /// package with its invalid bit set.
        /// </summary>
        public void SetLeftValid(bool valid)
        {
            _transformValues.SetValid(TransformPackage.InvalidFlagsEnum.LeftHand, valid);
        }

        public void SetRightValid(bool valid)
        {
            _transformValues.SetValid(TransformPackage.InvalidFlagsEnum.RightHand, valid);
        }

        /// <summary>
        /// Logs an error instead of applying anything, since this avatar's pose comes from
        /// SetPositions.
        /// </summary>
        public void UpdateTransformValues(TransformPackage newTransformValues)
        {
            // The decoupled avatar doesn't track itself, we still need to define the interface because our networked / local tracked (dummy) avatars need to implement this
            Debug.LogError("This is a local representation of method, it should never be called.");
        }

        public TransformPackage GetTransformValues()
        {
            // Returns a copy of the struct, so later changes to the field do not affect packages
            // already handed out.
            return _transformValues;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public void SetPlayerName(string name)
        {
            // The decoupled avatar doesn't have a name
        }

        public GameObject CurrentInstantiatedAvatarModel { get; private set; }
        public void SetNewAvatarModel(GameObject model)
        {
            // The decoupled avatar has no instantiated model
        }
        public event Action<GameObject> OnAvatarModelSet;

        public GameObject HeadTrackerObject => _localHead;
        public GameObject LeftHandTrackerObject => null;
        public GameObject RightHandTrackerObject => null;

        public void SetColor(Color color)
        {
            _avatarColor = color;
        }

        public Color GetColor()
        {
            return _avatarColor;
        }

        public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
        {
            _networkedPlayer = networkedPlayer;
        }

        /// <summary>
        /// Needs a non-null player from an earlier ControllerPointerDisplayUpdated call.
        /// </summary>
        public void UpdateControllerPointer(bool right, bool show)
        {
            if (right)
                _networkedPlayer.ShowRightHandPointer = show;
            else
                _networkedPlayer.ShowLeftHandPointer = show;
        }

        TransformPackage _transformValues = TransformPackage.CreateNew();
        /// <summary>
        /// Public so it can be replaced, for example with TabletAvatarPoseProvider; the default
        /// copies the transforms unchanged.
        /// </summary>
        public AvatarPoseProvider PoseProvider = new StandardAvatarPoseProvider();

    }
}
