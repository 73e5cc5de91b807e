/*
 * Keeps one active camera rig, either the VR or the AR setup, and moves, turns and reads the
 * user's rig for the rest of the app. Awake picks the VR setup, and Start registers the HMD. Init
 * then fetches the user, platform and anchor states, chooses the setup that matches the platform
 * sub-state and switches it again whenever that sub-state changes. Every setter first runs the
 * coordinate-lock check, which can pin the base to the origin and cancel the move. Subclasses
 * register controllers through SetupDevice and RemoveDevice, and they raise the appear and
 * disappear events themselves.
 */
using System;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Math;
using BelvoTo.Utilities;

namespace BelvoTo.XRCore
{
    /// <summary>
    /// Shared singleton base for platform-specific managers, which must implement controller
    /// rumble.
    /// </summary>
    public abstract class BaseXRDeviceManager : MonoSingleton<BaseXRDeviceManager>
    {
        /// <summary>
        /// What XRDevice is currently used. VR uses Oculus, AR uses ARKit/ARCore
        /// </summary>
        public enum XRPlatformType
        {
            VR,
            AR
        }

        public enum XRDeviceType
        {
            HMD,
            ControllerLeft,
            ControllerRight
        }

        /// <summary>
        /// Scene-assigned rigs, and the getters below fall back to VrCameraSetup while no setup has
        /// been copied into the private fields.
        /// </summary>
        public XRDeviceManagerCameraSetup VrCameraSetup;
        public XRDeviceManagerCameraSetup ArCameraSetup;
        private Transform _cameraRigRoot;
        private Transform _cameraRigHead;
        private Transform _cameraRigBase;
        private Camera _cameraRigCamera;
        private SynergyUserState _userState;
        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;
        /// <summary>
        /// Only a flag that callers set and clear; nothing else in this class reads it.
        /// </summary>
        private bool _hasMovedByMoveUser;

        public Transform CameraRigRoot => _cameraRigRoot ?? VrCameraSetup.CameraRigRoot;
        public Transform CameraRigHead => _cameraRigHead ?? VrCameraSetup.CameraRigHead;
        public Transform CameraRigBase => _cameraRigBase ?? VrCameraSetup.CameraRigBase;
        public Camera CameraRigCamera => _cameraRigCamera ?? VrCameraSetup.CameraRigCamera;
        public XRDeviceManagerCameraSetup ActiveCameraSetup { get; private set; }

        public event Action<Transform, XRDeviceType> DeviceAppeared;
        public event Action<XRDeviceType> DeviceDisappeared;

        public Dictionary<XRDeviceType, Transform> ActiveDevices => _activeDevices;
        /// <summary>
        /// Maps each device type to its tracked transform, with at most one transform per type.
        /// </summary>
        private readonly Dictionary<XRDeviceType, Transform> _activeDevices = new Dictionary<XRDeviceType, Transform>();

        protected virtual void Awake()
        {
            // Set an initial setup in case the execution order is faster than MeltaTro manager
            SetCameraSetupActive(VrCameraSetup);
        }

        protected virtual void Start()
        {
            // Init is async void, so Start carries on once Init first awaits, and the HMD is
            // registered here using the setup that Awake picked.
            Init();

            // Unity has a unified interface for camera rig setup, so we can add the HMD to the active devices list
            _activeDevices.Add(XRDeviceType.HMD, _cameraRigCamera.transform);
            RaiseDeviceAppeared(_cameraRigCamera.transform, XRDeviceType.HMD);
        }

        protected virtual async void Init()
        {
            // The order matters: all three states must be fetched before the lock subscription and
            // the platform-based setup choice read them.
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            // Reapplies the lock whenever the loading-box state or the lock flag changes, not only
            // when a setter is called.
            SynergyStateManager.Subscribe<BaseXRDeviceManager>(this, EnforceCoordinateLock,
                _userState.UserLoadingBoxState,
                _anchorAlignmentState.LockCoordinateSystem);
            SetCameraSetupOnPlatformSubType();
            ManageStateHolderSubscriptions();
        }

