using System.Collections.Generic;
using System.Linq;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Input.UnityInput;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelvoTo.XRCore.Emulators
{
    [RequireComponent(typeof(Camera))]
    public class VRPCEmulator : FlyWalkController
    {
#region Constants

        private const string FORWARD_AXIS         = "Vertical";   // set in Input Manager
        private const string SIDEWAYS_AXIS        = "Horizontal"; // set in Input Manager
        private const string UPDOWN_AXIS          = "UpDown";     // set in Input Manager
        private const string MOUSE_X_AXIS         = "Mouse X";    // set in Input Manager
        private const string MOUSE_Y_AXIS         = "Mouse Y";    // set in Input Manager
        private const string MOUSE_WHEEL_AXIS     = "Mouse ScrollWheel";

        // Edge panning constants
        private const float EDGE_PADDING_PERCENTAGE = 0.1f;  // 10% padding
        private const float VERTICAL_MOVEMENT_SPEED = 3f;
        private const float HORIZONTAL_MOVEMENT_SPEED = 3f;
        private const float ACTIVE_CORNER_ACTIVATE_THRESHOLD = 2f;

#endregion

#region Serialized Inspector Variables

        [Header("Pointer Settings")]
        [SerializeField] private GameObject _pointerPrefab = null;
        [SerializeField] private Vector3 _pointerOffset = Vector3.zero;
        [SerializeField] private bool _applyPointerOffset = false;
        [SerializeField] private bool _rotateControllerBasedOnRayCastHit = true;
        public LayerMask raycastMask = ~0;
        public float defaultLookDistance = 50f;
        [SerializeField] private bool _rememberRaycastDistance = true;
        private float _lastRaycastDistance = 1.0f;
        
        private float _pointerDepthOffset = 1.0f;
        public float startPositionAtOffset = 0f;
        [SerializeField] private bool _scrollMovesController = false;
        [SerializeField]
        private bool _edgeDragStrafe = true;

        [Tooltip("Mouse sensitivity")]
        [SerializeField] private float _sensitivity = 0.15f;

        [Tooltip("Touch sensitivity")]
        [SerializeField] private float _touchSensitivity = 0.1f;

        [SerializeField] private float _touchSwipeThresholdPixels = 25f;

        protected Camera _camera;

        private int _activeTouchFingerId = -1;
        private Vector3 _lastMousePosition;
        private bool _touchCameraMovementEnabled;
        private bool _touchHasExceededSwipeThreshold;
        private Vector2 _touchStartPosition;
        private Vector2 _lastTouchPosition;
        private GameObject _viewerObjectHitWhenClicked;
        private GameObject _objectHitWhenClicked;

        private bool _leftMouseButtonCameraMovementEnabled;

        private float _leftActiveEdgePosition;
        private float _rightActiveEdgePosition;
        private float _upperActiveEdgePosition;
        private float _lowerActiveEdgePosition;

        [SerializeField] private bool _lockCursor = false;

#endregion

        private PlatformState _platformState;
        private NavigationInputState _navigationInputState;
        private ObjectInteractionState _objectInteractionState;
        private ToolInteractionState _toolInteractionState;


        protected override void Awake()
        {
            base.Awake();
            // Touches also raise mouse events, so UI and the mouse paths see taps.
            Input.simulateMouseWithTouches = true;
            _camera = this.GetComponent<Camera>();
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);
                if (_platformState.IsPC)
                {
                    // Suppress Dynamic Control devices when in 2D mode. Otherwise touches do not get delivered
                    // to UnityInput. Instead they are treated as Dynamic devices.
                    UnityTouchDeviceManager.SuppressDynamicControllers = true;
                }
            });

            SynergyStateManager.WaitForSingleton<NavigationInputState>(this, () =>
            {
                _navigationInputState = SynergyStateManager.GetSingleton<NavigationInputState>(false);
            });
            SynergyStateManager.WaitForSingleton<ObjectInteractionState>(this, () =>
            {
                _objectInteractionState = SynergyStateManager.GetSingleton<ObjectInteractionState>(false);
            });
            SynergyStateManager.WaitForSingleton<ToolInteractionState>(this, () =>
            {
                _toolInteractionState = SynergyStateManager.GetSingleton<ToolInteractionState>(false);
            });
        }

        private void Update()
        {
            UpdatePointerPose();
        }

        private void LateUpdate()
        {
            // prevent the viewer from rotating or zooming if they're doing a lot of mouse clicks in a short period of time
            if (_navigationInputState != null && _navigationInputState.MovementLock.Value)
            {
                return;
            }

            Vector3 currentMovement;
            float currentSpeed;
            Vector3 currentRotation;

            // Any touch on PC switches to touch input for the frame; otherwise mouse and keys are
            // used. Until the _platformState wait callback has run, mouse and keys are used.
            var usingTouchOnPC = _platformState != null && _platformState.IsPC && Input.touchCount > 0;

            if (usingTouchOnPC)
            {
                (currentMovement, currentSpeed, currentRotation) = GetTouchMovement();
            }
            else
            {
                (currentMovement, currentSpeed, currentRotation) = GetAxisMovement();
            }

            // Rotation is applied before movement, so the movement uses the new heading.
            ApplyRotation(currentRotation);
            ApplyMovement(currentMovement, currentSpeed);
        }

