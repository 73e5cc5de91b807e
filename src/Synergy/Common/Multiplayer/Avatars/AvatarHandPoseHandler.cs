/*
 * Plays hand poses on the sibling Animator, which RequireComponent guarantees, and remembers the
 * last requested pose in HandPose. SetPose changes the pose and raises OnHandPoseChanged, while
 * SetPoseWithoutNotify does the same silently. Both record the pose even while the animator is
 * off, and SetActive(true) replays it instantly when the animator comes back on.
 */
using System;
using UnityEngine;

namespace Synergy.Common.Multiplayer.Avatars
{
    [RequireComponent(typeof(Animator))]
    public class AvatarHandPoseHandler : MonoBehaviour
    {
        /// <summary>
        /// GetHash indexes this array by the numeric HandPose value, so its order must follow the
        /// enum; a value past the ten entries throws IndexOutOfRangeException.
        /// </summary>
        private static readonly int[] ANIMATION_HASHES = new[] {
            Animator.StringToHash("Idle"),
            Animator.StringToHash("Point"),
            Animator.StringToHash("PinchSuggest"),
            Animator.StringToHash("Pinch"),
            Animator.StringToHash("GrabSuggest"),
            Animator.StringToHash("Grab"),
            Animator.StringToHash("GrabPen"), 
            Animator.StringToHash("GrabEraser"),
            Animator.StringToHash("GrabLaserPointer"),
            Animator.StringToHash("GrabTablet"),
        };

        public event Action<HandPose> OnHandPoseChanged;
        public HandPose HandPose { get; private set; }
        
        private Animator _animator;

        private void Awake()
        {
            InitAnimatorReference();
        }

        public void SetActive(bool active)
        {
            InitAnimatorReference();
            // Returning early avoids replaying the pose when the enabled state is unchanged.
            if (_animator.enabled == active)
            {
                return;
            }

            _animator.enabled = active;
            if (active)
            {
                SetPose(this.HandPose, true);
            }
        }

        public void SetPose(HandPose handPose, bool instant, bool enableAnimatorIfDisabled = false)
        {
            SetPoseWithoutNotify(handPose, instant, enableAnimatorIfDisabled);
            OnHandPoseChanged?.Invoke(handPose);
        }

        public void SetPoseWithoutNotify(HandPose handPose, bool instant, bool enableAnimatorIfDisabled = false)
        {
            if(_animator.enabled == false && enableAnimatorIfDisabled)
	    {
		_animator.enabled = true;
	    }
	    
	    if (_animator.enabled)
            {
		int animationHash = GetHash(this.HandPose);
            	// The previous pose's trigger is reset so that a still-pending transition to it
            	// cannot fire after the new pose is requested.
            	_animator.ResetTrigger(animationHash);
            	
	    	animationHash = GetHash(handPose);
	    	
           	if (instant)
		{
		   // With instant, the animator jumps straight to the pose state instead of waiting for a
		   // trigger-driven transition.
		   _animator.Play(animationHash);
		}
            	else
		{
		    _animator.SetTrigger(animationHash);
		}
	    }

            this.HandPose = handPose;
        }

        private int GetHash(HandPose handPose)
        {
            int pose = (int)handPose;
            return ANIMATION_HASHES[pose];
        }

		private void InitAnimatorReference()
		{
			if(_animator == null)
			{
				_animator = gameObject.GetComponent<Animator>();
			}
		}
    }
}
