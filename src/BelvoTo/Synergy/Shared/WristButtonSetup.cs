using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared
{
    /// <summary>
    /// Base class for all metaclasses that can setup
    /// menu items when they are toggled on.
    /// </summary>
    public abstract class WristButtonSetup : MonoBehaviour
    {
        public abstract void Setup();

        /// <summary>
        /// Subscribes by way of Instance in Awake, so the ContentSpaceManager must exist before any
        /// wrist button wakes.
        /// </summary>
        protected virtual void Awake()
        {
            // Need to re-setup when ContentSpaces change
            MonoSingleton<ContentSpaceManager>.Instance.OnContentSpaceActivatedEvent += OnContentSpaceActivated;
        }

        protected virtual void OnDestroy()
        {
            if(MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                // Need to re-setup when ContentSpaces change
                MonoSingleton<ContentSpaceManager>.SafeInstance.OnContentSpaceActivatedEvent -= OnContentSpaceActivated;
            }
        }

        /// <summary>
        /// Every enable re-evaluates visibility, so a Setup that hides its own object only runs
        /// again after something enables it again.
        /// </summary>
        private void OnEnable()
        {
            Setup();
        }

        private void OnContentSpaceActivated()
        {
            Setup();
        }
    }
}
