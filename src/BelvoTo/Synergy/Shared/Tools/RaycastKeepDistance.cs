/*
 * Each time a TransformPropertiesChanged above it reports a change, and once on enable, casts a
 * ray along _direction in world space and moves this object to _distance short of the hit; a miss
 * leaves it where it is.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class RaycastKeepDistance : MonoBehaviour
    {
        [SerializeField]
        private LayerMask _layerMask = new LayerMask();
        [SerializeField]
        private float _distance = 1f;
        [SerializeField] 
        private Vector3 _direction;
        
        private TransformPropertiesChanged _transformPropertiesChanged;
        private bool _initialized;

        protected virtual void OnEnable()
        {
            if (!_initialized)
            {
                // The lookup runs once; a missing component stays null and is not searched for
                // again.
                _transformPropertiesChanged = gameObject.GetComponentInParent<TransformPropertiesChanged>();
                _initialized = true;
            }

            if(_transformPropertiesChanged != null)
            {
                _transformPropertiesChanged.OnPropertiesChanged += TransformPropertiesChanged_HasChangedEvent;
                TransformPropertiesChanged_HasChangedEvent();
            }
        }

        protected virtual void OnDisable()
        {
            if (_transformPropertiesChanged != null)
            {
                _transformPropertiesChanged.OnPropertiesChanged -= TransformPropertiesChanged_HasChangedEvent;
            }
        }

        protected virtual void OnValidate()
        {
            // Runs in the editor only; the unit length keeps the offset in world units, and a zero
            // vector stays zero.
            _direction.Normalize();
        }

        void TransformPropertiesChanged_HasChangedEvent()
        {
            if (Physics.Raycast(transform.position, _direction, out var hit, float.MaxValue, _layerMask))
            {
                var hitPoint = hit.point;
                // Example: hit at (0,0,5), direction (0,0,1) and distance 1 give (0,0,4).
                transform.position = hitPoint + _direction * (_distance * -1);
            }
        }
    }
}
