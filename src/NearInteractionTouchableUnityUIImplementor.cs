/*
 * Forwards MRTK hand-touch events on a Unity UI element to listeners and to the element's own
 * Button or Toggle. Each touch phase is raised three ways: as a serialized UnityEvent, as a C#
 * event with no arguments, and as a C# event that passes the touch data. A touch start clicks the
 * button or flips the toggle once, then blocks more activations until that touch completes. Start
 * caches the sibling components and the parent wrist menu, and sets the touchable's debounce
 * threshold.
 */
using Microsoft.MixedReality.Toolkit.Input;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelvoTo.Synergy.Shared.WristMenu;

public class NearInteractionTouchableUnityUIImplementor : MonoBehaviour, IMixedRealityTouchHandler
{
    public event Action OnNearInteractionUINoDataStarted;
    public event Action OnNearInteractionUINoDataCompleted;
    public event Action OnNearInteractionUINoDataUpdated;

    public event Action<HandTrackingInputEventData> OnNearInteractionUIWithDataStarted;
    public event Action<HandTrackingInputEventData> OnNearInteractionUIWithDataCompleted;
    public event Action<HandTrackingInputEventData> OnNearInteractionUIWithDataUpdated;

    /// <summary>
    /// Written into the touchable's DebounceThreshold in Start; the log in OnTouchStarted prints
    /// the value that is in effect.
    /// </summary>
    private const float BUTTON_DEBOUNCE_THRESHOLD = 0.3f;

    [SerializeField] private UnityEvent OnNearInteractionStarted;
    [SerializeField] private UnityEvent OnNearInteractionCompleted;
    [SerializeField] private UnityEvent OnNearInteractionUpdated;

    private NearInteractionTouchableUnityUI _touchable;
    private WristMenuFunctions _wristMenuFucntions;
    private Button _button;
    private Toggle _toggle;
    /// <summary>
    /// Starts true so the first touch can activate. An activation clears it, and only
    /// OnTouchCompleted sets it back, so updates during a held touch never click again.
    /// </summary>
    private bool _hasDebounced = true;
    
    private void Start()
    {
        // The components are looked up once. Ones added later are not seen, and
        // GetComponentInParent also checks this object itself.
        _touchable = GetComponent<NearInteractionTouchableUnityUI>();
        _wristMenuFucntions = GetComponentInParent<WristMenuFunctions>();
        _button = GetComponent<Button>();
        _toggle = GetComponent<Toggle>();
        
        if (_touchable != null)
        {
            _touchable.DebounceThreshold = BUTTON_DEBOUNCE_THRESHOLD;
        }
    }

    public void OnTouchStarted(HandTrackingInputEventData eventData)
    {
        OnNearInteractionStarted?.Invoke();
        OnNearInteractionUINoDataStarted?.Invoke();
        OnNearInteractionUIWithDataStarted?.Invoke(eventData);

        if (_wristMenuFucntions != null)
        {
            // Stored before the button or toggle fires, so click handlers that read the wrist
            // menu's last pointer data get this touch.
            _wristMenuFucntions.LastPointerDownEventData = eventData;
        }

        // The button is checked before the toggle. If both are present, the button click clears
        // _hasDebounced and the toggle is left unchanged for that touch.
        if (_button != null && _hasDebounced && _button.interactable)
        {
            _button.onClick?.Invoke();
            _hasDebounced = false;
        }

        if (_toggle != null && _hasDebounced && _toggle.interactable)
        {
            // Setting isOn through the Toggle property raises its onValueChanged, the same as a
            // click would.
            bool toggleValue = _toggle.isOn;
            _toggle.isOn = !toggleValue;
            _hasDebounced = false;
        }
        
        Debug.Log($"Debounce is: {_touchable.DebounceThreshold}");
    }

    public void OnTouchCompleted(HandTrackingInputEventData eventData)
    {
        OnNearInteractionCompleted?.Invoke();
        OnNearInteractionUINoDataCompleted?.Invoke();
        OnNearInteractionUIWithDataCompleted?.Invoke(eventData);
        // Re-arms activation so the next touch start can click or toggle again.
        _hasDebounced = true;
    }

    public void OnTouchUpdated(HandTrackingInputEventData eventData)
    {
        OnNearInteractionUpdated?.Invoke();
        OnNearInteractionUINoDataUpdated?.Invoke();
        OnNearInteractionUIWithDataUpdated?.Invoke(eventData);
    }
}
