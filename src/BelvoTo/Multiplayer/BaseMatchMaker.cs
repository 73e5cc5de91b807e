/*
 * Abstract base for a matchmaking component that registers itself as the one implementation behind
 * MatchMakerReference. It tracks connection state, reconnect status and the latest error, and
 * exposes the events that other code subscribes to. Subclasses do the networking through the
 * abstract connect, room and property members. They report outcomes by calling the protected
 * SetState, SetError, SetReconnecting and Fire helpers, and each helper raises the matching event.
 * Room and lobby options collected through the AddOrChange calls are kept in two string
 * dictionaries, which subclasses read when they create a room.
 */
using Hashtable = ExitGames.Client.Photon.Hashtable;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace BelvoTo.Multiplayer
{
	public abstract class BaseMatchMaker : MonoBehaviourPunCallbacks, IMatchMaker
	{
		/// <summary>
		/// Starts as Disconnected and changes only through SetState, which raises
		/// ConnectionStateChanged.
		/// </summary>
		public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
		/// <summary>
		/// Empty until SetError runs; after that it holds the given message or, when no message was
		/// given, the error code's name.
		/// </summary>
		public string LatestErrorMessage { get; private set; } = "";
		// ReSharper disable once InconsistentNaming
		public const string UsernamePlayerprefKey = "Prefs_Username_k10bg091j2b";

		[Header("Settings")]
		[SerializeField] private int _maxPlayersPerRoom = 10;
		[SerializeField] private bool _autoConnect = true;
		[SerializeField] private bool _autoJoinRandomRoom;
		[SerializeField] private bool _offlineMode;
		[Tooltip("When set, the server browser will only display rooms that contain the same application key.")]
		[SerializeField] private string applicationId = "";
		[SerializeField] protected bool _cleanupCacheOnLeave;

		[Tooltip("When using Photon Enterprise, we have to specify a different NameServer address.")]
		[SerializeField]
		private string EnterpriseNameServerOverride;

		[SerializeField] protected bool _seperateDevelopmentFromLive;


		// Used to create and display the Room in the network browser
		protected Dictionary<string,string> _createOptions = new Dictionary<string, string>();
		/// <summary>
		/// Filled by AddOrChangeCreateLobbyOption; a repeated key overwrites the earlier value.
		/// </summary>
		protected Dictionary<string,string> _createLobbyOptions = new Dictionary<string, string>();
		
		public abstract int GetMaxUsers();
		public abstract bool IsConnected { get; }
		public abstract void Connect();
		public abstract void Disconnect();
		public abstract void JoinRoom( string roomName = null, bool autoCreate = false );
		public abstract void CreateRoom( string roomName = null, Hashtable extraLobbyOptions = null, Hashtable roomAttributes = null, string password = null, bool createOrJoin = false );
		public abstract void CreateRoom(string roomName, string password, int maxUsers, Dictionary<string, string> extraLobbyOptions = null, Dictionary<string, string> roomAttributes = null, bool createOrJoin = false);
		public abstract RoomEntry[] GetLatestRoomList();

		
		
		/// <summary>
		/// Handlers receive the new state first and the old state second.
		/// </summary>
		public event System.Action<ConnectionState,ConnectionState> ConnectionStateChanged;
		/// <summary>
		/// Does nothing when the state is unchanged, so setting Connected twice logs and notifies
		/// only once.
		/// </summary>
		protected void SetState(ConnectionState state)
		{
			if (state != State)
			{
				var oldState = State;
				State = state;

				Debug.Log("ConnectionState changed from " + oldState + " to " + State);
				ConnectionStateChanged?.Invoke(State, oldState);
			}
		}

		public MatchmakerErrorCode LatestErrorCode { get; private set; }

		public event System.Action<MatchmakerErrorCode, string> ErrorCodeChanged;

		/// <summary>
		/// Unlike SetState, this stores, logs and raises ErrorCodeChanged on every call, even when
		/// the code repeats. A null message falls back to the enum name, so NoError gives the text
		/// "NoError".
		/// </summary>
		protected void SetError( MatchmakerErrorCode errorCode, string errorMessage = null )
		{
			Debug.Log("SetError: " + errorCode);
			LatestErrorCode = errorCode;
			if (errorMessage == null)
			{
				errorMessage = LatestErrorCode.ToString();
			}
			LatestErrorMessage = errorMessage;
			
			ErrorCodeChanged?.Invoke(errorCode, errorMessage);
		}
		
		
		public event System.Action<bool> OnReconnectChanged;
		public bool IsReconnecting { get; private set; } = false;

		/// <summary>
		/// Raises OnReconnectChanged only on a real change. Leaving the reconnecting state also
		/// resets the error to NoError, which raises ErrorCodeChanged as well.
		/// </summary>
		protected void SetReconnecting(bool reconnect)
		{
			if (reconnect != IsReconnecting)
			{
				IsReconnecting = reconnect;
				OnReconnectChanged?.Invoke(reconnect);

				if (!reconnect)
				{
					SetError(MatchmakerErrorCode.NoError);
				}
			}
		}
		
		/// <summary>
		/// Does nothing in this class; subclasses may override it.
		/// </summary>
		public virtual void StopReconnecting()
		{
		}
		
		
			
		public int MaxPlayersPerRoom
		{
			get => _maxPlayersPerRoom;
			set => _maxPlayersPerRoom = value;
		}		
		/// <summary>
		/// Plain auto-property with no inspector field behind it. It is separate from
		/// MaxPlayersPerRoom, and nothing here keeps the two in step.
		/// </summary>
		public int MaxPlayersCurrentSetting { get; set; }
		public string EnterpriseNameServerAdress
		{
			get => EnterpriseNameServerOverride;
			set => EnterpriseNameServerOverride = value;
		}
			
		public bool AutoConnect
		{
			get => _autoConnect;
			set => _autoConnect = value;
		}
		public bool AutoJoinRandomRoom
		{
			get => _autoJoinRandomRoom;
			set => _autoJoinRandomRoom = value;
		}
		public bool OfflineMode
		{
			get => _offlineMode;
			set => _offlineMode = value;
		}
		public string ApplicationId
		{
			get => applicationId;
			set => applicationId = value;
		}

		public NetworkedPlayer LocalPlayer { get; protected set; }

		/// <summary>
		/// If already Connected, the callback runs at once and is also added to
		/// EventConnectSucceeded, so it runs again on each later successful connect. A null
		/// callback is not invoked, and adding null leaves the event unchanged.
		/// </summary>
		public void SubscribeToConnected(System.Action callback)
		{
			if (State == ConnectionState.Connected && callback != null)
			{
				callback();
			}

			EventConnectSucceeded += callback;
		}
			
		/// <summary>
		/// Removes the callback only from EventConnectSucceeded; an immediate call already made by
		/// SubscribeToConnected is not undone.
		/// </summary>
		public void UnsubscribeToConnected(System.Action callback)
		{
			EventConnectSucceeded -= callback;
		}
			
		public event System.Action EventTryToConnect;

		public event System.Action<string> EventConnectFailed;
		public event System.Action EventConnectSucceeded;
			
		public event System.Action EventDisconnecting;

		// RoomEntry list updates
		public event System.Action<RoomEntry[]> EventRoomListUpdated;
			
		public event System.Action<string,int> EventTryToCreateRoom;
		public event System.Action EventCreateRoomSucceeded;
		public event System.Action<short, string> EventCreateRoomFailed;
			
		public event System.Action<short, string> EventJoinRoomFailed;
		public event System.Action EventJoinRoomSucceeded;
			
		public event System.Action EventLeftRoom;

		//player id, displayname
		public event System.Action<string, string> EventRemotePlayerJoinedRoom;
		//player id, displayname
		public event System.Action<string, string> EventRemotePlayerLeftRoom;

		public event System.Action<NetworkedPlayer> EventNewNetworkedPlayerJoined;
		
		// room options change
		public event System.Action<Dictionary<string,string>> EventRoomOptionsChanged;
			
		/// <summary>
		/// If MatchMakerReference already holds an implementation on another GameObject, this whole
		/// GameObject is destroyed and Awake returns; otherwise this component becomes the
		/// implementation. Comparing by GameObject lets a component found on this same object by
		/// the getter's lookup register itself.
		/// </summary>
		protected virtual void Awake()
		{
			var implementation = (BaseMatchMaker)MatchMakerReference.Implementation;
			
			if (MatchMakerReference.Implementation != null &&
			    implementation.gameObject != gameObject)
			{
				Destroy(gameObject);
				return;
			}
			MatchMakerReference.Implementation = this;
		}

		/// <summary>
		/// Clears the shared reference only if it still points to this instance. Destroying a
		/// duplicate rejected in Awake therefore leaves the surviving matchmaker registered.
		/// </summary>
		protected virtual void OnDestroy()
		{
			var existingReference = (BaseMatchMaker)MatchMakerReference.Implementation;
			
			if( existingReference == this )
			{
				MatchMakerReference.Implementation = null;
			}
		}

		/// <summary>
		/// C# lets only the declaring class invoke an event, so subclasses raise every event of
		/// this class through these Fire methods.
		/// </summary>
		protected void FireConnectFailed( string cause )
		{
			EventConnectFailed?.Invoke(cause);
		}
		protected void FireConnectSucceeded()
		{
			EventConnectSucceeded?.Invoke();
		}
			
		protected void FireDisconnecting()
		{
			Debug.Log("Fire Disconnecting");
			EventDisconnecting?.Invoke();
		}
		
		protected void FireOnTryToCreateRoom(string roomName, int maxPlayers)
		{
			if( EventTryToCreateRoom != null )
				EventTryToCreateRoom(roomName, maxPlayers);
		}

		protected void FireCreateRoomSucceeded()
		{
			if( EventCreateRoomSucceeded != null )
				EventCreateRoomSucceeded();
		}
		
		protected void FireCreateRoomFailed(short errorCode, string errorMsg)
		{
			if( EventCreateRoomFailed != null )
				EventCreateRoomFailed(errorCode, errorMsg);
		}

		protected void FireJoinRoomFailed( short errorCode, string errorMsg )
		{
			if( EventJoinRoomFailed != null )
				EventJoinRoomFailed( errorCode, errorMsg );
		}
		protected void FireJoinRoomSucceeded()
		{
			if( EventJoinRoomSucceeded != null )
				EventJoinRoomSucceeded();
		}

		protected void FireLeftRoom()
		{
			Debug.Log("Fire Left Room");
			EventLeftRoom?.Invoke();
		}

		protected void FireRemotePlayerJoinedRoom(string id, string displayName)
		{
			EventRemotePlayerJoinedRoom?.Invoke(id, displayName);
		}
		protected void FireRemotePlayerLeftRoom(string id, string displayName)
		{
			EventRemotePlayerLeftRoom?.Invoke(id, displayName);
		}

		protected void FireNewNetworkedPlayerJoined(NetworkedPlayer networkedPlayer)
		{
			EventNewNetworkedPlayerJoined?.Invoke(networkedPlayer);
		}

		protected void FireRoomOptionsChanged(Dictionary<string,string> changedProps)
		{
			EventRoomOptionsChanged?.Invoke(changedProps);
		}

		protected void FireOnBeforeConnect()
		{
			EventTryToConnect?.Invoke();
		}

		protected void FireRoomListUpdated( RoomEntry[] rooms )
		{
			EventRoomListUpdated?.Invoke( rooms );
		}
		
		/// <summary>
		/// Overwrites any earlier value for the same key. Nothing in this class removes entries, so
		/// options stay until replaced.
		/// </summary>
		public void AddOrChangeCreateRoomOption( string key, string value )
		{
			_createOptions[key] = value;
		}

		public void AddOrChangeCreateLobbyOption( string key, string value )
		{
			_createLobbyOptions[key] = value;
		}

		
		/// <summary>
		/// Returns null unless a subclass overrides it, so callers must handle null.
		/// </summary>
		public virtual string[] GetRawRoomNames()
		{
			// virtual for default naming for now.
			return null;
		}

		/// <summary>
		/// Goes through SetError, so ErrorCodeChanged fires even when no error was set.
		/// </summary>
		public void ClearLatestErrorCode()
		{
			SetError( MatchmakerErrorCode.NoError );
		}



		/// <summary>
		/// By default this reports the property as absent and puts default(T) in value, ignoring
		/// defaultValue; subclasses override it to do real lookups.
		/// </summary>
		public virtual bool TryGetRoomProperty<T>(object key, out T value, T defaultValue = default)
		{
			value = default;
			return false;
		}
		
		public abstract void SetLocalPlayerProperties(Dictionary<string, string> properties);


		public abstract Dictionary<string, string> GetPlayerProperties(string playerId);

		public abstract List<string> GetOtherPlayerIds();

		public abstract string GetPlayerDisplayName(string playerId);
		
		public abstract NetworkedPlayer GetNetworkedPlayer(string playerId);

		public abstract Dictionary<string,string> GetRoomProperties();

		public abstract void SetRoomProperties(Dictionary<string, string> properties);

		public abstract void LeaveRoom();

		public abstract string UserDisplayName { get; set; }
	}

}
