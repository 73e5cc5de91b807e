/*
 * Logs an analytics event through the base component's OnSubmitEvent each time the attached
 * Toggle's value changes, ignoring the new value.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BelvoTo.InternalBackend.Analytics
{
/// <summary>
/// Analytics logging for a toggle
/// </summary>
    public class AnalyticsToggle : BaseAnalyticsComponent<Toggle, TogglePressAnalyticsEvent>
    {
        private void Start()
        {
            component.onValueChanged.AddListener(b => OnSubmitEvent());
        }
    }
}
