/*
 * Holds an object on the straight segment between two transforms and reports its place as a
 * fraction from 0 at the start to 1 at the end. Grab switches off the collider, and while grabbed
 * each LateUpdate reads the fraction from wherever the object was moved and snaps it back onto the
 * segment. Release snaps once more, switches the collider back on and clears the grab.
 */
using System;
using UnityEngine;

namespace BelvoTo.XRCore
{
    public class LinearDrive : MonoBehaviour
    {
        [SerializeField] private Transform _startPosition;
        [SerializeField] private Transform _endPosition;
        
        public float LinearMapping { get; private set; }
        
        /// <summary>
        /// Lets other components know the position of the drive changed
        /// </summary>
        public event Action<float> OnLinearMappingUpdated;
        
        /// <summary>
        /// Lets other components know we've started interacting
        /// </summary>
        public event Action OnInteractionStarted;
        
        /// <summary>
        /// Lets other components know we've stopped interacting
        /// </summary>
        public event Action OnInteractionEnded;
        
        private Collider _collider;
        private Vector3 _originalLocalPosition;
        private Quaternion _originalLocalRotation;
        private bool _isGrabbed;
        
        private void Awake()
        {
            _collider = GetComponent<Collider>();
            _originalLocalPosition = transform.localPosition;
            _originalLocalRotation = transform.localRotation;
            // Runs before other components can subscribe, so they should read LinearMapping for
            // the starting value.
            UpdateLinearMapping();
        }

        private void LateUpdate()
        {
            if (_isGrabbed == false)
                return;
            
            UpdateLinearMapping();
            // The fraction is computed before snapping, so a drag off the segment keeps its
            // projected place, clamped to the ends.
            ResetPositionToLine();
        }

        /// <summary>
        /// Reset the transform to our original state
        /// </summary>
        public void ResetToOriginalState()
        {
            transform.localPosition = _originalLocalPosition;
            transform.localRotation = _originalLocalRotation;
            UpdateLinearMapping();
        }

        public void Grab(Transform grabTransform)
        {
            _isGrabbed = true;
            _collider.enabled = false;
            OnInteractionStarted?.Invoke();
        }

        public virtual void Release(Transform grabTransform)
        {
            // Snaps using the last computed fraction, not the object's current position.
            ResetPositionToLine();
            _collider.enabled = true;
            OnInteractionEnded?.Invoke();
            // Cleared only after OnInteractionEnded, so handlers still see the drive as grabbed.
            _isGrabbed = false;
        }

        private void UpdateLinearMapping()
        {
            LinearMapping = Mathf.Clamp01(CalculateLinearMapping(transform.position));
            OnLinearMappingUpdated?.Invoke(LinearMapping);
        }

        private float CalculateLinearMapping(Vector3 point)
        {
            var direction = _endPosition.position - _startPosition.position;
            var length = direction.magnitude;
            direction.Normalize();

            Vector3 displacement = point - _startPosition.position;

            // Projects the point onto the segment's direction and divides by its length. For
            // example, with the start at (0,0,0), the end at (2,0,0) and the point at (1.5,1,0),
            // the result is 1.5 / 2 = 0.75. A point at (3,0,0) gives 1.5, which
            // UpdateLinearMapping clamps to 1.
            return Vector3.Dot(displacement, direction) / length;
        }
        
        private void ResetPositionToLine()
        {
            transform.position = Vector3.Lerp(_startPosition.position, _endPosition.position, LinearMapping);
        }
    }
}
