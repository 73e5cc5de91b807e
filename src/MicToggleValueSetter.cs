using UnityEngine;
using UnityEngine.UI;
using BelvoTo.VRVoiceConnector;

/// <summary>
/// Mic toggle graphic is bound to enabled/disabled states of the mic.
/// The user can tap the trigger to toggle, or speak to turn off. This means we
/// can't rely on our toggle's built-in scripts and must track the mic state ourselves
/// to accurately reflect the mic state in the UI.
/// </summary>
[RequireComponent(typeof(Toggle))]
public class MicToggleValueSetter : MonoBehaviour
{
    [SerializeField] private bool _toggleOnWhenValueIs;
    private Toggle _toggle;

    private void OnEnable()
    {
        if (_toggle == null)
        {
            _toggle = GetComponent<Toggle>();
        }
        // Syncs on every enable, because mute events raised while disabled were not received.
        _toggle.isOn = (PlayerAudio.GetIsVoiceEnabled() == _toggleOnWhenValueIs);
        // Paired with the unsubscribe in OnDisable so an inactive toggle holds no handler on the
        // static event.
        PlayerAudio.OnMicToggleEvent += RefreshToggle;
    }
    private void OnDisable()
    {
        PlayerAudio.OnMicToggleEvent -= RefreshToggle;
    }
    
    private void RefreshToggle(bool micEnabled)
    {
        // Inverts when _toggleOnWhenValueIs is false, so the toggle can mean "muted".
        bool target = micEnabled == _toggleOnWhenValueIs;
        // Setting isOn only on a change avoids firing onValueChanged for no reason.
        if (_toggle.isOn != target)
        {
            _toggle.isOn = target;
        }
    }
}
