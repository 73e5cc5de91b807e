using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Runs coroutines for plain classes and hands out an id per run, so a run can be stopped
    /// without keeping the Coroutine. Stop ignores ids that are unknown or already finished.
    /// </summary>
    public static class Runnable
    {
        private static readonly Dictionary<int, Coroutine> _running = new Dictionary<int, Coroutine>();
        private static int _nextId;

        public static int Run(IEnumerator routine)
        {
            int id = _nextId++;
            _running[id] = null;
            var coroutine = CoroutineRunner.StartCoroutine(RunAndForget(id, routine));
            // A routine that ends at once has already dropped its id.
            if (_running.ContainsKey(id))
            {
                _running[id] = coroutine;
            }
            return id;
        }

        public static void Stop(int id)
        {
            if (_running.Remove(id, out var coroutine) && coroutine != null)
            {
                CoroutineRunner.StopCoroutine(coroutine);
            }
        }

        private static IEnumerator RunAndForget(int id, IEnumerator routine)
        {
            yield return routine;
            _running.Remove(id);
        }
    }
}
