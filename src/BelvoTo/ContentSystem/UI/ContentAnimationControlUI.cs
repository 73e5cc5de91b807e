/*
 * Drives a legacy Animation component on a model viewer from a shared ModelAnimationState, and
 * keeps a playback bar in step with it: play/pause, a millisecond slider, time labels, and
 * wrap-mode and clip pop-ups. Setup finds the Animation and its clips. InjectModelAnimationState
 * applies the current state and subscribes to its PlayState, WrapMode, Progress, Reverse and Clip
 * values. Button clicks only write to that state, and the subscribed handlers then change the
 * Animation. Each frame, Update copies the clip's normalized time back into Progress without
 * notifying and emulates Loop, Once and PingPong itself, because the component is held on
 * ClampForever.
 */
namespace BelvoTo.ContentSystem.UI
{
    using BelvoTo.ContentSystem.PermissionSystem;
    using BelvoTo.ContentSystem.Viewers;

    using Microsoft.MixedReality.Toolkit.Input;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Synergy;
    using global::Synergy.SynergyAppState;
    using global::Synergy.StateManager;

    using TMPro;

    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    using BelvoTo.Utilities;

    /// <summary>
    /// Its public pointer methods take MRTK pointer events, and only OnPointerDown does anything
    /// with them.
    /// </summary>
    public class ContentAnimationControlUI : MonoBehaviour, IContentUI
    {
        private bool _updateSlider = true;

        /// <summary>
        /// Static, so one lock is shared by every instance; Update reads _updatingGUI under it.
        /// </summary>
        private static readonly object _guiUpdateLock = new object();

        [SerializeField] private GameObject _uiHolder = default;

        [SerializeField] private TextMeshProUGUI _elapsedTimeText = default;

        [SerializeField] private TextMeshProUGUI _totalTimeText = default;

        /// <summary>
        /// The slider value is in milliseconds of the active clip, because its maxValue is clip
        /// length times 1000; a 4 s clip spans 0 to 4000.
        /// </summary>
        [SerializeField] private MouseEventsSlider _progressBar = default;

        /// <summary>
        /// Active only while the user lacks edit permission, as set in
        /// OnEditPermissionStateChanged.
        /// </summary>
        [SerializeField] private GameObject _backgroundInputCollider = default;

        /// PROGRESS BAR ---------------------------------
        [Header("Progress bar")]
        [SerializeField] private GameObject _progressBarParent = default;
        [SerializeField] private GameObject _animationListParent = default;
        [SerializeField] private Transform _animationListContent = default;
        [SerializeField] private Button _playButton = default;
        [SerializeField] private Button _pauseButton = default;
        [SerializeField] private Button _openLoopSelectionButton = default;
        [SerializeField] private Button _loopButton = default;
        [SerializeField] private Button _playOnceButton = default;
        [SerializeField] private Button _pingPongButton = default;
        [SerializeField] private Button _animationClipListButton = default;

        /// LOOP SELECTION ---------------------------------
        [Header("Loop state selection")]
        [SerializeField] private GameObject _loopStateHolder = default;
        [SerializeField] private Image _loopStateIconHolderMain = default;
        [SerializeField] private Image _loopStateIconHolderShadow = default;
        [SerializeField] private Sprite _loopIcon = default, _playOnceIcon = default, _pingPongIcon = default;

        /// ANIMATION CLIP SELECTION ------------------------
        [Header("Animation Clip Selection")]
        [SerializeField] private AnimationClipSelectionList _animationClipSelectionList = default;

        /// PERMISSION --------------------------------------
        [Header("Permissions")]
        [SerializeField] private SynergyPermission _editPermissions = default;

        [Header("Spacing collider references")]
        [SerializeField] private Transform _colliderTopMarker = default;
        [SerializeField] private Transform _colliderBottomMarker = default;

        [Header("Anchors")]
        [SerializeField] private RectTransform _topAnchor = default;
        [SerializeField] private RectTransform _bottomAnchor = default;

        /// <summary>
        /// True while the slider is being dragged. UpdateSpeed then yields 0, and Update drives the
        /// clip from the slider instead of the other way round.
        /// </summary>
        private bool _updatingGUI = false;
        private bool _wasPlayingBeforeSliding;

