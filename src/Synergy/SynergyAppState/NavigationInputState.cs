/*
 * Holds a single read-only aggregated lock field, MovementLock, for navigation input.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;

namespace Synergy.SynergyAppState
{
    public class NavigationInputState : StateHolder<NavigationInputState>
    {
        public readonly AggregatedLockedStateField MovementLock = new AggregatedLockedStateField();
    }
}
