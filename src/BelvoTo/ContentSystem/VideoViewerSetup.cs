using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for video contents.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class VideoViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Defaults play and loop at full volume. Muting is a separate flag from Volume.
        /// </summary>
        public bool PlayState;
        public float Progress;
        public bool MuteState;
        public float Volume;
        public bool LoopState;

        /// <summary>
        /// MuteState is left false.
        /// </summary>
        public VideoViewerSetup()
        {
            PlayState = true;
            Progress = 0f;
            LoopState = true;
            Volume = 1f;
        }

        /// <summary>
        /// Lists only the playback fields.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            result += $"PlaysState: {PlayState}. \n";
            result += $"Progress: {Progress}. \n";
            result += $"MuteState: {MuteState}. \n";
            result += $"Volume: {Volume}. \n";
            result += $"LoopState: {LoopState}.";

            return result;
        }
    }
}
