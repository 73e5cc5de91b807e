/*
 * Animates a VR eraser tool back toward a controller once it is let go, and keeps a networked
 * solver on its spawned eraser in step with grabs. Release turns the solver off, sets _wasReleased
 * and disables the collider. From then on, Update moves and rotates the tool toward the left or
 * right controller each frame while shrinking it toward zero scale. When either helper reports it
 * has reached its target, or the spawned tool despawns, release mode is cleared and the collider
 * comes back. Grab records which hand holds the tool so that a spawn can pass that handedness on
 * to the network solver.
 */
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using BelvoTo.XRCore;
using Synergy.Common.Drawing;
using BelvoTo.Utilities;
using BelvoTo.Synergy.Shared;
using BelvoTo.Synergy.Common.MRTKIntegration;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.Utilities.Solvers;

namespace VRMeetingRoom.InteractiveObjects
{
    public class EraseBrush_VR : EraseBrushBase
    {

        /// <summary>
        /// Each speed is multiplied by Time.deltaTime to form the interpolation factor, so a speed
        /// of 5 with a 0.02 s frame gives a factor of 0.1.
        /// </summary>
        [SerializeField] private float _transformLerpSpeed = 5f;
        [SerializeField] private float _rotateLerpSpeed = 5f;
        [SerializeField] private float _scaleLerpSpeed = 5f;
        /// <summary>
        /// Added only to the x coordinate of the controller position the tool returns to.
        /// </summary>
        [SerializeField] private float _lerpPosOffset = 0f;
        /// <summary>
        /// True sends the tool back to the left controller, false to the right.
        /// </summary>
        [SerializeField] private bool _isInLeftWristMenu = true;

        private BaseXRDeviceManager _deviceManager;

        /// <summary>
        /// Set on each grab from the grabbing controller and passed to the solver handler in
        /// ActivateMRTKNetworkSolver.
        /// </summary>
        private bool _remotePlayerToolIsLeftHand = false;

        /// <summary>
        /// Are we currently trying to put the eraser back
        /// </summary>
        private bool _wasReleased = false;

        protected override void Awake()
        {
            base.Awake();

            _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;
            // A despawn clears release mode, so Update stops animating and the collider is enabled
            // again.
            OnToolHasDespawned += () =>
            {
                SetEraserReleaseBehaviour(false);
            };
        }

        private void Update()
        {
            if (_wasReleased)
            {
                // Without the device manager singleton there is no target, so the tool stays where
                // it is and release mode remains on.
                if (_deviceManager == null)
                {
                    return;
                }


                Transform dynamicDeviceTransform;
                if (_isInLeftWristMenu)
                {
                    // If the controller is not among the active devices, the camera rig base is
                    // used instead, or the device manager's own transform when no rig is set.
                    if (!_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerLeft, out dynamicDeviceTransform))
                    {
                        dynamicDeviceTransform = _deviceManager.CameraRigBase != null ? _deviceManager.CameraRigBase : _deviceManager.transform;
                    }
                }
                else
                {
                    if (!_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerRight, out dynamicDeviceTransform))
                    {
                        dynamicDeviceTransform = _deviceManager.CameraRigBase != null ? _deviceManager.CameraRigBase : _deviceManager.transform;
                    }
                }


                bool transformDone = LerpEraserToTarget(_transformLerpSpeed, _rotateLerpSpeed, new Vector3(dynamicDeviceTransform.position.x + _lerpPosOffset, dynamicDeviceTransform.position.y, dynamicDeviceTransform.position.z), dynamicDeviceTransform.rotation);
                bool scaleDone = DownScaleEraser(_scaleLerpSpeed);

