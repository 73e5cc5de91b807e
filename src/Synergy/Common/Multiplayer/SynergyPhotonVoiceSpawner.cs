/*
 * Spawns a Photon voice chat setup for each player who joins, choosing the prefab from the
 * platform and attaching it to the player's transform or head. The platform comes from a
 * PlatformState singleton that Initialize waits for, so spawns before that resolves fall back to
 * the VR prefab. Only the local player's setup records, and only remote players' setups play
 * audio. On audio configuration changes, and on iOS resume or focus, the local Recorder is toggled
 * off and on again. A five-second quarantine window keeps the change that this restart may trigger
 * from starting another restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.VRVoiceConnector;

namespace Synergy.Common.Multiplayer
{
    public class SynergyPhotonVoiceSpawner : MonoBehaviour, IMatchMakerComponent
    {
        [SerializeField] public GameObject _vrVoiceChatSetupPrefab;
        [SerializeField] public GameObject _pcVoiceChatSetupPrefab;
        [SerializeField] public GameObject _iosVoiceChatSetupPrefab;
        [SerializeField] public GameObject _macVoiceChatSetupPrefab;
        [SerializeField] public GameObject _visionOSVoiceChatSetupPrefab;

        /// <summary>
        /// When true, the setup is parented to the head with its local pose reset; otherwise it
        /// keeps its local pose under the player root.
        /// </summary>
        [SerializeField] private bool _followCamera = false;//If true, the voice chat setup will follow the camera instead of being parented to the player

        /// <summary>
        /// Stays null until the PlatformState singleton resolves after Initialize; every use checks
        /// for null.
        /// </summary>
        private PlatformState _platformState;

        /// <summary>
        /// Index into the viewIds array passed to OnNewPlayerJoined that selects this component's
        /// Photon view id.
        /// </summary>
        private int _viewIdIndex;

        /// <summary>
        /// Time.time before which the next audio configuration change is ignored; 0 means no
        /// quarantine.
        /// </summary>
        private float _restartRecorderQuarantineEndTime = 0f;
        
        private void Start()
        {
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
        }

        private void OnDestroy()
        {
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            // Runs only on iOS and only after Initialize has resolved the platform; resume and
            // focus often arrive together, and the quarantine absorbs the second call.
            if (!pauseStatus && _platformState != null && _platformState.PlatformType == PlatformState.Type.iOS)
            {
                Debug.Log("Restarting audio recorder when application resumed");
                OnAudioConfigurationChanged(true);
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            if (focus && _platformState != null && _platformState.PlatformType == PlatformState.Type.iOS)
            {
                Debug.Log("Restarting audio recorder when application focused");
                OnAudioConfigurationChanged(true);
            }
        }

        private void OnAudioConfigurationChanged(bool changed)
        {
            // A call inside the window is swallowed, and the window is cleared, so only one event
            // is ignored. For example, a restart at t=10 sets the end to 15; an event at 11 is
            // ignored and the end resets to 0, so an event at 12 restarts again.
            if (Time.time < _restartRecorderQuarantineEndTime)
            {
                Debug.Log("Ignoring audio configuration change event which we caused by restarting recorder");
                _restartRecorderQuarantineEndTime = 0f;
                return;
            }
            
            // The window is armed before looking up the recorder, so a repeat call within 5 s is
            // ignored even while the coroutine runs.
            _restartRecorderQuarantineEndTime = Time.time + 5f;
            // Looks up the local player's networked object by actor number and takes the first
            // Recorder beneath it; with no player object the recorder is null.
            var playerObj = (MatchMakerReference.Implementation as PhotonMatchMaker).GetNetworkedPlayer(PhotonNetwork.LocalPlayer.ActorNumber.ToString());
            Recorder recorder = playerObj?.GetComponentInChildren<Recorder>();

            StartCoroutine(RestartRecorder(recorder));
        }
        
        private IEnumerator RestartRecorder(Recorder recorder)
        {
            // With no recorder, nothing is toggled, so the window is cleared and the next real
            // change is not ignored.
            if (recorder == null)
            {
                _restartRecorderQuarantineEndTime = 0;
                yield break;
            }

            Debug.Log("Restarting audio recorder");
            // The recorder is off for about one second between the end of the frame and being
            // enabled again.
            yield return new WaitForEndOfFrame();
            recorder.enabled = false;
            yield return new WaitForSeconds(1);
            recorder.enabled = true;
        }

        public void Initialize(int viewIdIndex)
        {
            _viewIdIndex = viewIdIndex;

            // The callback may run later, so spawns before it resolve treat the platform as
            // unknown.
            SynergyStateManager.WaitForSingleton<PlatformState>(this, () =>
            {
                _platformState = SynergyStateManager.GetSingleton<PlatformState>(false);  
            });
        }
        
        public void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer) 
        {
            // Nothing is spawned for a null player. netPlayer must be non-null because the setup
            // is parented to it.
            if (player == null) return;

            PhotonObjectFactory factory = new PhotonObjectFactory();
            GameObject newVoiceChatSetup;
            // visionOS is checked before PlatformType, so it wins over any PlatformType value.
            if (_platformState != null && _platformState.IsVisionOS)
            {
                newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _visionOSVoiceChatSetupPrefab);
            }
            else if (_platformState != null)
            {
                switch (_platformState.PlatformType.Value)//use PlatformType instead of RuntimePlatform so we have more control to override like when we are in WebGL but can run VR
                {
                    case PlatformState.Type.VR:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _vrVoiceChatSetupPrefab);
                        break;
                    case PlatformState.Type.PC:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _pcVoiceChatSetupPrefab);
                        break;
                    // WebGL, unknown types and an unresolved platform all use the VR prefab.
                    case PlatformState.Type.WebGL:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _vrVoiceChatSetupPrefab);
                        break;
                    case PlatformState.Type.iOS:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _iosVoiceChatSetupPrefab);
                        break;
                    case PlatformState.Type.Mac:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _macVoiceChatSetupPrefab);
                        break;
                    default:
                        newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _vrVoiceChatSetupPrefab);
                        break;
                }
            }
            else
            {
                newVoiceChatSetup = factory.SpawnObject(viewIds[_viewIdIndex], _vrVoiceChatSetupPrefab);
            }

            if (!_followCamera)
            {
                newVoiceChatSetup.transform.SetParent(netPlayer.transform, false);
            }
            else
            {
                newVoiceChatSetup.transform.SetParent(netPlayer.HeadTransform, false);
                newVoiceChatSetup.transform.localPosition = Vector3.zero;
                newVoiceChatSetup.transform.localRotation = Quaternion.identity;
            }

            // Each prefab is expected to carry a Recorder and an AudioSource on its root object.
            Recorder recorder = newVoiceChatSetup.GetComponent<Recorder>();
            // Only the local player's setup captures the microphone; remote copies also have
            // transmission turned off below.
            recorder.enabled = player.IsLocal;

            if (player.IsLocal)
                PlayerAudio.UpdateVoiceEnabledState();
            else
                recorder.TransmitEnabled = false;
            // Playback is enabled only on remote players' setups, so the local voice is not played
            // back on this client.
            newVoiceChatSetup.GetComponent<AudioSource>().enabled = !player.IsLocal;
        }
    }
}
