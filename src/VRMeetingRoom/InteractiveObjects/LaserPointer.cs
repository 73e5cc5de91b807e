/*
 * Extends the base laser pointer with a release animation and sends the holding hand to a
 * networked solver. Grab records the hand, OnToolSpawned activates the solver if the tool is
 * already held, and Release turns the solver off and sets a released flag. While that flag is set,
 * Update pulls the pointer toward a wrist controller and shrinks it, with its collider off. This
 * lasts until a finish check passes or the tool despawns.
 */
#region

using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using BelvoTo.Synergy.Common.MRTKIntegration;
using Synergy.Common.ToolsBase;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

#endregion

namespace VRMeetingRoom.InteractiveObjects
{
    public class LaserPointer : LaserPointerBase
    {
        /// <summary>
        /// Each speed times Time.deltaTime is the per-frame interpolation fraction; at 5 and 60 fps
        /// that is about 0.083, so each frame covers roughly 8% of what remains.
        /// </summary>
        [SerializeField] private float _transformLerpSpeed = 5f;

        [SerializeField] private float _rotateLerpSpeed = 5f;

        [SerializeField] private float _scaleLerpSpeed = 5f;

        [SerializeField] private float _lerpPosOffset;

        /// <summary>
        /// Picks the left or right controller as the return target after release; _lerpPosOffset
        /// shifts that target along world x only.
        /// </summary>
        [SerializeField] private bool _isInLeftWristMenu = true;
        private bool _remotePlayerToolIsLeftHand;

        private bool _wasReleased;

        protected override void Awake()
        {
            base.Awake();
            // A despawn ends any running release animation and re-enables the collider.
            OnToolHasDespawned += () => { SetLaserPointerReleaseBehaviour(false); };
        }

        private void Update()
        {
            if (_wasReleased)
            {
                if (_deviceManager == null) return;
                // If the chosen controller is not active, the camera rig, or failing that the
                // device manager's own transform, becomes the target; the name leftController is
                // used for either hand.
                if (_isInLeftWristMenu
                        ? !_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerLeft, out var leftController)
                        : !_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerRight, out leftController))
                    leftController = _deviceManager.CameraRigBase != null ? _deviceManager.CameraRigBase : _deviceManager.transform;

                var transformDone = LerpLaserPointerToTarget(_transformLerpSpeed, _rotateLerpSpeed, new Vector3(leftController.position.x + _lerpPosOffset, leftController.position.y, leftController.position.z), leftController.rotation);
                var scaleDone = DownScaleLaserPointer(_scaleLerpSpeed);

                // Both helpers return true while still moving, so the animation stops as soon as
                // either one reports that it has arrived.
                if (!transformDone || !scaleDone) SetLaserPointerReleaseBehaviour(false);
            }
        }

        private void SetLaserPointerReleaseBehaviour(bool released)
        {
            _wasReleased = released;
            if (_collider != null) _collider.enabled = !released;
        }

        /// <summary>
        /// </summary>
        /// <param name="transformSpeed"></param>
        /// <param name="rotateSpeed"></param>
        /// <param name="targetPosition"></param>
        /// <param name="targetRotation"></param>
        /// <returns>Returns true if not done</returns>
        private bool LerpLaserPointerToTarget(float transformSpeed, float rotateSpeed, Vector3 targetPosition, Quaternion targetRotation)
        {
            var result = true;

            var pos = transform.position;
            var localRotation = transform.localRotation;

            transform.position = Vector3.Slerp(pos, targetPosition, transformSpeed * Time.deltaTime);
            transform.localRotation = Quaternion.Slerp(localRotation, targetRotation, rotateSpeed * Time.deltaTime);

            // Unity's == on vectors and quaternions is approximate, and because interpolation
            // clamps its fraction to 1, a frame where speed times deltaTime reaches 1 snaps onto
            // the target.
            if (transform.rotation == targetRotation || transform.position == targetPosition) result = false;

            return result;
        }

        private bool DownScaleLaserPointer(float scaleSpeed)
        {
            var result = true;
            var scale = transform.localScale;
            // Scale shrinks geometrically, e.g. 1, 0.9, 0.81 with a fraction of 0.1, so it only
            // counts as zero once approximate equality holds.
            transform.localScale = Vector3.Lerp(scale, Vector3.zero, Time.deltaTime * scaleSpeed);
            if (transform.localScale == Vector3.zero) result = false;

            return result;
        }

        protected override void OnToolSpawned(GameObject laserObject)
        {
            base.OnToolSpawned(laserObject);
            if (_isGrabbed)
                ActivateMRTKNetworkSolver();
        }

        private void ActivateMRTKNetworkSolver()
        {
            // Copies the local SolverHandler's extra offset and rotation, with the stored hand, to
            // the network solver on the synced object; if either handler is missing nothing is
            // activated.
            if (_sync != null)
            {
                var networkSolverHandler = _sync.GetComponent<MRTK_NetworkSolverHandler>();
                if (networkSolverHandler != null)
                {
                    var colliderSolverHandler = GetComponent<Microsoft.MixedReality.Toolkit.Utilities.Solvers.SolverHandler>();
                    if (colliderSolverHandler == null)
                        return;

                    networkSolverHandler.SetToolHandedness(_remotePlayerToolIsLeftHand);
                    networkSolverHandler.ActivateSolverHandler(colliderSolverHandler.AdditionalOffset, colliderSolverHandler.AdditionalRotation, true);
                }
            }
        }

        public override void Grab(IMixedRealityPointer pointer)
        {
            // The hand is stored before base.Grab, and ActivateMRTKNetworkSolver later forwards
            // it.
            SetRemotePlayerToolHandedness(pointer);

            base.Grab(pointer);
        }

        private void SetRemotePlayerToolHandedness(IMixedRealityPointer pointer)
        {
            // Only a left-handed controller gives true; right or any other handedness gives false.
            _remotePlayerToolIsLeftHand = pointer.Controller.ControllerHandedness == Microsoft.MixedReality.Toolkit.Utilities.Handedness.Left;
        }

        /// <summary>
        /// Reflects forward and up across axis 0, 1 or 2 (x, y, z) and rebuilds a rotation with
        /// LookRotation; for axis 0 a forward of (1,0,0) becomes (-1,0,0) while an up of (0,1,0)
        /// stays.
        /// </summary>
        public static Quaternion MirrorRotation(Quaternion rotation, int axis)
        {
            var forward = rotation * Vector3.forward;
            var up = rotation * Vector3.up;

            return Quaternion.LookRotation(MirrorVector(forward, axis), MirrorVector(up, axis));
        }

        public static Vector3 MirrorVector(Vector3 vec, int axis)
        {
            vec[axis] = -vec[axis];
            return vec;
        }

        public override void Release(IMixedRealityPointer pointer)
        {
            // The network solver is turned off before the release animation starts and before the
            // base release runs.
            DeactivateMRTKNetworkSolver();

            SetLaserPointerReleaseBehaviour(true);
            base.Release(pointer);
        }

        private void DeactivateMRTKNetworkSolver()
        {
            if (_sync != null)
            {
                var networkSolverHandler = _sync.GetComponent<MRTK_NetworkSolverHandler>();
                if (networkSolverHandler != null)
                {
                    networkSolverHandler.DeactivateSolverHandler();
                }
            }
        }
    }
}
