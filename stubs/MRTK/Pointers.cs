// Stand-in for Mixed Reality Toolkit 2 pointers (Microsoft.MixedReality.Toolkit.Input): pointer components keep
// their settings and sit where their transform is, but no focus provider runs, so they point at nothing and their
// result stays empty.
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit.Input
{
    public struct FocusDetails
    {
        public GameObject Object { get; set; }
        public Vector3 Point { get; set; }
        public RaycastHit LastRaycastHit { get; set; }
    }

    public interface IPointerResult
    {
        FocusDetails Details { get; }
        GameObject CurrentPointerTarget { get; }
    }

    public class PointerHitResult : IPointerResult
    {
        public FocusDetails Details { get; set; }
        public GameObject CurrentPointerTarget { get; set; }
    }

    public interface IMixedRealityCursor
    {
        void SetVisibility(bool visible);
    }

    public interface IMixedRealityPointer
    {
        IMixedRealityController Controller { get; set; }
        IMixedRealityInputSource InputSourceParent { get; }
        bool IsActive { get; set; }
        IPointerResult Result { get; }
        Vector3 Position { get; }
        Quaternion Rotation { get; }
    }

    public interface IMixedRealityNearPointer : IMixedRealityPointer { }

    public abstract class BaseControllerPointer : MonoBehaviour, IMixedRealityPointer
    {
        [SerializeField] Handedness handedness = Handedness.None;
        [SerializeField] protected Transform raycastOrigin = null;
        IMixedRealityController _controller;

        public Handedness Handedness { get => handedness; set => handedness = value; }

        public IMixedRealityController Controller
        {
            get => _controller;
            set
            {
                _controller = value;
                if (value != null) handedness = value.ControllerHandedness;
            }
        }

        public IMixedRealityInputSource InputSourceParent => _controller?.InputSource;
        /// <summary>
        /// Nothing sets this here, so it stays false until a caller sets it; in the toolkit the
        /// pointer mediator switches it every frame.
        /// </summary>
        public bool IsActive { get; set; }
        public IPointerResult Result { get; } = new PointerHitResult();
        public IMixedRealityCursor BaseCursor { get; set; }
        public virtual Vector3 Position => raycastOrigin != null ? raycastOrigin.position : transform.position;
        public virtual Quaternion Rotation => raycastOrigin != null ? raycastOrigin.rotation : transform.rotation;

        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
    }

    public abstract class LinePointer : BaseControllerPointer
    {
        BaseMixedRealityLineDataProvider _lineBase;

        public BaseMixedRealityLineDataProvider LineBase => _lineBase != null ? _lineBase : _lineBase = GetComponent<BaseMixedRealityLineDataProvider>();

        /// <summary>Called by the toolkit after it updated the line renderers; the stand-in runs no scene query, so only
        /// subclasses call it.</summary>
        protected virtual void PostUpdateLineRenderers() { }
    }

    public class ShellHandRayPointer : LinePointer { }

    public class SpherePointer : BaseControllerPointer, IMixedRealityNearPointer
    {
        [SerializeField] float sphereCastRadius = 0.1f;

        public float SphereCastRadius { get => sphereCastRadius; set => sphereCastRadius = value; }
    }

    public class PokePointer : BaseControllerPointer, IMixedRealityNearPointer { }

    public abstract class BaseMousePointer : BaseControllerPointer { }

    public class TouchPointer : LinePointer { }
}

namespace Microsoft.MixedReality.Toolkit.Utilities
{
    /// <summary>A line the pointer draws; it keeps its enabled state and draws nothing.</summary>
    public abstract class BaseMixedRealityLineDataProvider : MonoBehaviour { }
}
