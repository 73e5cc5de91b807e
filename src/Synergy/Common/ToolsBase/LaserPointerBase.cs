using UnityEngine;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.Utilities;
using BelvoTo.XRCore;

namespace Synergy.Common.ToolsBase
{
    /// <summary>
    /// A laser pointer tool; _sync is the networked pointer while the tool is spawned.
    /// </summary>
    public class LaserPointerBase : ToolWrapperBase
    {
        protected BaseXRDeviceManager _deviceManager;
        protected GameObject _sync;

        protected override void Awake()
        {
            base.Awake();
            _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;
        }

        protected override void OnToolSpawned(GameObject obj)
        {
            base.OnToolSpawned(obj);
            _sync = obj;
        }

        protected override void OnToolDespawned(GameObject obj)
        {
            base.OnToolDespawned(obj);
            _sync = null;
        }
    }
}
