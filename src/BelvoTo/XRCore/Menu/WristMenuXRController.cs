/*
 * Attaches a WristMenu to the left and right XR controllers and shows each menu only while its
 * controller is turned into an angle window. Controllers reported by the device manager, at start
 * or when they appear, go through SetController, which creates or reuses a menu, parents it to the
 * controller and poses it. When a controller disappears, its menu is destroyed or parked under a
 * parent object. Every frame, Update reads each controller's world z angle and shows or hides its
 * menu. Static per-hand block flags and a lock-hidden flag, driven by alignment and connection
 * state, can keep menus hidden, and in the editor a key toggles a detached, enlarged menu.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using System;
using UnityEngine;
using BelvoTo.GenericWristMenu;
using BelvoTo.Utilities;

namespace BelvoTo.XRCore.Menu
{
    /// <summary>
    /// Script to control the controller wristmenu if the wristmenu gameobject can be accessed in the scene coockpit
    /// </summary>
    public class WristMenuXRController : MonoBehaviour
    {
        #region Properties

        /// <summary>
        /// Editor-only controls: the key toggles a forced-open menu, which is scaled up by the
        /// factor while open and scaled back down when closed; with a factor of 3 a unit scale
        /// becomes 3 and returns to 1.
        /// </summary>
        [Header("General settings")]
        [SerializeField]
        KeyCode _editorMenuKey = KeyCode.M;
        [SerializeField]
        float _enlargeWristMenuInEditorByFactor = 3f;
        /// <summary>
        /// When false, a hand's menu opens only if the other hand's menu is not active.
        /// </summary>
        [SerializeField]
        private bool _multipleWristMenusCanBeActived = false;
        [SerializeField]
        bool _useCameraRotationForEditorWristMenu = false;
        [SerializeField]
        private bool _useAlternativeRightHandMenu = false;
        /// <summary>
        /// When true, a disappearing controller's menu is destroyed; when false it is kept and
        /// moved under _menuParentObject so it can be reused.
        /// </summary>
        [SerializeField]
        private bool _deleteOnDisappear = true;
        [SerializeField]
        private GameObject _wristMenuPrefab;
        [SerializeField]
        private GameObject _alternativeRightWristMenuPrefab;
        /// <summary>
        /// Scene-assigned menus; when they are set, CreateWristMenu returns them instead of
        /// instantiating a prefab.
        /// </summary>
        [SerializeField]
        private WristMenu _leftMenu;
        [SerializeField]
        private WristMenu _rightMenu;
        [SerializeField]
        private Transform _menuParentObject;

        /// <summary>
        /// Turning a hand off means SetController never creates or positions a menu for that
        /// controller.
        /// </summary>
        [Header("Hands used")]
        [SerializeField]
        private bool _leftHandMenu = true;
        [SerializeField]
        private bool _rightHandMenu = true;

        /// <summary>
        /// Local Euler rotation and local offset of the left menu relative to its controller. The
        /// right menu reuses these values mirrored, or uses the Right values when the layout is
        /// Vertical and _mirrorLeftHand is false.
        /// </summary>
        [Header("Menu Positions")]
        [SerializeField]
        private float _xRot = 130.0f;
        [SerializeField]
        private float _yRot = 270.0f;
        [SerializeField]
        private float _zRot = 0.0f;
        [SerializeField]
        private float _xOffset = -0.06f;
        [SerializeField]
        private float _yOffset = -0.08f;
        [SerializeField]
        private float _zOffset = 0.13f;
        [SerializeField]
        private float _xRotRight = 50.0f;
        [SerializeField]
        private float _yRotRight = 75.0f;
        [SerializeField]
        private float _zRotRight = 100.0f;
        [SerializeField]
        private float _xOffsetRight = -0.019f;
        [SerializeField]
        private float _yOffsetRight = -0.065f;
        [SerializeField]
        private float _zOffsetRight = -0.055f;

        /// <summary>
        /// Exclusive bounds, in degrees, of the controller's world z angle within which the left
        /// menu opens; Update derives the right window from them.
        /// </summary>
        [Header("Open/Close angles")]
        public float MinAngle = 180;
        public float MaxAngle = 270;

        [Header("Mirror")]
        [SerializeField]
        bool _mirrorLeftHand = true;
        [SerializeField]
        private bool _resetWristInEditor = true;

        /// <summary>
        /// Selects how the right menu's pose and its open window are derived from the left values.
        /// </summary>
        [SerializeField]
        private Mirror _mirrorLayout = Mirror.Horizontal;
        public enum Mirror
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Set while the editor key has the menu open. It makes TestAndShowOrHideMenu show menus
        /// whatever the angle, and LockHidden and UnlockLockHidden clear it.
        /// </summary>
        bool _forcedOpen;
        /// <summary>
        /// Last right controller transform passed to SetController, used to restore the right menu
        /// after the editor forced-open view or LockHidden.
        /// </summary>
        private Transform _editorController;

        #endregion

        #region Local Variables

        private Transform _leftHandTransform;
        private Transform _rightHandTransform;
        public GameObject GetLeftWristMenuGameObject => _leftWristMenuGameObject;
        public GameObject GetRightWristMenuGameObject => _rightWristMenuGameObject;

        private GameObject _leftWristMenuGameObject;
        private GameObject _rightWristMenuGameObject;

        WristMenu _leftWristMenu;
        WristMenu _rightWristMenu;
        private BaseXRDeviceManager _xrDeviceManager;
        /// <summary>
        /// Menu the editor key acts on: the left one when it exists, otherwise the right one.
        /// </summary>
        WristMenu EditorMenu
        {
            get
            {
                if (_leftWristMenu != null) return _leftWristMenu;
                return _rightWristMenu;
            }
        }

        /// <summary>
        /// Returns false when there is no instance or no menu for that hand; any type other than
        /// ControllerLeft is looked up as the right hand.
        /// </summary>
        public static bool IsVisible(BaseXRDeviceManager.XRDeviceType handedness)
        {
            var menu = handedness == BaseXRDeviceManager.XRDeviceType.ControllerLeft ? Instance?._leftWristMenu : Instance?._rightWristMenu;
            return menu?.IsActive ?? false;
        }
        public static void BlockHandedness(BaseXRDeviceManager.XRDeviceType handedness)
        {
            SetBlocked(handedness, true);
        }
        public static void UnblockHandedness(BaseXRDeviceManager.XRDeviceType handedness)
        {
            SetBlocked(handedness, false);
        }
        /// <summary>
        /// The flags are static, so blocking can be requested before any controller or instance
        /// exists and outlives the instance; device types other than the two controllers are
        /// ignored.
        /// </summary>
        static void SetBlocked(BaseXRDeviceManager.XRDeviceType handedness, bool blocked)
        {
            if (handedness == BaseXRDeviceManager.XRDeviceType.ControllerLeft)
                _leftBlocked = blocked;
            if (handedness == BaseXRDeviceManager.XRDeviceType.ControllerRight)
                _rightBlocked = blocked;
        }

        /// <summary>
        /// the current instance of WristMenuXRController
        /// </summary>
        static WristMenuXRController Instance;

        /// <summary>
        /// Called when a wrist menus has been created
        /// </summary>
        public Action<WristMenu> OnWristMenuCreated;

        /// <summary>
        /// Called when a wrist menu has been destroyed
        /// </summary>
        public Action<WristMenu> OnWristMenuDestroyed;

        /// <summary>
        /// While set, Update does nothing, so menus hidden by LockHidden stay hidden regardless of
        /// controller angle.
        /// </summary>
        private bool _lockedHidden;

        /// <summary>
        /// bool state if both wristmenus can appear at a time
        /// </summary>
        bool AreMultipleWristMenusAllowed => _multipleWristMenusCanBeActived;

        private static bool _leftBlocked;
        private static bool _rightBlocked;

        #endregion

        #region Initializer methods

        /// <summary>
        /// Method is called when the script instance is being loaded.
        /// </summary>
        private void Awake()
        {
            // Make given instance private instance variable
            Instance = this;
        }

        AnchorAlignmentState _alignmentState;
        SynergyUserState _synergyUserState;

        /// <summary>
        /// Method is called on the first frame update
        /// </summary>
        async void Start()
        {
            // Controllers that are already active are set up before subscribing to later
            // appearances. The method then awaits the alignment state, and only afterwards
            // subscribes EvaluateWristMenuState to alignment and connection changes; until then
            // the lock-hidden flag stays false.
            _xrDeviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;

            UtilizeAvailablePointerDevices();
            SubscribeToDeviceManager();

            _alignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            _synergyUserState = SynergyStateManager.GetSingleton<SynergyUserState>(false);

            SynergyStateManager.Subscribe<WristMenuXRController>(this, EvaluateWristMenuState, _alignmentState.AlignmentState, _synergyUserState.ConnectionState);
        }

        private void OnDestroy()
        {
            // Device events are unhooked before the menus are destroyed so that no appearance
            // callback recreates a menu during teardown.
            UnsubscribeFromDeviceManager();
            SynergyStateManager.ClearAllSubscriptions<WristMenuXRController>(this);
            DestroyMenus();
            Instance = null;
        }

        /// <summary>
        /// Manual alignment is checked first, so a manual alignment request hides the menus but
        /// keeps them even when the user has not joined. Not being joined hides and destroys the
        /// menus; otherwise they are unlocked and Update shows them by angle again.
        /// </summary>
        private void EvaluateWristMenuState()
        {
            var md = _alignmentState.AlignmentState.Value;
            var userState = _synergyUserState.ConnectionState.Value;
            var scenarioReady = userState == SynergyUserState.NetworkState.Joined;
            if (md == AnchorAlignmentState.EAlignmentState.RequestingManual)
            {
                LockHidden();
                return;
            }

            if (!scenarioReady)
            {
                LockHidden();
                DestroyMenus();
                return;
            }

            UnlockLockHidden();
        }


        /// <summary>
        /// Re-runs SetController for every active controller, which recreates menus removed by
        /// DestroyMenus while the hand transforms stayed known.
        /// </summary>
        public void RefreshMenus()
        {
            UtilizeAvailablePointerDevices();
        }

        /// <summary>
        /// Asks the cockpit for the right and left hand devices
        /// </summary>
        void UtilizeAvailablePointerDevices()
        {
            foreach (var device in MonoSingleton<BaseXRDeviceManager>.Instance.ActiveDevices)
            {
                // The headset gets no menu; every other device type goes to SetController, which
                // only creates or positions menus for the two controller types.
                if (device.Key == BaseXRDeviceManager.XRDeviceType.HMD)
                    continue;

                SetController(device.Value, device.Key);
            }
        }

        private void SubscribeToDeviceManager()
        {
            // With no device manager, no appearance or disappearance events are received.
            if (_xrDeviceManager == null) return;
            _xrDeviceManager.DeviceAppeared += OnDeviceAppeared;
            _xrDeviceManager.DeviceDisappeared += OnDeviceDisappeared;
        }

        private void UnsubscribeFromDeviceManager()
        {
            if (_xrDeviceManager == null) return;
            _xrDeviceManager.DeviceAppeared -= OnDeviceAppeared;
            _xrDeviceManager.DeviceDisappeared -= OnDeviceDisappeared;
        }

        /// <summary>
        /// Sets local controller variables
        /// </summary>
        /// <param name="device">the right or left controller gameObject transform</param>
        /// <param name="deviceType">the device type, either left hand or right hand</param>
        void SetController(Transform device, BaseXRDeviceManager.XRDeviceType deviceType)
        {
            if (deviceType == BaseXRDeviceManager.XRDeviceType.ControllerRight)
            {
                _editorController = device;
            }

            // The pose starts from the left-hand values; the right branch below may mirror or
            // replace them.
            float xPointer = _xRot;
            float yPointer = _yRot;
            float zPointer = _zRot;
            float xPlus = _xOffset;
            float yPlus = _yOffset;
            float zPlus = _zOffset;
            GameObject gameObject = null;
            if (deviceType == BaseXRDeviceManager.XRDeviceType.ControllerLeft && _leftHandMenu)
            {
                // A menu is created only once per hand. The hand transform is recorded at
                // creation, and later calls reparent the existing menu to that recorded transform.
                if (_leftWristMenu == null)
                {
                    //Create a WristMenu Object
                    _leftWristMenu = CreateWristMenu(true);
                    _leftWristMenuGameObject = _leftWristMenu.gameObject;
                    _leftHandTransform = device;
                }

                // Parenting with worldPositionStays set to false keeps the menu's local values,
                // which are overwritten further down.
                _leftWristMenuGameObject.transform.SetParent(_leftHandTransform, false);

                gameObject = _leftWristMenuGameObject;
            }

            if (deviceType == BaseXRDeviceManager.XRDeviceType.ControllerRight && _rightHandMenu)
            {
                if (_rightWristMenu == null)
                {
                    //Create a WristMenu Object
                    _rightWristMenu = CreateWristMenu(false);
                    _rightWristMenuGameObject = _rightWristMenu.gameObject;
                    _rightHandTransform = device;
                }

                _rightWristMenuGameObject.transform.SetParent(_rightHandTransform, false);

                gameObject = _rightWristMenuGameObject;

                // Horizontal example with the defaults: the y rotation 270 becomes 90 and the x
                // offset -0.06 becomes 0.06, mirroring the left pose across the hand.
                switch (_mirrorLayout)
                {
                    case Mirror.Horizontal:
                        yPointer -= 180f;
                        xPlus *= -1f;
                        break;

                    case Mirror.Vertical:
                        //If this right hand menu should be mirrored vertically, then it uses the left hand menu vertical setting
                        if (!_mirrorLeftHand)
                        {
                            xPointer = _xRotRight;
                            yPointer = _yRotRight;
                            zPointer = _zRotRight;
                            xPlus = _xOffsetRight;
                            yPlus = _yOffsetRight;
                            zPlus = _zOffsetRight;
                        }
                        break;
                }
            }
            // Stays null when the device is not a controller or its hand is turned off, so nothing
            // is posed.
            if (gameObject != null)
            {

                // if the app is running in the editor and the wrist reset is enabled then reset the wristmenu to off the controller object
                if (UnityEngine.Application.isEditor && _resetWristInEditor)
                {
                    xPointer = 0;
                    yPlus = 0.06f;
                }

                //Set rotational and positional position for the menu
                gameObject.transform.localRotation = Quaternion.Euler(xPointer, yPointer, zPointer);
                gameObject.transform.localPosition = new Vector3(xPlus, yPlus, zPlus);
            }
            // Runs on every call, including for devices that got no menu.
            WristMenu.SetDefaultGroupActive();
        }

        /// <summary>
        /// Create the WristMenu instance
        /// </summary>
        /// <param name="left"></param>
        WristMenu CreateWristMenu(bool left)
        {
            // A scene-assigned menu takes precedence; a prefab is instantiated only when none is
            // set for that hand.
            WristMenu wristMenu = CheckExistingWristMenu(left);
            if (wristMenu == null)
            {
                // The non-short-circuit | evaluates both sides. The left hand, or a right hand
                // without the alternative option, uses the main prefab; only a right hand with the
                // option on uses the alternative prefab.
                if (!_useAlternativeRightHandMenu | left)
                {
                    wristMenu = Instantiate(_wristMenuPrefab).GetComponent<WristMenu>();
                }
                else
                {
                    if (_useAlternativeRightHandMenu)
                    {
                        wristMenu = Instantiate(_alternativeRightWristMenuPrefab).GetComponent<WristMenu>();
                    }
                }
            }
            // The created event fires for reused scene menus as well as new ones, and every menu
            // starts hidden.
            OnWristMenuCreated?.Invoke(wristMenu);
            wristMenu.Hide();
            return wristMenu;
        }

        /// <summary>
        /// Check if the wrist menu has been assigned in the cockpit
        /// </summary>
        WristMenu CheckExistingWristMenu(bool left)
        {

            if (!left)
                return _rightMenu;

            return _leftMenu;
        }

        /// <summary>
        /// Use when the pointer assets comes into existence
        /// </summary>
        private void OnDeviceAppeared(Transform device, BaseXRDeviceManager.XRDeviceType deviceType)
        {
            //get the assets
            SetController(device, deviceType);
        }

        /// <summary>
        /// Use when the pointer assets are lost or destroyed
        /// </summary>
        private void OnDeviceDisappeared(BaseXRDeviceManager.XRDeviceType deviceType)
        {
            //disable the local pointers
            if (_leftHandTransform != null && deviceType == BaseXRDeviceManager.XRDeviceType.ControllerLeft)
            {
                // Reaching here requires a known left transform, so a second disappearance for the
                // same hand is ignored.
                _leftHandTransform = null;

                // With deletion off, the menu is kept as the scene menu and moved to the parent
                // object so it survives without the controller.
                if (_deleteOnDisappear)
                {
                    // With deletion on, a scene-assigned menu that was reused for this hand is
                    // destroyed as well.
                    if (_leftWristMenu != null)
                        DestroyWristMenu(_leftWristMenu);
                }
                else
                {
                    //use cockpit menu
                    if (_leftMenu == null)
                        _leftMenu = _leftWristMenu;
                    if (_leftMenu != null)
                        _leftMenu.transform.SetParent(_menuParentObject);
                }
                // Clearing the reference makes the next appearance go through CreateWristMenu,
                // which returns the kept scene menu when deletion is off.
                _leftWristMenu = null;
            }

            // The right controller is handled the same way as the left one above.
            if (_rightHandTransform != null && deviceType == BaseXRDeviceManager.XRDeviceType.ControllerRight)
            {
                _rightHandTransform = null;

                if (_deleteOnDisappear)
                {
                    if (_rightWristMenu != null)
                        DestroyWristMenu(_rightWristMenu);
                }
                else
                {
                    //use cockpit menu
                    if (_rightMenu == null)
                        _rightMenu = _rightWristMenu;
                    if (_rightMenu != null)
                        _rightMenu.transform.SetParent(_menuParentObject);
                }
                _rightWristMenu = null;
            }

        }

        private void DestroyWristMenu(WristMenu wristMenu)
        {
            // Listeners are notified before Destroy is called for the menu's GameObject.
            OnWristMenuDestroyed?.Invoke(wristMenu);
            Destroy(wristMenu.gameObject);
        }

        /// <summary>
        /// Hand transforms and the GameObject getters are left as they were. Update keeps running,
        /// and RefreshMenus or a new appearance recreates the menus.
        /// </summary>
        public void DestroyMenus()
        {
            if (_leftWristMenu != null)
            {
                DestroyWristMenu(_leftWristMenu);
                _leftWristMenu = null;
            }

            if (_rightWristMenu != null)
            {
                DestroyWristMenu(_rightWristMenu);
                _rightWristMenu = null;
            }
        }

        #endregion

        /// <summary>
        /// Run every frame, used for checking if the pointer camera is within the bounds for the wrist menu to appear
        /// </summary>

        private void Update()
        {
            // Nothing is done when no controller is attached or while locked hidden; this also
            // skips the editor key.
            if ((_leftHandTransform == null && _rightHandTransform == null) || _lockedHidden) return;
            if (Application.isEditor)
            {
                var wristMenuKeyPressed = Input.GetKeyDown(_editorMenuKey);
                if (wristMenuKeyPressed && EditorMenu != null)
                {
                    // Closing undoes the enlargement, hides the menu and reruns SetController for
                    // the stored right controller to restore that menu's parent and pose.
                    if (_forcedOpen)
                    {
                        if (EditorMenu != null)
                            EditorMenu.transform.localScale /= _enlargeWristMenuInEditorByFactor;
                        EditorMenu.Hide();
                        if (_editorController != null)
                            SetController(_editorController, BaseXRDeviceManager.XRDeviceType.ControllerRight);
                        _forcedOpen = false;
                    }
                    else
                    {
                        // Opening shows the menu and detaches it from the controller at its
                        // current world position, so it stays still while the controller moves.
                        WristMenu.SetDefaultGroupActive();
                        EditorMenu.Show();
                        var transform = EditorMenu.transform;
                        var position = transform.position;
                        transform.SetParent(null);
                        transform.position = position;
                        // Uses the head rotation with its z angle reduced by 90 degrees; for
                        // example, a head roll of 10 gives -80.
                        if (_useCameraRotationForEditorWristMenu)
                        {
                            transform.rotation = Quaternion.Euler(_xrDeviceManager.CameraRigHead.rotation.eulerAngles.x,
                            _xrDeviceManager.CameraRigHead.rotation.eulerAngles.y,
                            _xrDeviceManager.CameraRigHead.rotation.eulerAngles.z - 90f);
                        }

                        if (EditorMenu != null)
                            EditorMenu.transform.localScale *= _enlargeWristMenuInEditorByFactor;
                        _forcedOpen = true;
                    }
                }

                // A detached forced-open menu skips the angle test, so it stays shown until the
                // key is pressed again.
                if (EditorMenu == null || EditorMenu.transform.parent == null) return;
            }

            // The right window starts equal to the left one and is then shifted according to the
            // mirror layout.
            var rotationMinRight = MinAngle;
            var rotationMaxRight = MaxAngle;

            // The right wrist's show window is shifted from the left one: Horizontal 180..270
            // becomes 90..180, Vertical is shifted by 205 and wrapped into 0..360, becoming 25..115.
            switch (_mirrorLayout)
            {
                case Mirror.Horizontal:
                    rotationMinRight = MinAngle - 90;
                    rotationMaxRight = MaxAngle - 90;
                    break;

                case Mirror.Vertical:
                    rotationMinRight = Mathf.Repeat(rotationMinRight + 205f, 360f);
                    // The upper bound is the lower bound plus the window width and is not wrapped.
                    // A lower bound of 300 with width 90 gives 390, and since eulerAngles.z lies
                    // in 0..360, the window covers only 300 to 360.
                    rotationMaxRight = rotationMinRight + (MaxAngle - MinAngle);
                    break;
            }

            //Check rotation of local wrist. If in bounds for given interval the menu will appear
            TestAndShowOrHideMenu(_leftBlocked, _leftHandTransform, _leftWristMenu, _rightWristMenu, MinAngle, MaxAngle);
            TestAndShowOrHideMenu(_rightBlocked, _rightHandTransform, _rightWristMenu, _leftWristMenu, rotationMinRight, rotationMaxRight);
        }

        /// <summary>
        /// Shows a menu when the controller's world z angle lies strictly between rotationMin and
        /// rotationMax, and hides it when the angle reaches or passes a bound. With 180..270, an
        /// angle of 200 shows the menu and an angle of exactly 180 hides it.
        /// </summary>
        void TestAndShowOrHideMenu(bool menublocked, Transform handTransform, WristMenu handMenu, WristMenu otherMenu, float rotationMin, float rotationMax)
        {
            if (handMenu == null) return;

            // A blocked hand's menu is hidden every frame while it stays blocked, before any angle
            // test.
            if (menublocked)
            {
                handMenu.Hide();
                return;
            }
            if (handTransform != null)
            {
                var localRotation = handTransform.eulerAngles.z;
                // Forced open overrides the angle, and the !IsActive check keeps an already shown
                // menu from being shown again. When forced open, the else branch is never reached,
                // so an out-of-window angle does not hide the menu.
                if (_forcedOpen || ((localRotation > rotationMin && localRotation < rotationMax) && !handMenu.IsActive))
                {
                    if (AreMultipleWristMenusAllowed)
                    {
                        handMenu.Show();
                        return;
                    }
                    // In single-menu mode a hand waits while the other hand's menu is active.
                    if (otherMenu != null)
                    {
                        if (otherMenu.IsActive)
                            return;
                    }

                    handMenu.Show();
                }
                else if ((localRotation <= rotationMin || localRotation >= rotationMax))
                {
                    if (handMenu.IsActive)
                    {
                        handMenu.Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Hides both menus without destroying them and ends any editor forced-open state; Update
        /// stays inactive until UnlockLockHidden.
        /// </summary>
        public void LockHidden()
        {
            _lockedHidden = true;
            _forcedOpen = false;
            if (_rightWristMenu != null)
            {
                _rightWristMenu.Hide();
            }
            if (_leftWristMenu != null)
            {
                _leftWristMenu.Hide();
            }
            if (_editorController != null)
                SetController(_editorController, BaseXRDeviceManager.XRDeviceType.ControllerRight);
        }

        /// <summary>
        /// Re-enables both canvases but does not show the menus; Update shows them again once a
        /// controller angle enters its window.
        /// </summary>
        public void UnlockLockHidden()
        {
            _lockedHidden = false;
            _forcedOpen = false;
            if (_rightWristMenu != null)
                _rightWristMenu.canvas.enabled = true;
            if (_leftWristMenu != null)
                _leftWristMenu.canvas.enabled = true;
        }

    }
}
