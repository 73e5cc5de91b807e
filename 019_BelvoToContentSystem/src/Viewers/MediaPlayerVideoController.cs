using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The video controller beside the VideoViewer's media player: keeps the playback state the
    /// viewer and its controls read (position, play, mute, volume, speed, looping) and advances the
    /// position by the frame time while playing. The media player draws the frames.
    /// </summary>
    public class MediaPlayerVideoController : AbstractVideoController
    {
        private bool _isPlaying;
        private bool _isMuted;
        private bool _preparing;
        private double _time;

        public override string URL { get; set; }
        public override bool IsPlaying => _isPlaying;
        public override bool IsSeeking => false;
        public override bool IsMuted => _isMuted;
        public override float Volume { get; set; } = 1f;
        public override float PlaybackSpeed { get; set; } = 1f;
        public override double CurrentTimeInSeconds => _time;
        public override double LengthInSeconds => 0;

        public override void Prepare()
        {
            // Completes on the next frame: the viewer hands its callback over after asking.
            _preparing = true;
        }

        public override void Play()
        {
            _isPlaying = true;
        }

        public override void Pause()
        {
            _isPlaying = false;
        }

        public override void Restart()
        {
            SetTime(0);
            Play();
        }

        public override void Mute(bool mute)
        {
            _isMuted = mute;
        }

        public override void SetTime(double seconds)
        {
            _time = seconds;
            SeekCompleted();
        }

        public override (int, int) GetSize()
        {
            return (0, 0);
        }

        protected override void ApplyLooping(bool looping)
        {
            // The base keeps LoopState; a position past the end does not wrap, as the length is unknown.
        }

        private void Update()
        {
            if (_preparing)
            {
                _preparing = false;
                IsPrepared = true;
                PrepareCompleted();
            }
            if (_isPlaying)
            {
                _time += Time.deltaTime * PlaybackSpeed;
            }
        }
    }
}
