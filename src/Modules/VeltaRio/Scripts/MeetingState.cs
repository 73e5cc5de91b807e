/*
 * Defines four meeting stages, implicitly numbered zero through three.
 */
namespace Modules.VeltaRio.Scripts
{
    public enum MeetingState { Planned, AboutToStart, Started, Expired }
}
