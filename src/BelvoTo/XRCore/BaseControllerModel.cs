/*
 * Abstract component storing a visibility flag that the virtual setter writes and the getter
 * returns unchanged.
 */
using UnityEngine;

namespace BelvoTo.XRCore
{
    public abstract class BaseControllerModel : MonoBehaviour
    {
        protected bool _isVisible;

        public virtual void SetRendererVisibility(bool visible)
        {
            _isVisible = visible;
        }

        public bool GetRendererVisibility()
        {
            return _isVisible;
        }
    }
}
