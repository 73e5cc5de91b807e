/*
 * Styles a TMP input field from a stylesheet with the same rules as the dropdown: state colors,
 * text and placeholder colors, translucency, plus corner radius and font for the Standard layout.
 * It also shows a colored border on the translucent image while the field has focus. On desktop,
 * ApplyStylesheet hooks the field's onSelect and onDeselect events. In VR, Start subscribes to the
 * keyboard state's focus, and OnKeyboardFocusChanged switches the border on or off. The border
 * values restored on deselect are captured on each ApplyStylesheet run.
 */
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using BelvoTo.UnityUtil;
using UnityEngine.UI;
using LeTai.TrueShadow;
using TMPro;
using Synergy.SynergyAppState;
using Synergy.StateManager;

namespace Common.CVI
{
    public class StylableInput : StylableComponent
    {
        [SerializeField]
        protected CviColor _color = CviColor.White;

        [SerializeField]
        protected bool _blueSelectionBorder = true;

        [SerializeField]
        protected bool _autoDetectTextColor = true;

        [SerializeField]
        protected CviColor _textColor = CviColor.Gray;

        [SerializeField]
        protected bool _autoDetectPlaceholderColor = true;

        [SerializeField]
        protected CviColor _placeholderColor = CviColor.Gray;

        [SerializeField]
        protected bool _enableTranslucency = true;

        /// <summary>
        /// Set by select and cleared by deselect, so a deselect with no prior select does not
        /// overwrite the border with the captured values.
        /// </summary>
        private bool _isSelected;
        private bool _originalBorderEnabled;
        private float _originalBorderWidth;
        private TranslucentImage.EBorderStyle _originalBorderStyle;
        /// <summary>
        /// Only assigned in VR and null on desktop, which is why OnKeyboardFocusChanged uses
        /// null-conditional access.
        /// </summary>
        private VrKeyboardState _keyboardState;
        /// <summary>
        /// Set first in OnDestroy so that focus, select and deselect callbacks arriving afterwards
        /// return without touching the image.
        /// </summary>
        private bool _hasBeenDestroyed;

        public CviColor Color
        {
            get
            {
                return _color;
            }

            set
            {
                _color = value;
                ApplyStylesheet();
            }
        }

        /// <summary>
        /// Start returns at the await; the focus subscription is made later, once the VR keyboard
        /// state singleton is available.
        /// </summary>
        protected override async void Start()
        {
            base.Start();

            var platformState = SynergyStateManager.GetSingleton<PlatformState>(this);

            if (platformState != null && platformState.IsVR)
            {
                _keyboardState = await SynergyStateManager.GetSingletonAsync<VrKeyboardState>(this);
                SynergyStateManager.Subscribe(_keyboardState, OnKeyboardFocusChanged, _keyboardState.CurrentFocus);
            }
        }

        protected override void OnDestroy()
        {
            _hasBeenDestroyed = true;

            // RemoveAllListeners drops every runtime listener on these two events, not only the
            // ones this component added.
            SynergyStateManager.ClearAllSubscriptions(this);
            InputField.onSelect.RemoveAllListeners();
            InputField.onDeselect.RemoveAllListeners();

            base.OnDestroy();
        }

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
            {
                return;
            }

            // The check comes after the base call, so base styling still runs when there is no
            // input field.
            if (InputField == null)
            {
                return;
            }
 
            if (_color != CviColor.None)
            {
                var color = GetCviColor(_color, InputField.textComponent.color, stylesheet);

                // Same rule as the dropdown: a red channel above 0.3 darkens the text by 0.4. For
                // example, a fill of (0.2,0.2,0.2) gives text of (0.6,0.6,0.6,1).
                int colorMultiplier = color.r > .3f ? -1 : 1;
                float amount = .4f * colorMultiplier;

                InputField.colors = new ColorBlock()
                {
                    normalColor = color.WithAlpha(color.a * 0.95f),
                    highlightedColor = color.WithAlpha(color.a * 0.8f),
                    pressedColor = color.WithAlpha(color.a * 0.8f),
                    selectedColor = color,
                    disabledColor = color.WithAlpha(color.a * 0.5f),
                    colorMultiplier = 1
                };

                if (!_autoDetectTextColor)
                {
                    InputField.textComponent.color = GetCviColor(_textColor, InputField.textComponent.color, stylesheet);
                }
                else
                {
                    if (_enableTranslucency)
                    {
                        InputField.textComponent.color = GetCviColor(CviColor.White, UnityEngine.Color.white, stylesheet);
                    }
                    else
                    {
                        InputField.textComponent.color = new Color(color.r + amount, color.g + amount, color.b + amount, 1);
                    }
                }

                if (InputField.placeholder != null)
                {
                    if (!_autoDetectPlaceholderColor)
                    {
                        InputField.placeholder.GetComponent<TMP_Text>().color = GetCviColor(_placeholderColor, InputField.placeholder.GetComponent<TMP_Text>().color, stylesheet);
                    }
                    else
                    {
                        // Reads the normalColor and text color just assigned above, so the
                        // placeholder becomes their per-channel midpoint with alpha 1.
                        Color thisColor = InputField.colors.normalColor;
                        Color textColor = InputField.textComponent.color;

                        InputField.placeholder.GetComponent<TMP_Text>().color = new Color(
                            (thisColor.r + textColor.r) / 2,
                            (thisColor.g + textColor.g) / 2,
                            (thisColor.b + textColor.b) / 2,
                            1
                        );
                    }
                }
            }

