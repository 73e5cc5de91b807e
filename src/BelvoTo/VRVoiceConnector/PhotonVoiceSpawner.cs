/*
 * Spawns a networked voice-chat object for each joining player, parents it under that player's
 * avatar body or head, and sets it up so the local player's copy records while remote copies only
 * play audio. Initialize must run before OnNewPlayerJoined, because the stored index picks which
 * of the passed view ids the spawned object gets. For the local player, whether the mic transmits
 * is left to PlayerAudio.
 */
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;

namespace BelvoTo.VRVoiceConnector
{
    public class PhotonVoiceSpawner : MonoBehaviour, IMatchMakerComponent
    {
        [SerializeField]
        public GameObject _voiceChatSetupPrefab;

        [SerializeField]
        private bool _followCamera = false;

        /// <summary>
        /// Position in the viewIds array handed to OnNewPlayerJoined; each spawner reads only this
        /// slot.
        /// </summary>
        private int _viewIdIndex;

        public void Initialize(int viewIdIndex)
        {
            _viewIdIndex = viewIdIndex;
        }

        public void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer)
        {
            if (player == null)
                return;

            // An index outside viewIds throws here, so the matchmaker must supply at least
            // _viewIdIndex + 1 ids.
            GameObject voiceObject = new PhotonObjectFactory().SpawnObject(viewIds[_viewIdIndex], _voiceChatSetupPrefab);
            // set the parent to the player
            if (_followCamera == false)
            {
                voiceObject.transform.SetParent(netPlayer.transform, false);
            }
            else
            {
                voiceObject.transform.SetParent(netPlayer.HeadTransform, false);
                // SetParent with false keeps the prefab's local offsets, so zeroing them puts the
                // voice object exactly on the head transform.
                voiceObject.transform.localPosition = Vector3.zero;
                voiceObject.transform.localRotation = Quaternion.identity;
            }
            
            Recorder recorder = voiceObject.GetComponent<Recorder>();
            // Only the local player's Recorder runs; below, the local AudioSource is turned off
            // and the remote ones stay on for playback.
            recorder.enabled = player.IsLocal;

            if (player.IsLocal == true)
            {
                // The recorder now exists, so PlayerAudio re-applies the wanted mic state to it
                // and publishes that state to other players.
                PlayerAudio.UpdateVoiceEnabledState();
            }
            else
                recorder.TransmitEnabled = false;

            voiceObject.GetComponent<AudioSource>().enabled = !player.IsLocal;
        }
    }
}
