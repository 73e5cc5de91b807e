/*
 * Shows a loudness icon over a player's avatar. Every 0.2 seconds it averages the absolute sample
 * values of the voice AudioSource's clip, maps that average through three thresholds to a low,
 * medium or high sprite, and turns the icon toward the main camera each frame. Awake caches the
 * camera and sprite transforms, and Start finds the player's Speaker and its AudioSource, which
 * Update relies on. When the Speaker is not playing, the mute sprite is shown instead.
 */
using TMPro;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Realtime;
using Photon.Pun;
using ExitGames.Client.Photon;
using Photon.Voice.Unity;

namespace VRMeetingRoom.Avatar
{
    public class UserVoiceIndicator : MonoBehaviour
    {
        [SerializeField]
        private GameObject _voiceLevel;

        /// <summary>
        /// Thresholds are compared with the mean absolute sample using strict greater-than, so a
        /// value equal to a threshold falls into the lower band.
        /// </summary>
        [SerializeField]
        private float _minAudioLevel = 0.0006f;

        [SerializeField]
        private float _midAudioLevel = 0.002f;

        [SerializeField]
        private float _maxAudioLevel = 0.005f;

        [SerializeField]
        private SpriteRenderer _voiceSprite;

        [SerializeField]
        private Sprite _lowAudio;

        [SerializeField]
        private Sprite _mediumAudio;

        [SerializeField]
        private Sprite _highAudio;
        
        [SerializeField]
        private Sprite _muteAudio;

        private float _currentUpdateTime;
        private float[] _clipData;
        /// <summary>
        /// Number of samples read per measurement, and also the divisor for the average.
        /// </summary>
        private const int SampleDataLenght = 1024;
        private const float UpdateStep = 0.2f;
        private AudioSource _audioSource;
        private Speaker _speaker;

        [System.NonSerialized] 
        public float clipLoudness;

        private Transform _cameraTransform;
        
        private Transform _voiceSpriteTransform;

        private void Awake()
        {
            // A camera tagged MainCamera must exist when Awake runs, or Camera.main is null and
            // this throws.
            _cameraTransform = Camera.main.transform;
            _voiceSpriteTransform = _voiceSprite.transform;
        }

        private void Start()
        {
            _clipData = new float[SampleDataLenght];

            NetworkedPlayer actualPlayer = GetComponentInParent<NetworkedPlayer>();
            // The Speaker must already sit under this player's NetworkedPlayer, as the spawner
            // arranges; if it is missing, the _speaker and _audioSource lookups fail.
            _speaker = actualPlayer.GetComponentInChildren<Speaker>();
            _audioSource = _speaker.GetComponent<AudioSource>();

        }

        private void Update()
        {
            _currentUpdateTime += Time.deltaTime;
            if (_currentUpdateTime >= UpdateStep)
            {
                clipLoudness = 0.0f;
                if (_audioSource.clip != null)
                {
                    // Reads 1024 samples from the current playback position; Unity's GetData wraps
                    // to the clip start when the read passes the end.
                    _audioSource.clip.GetData(_clipData, _audioSource.timeSamples);
                    foreach (float s in _clipData)
                    {
                        clipLoudness += Mathf.Abs(s);
                    }
                    // Example: samples whose absolute values sum to 3.07 give about 0.003, which
                    // is above mid (0.002) and not above max (0.005), so the medium sprite shows.
                    // With no clip, loudness stays 0.
                    clipLoudness /= SampleDataLenght;
                }
                ManageLoudness(clipLoudness);
                // Subtracting the step keeps leftover time, so uneven frame times do not stretch
                // the 0.2 s interval.
                _currentUpdateTime -= UpdateStep;
            }
        }

        protected void LateUpdate()
        {
            // Runs after every Update, so the icon faces where the camera ended up this frame.
            _voiceSpriteTransform.LookAt(_cameraTransform);
        }

        private void ManageLoudness(float loudness)
        {
            // Silence from a stopped Speaker shows the mute sprite with the icon visible, unlike
            // quiet speech, which hides it.
            if (_speaker.IsPlaying == false)
            {
                _voiceLevel.SetActive(true);
                _voiceSprite.sprite = _muteAudio;
                return;
            }


            if (loudness > _maxAudioLevel)
            {
                _voiceLevel.SetActive(true);
                _voiceSprite.sprite = _highAudio;
            }
            else if (loudness > _midAudioLevel)
            {
                _voiceLevel.SetActive(true);
                _voiceSprite.sprite = _mediumAudio;
            }
            else if (loudness > _minAudioLevel)
            {
                _voiceLevel.SetActive(true);
                _voiceSprite.sprite = _lowAudio;
            }
            else
            {
                _voiceLevel.SetActive(false);
            }
        }
    }
}
