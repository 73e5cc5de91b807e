using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Container for an animation path created from input values. The easing mode and duration in seconds can be
    /// changed in runtime to create different animation effect.
    /// </summary>
    public class AnimationPath
    {
        /// <summary>
        /// The positions the animation path is based on.
        /// </summary>
        public Vector3[] InputPoints { get; private set; }

        /// <summary>
        /// The curves are keyed in seconds, from 0 to the duration used when they were built. The
        /// time and progress evaluators below rely on this.
        /// </summary>
        public AnimationCurve PositionCurveX { get; private set; }

        public AnimationCurve PositionCurveY { get; private set; }

        public AnimationCurve PositionCurveZ { get; private set; }

        /// <summary>
        /// The rotations the animation path is based on.
        /// </summary>
        public Quaternion[] InputRotations { get; private set; }

        public AnimationCurve RotationCurveX { get; private set; }

        public AnimationCurve RotationCurveY { get; private set; }

        public AnimationCurve RotationCurveZ { get; private set; }

        public AnimationCurve RotationCurveW { get; private set; }

        /// <summary>
        /// The duration of the animation path.
        /// </summary>
        public float DurationSeconds { get; set; }

        /// <summary>
        /// Whether or not the animation should be looped.
        /// </summary>
        public bool IsLooping { get; set; }

        /// <summary>
        /// The easing mode of the animation path.
        /// </summary>
        public Easing.EasingFunction.Ease EasingMode { get; set; }

        /// <summary>
        /// Sets the position curves and input points for the animation path.
        /// </summary>
        /// <param name="inputPoints">The points the animation path is based on.</param>
        /// <param name="positionCurveX">The X position curve.</param>
        /// <param name="positionCurveY">The Y position curve.</param>
        /// <param name="positionCurveZ">The Z position curve.</param>
        public void SetPositionCurves(
            Vector3[] inputPoints,
            AnimationCurve positionCurveX,
            AnimationCurve positionCurveY,
            AnimationCurve positionCurveZ)
        {
            InputPoints = inputPoints;
            PositionCurveX = positionCurveX;
            PositionCurveY = positionCurveY;
            PositionCurveZ = positionCurveZ;
        }

        /// <summary>
        /// Sets the rotation curves and input rotations for the animation path.
        /// </summary>
        /// <param name="inputRotations">The rotations the animation path is based on.</param>
        /// <param name="rotationCurveX">The X rotation curve.</param>
        /// <param name="rotationCurveY">The Y rotation curve.</param>
        /// <param name="rotationCurveZ">The Z rotation curve.</param>
        /// <param name="rotationCurveW">The W rotation curve.</param>
        public void SetRotationCurves(
            Quaternion[] inputRotations,
            AnimationCurve rotationCurveX,
            AnimationCurve rotationCurveY,
            AnimationCurve rotationCurveZ,
            AnimationCurve rotationCurveW)
        {
            InputRotations = inputRotations;
            RotationCurveX = rotationCurveX;
            RotationCurveY = rotationCurveY;
            RotationCurveZ = rotationCurveZ;
            RotationCurveW = rotationCurveW;
        }

        /// <summary>
        /// Evaluates the position of the animation path at a specific time.
        /// </summary>
        /// <param name="time">The time at which the animation path should be evaluated.</param>
        /// <param name="addEasingMethod">Whether or not the easing method of the animation path should be applied.
        /// In other words: Should it evaluate using linear interpolation or the easing method provided in the
        /// animation path.</param>
        /// <returns>The position of the animation path at the given time.</returns>
        public Vector3 EvaluatePositionTime(float time, bool addEasingMethod = true)
        {
            var evaluationValue = time;

            if (addEasingMethod)
            {
                // The easing function maps time/DurationSeconds onto 0..DurationSeconds, so the
                // curve is still sampled in seconds. For example, with a 4 s duration, time 2 and
                // linear easing, it samples at 2. A DurationSeconds of 0 gives a division by zero
                // here.
                evaluationValue =
                    Easing.EasingFunction.GetEasingFunction(EasingMode)(0, DurationSeconds, time / DurationSeconds);
            }

            return new Vector3(
                PositionCurveX.Evaluate(evaluationValue),
                PositionCurveY.Evaluate(evaluationValue),
                PositionCurveZ.Evaluate(evaluationValue));
        }

        /// <summary>
        /// Evaluates the position of the animation path at a specific progress.
        /// </summary>
        /// <param name="progress">The progress at which the animation path should be evaluated (0 is the start of the
        /// path, 1 is the end of the path.</param>
        /// <param name="addEasingMethod">Whether or not the easing method of the animation path should be applied.
        /// In other words: Should it evaluate using linear interpolation or the easing method provided in the
        /// animation path.</param>
        /// <returns>The position of the animation path at the given progress.</returns>
        public Vector3 EvaluatePositionProgress(float progress, bool addEasingMethod = true)
        {
            var evaluationValue = progress;

            if (addEasingMethod)
            {
                evaluationValue = Easing.EasingFunction.GetEasingFunction(EasingMode)(0, 1, progress);
            }

            var timeAtProgress = evaluationValue * DurationSeconds;
            return new Vector3(
                PositionCurveX.Evaluate(timeAtProgress),
                PositionCurveY.Evaluate(timeAtProgress),
                PositionCurveZ.Evaluate(timeAtProgress));
        }

        /// <summary>
        /// Evaluates the rotation of the animation path at a specific time.
        /// </summary>
        /// <param name="time">The time at which the animation path should be evaluated.</param>
        /// <param name="addEasingMethod">Whether or not the easing method of the animation path should be applied.
        /// In other words: Should it evaluate using linear interpolation or the easing method provided in the
        /// animation path.</param>
        /// <returns>The rotation of the animation path at the given time.</returns>
        public Quaternion EvaluateRotationTime(float time, bool addEasingMethod = true)
        {
            var evaluationValue = time;

            if (addEasingMethod)
            {
                evaluationValue =
                    Easing.EasingFunction.GetEasingFunction(EasingMode)(0, DurationSeconds, time / DurationSeconds);
            }

            // The four components are sampled separately, so the result between keys is usually
            // not unit length.
            return new Quaternion(
                RotationCurveX.Evaluate(evaluationValue),
                RotationCurveY.Evaluate(evaluationValue),
                RotationCurveZ.Evaluate(evaluationValue),
                RotationCurveW.Evaluate(evaluationValue));
        }

        /// <summary>
        /// Evaluates the rotation of the animation path at a specific progress.
        /// </summary>
        /// <param name="progress">The progress at which the animation path should be evaluated (0 is the start of the
        /// path, 1 is the end of the path.</param>
        /// <param name="addEasingMethod">Whether or not the easing method of the animation path should be applied.
        /// In other words: Should it evaluate using linear interpolation or the easing method provided in the
        /// animation path.</param>
        /// <returns>The rotation of the animation path at the given progress.</returns>
        public Quaternion EvaluateRotationProgress(float progress, bool addEasingMethod = true)
        {
            var evaluationValue = progress;

            if (addEasingMethod)
            {
                evaluationValue = Easing.EasingFunction.GetEasingFunction(EasingMode)(0, 1, progress);
            }

            // Eased progress is scaled to seconds. For example, progress 0.5 on a 10 s path
            // samples 5 s.
            var timeAtProgress = evaluationValue * DurationSeconds;
            return new Quaternion(
                RotationCurveX.Evaluate(timeAtProgress),
                RotationCurveY.Evaluate(timeAtProgress),
                RotationCurveZ.Evaluate(timeAtProgress),
                RotationCurveW.Evaluate(timeAtProgress));
        }

        /// <summary>
        /// Returns the time in seconds at the given keyframe.
        /// </summary>
        /// <param name="keyframeIndex">The index of the keyframe.</param>
        /// <returns>The time in seconds corresponding to the given keyframe.</returns>
        public float GetTimeAtKeyframe(int keyframeIndex)
        {
            if (keyframeIndex < 0 || keyframeIndex >= PositionCurveX.keys.Length)
            {
                Debug.LogError($"AnimationPath: Cannot get time at keyframe {keyframeIndex}, invalid index");
                return 0;
            }

            // Only the X position curve is consulted. All seven curves are built with identical
            // key times, so any of them would give the same answer.
            return PositionCurveX.keys[keyframeIndex].time;
        }

        /// <summary>
        /// Returns the keyframe index that is closest to the given time. E.g. if the animation path is 10 seconds long
        /// and we ask for the keyframe at time 7 but no keyframe is specifically assigned at time 7 seconds,
        /// it will return the closest keyframe.
        /// </summary>
        /// <param name="time">The time for which to get the nearest keyframe.</param>
        /// <returns>The keyframe index corresponding to the given time.</returns>
        public int GetKeyframeClosestToTime(float time)
        {
            // This uses strict less-than, so on a tie the earlier keyframe wins.
            if (time < 0 || time > DurationSeconds)
            {
                Debug.LogError($"AnimationPath: Cannot get keyframe closest to time {time}, invalid time");
                return 0;
            }
            
            var minDistance = float.MaxValue;
            var closestKeyframe = 0;
            for (var i = 0; i < PositionCurveX.keys.Length; i++)
            {
                var distance = Mathf.Abs(PositionCurveX.keys[i].time - time);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestKeyframe = i;
                }
            }

            return closestKeyframe;
        }

        /// <summary>
        /// Returns the progress value at the given keyframe.
        /// </summary>
        /// <param name="keyframeIndex">The index of the keyframe.</param>
        /// <returns>The progress value corresponding to the given keyframe.</returns>
        public float GetProgressAtKeyframe(int keyframeIndex)
        {
            if (keyframeIndex < 0 || keyframeIndex >= PositionCurveX.keys.Length)
            {
                Debug.LogError($"AnimationPath: Cannot get progress at keyframe {keyframeIndex}, invalid index");
                return 0;
            }

            // This is clamped because key times can run past DurationSeconds if the duration is
            // changed after the curves were built.
            return Mathf.Clamp01(PositionCurveX.keys[keyframeIndex].time / DurationSeconds);
        }
        
        /// <summary>
        /// Returns the keyframe index that is closest to the given progress. E.g. if the animation path is 10
        /// seconds long and we ask for the keyframe at progress 0.7 (=7 seconds into the animation) but no keyframe
        /// is specifically assigned at time 7 seconds, it will return the closest keyframe.
        /// </summary>
        /// <param name="progress">The progress for which to get the nearest keyframe.</param>
        /// <returns>The keyframe index corresponding to the given progress.</returns>
        public int GetKeyframeClosestToProgress(float progress)
        {
            if (progress < 0 || progress > 1)
            {
                Debug.LogError($"AnimationPath: Cannot get keyframe closest to progress {progress}, invalid progress");
                return 0;
            }
            
            return GetKeyframeClosestToTime(progress * DurationSeconds);
        }

        /// <summary>
        /// Collects the animation curves of the animation path and turns them into an animation clip.
        /// </summary>
        /// <param name="animationObject">The object the animation curves refer to. This parameter is needed to transform
        /// from world to local space.</param>
        /// <returns>The generated animation clip.</returns>
        public AnimationClip CreateAnimationClip(Transform animationObject)
        {
            // This needs at least two keys. With one key, keyframeCount - 1 is zero and the key
            // time becomes NaN.
            var keyframeCount = PositionCurveX.length;
            var positionKeyframesX = new Keyframe[keyframeCount];
            var positionKeyframesY = new Keyframe[keyframeCount];
            var positionKeyframesZ = new Keyframe[keyframeCount];
            var rotationKeyframesX = new Keyframe[keyframeCount];
            var rotationKeyframesY = new Keyframe[keyframeCount];
            var rotationKeyframesZ = new Keyframe[keyframeCount];
            var rotationKeyframesW = new Keyframe[keyframeCount];

            for (var i = 0; i < keyframeCount; i++)
            {
                // Clip keys are spread evenly in time, not by distance. For example, 5 keys over 8
                // s land at 0, 2, 4, 6 and 8. The distance-based timing of the path curves is lost
                // here.
                var keyframeTime = (float)i / (keyframeCount - 1) * DurationSeconds;

                // Create position keyframes from path
                var position = new Vector3(PositionCurveX[i].value, PositionCurveY[i].value, PositionCurveZ[i].value);
                // The conversion uses the object's current transform. Calling this after the
                // object has moved changes the exported clip.
                var localPosition = animationObject.InverseTransformPoint(position);
                positionKeyframesX[i] = new Keyframe(keyframeTime, localPosition.x);
                positionKeyframesY[i] = new Keyframe(keyframeTime, localPosition.y);
                positionKeyframesZ[i] = new Keyframe(keyframeTime, localPosition.z);

                // Create rotation keyframes from path
                var rotation = new Quaternion(RotationCurveX[i].value, RotationCurveY[i].value,
                    RotationCurveZ[i].value, RotationCurveW[i].value);
                // Rebuilding the rotation through Euler angles re-normalises it, since the stored
                // components may not be unit length.
                rotation =
                    Quaternion.Euler(
                        rotation.eulerAngles); // Fix to represent Euler angle. Sometimes unity acts weird...
                var localRotation = Quaternion.Inverse(animationObject.rotation) * rotation;
                rotationKeyframesX[i] = new Keyframe(keyframeTime, localRotation.x);
                rotationKeyframesY[i] = new Keyframe(keyframeTime, localRotation.y);
                rotationKeyframesZ[i] = new Keyframe(keyframeTime, localRotation.z);
                rotationKeyframesW[i] = new Keyframe(keyframeTime, localRotation.w);
            }

            var localPositionCurveX = new AnimationCurve(positionKeyframesX);
            var localPositionCurveY = new AnimationCurve(positionKeyframesY);
            var localPositionCurveZ = new AnimationCurve(positionKeyframesZ);
            var localRotationCurveX = new AnimationCurve(rotationKeyframesX);
            var localRotationCurveY = new AnimationCurve(rotationKeyframesY);
            var localRotationCurveZ = new AnimationCurve(rotationKeyframesZ);
            var localRotationCurveW = new AnimationCurve(rotationKeyframesW);

            // Create animation clip
            var animationClip = new AnimationClip();
            animationClip.name = animationObject.name;
            // Legacy is required because the clip is built at runtime with SetCurve, which works
            // with the legacy Animation component.
            animationClip.legacy = true;

            // Add position keyframes
            var curve = localPositionCurveX;
            // An empty path means the curves apply to the Transform on the object that plays the
            // clip.
            animationClip.SetCurve("", typeof(Transform), "localPosition.x", curve);
            curve = localPositionCurveY;
            animationClip.SetCurve("", typeof(Transform), "localPosition.y", curve);
            curve = localPositionCurveZ;
            animationClip.SetCurve("", typeof(Transform), "localPosition.z", curve);

            // Add rotation keyframes
            curve = localRotationCurveX;
            animationClip.SetCurve("", typeof(Transform), "localRotation.x", curve);
            curve = localRotationCurveY;
            animationClip.SetCurve("", typeof(Transform), "localRotation.y", curve);
            curve = localRotationCurveZ;
            animationClip.SetCurve("", typeof(Transform), "localRotation.z", curve);
            curve = localRotationCurveW;
            animationClip.SetCurve("", typeof(Transform), "localRotation.w", curve);

            return animationClip;
        }

        /// <summary>
        /// Calculates the total length of the animation path. This method is an approximation since it evaluates the
        /// path at discrete points and it is limited by the precision parameter. This may not provide an accurate
        /// length, especially for very complex paths.
        /// </summary>
        /// <param name="precision">The precision of the evaluation steps.</param>
        /// <returns>The approximate length of the animation path.</returns>
        public float GetApproximateLength(int precision = 8)
        {
            // This needs precision of at least 2. With 1, the progress divides by zero. Easing
            // shifts where the samples fall, which changes the estimate.
            var evaluationPoints = new Vector3[precision];
            for (var i = 0; i < precision; i++)
            {
                var progress = i / (precision - 1f);
                evaluationPoints[i] = EvaluatePositionProgress(progress);
            }

            var pathLength = 0f;
            for (var j = 0; j < precision - 1; j++)
            {
                var onePoint = evaluationPoints[j];
                var secondPoint = evaluationPoints[j + 1];
                pathLength += Vector3.Distance(onePoint, secondPoint);
            }

            return pathLength;
        }
    }
}
