/*
 * Runs a three-button dialog. Show sets the message, each button's label and one action per
 * button, then activates the panel. Any button runs its action, if set, and then hides the panel.
 * Hide clears all three actions, so a Show's callbacks fire at most once and never carry over to
 * the next Show.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.UI
{
    public class SaveAndExitPanel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private Button _saveButton;
        [SerializeField] private Button _exitButton;
        [SerializeField] private Button _cancelButton;

        private Action _saveAction;
        private Action _exitAction;
        private Action _cancelAction;

        /// <summary>
        /// Pairs a button label with an optional callback; the one-argument constructor gives a
        /// button that only closes the panel.
        /// </summary>
        public struct ButtonSettings
        {
            public string text;
            public Action onClick;

            public ButtonSettings(string text, Action onClick)
            {
                this.text = text;
                this.onClick = onClick;
            }

            public ButtonSettings(string text)
            {
                this.text = text;
                onClick = null;
            }
        }

        private void Awake()
        {
            _saveButton.onClick.AddListener(() =>
            {
                // The action runs before Hide, because Hide nulls all stored actions.
                _saveAction?.Invoke();
                Hide();
            });

            _exitButton.onClick.AddListener(() =>
            {
                _exitAction?.Invoke();
                Hide();
            });

            _cancelButton.onClick.AddListener(() =>
            {
                _cancelAction?.Invoke();
                Hide();
            });
        }

        /// <summary>
        /// The title argument becomes the panel's message text.
        /// </summary>
        public void Show(string title, ButtonSettings saveButtonSettings, ButtonSettings exitButtonSettings, ButtonSettings cancelButtonSettings)
        {
            _messageText.text = title;
            SetButtonText(_saveButton, saveButtonSettings.text);
            SetButtonText(_exitButton, exitButtonSettings.text);
            SetButtonText(_cancelButton, cancelButtonSettings.text);

            _saveAction = saveButtonSettings.onClick;
            _exitAction = exitButtonSettings.onClick;
            _cancelAction = cancelButtonSettings.onClick;
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            ClearOneTimeEvents();
            gameObject.SetActive(false);
        }

        private void ClearOneTimeEvents()
        {
            _saveAction = null;
            _exitAction = null;
            _cancelAction = null;
        }

        private void SetButtonText(Button button, string text)
        {
            // Writes to the first TMP_Text found on the button or its children; a button without
            // one throws here.
            button.GetComponentInChildren<TMP_Text>().text = text;
        }
    }
}
