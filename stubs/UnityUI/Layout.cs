// Stand-in for Unity's UI layout and canvas helpers (UnityEngine.UI, UnityEngine.EventSystems): layout groups,
// fitters and the scaler keep their settings and compute no layout; the graphic raycaster hits nothing;
// EventTrigger calls its entries' callbacks when it is clicked.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public partial class HorizontalLayoutGroup : LayoutGroup { }
    public partial class VerticalLayoutGroup : LayoutGroup { }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio { get; set; } = 1;
    }

    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
    }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster { }

    public partial class CanvasUpdateRegistry
    {
        /// <summary>
        /// Both methods always return false in this stub, unlike Unity, where they return true
        /// while the CanvasUpdateRegistry is rebuilding layout or graphics.
        /// </summary>
        public static bool IsRebuildingLayout() => false;
        public static bool IsRebuildingGraphics() => false;
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerClick = 4 }

    public partial class EventTrigger : MonoBehaviour, IPointerClickHandler
    {
        [Serializable] public partial class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public partial class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] List<Entry> m_Delegates;
        public List<Entry> triggers { get => m_Delegates ??= new List<Entry>(); set => m_Delegates = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            foreach (var e in triggers.ToArray()) if (e.eventID == EventTriggerType.PointerClick) e.callback?.Invoke(eventData);
        }
    }
}
