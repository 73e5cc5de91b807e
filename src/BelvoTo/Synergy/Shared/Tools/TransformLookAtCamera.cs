/*
 * Turns this object in every LateUpdate to face along the camera's viewing direction, with the
 * camera-rotated _axis as its up, billboard style.
 */
using Synergy;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class TransformLookAtCamera : MonoBehaviour
    {
        [SerializeField]
        private Vector3 _axis = Vector3.up;
		[SerializeField]
		private Camera _camera = null;
        [SerializeField]
        private bool _freezePosition;
        [SerializeField]
		private bool _freezeXRotation;
        [SerializeField]
		private bool _freezeYRotation;
        [SerializeField]
		private bool _freezeZRotation;
        [SerializeField]
		private bool _reverseFace;

        private Transform _cameraTransform;
        private Transform _cacheTransform;

		private void Awake()
		{
			if (_camera == null)
            {
                // With no camera assigned, Camera.main is used, and it is read only once here.
                _camera = Camera.main;
            }

			_cacheTransform = transform;
			_cameraTransform = _camera.transform;
		}

        protected void LateUpdate()
        {
			var resultPos = _cacheTransform.position;
			
			// Alter properties
			if (!_freezePosition)
			{
				// The look target is one unit behind the object along the camera's back direction,
				// so the object's forward turns toward the viewer; _reverseFace makes it point
				// away instead.
				resultPos += _cameraTransform.rotation * (_reverseFace ? Vector3.forward : Vector3.back);
			}
				
			// With _axis left at up, the object's up follows the camera's up, so the object rolls
			// along with the view.
			var resultUp = _cameraTransform.rotation * _axis;
			
			_cacheTransform.LookAt(resultPos, resultUp);
        }
    }
}
