/*
 * Converts between world points on a progress bar and a 0–1 fraction, where the min transform is 0
 * and the max transform is 1. It also turns MRTK pointer clicks and hand touches into fraction
 * events. Touch starts and updates raise ProgressBarTouchEvent. Pointer clicks and finished
 * touches raise ProgressBarClickEvent, so listeners can preview while a finger slides and act when
 * it lifts.
 */
using System;
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    public class ProgressBarTouchReceiver : MonoBehaviour, IMixedRealityTouchHandler, IMixedRealityPointerHandler
    {
        [SerializeField] private Transform _progressBarMinPosition;
        [SerializeField] private Transform _progressBarMaxPosition;
        
        public event Action<float> ProgressBarClickEvent;
        public event Action<float> ProgressBarTouchEvent;

        /// <summary>
        /// Vector3.Project projects the point onto the bar direction as measured from the world
        /// origin, and the result is then measured along min→max and clamped to 0–1.
        /// </summary>
        public float PositionToPercentage(Vector3 position)
        {
            var progressBarDirection = _progressBarMaxPosition.position - _progressBarMinPosition.position;
            var projection = Vector3.Project(position, progressBarDirection);
            return Mathf.Clamp01(InverseLerp(_progressBarMinPosition.position, _progressBarMaxPosition.position, projection));
        }

        public Vector3 PercentageToPosition(float percentage)
        {
            // Vector3.Lerp clamps its fraction, so 1.5 gives the max position and -0.2 gives the
            // min position.
            return Vector3.Lerp(_progressBarMinPosition.position, _progressBarMaxPosition.position, percentage);
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
            HandleClick(eventData.Pointer.Result.Details.Point);
        }
        
        public void OnPointerDown(MixedRealityPointerEventData eventData) { }
        
        public void OnPointerDragged(MixedRealityPointerEventData eventData) { }
        
        public void OnPointerUp(MixedRealityPointerEventData eventData) { }

        public void OnTouchStarted(HandTrackingInputEventData eventData)
        {
            HandleTouch(eventData.InputData);
        }

        public void OnTouchUpdated(HandTrackingInputEventData eventData)
        {
            HandleTouch(eventData.InputData);
        }

        public void OnTouchCompleted(HandTrackingInputEventData eventData)
        {
            HandleClick(eventData.InputData);
        }

        private void HandleClick(Vector3 eventPosition)
        {
            ProgressBarClickEvent?.Invoke(PositionToPercentage(eventPosition));
        }

        private void HandleTouch(Vector3 eventPosition)
        {
            ProgressBarTouchEvent?.Invoke(PositionToPercentage(eventPosition));
        }

        /// <summary>
        /// Scalar position of value along a→b: dot(value−a, ab) / |ab|². For a=(0,0,0), b=(2,0,0)
        /// and value=(1.5,0,0) this gives 3/4 = 0.75. The min and max transforms must not coincide,
        /// or the divisor is zero.
        /// </summary>
        private float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
        {
            var AB = b - a;
            return Mathf.Clamp01(Vector3.Dot(value - a, AB) / Vector3.Dot(AB, AB));
        }
    }
}
