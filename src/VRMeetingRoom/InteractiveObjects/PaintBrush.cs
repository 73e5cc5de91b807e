/*
 * Extends the base pen tool with drawing switched by an input action, color picking, a poke
 * pointer tied to the pen's lifetime, and hand syncing to a networked solver. It also adds the
 * same release animation back to the wrist that the laser pointer uses. A global MRTK input
 * listener, registered in Start, relays presses to OnInputDown and OnInputUp, which switch the pen
 * tip only while the brush is held by the pressing hand. OnToolSpawned wires each new pen tip's
 * events, color and cap. Release deactivates the tip, shows the cap and starts the return
 * animation.
 */
using System;
using System.Collections;
using DG.Tweening;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.DrawingSynchronization;
using Synergy.Common.Drawing;
using BelvoTo.Synergy.Common.MRTKIntegration;
using Synergy.SynergyAppState;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

namespace VRMeetingRoom.InteractiveObjects
{
    public class PaintBrush : PaintBrushBase
    {
        [SerializeField] private float _transformLerpSpeed = 5f;
        [SerializeField] private float _rotateLerpSpeed = 5f;
        [SerializeField] private float _scaleLerpSpeed = 5f;
        [SerializeField] private MixedRealityInputAction activateAction;
        /// <summary>
        /// Added to the return target's world x only; _isInLeftWristMenu picks the left or right
        /// controller as that target.
        /// </summary>
        [SerializeField] private float _lerpPosOffset;
        [SerializeField] private bool _isInLeftWristMenu = true;
        
        // Initial registration of input listener in Start is not enough. (Think login screen)
        // Thus, the registration should hold true for the entire lifetime of the object (IMixedRealityInputHandler registration vs IMixedRealityInputHandler<T> registration experiment)
        private readonly MixedRealityInputHandlerListener _globalInputHandlerListener = new();
        /// <summary>
        /// Replaced by the spawned object's DrawingPenTip on each spawn; the input handlers check
        /// it for null before use.
        /// </summary>
        private DrawingPenTip _penTip;
        private BaseXRDeviceManager _deviceManager;
        private SynergyPokePointer _pokePointer;
        private bool _wasReleased;
        private bool _remotePlayerToolIsLeftHand;

        protected override void Awake()
        {
            base.Awake();
            _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;
            // A despawn ends any running release animation and re-enables the collider.
            OnToolHasDespawned += () => { SetPenReleaseBehaviour(false); };
        }

        protected override void Start()
        {
            base.Start();
            //Deactivate pokepointer till pen is spawned.
            _pokePointer = GetComponentInChildren<SynergyPokePointer>(true);
            if (_pokePointer != null) _pokePointer.gameObject.SetActive(false);

            // With no input system the listener is never registered, so the subscribed handlers
            // never fire.
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityInputHandler>(_globalInputHandlerListener);
            _globalInputHandlerListener.OnInputDownEvent += OnInputDown;
            _globalInputHandlerListener.OnInputUpEvent += OnInputUp;
        }

        protected override void OnDestroy()
        {
            // While the application quits the method returns early: the listener stays registered,
            // the pen tip handlers stay attached and base.OnDestroy is not called.
            if (PlatformState.IsQuitting) return;

            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityInputHandler>(_globalInputHandlerListener);
            if (_penTip != null)
            {
                _penTip.OnHitSurface -= OnHitSurface;
                _penTip.OnRemovedFromSurface -= OnRemovedFromSurface;
            }

            if (_pokePointer != null) _pokePointer.gameObject.SetActive(false);
            _pokePointer = null;

            base.OnDestroy();
        }