        public override void OnDestroy()
        {
            // Drops every subscription registered with this instance as owner, including both made
            // in Init.
            SynergyStateManager.ClearAllSubscriptions<BaseXRDeviceManager>(this);
            base.OnDestroy();
        }

        private void SetCameraSetupOnPlatformSubType()
        {
            // Only the Virtual sub-state selects the VR rig, and every other sub-state selects the
            // AR rig.
            SetCameraSetupActive(_platformState.PlatformSubState.Value == PlatformState.SubState.Virtual
                ? VrCameraSetup
                : ArCameraSetup);
        }
        
        protected virtual void SetCameraSetupActive(XRDeviceManagerCameraSetup setup)
        {
            // Selecting the current setup again, or a null one, changes nothing and raises no
            // event.
            if (ActiveCameraSetup == setup || setup == null) return;
            
            ActiveCameraSetup = setup;
            _cameraRigRoot = setup.CameraRigRoot;
            _cameraRigHead = setup.CameraRigHead;
            _cameraRigBase = setup.CameraRigBase;
            _cameraRigCamera = setup.CameraRigCamera;

            /*
             * Right now HMD is the only type using Unity's direct camera set up.
             * Any other types that are added should be managed manually.
             */
            if (_activeDevices.TryGetValue(XRDeviceType.HMD, out _))
            {
                _activeDevices[XRDeviceType.HMD] = _cameraRigCamera.transform;
                RaiseDeviceAppeared(_cameraRigCamera.transform, XRDeviceType.HMD);
            }
        }

        private void ManageStateHolderSubscriptions()
        {
            SynergyStateManager.Subscribe<BaseXRDeviceManager>(this,
                OnPlatformSubStateChanged,
                _platformState.PlatformSubState);
        }

        private void OnPlatformSubStateChanged()
        {
            SetCameraSetupOnPlatformSubType();
        }

        /// <summary>
        /// Implemented per platform by subclasses; the base class never calls it.
        /// </summary>
        abstract public void ActivateControllerRumble(float duration, float amplitude, bool leftHand, bool rightHand);

        public Transform GetDevice(XRDeviceType deviceType)
        {
            // Returns null for any type that is not registered.
            return _activeDevices.TryGetValue(deviceType, out var dev)
                ? dev
                : null;
        }

        public void SetPositionAndRotation(Vector3 position, Vector3 orientation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            // Resets the base's yaw, then shifts the base so the feet land on position, keeping
            // the head's offset from the base. For example, with the base at (0,0,0) and the head
            // at (1,1.6,2), the feet are at (1,0,2), so the offset is (-1,0,-2). A target of
            // (5,0,5) puts the base at (4,0,3), which puts the feet at (5,0,5).
            var baseTransform = GetBaseTransform();
            baseTransform.rotation = Quaternion.identity;
            var center = GetFootPosition();
            var off = baseTransform.position - center;
            baseTransform.position = position + off;

            var bodyForward = EstimateBodyForward();
            var toward = orientation;
            // The signed angle between the flattened head direction and the requested direction,
            // applied in degrees by RotateAround.
            var angle = VectorUtil.GetSignedAngle(bodyForward, toward);

            var pivotPoint = GetFootPosition();
            // Pivots around the feet, which were found again after the move, so turning does not
            // shift the standing spot.
            baseTransform.RotateAround(pivotPoint, UnityEngine.Vector3.up, angle);
        }

        public void OverridePositionAndRotation(Vector3 position, Quaternion orientation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            var baseTransform = GetBaseTransform();
            var logicalCamera = GetLogicalCameraTransform();
            if (logicalCamera != null)
            {
                // Sets the head's world rotation and height directly, while its x and z stay as
                // they were.
                logicalCamera.rotation = orientation;
                logicalCamera.position = new Vector3(logicalCamera.position.x, position.y, logicalCamera.position.z);
            }
            // The base goes to the requested x and z on the ground plane, y = 0.
            baseTransform.position = new Vector3(position.x, 0f, position.z);
        }

        public void SetMoveByMoveUser()
        {
            _hasMovedByMoveUser = true;
        }

