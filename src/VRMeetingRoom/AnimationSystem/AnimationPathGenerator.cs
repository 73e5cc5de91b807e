using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Builds AnimationPath curves whose key times follow the distance travelled. This gives a
    /// constant speed across segments before any easing is applied.
    /// </summary>
    public class AnimationPathGenerator
    {
        /// <summary>
        /// Creates an animation path based on the given points, rotations, duration and smoothness.
        /// </summary>
        /// <param name="inputPoints">The points the animation path should be based on. Should contain at least two
        /// points.</param>
        /// <param name="inputRotations">The rotations that are associated with the points. Should contain as many
        /// rotations as points.</param>
        /// <param name="durationSeconds">The duration of the animation path.</param>
        /// <param name="isSmoothed">Whether the path should be smoothed or whether it should contain hard kinks.</param>
        /// <returns>The animation path of the given points and duration with either smooth or hard kinks.</returns>
        public static AnimationPath GetAnimationPath(Vector3[] inputPoints, Quaternion[] inputRotations,
            float durationSeconds, bool isSmoothed)
        {
            // This only checks that the lengths match. An empty or one-point input still reaches
            // the loop below.
            if (inputPoints.Length != inputRotations.Length)
            {
                Debug.LogError("AnimationPathGenerator: Input positions and rotations must be of the same length");
                return null;
            }

            var keyframeCount = inputPoints.Length;
            var positionKeyframesX = new Keyframe[keyframeCount];
            var positionKeyframesY = new Keyframe[keyframeCount];
            var positionKeyframesZ = new Keyframe[keyframeCount];
            var rotationKeyframesX = new Keyframe[keyframeCount];
            var rotationKeyframesY = new Keyframe[keyframeCount];
            var rotationKeyframesZ = new Keyframe[keyframeCount];
            var rotationKeyframesW = new Keyframe[keyframeCount];

            // The total path length is used to create the keyframe time based on the relative distance between points 
            var pathLength = GetTotalPathLength(inputPoints);
            var keyframeTime = 0f;

            for (var i = 0; i < keyframeCount; i++)
            {
                // When no positive duration is given, keys go one second apart. For example, 4
                // points are keyed at 0, 1, 2 and 3, and DurationSeconds becomes 3.
                if (durationSeconds <= 0)
                {
                    keyframeTime = i;
                }
                else if (i == 0)
                {
                    keyframeTime = 0;
                }
                else if (i < keyframeCount - 1)
                {
                    // Each step's time is its share of the total length. For example, segments of
                    // 1 m and 3 m over 8 s give keys at 0, 2 and 8. If every point is the same,
                    // pathLength is 0 and the steps are spread evenly instead.
                    var oneKeyframeStepTime = pathLength > 0
                        ? Vector3.Distance(inputPoints[i - 1], inputPoints[i]) / pathLength * durationSeconds
                        : durationSeconds / (keyframeCount - 1);
                    keyframeTime += oneKeyframeStepTime;
                }
                else
                {
                    // The last key is pinned to the exact duration so that rounding in the summed
                    // steps cannot leave the curve short of or past the end.
                    keyframeTime = durationSeconds;
                }

                // Create position keyframes from path
                var position = inputPoints[i];
                positionKeyframesX[i] = new Keyframe(keyframeTime, position.x);
                positionKeyframesY[i] = new Keyframe(keyframeTime, position.y);
                positionKeyframesZ[i] = new Keyframe(keyframeTime, position.z);

                // Create rotation keyframes from path
                var rotation = inputRotations[i];
                rotationKeyframesX[i] = new Keyframe(keyframeTime, rotation.x);
                rotationKeyframesY[i] = new Keyframe(keyframeTime, rotation.y);
                rotationKeyframesZ[i] = new Keyframe(keyframeTime, rotation.z);
                rotationKeyframesW[i] = new Keyframe(keyframeTime, rotation.w);
            }

            var posXCurve = new AnimationCurve(positionKeyframesX);
            var posYCurve = new AnimationCurve(positionKeyframesY);
            var posZCurve = new AnimationCurve(positionKeyframesZ);
            var rotXCurve = new AnimationCurve(rotationKeyframesX);
            var rotYCurve = new AnimationCurve(rotationKeyframesY);
            var rotZCurve = new AnimationCurve(rotationKeyframesZ);
            var rotWCurve = new AnimationCurve(rotationKeyframesW);

            if (isSmoothed)
            {
                for (var i = 0; i < keyframeCount; i++)
                {
                    // A weight of 0 gives Catmull-Rom-like smoothing. Without it, the curves use
                    // the constructor's default tangents.
                    posXCurve.SmoothTangents(i, 0);
                    posYCurve.SmoothTangents(i, 0);
                    posZCurve.SmoothTangents(i, 0);
                    rotXCurve.SmoothTangents(i, 0);
                    rotYCurve.SmoothTangents(i, 0);
                    rotZCurve.SmoothTangents(i, 0);
                    rotWCurve.SmoothTangents(i, 0);
                }
            }

            var animationPath = new AnimationPath();
            animationPath.SetPositionCurves(inputPoints, posXCurve, posYCurve, posZCurve);
            animationPath.SetRotationCurves(inputRotations, rotXCurve, rotYCurve, rotZCurve, rotWCurve);
            animationPath.DurationSeconds = durationSeconds > 0 ? durationSeconds : keyframeCount - 1;

            return animationPath;
        }

        /// <summary>
        /// Creates an animation path based on the given points with one second between consecutive points.
        /// </summary>
        /// <param name="inputPoints">The points the animation path should be based on. Should contain at least two
        /// points.</param>
        /// <param name="inputRotations">The rotations that are associated with the points. Should contain as many
        /// rotations as points.</param>
        /// <param name="isSmoothed">Whether the path should be smoothed or whether it should contain hard
        /// kinks.</param>
        /// <returns>The animation path of the given points with one second between consecutive points and either
        /// smooth or hard kinks.</returns>
        public static AnimationPath GetAnimationPath(Vector3[] inputPoints, Quaternion[] inputRotations,
            bool isSmoothed)
        {
            return GetAnimationPath(inputPoints, inputRotations, -1, isSmoothed);
        }

        /// <summary>
        /// Generates an array of Vector3 that represents points along the given animation path at fixed distance intervals.
        /// </summary>
        /// <param name="inputPoints">The points the animation path should be based on. Should contain at least two
        /// points.</param>
        /// <param name="inputRotations">The rotations that are associated with the points. Should contain as many
        /// rotations as points.</param>
        /// <param name="segmentSize">The size of each interval in meters.</param>
        /// <param name="isSmoothed">Whether or not the path should be smoothed or whether it should contain hard kinks.</param>
        public static Vector3[] GetAnimationPathPoints(Vector3[] inputPoints, Quaternion[] inputRotations,
            float segmentSize, bool isSmoothed)
        {
            var animationPath = GetAnimationPath(inputPoints, inputRotations, isSmoothed);
            return GetAnimationPathPoints(animationPath, segmentSize);
        }

        /// <summary>
        /// Generates an array of Vector3 that represents points along the given animation path at fixed distance
        /// intervals.
        /// </summary>
        /// <param name="animationPath">The animation path to evaluate.</param>
        /// <param name="segmentSize">The size of each interval in meters.</param>
        /// <returns>The points along the path.</returns>
        public static Vector3[] GetAnimationPathPoints(AnimationPath animationPath, float segmentSize)
        {
            var pathLength = GetTotalPathLength(animationPath.InputPoints);
            // The time step per segment assumes constant speed over the input polyline. With
            // smoothing, the actual spacing between the returned points is only approximately
            // segmentSize.
            var segmentDurationSeconds = (segmentSize / pathLength) * animationPath.DurationSeconds;
            // For example, a 2.5 m path with 1 m segments gives 4 points at 0, 1, 2 and the end,
            // and a 2 m path gives 3 points at 0, 1 and the end. Both the start and the end point
            // are included; a path of no length gives its one point.
            var segmentCount = Mathf.CeilToInt(pathLength / segmentSize) + 1;
            var animationPathPoints = new Vector3[segmentCount];

            for (var i = 0; i < segmentCount; i++)
            {
                var time = 0f;
                if (i == segmentCount - 1)
                {
                    time = animationPath.DurationSeconds;
                }
                else
                {
                    time = i * segmentDurationSeconds;
                }

                animationPathPoints[i] = new Vector3(
                    animationPath.PositionCurveX.Evaluate(time),
                    animationPath.PositionCurveY.Evaluate(time),
                    animationPath.PositionCurveZ.Evaluate(time));
            }

            return animationPathPoints;
        }

        /// <summary>
        /// Calculates the total length of a path based on the given points.
        /// </summary>
        /// <param name="pathPoints">The points the path should be based on.</param>
        /// <returns>The total path length.</returns>
        private static float GetTotalPathLength(Vector3[] pathPoints)
        {
            var pathLength = 0f;
            for (var i = 0; i < pathPoints.Length - 1; i++)
            {
                pathLength += Vector3.Distance(pathPoints[i], pathPoints[i + 1]);
            }

            return pathLength;
        }
    }
}
