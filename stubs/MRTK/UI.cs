// Stand-in for Mixed Reality Toolkit 2 UI and solvers (Microsoft.MixedReality.Toolkit.UI, .UI.BoundsControl,
// .Utilities.Solvers, touchable UI in .Input): components keep their settings and raise their UnityEvents when they
// are invoked (a click, a pointer press on a manipulator); solvers do not move anything.
using System;
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using UnityEngine.Events;

namespace Microsoft.MixedReality.Toolkit.UI
{
    public class Interactable : MonoBehaviour
    {
        [SerializeField] UnityEvent onClick = new UnityEvent();
        [SerializeField] bool isEnabled = true;

        public UnityEvent OnClick => onClick;
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
        public bool IsInteractive { get; set; } = true;
        public bool IsToggled { get; set; }

        /// <summary>Raises OnClick, unless the button is disabled and the click is not forced.</summary>
        public void TriggerOnClick(bool force = false)
        {
            if (force || (IsEnabled && IsInteractive)) onClick.Invoke();
        }
    }

    public class ManipulationEventData
    {
        public ObjectManipulator ManipulationSource { get; set; }
        public IMixedRealityPointer Pointer { get; set; }
    }

    [Serializable]
    public class ManipulationEvent : UnityEvent<ManipulationEventData> { }

    /// <summary>Raises manipulation started when a pointer presses on it and ended when it lets go.</summary>
    public class ObjectManipulator : MonoBehaviour, IMixedRealityPointerHandler
    {
        [SerializeField] Transform hostTransform = null;
        [SerializeField] ManipulationEvent onManipulationStarted = new ManipulationEvent();
        [SerializeField] ManipulationEvent onManipulationEnded = new ManipulationEvent();

        public Transform HostTransform { get => hostTransform != null ? hostTransform : transform; set => hostTransform = value; }
        public ManipulationEvent OnManipulationStarted { get => onManipulationStarted; set => onManipulationStarted = value; }
        public ManipulationEvent OnManipulationEnded { get => onManipulationEnded; set => onManipulationEnded = value; }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
            => onManipulationStarted.Invoke(new ManipulationEventData { ManipulationSource = this, Pointer = eventData.Pointer });

        /// <summary>
        /// Raises ended on every pointer release, even for a pointer that never pressed here and
        /// while other pointers still hold it; the toolkit's manipulator ends only when its last
        /// held pointer lets go.
        /// </summary>
        public void OnPointerUp(MixedRealityPointerEventData eventData)
            => onManipulationEnded.Invoke(new ManipulationEventData { ManipulationSource = this, Pointer = eventData.Pointer });

        /// <summary>
        /// Dragging does nothing in this stub, so the host transform never moves; the toolkit's
        /// manipulator moves it while pointers drag.
        /// </summary>
        public void OnPointerDragged(MixedRealityPointerEventData eventData) { }
        public void OnPointerClicked(MixedRealityPointerEventData eventData) { }
    }
}

namespace Microsoft.MixedReality.Toolkit.UI.BoundsControl
{
    /// <summary>Keeps its bounds and events; it shows no handles, so nothing raises the events by itself.</summary>
    public class BoundsControl : MonoBehaviour
    {
        [SerializeField] BoxCollider targetBounds = null;

        public BoxCollider TargetBounds => targetBounds != null ? targetBounds : targetBounds = GetComponent<BoxCollider>();
        public BoxCollider BoundsOverride { get; set; }
        public UnityEvent RotateStarted { get; set; } = new UnityEvent();
        public UnityEvent RotateStopped { get; set; } = new UnityEvent();
        public UnityEvent ScaleStarted { get; set; } = new UnityEvent();
        public UnityEvent ScaleStopped { get; set; } = new UnityEvent();
        public UnityEvent TranslateStarted { get; set; } = new UnityEvent();
        public UnityEvent TranslateStopped { get; set; } = new UnityEvent();
    }
}

namespace Microsoft.MixedReality.Toolkit.Input
{
    public class NearInteractionTouchableUnityUI : MonoBehaviour
    {
        [SerializeField] float debounceThreshold = 0.01f;

        public float DebounceThreshold { get => debounceThreshold; set => debounceThreshold = value; }
    }
}

namespace Microsoft.MixedReality.Toolkit.Utilities.Solvers
{
    public class SolverHandler : MonoBehaviour
    {
        [SerializeField] Vector3 additionalOffset = Vector3.zero;
        [SerializeField] Vector3 additionalRotation = Vector3.zero;
        [SerializeField] bool updateSolvers = true;

        public Vector3 AdditionalOffset { get => additionalOffset; set => additionalOffset = value; }
        public Vector3 AdditionalRotation { get => additionalRotation; set => additionalRotation = value; }
        public bool UpdateSolvers { get => updateSolvers; set => updateSolvers = value; }
        public Transform TransformOverride { get; set; }
    }

    public abstract class Solver : MonoBehaviour { }

    public class Follow : Solver { }
}

namespace Microsoft.MixedReality.Toolkit.Experimental.UI
{
    internal static class NamespaceAnchor { }
}

namespace Microsoft.MixedReality.Toolkit.Physics
{
    internal static class NamespaceAnchor { }
}
