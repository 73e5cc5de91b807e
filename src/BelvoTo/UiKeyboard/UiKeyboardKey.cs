/*
 * Turns pointer and near-interaction input on one on-screen key into calls on the UiKeyboard found
 * among its parents. A pointer tap sends one key event on release. Holding the pointer starts a
 * coroutine that waits briefly and then repeats the event at a rate that speeds up over time. A
 * flag records whether any repeat fired, so the release does not add a duplicate. A
 * near-interactable click sends at once and briefly shows the button's pressed colours. Each event
 * passes either a character chosen by the shift and num modifiers or a special key mapped to a
 * keyboard action.
 */
namespace BelvoTo.UiKeyboard {
using System.Collections;
using Microsoft.MixedReality.Toolkit.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A UiKeyboardKey script has two modes of input - A mouse/finger mode that is different
/// from the near interactable mode due to the fundamentals in the underlying mechanisms being
/// different between the two.
/// </summary>
public class UiKeyboardKey : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// When true, SendKeyEvent ignores the symbol fields and dispatches on specialKey instead.
    /// </summary>
    public bool isSpecialKey;
    public char PrimarySymbol;
    public char ModOneSymbol;
    public char ModTwoSymbole;
    /// <summary>
    /// GetAccentedText and GetAccentedSymbols read this list, optionally upper-cased.
    /// </summary>
    public List<char> AccentedSymbols;
    public List<char> ModTwoAccentedSymbols;
    public SpecialKeys specialKey;

    [SerializeField]
    private TextMeshProUGUI _uiTextElement;
    public TextMeshProUGUI uiTextElement => _uiTextElement;
    [SerializeField]
    private TextMeshProUGUI _uiAccentedSymbolsElement;
    public TextMeshProUGUI uiAccentedSymbolsElement => _uiAccentedSymbolsElement;
    public RectTransform RectTransform { get; private set; }
    
    private UiKeyboard _parentKeyboard;
    private Button _button;
    private Interactable _nearInteractableButton;
    /// <summary>
    /// Modifier flags read by SendKeyEvent to pick which symbol to send; ShiftMod wins when both
    /// are set.
    /// </summary>
    [HideInInspector]
    public bool ShiftMod = false;
    public bool NumMod = false;

    /// <summary>
    /// When false, pointer presses still send on release but never auto-repeat.
    /// </summary>
    [Header("Button Hold Functionality")] 
    [SerializeField]
    private bool _supported = true;
    private const float StartEventsPrSecond = 2f;
    private const float PeakEventsPrSecond = 4f;
    private const float PeakRampTime = 1.5f;
    private const float StartEventsAfterHoldSeconds = 0.25f;
    private const float PeakEventFrequency = 0.25f;
    private const float StartEventFrequency = 0.5f;
    private const float EventFrequencyDelta = -0.25f;
    /// <summary>
    /// Scales the ramp time, clamped at 1.5 s, into the range 0 to 1, so the repeat interval moves
    /// from 0.5 s down to 0.25 s.
    /// </summary>
    private const float RampTimeNormalization = 0.66666666666f;
    private Coroutine _keyHoldProcessCoroutine;
    private Coroutine _nearInteractablePressedCoroutine;
    /// <summary>
    /// Set by SendKeyEvent so a pointer release knows whether the hold already produced an event.
    /// </summary>
    private bool _keyEventSent = false;
    /// <summary>
    /// Button colours captured on enable; the near-press flash and OnDisable both restore them.
    /// </summary>
    private ColorBlock _originalButtonColor;

    private void Awake()
    {
        _parentKeyboard = GetComponentInParent<UiKeyboard>();
        _button = GetComponent<Button>();
        RectTransform = GetComponent<RectTransform>();
    }

    /// <summary>
    /// Editor reset hook that fills the label reference from a child text element when none is
    /// assigned.
    /// </summary>
    private void Reset()
    {
        if (_uiTextElement == null)
        {
            _uiTextElement = GetComponentInChildren<TextMeshProUGUI>();
        }
    }

