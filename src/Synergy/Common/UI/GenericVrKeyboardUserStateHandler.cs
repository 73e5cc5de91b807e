/*
 * Outside VR no listeners are added at all. In VR, every TMP_InputField under this object,
 * inactive ones included, is hooked so that selecting it publishes a fresh VRKeyboardUserState and
 * makes that state the keyboard's current focus. The keyboard then calls back through SetInput,
 * which overwrites the field's text, and Submit, which fires the field's onSubmit. A single
 * coroutine watches the last touched field and releases focus once the focus still belongs to this
 * handler's state while that field is disabled or inactive in the hierarchy.
 */
using System;
using System.Collections.Generic;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Synergy.Common.UI
{
    public class GenericVrKeyboardUserStateHandler : MonoBehaviour, VRKeyboardUserState.ICallbackHandler
    {
        private VrKeyboardState   _vrKeyboardState;
        /// <summary>
        /// The state published on the latest selection; comparing it with CurrentFocus.Value tells
        /// whether this handler still owns the keyboard.
        /// </summary>
        private VRKeyboardUserState _vrKeyboardUserState;
        private PlatformState _platformState;
        private TMP_InputField _latestWatched;
        /// <summary>
        /// Holds at most one running closer coroutine; null means none is running.
        /// </summary>
        private Coroutine      _delayedCloser;

        private void Start()
        {
            // Fields are only crawled once PlatformState exists, so in non-VR builds _subbedFields
            // stays empty and OnDestroy has nothing to remove.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>();
                if (_platformState.IsVR)
                {
                    CrawlInputFieldsInChildren();
                }
            });

            SynergyStateManager.WaitForSingleton<VrKeyboardState>(this, () =>
            {
                _vrKeyboardState = SynergyStateManager.GetSingleton<VrKeyboardState>();
            });
        }

        /// <summary>
        /// The exact delegate instances are kept because RemoveListener only detaches the same
        /// delegate that was added.
        /// </summary>
        private readonly List<Tuple<TMP_InputField, UnityAction<string>, UnityAction<string>>>
            _subbedFields = new List<Tuple<TMP_InputField, UnityAction<string>, UnityAction<string>>>();

        private void CrawlInputFieldsInChildren()
        {
            // Passing true includes inactive children, but fields created after Start are never
            // subscribed.
            TMP_InputField[] componentsInChildren = GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                TMP_InputField inputField = componentsInChildren[i];
                if (inputField != null)
                {
                    // Each closure captures its own loop-local inputField and ignores the text
                    // argument the event passes.
                    UnityAction<string> unityAction = delegate(string arg0) { OnInputFieldSelect(inputField); };
                    UnityAction<string> unityAction2 = delegate(string arg0) { OnInputFieldDeselect(inputField); };

                    inputField.onSelect.AddListener(unityAction);
                    inputField.onDeselect.AddListener(unityAction2);
                    _subbedFields.Add(new(inputField, unityAction, unityAction2));
                }
            }
        }

        private void OnDestroy()
        {
            foreach (var tuple in _subbedFields)
            {

                tuple.Item1.onSelect.RemoveListener(tuple.Item2);
                tuple.Item1.onDeselect.RemoveListener(tuple.Item3);
            }
        }

        private void OnDisable()
        {
            if (_delayedCloser != null)
            {
                StopCoroutine(_delayedCloser);
                _delayedCloser = null;
            }

            // Focus is only released when this handler's state still holds it, so another user's
            // focus is left alone.
            if (_vrKeyboardState?.CurrentFocus?.Value == _vrKeyboardUserState)
            {
                _vrKeyboardState?.CallbackHandler?.ReleaseFocus();
            }
        }

        private void OnInputFieldDeselect(TMP_InputField inputField)
        {
            RefreshDeactivation(inputField);
        }

        private void RefreshDeactivation(TMP_InputField inputField)
        {
            // Repeated events for the same field are ignored; switching fields only retargets the
            // running coroutine, which reads _latestWatched every frame.
            if (inputField == _latestWatched)
            {
                return;
            }

            _latestWatched = inputField;
            if (_delayedCloser == null)
            {
                _delayedCloser = StartCoroutine(CloseKeyboardWhenInactiveOrDeactivated());
            }
        }

        private void OnInputFieldSelect(TMP_InputField inputField)
        {
            SetVrKeyboardUserStateInputField(inputField);
            RefreshDeactivation(inputField);
        }

        private void SetVrKeyboardUserStateInputField(TMP_InputField inputField)
        {
            inputField.ActivateInputField();
            
            //assume the focused field is a login input field
            KeyboardBehaviour behaviour = new KeyboardBehaviour()
            {
                InputField = inputField,
                CloseKeyboardOnSubmit = true,
            };

            // The nearest KeyboardTypeSpecifier up the hierarchy chooses the layout; without one
            // the Default keyboard is used.
            var keyboardTypeSpecifier = inputField.GetComponentInParent<VR_Meeting_Room.UI.Keyboard.KeyboardTypeSpecifier>();
            behaviour.KeyboardType = keyboardTypeSpecifier != null
                ? keyboardTypeSpecifier.KeyboardType
                : KeyboardType.Default;

            if (behaviour.KeyboardType == KeyboardType.Tag)
            {
                Debug.LogError(
                    "Tag keyboard is not yet implemented for use with the GenericVrKeyboardUserStateHandler.");
            }

            _vrKeyboardUserState = null;
            // A new state object per selection means the previous one no longer equals
            // CurrentFocus.Value once focus is set below.
            _vrKeyboardUserState               = new VRKeyboardUserState();
            _vrKeyboardUserState.CallbackHandler = this;
            _vrKeyboardUserState.Publish();

            // Behaviour is set before the focus, so it is already on the state when CurrentFocus
            // changes.
            _vrKeyboardUserState.Behaviour.Set(behaviour);
            _vrKeyboardState.CurrentFocus.Set(_vrKeyboardUserState);
        }

        private void OnSubmit(TMP_InputField inputField)
        {
            // Submitting cancels the pending close and forgets the watched field, then hands the
            // current text to the field's own onSubmit listeners.
            if (_delayedCloser != null)
            {
                _latestWatched = null;
                StopCoroutine(_delayedCloser);
                _delayedCloser = null;
            }
            inputField.onSubmit.Invoke(inputField.text);
        }

        private void OnInputUpdated(TMP_InputField inputField, string newInput)
        {
            RefreshDeactivation(inputField);
            // The keyboard sends the whole text each time, so it replaces rather than appends.
            inputField.text = newInput;
        }

        private System.Collections.IEnumerator CloseKeyboardWhenInactiveOrDeactivated()
        {
            // Loops while focus belongs to someone else or the field is still enabled and active;
            // it leaves only when both conditions flip.
            do
            {
                yield return null; //Wait one frame
                // Unity's overloaded equality makes a destroyed field compare equal to null,
                // ending the watch without releasing focus.
                if (_latestWatched == null)
                {
                    _delayedCloser = null;
                    yield return null;
                    yield break; //LatestWatched InputField got Destroyed
                }
            } while (_vrKeyboardState?.CurrentFocus?.Value != _vrKeyboardUserState ||
                     (_latestWatched.enabled && _latestWatched.gameObject.activeInHierarchy));

            // Checked again because focus could have moved between the loop test and here.
            if (_vrKeyboardState?.CurrentFocus?.Value == _vrKeyboardUserState)
            {
                _vrKeyboardState?.CallbackHandler?.ReleaseFocus();
            }

            _latestWatched = null;
            _delayedCloser = null;
            yield return null; //wait another frame
        }

        public void SetInput(string text)
        {
            OnInputUpdated(_vrKeyboardUserState?.Behaviour?.Value?.InputField, text);
        }

        public void CharInvoked(char character)
        {
            
        }

        public void BackSpace()
        {
            
        }

        public void Submit()
        {
            OnSubmit(_vrKeyboardUserState?.Behaviour?.Value?.InputField);
        }
    }
}
