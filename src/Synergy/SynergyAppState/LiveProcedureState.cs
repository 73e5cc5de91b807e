using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    /// <summary>
    /// a state holder to hold values needed by the procedure viewer
    /// </summary>
    public class LiveProcedureState : StateHolder<LiveProcedureState>
    {
        /// <summary>
        /// Readonly and without SetAndBroadcast, so the field reference is fixed and only its value
        /// changes; null means no viewer.
        /// </summary>
        public readonly StateField<IProcedureViewer> CurrentIProcedureViewer = new StateField<IProcedureViewer>(null, null);

    }
}
