/*
 * Tests animation paths and easings. A path built from points and rotations gives each keyframe a
 * time in proportion to the distance travelled. It then returns the key's position and rotation at
 * the matching progress or time. An easing mode bends that progress. Point sampling is also
 * tested, along with the rule that every easing runs from its start to its end.
 */
using System;
using System.Linq;
using UnityEngine;
using VRMeetingRoom.AnimationSystem;
using VRMeetingRoom.AnimationSystem.Easing;
using Xunit;

namespace App.Tests
{
    public class AnimationTests : TestBase
    {
        /// <summary>
        /// Consecutive points are 1, 1 and 2 m apart, 4 m in all, and each rotation belongs to the
        /// point at its index.
        /// </summary>
        static readonly Vector3[] Points = { Vector3.zero, new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 2) };
        static readonly Quaternion[] Rotations = { Quaternion.identity, Quaternion.Euler(0, 90, 0), Quaternion.Euler(0, 180, 0), Quaternion.Euler(90, 0, 0) };

        [Fact]
        public void A_path_keys_its_points_by_distance_and_evaluates_position_and_rotation_by_progress()
        {
            // A duration of 8 s over 4 m gives 2 s per metre, so the keys fall at 0, 0+2, 2+2 and
            // 4+4 seconds.
            var path = AnimationPathGenerator.GetAnimationPath(Points, Rotations, 8, isSmoothed: true);
            Assert.Equal(new[] { 0f, 2f, 4f, 8f }, Enumerable.Range(0, 4).Select(path.GetTimeAtKeyframe)); // legs of 1, 1 and 2 m over 8 s
            // Progress 0.5 of 8 s is 4 s, exactly key 2's time, so the key's own point and
            // rotation are expected back.
            foreach (var (progress, key) in new[] { (0f, 0), (0.5f, 2), (1f, 3) })
            {
                Assert.Equal(Points[key], path.EvaluatePositionProgress(progress));
                Assert.Equal(Rotations[key], path.EvaluateRotationProgress(progress));
            }
            path.EasingMode = EasingFunction.Ease.EaseInQuad; // eased progress 0.5 is a quarter of the time: the second key
            Assert.Equal(Points[1], path.EvaluatePositionProgress(0.5f));
            // Time is eased like progress: 4 s of 8 is progress 0.5, which squares to 0.25, or 2
            // s, the time of key 1.
            Assert.Equal(Points[1], path.EvaluatePositionTime(4));

            var unTimed = AnimationPathGenerator.GetAnimationPath(Points, Rotations, false); // keys one second apart
            // Three legs at one second each make 3 s, and key 2 lies at 2 s.
            Assert.Equal((3f, 2f), (unTimed.DurationSeconds, unTimed.GetTimeAtKeyframe(2)));
        }

        [Fact]
        public void Path_points_lie_a_segment_apart_from_the_start_and_the_last_is_the_paths_end()
        {
            var line = new[] { Vector3.zero, new Vector3(1, 0, 0), new Vector3(2, 0, 0) };
            var still = new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity };
            Assert.Equal(line, AnimationPathGenerator.GetAnimationPathPoints(line, still, 1, false)); // 2 m in whole segments
            var partial = AnimationPathGenerator.GetAnimationPathPoints(line, still, 0.8f, false); // 0, 0.8, 1.6 and the end
            Assert.Equal((4, line[2]), (partial.Length, partial.Last()));
            Assert.Equal(new[] { line[1] }, AnimationPathGenerator.GetAnimationPathPoints(new[] { line[1], line[1] }, still[1..], 1, false)); // turning in place
        }

        [Fact]
        public void Every_easing_gives_start_at_0_and_end_at_1()
        {
            // Enum.GetValues covers every declared easing, so any easing added to the enum is
            // checked too.
            foreach (EasingFunction.Ease ease in Enum.GetValues(typeof(EasingFunction.Ease)))
            {
                var f = EasingFunction.GetEasingFunction(ease);
                // With the third argument at 0 the easing must give the start value 2, and at 1
                // the end value 6, to five decimal places.
                Assert.Equal(2f, f(2, 6, 0), 5);
                Assert.Equal(6f, f(2, 6, 1), 5);
            }
        }
    }
}
