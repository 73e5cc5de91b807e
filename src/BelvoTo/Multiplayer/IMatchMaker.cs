/*
 * Defines the matchmaking contract the rest of the game uses, independent of any network backend.
 * It covers a current ConnectionState with a change event, a latest error code and message,
 * connection settings, reconnect control and a set of lifecycle events. It also has calls to
 * connect, to create, join and leave rooms, and to read or write room and player properties as
 * string dictionaries. Every action method returns void, so callers start an action such as
 * Connect or CreateRoom and learn the outcome through the matching Succeeded or Failed event.
 */
using System;
using System.Collections.Generic;
using BelvoTo.Multiplayer.PlayerHandling;

namespace BelvoTo.Multiplayer
{
    public interface IMatchMaker
    {
        // State Management
        ConnectionState State { get; }
        /// <summary>
        /// Carries two ConnectionState values per change, so a handler can react to the transition
        /// and not just to the final state.
        /// </summary>
        event Action<ConnectionState, ConnectionState> ConnectionStateChanged;
        
        // Errors
        MatchmakerErrorCode LatestErrorCode { get; }
        string LatestErrorMessage { get; }
        event Action<MatchmakerErrorCode, string> ErrorCodeChanged;
        void ClearLatestErrorCode();

        #region Init & Other PropertySet and Gets
        int MaxPlayersPerRoom { get; }
        int MaxPlayersCurrentSetting { get; set; }
        string EnterpriseNameServerAdress { get; set; }
        bool AutoConnect { get; set; }
        bool AutoJoinRandomRoom { get; set; }
        bool IsConnected { get; }
        bool OfflineMode { get; set; }
        string UserDisplayName { get; set; } 
        NetworkedPlayer LocalPlayer { get; }
        
        #endregion

        #region Reconnect Handling
        bool IsReconnecting { get; }
        void StopReconnecting();
        event Action<bool> OnReconnectChanged;


        #endregion
        
        #region Events
        event Action EventTryToConnect;
        event Action<string> EventConnectFailed;
        event Action EventConnectSucceeded;
        event Action EventDisconnecting;
        event Action<RoomEntry[]> EventRoomListUpdated;
        event Action<string, int> EventTryToCreateRoom;
        event Action EventCreateRoomSucceeded;
        /// <summary>
        /// Room create and join failures report a short code alongside the message text.
        /// </summary>
        event Action<short, string> EventCreateRoomFailed;
        event Action<short, string> EventJoinRoomFailed;
        event Action EventJoinRoomSucceeded;
        event Action EventLeftRoom;
        event Action<string,string> EventRemotePlayerJoinedRoom;
        event Action<string,string> EventRemotePlayerLeftRoom;
        event Action<NetworkedPlayer> EventNewNetworkedPlayerJoined;
        event Action<Dictionary<string, string>> EventRoomOptionsChanged;
        #endregion
        
        #region Connection & Room Actions
        void Connect();
        void Disconnect();
        void JoinRoom(string roomName = null, bool autoCreate = false);
        void AddOrChangeCreateRoomOption(string key, string value);
        void AddOrChangeCreateLobbyOption(string key, string value);
        /// <summary>
        /// The lobby options and room properties default to null and createOrJoin defaults to
        /// false, so the shortest call needs only a name, a password and a user limit.
        /// </summary>
        void CreateRoom(string roomName, string password, int maxUsers, Dictionary<string, string> extraLobbyOptions = null, Dictionary<string, string> roomProperties = null, bool createOrJoin = false);
        int GetMaxUsers();
        void LeaveRoom();
        RoomEntry[] GetLatestRoomList();
        
        void SetRoomProperties(Dictionary<string, string> properties);
        bool TryGetRoomProperty<T>(object key, out T value,  T defaultValue = default(T));
        Dictionary<string, string> GetRoomProperties();
        
        void SetLocalPlayerProperties(Dictionary<string, string> properties);
        Dictionary<string, string> GetPlayerProperties(string playerId);
        string GetPlayerDisplayName(string playerId);

        List<string> GetOtherPlayerIds();
        NetworkedPlayer GetNetworkedPlayer(string playerId);
        #endregion
        
    }
}