        private Transform _rootViewerTransform;
        private ViewerRoot _viewerRoot;
        private HashSet<int> _showOnScreenControlsActivePointers = new HashSet<int>();
        private ModelViewer _modelViewer;
        private MenuAnchorSwitch _menuAnchorSwitch;
        private Animation _animation;
        private AnimationClip _activeAnimationClip;
        /// <summary>
        /// Every AnimationState of the component, gathered in Setup; clip changes look names up
        /// here.
        /// </summary>
        private List<AnimationState> _animationClips = new List<AnimationState>();

        // Extra ui elements
        PlatformState _platformState;
        
        /// <summary>
        /// Maps each selectable wrap mode to the icon shown on the loop-selection button, and is
        /// filled in Awake from the three sprite fields.
        /// </summary>
        private Dictionary<WrapMode, Sprite> _wrapModeSpritesDict = new Dictionary<WrapMode, Sprite>();

        // States
        private ModelAnimationState _modelAnimationState;

        public void GetColliderMarkers(out Transform top, out Transform bottom)
        {
            top = _colliderTopMarker;
            bottom = _colliderBottomMarker;
        }

        /// <summary>
        /// Hides the whole control UI while locked and shows it again when unlocked.
        /// </summary>
        public void SetEnvironmentLocked(bool locked)
        {
            _uiHolder.SetActive(!locked);
        }

        /// <summary>
        /// Awake is async, so its await yields. OnEnable, and possibly Setup, can run before the
        /// sprite map is built and the pop-ups are hidden, and _platformState stays null until the
        /// singleton arrives.
        /// </summary>
        private async void Awake()
        {
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            InitializeSpriteDict();
            SetLoopStateSelection(false);
            SetAnimationClipSelection(false);
        }

        /// <summary>
        /// Builds the map only when it is empty, so repeated calls keep the first set of sprites.
        /// </summary>
        private void InitializeSpriteDict()
        {
            if (_wrapModeSpritesDict == null || _wrapModeSpritesDict.Count <= 0)
            {
                _wrapModeSpritesDict = new Dictionary<WrapMode, Sprite>()
                    {
                        { WrapMode.Loop, _loopIcon },
                        { WrapMode.Once, _playOnceIcon },
                        { WrapMode.PingPong, _pingPongIcon },
                    };
            }
        }

        private void OnEnable()
        {
            _editPermissions.PermissionStateChanged += OnEditPermissionStateChanged;
            _progressBar.DragBegin += OnSliderInteractionStart;
            _progressBar.DragEnd += OnSliderInteractionEnd;

            _playButton.onClick.AddListener(OnPlayButtonClicked);
            _pauseButton.onClick.AddListener(() => Pause());
            _openLoopSelectionButton.onClick.AddListener(ToggleLoopStateSelection);
            _loopButton.onClick.AddListener(() => OnWrapModeButtonClicked(WrapMode.Loop));
            _playOnceButton.onClick.AddListener(() => OnWrapModeButtonClicked(WrapMode.Once));
            _pingPongButton.onClick.AddListener(() => OnWrapModeButtonClicked(WrapMode.PingPong));
            _animationClipListButton.onClick.AddListener(ToggleAnimationClipSelection);
            // These are the settings we want to have after the prefab is set up, so we set them after initializing
            _progressBarParent.transform.parent.SetParent(_bottomAnchor, false);

            // Without a MenuAnchorSwitch above this object, the bar stays under the bottom anchor
            // set just above.
            _menuAnchorSwitch = GetComponentInParent<MenuAnchorSwitch>();
            if(_menuAnchorSwitch != null)
            {
                AlignAnimationBarPosition(_menuAnchorSwitch.VerticalAlignPosition);
                _menuAnchorSwitch.OnAlignPositionChanged += AlignAnimationBarPosition;
            }
        }

