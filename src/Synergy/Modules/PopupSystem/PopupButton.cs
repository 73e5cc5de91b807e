/*
 * Holds one popup button's label, optional click action and color theme. Label and color can be
 * changed after construction, but the action is fixed.
 */
using Common.CVI;
using System;

namespace Synergy.Modules.PopupSystem
{
    public class PopupButton
    {
        public string Text { get; private set; }
        public Action OnClick { get; }
        /// <summary>
        /// Applied only when some button in the same list is not Bright; otherwise the popup picks
        /// default colors.
        /// </summary>
        public StylableButton.ColorTheme Color { get; private set; }

        public PopupButton(string text, Action onClick = null, StylableButton.ColorTheme buttonColor = StylableButton.ColorTheme.Bright)
        {
            this.Text = text;
            OnClick = onClick;
            Color = buttonColor;
        }

        public void SetText(string text)
        {
            Text = text;
        }

        public void SetColor(StylableButton.ColorTheme color)
        {
            Color = color;
        }
    }
}
