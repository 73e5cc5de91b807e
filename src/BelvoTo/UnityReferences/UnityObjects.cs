/*
 * Lazily caches Camera.main and its transform. Each getter fetches again when its cached value is
 * null or compares equal to null because the object was destroyed, using Unity's overloaded
 * equality.
 */
using UnityEngine;

namespace BelvoTo.UnityReferences
{
    public static class UnityObjects
    {
        static Camera _mainCamera;
        static Transform _mainCameraTransform;

        public static Camera MainCamera
        {
            get
            {
                // Can either be null if never accessed, or destroyed.
                if (_mainCamera == null)
                    UpdateMainCamera();

                return _mainCamera;
            }
        }

        public static Transform MainCameraTransform
        {
            get
            {
                // Can either be null if never accessed, or destroyed.
                if (_mainCameraTransform == null)
                    UpdateMainCamera();

                return _mainCameraTransform;
            }
        }

        /// <summary>
        /// When no camera is found, a warning is logged and the transform cache is left unchanged.
        /// Because the getters retry every time while null, each access logs again.
        /// </summary>
        static void UpdateMainCamera()
        {
            _mainCamera = Camera.main;

            if (_mainCamera != null)
            {
                _mainCameraTransform = _mainCamera.transform;
                return;
            }

            Debug.LogWarning("Could not find camera with tag \"MainCamera\"");
        }
    }
}