        public void ClearMoveByMoveUser()
        {
            _hasMovedByMoveUser = false;
        }

        public bool GetMovedByMoveUser()
        {
            return _hasMovedByMoveUser;
        }

        public Vector3 EstimateFeetPosition()
        {
            //If there isn't a Head render, then no feet position.
            if (_cameraRigHead != null)
            {
                //IOS will run into an issue where it keeps shifting up and needs a flat buffer added.
                var iosShiftAdjustment = _platformState != null && _platformState.IsIOS && _platformState.PlatformSubState.Value == PlatformState.SubState.AR ? 1.3f : 0.0f;
                // Takes the head's horizontal position at the base's height. This reads
                // _cameraRigBase, so it needs both transforms whenever a head is assigned.
                return new Vector3(_cameraRigHead.position.x, _cameraRigBase.position.y - iosShiftAdjustment, _cameraRigHead.position.z);
            }

            return UnityEngine.Vector3.zero;
        }

        /// <summary>
        /// Estimates the forward vector of the user's body as a flat unit vector
        /// </summary>
        /// <returns></returns>
        public Vector3 EstimateBodyForward()
        {
            //If there isn't a Head render, then no body forward.
            if (_cameraRigHead != null)
            {
                // Drops the pitch so a user looking down still gets a horizontal forward; the
                // result is a unit vector unless the head points straight up or down.
                var head = _cameraRigHead.forward;
                head.y = 0;
                head.Normalize();
                return head;
            }

            return UnityEngine.Vector3.forward;
        }

        /// <summary>
        /// Gets the rig head
        /// </summary>
        /// <returns></returns>
        public Transform GetHeadTransform()
        {
            return _cameraRigHead;
        }
        
        public Vector3 GetHeadPosition()
        {
            var pos = Vector3.zero;
            if (_cameraRigHead != null)
            {
                pos = _cameraRigHead.position;
            }

            return pos;
        }

        public void SetHeadRotation(Quaternion rotation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            _cameraRigHead.rotation = rotation;
        }
        
        public void SetBasePosition(Vector3 position)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            if (_cameraRigBase != null)
            {
                _cameraRigBase.position = position;
            }
        }
        
        public void SetBasePositionAndRotation(Vector3 position, Quaternion rotation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            if (_cameraRigBase != null)
            {
                _cameraRigBase.position = position;
                _cameraRigBase.rotation = rotation;
            }
        }

        /// <summary>
        /// Sets the absolute rotation of the base.  
        /// </summary>
        /// <param name="absoluteWorldRotation">The absolute world rotation of the base</param>
        public void SetAbsoluteBaseRotation(Quaternion absoluteWorldRotation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            // Keeps only the yaw of the requested rotation.
            var forward = absoluteWorldRotation * Vector3.forward;
            forward.y = 0.0f;
            forward.Normalize();
            var targetRotation = Quaternion.LookRotation(forward, Vector3.up);
            var currentEuler = _cameraRigHead.localEulerAngles.y;
            var currentRotation = Quaternion.Euler(0, currentEuler, 0.0f);
            // Subtracts the head's local yaw so that base yaw plus head yaw equals the target. For
            // example, a target yaw of 90° with a head local yaw of 30° gives a base yaw of 60°.
            CameraRigBase.rotation = targetRotation * Quaternion.Inverse(currentRotation);
        }
        
        public Vector3 GetBasePosition()
        {
            var pos = Vector3.zero;
            if (_cameraRigBase != null)
            {
                pos = _cameraRigBase.position;
            }

            return pos;
        }

        /// <summary>
        /// Returns the base transform
        /// </summary>
        /// <returns></returns>
        public Transform GetBaseTransform()
        {
            return _cameraRigBase != null
                ? _cameraRigBase
                : null;
        }

