using Synergy.StateManager;

namespace Synergy.Common.Procedures
{
    /// <summary>
    /// Whether procedures are running and whether one is being edited.
    /// </summary>
    public class ProcedureManagerState : StateHolder<ProcedureManagerState>
    {
        public StateField<bool> ProcedureMode = new StateField<bool>();
        public StateField<bool> ProcedureEditMode = new StateField<bool>();
    }
}
