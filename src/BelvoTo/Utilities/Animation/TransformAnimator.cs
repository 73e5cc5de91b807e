/*
 * Animates the local position, rotation and scale of an assigned transform toward target values
 * over AnimationDuration seconds, shaped by AnimationCurve. SetAnimationTarget must be called
 * before either AnimateTo overload. Each overload records the current pose as the start and sets
 * the targets, and Update then advances the animation every frame. An optional callback runs when
 * the animation completes, or earlier when it is stopped or replaced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Utilities.Animation
{
    public class TransformAnimator : MonoBehaviour
    {
        public float AnimationDuration = 0.4f;
        public AnimationCurve AnimationCurve = AnimationCurve.Linear(0, 0, 1, 1);

        /// <summary>
        /// Holds completion callbacks. Each AnimateTo empties it before adding its own callback,
        /// and StopAndReset runs whatever remains.
        /// </summary>
        private readonly Queue<Action> _finishedActionQueue = new Queue<Action>();

        private Transform _animationTransform;

        /// <summary>
        /// Normalized progress. A value of 1 or more means idle, so starting at 1 keeps Update
        /// inactive until AnimateTo sets it to 0.
        /// </summary>
        private float _animationStep = 1;
        private Vector3 _startPosition;
        private Quaternion _startRotation;
        private Vector3 _startScale;
        private Vector3 _targetPosition;
        private Vector3 _targetScale;
        private Quaternion _targetRotation;

        public void SetAnimationTarget(Transform transform)
        {
            _animationTransform = transform;
        }

        private void Update()
        {
            if (_animationStep >= 1f)
            {
                return;
            }

            // Progress advances by this frame's share of the duration. With AnimationDuration 0.4
            // and a 0.02 s frame it rises 0.05 per frame, finishing in about 20 frames.
            _animationStep += Time.deltaTime / AnimationDuration;
            float evaluation = AnimationCurve.Evaluate(_animationStep);

            _animationTransform.localPosition = Vector3.Lerp(_startPosition, _targetPosition, evaluation);
            _animationTransform.localRotation = Quaternion.Lerp(_startRotation, _targetRotation, evaluation);
            _animationTransform.localScale = Vector3.Lerp(_startScale, _targetScale, evaluation);

            // The step usually overshoots 1, so the final values are written exactly rather than
            // left at the last interpolated pose.
            if (_animationStep >= 1f)
            {
                _animationTransform.localPosition = _targetPosition;
                _animationTransform.localRotation = _targetRotation;
                _animationTransform.localScale = _targetScale;

                if (_finishedActionQueue.Count > 0)
                {
                    // The callback is dequeued here rather than run through StopAndReset, so it
                    // runs once and a later StopAndReset does not repeat it.
                    _finishedActionQueue.Dequeue()();    
                }
            }
        }

        public void AnimateTo(Vector3 position, Quaternion rotation, Action onFinishedAction = null)
        {
            if (_animationTransform == null)
            {
                Debug.LogWarning($"{name} failed to animate since no target transform have been set prior to calling AnimateTo");
                return;
            }
            
            // Ends any running animation and fires its pending callback before the new one is
            // queued, so an interrupted animation still reports completion.
            StopAndReset();

            if (onFinishedAction != null)
            {
                _finishedActionQueue.Enqueue(onFinishedAction);
            }

            // When the duration is shorter than a smoothed frame time, the pose is set
            // immediately. The second StopAndReset then runs the new callback right away. Scale is
            // left unchanged in this case.
            if (AnimationDuration < Time.smoothDeltaTime)
            {
                _animationTransform.localPosition = position;
                _animationTransform.localRotation = rotation;
                
                StopAndReset();
            
                return;
            }
        
            RecordPositionAndRotation();

            _targetPosition = position;
            _targetRotation = rotation;
            // Scale is held at its current value so only position and rotation move.
            _targetScale = _animationTransform.localScale;
        
            _animationStep = 0;
        }
        
        public void AnimateTo(Vector3 scale, Action onFinishedAction = null)
        {
            if (_animationTransform == null)
            {
                Debug.LogWarning($"{name} failed to animate since no target transform have been set prior to calling AnimateTo");
                return;
            }
            
            StopAndReset();

            if (onFinishedAction != null)
            {
                _finishedActionQueue.Enqueue(onFinishedAction);
            }

            if (AnimationDuration < Time.smoothDeltaTime)
            {
                _animationTransform.localScale = scale;
                
                StopAndReset();
            
                return;
            }
        
            RecordPositionAndRotation();

            // Position and rotation are held at their current values so only scale moves.
            _targetPosition = _animationTransform.localPosition;
            _targetRotation = _animationTransform.localRotation;
            _targetScale = scale;

            _animationStep = 0;
        }
        
        private void RecordPositionAndRotation()
        {
            _startPosition = _animationTransform.localPosition;
            _startRotation = _animationTransform.localRotation;
            _startScale = _animationTransform.localScale;
        }

        /// <summary>
        /// Ends any animation in place, leaving the transform at its current interpolated pose, and
        /// runs every queued callback.
        /// </summary>
        public void StopAndReset()
        {
            _animationStep = 1;
            
            while(_finishedActionQueue.Count > 0)
            {
                _finishedActionQueue.Dequeue()();
            }
        }
    }
}
