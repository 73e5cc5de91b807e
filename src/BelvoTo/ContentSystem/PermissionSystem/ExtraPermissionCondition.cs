using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    /// <summary>
    /// Subclasses override CustomCondition to change the computed interactable state. They call
    /// RequestConditionRefresh when their inputs change so listeners recompute it.
    /// </summary>
    public class ExtraPermissionCondition : MonoBehaviour
    {
        public event Action OnRequestConditionRefresh;
        
        /// <summary>
        /// Comes from PermissionInteractable
        /// </summary>
        /// <param name="state"> The calculated Interactable State calculated in PermissionInteractable</param>
        /// <returns> a boolean that represents the desired state</returns>
        public virtual bool CustomCondition(bool state)
        {
            //Default : dont alter the state
            return state;
        }

        public void RequestConditionRefresh()
        {
            OnRequestConditionRefresh?.Invoke();
        }
    }
}