        /// <summary>
        /// Runs each handler once so the injected state takes effect at once, then subscribes them
        /// for later changes. Progress and Reverse share one handler because together they decide
        /// the clip's time and the sign of its speed.
        /// </summary>
        public void InjectModelAnimationState(ModelAnimationState modelAnimationState)
        {
            _modelAnimationState = modelAnimationState;

            OnAnimationPlayStateChanged();
            OnAnimationWrapModeChanged();
            OnAnimationProgressChanged();
            OnAnimationClipChanged();

            SynergyStateManager.Subscribe<ContentAnimationControlUI>(this, OnAnimationPlayStateChanged, _modelAnimationState.PlayState);
            SynergyStateManager.Subscribe<ContentAnimationControlUI>(this, OnAnimationWrapModeChanged, _modelAnimationState.WrapMode);
            SynergyStateManager.Subscribe<ContentAnimationControlUI>(this, OnAnimationProgressChanged, _modelAnimationState.Progress, _modelAnimationState.Reverse);
            SynergyStateManager.Subscribe<ContentAnimationControlUI>(this, OnAnimationClipChanged, _modelAnimationState.Clip);
        }

        /// <summary>
        /// When playing, refreshes the total time label and starts the component. Pausing relies on
        /// UpdateSpeed setting speed 0 rather than stopping, so the clip keeps its time. The play
        /// and pause buttons swap visibility.
        /// </summary>
        private void OnAnimationPlayStateChanged()
        {
            UpdateSpeed();
            if (_modelAnimationState.PlayState)
            {
                _totalTimeText.text = ConvertTimeToString(_activeAnimationClip.length);
                _animation.Play();
            }
            _playButton.gameObject.SetActive(!_modelAnimationState.PlayState);
            _pauseButton.gameObject.SetActive(_modelAnimationState.PlayState);
        }

        private void OnAnimationWrapModeChanged()
        {
            if (_animation == null)
            {
                return;
            }

            WrapMode wrapMode = _modelAnimationState.WrapMode.Value;
            // ClampForever is refused as a state value and only logged; Update has no case for it.
            if (wrapMode == WrapMode.ClampForever)
            {
                Debug.LogError($"The wrap mode {wrapMode} is not supported.");
                return;
            }

            // The component itself always clamps. Looping, single play and ping-pong are emulated
            // in Update by rewriting Progress, and the reverse leg by a speed of -1.
            _animation.wrapMode = WrapMode.ClampForever;
            // The button for the current mode is disabled, so it cannot be picked again.
            _loopButton.interactable = wrapMode != WrapMode.Loop;
            _playOnceButton.interactable = wrapMode != WrapMode.Once;
            _pingPongButton.interactable = wrapMode != WrapMode.PingPong;

            UpdateSpeed();
            UpdateLoopSelectionButtonIcon();
        }

        private void UpdateSpeed()
        {
            // Speed is 0 when paused or while dragging. Otherwise it is -1 only on the reverse leg
            // of PingPong, else 1. Example: playing, PingPong, Reverse true and not dragging gives
            // -1.
            _animation[_activeAnimationClip.name].speed = _modelAnimationState.PlayState && !_updatingGUI ?
                    (_modelAnimationState.WrapMode.Value == WrapMode.PingPong && _modelAnimationState.Reverse.Value) ? -1 : 1
                    : 0;
        }

        private void OnAnimationProgressChanged()
        {
            float progress = _modelAnimationState.Progress.Value;
            bool reverse = _modelAnimationState.Reverse.Value;
            // Rejects NaN, infinities and negatives. Values above 1 pass through and are left for
            // Update's wrap handling to fold back.
            if (float.IsNaN(progress) || float.IsNegativeInfinity(progress) || float.IsPositiveInfinity(progress) || progress < 0)
            {
                return;
            }
            // Any exception while applying the value is logged instead of propagating to the
            // caller.
            try
            {
                if (_animation == null)
                {
                    return;
                }

                _animation[_activeAnimationClip.name].normalizedTime = progress;
                UpdateSpeed();
            }
            catch (Exception e)
            {
                Debug.LogError($"Could not apply progress to animation. Reason: {e}");
            }
        }

