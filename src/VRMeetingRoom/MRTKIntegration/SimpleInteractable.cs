/*
 * When grabbable, snaps the object's position to the last pointer that pressed on it, every frame
 * from pointer down to pointer up, and leaves its rotation unchanged. UnityEvents mirror the four
 * pointer callbacks.
 */
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using UnityEngine.Events;

namespace VRMeetingRoom.MRTKIntegration
{

    public class SimpleInteractable : MonoBehaviour, IMixedRealityPointerHandler
    {
        [SerializeField] private bool _isGrabbable = true;
        public bool IsGrabbable => _isGrabbable;

        public UnityEvent PointerClicked;
        public UnityEvent PointerDown; public UnityEvent PointerUp; public UnityEvent PointerDragged;

        private bool _isPointerDown = false;
        /// <summary>
        /// Any pointer down replaces the tracked pointer, and any pointer up clears it, even one
        /// from a different pointer.
        /// </summary>
        private IMixedRealityPointer _currentPointer = null;

        private void Update()
        {
            if (!_isPointerDown || _currentPointer == null || !_isGrabbable) return;

            // The pointer's own position is used rather than the hit point, so the object jumps to
            // the pointer when pressed.
            transform.position = _currentPointer.Position;
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
            PointerClicked?.Invoke();
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            _isPointerDown = true;
            _currentPointer = eventData.Pointer;
            PointerDown?.Invoke();
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
            PointerDragged?.Invoke();
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            _isPointerDown = false;
            _currentPointer = null;
            PointerUp?.Invoke();
        }
    }
}
