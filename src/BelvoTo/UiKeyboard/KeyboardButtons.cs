/*
 * Drives the keyboard's pin and close buttons and its mode indicators. SetButtonActions attaches
 * caller callbacks to whichever buttons are assigned. The switch methods flip each graphic's
 * enabled flag rather than setting a state, so each pair shows one consistent mode only if it
 * starts as opposites and is always toggled together.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.UiKeyboard
{
    public class KeyboardButtons : MonoBehaviour
    {
        [SerializeField] private Button _pinButton;
        [SerializeField] private Button _closeButton;

        [SerializeField]
        private Image _pinOff;

        [SerializeField] private Image _pinOn;
        [SerializeField] private Image _abcModeOn;
        [SerializeField] private Image _123ModeOn;

        [SerializeField] private TMP_Text _abcModeTextOn;
        [SerializeField] private TMP_Text _123ModeTextOn;


        public void SetButtonActions(Action pinAction, Action closeAction)
        {
            if (_pinButton != null)
                _pinButton.onClick.AddListener(() => { pinAction(); });

            if (_closeButton != null)
                _closeButton.onClick.AddListener(() => { closeAction(); });
        }

        /// <summary>
        /// Unlike the mode toggle, this has no null checks, so both pin images must be assigned.
        /// </summary>
        public void SwitchImage()
        {
            _pinOff.enabled = !_pinOff.enabled;
            _pinOn.enabled = !_pinOn.enabled;
        }

        public void SwitchImageOfModes()
        {
            if (_abcModeOn != null)
                _abcModeOn.enabled = !_abcModeOn.enabled;

            if (_123ModeOn != null)
                _123ModeOn.enabled = !_123ModeOn.enabled;

            if (_abcModeTextOn != null)
                _abcModeTextOn.enabled = !_abcModeTextOn.enabled;

            if (_123ModeTextOn != null)
                _123ModeTextOn.enabled = !_123ModeTextOn.enabled;
        }

        /// <summary>
        /// Shows or hides the close button's whole GameObject, not just its interactivity.
        /// </summary>
        public void SetCloseButtonActive(bool active)
        {
            if (_closeButton != null)
                _closeButton.gameObject.SetActive(active);
        }
    }
}
