// Stand-in for Unity's UI event system (UnityEngine.EventSystems): event data, handler interfaces, ExecuteEvents
// (calls the handlers on a GameObject), EventSystem (keeps the selection, telling the old and new selected
// objects; graphic raycasters hit the graphics under the point) and UIBehaviour.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public bool IsActive() => isActiveAndEnabled;
    }

    public partial class BaseEventData
    {
        readonly EventSystem _system;
        public BaseEventData(EventSystem eventSystem) { _system = eventSystem; }
        public GameObject selectedObject { get => _system ? _system.currentSelectedGameObject : null; set { if (_system) _system.SetSelectedGameObject(value); } }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module;
        public Vector3 worldPosition;
        public bool isValid => module != null && gameObject != null;
    }

    public abstract partial class BaseRaycaster : UIBehaviour { }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        [NonSerialized] GameObject _selected;
        [NonSerialized] bool _selecting;
        public GameObject currentSelectedGameObject => _selected;

        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }

        // The old selection gets OnDeselect, then the new one OnSelect.
        public void SetSelectedGameObject(GameObject selected)
        {
            // A nested call made while the selection is changing is dropped silently here, where
            // Unity logs an error before ignoring it.
            if (_selecting || selected == _selected) return;
            _selecting = true;
            var data = new BaseEventData(this);
            ExecuteEvents.Execute(_selected, data, ExecuteEvents.deselectHandler);
            _selected = selected;
            ExecuteEvents.Execute(_selected, data, ExecuteEvents.selectHandler);
            _selecting = false;
        }

        // Graphic raycasters (screen-space canvases) hit the raycast-target graphics under the point, the
        // last drawn (topmost) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            // Physics raycasters are not consulted, and canvas render mode and camera are ignored.
            // Results keep reverse child order within each raycaster rather than being sorted
            // across raycasters by sorting order and depth as Unity does.
            foreach (var raycaster in FindObjectsOfType<UnityEngine.UI.GraphicRaycaster>())
                foreach (var g in raycaster.GetComponentsInChildren<UnityEngine.UI.Graphic>().Reverse())
                    if (g.raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position))
                        raycastResults.Add(new RaycastResult { gameObject = g.gameObject, module = raycaster, worldPosition = eventData.position });
        }
        /// <summary>
        /// Always false here, whereas Unity reports whether the pointer's last raycast hit a UI
        /// object.
        /// </summary>
        public bool IsPointerOverGameObject() => false;
        public bool IsPointerOverGameObject(int pointerId) => false;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public static partial class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
        internal static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        internal static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);

        // Calls the handler on every active component of the object that implements T; true if one did.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (var h in target.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }
    }
}
