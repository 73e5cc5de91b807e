/*
 * Tracks which content object is chosen for animation and, in the Animating state, turns pointer
 * input and bounds-handle manipulation on that object into one stream of down, drag and up events.
 * OnEnable registers the component as a global pointer handler, so it receives every pointer event
 * and filters them by _state and by hit target. Selection happens either through a pointer down
 * while Selecting or through SelectObjectThroughBurgerMenu. Either way, listeners on the old
 * BoundsControlOverride are removed before the new one is stored and subscribed. While a selection
 * exists and the state is not Inactive, Update redraws a ghost highlight at the object each frame.
 */
using System;
using UnityEngine;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.UI;
using UnityEngine.EventSystems;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Synergy.Common.MRTKIntegration;

namespace VRMeetingRoom.AnimationSystem
{
    public class AnimationObjectSelector : MonoBehaviour, IMixedRealityPointerHandler
    {
        /// <summary>
        /// Inactive clears the selection and blocks all forwarding. Active keeps the selection and
        /// highlight but ignores pointer downs. Selecting lets a pointer down choose the object.
        /// Animating forwards pointer and handle events for the selected object only.
        /// </summary>
        public enum SelectorState
        {
            Inactive,
            Active,
            Selecting,
            Animating,
        }

        [SerializeField]
        private MixedRealityInputAction _inputAction;

        [SerializeField]
        private AnimationGhostObjectRenderer _objectHighlightRenderer;

        /// <summary>
        /// Gates the ghost drawing in Update. Nothing is drawn without a highlight renderer either.
        /// </summary>
        [SerializeField]
        private bool _shouldHighlightActiveObject;

        private SelectorState _state = SelectorState.Inactive;

        private GameObject _selectedObject;

        /// <summary>
        /// May be null when the selected object has no BoundsControlOverride. The bounds
        /// subscriptions always follow this field, so it must be unsubscribed before it is
        /// reassigned.
        /// </summary>
        private BoundsControlOverride _selectedBoundsControl;

        public event Action<GameObject> ObjectSelectionChangedEvent;

        public event Action<GameObject> AnimationPointerDownEvent;

        public event Action<GameObject> AnimationPointerUpEvent;

        public event Action<GameObject> AnimationPointerDragEvent;

        /// <summary>
        /// Inactive counts as no selection even if an object reference were still held.
        /// </summary>
        public bool HasSelection => _state != SelectorState.Inactive && _selectedObject != null;

        private void OnEnable()
        {
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityPointerHandler>(this);
            // Re-adds the listeners for an existing selection after a disable/enable cycle. This
            // matches the removal in OnDisable.
            SubscribeBoundsEvents();
        }

        private void OnDisable()
        {
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityPointerHandler>(this);
            UnsubscribeBoundsEvents();
        }

        private void Update()
        {
            if(_state == SelectorState.Inactive || _selectedObject == null)
            {
                return;
            }

            if (_shouldHighlightActiveObject && _objectHighlightRenderer != null)
            {
                // Uses the bounds' local center converted to world space, so the ghost sits at the
                // object's visual center rather than its pivot. Without bounds it falls back to
                // the transform position.
                var highlightPosition = _selectedBoundsControl != null
                    ? _selectedBoundsControl.TargetBounds.transform
                        .TransformPoint(_selectedBoundsControl.TargetBounds.center)
                    : _selectedObject.transform.position;
                _objectHighlightRenderer.DrawGhostObject(highlightPosition, _selectedObject.transform.rotation);
            }
        }

        public void SetSelectorState(SelectorState newState)
        {
            _state = newState;

            // Only Inactive drops the selection. Moving between Active, Selecting and Animating
            // keeps the current object.
            if(newState == SelectorState.Inactive)
            {
                _selectedObject = null;
                UnsubscribeBoundsEvents();
                _selectedBoundsControl = null;
            }
        }

        public GameObject GetSelectedObject()
        {
            return _selectedObject;
        }

        /// <summary>
        /// Selects directly without checking _state, and expects a non-null object. The unsubscribe
        /// must come before _selectedBoundsControl is replaced, or the old object's handles would
        /// keep raising events.
        /// </summary>
        public void SelectObjectThroughBurgerMenu(GameObject animationObject)
        {
            UnsubscribeBoundsEvents();

            _selectedObject = animationObject;
            _selectedBoundsControl = _selectedObject.GetComponent<BoundsControlOverride>();

            SubscribeBoundsEvents();

            _objectHighlightRenderer.Initialize(_selectedObject);
            ObjectSelectionChangedEvent?.Invoke(_selectedObject);
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            switch (_state)
            {
                // Pointer downs do nothing here. In Active this keeps a stray click from changing
                // the selection.
                case SelectorState.Inactive or SelectorState.Active:
                    break;

                case SelectorState.Selecting:
                    if (!IsValidEventAction(eventData))
                    {
                        return;
                    }

                    UnsubscribeBoundsEvents();

                    // The hit may be a child mesh, so the selection is the ObjectManipulator's
                    // HostTransform object, which is the transform that actually moves.
                    // IsValidEventAction has already confirmed that the manipulator exists.
                    var eventGameObject = eventData.Pointer.Result.Details.Object;
                    _selectedObject = eventGameObject
                        .GetComponentInParent<ObjectManipulator>()
                        .HostTransform.gameObject;

                    _selectedBoundsControl = _selectedObject.GetComponent<BoundsControlOverride>();
                    SubscribeBoundsEvents();
                    // The highlight is initialized before listeners are notified of the new
                    // selection.
                    _objectHighlightRenderer.Initialize(_selectedObject);
                    ObjectSelectionChangedEvent?.Invoke(_selectedObject);
                    break;

                case SelectorState.Animating:
                    if (!IsValidAnimationEvent(eventData))
                    {
                        return;
                    }

                    // This passes the stored host object, which IsValidAnimationEvent has matched
                    // against the manipulator's HostTransform.
                    AnimationPointerDownEvent?.Invoke(_selectedObject);
                    break;
            }
        }

