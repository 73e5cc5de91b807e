/*
 * Keeps a text buffer that an on-screen keyboard edits, and mirrors it into a TMP_InputField
 * display with a caret and autocomplete labels. Key, space, enter, backspace and arrow calls
 * insert or remove characters at an insert index, then call UpdateInputDisplay. Shift, caps lock
 * and numpad flags are shared state, and after each change UpdateKeysState relabels the active
 * child keys and raises OnKeyStateUpdated. Hover events drive a popout of accented symbols through
 * paired show and hide coroutines with a half-second delay, each cancelling the other. Submitting
 * copies and clears the buffer, may close the keyboard through the KeyboardManager, then raises
 * OnInputSubmit with the copy.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelvoTo.UiKeyboard
{

    /// <summary>
    /// UI Keyboard hanlder
    /// Handles input from the keyboard UI and displays it into a title below
    /// </summary>
    public class UiKeyboard : MonoBehaviour
    {
        /// <summary>
        /// Defines the number of seconds that the alternative symbol popout list will wait before showing up and
        /// before hiding flollowing a pointer enter / exit event.
        /// </summary>
        private const float AccentPopoutDelay = 0.5f; 
        
        /// <summary>
        /// Triggered after a keystroke with the new full input string as payload
        /// </summary>
        public System.Action<string> OnInputUpdated;
        
        /// <summary>
        /// Called every time a new character is recieved as input
        /// </summary>
        public System.Action<char> OnKeyPressed;
        
        /// <summary>
        /// Triggered when autocomplete inserts a tag into the input chain
        /// </summary>
        public System.Action<string> OnAutoCompleteClicked;
        
        /// <summary>
        /// On enter or ok has been pressed
        /// </summary>
        public System.Action<string> OnInputSubmit;
        
        /// <summary>
        /// On space pressed
        /// </summary>
        public System.Action OnSpacePressed;
        
        /// <summary>
        /// On backspace pressed
        /// </summary>
        public System.Action OnBackspacePressed;
        
        /// <summary>
        /// Called whenever the active Mod keys state changes
        /// </summary>
        public System.Action<bool, bool> OnKeyStateUpdated;
        
        /// <summary>
        /// Label for the switchMode key while the numpad modifier is off. It is written by
        /// UpdateKeysState only when _setSwitchModeChars is true.
        /// </summary>
        [SerializeField]
        private string _switchModeOffString = "?123";
        
        [SerializeField]
        private string _switchModeOnString = "abc";
        
        /// <summary>
        /// ValidateCaretOnField instantiates this when a field has no Caret child of its own.
        /// </summary>
        [SerializeField]
        private Caret _caretPrefab;
        
        /// <summary>
        /// When this is null, UpdateAutocompleteTags returns at once and no labels are shown.
        /// </summary>
        public IKeyboardAutoComplete Autocomplete;

        /// <summary>
        /// CloseKeyboardAndDeactivateInputField uses this without a null check, so the close button
        /// and CloseOnSubmit both need it assigned.
        /// </summary>
        public KeyboardManager Manager;

        // Double tap threshhold time in seconds
        [SerializeField]
        private float _doubleTapTime = 0.3f;
        
        public bool CloseOnSubmit = false;
        /// <summary>
        /// Masks all but the last character in the display and turns off auto-capitalisation after
        /// a full stop.
        /// </summary>
        public bool IsPasswordInput = false;

        /// <summary>
        /// This is the buffer itself; the display field only shows it, possibly masked.
        /// _insertPoint indexes into it.
        /// </summary>
        private string input = "";

        [SerializeField]
        private TMP_InputField inputDisplayField;

        [SerializeField]
        private Button _closeButton;

        [SerializeField]
        private Button _clearButton;

        [SerializeField]
        private GameObject _autoCompleteLabelPrefab;
        [SerializeField]
        private Transform _autoCOmpleteLabelParent;

        /// <summary>
        /// The cap on spawned autocomplete labels. At zero, no labels are spawned.
        /// </summary>
        [SerializeField]
        private int _maxAutocompleteLabels;
        /// <summary>
        /// Labels from the last UpdateAutocompleteTags call, all destroyed and replaced on every
        /// refresh.
        /// </summary>
        private List<AutoCompleteLabel> _activeLabels = new List<AutoCompleteLabel>();

        /// <summary>
        /// ToggleNumLock swaps between this and _numpadKeyboard, and does nothing unless both are
        /// assigned.
        /// </summary>
        [SerializeField]
        private GameObject _textKeyboard;
        [SerializeField]
        private GameObject _numpadKeyboard;

        [SerializeField]
        private bool _setSwitchModeChars = false;

        [Header("Cap lock")]
        [SerializeField]
        private bool _doubleTapShiftForCaps = false;
        [SerializeField]
        private GameObject _capsLockIndicator;

        /// <summary>
        /// Holds Time.realtimeSinceStartup at the previous shift press, so ShiftPressed can measure
        /// the gap between two presses.
        /// </summary>
        private float _latestShiftPress;

        private bool _capsLock;
        private bool _shiftModifierActive;
        /// <summary>
        /// When both shift and numpad flags are set, UpdateKeysState and ShowAccentPopout let shift
        /// win.
        /// </summary>
        private bool _numpadModifierActive;

        public bool ShiftEnabled { get { return _shiftModifierActive; } }

        /// <summary>
        /// Handed to every keyboard key in Start and to every spawned accent key.
        /// </summary>
        [SerializeField]
        private GameObject _nearPressableButtonPrefab;

        [SerializeField]
        private AudioSource _keyPressAudioSource;

        /// <summary>
        /// The caret index into input, from 0 to input.Length. The arrow and backspace methods keep
        /// it inside that range.
        /// </summary>
        private int _insertPoint = 0;

        [Header("Accent Popout")]
        [SerializeField]
        public GameObject _accentedSymbolsPopout;
        [SerializeField]
        public RectTransform _accentedSymbolsPopoutRectTransform;
        [SerializeField]
        public GameObject _accentedSymbolsPopoutHolder;
        [SerializeField]
        public GameObject _accentedSymbolsPopoutKeysHolder;
        [SerializeField]
        public GameObject _accentedKeyPrefab;
        /// <summary>
        /// Set once a show completes, even with no accents or a null key, and cleared by
        /// HideAccentPopoutImmediately. It decides which hover exits may hide the popout and which
        /// enters can be skipped.
        /// </summary>
        private UiKeyboardKey _currentAccentPopoutKey = null;
        /// <summary>
        /// Each coroutine handle is null when nothing is pending, and is stopped before it is
        /// replaced or when the popout hides.
        /// </summary>
        private Coroutine _showAccentPopupDelayedCoroutine;
        private Coroutine _hideAccentPopupDelayedCoroutine;

        // Disable from changing the TMP_InputField, unless you destroy the SelectionCaret TMP spawns and create a new one.
        public TMP_InputField EmbeddedField { get { return inputDisplayField; } }

        /// <summary>
        /// GetComponentsInChildren without includeInactive skips keys under inactive objects, so
        /// those keys get no near pressable here.
        /// </summary>
        void Start()
        {
            AddNearPressables();
            if (_closeButton != null)
            {
                _closeButton.onClick.AddListener(() =>
                {
                    CloseKeyboardAndDeactivateInputField();
                });
            }
            if (_clearButton != null)
            {
                _clearButton.onClick.AddListener(() => { ClearInput(); });
            }
        }

        /// <summary>
        /// RemoveAllListeners also drops any listeners added to these buttons elsewhere.
        /// </summary>
        void OnDestroy()
        {
            if (_closeButton != null)
            {
                _closeButton.onClick.RemoveAllListeners();
            }
            if (_clearButton != null)
            {
                _clearButton.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// Re-enabling the keyboard starts it with no popout and no pending popout coroutines.
        /// </summary>
        void OnEnable()
        {
            HideAccentPopoutImmediately();
        }

        public void Show() => gameObject.SetActive(true);
        public void Hide() => gameObject.SetActive(false);

        private void UpdateInsertPoint()
        {
            if (inputDisplayField == null)
            {
                return;
            }

            float insertPointScrollOffset = 0.5f; // xpos of text when keyboard is empty

            TMP_TextInfo textInfo = inputDisplayField.textComponent.textInfo;
            if (textInfo != null)
            {
                if (_insertPoint >= 0 && _insertPoint < textInfo.characterCount)
                {
                    inputDisplayField.caretPosition = _insertPoint;
                    TMP_CharacterInfo charInfo = textInfo.characterInfo[_insertPoint];
                    float lineCount = (textInfo.lineCount - 1) * 0.5f;
                    int charLine = charInfo.lineNumber;
                    float pointLine = (charLine * 1) - lineCount;
                    int dir = (pointLine > 0 ? -1 : 1);
                    if (pointLine != 0)
                    {
                        insertPointScrollOffset = 0f;
                        for (; pointLine * -dir > 0.5f; pointLine += dir)
                        {
                            charLine += dir;
                            insertPointScrollOffset += (textInfo.lineInfo[charLine].lineHeight * -dir);
                        }
                        insertPointScrollOffset += (textInfo.lineInfo[charLine].lineHeight * pointLine);
                    }
                }
            }

            // Only y varies; x stays fixed at 0.5.
            inputDisplayField.textComponent.rectTransform.anchoredPosition = new Vector2(0.5f, insertPointScrollOffset);
            // MoveCaret ignores a null field.
            MoveCaret(inputDisplayField);
            MoveCaret(InputField);
        }

        private void MoveCaret(TMP_InputField field)
        {
            if (field != null)
            {
                // The search includes inactive children, so a hidden caret is still repositioned.
                Caret caret = field.GetComponentInChildren<Caret>(true);
                if (caret != null)
                {
                    caret.SetPosition(_insertPoint);
                }
            }
        }

        /// <summary>
        /// Decides whether EnterPressed inserts '\n' or submits. The setter also switches the
        /// display's line type and does nothing when the value is unchanged.
        /// </summary>
        private bool _supportNewline;
        public bool SupportNewline
        {
            get { return _supportNewline; }
            set
            {
                if (_supportNewline == value)
                {
                    return;
                }

                _supportNewline = value;
                if (inputDisplayField == null)
                {
                    return;
                }
                inputDisplayField.lineType = _supportNewline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            }
        }

        private TMP_InputField _inputField;

        /// <summary>
        /// When this is set, closing releases focus on it through the Manager instead of closing
        /// the keyboard.
        /// </summary>
        public TMP_InputField TargetInputField { get; set; }
        /// <summary>
        /// Reading this gives null. Assigning any value, null included, clears all modifiers and
        /// sets _inputField to null.
        /// </summary>
        public TMP_InputField InputField {
            get
            {
                return null;
            }
            set
            {
                ResetKeyboardModifiers(); // reset any caps lock / shift / modifiers
                _inputField = null;
            }
        }

        /// <summary>
        /// A null field returns early. Otherwise the field must have a Caret child, active or not,
        /// or the call throws.
        /// </summary>
        private void DisableCaret(TMP_InputField inputField)
        {
            if (inputField == null)
            {
                return;
            }

            inputField.GetComponentInChildren<Caret>(true).gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes sure the field has a Caret, creating one beside the text viewport if needed, and
        /// binds it to the field. It then hides TMP's own caret by giving it a clear color.
        /// </summary>
        private Caret ValidateCaretOnField(TMP_InputField field)
        {
            if (field == null)
            {
                return null;
            }

            Caret caret = field.GetComponentInChildren<Caret>(true);
            if (caret == null)
            {
                caret = Instantiate(_caretPrefab, field.textViewport.parent);
            }

            caret.Initialize(field);

            // disable caret rendering
            field.customCaretColor = true;
            field.caretColor = Color.clear;
            return caret;
        }

        /// <summary>
        /// Replaces the buffer and moves the insert point to the end. Shift and caps lock are
        /// cleared but numpad is not, and OnInputUpdated is not raised. newInput must be non-null
        /// because its Length is read.
        /// </summary>
        public void SetInputFromApp(string newInput)
        {
            input = newInput;
            _insertPoint = input.Length;
            if (_shiftModifierActive || _capsLock)
            {
                _capsLock = false;
                _shiftModifierActive = false;
                if (_capsLockIndicator != null)
                {
                    _capsLockIndicator.SetActive(_capsLock);
                }
                UpdateKeysState();
            }
            UpdateInputDisplay();
        }

        /// <summary>
        /// Expects the placeholder to be a TextMeshProUGUI, since the cast result is used directly.
        /// </summary>
        public void SetInputFieldPlaceholderText(string text)
        {
            if (inputDisplayField == null)
            {
                return;
            }
            (inputDisplayField.placeholder as TextMeshProUGUI).text = text;
        }

        /// <summary>
        /// Example: with input "ab" and _insertPoint 1, typing 'x' gives "axb" and _insertPoint 2.
        /// OnKeyPressed and OnInputUpdated fire before the display refreshes.
        /// </summary>
        public void KeyPressed(char character, UiKeyboardKey uiKey)
        {
            // StartCoroutine runs the coroutine's first step at once, so
            // HideAccentPopoutImmediately stops the previous pending show before this handle is
            // stored. Space and enter pass a null key, which only records null when the delay
            // ends.
            _showAccentPopupDelayedCoroutine = StartCoroutine(ShowAccentPopoutDelayed(uiKey));
            
            if(_insertPoint != input.Length)
            {
                input = input.Insert(_insertPoint, character.ToString());
            }
            else
            {
                input += character.ToString();
            }
            ++_insertPoint;

            OnKeyPressed?.Invoke(character);
            OnInputUpdated?.Invoke(input);
            UpdateInputDisplay();
            // check for shift modifier re-enable for every '.' space or newline press
            if (!IsPasswordInput && _insertPoint >= 2)
            {
                // This checks the character before the one just typed. With "Hi." and a space
                // typed at the end, input becomes "Hi. ", input[2] is '.', so shift turns on. The
                // return stops the block below from clearing it again.
                if ((character == ' ' || character == '\n') && input[_insertPoint - 2] == '.')
                {
                    if (!(_shiftModifierActive && _capsLock))
                    {
                        _shiftModifierActive = true;
                        UpdateKeysState();
                        return;
                    }
                }
            }
            // unshift input key again if not in caps
            if (_shiftModifierActive && !_capsLock)
            {
                _shiftModifierActive = false;
                UpdateKeysState();
            }
        }

        /// <summary>
        /// The handler and the text are captured before clearing and closing. The callback
        /// therefore gets the submitted text, and reassigning OnInputSubmit during close does not
        /// change this call. The buffer is cleared without raising OnInputUpdated.
        /// </summary>
        public void OkPressed()
        {
            System.Action<string> onInputSubmit = OnInputSubmit;
            string inputCopy = input;
            input = "";
            _insertPoint = 0;
            UpdateInputDisplay();

            if (CloseOnSubmit)
            {
                CloseKeyboardAndDeactivateInputField();
            }

            // FALLBACK
            DisableCaret(_inputField);

            // invoke after keyboard closes to allow embedded keyboard to destroy itself without breaking as well
            onInputSubmit?.Invoke(inputCopy);
            ResetKeyboardModifiers();
        }

        /// <summary>
        /// Requires _keyPressAudioSource to be assigned.
        /// </summary>
        public void PlayClickSound()
        {
            _keyPressAudioSource.Play();
        }

        private void CloseKeyboardAndDeactivateInputField()
        {
            if (TargetInputField != null)
            {
                // Passes true to ReleaseFocus, then clears the EventSystem selection.
                Manager.ReleaseFocus(TargetInputField, true);
                EventSystem.current.SetSelectedGameObject(null);
            }
            else
            {
                Manager.CloseKeyboard(this);
            }
        }

        /// <summary>
        /// Hovering an accent key reports its parent key, so moving from a key into its popout
        /// cancels the pending hide. Because the current key matches, the popout is not restarted.
        /// </summary>
        public void OnKeyHoverEnter(UiKeyboardKey key)
        {
            ShowAccentPopoutIfNotVisible(key);
        }

        public void OnKeyHoverExit(UiKeyboardKey key)
        {
            HideAccentPopoutDelayed(key);
        }

        public void OnAccentKeyHoverEnter(UiAccentKey accentKey, UiKeyboardKey key)
        {
            ShowAccentPopoutIfNotVisible(key);
        }

        public void OnAccentKeyHoverExit(UiAccentKey accentKey, UiKeyboardKey key)
        {
            HideAccentPopoutDelayed(key);
        }

        /// <summary>
        /// Show the accented symbol popout for the given key if it's not already visible.
        /// Always cancels any (potential) pending "hide popout" delayed actions.
        /// </summary>
        /// <param name="key">The key for which the popout should be displayed.</param>
        private void ShowAccentPopoutIfNotVisible(UiKeyboardKey key)
        {
            // If a hide accent popout coroutine was running, stop it.
            if (_hideAccentPopupDelayedCoroutine != null)
            {
                StopCoroutine(_hideAccentPopupDelayedCoroutine); // Stop the coroutine.
                _hideAccentPopupDelayedCoroutine = null;
            }
            
            // If the currently displayed popout is popout the new key, nothing to do.
            if (key != null && _currentAccentPopoutKey == key)
            {
                return;
            }
            // If a new popout needs to be displayed, launch a delayed coroutine for it.
            _showAccentPopupDelayedCoroutine = StartCoroutine(ShowAccentPopoutDelayed(key));
        }
        
        /// <summary>
        /// Coroutine for delaying the display of the accent popout.
        /// </summary>
        /// <param name="key">The key for which the accents should be displayed.</param>
        /// <returns>Coroutine IEnumerator.</returns>
        private IEnumerator ShowAccentPopoutDelayed(UiKeyboardKey key)
        {
            // Hide any potentially visible popout.
            HideAccentPopoutImmediately();
            // Wait for the delay period.
            yield return new WaitForSeconds(AccentPopoutDelay); 
            // Display the accent popout.
            ShowAccentPopout(key);
        }

        /// <summary>
        /// Immediately(!) shows the popout with all the accented symbols defined for the given key.
        /// </summary>
        /// <param name="key">The key for which to display the accents.</param>
        private void ShowAccentPopout(UiKeyboardKey key)
        {
            // The delay has finished, so this handle no longer refers to a pending coroutine.
            _showAccentPopupDelayedCoroutine = null;
            _currentAccentPopoutKey = key;

            if (key == null)
            {
                return;
            }

            // Shift symbols come first, then numpad symbols, then the primary accents.
            List<char> accentedSymbols = _shiftModifierActive ?
                key.GetAccentedSymbols(true) :
                _numpadModifierActive ?
                    key.GetModTwoAccentedSymbols() :
                    key.GetAccentedSymbols(false);

            // With no accents, the popout stays hidden, as ShowAccentPopoutDelayed already hid it.
            if (accentedSymbols == null || accentedSymbols.Count == 0)
            {
                return;
            }

            // Destroy old accents.
            while (_accentedSymbolsPopoutKeysHolder.transform.childCount > 0)
            {
                // DestroyImmediate is needed because childCount must drop on each pass. A deferred
                // Destroy would leave the loop unable to finish.
                DestroyImmediate(_accentedSymbolsPopoutKeysHolder.transform.GetChild(0).gameObject);
            }

            // Accent keys are laid out left to right at the running sum of earlier widths. Three
            // keys 40 wide sit at x 0, 40 and 80, and the popout becomes 130 wide.
            float accentPosition = 0;
            // Spawn new ones
            foreach (char accentedSymbol in accentedSymbols)
            {
                // Spawn accent key
                UiAccentKey accentKey = Instantiate(_accentedKeyPrefab, _accentedSymbolsPopoutKeysHolder.transform).GetComponentInChildren<UiAccentKey>();
                accentKey.Symbol = accentedSymbol;
                accentKey.ParentKeyboard = this;
                accentKey.ParentKey = key;
                accentKey.RectTransform.anchoredPosition = new Vector2(accentPosition, 0);

                accentKey.TextComponent.text = accentedSymbol.ToString();
                accentKey.AddNearPressable(_nearPressableButtonPrefab);

                accentPosition += accentKey.RectTransform.sizeDelta.x;
            }

            _accentedSymbolsPopoutRectTransform.sizeDelta = new Vector2(accentPosition + 10, _accentedSymbolsPopoutRectTransform.sizeDelta.y);
            // The popout is parented to the key to take the key's origin. It is moved back into
            // the holder later with worldPositionStays true, so that position is kept.
            _accentedSymbolsPopout.transform.SetParent(key.transform);
            _accentedSymbolsPopout.transform.localPosition = Vector2.zero;

            RectTransform parentRect = key.transform.parent.GetComponent<RectTransform>();
            // The midpoint of the parent's horizontal anchors picks the side. Anchors 0.6 and 0.8
            // give 0.7, so the popout pivots on its right edge and extends leftward. The key's
            // parent must have a RectTransform.
            bool leftSide = ((parentRect.anchorMin.x + parentRect.anchorMax.x) / 2.0f) <= 0.5f;
            _accentedSymbolsPopoutRectTransform.pivot = new Vector2(leftSide ? 0 : 1, _accentedSymbolsPopoutRectTransform.pivot.y);
            _accentedSymbolsPopoutRectTransform.anchoredPosition = new Vector2(leftSide ? 0 : 120, 12);
            
            // Move back within the accent holder and make sure that it is underneath the close button icon.
            _accentedSymbolsPopout.transform.SetParent(_accentedSymbolsPopoutHolder.transform, true);
            // The last sibling draws on top of the other children in the holder.
            _accentedSymbolsPopout.transform.SetSiblingIndex(_accentedSymbolsPopout.transform.parent.childCount - 1);

            _accentedSymbolsPopout.SetActive(true);
        }

        private void HideAccentPopoutDelayed(UiKeyboardKey key)
        {
            // Exits from keys other than the shown one are ignored. While a show is still pending,
            // _currentAccentPopoutKey is null, so an exit from that key returns here and the
            // pending show still runs.
            if (key != null && _currentAccentPopoutKey != key)
            {
                return;
            }
            if (_hideAccentPopupDelayedCoroutine != null)
            {
                StopCoroutine(_hideAccentPopupDelayedCoroutine);
                _hideAccentPopupDelayedCoroutine = null;
            }
            // Restarting the hide coroutine measures the delay from the most recent exit.
            _hideAccentPopupDelayedCoroutine = StartCoroutine(HideAccentPopout());
        }

        private IEnumerator HideAccentPopout()
        {
            yield return new WaitForSeconds(AccentPopoutDelay);
            HideAccentPopoutImmediately();
        }

        /// <summary>
        /// Stops both pending coroutines, not only the popout, so a show scheduled earlier cannot
        /// reopen it.
        /// </summary>
        private void HideAccentPopoutImmediately()
        {
            _accentedSymbolsPopout.SetActive(false);
            if (_showAccentPopupDelayedCoroutine != null)
            {
                StopCoroutine(_showAccentPopupDelayedCoroutine);
                _showAccentPopupDelayedCoroutine = null;
            }
            if (_hideAccentPopupDelayedCoroutine != null)
            {
                StopCoroutine(_hideAccentPopupDelayedCoroutine);
                _hideAccentPopupDelayedCoroutine = null;
            }
            _currentAccentPopoutKey = null;
        }

        /// <summary>
        /// UpdateKeysState runs even when no flag changed, so the labels refresh and
        /// OnKeyStateUpdated fires every time.
        /// </summary>
        private void ResetKeyboardModifiers()
        {
            if (_shiftModifierActive || _capsLock)
            {
                _capsLock = false;
                if (_capsLockIndicator != null)
                {
                    _capsLockIndicator.SetActive(_capsLock);
                }
                _shiftModifierActive = false;
            }
            if (_numpadModifierActive)
            {
                _numpadModifierActive = false;
            }
            UpdateKeysState();
        }

        /// <summary>
        /// OnInputUpdated fires before _insertPoint is reset. Modifiers stay as they are.
        /// </summary>
        public void ClearInput()
        {
            input = "";
            OnInputUpdated?.Invoke(input);
            _insertPoint = 0;
            UpdateInputDisplay();
        }

        public void SpacePressed()
        {
            // KeyPressed runs first, so OnKeyPressed and OnInputUpdated fire before
            // OnSpacePressed.
            KeyPressed(' ', null);
            OnSpacePressed?.Invoke();
        }

        public void ShiftPressed()
        {
            if (_doubleTapShiftForCaps)
            {
                // With double-tap on, a press at t=1 only toggles shift on. A press at t=1.2 is
                // within 0.3 s, so caps lock turns on and shift stays on. The next press clears
                // caps lock and shift turns off.
                if ((Time.realtimeSinceStartup - _latestShiftPress) < _doubleTapTime && !_capsLock)
                {
                    SetCapslockState(true);
                }
                else if (_capsLock)
                {
                    SetCapslockState(false);
                }
            }
            // The time is recorded after the check, so the gap is always measured between
            // consecutive presses.
            _latestShiftPress = Time.realtimeSinceStartup;

            // While caps lock is on, shift cannot toggle off here.
            _shiftModifierActive = !_shiftModifierActive || _capsLock;
            _numpadModifierActive = false;
            UpdateKeysState();
        }

        /// <summary>
        /// Caps lock is cleared first, so the state given is a plain one-shot shift.
        /// </summary>
        public void SetShiftModifierState(bool state)
        {
            SetCapslockState(false);
            _shiftModifierActive = state;
            _numpadModifierActive = false;
            UpdateKeysState();
        }

        /// <summary>
        /// Shift is set on even when state is false. In that case the next typed character is
        /// shifted and KeyPressed then clears shift.
        /// </summary>
        public void SetCapslock(bool state)
        {
            SetCapslockState(state);
            _shiftModifierActive = true;
            _numpadModifierActive = false;
            UpdateKeysState();
        }

        /// <summary>
        /// Changes only the flag and its indicator. Callers must run UpdateKeysState themselves.
        /// </summary>
        private void SetCapslockState(bool state)
        {
            _capsLock = state;
            if (_capsLockIndicator != null)
            {
                _capsLockIndicator.SetActive(_capsLock);
            }
        }

        /// <summary>
        /// Entering or leaving numpad mode always drops shift and caps lock.
        /// </summary>
        public void SetNumpadState(bool state)
        {
            _shiftModifierActive = false;
            _capsLock = false;
            if (_capsLockIndicator != null)
            {
                _capsLockIndicator.SetActive(false);
            }
            _numpadModifierActive = state;
            UpdateKeysState();
        }

        public void NumpadPressed()
        {
            _shiftModifierActive = false;
            _capsLock = false;
            if (_capsLockIndicator != null)
            {
                _capsLockIndicator.SetActive(false);
            }
            _numpadModifierActive = !_numpadModifierActive;
            UpdateKeysState();
        }

        public void BackspacePressed()
        {
            // This fires even when nothing is deleted.
            OnBackspacePressed?.Invoke();

            if (string.IsNullOrEmpty(input))
            {
                return;
            }

            if (_insertPoint <= 0)
            {
                return;
            }
            
            int modifyLength = Mathf.Min((input[_insertPoint - 1] == '\u200B') ? 2 : 1, input.Length); 
            
            if (_insertPoint != input.Length)
            {
                input = input.Remove(_insertPoint - 1, modifyLength);
            }
            else
            {
                input = input.Substring(0, input.Length - modifyLength);
            }
            _insertPoint -= modifyLength;
            // Keeps the index non-negative if more characters were removed than it had before it.
            if (_insertPoint < 0)
            {
                _insertPoint = 0;
            }

            OnInputUpdated?.Invoke(input);
            UpdateInputDisplay();
        }

        /// <summary>
        /// The arrow events fire only when the insert point actually moves.
        /// </summary>
        public void LeftArrowPressed()
        {
            if (_insertPoint <= 0)
            {
                return;
            }

            --_insertPoint;
            UpdateInputDisplay();
            OnLeftArrowPressed?.Invoke();
        }

        public void RightArrowPressed()
        {
            if (_insertPoint >= input.Length)
            {
                return;
            }

            ++_insertPoint;
            UpdateInputDisplay();
            OnRightArrowPressed?.Invoke();
        }
        public System.Action OnLeftArrowPressed;
        public System.Action OnRightArrowPressed;

        /// <summary>
        /// In password mode, "abc" is shown as "**c".
        /// </summary>
        private void UpdateInputDisplay()
        {
            if (inputDisplayField != null)
            {
                string showInput = input;

                if (IsPasswordInput && showInput.Length > 0)
                {
                    showInput = showInput[showInput.Length - 1].ToString();
                    showInput = showInput.PadLeft(input.Length, '*');
                }

                inputDisplayField.text = showInput;
                inputDisplayField.textComponent.ForceMeshUpdate();

                // Narrow text is left-aligned. Text as wide as the box or wider is right-aligned,
                // so the newest characters stay visible.
                if (inputDisplayField.textComponent.textBounds.size.x < inputDisplayField.textComponent.rectTransform.rect.width)
                {
                    inputDisplayField.textComponent.alignment = TextAlignmentOptions.Left;
                }
                else
                {
                    inputDisplayField.textComponent.alignment = TextAlignmentOptions.Right;
                }

                // A second mesh update makes textInfo reflect the new alignment before
                // UpdateInsertPoint reads character and line data.
                inputDisplayField.textComponent.ForceMeshUpdate();
                
                UpdateInsertPoint();
            }

            // Autocomplete refreshes even when no display field is assigned.
            UpdateAutocompleteTags();
        }

        private void UpdateKeysState()
        {
            List<UiKeyboardKey> buttons = new List<UiKeyboardKey>();
            // Only active keys are found, so keys under an inactive keyboard keep their old labels
            // until the next update while active.
            buttons.AddRange(GetComponentsInChildren<UiKeyboardKey>().ToList());
            foreach (UiKeyboardKey button in buttons)
            {
                button.ShiftMod = _shiftModifierActive;
                button.NumMod = _numpadModifierActive;
                // Every key is re-enabled first, so the numpad branch is the only one that leaves
                // keys disabled.
                button.SetButtonActive(true);
                if (!button.isSpecialKey)
                {
                    if (_shiftModifierActive)
                    {
                        button.uiTextElement.text = button.ModOneSymbol.ToString();
                        if (button.uiAccentedSymbolsElement != null)
                        {
                            button.uiAccentedSymbolsElement.text = button.GetAccentedText(true);
                        }
                    }
                    else if (_numpadModifierActive)
                    {
                        // In numpad mode, keys whose alternate symbol is not a letter, digit,
                        // punctuation or symbol, such as a space or control character, are
                        // disabled and blanked.
                        if (char.IsLetterOrDigit(button.ModTwoSymbole) || char.IsPunctuation(button.ModTwoSymbole) || char.IsSymbol(button.ModTwoSymbole))
                        {
                            button.uiTextElement.text = button.ModTwoSymbole.ToString();
                        }
                        else
                        {
                            button.SetButtonActive(false);
                            button.uiTextElement.text = "";
                        }
                        if (button.uiAccentedSymbolsElement != null)
                        {
                            button.uiAccentedSymbolsElement.text = button.GetModTwoAccentedText();
                        }
                    }
                    else
                    {
                        button.uiTextElement.text = button.PrimarySymbol.ToString();
                        if (button.uiAccentedSymbolsElement != null)
                        {
                            button.uiAccentedSymbolsElement.text = button.GetAccentedText(false);
                        }
                    }
                }
                else
                {
                    // Among special keys, only the switchMode key is relabelled, and only when
                    // _setSwitchModeChars is set.
                    if (_setSwitchModeChars)
                    {
                        if (button.specialKey == SpecialKeys.switchMode)
                        {
                            button.uiTextElement.text = _numpadModifierActive ? _switchModeOnString : _switchModeOffString;
                            if (button.uiAccentedSymbolsElement != null)
                            {
                                button.uiAccentedSymbolsElement.text = "";
                            }
                        }
                    }
                }
            }

            OnKeyStateUpdated?.Invoke(_shiftModifierActive, _numpadModifierActive);
        }

        void UpdateKeysNumpadState()
        {
        }

        /// <summary>
        /// Rebuilds the labels from the current buffer. Destroy is deferred, but the list is
        /// emptied at once, so old labels are never reused.
        /// </summary>
        public void UpdateAutocompleteTags()
        {
            if (Autocomplete == null)
            {
                return;
            }

            // FindTagsFromString must return a non-null list.
            List<string> tags = Autocomplete.FindTagsFromString(input);

            // clear existing
            foreach (AutoCompleteLabel label in _activeLabels)
            {
                Destroy(label.gameObject);
            }
            _activeLabels.Clear();
            // spawn new labels
            int c = 0;
            foreach(string tag in tags)
            {
                // With a cap of 3 and 5 tags, only the first 3 get labels.
                if(c >= _maxAutocompleteLabels)
                {
                    break;
                }
                // spawn
                GameObject obj = Instantiate(_autoCompleteLabelPrefab, _autoCOmpleteLabelParent);
                AutoCompleteLabel label = obj.GetComponent<AutoCompleteLabel>();
                _activeLabels.Add(label);
                label.Initialize(tag, AutoCompleteClicked);
                c++;
            }
        }

        /// <summary>
        /// The tag replaces the buffer and is submitted at once. OnAutoCompleteClicked sees it
        /// before OkPressed clears it.
        /// </summary>
        private void AutoCompleteClicked(string autoText)
        {
            // Replace the input with the clicked tag
            input = autoText;

            OnAutoCompleteClicked?.Invoke(input);

            OkPressed();
        }

        public void EnterPressed()
        {
            // With newline support, enter goes through KeyPressed, so it can trigger
            // auto-capitalisation after a full stop.
            if (SupportNewline)
            {
                KeyPressed('\n', null);
            }
            else
            {
                OkPressed();
            }
        }

        public void ToggleNumLock()
        {
            if (_textKeyboard == null || _numpadKeyboard == null)
            {
                return;
            }
            // Each view's active state flips on its own. The views swap only if exactly one of
            // them starts active, and no modifier flags change.
            _textKeyboard.SetActive(!_textKeyboard.activeSelf);
            _numpadKeyboard.SetActive(!_numpadKeyboard.activeSelf);
        }

        /// <summary>
        /// Runs once from Start. Keys added later, other than accent keys, get no near pressable.
        /// </summary>
        void AddNearPressables()
        {
            List<UiKeyboardKey> uiKeyboardKeys = new List<UiKeyboardKey>();
            uiKeyboardKeys.AddRange(GetComponentsInChildren<UiKeyboardKey>().ToList());
            foreach (UiKeyboardKey key in uiKeyboardKeys)
            {
                key.AddNearPressable(_nearPressableButtonPrefab);
            }
        }
    }
}
