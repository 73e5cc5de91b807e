using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Platform objects the viewers need: where the user's camera is (the platform hands in a
    /// getter) and the keyboard manager of the scene.
    /// </summary>
    public static class MRPlatformReferences
    {
        private static Func<Transform> _getCameraTransform;
        private static BelvoTo.UiKeyboard.KeyboardManager _keyboardManager;

        public static BelvoTo.UiKeyboard.KeyboardManager KeyboardManager
        {
            get
            {
                if (_keyboardManager == null)
                {
                    _keyboardManager = UnityEngine.Object.FindObjectOfType<BelvoTo.UiKeyboard.KeyboardManager>();
                }

                return _keyboardManager;
            }
        }

        public static void SetCameraPositionDelegate(Func<Transform> getCameraTransform)
        {
            _getCameraTransform = getCameraTransform;
        }

        /// <summary>
        /// The platform's camera when one was handed in, else the main camera; zero without either.
        /// </summary>
        public static Vector3 GetCameraPosition()
        {
            Transform cameraTransform = _getCameraTransform?.Invoke();
            if (cameraTransform == null && Camera.main != null)
            {
                cameraTransform = Camera.main.transform;
            }

            return cameraTransform != null ? cameraTransform.position : Vector3.zero;
        }
    }
}
