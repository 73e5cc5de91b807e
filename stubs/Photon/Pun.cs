// Stand-in for Photon PUN 2 (Photon.Pun): one client alone, as in PUN's offline mode. Connecting, the lobby and
// creating, joining and leaving rooms succeed (or fail as Photon would for a room that is not there), with the
// callbacks raised to the registered targets on the next frame by a "PhotonMono" object it creates. The rooms a
// lobby lists are those this client created and left open. RPCs whose target includes the local player run the
// [PunRPC] method chosen by name and argument types; others go nowhere. No stream exchange takes place. Other
// clients' players are in the room only when a test's driver puts them there (PunDriver.Join).
// Engine.Reset (which destroys "PhotonMono") gives a fresh, disconnected client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public enum PunLogLevel { ErrorsOnly, Informational, Full }
    public enum OwnershipOption { Fixed, Takeover, Request }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public interface IPunOwnershipCallbacks
    {
        void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer);
        void OnOwnershipTransfered(PhotonView targetView, Player previousOwner);
        void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest);
    }

    public interface IPhotonViewCallback { }

    public interface IOnPhotonViewOwnerChange : IPhotonViewCallback
    {
        void OnOwnerChange(Player newOwner, Player previousOwner);
    }

    public struct PhotonMessageInfo
    {
        internal PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
        public readonly Player Sender;
        public readonly PhotonView photonView;
    }

    /// <summary>The values a view writes or reads in OnPhotonSerializeView, in order: a written stream's ToArray
    /// read back through a reading stream gives the same values.</summary>
    public class PhotonStream
    {
        readonly List<object> _data;
        int _next;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            _data = new List<object>(incomingData ?? new object[0]);
        }

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public int Count => _data.Count;
        public object[] ToArray() => _data.ToArray();

        public void SendNext(object obj)
        {
            if (IsWriting) _data.Add(obj);
            else Debug.LogError("Error: you cannot write/send to a stream that is in \"reading\" mode!");
        }

        public object ReceiveNext()
        {
            if (!IsWriting) return _data[_next++];
            Debug.LogError("Error: you cannot read this stream that you are writing!");
            return null;
        }

        public void Serialize<T>(ref T value)
        {
            if (IsWriting) _data.Add(value);
            else if (_next < _data.Count) value = (T)_data[_next++];
        }
    }

    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
    }

    public static class PhotonNetwork
    {
        // The client's whole state; a new one after Engine.Reset.
        sealed class Net
        {
            public ClientState State = ClientState.PeerCreated;
            public bool Offline, InLobby;
            public Room Room;
            public readonly Player Local = new Player(1, true);
            public readonly List<object> Targets = new List<object>();
            public readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
            public readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
            public readonly Dictionary<int, int> LastSubId = new Dictionary<int, int>();
            public readonly HashSet<GameObject> Instantiated = new HashSet<GameObject>();
            public readonly List<(int frame, Action act)> Queue = new List<(int, Action)>();
            public readonly ServerSettings Settings = new ServerSettings();
            public readonly LoadBalancingClient Client = new LoadBalancingClient();
            public string GameVersion;
            public int SendRate = 30, MaxResendsBeforeDisconnect = 7;
            public bool AutomaticallySyncScene;
            public PunLogLevel LogLevel;
        }

        sealed class PhotonHandler : MonoBehaviour
        {
            void Update()
            {
                var q = S.Queue;
                int n = q.TakeWhile(x => x.frame < Time.frameCount).Count();
                var due = q.GetRange(0, n);
                q.RemoveRange(0, n);
                foreach (var x in due) Engine.Run(x.act);
            }
        }

        static Net _net = new Net();
        static PhotonHandler _handler;
        static readonly Dictionary<Type, MethodInfo[]> _rpcMethods = new Dictionary<Type, MethodInfo[]>();

        static Net S
        {
            get
            {
                if (_handler is object && !_handler) (_net, _handler) = (new Net(), null);
                return _net;
            }
        }

        // Runs the action the given number of frames on (a handler made while Engine.Reset clears the objects is made again).
        static void Later(Action act, int frames = 1)
        {
            var s = S;
            if (_handler is null || !Engine.Objects.Contains(_handler.gameObject))
            {
                var g = new GameObject("PhotonMono");
                Object.DontDestroyOnLoad(g);
                _handler = g.AddComponent<PhotonHandler>();
            }
            // PUN's callbacks wait on network traffic; here they wait a set number of frames.
            // Called on frame 10 with frames 1, due is 10, and PhotonHandler runs an entry only
            // once frameCount passes its due frame, so on frame 11; ConnectUsingSettings's 3 gives
            // frame 13. Inserting after the last entry due no later keeps the queue sorted by
            // frame, and in call order within a frame, which the handler's TakeWhile relies on.
            int due = Time.frameCount + frames - 1;
            s.Queue.Insert(s.Queue.FindLastIndex(x => x.frame <= due) + 1, (due, act));
        }

        internal static void Raise<T>(Action<T> call)
        {
            foreach (var t in S.Targets.ToArray())
                if (t is T c && !(t is Object o && !o)) Engine.Run(() => call(c));
        }

        internal static void RaiseInRoom<T>(Action<T> call)
        {
            var room = S.Room;
            if (room != null) Later(() => { if (S.Room == room) Raise(call); });
        }

        // ---- settings ----

        public static ServerSettings PhotonServerSettings => S.Settings;
        public static LoadBalancingClient NetworkingClient => S.Client;
        public static string GameVersion { get => S.GameVersion; set => S.GameVersion = value; }
        public static string NickName { get => S.Local.NickName; set => S.Local.NickName = value; }
        /// <summary>
        /// SendRate, MaxResendsBeforeDisconnect, AutomaticallySyncScene and LogLevel are only
        /// stored in this stub; in PUN they set send timing, the resend limit, scene loading that
        /// follows the master client, and log detail.
        /// </summary>
        public static int SendRate { get => S.SendRate; set => S.SendRate = value; }
        public static int MaxResendsBeforeDisconnect { get => S.MaxResendsBeforeDisconnect; set => S.MaxResendsBeforeDisconnect = value; }
        public static bool AutomaticallySyncScene { get => S.AutomaticallySyncScene; set => S.AutomaticallySyncScene = value; }
        public static PunLogLevel LogLevel { get => S.LogLevel; set => S.LogLevel = value; }

        /// <summary>True: connected to a master server of its own at once (OnConnectedToMaster on the next frame).
        /// False: back to disconnected, leaving any room without callbacks.</summary>
        public static bool OfflineMode
        {
            get => S.Offline;
            set
            {
                var s = S;
                if (value == s.Offline) return;
                if (value && IsConnected)
                {
                    Debug.LogError("Can't start OFFLINE mode while connected!");
                    return;
                }
                s.Offline = value;
                if (value)
                {
                    s.State = ClientState.ConnectedToMasterServer;
                    Later(() => { if (S.Offline && S.State == ClientState.ConnectedToMasterServer) Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster()); });
                }
                else
                {
                    CleanUpRoom();
                    (s.State, s.InLobby) = (ClientState.Disconnected, false);
                }
            }
        }

        // ---- state ----

        public static ClientState NetworkClientState => S.State;
        public static bool IsConnected => S.Offline || S.State != ClientState.PeerCreated && S.State != ClientState.Disconnected && S.State != ClientState.ConnectingToMasterServer;
        public static bool IsConnectedAndReady => S.Offline || S.State == ClientState.ConnectedToMasterServer || S.State == ClientState.JoinedLobby || S.State == ClientState.Joined;
        public static bool InRoom => S.State == ClientState.Joined;
        public static bool InLobby => S.InLobby;
        public static Room CurrentRoom => S.Room;
        public static Player LocalPlayer => S.Local;
        /// <summary>The room's player the master role was handed to (SetMasterClient), else the one of the lowest actor
        /// number (the one who opened it, while in it).</summary>
        public static Player MasterClient => InRoom ? S.Room.GetPlayer(S.Room.MasterClientId) ?? PlayerList[0] : null;
        public static bool IsMasterClient => S.Offline || InRoom && MasterClient.IsLocal;
        public static Player[] PlayerList => InRoom ? S.Room.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        // ---- connection and matchmaking ----

        public static bool ConnectUsingSettings()
        {
            var s = S;
            if (s.State != ClientState.PeerCreated && s.State != ClientState.Disconnected || s.Offline)
            {
                Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: " + s.State);
                return false;
            }
            s.State = ClientState.ConnectingToMasterServer;
            Later(() =>
            {
                if (S.State != ClientState.ConnectingToMasterServer) return;
                S.State = ClientState.ConnectedToMasterServer;
                Raise<IConnectionCallbacks>(c => c.OnConnected());
                Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            }, 3); // a few round trips: name server, then master server
            return true;
        }

        public static void Disconnect()
        {
            var s = S;
            if (s.State == ClientState.PeerCreated || s.State == ClientState.Disconnected || s.State == ClientState.Disconnecting) return;
            s.State = ClientState.Disconnecting;
            Later(() =>
            {
                CleanUpRoom();
                (S.State, S.InLobby, S.Offline) = (ClientState.Disconnected, false, false);
                Raise<IConnectionCallbacks>(c => c.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }

        public static bool JoinLobby()
        {
            var s = S;
            if (s.Offline || s.State != ClientState.ConnectedToMasterServer)
            {
                Debug.LogError("JoinLobby() failed. Can only join a lobby on the Master Server (not offline). Current state: " + s.State);
                return false;
            }
            s.State = ClientState.JoiningLobby;
            Later(() =>
            {
                if (S.State != ClientState.JoiningLobby) return;
                (S.State, S.InLobby) = (ClientState.JoinedLobby, true);
                Raise<ILobbyCallbacks>(c => c.OnJoinedLobby());
                var list = S.Rooms.Values.Where(r => r.IsVisible).Select(r => r.Listing()).ToList();
                Raise<ILobbyCallbacks>(c => c.OnRoomListUpdate(list));
            });
            return true;
        }

        /// <summary>
        /// typedLobby is ignored here; every room sits in the one list that JoinLobby reports,
        /// unlike PUN, which keeps rooms apart by lobby.
        /// </summary>
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null) => Matchmake("CreateRoom", roomName, roomOptions, true, false);
        public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby) => Matchmake("JoinOrCreateRoom", roomName, roomOptions, true, true);
        public static bool JoinRoom(string roomName) => Matchmake("JoinRoom", roomName, null, false, true);
        public static bool JoinRandomRoom() => Matchmake("JoinRandomRoom", null, null, false, true);

        // Offline, every create or join enters a new room of its own; online, rooms are those this client made.
        static bool Matchmake(string op, string name, RoomOptions options, bool create, bool join)
        {
            var s = S;
            var before = s.State;
            if (before != ClientState.ConnectedToMasterServer && (s.Offline || before != ClientState.JoinedLobby))
            {
                Debug.LogError(op + " failed. Client is on " + (before == ClientState.Joined ? "GameServer" : "no Master Server") + " (must be Master Server for matchmaking). State: " + before);
                return false;
            }
            if (op == "JoinRoom" && string.IsNullOrEmpty(name))
            {
                Debug.LogError("JoinRoom failed. A roomname is required. If you don't know one, how will you join?");
                return false;
            }
            s.State = ClientState.Joining;
            Later(() =>
            {
                if (S.State != ClientState.Joining) return;
                if (S.Offline)
                {
                    Enter(new Room(name ?? "offline room", options), create);
                    return;
                }
                var rooms = S.Rooms;
                Room room = null;
                if (name == null && !create) room = rooms.Values.FirstOrDefault(r => r.IsOpen && r.IsVisible && !Full(r));
                else if (name != null) rooms.TryGetValue(name, out room);
                if (room == null && create)
                {
                    room = new Room(name ?? Guid.NewGuid().ToString(), options);
                    Enter(rooms[room.Name] = room, true);
                }
                else if (room != null && join && room.IsOpen && !Full(room)) Enter(room, false);
                else
                {
                    S.State = before;
                    if (create && !join) Raise<IMatchmakingCallbacks>(c => c.OnCreateRoomFailed(ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist."));
                    else if (name == null) Raise<IMatchmakingCallbacks>(c => c.OnJoinRandomFailed(ErrorCode.NoRandomMatchFound, "No match found"));
                    else
                    {
                        var (code, message) = room == null ? (ErrorCode.GameDoesNotExist, "Game does not exist") : room.IsOpen ? (ErrorCode.GameFull, "Game full") : (ErrorCode.GameClosed, "Game closed");
                        Raise<IMatchmakingCallbacks>(c => c.OnJoinRoomFailed(code, message));
                    }
                }
            });
            return true;
        }

        static bool Full(Room r) => r.MaxPlayers > 0 && r.PlayerCount >= r.MaxPlayers;

        static void Enter(Room room, bool created)
        {
            room.Players[S.Local.ActorNumber] = S.Local;
            room.PlayerCount = room.Players.Count;
            (S.Room, S.InLobby, S.State) = (room, false, ClientState.Joined);
            if (created) Raise<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            Raise<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        // Another client's player enters or leaves the room this client is in (PunDriver).
        internal static Player Arrive(int actorNumber, string nickName)
        {
            var player = new Player(actorNumber, false) { NickName = nickName };
            S.Room.Players[actorNumber] = player;
            S.Room.PlayerCount = S.Room.Players.Count;
            RaiseInRoom<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        internal static void Depart(Player player)
        {
            var wasMaster = MasterClient;
            S.Room.Players.Remove(player.ActorNumber);
            S.Room.PlayerCount = S.Room.Players.Count;
            RaiseInRoom<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(player));
            if (wasMaster == player) RaiseInRoom<IInRoomCallbacks>(c => c.OnMasterClientSwitched(MasterClient));
        }

        /// <summary>
        /// becomeInactive is ignored: CleanUpRoom always takes the local player out of the room's
        /// player list, where PUN can keep the player inactive in a room that has a player time to
        /// live.
        /// </summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            var s = S;
            if (s.State != ClientState.Joined)
            {
                Debug.LogWarning("PhotonNetwork.LeaveRoom() failed to leave room because this client is not in a room. State: " + s.State);
                return false;
            }
            s.State = ClientState.Leaving;
            Later(() =>
            {
                if (S.State != ClientState.Leaving) return;
                CleanUpRoom();
                S.State = ClientState.ConnectedToMasterServer;
                Raise<IMatchmakingCallbacks>(c => c.OnLeftRoom());
                if (!S.Offline) Raise<IConnectionCallbacks>(c => c.OnConnectedToMaster());
            });
            return true;
        }

        // Leaves the room: its network-instantiated objects go (when the room cleans up on leave); a room closed goes from the list.
        static void CleanUpRoom()
        {
            var room = S.Room;
            if (room == null) return;
            S.Room = null;
            room.Players.Remove(S.Local.ActorNumber);
            room.PlayerCount = room.Players.Count;
            if (!room.IsOpen) S.Rooms.Remove(room.Name);
            if (room.CleanupCacheOnLeave)
                foreach (var g in S.Instantiated.ToList()) if (g) Object.Destroy(g);
            S.Instantiated.Clear();
        }

        /// <summary>Hands the master role to that player of the room; OnMasterClientSwitched follows on the next frame.</summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null || S.Room.GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer) return false;
            S.Room.MasterClientId = masterClientPlayer.ActorNumber;
            RaiseInRoom<IInRoomCallbacks>(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        /// <summary>
        /// A null table becomes an empty one in this stub; PUN instead fills it with every key the
        /// local player has, each set to null, so that all of them are removed.
        /// </summary>
        public static bool SetPlayerCustomProperties(Hashtable customProperties) => S.Local.SetCustomProperties(customProperties ?? new Hashtable());

        // Custom properties: string keys only; a null value removes its key.
        internal static bool SetProperties(Hashtable target, Hashtable set, Hashtable expected, Action<Hashtable> raise)
        {
            if (set == null || set.Count == 0) return false;
            var changed = new Hashtable();
            foreach (var p in (Dictionary<object, object>)set) if (p.Key is string) changed[p.Key] = p.Value;
            void Apply()
            {
                foreach (var p in (Dictionary<object, object>)changed)
                    if (p.Value == null) target.Remove(p.Key);
                    else target[p.Key] = p.Value;
            }
            if (expected == null)
            {
                Apply();
                raise(changed);
            }
            else
                Later(() =>
                {
                    if (((Dictionary<object, object>)expected).All(p => Equals(target[p.Key], p.Value))) { Apply(); raise(changed); }
                    else Debug.LogWarning("SetCustomProperties: the expected values did not match; nothing changed.");
                });
            return true;
        }

        // ---- callback targets ----

        public static void AddCallbackTarget(object target)
        {
            if (target is PhotonView || S.Targets.Contains(target)) return;
            S.Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => S.Targets.Remove(target);

        // ---- views and objects ----

        /// <summary>A free view id of the owner's range (owner * 1000 + 1..999); owner 0 for room objects.</summary>
        public static int AllocateViewID(int ownerId)
        {
            var s = S;
            s.LastSubId.TryGetValue(ownerId, out int sub);
            for (int i = 0; i < 999; i++)
            {
                sub = sub % 999 + 1;
                int id = ownerId * 1000 + sub;
                if (PhotonView.Find(id) == null)
                {
                    s.LastSubId[ownerId] = sub;
                    return id;
                }
            }
            throw new Exception("AllocateViewID() failed. The user " + ownerId + " is out of view IDs. It seems all available are in use.");
        }

        public static int AllocateViewID(bool roomObject) => AllocateViewID(roomObject ? 0 : S.Local.ActorNumber);

        internal static PhotonView FindView(int id) => S.Views.TryGetValue(id, out var v) && v ? v : null;

        internal static void Unregister(PhotonView view, int id)
        {
            if (S.Views.TryGetValue(id, out var was) && was == view) S.Views.Remove(id);
        }

        internal static void Register(PhotonView view)
        {
            var views = S.Views;
            if (view.ViewID == 0) return;
            if (views.TryGetValue(view.ViewID, out var other) && other && other != view)
                Debug.LogError("PhotonView ID duplicate found: " + view.ViewID + ". New: " + view + " old: " + other + ". Destroying old entry, adding new.");
            views[view.ViewID] = view;
        }

        /// <summary>Instantiates the prefab registered under that name (Resources.Load) as a room object: every
        /// PhotonView gets a new room view id and the data before the clone wakes. Only the master client in a room may.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // This stub checks only that the client is in a room and ignores group; PUN also
            // returns null when the local player is not the master client, and puts the object in
            // that interest group.
            if (!InRoom)
            {
                Debug.LogError("Can not Instantiate before the client joined/created a room. State: " + S.State);
                return null;
            }
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabName + "\". Make sure it's in a \"Resources\" folder.");
                return null;
            }
            if (prefab.GetComponentsInChildren<PhotonView>(true).Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + prefabName);
                return null;
            }
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var go = Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.InstantiationData = data;
                view.ViewID = AllocateViewID(0);
            }
            S.Instantiated.Add(go);
            go.SetActive(wasActive);
            return go;
        }

        /// <summary>Destroys the object of a view this client controls (outside a room, any).</summary>
        public static void Destroy(GameObject targetGo)
        {
            var view = targetGo ? targetGo.GetComponent<PhotonView>() : null;
            if (view == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + targetGo);
                return;
            }
            if (InRoom && !view.IsMine)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + view);
                return;
            }
            S.Instantiated.Remove(targetGo);
            Object.Destroy(targetGo);
        }

        /// <summary>Destroys the objects of the views whose ids the player created.</summary>
        public static void DestroyPlayerObjects(Player targetPlayer)
        {
            if (targetPlayer == null)
            {
                Debug.LogError("DestroyPlayerObjects() failed, cause parameter 'targetPlayer' was null.");
                return;
            }
            foreach (var g in S.Views.Values.Where(v => v && v.CreatorActorNr == targetPlayer.ActorNumber).Select(v => v.gameObject).Distinct().ToList())
            {
                S.Instantiated.Remove(g);
                Object.Destroy(g);
            }
        }

        /// <summary>No RPCs are buffered here, so there is nothing to remove.</summary>
        public static void RemoveRPCs(Player targetPlayer) { }

        // ---- RPCs and ownership ----

        internal static void Rpc(PhotonView view, string name, RpcTarget? target, Player player, object[] args)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + name + "\" gets executed locally only, if at all.");
                return;
            }
            if (view.ViewID == 0)
            {
                Debug.LogError("Illegal view ID:0 method: " + name + " GO:" + view.gameObject.name);
                return;
            }
            if (player == null && target == null)
            {
                Debug.LogError("RPC can't be sent to target Player being null! Did not send \"" + name + "\" call.");
                return;
            }
            args ??= new object[0];
            PunDriver.Sent(view, name, target, player, args);
            var info = new PhotonMessageInfo(S.Local, view);
            // Buffered targets act like their plain forms here: nothing is stored for players who
            // join later, unlike PUN's server-side buffer. ViaServer targets run locally one frame
            // later rather than when the server echoes the call, and Others and OthersBuffered run
            // nothing here.
            if (player?.IsLocal ?? target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.MasterClient && IsMasterClient)
                ExecuteRpc(view, name, args, info);
            else if (target == RpcTarget.AllViaServer || target == RpcTarget.AllBufferedViaServer)
                Later(() => { if (view) ExecuteRpc(view, name, args, info); });
        }

        // Calls every [PunRPC] method of that name on the view's components whose parameters take the arguments
        // (optionally followed by a PhotonMessageInfo); a returned IEnumerator runs as a coroutine.
        static void ExecuteRpc(PhotonView view, string name, object[] args, PhotonMessageInfo info)
        {
            int found = 0;
            foreach (var mb in view.GetComponents<MonoBehaviour>())
            {
                if (!mb) continue;
                foreach (var m in RpcMethods(mb.GetType()).Where(m => m.Name == name))
                {
                    var ps = m.GetParameters();
                    bool withInfo = ps.Length == args.Length + 1 && ps[args.Length].ParameterType == typeof(PhotonMessageInfo);
                    if (ps.Length != args.Length && !withInfo) continue;
                    bool fits = true;
                    for (int i = 0; i < args.Length && fits; i++)
                        fits = args[i] == null ? !ps[i].ParameterType.IsValueType || Nullable.GetUnderlyingType(ps[i].ParameterType) != null : ps[i].ParameterType.IsInstanceOfType(args[i]);
                    if (!fits) continue;
                    found++;
                    var call = withInfo ? args.Append(info).ToArray() : args;
                    Engine.Run(() => { if (m.Invoke(mb, call) is System.Collections.IEnumerator e) mb.StartCoroutine(e); });
                }
            }
            if (found == 0)
                Debug.LogError("PhotonView with ID " + view.ViewID + " has no (non-static) method \"" + name + "\" marked with the [PunRPC] property that takes the arguments (" +
                    string.Join(", ", args.Select(a => a?.GetType().Name ?? "null")) + ").");
        }

        static MethodInfo[] RpcMethods(Type type)
        {
            lock (_rpcMethods)
            {
                if (_rpcMethods.TryGetValue(type, out var ms)) return ms;
                var list = new List<MethodInfo>();
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    list.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(m => m.IsDefined(typeof(PunRPC)) && !list.Any(x => x.GetBaseDefinition() == m.GetBaseDefinition())));
                return _rpcMethods[type] = list.ToArray();
            }
        }

        internal static void OwnerChanged(PhotonView view, Player previous)
        {
            Later(() =>
            {
                if (!view) return;
                Raise<IPunOwnershipCallbacks>(c => c.OnOwnershipTransfered(view, previous));
                foreach (var t in view.Targets.ToArray()) if (t is IOnPhotonViewOwnerChange c) Engine.Run(() => c.OnOwnerChange(view.Owner, previous));
            });
        }

        internal static void OwnershipRequested(PhotonView view)
        {
            Later(() =>
            {
                if (!view) return;
                if (view.OwnershipTransfer == OwnershipOption.Takeover) view.TransferOwnership(S.Local.ActorNumber);
                else if (view.OwnershipTransfer == OwnershipOption.Request) Raise<IPunOwnershipCallbacks>(c => c.OnOwnershipRequest(view, S.Local));
            });
        }
    }

    /// <summary>A networked object's identity: its view id (owner actor * 1000 + n; owner 0 is the room, run by the
    /// master client), owner, instantiation data and RPC entry.</summary>
    public class PhotonView : MonoBehaviour
    {
        [SerializeField] private int _viewId;
        [NonSerialized] private int _ownerActorNr;
        [NonSerialized] internal readonly List<IPhotonViewCallback> Targets = new List<IPhotonViewCallback>();

        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        public List<Component> ObservedComponents = new List<Component>();
        [NonSerialized] public object[] InstantiationData;

        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);

        public int ViewID
        {
            get => _viewId;
            set
            {
                PhotonNetwork.Unregister(this, _viewId);
                _viewId = value;
                _ownerActorNr = CreatorActorNr;
                PhotonNetwork.Register(this);
            }
        }

        public int CreatorActorNr => _viewId / 1000;
        public int OwnerActorNr => _ownerActorNr;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(_ownerActorNr);
        /// <summary>The owner while in the room, else the master client.</summary>
        public Player Controller => Owner ?? PhotonNetwork.MasterClient;
        public bool IsOwnerActive => Owner != null;
        public bool IsMine => Controller?.IsLocal ?? (_ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber || _ownerActorNr == 0 && PhotonNetwork.IsMasterClient);

        void Awake()
        {
            if (_ownerActorNr == 0) _ownerActorNr = CreatorActorNr;
            if (PhotonNetwork.FindView(_viewId) == null) PhotonNetwork.Register(this);
        }

        void OnDestroy() => PhotonNetwork.Unregister(this, _viewId);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, target, null, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, null, targetPlayer, parameters);
        /// <summary>
        /// encrypt is ignored; the call takes the same path as RPC, since nothing travels over a
        /// network in this stub.
        /// </summary>
        public void RpcSecure(string methodName, RpcTarget target, bool encrypt, params object[] parameters) => PhotonNetwork.Rpc(this, methodName, target, null, parameters);

        public void TransferOwnership(Player newOwner)
        {
            if (newOwner != null) TransferOwnership(newOwner.ActorNumber);
            else Debug.LogWarning("Ownership transfer to a null player is not possible: " + this);
        }

        /// <summary>Sets the owner at once; the ownership callbacks follow on the next frame.</summary>
        public void TransferOwnership(int newOwnerId)
        {
            if (newOwnerId == _ownerActorNr) return;
            var previous = Owner;
            _ownerActorNr = newOwnerId;
            PhotonNetwork.OwnerChanged(this, previous);
        }

        /// <summary>On the next frame: a Takeover view becomes the local player's; a Request view asks its owner
        /// (here the local client) through OnOwnershipRequest; a Fixed view stays.</summary>
        public void RequestOwnership() => PhotonNetwork.OwnershipRequested(this);

        public void AddCallbackTarget(IPhotonViewCallback obj) { if (!Targets.Contains(obj)) Targets.Add(obj); }
        public void RemoveCallbackTarget(IPhotonViewCallback obj) => Targets.Remove(obj);

        public override string ToString() => "View " + _viewId + " on " + (this ? gameObject.name : "destroyed");
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [NonSerialized] private PhotonView _photonView;
        public PhotonView photonView => _photonView ? _photonView : _photonView = GetComponentInParent<PhotonView>(true);
    }

    /// <summary>Registers itself as a callback target while enabled; every callback is virtual and does nothing.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRegionListReceived(RegionHandler regionHandler) { }
        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data) { }
        public virtual void OnCustomAuthenticationFailed(string debugMessage) { }
        public virtual void OnJoinedLobby() { }
        public virtual void OnLeftLobby() { }
        public virtual void OnRoomListUpdate(List<RoomInfo> roomList) { }
        public virtual void OnLobbyStatisticsUpdate(List<TypedLobbyInfo> lobbyStatistics) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    // PUN Classic's transform synchronisation parts: each writes its value to the stream when synchronised, and a
    // reader keeps the received value; the remote copy then takes it.
    [Serializable]
    public class PhotonTransformViewPositionModel { public bool SynchronizeEnabled; }
    [Serializable]
    public class PhotonTransformViewRotationModel { public bool SynchronizeEnabled; }
    [Serializable]
    public class PhotonTransformViewScaleModel { public bool SynchronizeEnabled; }

    public class PhotonTransformViewPositionControl
    {
        readonly PhotonTransformViewPositionModel _model;
        Vector3 _network;
        public PhotonTransformViewPositionControl(PhotonTransformViewPositionModel model) => _model = model;
        public void SetSynchronizedValues(Vector3 speed, float turnSpeed) { }
        public Vector3 GetNetworkPosition() => _network;
        /// <summary>
        /// Hands back the received position outright; PUN Classic's control moves toward it
        /// according to the model's interpolation and extrapolation settings, and the speeds passed
        /// to SetSynchronizedValues, ignored here, feed that extrapolation.
        /// </summary>
        public Vector3 UpdatePosition(Vector3 currentPosition) => _network;
        public void OnPhotonSerializeView(Vector3 currentPosition, PhotonStream stream, PhotonMessageInfo info)
        {
            if (!_model.SynchronizeEnabled) return;
            if (stream.IsWriting) stream.SendNext(_network = currentPosition);
            else _network = (Vector3)stream.ReceiveNext();
        }
    }

    public class PhotonTransformViewRotationControl
    {
        readonly PhotonTransformViewRotationModel _model;
        Quaternion _network = Quaternion.identity;
        public PhotonTransformViewRotationControl(PhotonTransformViewRotationModel model) => _model = model;
        public Quaternion GetNetworkRotation() => _network;
        /// <summary>
        /// As with position, the received rotation is returned as it is, with no step toward it
        /// from currentRotation as PUN Classic's interpolation would take.
        /// </summary>
        public Quaternion GetRotation(Quaternion currentRotation) => _network;
        public void OnPhotonSerializeView(Quaternion currentRotation, PhotonStream stream, PhotonMessageInfo info)
        {
            if (!_model.SynchronizeEnabled) return;
            if (stream.IsWriting) stream.SendNext(_network = currentRotation);
            else _network = (Quaternion)stream.ReceiveNext();
        }
    }

    public class PhotonTransformViewScaleControl
    {
        readonly PhotonTransformViewScaleModel _model;
        Vector3 _network = Vector3.one;
        public PhotonTransformViewScaleControl(PhotonTransformViewScaleModel model) => _model = model;
        public Vector3 GetNetworkScale() => _network;
        /// <summary>
        /// The received scale is returned as it is, with no step toward it from currentScale as PUN
        /// Classic's interpolation would take.
        /// </summary>
        public Vector3 GetScale(Vector3 currentScale) => _network;
        public void OnPhotonSerializeView(Vector3 currentScale, PhotonStream stream, PhotonMessageInfo info)
        {
            if (!_model.SynchronizeEnabled) return;
            if (stream.IsWriting) stream.SendNext(_network = currentScale);
            else _network = (Vector3)stream.ReceiveNext();
        }
    }
}
