/*
 * Lets MRTK pointers pick up and carry this object, and reports the grab through IXRInteractable.
 * OnPointerDown decides between a near and a far grab, stores the pointer and works out the
 * object's rotation relative to the grip and its offset from the hit point. OnPointerDragged uses
 * those values to place the object on each drag event. OnPointerUp and ForceRelease clear the grab
 * state and raise OnReleased. GrabNextFrame starts a grab without a pointer event by using a
 * pointer component on a given transform. The UnityEvents fire on every pointer callback, whether
 * or not a grab happens.
 */
using System.Linq;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using UnityEngine.Events;
using BelvoTo.XRCore;


namespace VRMeetingRoom.MRTKIntegration
{

    public class MRTKInteractable : MonoBehaviour, IXRInteractable, IMixedRealityPointerHandler
    {
        [SerializeField] private bool _isGrabbable = true;
        /// <summary>
        /// Near pointers can grab only when both this flag and _isGrabbable are set; the default of
        /// false turns off direct hand grabs.
        /// </summary>
        [SerializeField] private bool _isDirectInteractable = false;
        /// <summary>
        /// Far pointers can grab only when both this flag and _isGrabbable are set.
        /// </summary>
        [SerializeField] private bool _isRemoteInteractable = true;
        /// <summary>
        /// When smoothing is on, each drag event covers 10 × deltaTime of the remaining gap, which
        /// is about one sixth per event at 60 fps.
        /// </summary>
        [SerializeField] private bool _isMovementSmoothed = true;

        [Space]

        public UnityEvent PointerClicked;
        public UnityEvent PointerDown; public UnityEvent PointerUp; public UnityEvent PointerDragged;

        // private state
        private bool _isGrabbed = false;
        /// <summary>
        /// Set by near grabs and by WaitFrameAndGrab. OnPointerUp uses it to decide which kinds of
        /// pointer may release the object.
        /// </summary>
        private bool _isDirectGrabbed = false;

        /// <summary>
        /// Replaced on each accepted grab and in WaitFrameAndGrab. It is read by drag handling and
        /// by the interactor position and rotation getters.
        /// </summary>
        private MRTKPointerData _currentPointerData;
        /// <summary>
        /// The object's rotation expressed in grip space, captured at grab time.
        /// </summary>
        private Quaternion _objectToGripRotation;
        /// <summary>
        /// The first value is the hit point in the pointer's local frame. The second is the world
        /// offset from the hit point to the object's centre, fixed at grab time.
        /// </summary>
        private Vector3 _pointerLocalGrabPoint; private Vector3 _grabToObject;

        #region IXRInteractable
        public bool IsGrabbable => _isGrabbable;
        public bool IsDirectInteractable => _isDirectInteractable;
        public bool IsRemoteInteractable => _isRemoteInteractable;
        public bool IsGrabbed => _isGrabbed;

        public event System.Action OnGrabbed;

        public event System.Action OnReleased;

        /// <summary>
        /// Returns the last stored pointer, which is still kept after a release.
        /// </summary>
        public Vector3 GetCurrentInteractorPosition()
        {
            return _currentPointerData.Pointer.Position;
        }

        public Quaternion GetCurrentInteractorRotation()
        {
            return _currentPointerData.Pointer.Rotation;
        }
        #endregion

        #region IMixedRealityPointerHandler
        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
            PointerClicked?.Invoke();
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            // Pointer data is stored only after the grab checks pass, so a down event that is
            // rejected keeps the pointer used by the interactor position getters.
            var pointerData = new MRTKPointerData(eventData.Pointer, eventData.Pointer.Result.Details.Point);

            PointerDown?.Invoke();
            // Check if near interaction or far interaction is used
            if (eventData.Pointer is IMixedRealityNearPointer)
            {
                if (!_isGrabbable || !_isDirectInteractable) return;
                _isDirectGrabbed = true;
            }
            else
            {
                Debug.Log($"MRTKInteractable: TEST: IS REMOTE GRAB", this);
                if (!_isGrabbable || !_isRemoteInteractable) return;
                _isDirectGrabbed = false;
            }

            _currentPointerData = pointerData;

            // invert the grip rotation in hand, create a local concept as reference for moving and rotating
            Quaternion gripRotationInHand = Quaternion.identity;
            // The first SpatialGrip interaction on the controller supplies the grip rotation.
            // Without one, identity is used, so the object keeps the rotation it had at grab time.
            var rotationInput = eventData.Pointer.Controller.Interactions.FirstOrDefault(i => i.InputType == DeviceInputType.SpatialGrip);
            if (rotationInput != null)
            {
                gripRotationInHand = rotationInput.RotationData;
            }
            // With an unturned grip, the drag computes grip × inverse(grip0) × object0, which
            // gives back object0.
            Quaternion invertGripRotationInHand = Quaternion.Inverse(gripRotationInHand);

            // assign local rotation and position variables
            _objectToGripRotation = invertGripRotationInHand * this.transform.rotation;
            _pointerLocalGrabPoint = Quaternion.Inverse(eventData.Pointer.Rotation) * (_currentPointerData.GrabPoint - eventData.Pointer.Position);
            // Right after the grab, GrabPoint minus pointer position equals the rotated local grab
            // point, so the first drag frame lands on the object's own position.
            _grabToObject = this.transform.position - _currentPointerData.GrabPoint; // calculate the position between the current grabbing point of the pointer and the center of the object

