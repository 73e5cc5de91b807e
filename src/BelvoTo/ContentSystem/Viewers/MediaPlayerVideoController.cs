using RenderHeads.Media.AVProVideo;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// The video controller beside the VideoViewer's media player: keeps the playback state the
    /// viewer and its controls read (position, play, mute, volume, speed, looping) and advances the
    /// position by the frame time while playing, up to the end: there it stops, or starts again from 0
    /// when looping. The media player opens the file and tells its length and size.
    /// </summary>
    public class MediaPlayerVideoController : AbstractVideoController
    {
        private bool _isPlaying;
        private bool _isMuted;
        private bool _preparing;
        private MediaPlayer _mediaPlayer;
        private double _time;

        public override string URL { get; set; }
        public override bool IsPlaying => _isPlaying;
        public override bool IsSeeking => false;
        public override bool IsMuted => _isMuted;
        public override float Volume { get; set; } = 1f;
        public override float PlaybackSpeed { get; set; } = 1f;
        public override double CurrentTimeInSeconds => _time;
        public override double LengthInSeconds => _mediaPlayer != null ? _mediaPlayer.DurationSeconds : 0;

        public override void Prepare()
        {
            // Completes on the next frame, once the file is open: the viewer hands its callback over after asking.
            _mediaPlayer = GetComponent<MediaPlayer>();
            _preparing = _mediaPlayer.OpenMedia(URL);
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
            return _mediaPlayer != null ? (_mediaPlayer.VideoWidth, _mediaPlayer.VideoHeight) : (0, 0);
        }

        protected override void ApplyLooping(bool looping)
        {
            // The base keeps LoopState, which Update reads at the end of the video.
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
                if (_time >= LengthInSeconds)
                {
                    _time = LoopState ? 0 : LengthInSeconds;
                    _isPlaying = LoopState;
                }
            }
        }
    }
}
