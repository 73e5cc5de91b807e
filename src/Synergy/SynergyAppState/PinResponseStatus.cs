namespace Synergy.SynergyAppState
{
    /// <summary>
    /// What kind of PIN entry cases do we currently support or consider.
    /// </summary>
    public enum PinResponseStatus
    {
        /// <summary>
        /// Idle is the default, meaning no PIN request is pending.
        /// </summary>
        Idle,
        WaitingForResponse,
        ReceivedValidResponse,
        ReceivedInvalidResponse
    }
}
