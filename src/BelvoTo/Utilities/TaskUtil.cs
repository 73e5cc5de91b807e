/*
 * Polls a caller-supplied condition every 10 ms until it returns true or a timeout elapses. The
 * timeout is 60 seconds unless a positive override is given. A delay cancelled by the timeout
 * becomes a ConditionNotMetException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public class TaskUtil
    {
        public static async Task WaitForCondition(Func<bool> condition, float timeoutOverride = 0f)
        {
            var timeout = timeoutOverride > 0f ? timeoutOverride : 60f;

            var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));

            try
            {
                // If the timeout fires between delays, the loop ends here and the method returns
                // normally without throwing.
                while (!condition() && !cts.IsCancellationRequested)
                {
                    await Task.Delay(10, cts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                Debug.Log("Condition was not met within specified timespan");
                throw new ConditionNotMetException($"Condition was not met within specified timespan - {timeout} seconds");
            }
        }
        
        public class ConditionNotMetException : Exception
        {
            public ConditionNotMetException(string message) : base(message) { }
        }
    }
}
