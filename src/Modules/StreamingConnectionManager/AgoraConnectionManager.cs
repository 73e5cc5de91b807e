using System;
using System.Collections.Generic;
using System.Linq;
using Agora.Rtc;
using Photon.Pun;
using Synergy.Common.Multiplayer;
using Synergy.Shared;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace Modules.StreamingConnectionManager
{
    /// <summary>
    /// Payload exchanged between session participants to tell them to join or leave a streaming
    /// channel; it travels as compressed JSON and is rebuilt on the receiving side by JSON
    /// deserialization.
    /// </summary>
    [Serializable]
    public class AgoraConnectionPackage
    {
        /// <summary>
        /// Parameterless constructor kept for deserialization; it leaves the sender fields empty,
        /// so receivers see only what the JSON carried.
        /// </summary>
        public AgoraConnectionPackage()
        {
        }

        public AgoraConnectionPackage(AgoraSyncOptions syncOptions, string playerId, string channelDomain, AgoraConnectionAction connectionAction)
        {
            SyncOptions = syncOptions;
            PlayerId = playerId;
            ChannelDomain = channelDomain;
            ConnectionAction = connectionAction;
            // Sender identity is captured from the local Photon player at construction, so this
            // constructor needs an existing local player.
            SendingPlayerId = PhotonNetwork.LocalPlayer.ActorNumber.ToString();
            SendingPlayerNickname = PhotonNetwork.LocalPlayer.NickName;
        }

        public AgoraSyncOptions SyncOptions {get;set;}
        public string PlayerId {get;set;}
        public string ChannelDomain {get;set;}
        /// <summary>
        /// Not set by the constructor; callers fill it in with an object initializer, otherwise it
        /// stays null.
        /// </summary>
        public string ChannelName {get;set;}
        public AgoraConnectionAction ConnectionAction {get;set;}
        public string SendingPlayerId {get;set;}
        public string SendingPlayerNickname {get;set;}
        
        //Relevant Channel Options
        public AgoraClientRole ClientRole { get; set; }
        public bool PublishCamera { get; set; }
        public int CustomVideoTrackId { get; set; }
        public bool PublishCustomVideoTrack { get; set; }
        public bool PublishMicrophoneTrack { get; set; }
        public bool AutoSubscribeToVideo { get; set; }
        
        
        public override string ToString()
        {
            return "General Agora Connection Package Info: \n" +
                   $"This package was sent by {SendingPlayerId}. \n" +
                   $"Package intended for {SyncOptions}. \n" +
                   $"If SyncOptions == Specific, Package is sent to {PlayerId}. \n" +
                   $"Channel Domain is {ChannelDomain}. \n" +
                   $"Channel Name is {ChannelName}. \n" +
                   $"The Connection Action is '{ConnectionAction}'. \n" +
                   "--------------------- \n" +
                   "Relevant Channel Options: \n" +
                   $"Client Role: {ClientRole}. \n" +
                   $"PublishCamera: {PublishCamera}. \n" +
                   $"CustomVideoTrackID: {CustomVideoTrackId}. \n" +
                   $"PublishCustomVideoTrack: {PublishCustomVideoTrack}. \n" +
                   $"PublishMicrophoneTrack: {PublishMicrophoneTrack}. \n" +
                   $"AutoSubscribeToVideo: {AutoSubscribeToVideo}.";
        }
    }
    
    /// <summary>
    /// Owns the single Agora engine for this client, tracks the channels it has joined, and routes
    /// incoming connection packages to registered notifiables by domain.
    /// </summary>
    public class AgoraConnectionManager : MonoSingleton<AgoraConnectionManager>
    {
        [Header("Visualization Only")]
        [SerializeField] private List<string> _activeChannels = new List<string>();
        [Header("Settings")]
        [SerializeField] private string _agoraAppId = "YOUR_AGORA_APP_ID";
        
        private MultiplayerStateManager _multiplayerStateManager;
        private IRtcEngineEx _rtcEngine;
        private IVideoDeviceManager _videoDeviceManager;
        private DeviceInfo[] _videoDeviceInfos;
        private SynergyUserState _userState;
        private HashSet<IAgoraConnectionNotifiable> _registeredNotifiables = new HashSet<IAgoraConnectionNotifiable>();
        /// <summary>
        /// Source of truth for joined channels; a name appears here only after JoinChannelEx
        /// returned 0 and leaves it only after LeaveChannelEx returned 0.
        /// </summary>
        private Dictionary<string, ChannelMediaOptions> _channelsByName = new Dictionary<string, ChannelMediaOptions>();
        private Dictionary<string, int> _joinedActorNumbers = new Dictionary<string, int>();
        private bool _initialized;

        /// <summary>
        /// The engine is created before the state holders are requested, because the state
        /// subscription can trigger LeaveAllChannels, which uses the engine.
        /// </summary>
        private void Awake()
        {
            InitializeAgoraEngine();
            InitializeStateHolders();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            
            SynergyStateManager.ClearAllSubscriptions<AgoraConnectionManager>(this);
        }

        private void OnApplicationQuit()
        {
            LeaveAllChannels();
        }

        /// <summary>
        /// async void: the awaited lookup finishes after Awake returns, so _userState stays null
        /// until then and EstablishNewConnection would throw if called in that window.
        /// </summary>
        private async void InitializeStateHolders()
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            
            SynergyStateManager.Subscribe<AgoraConnectionManager>(this, OnConnectionStateChanged, 
                _userState?.ConnectionState);
        }

        private void OnConnectionStateChanged()
        {
            // Any state other than Joined, including a null state, counts as
            // disconnected and drops every channel.
            if (_userState?.ConnectionState?.Value != SynergyUserState.NetworkState.Joined)
            {
                LeaveAllChannels();
            }
        }
        
        /// <summary>
        /// Initializes the connection manager.
        ///
        /// This is called from the Multiplayer state manager, which initializes this component.
        /// The initialization is passed in using DIP.
        /// </summary>
        /// <param name="multiplayerStateManager">Multiplayer state manager to kick off initialization.</param>
        public void Init(MultiplayerStateManager multiplayerStateManager)
        {
            _multiplayerStateManager = multiplayerStateManager;
            
            if (_multiplayerStateManager != null)
            {
                // Without an Init call no packages are received, and the methods that send
                // packages would dereference a null state manager.
                _multiplayerStateManager.AgoraConnectionUpdatedEvent += OnAgoraConnectionUpdateEvent;
            }
        }

        /// <summary>
        /// Receives the raw package bytes broadcast through the multiplayer state manager; null or
        /// empty payloads are ignored and decode failures are logged rather than rethrown.
        /// </summary>
        private void OnAgoraConnectionUpdateEvent(byte[] connectionInfo)
        {
            //Guard
            if (connectionInfo == null || connectionInfo.Length == 0)
            {
                return;
            }

            try
            {
                //Unpack
                AgoraConnectionPackage connectionPackage = AgoraConnectionPackageFromByteArray(connectionInfo);
                
                //Route Method to handle event
                if (connectionPackage != null)
                {
                    DetermineWhoToNotify(connectionPackage);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Packages whose SyncOptions is neither Specific nor Everyone are dropped without
        /// notifying anyone.
        /// </summary>
        private void DetermineWhoToNotify(AgoraConnectionPackage connectionPackage)
        {
            //Notify the correct list of channels
            switch (connectionPackage.SyncOptions)
            {
                case AgoraSyncOptions.Specific:
                    NotifySpecificPlayerInDomain(connectionPackage);
                    break;
                case AgoraSyncOptions.Everyone:
                    NotifyEveryoneInDomain(connectionPackage);
                    break;
            }
        }

        /// <summary>
        /// Every registered notifiable whose domain matches is notified; the analytics event is
        /// raised only when there is at least one.
        /// </summary>
        private void NotifyEveryoneInDomain(AgoraConnectionPackage connectionPackage)
        {
            List<IAgoraConnectionNotifiable> agoraNotifiables = _registeredNotifiables
                .Where(registeredNotifiable => connectionPackage.ChannelDomain == registeredNotifiable.GetDomain())
                .ToList();

            if (agoraNotifiables.Any())
            {
                new CustomAnalyticsEvent("Notifying IAgoraNotifiable", new Dictionary<string, object>
                {
                    {"Domain", connectionPackage.ChannelDomain},
                    {"Player", "All players" }
                });
            }
            
            foreach (IAgoraConnectionNotifiable agoraNotifiable in agoraNotifiables)
            {
                agoraNotifiable.Notify(connectionPackage);
            }
        }

        private void NotifySpecificPlayerInDomain(AgoraConnectionPackage connectionPackage)
        {
            //If I'm not the one you are looking for, skip this step
            if (connectionPackage.PlayerId != PhotonNetwork.LocalPlayer.ActorNumber.ToString())
                return;
            
            //If this is me, try finding the corresponding connection manager by domain
            IAgoraConnectionNotifiable agoraNotifiable = _registeredNotifiables.FirstOrDefault(registeredNotifiable =>
                registeredNotifiable.GetDomain() == connectionPackage.ChannelDomain);
            
            //If no connection manager was registered, log an error
            if (agoraNotifiable == null)
            {
                Debug.LogError($"No Notifiable Component with domain {connectionPackage.ChannelDomain} registered.");
                return;
            }
            
            //If I am a connection manager for this domain, relay message to the proper connection manager or notify the connection fail
            new CustomAnalyticsEvent("Notifying IAgoraNotifiable", new Dictionary<string, object>
            {
                {"Domain", connectionPackage.ChannelDomain},
                {"Player", connectionPackage.PlayerId }
            });
            agoraNotifiable.Notify(connectionPackage);
        }
        
        /// <summary>
        /// Sets up the engine for live broadcasting with audio disabled and an external video frame
        /// source. On a non-zero Initialize status, _initialized stays false and every later join
        /// is refused.
        /// </summary>
        private bool InitializeAgoraEngine()
        {
            //Initialize Agora engine with default settings
            _rtcEngine = RtcEngine.CreateAgoraRtcEngineEx();
            ConnectionManagerEventHandler eventHandler = new ConnectionManagerEventHandler(this);
            
            int initializedStatus = _rtcEngine.Initialize(new RtcEngineContext(
                _agoraAppId, 0, CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING));

            if (initializedStatus != 0)
            {
                return _initialized = false;
            }
            
            // The event handler is attached only after a successful Initialize.
            _rtcEngine.InitEventHandler(eventHandler);
            
            CameraCapturerConfiguration configuration = new CameraCapturerConfiguration
            {
                cameraDirection = CAMERA_DIRECTION.CAMERA_REAR
            };
            
            _rtcEngine.SetCameraCapturerConfiguration(configuration);
            _rtcEngine.DisableAudio();
            
            // Assuming custom video source will be used
            _rtcEngine.SetExternalVideoSource(true, false, EXTERNAL_VIDEO_SOURCE_TYPE.VIDEO_FRAME, new SenderOptions());
       
            return _initialized = true;
        }

        public bool RequestNewConnection(AgoraSyncOptions syncOptions, string remotePlayerId, string channelDomain,
            ChannelMediaOptions localMediaOptions, ChannelMediaOptions remoteMediaOptions, out string assignedChannelId)
        {
            bool result = false;
            // The hyphens of a GUID are replaced with 'a', so a GUID such as
            // 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes 1b4e28baa2fa1a11d2a883fa0016d3cca427, a
            // 36-character name without separators.
            assignedChannelId = Guid.NewGuid().ToString();
            assignedChannelId = assignedChannelId.Replace('-', 'a');
            
            // If local connection was established, delegate initialization to local instance
            if (EstablishNewConnection(localMediaOptions, assignedChannelId))
            {
                //Build package
                AgoraClientRole clientRole = (AgoraClientRole) (remoteMediaOptions.clientRoleType.GetValue() ==
                                                                CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE
                    ? AgoraClientRole.Audience
                    : AgoraClientRole.Broadcaster);
                
                AgoraConnectionPackage connectionPackage = new AgoraConnectionPackage(syncOptions, remotePlayerId, channelDomain, AgoraConnectionAction.Connect)
                {
                    ChannelName = assignedChannelId,
                    ClientRole = clientRole,
                    PublishCamera = remoteMediaOptions.publishCameraTrack.GetValue(),
                    CustomVideoTrackId = (int)remoteMediaOptions.customVideoTrackId.GetValue(),
                    PublishMicrophoneTrack = remoteMediaOptions.publishMicrophoneTrack.GetValue(),
                    PublishCustomVideoTrack = remoteMediaOptions.publishCustomVideoTrack.GetValue(),
                    AutoSubscribeToVideo = remoteMediaOptions.autoSubscribeVideo.GetValue(),
                };

                //Serialize and then compress package
                byte[] byteConnectionPackage = AgoraConnectionPackageToByteArray(connectionPackage);
                
                //Handle additional logic, if new connection starts to potentially cause feedback loops
                _multiplayerStateManager.UpdateAgoraConnection(byteConnectionPackage);

                result = true;
                
                new CustomAnalyticsEvent("Joined Agora channel", new Dictionary<string, object>
                {
                    { "Channel name", assignedChannelId },
                    { "Domain", channelDomain },
                    { "Player Id", connectionPackage.SendingPlayerId }
                });
            }
            else
            {
                Debug.LogError("Can't establish connection to Agora service.");
            }

            return result;
        }

        /// <summary>
        /// Joins an Agora channel with the specified channel ID and connection options.
        /// </summary>
        /// <param name="connectionOptions">The ChannelMediaOptions object containing the connection options for the channel.</param>
        /// <param name="channelName">The ID of the channel to connect to.</param>
        /// <returns>True if the connection is successfully established, false otherwise.</returns>
        public bool ConnectToAgoraChannelWithId(ChannelMediaOptions connectionOptions, string channelName)
        {
            bool result = EstablishNewConnection(connectionOptions, channelName);
            
            if (result)
            {
                new CustomAnalyticsEvent("Joined Agora channel", new Dictionary<string, object>
                {
                    { "Channel name", channelName },
                    { "Player Id", PhotonNetwork.LocalPlayer.ActorNumber.ToString() }
                });
            }

            return result;
        }

        /// <summary>
        /// Attempts to leave an Agora streaming channel with the specified channel ID.
        /// </summary>
        /// <param name="channelName">The ID of the channel to leave.</param>
        /// <returns>True if the channel was successfully left, false otherwise.</returns>
        public bool RequestLeaveChannelWithChannelId(string channelName)
        {
            // Attempt to leave channel with provided ID
            return LeaveChannel(channelName);
        }

        /// <summary>
        /// Requests to leave an Agora channel.
        /// </summary>
        /// <param name="connectionPackage">The connection package containing the channel information.</param>
        /// <returns>True if the request to leave the channel is successful, false otherwise.</returns>
        public bool RequestLeaveChannel(AgoraConnectionPackage connectionPackage)
        {
            // Attempt to leave channel with provided ID
            bool result = LeaveChannel(connectionPackage.ChannelName);

            // If channel was left, sync updated connection with others
            if (result == false)
                return false;
            
            //Serialize and then compress package
            byte[] byteConnectionPackage = AgoraConnectionPackageToByteArray(connectionPackage);
                
            //Handle additional logic, if new connection starts to potentially cause feedback loops
            _multiplayerStateManager.UpdateAgoraConnection(byteConnectionPackage);

            return true;
        }

        public IRtcEngineEx GetActiveRtcEngine()
        {
            return _rtcEngine;
        }

        public void RegisterNotifiable(IAgoraConnectionNotifiable notifiable)
        {
            _registeredNotifiables.Add(notifiable);
        }

        public void UnregisterNotifiable(IAgoraConnectionNotifiable notifiable)
        {
            if (_registeredNotifiables.Contains(notifiable))
            {
                _registeredNotifiables.Remove(notifiable);
            }
        }

        #region NetworkRelatedMethods

        /// <summary>
        /// Sends an Agora connection package to establish or update the connection between clients.
        /// </summary>
        /// <param name="connectionPackage">The Agora connection package containing the relevant information.</param>
        public void SendAgoraConnectionPackage(AgoraConnectionPackage connectionPackage)
        {
            //Serialize and then compress package
            byte[] byteConnectionPackage = AgoraConnectionPackageToByteArray(connectionPackage);
                
            //Call underlying framework
            _multiplayerStateManager.UpdateAgoraConnection(byteConnectionPackage);
        }

        #endregion
        
        #region ConnectionLogic

        /// <summary>
        /// Gets the list of active channel names.
        /// </summary>
        /// <returns>The list of active channel names.</returns>
        public List<string> GetConnectionInformation()
        {
            return _activeChannels;
        }

        /// <summary>
        /// Requires an active Photon session and an initialized engine. An empty name falls back to
        /// a hashed room name, so all callers that pass no name share one channel.
        /// </summary>
        private bool EstablishNewConnection(ChannelMediaOptions connectionOptions, string channelName = "")
        {
            if (_userState.ConnectionState.Value != SynergyUserState.NetworkState.Joined)
            {
                Debug.LogError("Attempting to create connection with Agora service outside of active session. This is not allowed!");
                return false;
            }
            
            if (!_initialized)
            {
                Debug.LogError("Agora Engine has not been initialized yet!");      
                return false;
            }
            
            // If no channelName was provided, create a new one
            if (string.IsNullOrEmpty(channelName))
            {
                channelName = RoomNameGetter.GetMD5HashedRoomNameAgoraCompatible();
            }
            
            int photonActorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // The local Photon actor number doubles as the Agora user id, so every join and leave
            // for a channel must use the same number or the engine will not match the connection.
            RtcConnection connection = new RtcConnection(channelName, (uint) photonActorNumber);
            
            int returnValue = _rtcEngine.JoinChannelEx("", connection, connectionOptions);

            if (returnValue != 0)
            {
                return false;
            }
            
            // The options are applied again after the join and this call's return value is not
            // checked.
            _rtcEngine.UpdateChannelMediaOptionsEx(connectionOptions, new RtcConnection(channelName, (uint)photonActorNumber));

            //Successfully joined the channel, add it to the available channels
            _channelsByName.Add(channelName, connectionOptions);
            _joinedActorNumbers[channelName] = photonActorNumber;
            UpdateChannelList();
            
            return true;
        }

        private void LeaveAllChannels()
        {
            // The keys are copied first because LeaveChannel removes entries from the dictionary
            // while the loop runs.
            foreach (string channelName in _channelsByName.Keys.ToArray())
            {
                LeaveChannel(channelName);
            }
        }

        /// <summary>
        /// Returns false without calling the engine when the channel is not tracked. A failed leave
        /// keeps the entry, so a later LeaveAllChannels will try it again.
        /// </summary>
        private bool LeaveChannel(string channelName)
        {
            bool result = false;
            _joinedActorNumbers.TryGetValue(channelName, out int photonActorNumber);
            
            // Find channel with same ID, if none can be found, cancel the operation as the user aren't a member of that channel
            if (!_channelsByName.TryGetValue(channelName, out ChannelMediaOptions connectionOptions))
                return result;

            int leaveChannelResult = _rtcEngine.LeaveChannelEx(new RtcConnection(channelName, (uint)photonActorNumber));
            Debug.Log(String.Format("Agora: LeaveChannelEx returns {0}", leaveChannelResult));
            
            // Successfully left the channel, remove it from the available channels and return true
            result = leaveChannelResult == 0;
            
            if (result)
            {
                _channelsByName.Remove(channelName);
                _joinedActorNumbers.Remove(channelName);
                UpdateChannelList();

                new CustomAnalyticsEvent("Left Agora channel", new Dictionary<string, object>
                {
                    { "Succeeded", true.ToString() },
                    { "Channel name", channelName },
                    { "Player Id",  photonActorNumber.ToString()}
                });
            }
            else
            {
                new CustomAnalyticsEvent("Left Agora channel", new Dictionary<string, object>
                {
                    { "Succeeded", false.ToString() },
                    { "Channel name", channelName },
                    { "Player Id", photonActorNumber.ToString()}
                });
            }

            return result;
        }

        private void UpdateChannelList()
        {
            _activeChannels = _channelsByName.Keys.ToList();
        }
        
        #endregion
        
        #region Conversions

        private static byte[] AgoraConnectionPackageToByteArray(AgoraConnectionPackage connectionPackage)
        {
            return CompressionUtil.Compress(connectionPackage.ToJson(false));
        }
        
        private static AgoraConnectionPackage AgoraConnectionPackageFromByteArray(byte[] connectionPackage)
        {
            string decompressedData = CompressionUtil.Decompress(connectionPackage);
            
            // The decompressed text is cut at the first '{' so that anything ahead of the JSON
            // object is skipped; text with no '{' makes IndexOf return -1 and the range throws,
            // which the caller catches.
            return decompressedData[decompressedData.IndexOf("{", StringComparison.Ordinal)..].FromJson<AgoraConnectionPackage>();
        }

        #endregion
        
        /// <summary>
        /// Channels are left on pause but not rejoined on resume; callers must connect again.
        /// </summary>
        void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus)
            {
                LeaveAllChannels();
            }
        }
    }
}
