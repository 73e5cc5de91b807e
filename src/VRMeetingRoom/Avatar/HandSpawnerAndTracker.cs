/*
 * Attaches the local avatar's hands to the VR controller transforms, turns the avatar's body to
 * follow the headset every frame, and shows preview equipment only while the user is in a session.
 * Initialize publishes an AvatarHandState with this object as its callback handler, hooks the
 * avatar settings and color events, and attaches hands for any controllers already present. It
 * then awaits the avatar and session states before it subscribes to session changes. Attaching a
 * hand reparents its tracker object under the controller with serialized offsets and hides the
 * controller's renderer. Cleanup reparents the tracker back under the avatar and shows the
 * renderer again.
 */
using System;
using System.Collections.Generic;
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.SynergyAppState;
using Synergy.SynergyAppState.Avatars;
using Synergy.StateManager;
using UnityEngine;

using BelvoTo.UnityUtil;
using BelvoTo.XRCore;
using BelvoTo.Utilities;

using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace VRMeetingRoom.Avatar {
    public partial class HandSpawnerAndTracker : MonoBehaviour, AvatarHandState.ICallbackHandler {
        /// <summary>
        /// When false, hands are still parented to the controllers and the controller renderers are
        /// still hidden, but the avatar hands are not enabled.
        /// </summary>
        private bool _localHandsAllowed = true;
        [SerializeField]
        private GameObject _avatarHandOwnerPrefab;
        [Header("Male Hands")]
        [SerializeField]
        private Vector3 _handLeftPosOffset;
        [SerializeField]
        private Vector3 _handRightPosOffset;
        [SerializeField]
        private Vector3 _handLeftRotOffset;
        [SerializeField]
        private Vector3 _handRightRotOffset;

        private AvatarSettings _settings;
        /// <summary>
        /// The controller a hand is attached to; a non-null value marks that hand as attached, and
        /// cleanup checks it.
        /// </summary>
        private Transform _leftParentNew;
        private Transform _rightParentNew;

        private SynergyAvatar _avatar;
        public SynergyAvatar avatar => _avatar;
        public bool Initialized { get; private set; }

        private bool _controllerListenerAdded;
        private bool _equipmentVisibleOnSelf;

        private BaseXRDeviceManager _xrDeviceManager;
        private SynergyAvatarManager _avatarManager;

        private AvatarHandState _avatarHandState;
        private AvatarState _avatarState;
        private SynergySessionState _sessionState;

        /// <summary>
        /// Being async void, this returns to the caller at the first await, and Initialized becomes
        /// true only after both states resolve. The guard above therefore does not cover a second
        /// call made while those awaits are pending, and RemoveHands does nothing until then.
        /// </summary>
        public async void Initialize(ReferenceManager referenceManager) {
            if (Initialized) {
                return;
            }

            _avatarManager = referenceManager.AvatarManager;

            _avatarHandState = new AvatarHandState();
            // The callback handler is set before publishing, so anything receiving the state can
            // already call back into this object.
            _avatarHandState.CallbackHandler = this;
            _avatarHandState.Publish(true);

            _xrDeviceManager = BaseXRDeviceManager.Instance;
            _localHandsAllowed = referenceManager.PlatformSpecifics.AllowLocalAvatarHands;
            _equipmentVisibleOnSelf = referenceManager.PlatformSpecifics.EquipmentVisibleOnSelf;
            _settings = CurrentPlayerSettings.Instance.AvatarSettings;
            // This handler is added without removing it first, while the colors handler below is
            // removed and then added. Each call to ActivateHandsForAvailableControllers removes
            // RefreshHands and adds it again.
            _settings.OnSettingsChanged += RefreshHands;
            _settings.OnColorsChanged -= RefreshHandsColors;
            _settings.OnColorsChanged += RefreshHandsColors;

            // GetDevice returns a Transform that is used here as a bool, which through Unity's
            // object conversion is true only when the headset transform exists.
            if (_xrDeviceManager.GetDevice(BaseXRDeviceManager.XRDeviceType.HMD)) {
                OnHeadsetAdded();
            }
            
            // This runs before the awaits, so hands for connected controllers are attached on the
            // first call.
            ActivateHandsForAvailableControllers();

            _avatarState = await SynergyStateManager.GetSingletonAsync<AvatarState>(this);
            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            
            SynergyStateManager.Subscribe(this, OnSessionStateChanged, _sessionState.UserInSessionState);
            CurrentPlayerSettings.Instance.OnAvatarSettingsChanged += OnAvatarSettingsChanged;
            CurrentPlayerSettings.Instance.OnAvatarColorsChanged += OnAvatarColorsChanged;

            Initialized = true;
        }

        void OnAvatarColorsChanged(Synergy.SynergyAppState.Avatars.AvatarSettings settings) {
            if (_avatar != null) {
                RefreshHandsColors(settings);
            }
        }

        void OnAvatarSettingsChanged(Synergy.SynergyAppState.Avatars.AvatarSettings settings) {
            if (_avatar != null) {
                _avatar.SetAvatarSettings(settings);
            }
        }

        void OnSessionStateChanged() {
            Debug.Log($"OnSessionStateChanged {_sessionState.UserInSessionState.Value} avatar {(avatar != null ? avatar.name : " NULL")}");
            // Leaving a session stops following preview equipment and clears the avatar's
            // equipment with an empty list; entering subscribes to the preview equipment string.
            if (!_sessionState.UserInSessionState.Value) {
                SynergyStateManager.Unsubscribe<HandSpawnerAndTracker>(this, OnEquipmentStateChanged);
                if (_avatar != null) {
                    _avatar.UpdateEquipment(new List<string>());
                }
            } else {
                SynergyStateManager.Subscribe(this, OnEquipmentStateChanged, _avatarState.PreviewEquipmentString);
            }
        }

        void OnEquipmentStateChanged() {
            Debug.Log($"OnEquipmentStateChanged {_sessionState.UserInSessionState.Value} avatar {(avatar != null ? avatar.name : " NULL")}");
            if (_avatar != null && _sessionState.UserInSessionState.Value) {
                var manager = _avatarState.Manager.Value;
                // The preview equipment is stored as a JSON array of strings and parsed on each
                // change.
                var equipment = JsonHelper.FromJson<List<string>>(_avatarState.PreviewEquipmentString.Value);
                
                Debug.Log($"Equipment string {_avatarState.PreviewEquipmentString.Value}");
                _avatar.UpdateEquipment(equipment);
            }
        }

        /// <summary>
        /// Running in LateUpdate reads the head pose after the frame's Update calls. Before
        /// Initialize, _xrDeviceManager is null, the null-conditional yields null, and the method
        /// returns.
        /// </summary>
        void LateUpdate() {
            var head = _xrDeviceManager?.CameraRigHead;
            if (head == null) {
                return;
            }
            Quaternion headRotation = head.rotation;
            Vector3 headPosition = head.position;

            if (_avatar != null) {
                // Splits the head pose into a body rotation, a position offset and the remaining
                // head rotation, so the body turns while the head keeps its own relative rotation.
                _avatar.DecomposeRotation(headPosition, headRotation, out var avatarRotation,
                    out var rotatedPositionOffset, out var rotationOffset);
                _avatar.transform.rotation = avatarRotation;
                _avatar.transform.localPosition = rotatedPositionOffset;
                _avatar.SetHeadLocalRotation(rotationOffset);
            }
        }

        public void ActivateHandsForAvailableControllers() {
            // Settings are fetched again on each call, and RefreshHands is removed before being
            // added so it stays subscribed exactly once.
            _settings = MonoSingleton<CurrentPlayerSettings>.Instance.AvatarSettings;
            _settings.OnSettingsChanged -= RefreshHands;
            _settings.OnSettingsChanged += RefreshHands;
            
            if (_xrDeviceManager.GetDevice(BaseXRDeviceManager.XRDeviceType.ControllerLeft) != null) {
                this.OnControllerAdded(_xrDeviceManager.GetDevice(BaseXRDeviceManager.XRDeviceType.ControllerLeft),
                    BaseXRDeviceManager.XRDeviceType.ControllerLeft);
            }

            if (_xrDeviceManager.GetDevice(BaseXRDeviceManager.XRDeviceType.ControllerRight) != null) {
                this.OnControllerAdded(_xrDeviceManager.GetDevice(BaseXRDeviceManager.XRDeviceType.ControllerRight),
                    BaseXRDeviceManager.XRDeviceType.ControllerRight);
            }
        }

        public void ActivateHands() {
            ActivateHandsForAvailableControllers();
        }
        /// <summary>
        /// Shows the controller renderers and disables both hands, but leaves the tracker objects
        /// parented to the controllers and the parent fields set.
        /// </summary>
        public void RemoveHands() {
            if (!Initialized) {
                return;
            }
            _xrDeviceManager.SetRendererVisibility(true, BaseXRDeviceManager.XRDeviceType.ControllerLeft);
            _xrDeviceManager.SetRendererVisibility(true, BaseXRDeviceManager.XRDeviceType.ControllerRight);
            _avatar.SetLeftHandEnabled(false);
            _avatar.SetRightHandEnabled(false);
        }

        void SetFinalModifications(AvatarComponent comp, List<GameObject> addedObjects) {
            // Every object added for a headset base, face texture or left arm component is
            // deactivated; all other types stay active.
            if (comp.EType == EquipmentType.HEADSET_BASE ||
                comp.EType == EquipmentType.FACE_TEXTURE || comp.EType == EquipmentType.LEFT_ARM) {
                Debug.Log($"Disabling object of type {comp.EType}");
                foreach (var equip in addedObjects) {
                    equip.SetActive(false);
                }
            } else {
                Debug.Log($"Keeping object of type {comp.EType} active");
            }
        }

        private void RefreshHands(AvatarSettings settings) {
            this.RefreshHandsColors(settings);
            // Removing before adding keeps OnControllerAdded registered once on DeviceAppeared,
            // however often settings change.
            _xrDeviceManager.DeviceAppeared -= this.OnControllerAdded;
            _xrDeviceManager.DeviceAppeared += this.OnControllerAdded;
        }

        private void RefreshHandsColors(AvatarSettings settings) {
            _avatar.SetHandsSkinTone(settings.SkinTone, _avatar.FaceTexture);
        }

        private void OnControllerAdded(Transform device, BaseXRDeviceManager.XRDeviceType deviceType) {
            // Headset appearances are ignored, and any other device that is not the left
            // controller is treated as the right hand.
            if (deviceType == BaseXRDeviceManager.XRDeviceType.HMD) {
                return;
            }

            bool isLeftHand = deviceType == BaseXRDeviceManager.XRDeviceType.ControllerLeft;
            this.GetHandPositionAndRotation(isLeftHand, out var handPosOffset, out var handRotOffset);

            // The skin tone is applied again on each attach, using the avatar's current face
            // texture.
            _avatar.SetHandsSkinTone(_settings.SkinTone, _avatar.FaceTexture);
            if (isLeftHand) {
                _leftParentNew = device;
                HandSpawnerAndTracker.SetupHand(_avatar.LeftHandTrackerObject, device, handPosOffset, handRotOffset);
                if (_localHandsAllowed) {
                    _avatar.SetLeftHandEnabled(true);
                }
            }
            else {
                _rightParentNew = device;
                HandSpawnerAndTracker.SetupHand(_avatar.RightHandTrackerObject, device, handPosOffset, handRotOffset);
                if (_localHandsAllowed) {
                    _avatar.SetRightHandEnabled(true);
                }
            }

            // The physical controller model is hidden once the avatar hand takes its place.
            _xrDeviceManager.SetRendererVisibility(false, deviceType);
        }

        private void OnControllerRemoved(BaseXRDeviceManager.XRDeviceType deviceType) {
            if (deviceType == BaseXRDeviceManager.XRDeviceType.ControllerLeft) {
                // The left hand catches only NullReferenceException while the right catches any
                // Exception; in both cases the exception is logged and not rethrown.
                try {
                    this.CleanUpLeftHand();
                }
                catch (NullReferenceException ex) {
                    Debug.LogException(ex);
                }
            }

            if (deviceType == BaseXRDeviceManager.XRDeviceType.ControllerRight) {
                try {
                    this.CleanUpRightHand();
                }
                catch (Exception ex) {
                    Debug.LogException(ex);
                }
            }
        }

        private void GetHandPositionAndRotation(bool isLeftHand, out Vector3 pos, out Vector3 rot) {
            if (isLeftHand) {
                pos = this._handLeftPosOffset;
                rot = this._handLeftRotOffset;
                return;
            }

            pos = this._handRightPosOffset;
            rot = this._handRightRotOffset;
        }

        private static void SetupHand(GameObject hand, Transform handParent, Vector3 positionOffset,
            Vector3 rotationOffset) {
            // Passing false keeps local values instead of world pose, so the offsets set next are
            // measured from the controller.
            hand.transform.SetParent(handParent, false);
            hand.transform.localPosition = positionOffset;
            // For example, a rotation offset of (0, 90, 0) turns the hand 90 degrees around the
            // controller's local Y axis.
            hand.transform.localRotation = Quaternion.Euler(rotationOffset);
        }

        private void OnDestroy() {
            // During application quit, cleanup is skipped because the objects it touches may
            // already be destroyed.
            if (PlatformState.IsQuitting) {
                return;
            }
            this.CleanUpLeftHand();
            this.CleanUpRightHand();

            if (_controllerListenerAdded && _xrDeviceManager != null) {
                _xrDeviceManager.DeviceDisappeared -= new Action<BaseXRDeviceManager.XRDeviceType>(this.OnControllerRemoved);
            }

            _controllerListenerAdded = false;

            if (_xrDeviceManager != null) {
                _xrDeviceManager.DeviceAppeared -= this.OnControllerAdded;
            }

            if (_settings != null) {
                _settings.OnSettingsChanged -= RefreshHands;
                _settings.OnColorsChanged -= RefreshHandsColors;
            }

            // Drops every state manager subscription made for this object, including the session
            // and equipment ones.
            SynergyStateManager.ClearAllSubscriptions(this);
            CurrentPlayerSettings.Instance.OnAvatarSettingsChanged -= OnAvatarSettingsChanged;
            CurrentPlayerSettings.Instance.OnAvatarColorsChanged -= OnAvatarColorsChanged;
        }

        private void CleanUpLeftHand() {
            if (_leftParentNew != null) {
                _avatar.SetLeftHandEnabled(false);

                // The tracker goes back under the avatar root, and clearing the parent field
                // afterwards makes a second cleanup call do nothing.
                _avatar.LeftHandTrackerObject.transform.SetParent(_avatar.transform, false);
                _xrDeviceManager.SetRendererVisibility(true, BaseXRDeviceManager.XRDeviceType.ControllerLeft);
                _leftParentNew = null;
            }
        }

        private void CleanUpRightHand() {
            if (_rightParentNew != null) {
                _avatar.SetRightHandEnabled(false);

                // This mirrors the left-hand cleanup: the tracker returns under the avatar, the
                // controller renderer is shown, and the field is cleared.
                _avatar.RightHandTrackerObject.transform.SetParent(_avatar.transform, false);
                _xrDeviceManager.SetRendererVisibility(true, BaseXRDeviceManager.XRDeviceType.ControllerRight);
                _rightParentNew = null;
            }
        }
    }
}
