using UnityEngine;

namespace Synergy.SynergyAppState
{
    /// <summary>
    /// Keyboard types
    /// </summary>
    public enum KeyboardType
    {
        /// <summary>
        /// Keyboard without any special input behavior.
        /// </summary>
        Default,
        Tag,
        /// <summary>
        /// Keyboard used when there is no input field to type into.
        /// </summary>
        NoInputField,
    }
    /// <summary>
    /// Defines the availability of a Procedure's status states
    /// </summary>
    public enum Availability { NotAvailable, Requested, Available, Failed, EditInProgress }
    /// <summary>
    /// Runtime play-mode states to indicate the status of a procedure player
    ///
    /// Essentially a lifecycle progression state through which a procedure player progresses.
    /// </summary>
    public enum ProcedurePlayerMode
    {
        /// <summary>
        /// The player isn't playing or loading a procedure and is preparing to play a procedure.
        /// </summary>
        None,

        /// <summary>
        /// A procedure is attempting to load.
        /// </summary>
        Loading,

        /// <summary>
        /// A procedure failed to load.
        /// </summary>
        LoadingFailed,

        /// <summary>
        /// A procedure either loaded successfully or has been playing/editing and has exited play/edit mode and is now
        /// ready to play/edit the procedure again.
        ///
        /// This state otherwise means that there is a loaded procedure that's yet to be played.
        /// </summary>
        ReadyToPlay,

        /// <summary>
        /// A procedure is actively being played.
        ///
        /// This state means that a user has pressed Start on a procedure and is actively engaging with the procedure.
        /// </summary>
        Playing,

        /// <summary>
        /// Indicates when edit mode is entered or exited. When exited this state will return to a ReadyForPlay state.
        /// </summary>
        Editing,
    }
    /// <summary>
    /// Gives procedure code the viewer's root transform and its current runtime state without
    /// depending on the concrete viewer type.
    /// </summary>
    public interface IProcedureViewer
    {
        Transform GetViewerRootTransform();

        ProcedureRuntimeState GetRuntimeState();
    }
}