        private void OnAnimationClipChanged()
        {
            if (_animation == null)
            {
                return;
            }

            // There is nothing to switch to before Setup has collected the clips.
            if (_animationClips.IsNullOrEmpty())
            {
                return;
            }

            AnimationState newAnimationState = _animationClips.FirstOrDefault(clip => clip.name == _modelAnimationState.Clip.Value);
            if (newAnimationState == null)
            {
                return;
            }

            // Selecting the clip that is already active does nothing, so its time is kept.
            if (newAnimationState.clip == _activeAnimationClip)
            {
                return;
            }

            // Remembered before the Play and Pause calls below overwrite PlayState.
            bool oldPlayState = _modelAnimationState.PlayState.Value;

            _animation.Stop();

            _activeAnimationClip = newAnimationState.clip;
            _animation.clip = _activeAnimationClip;

            // Rescales the slider to the new clip's length in milliseconds.
            _progressBar.maxValue = _activeAnimationClip.length * 1000f;
            _animationClipSelectionList.UpdateListEntry(_activeAnimationClip.name); // Refresh model name panel

            Play();
            Pause(true); // Play and Pause is used here, so we can force _animation to 
                         // blend to the new animation clip if neccessary, and to check if it is available 
            if (oldPlayState)
            {
                Play();
            }
        }

        private void UpdateLoopSelectionButtonIcon()
        {
            if (_wrapModeSpritesDict == null || _modelAnimationState == null)
            {
                return;
            }
            // Modes with no icon in the map leave the current icon in place.
            if (!_wrapModeSpritesDict.TryGetValue(_modelAnimationState.WrapMode, out Sprite sprite))
            {
                return;
            }
            if (_loopStateIconHolderMain.sprite == sprite)
            {
                return;
            }
            _loopStateIconHolderMain.sprite = sprite;
            _loopStateIconHolderShadow.sprite = sprite;
        }

