/*
 * Shows nine sprite dots at the user's hand that light up as a rotation or move gesture
 * progresses, with DOTween animating their position, scale and color. Show captures the starting
 * hand pose, gathers the dots onto one spot, and schedules a switch to Rotation mode through
 * CoroutineRunner.RunAfterSeconds with DotHighlightAnimationDuration. After that, callers change
 * modes through SetMode and pass per-frame deltas to UpdateDate, which lights every dot whose
 * threshold lies between zero and the delta. Dot positions and thresholds are computed once in
 * CreateDotGameObjects, so Start must run before Show. Hide does not fade: it clears alpha at once
 * and deactivates the container.
 */
using System.Collections.Generic;
using DG.Tweening;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using BelvoTo.Utilities;

namespace Microsoft.MixedReality.Toolkit.Providers.XRHands
{
    /// <summary>
    /// Visualizes the hand gesture used to rotate or move something.
    /// </summary>
    public class MRTKXRHandMovementVisualizer : MonoBehaviour
    {
        /// <summary>
        /// DetermingGesture is the gathered state set by Show, and Hidden is set by
        /// AnimateDisappearance; only Rotation and Movement drive highlighting in UpdateDate.
        /// </summary>
        public enum Mode
        {
            Hidden,
            DetermingGesture,
            Rotation,
            Movement
        }

        /// <summary>
        /// Holds one dot's scene objects, its three separate tweens and its two layout targets;
        /// each tween is killed before it is replaced, so a new animation never competes with an
        /// old one on the same property.
        /// </summary>
        private class Dot
        {
            public GameObject GameObject;
            public SpriteRenderer SpriteRenderer;

            public bool IsHighlighted;
            private Sequence MoveTween;
            private Sequence _highlightTween;
            private Sequence _colorTween;

            /// <summary>
            /// Angle and LineOffset are highlight thresholds compared against the rotation and move
            /// deltas. They are scaled after the positions are computed, so they differ from the
            /// layout values (see CreateDotGameObjects).
            /// </summary>
            public float Angle;
            public float LineOffset;

            public Vector3 RotationPosition;
            public Vector3 MovePosition;

            public void SetPosition(Vector3 position)
            {
                GameObject.transform.localPosition = position;
            }

            /// <summary>
            /// Tweens localPosition from wherever the dot is now, so a call made mid-flight
            /// redirects smoothly. Killing the old sequence first stops two tweens from writing the
            /// position each frame.
            /// </summary>
            public void MoveToPosition(Vector3 targetPosition)
            {
                MoveTween?.Kill();
                MoveTween = null;

                MoveTween = DOTween.Sequence()
                    .Append(DOTween.To(() => GameObject.transform.localPosition,
                    (position) => GameObject.transform.localPosition = position,
                    targetPosition, DotMoveToPositionDuration))
                    .SetEase(Ease.OutCubic)
                    .Play();
            }

            /// <summary>
            /// Reads IsHighlighted, which the caller sets beforehand, to choose the animation.
            /// Highlighting overshoots to 0.05 in 0.15 s and then settles to 0.04 in 0.15 s, and
            /// its color change waits 0.15 s and runs for 0.15 s so it lands with the settle.
            /// Unhighlighting shrinks to 0.03 and recolors over the full 0.3 s.
            /// </summary>
            public void ToggleHighlight(Color normalColor, Color highlightedColor)
            {
                _highlightTween?.Kill();
                _highlightTween = null;

                if (IsHighlighted)
                {
                    _highlightTween = DOTween.Sequence()
                        .Append(DOTween.To(() =>
                        GameObject.transform.localScale.x, (scale) =>
                        GameObject.transform.localScale = Vector3.one * scale,
                        DotScaleHighlighted + DotScaleBounce, DotHighlightAnimationDuration / 2f))
                        .SetEase(Ease.OutCubic)
                        .Append(DOTween.To(() =>
                        GameObject.transform.localScale.x, (scale) =>
                        GameObject.transform.localScale = Vector3.one * scale,
                        DotScaleHighlighted, DotHighlightAnimationDuration / 2f))
                        .SetEase(Ease.InOutCubic)
                        .Play();
                    SetColor(highlightedColor, DotHighlightAnimationDuration / 2f, DotHighlightAnimationDuration / 2f);
                }
                else
                {
                    _highlightTween = DOTween.Sequence()
                        .Append(DOTween.To(() =>
                        GameObject.transform.localScale.x, (scale) =>
                        GameObject.transform.localScale = Vector3.one * scale,
                        DotScaleNormal, DotHighlightAnimationDuration))
                        .SetEase(Ease.OutCubic)
                        .Play();
                    SetColor(normalColor, DotHighlightAnimationDuration);
                }
            }

