/*
 * Attaches a tool to the MRTK pointer that holds it. An accepted pointer down points the
 * SolverHandler at the pointer's transform, turns solvers on and calls Grab on the
 * ToolWrapperBase; the holding pointer's up event reverses all three. Pointer events are filtered
 * by ignored input actions, and both pointer and focus events by allowed handedness and, unless
 * far manipulation is on, by near pointers only. Only one pointer can hold the tool at a time. A
 * nested handler registered globally with the input system sends every pointer up into the same
 * release path, so the tool is released even when the up event is not routed to this object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.Utilities.Solvers;
using UnityEngine.EventSystems;
using BelvoTo.Synergy.Shared.Tools;

namespace VRMeetingRoom.MRTKIntegration
{

    [RequireComponent(typeof(ToolWrapperBase), typeof(SolverHandler))]
    public class MRTK_ToolGrabHandler : MonoBehaviour, IMixedRealityPointerHandler, IMixedRealityFocusHandler
    {
        
    
        [Header("MRTK")]

        [SerializeField, Tooltip("MRTK input actions to be ignored when receiving MixedRealityPointerEvents")]
        private List<MixedRealityInputAction> _ignoreInputActions;

        [SerializeField, Tooltip("MRTK handedness to be allowed when receiving MixedRealityPointerEvents")]
        private Handedness handedness;

        /// <summary>
        /// When false, only IMixedRealityNearPointer pointers pass the checks, for focus events as
        /// well as pointer events.
        /// </summary>
        [SerializeField] private bool _allowFarManipulation = false;

        /// <summary>
        /// Not null while the tool is held, which blocks further pointer downs; only a pointer up
        /// from this same pointer clears it.
        /// </summary>
        private IMixedRealityPointer _activePointer = null;

        [Header("Events")]

        [SerializeField] private FocusEvent _onFocusEnter;
        [SerializeField] private FocusEvent _onFocusExit;

        [SerializeField] private PointerEvent onPointerDownEvent;
        [SerializeField] private PointerEvent onPointerUpEvent;


        public FocusEvent OnFocusEnter => _onFocusEnter;
        public FocusEvent OnFocusExit => _onFocusExit;

        public PointerEvent OnPointerDownEvent => onPointerDownEvent;
        public PointerEvent OnPointerUpEvent => onPointerUpEvent;
        

        private SolverHandler _solverHandler;
        private ToolWrapperBase _toolWrapperBase;

        
        private GlobalPointerUpCheck _pointerUpCheck;

        protected virtual void Awake()
        {
            _solverHandler = GetComponent<SolverHandler>();
            // Solver updates stay off until a pointer grabs the tool.
            _solverHandler.UpdateSolvers = false;

            _toolWrapperBase = GetComponent<ToolWrapperBase>();
            // The constructor registers the handler with the input system. The cast is needed
            // because OnPointerUp is implemented explicitly.
            _pointerUpCheck = new GlobalPointerUpCheck();
            _pointerUpCheck.OnPointerUp += ((IMixedRealityPointerHandler)this).OnPointerUp;
        }

        private void OnDestroy()
        {
            _pointerUpCheck.OnPointerUp -= ((IMixedRealityPointerHandler)this).OnPointerUp;
            _pointerUpCheck?.Unregister();
        }


        #region IMixedRealityFocusHandler
        /// <inheritdoc/>
        void IMixedRealityFocusHandler.OnFocusEnter(FocusEventData eventData)
        {
            // Focus events skip the ignored-action check that pointer events apply.
            if (CannotUseFocusEventData(eventData)) return;
            _onFocusEnter.Invoke(eventData);
        }

        /// <inheritdoc/>
        void IMixedRealityFocusHandler.OnFocusExit(FocusEventData eventData)
        {
            if (CannotUseFocusEventData(eventData)) return;
            _onFocusExit.Invoke(eventData);
        }
        #endregion

        #region IMixedRealityPointerHandler
        /// <inheritdoc/>
        void IMixedRealityPointerHandler.OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        /// <inheritdoc/>
        void IMixedRealityPointerHandler.OnPointerDown(MixedRealityPointerEventData eventData)
        {
            // While one pointer holds the tool, down events from any other pointer are ignored.
            if (CannotUsePointerEvent(eventData) || _activePointer != null) return;

            // The solver needs a transform to follow, so a pointer that is not a MonoBehaviour
            // never starts a grab and _activePointer stays null.
            MonoBehaviour monoBehaviourPointer = eventData.Pointer as MonoBehaviour;
            if (monoBehaviourPointer == null) return;

            _activePointer = eventData.Pointer;

            _solverHandler.TransformOverride = monoBehaviourPointer.transform;
            _solverHandler.UpdateSolvers = true;

            _toolWrapperBase.Grab(eventData.Pointer);

            onPointerDownEvent.Invoke(eventData);
        }

        /// <inheritdoc/>
        void IMixedRealityPointerHandler.OnPointerDragged(MixedRealityPointerEventData eventData)
        {
        }

        /// <inheritdoc/>
        void IMixedRealityPointerHandler.OnPointerUp(MixedRealityPointerEventData eventData)
        {
            // Only the pointer holding the tool releases it. When the same up event arrives both
            // here and through the global check, the second finds no active pointer.
            if (CannotUsePointerEvent(eventData) || _activePointer != eventData.Pointer) return;

            _activePointer = null;

            // With solvers stopped, the tool stays where the solver last placed it.
            _solverHandler.UpdateSolvers = false;

            _toolWrapperBase.Release(eventData.Pointer);

            onPointerUpEvent.Invoke(eventData);
        }
        #endregion



        /// <summary>
        /// The conditions are evaluated in order, so a null pointer returns true before the list
        /// lookup runs.
        /// </summary>
        private bool CannotUsePointerEvent(MixedRealityPointerEventData eventData)
            => eventData.Pointer == null
            || _ignoreInputActions.Contains(eventData.MixedRealityInputAction)
            || !CanUseHandedness(eventData.Pointer) 
            || !IsManipulationAllowd(eventData.Pointer);

        private bool CannotUseFocusEventData(FocusEventData eventData) 
            => !CanUseHandedness(eventData.Pointer) || !IsManipulationAllowd(eventData.Pointer);

        private bool CanUseHandedness(IMixedRealityPointer pointer)
        {
            // A pointer without a controller is never accepted, for focus or pointer events.
            if(pointer == null || pointer.Controller == null) return false;

            // Handedness is a set of flags, so Both and Any match a single left or right
            // controller.
            switch (handedness)
            {
                case Handedness.None:
                case Handedness.Other:
                    return false;
                case Handedness.Left:
                case Handedness.Right:
                case Handedness.Both:
                case Handedness.Any:
                    // Example: Left masked with a Right controller gives zero and is rejected;
                    // Both masked with a Right controller gives Right and is accepted.
                    return (handedness & pointer.Controller.ControllerHandedness) != 0;
            }

            // Flag combinations that are not listed in the switch are rejected.
            return false;
        }

        /// <summary>
        /// Near pointers always pass; far pointers pass only when far manipulation is allowed.
        /// </summary>
        private bool IsManipulationAllowd(IMixedRealityPointer pointer) =>
            _allowFarManipulation || pointer as IMixedRealityNearPointer != null;


        /// <summary>
        /// For case if pointer can no longer receive input events because it is working on another object to force drop action.
        /// </summary>
        private class GlobalPointerUpCheck : IMixedRealityPointerHandler
        {
            public event Action<MixedRealityPointerEventData> OnPointerUp;

            public GlobalPointerUpCheck()
            {
                // Global registration delivers every pointer up, whatever has focus. If no input
                // system is available, nothing is registered, and only pointer ups routed to this
                // object release the tool.
                CoreServices.InputSystem?.RegisterHandler<IMixedRealityPointerHandler>(this);
            }

            public void Unregister()
            {
                CoreServices.InputSystem?.UnregisterHandler<IMixedRealityPointerHandler>(this);
            }

            /// <inheritdoc/>
            public void OnPointerDown(MixedRealityPointerEventData eventData)
            {
            }

            /// <inheritdoc/>
            public void OnPointerDragged(MixedRealityPointerEventData eventData)
            {
            }

            /// <inheritdoc/>
            void IMixedRealityPointerHandler.OnPointerUp(MixedRealityPointerEventData eventData)
            {
                // Only up events are forwarded; down, drag and click events are ignored here.
                OnPointerUp?.Invoke(eventData);
            }

            /// <inheritdoc/>
            public void OnPointerClicked(MixedRealityPointerEventData eventData) { }
        }


        /// <summary>
        /// Concrete [Serializable] subclasses let the Inspector show and store these typed events.
        /// </summary>
        [Serializable]
        public class FocusEvent : UnityEvent<FocusEventData>
        {
        }

        [Serializable]
        public class PointerEvent : UnityEvent<MixedRealityPointerEventData>
        {
        }
    }
}
