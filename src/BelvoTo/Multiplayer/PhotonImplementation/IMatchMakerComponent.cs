/*
 * Contract for matchmaker add-ons that are initialized with a view ID index and notified when a
 * player joins, with that player's view IDs and both player representations.
 */
using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Realtime;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    public interface IMatchMakerComponent
    {
        void Initialize(int viewIdIndex);
        void OnNewPlayerJoined(int[] viewIds , Player player, NetworkedPlayer netPlayer);
    }
}
