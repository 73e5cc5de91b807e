using System;
using Microsoft.MixedReality.Toolkit.UI.BoundsControl;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// BoundsControl that tells listeners each time a handle gesture has been applied to the
    /// target, between the Started and Stopped events.
    /// </summary>
    public class BoundsControlOverride : BoundsControl
    {
        /// <summary>The new local scale.</summary>
        public event Action<Vector3> OnScalingReady;

        /// <summary>The rotation axis, the pivot and the angle in degrees.</summary>
        public event Action<Vector3, Vector3, float> OnRotationReady;

        /// <summary>The translation applied.</summary>
        public event Action<Vector3> OnTranslationReady;

        private enum Gesture
        {
            None,
            Scale,
            Rotate,
            Translate
        }

        private Gesture _gesture = Gesture.None;
        private Vector3 _lastScale;
        private Vector3 _lastPosition;
        private Quaternion _lastRotation;

        private void Awake()
        {
            ScaleStarted.AddListener(() => StartGesture(Gesture.Scale));
            RotateStarted.AddListener(() => StartGesture(Gesture.Rotate));
            TranslateStarted.AddListener(() => StartGesture(Gesture.Translate));
            ScaleStopped.AddListener(StopGesture);
            RotateStopped.AddListener(StopGesture);
            TranslateStopped.AddListener(StopGesture);
        }

        private void StartGesture(Gesture gesture)
        {
            _gesture = gesture;
            _lastScale = transform.localScale;
            _lastPosition = transform.position;
            _lastRotation = transform.rotation;
        }

        private void StopGesture()
        {
            _gesture = Gesture.None;
        }

        /// <summary>
        /// The handles move the target in Update; once a frame's change has been applied, the
        /// gesture's listeners get it.
        /// </summary>
        private void LateUpdate()
        {
            switch (_gesture)
            {
                case Gesture.Scale when transform.localScale != _lastScale:
                    OnScalingReady?.Invoke(transform.localScale);
                    break;
                case Gesture.Rotate when transform.rotation != _lastRotation:
                    (transform.rotation * Quaternion.Inverse(_lastRotation)).ToAngleAxis(out float angle, out Vector3 axis);
                    // The handles turn the target about its bounds' centre.
                    OnRotationReady?.Invoke(axis, TargetBounds.transform.TransformPoint(TargetBounds.center), angle);
                    break;
                case Gesture.Translate when transform.position != _lastPosition:
                    OnTranslationReady?.Invoke(transform.position - _lastPosition);
                    break;
                default:
                    return;
            }
            StartGesture(_gesture);
        }
    }
}
