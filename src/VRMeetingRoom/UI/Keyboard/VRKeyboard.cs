/*
 * Opens and closes a world-space VR keyboard through a keyboard manager in response to keyboard
 * focus changes in shared app state. Setup closes any open keyboard, awaits the keyboard and
 * platform state singletons, and then subscribes to the focus. After that, each focus change
 * either opens a keyboard matching the focused entry's behaviour and wires its callbacks, or
 * closes the keyboard when focus clears. SetKeyboardActive offers a direct open and close path
 * with fixed options, and SetTagSearchInputField reveals the tag search list inside whichever
 * keyboard was opened last.
 */
using Synergy.StateManager;
using TMPro;
using UnityEngine;
using Synergy.SynergyAppState;
using BelvoTo.ContentSystem.Tags;
using BelvoTo.UiKeyboard;


namespace VRMeetingRoom.UI.Keyboard
{
    /// <summary>
    /// Script for handling the keyboard on vr platforms
    /// The GetChildKeyboard() function is used from the original scripts to link with the existing keyboard input justification
    /// </summary>
    public class VRKeyboard : MonoBehaviour
    {
        [SerializeField] private Transform _VRKeyboardOffset;
        [SerializeField] private GameObject _keyboardPrefab;
        [SerializeField] private GameObject _noInputFieldKeyboard;
        [SerializeField] private GameObject _tagCollectionKeyboard;
        [SerializeField] private KeyboardManager _keyboardManager;
        private UiKeyboard _keyboard;
        private VrKeyboardState _keyboardState;
        private VRKeyboardUserState _currentKeyboardFocus;
        private TagSearchButtonCollection _tagSearchButtonCollection;
        private PlatformState _platformState;

        /// <summary>
        /// Declared async void, so callers cannot await it or receive its exceptions; focus changes
        /// are handled only after both awaits finish, which ensures _platformState is set before
        /// OnKeyboardFocusChanged reads it.
        /// </summary>
        public async void Setup()
        {
            Debug.Log("Keyboard Setup");
            SetKeyboardNotActive();
            _keyboardState = await SynergyStateManager.GetSingletonAsync<VrKeyboardState>(this);

            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

            SynergyStateManager.Subscribe<VrKeyboardState>(_keyboardState, OnKeyboardFocusChanged,
                                                           _keyboardState.CurrentFocus);
        }
        private void OnDestroy() {
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void OnKeyboardFocusChanged()
        {
            // A null state value and a null focus both mean that no field has focus.
            _currentKeyboardFocus = _keyboardState.CurrentFocus?.Value;

            if (_currentKeyboardFocus is not null)
            {
                // Captured by the submit lambda below, so it keeps calling this focus's handler
                // even after _currentKeyboardFocus changes.
                var keyboardFocus = _currentKeyboardFocus;
                // The string the keyboard passes on submit is dropped, because the focus handler's
                // Submit takes no argument.
                _keyboard = _keyboardManager.OpenKeyboard(
                    DetermineKeyboardPrefab(keyboardFocus.Behaviour.Value.KeyboardType),
                    _VRKeyboardOffset,
                    null,
                    keyboardFocus.CallbackHandler.SetInput,
                    keyboardFocus.CallbackHandler.CharInvoked,
                    _ => keyboardFocus.CallbackHandler.Submit(),
                    null,
                    keyboardFocus.Behaviour.Value.CloseKeyboardOnSubmit,
                    keyboardFocus.Behaviour.Value.InputField,
                    keyboardFocus.CallbackHandler.BackSpace,
                    keyboardFocus.Behaviour.Value.OpenWithCapsLock,
                    keyboardFocus.Behaviour.Value.OpenWithShiftEnabled);

                // Outside visionOS the opened keyboard takes the default prefab's local scale,
                // even when the tag or no-input-field prefab was chosen.
                if (!_platformState.IsVisionOS.Value)
                {
                    _keyboard.transform.localScale = _keyboardPrefab.transform.localScale;
                }

                // The search includes inactive children; the tag list stays hidden until
                // SetTagSearchInputField enables it.
                _tagSearchButtonCollection = _keyboard.GetComponentInChildren<TagSearchButtonCollection>(true);
                if (_tagSearchButtonCollection != null)
                {
                    _tagSearchButtonCollection.gameObject.SetActive(false);
                }
            }
            else
            {
                SetKeyboardNotActive();
            }
        }

        private GameObject DetermineKeyboardPrefab(KeyboardType keyboardType)
        {
            // Default and any unlisted type use the default prefab.
            GameObject keyboardToOpen = _keyboardPrefab;

            switch (keyboardType)
            {
                case KeyboardType.Default:
                    break;
                case KeyboardType.Tag:
                    keyboardToOpen = _tagCollectionKeyboard;
                    break;
                case KeyboardType.NoInputField:
                    keyboardToOpen = _noInputFieldKeyboard;
                    break;
            }

            return keyboardToOpen;
        }

        public void SetKeyboardNotActive()
        {
            SetKeyboardActive(false, null, null, null);
        }

        public void SetKeyboardActive(bool keyboardVisible, System.Action<string> onInputUpdated,
                                      System.Action<string> onSubmit, TMP_InputField field,
                                      bool useAlternativeKeyboard = false)
        {
            Debug.Log("SetKeyboardActive " + keyboardVisible);
            if (!keyboardVisible)
            {
                // Clearing the field makes GetChildKeyboard return null after closing.
                _keyboardManager.CloseKeyboard(_keyboard);
                _keyboard = default;
                return;
            }

            Debug.Log("Keyboard setactive ");

            // Always uses the default prefab; by argument position, as in the focus path, it
            // closes on submit, has no char or backspace handlers, starts with caps lock off and
            // starts with shift on.
            _keyboard = _keyboardManager.OpenKeyboard(
                _keyboardPrefab,
                _VRKeyboardOffset,
                null,
                onInputUpdated,
                null,
                onSubmit,
                null,
                true,
                field,
                null,
                false,
                true);

            _tagSearchButtonCollection = _keyboard.GetComponentInChildren<TagSearchButtonCollection>(true);
            if (_tagSearchButtonCollection != null)
            {
                _tagSearchButtonCollection.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns null while no keyboard is open.
        /// </summary>
        public UiKeyboard GetChildKeyboard()
        {
            return _keyboard;
        }

        public void SetTagSearchInputField(TMP_InputField searchField,
                                           System.Action<TagButton> tagCollectionOnContentSelected)
        {
            if (_tagSearchButtonCollection != null)
            {
                _tagSearchButtonCollection.SetInputField(searchField);
                // Each call adds another handler to the same collection without removing earlier
                // ones, so repeated calls deliver selections to every handler added.
                _tagSearchButtonCollection.ContentSelected += tagCollectionOnContentSelected;
                _tagSearchButtonCollection.gameObject.SetActive(true);
            }
        }
    }
}
