using UnityEngine;
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class ProcedureRuntimeState : StateHolder<ProcedureRuntimeState>
    {
        /// <summary>
        /// bool to track if a procedure has been started. 
        /// </summary>
        [SetAndBroadcast]
        [Description("has a procedure been started in the player")]
        public StateField<bool> HasBeenStarted = new StateField<bool>(false, logPrefix: null);

        /// <summary>
        /// What mode is the procedure player currently in
        /// </summary>
        [SetAndBroadcast()]
        [Description("player mode")]
        public StateField<ProcedurePlayerMode> Mode = new StateField<ProcedurePlayerMode>(ProcedurePlayerMode.None, logPrefix: "ProcedurePlayerMode ");

        /// <summary>
        /// Guide by is the presence of a user "leading" the player, if enabled means that the player is NOT guided by someone else
        /// </summary>
        [SetAndBroadcast()]
        [Description("no leader")]
        public StateField<bool> GuidanceEnabled = new StateField<bool>();

        /// <summary>
        /// Jump is used to handle if the current procedure route allows jumping, false means the procedure 
        /// need to be played through in a linear way
        /// </summary>
        [SetAndBroadcast()]
        [Description("allow jump")]
        public StateField<bool> JumpEnabled = new StateField<bool>();

    }
}