            /// <summary>
            /// With neither duration nor delay, the color is set at once; otherwise it lerps from
            /// the color captured at call time, and a missing delay or duration counts as zero. In
            /// both cases any running color tween is killed first, so an instant set also cancels a
            /// fade in progress.
            /// </summary>
            public void SetColor(Color color,
                float? duration = null,
                float? delay = null)
            {
                _colorTween?.Kill();
                _colorTween = null;

                if (!delay.HasValue && !duration.HasValue)
                {
                    SpriteRenderer.color = color;
                    return;
                }

                Color currentColor = SpriteRenderer.color;
                _colorTween = DOTween.Sequence()
                    .AppendInterval(delay ?? 0f)
                    .Append(DOTween.To(() => 0f, t => SpriteRenderer.color = Color.Lerp(currentColor, color, t), 1f, duration ?? 0f))
                    .Play();
            }
        }

        /// <summary>
        /// Sizes are in the dots container's local units; the normal dot scale also serves as the
        /// spacing along the move line.
        /// </summary>
        private const float CircleRadius = 0.085f;
        private const float MoveLineRadius = 0.12f;
        private const float MoveLineXOffset = 0.1f;
        /// <summary>
        /// Doubles the move thresholds after layout, so the hand must travel twice a dot's drawn
        /// offset to light it.
        /// </summary>
        private const float MoveResistanceMultiplier = 2f;

        private const int DotCount = 9;
        private const float DotScaleNormal = 0.03f;
        private const float DotScaleHighlighted = 0.04f;
        private const float DotScaleBounce = 0.01f;
        private const float DotHighlightAnimationDuration = 0.3f;
        private const float DotMoveToPositionDuration = 0.3f;

        [SerializeField]
        private GameObject _dotPrefab;
        [SerializeField]
        private GameObject _dotsContainer;
        [SerializeField]
        private Color _dotsNormalColor = Color.white;
        [SerializeField]
        private Color _dotsHighlightedColor = Color.yellow;
        [SerializeField]
        private AudioSource _clickAudioSource;

        private readonly List<Dot> _dots = new List<Dot>();

        /// <summary>
        /// Captured by Show and used as the fixed anchor while in Movement mode.
        /// </summary>
        private MixedRealityPose _startHandPose = MixedRealityPose.ZeroIdentity;

        public Mode CurrentMode { get; private set; }

        /// <summary>
        /// Dots are created while the container is inactive; CreateDotGameObjects returns early
        /// when dots already exist, so a repeat call cannot duplicate them.
        /// </summary>
        private void Start()
        {
            _dotsContainer.SetActive(false);

            CreateDotGameObjects();
        }

        private void OnDestroy()
        {
            Hide();
        }

        /// <summary>
        /// CurrentMode is set before AnimateAppearance, so the gathering target is dot 0's rotation
        /// position even if the previous mode was Movement; the delayed SetMode(Rotation) then
        /// spreads the dots around the circle.
        /// </summary>
        public void Show(MRTKXRHandController controller)
        {
            CurrentMode = Mode.DetermingGesture;
            _startHandPose = new MixedRealityPose(controller.StabilizedPose.Position, controller.StabilizedPose.Rotation);

            AnimateAppearance();

            StartCoroutine(CoroutineRunner.RunAfterSeconds(() =>
            {
                SetMode(Mode.Rotation, controller);
            }, DotHighlightAnimationDuration));
        }

        public void Hide()
        {
            AnimateDisappearance();
        }

        /// <summary>
        /// Returns early for the current mode, so repeat calls don't restart animations.
        /// CurrentMode changes only at the end, which lets AnimateAppearance(false) gather the dots
        /// onto dot 0's position for the mode being left. Every other mode, Hidden included,
        /// spreads the dots to their Movement or Rotation targets and restores each dot's color
        /// over 0.3 s.
        /// </summary>
        public void SetMode(Mode mode, MRTKXRHandController controller)
        {
            if (mode == CurrentMode)
            {
                return;
            }

            if (mode == Mode.Movement)
            {
                // Look in the direction of the hand before moving to it.
                transform.LookAt(
                    (controller.RawPose.Position - controller.RawPose.Forward).WithY(transform.position.y)
                    , Vector3.up);
            }

            if (mode == Mode.DetermingGesture)
            {
                AnimateAppearance(false);
            }
            else
            {
                foreach (Dot dot in _dots)
                {
                    dot.MoveToPosition(mode == Mode.Movement ? dot.MovePosition : dot.RotationPosition);
                    dot.SetColor(dot.IsHighlighted ? _dotsHighlightedColor : _dotsNormalColor, DotHighlightAnimationDuration);
                }
            }

            CurrentMode = mode;
        }

