/*
 * Gives each newly joined networked player a colour from a fixed palette, chosen by Photon actor
 * number, so the same actor number always yields the same colour.
 */
using Photon.Realtime;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.PlayerHandling;

namespace BelvoTo.Multiplayer.Utilities
{
    public class PlayerAvatarColorController : MonoBehaviour
    {
        [SerializeField] private PhotonMatchMaker _photonMatchMaker;
        
        [SerializeField]
        private Color[] _uniqueColors =
        {
            Color.blue,
            Color.red,
            new Color32(255, 215, 0,255),
            new Color32(199,21,133,255),
            Color.green,
            Color.cyan,
            new Color32(0,100,0,255),
            new Color32(30,144,255, 255)
        };

        private void Awake()
        {
            // Subscribes in Awake, so _photonMatchMaker must already be set in the inspector when
            // the object wakes.
            _photonMatchMaker.EventNewNetworkedPlayerJoined += OnNewNetworkedPlayerJoined;
        }

        private Color GetUniqueColor(int id)
        {
            // The palette index wraps around. With eight colours, actor number 10 gives id 9 and
            // index 1, the same colour as actor 2.
            return _uniqueColors[id % _uniqueColors.Length];
        }

        private void OnNewNetworkedPlayerJoined(NetworkedPlayer networkedPlayer)
        {
            var color = GetUniqueColor(networkedPlayer.PhotonPlayer.ActorNumber - 1);
            networkedPlayer.GetTrackedPlayer().SetColor(color);
        }
    }
}
