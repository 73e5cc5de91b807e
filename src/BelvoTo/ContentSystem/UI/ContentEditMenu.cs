/*
 * Runs the edit overlay for one content viewer: a title bar with an editable title, a group of
 * edit buttons, a popout arrow, a drawing-lock icon and a label shown while the viewer is scaled,
 * rotated or moved. Setup must run first; it stores the root viewer, subscribes to viewer,
 * permission, anchor-switch and keyboard events, and OnDestroy removes most of them. Changes to
 * content visibility, permission and lock all pass through RefreshUIState, which decides whether
 * the title can be edited and whether the edit buttons appear. Update sets the title bar's
 * visibility every frame from the permission, hide and bounding-box flags. At most one
 * notification coroutine runs at a time, and it rewrites the label only when the shown value
 * changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.GenericWristMenu;
using BelvoTo.UiKeyboard;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.UI
{
    public class ContentEditMenu : MonoBehaviour, IContentUI, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("States")]
        [SerializeField] private GameObject _editButtonParent;
        [SerializeField] private GameObject _titlePanel;
        [SerializeField] private GameObject _titleAndButtonBar;
        [SerializeField] private Button _titleEditButton;
        [SerializeField] private TMP_InputField _titleInputField;
        [SerializeField] private PopoutArrow _arrows;
        /// <summary>
        /// While the viewer is locked these buttons are marked disabled; on unlock only the ones
        /// still disabled are re-enabled and set active. Null entries are skipped both ways.
        /// </summary>
        [SerializeField] private List<WristButton> _disableWhenLocked;

        [System.Serializable]
        enum ViewerTypeStateEnum
        {
            EnabledOnlyForThisViewerType,
            DisabledForThisViewerType,
        }

        [System.Serializable]
        class ViewerTypeState
        {
            [Tooltip("Exact class name of the viewer (fx. IotDashboardViewer)")]
            public string ViewerTypeName;
            [Tooltip("If enabled, the button is enabled only for the stated viewer type and other buttons specifically enabled")]
            public ViewerTypeStateEnum State;
        }

        [SerializeField] private List<ViewerTypeState> _viewerTypeStates;
        
        [Header("Popup")]
        [SerializeField] private GameObject _viewerDrawingLock;
        
        [Header("BoundingBox Notification Label")]
        [SerializeField] private GameObject _boundingBoxNotificationContainer;
        [SerializeField] private TextMeshProUGUI _boundingBoxNotificationLabel;

        /// <summary>
        /// Each string is a string.Format pattern that gets the value as {0}: whole degrees for
        /// rotation, a distance with two decimals for translation, and a whole percentage for
        /// scale.
        /// </summary>
        [System.Serializable]
        class NotificationLabelText
        {
            public string xRotation;
            public string yRotation;
            public string zRotation;
            public string xTranslation;
            public string yTranslation;
            public string zTranslation;
            public string scale;
        }

        [SerializeField] private NotificationLabelText _notificationLabelText;

        private RectTransform _boundingBoxNotificationContainerRectTransform;
        /// <summary>
        /// Setup reads this from the container's local position before any reparenting. AlignUI
        /// uses x as it is for the Right anchor and negates it for the Left anchor, so offsets (20,
        /// 5) give (20, 5) on the right and (-20, 5) on the left.
        /// </summary>
        private Vector2 _boundingBoxNotificationContainerOffsets;

        public enum BoundingBoxNotificationType
        {
            Scale,
            Rotate,
            Translate
        }
        public enum BoundingBoxNotificationAxis
        {
            None,
            X,
            Y,
            Z
        }        

        [Header("Permissions")]
        [SerializeField] private SynergyPermission _editPermissions = default;

        [Header("Anchors")]
        [SerializeField] private Transform _titleAndButtonsParent;
        [SerializeField] private Transform _topAnchor;
        [SerializeField] private Transform _bottomAnchor;
        [SerializeField] private Transform _leftAnchor;
        [SerializeField] private Transform _rightAnchor;

        [Header("Title Displacement")]
        [SerializeField] private Vector3 _titleBarWebBrowserPDFPos;
        [SerializeField] private Vector3 _titleBarModelPos;

        [Header("Burger Menu Placement")]
        [SerializeField] private Vector2 _3DViewerOffset;

        /// <summary>
        /// Pointer ids now over this menu, added and removed by the pointer handlers. The list
        /// never holds the same id twice.
        /// </summary>
        private readonly List<int> _pointersInside = new List<int>();

        private IContentViewer _viewer;
        private ContentSpaceManager _contentSpaceManager;
        /// <summary>
        /// Starts true, so OnEditPermissionStateChanged does nothing until a reported state differs
        /// from the last one.
        /// </summary>
        private bool _hasEditPermission = true;
        private MenuAnchorSwitch _menuAnchorSwitch;
        private Action  _popupOkAction;
        private Action _popupCancelAction;
        public Action OnSetupDone;

        public Action WebBrowserReleaseButtonPressedEvent;

        /// <summary>
        /// Copied into _buttonsTimeOut each time the bounds become hidden.
        /// </summary>
        private const float TitleHideTimeout = 0.5f;
        private float _buttonsTimeOut = -1f;

        private bool _hideTitleBar;
        private bool _contentShown;
        private bool _shouldShowTitleBar;

        private bool _viewerBoundingBoxActive = false;
        private bool _forceHideBoundsUI = false;
        private float _titleBarTimeout;
        private Coroutine _boundingBoxNotificationCoroutine;

        public ViewerRoot ViewerRoot { get; private set; } 
        public ContentResult ContentResult { get; private set; }
        
        private bool _is3DViewer;
        private bool _isMeasurementViewer;
        private TextViewer _textViewer;
        private ModelViewer _modelViewer;

        private UiKeyboard.UiKeyboard _currentKeyboard;
        /// <summary>
        /// Mirrors the viewer root's lock state. While it is true, UpdateContentShownState treats
        /// the user as having no edit permission and the buttons in _disableWhenLocked are
        /// disabled.
        /// </summary>
        private bool _locked = false;

        private void Update()
        {
            // Without permission the bar stays hidden, and the early return also skips the
            // content-menu callback below for this frame.
            if (!_hasEditPermission)
            {
                _titleAndButtonBar.SetActive(false);
                return;
            }
            if (_hideTitleBar) // If the model is a measurement viewer, then we hold off on activating the title bar until the measurement is complete.
            {
                _titleAndButtonBar.SetActive(false);
            }
            else
            {
                // Otherwise the bar is visible exactly while the viewer's bounding box is active,
                // and _forceHideBoundsUI already keeps that flag false.
                _titleAndButtonBar.SetActive(_viewerBoundingBoxActive);
            }
            ViewerRoot.SetContentMenuActiveCallback(_viewerBoundingBoxActive);
        }

        private void OnDisable()
        {
            // Hides the label and drops the stored coroutine handle, so the next
            // ShowBoundingBoxNotification starts with no stale coroutine to stop.
            HideBoundingBoxNotification();
        }
        
        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
        {
            // Read before AlignUI can reparent the container, so the offsets are taken from its
            // place in the prefab.
            _boundingBoxNotificationContainerOffsets = _boundingBoxNotificationContainer.transform.localPosition;
            _boundingBoxNotificationContainerRectTransform = _boundingBoxNotificationContainer.transform as RectTransform;

            _viewer = rootViewer;
            // Removing the handler before adding it keeps a repeated Setup from subscribing twice.
            _viewer.OnContentShow -= IContentViewer_OnContentShow;
            _viewer.OnContentShow += IContentViewer_OnContentShow;
            
            if (_titleInputField != null)
            {
                _titleInputField.onDeselect.AddListener(TitleInputField_FinishedEditing);
                _titleInputField.onSubmit.AddListener(TitleInputField_FinishedEditing);                
            }

            if (viewer is ModelViewer) _is3DViewer = true;
            // Measurement viewers start with the title bar hidden, and it stays hidden until
            // SetHideTitleBar(false) is called.
            if (viewer is MeasurementHandleViewer)
            {
                _isMeasurementViewer = true;
                _hideTitleBar = true;
            }

            // The rest of Setup reads ViewerRoot directly, so rootViewer has to be a ViewerRoot.
            ViewerRoot = _viewer as ViewerRoot;

            _contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            _titleInputField.text = ViewerRoot.CurrentTitle;

            _titleInputField.onValueChanged.AddListener(TitleInputField_OnValueChanged);
            
            ViewerRoot.OnTitleChanged += OnTitleChanged;

            // The handler is attached before Initialize, so any state change that Initialize
            // raises is already received.
            _editPermissions.PermissionStateChanged += OnEditPermissionStateChanged;
            _editPermissions.Initialize();

            // Moves the menu one unit toward negative local z in front of its parent.
            transform.localPosition += new Vector3(0f, 0f, -1f);

            // Measurement viewers skip anchor switching and the bounds, lock, media and
            // viewer-specific events.
            if (!_isMeasurementViewer)
            {
                // The width given to the parent's MenuAnchorSwitch.
                float _titleBarWidthAmount = 100f;
                _menuAnchorSwitch = transform.parent.GetComponent<MenuAnchorSwitch>();
                _menuAnchorSwitch.SetMenuSize(_titleBarWidthAmount);
                _menuAnchorSwitch.OnAlignPositionChanged += AlignUI;
                _menuAnchorSwitch.OnButtonDirectionChanged += AlignButtonDirection;
                // Places the title bar for the current vertical alignment before any alignment
                // change arrives.
                AlignUI(_menuAnchorSwitch.VerticalAlignPosition);

                ViewerRoot.BoundsVisibilityChanged += ViewerRootOnBoundsVisibilityChanged;
                ViewerRoot.OnLockChanged += OnLockChanged;

                ViewerRoot.OnMediaContentLoaded += ViewerRoot_OnMediaContentLoaded;
                
                if (viewer is TextViewer textViewer)
                {
                    _textViewer = textViewer;
                    _textViewer.OnTextFieldSelected += BtnTextViewerPressed;
                    // Showing or hiding the text scrollbar realigns the notification label to the
                    // current horizontal anchor.
                    _textViewer.OnScrollbarActivated += OffsetContentMenu;
                    _textViewer.OnScrollbarDeactivated += OffsetContentMenu;
                }
                if (viewer is ModelViewer modelViewer)
                {
                    _modelViewer = modelViewer;
                    // When animation UI is added, the vertical alignment runs again, so the Down
                    // case can move to _titleBarModelPos.
                    _modelViewer.OnAnimationUIAdded += OffsetTitlebar;
                }
            }
            
            // Sets the buttons' starting disabled state from the current lock flag.
            UpdateDisabledStateForViewerTypes();

            if (MRPlatformReferences.KeyboardManager != null)
            {
                MRPlatformReferences.KeyboardManager.OnKeyboardClosed += TitleInputField_KeyboardClosed;
            }
            
            // Raised last, after every subscription and the first alignment are in place.
            OnSetupDone?.Invoke();
        }

        private void TitleInputField_OnValueChanged(string text)
        {
            // Rewrites the field only when the validator removes characters. SetTextWithoutNotify
            // keeps this handler from firing again on its own change.
            if(InputTextCharacterValidator.RemoveAllInvalidChars(ref text))
            {
                _titleInputField.SetTextWithoutNotify(text);
            }
        }

        private void OffsetTitlebar()
        {
            AlignUI(_menuAnchorSwitch.VerticalAlignPosition);
        }

        private void OffsetContentMenu()
        {
            AlignUI(_menuAnchorSwitch.HorizontalAlignPosition);
        }

        private void OnLockChanged(bool locked)
        {
            _locked = locked;
            UpdateLockedUi(locked);
        }

        public Transform GetAnchor(MenuAnchorSwitch.AlignPosition position)
        {
            // Stays null for any position other than the four handled below.
            Transform anchor = null;
            switch(position)
            { 
                case MenuAnchorSwitch.AlignPosition.Up    : anchor = _topAnchor;    break;
                case MenuAnchorSwitch.AlignPosition.Down  : anchor = _bottomAnchor; break;
                case MenuAnchorSwitch.AlignPosition.Left  : anchor = _leftAnchor;   break;
                case MenuAnchorSwitch.AlignPosition.Right : anchor = _rightAnchor;  break;
            }
            return anchor;
        }

        /// <summary>
        /// Undoes the subscriptions made in Setup, using the cached _textViewer and _modelViewer
        /// fields that Setup set for those viewer types.
        /// </summary>
        private void OnDestroy()
        {
            if (_viewer != null)
            {
                _viewer.OnContentShow -= IContentViewer_OnContentShow;

                if (_viewer is TextViewer textViewer)
                {
                    _textViewer.OnTextFieldSelected -= BtnTextViewerPressed;
                    _textViewer.OnScrollbarActivated -= OffsetContentMenu;
                    _textViewer.OnScrollbarDeactivated -= OffsetContentMenu;
                }
                if (_viewer is ModelViewer modelViewer)
                {
                    _modelViewer.OnAnimationUIAdded -= OffsetTitlebar;
                }
            }

            if(_menuAnchorSwitch != null)
            {
                _menuAnchorSwitch.OnAlignPositionChanged -= AlignUI;
            }

            _editPermissions.PermissionStateChanged -= OnEditPermissionStateChanged;

            _titleInputField.onValueChanged.RemoveListener(TitleInputField_OnValueChanged);

            if (_titleInputField != null)
            {
                _titleInputField.onDeselect.RemoveListener(TitleInputField_FinishedEditing);
                _titleInputField.onSubmit.RemoveListener(TitleInputField_FinishedEditing);                
            }

            if (MRPlatformReferences.KeyboardManager != null)
            {
                MRPlatformReferences.KeyboardManager.OnKeyboardClosed -= TitleInputField_KeyboardClosed;
            }
        }

        private void AlignUI(MenuAnchorSwitch.AlignPosition alignPosition)
        {
            // Up and Down move only the title-and-buttons group. Left and Right move only the
            // bounding-box notification container.
            switch (alignPosition)
            {
                case MenuAnchorSwitch.AlignPosition.Up:
                    _titleAndButtonsParent.transform.SetParent(_topAnchor);
                    _titleAndButtonsParent.transform.localPosition = Vector3.zero;
                    break;
                case MenuAnchorSwitch.AlignPosition.Down:
                    _titleAndButtonsParent.SetParent(_bottomAnchor);
                    // At the bottom, documents and web browsers use a fixed offset; models use
                    // _titleBarModelPos only when they have animation and zero otherwise. All
                    // other types sit exactly on the anchor.
                    if (ViewerRoot.MediaType == ContentType.Document || ViewerRoot.MediaType == ContentType.WebBrowser)
                    {
                        _titleAndButtonsParent.transform.localPosition = _titleBarWebBrowserPDFPos;
                    }
                    else if (ViewerRoot.MediaType == ContentType.Model)
                    {
                        if (ViewerRoot.Viewer is ModelViewer modelViewer)
                        {
                            _titleAndButtonsParent.transform.localPosition = modelViewer.HasAnimation ? _titleBarModelPos : Vector3.zero;
                        }
                    }
                    else
                    {
                        _titleAndButtonsParent.transform.localPosition = Vector3.zero;
                    }
                    break;
                case MenuAnchorSwitch.AlignPosition.Left:
                    _boundingBoxNotificationContainerRectTransform.SetParent(_leftAnchor);
                    // The container is anchored to its parent's top-right corner with a
                    // right-middle pivot, and its x offset is negated, so the label extends
                    // leftward from the left anchor. The Right case mirrors this.
                    _boundingBoxNotificationContainerRectTransform.anchorMin = new Vector2(1, 1);
                    _boundingBoxNotificationContainerRectTransform.anchorMax = new Vector2(1, 1);
                    _boundingBoxNotificationContainerRectTransform.pivot = new Vector2(1, 0.5f);
                    _boundingBoxNotificationContainerRectTransform.localPosition = new Vector3(-_boundingBoxNotificationContainerOffsets.x, _boundingBoxNotificationContainerOffsets.y, 0f);
                    break;
                case MenuAnchorSwitch.AlignPosition.Right:
                    _boundingBoxNotificationContainerRectTransform.SetParent(_rightAnchor);
                    _boundingBoxNotificationContainerRectTransform.anchorMin = new Vector2(0, 1);
                    _boundingBoxNotificationContainerRectTransform.anchorMax = new Vector2(0, 1);
                    _boundingBoxNotificationContainerRectTransform.pivot = new Vector2(0, 0.5f);
                    _boundingBoxNotificationContainerRectTransform.localPosition = new Vector3(_boundingBoxNotificationContainerOffsets.x, _boundingBoxNotificationContainerOffsets.y, 0f);
                    break;
            }
        }
        
        private void AlignButtonDirection(MenuAnchorSwitch.AlignPosition buttonDirection)
        {
            // Without an arrow component, direction changes are ignored.
            if (_arrows == null) return;

            switch (buttonDirection)
            {
                case MenuAnchorSwitch.AlignPosition.Up:
                    _arrows.Setup(PopoutArrow.Direction.Up);
                    break;
                case MenuAnchorSwitch.AlignPosition.Down:
                    _arrows.Setup(PopoutArrow.Direction.Down);
                    break;
                case MenuAnchorSwitch.AlignPosition.Left:
                    _arrows.Setup(PopoutArrow.Direction.Left);
                    break;
                case MenuAnchorSwitch.AlignPosition.Right:
                    _arrows.Setup(PopoutArrow.Direction.Right);
                    break;
            }
        }

        private void IContentViewer_OnContentShow(bool contentShown)
        {
            // Reads the permission at the moment content visibility changes instead of using the
            // cached _hasEditPermission.
            RefreshUIState(contentShown, PermissionManager.HasPermission(_editPermissions));
        }

        private void OnEditPermissionStateChanged(bool hasEditPermissions)
        {
            // Acts only on a real change. If permission is gained and the viewer is not yet
            // toggle-locked, it is locked through SetToggleLock(true, true) rather than refreshed
            // here. Otherwise the UI is refreshed with the new permission.
            if (_hasEditPermission != hasEditPermissions)
            {
                _hasEditPermission = hasEditPermissions;

                if (hasEditPermissions)
                {
                    if (!ViewerRoot.IsToggleLocked)
                    {
                        ViewerRoot.SetToggleLock(true, true);
                    }
                    else
                    {
                        RefreshUIState(_viewer.ContentShown, true);
                    }
                }
                else
                {
                    RefreshUIState(_viewer.ContentShown, false);
                }
            }
        }

        private void RefreshUIState(bool contentShown, bool hasEditPermissions)
        {
            UpdateContentShownState(contentShown, hasEditPermissions);
        }

        private void UpdateContentShownState(bool contentShown, bool hasEditPermissions)
        {
            _contentShown = contentShown;

            // A lock overrides permission, so while locked the title cannot be edited and the edit
            // buttons stay hidden.
            if(_locked)
                hasEditPermissions = false;

            _shouldShowTitleBar = CheckShouldShowTitle();

            if (!hasEditPermissions)
            {
                // The field is reset to the stored title before it is deselected. Any deselect
                // handler then sees the saved title rather than an unsaved edit.
                _titleInputField.SetTextWithoutNotify(ViewerRoot.CurrentTitle);
                if (EventSystem.current.currentSelectedGameObject == _titleInputField.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }

            _titleEditButton.interactable = hasEditPermissions;
            // Edit buttons appear only when content is shown and the user may edit.
            _editButtonParent.SetActive(contentShown && hasEditPermissions);
        }

        /// <summary>
        /// Returns false whenever content is hidden. A non-whitespace title is always shown. An
        /// empty or whitespace title is shown only to users with edit permission while the bounding
        /// box is active; for example, "  " with permission but hidden bounds gives false. The lock
        /// flag is not considered here.
        /// </summary>
        private bool CheckShouldShowTitle()
        {
            bool hasText = !string.IsNullOrWhiteSpace(_titleInputField.text);
            bool userCanEditTitle = PermissionManager.HasPermission(_editPermissions);
            
            if (!_contentShown)
            {
                return false;
            }
            
            if (hasText)
            {
                return true;
            }
            
            return userCanEditTitle && _viewerBoundingBoxActive;
        }

        private void OnTextViewerPressed()
        {
            if (_textViewer != null)
            {
                _textViewer.TextContentInputField.ActivateInputField();
            }
        }

        private void OnHeaderPressed()
        {
            // Title editing is refused for scenario steps while the scenario manager is importing.
            if (_viewer.IsScenarioStep && _contentSpaceManager.GetScenarioManager().IsImporting())
                return;
            
            _titleEditButton.gameObject.SetActive(false);
            _titleInputField.ActivateInputField();

            // The detached keyboard is kept so TitleInputField_FinishedEditing can unhook its
            // submit event later. With no keyboard manager, editing relies only on the input
            // field's own events.
            _currentKeyboard = MRPlatformReferences.KeyboardManager?.GetDetachedKeyboard();
            if (_currentKeyboard != null)
            {
                _currentKeyboard.OnInputSubmit += TitleInputField_FinishedEditing;
            }
        }

        private void TitleInputField_KeyboardClosed(TMP_InputField inputField)
        {
            // The keyboard manager reports every input field it closes, so only closes of the
            // title field finish the edit.
            if (inputField == _titleInputField)
            {
                TitleInputField_FinishedEditing(_titleInputField.text);
            }
        }
        
        /// <summary>
        /// Can be reached from the field's deselect and submit events, from the keyboard-closed
        /// event and from the detached keyboard's submit. One edit can therefore call SetTitle more
        /// than once with the same text.
        /// </summary>
        private void TitleInputField_FinishedEditing(string value)
        {
            SetTitle(value);

            _titleEditButton.gameObject.SetActive(true);
            _titleInputField.DeactivateInputField();

            if (_currentKeyboard != null)
            {
                _currentKeyboard.OnInputSubmit -= TitleInputField_FinishedEditing;
                _currentKeyboard = null;
            }
        }

        private void SetTitle(string value)
        {
            ViewerRoot.SetCurrentTitle(value, true);
        }

        private void OnTitleChanged(string newTitle, bool send)
        {
            // Assigning text raises onValueChanged, so the title passes through the same character
            // filter as typed input. The rebuild regenerates the text mesh at once.
            _titleInputField.text = newTitle;
            _titleInputField.textComponent.Rebuild(CanvasUpdate.PreRender);
            _shouldShowTitleBar = CheckShouldShowTitle();
        }

        public void ShowBoundingBoxNotification(BoundingBoxNotificationType notificationType, BoundingBoxNotificationAxis notificationAxis)
        {
            // Stops any running notification first, so only one coroutine drives the label. An
            // unknown type only clears the label text and leaves the container hidden.
            HideBoundingBoxNotification();
            switch (notificationType)
            {
                case BoundingBoxNotificationType.Scale:
                    _boundingBoxNotificationCoroutine = StartCoroutine(BoundingBoxNotification_Scale());
                    break;
                case BoundingBoxNotificationType.Rotate:
                    _boundingBoxNotificationCoroutine = StartCoroutine(BoundingBoxNotification_Rotation(notificationAxis));
                    break;
                case BoundingBoxNotificationType.Translate:
                    _boundingBoxNotificationCoroutine = StartCoroutine(BoundingBoxNotification_Translation(notificationAxis));
                    break;
                default:
                    _boundingBoxNotificationLabel.text = null;
                    break;
            }
            
        }

        public void HideBoundingBoxNotification()
        {
            _boundingBoxNotificationContainer.gameObject.SetActive(false);
            if(_boundingBoxNotificationCoroutine != null)
            {
                StopCoroutine(_boundingBoxNotificationCoroutine);
                _boundingBoxNotificationCoroutine = null;
            }
        }

        /// <summary>
        /// Runs until it is stopped. It reads only the x scale and truncates it, so 1.257 shows as
        /// 125. The starting value of -1 makes the first frame always write the label.
        /// </summary>
        private IEnumerator BoundingBoxNotification_Scale()
        {
            _boundingBoxNotificationContainer.gameObject.SetActive(true);

            Transform viewerRootTransform = ViewerRoot.transform;
            
            int scaleInPercent = -1;

            
            while (true)
            {
                int newScaleInPercent = (int)(viewerRootTransform.localScale.x * 100);
                if (newScaleInPercent != scaleInPercent)
                {
                    scaleInPercent = newScaleInPercent;
                    _boundingBoxNotificationLabel.text = string.Format(_notificationLabelText.scale, scaleInPercent);
                }
                yield return null;
            }
        }
        
        private IEnumerator BoundingBoxNotification_Rotation(BoundingBoxNotificationAxis notificationAxis)
        {
            // The lambdas capture euler, which is reassigned every frame, so getAngle always reads
            // the latest rotation.
            Vector3 euler = new Vector3();
            Func<float> getAngle;
            string messageFormat;
            switch (notificationAxis)
            {
                case BoundingBoxNotificationAxis.X:
                    getAngle = () => { return euler.x; };
                    messageFormat = _notificationLabelText.xRotation;
                    break;
                case BoundingBoxNotificationAxis.Y:
                    getAngle = () => { return euler.y; };
                    messageFormat = _notificationLabelText.yRotation;
                    break;
                case BoundingBoxNotificationAxis.Z:
                    getAngle = () => { return euler.z; };
                    messageFormat = _notificationLabelText.zRotation;
                    break;
                // The None axis ends the coroutine at once without showing the container.
                default: yield break;
            }

            _boundingBoxNotificationContainer.gameObject.SetActive(true);
            
            Transform viewerRootTransform = ViewerRoot.transform;

            // Int32.MinValue cannot equal a rounded angle, so the first frame always writes the
            // label. World-space euler angles run from 0 to 360, so a tilt of -10 degrees shows as
            // 350.
            int angle = Int32.MinValue;
            while(true)
            {
                euler = viewerRootTransform.rotation.eulerAngles;
                int newAngle = Mathf.RoundToInt(getAngle());
                if(angle != newAngle)
                {
                    angle = newAngle;
                    _boundingBoxNotificationLabel.text = string.Format(messageFormat, newAngle);
                }
                yield return null;
            }
        }

        /// <summary>
        /// The axis only chooses the message. The number shown is the straight-line world distance
        /// moved since this coroutine started.
        /// </summary>
        private IEnumerator BoundingBoxNotification_Translation(BoundingBoxNotificationAxis notificationAxis)
        {
            string messageFormat;
            switch (notificationAxis)
            {
                case BoundingBoxNotificationAxis.X:
                    messageFormat = _notificationLabelText.xTranslation;
                    break;
                case BoundingBoxNotificationAxis.Y:
                    messageFormat = _notificationLabelText.yTranslation;
                    break;
                case BoundingBoxNotificationAxis.Z:
                    messageFormat = _notificationLabelText.zTranslation;
                    break;
                default: yield break;
            }
            _boundingBoxNotificationContainer.gameObject.SetActive(true);

            Transform viewerRootTransform = ViewerRoot.transform;
            Vector3 startPosition = viewerRootTransform.position;
            
            float distance = -1;
            while (true)
            {
                // Squared distances are compared so the square root is taken only when the value
                // changes. Starting at -1 forces the first write. A move of (0.3, 0.4, 0) gives
                // 0.25, whose root 0.5 is shown as "0.50".
                float sqrMagnitude = Vector3.SqrMagnitude(viewerRootTransform.position - startPosition);
                
                if (!Mathf.Approximately(distance, sqrMagnitude))
                {
                    distance = sqrMagnitude;
                    _boundingBoxNotificationLabel.text = string.Format(messageFormat, Mathf.Sqrt(distance).ToString("n2"));
                }
                
                yield return null;
            }
        }

        public void SetHideTitleBar(bool hide)
        {
            // Clearing this lets Update show the bar again for viewers whose Setup set it, such as
            // measurement viewers.
            _hideTitleBar = hide;
            Debug.Log("HideTitleBar set to " + hide);
        }

        public void SetForceHideBoundsUI(bool forceHide)
        {
            // Takes effect at the next bounds visibility change, when _viewerBoundingBoxActive is
            // recomputed.
            _forceHideBoundsUI = forceHide;
        }

        private void ViewerRootOnBoundsVisibilityChanged(bool visible)
        {
            // The forced flag keeps the bounding box treated as inactive even while it is visible.
            _viewerBoundingBoxActive = visible && !_forceHideBoundsUI;

            if (!visible)
            {
                _buttonsTimeOut = TitleHideTimeout;
            }

            _shouldShowTitleBar = CheckShouldShowTitle();
        }

        //--------------ButtonPressMethods below------------------------

        #region ButtonMethods

        [UsedImplicitly]
        public void BtnTextViewerPressed()
        {
            OnTextViewerPressed();
        }

        [UsedImplicitly]
        public void BtnHeaderPressed()
        {
            OnHeaderPressed();
        }

        [UsedImplicitly]
        public void BtnCloseEditMenu()
        {
        }

        [UsedImplicitly]
        public void BtnOpenEditMenu()
        {
            // The Unity null check on _editButtonParent skips this when no parent is assigned.
            // Scenario steps never open the edit buttons.
            if (!_viewer.IsScenarioStep && _editButtonParent) _editButtonParent.SetActive(true);
        }

        [UsedImplicitly]
        public void BtnPopupOk()
        {
            _popupOkAction?.Invoke();
        }

        [UsedImplicitly]
        public void BtnPopupCancel()
        {
            _popupCancelAction?.Invoke();
        }

        private void BtnLockViewer()
        {
            // JSON viewers lock through their own request method. Every other viewer is locked
            // directly on the root.
            if (ViewerRoot.Viewer is GenericJsonViewer json)
            {
                json.RequestSetToggleLock(true);
            }
            else
            {
                ViewerRoot.SetToggleLock(true, true);
            }
        }

        private void BtnUnlockViewer()
        {
            ViewerRoot.SetToggleLock(false, true);
        }

        /// <summary>
        /// Reapplies the button disabled states, then the title and edit-button state, with the
        /// current permission and the cached lock flag.
        /// </summary>
        private void UpdateLockedUi(bool locked)
        {
            UpdateDisabledStateForViewerTypes();
            RefreshUIState(_viewer.ContentShown, PermissionManager.HasPermission(_editPermissions));
        }

        #endregion

        private void UpdateDisabledStateForViewerTypes()
        {
            // Returns early while the viewer root or its viewer is not yet available.
            if (ViewerRoot?.Viewer?.GetType()?.Name == null)
            {
                return;
            }
            
            Dictionary<WristButton, HashSet<string>> viewerTypeExclusions = new Dictionary<WristButton, HashSet<string>>();

            if (_locked)
            {
                foreach (WristButton button in _disableWhenLocked)
                {
                    if (button != null) button.IsDisabled = true;
                }  
            }
            else
            {
                foreach (WristButton button in _disableWhenLocked)
                {
                    // Buttons that are not disabled are left as they are, so an unlock does not
                    // reactivate buttons hidden for other reasons.
                    if (button == null || !button.IsDisabled) continue;
                    button.IsDisabled = false;
                    button.SetButtonActive(true);
                }
            }
        }        

        private bool ViewerHasDrawings()
        {
            // True when any active child of the viewer root has a DrawingSurfaceReference.
            DrawingSurfaceReference hasDrawings = ViewerRoot.gameObject.GetComponentInChildren<DrawingSurfaceReference>();
            return hasDrawings != null;
        }
        
         private void ViewerRoot_OnMediaContentLoaded(ContentType contentType)
         {
             UpdateDisabledStateForViewerTypes();
         }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A pointer that enters twice is recorded once.
            if (!_pointersInside.Contains(eventData.pointerId))
            {
                _pointersInside.Add(eventData.pointerId);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_pointersInside.Contains(eventData.pointerId))
            {
                _pointersInside.Remove(eventData.pointerId);
            }
        }
        
        public void SetDrawingLockIcon(bool on)
        {
            // The lock icon appears only when requested and when the viewer reports it can be
            // drawn on.
            _viewerDrawingLock.SetActive(on && ViewerRoot.Viewer.IsDrawable());
        }

        /// <summary>
        /// This and the next two methods each just reapply the lock-based button states through
        /// UpdateDisabledStateForViewerTypes.
        /// </summary>
        public void SetInfoPanelBtnInactiveForAllViewerTypes()
        {
            UpdateDisabledStateForViewerTypes();
        }

        public void SetModelLayerUiBtnInactiveForAllViewerTypes()
        {
            UpdateDisabledStateForViewerTypes();
        }

        public void DisableModelLayerUiButton()
        {
            UpdateDisabledStateForViewerTypes();
        }
    }
}
