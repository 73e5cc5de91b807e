/*
 * Drives a world-space tablet for playing, creating, editing, saving and deleting object
 * animations. A state machine in _uiState, advanced in Update, scales the content and its main and
 * edit pages in and out. The same state decides whether play, pause and progress-bar input go to
 * the selected object's AnimationViewer player (main page) or to ObjectAnimationManager (edit
 * page). Picks from AnimationObjectSelector lead to RefreshAnimationViewer, which reloads the
 * animation list and button states. Edit controls and VR keyboard callbacks push each change into
 * the manager, which reports duration, progress and keyframe changes back through events.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Microsoft.MixedReality.Toolkit.UI;
using UnityEngine;
using VRMeetingRoom.AnimationSystem.Easing;
using VRMeetingRoom.AnimationSystem.Serialization;
using VRMeetingRoom.AnimationSystem.ContentSystem;
using System.Globalization;
using BelvoTo.ContentSystem.Viewers;
using VRMeetingRoom.Settings;
using VRMeetingRoom.UI.Keyboard;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// HandleUIFollowMode moves this component's own transform, so whatever GameObject it sits on
    /// is what glides in front of the camera.
    /// </summary>
    public class AnimationTabletController : MonoBehaviour
    {
        /// <summary>
        /// Showing, Hiding, SwitchingToEdit and SwitchingToMain last until the matching
        /// HandleUIPageScaling call in Update reports completion. The state also selects which of
        /// the two playback paths handles play, pause and progress input.
        /// </summary>
        public enum UIState
        {
            Showing,
            Hiding,
            SwitchingToEdit,
            SwitchingToMain,
            OnMain,
            OnEdit
        }

        #region References

        [Header("General References")]
        [SerializeField] private ReferenceManager _referenceManager = null;

        [SerializeField] private ObjectAnimationManager _animationManager = null;

        [SerializeField] private AnimationObjectSelector _objectSelector = null;

        [Header("UI References")]
        [SerializeField] private GameObject _contentObject = null;

        [SerializeField] private GameObject _mainPageObject = null;

        [SerializeField] private GameObject _editPageObject = null;

        [SerializeField] private AnimationPlayBarController _playBarController = null;

        [SerializeField] private TMP_InputField _objectInputField = null;

        [SerializeField] private GameObject _selectingObjectIndicator = null;

        // Main Page Fields
        [SerializeField] private Interactable _objectAnimationDropdownButton = null;
        [SerializeField] private Interactable _easingDropdownButton = null;

        // Edit Page Fields
        [SerializeField] private TMP_InputField _titleInputField = null;

        [SerializeField] private TMP_InputField _durationInputField = null;

        [SerializeField] private Interactable _addAnimationButton = null;
        [SerializeField] private Interactable _editButton = null;
        [SerializeField] private Interactable _deleteButton = null;

        [SerializeField] private Interactable _smoothedCheckbox = null;
        [SerializeField] private Interactable _loopingCheckbox = null;
        [SerializeField] private Interactable _autoPlayCheckbox = null;

        #endregion References

        #region Variable Declarations

        [Header("UI Settings")]
        [SerializeField] private float _pageScaleSpeed = 8.0f;
        [SerializeField] private float _durationStepAmount = 1.0f; // Amount the duration will be changed with each press of the + and - buttons

        [Header("Follow Mode Settings")]
        [SerializeField] private float _objectRotationOffset = 180.0f; // Difference in rotation in degrees between the UI object Rotation and CameraTransform.Rotation
        [SerializeField] private float _lerpSpeed = 4.5f; // Speed of the animation. Increase, if the object movement is too slow
        [SerializeField] private float _followDistance = 0.5f; // This is a value [0 to X] which represents the distance from the camera that the animation will play
        [SerializeField] private float _heightRatio = 0.9f; // This is a ratio that the caption height is scaled by.
        [SerializeField] public float _followThreshold = 0.07f; // If the distance between the UI and the follow position is smaller than the threshold, the object will stop following

        /// <summary>
        /// Set by ShowTablet and cleared by CloseTablet or once HandleUIFollowMode gets within
        /// _followThreshold, so the tablet glides into view and then stays put rather than tracking
        /// the head continuously.
        /// </summary>
        private bool _followModeActive;

        /// <summary>
        /// The object picked through the selector and the AnimationViewer found on it. The viewer
        /// is null when the object has none; the dropdown then stays empty, which disables the edit
        /// and delete buttons and, on the main page, the play bar.
        /// </summary>
        private GameObject _activeAnimationObject = null;
        private AnimationViewer _activeAnimationViewer = null;

        private TMP_Dropdown _objectAnimationDropdown = null;
        private TMP_Dropdown _easingDropdown = null;
        /// <summary>
        /// Shared by both dropdowns: Update compares it with whichever dropdown belongs to the
        /// current page, so enablement is only recomputed on the frame the expanded state flips.
        /// </summary>
        private bool _dropdownExpandedLastFrame = false;

        /// <summary>
        /// Set true on entering edit mode through CreateAnimation or EditAnimation. SaveAnimation
        /// only asks the manager to save while it is true; otherwise the working data is cleared.
        /// </summary>
        private bool _hasUnsavedChanges = false;

        private UIState _uiState = UIState.OnMain;

        #endregion Variable Declarations

        #region Init and Cleanup

        /// <summary>
        /// StartCoroutine runs SubscribeEvents synchronously up to its first yield, so the plain
        /// event hookups happen immediately. The wrist menu and keyboard hooks come later, once
        /// ReferenceManager provides them.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(SubscribeEvents());
        }

        private void OnDisable()
        {
            UnsubscribeEvents();
        }

        /// <summary>
        /// Unity runs Awake before OnEnable, so the dropdowns and colliders found here are ready
        /// when SubscribeEvents attaches listeners. The true argument includes inactive children,
        /// so a dropdown is found even while its page is hidden.
        /// </summary>
        private void Awake()
        {
            _objectAnimationDropdown = _objectAnimationDropdownButton.GetComponentInChildren<TMP_Dropdown>(true);
            _easingDropdown = _easingDropdownButton.GetComponentInChildren<TMP_Dropdown>(true);
            _editButtonCollider = _editButton.GetComponent<Collider>();
            _deleteButtonCollider = _deleteButton.GetComponent<Collider>();
        }

        private void Start()
        {
            // Clears any selection and fills the easing dropdown before the first frame.
            ResetUI();
            _uiState = UIState.OnMain;
        }

        /// <summary>
        /// Follow movement runs independently of the page state, then one state branch runs per
        /// frame. Transitional branches advance the scale animation and switch to a resting state
        /// when it finishes. Resting branches refresh enablement when a dropdown opens or closes,
        /// and they mirror playback onto the play bar.
        /// </summary>
        private void Update()
        {
            if (_followModeActive)
            {
                HandleUIFollowMode();
            }

            switch (_uiState)
            {
                case UIState.Showing:
                {
                    if (HandleUIPageScaling(_contentObject, Vector3.one, true))
                    {
                        _uiState = UIState.OnMain;
                    }

                    break;
                }

                case UIState.Hiding:
                {
                    if (HandleUIPageScaling(_contentObject, Vector3.zero, false))
                    {
                        // Hiding ends in OnMain once the content is scaled to zero and
                        // deactivated, so the next ShowTablet starts from the main-page state.
                        _uiState = UIState.OnMain;
                    }

                    break;
                }

                case UIState.SwitchingToEdit:
                {
                    if (HandleUIPageScaling(_mainPageObject, _editPageObject))
                    {
                        _uiState = UIState.OnEdit;
                    }

                    break;
                }

                case UIState.SwitchingToMain:
                {
                    if (HandleUIPageScaling(_editPageObject, _mainPageObject))
                    {
                        _uiState = UIState.OnMain;
                    }

                    break;
                }

                case UIState.OnMain:
                {
                    // The play bar and the edit and delete buttons are disabled while the list is
                    // expanded. They are only recomputed on the frame the expanded state changes.
                    if (_objectAnimationDropdown.IsExpanded != _dropdownExpandedLastFrame)
                    {
                        SetPlayBarEnabled();
                        SetEditDeleteButtonsEnabled();
                        _dropdownExpandedLastFrame = _objectAnimationDropdown.IsExpanded;
                    }

                    if (_activeAnimationViewer != null)
                    {
                        // On the main page the viewer's player drives the bar. The state is set
                        // every frame, but progress is only copied while playing, so a paused bar
                        // keeps the value set by a click or touch.
                        if (_activeAnimationViewer.GetPlayer().IsPlaying)
                        {
                            _playBarController.SetPlayBarState(AnimationPlayBarController.PlayBarState.IsPlaying);
                            _playBarController.SetProgressValue(_activeAnimationViewer.GetPlayer().GetAnimationProgress());
                        }
                        else
                        {
                            _playBarController.SetPlayBarState(AnimationPlayBarController.PlayBarState.IsPaused);
                        }
                    }

                    break;
                }

                case UIState.OnEdit:
                {
                    if (_easingDropdown.IsExpanded != _dropdownExpandedLastFrame)
                    {
                        SetPlayBarEnabled();
                        _dropdownExpandedLastFrame = _easingDropdown.IsExpanded;
                    }

                    // Progress is polled from the manager only while its preview plays. Paused
                    // changes arrive through AnimationProgressChangedEvent instead.
                    if (_animationManager.IsPlaying)
                    {
                        _playBarController.SetProgressValue(_animationManager.GetAnimationProgress());
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Hooks all events at once, then polls every 0.1 s until ReferenceManager has a wrist menu
        /// and, after that, a keyboard. Until then _vrWristMenu and _vrKeyboard stay null, so the
        /// wrist menu cannot open the tablet and focusing a field opens no VR keyboard.
        /// </summary>
        private IEnumerator SubscribeEvents()
        {
            _animationManager.AnimationDurationChangedEvent += OnAnimationDurationChanged;
            _animationManager.AnimationProgressChangedEvent += OnAnimationEditProgressChanged;
            _animationManager.KeyframeSelectedEvent += OnKeyframeSelected;
            _animationManager.KeyframesChangedEvent += OnKeyframesChanged;

            _objectAnimationDropdown.onValueChanged.AddListener(OnAnimationDropdownValueChanged);
            _easingDropdown.onValueChanged.AddListener(OnEasingDropdownValueChanged);

            _smoothedCheckbox.OnClick.AddListener(OnSmoothedCheckboxClicked);
            _loopingCheckbox.OnClick.AddListener(OnLoopingCheckboxClicked);
            _autoPlayCheckbox.OnClick.AddListener(OnAutoPlayCheckboxClicked);

            // Callbacks for pressing the input fields to call the keyboard - for use in the VR experience
            _titleInputField.onSelect.AddListener(arg => OnTitleFieldFocus());
            _durationInputField.onSelect.AddListener(arg => OnDurationFieldFocus());

            _objectSelector.ObjectSelectionChangedEvent += OnObjectSelectionChanged;
            _playBarController.ProgressBarClickEvent += OnProgressBarClicked;
            _playBarController.ProgressBarTouchEvent += OnProgressBarTouched;

            // One WaitForSeconds instance is reused by both polling loops.
            WaitForSeconds wait = new WaitForSeconds(0.1f);

            // Wait until ReferenceManager.WristMenu is set up in the shared library
            while (_referenceManager.WristMenu == null)
            {
                yield return wait;
            }

            // The viewer trigger is optional on this GameObject. When present, choosing the tablet
            // from a viewer's burger menu opens it with that viewer's object preselected.
            _viewerAnimationTrigger = GetComponent<ViewerAnimationTrigger>();
            if (_viewerAnimationTrigger != null)
            {
                _viewerAnimationTrigger.OnViewerObjectSelectedBurgerMenu += CallTabletThroughViewer;
            }

            // Right now, the only way to access the animation editor is through the wrist hand menu.
            // Because in the future this could be a Platform.Shared WristMenu instead of VR WristMenu
            // We cast as VR WristMenu for now, so we can still access the UI.AnimationTool event.
            _vrWristMenu = _referenceManager.WristMenu as PersonalWristMenu;

            // The cast yields null for any wrist menu that is not a PersonalWristMenu, in which
            // case the animation tool entry is left unhooked.
            if (_vrWristMenu != null)
            {
                _vrWristMenu.OnAnimationToolClickEvent += ShowTablet;
            }

            while (_referenceManager.Keyboard == null)
            {
                yield return wait;
            }

            _vrKeyboard = _referenceManager.Keyboard;
        }



        /// <summary>
        /// Detaches handlers from the manager, dropdowns, checkboxes, selector and play bar. The
        /// wrist menu handler is detached only if the coroutine got far enough to cast it.
        /// </summary>
        private void UnsubscribeEvents()
        {
            _animationManager.AnimationDurationChangedEvent -= OnAnimationDurationChanged;
            _animationManager.AnimationProgressChangedEvent -= OnAnimationEditProgressChanged;
            _animationManager.KeyframeSelectedEvent -= OnKeyframeSelected;
            _animationManager.KeyframesChangedEvent -= OnKeyframesChanged;

            _objectAnimationDropdown.onValueChanged.RemoveListener(OnAnimationDropdownValueChanged);
            _easingDropdown.onValueChanged.RemoveListener(OnEasingDropdownValueChanged);

            _smoothedCheckbox.OnClick.RemoveListener(OnSmoothedCheckboxClicked);
            _loopingCheckbox.OnClick.RemoveListener(OnLoopingCheckboxClicked);
            _autoPlayCheckbox.OnClick.RemoveListener(OnAutoPlayCheckboxClicked);

            // Callbacks for pressing the input fields to call the keyboard - for use in the VR experience
            _titleInputField.onSelect.RemoveListener(arg => OnTitleFieldFocus());
            _durationInputField.onSelect.RemoveListener(arg => OnDurationFieldFocus());

            _objectSelector.ObjectSelectionChangedEvent -= OnObjectSelectionChanged;
            _playBarController.ProgressBarClickEvent -= OnProgressBarClicked;
            _playBarController.ProgressBarTouchEvent -= OnProgressBarTouched;

            if (_vrWristMenu != null)
            {
                _vrWristMenu.OnAnimationToolClickEvent -= ShowTablet;
            }
        }

        #endregion Init and Cleanup

        #region UI State Management

        // Called from outside, sets current state to Showing
        // and buttons are called through code
        public void ShowTablet()
        {
            // The scale-in only starts while the content is hidden. Calling this while the tablet
            // is open just re-enables follow mode, bringing the tablet back in front of the
            // camera.
            if (!_contentObject.activeInHierarchy)
            {
                _uiState = UIState.Showing;
            }

            _followModeActive = true;
        }

        /// <summary>
        /// Closes the tablet from any state. In edit mode the working data is dropped through
        /// ClearAnimationData and the pages are snapped straight to main-page scale. Hiding only
        /// scales the content object, so without this the edit page would still be showing on the
        /// next open.
        /// </summary>
        public void CloseTablet()
        {
            HideKeyboard();

            if (_uiState == UIState.OnEdit)
            {
                ResetAnimation();

                // If we have unsaved changes, probably not wanted to switch out, but just in case
                if (_hasUnsavedChanges)
                {
                    _hasUnsavedChanges = false;
                }

                _animationManager.ClearAnimationData();

                // Switching to main isn't ideal since it animates again, but just force it to start
                _mainPageObject.SetActive(true);
                _mainPageObject.transform.localScale = Vector3.one;
                _editPageObject.SetActive(false);
                _editPageObject.transform.localScale = Vector3.zero;

                SetViewerAnimationLock(false);
            }

            _followModeActive = false;
            // The selector goes inactive so no picks arrive while hidden, and ResetUI drops the
            // selected object so reopening starts empty.
            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Inactive);

            _uiState = UIState.Hiding;
            ResetUI();
        }

        #endregion UI State Management

        #region Button Actions

        // Behaves depending on the current state

        public void PlayAnimation()
        {
            // Routes play to whichever side owns playback: the viewer's player on the main page,
            // including while switching back to it, or the manager's edit preview.
            switch (_uiState)
            {
                case UIState.SwitchingToMain:
                case UIState.OnMain:
                    {
                        // SetPlayBarEnabled disables the bar on the main page whenever the
                        // dropdown has no options, which is always the case without a viewer, so
                        // reaching this branch means the controls and the state disagree.
                        if (_activeAnimationViewer == null)
                        {
                            Debug.LogError(
                                "AnimationTabletController: Cannot play animation without an AnimationViewer, " +
                                "play button should have been disabled", this);
                            return;
                        }

                        _activeAnimationViewer.GetPlayer().Play();
                        break;
                    }

                case UIState.SwitchingToEdit:
                case UIState.OnEdit:
                    {
                        _animationManager.PlayAnimation();
                        break;
                    }
            }
        }

        public void PauseAnimation()
        {
            // Uses the same routing by state as PlayAnimation.
            switch (_uiState)
            {
                case UIState.SwitchingToMain:
                case UIState.OnMain:
                {
                    if (_activeAnimationViewer == null)
                    {
                        Debug.LogError(
                            "AnimationTabletController: Cannot pause animation without an AnimationViewer, " +
                            "pause button should have been disabled", this);
                        return;
                    }

                    _activeAnimationViewer.GetPlayer().Pause();
                    break;
                }

                case UIState.SwitchingToEdit:
                case UIState.OnEdit:
                {
                    _animationManager.PauseAnimation();
                    break;
                }
            }
        }

        /// <summary>
        /// Arms the selector for picking. The indicator stays on until OnObjectSelectionChanged
        /// reports a pick.
        /// </summary>
        public void SelectAnimationObject()
        {
            ResetAnimation();
            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Selecting);
            _selectingObjectIndicator.SetActive(true);
        }

        /// <summary>
        /// Starts a fresh animation for the selected object and switches to the edit page with
        /// default values in the form.
        /// </summary>
        public void CreateAnimation()
        {
            ResetAnimation();

            SetViewerAnimationLock(true);
            _uiState = UIState.SwitchingToEdit;

            _animationManager.StartNewAnimation(_activeAnimationObject, _activeAnimationViewer);

            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Animating);

            // Convention the index needs to be saved for each edit value
            // Since selecting dropdown values doesn't call related events

            const string defaultTitle = "NewAnimation-{0}";
            // The dropdown holds one option per existing animation, so an object with 3 animations
            // gets NewAnimation-3 as its default title.
            var title = string.Format(defaultTitle, _objectAnimationDropdown.options.Count);
            _titleInputField.text = title;
            _durationInputField.text = "0.00";
            _smoothedCheckbox.IsToggled = true;
            _loopingCheckbox.IsToggled = false;
            _autoPlayCheckbox.IsToggled = false;
            _easingDropdown.SetValueWithoutNotify(0);

            // SetValueWithoutNotify and the IsToggled assignments raise no callbacks, so each
            // default shown in the form is pushed to the manager here to keep both in agreement.
            _animationManager.EditAnimationTitle(title);
            _animationManager.EditAnimationSmoothed(true);
            _animationManager.EditAnimationLooping(false);
            _animationManager.EditAnimationAutoPlay(false);
            // ElementAt(0) matches dropdown index 0 because PopulateEasingDropdown fills the
            // options in the same dictionary's key order.
            _animationManager.EditAnimationEasing(_easingModes.ElementAt(0).Value);

            _hasUnsavedChanges = true;
            SetButtonState();
        }

        /// <summary>
        /// Loads the animation chosen in the main-page dropdown into the edit form. The dropdown
        /// index is used directly as an index into the viewer's data array, and the two stay
        /// aligned because PopulateAnimationsDropdown builds the options from that array in order.
        /// </summary>
        public void EditAnimation()
        {
            ResetAnimation();

            SetViewerAnimationLock(true);
            _uiState = UIState.SwitchingToEdit;

            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Animating);

            _animationManager.StartEditAnimation(_activeAnimationObject, _activeAnimationViewer);

            var animData = _activeAnimationViewer.GetAnimationData()[_objectAnimationDropdown.value];
            _titleInputField.text = animData.AnimationTitle;
            // N2 with en-US gives two decimals and comma grouping, so 1234.5 becomes 1,234.50.
            // That is why the parsers below allow thousands separators.
            _durationInputField.text =
                animData.DurationSeconds.ToString("N2", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
            _smoothedCheckbox.IsToggled = animData.IsSmoothed;
            _loopingCheckbox.IsToggled = animData.IsLooping;
            _autoPlayCheckbox.IsToggled = animData.AutoPlayEnabled;
            // Maps the stored easing back to a dropdown index by its position among the
            // dictionary's values, the reverse of OnEasingDropdownValueChanged.
            _easingDropdown.SetValueWithoutNotify(_easingModes.Values.ToList().IndexOf(animData.EasingMode));

            // Marked dirty at once, so SaveAnimation writes back even when nothing was changed.
            _hasUnsavedChanges = true;

            // Make the player stop on the first keyframe - first frame is still blue and disabled
            _playBarController.PlayClick();
        }

        /// <summary>
        /// Leaves edit mode and discards the manager's working data. Afterwards the viewer's saved
        /// playback is resumed if auto-play is on and it is not already playing.
        /// </summary>
        public void ExitEditMode()
        {
            HideKeyboard();

            ResetAnimation();
            // If we have unsaved changes, probably not wanted to switch out
            if (_hasUnsavedChanges)
            {
                _hasUnsavedChanges = false;
            }

            _animationManager.ClearAnimationData();

            // The animation viewer was probably set to animation mode during edit mode, so set it back if auto-play is enabled
            if (_activeAnimationViewer != null && _activeAnimationViewer.GetPlayer().AutoPlayEnabled && !_activeAnimationViewer.GetPlayer().IsPlaying)
            {
                _activeAnimationViewer.GetPlayer().Play();
            }

            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Active);
            _uiState = UIState.SwitchingToMain;

            // Re-reads the viewer's animation list so the dropdown and buttons reflect the
            // viewer's current data.
            RefreshAnimationViewer();
            SetViewerAnimationLock(false);
        }

        public void SaveAnimation()
        {
            HideKeyboard();

            ResetAnimation();

            if (_hasUnsavedChanges)
            {
                _animationManager.SaveAnimation();
                _hasUnsavedChanges = false;
            }
            else
            {
                _animationManager.ClearAnimationData();
            }

            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Active);
            _uiState = UIState.SwitchingToMain;

            // Refreshing after the save rebuilds the dropdown, so a newly created animation
            // appears in the list with the viewer's active index selected.
            RefreshAnimationViewer();
            SetViewerAnimationLock(false);
        }

        /// <summary>
        /// The manager deletes the animation for the active viewer, then the list is rebuilt. With
        /// the last animation gone the options are empty, which disables the edit and delete
        /// buttons and, on the main page, the play bar.
        /// </summary>
        public void DeleteAnimation()
        {
            ResetAnimation();

            _objectSelector.SetSelectorState(AnimationObjectSelector.SelectorState.Active);
            _animationManager.DeleteAnimation(_activeAnimationViewer);

            RefreshAnimationViewer();
        }

        public void IncrementAnimationDuration()
        {
            // Adds one step to the manager's current duration, so 2.00 becomes 3.00 with a step of
            // 1. The field is updated here directly because the new value is written back
            // formatted.
            var animDuration = _animationManager.GetAnimationDuration() + _durationStepAmount;
            _animationManager.EditAnimationDuration(animDuration);
            _durationInputField.text = animDuration.ToString("N2", CultureInfo.CreateSpecificCulture("en-US"));
        }

        // Doesn't allow durations smaller than 1
        public void DecrementAnimationDuration()
        {
            // Subtracts a step only while the duration exceeds it. With a step of 1, 2.50 goes to
            // 1.50, while 1.00 or 0.50 stay unchanged. The value is sent and written back either
            // way.
            var animDuration = _animationManager.GetAnimationDuration();

            if (animDuration > _durationStepAmount)
            {
                animDuration -= _durationStepAmount;
            }

            _animationManager.EditAnimationDuration(animDuration);
            _durationInputField.text = animDuration.ToString("N2", CultureInfo.CreateSpecificCulture("en-US"));
        }

        #endregion Button Actions

        #region UI Utils

        // Takes care of the events only relevant for viewers
        private void CallTabletThroughViewer(GameObject viewerObject)
        {
            // Opens the tablet and stops any playback, then hands the viewer's object to the
            // selector through its burger-menu path.
            ShowTablet();
            ResetAnimation();
            _objectSelector.SelectObjectThroughBurgerMenu(viewerObject);
        }

        /// <summary>
        /// Returns the main page to an empty state: no object, no animations, default easing, and a
        /// paused, zeroed play bar without keyframe markers. SetButtonState then disables add, edit
        /// and delete because nothing is selected.
        /// </summary>
        private void ResetUI()
        {
            // Reset the main page - controlling the current animated object
            _activeAnimationObject = null;
            _activeAnimationViewer = null;
            _hasUnsavedChanges = false;
            _objectInputField.SetTextWithoutNotify("");
            _objectAnimationDropdown.ClearOptions();
            PopulateEasingDropdown();
            SetButtonState();

            // Reset the play bar
            _playBarController.SetPlayBarState(AnimationPlayBarController.PlayBarState.IsPaused);
            _playBarController.SetProgressValue(0);
            _playBarController.ClearKeyframeProgressPoints();
        }

        /// <summary>
        /// Derives every button's enablement from two facts: whether the animation dropdown has
        /// options and whether an object is selected.
        /// </summary>
        private void SetButtonState()
        {
            SetPlayBarEnabled();

            var animListExists = _objectAnimationDropdown.options.Count > 0;
            _objectAnimationDropdownButton.IsEnabled = animListExists;
            _objectAnimationDropdownButton.IsInteractive = animListExists;

            var objectSelected = _activeAnimationObject != null;
            _addAnimationButton.IsEnabled = objectSelected;
            _addAnimationButton.IsInteractive = objectSelected;

            SetEditDeleteButtonsEnabled();
        }

        private void SetPlayBarEnabled()
        {
            // Showing and Hiding fall through the switch and leave the play controls enabled.
            var enabled = true;

            switch (_uiState)
            {
                case UIState.OnMain:
                case UIState.SwitchingToMain:
                {
                    enabled = _objectAnimationDropdown.options.Count > 0 && !_objectAnimationDropdown.IsExpanded;
                    break;
                }
                case UIState.OnEdit:
                case UIState.SwitchingToEdit:
                {
                    enabled = !_easingDropdown.IsExpanded;
                    break;
                }
            }

            _playBarController.SetControlsEnabled(enabled);
        }

        /// <summary>
        /// Disables the collider together with the Interactable flags, so a disabled edit or delete
        /// button also receives no physical touches.
        /// </summary>
        private void SetEditDeleteButtonsEnabled()
        {
            var animListExists = _objectAnimationDropdown.options.Count > 0 && !_objectAnimationDropdown.IsExpanded;
            _deleteButton.IsEnabled = animListExists;
            _deleteButton.IsInteractive = animListExists;
            _deleteButtonCollider.enabled = animListExists;
            _editButton.IsEnabled = animListExists;
            _editButton.IsInteractive = animListExists;
            _editButtonCollider.enabled = animListExists;
        }

        /// <summary>
        /// Returns both playback paths to the start. The play bar is paused, zeroed and cleared of
        /// markers, the manager's preview is set to progress 0, and the viewer's player is reset if
        /// one exists. It is called before every mode or selection change so nothing keeps playing
        /// across them.
        /// </summary>
        private void ResetAnimation()
        {
            // Stop the animation, set to idle state
            _playBarController.SetPlayBarState(AnimationPlayBarController.PlayBarState.IsPaused);

            // Reset progress value
            _playBarController.SetProgressValue(0);

            // Clear keyframe visuals, they will be re-added when an animation is selected
            _playBarController.ClearKeyframeProgressPoints();

            // Set animation progress to the start
            _animationManager.SetAnimationProgress(0, true);

            if (_activeAnimationViewer != null)
            {
                _activeAnimationViewer.GetPlayer().ResetAnimation();
            }
        }

        /// <summary>
        /// Rebuilds the main dropdown from the viewer's animations and selects activeIndex without
        /// firing OnAnimationDropdownValueChanged. Only RefreshAnimationViewer passes a non-empty
        /// array, and only when _activeAnimationViewer is set, which the play bar update below
        /// relies on.
        /// </summary>
        private void PopulateAnimationsDropdown(AnimationData[] animations, int activeIndex)
        {
            _objectAnimationDropdown.ClearOptions();

            if (animations.Length > 0)
            {
                _objectAnimationDropdown.AddOptions(animations.Select(a => a.AnimationTitle).ToList());
                _objectAnimationDropdown.SetValueWithoutNotify(activeIndex);
                _editButton.IsEnabled = true;
                _deleteButton.IsEnabled = true;

                UpdatePlayBarState(_activeAnimationViewer.GetPlayer().IsPlaying, _activeAnimationViewer.GetPlayer().GetAnimationProgress());
            }
            else
            {
                _editButton.IsEnabled = false;
                _deleteButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Options come from the dictionary keys, so option i corresponds to
        /// _easingModes.ElementAt(i), the mapping OnEasingDropdownValueChanged relies on.
        /// </summary>
        private void PopulateEasingDropdown()
        {
            _easingDropdown.ClearOptions();
            _easingDropdown.AddOptions(_easingModes.Keys.ToList());
            _easingDropdown.SetValueWithoutNotify(0);
        }

        #endregion UI Utils

        #region UI Events

        // Main Page Events

        private void OnAnimationDropdownValueChanged(int newValue)
        {
            // Reached only when the user picks from the dropdown, which is interactive only while
            // a viewer has supplied options. SetValueWithoutNotify calls never arrive here.
            ResetAnimation();
            _activeAnimationViewer.SetActiveAnimation(newValue);
        }

        private void OnEasingDropdownValueChanged(int newValue)
        {
            _animationManager.EditAnimationEasing(_easingModes.ElementAt(newValue).Value);
        }

        // Edit Page Events

        private void OnAnimationDurationChanged(float newDuration)
        {
            // SetTextWithoutNotify mirrors the manager's value without firing the field's change
            // listeners.
            _durationInputField.SetTextWithoutNotify(newDuration.ToString("N2",
                CultureInfo.CreateSpecificCulture("en-US")));
        }

        private void OnAnimationEditProgressChanged(float newProgress)
        {
            _playBarController.SetProgressValue(newProgress);
        }

        private void OnKeyframeSelected(int keyframeIndex)
        {
            // A keyframe selected during preview playback pauses it through the play bar's
            // PauseClick, as the pause button would.
            if (_animationManager.IsPlaying)
            {
                _playBarController.PauseClick();
            }
        }

        private void OnKeyframesChanged()
        {
            // Redraws the keyframe markers on the bar from the manager's progress points whenever
            // the manager reports a keyframe change.
            _playBarController.SetKeyframeProgressPoints(_animationManager.GetKeyframeProgressPoints());
        }

        private void OnSmoothedCheckboxClicked()
        {
            _animationManager.EditAnimationSmoothed(_smoothedCheckbox.IsToggled);
        }

        private void OnLoopingCheckboxClicked()
        {
            _animationManager.EditAnimationLooping(_loopingCheckbox.IsToggled);
        }

        private void OnAutoPlayCheckboxClicked()
        {
            _animationManager.EditAnimationAutoPlay(_autoPlayCheckbox.IsToggled);
        }

        private void OnProgressBarClicked(float progressValue)
        {
            // Clicks pass true and per-frame touches pass false. In edit mode the flag reaches the
            // manager's SetAnimationProgress, while on the main page it is ignored.
            HandleProgressBarEvents(progressValue, true);
        }

        // Called every frame, modifying the saved keyframe progress
        private void OnProgressBarTouched(float progressValue)
        {
            HandleProgressBarEvents(progressValue, false);
        }

        private void HandleProgressBarEvents(float progressValue, bool isClicked)
        {
            // A seek first pauses anything that is playing, then applies the progress to whichever
            // side owns playback for the current page.
            switch (_uiState)
            {
                case UIState.SwitchingToMain:
                case UIState.OnMain:
                {
                    if (_activeAnimationViewer == null)
                    {
                        Debug.LogError(
                            "AnimationTabletController: Cannot set animation progress without an AnimationViewer, " +
                            "progress bar should have been disabled", this);
                        return;
                    }

                    if (_activeAnimationViewer.GetPlayer().IsPlaying)
                    {
                        _playBarController.PauseClick();
                    }

                    _activeAnimationViewer.GetPlayer().SetAnimationProgress(progressValue);
                    break;
                }

                case UIState.SwitchingToEdit:
                case UIState.OnEdit:
                {
                    if (_animationManager.IsPlaying)
                    {
                        _playBarController.PauseClick();
                    }

                    _animationManager.SetAnimationProgress(progressValue, isClicked);
                    break;
                }
            }
        }



        // Happens when an object is selected by the object selector
        private void OnObjectSelectionChanged(GameObject newActiveObject)
        {
            // The indicator is hidden even when the same object is picked again, which ends the
            // prompt that SelectAnimationObject showed.
            _selectingObjectIndicator.SetActive(false);

            if (newActiveObject == _activeAnimationObject)
            {
                return;
            }

            _activeAnimationObject = newActiveObject;
            // Shows the picked object's name, then loads its viewer, animation list and button
            // states.
            _objectInputField.text = _activeAnimationObject.name;

            RefreshAnimationViewer();
        }

        #endregion UI Events

        #region Keyboard Related Functionality

        // Takes care of the keyboard-related callback functions

        private void OnTitleFieldFocus()
        {
            // The keyboard exists only once SubscribeEvents has found it. Its update callback goes
            // to OnInputUpdated and its submit callback to OnTitleFieldSubmitted.
            if (_vrKeyboard != null)
            {
                _vrKeyboard.SetKeyboardActive(true, (inp) => { OnInputUpdated(_titleInputField, inp, false); },
                    OnTitleFieldSubmitted, _titleInputField, false);
            }
        }

        private void OnDurationFieldFocus()
        {
            if (_vrKeyboard != null)
            {
                _vrKeyboard.SetKeyboardActive(true, (inp) => { OnInputUpdated(_durationInputField, inp, true); },
                    OnDurationFieldSubmitted, _durationInputField, false);
            }
        }

        // When updated, check if the input validates
        private void OnInputUpdated(TMP_InputField inputField, string newInput, bool isNumber)
        {
            // Title field doesn't exit form edit mode, title is only changed after pressing submit in the keyboard
            if (isNumber)
            {
                // Duration text is reparsed and reformatted, so 2.5 becomes 2.50 and 1234 becomes
                // 1,234.00. Unparsable text logs an error and leaves the field unchanged, and
                // nothing reaches the manager until submit.
                if (float.TryParse(newInput, NumberStyles.Float | NumberStyles.AllowThousands,
                        CultureInfo.CreateSpecificCulture("en-US"), out var time))
                {
                    inputField.text = time.ToString("N2", CultureInfo.CreateSpecificCulture("en-US"));
                }
                else
                {
                    Debug.LogError("AnimationTabletController: Animation duration can only include numbers", this);
                }
            }
            else
            {
                inputField.text = newInput; // Unconditionally update text
            }
        }

        private void OnTitleFieldSubmitted(string submittedValue)
        {
            HideKeyboard();

            // The title reaches the manager only here, so text that is typed but never submitted
            // shows in the field but is not stored.
            _animationManager.EditAnimationTitle(submittedValue);
        }

        private void OnDurationFieldSubmitted(string submittedValue)
        {
            HideKeyboard();

            // Accepts the same en-US format the field displays, so 1,234.50 parses to 1234.5. On
            // failure the manager keeps its previous duration.
            if (!float.TryParse(submittedValue, NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.CreateSpecificCulture("en-US"), out var time))
            {
                Debug.LogError("AnimationTabletController: New animation duration couldn't be parsed",
                    this);
                return;
            }

            _animationManager.EditAnimationDuration(time);
        }

        #endregion Keyboard Related Functionality
        
        #region Edit Button Touch Screen Fix

        /// <summary>
        /// Found in Awake and switched by SetEditDeleteButtonsEnabled alongside the buttons'
        /// Interactable flags.
        /// </summary>
        private Collider _editButtonCollider;
        private Collider _deleteButtonCollider;

        #endregion

        #region Viewer Utils

        // Hide the keyboard independent from any input action, in case it was focused (Alternatively, set below as callback)
        private void HideKeyboard()
        {
            // Does nothing while no keyboard has been found yet.
            if (_vrKeyboard != null)
                _vrKeyboard.SetKeyboardNotActive();
        }

        // Could handle showing visual indicators in the play bar to make obvious the object is locked
        private void SetViewerAnimationLock(bool locked)
        {
            if (_activeAnimationViewer == null)
            {
                return;
            }

            var viewerRoot = _activeAnimationObject.GetComponent<ViewerRoot>();
            if (viewerRoot == null)
            {
                Debug.LogError("AnimationTabletController - LockViewerForAnimation: Couldn't find a ViewerRoot on the active animation object", this);
                return;
            }
        }

        // Makes sure the animation viewer's are updated, if animation data is changed
        private void RefreshAnimationViewer()
        {
            // Searches the active object and its children for a viewer; this requires a selected
            // object. Without a viewer the list is emptied and the play bar zeroed. SetButtonState
            // runs in both cases.
            _activeAnimationViewer = _activeAnimationObject.GetComponentInChildren<AnimationViewer>();

            if (_activeAnimationViewer != null)
            {
                PopulateAnimationsDropdown(_activeAnimationViewer.GetAnimationData(),
                    _activeAnimationViewer.GetActiveAnimationIndex());
                UpdatePlayBarState(_activeAnimationViewer.GetPlayer().IsPlaying,
                    _activeAnimationViewer.GetPlayer().GetAnimationProgress());
            }
            else
            {
                PopulateAnimationsDropdown(new AnimationData[0], 0);
                UpdatePlayBarState(false, 0.0f);
            }

            SetButtonState();
        }

        private void UpdatePlayBarState(bool isPlaying, float progress)
        {
            _playBarController.SetPlayBarState(isPlaying
                ? AnimationPlayBarController.PlayBarState.IsPlaying
                : AnimationPlayBarController.PlayBarState.IsPaused);
            _playBarController.SetProgressValue(progress);
        }

        #endregion Viewer Utils

        #region Animation Curves and Smooothing

        /// <summary>
        /// Maps each display label to an easing function. The entry order sets the dropdown order
        /// and the index mapping used by CreateAnimation, EditAnimation and
        /// OnEasingDropdownValueChanged.
        /// </summary>
        private readonly Dictionary<string, EasingFunction.Ease> _easingModes = new Dictionary<string, EasingFunction.Ease>
        {
            {"Linear", EasingFunction.Ease.Linear},
            {"EaseIn", EasingFunction.Ease.EaseInQuad},
            {"EaseOut", EasingFunction.Ease.EaseOutQuad},
            {"EaseInOut", EasingFunction.Ease.EaseInOutQuad},
            {"Bounce", EasingFunction.Ease.EaseOutBounce}
        };

        #endregion Animation Curves and Smooothing

        #region UI Utils

        private void HandleUIFollowMode()
        {
            var camTransform = Camera.main.transform;
            var currentTransform = transform.position;

            // The target lies _followDistance units ahead along the camera's forward. A camera at
            // (0, 1.6, 0) looking along +z with a distance of 0.5 gives (0, 1.6, 0.5).
            var followPosition = camTransform.position + camTransform.forward * _followDistance;

            // The height is scaled in world space, so with a ratio of 0.9 that target drops from y
            // 1.6 to 1.44.
            followPosition.y *= _heightRatio;

            // Following stops within the threshold (0.07 units by default) instead of lerping ever
            // smaller gaps. ShowTablet starts it again.
            if (Vector3.Distance(currentTransform, followPosition) <= _followThreshold)
            {
                _followModeActive = false;
                return;
            }

            // Position
            var followPos = Vector3.Lerp(transform.position,
                followPosition,
                _lerpSpeed * Time.deltaTime);

            // Rotation
            var angleRotation = camTransform.rotation.eulerAngles;
            // Only the camera's yaw is used, plus the offset, so the tablet stays upright.
            // Position and rotation each close the same fraction of their gap per frame.
            var followRot = Quaternion.Euler(0, angleRotation.y + _objectRotationOffset, 0);
            followRot = Quaternion.Lerp(transform.rotation, followRot, _lerpSpeed * Time.deltaTime);

            transform.SetPositionAndRotation(followPos, followRot);
        }

        // Handles UI page animations, basic lerp interpolations towards opposite scales
        // Returns true when animation is finished
        private bool HandleUIPageScaling(GameObject fromPage, GameObject toPage)
        {
            // Both pages scale together: the target page grows toward 1 while the source shrinks
            // toward 0. Since a lerp never quite arrives, completion is judged by the target's x
            // scale reaching 0.999, which takes about 50 frames at 60 fps and speed 8. The source
            // page is then deactivated at whatever small scale it reached.
            toPage.SetActive(true);
            fromPage.transform.localScale = Vector3.Lerp(fromPage.transform.localScale, Vector3.zero,
                _pageScaleSpeed * Time.deltaTime);
            toPage.transform.localScale = Vector3.Lerp(toPage.transform.localScale, Vector3.one,
                _pageScaleSpeed * Time.deltaTime);
            
            if (toPage.transform.localScale.x >= 0.999f) // Fix comparison with scale slightly changing each time since lerp gets an increasing T value
            {
                fromPage.SetActive(false);
                return true;
            }

            return false;
        }
        
        private bool HandleUIPageScaling(GameObject page, Vector3 toScale, bool show)
        {
            // The page is activated first so a scale-in is visible. Once its x scale is within
            // 0.001 of the target it is set active or inactive according to show. Only x is
            // compared, so toScale is expected to be uniform.
            page.SetActive(true);
            page.transform.localScale = Vector3.Lerp(page.transform.localScale, toScale, _pageScaleSpeed * Time.deltaTime);
            // Less need to account for lerp T
            if (Mathf.Abs(page.transform.localScale.x - toScale.x) <= 0.001f)
            {
                page.SetActive(show);
                return true;
            }

            return false;
        }


        #endregion

        #region Event And Function Callbacks

        /// <summary>
        /// Filled in by SubscribeEvents once ReferenceManager provides them. They are null before
        /// that, which the keyboard and wrist-menu code checks for.
        /// </summary>
        private ViewerAnimationTrigger _viewerAnimationTrigger;
        private PersonalWristMenu _vrWristMenu;
        private VRKeyboard _vrKeyboard;

        #endregion
    }
}
