// Stand-in for the Unity engine (UnityEngine): audio and animation, inert: an AudioSource plays nothing and an
// Animator keeps its parameters without animating.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        /// <summary>
        /// Returns true but leaves data untouched in this stub, whereas Unity fills the array with
        /// the clip's samples starting at offsetSamples.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples) => true;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float maxDistance { get; set; } = 500;
        public int timeSamples { get; set; }
        public bool mute { get; set; }
        public bool isPlaying => false;
        public void Play() { }
    }

    public partial struct AnimatorStateInfo
    {
        public float normalizedTime { get; set; }
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        /// <summary>
        /// Uses string.GetHashCode, not Unity's own hash, so these ids differ from the ones Unity
        /// gives for the same name.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetBool(string name, bool value) => _parameters[StringToHash(name)] = value;
        public void SetFloat(string name, float value) => _parameters[StringToHash(name)] = value;
        public void SetTrigger(string name) => _parameters[StringToHash(name)] = true;
        public void ResetTrigger(string name) => _parameters.Remove(StringToHash(name));
        public void Play(string stateName) { }
        public void SetTrigger(int id) => _parameters[id] = true;
        public void ResetTrigger(int id) => _parameters.Remove(id);
        public void Play(int stateNameHash) { }
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
    }
}