        public void SetFootPosition(Vector3 position)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            var center = GetFootPosition();
            // Same offset method as SetPositionAndRotation: it keeps the base-to-feet offset so
            // the feet, not the base, end up at position.
            var off = _cameraRigBase.position - center;
            // Goes through SetBasePosition, which checks the lock again and skips when no base is
            // assigned.
            SetBasePosition(position + off);
        }

        public Vector3 GetFootPosition()
        {
            // Both missing gives the zero vector, and a missing head gives the base position;
            // otherwise the result is the head's x and z at the base's y.
            if (_cameraRigHead == null && _cameraRigBase == null)
            {
                return Vector3.zero;
            }
            
            if (_cameraRigHead == null)
            {
                return _cameraRigBase.position;
            }

            var center = _cameraRigHead.position;
            center.y = _cameraRigBase.position.y;
            return center;
        }

        /// <summary>
        /// Returns the transform of the stabilized camera.
        /// </summary>
        /// <returns></returns>
        public Transform GetLogicalCameraTransform()
        {
            if (_cameraRigHead != null)
            {
                return _cameraRigHead;
            }
            return null;
        }

        public void RotateAroundCenter(float rotation)
        {
            if (CheckLockedCoordinateSystem()) {
                return;
            }
            
            var baseTransform = GetBaseTransform();
            var center = GetFootPosition();
            // Turns the rig by rotation degrees around a vertical axis through the feet, so the
            // user turns on the spot.
            baseTransform.RotateAround(center, UnityEngine.Vector3.up, rotation);
        }

        public void SetRendererVisibility(bool visible, XRDeviceType deviceType)
        {
            // Unnecessary to hide renderers if app is shutting down
            if (PlatformState.IsQuitting) return;
            
            if (_activeDevices.TryGetValue(deviceType, out var device))
            {
                Debug.Log("[DEVICEMODEL] Trying to set RenderVis for " + deviceType + " for transform " + device.name);
                // Passing false skips inactive children, so a model under a disabled object is not
                // found.
                BaseControllerModel graphicModel = device.GetComponentInChildren<BaseControllerModel>(false);
                if (graphicModel != null)
                {
                    graphicModel.SetRendererVisibility(visible);
                }
            }
        }
        
        protected void RaiseDeviceAppeared(Transform device, XRDeviceType deviceType)
        {
            DeviceAppeared?.Invoke(device, deviceType);
        }
        
        protected void RaiseDeviceDisappeared(XRDeviceType deviceType)
        {
            DeviceDisappeared?.Invoke(deviceType);
        }
        
        /// <summary>
        /// Moving an already-registered transform to a new type removes its old entry first.
        /// Registering the same pair twice does nothing. deviceType must not already map to a
        /// different transform, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        protected void SetupDevice(Transform device, XRDeviceType deviceType)
        {
            if (device == null)
                return;
            
            // Check if device is already added and if it has the same device type
            foreach (var iter in _activeDevices)
            {
                if (iter.Value != device)
                    continue;
            
                if (iter.Key != deviceType)
                {
                    _activeDevices.Remove(iter.Key);
                    // The break leaves the loop right after Remove, so the changed dictionary is
                    // never iterated again.
                    break;
                }
                
                return;
            }
            
            _activeDevices.Add(deviceType, device);
        }

        private void EnforceCoordinateLock()
        {
            CheckLockedCoordinateSystem();
        }

        private bool CheckLockedCoordinateSystem()
        {
            // The lock applies only on VR, outside the loading box, while LockCoordinateSystem is
            // true. It then snaps the base to the origin with identity rotation, and the caller
            // skips its own move.
            if (_platformState != null && _platformState.IsVR && _userState.UserLoadingBoxState.Value != SynergyUserState.LoadingBoxState.InsideLoadingBox && _anchorAlignmentState != null && _anchorAlignmentState.LockCoordinateSystem.Value == true)
            {
                _cameraRigBase.transform.position = Vector3.zero;
                _cameraRigBase.transform.rotation = Quaternion.identity;
                return true;
            }
            return false;
        }
        
        protected void RemoveDevice(XRDeviceType deviceType)
        {
            // Only removes the entry; DeviceDisappeared must be raised separately through
            // RaiseDeviceDisappeared.
            _activeDevices.Remove(deviceType);
        }
    }
}