        private void Update()
        {
            if (_wasReleased)
            {
                if (_deviceManager == null) return;
                // Falls back to the camera rig, then to the device manager's transform, when the
                // chosen controller is not active; leftController names the target for either
                // hand.
                if (_isInLeftWristMenu
                        ? !_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerLeft, out var leftController)
                        : !_deviceManager.ActiveDevices.TryGetValue(BaseXRDeviceManager.XRDeviceType.ControllerRight, out leftController))
                    leftController = _deviceManager.CameraRigBase != null ? _deviceManager.CameraRigBase : _deviceManager.transform;
                
                var transformDone = LerpPenToTarget(_transformLerpSpeed, _rotateLerpSpeed, new Vector3(leftController.position.x + _lerpPosOffset, leftController.position.y, leftController.position.z), leftController.rotation);
                var scaleDone = DownScalePen(_scaleLerpSpeed);

                // Each helper returns true while still moving, so the animation ends once either
                // arrives; Unity's approximate == applies, and a fraction of speed times deltaTime
                // at or above 1 snaps straight to the target.
                if (!transformDone || !scaleDone) SetPenReleaseBehaviour(false);
            }
        }

        private void SetPenReleaseBehaviour(bool released)
        {
            _wasReleased = released;
            // The collider is off exactly while the release animation runs.
            if (_collider != null) _collider.enabled = !released;
        }

        /// <summary>
        /// </summary>
        /// <param name="transformSpeed"></param>
        /// <param name="rotateSpeed"></param>
        /// <param name="targetPosition"></param>
        /// <param name="targetRotation"></param>
        /// <returns>Returns true if not done</returns>
        private bool LerpPenToTarget(float transformSpeed, float rotateSpeed, Vector3 targetPosition, Quaternion targetRotation)
        {
            var result = true;

            var pos = transform.position;
            var localRotation = transform.localRotation;

            transform.position = Vector3.Slerp(pos, targetPosition, transformSpeed * Time.deltaTime);
            transform.localRotation = Quaternion.Slerp(localRotation, targetRotation, rotateSpeed * Time.deltaTime);

            if (transform.rotation == targetRotation || transform.position == targetPosition) result = false;

            return result;
        }

        private bool DownScalePen(float scaleSpeed)
        {
            var result = true;
            var scale = transform.localScale;
            // Example: speed 5 and deltaTime 0.02 give a fraction of 0.1, so scale goes 1, 0.9,
            // 0.81 and so on toward zero.
            transform.localScale = Vector3.Lerp(scale, Vector3.zero, Time.deltaTime * scaleSpeed);
            if (transform.localScale == Vector3.zero) result = false;

            return result;
        }

        protected override void OnToolSpawned(GameObject penObject)
        {
            base.OnToolSpawned(penObject);
            // The tip raises the surface and color events and carries the DrawingSynchronizer;
            // applying the stored DrawingColor lets a new tip keep the last picked color.
            _penTip = penObject.GetComponent<DrawingPenTip>();
            _penTip.OnHitSurface += OnHitSurface;
            _penTip.OnRemovedFromSurface += OnRemovedFromSurface;
            _penTip.OnColorPicked += OnColorPicked;
            _penTip.GetComponent<DrawingSynchronizer>().SetColor(DrawingColor, false);

            // Only a tool spawned while already held hides its cap and starts the network solver.
            if (_isGrabbed)
            {
                _penTip.ShowCap(false);
                ActivateMRTKNetworkSolver();
            }

            //Only activate Pokepointer after pen was spawned
            CoroutineRunner.StartCoroutine(SetPokePointerActiveDelayed(_pokePointer.gameObject, true));
        }

