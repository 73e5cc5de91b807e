/*
 * Represents one keyframe of an animated object as a scene point that follows the object while
 * tracking is on and shows a keyframe menu while a pointer hovers over it. Initialize binds the
 * point to its object and indices and must run before LateUpdate does anything. Focus callbacks
 * from the Mixed Reality Toolkit set the hover state and remember the pointer, and LateUpdate
 * clears it again. The menu buttons only raise events carrying the object and keyframe indices and
 * leave the list changes to the listener.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.UI.BoundsControl;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VRMeetingRoom.AnimationSystem
{
    [RequireComponent(typeof(Collider))]
    public class ObjectAnimationKeyframePoint : MonoBehaviour, IMixedRealityPointerHandler, IMixedRealityFocusChangedHandler, IMixedRealityFocusHandler
    {
        [Header("UI References")]
        [SerializeField]
        private GameObject _keyframeUIObject;
        [SerializeField]
        private GameObject _firstKeyframeButtonPanel;
        [SerializeField]
        private GameObject _midKeyframeButtonPanel;
        [SerializeField]
        private GameObject _lastKeyframeButtonPanel;

        [Header("Manipulation Settings")]
        [SerializeField]
        private float _objectDistanceThreshold = 0.2f;
        [SerializeField]
        private float _objectOverlapDistance = 0.1f;

        /// <summary>
        /// Set in Initialize; Update dereferences it, so tracking must not be enabled before
        /// Initialize.
        /// </summary>
        private GameObject _animationObject;
        private BoundsControl _animationObjectBounds;
        private int _objectIndex;
        /// <summary>
        /// Position of this point in the keyframe arrays; ObjectAnimationData rewrites it through
        /// SetKeyframeIndex when samples are inserted or removed, so events keep naming the right
        /// slot.
        /// </summary>
        private int _keyframeIndex;
        private bool _isInitialized = false;
        private bool _isHovered = false;
        private bool _isTrackingObject = false;
        private KeyframeUIMode _uiMode = KeyframeUIMode.MiddleKeyframe;
        private IMixedRealityPointer _hoveringPointer;

        public event Action<int, int> OnKeyframePointChanged;
        public event Action<int, int, bool> OnKeyframePointAdd;
        public event Action<int, int> OnKeyframePointDelete;
        public event Action<int, int> OnKeyframePointSelected;

        public int ObjectIndex { get { return _objectIndex; } }
        public int KeyframeIndex { get { return _keyframeIndex; } }

        public enum KeyframeUIMode
        {
            FirstKeyframe,
            MiddleKeyframe,
            LastKeyframe
        }

        private void Update()
        {
            if (_isTrackingObject)
            {
                Vector3 oldPosition = transform.position;
                Quaternion oldRotation = transform.rotation;

                // With a BoundsControl the point follows the world-space center of the target
                // bounds, converted from the collider's local center, rather than the object's
                // pivot; rotation follows the object either way.
                Vector3 newPosition = _animationObjectBounds != null
                    ? _animationObjectBounds.TargetBounds.transform.TransformPoint(_animationObjectBounds.TargetBounds.center)
                    : _animationObject.transform.position;
                transform.SetPositionAndRotation(newPosition, _animationObject.transform.rotation);

                // The 0.01 degree tolerance keeps tiny rotation noise from raising a change event
                // every frame; the position test uses Unity's approximate vector equality.
                if (newPosition != oldPosition || Quaternion.Angle(transform.rotation, oldRotation) > 0.01f)
                {
                    OnKeyframePointChanged?.Invoke(_objectIndex, _keyframeIndex);
                }
            }
        }
        private void LateUpdate()
        {
            if (!_isInitialized)
            {
                return;
            }

            if (!_isHovered)
            {
                return;
            }
            GameObject currentPointerTarget = _hoveringPointer.Result.CurrentPointerTarget;
            // Hover ends when the pointer now targets something outside this point's hierarchy, or
            // when the animated object is closer than the overlap distance, 0.1 m by default, so
            // the menu hides while the object sits on its own keyframe.
            if ((currentPointerTarget != null && !currentPointerTarget.transform.IsChildOf(transform)) ||
                (Vector3.Distance(transform.position, _animationObject.transform.position) < _objectOverlapDistance))
            {
                SetIsHovered(false);
                _hoveringPointer = null;
            }
        }

        public void Initialize(int objectIndex, int keyframeIndex, GameObject animationObject)
        {
            _objectIndex = objectIndex;
            _keyframeIndex = keyframeIndex;
            _animationObject = animationObject;
            _animationObjectBounds = _animationObject.GetComponent<BoundsControl>();

            _keyframeUIObject.SetActive(false);
            _isInitialized = true;
        }

        public void SetKeyframeIndex(int newIndex)
        {
            _keyframeIndex = newIndex;
        }

        public void SetKeyframeUIMode(KeyframeUIMode uiMode)
        {
            // Panels switch only when the mode changes; the field starts as MiddleKeyframe, so a
            // first call with that mode leaves the panels as set up in the scene.
            if (uiMode != _uiMode)
            {
                switch (uiMode)
                {
                    case KeyframeUIMode.FirstKeyframe:
                        _midKeyframeButtonPanel.SetActive(false);
                        _lastKeyframeButtonPanel.SetActive(false);
                        _firstKeyframeButtonPanel.SetActive(true);
                        break;
                    case KeyframeUIMode.MiddleKeyframe:
                        _lastKeyframeButtonPanel.SetActive(false);
                        _firstKeyframeButtonPanel.SetActive(false);
                        _midKeyframeButtonPanel.SetActive(true);
                        break;
                    case KeyframeUIMode.LastKeyframe:
                        _midKeyframeButtonPanel.SetActive(false);
                        _firstKeyframeButtonPanel.SetActive(false);
                        _lastKeyframeButtonPanel.SetActive(true);
                        break;
                    default:
                        break;
                }
            }
            _uiMode = uiMode;
        }

        public void AddKeyframeBeforeThis()
        {
            // The bool tells the listener where to insert: false for before this keyframe, true
            // for after.
            OnKeyframePointAdd?.Invoke(_objectIndex, _keyframeIndex, false);
        }

        public void AddKeyframeAfterThis()
        {
            OnKeyframePointAdd?.Invoke(_objectIndex, _keyframeIndex, true);
        }

        public void DeleteKeyframe()
        {
            OnKeyframePointDelete?.Invoke(_objectIndex, _keyframeIndex);
        }

        public void SetTrackingEnabled(bool enabled)
        {
            _isTrackingObject = enabled;
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            // A press only selects the keyframe while it is hovered.
            if (_isHovered)
            {
                OnKeyframePointSelected?.Invoke(_objectIndex, _keyframeIndex);
            }
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        public void OnBeforeFocusChange(FocusEventData eventData)
        {
        }

        public void OnFocusChanged(FocusEventData eventData)
        {            
            // Focus arriving from outside this hierarchy, or from nothing, starts the hover; focus
            // moving between this object and its children changes nothing, and only focus leaving
            // for an outside object or for nothing ends it.
            if(eventData.OldFocusedObject == null || !eventData.OldFocusedObject.transform.IsChildOf(transform))
            {
                SetIsHovered(true);
                _hoveringPointer = eventData.Pointer;
                return;
            }

            if (eventData.NewFocusedObject == null || !eventData.NewFocusedObject.transform.IsChildOf(transform))
            {
                SetIsHovered(false);
                _hoveringPointer = null;
            }
        }

        public void OnFocusEnter(FocusEventData eventData)
        {
            SetIsHovered(true);
            _hoveringPointer = eventData.Pointer;
        }

        public void OnFocusExit(FocusEventData eventData)
        {
            // Moving focus onto a child of this object keeps the hover, so the menu stays open.
            if(eventData.NewFocusedObject == null || !eventData.NewFocusedObject.transform.IsChildOf(transform))
            {
                SetIsHovered(false);
                _hoveringPointer = null;
            }
        }

        private void SetIsHovered(bool isHovered)
        {
            // Every hover change goes through here, so the menu is shown exactly while the point
            // is hovered.
            _keyframeUIObject.SetActive(isHovered);
            _isHovered = isHovered;
        }
    }
}