    private void OnEnable()
    {
        // Falls back to the default block when there is no Button, so later restores still have a
        // value.
        _originalButtonColor = _button != null ? _button.colors : ColorBlock.defaultColorBlock;
        
        if (_nearInteractableButton != null)
        {
            // Removing first keeps a repeated enable from registering the handler twice.
            _nearInteractableButton.OnClick.RemoveListener(OnNearInteractableClick);
            _nearInteractableButton.OnClick.AddListener(OnNearInteractableClick);
        }
    }

    private void OnDisable()
    {
        StopKeyHoldProcessCoroutine();
        
        if (_nearInteractableButton != null)
        {
            _nearInteractableButton.OnClick.RemoveListener(OnNearInteractableClick);    
        }

        // Restores colours in case a near-press flash was still showing.
        _button.colors = _originalButtonColor;
    }

    public void SetButtonActive(bool active)
    {
        if (_button != null)
        {
            _button.interactable = active;
        }
        
        if (_nearInteractableButton != null)
        {
            _nearInteractableButton.enabled = active;
        }
    }

    public void AddNearPressable(GameObject prefab)
    {
    }

    /// <summary>
    /// Only triggered by a NearInteractableButton
    /// </summary>
    private void OnNearInteractableClick()
    {
        // A disabled key ignores near clicks, just as OnPointerUp ignores releases.
        if (!_button.interactable)
        {
            return;
        }
        
        StartNearInteractablePressedCoroutine();
        
        SendKeyEvent();
        // Cleared right away so this click does not leave the flag set for the pointer path.
        _keyEventSent = false;
        _parentKeyboard.PlayClickSound();
    }

    private void SendKeyEvent()
    {
        _keyEventSent = true;
        
        if (!isSpecialKey)
        {
            // Shift is checked first, so with both modifiers on, ModOneSymbol is sent.
            if (ShiftMod)
            {
                _parentKeyboard.KeyPressed(ModOneSymbol, this);
            }
            else if (NumMod)
            {
                _parentKeyboard.KeyPressed(ModTwoSymbole, this);
            }
            else
            {
                _parentKeyboard.KeyPressed(PrimarySymbol, this);
            }
        }
        else
        {
            switch (specialKey)
            {
                case SpecialKeys.ok:
                    _parentKeyboard.OkPressed();
                    break;
                case SpecialKeys.space:
                    _parentKeyboard.SpacePressed();
                    break;
                case SpecialKeys.shift:
                    _parentKeyboard.ShiftPressed();
                    break;
                case SpecialKeys.backspace:
                    _parentKeyboard.BackspacePressed();
                    break;
                case SpecialKeys.clear:
                    _parentKeyboard.ClearInput();
                    break;
                case SpecialKeys.numlock:
                    _parentKeyboard.ToggleNumLock();
                    break;
                case SpecialKeys.switchMode:
                    _parentKeyboard.NumpadPressed();
                    break;
                case SpecialKeys.leftArrow:
                    _parentKeyboard.LeftArrowPressed();
                    break;
                case SpecialKeys.rightArrow:
                    _parentKeyboard.RightArrowPressed();
                    break;
                case SpecialKeys.enter:
                    _parentKeyboard.EnterPressed();
                    break;
                // Covers none and any value without a mapping; it only logs.
                default:
                    Debug.Log("Warning no action assigned to special character: " + specialKey);
                    break;
            }
        }
    }
    
    void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
    {
        // A fresh press starts with no event sent, so the release decides whether to send.
        _keyEventSent = false;
        
        if (_supported)
        {
            StartKeyHoldProcessCoroutine();
        }
        
        // The click sound plays on press, while a tap's key event waits for release.
        _parentKeyboard.PlayClickSound();
    }