#region Edge Panning Methods

        private void UpdatePointerPose()
        {
            if (_pointerPrefab == null)
            {
                return;
            }

            Vector2 mousePosition = Input.mousePosition;
            Ray ray = _camera.ScreenPointToRay(mousePosition);
            if (_applyPointerOffset)
            {
                _pointerPrefab.transform.localPosition = _pointerOffset;
            }
            else
            {
                _pointerPrefab.transform.position = _camera.transform.position;
            }
            if (_scrollMovesController)
            {
                // The scroll wheel changes depth, held within 1 to 3, and scales only the local z
                // of the pointer.
                _pointerDepthOffset += Input.GetAxis(MOUSE_WHEEL_AXIS);
                // Note the scale multiplies the current local position every frame, so with a
                // fixed depth above 1 the z offset keeps growing.
                _pointerDepthOffset = Mathf.Clamp(_pointerDepthOffset, 1, 3);
                Vector3 pointerCurrentLocalPosition = _pointerPrefab.transform.localPosition;
                pointerCurrentLocalPosition.Scale(new Vector3(1, 1, _pointerDepthOffset));
                _pointerPrefab.transform.localPosition = pointerCurrentLocalPosition;
            }
            // After positioning, the pointer is pushed along the cursor ray by
            // startPositionAtOffset.
            _pointerPrefab.transform.position += ray.direction.normalized * startPositionAtOffset;

            if (_rotateControllerBasedOnRayCastHit)
            {
                if(Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, raycastMask))
                {
                    _pointerPrefab.transform.LookAt(hit.point);

                    if (_rememberRaycastDistance)
                    {
                        _lastRaycastDistance = hit.distance;
                    }
                }
                else
                {
                    // On a miss, the pointer aims at the last hit distance if distances are
                    // remembered, otherwise at defaultLookDistance.
                    if (!_rememberRaycastDistance)
                    {
                        _lastRaycastDistance = defaultLookDistance;
                    }
                    _pointerPrefab.transform.LookAt(ray.origin + ray.direction.normalized * _lastRaycastDistance);                    
                }
            }
        }

        private (Vector3 so_currentMovement, float so_currentSpeed, Vector3 so_currentRotation) GetAxisMovement()
        {
            Vector3 currentRotation = Vector2.zero;
            Vector3 currentMovement; // target for movement
            float currentSpeed = 1f;

            Vector3 mousePosition = Input.mousePosition;

            // Get axis values.
            float axis_Forward = Input.GetAxis(FORWARD_AXIS);
            float axis_Sideways = Input.GetAxis(SIDEWAYS_AXIS);
            float axis_UpDown = Input.GetAxis(UPDOWN_AXIS);
            float axis_MouseX = Input.GetAxis(MOUSE_X_AXIS);
            float axis_MouseY = Input.GetAxis(MOUSE_Y_AXIS);

            if (Input.GetMouseButtonDown(0))
            {
                var (viewerObjectHitWhenClicked, objectHitWhenClicked) = GetHitObject();

                _viewerObjectHitWhenClicked = viewerObjectHitWhenClicked;
                _objectHitWhenClicked = objectHitWhenClicked;

                _leftMouseButtonCameraMovementEnabled = true;

                // A press that starts over UI or a window title does not move the camera for the
                // whole drag, because the flag is only set on the press frame.
                _leftMouseButtonCameraMovementEnabled &= !IsPointerOverUiElementOrWindowTitle();
                // When a tool is grabbed, users should be able to pan objects but rotating around aka
                // Left + Right is disabled.
                _leftMouseButtonCameraMovementEnabled &= _toolInteractionState?.AnyToolGrabbed == null || (_toolInteractionState.AnyToolGrabbed != null && !_toolInteractionState.AnyToolGrabbed.Value);
            }

            // Moving backward flips sideways input so that the A/D keys orbit in the reverse
            // direction. This is skipped while a mouse drag is steering.
            if (axis_Forward < 0 && !IsAnyMouseButtonDown(_leftMouseButtonCameraMovementEnabled))
            {
                axis_Sideways = -axis_Sideways;
            }

            // this is needed for any movement
            float deltaTime = Time.deltaTime;
            
            // if mouse camera movement and joystick input are disabled...
            if (!IsEnabled)
            {
                axis_Forward = 0;
                axis_Sideways = 0;
                axis_UpDown = 0;
            }

            if (AreAllMouseButtonsUp() && _lockCursor)
            {
                // give mouse back
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            else if (IsAnyMouseButtonDown(_leftMouseButtonCameraMovementEnabled))
            {
                // Check if viewer needs normal camera movement while moving objects
                bool needsNormalCameraWhileMovingObject = _objectInteractionState.CallbackHandler.EnableNormalCameraMovementWhenMovingObject(_viewerObjectHitWhenClicked, _objectHitWhenClicked);

                if (IsLeftMouseButtonDown() && !needsNormalCameraWhileMovingObject)
                {
                    
                    // Check if active edges should be used for object moving
                    bool needsActiveEdgesWhileMovingObject = _objectInteractionState.CallbackHandler.EnableActiveEdgesWhenMovingObject(_viewerObjectHitWhenClicked);
                    
                    if (needsActiveEdgesWhileMovingObject)
                    {
                        // Initialize active edge positions when mouse button is first pressed
                        if (Input.GetMouseButtonDown(0))
                        {
                            InitializeActiveEdgePositions(mousePosition);
                        }
                        
                        (currentMovement, currentSpeed, currentRotation) = ApplyActiveEdgePanning(mousePosition, new Vector3(axis_Sideways, axis_UpDown, axis_Forward), currentSpeed, currentRotation);
                        // Only the sideways part of the edge result is kept; the up/down and
                        // forward axes still come from the keys.
                        axis_Sideways = currentMovement.x;
                    }
				    
                    if (IsRightMouseButtonDown())
                    {
                        // The cursor stays unlocked on Mac. Note that this reads
                        // _platformState.IsMac.Value, so it depends on that value being set.
                        if (_platformState == null || !_platformState.IsMac.Value)
                        {
                            // Lock mouse cursor.
                            Cursor.lockState = CursorLockMode.Locked;
                            Cursor.visible = false;
                        }
                        
                        currentRotation = new Vector3(axis_MouseX, axis_MouseY, 0); // target for rotation
                    }
                }
                else if (_lockCursor)
                {
                    // Rotate camera along X and Y axis.
                    
                    if (!IsLeftMouseButtonDown())
                    {
                        // Lock mouse cursor after the first moment was made with left mouse button
                        // while Left + Right click is enabled.
                        // Needed to prevent scrollbar issue when clicking on scrollable contents.
                        if (_platformState == null || !_platformState.IsMac.Value)
                        {
                            // Lock mouse cursor.
                            Cursor.lockState = CursorLockMode.Locked;
                            Cursor.visible = false;
                        }
                    }
                    
                    currentRotation = new Vector3(axis_MouseX, axis_MouseY, 0); // target for rotation
                }
                else
                {
                    // rotate camera along X and Y axis
                    currentRotation = mousePosition - _lastMousePosition;
                }

                // save current mouse position for the next frame
                _lastMousePosition = mousePosition;

                // apply mouse sensitivity
                currentRotation *= _sensitivity;
            }
            else
            {
                // Keeping this in sync while idle prevents a jump on the next drag frame, which
                // would otherwise use a stale position.
                _lastMousePosition = mousePosition; // important for calculating next frame offset properly!

                // With no drag, sideways keys spin the view instead of strafing. The movement x is
                // then cleared below.
                if (!Mathf.Approximately(axis_Sideways, 0))
                {
                    if (axis_Forward < 0) //orbit
                        axis_Sideways *= -1;
                    currentRotation =
                        new Vector2(deltaTime * axis_Sideways * _rotationSpeed,
                            0); // SPIN THAT CAMERA!!!!!! ;) I NEED THIS! do not remove!
                }

                // Sideways movement is dropped so that the keys only rotate here.
                axis_Sideways = 0;
            }
            
            currentMovement = new Vector3(axis_Sideways, axis_UpDown, axis_Forward);
			
            return (currentMovement, currentSpeed, currentRotation);
        }

        private (Vector3 so_currentMovement, float so_currentSpeed, Vector3 so_currentRotation) GetTouchMovement()
        {
            var currentRotation = Vector3.zero;
            var currentMovement = Vector3.zero;
            float currentSpeed  = 1f;

            if (Input.touchCount > 0)
            {
                var touch = GetPrimaryTouch();

                switch (touch.phase)
                {
                    case TouchPhase.Began:
                        _activeTouchFingerId         = touch.fingerId;
                        _touchStartPosition          = touch.position;
                        _lastTouchPosition           = touch.position;
                        _touchHasExceededSwipeThreshold = false;

                        var (viewerObjectHitWhenClicked, objectHitWhenClicked) = GetHitObjectFromScreenPosition(touch.position);

                        _viewerObjectHitWhenClicked = viewerObjectHitWhenClicked;
                        _objectHitWhenClicked = objectHitWhenClicked;

                        bool isClickOverUI = IsPointerOverUiElementOrWindowTitle(touch.position);
                        bool hasToolBeenGrabbed = _toolInteractionState?.AnyToolGrabbed != null && _toolInteractionState.AnyToolGrabbed.Value;

                        _touchCameraMovementEnabled =  true;
                        _touchCameraMovementEnabled &= !isClickOverUI;
                        // When a tool is grabbed, users should be able to pan objects but rotating around aka
                        // 3 fingers swipe is disabled.
                        _touchCameraMovementEnabled &= (_toolInteractionState?.AnyToolGrabbed == null || !hasToolBeenGrabbed);

                        if (_touchCameraMovementEnabled)
                        {
                            InitializeActiveEdgePositions(touch.position);
                        }
                        break;

                    case TouchPhase.Moved:
                    case TouchPhase.Stationary:
                        // Other fingers are ignored. Only the finger that began the gesture
                        // steers.
                        if (_touchCameraMovementEnabled && touch.fingerId == _activeTouchFingerId)
                        {
                            var swipePositionDelta = touch.position - _touchStartPosition;

                            // Rotation waits until the finger has moved 25 pixels from where it
                            // started, so taps do not turn the camera. Once passed, the threshold
                            // stays passed until the touch ends.
                            if (!_touchHasExceededSwipeThreshold &&
                                swipePositionDelta.magnitude >= _touchSwipeThresholdPixels)
                            {
                                _touchHasExceededSwipeThreshold = true;
                            }

                            if (_touchHasExceededSwipeThreshold)
                            {
                                // The delta is taken from the previous frame's position, not from
                                // the start, so rotation does not jump when the threshold is
                                // crossed.
                                var moveDelta         = touch.position - _lastTouchPosition;
                                var touchMovementTarget = touch.position;
                                
                                // Check if viewer needs normal camera movement while moving objects
                                bool needsNormalCameraWhileMovingObject = _objectInteractionState.CallbackHandler.EnableNormalCameraMovementWhenMovingObject(_viewerObjectHitWhenClicked, _objectHitWhenClicked);
                                
                                // Touch inverts the mouse logic here: when normal camera movement
                                // is needed the finger rotates, otherwise only edge panning
                                // applies.
                                if (!needsNormalCameraWhileMovingObject)
                                {
                                    // Check if active edges should be used for object moving
                                    bool needsActiveEdgesWhileMovingObject = _objectInteractionState.CallbackHandler.EnableActiveEdgesWhenMovingObject(_viewerObjectHitWhenClicked);
                                    
                                    if (needsActiveEdgesWhileMovingObject)
                                    {
                                        // Apply active edge panning for touch
                                        (currentMovement, currentSpeed, currentRotation) = ApplyActiveEdgePanning(touchMovementTarget, currentMovement, currentSpeed, currentRotation);
                                    }
                                }
                                else
                                {
                                    currentRotation = new Vector3(moveDelta.x, moveDelta.y, 0) * _touchSensitivity;
                                }
                            }

                            _lastTouchPosition = touch.position;
                        }

                        break;

                    case TouchPhase.Ended:
                    case TouchPhase.Canceled:
                        _activeTouchFingerId         = -1;
                        _touchCameraMovementEnabled     = false;
                        _touchHasExceededSwipeThreshold = false;
                        break;
                }
            }
            else
            {
                _activeTouchFingerId         = -1;
                _touchCameraMovementEnabled     = false;
                _touchHasExceededSwipeThreshold = false;
            }

            return (currentMovement, currentSpeed, currentRotation);
        }

        private Touch GetPrimaryTouch()
        {
            // If we are tracking a specific finger, prefer it unless it's no longer found.
            if (_activeTouchFingerId >= 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var t = Input.GetTouch(i);
                    if (t.fingerId == _activeTouchFingerId)
                        return t;
                }
            }

            // Otherwise, take the first touch.
            return Input.GetTouch(0);
        }

        /// <summary>
        /// Returns the object that should be rotated with a camera,
        /// transition between devices and hit.
        /// </summary>
        private (GameObject so_viewerObject, GameObject so_hitObject) GetHitObject()
        {
            
            // Find the hit world sapce object
            GameObject hitObjectInWorldSpace = GetHitWorldSpaceObject();
            if (hitObjectInWorldSpace == null)
            {
                return (null, null);
            }
            
            // This code will return any world space objects that are not part of a transition
            // so that they can be processed in isolation or not at all.
            // Otherwise, it will return the top most object of a potential transition.
            if(!_objectInteractionState.CallbackHandler.HasHitObject(hitObjectInWorldSpace, out var viewerObject))
            {
                return (null, hitObjectInWorldSpace);
            }

            return (viewerObject, hitObjectInWorldSpace);
        }

        /// <summary>
        /// We want to know if pointer will be over the interactable by checking if the pointer is over any RectTransform based object
        /// Ignore any parent-less RectTransforms because we won't be interacting with that.
        /// </summary>
        private bool IsUiLayer(GameObject hitObject)
        {
            // Layers are looked up by name. A missing layer gives -1, which no object has.
            return hitObject != null && ((hitObject.transform is RectTransform || hitObject.layer == LayerMask.NameToLayer("UI") || hitObject.layer == LayerMask.NameToLayer("VideoRemoteLayer")));
        }

        /// <summary>
        /// True when the pointer (or the given screen position) is over a UI object, or outside
        /// the screen, where a desktop window's title bar is.
        /// </summary>
        private bool IsPointerOverUiElementOrWindowTitle(Vector2? screenPosition = null)
        {
            Vector2 position = screenPosition ?? (Vector2)Input.mousePosition;
            if (position.x < 0 || position.y < 0 || position.x > Screen.width || position.y > Screen.height)
            {
                return true;
            }
            return GetHitScreenSpaceObjects(position).Any(IsUiLayer);
        }

        /// <summary>
        /// Returns all the objects hit from UI System
        /// EventSystem.current.RaycastAll will only handle all UI generated by the canvas system
        /// </summary>
        private List<GameObject> GetHitScreenSpaceObjects(Vector2? screenPosition = null)
        {
            PointerEventData eventData = new PointerEventData(EventSystem.current);
            // When no position is given the current mouse position is used.
            eventData.position = screenPosition ?? Input.mousePosition;
            List<RaycastResult> raycastResults = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, raycastResults);
            return raycastResults.Select(raycastResult => raycastResult.gameObject).ToList();
        }

        /// <summary>
        /// Performs raycast specifically against World Space Objects but ignores screen space (as Camera cannot hit those)
        /// </summary>
        private GameObject GetHitWorldSpaceObject()
        {
            // The world hit comes from the current pointer-down object, not from a fresh raycast.
            // With nothing pressed the result is null.
            GameObject pointerDownObject = _objectInteractionState.PointerDownObject.Value;
            if (pointerDownObject != null)
            {
                // Raycast to find the Extrusion behind the Label in Scene
                // Check Camera position then direction cursor when finding the hit object
                // Want to check if something is behind an object like the pointer down object.
                // Always use the UI Layer for this search because no one will be clicking against the Layer. 
                if (Physics.Raycast(_camera.ScreenPointToRay(Input.mousePosition), out var hit, float.MaxValue, (1 <<
                                    LayerMask.NameToLayer($"UI"))))
                {

                    // If the hit Object is a child of the pointer down object or vice versa then return the pointerDown Object
                    if (hit.collider.transform.IsChildOf(pointerDownObject.transform))
                    {
                        return hit.collider.gameObject;
                    }                    
                }

                return pointerDownObject;
            }

            return null;
        }

        private GameObject GetHitWorldSpaceObjectFromScreenPosition(Vector2 screenPosition)
        {
            var ray = _camera.ScreenPointToRay(screenPosition);
            // Touch has no pointer-down object, so it raycasts with raycastMask and then prefers a
            // UI-layer child of the hit.
            if (Physics.Raycast(ray, out var hit, Mathf.Infinity, raycastMask))
            {
                GameObject hitObject = hit.collider.gameObject;
                // Raycast to find the Extrusion behind the Label in Scene
                // Check Camera position then direction cursor when finding the hit object
                // Want to check if something is behind an object like the pointer down object.
                // Always use the UI Layer for this search because no one will be clicking against the Layer. 
                if (Physics.Raycast(ray, out var uiHit, float.MaxValue,
                        1 << LayerMask.NameToLayer($"UI")))
                {

                    // If the hit Object is a child of the pointer down object or vice versa then return the pointerDown Object
                    if (uiHit.collider.transform.IsChildOf(hitObject.transform))
                    {
                        return uiHit.collider.gameObject;
                    }
                }

                return hitObject;
            }

            return null;
        }

        private (GameObject so_viewerObject, GameObject so_hitObject) GetHitObjectFromScreenPosition(Vector2 screenPosition)
        {
            
            // Find the hit world sapce object
            var hitObjectInWorldSpace = GetHitWorldSpaceObjectFromScreenPosition(screenPosition);
            
            Debug.Log($"[TouchMovement] GetHitObjectFromScreenPosition — ScreenPos={screenPosition}, HitObject={hitObjectInWorldSpace?.name ?? "null"}");
            
            if (hitObjectInWorldSpace == null)
            {
                return (null, null);
            }
            
            // This code will return any world space objects that are not part of a transition
            // so that they can be processed in isolation or not at all.
            // Otherwise, it will return the top most object of a potential transition.
            if(!_objectInteractionState.CallbackHandler.HasHitObject(hitObjectInWorldSpace, out var viewerObject))
            {
                Debug.Log($"[TouchMovement] HasHitObject=false for {hitObjectInWorldSpace.name}, returning (null, {hitObjectInWorldSpace.name})");
                return (null, hitObjectInWorldSpace);
            }

            Debug.Log($"[TouchMovement] HasHitObject=true, viewerObject={viewerObject.name}, hitObject={hitObjectInWorldSpace.name}");
            return (viewerObject, hitObjectInWorldSpace);
        }

        private void InitializeActiveEdgePositions(Vector2 cursorPosition)
        {
            float leftPadding = Screen.width * EDGE_PADDING_PERCENTAGE;
            float topPadding = Screen.height * EDGE_PADDING_PERCENTAGE;
            
            // Edges start at the 10% padding but never closer than 2 pixels beyond the press
            // point. A press inside a padding band therefore does not pan at once; the edge sits
            // just past the cursor.
            _leftActiveEdgePosition = Mathf.Min(leftPadding, cursorPosition.x - ACTIVE_CORNER_ACTIVATE_THRESHOLD);
            // The right bound moves outward the same way. Example: on a 1920-wide screen the pad
            // is 192, so the fixed bound is 1728; a press at x=1800 gives 1802, so no strafe
            // starts until the cursor passes it.
            _rightActiveEdgePosition = Mathf.Max(Screen.width - leftPadding, cursorPosition.x + ACTIVE_CORNER_ACTIVATE_THRESHOLD);
            _upperActiveEdgePosition = Mathf.Min(topPadding, cursorPosition.y - ACTIVE_CORNER_ACTIVATE_THRESHOLD);
            _lowerActiveEdgePosition = Mathf.Max(Screen.height - topPadding, cursorPosition.y + ACTIVE_CORNER_ACTIVATE_THRESHOLD);
        }

        private (Vector3 so_currentMovement, float so_currentSpeed, Vector3 so_currentRotation) ApplyActiveEdgePanning(Vector2 cursorPosition, Vector3 currentMovement, float currentSpeed, Vector3 currentRotation)
        {
            float leftPadding = Screen.width * EDGE_PADDING_PERCENTAGE;
            float topPadding = Screen.height * EDGE_PADDING_PERCENTAGE;
            float left = leftPadding;
            float top = topPadding;
            float right = Screen.width - leftPadding;
            float bottom = Screen.height - topPadding;

            // Update active edge positions dynamically
            _leftActiveEdgePosition = (cursorPosition.x > _leftActiveEdgePosition) ? Mathf.Min(left, cursorPosition.x) : _leftActiveEdgePosition;
            _rightActiveEdgePosition = (cursorPosition.x < _rightActiveEdgePosition) ? Mathf.Max(right, cursorPosition.x) : _rightActiveEdgePosition;
            _upperActiveEdgePosition = (cursorPosition.y > _upperActiveEdgePosition) ? Mathf.Min(top, cursorPosition.y) : _upperActiveEdgePosition;
            _lowerActiveEdgePosition = (cursorPosition.y < _lowerActiveEdgePosition) ? Mathf.Max(bottom, cursorPosition.y) : _lowerActiveEdgePosition;

            // Horizontal edges either strafe or rotate, chosen by _edgeDragStrafe. Vertical edges
            // always rotate.
            if (_edgeDragStrafe)
            {
                // Horizontal movement with speed based on edge distance
                if (cursorPosition.x < _leftActiveEdgePosition)
                {
                    currentMovement.x = -1f;
                    // Speed grows linearly with the distance past the edge, measured in padding
                    // widths, capped at 1. Example: 192-pixel pad, 96 pixels past the edge gives
                    // speed 0.5.
                    currentSpeed = Mathf.Min(1f, (_leftActiveEdgePosition - cursorPosition.x) / leftPadding);
                }

                if (cursorPosition.x > _rightActiveEdgePosition)
                {
                    currentMovement.x = 1;
                    currentSpeed = Mathf.Min(1f, (cursorPosition.x - _rightActiveEdgePosition) / leftPadding);
                }
            }
            else
            {
                // Horizontal rotation (Y-axis like mouse X)
                if (cursorPosition.x < _leftActiveEdgePosition)
                {
                    float rotationMagnitude = Mathf.Min(1f, (_leftActiveEdgePosition - cursorPosition.x) / leftPadding);
                    currentRotation = Vector3.left * HORIZONTAL_MOVEMENT_SPEED * rotationMagnitude;
                }

                if (cursorPosition.x > _rightActiveEdgePosition)
                {
                    float rotationMagnitude = Mathf.Min(1f, (cursorPosition.x - _rightActiveEdgePosition) / leftPadding);
                    currentRotation = Vector3.right * HORIZONTAL_MOVEMENT_SPEED * rotationMagnitude;
                }
            }

            // Vertical rotation (X-axis like mouse Y)
            if (cursorPosition.y < _upperActiveEdgePosition)
            {
                // Screen y grows upward in Unity, so a small y is the bottom of the screen even
                // though the field is named upper.
                float rotationMagnitude = Mathf.Min(1f, (_upperActiveEdgePosition - cursorPosition.y) / topPadding);
                currentRotation = Vector3.down * VERTICAL_MOVEMENT_SPEED * rotationMagnitude;
            }

            if (cursorPosition.y > _lowerActiveEdgePosition)
            {
                float rotationMagnitude = Mathf.Min(1f, (cursorPosition.y - _lowerActiveEdgePosition) / topPadding);
                currentRotation = Vector3.up * VERTICAL_MOVEMENT_SPEED * rotationMagnitude;
            }
            
            return (currentMovement, currentSpeed, currentRotation);
        }

        private bool IsAnyMouseButtonDown(bool enableLeftMouseButtonInteraction)
        {
            // The left button counts only when the press was allowed to move the camera. The right
            // button always counts.
            return (Input.GetMouseButton(0) && enableLeftMouseButtonInteraction) || Input.GetMouseButton(1);
        }

        private bool IsLeftMouseButtonDown()
        {
            return Input.GetMouseButton(0);
        }

        private bool IsRightMouseButtonDown()
        {
            return Input.GetMouseButton(1);
        }

        private bool AreAllMouseButtonsUp()
        {
            // This is true only in the frame where the last held button is released.
            return (Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1)) && !Input.GetMouseButton(0) && !Input.GetMouseButton(1);
        }

#endregion
    }
}
