/*
 * Runs an external program with no window and redirected output. Standard output and error are
 * collected line by line through events while the exit is awaited against a timer. On timeout the
 * program and its child processes are killed. The result then reports failure, with a note placed
 * before the collected error text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaTro.ContentProcessingModule.Util
{
    public static class ProcessUtil
    {
        /// <summary>
        /// Runs a program and waits for it to end. Success means exit code 0 within the timeout; a
        /// program still running then is killed. A program that cannot start throws.
        /// </summary>
        /// <returns>Success, standard output and standard error.</returns>
        public static async Task<(bool success, string output, string error)> Execute(string fileName, string arguments, int timeoutMilliseconds = 60000, Action<string> standardOutputLineRecieved = null)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            // Process raises these events away from the caller's thread, so the callback may run
            // there too. A null line marks the end of the stream and is skipped.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                output.AppendLine(e.Data);
                standardOutputLineRecieved?.Invoke(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null) error.AppendLine(e.Data);
            };
            process.Start();
            // Asynchronous reading starts right after Start and before the wait, so the pipes are
            // drained while the program runs and a full buffer cannot stall it.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The source cancels itself once the timeout has passed: with the default of 60000 ms,
            // that is one minute.
            using var timeout = new CancellationTokenSource(timeoutMilliseconds);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree, not just the started program.
                process.Kill(true);
                return (false, output.ToString(), $"{fileName} did not end within {timeoutMilliseconds} ms. {error}");
            }

            // Only exit code 0 counts as success; the collected error text is returned either way.
            return (process.ExitCode == 0, output.ToString(), error.ToString());
        }
    }
}
