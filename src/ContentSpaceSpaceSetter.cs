using System.Xml.Serialization;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Multiplayer.PhotonImplementation;

/// <summary>
/// Removes all information about where a player is located when a content space is active
/// </summary>
public class ContentSpaceSpaceSetter : MonoBehaviour, IMatchMakerComponent
{
    public void Initialize(int viewIdIndex)
    {
    }

    /// <summary>
    /// Every player who joins gets avatar transforms converted into and out of the active content
    /// space's coordinates, so network positions stay relative to that space.
    /// </summary>
    public void OnNewPlayerJoined(int[] viewIds, Player player, NetworkedPlayer netPlayer)
    {
        netPlayer.FromNetworkSpaceConverter = new NetworkedPlayer.SpaceConverter(BelvoTo.ContentSystem.ContentSpaceManager.AvatarFromContentSpaceSpace);
        netPlayer.ToNetworkSpaceConverter = new NetworkedPlayer.SpaceConverter(BelvoTo.ContentSystem.ContentSpaceManager.AvatarToContentSpaceSpace);
    }
}
