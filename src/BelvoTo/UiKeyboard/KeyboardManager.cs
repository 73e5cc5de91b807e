using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MixedReality.Toolkit.Utilities.Solvers;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.Utilities;

namespace BelvoTo.UiKeyboard
{
	public class KeyboardManager : MonoBehaviour, VrKeyboardState.ICallbackHandler
	{
		[SerializeField]
		private GameObject _detachedKeyboardParent;
		[SerializeField]
		private float _detachedKeyboardScale = 0.5f;
		[SerializeField]
		private float _horizontalSpawnDistance = 0.4f;
		[SerializeField]
		private float _verticalSpawnDistance = -0.45f;

		private VrKeyboardState _keyboardState;

		private readonly List<UiKeyboard> _loadedKeyboards = new List<UiKeyboard>();
		private readonly List<UiKeyboard> _activeKeyboards = new List<UiKeyboard>();

		private readonly Dictionary<GameObject, List<UiKeyboard>> _keyboardPool = new Dictionary<GameObject, List<UiKeyboard>>();

		public Action<TMP_InputField> OnKeyboardClosed;

		private void Start ()
		{
			if (_keyboardState == null)
			{
				_keyboardState = new VrKeyboardState();
				_keyboardState.CallbackHandler = this;
				_keyboardState.Publish();
			}
		}

