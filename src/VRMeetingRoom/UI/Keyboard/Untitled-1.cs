/*
 * Opens a shared on-screen keyboard when the attached TMP input field is selected. Each keyboard
 * edit writes back into the field, and submitting raises OnSubmitEvent before closing the
 * keyboard.
 */
using TMPro;
using UnityEngine;
using Synergy.Common.Setup;
using UnityEngine.Events;

namespace VRMeetingRoom.UI.Keyboard
{
    [RequireComponent(typeof(TMP_InputField))]
    public class UIKeyboardInputField : MonoBehaviour
    {
        private ReferenceManager _refMan;

        private TMP_InputField _inputField;

        [SerializeField] public SubmitEvent OnSubmitEvent;

        private void Start()
        {
            _refMan = CommonSetupScript.StaticReference as ReferenceManager;
            _inputField = GetComponent<TMP_InputField>();
            // Hooked in Start, so selections before the first frame do not open the keyboard.
            _inputField.onSelect.AddListener(OpenKeyboard);
        }

        private void OpenKeyboard(string arg0)
        {
            _refMan.Keyboard.SetKeyboardActive(true, OnInputUpdated, OnSubmit, _inputField);
        }

        private void OnSubmit(string s)
        {
            OnSubmitEvent?.Invoke(s);
            _refMan.Keyboard.SetKeyboardNotActive();
        }

        private void OnInputUpdated(string s)
        {
            // Replaces the whole field text with the keyboard's current string.
            _inputField.text = s;
        }
    }

    /// <summary>
    /// A concrete non-generic subclass gives the inspector a serializable event type that takes a
    /// string.
    /// </summary>
    [System.Serializable]
    public class SubmitEvent : UnityEvent<string>
    {
    }
}
