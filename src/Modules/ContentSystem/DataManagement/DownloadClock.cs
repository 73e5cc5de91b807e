/*
 * Measures download throughput from the running byte total in QueuedDownloader and publishes it
 * through a DownloadClockState. StartDownloadClock launches two unawaited loops that share one
 * cancellation token. One writes the rate over the last second, and the other writes the average
 * since the start, each about once a second. StopDownloadClock cancels that token, which ends both
 * loops, and records the seconds elapsed since the start. Either loop stops the clock itself if a
 * reading throws anything other than a task cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.InternalBackend.LoadingSystem;

namespace Modules.ContentSystem.DataManagement
{
    public class DownloadClock : MonoBehaviour, DownloadClockState.ICallbackHandler
    {
        /// <summary>
        /// Seconds between readings, multiplied by 1000 for Task.Delay.
        /// </summary>
        private const int DownloadRateUpdateRateInSecs = 1;

        /// <summary>
        /// Time and byte total taken when the average loop starts; every average is measured from
        /// this point.
        /// </summary>
        private Tuple<DateTime, long> _totalAverageTimeStamp = null;

        /// <summary>
        /// Time and byte total of the previous current-rate reading; it is replaced after each
        /// reading, so the next one covers only the last interval.
        /// </summary>
        private Tuple<DateTime, long> _latestDownloadRateTimeStamp = null;

        private DateTime _downloadClockStartTime;
        private CancellationTokenSource _downloadClockCts = null;

        private DownloadClockState _downloadClockState;

        private void Awake()
        {
            _downloadClockState = new DownloadClockState { CallbackHandler = this };
            _downloadClockState.Publish();
        }

        public void StartDownloadClock()
        {
            // Cancels any running loops first, so a second start never leaves two pairs of loops
            // writing the same state.
            StopDownloadClock();

            _downloadClockCts = new CancellationTokenSource();

            // Fire and Forget; No need to await these as there is no dependencies here; We dont want stuttering App if there is UI being displayed
            _ = CalculateCurrentDownloadRateInKBs(_downloadClockCts.Token);
            _ = CalculateAverageDownloadRateInKBs(_downloadClockCts.Token);

            _downloadClockStartTime = DateTime.Now;
        }

        public void StopDownloadClock()
        {
            if (_downloadClockCts == null) return;
            _downloadClockCts.Cancel();
            _downloadClockCts = null;

            // Elapsed time is measured from the start time set in StartDownloadClock; the early
            // return when no token exists keeps a repeated stop from overwriting it.
            _downloadClockState.DownloadClockStopwatch.Set((DateTime.Now - _downloadClockStartTime).TotalSeconds,false); // Local State; Need to UI feedback
        }

        public long GetTotalBytesDownloadedSinceAppStart()
        {
            return GetTotalDownloadedBytes();
        }


        private async Task CalculateCurrentDownloadRateInKBs(CancellationToken cancellationToken)
        {
            // Only the very first run takes a baseline and waits a second; later starts keep the
            // stamp left by the previous run, so their first reading spans the time since then.
            if (_latestDownloadRateTimeStamp == null)
            {
                _latestDownloadRateTimeStamp = new Tuple<DateTime, long>(DateTime.Now, GetTotalDownloadedBytes());
                await Task.Delay(DownloadRateUpdateRateInSecs * 1000, cancellationToken);
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var currentTimeStamp = DateTime.Now;

                    var totalBytes = GetTotalDownloadedBytes();

                    // Example: 500,000 new bytes over 1.0 s gives 500,000 / 1.0 * 0.001 = 500
                    // KB/s.
                    double tempResult =
                        (totalBytes - _latestDownloadRateTimeStamp.Item2)                                       // change in bytes
                        / (currentTimeStamp - _latestDownloadRateTimeStamp.Item1).TotalSeconds                  // change in time
                        * 0.001;                                                                                // BytesToKB

                    _downloadClockState.CurrentDownloadRate.Set(tempResult,false); // Local State; Need to UI feedback

                    _latestDownloadRateTimeStamp = new Tuple<DateTime, long>(currentTimeStamp, totalBytes);

                    await Task.Delay(DownloadRateUpdateRateInSecs * 1000, cancellationToken);
                }
                catch (Exception e) when (e is not TaskCanceledException)
                {
                    Debug.LogError("[DownloadClock] DownloadClock was not able to calculate the current download rate. Stopping DownloadClock...");

                    // Cancelling the token here ends both this loop and the other one at their
                    // next check.
                    StopDownloadClock();
                }
            }
        }

        private async Task CalculateAverageDownloadRateInKBs(CancellationToken cancellationToken)
        {
            // The baseline is retaken on every start, so the average covers only the current run.
            _totalAverageTimeStamp = new Tuple<DateTime, long>(DateTime.Now, GetTotalDownloadedBytes());
            await Task.Delay(DownloadRateUpdateRateInSecs * 1000, cancellationToken);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var totalBytes = GetTotalDownloadedBytes();

                    var time = (DateTime.Now - _totalAverageTimeStamp.Item1).TotalSeconds;

                    // Example: 3,000,000 bytes since the baseline over 6 s gives 3,000,000 * 0.001
                    // / 6 = 500 KB/s.
                    double tempResult =
                        (totalBytes - _totalAverageTimeStamp.Item2)     // BytesDownloaded in time
                        * 0.001                                         // BytesToKB
                        / time;                                         // In time

                    _downloadClockState.TotalAverageDownloadRate.Set(tempResult,false); // Local State; Need to UI feedback

                    await Task.Delay(DownloadRateUpdateRateInSecs * 1000, cancellationToken);
                }
                catch (Exception e) when (e is not TaskCanceledException)
                {
                    Debug.LogError("[DownloadClock] Unable to calculate Total Average Download Rate. Stopping DownloadClock...");
                    StopDownloadClock();
                }
            }
        }

        private static long GetTotalDownloadedBytes()
        {
            // Need to get this number from the QueuedDownloader
            return QueuedDownloader.TotalNumberOfBytesRead;
        }
    }
}
