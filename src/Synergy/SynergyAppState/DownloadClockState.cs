/*
 * Tracks download timing. A callback handler starts and stops the download clock and reports total
 * bytes since app start as a long, while three broadcast double fields hold the average rate,
 * current rate and stopwatch value.
 */
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class DownloadClockState : StateHolder<DownloadClockState>
    {
        public ICallbackHandler CallbackHandler;

        public interface ICallbackHandler
        {
            void StartDownloadClock();
            void StopDownloadClock();
            long GetTotalBytesDownloadedSinceAppStart();
        }

        [SetAndBroadcast]
        public StateField<double> TotalAverageDownloadRate = new StateField<double>();

        [SetAndBroadcast]
        public StateField<double> CurrentDownloadRate = new StateField<double>();

        [SetAndBroadcast]
        public StateField<double> DownloadClockStopwatch = new StateField<double>();
    }
}