		/// <summary>
		/// Opens a keyboard, if there is a keyboard already in that parent, it will also close that keyboard
		/// </summary>
		/// <param name="keyboardPrefab">Prefab for the keyboard to spawn</param>
		/// <param name="keyboardParent">Parent for keyboard, at zero scale and identity transform</param>
		/// <param name="autoCompleteSystem">Implementation of <see cref="IKeyboardAutoComplete"/> for auto complete or null if no auto complete should be enabled</param>
		/// <param name="onInputUpdated">Callback for input updated</param>
		/// <param name="onKeyPressed">Callback for key pressed</param>
		/// <param name="onSubmit">Callback for submit pressed</param>
		/// <param name="onAutoCompleteClicked">Callback once an auto-complete option is clicked</param>
		/// <param name="closeOnSubmit">If the keyboard should close after submitting</param>
		/// <param name="field">The input field to set the input in, if not set it will create a new embedded input field</param>
		/// <param name="onBackspacePressed">Callback for backspace pressed</param>
		/// <param name="openWithCapsLock"></param>
		/// <param name="openWithShiftEnabled"></param>
		/// <returns></returns>
		public UiKeyboard OpenKeyboard (GameObject keyboardPrefab, Transform keyboardParent, IKeyboardAutoComplete autoCompleteSystem, Action<string> onInputUpdated, Action<char> onKeyPressed, Action<string> onSubmit, Action<string> onAutoCompleteClicked, bool closeOnSubmit, TMP_InputField field, Action onBackspacePressed = null, bool openWithCapsLock = false, bool openWithShiftEnabled = true)
		{
			if (keyboardParent == null)
			{
				keyboardParent = _detachedKeyboardParent.transform;
			}

			// The old keyboard pose is captured before cleanup, because closing moves every
			// keyboard back under this manager and resets its local position.
			bool hasPositionAlready = false;
			var oldKeyboardPos = Vector3.zero;
			var oldKeyboardRot = Quaternion.identity;
			if (_activeKeyboards.Count > 0)
			{
				hasPositionAlready = true;
				oldKeyboardPos = _activeKeyboards[0].transform.position;
				oldKeyboardRot = _activeKeyboards[0].transform.rotation;
			}


			//Close any open keyboard and all it's children
			CleanUpKeyboards();
			// Closes keyboards found under the parent, including ones not tracked in the active
			// list.
			foreach (Transform child in keyboardParent)
			{
				var childKeyboard = child.GetComponent<UiKeyboard>();
				if (childKeyboard != null)
				{
					CloseKeyboard(childKeyboard);
				}
			}

			// A pooled keyboard is reused only if it is not currently active; otherwise a new one
			// is instantiated and added to the pool under the same prefab key.
			var activeKeyboard = GetFromPool(keyboardPrefab, keyboardParent);

			if (activeKeyboard == null)
			{
				//create a new one
				var newKeyboard = GameObject.Instantiate(keyboardPrefab, keyboardParent, false);
				SetChildLikePrefab(newKeyboard.transform, keyboardParent, keyboardPrefab);

				//load the keyboard script into our list
				activeKeyboard = newKeyboard.GetComponent<UiKeyboard>();
				AddToPool(keyboardPrefab, activeKeyboard);
			}

			// InputField is cleared on close, while TargetInputField keeps the field, so
			// OnKeyboardClosed can still report it.
			activeKeyboard.InputField = field;
			activeKeyboard.TargetInputField = field;


			//load keyboard and attach callbacks
			if (field == null)
			{
				field = activeKeyboard.EmbeddedField;
			}

			// This scale is overwritten again below when a detached parent exists.
			activeKeyboard.transform.localScale = Vector3.one * _detachedKeyboardScale;

			if (!_loadedKeyboards.Contains(activeKeyboard))
			{
				_loadedKeyboards.Add(activeKeyboard);
			}

			// Password and Pin both count as password input, so the keyboard can treat the typed
			// text differently.
			activeKeyboard.IsPasswordInput = field.contentType is TMP_InputField.ContentType.Password or TMP_InputField.ContentType.Pin;
			activeKeyboard.Manager = this;
			activeKeyboard.Autocomplete = autoCompleteSystem;

			activeKeyboard.Show();

			//load previous value if exists
			if (openWithCapsLock)
			{
				activeKeyboard.SetCapslock(true);
			}
			else if (string.IsNullOrEmpty(field.text))
			{
				// Shift starts on only for Standard and Name content with an empty field, so the
				// first letter is capitalised; caps lock takes priority over this.
				activeKeyboard.SetShiftModifierState(openWithShiftEnabled && field.contentType is
					TMP_InputField.ContentType.Standard or TMP_InputField.ContentType.Name);
				//now this is magic code. The caret and selection will do weird things if this field isnt updated correctly
				activeKeyboard.SetInputFromApp("|");
				// The placeholder text is cleared at the end of the next frame, after the field
				// has processed it.
				StartCoroutine(CoroutineRunner.RunAtEndOfNextFrame(() => activeKeyboard.SetInputFromApp("")));
			}
			else
			{
				activeKeyboard.SetInputFromApp(field.text);
			}

			if (field.contentType == TMP_InputField.ContentType.IntegerNumber)
			{
				activeKeyboard.SetNumpadState(true);
			}

			activeKeyboard.SupportNewline = field.lineType != TMP_InputField.LineType.SingleLine;

			_activeKeyboards.Add(activeKeyboard);

			// Callbacks are added with +=, so CloseKeyboard must set them back to null, or a
			// reused keyboard would fire the handlers of earlier callers.
			activeKeyboard.OnInputUpdated += onInputUpdated;
			activeKeyboard.OnKeyPressed += onKeyPressed;
			activeKeyboard.OnInputSubmit += onSubmit;
			activeKeyboard.OnAutoCompleteClicked += onAutoCompleteClicked;
			activeKeyboard.OnBackspacePressed += onBackspacePressed;
			activeKeyboard.CloseOnSubmit = closeOnSubmit;

			//position if there is no parent set in the inspector
			if (_detachedKeyboardParent != null)
			{
				// With an enabled Follow solver, the solver positions the keyboard and only the
				// scale is set here.
				var followSolver = _detachedKeyboardParent.GetComponent<Follow>();
				if (followSolver != null && followSolver.enabled)
				{
					activeKeyboard.transform.localScale = Vector3.one * _detachedKeyboardScale;
				}
				else
				{
					//detach, scale and position
					activeKeyboard.transform.localScale = Vector3.one;
					activeKeyboard.transform.SetParent(_detachedKeyboardParent.transform, false);
					activeKeyboard.transform.localScale = keyboardPrefab.transform.localScale *
					                                       _detachedKeyboardScale;
					// The keyboard is spawned 0.4 m ahead of the camera on the horizontal plane
					// and 0.45 m below it, using the default values.
					activeKeyboard.transform.position = Camera.main.transform.position +
					                                    (Camera.main.transform.forward.XZ().normalized *
					                                     _horizontalSpawnDistance).XYZ(_verticalSpawnDistance);
					// LookAt points the keyboard's forward axis at the camera, and the 180 degree
					// turn makes the keyboard face the user.
					activeKeyboard.transform.LookAt(Camera.main.transform.position);
					activeKeyboard.transform.RotateAround(activeKeyboard.transform.position,
						activeKeyboard.transform.up, 180);

					// If the new pose is within 0.2 m and 25 degrees of the previous keyboard, the
					// old pose is kept, so the keyboard does not jump slightly each time it
					// reopens.
					if (hasPositionAlready &&
					    (activeKeyboard.transform.position - oldKeyboardPos).magnitude < 0.2f &&
					    Quaternion.Angle(activeKeyboard.transform.rotation, oldKeyboardRot) < 25)
					{
						activeKeyboard.transform.position = oldKeyboardPos;
						activeKeyboard.transform.rotation = oldKeyboardRot;
					}
				}
			}

			return activeKeyboard;
		}

		/// <summary>
		/// Returns the first active keyboard, or null when none is open.
		/// </summary>
		public UiKeyboard GetDetachedKeyboard ()
		{
			return _activeKeyboards.Count > 0 ? _activeKeyboards[0] : null;
		}