                // Either helper returns false once it reaches its target, which ends release mode
                // after this frame's movement.
                if (!transformDone || !scaleDone)
                {
                    SetEraserReleaseBehaviour(false);
                }

            }
        }

        private void SetEraserReleaseBehaviour(bool released)
        {
            _wasReleased = released;
            if (_collider != null)
            {
                _collider.enabled = !released;
            }

        }

        /// <summary>
        /// Moves one frame's step toward the target, using Vector3.Slerp for position and
        /// Quaternion.Slerp for local rotation; Unity clamps each factor to 0..1, so a long frame
        /// lands on the target. Returns false when the world rotation or the position equals the
        /// target under Unity's approximate equality, and true otherwise.
        /// </summary>
        private bool LerpEraserToTarget(float transformSpeed, float rotateSpeed, Vector3 targetPosition, Quaternion targetRotation)
        {
            bool lerpComplete = true;

            var currentPosition = this.transform.position;
            var currentRotation = this.transform.localRotation;

            this.transform.position = Vector3.Slerp(currentPosition, targetPosition, transformSpeed * Time.deltaTime);
            this.transform.localRotation = Quaternion.Slerp(currentRotation, targetRotation, rotateSpeed * Time.deltaTime);

            if (this.transform.rotation == targetRotation || this.transform.position == targetPosition)
            {
                lerpComplete = false;
            }
            return lerpComplete;
        }

        /// <summary>
        /// Scales toward zero with the same factor rule: at speed 5 and 0.02 s frames, a scale of 1
        /// becomes 0.9, then 0.81, and so on. It returns false only once Unity's approximate
        /// equality treats the scale as zero.
        /// </summary>
        private bool DownScaleEraser(float scaleSpeed)
        {
            bool downScaleComplete = true;
            var currentScale = this.transform.localScale;
            this.transform.localScale = Vector3.Lerp(currentScale, Vector3.zero, Time.deltaTime * scaleSpeed);
            if (this.transform.localScale == Vector3.zero)
            {
                downScaleComplete = false;
            }

            return downScaleComplete;

        }

        protected override void OnToolSpawned(GameObject eraserObject)
        {
            base.OnToolSpawned(eraserObject);

            // Only a tool that is already held when it spawns gets the network solver started
            // here.
            if (_isGrabbed)
            {
                ActivateMRTKNetworkSolver();
            }
        }

        /// <summary>
        /// Copies this object's SolverHandler offset and rotation, along with the recorded hand, to
        /// the MRTK_NetworkSolverHandler on the spawned eraser. It does nothing if the eraser, that
        /// handler or the local SolverHandler is absent.
        /// </summary>
        private void ActivateMRTKNetworkSolver()
        {
            if (_eraser != null)
            {
                MRTK_NetworkSolverHandler _eraserNetworkHandler = _eraser.GetComponent<MRTK_NetworkSolverHandler>();
                if (_eraserNetworkHandler != null)
                {
                    SolverHandler _brushSolverHandler = GetComponent<SolverHandler>();
                    if (_brushSolverHandler == null)
                    {
                        return;
                    }
                    _eraserNetworkHandler.SetToolHandedness(_remotePlayerToolIsLeftHand);
                    _eraserNetworkHandler.ActivateSolverHandler(_brushSolverHandler.AdditionalOffset, _brushSolverHandler.AdditionalRotation, true);
                }
            }
        }

        public override void Grab(IMixedRealityPointer pointer)
        {
            // Recorded before base.Grab and the possible respawn below, so any OnToolSpawned call
            // that follows passes this grab's hand to the solver.
            SetRemotePlayerToolHandedness(pointer);
            base.Grab(pointer);

            // if the object dropped and grabbed faster than server connection could send a response, we need to respawn the object delayed
            // where in other cases the drawing tools being grabbed again faster than a despawn request was send from the first controller
            if (_toolWrapper.SpawnDelayed) 
                _toolWrapper.Spawn();
        }

        public override void Release(IMixedRealityPointer pointer)
        {
            DeactivateMRTKNetworkSolver();
            // Release mode is set before base.Release runs and stays on until Update or a despawn
            // clears it.
            SetEraserReleaseBehaviour(true);

            base.Release(pointer);
        }

        private void SetRemotePlayerToolHandedness(IMixedRealityPointer pointer)
        {
            _remotePlayerToolIsLeftHand = pointer.Controller.ControllerHandedness == Handedness.Left;
        }

        private void DeactivateMRTKNetworkSolver()
        {
            if (_eraser != null)
            {
                MRTK_NetworkSolverHandler _eraserNetworkHandler = _eraser.GetComponent<MRTK_NetworkSolverHandler>();
                if (_eraserNetworkHandler != null)
                {
                    _eraserNetworkHandler.DeactivateSolverHandler();
                }
            }
        }
    }
}
