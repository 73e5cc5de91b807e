/*
 * Sets up a movable wrist menu for the meeting room. Initialize creates the wrist controller from
 * a prefab, subscribes to its menu created and destroyed events, and keeps it hidden; OnRoomReady
 * and OnLeftRoom later show and refresh it or hide it and tear its menus down. Each created menu's
 * laser-pointer grab is sent to OnToolGrabbed, which spawns a laser pointer, while pens and
 * erasers are placed in the spawn overrides. Each spawned tool takes the selected object's pose
 * for pointer input, or else a head-relative fallback point built on first need.
 */
using UnityEngine;
using Synergy.Common.Setup;
using Synergy.SynergyAppState;
using BelvoTo.GenericWristMenu;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.Synergy.Shared.WristMenu;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Menu;

namespace VRMeetingRoom.Settings
{
    /// <summary>
    /// Example implementation of the CommonWristMenu for granting the user on multiple platforms access to wrist menu which is movable
    /// </summary>
    public class PersonalWristMenu : CommonWristMenuSetup
    {
        /// <summary>
        /// Instantiated under this object in Initialize; the prefab must carry a
        /// WristMenuXRController, since its component is used straight away.
        /// </summary>
        [SerializeField] private GameObject _wristMenuControllerPrefab;
        private ReferenceManager _referenceManager = default;
        private WristMenuXRController _wristController;
        private GameObject _fallbackSpawnTransformGameObject;

        public event System.Action OnAnimationToolClickEvent;

        /// <summary>
        /// Raises OnAnimationToolClickEvent for its subscribers, and does nothing when there are
        /// none.
        /// </summary>
        public void OnAnimationToolClick() => OnAnimationToolClickEvent?.Invoke();

        public override void Initialize(CommonSetupScript referenceManager)
        {
            base.Initialize(referenceManager);
            // Initialization continues after the error, so a wrong setup type leaves
            // _referenceManager null.
            _referenceManager = referenceManager as ReferenceManager;
            if (_referenceManager == null)
            {
                Debug.LogError("PersonalWristMenu requires a ReferenceManager for initialization");
            }

            // Gives WorldspacePlacer this class's camera lookup, so world-space placement uses the
            // rig camera from BaseXRDeviceManager.
            WorldspacePlacer.SetGetCameraTransformFunction(GetVRCameraTransform);
            var wristController = Instantiate(_wristMenuControllerPrefab, transform);
            _wristController = wristController.GetComponent<WristMenuXRController>();
            // These handlers are attached before any menu exists, so every menu the controller
            // later creates is wired up in CreateWristMenu.
            _wristController.OnWristMenuCreated += CreateWristMenu;
            _wristController.OnWristMenuDestroyed += DestroyWristMenu;
            // The wrist menu stays hidden until OnRoomReady unlocks it.
            _wristController.LockHidden();
        }

        protected override void CreateWristMenu(WristMenu wristMenu)
        {
            base.CreateWristMenu(wristMenu);
            // Each created menu must have a WristMenuFunctions component; its laser grab is
            // forwarded with the laser resource string.
            wristMenu.GetComponent<WristMenuFunctions>().OnLaserPointerGrabEvent += FunctionsOnLaserPointerGrabEvent;
        }

        private void OnToolGrabbed(WristButton button, UnityEngine.EventSystems.BaseEventData data, string resourceString)
        {
            // Pens are placed in OnSpawnedPen, so nothing is done here for them.
            if (resourceString == _penPrefabResourceString)
            {
            }
            else if (resourceString == _laserPrefabResourceString)
            {
                // A new laser pointer is spawned on each grab and then moved to a pose, because
                // the tool manager's spawn position is not used.
                var laser = ToolManager.StaticReference.SpawnLaserPointer();
                // Pointer input places the tool at the selected object; other input falls back to
                // a point near the head.
                if (data is UnityEngine.EventSystems.PointerEventData pointerData)
                {
                    // The tool copies both position and rotation of the object the pointer
                    // selected, so it appears where the button was grabbed.
                    laser.transform.position = data.selectedObject.transform.position;
                    laser.transform.rotation = data.selectedObject.transform.rotation;
                }
                else
                {
                    SetupFallbackSpawnObject();
                    laser.transform.position = _fallbackSpawnTransformGameObject.transform.position;
                    laser.transform.rotation = _fallbackSpawnTransformGameObject.transform.rotation;
                }
            }
        }   

        protected override void OnRoomReady()
        {
            base.OnRoomReady();
            // Lifts the hidden lock set in Initialize or OnLeftRoom, then rebuilds the menus for
            // the new room.
            _wristController.UnlockLockHidden();
            _wristController.RefreshMenus();
        }

        protected override void OnLeftRoom()
        {
            // Hide before destroying so no menu reappears between leaving and the next room.
            _wristController.LockHidden();
            _wristController.DestroyMenus();
            // The base handler runs last, after this class has hidden and destroyed the menus.
            base.OnLeftRoom();
        }

        private void FunctionsOnLaserPointerGrabEvent(WristButton button, UnityEngine.EventSystems.BaseEventData data)
        {

            // Only laser grabs arrive here, so the laser resource string is passed every time.
            OnToolGrabbed(button, data, _laserPrefabResourceString);
        }

        protected override UnityEngine.Transform GetVRCameraTransform()
        {
            // Read from the device manager singleton on each call, so a replaced rig camera is
            // picked up.
            return MonoSingleton<BaseXRDeviceManager>.Instance.CameraRigCamera.transform; 
        }

        protected override void OnSpawnedPen(UnityEngine.GameObject penObject, WristButton button, UnityEngine.EventSystems.BaseEventData data)
        {
            if (data is UnityEngine.EventSystems.PointerEventData pointerData)
            {
                // Same placement rule as the laser in OnToolGrabbed: selected object pose for
                // pointer input, fallback point otherwise.
                penObject.transform.position = data.selectedObject.transform.position;
                penObject.transform.rotation = data.selectedObject.transform.rotation;
            }
            else
            {
                SetupFallbackSpawnObject();
                penObject.transform.position = _fallbackSpawnTransformGameObject.transform.position;
                penObject.transform.rotation = _fallbackSpawnTransformGameObject.transform.rotation;
            }
        }

        protected override void OnSpawnedEraser(UnityEngine.GameObject eraserObject, WristButton button, UnityEngine.EventSystems.BaseEventData data)
        {
            if (data is UnityEngine.EventSystems.PointerEventData pointerData)
            {
                // Erasers follow the same placement rule as pens and lasers.
                eraserObject.transform.position = data.selectedObject.transform.position;
                eraserObject.transform.rotation = data.selectedObject.transform.rotation;
            }
            else
            {
                SetupFallbackSpawnObject();
                eraserObject.transform.position = _fallbackSpawnTransformGameObject.transform.position;
                eraserObject.transform.rotation = _fallbackSpawnTransformGameObject.transform.rotation;
            }
        }

        private void SetupFallbackSpawnObject()
        {
            // A child of the camera rig head, placed once 0.3 below and 0.3 in front of it.
            if (_fallbackSpawnTransformGameObject != null)
            {
                return;
            }
            _fallbackSpawnTransformGameObject = new GameObject("FallbackSpawnTransform");
            // Passing false keeps the local values rather than the world pose, so the fallback
            // point moves with the head and later tools spawn at its current place.
            _fallbackSpawnTransformGameObject.transform.SetParent(MonoSingleton<BaseXRDeviceManager>.Instance.CameraRigHead.transform, false);
            _fallbackSpawnTransformGameObject.transform.localPosition = new UnityEngine.Vector3(0f, -0.3f, 0.3f);
        }
    }
}
