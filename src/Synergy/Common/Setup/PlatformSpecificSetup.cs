using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Utilities;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// The scene's per-platform settings: which platform this build is, and the objects that only
    /// this platform's setup holds (its keyboard, menus, rig parts).
    /// </summary>
    public class PlatformSpecificSetup : MonoSingleton<PlatformSpecificSetup>
    {
        [SerializeField] private PlatformState.Type _platformType = PlatformState.Type.PC;
        [SerializeField] private PlatformState.SubState _platformSubState = PlatformState.SubState.Virtual;
        [SerializeField] private bool _simulateIphone;
        [SerializeField] private bool _allowLocalAvatarHands = true;
        [SerializeField] private bool _equipmentVisibleOnSelf;
        [SerializeField] private GameObject[] _setupObjects = new GameObject[0];

        public PlatformState.Type PlatformType => _platformType;
        public PlatformState.SubState PlatformSubState => _platformSubState;
        public bool SimulateIphone => _simulateIphone;
        public bool AllowLocalAvatarHands => _allowLocalAvatarHands;
        public bool EquipmentVisibleOnSelf => _equipmentVisibleOnSelf;

        /// <summary>
        /// The first component of type T on this platform's setup objects or their children,
        /// inactive ones included; null when none has one.
        /// </summary>
        public T GetSetupObjectWithComponent<T>() where T : Component
        {
            foreach (GameObject setupObject in _setupObjects)
            {
                T component = setupObject != null ? setupObject.GetComponentInChildren<T>(true) : null;
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }
    }
}
