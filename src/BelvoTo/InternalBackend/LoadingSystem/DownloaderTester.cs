/*
 * Times each stage of downloading one HTTP response into a temp file, recording a label, elapsed
 * milliseconds and an optional length per stage, then logging them all at the end. A background
 * task cancels a shared token after 7 seconds and releases a semaphore 10 seconds later, while the
 * download waits on that semaphore with the token, so the test exercises cancellation partway
 * through. Any exception ends the run and is recorded as an event, and the collected timings are
 * still printed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Diagnostics;
namespace BelvoTo.InternalBackend.LoadingSystem
{
    public class DownloaderTester : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            // TestDownload is async void, so Start returns without waiting for it.
            TestDownload();
        }

        public static async void TestDownload()
        {


            string url = "http://203.0.113.17:8888/index_copy.php";
            // The whole body is gathered into this single 8 MiB buffer and written to the file in
            // one call after the loop.
            int bufferLength = 1024 * 1024 * 8;
            int expectedEvents = 100000;

            long[] millisecs = new long[expectedEvents];
            int events = 0;

            byte[] buffer = new byte[bufferLength];
            // Stays -10 in the final log if the run fails before the stream length is read.
            long inputLength = -10;

            Stopwatch timer = Stopwatch.StartNew();
            string[] eventTags = new string[100000];
            int[] lengths = new int[expectedEvents];

            // Stores one event per call at index events; length -20 is the marker for no length
            // and is printed as blank.
            void RecordEvent(string msg, int length = -20)
            {
                millisecs[events] = timer.ElapsedMilliseconds;
                eventTags[events] = msg;
                lengths[events] = length;
                events++;
            }

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource())
                {
                    CancellationToken cToken = cts.Token;
                    using (SemaphoreSlim semaphore = new SemaphoreSlim(0, 1))
                    {
                        Task cancelTask = Task.Run(async () =>
                        {
                            await Task.Delay(7000);
                            cts.Cancel();
                            await Task.Delay(10000);
                            semaphore.Release();
                        });

                        RecordEvent("Got cts");
                        using (HttpClient client = SXRHTTP.NewHttpClient())
                        {
                            RecordEvent("Got HttpClient");
                            client.Timeout = TimeSpan.FromSeconds(10); // This does cancellation after 10 seconds
                            RecordEvent("Set Timeout", (int)client.Timeout.TotalMilliseconds);

                            // Tmp file for blatting to
                            string tempPath = Application.temporaryCachePath + "/" + Guid.NewGuid().ToString();
                            RecordEvent("Got tempPath");
                            using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                RecordEvent("Opened output");
                                using (Stream input = await client.GetStreamAsync(url))
                                {
                                    RecordEvent("Got async stream");

                                    // The semaphore starts at 0, so this waits. The token is
                                    // cancelled at about 7000 ms, before the release at about
                                    // 17000 ms, so unless an earlier step throws, this throws and
                                    // control jumps to the catch.
                                    await semaphore.WaitAsync(cToken);
                                    RecordEvent("Got semaphore");

                                    inputLength = input.Length;
                                    RecordEvent("Got input length");

                                    int readSoFar = 0;
                                    while (true)
                                    {
                                        int chunkLength = await input.ReadAsync(buffer, readSoFar, bufferLength - readSoFar, cToken); // This will repeatedly return even if it hasn't got a buffer-full
                                                                                                                                      // because of network things, so catch it.
                                                                                                                                      // or run until cancel
                                        if (chunkLength == 0)
                                        {
                                            RecordEvent("Got Eof");
                                            break;// Eof
                                        }

                                        // Checked after each nonzero read, turning a cancellation
                                        // into an ordinary exception so it is logged like other
                                        // failures.
                                        if (cToken.IsCancellationRequested) { throw new Exception("Cancelled token test"); }

                                        RecordEvent("Got ", chunkLength);
                                        // Advancing the offset makes the next read append after
                                        // this chunk rather than overwrite it.
                                        readSoFar += chunkLength;
                                    }

                                    await output.WriteAsync(buffer, 0, readSoFar);

                                    RecordEvent("Wrote output");

                                    await cancelTask;
                                    RecordEvent("Awaited cancelTask");

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RecordEvent(e.ToString());
            }

            int i = 0;
            while (i < events)
            {
                // Prints each event as elapsed milliseconds and tag, followed by the length unless
                // it holds the -20 marker.
                UnityEngine.Debug.Log($"Msec {millisecs[i]}\t{eventTags[i]} {(lengths[i] != -20 ? lengths[i].ToString() : "")}\n");

                i++;
            }
            UnityEngine.Debug.Log("Input length was " + inputLength);
        }
    }
}