        private void ActivateMRTKNetworkSolver()
        {
            // Copies the local SolverHandler's extra offset and rotation, with the stored hand, to
            // the network solver on the pen tip; returns without activating if either handler is
            // missing.
            if (_penTip != null)
            {
                var networkSolverHandler = _penTip.GetComponent<MRTK_NetworkSolverHandler>();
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

        private IEnumerator SetPokePointerActiveDelayed(GameObject pokeGo, bool on)
        {
            // Waits one frame before toggling; if the poke pointer object was destroyed meanwhile,
            // Unity's null check ends the coroutine without touching it.
            yield return null;
            if (pokeGo == null) yield break;

            pokeGo.SetActive(on);
        }

        protected override void OnToolDespawned(GameObject obj)
        {
            base.OnToolDespawned(obj);
            // Disabling goes through the same one-frame delay as enabling.
            CoroutineRunner.StartCoroutine(SetPokePointerActiveDelayed(_pokePointer.gameObject, false));
        }

        private void OnColorPicked(Color color)
        {
            // Stored so that OnToolSpawned applies this color to later pen tips too.
            DrawingColor = color;
            _penTip.GetComponent<DrawingSynchronizer>().SetColor(color, true);
        }

        private void OnRemovedFromSurface()
        {
        }

        private void OnHitSurface()
        {
        }

        public override void Grab(IMixedRealityPointer pointer)
        {
            // The hand is stored before base.Grab, and ActivateMRTKNetworkSolver later forwards
            // it.
            SetRemotePlayerToolHandedness(pointer);
            base.Grab(pointer);

            // If the base tool deferred its spawn, grabbing spawns it now; an existing tip then
            // has its cap hidden.
            if (_toolWrapper.SpawnDelayed) _toolWrapper.Spawn();
            if (_penTip != null) _penTip.ShowCap(false);
        }

        private void SetRemotePlayerToolHandedness(IMixedRealityPointer pointer)
        {
            // True only for a left-handed controller; right or any other handedness gives false.
            _remotePlayerToolIsLeftHand = pointer.Controller.ControllerHandedness == Microsoft.MixedReality.Toolkit.Utilities.Handedness.Left;
        }
        
        /// <summary>
        /// Reflects forward and up across axis 0, 1 or 2 (x, y, z) and rebuilds a rotation with
        /// LookRotation; for axis 0 a forward of (1,0,0) becomes (-1,0,0) and an up of (0,1,0)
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
            if (_penTip != null)
            {
                // Drawing stops and the cap returns before the solver is turned off and the
                // release animation starts.
                _penTip.Deactivate();
                _penTip.ShowCap(true);

                DeactivateMRTKNetworkSolver();
            }

            SetPenReleaseBehaviour(true);
            base.Release(pointer);
        }

        private void DeactivateMRTKNetworkSolver()
        {
            if (_penTip != null)
            {
                var networkSolverHandler = _penTip.GetComponent<MRTK_NetworkSolverHandler>();
                if (networkSolverHandler != null)
                {
                    networkSolverHandler.DeactivateSolverHandler();
                }
            }
        }

        public void OnInputUp(InputEventData eventData)
        {
            // Acts only while held, only for the hand holding the brush and only for
            // activateAction; presses by the other hand or of other actions are ignored.
            if (_isGrabbed && _handedness == eventData.Handedness)
                if (eventData.MixedRealityInputAction.Id == activateAction.Id && _penTip != null)
                    _penTip.Deactivate();
        }

        public void OnInputDown(InputEventData eventData)
        {
            // Same filter as OnInputUp, but the matching press activates the tip.
            if (_isGrabbed && _handedness == eventData.Handedness)
                if (eventData.MixedRealityInputAction.Id == activateAction.Id && _penTip != null)
                    _penTip.Activate();
        }

        /// <summary>
        /// A plain relay: each interface call is passed on to its event, and does nothing when no
        /// handler is subscribed.
        /// </summary>
        private class MixedRealityInputHandlerListener : IMixedRealityInputHandler
        {
            public event Action<InputEventData> OnInputDownEvent;
            public event Action<InputEventData> OnInputUpEvent;

            public void OnInputDown(InputEventData eventData)
            {
                OnInputDownEvent?.Invoke(eventData);
            }

            public void OnInputUp(InputEventData eventData)
            {
                OnInputUpEvent?.Invoke(eventData);
            }
        }
    }

}
