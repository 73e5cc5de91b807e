using System;
using Modules.BackendConnection;
using Synergy.StateManager;

namespace Modules.VeltaRio.Scripts
{
    /// <summary>
    /// Holds the meetings that belong to the user.
    /// </summary>
    public class MeetingsStateHolder : StateHolder<MeetingsStateHolder>
    {
        public interface ICallbackHandler
        {
            void FetchMeetings();
            MeetingState GetCurrentMeetingState(SynergyMeeting meeting);
            void EvaluateWhetherToNotifyUser(SynergyMeeting[] meetings);
        }

        public ICallbackHandler CallbackHandler;

        /// <summary>
        /// Starts as an empty array rather than null, so it can be iterated before the first fetch.
        /// </summary>
        public StateField<SynergyMeeting[]> Meetings = new StateField<SynergyMeeting[]>(Array.Empty<SynergyMeeting>(), null);

        // Users can Join meetings a set amount of time before they occur.
        public StateField<int> MeetingStartThreshold = new StateField<int>(15, null);

        /// <summary>
        /// This is set from the result of EvaluateWhetherToNotifyUser in the app logic, and it
        /// starts false.
        /// </summary>
        public StateField<bool> ShouldNotifyUser = new StateField<bool>(false, null);
    }
}
