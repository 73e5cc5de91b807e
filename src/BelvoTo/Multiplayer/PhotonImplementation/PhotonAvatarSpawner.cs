/*
 * Builds and wires avatars for players as they are reported joining. For the local player it
 * reuses or creates the single local avatar, and for anyone else it instantiates a fresh remote
 * avatar. The avatar is named after the player's nickname and hung under that player's
 * NetworkedPlayer. The NetworkedPlayer is told to track it and is initialized, and at the end of
 * the frame every INetworkedAvatarComponent below it, active or not, is initialized. Messages
 * announce local and remote avatar spawns.
 */
using System.Collections;
using MessageSystem;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    public class PhotonAvatarSpawner : MonoBehaviour, IMatchMakerComponent
    {
        public GameObject _localPlayerPrefab;
        public GameObject _otherPlayerPrefab;
        public bool _spawnAvatarInstant;
        [SerializeField] private bool _reparentAvatarOnDisconnect = false;
        [SerializeField] private bool _dontDestroyOnLoad = false;
        private GameObject _spawnedLocalPlayer;

        /// <summary>
        /// With _spawnAvatarInstant set, the local avatar exists before any player joins, and
        /// SpawnRelevantAvatar later reuses it instead of instantiating a second one.
        /// </summary>
        private void Awake()
        {
            if (_spawnAvatarInstant)
            {
                _spawnedLocalPlayer = Instantiate(_localPlayerPrefab);
            }
        }

        private void CreateNewAvatar()
        {
            if (_spawnedLocalPlayer != null)
            {
                Destroy(_spawnedLocalPlayer);
            }

            _spawnedLocalPlayer = Instantiate(_localPlayerPrefab);
        }

        /// <summary>
        /// Does nothing with viewIdIndex.
        /// </summary>
        public void Initialize(int viewIdIndex)
        {
        }

        public void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer)
        {
            // A null player ends here without spawning anything.
            if (player == null)
            {
                return;
            }

            var avatar = SpawnRelevantAvatar(player);

            if (avatar == null)
            {
                Debug.LogError("Failed to spawn Player Avatar.");
                return;
            }

            if (avatar.GetTransform() == null)
            {
                Debug.LogError("Failed to get Transform from Player Avatar " + avatar);
                return;
            }

            // With worldPositionStays false, the avatar's prefab-local position and rotation are
            // applied relative to the NetworkedPlayer instead of being preserved in world space.
            avatar.GetTransform().SetParent(netPlayer.transform, false);

            // Marks the NetworkedPlayer root, which now carries the avatar as a child, to survive
            // scene loads.
            if (_dontDestroyOnLoad)
            {
                DontDestroyOnLoad(netPlayer.gameObject);
            }

            netPlayer.SetTrackedPlayer(avatar);
            netPlayer.DetachAvatarOnDestroy = false;
            netPlayer.SetPlayerTagObject(avatar.GetTransform().gameObject);
            netPlayer.NetworkInitialize();
            StartCoroutine(InitializeComponents(netPlayer.transform));

            // The local case already sent LocalAvatarSpawned inside SpawnRelevantAvatar, so only
            // remote avatars are announced here.
            if (!player.IsLocal)
            {
                MessageManager.SendMessage(MessageID.NonLocalAvatarSpawned, avatar.GetTransform().gameObject);
            }
        }

        private IPlayerAvatar SpawnRelevantAvatar(Player player)
        {
            if (player == null)
            {
                return null;
            }

            GameObject avatarReference;
            if (player.IsLocal)
            {
                // Created lazily if Awake did not already do it. The same object is reused on
                // every later local join, and LocalAvatarSpawned is sent each time.
                if (_spawnedLocalPlayer == null)
                {
                    _spawnedLocalPlayer = Instantiate(_localPlayerPrefab);
                }

                if (_dontDestroyOnLoad)
                {
                    DontDestroyOnLoad(_spawnedLocalPlayer);
                }

                avatarReference = _spawnedLocalPlayer;

                MessageManager.SendMessage(MessageID.LocalAvatarSpawned, _spawnedLocalPlayer);
            }
            else
            {
                avatarReference = Instantiate(_otherPlayerPrefab);
            }

            var nwPlayer = avatarReference.GetComponent<IPlayerAvatar>();

            // Returns null when the prefab lacks an IPlayerAvatar, and OnNewPlayerJoined then logs
            // and stops before parenting.
            if (nwPlayer == null)
            {
                Debug.LogError($"Can't find Component component on {avatarReference.name}");
                return null;
            }

            nwPlayer.SetPlayerName(player.NickName);

            return nwPlayer;
        }

        private static IEnumerator InitializeComponents(Transform netPlayer)
        {
            // Waits until the end of the current frame, after the caller's parenting and
            // NetworkInitialize. The true argument below includes inactive children.
            yield return new WaitForEndOfFrame();

            var childNwComponents = netPlayer.GetComponentsInChildren<INetworkedAvatarComponent>(true);

            foreach (var nwComponent in childNwComponents)
            {
                nwComponent.Initialize();
            }
        }
    }
}
