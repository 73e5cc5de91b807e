/*
 * Plays a click when the configured hand makes a short pinch that lands on an object. The
 * component registers as a global pointer handler with the input system and records the time of
 * pointer down for its hand. On pointer up, it plays the sound only if the release comes within
 * 0.3 s, the pointer's result has an object, and the sound is not already playing.
 */
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    /// <summary>
    /// Play sound when pinching.
    /// </summary>
    public class MRTKXRHandPinchSoundTrigger : MonoBehaviour, IMixedRealityPointerHandler
    {
        [SerializeField]
        private AudioSource _audioSource;
        [SerializeField]
        private Handedness _handedness;

        private const float PinchMaxDuration = 0.3f;

        /// <summary>
        /// Written only for the matching hand, so each release is timed against that hand's last
        /// press.
        /// </summary>
        private float _pinchStartTime;

        private void Start()
        {
            CoreServices.InputSystem?.RegisterHandler<IMixedRealityPointerHandler>(this);
        }

        private void OnDestroy()
        {
            CoreServices.InputSystem?.UnregisterHandler<IMixedRealityPointerHandler>(this);
        }

        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            if (!IsCorrectHand(eventData.Pointer?.Controller))
            {
                return;
            }

            _pinchStartTime = Time.time;
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
        }

        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            if (!IsCorrectHand(eventData.Pointer?.Controller))
            {
                return;
            }

            if (eventData.Pointer?.Result?.Details.Object == null)
            {
                // Don't play sound for no input.
                return;
            }

            if (Time.time - _pinchStartTime > PinchMaxDuration)
            {
                return;
            }

            if (_audioSource.isPlaying)
            {
                return;
            }

            _audioSource.Play();
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        /// <summary>
        /// A controller that is not an MRTKXRHandController yields null, which never equals a
        /// handedness value, so other devices are ignored.
        /// </summary>
        private bool IsCorrectHand(IMixedRealityController controller)
        {
            return (controller as MRTKXRHandController)?.ControllerHandedness == _handedness;
        }
    }
}
