// Stand-in for Photon Realtime (Photon.Realtime): players, rooms, room options, the callback interfaces and
// error codes. There is no server: the one local client plays alone (see PhotonNetwork in Pun.cs), and the rooms
// it sees are those it created itself.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal) { ActorNumber = actorNumber; IsLocal = isLocal; }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; } = "";
        public object TagObject { get; set; }
        public Hashtable CustomProperties { get; set; } = new Hashtable();

        /// <summary>The player with this actor number in the room this client is in (null if there is none).</summary>
        public Player Get(int id) => PhotonNetwork.CurrentRoom?.GetPlayer(id);

        /// <summary>Merges the properties (a null value removes its key); in a room, OnPlayerPropertiesUpdate follows on the
        /// next frame. With expected values the change is made then, only if they still match.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null) =>
            PhotonNetwork.SetProperties(CustomProperties, propertiesToSet, expectedProperties, changed => PhotonNetwork.RaiseInRoom<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(this, changed)));

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class RoomInfo
    {
        internal RoomInfo(string name) => Name = name;

        public bool RemovedFromList { get; internal set; }
        public string Name { get; }
        public int PlayerCount { get; internal set; }
        public byte MaxPlayers { get; internal set; }
        public bool IsOpen { get; internal set; } = true;
        public bool IsVisible { get; internal set; } = true;
        public Hashtable CustomProperties { get; internal set; } = new Hashtable();

        public override bool Equals(object other) => other is RoomInfo r && r.Name == Name;
        public override int GetHashCode() => Name?.GetHashCode() ?? 0;
        public override string ToString() => "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," + (IsOpen ? "open" : "closed") + " " + PlayerCount + "/" + MaxPlayers + " players.";
    }

    public class Room : RoomInfo
    {
        internal Room(string name, RoomOptions options) : base(name)
        {
            options ??= new RoomOptions();
            (MaxPlayers, IsOpen, IsVisible, CleanupCacheOnLeave) = (options.MaxPlayers, options.IsOpen, options.IsVisible, options.CleanupCacheOnLeave);
            if (options.CustomRoomProperties != null)
                foreach (var p in (Dictionary<object, object>)options.CustomRoomProperties) if (p.Key is string) CustomProperties[p.Key] = p.Value;
            PropertiesListedInLobby = options.CustomRoomPropertiesForLobby ?? new string[0];
        }

        internal readonly bool CleanupCacheOnLeave;
        internal int MasterClientId;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public string[] PropertiesListedInLobby { get; }
        /// <summary>
        /// Setting MaxPlayers, IsOpen or IsVisible here only stores the value on this object and
        /// raises no callback, unlike Photon, whose Room setters also send the change to the server
        /// when it differs.
        /// </summary>
        public new byte MaxPlayers { get => base.MaxPlayers; set => base.MaxPlayers = value; }
        public new bool IsOpen { get => base.IsOpen; set => base.IsOpen = value; }
        public new bool IsVisible { get => base.IsVisible; set => base.IsVisible = value; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        /// <summary>Merges the properties (a null value removes its key); for the room this client is in,
        /// OnRoomPropertiesUpdate follows on the next frame. With expected values the change is made then, only if they still match.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null) =>
            PhotonNetwork.SetProperties(CustomProperties, propertiesToSet, expectedProperties, changed =>
            {
                if (PhotonNetwork.CurrentRoom == this) PhotonNetwork.RaiseInRoom<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
            });

        // What a lobby lists of this room.
        internal RoomInfo Listing() => new RoomInfo(Name)
        {
            PlayerCount = PlayerCount, MaxPlayers = MaxPlayers, IsOpen = IsOpen, IsVisible = IsVisible,
            CustomProperties = PropertiesListedInLobby.Where(CustomProperties.ContainsKey).Aggregate(new Hashtable(), (h, k) => { h[k] = CustomProperties[k]; return h; })
        };
    }

    public class RoomOptions
    {
        public byte MaxPlayers;
        public bool IsVisible = true;
        public bool IsOpen = true;
        public bool CleanupCacheOnLeave = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby;
    }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class TypedLobbyInfo : TypedLobby { }
    public class RegionHandler { }
    public class FriendInfo { }

    public class AppSettings
    {
        public string AppIdRealtime;
        public string AppIdVoice;
        public string Server;
        public string AppVersion;
        public ConnectionProtocol Protocol;
        public int Port;
    }

    public enum ClientState
    {
        PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, JoiningLobby, JoinedLobby, Joining, Joined, Leaving, Disconnecting, Disconnected
    }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic, DisconnectByServerReasonUnknown,
        InvalidAuthentication, CustomAuthenticationFailed, AuthenticationTicketExpired, MaxCcuReached, InvalidRegion,
        OperationNotAllowedInCurrentState, DisconnectByClientLogic
    }

    /// <summary>Photon's operation result codes (those this client can meet).</summary>
    public static class ErrorCode
    {
        public const short GameIdAlreadyExists = 32766;
        public const short GameFull = 32765;
        public const short GameClosed = 32764;
        public const short NoRandomMatchFound = 32760;
        public const short GameDoesNotExist = 32758;
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
        void OnRegionListReceived(RegionHandler regionHandler);
        void OnCustomAuthenticationResponse(Dictionary<string, object> data);
        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();
        void OnLeftLobby();
        void OnRoomListUpdate(List<RoomInfo> roomList);
        void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    /// <summary>The client behind PhotonNetwork; here only its callback registry.</summary>
    public class LoadBalancingClient
    {
        internal LoadBalancingClient() { }
        public void AddCallbackTarget(object target) => PhotonNetwork.AddCallbackTarget(target);
        public void RemoveCallbackTarget(object target) => PhotonNetwork.RemoveCallbackTarget(target);
    }
}
