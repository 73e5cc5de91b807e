/*
 * Keeps the set of remote users whose video this client receives. Packages arrive through the
 * state manager's RemoteVideoUpdatedEvent and are decompressed and parsed. A package then either
 * joins the sender's channel and adds the user, or removes the user and leaves that channel. The
 * multiplayer manager's leave events remove one user or all of them, and OnDestroy unsubscribes
 * what Init subscribed. Init must run first, since it sets the connection manager that every
 * package uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agora.Rtc;
using Modules.StreamingConnectionManager;
using Synergy.Common.Multiplayer;
using UnityEngine;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace Modules.RemoteVideoSystem
{
    /// <summary>
    /// Receives the video connection packages other users send to this one through the
    /// multiplayer state manager (compressed JSON, as the Agora connection manager sends them),
    /// joins the channel each sender streams to, and keeps the list of remote users whose video can
    /// be shown.
    /// </summary>
    public class RemoteVideoManager : MonoBehaviour
    {

        /// <summary>
        /// One entry per sender, stored in _remoteUsers under its PlayerId.
        /// </summary>
        public class RemoteVideoUser
        {
            /// <summary>
            /// For Uid, PlayerId must be a decimal number within uint range: "12" gives 12.
            /// </summary>
            public string PlayerId;
            public string Nickname;
            public string ChannelName;
            /// <summary>
            /// The sender joins its channel with its Photon actor number as uid.
            /// </summary>
            public uint Uid => uint.Parse(PlayerId);
        }

        private AgoraConnectionManager _connectionManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private MultiplayerManager _multiplayerManager;
        /// <summary>
        /// Holds only senders whose channel join succeeded.
        /// </summary>
        private readonly Dictionary<string, RemoteVideoUser> _remoteUsers = new Dictionary<string, RemoteVideoUser>();

        public event Action<RemoteVideoUser> RemoteUserAdded;
        public event Action<RemoteVideoUser> RemoteUserRemoved;

        /// <summary>
        /// A live view of the dictionary's values, so it changes as users are added and removed.
        /// </summary>
        public IReadOnlyCollection<RemoteVideoUser> RemoteUsers => _remoteUsers.Values;

        public void Init(AgoraConnectionManager connectionManager, MultiplayerStateManager multiplayerStateManager, MultiplayerManager multiplayerManager)
        {
            _connectionManager = connectionManager;
            _multiplayerStateManager = multiplayerStateManager;
            // The state manager is required here, while the multiplayer manager may be null, in
            // which case leave events remove no users.
            _multiplayerStateManager.RemoteVideoUpdatedEvent += OnRemoteVideoUpdated;

            _multiplayerManager = multiplayerManager;
            if (_multiplayerManager != null)
            {
                _multiplayerManager.UserLeftSession += OnUserLeftSession;
                _multiplayerManager.LeftSession += OnLeftSession;
            }
        }

        private void OnRemoteVideoUpdated(byte[] connectionInfo)
        {
            // Missing or empty data is dropped before it reaches the decompressor.
            if (connectionInfo == null || connectionInfo.Length == 0)
            {
                return;
            }

            Notify(CompressionUtil.Decompress(connectionInfo).FromJson<AgoraConnectionPackage>());
        }

        /// <summary>
        /// A connect package joins the sender's channel with the options it carries for the
        /// receivers; a disconnect package leaves it. A sender already known is not joined twice.
        /// </summary>
        private void Notify(AgoraConnectionPackage connectionPackage)
        {
            // Any action other than Disconnect is handled as a connect.
            if (connectionPackage.ConnectionAction == AgoraConnectionAction.Disconnect)
            {
                RemoveRemoteUser(connectionPackage.SendingPlayerId);
                return;
            }

            // A repeated connect from a known sender is ignored, even when it names another
            // channel.
            if (_remoteUsers.ContainsKey(connectionPackage.SendingPlayerId))
            {
                return;
            }

            var options = new ChannelMediaOptions();
            options.clientRoleType.SetValue(connectionPackage.ClientRole == AgoraClientRole.Broadcaster
                ? CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER
                : CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE);
            options.autoSubscribeVideo.SetValue(connectionPackage.AutoSubscribeToVideo);
            options.publishCameraTrack.SetValue(connectionPackage.PublishCamera);
            options.publishMicrophoneTrack.SetValue(connectionPackage.PublishMicrophoneTrack);
            options.publishCustomVideoTrack.SetValue(connectionPackage.PublishCustomVideoTrack);
            // The package's track id is cast to uint for the option.
            options.customVideoTrackId.SetValue((uint)connectionPackage.CustomVideoTrackId);

            // On failure nothing is stored, so a later connect package from the same sender tries
            // the join again.
            if (!_connectionManager.ConnectToAgoraChannelWithId(options, connectionPackage.ChannelName))
            {
                Debug.LogError("RemoteVideoManager: could not join the video channel of user " + connectionPackage.SendingPlayerId);
                return;
            }

            var remoteUser = new RemoteVideoUser
            {
                PlayerId = connectionPackage.SendingPlayerId,
                Nickname = connectionPackage.SendingPlayerNickname,
                ChannelName = connectionPackage.ChannelName
            };
            // The user is stored before the event is raised, so handlers already find the user in
            // RemoteUsers.
            _remoteUsers[remoteUser.PlayerId] = remoteUser;
            RemoteUserAdded?.Invoke(remoteUser);
        }

        private void RemoveRemoteUser(string playerId)
        {
            // The null check is needed because Dictionary lookups throw on a null key, and unknown
            // ids are ignored.
            if (playerId == null || !_remoteUsers.TryGetValue(playerId, out var remoteUser))
            {
                return;
            }

            // The user is removed before the channel is left and handlers are told, so handlers no
            // longer see the user in RemoteUsers.
            _remoteUsers.Remove(playerId);
            _connectionManager.RequestLeaveChannelWithChannelId(remoteUser.ChannelName);
            RemoteUserRemoved?.Invoke(remoteUser);
        }

        private void OnUserLeftSession(string userId, string userName)
        {
            // The session's user id is used directly as the player id key, and the name is not
            // used.
            RemoveRemoteUser(userId);
        }

        private void OnLeftSession()
        {
            // The keys are copied first because RemoveRemoteUser changes the dictionary, which
            // would break a live enumeration.
            foreach (var playerId in _remoteUsers.Keys.ToArray())
            {
                RemoveRemoteUser(playerId);
            }
        }

        private void OnDestroy()
        {
            // These null checks cover a component destroyed before Init ran.
            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.RemoteVideoUpdatedEvent -= OnRemoteVideoUpdated;
            }

            if (_multiplayerManager != null)
            {
                _multiplayerManager.UserLeftSession -= OnUserLeftSession;
                _multiplayerManager.LeftSession -= OnLeftSession;
            }
        }
    }
}
