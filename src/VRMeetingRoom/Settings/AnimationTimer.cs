/*
 * Hides an animated element a set time after it is released. It has no loop of its own, so the
 * owner must call Update every frame. ShowAnimation sets the animator bool and marks it open.
 * HideAnimation starts a countdown of timeBeforeHide seconds, after which Update clears the bool
 * and invokes onClose.
 */
using System;
using UnityEngine;

namespace VRMeetingRoom.Settings
{
    internal class AnimationTimer
    {
        public bool IsOpen { get; set; }
        
        private readonly Animator _animator;
        private readonly float _timeBeforeHide;
        private readonly string _animationKeyword;
        private readonly Action _onClose;

        private float _cooldownTimer;

        public AnimationTimer(Animator animator, float timeBeforeHide, string animationKeyword, Action onClose = null) {
            _animator = animator;
            _timeBeforeHide = timeBeforeHide;
            _animationKeyword = animationKeyword;
            _onClose = onClose;
        }

        public void Update() {
            // The countdown is paused while open or while the animator's object is inactive.
            if (IsOpen || !_animator.gameObject.activeSelf) {
                return;
            }

            if (_cooldownTimer > 0) {
                // With timeBeforeHide 2 at 60 frames per second, this takes about 120 Updates.
                _cooldownTimer -= Time.deltaTime;
            }
            else {
                _animator.SetBool(_animationKeyword, false);
                _onClose?.Invoke();
            }
        }

        public void ShowAnimation() {
            _animator.SetBool(_animationKeyword, true);
            IsOpen = true;
            ResetTimer();
        }

        public void HideAnimation() {
            IsOpen = false;
            // The bool stays true until Update finishes the countdown.
            ResetTimer();
        }
        
        /// <summary>
        /// Skips the countdown and onClose; the animator is touched only while its object is
        /// active.
        /// </summary>
        public void HideAnimationInstantly() {
            if (_animator.gameObject.activeSelf) {
                _animator.SetBool(_animationKeyword, false);
            }
            
            IsOpen = false;
        }

        public void ResetTimer() {
            _cooldownTimer = _timeBeforeHide;
        }
    }
}
