/*
 * A procedure builder text input whose background, text colours, font size and corner radius are
 * fixed constants rather than per-instance settings. Awake can redirect styling to an override
 * image and adds a ForwardScrollEvents component if none is present. Update submits a focused
 * multiline field on Ctrl+Enter or Command+Enter, because plain Enter inserts a newline in that
 * mode. ApplyStylesheet builds the field's ColorBlock from one silver colour at several alphas,
 * sets the font and text colours, and turns off translucency and border in favour of a TrueShadow.
 * It also stretches the "Text Area" child to fill the field minus a horizontal margin.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LeTai.Asset.TranslucentImage;
using LeTai.TrueShadow;
using BelvoTo.UnityUtil;

namespace Common.CVI
{
    public class StylableProcedureBuilderInput : StylableComponent
    {
        private const CviColor _backgroundColor = CviColor.Silver;
        private const CviColor _textColor = CviColor.DarkGray;
        private const CviColor _placeholderColor = CviColor.Gray;
        private const float _cornerRadius = 10;
        private const float _fontSize = 56;
        [SerializeField]
        private TranslucentImage _overrideImage;
        [SerializeField]
        private float _horizontalTextMargin = 20;

        public override bool DrawDefaultInspector => true;

        private void Awake()
        {
            // Because this swap happens in Awake, later ApplyStylesheet calls style the override
            // image, including its shadow and corner radius.
            if (_overrideImage != null)
                TranslucentImage = _overrideImage;

            if (GetComponent<ForwardScrollEvents>() == null)
                gameObject.AddComponent<ForwardScrollEvents>();
        }

        protected override void Update()
        {
            if (InputField == null || !InputField.isFocused)
                return;

            // Only MultiLineNewline needs this shortcut. Other line types are left to TMP's own
            // Enter handling.
            if (InputField.lineType != TMP_InputField.LineType.MultiLineNewline)
                return;

            // GetKeyDown is true only on the frame the key goes down, so holding Enter submits
            // once.
            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter))
                return;

            var ctrlFlag = Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl);
            var commandFlag = Input.GetKey(KeyCode.RightCommand) || Input.GetKey(KeyCode.LeftCommand);

            if (ctrlFlag || commandFlag)
                Submit();
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
                return;

            if (InputField == null)
                return;

            // Background

            var backgroundColor = GetCviColor(_backgroundColor, InputField.textComponent.color, stylesheet);

            // Every state is derived from one background colour by scaling its alpha. At alpha 1
            // that gives normal 0.4, highlighted and pressed 0.8, disabled 0.5 and selected 1. The
            // object initializer leaves fadeDuration at 0, so state changes are instant.
            InputField.colors = new ColorBlock
            {
                normalColor = backgroundColor.WithAlpha(backgroundColor.a * 0.4f),
                highlightedColor = backgroundColor.WithAlpha(backgroundColor.a * 0.8f),
                pressedColor = backgroundColor.WithAlpha(backgroundColor.a * 0.8f),
                selectedColor = backgroundColor,
                disabledColor = backgroundColor.WithAlpha(backgroundColor.a * 0.5f),
                colorMultiplier = 1
            };

            // Text

            InputField.fontAsset = stylesheet.Font;
            // The fixed 56 point size overrides anything set on the field. Only the font itself
            // comes from the stylesheet.
            InputField.pointSize = _fontSize;
            InputField.textComponent.color = GetCviColor(_textColor, InputField.textComponent.color, stylesheet);

            if (InputField.placeholder != null)
                InputField.placeholder.GetComponent<TMP_Text>().color = GetCviColor(_placeholderColor, InputField.placeholder.GetComponent<TMP_Text>().color, stylesheet);

            // Translucent Panel

            if (TranslucentImage != null)
            {
                // Translucency and border are switched off here, and the shadow below gives the
                // field its edge instead.
                TranslucentImage.EnableTranslucency = false;
                TranslucentImage.EnableBorder = false;

                // An existing shadow is reused, so applying the stylesheet again does not stack
                // extra TrueShadow components.
                var shadow = TranslucentImage.GetComponent<TrueShadow>();
                if (shadow == null)
                    shadow = TranslucentImage.gameObject.AddComponent<TrueShadow>();

                // A 60% black shadow with zero offset and spread gives an even 16-unit glow on all
                // sides.
                shadow.Color = new Color(0.0f, 0.0f, 0.0f, 0.6f);
                shadow.OffsetDistance = 0.0f;
                shadow.Size = 16;
                shadow.Spread = 0.0f;
            }

            // Full-stretch anchors with a negative width delta inset the text on both sides. With
            // a margin of 20, the area is 40 units narrower than the field, 20 in from each edge,
            // at full height and centred.
            var textAreaGameObject = FindChildWithName("Text Area");
            if (textAreaGameObject != null)
            {
                var rectTransform = textAreaGameObject.GetComponent<RectTransform>();
                rectTransform.pivot = new Vector2(0.5f, 0.5f);
                rectTransform.anchorMin = Vector2.zero;
                rectTransform.anchorMax = Vector2.one;
                rectTransform.anchoredPosition = new Vector2(0, 0);
                rectTransform.sizeDelta = new Vector2(-_horizontalTextMargin * 2.0f, 0);
            }

            // This fixed radius applies whatever the layout is.
            ApplyCornerRadius(_cornerRadius);
        }

        /// <summary>
        /// The field's own onSubmit handlers receive the current text, as if TMP had submitted it.
        /// Deactivating then drops focus, so Update's isFocused check prevents a second submit.
        /// </summary>
        private void Submit()
        {
            if (InputField == null)
                return;

            InputField.onSubmit?.Invoke(InputField.text);
            InputField.DeactivateInputField();
        }
    }
}
