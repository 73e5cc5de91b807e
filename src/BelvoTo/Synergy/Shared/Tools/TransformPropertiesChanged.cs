/*
 * Raises a UnityEvent, and through it a C# action, whenever this transform changes, checked once
 * per LateUpdate through Transform.hasChanged. The component keeps itself disabled when nothing
 * listens.
 */
using UnityEngine;
using UnityEngine.Events;

namespace BelvoTo.Synergy.Shared.Tools
{
    /// <summary>
    /// Similar to BelvoTo.GenericMonoBehaviours.TransformPropertiesChanged but uses actions instead of UnityEvent
    /// </summary>
    public class TransformPropertiesChanged : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _hasChangedEvent = default;

        protected Transform _cacheTransform;

        private System.Action _onPropertiesChanged;

        public event System.Action OnPropertiesChanged
        {
            add
            {
                // Adding or removing a handler re-evaluates enabled, so the first subscriber
                // switches the component on and removing the last one can switch it off.
                _onPropertiesChanged += value;
                RefreshActiveState();
            }
            remove
            {
                _onPropertiesChanged -= value;
                RefreshActiveState();
            }
        }

        protected virtual void Awake()
        {
            _cacheTransform = transform;
            // The lambda reads the field when it is invoked, so handlers added after Awake are
            // still called through the UnityEvent.
            _hasChangedEvent.AddListener(() => _onPropertiesChanged?.Invoke());
        }

        protected virtual void OnEnable()
        {
            RefreshActiveState();
        }

        protected virtual void OnValidate()
        {
            RefreshActiveState();
        }

        private void RefreshActiveState()
        {
            // disable if no event handlers to reduce unnecessary updates
            enabled = _hasChangedEvent.GetPersistentEventCount() > 0 || _onPropertiesChanged != null;
        }
        
        protected virtual void LateUpdate()
        {
            if (_cacheTransform.hasChanged)
            {
                // The flag is cleared so each change is reported once. Any other script that
                // clears hasChanged on this transform will hide changes from this check.
                _cacheTransform.hasChanged = false;
                _hasChangedEvent.Invoke();
            }
        }
    }
}