		private UiKeyboard GetFromPool (GameObject keyboardPrefab, Transform keyboardParent)
		{
			if (_keyboardPool.ContainsKey(keyboardPrefab))
			{
				foreach (var pooledKeyboard in _keyboardPool[keyboardPrefab])
				{
					if (!_activeKeyboards.Contains(pooledKeyboard))
					{
						SetChildLikePrefab(pooledKeyboard.transform, keyboardParent, keyboardPrefab);


						return pooledKeyboard;

					}
				}
			}

			return null;
		}

		/// <summary>
		/// Copies the prefab's local pose onto the child, so a reused keyboard looks the same as a
		/// fresh instance.
		/// </summary>
		private void SetChildLikePrefab (Transform child, Transform parent, GameObject prefab)
		{
			var prefabTransform = prefab.transform;
			child.SetParent(parent, false);
			child.localPosition = prefabTransform.localPosition;
			child.localRotation = prefabTransform.localRotation;
			child.localScale = prefabTransform.localScale;
		}

		private void AddToPool (GameObject keyboardPrefab, UiKeyboard newKeyboard)
		{
			if (!_keyboardPool.ContainsKey(keyboardPrefab))
			{
				_keyboardPool.Add(keyboardPrefab, new List<UiKeyboard>());
			}

			_keyboardPool[keyboardPrefab].Add(newKeyboard);
		}

		public void OverrideKeyboardInput (UiKeyboard keyboard, string newInput)
		{
			keyboard.SetInputFromApp(newInput);
		}

		public void OffsetKeyboard (UiKeyboard keyboard, Vector3 offset, Quaternion rotation)
		{
			keyboard.transform.localPosition = offset;
			keyboard.transform.localRotation = rotation;
		}

		/// <summary>
		/// Returns the keyboard to the pool: it is deactivated, moved back under this manager, its
		/// input is cleared, and it is removed from the active list.
		/// </summary>
		public void CloseKeyboard (UiKeyboard closeKeyboard)
		{
			//keyboard may have already been closed by reattaching
			if (closeKeyboard == null)
			{
				return;
			}

			// Exceptions thrown by OnKeyboardClosed handlers are swallowed, so the cleanup below
			// always runs.
			try
			{
				if (closeKeyboard.TargetInputField != null)
				{
					OnKeyboardClosed?.Invoke(closeKeyboard.TargetInputField);
				}
			}
			catch (Exception)
			{
			}
			closeKeyboard.OnAutoCompleteClicked = null;
			closeKeyboard.OnInputSubmit = null;
			closeKeyboard.OnInputUpdated = null;
			closeKeyboard.OnKeyPressed = null;
			closeKeyboard.OnSpacePressed = null;
			closeKeyboard.OnBackspacePressed = null;
			closeKeyboard.InputField = null;
			closeKeyboard.TargetInputField = null;
			closeKeyboard.OnLeftArrowPressed = null;
			closeKeyboard.OnRightArrowPressed = null;

			closeKeyboard.gameObject.SetActive(false);
			closeKeyboard.transform.localPosition = Vector3.zero;
			closeKeyboard.transform.SetParent(transform, false);

			closeKeyboard.ClearInput();

			_activeKeyboards.Remove(closeKeyboard);
			closeKeyboard.Hide();
		}

		/// <summary>
		/// Closes every keyboard ever loaded, including inactive ones; CloseKeyboard can be called
		/// again on an already closed keyboard.
		/// </summary>
		public void CleanUpKeyboards ()
		{
			foreach (var keyboard in _loadedKeyboards)
			{
				CloseKeyboard(keyboard);
			}
		}

		public void GiveMeFocus (VRKeyboardUserState keyboardUserState)
		{
			// Focus is set through the published keyboard state, so other listeners see which
			// field has the keyboard.
			_keyboardState.CurrentFocus.Set(keyboardUserState, false);
		}

		public void ReleaseFocus ()
		{
			_keyboardState.CurrentFocus.Set(null, false);
		}

		/// <summary>
		/// Loads the field's current text into the open keyboards that type into it, after the app
		/// changed the text.
		/// </summary>
		public void RefreshInputField (TMP_InputField inputField)
		{
			foreach (var keyboard in _activeKeyboards)
			{
				if (keyboard.TargetInputField == inputField)
				{
					keyboard.SetInputFromApp(inputField.text);
				}
			}
		}

		public void ReleaseFocus (TMP_InputField inputField, bool clearSelection = false)
		{
			inputField.DeactivateInputField(clearSelection);
			// Focus is released only if this field holds it, so a field losing focus does not
			// clear another field's focus.
			if (_keyboardState.CurrentFocus?.Value?.Behaviour?.Value?.InputField == inputField)
			{
				ReleaseFocus();
				EventSystem.current.SetSelectedGameObject(null);
			}
		}
	}
}
