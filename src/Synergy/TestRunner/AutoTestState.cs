/*
 * Names the states of the automated test runner: startup menu, playback, recording, screenshot and
 * unmapped.
 */
namespace Synergy.TestRunner
{
    public enum AutoTestState
    {
        startupMenu,
        playback,
        cmdLinePlayback,
        playbackResult,

        recordingStarted,
        saveRecording,

        screenshot,

        notMapped,
    }
}
