/*
 * Sends the key's Symbol to its parent keyboard once per press, either on pointer up or on an MRTK
 * Interactable click, and reports hover enter and exit so the keyboard can track the accent popup.
 * _keyEventSent is reset on pointer down and set when a symbol is sent, which stops a second send
 * for the same press. A near click also recolors the Button for a short time through a coroutine.
 * The colors captured in OnEnable are the ones restored afterwards.
 */
using System.Collections;
using Microsoft.MixedReality.Toolkit.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelvoTo.UiKeyboard
{
	public class UiAccentKey : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField]
		private Color _nearInteractablePressedColor = new Color(0.3f, 0.3f, 0.3f, 1);

		public RectTransform RectTransform;
		public Button Button;
		public TMP_Text TextComponent;

		public char Symbol
		{
			get;
			set;
		}

		public UiKeyboard ParentKeyboard
		{
			get;
			set;
		}

		public UiKeyboardKey ParentKey
		{
			get;
			set;
		}

		private Interactable _nearInteractableButton;
		private Coroutine _nearInteractablePressedCoroutine;
		private bool _keyEventSent = false;

		private ColorBlock _originalButtonColor;

		void OnEnable()
		{
			// The snapshot is retaken on every enable, so later restores use the colors the Button
			// had at that moment; without a Button, Unity's default block is stored.
			_originalButtonColor = Button != null ? Button.colors : ColorBlock.defaultColorBlock;

			if (_nearInteractableButton != null)
			{
				_nearInteractableButton.OnClick.RemoveListener(OnNearInteractableClick);
				_nearInteractableButton.OnClick.AddListener(OnNearInteractableClick);
				_nearInteractableButton.enabled = true;
			}
		}

		void OnDisable()
		{
			if (_nearInteractableButton != null)
			{
				_nearInteractableButton.OnClick.RemoveListener(OnNearInteractableClick);
			}

			Button.colors = _originalButtonColor;
		}

		public void AddNearPressable(GameObject prefab)
		{
		}

		/// <summary>
		/// Callback for MRTK interactable button
		/// </summary>
		private void OnNearInteractableClick()
		{
			StartNearInteractablePressedCoroutine();
			SendKeyEvent();
			// Cleared straight after sending, so this click does not suppress the next pointer
			// press.
			_keyEventSent = false;
			ParentKeyboard.PlayClickSound();
		}

		private void SendKeyEvent()
		{
			// Prevent duplicated pointer down/up events
			_keyEventSent = true;

			ParentKeyboard.KeyPressed(Symbol, null);
		}

		void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
		{
			// Each press starts unsent: the click sound plays on down, while the symbol waits for
			// pointer up.
			_keyEventSent = false;
			ParentKeyboard.PlayClickSound();
		}

		void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
		{
			// Skipped when a symbol already went out since the last pointer down.
			if (!_keyEventSent)
			{
				SendKeyEvent();
			}
		}

		void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
		{
			ParentKeyboard.OnAccentKeyHoverEnter(this, ParentKey);
		}

		void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
		{
			ParentKeyboard.OnAccentKeyHoverExit(this, ParentKey);
		}

		/// <summary>
		/// Override the default button color for a short time, to display that we were pressed
		/// </summary>
		private void StartNearInteractablePressedCoroutine()
		{
			// Stopping the running recolor first restarts the 0.2 s window on rapid presses, so an
			// earlier coroutine cannot restore the colors too soon.
			StopNearInteractablePressedCoroutine();
			_nearInteractablePressedCoroutine = StartCoroutine(NearInteractablePressedCoroutine());
		}

		private void StopNearInteractablePressedCoroutine()
		{
			if (_nearInteractablePressedCoroutine != null)
			{
				StopCoroutine(_nearInteractablePressedCoroutine);
				_nearInteractablePressedCoroutine = null;
			}
		}

		private IEnumerator NearInteractablePressedCoroutine()
		{
			var buttonColors = Button.colors;

			// Override button colors
			buttonColors.normalColor =
				buttonColors.highlightedColor =
					buttonColors.selectedColor =
						buttonColors.pressedColor = _nearInteractablePressedColor;
			Button.colors = buttonColors;

			yield return new WaitForSeconds(.2f);

			// Restore button colors
			Button.colors = _originalButtonColor;
			// Cleared so a later Stop call does not act on a coroutine that has already finished.
			_nearInteractablePressedCoroutine = null;
		}
	}
}