        /// <summary>
        /// All three manipulation kinds share one start handler and one stop handler. The per-frame
        /// Ready events are C# events, while the others are UnityEvents. Each call needs a matching
        /// UnsubscribeBoundsEvents on the same control.
        /// </summary>
        private void SubscribeBoundsEvents()
        {
            if (_selectedBoundsControl == null)
            {
                return;
            }

            _selectedBoundsControl.ScaleStarted.AddListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnScalingReady += OnHandleScaling;
            _selectedBoundsControl.ScaleStopped.AddListener(OnHandleManipulationStopped);

            _selectedBoundsControl.RotateStarted.AddListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnRotationReady += OnHandleRotating;
            _selectedBoundsControl.RotateStopped.AddListener(OnHandleManipulationStopped);

            _selectedBoundsControl.TranslateStarted.AddListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnTranslationReady += OnHandleTranslating;
            _selectedBoundsControl.TranslateStopped.AddListener(OnHandleManipulationStopped);
        }

        private void UnsubscribeBoundsEvents()
        {
            if (_selectedBoundsControl == null)
            {
                return;
            }

            _selectedBoundsControl.ScaleStarted.RemoveListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnScalingReady -= OnHandleScaling;
            _selectedBoundsControl.ScaleStopped.RemoveListener(OnHandleManipulationStopped);

            _selectedBoundsControl.RotateStarted.RemoveListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnRotationReady -= OnHandleRotating;
            _selectedBoundsControl.RotateStopped.RemoveListener(OnHandleManipulationStopped);

            _selectedBoundsControl.TranslateStarted.RemoveListener(OnHandleManipulationStarted);
            _selectedBoundsControl.OnTranslationReady -= OnHandleTranslating;
            _selectedBoundsControl.TranslateStopped.RemoveListener(OnHandleManipulationStopped);
        }

        /// <summary>
        /// Forwards only in Animating, and only when the drag hits the selected object.
        /// </summary>
        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
            if (!IsValidAnimationEvent(eventData))
            {
                return;
            }

            AnimationPointerDragEvent?.Invoke(_selectedObject);
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            if (!IsValidAnimationEvent(eventData))
            {
                return;
            }

            AnimationPointerUpEvent?.Invoke(_selectedObject);
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        /// <summary>
        /// Handle manipulation is mapped to the same down/drag/up events as direct pointer input.
        /// Listeners therefore get one event stream whether the object or its handles are being
        /// dragged.
        /// </summary>
        private void OnHandleManipulationStarted()
        {   
            if(_state == SelectorState.Animating)
            {
                AnimationPointerDownEvent?.Invoke(_selectedObject);
            }
        }

        private void OnHandleScaling(Vector3 obj)
        {
            if (_state == SelectorState.Animating)
            {
                AnimationPointerDragEvent?.Invoke(_selectedObject);
            }
        }

        private void OnHandleRotating(Vector3 arg1, Vector3 arg2, float arg3)
        {
            if (_state == SelectorState.Animating)
            {
                AnimationPointerDragEvent?.Invoke(_selectedObject);
            }
        }

        private void OnHandleTranslating(Vector3 obj)
        {
            if (_state == SelectorState.Animating)
            {
                AnimationPointerDragEvent?.Invoke(_selectedObject);
            }
        }

        private void OnHandleManipulationStopped()
        {
            if (_state == SelectorState.Animating)
            {
                AnimationPointerUpEvent?.Invoke(_selectedObject);
            }
        }

        /// <summary>
        /// A target is valid when the hit object has both an IContentViewer and an
        /// ObjectManipulator among itself or its parents. Any exception while reading the pointer
        /// result is treated as an invalid target.
        /// </summary>
        private bool IsValidEventAction(MixedRealityPointerEventData eventData)
        {
            if (_state == SelectorState.Inactive)
            {
                return false;
            }

            try
            {
                var eventGameObject = eventData.Pointer.Result.Details.Object;
                return eventGameObject != null
                       && eventGameObject.GetComponentInParent<IContentViewer>() != null
                       && eventGameObject.GetComponentInParent<ObjectManipulator>() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: a pointer on a child mesh of the selected object resolves to the same host, so
        /// this returns true. A pointer on another content object resolves to a different host, so
        /// it returns false.
        /// </summary>
        private bool IsValidAnimationEvent(MixedRealityPointerEventData eventData)
        {
            if (_state != SelectorState.Animating || !IsValidEventAction(eventData))
            {
                return false;
            }

            // Reached only after IsValidEventAction has confirmed the hit object and its
            // ObjectManipulator.
            var hostTransformGameObject = eventData.Pointer.Result.Details.Object
                .GetComponentInParent<ObjectManipulator>().HostTransform.gameObject;
            return _selectedObject != null && hostTransformGameObject == _selectedObject;
        }
    }
}
