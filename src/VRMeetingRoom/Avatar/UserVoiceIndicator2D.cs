/*
 * Measures voice loudness and picks a sprite the same way as the 3D indicator, but draws onto a UI
 * Image. It decides mute from the player's networked MicOn custom property rather than the
 * Speaker's playing state. Start resolves the Photon player, Speaker, Recorder and AudioSource
 * from the parent NetworkedPlayer. Every 0.2 seconds Update averages the clip samples and hands
 * the result to ManageLoudness. The icon is never turned toward the camera.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.VRVoiceConnector;
using Photon.Realtime;
using Photon.Pun;
using ExitGames.Client.Photon;
using Photon.Voice.Unity;

namespace VRMeetingRoom.Avatar
{
    public class UserVoiceIndicator2D : MonoBehaviour
    {
        [SerializeField]
        private GameObject _voiceLevel;

        /// <summary>
        /// Strict greater-than comparisons against the mean absolute sample; a value at or below
        /// min hides the level object.
        /// </summary>
        [SerializeField]
        private float _minAudioLevel = 0.0006f;

        [SerializeField]
        private float _midAudioLevel = 0.002f;

        [SerializeField]
        private float _maxAudioLevel = 0.005f;

        [SerializeField]
        private Image _voiceSprite;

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
        private const int SampleDataLenght = 1024;
        private const float UpdateStep = 0.2f;
        private AudioSource _audioSource;
        // member variables
        ExitGames.Client.Photon.Hashtable _playerprops;
        /// <summary>
        /// Photon player whose MicOn property decides the mute state; while it is null, the
        /// indicator shows muted.
        /// </summary>
        private Player _player;
        private int _viewerID = 0; 
        private Speaker _speaker;
        private Recorder _recorder;

        [System.NonSerialized]
        public float clipLoudness = 0;

        private Transform _cameraTransform;

        private Transform _voiceSpriteTransform;

        public bool _micOn;

        private int _mutedPlayer;

        void Awake()
        {
            _cameraTransform = Camera.main.transform;
            _voiceSpriteTransform = _voiceSprite.transform;
        }

        // Use this for initialization
        void Start()
        {
            _clipData = new float[SampleDataLenght];

            NetworkedPlayer actualPlayer = GetComponentInParent<NetworkedPlayer>();
            // PlayerMicOn reads custom properties from this player, so the indicator follows what
            // that player's PlayerAudio published.
            _player = actualPlayer.PhotonPlayer;
            _speaker = actualPlayer.GetComponentInChildren<Speaker>();
            _recorder = actualPlayer.GetComponentInChildren<Recorder>();
            _audioSource = _speaker.GetComponent<AudioSource>();
        }

        /// <summary>
        /// A missing player or missing MicOn key counts as off, so a player who has not yet
        /// published a state appears muted. The cast expects the stored value to be a bool.
        /// </summary>
        bool PlayerMicOn()
        {
            if (_player == null)
                return false;
            if (_player.CustomProperties.TryGetValue(PlayerAudio.PLAYERAUDIOKEY_MICON, out object micObject) == true)
                return (bool)micObject;
            else
                return false;
        }

        // Update is called once per frame
        void Update()
        {
            _currentUpdateTime += Time.deltaTime;
            if (_currentUpdateTime >= UpdateStep)
            {
                clipLoudness = 0f;
                if (_audioSource.clip != null)
                {
                    // Reads SampleDataLenght samples from the current playback position into the
                    // reused buffer, so no array is allocated per measurement.
                    _audioSource.clip.GetData(_clipData, _audioSource.timeSamples);
                    foreach (float s in _clipData)
                    {
                        clipLoudness += Mathf.Abs(s);
                    }
                    // Example: absolute samples summing to 1.024 give 0.001, above min 0.0006 and
                    // below mid 0.002, so the low sprite shows.
                    clipLoudness /= SampleDataLenght;
                }
                ManageLoudness(clipLoudness);
                // Leftover time carries over, so the interval stays 0.2 s on average across uneven
                // frames.
                _currentUpdateTime -= UpdateStep;
            }
        }

        protected void LateUpdate()
        {
        }

        private void ManageLoudness(float loudness)
        {
            // The mute sprite follows the published MicOn flag, even if audio is still arriving at
            // the Speaker.
            if (PlayerMicOn() == false)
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
                // Below the minimum, the level object is deactivated and the sprite is left
                // unchanged, so it reappears with its last sprite until the next measurement
                // replaces it.
                _voiceLevel.SetActive(false);
            }
        }
    }
}
