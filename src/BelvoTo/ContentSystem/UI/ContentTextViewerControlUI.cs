/*
 * Shows on-screen buttons for a text viewer that change its font size and activate its text field.
 * The buttons appear while a pointer hovers or while the viewer root's bounds are visible. Setup
 * must run first: it binds the TextViewer and ViewerRoot, subscribes to bounds-visibility and
 * edit-permission changes, and wires the buttons. Hovering pointer ids are kept in a set, so the
 * buttons hide half a second after the last pointer leaves. Losing edit permission, or disabling
 * the component, clears that set and hides the buttons at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Microsoft.MixedReality.Toolkit.Input;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ContentSystem.PermissionSystem;
using TMPro;

namespace BelvoTo.ContentSystem.UI
{
	public class ContentTextViewerControlUI : MonoBehaviour, IContentUI, IPointerEnterHandler, IPointerExitHandler
	{
		private const int BoundsVisibilityPointerID = Int32.MinValue;

		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private Button _increaseFontSizeButton = default;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private Button _decreaseFontSizeButton = default;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private Button _activateTextFieldButton = default;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private GameObject _screenButtons = default;

		[Header("Permissions")]
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private SynergyPermission _editPermissions = null;

		private readonly HashSet<int> _showOnScreenControlsActivePointers = new HashSet<int>();
		private TextViewer _textViewer;
		private ViewerRoot _viewerRoot;
		private Coroutine _disableOnScreenControlsCoroutine;

		public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
		{
			// On a failed cast the error is logged and nothing is wired, so the buttons and event
			// handlers stay unbound.
			_textViewer = contentViewer as TextViewer;
			if (_textViewer == null)
			{
				Debug.LogException(new InvalidCastException($"Can't cast type '{contentViewer.GetType().Name}' to '{nameof(TextViewer)}'"));
				return;
			}

			_viewerRoot = viewerRootObject.GetComponent<ViewerRoot>();
			_viewerRoot.BoundsVisibilityChanged += ViewerRoot_BoundsVisibilityChanged;

			_editPermissions.PermissionStateChanged += OnEditPermissionStateChanged;
			_editPermissions.Initialize();
			// Applies the current permission state right away, because the event only reports
			// later changes.
			OnEditPermissionStateChanged(PermissionManager.HasPermission(_editPermissions));

			_increaseFontSizeButton.onClick.AddListener(OnIncreaseFontClicked);
			_decreaseFontSizeButton.onClick.AddListener(OnDecreaseFontClicked);
			_activateTextFieldButton.onClick.AddListener(OnActivateTextFieldClicked);
			_screenButtons.SetActive(false);
		}

		/// <summary>
		/// Clears the counted pointers so that ids hovering before the disable are not still
		/// counted after re-enabling.
		/// </summary>
		private void OnDisable()
		{
			_screenButtons.SetActive(false);
			_showOnScreenControlsActivePointers.Clear();
		}

		private void OnDestroy()
		{
			// Null when Setup returned early or never ran, in which case there is nothing to
			// unsubscribe.
			if (_viewerRoot != null)
			{
				_viewerRoot.BoundsVisibilityChanged -= ViewerRoot_BoundsVisibilityChanged;
			}
			_editPermissions.PermissionStateChanged -= OnEditPermissionStateChanged;
		}

		public void OnDecreaseFontClicked()
		{
			_textViewer.DecreaseFontSize();
		}

		public void OnIncreaseFontClicked()
		{
			_textViewer.IncreaseFontSize();
		}

		public void OnActivateTextFieldClicked()
		{
			_textViewer.TextFieldSelected();
			_screenButtons.SetActive(false);
		}

		private void OnEditPermissionStateChanged(bool hasEditPermissions)
		{
			if (!hasEditPermissions)
			{
				_showOnScreenControlsActivePointers.Clear();
				_screenButtons.SetActive(false);
			}
		}

		private void ViewerRoot_BoundsVisibilityChanged(bool visible)
		{
			_screenButtons.SetActive(visible);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			UpdateOnScreenControlsVisibility(eventData.pointerId, true);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			UpdateOnScreenControlsVisibility(eventData.pointerId, false);
		}

		private void UpdateOnScreenControlsVisibility(int pointerId, bool pointerEnter)
		{
			if (pointerEnter)
			{
				// A pointer entering while the text viewer is network-locked or the viewer root is
				// locked is not counted and does not show the buttons. Cancelling the pending hide
				// keeps a quick leave-and-return from hiding them.
				if (!_textViewer.NetworkLocked && !_viewerRoot.IsLocked)
				{
					if (_disableOnScreenControlsCoroutine != null)
					{
						StopCoroutine(_disableOnScreenControlsCoroutine);
						_disableOnScreenControlsCoroutine = null;
					}
					_showOnScreenControlsActivePointers.Add(pointerId);
					_screenButtons.SetActive(true);
				}
			}
			else
			{
				// The hide is scheduled only on the change from some counted pointers to none. For
				// example, with ids 1 and 2 counted, leaving with 1 does nothing and leaving with
				// 2 starts the delayed hide. An exit for an id that was never counted leaves the
				// count unchanged.
				int previousPointers = _showOnScreenControlsActivePointers.Count;
				_showOnScreenControlsActivePointers.Remove(pointerId);
				if (previousPointers > 0 && _showOnScreenControlsActivePointers.Count == 0)
				{
					_disableOnScreenControlsCoroutine = StartCoroutine(WaitAndDisableOnScreenControls());
				}
			}
		}

		private IEnumerator WaitAndDisableOnScreenControls()
		{
			// Waits in real time, so the half-second delay is not affected by Time.timeScale.
			yield return new WaitForSecondsRealtime(0.5f);
			_screenButtons.SetActive(false);
		}
	}
}
