/*
 * Plays an animation path on a GameObject as an offset on top of its current pose: Update advances
 * a time counter, and UpdateAnimatedObject adds only the change in evaluated position and sets
 * rotation relative to a captured base orientation. SetAnimatedObject and SetAnimationData must
 * supply the target and the path before playback. At the path end a looping animation is undone
 * and restarted, while a non-looping one stops and raises AnimationFinishedEvent. During a content
 * save the offset is removed, and playback resumes afterwards.
 */
using System;
using UnityEngine;
using VRMeetingRoom.AnimationSystem.Serialization;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace VRMeetingRoom.AnimationSystem.ContentSystem
{
    public class AnimationPlayer : MonoBehaviour
    {
       public event Action AnimationFinishedEvent;
        

        public bool IsPlaying => _isPlaying;
        public bool AutoPlayEnabled => _autoPlayEnabled;

        /// <summary>
        /// Base local rotation: path offsets are turned by it, path rotations are multiplied onto
        /// it, and ResetAnimation restores it.
        /// </summary>
        private Quaternion _lastAnimationOrientation = Quaternion.identity;

        private GameObject _animatedObject;

        private AnimationPath _animationPath;
        
        private bool _isPlaying;
        private bool _autoPlayEnabled;
        private bool _resetNextFrame;
        private bool _wasPlayingBeforeSave;

        private float _interpolationTime;

        /// <summary>
        /// Path offset currently added to the object. Each frame applies only its change and
        /// ResetAnimation subtracts it, so moves made by other code survive.
        /// </summary>
        private Vector3 _lastEvaluationPosition = Vector3.zero;
        private Quaternion _lastEvaluationRotation = Quaternion.identity;

        private ContentSpaceManager _csManager;

        private void Start()
        {
            _csManager = MonoSingleton<ContentSpaceManager>.Instance;

            if(_autoPlayEnabled)
            {
                Play();
            }

            _csManager.SaveProcessStarted += ResetAnimsBeforeContentSave;

            _csManager.SaveProcessFinished += RerunAnimsAfterContentSave;
        }

        private void OnDestroy()
        {
            _csManager.SaveProcessStarted -= ResetAnimsBeforeContentSave;

            _csManager.SaveProcessFinished -= RerunAnimsAfterContentSave;
        }

        private void Update()
        {
            if(_resetNextFrame)
            {
                // ResetAnimation rewinds to 0 but clears _isPlaying, so it is set again and the
                // pose at time 0 is applied below in this same frame.
                if(_animationPath.IsLooping)
                {
                    ResetAnimation();
                    _isPlaying = true;
                }
                else
                {
                    // A non-looping path stops at its clamped end pose and reports the finish once.
                    _resetNextFrame = false;
                    _isPlaying = false;
                    AnimationFinishedEvent?.Invoke();
                }
            }

            if(!_isPlaying)
            {
                return;
            }

            // The pose is applied before deltaTime is added. Example: with duration 2, a time of
            // 2.01 is clamped to 2, the end pose is shown, and the restart or finish runs next
            // frame.
            if(_interpolationTime > _animationPath.DurationSeconds)
            {
                _interpolationTime = _animationPath.DurationSeconds;

                UpdateAnimatedObject();

                _resetNextFrame = true;
            }
            else
            {
                UpdateAnimatedObject();

                _interpolationTime += Time.deltaTime;
            }
        }

        public void Play()
        {
            // Captures the base orientation when no path offset is applied, so offsets follow the
            // object's current rotation rather than the one at load.
            if(_lastEvaluationPosition == Vector3.zero && _lastEvaluationRotation == Quaternion.identity)
            {
                _lastAnimationOrientation = _animatedObject.transform.localRotation;
            }
            _isPlaying = true;
        }

        public void Pause()
        {
            _isPlaying = false;
        }

        /// <summary>
        /// Returns zero without a path or for a zero duration, which avoids a division by zero; the
        /// result is clamped because time can overshoot. Example: 1.5 of 3 seconds gives 0.5.
        /// </summary>
        public float GetAnimationProgress()
        {
            if(_animationPath == null || _animationPath.DurationSeconds == 0.0f)
            {
                return 0.0f;
            }

            return Mathf.Clamp01(_interpolationTime / _animationPath.DurationSeconds);
        }

        /// <summary>
        /// Applies the pose at once without changing play state. Example: 0.25 of a 4 second path
        /// is time 1; values above 1 become the full duration.
        /// </summary>
        public void SetAnimationProgress(float newProgress)
        {
            _interpolationTime = Mathf.Clamp01(newProgress) * _animationPath.DurationSeconds;

            UpdateAnimatedObject();
        }

        /// <summary>
        /// Subtracts the last offset, turned the same way it was added, and restores the base
        /// orientation; zeroing the stored evaluation makes the next Play capture the rotation
        /// again.
        /// </summary>
        public void ResetAnimation()
        {
            _isPlaying = false;
            _resetNextFrame = false;
            _interpolationTime = 0.0f;

            if(_animatedObject != null)
            {
                if(_lastEvaluationPosition != Vector3.zero)
                {
                    _animatedObject.transform.localPosition -= _lastAnimationOrientation * _lastEvaluationPosition;
                }

                if(_lastEvaluationRotation != Quaternion.identity)
                {
                    _animatedObject.transform.localRotation = _lastAnimationOrientation;
                }
            }

            _lastEvaluationPosition = Vector3.zero;
            _lastEvaluationRotation = Quaternion.identity;
        }

        public void SetAnimatedObject(GameObject animatedObject)
        {
            _animatedObject = animatedObject;
        }

        /// <summary>
        /// Resetting first removes the previous path's offset from the object. Null data clears the
        /// path and turns auto-play off.
        /// </summary>
        public void SetAnimationData(AnimationData animationData)
        {
            ResetAnimation();

            if(animationData != null)
            {
                _animationPath = AnimationPathGenerator.GetAnimationPath(
                            animationData.PositionKeys.ToArray(), animationData.RotationKeys.ToArray(), 
                            animationData.DurationSeconds, animationData.IsSmoothed);
                _animationPath.IsLooping = animationData.IsLooping;
                _animationPath.EasingMode = animationData.EasingMode;

                _autoPlayEnabled = animationData.AutoPlayEnabled;
            }
            else
            {
                _animationPath = null;
                _autoPlayEnabled = false;
            }
            
            if(_autoPlayEnabled && !_isPlaying)
            {
                Play();
            }
        }

        private void UpdateAnimatedObject()
        {
            Vector3 evaluatedPosition = _animationPath.EvaluatePositionTime(_interpolationTime, true);

            _animatedObject.transform.localPosition += 
                _lastAnimationOrientation * (evaluatedPosition - _lastEvaluationPosition);

            _lastEvaluationPosition = evaluatedPosition;

            _lastEvaluationRotation = _animationPath.EvaluateRotationTime(_interpolationTime, true);

            // Rotation is assigned outright, unlike position, so it replaces any rotation other
            // code gave the object.
            _animatedObject.transform.localRotation = _lastAnimationOrientation * _lastEvaluationRotation;
        }

        /// <summary>
        /// Leaves the base pose in place for saving and keeps the playing state for
        /// RerunAnimsAfterContentSave.
        /// </summary>
        private void ResetAnimsBeforeContentSave()
        {
            _wasPlayingBeforeSave = _isPlaying;
            Pause();

            ResetAnimation();
        }

        private void RerunAnimsAfterContentSave()
        {
            if(_wasPlayingBeforeSave && _animationPath != null && _animatedObject != null)
            {
                Play();
            }
        }
    }
}
