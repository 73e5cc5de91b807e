/*
 * Holds a model animation's playback state (play flag, progress, reverse, wrap mode, clip) as
 * broadcast fields, and can flatten it into ModelAnimationSerializationClass, a plain object with
 * matching auto-properties and a parameterless constructor.
 */
using System;
using Synergy.StateManager;
using UnityEngine;
using Newtonsoft.Json;

namespace Synergy.SynergyAppState
{
    public class ModelAnimationState : StateHolder<ModelAnimationState>
    {
        /// <summary>
        /// Kept out of Newtonsoft JSON output so the handler object is not serialized with the
        /// state.
        /// </summary>
        [JsonIgnore]
        public ICallbackHandler CallbackHandler; 
        
        /// <summary>
        /// Copies each field's current Value into a new object; changing the fields afterwards does
        /// not update the returned object.
        /// </summary>
        public ModelAnimationSerializationClass ToSerializationClass()
        {
            return new ModelAnimationSerializationClass()
            {
                PlayState = this.PlayState.Value,
                Progress = this.Progress.Value,
                Reverse = this.Reverse.Value,
                WrapMode = this.WrapMode.Value,
                Clip = this.Clip.Value
            };
        }
        [SetAndBroadcast]
        public StateField<bool> PlayState = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<float> Progress = new StateField<float>();

        [SetAndBroadcast]
        public StateField<bool> Reverse = new StateField<bool>();

        [SetAndBroadcast]
        public StateField<WrapMode> WrapMode = new StateField<WrapMode>();

        [SetAndBroadcast]
        public StateField<string> Clip = new StateField<string>();

        public interface ICallbackHandler
        {
            void BroadcastProgress();
        }
    }

    public class ModelAnimationSerializationClass
    {

        public bool PlayState { get; set; } 
        public float Progress { get; set; } 
        public bool Reverse { get; set; } 
        public WrapMode WrapMode { get; set; } 
        public string Clip { get; set; } 

        public ModelAnimationSerializationClass()
        {
        }
    }
}
