// Stand-in for the Agora RTC SDK v4 (Agora.Rtc): the engine keeps the channels it joined and raises its event
// handler's join and leave callbacks on the next frame; nothing is captured, sent or received, pushed frames go
// nowhere and remote users never join by themselves. A VideoSurface shows nothing.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Agora.Rtc
{
    public enum CHANNEL_PROFILE_TYPE { CHANNEL_PROFILE_LIVE_BROADCASTING = 1 }
    public enum CLIENT_ROLE_TYPE { CLIENT_ROLE_BROADCASTER = 1, CLIENT_ROLE_AUDIENCE = 2 }
    public enum CAMERA_DIRECTION { CAMERA_REAR = 0 }
    public enum EXTERNAL_VIDEO_SOURCE_TYPE { VIDEO_FRAME = 0 }
    public enum VIDEO_BUFFER_TYPE { VIDEO_BUFFER_RAW_DATA = 1 }
    public enum VIDEO_PIXEL_FORMAT { VIDEO_PIXEL_BGRA = 2 }
    public enum VIDEO_SOURCE_TYPE { VIDEO_SOURCE_CAMERA_PRIMARY = 0, VIDEO_SOURCE_REMOTE = 9 }
    public enum ORIENTATION_MODE { ORIENTATION_MODE_ADAPTIVE = 0 }
    public enum DEGRADATION_PREFERENCE { MAINTAIN_QUALITY = 0 }
    public enum VIDEO_MIRROR_MODE_TYPE { VIDEO_MIRROR_MODE_DISABLED = 2 }
    public enum CONNECTION_STATE_TYPE { CONNECTION_STATE_DISCONNECTED = 1, CONNECTION_STATE_CONNECTING = 2, CONNECTION_STATE_CONNECTED = 3, CONNECTION_STATE_RECONNECTING = 4, CONNECTION_STATE_FAILED = 5 }
    public enum CONNECTION_CHANGED_REASON_TYPE { CONNECTION_CHANGED_JOIN_SUCCESS = 1, CONNECTION_CHANGED_LEAVE_CHANNEL = 5 }
    public enum USER_OFFLINE_REASON_TYPE { }

    public class Optional<T>
    {
        T _value;
        public T GetValue() => _value;
        public void SetValue(T value) => _value = value;
    }

    public class RtcConnection
    {
        public string channelId;
        public uint localUid;
        public RtcConnection() { }
        public RtcConnection(string channelId, uint localUid) => (this.channelId, this.localUid) = (channelId, localUid);
    }

    public class RtcEngineContext
    {
        public string appId;
        public ulong context;
        public CHANNEL_PROFILE_TYPE channelProfile;
        public RtcEngineContext(string appId, ulong context, CHANNEL_PROFILE_TYPE channelProfile) => (this.appId, this.context, this.channelProfile) = (appId, context, channelProfile);
    }

    public class ChannelMediaOptions
    {
        public Optional<bool> autoSubscribeVideo = new Optional<bool>();
        public Optional<bool> publishMicrophoneTrack = new Optional<bool>();
        public Optional<bool> publishCameraTrack = new Optional<bool>();
        public Optional<uint> customVideoTrackId = new Optional<uint>();
        public Optional<bool> publishCustomVideoTrack = new Optional<bool>();
        public Optional<CLIENT_ROLE_TYPE> clientRoleType = new Optional<CLIENT_ROLE_TYPE>();
    }

    public class CameraCapturerConfiguration { public CAMERA_DIRECTION cameraDirection; }
    public class SenderOptions { }
    public class VideoDimensions { public int width, height; }

    public class VideoEncoderConfiguration
    {
        public VideoDimensions dimensions = new VideoDimensions();
        public int frameRate, bitrate;
        public ORIENTATION_MODE orientationMode;
        public DEGRADATION_PREFERENCE degradationPreference;
        public VIDEO_MIRROR_MODE_TYPE mirrorMode;
    }

    public class ExternalVideoFrame
    {
        public VIDEO_BUFFER_TYPE type;
        public byte[] buffer;
        public int stride, height, rotation;
        public VIDEO_PIXEL_FORMAT format;
        public long timestamp;
    }

    public class RtcStats { }
    public class LocalVideoStats { }
    public class RemoteVideoStats { }
    public class DeviceInfo { }
    public abstract class IVideoDeviceManager { }

    /// <summary>The engine's callbacks; each does nothing unless overridden.</summary>
    public abstract class IRtcEngineEventHandler
    {
        public virtual void OnError(int err, string msg) { }
        public virtual void OnJoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnLeaveChannel(RtcConnection connection, RtcStats stats) { }
        public virtual void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason) { }
        public virtual void OnConnectionLost(RtcConnection connection) { }
        public virtual void OnConnectionBanned(RtcConnection connection) { }
        public virtual void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed) { }
        public virtual void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason) { }
        public virtual void OnRtcStats(RtcConnection connection, RtcStats stats) { }
        public virtual void OnLocalVideoStats(RtcConnection connection, LocalVideoStats stats) { }
        public virtual void OnRemoteVideoStats(RtcConnection connection, RemoteVideoStats stats) { }
    }

    /// <summary>Methods answer 0 on success and a negative Agora error code otherwise (-7: not initialized,
    /// -17: already in that channel).</summary>
    public abstract class IRtcEngineEx
    {
        const int NotInitialized = -7, JoinRejected = -17;
        readonly HashSet<(string, uint)> _channels = new HashSet<(string, uint)>();
        IRtcEngineEventHandler _handler;
        bool _initialized;
        uint _lastTrack;

        /// <summary>
        /// This stub reads nothing from the context, the app ID included, and always answers 0;
        /// Agora's Initialize answers a negative error code for an invalid app ID.
        /// </summary>
        public int Initialize(RtcEngineContext context)
        {
            _initialized = true;
            return 0;
        }

        public int InitEventHandler(IRtcEngineEventHandler engineEventHandler)
        {
            _handler = engineEventHandler;
            return 0;
        }

        public int SetCameraCapturerConfiguration(CameraCapturerConfiguration config) => _initialized ? 0 : NotInitialized;
        public int DisableAudio() => _initialized ? 0 : NotInitialized;
        public int SetExternalVideoSource(bool enabled, bool useTexture, EXTERNAL_VIDEO_SOURCE_TYPE sourceType, SenderOptions encodedVideoOption) => _initialized ? 0 : NotInitialized;
        public int SetVideoEncoderConfigurationEx(VideoEncoderConfiguration config, RtcConnection connection) => _initialized ? 0 : NotInitialized;
        public uint CreateCustomVideoTrack() => ++_lastTrack;
        public int DestroyCustomVideoTrack(uint videoTrackId) => 0;
        public int PushVideoFrame(ExternalVideoFrame frame, uint videoTrackId = 0) => _initialized ? 0 : NotInitialized;
        public int UpdateChannelMediaOptionsEx(ChannelMediaOptions options, RtcConnection connection) => _initialized ? 0 : NotInitialized;

        /// <summary>
        /// The token is never checked here; in Agora, a missing or invalid token in a project that
        /// requires one makes the join fail.
        /// </summary>
        public int JoinChannelEx(string token, RtcConnection connection, ChannelMediaOptions options)
        {
            if (!_initialized) return NotInitialized;
            if (!_channels.Add((connection.channelId, connection.localUid))) return JoinRejected;
            Engine.Post(() =>
            {
                _handler?.OnConnectionStateChanged(connection, CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED, CONNECTION_CHANGED_REASON_TYPE.CONNECTION_CHANGED_JOIN_SUCCESS);
                _handler?.OnJoinChannelSuccess(connection, 0);
            });
            return 0;
        }

        public int LeaveChannelEx(RtcConnection connection)
        {
            if (!_initialized) return NotInitialized;
            if (_channels.Remove((connection.channelId, connection.localUid)))
                Engine.Post(() =>
                {
                    _handler?.OnLeaveChannel(connection, new RtcStats());
                    _handler?.OnConnectionStateChanged(connection, CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED, CONNECTION_CHANGED_REASON_TYPE.CONNECTION_CHANGED_LEAVE_CHANNEL);
                });
            return 0;
        }
    }

    public sealed class RtcEngine : IRtcEngineEx
    {
        RtcEngine() { }
        /// <summary>
        /// Each call builds a new engine with its own channel set and handler in this stub, unlike
        /// Agora, which keeps one shared engine and hands that back.
        /// </summary>
        public static IRtcEngineEx CreateAgoraRtcEngineEx() => new RtcEngine();
    }

    /// <summary>Where a user's video would be drawn; it keeps its settings and draws nothing.</summary>
    public class VideoSurface : MonoBehaviour
    {
        uint _uid;
        string _channelId;
        VIDEO_SOURCE_TYPE _sourceType;
        bool _enable;

        public void SetForUser(uint uid = 0, string channelId = "", VIDEO_SOURCE_TYPE sourceType = VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY) =>
            (_uid, _channelId, _sourceType) = (uid, channelId, sourceType);

        public void SetEnable(bool enable) => _enable = enable;
    }
}
