/*
 * Each frame, after updates, insets this RectTransform by _padding on all four sides relative to
 * its anchors, and writes the offsets only when they differ.
 */
using UnityEngine;

namespace Modules.ContentSystem.Viewers.Scripts.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class TextViewerUiPaddingSetter : MonoBehaviour
    {
        [SerializeField]
        private float _padding = 50f;

        // Need this because it seems that need to assign a whole new vector to modify its values
        private Vector2 _uniformPadding;
        private RectTransform _thisTransform;
        
        private bool _initialized;
        
        private void Awake()
        {
            Init();
        }

        private void Init()
        {
            _uniformPadding = new Vector2(_padding, _padding);
            _thisTransform = transform as RectTransform;
            // Without a RectTransform the component does nothing, because ApplyPadding returns
            // while it is uninitialized.
            _initialized = _thisTransform != null;
        }

        private void LateUpdate()
        {
            ApplyPadding();
        }

        private void ApplyPadding()
        {
            if (!_initialized)
            {
                return;
            }

            UpdatePaddingVector();
            
            // Example: a padding of 50 means offsetMin (50, 50) and offsetMax (-50, -50); when the
            // offsets already match, the write is skipped.
            if (_thisTransform.offsetMax == -_uniformPadding && _thisTransform.offsetMin == _uniformPadding)
            {
                return;
            }
            
            _thisTransform.offsetMax = -_uniformPadding;
            _thisTransform.offsetMin = _uniformPadding;
        }

        private void UpdatePaddingVector()
        {
            // Checking x alone is enough because both components are always set to _padding
            // together; this picks up changes to the field at runtime.
            if (_uniformPadding.x != _padding)
            {
                _uniformPadding = new Vector2(_padding, _padding);
            }
        }
    }
}
