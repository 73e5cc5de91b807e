/*
 * Receives callbacks from the Agora RTC engine for AgoraConnectionManager, which creates it with a
 * reference to itself and registers it on the engine. Only connection state changes get custom
 * handling: each one is logged by severity and reported as an analytics event. The other callbacks
 * defer to the base handler or are left empty.
 */
using System.Collections.Generic;
using Agora.Rtc;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics;

namespace Modules.StreamingConnectionManager
{
    internal class ConnectionManagerEventHandler : IRtcEngineEventHandler
    {
        /// <summary>
        /// Set once in the constructor from the manager that owns the engine.
        /// </summary>
        private AgoraConnectionManager _connectionManager;
        
        public ConnectionManagerEventHandler(AgoraConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }

        public override void OnConnectionLost(RtcConnection connection)
        {
            base.OnConnectionLost(connection);
        }

        public override void OnConnectionBanned(RtcConnection connection)
        {
            base.OnConnectionBanned(connection);
        }

        public override void OnError(int err, string msg)
        {
            base.OnError(err, msg);
        }

        /// <summary>
        /// Called per connection, so connection.channelId tells which of the joined channels
        /// changed state.
        /// </summary>
        public override void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason)
        {
            // Handle connection state changed event
            base.OnConnectionStateChanged(connection, state, reason);
            
            // Disconnected, connecting and connected are plain logs naming the channel.
            // Reconnecting is a warning and failed is an error, and both name the reason instead
            // of the channel. Any other state is not logged.
            switch(state)
            {
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED:
                    Debug.Log("DISCONNECTED FROM AGORA CHANNEL WITH NAME " + connection.channelId);
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTING:
                    Debug.Log("CONNECTING TO AGORA CHANNEL WITH NAME " + connection.channelId);
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED:
                    Debug.Log("CONNECTED TO AGORA CHANNEL WITH NAME " + connection.channelId);
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_RECONNECTING:
                    Debug.LogWarning(string.Format("TRYING TO RECONNECT TO AGORA CHANNEL: {0}", reason));
                    break;
                case CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED:
                    Debug.LogError(string.Format("FAILED TO CONNECT TO AGORA CHANNEL: {0}", reason));
                    break;
            }
            
            // Runs for every state, logged or not, sending the state and reason enum names as
            // strings.
            new CustomAnalyticsEvent("Agora connection state changed", new Dictionary<string, object>
            {
                { "State",  state.ToString()},
                { "Reason", reason.ToString() }
            });
        }

        public override void OnJoinChannelSuccess(RtcConnection connection, int elapsed)
        {
            base.OnJoinChannelSuccess(connection, elapsed);
        }

        public override void OnLeaveChannel(RtcConnection connection, RtcStats stats)
        {
            base.OnLeaveChannel(connection, stats);
        }

        public override void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed)
        {
            base.OnUserJoined(connection, remoteUid, elapsed);
        }

        public override void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason)
        {
            base.OnUserOffline(connection, remoteUid, reason);
        }

        /// <summary>
        /// The statistics callbacks are overridden with empty bodies and do not call the base, so
        /// periodic stats reports are ignored here.
        /// </summary>
        public override void OnRtcStats(RtcConnection connection, RtcStats stats)
        {
        }

        public override void OnLocalVideoStats(RtcConnection connection, LocalVideoStats stats)
        {
        }

        public override void OnRemoteVideoStats(RtcConnection connection, RemoteVideoStats stats)
        {
        }
    }
}
