using System;
using System.Collections;
using BelvoTo.UnityHook;
using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Runs coroutines on the persistent UnitySystem object, so they keep running when the caller
    /// is disabled, and builds small routines to pass to any StartCoroutine.
    /// </summary>
    public static class CoroutineRunner
    {
        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            return UnitySystem.StartCoroutine(routine);
        }

        public static void StopCoroutine(Coroutine routine)
        {
            UnitySystem.StopCoroutine(routine);
        }

        public static IEnumerator Run(Action action)
        {
            action();
            yield break;
        }

        /// <summary>
        /// Runs the routines one after the other.
        /// </summary>
        public static IEnumerator Chain(params IEnumerator[] routines)
        {
            foreach (var routine in routines)
            {
                yield return routine;
            }
        }

        public static IEnumerator WaitForSeconds(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        public static IEnumerator RunAfterSeconds(Action action, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        public static IEnumerator RunAtEndOfFrame(Action action)
        {
            yield return new WaitForEndOfFrame();
            action();
        }

        public static IEnumerator RunAtEndOfNextFrame(Action action)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            action();
        }
    }
}