            if (TranslucentImage != null)
            {
                TranslucentImage.EnableTranslucency = _enableTranslucency;
            }

            if (_layout == Layout.Standard)
            {
                ApplyCornerRadius(stylesheet.InputFieldCornerRadius);
                // The stylesheet font is only applied for the Standard layout.
                InputField.fontAsset = stylesheet.Font;
            }

            if (_blueSelectionBorder && TranslucentImage != null)
            {
                // Captured on every run with the flag on, and read back by OnInputFieldDeselected.
                _originalBorderStyle = TranslucentImage.BorderStyle;
                _originalBorderEnabled = TranslucentImage.EnableBorder;
                _originalBorderWidth = TranslucentImage.BorderWidth;

                var platformState = SynergyStateManager.GetSingleton<PlatformState>(this);

                // Only apply on desktop - VR has its own focus handling via keyboard state
                if (platformState == null || !platformState.IsVR)
                {
                    // Remove existing listeners to prevent duplicates
                    InputField.onSelect.RemoveListener(OnInputFieldSelected);
                    // Removing before adding keeps a single registration however often
                    // ApplyStylesheet runs.
                    InputField.onSelect.AddListener(OnInputFieldSelected);

                    InputField.onDeselect.RemoveListener(OnInputFieldDeselected);
                    InputField.onDeselect.AddListener(OnInputFieldDeselected);
                }
            }
        }

        /// <summary>
        /// The string parameter matches the field's event signature and is unused. The border
        /// becomes a small colored border with a small falloff.
        /// </summary>
        private void OnInputFieldSelected(string input)
        {
            if (!_blueSelectionBorder || TranslucentImage == null || _hasBeenDestroyed)
            {
                return;
            }

            _isSelected = true;

            TranslucentImage.BorderStyle = TranslucentImage.EBorderStyle.Colored;
            TranslucentImage.BorderWidth = GetBorderWidth(TranslucentImage.EBorderWidth.Small);
            // FalloffDistance is not among the captured values, so deselect leaves it at the small
            // setting.
            TranslucentImage.FalloffDistance = GetFalloffDistance(TranslucentImage.EFallOffDistance.Small);
            TranslucentImage.EnableBorder = true;
        }

        private void OnInputFieldDeselected(string input)
        {
            // Restores only after a matching select, and resets the style, width and enabled flag
            // to the captured values.
            if (!_isSelected || !_blueSelectionBorder || TranslucentImage == null || _hasBeenDestroyed)
            {
                return;
            }

            _isSelected = false;

            TranslucentImage.BorderStyle = _originalBorderStyle;
            TranslucentImage.BorderWidth = _originalBorderWidth;
            TranslucentImage.EnableBorder = _originalBorderEnabled;
        }

        private void OnKeyboardFocusChanged()
        {
            if (_hasBeenDestroyed)
            {
                return;
            }
            
            if (!_blueSelectionBorder)
            {
                return;
            }

            // A reference comparison: the border turns on only when the focused behaviour's
            // InputField is this field. Empty focus or another field's focus turns it off.
            if (_keyboardState?.CurrentFocus?.Value?.Behaviour == null || _keyboardState?.CurrentFocus?.Value?.Behaviour?.Value?.InputField != InputField)
            {
                OnInputFieldDeselected("");
            }
            else
            {
                OnInputFieldSelected("");
            }
        }
    }
}
