namespace Modules.BackendConnection
{
    /// <summary>
    /// A scheduled meeting of the user's workspace, as the backend lists it: the meeting is held
    /// in the space spaceId.
    /// </summary>
    public class SynergyMeeting
    {
        public string id { get; set; }
        public string spaceId { get; set; }
        public string title { get; set; }
    }
}