        /// <summary>
        /// Closes the pop-up first, then writes the mode to the shared state. The icon and the
        /// buttons change only through the subscribed handler.
        /// </summary>
        private void OnWrapModeButtonClicked(WrapMode wrapMode)
        {
            SetLoopStateSelection(false);
            SetAnimationWrapMode(wrapMode);
        }
        private void ToggleLoopStateSelection()
        {
            SetLoopStateSelection(!_loopStateHolder.activeSelf);
        }
        /// <summary>
        /// Does nothing when the pop-up is already in the requested state. On closing, the
        /// EventSystem's current selection is cleared.
        /// </summary>
        private void SetLoopStateSelection(bool active)
        {
            if (active == _loopStateHolder.activeSelf)
            {
                return;
            }
            bool wasActive = _loopStateHolder.activeSelf;
            _loopStateHolder.SetActive(active);
            if (!_loopStateHolder.activeSelf && wasActive)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }
        private void ToggleAnimationClipSelection()
        {
            SetAnimationClipSelection(!_animationListParent.activeSelf);
        }
        /// <summary>
        /// Same pattern as SetLoopStateSelection, applied to the clip list.
        /// </summary>
        private void SetAnimationClipSelection(bool active)
        {
            if (active == _animationListParent.activeSelf)
            {
                return;
            }
            bool wasActive = _animationListParent.activeSelf;
            _animationListParent.SetActive(active);
            if (!_animationListParent.activeSelf && wasActive)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Undoes the OnEnable wiring. RemoveAllListeners also drops any other listeners on these
        /// buttons, and the anchor-switch handler stays attached until OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            _showOnScreenControlsActivePointers.Clear();
            _editPermissions.PermissionStateChanged -= OnEditPermissionStateChanged;
            _progressBar.DragBegin -= OnSliderInteractionStart;
            _progressBar.DragEnd -= OnSliderInteractionEnd;

            _playButton.onClick.RemoveAllListeners();
            _pauseButton.onClick.RemoveAllListeners();
            _openLoopSelectionButton.onClick.RemoveAllListeners();
            _loopButton.onClick.RemoveAllListeners();
            _playOnceButton.onClick.RemoveAllListeners();
            _pingPongButton.onClick.RemoveAllListeners();
            _animationClipListButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Detaches what outlives disabling: the anchor-switch handler, the clip-list handler and
        /// every state subscription made for this instance.
        /// </summary>
        private void OnDestroy()
        {
            if(_menuAnchorSwitch != null)
            {
                _menuAnchorSwitch.OnAlignPositionChanged -= AlignAnimationBarPosition;
            }
            if (_animationClipSelectionList != null)
            {
                _animationClipSelectionList.OnAnimationClipButtonClicked -= SetActiveOnAnimationClip;
            }

            SynergyStateManager.ClearAllSubscriptions<ContentAnimationControlUI>(this);
        }

        private void Update()
        {
            // There is nothing to drive until Setup has found clips and a state has been injected.
            if (_animation == null || _animation.GetClipCount() == 0 || _modelAnimationState == null)
            {
                return;
            }
            // If the component is not playing, for example after the Stop in a clip change, it is
            // restarted and its speed re-applied.
            if (!_animation.isPlaying)
            {
                _animation.Play();
                UpdateSpeed();
            }

            lock (_guiUpdateLock)
            {
                // While dragging, the slider is the source. Speed is held at 0, and slider
                // milliseconds become normalized time; 2000 on a 4 s clip gives 0.5. The wrap
                // handling below is skipped.
                if (_updatingGUI)
                {
                    if (_animation[_activeAnimationClip.name].speed != 0)
                    {
                        _animation[_activeAnimationClip.name].speed = 0;
                    }
                    float clampedSliderValue = Mathf.Clamp01((_progressBar.value / (_animation[_activeAnimationClip.name].length * 1000f)));
                    SetAnimationProgress(clampedSliderValue, false);
                    _animation[_activeAnimationClip.name].normalizedTime = clampedSliderValue;
                    return;
                }
            }

            // Otherwise the clip is the source. Its normalized time goes into Progress silently,
            // and the slider follows without raising its own event.
            SetAnimationProgress(_animation[_activeAnimationClip.name].normalizedTime, false);
            float progress = _modelAnimationState.Progress.Value * _animation[_activeAnimationClip.name].length * 1000f;
            _progressBar.SetValueWithoutNotify(progress);
        
            // Holds the value just copied. Under ClampForever, normalized time can pass 1, and the
            // branches below fold it back.
            float animationProgress = _modelAnimationState.Progress.Value;
            if (_modelAnimationState.PlayState)
            {
                if (_modelAnimationState.WrapMode.Value == WrapMode.Once && animationProgress >= 1)
                {
                    // Once: at the end, PlayState is set false silently, and progress 1 is then
                    // published.
                    Pause(false);
                    SetAnimationProgress(1, true);
                }
                else if (_modelAnimationState.WrapMode.Value == WrapMode.Loop && animationProgress >= 1)
                {
                    // Loop: the value is wrapped and published, so 1.03 becomes 0.03.
                    SetAnimationProgress(Mathf.Repeat(animationProgress, 1), true);
                }
                else if (_modelAnimationState.WrapMode.Value == WrapMode.PingPong)
                {
                    if (!_modelAnimationState.Reverse.Value && animationProgress >= 1)
                    {
                        // PingPong past the end of the forward leg reflects back, so 1.05 becomes
                        // 0.95 with Reverse set. UpdateSpeed below then turns the speed to -1.
                        _modelAnimationState.Progress.SetWithoutNotify(2 - animationProgress);
                        _modelAnimationState.Reverse.SetWithoutNotify(true);
                    }
                    else if (_modelAnimationState.Progress.Value <= 0)
                    {
                        // At or below 0 the value is mirrored, so -0.02 becomes 0.02, and the
                        // forward leg resumes. Both PingPong changes are silent.
                        _modelAnimationState.Progress.SetWithoutNotify(-animationProgress);
                        _modelAnimationState.Reverse.SetWithoutNotify(false);
                    }
                }
            }

            UpdateSpeed();
        }

        /// <summary>
        /// With notify true the value is published through Set, so subscribers react, including
        /// this class's OnAnimationProgressChanged. With false the value is only stored, which
        /// suits the per-frame copy.
        /// </summary>
        private void SetAnimationProgress(float normalizedTime, bool notify = true)
        {
            if (_modelAnimationState == null)
            {
                return;
            }
            if (notify)
            {
                // forceTrigger: false on Set is kept exactly as written; SetWithoutNotify is the other
                // path used for frame-by-frame updates.
                _modelAnimationState.Progress.Set(normalizedTime, forceTrigger: false);
                return;
            }
            _modelAnimationState.Progress.SetWithoutNotify(normalizedTime);
        }

        /// <summary>
        /// Returns early, without collecting clips, when the viewer is not a ModelViewer or has no
        /// Animation or no clips. The later wiring then never happens, and Update keeps returning
        /// early.
        /// </summary>
        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
        {
            // Get and validate ModelViewer
            _modelViewer = viewer as ModelViewer;
            if (_modelViewer == null)
            {
                Debug.LogException(new InvalidCastException($"Can't cast type '{viewer.GetType().Name}' to 'ModelViewer'"));
                return;
            }

            // Get and validate animation component
            _animation = _modelViewer.GetComponentInChildren<Animation>();
            if (_animation == null)
            {
                Debug.Log($"ContentAnimationControlUI: Viewer root object doesn't have an animation component", this);
                return;
            }
            if (_animation.GetClipCount() == 0)
            {
                Debug.Log($"ContentAnimationControlUI: Animation component doesn't have any animation clips", this);
                return;
            }
            // Enumerating an Animation yields its AnimationStates.
            foreach(AnimationState animationState in _animation)
            {
                _animationClips.Add(animationState);
            }

            // Setup animation clip selection
            _animationClipSelectionList.InitializeClipSelectionList(_animation);
            _animationClipSelectionList.OnAnimationClipButtonClicked += SetActiveOnAnimationClip;
            // The clip list button works only when there is more than one clip.
            _animationClipListButton.interactable = _animationClipSelectionList.ContainsMultipleAnimations();

            // _platformState may still be null here if Awake's await has not finished.
            if(_platformState != null && _platformState.IsIOS)
            {
                _animationClipSelectionList.UnsetButtonHighlightColor();
                UnsetButtonHighlightColor(ref _loopButton);
                UnsetButtonHighlightColor(ref _playOnceButton);
                UnsetButtonHighlightColor(ref _pingPongButton);
            }

            // Unsubscribe from previously referenced viewer
            if (_viewerRoot != null)
            {
                // Stops a repeated Setup from leaving the previous root subscribed.
                _viewerRoot.BoundsVisibilityChanged -= ViewerRoot_BoundsVisibilityChanged;
            }

            _editPermissions.Initialize();
            // Applies the current permission once; later changes arrive through
            // PermissionStateChanged.
            OnEditPermissionStateChanged(PermissionManager.HasPermission(_editPermissions));

            // Get and setup root transform
            _rootViewerTransform = viewerRootObject.transform;
            _viewerRoot = _rootViewerTransform.GetComponent<ViewerRoot>();
            // The bar starts hidden, with both pop-ups closed, until the root reports its bounds
            // visible.
            ViewerRoot_BoundsVisibilityChanged(false);
            _viewerRoot.BoundsVisibilityChanged += ViewerRoot_BoundsVisibilityChanged;

            // The component's default clip becomes active, and the slider range and total time
            // follow it.
            _activeAnimationClip = _animation.clip;
            _progressBar.maxValue = _activeAnimationClip.length * 1000f;
            _totalTimeText.text = ConvertTimeToString(_activeAnimationClip.length);
        }

        private void UnsetButtonHighlightColor(ref Button button)
        {
            // ColorBlock is a struct, so it is copied, edited and assigned back. The highlighted
            // colour becomes the normal one.
            var buttonColors = button.colors;
            buttonColors.highlightedColor = buttonColors.normalColor;
            button.colors = buttonColors;
        }


        private void ViewerRoot_BoundsVisibilityChanged(bool visible)
        {
            // The bar is shown only while the root's bounds are visible, and hiding it also closes
            // both pop-ups.
            _progressBarParent.SetActive(visible);
            if (!visible)
            {
                SetLoopStateSelection(false);
                SetAnimationClipSelection(false);
            }
        }

        /// <summary>
        /// Align the progress bar according to content holder orientation horizontal or vertical
        /// </summary>
        /// <param name="alignPosition"></param>
        private void AlignAnimationBarPosition(MenuAnchorSwitch.AlignPosition alignPosition)
        {
            // Other align values leave the bar where it is. Passing false to SetParent keeps the
            // local layout instead of the world position.
            switch (alignPosition)
            {
                case MenuAnchorSwitch.AlignPosition.Up:
                    _progressBarParent.transform.parent.SetParent(_topAnchor, false);
                    break;
                case MenuAnchorSwitch.AlignPosition.Down:
                    _progressBarParent.transform.parent.SetParent(_bottomAnchor, false);
                    break;
            }
        }

        private void OnPlayButtonClicked()
        {
            // Pressing play after a Once clip has finished rewinds to 0 first; otherwise Update
            // would pause it again on the next frame.
            if (_modelAnimationState.WrapMode.Value == WrapMode.Once && !_modelAnimationState.PlayState.Value && _modelAnimationState.Progress.Value >= 1)
            {
                SetAnimationProgress(0, notify: true);
            }
            Play();
        }

        private void Play()
        {
            _modelAnimationState.PlayState.Set(true, forceTrigger: false);
        }

        private void Pause(bool notify = true)
        {
            // With notify false, PlayState is stored silently and this class's handler is called
            // directly, so only this instance's UI and speed change.
            if (notify)
            {
                _modelAnimationState.PlayState.Set(false, forceTrigger: false);
                return;
            }

            _modelAnimationState.PlayState.SetWithoutNotify(false);
            OnAnimationPlayStateChanged();
        }

        #region Mouse events

        private void OnSliderInteractionStart(float progress)
        {
            _updatingGUI = true;
        }

        private void OnSliderInteractionEnd(float progress)
        {
            // Speed 1 resumes playback at once, and the next Update's UpdateSpeed restores -1 on a
            // reverse leg. Progress written silently during the drag is broadcast once here, if a
            // callback handler exists.
            _updatingGUI = false;
            if (_modelAnimationState.PlayState)
            {
                _animation[_activeAnimationClip.name].speed = 1;
            }
            _modelAnimationState.CallbackHandler?.BroadcastProgress();
        }

        private void SetAnimationWrapMode(WrapMode wrapMode)
        {
            _modelAnimationState.WrapMode.Set(wrapMode, forceTrigger: false);
        }
        private void SetActiveOnAnimationClip(string clipName)
        {
            _modelAnimationState.Clip.Set(clipName, forceTrigger: false);
        }

        #endregion

        private void OnEditPermissionStateChanged(bool hasEditPermissions)
        {
            var localCollides = !hasEditPermissions;
            // The background collider is on without edit permission and off with it.
            _backgroundInputCollider.SetActive(localCollides);
        }

        private static string ConvertTimeToString(double time)
        {
            // Negative times show as 0:00.
            if (time < 0)
            {
                time = 0;
            }

            // Minutes are unpadded below 10, and seconds are truncated. For 125.7, minutes are 2,
            // and seconds are (int)125.7 % 60 = 5, giving 2:05.
            var timeMin = (int) Mathf.Floor((float) time / 60f);
            var minSecTimeString = (timeMin < 10) ? timeMin.ToString("0") : timeMin.ToString("00");


            var timeSec = ((int) time % 60);
            var secTimeString = timeSec.ToString("00");

            var resultTimeString = minSecTimeString + ":" + secTimeString;
            return resultTimeString;
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            CloseAnimationListWhenClickingAway(eventData);
        }

        private void CloseAnimationListWhenClickingAway(MixedRealityPointerEventData eventData)
        {
            // Acts only while the clip list is open.
            if(!_animationListParent.activeSelf)
            {
                return;
            }
            var pointerType = eventData.Pointer.GetType();
            // Only mouse, line or touch pointers, or their subclasses, can close the list.
            if(!(pointerType.IsSubclassOf(typeof(BaseMousePointer)) || pointerType == typeof(BaseMousePointer) ||
                pointerType.IsSubclassOf(typeof(LinePointer)) || pointerType == typeof(LinePointer) ||
                pointerType.IsSubclassOf(typeof(TouchPointer)) || pointerType == typeof(TouchPointer)))
            {
                return;
            }

            var hitObject = eventData.Pointer.Result.Details.Object;
            var contentControlUiElement = hitObject != null ? hitObject.GetComponentInParent<ContentControlUiElement>() : null;
            // A miss, or a hit outside any ContentControlUiElement, closes the list; hits on
            // control elements leave it open.
            if(contentControlUiElement == null)
            {
                SetAnimationClipSelection(false);
            }
        }

        /// <summary>
        /// Other pointer phases are ignored.
        /// </summary>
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
