/*
 * Drives a component's behaviour from a SynergyPermission. Awake initializes the permission and
 * subscribes to its changes, and each change passes through every ExtraPermissionCondition on the
 * same GameObject before OnPermissionGranted or OnPermissionRevoked runs. A condition can request
 * re-evaluation, which reruns the chain with the permission's current state. The generic subclass
 * looks up its managed component on the same GameObject when none was assigned, before the base
 * setup runs.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;


namespace BelvoTo.ContentSystem.PermissionSystem
{
    public abstract class BaseSynergyPermissionBehaviour : MonoBehaviour
    {
        [SerializeField]
        private SynergyPermission _permission;

        protected ExtraPermissionCondition[] _extraConditions;

        public SynergyPermission permission { get => _permission; }

        public bool HasPermission { get => _permission.PermissionEnabled; }

        protected virtual void Awake()
        {
            _extraConditions = GetComponents<ExtraPermissionCondition>();

            foreach (var condition in _extraConditions)
            {
                condition.OnRequestConditionRefresh += RefreshCondition;
            }
            _permission.Initialize();
            _permission.PermissionStateChanged += OnPermissionStateChanged;
        }

        protected virtual void OnDestroy()
        {
            _permission.Teardown();
        }

        /// <summary>
        /// Conditions run in GetComponents order, each receiving the previous result, so a true
        /// state turned false by the first condition reaches the second as false.
        /// </summary>
        void OnPermissionStateChanged(bool state)
        {
            if (_extraConditions != null)
            {
                foreach (var condition in _extraConditions)
                {
                    state = condition.CustomCondition(state);
                }
            }

            if (state) { OnPermissionGranted(); }
            else { OnPermissionRevoked(); }
        }

        public void RefreshCondition() { OnPermissionStateChanged(_permission.PermissionEnabled); }

        protected abstract void OnPermissionGranted();

        protected abstract void OnPermissionRevoked();

    }

    public abstract class BaseSynergyPermissionInteractibleBehaviour<T> : BaseSynergyPermissionBehaviour where T : Component
    {
        [SerializeField]
        protected T ManagedComponent;

        protected override void Awake()
        {
            if (ManagedComponent == null)
            {
                ManagedComponent = GetComponent<T>();
            }
            base.Awake();
        }
    }
}
