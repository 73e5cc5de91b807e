using UnityEngine;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// The platform's navigation input (PC camera controller and the like), started by the setup
    /// script and asked to place the user where the lobby wants them.
    /// </summary>
    public abstract class NavigationInputBase : MonoBehaviour
    {
        protected CommonSetupScript _commonSetup;

        public virtual void Init(CommonSetupScript commonSetup)
        {
            _commonSetup = commonSetup;
        }

        public abstract void SetPlayerPlacement(Vector3 footPosition, Vector3 lookDirection);
    }
}
