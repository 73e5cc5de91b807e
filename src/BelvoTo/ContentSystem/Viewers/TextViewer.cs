/*
 * Provides an editable note. A separate content-rect prefab holding a TMP input field and a
 * scrollbar is instantiated beside the viewer, and its text, point size and rect size are kept in
 * the TextViewerSetup on the viewer root. Initialization waits for the PlatformState singleton and
 * starts from whichever of Awake or Setup runs first. Setup either applies the stored state at
 * once or sets a flag so the initialization callback applies it later. Each LateUpdate shows or
 * hides the scrollbar and moves the caret to the bottom after a resize. Font size steps through a
 * fixed list, and UpdateViewerStates copies the live field back into the setup before the setup is
 * read.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UiKeyboard;

namespace BelvoTo.ContentSystem.Viewers
{
    public class TextViewer : Base2DViewer
    {
        /// <summary>
        /// After initialization this field holds the instantiated copy rather than the prefab
        /// asset, and OnDestroy destroys that copy.
        /// </summary>
        [SerializeField] private GameObject _textViewerContentRectPrefab;
        [Header("UI Prefabs")]
        [SerializeField] private GameObject _textViewerControlUIPrefab;

        [Header("Settings")]
        [SerializeField] private float _initialBackgroundImageWidthAndHeight = 500;
        
        private TMP_InputField _textContentInputField;

        /// <summary>
        /// Index into _pointSizeSteps for the current point size, or -1 when that size is not one
        /// of the steps.
        /// </summary>
        private int _currentPointSizeStep;
        private List<float> _pointSizeSteps;

        private RectTransform _textViewerContentRectParent;
        /// <summary>
        /// Every RectTransform under the input field, the field's own included. ResetTextPosition
        /// zeroes their offsets.
        /// </summary>
        private RectTransform[] _childrenInContentRect;
        /// <summary>
        /// Set in OnTextViewerLoaded; until then UpdateColliderState does nothing.
        /// </summary>
        private BoxCollider _viewerRootCollider;

        private Scrollbar _scrollbar;
        private bool _isScrollbarActive;

        private bool _wasCloned;

        /// <summary>
        /// Set on first entry so that Awake and Setup start initialization only once between them.
        /// </summary>
        private bool _textContentRectInitializing;
        /// <summary>
        /// Set by Setup when the content rect does not exist yet. The initialization callback then
        /// applies the stored state and clears the flag.
        /// </summary>
        private bool _applySetupStateWhenReady;
        /// <summary>
        /// Last seen size of the content rect. LateUpdate compares against it to detect a resize.
        /// </summary>
        private Vector2 _initialScale;
        private UiKeyboard.UiKeyboard _currentKeyboard;

        public Action<string, float> RequestNewState;

        private PlatformState _platformState;

        /// <summary>
        /// Creates a TextViewerSetup on the viewer root on first access. A setup of another type
        /// yields null through the as cast.
        /// </summary>
        private TextViewerSetup TextViewerSetup
        {
            get
            {
                if (_viewerRoot.ContentViewerSetup == null)
                    _viewerRoot.ContentViewerSetup = new TextViewerSetup();

                return _viewerRoot.ContentViewerSetup as TextViewerSetup;
            }
        }

        public RectTransform TextViewerContentRect { get; private set; }

        public event Action OnTextFieldSelected;
        public event Action OnTextFieldDeselected;
        public event Action OnScrollbarActivated;
        public event Action OnScrollbarDeactivated;
        public event Action<TextViewer, string, float> OnTextViewerContentChanged;
        public event Action<float> OnFontSizeChanged;

        public TMP_InputField TextContentInputField
        {
            get => _textContentInputField;
            set => _textContentInputField = value;
        }

        public bool NetworkLocked { get; set; }

        public bool IsTextInputFieldActive { get; set; }

        public GameObject TextViewerContentRectPrefab
        {
            get => _textViewerContentRectPrefab;
            set => _textViewerContentRectPrefab = value;
        }

        public bool IsScrollbarActive => _isScrollbarActive;

        public bool WasCloned
        {
            get => _wasCloned;
            set => _wasCloned = value;
        }

        private void Awake()
        {
            InitializeTextContentRect();
        }

        private void InitializeTextContentRect()
        {
            if (_textContentRectInitializing)
                return;

            _textContentRectInitializing = true;

            // Everything in this callback runs only once PlatformState exists, which can be after
            // Setup and LoadContentForType have already run.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState 
                    = SynergyStateManager.GetSingleton<PlatformState>(silent: true);

                // The copy is a separate object, not a child. It is placed 0.005 units along world
                // -z from this viewer, with the same rotation.
                TextViewerContentRectPrefab = Instantiate(TextViewerContentRectPrefab, new Vector3(transform.position.x, transform.position.y, transform.position.z - 0.005f), transform.rotation);

                if (TextViewerContentRectPrefab != null)
                {
                    _textContentInputField = TextViewerContentRectPrefab.GetComponentInChildren<TMP_InputField>();
                    _scrollbar = TextViewerContentRectPrefab.GetComponentInChildren<Scrollbar>();
                    _textViewerContentRectParent = TextViewerContentRectPrefab.GetComponent<RectTransform>();

                    // The rect carrying TextViewerScrollbarScaler is the visible text area, and
                    // the copy's root rect is sized to match it.
                    TextViewerContentRect = TextViewerContentRectPrefab.GetComponentInChildren<TextViewerScrollbarScaler>().GetComponent<RectTransform>();

                    TextContentInputField.verticalScrollbar = _scrollbar;
                    TextViewerContentRectPrefab.GetComponentInParent<RectTransform>().sizeDelta = TextViewerContentRect.sizeDelta;

                    _childrenInContentRect = TextContentInputField.GetComponentsInChildren<RectTransform>();

                    _initialScale
                        = new Vector2(
                            TextViewerContentRect.sizeDelta.x,
                            TextViewerContentRect.sizeDelta.y);
                }

                if (RequestNewState == null)
                    RequestNewState = ApplyNewState;

                // Point sizes that the font buttons step through. A size set from outside, such as
                // a stored 45, is not in this list.
                _pointSizeSteps = new List<float>
                {
                    20,
                    30,
                    40,
                    50,
                    60,
                    72,
                    90,
                    100,
                    120,
                    150,
                    180,
                    220,
                    250,
                    280,
                    320,
                    350
                };
                
                // Keeps the step index in sync whenever state is applied.
                OnTextViewerContentChanged += FindCorrectPointStepSize;
                
                // On VR the caret moves after every applied content change. On desktop, editor and
                // iOS the field is instead deselected when focus leaves it. Other platforms get
                // neither handler.
                if (_platformState.IsVR)
                {
                    OnTextViewerContentChanged += StartMoveCaretToBottomCoroutine;
                }
                else 
                if (_platformState.IsPC ||
                    _platformState.IsMac ||
                    _platformState.IsEditor ||
                    _platformState.IsIOS)
                {
                    TextContentInputField.onDeselect.AddListener(TextFieldDeselected);
                }

                if (_applySetupStateWhenReady && TextViewerContentRect != null)
                {
                    _applySetupStateWhenReady = false;
                    ApplyNewState(TextViewerSetup.TextContent, TextViewerSetup.TextSize);
                    TextViewerContentRect.sizeDelta = TextViewerSetup.RectSizeDelta;
                }
            });
        }
        
        private void LateUpdate()
        {
            // Does nothing until initialization has found the content rect.
            if (TextViewerContentRect == null)
                return;

            ShowAndHideScrollbar();

            // A resize, for example from ApplyTransformToContentRect or the size change made after
            // load, scrolls to the caret at the end of the text.
            if (TextViewerContentRect != null && _initialScale != TextViewerContentRect.sizeDelta)
            {
                StartCoroutine(MoveCaretToBottom());
                _initialScale = new Vector2(TextViewerContentRect.sizeDelta.x, TextViewerContentRect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Destroys the separate content-rect copy and removes the subscriptions made during
        /// initialization, selection and Setup.
        /// </summary>
        private void OnDestroy()
        {
            Destroy(TextViewerContentRectPrefab);

            OnTextViewerContentChanged -= FindCorrectPointStepSize;
            OnTextViewerContentChanged -= StartMoveCaretToBottomCoroutine;

            if (_currentKeyboard != null)
            {
                _currentKeyboard.OnInputSubmit -= TextFieldDeselected;
                _currentKeyboard = null;
            }
            
            if (_viewerRoot != null)
            {
                _viewerRoot.OnContentShow -= ShowContent;
                _viewerRoot.BoundsVisibilityChanged -= OnBoundsVisibilityChanged;
            }

            SynergyStateManager.ClearAllSubscriptions(this);
        }

        /// <summary>
        /// IndexOf needs an exact float match: a size of 72 gives index 5, while 45 gives -1. The
        /// parameters exist only so the method can subscribe to OnTextViewerContentChanged.
        /// </summary>
        private void FindCorrectPointStepSize(TextViewer t = null, string s = null, float f = 0)
        {
            _currentPointSizeStep = _pointSizeSteps.IndexOf(_textContentInputField.pointSize);
        }

        /// <summary>
        /// activates the scrolltrail when the textfield height is higher than the scale of the window
        /// </summary>
        private void ShowAndHideScrollbar()
        {
            // Events fire only when the state changes, while the scrollbar object is checked every
            // frame. When the text fits, the offsets are reset once and the scroll value is held
            // at 0 every frame.
            if (TextContentInputField.preferredHeight > TextViewerContentRect.rect.height)
            {
                if (!IsScrollbarActive)
                {
                    _isScrollbarActive = true;
                    OnScrollbarActivated?.Invoke();
                }

                if (!_scrollbar.gameObject.activeSelf)
                {
                    _scrollbar.gameObject.SetActive(true);
                }
            }
            else
            {
                if (IsScrollbarActive)
                {
                    _isScrollbarActive = false;
                    ResetTextPosition();
                    OnScrollbarDeactivated?.Invoke();
                }

                if (_scrollbar.gameObject.activeSelf)
                {
                    _scrollbar.gameObject.SetActive(false);
                }

                TextContentInputField.verticalScrollbar.value = 0;
            }
        }

        private void StartMoveCaretToBottomCoroutine(TextViewer textViewer, string arg2, float arg3)
        {
            StartMoveCaretToBottomCoroutine();
        }

        private void StartMoveCaretToBottomCoroutine()
        {
            StartCoroutine(MoveCaretToBottom());
        }

        /// <summary>
        /// move the caret to the bottom
        /// </summary>
        /// <returns></returns>
        private IEnumerator MoveCaretToBottom()
        {
            // Waits for any canvas layout rebuild so the text and scroll range are current. The
            // caret and then the scroll value are set on separate physics steps.
            while (CanvasUpdateRegistry.IsRebuildingLayout())
            {
                yield return null;
            }

            yield return new WaitForFixedUpdate();
            TextContentInputField.caretPosition = TextContentInputField.text.Length;
            yield return new WaitForFixedUpdate();
            TextContentInputField.verticalScrollbar.value = 1;
        }

        /// <summary>
        /// Ignored while NetworkLocked is set. If the keyboard manager provides a detached
        /// keyboard, its submit event ends editing.
        /// </summary>
        public void TextFieldSelected()
        {
            if (NetworkLocked)
            {
                return;
            }
            IsTextInputFieldActive = true;

            // required to activate, otherwise the scrollbar is not updated
            TextContentInputField.ActivateInputField();

            StartCoroutine(MoveCaretToBottom());

            OnTextFieldSelected?.Invoke();
            _currentKeyboard = MRPlatformReferences.KeyboardManager?.GetDetachedKeyboard();
            if (_currentKeyboard != null)
            {
                _currentKeyboard.OnInputSubmit += TextFieldDeselected;
            }
        }

        /// <summary>
        /// The string argument is unused, so ShowContent and OnBoundsVisibilityChanged pass an
        /// empty one. The keyboard subscription is removed before the field is deactivated.
        /// </summary>
        private void TextFieldDeselected(string s)
        {
            if (_currentKeyboard != null)
            {
                _currentKeyboard.OnInputSubmit -= TextFieldDeselected;
                _currentKeyboard = null;
            }
            IsTextInputFieldActive = false;
            TextContentInputField.DeactivateInputField();

            OnTextFieldDeselected?.Invoke();
        }

        private void ResetTextPosition()
        {
            foreach (RectTransform child in _childrenInContentRect)
            {
                child.offsetMax = Vector2.zero;
                child.offsetMin = Vector2.zero;
            }
        }

        public void ApplyNewState(string textContent, float textPointSize)
        {
            // SetTextWithoutNotify keeps the input field's own change listeners silent. The
            // viewer's content event below then resyncs the font step and, on VR, the caret.
            _textContentInputField.SetTextWithoutNotify(textContent);
            _textContentInputField.pointSize = textPointSize;

            OnTextViewerContentChanged?.Invoke(this, textContent, textPointSize);
            UpdateFormattedDisplayName();
        }

        public void UpdateInteractableState(bool isInteractable)
        {
            TextContentInputField.interactable = isInteractable;
            UpdateColliderState();
        }

        /// <summary>
        /// The root collider follows the field's interactable flag, so a non-interactable note also
        /// stops taking collider hits.
        /// </summary>
        private void UpdateColliderState()
        {
            if (_viewerRootCollider == null) return;

            _viewerRootCollider.enabled = TextContentInputField.interactable;
        }

        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            // Live values are copied into the setup first, so the returned object includes unsaved
            // edits.
            UpdateViewerStates();

            return TextViewerSetup;
        }

        public override void UpdateViewerStates()
        {
            if(TextViewerContentRectPrefab == null)
            {
                return;
            }
            TextViewerSetup.TextSize = _textContentInputField.pointSize;
            TextViewerSetup.TextContent = _textContentInputField.text;
            TextViewerSetup.RectSizeDelta = TextViewerContentRect.sizeDelta;
        }

        protected override void LoadContentForType()
        {
            // Resets the parent scale and defers the rest until PlatformState exists, as
            // initialization does.
            _contentParent.transform.localScale = new Vector3(1, 1, 1);
            SynergyStateManager.WaitForSingleton<PlatformState>(this, OnTextViewerLoaded);
        }

        public override void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            base.Setup(contentParent, viewerRoot, contentSetup, out setupError);

            // Setup may run before Awake, so initialization can start here. TextViewerContentRect
            // is set inside a callback; while it is still null, the stored state is applied there.
            if (!_textContentRectInitializing)
                InitializeTextContentRect();

            if (TextViewerContentRect != null)
            {
                ApplyNewState(TextViewerSetup.TextContent, TextViewerSetup.TextSize);
                TextViewerContentRect.sizeDelta = TextViewerSetup.RectSizeDelta;
            }
            else
            {
                _applySetupStateWhenReady = true;
            }

            if (_viewerRoot != null)
            {
                // These subscriptions are removed again in OnDestroy.
                _viewerRoot.OnContentShow += ShowContent;
                _viewerRoot.BoundsVisibilityChanged += OnBoundsVisibilityChanged;
            }
        }

        /// <summary>
        /// Hiding the content also ends any editing in progress.
        /// </summary>
        private void ShowContent(bool show)
        {
            _textViewerContentRectParent.gameObject.SetActive(show);

            if (!show)
                TextFieldDeselected(string.Empty);
        }

        private void OnBoundsVisibilityChanged(bool visible)
        {
            if (!visible)
                TextFieldDeselected(string.Empty);
        }

        /// <summary>
        /// Example: at 72 (index 5), one step up gives 90. With index -1 from an unlisted size, the
        /// first increase goes to 20 and a decrease does nothing.
        /// </summary>
        public void IncreaseFontSize()
        {
            if (_currentPointSizeStep < _pointSizeSteps.Count - 1)
            {
                _currentPointSizeStep++;

                _textContentInputField.pointSize = _pointSizeSteps[_currentPointSizeStep];
                OnFontSizeChanged?.Invoke(_textContentInputField.pointSize);
            }
        }

        public void DecreaseFontSize()
        {
            if (_currentPointSizeStep > 0)
            {
                _currentPointSizeStep--;

                _textContentInputField.pointSize = _pointSizeSteps[_currentPointSizeStep];
                OnFontSizeChanged?.Invoke(_textContentInputField.pointSize);

                StartCoroutine(MoveCaretToBottom());
            }
        }

        /// <summary>
        /// Success is reported before the step index is found and before the delayed size change
        /// runs.
        /// </summary>
        private void OnTextViewerLoaded()
        {
	        _viewerRoot.AddCustomContentUiObject(_textViewerControlUIPrefab);
	        
            _viewerRootCollider = _viewerRoot.GetComponent<BoxCollider>();

            _viewerRoot.UpdateUISize(new Vector2(_initialBackgroundImageWidthAndHeight, _initialBackgroundImageWidthAndHeight));
            // Moves this viewer onto the position of the content-rect copy.
            transform.position = TextViewerContentRect.transform.position;

            _contentLoadedSuccesfully();

            FindCorrectPointStepSize();

            UpdateFormattedDisplayName();

            StartCoroutine(FixWhiteSpaceAfterLoadCoroutine());
        }

        public override Vector3 GetBoundsSize()
        {
            // With the default 500 this gives 0.5 by 0.5, and z keeps the local scale.
            return new Vector3(
                _initialBackgroundImageWidthAndHeight / 1000f,
                _initialBackgroundImageWidthAndHeight / 1000f,
                transform.localScale.z);
        }

        /// <summary>
        /// After 0.1 seconds the rect height grows by 0.1. The size change also makes LateUpdate
        /// move the caret to the bottom.
        /// </summary>
        private IEnumerator FixWhiteSpaceAfterLoadCoroutine()
        {
            yield return new WaitForSeconds(0.1f);

            TextViewerContentRect.sizeDelta =
                new Vector2(TextViewerContentRect.rect.width, TextViewerContentRect.rect.height + 0.1f);
        }

        private void FixWhiteSpaceAfterLoad()
        {
            TextViewerContentRect.sizeDelta =
                new Vector2(TextViewerContentRect.rect.width, TextViewerContentRect.rect.height + 0.1f);
        }

        /// <summary>
        /// Example: a contentScale of (1.2, 0.8) gives 600 by 400. The size is skipped while the
        /// canvas is rebuilding graphics, but position and rotation are always applied to both
        /// rects.
        /// </summary>
        public void ApplyTransformToContentRect(Vector3 contentScale, Vector3 pos, Quaternion rot)
        {
            Vector2 newSize = new Vector2(
                _initialBackgroundImageWidthAndHeight * contentScale.x,
                _initialBackgroundImageWidthAndHeight * contentScale.y);

            if (!CanvasUpdateRegistry.IsRebuildingGraphics())
            {
                TextViewerContentRect.sizeDelta = newSize;

                _textViewerContentRectParent.sizeDelta = newSize;
            }

            _textViewerContentRectParent.position = pos;
            _textViewerContentRectParent.rotation = rot;

            TextViewerContentRect.position = pos;
            TextViewerContentRect.rotation = rot;
        }

        /// <summary>
        /// The note's text, sanitized by ViewerRoot with a limit of 40, becomes the display name in
        /// the form Note (text).
        /// </summary>
        private void UpdateFormattedDisplayName()
        {
            string textString = ViewerRoot.SanitizeDisplayName(_textContentInputField.text, 40);

            _viewerRoot
                .FormattedDisplayState
                .FormattedDisplayName
                .Set("Note (" + textString + ")");
        }
    }
}
