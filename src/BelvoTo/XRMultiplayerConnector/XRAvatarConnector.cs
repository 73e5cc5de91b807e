/*
 * Drives the locally spawned avatar from the XR rig's head and controller transforms. OnEnable
 * fills the three cached transforms from the device manager's currently active devices, then
 * follows its appear and disappear events to set or clear the matching field. Start subscribes to
 * the local-avatar-spawned message and, once the platform state has been awaited, to its
 * sub-state. When an avatar arrives, its DecoupledAvatar component becomes the tracker, gets a
 * pose provider chosen by platform and has its hand data reset. From then on Update hands the
 * current transforms to the tracker every frame.
 */
using System.Collections.Generic;
using MessageSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

namespace BelvoTo.XRMultiplayerConnector
{
    /// <summary>
    /// Connects the Avatar to XR tracking mechanism.
    /// </summary>
    public class XRAvatarConnector : MonoBehaviour
    {
        private MessageObserverHandler _messageHandler;
        private DecoupledAvatar _tracker;
        private BaseXRDeviceManager _deviceManager;
        /// <summary>
        /// Fetches the singleton on first access and caches it. OnDisable reads the field directly,
        /// so it only unsubscribes when this property has been used, which OnEnable does.
        /// </summary>
        private BaseXRDeviceManager DeviceManager
        {
            get
            {
                if (_deviceManager == null)
                {
                    _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;
                    return _deviceManager;
                }
                return _deviceManager;
            }
        }

        private Transform _leftControllerTransform;
        private Transform _rightControllerTransform;
        private Transform _headTransform;
        private PlatformState _platformState;

        /// <summary>
        /// The message subscription is made at once, but the sub-state subscription waits for the
        /// awaited state, because it needs _platformState.PlatformSubState.
        /// </summary>
        private async void Start()
        {
            _messageHandler = MessageManager.SubscribeToMessage(MessageID.LocalAvatarSpawned, OnLocalAvatarSpawned);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            SynergyStateManager.Subscribe<XRAvatarConnector>(this, OnPlatformSubStateChanged, _platformState.PlatformSubState);
        }

        private void OnDestroy()
        {
            MessageManager.UnsubscribeFromMessage(MessageID.LocalAvatarSpawned, _messageHandler);
        }

        private void OnEnable()
        {
            // Replays devices that are already active before listening for events, so transforms
            // are filled even for devices that appeared before this component was enabled.
            foreach (KeyValuePair<BaseXRDeviceManager.XRDeviceType, Transform> pair in DeviceManager.ActiveDevices)
            {
                OnDeviceAdded(pair.Value, pair.Key);
            }

            DeviceManager.DeviceAppeared += OnDeviceAdded;
            DeviceManager.DeviceDisappeared += OnDeviceRemoved;
        }

        private void OnDisable()
        {
            // Clears the state-manager subscriptions made in Start.
            SynergyStateManager.ClearAllSubscriptions<XRAvatarConnector>(this);
            if (_deviceManager != null)
            {
                _deviceManager.DeviceAppeared -= OnDeviceAdded;
                _deviceManager.DeviceDisappeared -= OnDeviceRemoved;
            }
        }

        private void Update()
        {
            if (_tracker == null)
            {
                return;
            }

            // Pushes the latest transforms every frame. Any device that is currently absent is
            // passed as null.
            _tracker.SetPositions(_headTransform, _leftControllerTransform, _rightControllerTransform);
        }

        private void OnDeviceAdded(Transform deviceTransform, BaseXRDeviceManager.XRDeviceType deviceType)
        {
            Debug.Log("Avatar Connect for device " + deviceType);
            // Device types other than HMD and the two controllers are ignored. A later device of
            // the same type replaces the stored transform.
            switch (deviceType)
            {
                case BaseXRDeviceManager.XRDeviceType.HMD:
                    _headTransform = deviceTransform;
                    break;
                case BaseXRDeviceManager.XRDeviceType.ControllerLeft:
                    _leftControllerTransform = deviceTransform;
                    break;
                case BaseXRDeviceManager.XRDeviceType.ControllerRight:
                    _rightControllerTransform = deviceTransform;
                    break;
            }
        }

        private void OnDeviceRemoved(BaseXRDeviceManager.XRDeviceType deviceType)
        {
            Debug.Log("Avatar Disconnect for device " + deviceType);
            // Once its field is cleared, Update passes null for that device until the device
            // appears again.
            switch (deviceType)
            {
                case BaseXRDeviceManager.XRDeviceType.HMD:
                    _headTransform = null;
                    break;
                case BaseXRDeviceManager.XRDeviceType.ControllerLeft:
                    _leftControllerTransform = null;
                    break;
                case BaseXRDeviceManager.XRDeviceType.ControllerRight:
                    _rightControllerTransform = null;
                    break;
            }
        }

            /// <summary>
            /// Handle a new avatar spawning. Find tracker, send tracking references.
            /// </summary>
            private void OnLocalAvatarSpawned(MessageID messageID, object messageObject)
            {
                // The payload is expected to be the avatar GameObject. A null payload or one of
                // another type logs an error and leaves any previous tracker in place.
                GameObject avatarObject = messageObject as GameObject;
                if (avatarObject == null)
                {
                    Debug.LogError("Failed to get new avatar.");
                    return;
                }

                // _tracker is overwritten even when the component is missing. A failed lookup
                // therefore sets it to null and stops Update from driving the previous avatar.
                _tracker = avatarObject.GetComponent<DecoupledAvatar>();
                if (_tracker != null)
                {
                    UpdateAvatarPoseProvider();
                    ResetTrackerReferences();
                }
                else
                {
                    Debug.LogError("Did not find expected DecoupledAvatar component on Avatar.");
                }
            }

            private void OnPlatformSubStateChanged()
            {
                UpdateAvatarPoseProvider();
            }
        
            /// <summary>
            /// Update the pose provider to match the specific hardware platform.
            /// </summary>
            private void UpdateAvatarPoseProvider()
            {
                if (_tracker == null)
                {
                    return;
                }

                // For example, iOS in the AR sub-state gets the tablet provider, while iOS in any
                // other sub-state, or any non-iOS platform, gets the standard one. A new provider
                // is created on each spawn and on each sub-state change.
                if (_platformState.IsIOS && _platformState.PlatformSubState.Value == PlatformState.SubState.AR)
                {
                    _tracker.PoseProvider = new TabletAvatarPoseProvider();
                }
                else
                {
                    _tracker.PoseProvider = new StandardAvatarPoseProvider();
                }
            }
            
            private void ResetTrackerReferences()
            {
                // Anchors the avatar's tracking to the device manager's base transform before the
                // hand data is reset.
                _tracker.SetTrackingReferences(DeviceManager.GetBaseTransform());
                // Ensure that avatar hand positions are zeroed until set using known positions
                _tracker.SetLeftHand(Vector3.zero, Quaternion.identity);
                _tracker.SetLeftValid(false);
                _tracker.SetRightHand(Vector3.zero, Quaternion.identity);
                _tracker.SetRightValid(false);
            }
        

    }
}
