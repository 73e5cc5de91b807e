/*
 * Holds the loading system's two broadcast values, whether loading is active and its progress,
 * both starting at their type defaults of false and 0.
 */
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class LoadingSystemState : StateHolder<LoadingSystemState>
    {
        [SetAndBroadcast]
        [Synergy.StateManager.Description("is the loading system currently active?")]
        public StateField<bool> IsLoading = new StateField<bool>(default, null);

        [SetAndBroadcast]
        [Synergy.StateManager.Description("how far done the current loading is")]
        public StateField<float> Progress = new StateField<float>(default, null);
    }
}
