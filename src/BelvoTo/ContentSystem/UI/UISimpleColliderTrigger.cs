/*
 * Raises an action when a trigger collider enters or leaves, only for layers in _allowedLayers.
 */
using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    public class UISimpleColliderTrigger : MonoBehaviour
    {
        public Action OnTriggerEnterAllowedLayer;

        public Action OnTriggerExitAllowedLayer;

        [Header("Detect collisions only on defined layers")]
        [SerializeField] private LayerMask _allowedLayers;

        private void OnTriggerEnter(Collider other)
        {
            // The layer becomes one bit: layer 5 gives 1<<5 = 32, which must be set in the mask.
            if((_allowedLayers & (1 << other.gameObject.layer)) == (1 << other.gameObject.layer))
            {
                OnTriggerEnterAllowedLayer?.Invoke();
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if ((_allowedLayers & (1 << other.gameObject.layer)) == (1 << other.gameObject.layer))
            {
                OnTriggerExitAllowedLayer?.Invoke();
            }
        }
    }
}
