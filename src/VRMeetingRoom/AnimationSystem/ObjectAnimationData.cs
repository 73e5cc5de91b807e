using System;
using UnityEngine;
using VRMeetingRoom.AnimationSystem.Easing;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Data structure for object animation data
    /// </summary>
    public class ObjectAnimationData
    {
        /// <summary>
        /// Unique animation id
        /// </summary>
        public Guid AnimationId;
        /// <summary>
        /// Animation title
        /// </summary>
        public string AnimationTitle;
        /// <summary>
        /// The object to animate
        /// </summary>
        public GameObject AnimatedObject;
        /// <summary>
        /// Transform of the gameobject that holds keyframes, triggerbox etc
        /// </summary>
        public Transform AnimationDataParent;
        /// <summary>
        /// How long (in seconds) the animation is supposed to take to play
        /// </summary>
        public float DurationSeconds;

        /// <summary>
        /// When was the last time the animator sampled the animation (to know if it needs to sample again)
        /// </summary>
        public float LastSampleTimestamp;
        /// <summary>
        /// How far the animated object has traveled since it was last sampled in meters
        /// </summary>
        public float DistanceTraveled;
        /// <summary>
        /// Position of the animated object when the animation was last sampled
        /// </summary>
        public Vector3 LastObjectPosition;

        /// <summary>
        /// Sampled positions for the animation
        /// </summary>
        public Vector3[] SampledPositions;
        /// <summary>
        /// Sampled rotations for the animation
        /// </summary>
        public Quaternion[] SampledRotations;
        /// <summary>
        /// ObjectAnimationKeyframePoint references, for convenient retrieval of sampled values without having to sample again
        /// </summary>
        public ObjectAnimationKeyframePoint[] SamplePointObjects;
        /// <summary>
        /// Data structure for the animation path
        /// </summary>
        public AnimationPath AnimationPath;
        /// <summary>
        /// Reference to the AnimationPathRenderer used to render the path to the tablet
        /// </summary>
        public AnimationPathRenderer PathRenderer;

        /// <summary>
        /// Easing mode
        /// </summary>
        public EasingFunction.Ease EasingMode;
        /// <summary>
        /// Is the animation looping
        /// </summary>
        public bool IsLooping;
        /// <summary>
        /// Is the animation smoothed
        /// </summary>
        public bool IsSmoothed;
        /// <summary>
        /// Will the animation automatically play when a sliding door opens near it
        /// </summary>
        public bool AutoPlayEnabled;

        /// <summary>
        /// Add an animation sample to the back
        /// </summary>
        /// <param name="samplePointObject"></param>
        public void AddSample(ObjectAnimationKeyframePoint samplePointObject)
        {
            // The three arrays are parallel: index i in each refers to the same keyframe. Every
            // add, insert and remove must therefore touch all three.
            AddSample(ref SamplePointObjects, samplePointObject);
            // Vector3 and Quaternion are value types, so this stores a snapshot of the point's
            // pose at this moment.
            AddSample(ref SampledPositions, samplePointObject.transform.position);
            AddSample(ref SampledRotations, samplePointObject.transform.rotation);
        }

        /// <summary>
        /// Insert an animation sample at a specific index
        /// </summary>
        /// <param name="samplePointObject"></param>
        /// <param name="index"></param>
        public void InsertSample(ObjectAnimationKeyframePoint samplePointObject, int index)
        {
            // index must be in 0..old Length, and old Length appends at the end. Example: with
            // length 3 and index 1, items 1 and 2 move to slots 2 and 3.
            Array.Resize(ref SamplePointObjects, SamplePointObjects.Length + 1);
            Array.Resize(ref SampledPositions, SampledPositions.Length + 1);
            Array.Resize(ref SampledRotations, SampledRotations.Length + 1);

            for (int i = SamplePointObjects.Length - 1; i > index; i--)
            {
                SamplePointObjects[i] = SamplePointObjects[i - 1];
                // Shifted points are renumbered so KeyframeIndex matches the array slot. The
                // inserted point's own index is not set here.
                SamplePointObjects[i].SetKeyframeIndex(i);
                SampledPositions[i] = SampledPositions[i - 1];
                SampledRotations[i] = SampledRotations[i - 1];
            }

            SamplePointObjects[index] = samplePointObject;
            SampledPositions[index] = samplePointObject.transform.position;
            SampledRotations[index] = samplePointObject.transform.rotation;
        }

        /// <summary>
        /// Remove a sample at a specific index
        /// </summary>
        /// <param name="sampleIndex"></param>
        public void RemoveSampleAt(int sampleIndex)
        {
            // The point's GameObject is destroyed before its slot is removed. sampleIndex must be
            // a valid index.
            UnityEngine.GameObject.Destroy(SamplePointObjects[sampleIndex].gameObject);

            RemoveSampleAt(ref SamplePointObjects, sampleIndex);
            RemoveSampleAt(ref SampledPositions, sampleIndex);
            RemoveSampleAt(ref SampledRotations, sampleIndex);

            // Only points after the removed slot change position, so only they are renumbered.
            for (int i = sampleIndex; i < SamplePointObjects.Length; i++)
            {
                SamplePointObjects[i].SetKeyframeIndex(i);
            }
        }

        /// <summary>
        /// source.Length is read before resizing, so each array must exist, even if empty, before
        /// the first add.
        /// </summary>
        private void AddSample<T>(ref T[] source, T sample)
        {
            Array.Resize(ref source, source.Length + 1);
            source[source.Length - 1] = sample;
        }

        /// <summary>
        /// The result is built around the removed slot. Example: with length 4 and index 1, it
        /// copies [0], then [2..3] into new [1..2].
        /// </summary>
        private void RemoveSampleAt<T>(ref T[] source, int index)
        {
            T[] newArray = new T[source.Length - 1];

            if (index > 0)
            {
                Array.Copy(source, 0, newArray, 0, index);
            }

            if (index < source.Length - 1)
            {
                Array.Copy(source, index + 1, newArray, index, source.Length - index - 1);
            }

            source = newArray;
        }
    }
}
