using System;
using System.Collections;
using System.Threading;
using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Starts coroutines on the Unity thread or on a background thread. A background coroutine
    /// runs its steps back to back on a pool thread until it yields ToUnityThread or a
    /// YieldInstruction (a web request's operation, a wait), which only the player loop can wait
    /// on; from there on it runs as a normal coroutine on the Unity thread.
    /// </summary>
    public static class USCoroutines
    {
        public static readonly object ToUnityThread = new object();

        public static Coroutine StartCoroutine(IEnumerator routine, ThreadType threadType = ThreadType.UnityThread)
        {
            if (threadType == ThreadType.UnityThread)
            {
                return CoroutineRunner.StartCoroutine(routine);
            }

            // Captured here, on the Unity thread, to hand the rest of the routine back.
            var unityContext = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (routine.MoveNext())
                    {
                        if (routine.Current == ToUnityThread || routine.Current is YieldInstruction)
                        {
                            var first = routine.Current;
                            unityContext.Post(__ => CoroutineRunner.StartCoroutine(Rest(routine, first)), null);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            });
            return null;
        }

        private static IEnumerator Rest(IEnumerator routine, object first)
        {
            if (first != ToUnityThread)
            {
                yield return first;
            }
            while (routine.MoveNext())
            {
                yield return routine.Current == ToUnityThread ? null : routine.Current;
            }
        }
    }
}