        /// <summary>
        /// Outside Movement, the visualizer follows the stabilized hand and turns toward the main
        /// camera. In Movement it stays at the start pose, so the move line stays still while the
        /// hand travels past its dots.
        /// </summary>
        public void UpdateDate(MRTKXRHandController controller, float rotationDelta, float moveDelta)
        {
            if (CurrentMode != Mode.Movement)
            {
                transform.position = controller.StabilizedPose.Position;
                transform.LookAt(
                    (Camera.main.transform.position).WithY(transform.position.y)
                    , Vector3.up);
            }
            else
            {
                // Don't move when moving with fixed position at hand.
                transform.position = _startHandPose.Position;
            }

            // DetermingGesture and Hidden leave the highlights as they are.
            switch (CurrentMode)
            {
                case Mode.Rotation:
                    UpdateRotation(rotationDelta);
                    break;
                case Mode.Movement:
                    UpdateMovement(moveDelta);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The update methods always keep dot 0 lit, so true in Rotation or Movement means the
        /// delta has not yet passed the first threshold. It is false before dot 0's delayed
        /// highlight in AnimateAppearance takes effect.
        /// </summary>
        public bool IsOnlyOneDotHighlighted()
        {
            int numberOfHighlightedDots = 0;

            foreach (Dot dot in _dots)
            {
                if (dot.IsHighlighted)
                {
                    numberOfHighlightedDots++;
                }
            }

            return numberOfHighlightedDots == 1;
        }

        /// <summary>
        /// The target is dot 0's position for the current mode, so every dot gathers on that one
        /// spot. With reset, the dots snap to the container origin at normal scale, fully
        /// transparent and unlit. Without reset, they keep their place and fade their own color to
        /// zero alpha over 0.3 s.
        /// </summary>
        private void AnimateAppearance(bool reset = true)
        {
            Vector3 targetPosition = CurrentMode == Mode.Movement ? _dots[0].MovePosition : _dots[0].RotationPosition;

            if (reset)
            {
                foreach (Dot dot in _dots)
                {
                    dot.GameObject.transform.localScale = Vector3.one * DotScaleNormal;
                    dot.SetPosition(Vector3.zero);
                    dot.SetColor(new Color(_dotsNormalColor.r, _dotsNormalColor.g, _dotsNormalColor.b, 0));
                    dot.IsHighlighted = false;
                }
            }
            else
            {
                foreach (Dot dot in _dots)
                {
                    Color color = dot.SpriteRenderer.color;
                    dot.SetColor(new Color(color.r, color.g, color.b, 0), DotHighlightAnimationDuration);

                    dot.IsHighlighted = false;
                }
            }

            _dotsContainer.SetActive(true);

            // Each dot moves to the shared target while its scale eases back to DotScaleNormal
            // over 0.3 s.
            foreach (Dot dot in _dots)
            {
                dot.MoveToPosition(targetPosition);

                DOTween.Sequence().Append(DOTween.To(() =>
                    dot.GameObject.transform.localScale.x,
                    scale => dot.GameObject.transform.localScale = Vector3.one * scale,
                    DotScaleNormal, DotHighlightAnimationDuration).SetEase(Ease.InOutBack))
                    .Play();
            }

            // This replaces dot 0's fade from the loop above with a fade to the opaque normal
            // color; after 0.3 s, dot 0 is marked lit and animated as the starting point.
            _dots[0].SetColor(_dotsNormalColor, DotHighlightAnimationDuration);
            StartCoroutine(CoroutineRunner.RunAfterSeconds(() =>
            {
                _dots[0].IsHighlighted = true;
                _dots[0].ToggleHighlight(_dotsNormalColor, _dotsHighlightedColor);
            }, DotHighlightAnimationDuration));

            // The click is skipped while an earlier click is still playing.
            if (!_clickAudioSource.isPlaying)
            {
                _clickAudioSource.Play();
            }
        }

        /// <summary>
        /// SetColor without a duration applies at once, so alpha drops to zero instantly, and the
        /// container is deactivated in the same call. Dot positions and highlight flags are left
        /// for the next AnimateAppearance to reset.
        /// </summary>
        private void AnimateDisappearance()
        {
            foreach (Dot dot in _dots)
            {
                Color color = dot.SpriteRenderer.color;
                dot.SetColor(new Color(color.r, color.g, color.b, 0));
            }

            CurrentMode = Mode.Hidden;

            _dotsContainer.SetActive(false);
        }

        /// <summary>
        /// Dot 0 is always lit; any other dot lights when the delta has passed its offset in the
        /// same direction. With offsets of ±0.06, ±0.12, ±0.18 and ±0.24 after the multiplier, a
        /// delta of 0.13 lights dots 0, 1 and 2, and a delta of −0.07 lights dots 0 and 5. Each
        /// change of state plays the click, so crossing several thresholds in one frame restarts it
        /// each time.
        /// </summary>
        private void UpdateMovement(float movementDelta)
        {
            for (int i = 0; i < DotCount; i++)
            {
                Dot dot = _dots[i];

                bool highlight = i == 0 || (dot.LineOffset < 0 && dot.LineOffset > movementDelta) ||
                         (dot.LineOffset > 0 && dot.LineOffset < movementDelta);

                if (dot.IsHighlighted != highlight)
                {
                    dot.IsHighlighted = highlight;
                    dot.ToggleHighlight(_dotsNormalColor, _dotsHighlightedColor);
                    _clickAudioSource.Play();
                }
            }
        }

        /// <summary>
        /// Uses the same rule with angles. The scaled thresholds are ±27, ±54, ±81 and ±108
        /// degrees, so a delta of 60 lights dots 0, 1 and 2, and a delta of −30 lights dots 0 and
        /// 5.
        /// </summary>
        private void UpdateRotation(float rotationDelta)
        {
            for (int i = 0; i < DotCount; i++)
            {
                Dot dot = _dots[i];

                bool highlight = i == 0 || (dot.Angle < 0 && dot.Angle > rotationDelta) ||
                         (dot.Angle > 0 && dot.Angle < rotationDelta);

                if (dot.IsHighlighted != highlight)
                {
                    dot.IsHighlighted = highlight;
                    dot.ToggleHighlight(_dotsNormalColor, _dotsHighlightedColor);
                    _clickAudioSource.Play();
                }
            }
        }

        private void CreateDotGameObjects()
        {
            if (_dots.Count > 0)
            {
                return;
            }

            // Dot 0 sits in the middle; dots 1 to 4 step one way and dots 5 to 8 mirror them on
            // the other side, so dot 5 pairs with dot 1 and dot 8 with dot 4.
            for (int i = 0; i < DotCount; i++)
            {
                GameObject dotGO = Instantiate(_dotPrefab, _dotsContainer.transform);
                dotGO.transform.localScale = Vector3.one * DotScaleNormal;
                Dot dot = new Dot
                {
                    GameObject = dotGO,
                    SpriteRenderer = dotGO.GetComponent<SpriteRenderer>(),
                    IsHighlighted = false
                };
                _dots.Add(dot);

                if (i == 0)
                {
                    dot.Angle = 0;
                }
                else if (i <= 4)
                {
                    // Dots 1 to 4 get 33.75, 67.5, 101.25 and 135 degrees, and dots 5 to 8 get the
                    // negatives.
                    dot.Angle = i * 33.75f;
                }
                else
                {
                    dot.Angle = (4 - i) * 33.75f;
                }

                // Angles are measured from the +Z axis. Subtracting 90 degrees and negating the
                // sine puts angle 0 at (0, −0.05, 0.085), and dot 2 at 67.5 degrees lands at about
                // (0.079, −0.05, 0.033).
                dot.RotationPosition = new(Mathf.Cos((dot.Angle - 90) * Mathf.Deg2Rad) * CircleRadius,
                -0.05f,
                -Mathf.Sin((dot.Angle - 90) * Mathf.Deg2Rad) * CircleRadius);
                // The threshold is scaled after positioning, so a dot lights at 80% of its drawn
                // angle; for example, 135 becomes 108.
                dot.Angle *= 0.8f;

                if (i == 0)
                {
                    dot.LineOffset = 0f;
                }
                else if (i <= 4)
                {
                    // Offsets step by the normal dot scale: 0.03, 0.06, 0.09 and 0.12 for dots 1
                    // to 4, and their negatives for dots 5 to 8.
                    dot.LineOffset = i * DotScaleNormal;
                }
                else
                {
                    dot.LineOffset = (4 - i) * DotScaleNormal;
                }

                // Every move position shares x = 0.1, which forms a line along local Z beside the
                // hand; the multiplier below applies only to the threshold.
                dot.MovePosition = new(MoveLineXOffset, 0f, dot.LineOffset);
                dot.LineOffset *= MoveResistanceMultiplier;
            }
        }
    }
}
