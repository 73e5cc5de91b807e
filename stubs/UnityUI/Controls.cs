// Stand-in for Unity's UI controls (UnityEngine.UI): Selectable and its kinds keep their values and raise their
// events (Button.onClick, Toggle and ToggleGroup, Slider, Scrollbar, ScrollRect, InputField); input reaches them
// through calls (onClick.Invoke(), the value setters, the pointer and selection handlers, ExecuteEvents).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1,
            fadeDuration = 0.1f,
        };
    }

    // The target graphic is tinted by state (colour-tint transition): disabled, pressed, selected or normal.
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        static readonly List<Selectable> _all = new List<Selectable>();
        [SerializeField] bool m_Interactable = true;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] Graphic m_TargetGraphic;
        [NonSerialized] bool _pointerDown, _selected;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
                Tint();
            }
        }

        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Tint(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; Tint(); } }

        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        protected override void OnEnable()
        {
            _all.Add(this);
            Tint();
        }

        protected override void OnDisable()
        {
            _all.Remove(this);
            _pointerDown = false;
            Tint();
        }

        void Tint()
        {
            if (m_TargetGraphic == null) return;
            // The highlighted colour is never chosen, because pointer enter and exit are not
            // handled here, unlike Unity, which tints a hovered control.
            var c = !IsInteractable() ? m_Colors.disabledColor : _pointerDown ? m_Colors.pressedColor : _selected ? m_Colors.selectedColor : m_Colors.normalColor;
            m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
        }

        public Selectable FindSelectableOnUp() => FindSelectable(transform.rotation * Vector3.up);
        public Selectable FindSelectableOnDown() => FindSelectable(transform.rotation * Vector3.down);

        // The nearest interactable selectable in the direction: the best ratio of distance along it to squared distance.
        Selectable FindSelectable(Vector3 dir)
        {
            Selectable best = null;
            float bestScore = 0;
            foreach (var s in _all)
            {
                if (s == this || !s || !s.IsInteractable()) continue;
                var d = s.transform.position - transform.position;
                float along = Vector3.Dot(dir, d);
                if (along <= 0) continue;
                float score = along / d.sqrMagnitude;
                if (score > bestScore) (best, bestScore) = (s, score);
            }
            return best;
        }

        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Any pointer button counts here, while Unity reacts only to the left button.
            if (IsInteractable()) Select();
            _pointerDown = true;
            Tint();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            _pointerDown = false;
            Tint();
        }

        public virtual void OnSelect(BaseEventData eventData) { _selected = true; Tint(); }
        public virtual void OnDeselect(BaseEventData eventData) { _selected = false; Tint(); }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group != null) m_Group._toggles.Remove(this);
                m_Group = value;
                if (m_Group != null && IsActive()) Join();
            }
        }

        void Join()
        {
            if (!m_Group._toggles.Contains(this)) m_Group._toggles.Add(this);
            if (m_IsOn) m_Group.TurnOthersOff(this, true);
        }

        // Switching on turns the group's others off; the group's last one on stays on unless the group allows none.
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive())
            {
                if (m_IsOn) m_Group.TurnOthersOff(this, notify);
                else if (!m_Group.allowSwitchOff && !m_Group._toggles.Any(t => t.m_IsOn)) m_IsOn = true;
            }
            if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1 : 0, 0, true);
            // When the last toggle of a group that allows none off is forced back on, listeners
            // hear nothing here. Unity instead invokes onValueChanged with true.
            if (notify && m_IsOn == value) onValueChanged.Invoke(m_IsOn);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group != null) Join();
        }

        protected override void OnDisable()
        {
            if (m_Group != null) m_Group._toggles.Remove(this);
            base.OnDisable();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public partial class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        internal readonly List<Toggle> _toggles = new List<Toggle>();
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        internal void TurnOthersOff(Toggle toggle, bool sendCallback)
        {
            foreach (var t in _toggles.ToArray())
                if (t != toggle)
                {
                    if (sendCallback) t.isOn = false;
                    else t.SetIsOnWithoutNotify(false);
                }
        }
    }

    public partial class Slider : Selectable
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }

        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] bool m_WholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        // Clamped to min/max and rounded for whole numbers; listeners hear of a change only.
        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            // Only the value is stored; no fill or handle rect is moved, unlike Unity's Slider.
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable
    {
        float _value;
        /// <summary>
        /// Clamps without raising any event, where Unity's Scrollbar also invokes onValueChanged
        /// and moves its handle.
        /// </summary>
        public float value { get => _value; set => _value = Mathf.Clamp01(value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public partial class ScrollRectEvent : UnityEvent<Vector2> { }

        Vector2 _normalizedPosition = new Vector2(0, 1);
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public RectTransform content { get; set; }
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1;

        // 0..1 on each axis (y: 1 at the top); listeners hear of a change.
        public Vector2 normalizedPosition
        {
            get => _normalizedPosition;
            set
            {
                // The position is only a stored value that moves no content. Elastic clamps at
                // once like Clamped, whereas Unity moves the content and lets Elastic spring back
                // over several frames.
                var v = movementType == MovementType.Unrestricted ? value : new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == _normalizedPosition) return;
                _normalizedPosition = v;
                m_OnValueChanged.Invoke(v);
            }
        }

        public float verticalNormalizedPosition { get => _normalizedPosition.y; set => normalizedPosition = new Vector2(_normalizedPosition.x, value); }

        // A wheel step moves the view by the delta times the sensitivity, against the part of the content that is out of view.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            var d = data.scrollDelta * scrollSensitivity;
            var hidden = content.rect.size - ((RectTransform)transform).rect.size;
            normalizedPosition = _normalizedPosition + new Vector2(hidden.x > 0 ? -d.x / hidden.x : 0, hidden.y > 0 ? d.y / hidden.y : 0);
        }
    }

    public partial class InputField : Selectable, IPointerClickHandler
    {
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(_text);
            }
        }

        public void ForceLabelUpdate() { }
        /// <summary>
        /// Clicking does nothing here, where Unity activates the field for typing; ForceLabelUpdate
        /// likewise refreshes no label.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { }
    }
}
