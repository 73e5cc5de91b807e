// Stand-in for Unity's legacy animation (UnityEngine: Animation, AnimationClip, AnimationState, WrapMode):
// clips and states keep their values; playback is inert (Play only marks the component as playing,
// nothing moves and no time advances).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default, Once, Loop, PingPong, ClampForever }

    public partial class AnimationClip : Object
    {
        readonly Dictionary<(string, Type, string), AnimationCurve> _curves = new Dictionary<(string, Type, string), AnimationCurve>();
        public bool legacy { get; set; }

        /// <summary>The time of the last key of its curves.</summary>
        public float length => _curves.Values.Select(c => c.length > 0 ? c[c.length - 1].time : 0).DefaultIfEmpty(0).Max();

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) => _curves[(relativePath, type, propertyName)] = curve;
    }

    public partial class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
        public AnimationClip clip { get; }
        public string name { get; }
        public float speed { get; set; } = 1;
        public float normalizedTime { get; set; }
        public float length => clip.length;
    }

    /// <summary>Enumerates its AnimationStates, one for each added clip.</summary>
    public partial class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> _states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying { get; private set; }
        public AnimationState this[string name] => _states.FirstOrDefault(s => s.name == name);
        public int GetClipCount() => _states.Count;

        public void AddClip(AnimationClip clip, string newName)
        {
            _states.RemoveAll(s => s.name == newName);
            _states.Add(new AnimationState(clip, newName));
        }

        public bool Play()
        {
            isPlaying = clip;
            return isPlaying;
        }

        public void Stop() => isPlaying = false;
        public IEnumerator GetEnumerator() => _states.GetEnumerator();
    }
}
