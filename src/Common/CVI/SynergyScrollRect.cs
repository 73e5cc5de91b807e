/*
 * A ScrollRect that picks movement settings by runtime platform and, where those settings enable
 * fake inertia, replaces native mouse-wheel handling with its own smoothed scrolling. Pointer
 * enter, move and exit handlers record whether and where the pointer is over the rect. Each Update
 * adds the wheel reading to an accumulator while this is the topmost scroll rect under the
 * pointer. Every second FixedUpdate, CalcScroll turns that total into a decaying per-frame amount,
 * which Update passes to OnScroll as a synthetic event. Platform settings are copied into the base
 * ScrollRect properties once, on the first Awake or OnScroll that prepares them.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Common.CVI
{
    public class SynergyScrollRect : ScrollRect, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
    {
        /// <summary>
        /// Set by enter and move and cleared by exit; Update reads the wheel only while this is
        /// true.
        /// </summary>
        bool _isMouseOver;
        private bool _preparedForDevice;

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isMouseOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isMouseOver = false;
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            _isMouseOver = true;
            _pointerPosition = eventData.position;
        }

        /// <summary>
        /// Stays true except during ApplyScroll, so with fake inertia on, OnScroll ignores wheel
        /// events from the EventSystem and only synthetic events move the content.
        /// </summary>
        private bool _swallowMouseWheelScrolls = true;
        
        /// <summary>
        /// The only preset with ApplyFakeInertia set, so only platforms that fall to the default
        /// case use the manual scroll path.
        /// </summary>
        private readonly MovementConstants _pcConstants = new MovementConstants()
        {
            ApplyFakeInertia = true,
            Inertia = false,
            MovementType = MovementType.Clamped,
            Sensitivity = 8f,
            Elasticity = 0.05f,
            DecelerationRate = 0.05f
        };

        private readonly MovementConstants _iOSConstants = new MovementConstants()
        {
            ApplyFakeInertia = false,
            Inertia = true,
            MovementType = MovementType.Clamped,
            Sensitivity = 1 * 1f,
            Elasticity = 0.08f,
            DecelerationRate = 0.05f
        };

        private readonly MovementConstants _macConstants = new MovementConstants()
        {
            ApplyFakeInertia = false,
            Inertia = false,
            MovementType = MovementType.Clamped,
            Sensitivity = 20f,
            Elasticity = 0.05f,
            DecelerationRate = 0.05f
        };

        private readonly MovementConstants _vrConstants = new MovementConstants()
        {
            ApplyFakeInertia = false,
            Inertia = true,
            MovementType = MovementType.Clamped,
            Sensitivity = 8f,
            Elasticity = 0.05f,
            DecelerationRate = 0.01f
        };

        /// <summary>
        /// Chosen once in Awake; Update, OnScroll and PrepareScrollRect all branch on it.
        /// </summary>
        private MovementConstants _currentMovementConstants;
        private const float MouseWheelResponse = 0.5f;
        
        private const int UpdatesToCollect = 2;
        /// <summary>
        /// Per-second decay factor for the momentum: at a 0.02 s step, _lastScroll is multiplied by
        /// 0.0001^0.02, about 0.83.
        /// </summary>
        private const float LastScrollDecay = 0.0001f;
        /// <summary>
        /// Momentum smaller than this in magnitude is set to zero, so the glide stops instead of
        /// shrinking forever.
        /// </summary>
        private const float LastScrollClip = 0.05f;
        /// <summary>
        /// Height scaling in OnScroll uses (height / 1500)^0.5, so a 375-unit rect gets factor 0.5
        /// and a 1500-unit rect gets 1.
        /// </summary>
        private const float NormalScale = 1500;
        private const float ScalePower = 0.5f;
        private Vector2 _pointerPosition;
        private float _accumulatedScroll;
        private float _applyScroll;
        private int _accumCount;
        private float _lastScroll;
        private RectTransform _myRectTransform;

        protected override void Awake()
        {
            _myRectTransform = GetComponent<RectTransform>();
            _currentMovementConstants = GetConstantsForCurrentPlatform();
            // In edit mode outside play, the base properties are left as they are until the first
            // OnScroll prepares them.
            if (!Application.isEditor || Application.isPlaying)
            {
                PrepareScrollRect();
            }
        }

        void Update()
        {
            //native inertia and manual updates conflict in editor
            if (Application.isEditor && !Application.isPlaying)
            {
                return;
            }
            
            // Only the PC preset gets past this check.
            if (!_currentMovementConstants.ApplyFakeInertia)
            {
                return;
            }

            //native inertia and manual updates conflict on android
            if (Application.platform == RuntimePlatform.Android)
            {
                return;
            }

            //cancel all inertia when we do anything with the mouse
            //when client scene interacts with this scroll rect, Select events would cause issues
            if (Mouse.current.leftButton.isPressed)
            {
                _lastScroll = 0;
                _accumulatedScroll = 0;
                return;
            }

            // ApplyScroll below still runs when the pointer is elsewhere, so momentum already
            // gathered keeps moving the content.
            if (_isMouseOver && IsTopmostScrollRect())
            {
                float mouse = ReadMouseScroll();
                _accumulatedScroll += mouse;
            }

            // _applyScroll changes only every second fixed step, so each Update in between applies
            // the same amount again.
            ApplyScroll(_applyScroll);
        }

        void FixedUpdate()
        {
            // Every UpdatesToCollect fixed steps, the wheel input gathered by Update becomes the
            // new per-frame amount and the accumulator is emptied.
            _accumCount++;
            if (_accumCount == UpdatesToCollect)
            {
                _accumCount = 0;
                _applyScroll = CalcScroll(_accumulatedScroll);
                _accumulatedScroll = 0;
            }
        }

        private float ReadMouseScroll()
        {
            return Mouse.current.scroll.ReadValue().y * MouseWheelResponse;
        }

        /// <summary>
        /// Decays the stored momentum, then combines it with new input. With no input, the decayed
        /// momentum is returned. Input in the same direction returns the larger magnitude, e.g.
        /// momentum 3 decays to about 2.5 and input 1 yields 2.5. Input in the opposite direction
        /// clears momentum first, so -1 yields -1. The result becomes the new momentum.
        /// </summary>
        private float CalcScroll(float delta)
        {
            _lastScroll = _lastScroll * Mathf.Pow(LastScrollDecay, Time.deltaTime);
            if (Mathf.Abs(_lastScroll) < LastScrollClip) _lastScroll = 0;
            if (delta != 0)
            {
                if (delta * _lastScroll < 0)
                {
                    _lastScroll = 0;
                }

                delta = Mathf.Sign(delta) * Mathf.Max(Mathf.Abs(_lastScroll), Mathf.Abs(delta));
                _lastScroll = delta;
            }
            else
            {
                delta = _lastScroll;
            }

            return delta;
        }

        private void ApplyScroll(float delta)
        {
            var syntheticData = new PointerEventData(EventSystem.current);
            syntheticData.scrollDelta = new Vector2(0, delta);

            // The flag is lowered only around this call so that OnScroll handles just this
            // synthetic event.
            _swallowMouseWheelScrolls = false;
            OnScroll(syntheticData);
            _swallowMouseWheelScrolls = true;
        }

        /// <summary>
        /// Returns false over an overflowing scrollable TMP input field, so that field gets the
        /// wheel. Otherwise the first raycast hit whose own GameObject has a SynergyScrollRect
        /// decides. If no hit has one, this rect counts as topmost.
        /// </summary>
        private bool IsTopmostScrollRect()
        {
            if (IsPointerOverScrollableTMPInputField())
            {
                return false;
            }

            var eventData = new PointerEventData(EventSystem.current) { position = _pointerPosition };
            var results = new List<RaycastResult>();

            EventSystem.current.RaycastAll(eventData, results);

            foreach (RaycastResult r in results)
            {
                var rect = r.gameObject.GetComponent<SynergyScrollRect>();
                if (rect != null)
                {
                    return rect == this;
                }
            }
            return true;
        }

        /// <summary>
        /// True when any hit object has a TMP_InputField on it or a parent whose text uses
        /// ScrollRect overflow and is currently overflowing.
        /// </summary>
        private bool IsPointerOverScrollableTMPInputField()
        {
            var eventData = new PointerEventData(EventSystem.current) { position = _pointerPosition };
            var results = new List<RaycastResult>();

            EventSystem.current.RaycastAll(eventData, results);

            foreach (RaycastResult r in results)
            {
                var tmpInput = r.gameObject.GetComponentInParent<TMP_InputField>();
                if (tmpInput != null 
                    && tmpInput.textComponent.overflowMode == TextOverflowModes.ScrollRect
                    && tmpInput.textComponent.isTextOverflowing)
                {
                    return true;
                }
            }

            return false;
        }

        public override void OnScroll(PointerEventData data)
        {
            // Called first so that a rect never prepared in Awake still gets the platform settings
            // before scrolling.
            PrepareScrollRect();
            
            if (!_currentMovementConstants.ApplyFakeInertia)
            {
                //don't change anything about scroll rect, let it behave natively
                base.OnScroll(data);
                return;
            }

            if (_swallowMouseWheelScrolls)
            {
                return;
            }

            var delta = 0.0f;
            // Values within Epsilon of zero leave delta at 0, and such events reach the base class
            // without scaling.
            if (data.scrollDelta.y < -Mathf.Epsilon)
                delta = data.scrollDelta.y;
            else if (data.scrollDelta.y > Mathf.Epsilon)
                delta = data.scrollDelta.y;

            // Example: delta 0.5 with sensitivity 8 on a 375-unit rect gives 0.5 * 8 * 0.5 = 2.
            if (delta != 0)
            {
                //scale up to account for sensitivity (should be density-independent)
                data.scrollDelta = new Vector2(0, delta * scrollSensitivity * Mathf.Pow(_myRectTransform.rect.height / NormalScale, ScalePower));
            }

            base.OnScroll(data);
        }

        /// <summary>
        /// Guarded by _preparedForDevice, so later calls never overwrite properties changed after
        /// the first preparation.
        /// </summary>
        private void PrepareScrollRect()
        {
            if (_preparedForDevice)
            {
                return;
            }
            _preparedForDevice = true;
            movementType = _currentMovementConstants.MovementType;
            scrollSensitivity = _currentMovementConstants.Sensitivity;
            inertia = _currentMovementConstants.Inertia;
            elasticity = _currentMovementConstants.Elasticity;
            decelerationRate = _currentMovementConstants.DecelerationRate;
        }

        private MovementConstants GetConstantsForCurrentPlatform()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return _iOSConstants;
                // Android uses the _vrConstants preset.
                case RuntimePlatform.Android:
                    return _vrConstants;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.VisionOS:
                    return _macConstants;
                default:
                    return _pcConstants;
            }
        }

        /// <summary>
        /// Each preset sets every property explicitly, so these defaults apply only to instances
        /// built without them.
        /// </summary>
        private class MovementConstants
        {
            public bool ApplyFakeInertia { get; set; }
            public bool Inertia { get; set; }
            public MovementType MovementType { get; set; } = MovementType.Clamped;
            public float Sensitivity { get; set; } = 8f;
            public float Elasticity { get; set; } = 0.05f;
            public float DecelerationRate { get; set; } = 0.05f;
        }
    }
}
