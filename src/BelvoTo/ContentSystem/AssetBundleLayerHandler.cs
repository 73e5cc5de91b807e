using System;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// If we use asset bundles in Synergy, it's kind of undesirable that each object using it must 
    /// specify a layer, etc, when loading, so it is easier to just add this script to the root of the respective object.
    /// </summary>
    [Obsolete("This script is assumed to be obsolete. Do not use, and if an actual use is discovered, remove this message and add description for why it is necessary")]
    public class AssetBundleLayerHandler : MonoBehaviour
    {
        [SerializeField]
        [Tooltip(
            "This is the layer that will be assigned to attached GO (and children if recursive is enabled, will automatically ensure only 1 layer is enabled always")]
        private LayerMask _layer = default;

        [SerializeField]
        [Tooltip("If set to true, this will recursively set layer on all children objects also")]
        private bool _recursive = default;

        private void Awake()
        {
            // A mask of 0 selects no layer, so the object's layer is left unchanged.
            if ((int)_layer == 0)
            {
                return;
            }

            // Log base 2 yields the index of the highest set bit; for a mask of 256 the layer is
            // 8. With several bits set, only the highest counts.
            int mask = (int)Mathf.Log((uint)(int)_layer, 2f);

            if (mask < 0 || mask > 31)
            {
                return;
            }

            if (!_recursive)
            {
                gameObject.layer = mask;
                return;
            }

            SetRecursive(transform, mask);
        }

        private void SetRecursive(Transform parent, int layer)
        {
            parent.gameObject.layer = layer;

            // Recurses through the whole hierarchy; very deep hierarchies deepen the call stack
            // accordingly.
            foreach (Transform child in parent)
            {
                SetRecursive(child, layer);
            }
        }
    }
}
