/*
 * Drives a VR player's head and hand objects. Start hands the three transforms to TransformsReady
 * listeners, UpdateTransformValues writes received world poses onto them, and GetTransformValues
 * reads them back into a TransformPackage. Each frame, if an XR display subsystem is running, the
 * local player's headset presence is polled and changes are raised through
 * OnHeadsetEquippedChanged. Without a running display, the fake right hand's pose is copied onto
 * an inactive right hand. IsLocalPlayer starts false, turns true only when
 * ControllerPointerDisplayUpdated receives a local networked player, and nothing shown turns it
 * back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR;

namespace BelvoTo.Multiplayer.PlayerHandling.Implementations
{
    public class VRPlayerAvatar : MonoBehaviour, IPlayerAvatar
    {
        /// <summary>
        /// Last reported headset presence; because it starts false, the first announced change is
        /// to true.
        /// </summary>
        bool _headsetIsOn;
        public Transform FollowHead;

        [SerializeField] private Text _usernameText;
        /// <summary>
        /// Raised from Start with head, left hand and right hand in that order; subscribers added
        /// after Start are not called unless Start runs again.
        /// </summary>
        public event UnityAction<Transform, Transform, Transform> TransformsReady;
        public Text UserNameLabel => _usernameText;
        public string UserName { get; private set; }

        float _scaleFactor = 1f;

        /// <summary>
        /// Right hand substitute: Update copies its pose onto the real right hand while that hand
        /// is inactive, and GetTransformValues sends it in that hand's place.
        /// </summary>
        [SerializeField] private GameObject _fakeRightHand;

        [SerializeField] private GameObject _head;
        [SerializeField] private GameObject _leftHand;
        [SerializeField] private GameObject _rightHand;

        public GameObject FakeRightHand => _fakeRightHand;

        public GameObject HeadTrackerObject => _head;
        public GameObject LeftHandTrackerObject => _leftHand;
        public GameObject RightHandTrackerObject => _rightHand;
        public bool IsLocalPlayer { get; private set; }

        public GameObject CurrentInstantiatedAvatarModel { get; private set; }

        #region Local Avatar Tracking

        public event Action<GameObject> OnAvatarModelSet;

        #endregion

        void Awake()
        {}

        public void Start()
        {
            // Head and both hands must be assigned, since all three are dereferenced here.
            TransformsReady?.Invoke(_head.transform, _leftHand.transform, _rightHand.transform);
        }

        void Update()
        {
            if (IsXRDevicePresent())
                CheckHeadsetState();
            else
            {
                // Only with no running XR display and an inactive real right hand does that hand
                // follow the fake one. A hand hidden by SetTranformation therefore still tracks it
                // while hidden.
                if (_fakeRightHand != null && _rightHand.activeInHierarchy == false)
                {
                    _rightHand.transform.position = _fakeRightHand.transform.position;
                    _rightHand.transform.rotation = _fakeRightHand.transform.rotation;
                }
            }
        }
        
        /// <summary>
        /// Remote avatars return at once. For the local one, presence is read from the head-mounted
        /// devices, and the event fires only when the result differs from the stored value.
        /// </summary>
        void CheckHeadsetState()
        {
            if (IsLocalPlayer == false)
                return;

            bool headSetCurrentlyOn = false;

            List<InputDevice> devices = new List<InputDevice>();
            InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.HeadMounted, devices);

            foreach (var device in devices)
            {
                // Each call assigns the out variable, so the last head-mounted device in the list
                // decides the result; with no devices it stays false.
                device.TryGetFeatureValue(CommonUsages.userPresence, out headSetCurrentlyOn);
            }

            if (headSetCurrentlyOn != _headsetIsOn)
            {
                _headsetIsOn = headSetCurrentlyOn;
                OnHeadsetEquippedChanged?.Invoke(_headsetIsOn);
            }
        }

        public event Action<bool> OnHeadsetEquippedChanged;

        /// <summary>
        /// Incoming positions are applied as world positions without scaling. Each part is handled
        /// on its own, so a zero left-hand position hides only that hand.
        /// </summary>
        public void UpdateTransformValues(TransformPackage newTransformValues)
        {
            SetTranformation(_head.transform, newTransformValues.HeadPosition, newTransformValues.HeadRotation);
            SetTranformation(_leftHand.transform, newTransformValues.LeftHandPosition, newTransformValues.LeftHandRotation);
            SetTranformation(_rightHand.transform, newTransformValues.RightHandPosition, newTransformValues.RightHandRotation);
        }

        /// <summary>
        /// Origin or NaN positions count as untracked and hide the object, which keeps its last
        /// pose.
        /// </summary>
        private void SetTranformation(Transform oTransform, Vector3 position, Quaternion rotation)
        {
            // check for invalid transform data
            if (position != Vector3.zero && !float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z))
            {
                oTransform.position = position;
                oTransform.rotation = rotation;
                oTransform.gameObject.SetActive(true);
            }
            else
            {
                oTransform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Starts from CreateNew, so unreported parts stay at zero with identity rotation. Hands
        /// count only while active in the hierarchy, and an inactive right hand falls back to the
        /// fake right hand's pose.
        /// </summary>
        public TransformPackage GetTransformValues()
        {
            TransformPackage package = TransformPackage.CreateNew();

            if (_head != null)
            {
                package.HeadPosition = _head.transform.position;
                package.HeadRotation = _head.transform.rotation;
            }

            if (_leftHand != null && _leftHand.activeInHierarchy)
            {
                package.LeftHandPosition = _leftHand.transform.position;
                package.LeftHandRotation = _leftHand.transform.rotation;
            }

            if (_rightHand != null && _rightHand.activeInHierarchy)
            {
                package.RightHandPosition = _rightHand.transform.position;
                package.RightHandRotation = _rightHand.transform.rotation;
            }
            else if (_fakeRightHand != null)
            {
                package.RightHandPosition = _fakeRightHand.transform.position;
                package.RightHandRotation = _fakeRightHand.transform.rotation;
            }

            return package;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public void SetPlayerName(string playerName)
        {
            UserName = playerName;
            SetDisplayedName(UserName);
        }

        /// <summary>
        /// Changes only the label, leaving UserName as set by SetPlayerName.
        /// </summary>
        public void SetDisplayedName(string newDisplay)
        {
            if (_usernameText != null)
                _usernameText.text = newDisplay;
        }

        public void SetNewAvatarModel(GameObject model)
        {
            // Delete old local avatar model
            if (CurrentInstantiatedAvatarModel != null)
                Destroy(CurrentInstantiatedAvatarModel);

            model.transform.SetParent(transform, false);
            CurrentInstantiatedAvatarModel = model;
            OnAvatarModelSet?.Invoke(model);
        }

        public void SetColor(Color color) {}

        /// <summary>
        /// Only flags the local player; the pointer arguments are ignored, and a later call with a
        /// remote or null player leaves IsLocalPlayer true.
        /// </summary>
        public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
        {
            if (networkedPlayer != null && networkedPlayer.IsLocal)
                IsLocalPlayer = true;
        }

        /// <summary>
        /// True as soon as any XR display subsystem instance reports running; false when there are
        /// none.
        /// </summary>
        private static bool IsXRDevicePresent()
        {
            var xrDisplaySubsystems = new List<UnityEngine.XR.XRDisplaySubsystem>();
            SubsystemManager.GetInstances(xrDisplaySubsystems);
            foreach (var xrDisplay in xrDisplaySubsystems)
            {
                if (xrDisplay.running)
                    return true;
            }

            return false;
        }
    }
}
