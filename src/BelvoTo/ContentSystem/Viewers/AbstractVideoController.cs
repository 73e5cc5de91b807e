using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Plays the video of a VideoViewer. Subclasses drive a video player; this base keeps the
    /// state the viewer and its controls share while seeking, stopping and preparing.
    /// </summary>
    public abstract class AbstractVideoController : MonoBehaviour
    {
        private Action _onPrepareCompleted;
        private Action _onSeekCompleted;
        private bool _loopState;

        public event Action OnBroadcastUpdate;
        public event Action<bool> OnLoopStateSet;

        public bool IsPrepared { get; set; }
        public bool WasPlayingLastFrame { get; set; }
        public bool IsFastForwarding { get; set; }

        /// <summary>
        /// Set by a stop: the seek to the start it made ends in a pause.
        /// </summary>
        public bool Stopping { get; set; }

        /// <summary>
        /// A seek asked for while another was running, to ReSeekTo seconds once that one lands.
        /// </summary>
        public bool ReSeek { get; set; }
        public double ReSeekTo { get; set; }

        public abstract string URL { get; set; }
        public abstract bool IsPlaying { get; }
        public abstract bool IsSeeking { get; }
        public abstract bool IsMuted { get; }
        public abstract float Volume { get; set; }
        public abstract float PlaybackSpeed { get; set; }
        public abstract double CurrentTimeInSeconds { get; }
        public abstract double LengthInSeconds { get; }

        public bool LoopState
        {
            get => _loopState;
            set
            {
                _loopState = value;
                ApplyLooping(value);
                OnLoopStateSet?.Invoke(value);
            }
        }

        public abstract void Prepare();
        public abstract void Play();
        public abstract void Pause();
        public abstract void Restart();
        public abstract void Mute(bool mute);
        public abstract void SetTime(double seconds);

        /// <summary>
        /// Width and height of the video in pixels.
        /// </summary>
        public abstract (int, int) GetSize();

        protected abstract void ApplyLooping(bool looping);

        public void SetPrepareCompleted(Action onPrepareCompleted)
        {
            _onPrepareCompleted = onPrepareCompleted;
        }

        public void SetSeekCompleted(Action onSeekCompleted)
        {
            _onSeekCompleted = onSeekCompleted;
        }

        protected void PrepareCompleted()
        {
            _onPrepareCompleted?.Invoke();
        }

        protected void SeekCompleted()
        {
            _onSeekCompleted?.Invoke();
        }

        /// <summary>
        /// A skip by the user, within the video's length, that the other clients follow.
        /// </summary>
        public void UserSkipSeconds(int seconds)
        {
            SetTime(System.Math.Clamp(CurrentTimeInSeconds + seconds, 0, LengthInSeconds));
            OnBroadcastUpdate?.Invoke();
        }
    }
}
