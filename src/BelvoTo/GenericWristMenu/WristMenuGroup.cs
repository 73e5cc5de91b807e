/*
 * Owns the main wrist buttons under _buttonsContainer and initializes each one as a main button on
 * Start. Show activates the group and enables input through the CanvasGroup. Hide deactivates it
 * and force-closes every button's open sub-menus. SetRootButtonsInteractable either hides or shows
 * the whole group, or only toggles input.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{

	[RequireComponent(typeof(Canvas), typeof(CanvasGroup))]
	public class WristMenuGroup : MonoBehaviour
	{
		[SerializeField]
		private bool _hideRootButtonsWhenNonInteractible = false;
		[SerializeField]
		private GameObject _buttonsContainer = null;

		//Runtime Variables
		private readonly List<WristButton> _wristButtons = new List<WristButton>();
		private CanvasGroup _canvasGroup;
		private Canvas _canvas;

		public event Action<WristMenuGroup> OnShowGroup;
		public event Action<WristMenuGroup> OnHideGroup;

		public Canvas canvas
		{
			get
			{
				if (_canvas == null)
				{
					_canvas = GetComponent<Canvas>();
				}
				return _canvas;
			}
		}

		private void Start()
		{
			// The CanvasGroup is fetched only in Start, so interactability changes made before
			// then are skipped by the null check.
			_canvasGroup = GetComponent<CanvasGroup>();

			_canvas = GetComponent<Canvas>();

			foreach (Transform child in _buttonsContainer.transform)
			{
				var button = child.GetComponent<WristButton>();
				if(button != null)
				{
					// A null parent marks a top-level button. The call shows it and recursively
					// initializes its sub-buttons.
					button.Initialize(true, null);
					_wristButtons.Add(button);
				}
			}
		}

		public virtual void Show()
		{
			gameObject.SetActive(true);
			SetCanvasGroupInteractable(true);
			OnShowGroup?.Invoke(this);
		}

		public virtual void Hide()
		{
			gameObject.SetActive(false);
			ForceCloseAllButtons();
			OnHideGroup?.Invoke(this);
		}

		public void SetRootButtonsInteractable(bool interactable)
		{
			if (_hideRootButtonsWhenNonInteractible)
			{
				if (interactable == false)
				{
					Hide();
				}
				else
				{
					Show();
				}
			}
			else
			{
				SetCanvasGroupInteractable(interactable);
			}
		}

		private void SetCanvasGroupInteractable(bool interactable)
		{
			if (_canvasGroup != null)
			{
				_canvasGroup.interactable = interactable;
				// Turning off raycast blocking as well lets pointer events pass through a
				// non-interactable group.
				_canvasGroup.blocksRaycasts = interactable;
			}
		}

		public void ForceCloseAllButtons()
		{
			foreach(var button in _wristButtons)
			{
				button.ForceClose();
			}
		}
	}
}
