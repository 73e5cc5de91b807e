/*
 * Turns on v-sync once at startup if the platform type, fetched asynchronously from the state
 * manager, is in the inspector-set list.
 */
using Synergy.SynergyAppState;
using System.Collections.Generic;
using Synergy.StateManager;
using UnityEngine;

namespace Synergy.PC
{
    /// <summary>
    /// enables V-sync for the configured platform types
    /// </summary>
    public class VsyncEnabler : MonoBehaviour
    {
        [SerializeField]
        private List<PlatformState.Type> _enableForTypes;

        private async void Start()
        {
            var platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            // Platforms not in the list leave the existing vSyncCount untouched.
            if (_enableForTypes.Contains(platformState.PlatformType.Value))
            {
                Debug.Log("Enabling vSync on " + platformState.PlatformType.Value + " platform");
                // A count of 1 waits for each vertical blank, capping frame rate at the display
                // refresh rate.
                QualitySettings.vSyncCount = 1;
            }
        }
    }
}
