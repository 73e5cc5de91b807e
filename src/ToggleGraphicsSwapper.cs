using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scrip that swaps between two GameObjects when the toggle is changed.
/// Used in the settings 'panels' to link a toggle's state with the display of another GameObject.
/// </summary>
[RequireComponent(typeof(Toggle))]
public class ToggleGraphicsSwapper : MonoBehaviour
{
    [SerializeField] private GameObject _onGo;
    [SerializeField] private GameObject _offGo;
    [SerializeField] private bool _checkInUpdate;
    private Toggle _toggle;

    private bool _state;

    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
        if (_toggle == null)
        {
            this.enabled = false;
            return;
        }
        _toggle.onValueChanged.AddListener(SwapGameObjects);
        // Applies the starting state at once, since onValueChanged fires only on later changes.
        SwapGameObjects(_toggle.isOn);
    }

    private void SwapGameObjects(bool isOn)
    {
        _onGo.SetActive(isOn);
        _offGo.SetActive(!isOn);
        _state = isOn;
    }

    private void Update()
    {
        // Catches isOn being set without raising onValueChanged, such as through
        // SetIsOnWithoutNotify.
        if (_checkInUpdate && _toggle.isOn != _state)
        {
            SwapGameObjects(!_state);
        }
    }
}
