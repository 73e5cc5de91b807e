/*
 * Handles resize requests without resizing anything: ForceToSize logs the requested size and calls
 * onDone at once, so callers continue synchronously.
 */
using System;
using UnityEngine;

namespace Synergy.TestRunner
{
    public class WindowSizeManager : MonoBehaviour
    {
        private Action _onDone;

        public void ForceToSize(int width, int height, Action onDone = null)
        {
            _onDone = onDone;
            
            Debug.Log($"[WindowManager] ForceToSize called, but this platform does not support window resizing -> {width}x{height}");
            _onDone?.Invoke();
        }
    }
}