    void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
    {
        // Sends only for a tap: if the hold coroutine already fired, the release adds nothing.
        if (_button.interactable && !_keyEventSent)
        {
            SendKeyEvent();
        }
        
        StopKeyHoldProcessCoroutine();
    }

    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        _parentKeyboard.OnKeyHoverEnter(this);
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        // Leaving the key ends any auto-repeat, and OnDeselect clears the button's selected look.
        StopKeyHoldProcessCoroutine();
        _button.OnDeselect(eventData);
        _parentKeyboard.OnKeyHoverExit(this);
    }

    private void StartNearInteractablePressedCoroutine()
    {
        // Restarting cancels an earlier flash so two flashes cannot restore colours out of order.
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
        var modifiedColors = _button.colors;
        // Copies the pressed colour into the highlighted, selected and normal states so the button
        // looks pressed whatever state it is in.
        modifiedColors.highlightedColor = modifiedColors.selectedColor = modifiedColors.pressedColor;
        modifiedColors.normalColor = modifiedColors.highlightedColor;
        _button.colors = modifiedColors;
        // Holds for 0.2 s, just under the hold delay.
        yield return new WaitForSeconds(StartEventsAfterHoldSeconds - 0.05f);
        _button.colors = _originalButtonColor;
        _nearInteractablePressedCoroutine = null;
    }
    
    private void StartKeyHoldProcessCoroutine()
    {
        // Stops any existing repeat first so only one hold coroutine runs per key.
        StopKeyHoldProcessCoroutine();
        _keyHoldProcessCoroutine = StartCoroutine(KeyHoldProcessCoroutine());
    }
    
    private void StopKeyHoldProcessCoroutine()
    {
        if (_keyHoldProcessCoroutine != null)
        {
            StopCoroutine(_keyHoldProcessCoroutine);
            _keyHoldProcessCoroutine = null;
        }
    }
    
    private IEnumerator KeyHoldProcessCoroutine()
    {
        var timePassed = 0.0f;
        // Waits at least one frame and until 0.25 s of unscaled time has passed, so a changed time
        // scale does not alter the delay.
        do
        {
            yield return null;
            timePassed += Time.unscaledDeltaTime;
        } while (timePassed < StartEventsAfterHoldSeconds);
        
        var lastEventTimer = 0.0f;
        // Keeps the overshoot past the delay as the start of the ramp.
        timePassed -= StartEventsAfterHoldSeconds;
        while (true)
        {
            var t = timePassed;
            if (t > PeakRampTime)
            {
                t = PeakRampTime;
            }
            
            t *= RampTimeNormalization;
            // Example: 0.75 s into the ramp gives t = 0.5 and an interval of 0.375 s; from 1.5 s
            // on, t is 1 and the interval stays at 0.25 s.
            var eventTriggerTimer = StartEventFrequency + EventFrequencyDelta * t;
            // lastEventTimer starts at zero while the interval shrinks as it fills, so the first
            // repeat comes about 0.43 s after the delay, roughly 0.7 s after the press.
            if (lastEventTimer >= eventTriggerTimer)
            {
                SendKeyEvent();
                // Resetting to zero drops any excess, so each interval is counted from the frame
                // an event fired.
                lastEventTimer = 0.0f;
            }
            lastEventTimer += Time.unscaledDeltaTime;
            yield return null;
            timePassed += Time.unscaledDeltaTime;
        }
    }
    
    public string GetAccentedText(bool uppercase)
    {
        if (AccentedSymbols == null || AccentedSymbols.Count == 0)
        {
            return ""; 
        }
        
        // Example: symbols é and è give "é è", and uppercase turns that into "É È" using invariant
        // casing.
        var text = string.Join(" ", AccentedSymbols);
        if(uppercase) {
            text = text.ToUpper(CultureInfo.InvariantCulture);
        }
        return text;
    }

    public string GetModTwoAccentedText()
    {
        if (ModTwoAccentedSymbols == null || ModTwoAccentedSymbols.Count == 0)
        {
            return "";
        }
        
        return string.Join(" ", ModTwoAccentedSymbols);
    }
    
    public List<char> GetAccentedSymbols(bool uppercase) {
        // Returns a copy so callers can change the list without touching the key's own symbols.
        var symbols = new List<char>(AccentedSymbols);
        if(uppercase) {
            symbols = symbols.Select(symbol => char.ToUpper(symbol, CultureInfo.InvariantCulture)).ToList();
        }
        return symbols;
    }

    public List<char> GetModTwoAccentedSymbols()
    {
        // Also a copy, so the key's list stays unchanged by callers.
        return new List<char>(ModTwoAccentedSymbols);
    }
}
}
