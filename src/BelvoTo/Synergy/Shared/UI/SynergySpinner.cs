/*
 * Sets a spinner Animator's Speed parameter to the reciprocal of the configured duration, e.g. 0.5
 * s gives speed 2, whenever the component is enabled or edited, skipping unassigned or inactive
 * animators.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class SynergySpinner : MonoBehaviour
    {
        [SerializeField] Animator _animator;
        [SerializeField] float _durationInSeconds = 1f;
        static readonly int SPEED_PARAMETER = Animator.StringToHash("Speed");

        void OnValidate()
        {
            SetDuration();
        }

        private void OnEnable()
        {
            SetDuration();
        }

        void SetDuration()
        {
            if (_animator == null || !_animator.isActiveAndEnabled)
            {
                return;
            }

            _animator.SetFloat(SPEED_PARAMETER, 1f / _durationInSeconds);
        }
    }
}
