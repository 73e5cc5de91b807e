using Synergy.StateManager;
using UnityEngine;

namespace Synergy.SynergyAppState
{
    /// <summary>
    /// a state holder to hold the current active state for procedures in a space
    /// </summary>
    public class ProcedureActiveState : StateHolder<ProcedureActiveState>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            void ProcedureViewerAdded();
            void ProcedureViewerRemoved();
        }

        /// <summary>
        /// Set by the procedure viewer list handling a count of how many proceduresViewers exist in the current space
        /// </summary>
        [SetAndBroadcast]
        public StateField<bool> AnyProceduresInSpace = new StateField<bool>(false, logPrefix: null);

        /// <summary>
        /// Should stay consistent with AnyProceduresInSpace, meaning the bool is true exactly when
        /// the count is above 0.
        /// </summary>
        [SetAndBroadcast]
        public StateField<int> ProceduresInSpaceCount = new StateField<int>(0, logPrefix: null);

        /// <summary>
        /// Set by the procedure viewer list, this is a handler for the procedure active states on the highlight and gizmo on the ui list.
        /// </summary>
        [SetAndBroadcast]
        public StateField<bool> ActiveProcedureInSpace = new StateField<bool>(false, logPrefix: null);

    }
}
