/*
 * Shows a message with one close button and runs the queued close callbacks once when it is
 * closed. The panel starts hidden and is toggled with SetActive.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace BelvoTo.Synergy.Shared.UI
{
    public class ErrorPanel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private Button _closeButton;
        [SerializeField] private TMP_Text _closeButtonText;

        private bool shown = false;
        private Action _closeCallback = null;
        
        private void Awake()
        {
            gameObject.SetActive(shown);
        }

        public void Show(string message, Action OnClose, string buttonText ="OK")
        {
            shown = true;
            gameObject.SetActive(shown);

            if (OnClose != null)
            {
                // Callbacks are combined with +=, so several Show calls before one close all run
                // on that close, in the order they were added.
                _closeCallback += OnClose;
            }

            // Removing before adding keeps a single DoClose listener however often Show is called.
            _closeButton.onClick.RemoveListener(DoClose);
            _closeButton.onClick.AddListener(DoClose);
            _messageText.text = message;
            _closeButtonText.text = buttonText;
        }

        public void DoClose()
        {
            shown = false;
            gameObject.SetActive(shown);
            // The callbacks are detached before they run, so a callback that calls Show again
            // registers for the next close rather than being cleared.
            Action callback = _closeCallback;
            _closeCallback = null;
            _closeButton.onClick.RemoveListener(DoClose);
            if (callback != null)
            {
                callback();
            }
        }
    }
}
