/*
 * Holds one shared WaitForEndOfFrame so coroutines can yield it without creating a new one.
 */
using UnityEngine;

namespace BelvoTo.UnityReferences
{
    public static class Coroutines
    {
        public static readonly WaitForEndOfFrame WaitForEndOfFrame;

        static Coroutines()
        {
            WaitForEndOfFrame = new();
        }
    }
}
