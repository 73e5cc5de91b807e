/*
 * Sizes the sibling BoxCollider to the RectTransform's rect and fixes its centre at local (0, 0,
 * 10), whatever the rect's pivot. This happens once in Awake and, when _dynamicAdjustment is set,
 * again every frame, in edit mode as well as play mode.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(BoxCollider))]
    [ExecuteInEditMode] // Will run also in editor
    public class AutoAdjustableCollider : MonoBehaviour
    {   
        /// <summary>
        /// Off by default, so later changes to the rect's size are not followed.
        /// </summary>
        [SerializeField]
        private bool _dynamicAdjustment = false;
        
        private BoxCollider _boxCollider;
        private RectTransform _rectTransform;

        private void Awake()
        {
            _boxCollider = GetComponent<BoxCollider>();
            _rectTransform = GetComponent<RectTransform>();
            _boxCollider.center = new Vector3(0f, 0f, 10f);
            _boxCollider.size = _rectTransform.rect.size;
        }

        private void Update()
        {
            if (_dynamicAdjustment == false)
            {
                return;
            }
            _boxCollider.center = new Vector3(0f, 0f, 10f);
            _boxCollider.size = _rectTransform.rect.size;
        }
    }
}
