/*
 * Controls whether one avatar hand and its tablet are shown. A hand flag and a tablet flag are
 * combined in UpdateHandVisibility, which switches the visuals, the pose handler's animator and
 * the tablet object, then keeps the pose in step with the tablet. Each public visibility setter
 * writes its flag and then reruns that update, and OnEnable reruns it as well. Every serialized
 * reference is null-checked before use.
 */
using System;
using UnityEngine;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class AvatarHand : MonoBehaviour
    {
        [SerializeField] private AvatarHandVisuals _avatarHandVisuals;
        [SerializeField] private AvatarHandPoseHandler _avatarHandPoseHandler;
        [SerializeField] private AvatarTablet _avatarTablet;
        /// <summary>
        /// Raised by SetHandVisibility with the new value unless the caller passes ignoreCallback,
        /// and cleared in OnDestroy.
        /// </summary>
        public Action<bool> OnVisibilityChanged;

        public AvatarHandVisuals AvatarHandVisuals => _avatarHandVisuals;
        public bool HandVisible { get; private set; }
        public bool IsLeftHand { get; private set; }
        public AvatarHandPoseHandler AvatarHandPoseHandler => _avatarHandPoseHandler;

        private bool _tabletVisible;
        private void OnEnable()
        {
            UpdateHandVisibility();
        }

        /// <summary>
        /// Only the stored flags change here; nothing is shown or hidden until OnEnable or a setter
        /// runs UpdateHandVisibility.
        /// </summary>
        public void Setup(bool isLeftHand)
        {
            IsLeftHand = isLeftHand;
            HandVisible = true;
        }

        public void SetTabletVisibility(bool visible)
        {
            _tabletVisible = visible;
            UpdateHandVisibility();
        }

        public void SetHandVisibility(bool visible, bool ignoreCallback = false)
        {
            HandVisible = visible;
            UpdateHandVisibility();
            
            if (ignoreCallback == false)
            {
                OnVisibilityChanged?.Invoke(visible);
            }
        }
        
        private void UpdateHandVisibility()
        {
            SetVisualsEnabled(HandVisible);
            _avatarHandPoseHandler?.SetActive(HandVisible);
            // The tablet is active only when both the tablet flag and the hand flag are true.
            _avatarTablet?.gameObject.SetActive(_tabletVisible && HandVisible);
            UpdateTabletHandPose();
        }
        
        private void UpdateTabletHandPose()
        {
            if (_tabletVisible)
            {
                // enableAnimatorIfDisabled lets the grab pose reach an animator that SetActive in
                // UpdateHandVisibility may have just turned off.
                SetHandPose(HandPose.GrabTablet, false, true);
            }
            else if (_tabletVisible == false &&
                GetHandPose() == HandPose.GrabTablet)
            {
                // Only a pose left over from the tablet is reset to Idle; any other pose set
                // elsewhere is kept.
                SetHandPose(HandPose.Idle);
            }
        }
        
        public void SetHandPose(HandPose handPose, bool instant = false, bool enableAnimatorIfDisabled = false)
        {
            _avatarHandPoseHandler?.SetPose(handPose, instant, enableAnimatorIfDisabled);
        }

        public HandPose GetHandPose()
        {
            return _avatarHandPoseHandler != null ? _avatarHandPoseHandler.HandPose : HandPose.Idle;
        }

        private void OnDestroy()
        {
            OnVisibilityChanged = default;
        }

        private void SetVisualsEnabled(bool enabled)
        {
            if (_avatarHandVisuals != null)
            {
                _avatarHandVisuals.SetVisualsEnabled(enabled);
            }
        }

        internal void SetTrackerVisible(bool trackerActive)
        {
            // This affects only the visuals, not the animator or tablet, and shows them only if
            // HandVisible is also true; the next UpdateHandVisibility overrides it.
            SetVisualsEnabled(trackerActive && HandVisible);
        }

        public void SetTabletTransform(Vector3 position, Quaternion rotation)
        {
            if (_avatarTablet != null)
            {
                _avatarTablet.transform.position = position;
                _avatarTablet.transform.rotation = rotation;
            }
        }
    }
}
