/*
 * Keeps the sibling BoxCollider's x/y size and centre matched to the RectTransform's rect, in edit
 * mode too. It recomputes on enable, on editor reset and whenever the rect's dimensions change.
 * Both components are fetched lazily through caching properties. The collider's z size and z
 * centre are left untouched.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    [RequireComponent(typeof(RectTransform), typeof(BoxCollider))]
    [ExecuteInEditMode] // For testing in editor
    public class BoxColliderResize : MonoBehaviour
    {
        private BoxCollider _boxCollider;

        public BoxCollider boxCollider
        {
            get
            {
                if (_boxCollider == null)
                {
                    _boxCollider = GetComponent<BoxCollider>();
                }  
                return _boxCollider;
            }
        }

        private RectTransform _cacheRectTransform;
        public RectTransform cacheRectTransform
        {
            get
            {
                if (_cacheRectTransform == null)
                {
                    _cacheRectTransform = (RectTransform)transform;
                }   
                return _cacheRectTransform;
            }
        }

        private void OnEnable()
        {
            ResizeCollider();
        }

        private void OnRectTransformDimensionsChange()
        {
            ResizeCollider();
        }

        private void Reset()
        {
            ResizeCollider();
        }

        private void ResizeCollider()
        {
            var rect = cacheRectTransform.rect;
            var center = boxCollider.center;
            var size = boxCollider.size;

            size.x = rect.width;
            size.y = rect.height;

            // The rect is in local space relative to the pivot, so the centre is the rect's
            // midpoint. For a 200x100 rect with a centred pivot, x is -100 and y is -50, giving
            // centre (0, 0). With a bottom-left pivot, x and y are 0, giving centre (100, 50).
            center.x = rect.x + rect.width * 0.5f;
            center.y = rect.y + rect.height * 0.5f;

            boxCollider.center = center;
            boxCollider.size = size;
        }
    }
}
