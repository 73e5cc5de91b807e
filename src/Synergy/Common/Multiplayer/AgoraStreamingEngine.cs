/*
 * Streams raw BGRA frames through an Agora RTC channel that is tied to the current room.
 * InitializeStreamingEngine must run first to fetch the engine from the AgoraConnectionManager
 * singleton. JoinChannelAsRole then joins either as a broadcaster that publishes a custom video
 * track or as an audience member that subscribes to video. StreamPixelBuffer pushes frames into
 * that track. The channel name and role are stored and announced through the two events on every
 * successful join and leave. LeaveChannel clears both and destroys the custom track.
 */
using System;
using Agora.Rtc;
using Photon.Pun;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.Synergy.Shared;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    public class AgoraStreamingEngine : MonoBehaviour, IBrowserStreamingEngine
    { 
        public event Action<string> ChangedStreamingEngineChannelName;
        public event Action<string> ChangedStreamingEngineRole;
   
        /// <summary>
        /// Fetched from the singleton on the first InitializeStreamingEngine call and reused after
        /// that.
        /// </summary>
        private global::Modules.StreamingConnectionManager.AgoraConnectionManager _connectionManager;
        private IRtcEngineEx _rtcEngine;
        private string _agoraRole;
        /// <summary>
        /// Null or empty means no channel is joined. Both LeaveChannel and JoinChannelAsRole test
        /// this field.
        /// </summary>
        private string _agoraChannelName;
        private const string ChannelPrefix = "webbrowser";
        /// <summary>
        /// 0 means no custom track exists. A track is created only when joining as Active.
        /// </summary>
        private uint _customVideoTrackId;

        public bool InitializeStreamingEngine()
        {
            if (_connectionManager == null)
            {
                _connectionManager = MonoSingleton<global::Modules.StreamingConnectionManager.AgoraConnectionManager>.Instance;
            }

            // Queried again on every call. The method returns false when the manager has no active
            // engine.
            _rtcEngine = _connectionManager.GetActiveRtcEngine();
            return _rtcEngine != null;
        }

        /// <summary>
        /// Does nothing until an engine is available. The stride is set to the width, which means
        /// rows are taken as tightly packed.
        /// </summary>
        public void StreamPixelBuffer(byte[] pixelBuffer, int width, int height)
        {
            if (_rtcEngine != null)
            {
                ExternalVideoFrame externalVideoFrame = new ExternalVideoFrame();
                externalVideoFrame.type = VIDEO_BUFFER_TYPE.VIDEO_BUFFER_RAW_DATA;
                externalVideoFrame.buffer = pixelBuffer;
                externalVideoFrame.stride = width;
                externalVideoFrame.height = height;
                externalVideoFrame.rotation = 180;
                externalVideoFrame.format = VIDEO_PIXEL_FORMAT.VIDEO_PIXEL_BGRA;
                // DateTime ticks are 100 ns long, so dividing by 10000 gives milliseconds. For
                // example, 10,000,000 ticks (1 s) becomes 1000.
                externalVideoFrame.timestamp = System.DateTime.Now.Ticks / 10000;
                
                _rtcEngine.PushVideoFrame(externalVideoFrame, _customVideoTrackId);
            }
        }

        public void LeaveChannel()
        {
            if (_connectionManager != null && !string.IsNullOrEmpty(_agoraChannelName))
            {
                // If the manager refuses to leave, all state is kept so the call can be made
                // again.
                if (!_connectionManager.RequestLeaveChannelWithChannelId(_agoraChannelName)) return;

                // Cleared before the events fire, so listeners receive empty strings.
                _agoraChannelName = "";
                _agoraRole = "";

                if (_customVideoTrackId != 0)
                {
                    _rtcEngine.DestroyCustomVideoTrack(_customVideoTrackId);
                    _customVideoTrackId = 0;
                }

                ChangedStreamingEngineChannelName?.Invoke(_agoraChannelName);
                ChangedStreamingEngineRole?.Invoke(_agoraRole);
            }
        }
        /// <summary>
        /// Active maps to broadcaster, and any other role maps to audience.
        /// </summary>
        public void JoinChannelAsRole(BelvoTo.Common.Multiplayer.WebBrowserViewer.WebBrowserRole role)
        {
            CLIENT_ROLE_TYPE agoraRole = role == BelvoTo.Common.Multiplayer.WebBrowserViewer.WebBrowserRole.Active
                ? CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER
                : CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE;
            
            // Leaves any channel joined earlier without checking the result. The stored name is
            // overwritten only after a successful connect.
            if (!string.IsNullOrEmpty(_agoraChannelName))
            {
                _connectionManager.RequestLeaveChannelWithChannelId(_agoraChannelName);
            }
            
            // Every client in the same room derives the same channel name: the prefix followed by
            // the hashed room name.
            string roomName = ChannelPrefix + RoomNameGetter.GetMD5HashedRoomNameAgoraCompatible();

            // The local Agora uid is the Photon actor number, so each stream lines up with a
            // Photon player.
            _rtcEngine.SetVideoEncoderConfigurationEx(CreateVideoEncoderConfiguration(), new RtcConnection
            {
                channelId = roomName,
                localUid = (uint)PhotonNetwork.LocalPlayer.ActorNumber
            });
            
            // Publish or subscribe
            ChannelMediaOptions mediaSettings = new ChannelMediaOptions();
            if (role == BelvoTo.Common.Multiplayer.WebBrowserViewer.WebBrowserRole.Active)
            {
                // A new track id is created for each Active join, and StreamPixelBuffer pushes
                // frames to this id.
                _customVideoTrackId = _rtcEngine.CreateCustomVideoTrack();
                
                // Sender
                mediaSettings.autoSubscribeVideo.SetValue(false);
                mediaSettings.publishMicrophoneTrack.SetValue(false);
                mediaSettings.publishCameraTrack.SetValue(false);
                mediaSettings.customVideoTrackId.SetValue(_customVideoTrackId);
                mediaSettings.publishCustomVideoTrack.SetValue(true);
                mediaSettings.clientRoleType.SetValue(agoraRole);
            }
            else
            {
                // Receiver
                mediaSettings.autoSubscribeVideo.SetValue(true);
                mediaSettings.publishMicrophoneTrack.SetValue(false);
                mediaSettings.publishCameraTrack.SetValue(false);
                mediaSettings.clientRoleType.SetValue(agoraRole);
            }
            
            // The name and role are stored and the events raised only on success. On failure, the
            // earlier values remain.
            if (_connectionManager.ConnectToAgoraChannelWithId(mediaSettings, roomName))
            {
                _agoraChannelName = roomName;
                _agoraRole = agoraRole.ToString();

                ChangedStreamingEngineChannelName?.Invoke(_agoraChannelName);
                ChangedStreamingEngineRole?.Invoke(_agoraRole);
            }
            else
            {
                Debug.LogError("Can't connect to Agora channel.");
            }
        }
        
        /// <summary>
        /// Encodes at 1920x1080, 15 fps and a 3000 kbps bitrate. MAINTAIN_QUALITY keeps image
        /// quality and gives up frame rate when bandwidth is short.
        /// </summary>
        private VideoEncoderConfiguration CreateVideoEncoderConfiguration()
        {
            return new VideoEncoderConfiguration
            {
                dimensions = { 
                    width = 1920,
                    height = 1080
                },
                frameRate = 15,
                bitrate = 3000,
                orientationMode = ORIENTATION_MODE.ORIENTATION_MODE_ADAPTIVE,
                degradationPreference = DEGRADATION_PREFERENCE.MAINTAIN_QUALITY,
                mirrorMode = VIDEO_MIRROR_MODE_TYPE.VIDEO_MIRROR_MODE_DISABLED
            };
        }

        /// <summary>
        /// Only leaves the channel. The RTC engine belongs to the connection manager and is not
        /// released here.
        /// </summary>
        public void DestroyStreamingEngine()
        {
            this.LeaveChannel();
        }

        public string GetChannelName()
        {
            return _agoraChannelName;
        }
        public string GetRole()
        {
            return _agoraRole;
        }

    }
}
