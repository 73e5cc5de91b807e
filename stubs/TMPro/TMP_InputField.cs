// Stand-in for TextMesh Pro (TMPro): TMP_InputField and TMP_Dropdown keep their values and raise their events.
// The input field's text obeys its line type and content type; ActivateInputField focuses it on the next frame
// (selecting it, which raises onSelect); deselection ends the edit (onEndEdit, then onDeselect). Keys reach a
// focused field through UnityEngine.StandIn.UIInput (the host's or a test's typing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber, Name, Password, Pin }
        public enum LineType { SingleLine, MultiLineNewline = 2 }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public partial class SelectionEvent : UnityEvent<string> { }

        string _text = "";
        ContentType _contentType;
        float _pointSize = 14;
        [NonSerialized] int _caret;
        [NonSerialized] bool _focused, _activate;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public LineType lineType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool shouldHideMobileInput { get; set; }
        public bool shouldActivateOnSelect { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255, 50f / 255, 50f / 255, 1);
        public bool isFocused => _focused;
        public float preferredHeight => textComponent != null ? textComponent.preferredHeight : 0;

        // The text component takes the point size.
        public float pointSize
        {
            get => _pointSize;
            set { _pointSize = value; if (textComponent != null) textComponent.fontSize = value; }
        }

        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        // Any content type but Standard makes a single-line field.
        public ContentType contentType
        {
            get => _contentType;
            set { _contentType = value; if (value != ContentType.Standard) lineType = LineType.SingleLine; }
        }

        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, _text.Length); }
        public int stringPosition { get => _caret; set => caretPosition = value; }
        public void MoveTextStart(bool shift) => _caret = 0;
        public void ForceLabelUpdate() { if (textComponent != null) textComponent.text = _text; }

        // A single-line field drops line breaks; a validating content type drops the characters it does not allow.
        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
            var kept = "";
            foreach (var ch in value) if (Validate(kept, kept.Length, ch) != '\0') kept += ch;
            if (kept == _text) return;
            _text = kept;
            _caret = Math.Min(_caret, _text.Length);
            ForceLabelUpdate();
            if (placeholder != null) placeholder.enabled = _text.Length == 0;
            if (sendCallback) onValueChanged.Invoke(_text);
        }

        // The character the content type lets in at pos, or '\0'.
        char Validate(string text, int pos, char ch)
        {
            switch (_contentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(ch) || ch == '-' && pos == 0 && !text.Contains('-') ? ch : '\0';
                case ContentType.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                case ContentType.Pin: return char.IsDigit(ch) ? ch : '\0';
                default: return ch;
            }
        }

        // A typed character goes through onValidateInput (or the content type) and is inserted at the caret;
        // '\b' deletes back; '\n' submits unless the field takes new lines.
        internal void Type(char ch)
        {
            if (!_focused) return;
            if (ch == '\n' && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(_text);
                DeactivateInputField();
                return;
            }
            if (ch == '\b')
            {
                if (_caret > 0) { int at = _caret - 1; SetText(_text.Remove(at, 1), true); _caret = at; }
                return;
            }
            int pos = _caret;
            ch = onValidateInput != null ? onValidateInput(_text, pos, ch) : Validate(_text, pos, ch);
            if (ch == '\0') return;
            pos = Math.Min(_caret, _text.Length);
            SetText(_text.Insert(pos, ch.ToString()), true);
            _caret = Math.Min(pos + 1, _text.Length);
        }

        public void ActivateInputField()
        {
            if (IsActive() && IsInteractable()) _activate = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            _activate = false;
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }

        // Focus comes in the frame after ActivateInputField, with the caret at the end.
        void LateUpdate()
        {
            if (!_activate) return;
            _activate = false;
            if (_focused) return;
            _focused = true;
            _caret = _text.Length;
            var es = EventSystem.current;
            if (es == null) onSelect.Invoke(_text);
            else if (es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            if (!_focused && shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(_text);
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }

    public partial class TMP_Dropdown : Selectable
    {
        [Serializable] public partial class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }

        List<OptionData> _options = new List<OptionData>();
        int _value;
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public TMP_Text captionText { get; set; }
        public Graphic placeholder { get; set; }
        public bool IsExpanded => false;
        public List<OptionData> options { get => _options; set { _options = value; RefreshShownValue(); } }

        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        // Clamped to the options; listeners hear of a change only.
        void Set(int input, bool sendCallback)
        {
            input = Mathf.Clamp(input, 0, Math.Max(0, _options.Count - 1));
            bool changed = input != _value;
            _value = input;
            RefreshShownValue();
            if (changed && sendCallback) onValueChanged.Invoke(_value);
        }

        // The caption shows the chosen option's text; the placeholder shows while there is none.
        public void RefreshShownValue()
        {
            var o = _value < _options.Count ? _options[_value] : null;
            if (captionText != null) captionText.text = o?.text ?? "";
            if (placeholder != null) placeholder.enabled = o == null;
        }

        public void AddOptions(List<string> options) { _options.AddRange(options.Select(o => new OptionData(o))); RefreshShownValue(); }
        public void ClearOptions() { _options.Clear(); _value = 0; RefreshShownValue(); }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Keys for the UI stand-in's input fields: what a user types into the focused field.</summary>
    public static partial class UIInput
    {
        /// <summary>Types the characters into the field ('\n' submits a single-line field, '\b' deletes back).</summary>
        public static void Type(TMPro.TMP_InputField field, string chars) { foreach (var c in chars) field.Type(c); }
    }
}