            _isGrabbed = true;
            this.OnGrabbed?.Invoke();
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
            if (_isGrabbed)
            {
                // The stored pointer is used rather than eventData.Pointer, so only the grabbing
                // pointer's pose moves the object.
                var pointer = _currentPointerData.Pointer;
                Quaternion gripRotationInHand = Quaternion.identity;
                var rotationInput = pointer.Controller.Interactions.FirstOrDefault(i => i.InputType == DeviceInputType.SpatialGrip);
                if (rotationInput != null)
                {
                    gripRotationInHand = rotationInput.RotationData;
                }

                // The current grip rotation is applied on top of the grip-relative rotation stored
                // at grab time.
                Quaternion newWorldRotation = gripRotationInHand * _objectToGripRotation;
                // Example: the pointer is at the origin with identity rotation, the hit point is
                // (0,0,1) and the object is at (0,0,2), so the stored local point is (0,0,1) and
                // the offset is (0,0,1). When the pointer moves to (1,0,0), the object goes to
                // (1,0,2).
                Vector3 newWorldPosition = pointer.Position + ((pointer.Rotation * _pointerLocalGrabPoint) + _grabToObject) * 1f;

                if (_isMovementSmoothed)
                {
                    transform.position = Vector3.Lerp(transform.position, newWorldPosition, Time.deltaTime * 10);
                    transform.rotation = Quaternion.Lerp(transform.rotation, newWorldRotation, Time.deltaTime * 10);
                }
                else
                {
                    transform.position = newWorldPosition;
                    transform.rotation = newWorldRotation;
                }
            }

            // Fires on every drag, even when nothing is grabbed.
            PointerDragged?.Invoke();
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            PointerUp?.Invoke();

            // Sphere and poke pointers release only direct grabs, and other pointers release only
            // far grabs, so a far pointer's up event cannot drop an object held in the hand.
            if (eventData.Pointer is SpherePointer || eventData.Pointer is PokePointer)
            {
                // These pointers release the object only when it is held by a near grab; otherwise
                // only PointerUp has fired.
                if (!_isDirectGrabbed) return;
                _isGrabbed = false;
                _isDirectGrabbed = false;
                this.OnReleased?.Invoke();
            }
            else if (eventData.Pointer is PokePointer)
            {
                return;
            }
            else
            {
                // While grabbable and not direct-grabbed, any far pointer up clears _isGrabbed and
                // raises OnReleased, even if no grab was active.
                if (!_isGrabbable || _isDirectGrabbed) return;
                _isGrabbed = false;
                this.OnReleased?.Invoke();
            }
        }
        #endregion

        /// <summary>
        /// The grab starts after the end of the current frame, not during this call.
        /// </summary>
        public void GrabNextFrame(Transform controllerTransform)
        {
            StartCoroutine(WaitFrameAndGrab(controllerTransform));
        }

        public void ForceRelease()
        {
            // The check makes repeated calls raise OnReleased only once per grab.
            if (!_isGrabbed) return;

            _isGrabbed = false;
            _isDirectGrabbed = false;
            this.OnReleased?.Invoke();
        }

        private System.Collections.IEnumerator WaitFrameAndGrab(Transform controllerTransform)
        {
            var waitForFrame = new WaitForEndOfFrame();
            yield return waitForFrame;
            // LookAt turns the object's forward axis toward the controller.
            this.transform.LookAt(controllerTransform); // makes object immediately face controller
            // The controller's GameObject must carry an IMixedRealityPointer, because the
            // constructor reads its rotation and position. The drag then uses the rotation and
            // offsets stored by the last OnPointerDown.
            _currentPointerData = new MRTKPointerData(controllerTransform.gameObject.GetComponent<IMixedRealityPointer>(), controllerTransform.position);

            _isGrabbed = true;
            _isDirectGrabbed = true;
            this.OnGrabbed?.Invoke();
        }

        /// <summary>
        /// Stores the grab point in the pointer's local frame so GrabPoint follows the pointer as
        /// it moves and turns. Example: with the pointer at the origin, identity rotation and a
        /// world point of (0,0,1), the local point is (0,0,1); after the pointer turns 90° about Y,
        /// GrabPoint is (1,0,0).
        /// </summary>
        private struct MRTKPointerData
        {
            public IMixedRealityPointer Pointer;
            private Vector3 _initialGrabPointInPointer;

            public Vector3 GrabPoint { get { return Pointer.Rotation * _initialGrabPointInPointer + Pointer.Position; } }
            public bool IsNearPointer { get { return Pointer is IMixedRealityNearPointer; } }

            public MRTKPointerData(IMixedRealityPointer pointer, Vector3 worldGrabPoint)
            {
                this.Pointer = pointer;
                _initialGrabPointInPointer = Quaternion.Inverse(pointer.Rotation) * (worldGrabPoint - pointer.Position);
            }
        }
    }
}
