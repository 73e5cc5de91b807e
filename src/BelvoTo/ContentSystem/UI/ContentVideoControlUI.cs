/*
 * Drives the video viewer's control bar and on-screen buttons: play, pause, replay, a loop toggle,
 * ten-second skips, a seek bar and a volume slider. Setup binds the VideoViewer, its
 * AbstractVideoController and the ViewerRoot, and wires the buttons and sliders; until then Update
 * does nothing. Each frame, Update copies the controller's time and volume into the sliders unless
 * the user is dragging them, and refreshes the time text, the play/pause buttons and the volume
 * icon. LateUpdate swaps between the regular and miniature layouts by the UI root's width.
 * Hovering pointers are counted in a set, and the on-screen buttons hide half a second after the
 * last one leaves.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TMPro;
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ContentSystem.PermissionSystem;

namespace BelvoTo.ContentSystem.UI
{
	public class ContentVideoControlUI : MonoBehaviour, IContentUI, IPointerEnterHandler, IPointerExitHandler
	{
		private const int BOUNDS_VISIBILITY_POINTER_ID = int.MinValue;

		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local")]
		private TextMeshProUGUI _elapsedTimeText = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local")]
		private TextMeshProUGUI _totalTimeText = null;
		[SerializeField]
		private MouseEventsSlider _progressBar = null;
		[Header("Volume slider")]
		[SerializeField]
		private GameObject _volumeSliderHolder = null;
		[SerializeField]
		private MouseEventsSlider _volumeSlider = null;
		[SerializeField]
		private Image _volumeIconHolderMain = null;
		[SerializeField]
		private Image _volumeIconHolderShadow = null;
		[SerializeField]
		private Sprite _mutedIcon = null;
		[SerializeField]
		private Sprite _lowVolumeIcon = null;
		[SerializeField]
		private Sprite _fullVolumeIcon = null;
		[SerializeField]
		private GameObject _backgroundInputCollider = null;
		[Header("Buttons")]
		[SerializeField]
		private Button _playButton = null;
		[SerializeField]
		private Button _pauseButton = null;
		[SerializeField]
		private Button _toggleVolumeSliderButton = null;
		[SerializeField]
		private Button _replayButton = null;
		[SerializeField]
		private Button _loopButton = null;
		[SerializeField]
		private Button _playOnceButton = null;

		[Header("Screen Buttons")]
		[SerializeField]
		private GameObject _screenButtonsParent = null;
		[SerializeField]
		private Button _skipbackButton = null;
		[SerializeField]
		private Button _skipForwardButton = null;
		[SerializeField]
		private Button _screenPlayButton = null;
		[SerializeField]
		private Button _screenPauseButton = null;

		[Header("Panels")]
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private GameObject _subPanel = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private GameObject _onScreenPanel = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private GameObject _regularUiParent = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private GameObject _miniautreUiParent = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private Transform _regularUiProgressBarParent = null;
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private Transform _miniatureUiProgressBarParent = null;

		[Header("Miniature UI Switch")]
		[SerializeField]
		private float _enableMiniatureUiWidth = 350f;

		[Header("Settings")]
		[SerializeField, SuppressMessage("ReSharper", "NotAccessedField.Local", Justification = "Set in editor")]
		private SynergyPermission _editPermissions = null;

		private Transform _rootViewerTransform;
		private ViewerRoot _viewerRoot;
		private bool _updateProgressSlider = true;
		private bool _updateVolumeSlider = true;
		/// <summary>
		/// Filled lazily from child Selectables the first time SetSelectablesInteractableState
		/// finds it empty.
		/// </summary>
		private List<Selectable> _selectableUiElements = new List<Selectable>();
		private readonly HashSet<int> _showOnScreenControlsActivePointers = new HashSet<int>();
		private EventTrigger _eventTrigger;
		private VideoViewer _videoPlayer;
		private AbstractVideoController _videoController;
		private PlatformState _platformState;

		/// <summary>
		/// Raised after each play, pause, mute, unmute, loop or play-once change made through this
		/// UI, including the unmute done in Setup.
		/// </summary>
		public event Action OnBroadcastUpdate;
		/// <summary>
		/// True only during the part of Update that writes the controller's time and volume into
		/// the sliders.
		/// </summary>
		public bool UpdatingGUI { get; private set;}

		/// <summary>
		/// Async void, so the platform state arrives after an await and may still be null when
		/// Setup or Update first run.
		/// </summary>
		private async void Awake()
		{
			_platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
		}

		public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
		{
			// On a failed cast the error is logged and nothing is wired, so Update keeps returning
			// early.
			_videoPlayer = viewer as VideoViewer;
			if (_videoPlayer == null)
			{
				Debug.LogException(new InvalidCastException($"Can't cast type '{viewer.GetType().Name}' to '{nameof(VideoViewer)}'"));
				return;
			}

			_rootViewerTransform = viewerRootObject.transform;
			_viewerRoot = _rootViewerTransform.GetComponent<ViewerRoot>();
			_viewerRoot.BoundsVisibilityChanged += ViewerRoot_BoundsVisibilityChanged;

			_editPermissions.Initialize();

			_videoController = _videoPlayer.GetComponent<AbstractVideoController>();

			// The slider's maximum is the clip length in seconds, so its values are read as times
			// in seconds.
			_progressBar.maxValue = (float)_videoController.LengthInSeconds;
			_progressBar.DragBegin += OnSliderInteractionStart;
			_progressBar.DragEnd += OnSliderInteractionEnd;

			// Both value changes and drag start go to OnVolumeSliderInteraction, so any user
			// movement pauses the per-frame volume sync until the drag ends.
			_volumeSlider.onValueChanged.AddListener(OnVolumeSliderInteraction);
			_volumeSlider.DragBegin += OnVolumeSliderInteraction;
			_volumeSlider.DragEnd += OnVolumeSliderInteractionEnded;
			_videoPlayer.NotifyVolumeSliderUi += SetVolumeSliderState;

			_playButton.onClick.AddListener(Play);
			_screenPlayButton.onClick.AddListener(Play);
			_pauseButton.onClick.AddListener(Pause);
			_screenPauseButton.onClick.AddListener(Pause);
			// Starts with the volume slider closed and the sound unmuted.
			SetVolumeSliderActiveState(false);
			_toggleVolumeSliderButton.onClick.AddListener(ToggleVolumeSlider);
			Unmute();
			// The loop button is shown while looping (see OnLoopStateSet), so clicking it switches
			// to play-once, and clicking the play-once button switches to looping.
			_loopButton.onClick.AddListener(PlayOnce);
			_playOnceButton.onClick.AddListener(Loop);
			_videoController.OnLoopStateSet += OnLoopStateSet;
			_replayButton.onClick.AddListener(_videoPlayer.Replay);

			_totalTimeText.text = ConvertTimeToString(_videoController.LengthInSeconds);

			_skipbackButton.onClick.AddListener(SkipBack);
			_skipForwardButton.onClick.AddListener(SkipForward);

			_screenButtonsParent.SetActive(false);
		}

		private void SetVolumeSliderState()
		{
			// Writing without notify keeps onValueChanged from calling OnVolumeSliderInteraction,
			// which would stop the per-frame volume sync.
			_volumeSlider.SetValueWithoutNotify(_videoPlayer.GetVolume());
		}

		private void OnVolumeSliderInteraction(float volumeLevel)
		{
			if (_videoPlayer == null)
			{
				return;
			}
			// Stops Update from overwriting the slider with the controller's volume while the user
			// moves it. The volume is applied with false during the interaction and with true when
			// the drag ends.
			_updateVolumeSlider = false;
			_videoPlayer.SetVolume(volumeLevel, false);
		}

		private void OnVolumeSliderInteractionEnded(float volumeLevel)
		{
			if (_videoPlayer == null)
			{
				return;
			}
			_videoPlayer.SetVolume(volumeLevel, true);
			_updateVolumeSlider = true;
		}

		private void OnSliderInteractionStart(float obj)
		{
			_updateProgressSlider = false;
		}

		/// <summary>
		/// Seeks once, on release, to the slider's value. During the drag Update left the handle
		/// alone, so it followed the user.
		/// </summary>
		private void OnSliderInteractionEnd(float obj)
		{
			_videoPlayer.UserSetFrame(obj);
			_updateProgressSlider = true;
		}


		/// <summary>
		/// Caches the child Selectables on first use, or whenever the cache is empty. It then sets
		/// interactable on each one not in ignoreSelectables, which are matched by reference;
		/// passing null affects all of them.
		/// </summary>
		private void SetSelectablesInteractableState(bool interactable, IReadOnlyCollection<Selectable> ignoreSelectables = null)
		{
			if (_selectableUiElements.IsNullOrEmpty())
			{
				_selectableUiElements = GetComponentsInChildren<Selectable>().ToList();
			}

			foreach (var selectable in _selectableUiElements)
			{
				if (ignoreSelectables == null || !ignoreSelectables.Any(ignoreSelectable => ignoreSelectable == selectable))
				{
					selectable.interactable = interactable;
				}
			}
		}

		private void Play()
		{
			_totalTimeText.text = ConvertTimeToString(_videoController.LengthInSeconds);
			Debug.Log(
				$"Loop {_videoController.LoopState.ToString()} play {_videoController.IsPlaying.ToString()} length  {_videoController.LengthInSeconds.ToString()} now {_videoController.CurrentTimeInSeconds.ToString()} delta {(_videoController.LengthInSeconds * 0.01f).ToString()}"
			);
			
			// The clip is treated as finished when it stopped within 0.1 seconds of its end.
			if (!_videoController.LoopState && !_videoController.IsPlaying && System.Math.Abs(_videoController.LengthInSeconds - _videoController.CurrentTimeInSeconds) < 0.1f)
			{
				// Example: not looping, stopped, length 60 and current 59.95 gives a gap of 0.05.
				// Playback rewinds to 0, so Play restarts the clip instead of resuming at its end.
				_videoPlayer.SetTimeSecs(0);
			}
			
			_videoPlayer.Play();
			OnBroadcastUpdate?.Invoke();
		}

		private void Pause()
		{
			_videoPlayer.Pause();
			OnBroadcastUpdate?.Invoke();
		}

		private void ToggleVolumeSlider()
		{
			SetVolumeSliderActiveState(!_volumeSliderHolder.activeSelf);
		}

		private void SetVolumeSliderActiveState(bool active)
		{
			// Does nothing when the slider is already in the requested state, so the selection is
			// cleared only on an actual close.
			if (active == _volumeSliderHolder.activeSelf)
			{
				return;
			}

			var wasActive = _volumeSliderHolder.activeSelf;
			_volumeSliderHolder.SetActive(active);

			if (!_volumeSliderHolder.activeSelf && wasActive)
			{
				// Clears the EventSystem selection after closing, so no control stays selected
				// once the slider hides.
				EventSystem.current.SetSelectedGameObject(null);
			}
		}

		private void OnLoopStateSet(bool looping)
		{
			_loopButton.gameObject.SetActive(looping);
			_playOnceButton.gameObject.SetActive(!looping);
		}

		private void Mute()
		{
			_videoPlayer.Mute(true);
			OnBroadcastUpdate?.Invoke();
		}

		private void Unmute()
		{
			_videoPlayer.Mute(false);
			OnBroadcastUpdate?.Invoke();
		}

		private void Loop()
		{
			_videoPlayer.Loop(true);
			OnBroadcastUpdate?.Invoke();
		}

		private void PlayOnce()
		{
			_videoPlayer.Loop(false);
			OnBroadcastUpdate?.Invoke();
		}

		private void OnDisable()
		{
			_showOnScreenControlsActivePointers.Clear();
			_screenButtonsParent.SetActive(false);
		}

		private void Update()
		{
			if (_videoController == null)
			{
				return;
			}
			UpdatingGUI = true;
			// Skips the progress write while the user drags the bar or the controller is still
			// seeking, so the handle is not pulled back to a stale time.
			if (_updateProgressSlider && !_videoController.IsSeeking)
			{
				var currentTime = (float)_videoController.CurrentTimeInSeconds;
				_progressBar.SetValueWithoutNotify(currentTime);
			}
			if (_updateVolumeSlider)
			{
				_volumeSlider.SetValueWithoutNotify(_videoController.Volume);
			}
			UpdatingGUI = false;

			// Copies the viewer root's scale onto the on-screen panel every frame.
			_onScreenPanel.transform.localScale = _rootViewerTransform.localScale;
			_elapsedTimeText.text = ConvertTimeToString(_videoController.CurrentTimeInSeconds);
			UpdatePlayPauseButtons();
			UpdateVolumeToggleButtonIcon();
		}

		private void LateUpdate()
		{
			HandleMiniatureUiSwitching();
		}

		private void HandleMiniatureUiSwitching()
		{
			if (_viewerRoot == null || _viewerRoot.UIRoot == null)
			{
				return;
			}

			// The comparison is strictly greater: with the default of 350, a width of 351 uses the
			// regular layout and 350 uses the miniature one.
			if (_viewerRoot.UIRoot.sizeDelta.x > _enableMiniatureUiWidth)
			{
				SetRegularUiActive(true);
				SetMiniatureUiActive(false);
				SetProgressBarParent(_regularUiProgressBarParent);
			}
			else
			{
				SetRegularUiActive(false);
				SetMiniatureUiActive(true);
				SetProgressBarParent(_miniatureUiProgressBarParent);
			}
		}

		/// <summary>
		/// This setter and the two below only act on a change, because LateUpdate calls them every
		/// frame.
		/// </summary>
		private void SetRegularUiActive(bool active)
		{
			if (_regularUiParent.activeSelf != active)
			{
				_regularUiParent.SetActive(active);
			}
		}

		private void SetMiniatureUiActive(bool active)
		{
			if (_miniautreUiParent.activeSelf != active)
			{
				_miniautreUiParent.SetActive(active);
			}
		}

		private void SetProgressBarParent(Transform parent)
		{
			if (_progressBar.transform.parent != parent)
			{
				// Passing false keeps the bar's local position, rotation and scale, so it lays out
				// relative to its new parent instead of keeping its world placement.
				_progressBar.transform.SetParent(parent, false);
			}
		}

		private void UpdateVolumeToggleButtonIcon()
		{
			Sprite newIcon;
			// Icon bands: 0 is muted, above 0 and below 0.5 is low (for example 0.3), and
			// everything else, including 0.5 and up, is full.
			if (_volumeSlider.value == 0)
			{
				newIcon = _mutedIcon;
			}
			else if (_volumeSlider.value > 0f && _volumeSlider.value < 0.5f)
			{
				newIcon = _lowVolumeIcon;
			}
			else
			{
				newIcon = _fullVolumeIcon;
			}

			// Returns early when the icon already matches, so sprites are assigned only on a
			// change.
			if (_volumeSliderHolder == null || _volumeIconHolderMain.sprite == newIcon)
			{
				return;
			}

			_volumeIconHolderMain.sprite = newIcon;
			if (_volumeIconHolderShadow != null)
			{
				_volumeIconHolderShadow.sprite = newIcon;
			}
		}

		private void OnDestroy()
		{
			if (_viewerRoot != null)
			{
				_viewerRoot.BoundsVisibilityChanged -= ViewerRoot_BoundsVisibilityChanged;
			}

			// The remaining unsubscribes need the viewer, which stays null if Setup returned early
			// or never ran.
			if (_videoPlayer == null)
			{
				return;
			}
			_videoPlayer.NotifyVolumeSliderUi -= SetVolumeSliderState;
			if (_videoController != null)
			{
				_videoController.OnLoopStateSet -= OnLoopStateSet;
			}
			_playButton.onClick.RemoveListener(Play);
			_pauseButton.onClick.RemoveListener(_videoPlayer.Pause);
			_replayButton.onClick.RemoveListener(_videoPlayer.Replay);
		}

		private void UpdatePlayPauseButtons()
		{
			// A controller that still reports playing at or past the clip length counts as
			// stopped, so the play buttons reappear at the end.
			var isPlaying = _videoController.IsPlaying && _videoController.CurrentTimeInSeconds < _videoController.LengthInSeconds;
			if (isPlaying != _videoController.WasPlayingLastFrame)
			{
				_videoController.WasPlayingLastFrame = isPlaying;
			}

			// Each button is toggled only when its active state disagrees with isPlaying. Play
			// buttons show when stopped and pause buttons show when playing.
			if (isPlaying == !_playButton.gameObject.activeSelf)
			{
				_playButton.gameObject.SetActive(!isPlaying);
			}

			if (isPlaying == !_screenPlayButton.gameObject.activeSelf)
			{
				_screenPlayButton.gameObject.SetActive(!isPlaying);
			}

			if (isPlaying != _pauseButton.gameObject.activeSelf)
			{
				_pauseButton.gameObject.SetActive(isPlaying);
			}

			if (isPlaying != _screenPauseButton.gameObject.activeSelf)
			{
				_screenPauseButton.gameObject.SetActive(isPlaying);
			}
		}

		private void SkipForward()
		{
			_videoController.UserSkipSeconds(10);
		}

		private void SkipBack()
		{
			_videoController.UserSkipSeconds(-10);
		}

		/// <summary>
		/// Formats as minutes:seconds with two-digit seconds and no hour field, truncating
		/// fractions. For example, 125.7 gives 2:05, 754 gives 12:34 and 3700 gives 61:40.
		/// </summary>
		private static string ConvertTimeToString(double time)
		{
			var minutes = (int)Mathf.Floor((float)time / 60);
			var minString = minutes < 10 ? minutes.ToString("0") : minutes.ToString("00");
			var seconds = ((int)time % 60).ToString("00");
			return minString + ":" + seconds;
		}

		private void ViewerRoot_BoundsVisibilityChanged(bool visible)
		{
			// Bounds visibility shows or hides both the on-screen buttons and the sub panel;
			// hiding also closes the volume slider.
			_screenButtonsParent.SetActive(visible);
			_subPanel.SetActive(visible);
			if (!visible)
			{
				SetVolumeSliderActiveState(false);
			}
		}

		private void OnEditPermissionStateChanged(bool hasEditPermissions)
		{
			// Without edit permission, the bounds-visibility pointer id is removed from the hover
			// set, which starts the delayed hide if it was the last one. The background input
			// collider is also enabled.
			var ignoreInput = !hasEditPermissions;

			if (ignoreInput)
			{
				ShowOnScreenControls(BOUNDS_VISIBILITY_POINTER_ID, false);
			}

			_backgroundInputCollider.SetActive(ignoreInput);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			ShowOnScreenControls(eventData.pointerId, true);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			ShowOnScreenControls(eventData.pointerId, false);
		}

		private void ShowOnScreenControls(int pointerId, bool show)
		{
			if (show)
			{
				// Only the first pointer to enter stops a pending hide and shows the buttons;
				// later ones just join the set. Stopping by name only affects coroutines started
				// by name, which matches the StartCoroutine call below.
				if (_showOnScreenControlsActivePointers.Count == 0)
				{
					StopCoroutine(nameof(WaitAndDisableOnScreenControls));
					_screenButtonsParent.SetActive(true);
				}
				_showOnScreenControlsActivePointers.Add(pointerId);
			}
			else
			{
				// Exits are ignored when no pointers are counted. The delayed hide starts only
				// when this exit empties the set; for example, with ids 3 and 7 counted, exiting
				// with 3 leaves 7 and keeps the buttons up.
				if (_showOnScreenControlsActivePointers.Count > 0)
				{
					_showOnScreenControlsActivePointers.Remove(pointerId);
					if (_showOnScreenControlsActivePointers.Count == 0)
					{
						StartCoroutine(nameof(WaitAndDisableOnScreenControls));
					}
				}
			}
		}

		private IEnumerator WaitAndDisableOnScreenControls()
		{
			yield return new WaitForSecondsRealtime(0.5f);
			_screenButtonsParent.SetActive(false);
		}

		/// <summary>
		/// Pointer presses are used only to close an open volume slider; the drag, up and click
		/// handlers are empty.
		/// </summary>
		public void OnPointerDown(MixedRealityPointerEventData eventData)
		{
			CloseVolumeSliderWhenClickingAway(eventData);
		}

		private void CloseVolumeSliderWhenClickingAway(MixedRealityPointerEventData eventData)
		{
			if (!_volumeSliderHolder.activeSelf)
			{
				return;
			}

			// Mouse, line and touch pointers and their subclasses close the slider when the press
			// hits nothing, or hits an object with no ContentControlUiElement among its parents.
			// Other pointer types never close it here.
			var pointerType = eventData.Pointer.GetType();

			// Treat mouse and/or simulated pointers (e.g. simulated hand with raycast from MRTK) the same way
			if (
				pointerType.IsSubclassOf(typeof(BaseMousePointer)) ||
				pointerType == typeof(BaseMousePointer) ||
				pointerType.IsSubclassOf(typeof(LinePointer)) ||
				pointerType == typeof(LinePointer) ||
				pointerType.IsSubclassOf(typeof(TouchPointer)) ||
				pointerType == typeof(TouchPointer)
			)
			{
				var hitObject = eventData.Pointer.Result.Details.Object;
				if (hitObject == null || hitObject.GetComponentInParent<ContentControlUiElement>() == null)
				{
					SetVolumeSliderActiveState(false);
				}
			}
		}

		public void OnPointerDragged(MixedRealityPointerEventData eventData)
		{
		}

		public void OnPointerUp(MixedRealityPointerEventData eventData)
		{
		}

		public void OnPointerClicked(MixedRealityPointerEventData eventData)
		{
		}
	}
}
