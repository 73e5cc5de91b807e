/*
 * Drives one popup UI instance. Each Call method fills in text, buttons, theme and height, then
 * animates the scale of the backdrop object. Every Call method except CallCustomPopup first goes
 * through SetupPopup, whose ClearPopup step wipes the message, button listeners and input flags,
 * so the remaining configuration has to come after it. Fade and countdown popups run one tracked
 * coroutine that scales in, waits, scales out and then raises OnPopupClose. Other types stay up
 * until a button, the close button, Enter or a ClosePopup call raises that event. ClosePopup
 * itself only raises the event, and disabling the object destroys it.
 */
using Common.CVI;
using Synergy.StateManager;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace Synergy.Modules.PopupSystem
{
    public class SynergyPopup : MonoBehaviour
    {
        /// <summary>
        /// Set in the inspector and only read back through GetPopupType. The Call methods do not
        /// check it.
        /// </summary>
        public enum SynergyPopupType
        {
            Fade,
            Input,
            Request,
            Progress,
            Custom,
            Graphics
        }
        public enum ColorTheme
        {
            Bright,
            Dark
        }

        [Header("Fields")]
        [SerializeField] protected TextMeshProUGUI _header;
        [SerializeField] protected TextMeshProUGUI _message;
        [SerializeField] protected Image _graphic;
        [SerializeField] private TMP_InputField _inputField;
        [SerializeField] protected RectTransform _spinner;
        [SerializeField] protected RectTransform _progressBarHolder;

        [Header("Type")]
        [SerializeField] private SynergyPopupType _popupType;

        [Header("UI")]
        [SerializeField] protected StylablePanel _stylablePanel;
        [SerializeField] protected GameObject _backdrop;
        /// <summary>
        /// Pool of prefab buttons. Button layouts map onto it by index, so it needs at least as
        /// many entries as the longest button list passed in.
        /// </summary>
        [SerializeField] protected List<Button> _popupBtns = new List<Button>();
        [SerializeField] private Button _closeButton;

        /// <summary>
        /// Raised by ClosePopup with this popup. Each Call method assigns it anew, which replaces
        /// the previous handler instead of adding to it.
        /// </summary>
        public event ClosePopupFunction OnPopupClose;

        public delegate void ClosePopupFunction(SynergyPopup popup);

        public PopupSettings PopupSettings;

        /// <summary>
        /// Holds the localScale.x recorded in SetupPopup. It stays 1 if no setup has run.
        /// </summary>
        private float _orgSize = 1f;

        public float GetOriginalSize => _orgSize;

        /// <summary>
        /// Click action of the last button, stored only for input popups. Update invokes it when
        /// Enter is pressed.
        /// </summary>
        private Action _assumeEnterAction;

        private Action<string> _onInputChanged;

        /// <summary>
        /// The single animation coroutine in progress. Every Start*Routine method stops it before
        /// starting another, so two animations never drive the backdrop scale at once.
        /// </summary>
        private Coroutine _fadeRoutine;
        /// <summary>
        /// Kept from SetupPopup so that ClosePopupFadeAway can replay the scale-out with the same
        /// values.
        /// </summary>
        private float _startSize;
        private float _fadeSpeed;
        /// <summary>
        /// Prefab heights captured in Awake. They are the baseline the resize methods grow from.
        /// </summary>
        private float _popupStartHeight;
        private float _messageStartHeight;
        private LoadingBar _loadingBar;

        /// <summary>
        /// ClearPopup resets this to false, so it has to be set after the Call method that builds
        /// the popup.
        /// </summary>
        public bool RestrictValidCharacters;

        private Action _updateProgress;

        /// <summary>
        /// A message and a flag handed from ThreadSafeSetText to Update, which applies the message
        /// on its next frame.
        /// </summary>
        private string _pendingMessage;
        private bool _updateText = false;

        private bool _useEnterButton = false;

        private void Awake()
        {
            // Hooks input filtering and forwarding for the whole lifetime of the popup. OnDestroy
            // removes the hook again.
            if (_inputField != null)
            {
                _inputField.onValueChanged.AddListener(OnInputTextChanged);
            }

            // Recorded before any text is set, so the resize methods can compare later message
            // heights against the prefab layout.
            _popupStartHeight = transform.GetComponent<RectTransform>().sizeDelta.y;
            _messageStartHeight = _message != null ? _message.rectTransform.sizeDelta.y : 0;

            if (_progressBarHolder != null)
            {
                // The search includes inactive children because the progress bar holder may start
                // hidden. The bar is only looked up when a holder is assigned.
                _loadingBar = GetComponentInChildren<LoadingBar>(true);
            }

            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(ClosePopup);
            }
        }

        private void OnDestroy()
        {

            if (_inputField != null)
            {
                _inputField.onValueChanged.RemoveListener(OnInputTextChanged);

                // Clears the EventSystem selection if the input field being destroyed still holds
                // it.
                if (EventSystem.current.currentSelectedGameObject == _inputField.gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        private void OnDisable()
        {
            // Disabling is terminal. Subscriptions and the blocking background are released, then
            // the object is destroyed. The manager access is null-conditional so it still works
            // when no PopupManager instance exists.
            SynergyStateManager.ClearAllSubscriptions(this);
            MonoSingleton<PopupManager>.SafeInstance?.ClearBlockingBackground(this);
            Destroy(gameObject);
        }

        #region Public Functions

        // User Initiated Fade Type Popup
        //  Closes by timer or player action
        public void CallFadePopup(PopupSettings settings, Sprite icon, 
            float startSize, float fadeSpeed, 
            ClosePopupFunction onPopupClose)
        {
            PopupSettings = settings;

            // True only for a non-null, non-empty list. When true, the message is forced to Left
            // alignment instead of the alignment in the settings.
            var hasButtons = settings.Buttons != null && settings.Buttons.Count != 0;
            
            SetupPopup
            (
                startSize, 
                fadeSpeed, 
                hasButtons ? TextAlignment.Left : settings.TextAlignment,
                settings.ColorTheme, 
                settings.Message
            );

            OnPopupClose = onPopupClose;

            // The height is fitted to the message before the buttons are placed and before the
            // fade loop begins.
            ScaleFadePopupWithText();

            if (hasButtons)
                SetupPopupButtons(settings.Buttons);

            // The loop scales in, waits ActiveTime seconds, scales out and then raises
            // OnPopupClose, so this popup closes on its own.
            StartFadeLoopRoutine(startSize, settings.ActiveTime, fadeSpeed);
        }



        // User Initiated Request Popup
        //  Closes by player Action
        public void CallRequestPopup(RequestPopupSettings settings, Sprite icon,
            float startSize, float fadeSpeed, 
            ClosePopupFunction onPopupClose)
        {
            PopupSettings = settings;

            SetupPopup
            (
                startSize, 
                fadeSpeed, 
                settings.TextAlignment,
                settings.ColorTheme, 
                settings.Message
            );

            OnPopupClose = onPopupClose;
            // Set after SetupPopup because SetupPopup does not touch the header.
            _header.text = settings.Header;
            SetupPopupButtons(settings.Buttons);
            // Unlike the fade popup, this resize also needs the header to be assigned and forces a
            // text mesh update first.
            ScalePopupWithText();
            // Only a scale-in is started. The popup stays open until a button or ClosePopup closes
            // it.
            StartFadeInRoutine(startSize, fadeSpeed);
        }

        // Popup with a graphic inside (for example a QR Code)
        //  Closes by player Action
        public void CallGraphicsPopup(GraphicPopupSettings settings, Sprite icon,
            float startSize, float fadeSpeed,
            ClosePopupFunction onPopupClose) 
        {
            PopupSettings = settings;

            SetupPopup
            (
                startSize, 
                fadeSpeed, 
                settings.TextAlignment,
                settings.ColorTheme,
                settings.Message
            );

            OnPopupClose = onPopupClose;
            _header.text = settings.Header;
            // The sprite is swapped in as it is. The image's size and layout are left unchanged.
            _graphic.sprite = settings.Graphic;
            SetupPopupButtons(settings.Buttons);
            ScalePopupWithText();
            StartFadeInRoutine(startSize, fadeSpeed);
        }

        // Fade popup with countdown
        //  Fades away after set amount of time
        public void CallCountdownPopup(string message, int countDownFrom, Sprite icon, 
            float startSize, float time, float fadeSpeed,
            ColorTheme colorTheme,
            ClosePopupFunction onPopupClose, 
            bool scaleWithText = true)
        {
            SetupPopup(startSize, fadeSpeed, TextAlignment.Center, colorTheme, message);

            OnPopupClose = onPopupClose;

            if (scaleWithText)
                ScaleFadePopupWithText();

            // A non-zero countDownFrom replaces the timed wait with a per-second countdown
            // appended to the message, and time is then unused.
            StartFadeLoopRoutine(startSize, time, fadeSpeed, countDownFrom, message);
        }

        // User Initiated Input Popup
        //  Closes by player Action only
        public void CallInputPopup(string header, string defaultMsg, Sprite icon, 
            float startSize, float fadeSpeed,
            ColorTheme colorTheme,
            List<PopupButton> buttons, 
            Action<string> onInputChanged,
            ClosePopupFunction onPopupClose)
        {
            // The message is passed as null, so SetupPopup only blanks it through ClearPopup and
            // leaves its alignment alone.
            SetupPopup(startSize, fadeSpeed, TextAlignment.Center, colorTheme, null);
            // Must follow SetupPopup, whose ClearPopup resets this flag. It must also come before
            // SetupPopupButtons so that the last button becomes the Enter action.
            _useEnterButton = true;

            _header.text = header;
            _inputField.text = defaultMsg;
            _inputField.ActivateInputField();

            _onInputChanged = onInputChanged;
            // _onInputChanged is assigned only after the default text is written, so the caller is
            // given the initial value here directly.
            if (onInputChanged != null) { 
                void invokeNow(string v){
                    onInputChanged.Invoke(v);
                }
                invokeNow(defaultMsg);
            }

            OnPopupClose = onPopupClose;
            SetupPopupButtons(buttons);
            StartFadeInRoutine(startSize, fadeSpeed);
        }


        // Progress Popup
        public void CallProgressPopup(string message, float startSize, 
            float fadeSpeed,
            ColorTheme colorTheme, 
            ClosePopupFunction onPopupClose,
            Action updateProgress = null, bool scaleWithText = true)
        {
            ClearPopup();

            SetupPopup(startSize, fadeSpeed, TextAlignment.Center, colorTheme, message);

            OnPopupClose = onPopupClose;
            _updateProgress = updateProgress;

            // A progress callback selects the loading bar, which is shown and reset. Without a
            // callback, an indeterminate spinner is shown instead.
            if (updateProgress != null)
            {
                if (_progressBarHolder != null)
                {
                    _progressBarHolder.gameObject.SetActive(true);
                }
                if (_spinner != null)
                {
                    _spinner.gameObject.SetActive(false);
                }
                if (_loadingBar != null)
                {
                    _loadingBar.Reset();
                }
            }
            else
            {
                if (_progressBarHolder != null)
                {
                    _progressBarHolder.gameObject.SetActive(false);
                }
                if (_spinner != null)
                {
                    _spinner.gameObject.SetActive(true);
                }
            }

            if (scaleWithText)
                ScalePopupWithText();

            // This coroutine is not stored in _fadeRoutine, so StopFadeRoutine does not stop it.
            // It runs until the object is destroyed.
            if(_updateProgress != null)
                StartCoroutine(DoUpdateProgress());
                
        }

        /// <summary>
        /// Calls the progress callback once per frame, starting on the frame after the popup is set
        /// up.
        /// </summary>
        private IEnumerator DoUpdateProgress()
        {
            while(true){
                yield return null;
                _updateProgress();
            }
        }

        #region Progress
        /// <summary>
        /// Has an effect only if Awake found a LoadingBar, which requires a progress bar holder.
        /// </summary>
        public void SetProgress(float progress, string progressMessage)
        {
            if (_loadingBar != null)
            {
                _loadingBar.UpdateProgress(progress, null, progressMessage, null);
            }
        }
        #endregion

        // Custom Popup (as used in the patient monitor)
        // Assign callbacks to buttons
        // Close using ClosePopup()
        public virtual void CallCustomPopup(List<Action> callbacks, PopupSettings settings = null)
        {
            // Delete on close
            OnPopupClose = _ => Destroy(gameObject);

            int i = 0;
            foreach (var button in _popupBtns ?? new List<Button>())
            {
                // A per-iteration copy of the index. Capturing i itself would give every listener
                // its final value.
                int storedIndex = i;
                void removeListenersCallback()
                {
                    // The callback at the button's own index runs first, then ClosePopup raises
                    // the destroy handler assigned above.
                    callbacks[storedIndex]?.Invoke();
                    ClosePopup();
                }
                button.onClick.AddListener(removeListenersCallback);

                i++;
            }

            // Grows the backdrop from zero to full size over 0.15 seconds, in place of the
            // step-based scale-in used by the other popup types.
            StartScalePopupOverTimeRoutine(0.15f);
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Hides every pooled button first, then activates one per layout at the same index. Pooled
        /// buttons beyond the layout count stay hidden.
        /// </summary>
        protected void SetupPopupButtons(List<PopupButton> buttons)
        {
            if (_popupBtns == null)
            {
                return;
            }

            foreach (var btn in _popupBtns)
            {
                btn.gameObject.SetActive(false);
            }

            if (buttons == null)
            {
                return;
            }

            var rectTransform = transform.GetComponent<RectTransform>();

            if(rectTransform == null)
            {
                return;
            }

            // Returns true for a null list or one where every entry is Bright. In that case the
            // last button gets Dark and the rest Bright. Example: two Bright layouts give Bright,
            // then Dark.
            var buttonColor = ShouldUseDefaultButtonColors(buttons);

            for (int i = 0; i < buttons.Count; ++i)
            {
                var currButtonLayout = buttons[i];
                var currButton = _popupBtns[i];
                var isLastButton = i == buttons.Count - 1;
                StylableButton.ColorTheme? colorTheme = buttonColor ? (isLastButton ? StylableButton.ColorTheme.Dark : StylableButton.ColorTheme.Bright) : null;

                SetupOnePopupButton(currButtonLayout, currButton, colorTheme);

                // For input popups, the last button, usually the confirming one, is also triggered
                // by the Enter key.
                if (_useEnterButton == true && isLastButton == true)
                {
                    SetEnterAction(currButtonLayout);
                }
            }
        }

        /// <summary>
        /// Wires one pooled button. A null layout leaves the button hidden. The click runs the
        /// layout's action and then closes the popup.
        /// </summary>
        protected void SetupOnePopupButton(PopupButton buttonLayout, Button button, StylableButton.ColorTheme? colorTheme = null)
        {
            if (buttonLayout == null)
            {
                return;
            }

            void buttonClick() => CallButtonClosePopup(buttonLayout);

            button.gameObject.SetActive(true);
            button.GetComponentInChildren<TextMeshProUGUI>().text = buttonLayout.Text;

            var stylableButton = button.gameObject.GetComponent<StylableButton>();
            button.gameObject.SetActive(true);
            // A forced default theme from SetupPopupButtons takes priority over the layout's own
            // color.
            stylableButton.ButtonColorTheme = colorTheme ?? buttonLayout.Color;
            button.onClick.AddListener(buttonClick);
        }

        private void SetEnterAction(PopupButton buttonLayout)
        {
            // Uses the same click path as the button itself, so Enter and a click behave
            // identically.
            void buttonClick() => CallButtonClosePopup(buttonLayout);
            _assumeEnterAction = buttonClick;
        }

        /// <summary>
        /// Initial popup menu setup- used by every type of popup
        /// </summary>
        /// <param name="startSize"></param>
        /// <param name="fadeSpeed"></param>
        /// <param name="textAlignment"></param>
        /// <param name="messageText"></param>
        protected void SetupPopup(float startSize, float fadeSpeed, TextAlignment textAlignment, ColorTheme colorTheme, string messageText)
        {
            Debug.Log($"SetupPopup {messageText ?? "NULL"}");
            _startSize = startSize;
            _fadeSpeed = fadeSpeed;

            // Records the current scale. GetOriginalSize returns this value.
            _orgSize = transform.localScale.x;

            ClearPopup();

            // The message is only overwritten when both the text field and new text exist. A null
            // message keeps the blank left by ClearPopup.
            if(_message != null && messageText != null)
            {
                _message.horizontalAlignment = textAlignment switch
                {
                    TextAlignment.Left => HorizontalAlignmentOptions.Left,
                    TextAlignment.Right => HorizontalAlignmentOptions.Right,
                    TextAlignment.Center => HorizontalAlignmentOptions.Center,
                    _ => HorizontalAlignmentOptions.Center
                };
                _message.text = messageText;
            }

            SkinPopup(colorTheme);
        }

        #region Skin
        /// <summary>
        /// Bright returns at once and leaves the prefab colors. Dark turns text and images white.
        /// Only components on active objects are found, so the buttons ClearPopup has just hidden
        /// are not recolored.
        /// </summary>
        private void SkinPopup(ColorTheme colorTheme)
        {
            if (colorTheme == ColorTheme.Bright)
            {
                return;
            }

            // Set proper text color
            var textComps = GetComponentsInChildren<StylableText>();
            foreach (var textComp in textComps)
            {
                textComp.TextColor = StylableText.CviColor.White;
            }

            // Set proper images color
            var images = GetComponentsInChildren<StylableImage>();
            foreach (var img in images)
            {
                img.Color = StylableImage.CviColor.White;
            }
        }

        public void RemoveTranslucency()
        {
            if (_stylablePanel == null)
            {
                Debug.LogWarning("[Popup] Cannot remove translucency. No stylable component set on popup.");
                return;
            }

            _stylablePanel.EnableTranslucency = false;
        }
        #endregion

        /// <summary>
        /// A null message keeps the current text but still refits the popup height.
        /// </summary>
        public void SetText(string message)
        {
            if (message != null)
            {
                _message.text = message;
            }
            ScalePopupWithText();
        }

        /// <summary>
        /// Only stores the message. Update applies it on its next frame, and a newer call made
        /// before then overwrites the older one.
        /// </summary>
        public void ThreadSafeSetText(string message)
        {
            _pendingMessage = message;
            _updateText = true;
        }

        private void Update()
        {
            // The flag is cleared before applying, so each pending message is written once.
            if (_updateText == true)
            {
                _updateText = false;
                SetText(_pendingMessage);
            }

            // Fires only while the input popup flag is set, and only if a last button was
            // registered as the Enter action.
            if (_useEnterButton == true && Input.GetKeyDown(KeyCode.Return))
            {
                _assumeEnterAction?.Invoke();
            }
        }

        #endregion

        #region Popup Control
        // Both user initiated popup and automatic popups call this
        // to close the popup without an animation
        public virtual void ClosePopup()
        {
            // Nothing is hidden here. What happens on close depends entirely on the handler in
            // OnPopupClose.
            OnPopupClose?.Invoke(this);
        }

        // Used by automatic popup types to fade away
        public void ClosePopupFadeAway()
        {
            // Uses the size and speed stored by SetupPopup. FadeOut ends by calling ClosePopup.
            StartFadeOutRoutine(_startSize, _fadeSpeed);
        }


        #region Resize
        // Fade popup has layout and vertical or horizontal layout group issues
        // but popups used with player action do not
        private void ScaleFadePopupWithText()
        {
            var rectTransform = transform.GetComponent<RectTransform>();

            if (rectTransform == null)
                return;

            if (_message == null)
                return;

            // Example: with a prefab popup 200 high, a message slot 50 high and a preferred height
            // of 80, the popup becomes 230. A preferred height of 30 gives max(200, 180), which is
            // 200, so the popup never shrinks below its prefab height.
            _message.rectTransform.sizeDelta = new Vector2(_message.rectTransform.sizeDelta.x, _message.preferredHeight);

            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, Mathf.Max(_popupStartHeight, _popupStartHeight + _message.rectTransform.sizeDelta.y - _messageStartHeight));
        }

        protected void ScalePopupWithText()
        {
            var rectTransform = transform.GetComponent<RectTransform>();

            if (rectTransform == null)
                return;

            if (_message == null || _header == null)
                return;

            // Forces the layout to be rebuilt so that preferredHeight reflects text set earlier in
            // the same frame.
            _message.ForceMeshUpdate();
            _message.rectTransform.sizeDelta = new Vector2(_message.rectTransform.sizeDelta.x, _message.preferredHeight);

            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, Mathf.Max(_popupStartHeight, _popupStartHeight + _message.rectTransform.sizeDelta.y - _messageStartHeight));
        }
        #endregion
        #endregion

        #region PopupActions
        private void CallButtonClosePopup(PopupButton buttonLayout)
        {
            try
            {
                // An exception from the button's action is logged, so the popup still closes.
                buttonLayout.OnClick?.Invoke();
            }
            catch (Exception except)
            {
                Debug.LogException(except);
            }

            ClosePopup();
        }
        #endregion

        #region Clear Popups
        /// <summary>
        /// Returns the popup to a blank state for reuse. Removing the listeners matters because
        /// each setup adds new ones, and without this a click would fire earlier actions too.
        /// </summary>
        private void ClearPopup()
        {
            if (_message != null)
            {
                _message.text = "";
            }
            if (_backdrop != null)
            {
                // The backdrop is switched on here because it is the object every scale animation
                // acts on.
                _backdrop.SetActive(true);
            }

            foreach (var button in _popupBtns)
            {
                button.onClick.RemoveAllListeners();
                button.gameObject.SetActive(false);
            }

            // Both input options are reset on every setup, so one popup's settings do not carry
            // over to the next.
            RestrictValidCharacters = false;
            _useEnterButton = false;
        }
        #endregion

        #region Input
        private void OnInputTextChanged(string text)
        {
            if (RestrictValidCharacters)
            {
                // The text is cleaned in place. It is written back without notification so that
                // this handler is not entered again, and the cleaned text is what gets forwarded.
                if (InputTextCharacterValidator.RemoveAllInvalidChars(ref text))
                {
                    _inputField.SetTextWithoutNotify(text);
                }
            }

            _onInputChanged?.Invoke(text);
        }
        #endregion

        #region Fade Control
        protected void StartScalePopupOverTimeRoutine(float duration)
        {
            StopFadeRoutine();
            _fadeRoutine = StartCoroutine(ScalePopupOverTime(duration));
        }

        private IEnumerator ScalePopupOverTime(float duration)
        {
            _backdrop.transform.localScale = Vector3.zero;
            
            float currentTime = 0f;

            while (currentTime < duration)
            {
                // The scale grows linearly with time. Example: with a duration of 0.15, at 0.075
                // seconds the scale is 0.5.
                _backdrop.transform.localScale = Vector3.Lerp(Vector3.zero, Vector3.one, currentTime / duration);
                currentTime += Time.deltaTime;
                yield return null;
            }
            // Snaps to full size because the loop ends on a frame that is short of exactly 1.
            _backdrop.transform.localScale = Vector3.one;
        }

        private void StartFadeLoopRoutine(float startSize, float activeTime, float fadeSpeed, int countDown = 0, string message = "")
        {
            StopFadeRoutine();
            _fadeRoutine = StartCoroutine(FadeLoop(startSize, activeTime, fadeSpeed, countDown, message));
        }

        private IEnumerator FadeLoop(float startSize, float stayTime, float fadeSpeed, int countDown = 0, string message = "")
        {
            yield return FadeIn(startSize, fadeSpeed);
            if (countDown == 0)
            {
                // The wait is in real time, so it ignores Time.timeScale.
                yield return new WaitForSecondsRealtime(stayTime);
            }
            else
            {
                // Example: countDown 3 with the message "Closing in " shows "Closing in 3", then
                // "Closing in 2", then "Closing in 1", one second each.
                for (int i = countDown; i > 0; i--)
                {
                    _message.text = message + i.ToString();
                    yield return new WaitForSecondsRealtime(1f);
                }
            }

            // The scale-out ends in ClosePopup, so a fade loop always closes its popup when it
            // completes uninterrupted.
            yield return FadeOut(startSize, fadeSpeed);
        }

        private void StartFadeInRoutine(float startSize, float fadeSpeed)
        {
            StopFadeRoutine();
            _fadeRoutine = StartCoroutine(FadeIn(startSize, fadeSpeed));
        }

        private IEnumerator FadeIn(float startSize, float fadeSpeed)
        {
            // The step is per frame, not per second. Example: a start size of 0.5 and speed 0.25
            // give 0.5, then 0.75, where the next step would reach 1, so the loop stops and the
            // scale snaps to 1.
            _backdrop.transform.localScale = Vector3.one * startSize;

            while (_backdrop.transform.localScale.x + fadeSpeed < 1)
            {
                _backdrop.transform.localScale += Vector3.one * fadeSpeed;
                yield return new WaitForEndOfFrame();
            }

            _backdrop.transform.localScale = Vector3.one;
        }

        private void StartFadeOutRoutine(float startSize, float fadeSpeed)
        {
            StopFadeRoutine();
            _fadeRoutine = StartCoroutine(FadeOut(startSize, fadeSpeed));
        }

        private IEnumerator FadeOut(float startSize, float fadeSpeed)
        {
            // Scales down from full size. Example: a start size of 0.5 and speed 0.25 step 1 to
            // 0.75, then stop because the next step would not exceed 0.5.
            _backdrop.transform.localScale = Vector3.one;

            while (_backdrop.transform.localScale.x - fadeSpeed > startSize)
            {
                _backdrop.transform.localScale -= Vector3.one * fadeSpeed;
                yield return new WaitForEndOfFrame();
            }

            // Collapses to zero and waits one more frame before raising OnPopupClose.
            _backdrop.transform.localScale = Vector3.zero;
            yield return new WaitForEndOfFrame();
            ClosePopup();
        }

        private void StopFadeRoutine()
        {
            // Only the tracked animation is stopped. The progress coroutine is not affected.
            if (_fadeRoutine == null)
            {
                return;
            }
            StopCoroutine(_fadeRoutine);
            _fadeRoutine = null;
        }
        #endregion

        #region Get functions
        public SynergyPopupType GetPopupType()
        {
            return _popupType;
        }

        /// <summary>
        /// An empty list also returns true, because there is no non-Bright entry to find.
        /// </summary>
        private bool ShouldUseDefaultButtonColors(List<PopupButton> buttons)
        {
            if (buttons == null)
            {
                return true;
            }

            foreach (var button in buttons)
            {
                if (button.Color != StylableButton.ColorTheme.Bright)
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
