/*
 * Base behaviour for a grabbable tool that rests under a parent, such as a wrist button, until a
 * NetworkedToolWrapper on the same object spawns it. On spawn it detaches to world space and hides
 * the placeholder; on despawn it returns to its remembered local pose and shows the placeholder
 * again. A timed coroutine despawns or destroys the tool after an initial delay and again after
 * each release, and Grab cancels that countdown. Grab and Release also block and unblock the wrist
 * menu for the holding hand and raise static grabbed/released events. Unloading a content space
 * destroys the tool.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using UnityEngine.Events;
using BelvoTo.Utilities;
using BelvoTo.ContentSystem;
using Random = UnityEngine.Random;
using Synergy;
using BelvoTo.GenericWristMenu;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Menu;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class ToolWrapperBase : MonoBehaviour
    {
        /// <summary>
        /// Countdown in seconds started from Start; _releaseDestroyDelayTime is the one restarted
        /// after each Release.
        /// </summary>
        [SerializeField] protected float _initialDestroyDelayTime = 5f;
        [SerializeField] protected float _releaseDestroyDelayTime = 3f;
        /// <summary>
        /// When false, DestroyDelayed does nothing, so the tool is never removed on a timer.
        /// </summary>
        [SerializeField] private bool _destroyAfterTime = true;

        /// <summary>
        /// Shown while the tool is not spawned, hidden while it is.
        /// </summary>
        [SerializeField] private GameObject _placeholderGraphic = default;

        /// <summary>
        /// Pose relative to the original parent, captured in Awake only when a parent exists and
        /// restored on despawn.
        /// </summary>
        protected Vector3 _originalLocalPos = Vector3.zero;
        protected Quaternion _originalLocalRotation = Quaternion.identity;
        protected Vector3 _originalLocalScale = Vector3.one;

        private Coroutine _destroyRoutine;
    
        protected Transform _originalParent;
        private WristButton _originalParentButton;

        /// <summary>
        /// Static, so subscribers hear grabs and releases from every tool instance.
        /// </summary>
        public static event System.Action OnToolGrabbed;
        public static event System.Action OnToolReleased;
        /// <summary>
        /// Raised at the start of OnToolDespawned, before the pose is restored.
        /// </summary>
        protected event System.Action OnToolHasDespawned;

        protected bool _active;
        protected Collider _collider;
        protected NetworkedToolWrapper _toolWrapper;
        /// <summary>
        /// Set by Grab and later used by Release and OnToolDespawned to unblock the same hand.
        /// </summary>
        protected Handedness _handedness;
        protected bool _isGrabbed;

        public virtual void Activate() => _active = true;
        public virtual void Deactivate() => _active = false;

        protected virtual void Awake()
        {
            // The unload handler is attached only if the ContentSpaceManager already exists when
            // this Awake runs.
            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.ContentSpaceUnloaded += ContentSpaceManager_ContentSpaceUnloaded;
            }
            
            // The NetworkedToolWrapper must sit on this same object, because its listeners are
            // added without a null check.
            _toolWrapper = GetComponent<NetworkedToolWrapper>();
            _toolWrapper.AddSpawnEventListener(OnToolSpawned);
            _toolWrapper.AddDespawnEventListener(OnToolDespawned);

            if (_placeholderGraphic != null)
            {
                _placeholderGraphic.SetActive(true);
            }

            _originalParent = transform.parent;
            if (_originalParent != null)
            {
                _originalLocalPos = transform.localPosition;
                _originalLocalRotation = transform.localRotation;
                _originalLocalScale = transform.localScale;
                // When the tool sits under a WristButton, that button is switched to 3D mode while
                // the tool rests there.
                _originalParentButton = GetComponentInParent<WristButton>();
                if (_originalParentButton != null)
                {
                    _originalParentButton.Set3DMode(true);
                }
            }
        }

        protected virtual void OnToolSpawned(GameObject obj)
        {
            if (_originalParent != null)
            {
                // Detach
                transform.SetParent(null, true);
                if (_originalParentButton != null)
                {
                    _originalParentButton.Set3DMode(false);
                    _originalParentButton.Show();
                }
            }
            
            if (_placeholderGraphic != null)
            {
                _placeholderGraphic.SetActive(false);
            }
        }

        protected virtual void OnToolDespawned(GameObject obj)
        {
            OnToolHasDespawned?.Invoke();

            if (_placeholderGraphic != null)
            {
                _placeholderGraphic.SetActive(true);
            }

            if (_originalParent != null)
            {
                // Passing false and then resetting the local values puts the tool back exactly at
                // the captured pose, however far it was moved.
                transform.SetParent(_originalParent, false);
                transform.localPosition = _originalLocalPos;
                transform.localRotation = _originalLocalRotation;
                transform.localScale = _originalLocalScale;
                if (_originalParentButton != null)
                {
                    _originalParentButton.Set3DMode(true);
                }
            }

            // Unblocks the hand in case the tool despawned while still held; a hand of None
            // unblocks nothing.
            if(GetXRDevicetype(_handedness, out BaseXRDeviceManager.XRDeviceType type))
                WristMenuXRController.UnblockHandedness(type);
        }

        protected virtual void OnDestroy()
        {
            // During application quit the cleanup is skipped entirely.
            if (global::Synergy.SynergyAppState.PlatformState.IsQuitting)
            {
                return;
            }
            Debug.Log("ToolWrapperBase OnDestroy");
            if (ContentSpaceManager.SafeInstance != null)
            {
                ContentSpaceManager.SafeInstance.ContentSpaceUnloaded -= ContentSpaceManager_ContentSpaceUnloaded;
            }

            if (_toolWrapper != null)
            {
                _toolWrapper.RemoveSpawnEventListener(OnToolSpawned);
                _toolWrapper.RemoveDespawnEventListener(OnToolDespawned);

                // If the wrapper reports SpawnDelayed, it is told to Despawn before the reference
                // is dropped.
                if (_toolWrapper.SpawnDelayed)
                {
                    _toolWrapper.Despawn();
                }

                _toolWrapper = null;
            }
        }

        protected virtual void Start()
        {
            // Starts the first countdown; the collider is also cached here, after Awake.
            DestroyDelayed(_initialDestroyDelayTime);
            _collider = GetComponent<Collider>();
        }
            

        /// <summary>
        /// Polls Time.time every frame. With a delay of 5 started at time 12, it finishes on the
        /// first frame at or after 17. A SpawnDelayed wrapper is despawned instead of the object
        /// being destroyed.
        /// </summary>
        private System.Collections.IEnumerator DestroyAfterTime(float delayTime)
        {
            var startTime = Time.time;
            var destroyTime = startTime + delayTime;
            while (Time.time < destroyTime)
            {
                yield return null;
            }

            if (_toolWrapper != null && _toolWrapper.SpawnDelayed)
            {
                _toolWrapper.Despawn();
                yield break;
            }

            Destroy(gameObject);
        }

        /// <summary>
        /// Stops any running countdown first, so at most one is active and a new call restarts the
        /// delay from zero.
        /// </summary>
        protected void DestroyDelayed(float delay)
        {
            if (_destroyAfterTime)
            {
                StopDestroyDelayed();
                _destroyRoutine = StartCoroutine(DestroyAfterTime(delay));
            }
        }

        protected void StopDestroyDelayed()
        {
            if (_destroyRoutine != null)
            {
                StopCoroutine(_destroyRoutine);
                _destroyRoutine = null;
            }
        }

        /// <summary>
        /// Any unloaded content space destroys this tool, whichever space it was.
        /// </summary>
        private void ContentSpaceManager_ContentSpaceUnloaded(ContentSpace contentSpace)
        {
            Destroy(gameObject); //it is first level object is destroying somehow
        }

        public virtual void Grab(IMixedRealityPointer pointer)
        {
            StopDestroyDelayed();
            if (_collider != null)
            {
                // While held, the collider is a trigger, so it no longer produces physical
                // collisions.
                _collider.isTrigger = true;
            }
            _isGrabbed = true;

            // Handle XR device blocking
            _handedness = Handedness.None;
            // Without a pointer or controller, the hand stays None, no menu is blocked and
            // OnToolGrabbed is not raised.
            if(pointer != null && pointer.Controller != null)
            {
                _handedness = pointer.Controller.ControllerHandedness;

                if (GetXRDevicetype(_handedness, out BaseXRDeviceManager.XRDeviceType type))
                    WristMenuXRController.BlockHandedness(type);

                OnToolGrabbed?.Invoke();
            }
        }

        public virtual void Release(IMixedRealityPointer pointer)
        {
            // Each release restarts the countdown with the release delay.
            DestroyDelayed(_releaseDestroyDelayTime);
            if (_collider != null)
            {
                _collider.isTrigger = false;
            }

            BaseXRDeviceManager.XRDeviceType type;
            if (GetXRDevicetype(_handedness, out type))
                WristMenuXRController.UnblockHandedness(type);

            _isGrabbed = false;

            // Raised on every Release, even when Grab did not raise OnToolGrabbed.
            OnToolReleased?.Invoke();
        }

        /// <summary>
        /// Maps Left and Right to the matching controller device types. Any other handedness
        /// returns false; the out value is then HMD and callers ignore it.
        /// </summary>
        private bool GetXRDevicetype(Handedness handedness, out BaseXRDeviceManager.XRDeviceType deviceType)
        {
            deviceType = BaseXRDeviceManager.XRDeviceType.HMD;

            if (handedness == Handedness.Left)
            {
                deviceType = BaseXRDeviceManager.XRDeviceType.ControllerLeft;
                return true;
            }

            if (handedness == Handedness.Right)
            {
                deviceType = BaseXRDeviceManager.XRDeviceType.ControllerRight;
                return true;
            }

            return false;
        }
    }
}
