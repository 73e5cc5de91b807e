/*
 * Maps a progress value onto the span from start to end along one of five curves.
 * GetEasingFunction hands back one of the methods as a Function, and any Ease member without its
 * own case gets Linear. No formula clamps value, so inputs outside 0..1 carry each curve past its
 * ends.
 */
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem.Easing
{
    /// <summary>
    /// Easing curves that map a 0..1 value onto start..end; every curve gives start at 0 and end
    /// at 1.
    /// </summary>
    public static class EasingFunction
    {
        public enum Ease
        {
            Linear,
            EaseInQuad,
            EaseOutQuad,
            EaseInOutQuad,
            EaseOutBounce
        }

        public delegate float Function(float start, float end, float value);

        public static Function GetEasingFunction(Ease ease)
        {
            switch (ease)
            {
                case Ease.EaseInQuad:
                    return EaseInQuad;
                case Ease.EaseOutQuad:
                    return EaseOutQuad;
                case Ease.EaseInOutQuad:
                    return EaseInOutQuad;
                case Ease.EaseOutBounce:
                    return EaseOutBounce;
                default:
                    return Linear;
            }
        }

        public static float Linear(float start, float end, float value)
        {
            return Mathf.LerpUnclamped(start, end, value);
        }

        public static float EaseInQuad(float start, float end, float value)
        {
            // For example, start 0, end 10 and value 0.5 give 10 * 0.25 = 2.5, below the linear 5.
            return start + (end - start) * value * value;
        }

        public static float EaseOutQuad(float start, float end, float value)
        {
            // value * (2 - value) is the in-curve turned over: 0.5 gives 0.75 of the span.
            return start + (end - start) * value * (2f - value);
        }

        public static float EaseInOutQuad(float start, float end, float value)
        {
            // The first half accelerates, the second half mirrors it: 0.5 gives the midpoint.
            var eased = value < 0.5f ? 2f * value * value : 1f - 2f * (1f - value) * (1f - value);
            return start + (end - start) * eased;
        }

        /// <summary>
        /// Reaches end early and bounces back three times with falling height before settling at
        /// end.
        /// </summary>
        public static float EaseOutBounce(float start, float end, float value)
        {
            // n is d squared (2.75 * 2.75 = 7.5625), so the first arc n * value * value reaches
            // exactly 1 at value = 1/d.
            const float n = 7.5625f;
            const float d = 2.75f;
            float eased;
            if (value < 1f / d)
            {
                eased = n * value * value;
            }
            else if (value < 2f / d)
            {
                // Each later branch shifts value to the middle of its interval, so the arc dips to
                // 0.75, 0.9375 and 0.984375 there and is back at 1 at both interval ends; for
                // example, 1.5/d gives 0.75.
                value -= 1.5f / d;
                eased = n * value * value + 0.75f;
            }
            else if (value < 2.5f / d)
            {
                value -= 2.25f / d;
                eased = n * value * value + 0.9375f;
            }
            else
            {
                value -= 2.625f / d;
                eased = n * value * value + 0.984375f;
            }
            return start + (end - start) * eased;
        }
    }
}
