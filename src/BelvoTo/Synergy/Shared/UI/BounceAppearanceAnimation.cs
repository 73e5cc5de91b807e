/*
 * Plays a pop-in each time the object is enabled, scaling it from half size past full size and
 * back while fading in any CanvasGroup it carries.
 */
using DG.Tweening;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    public class BounceAppearanceAnimation : MonoBehaviour
    {
        private const float AnimationDuration = 0.5f;
        private const float BounceSizeMin = 0.5f;
        private const float BounceSizeMax = 1.5f;
        private CanvasGroup _canvasGroup;

        private void Awake()
        {
            // May be null, in which case only the scale animates.
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        private void OnEnable()
        {
            transform.localScale = Vector3.one * BounceSizeMin;

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0;

                DOTween.To(() => _canvasGroup.alpha, alpha => _canvasGroup.alpha = alpha, 1,
                    AnimationDuration);
            }

            // The two steps split the 0.5 s duration. The first third (about 0.17 s) grows the
            // scale from 0.5 to 1.5, and the last two thirds (about 0.33 s) bring it to 1, ending
            // together with the fade.
            DOTween.Sequence()
                .Append(DOTween.To(() => transform.localScale.x, scale => transform.localScale = Vector3.one * scale,
                        BounceSizeMax, AnimationDuration / 3))
                .SetEase(Ease.OutCubic)
                .Append(DOTween.To(() => transform.localScale.x, scale => transform.localScale = Vector3.one * scale,
                        1, AnimationDuration / 3 * 2))
                .SetEase(Ease.InOutCubic)
                .Play();
        }
    }
}
