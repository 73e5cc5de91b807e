// The scene's session parts (Unity's part: scenes and prefabs are not in the sources): the remote
// avatars' voice indicator, the voice spawner and its prefab, the mic button's tooltip, video chat.
using Agora.Rtc;
using BelvoTo.Multiplayer.PhotonImplementation;
using Modules.RemoteVideoSystem;
using Modules.StreamingConnectionManager;
using BelvoTo.Synergy.Shared;
using BelvoTo.Synergy.Shared.WristMenu;
using Photon.Pun;
using Photon.Voice.Unity;
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.Common.VideoChat;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom.Avatar;

namespace Host
{
    public static partial class Scene
    {
        static partial void SessionParts(ScenePart scene)
        {
            // The other players' avatars show a speaking icon (blank sprites stand for the art).
            var indicator = Prefab("UserVoiceIndicator", typeof(RectTransform), typeof(UserVoiceIndicator2D)).GetComponent<UserVoiceIndicator2D>();
            Set(indicator, "_voiceLevel", Add(indicator.transform, "VoiceLevel"));
            Set(indicator, "_voiceSprite", Add(indicator.transform, "VoiceSprite", typeof(Image)).GetComponent<Image>());
            foreach (var sprite in new[] { "_lowAudio", "_mediumAudio", "_highAudio", "_muteAudio" })
                Set(indicator, sprite, Sprite.Create(new Texture2D(1, 1) { name = sprite.TrimStart('_') }, new Rect(0, 0, 1, 1), Vector2.zero));
            var remote = scene.Multiplayer.GetComponentInChildren<PhotonAvatarSpawner>(true)._otherPlayerPrefab.GetComponent<SynergyAvatarController>();
            Set(remote, "_voiceIndicatorPrefab", indicator);

            // Each player's voice: one setup for every platform.
            var voices = scene.Multiplayer.AddComponent<SynergyPhotonVoiceSpawner>();
            var voice = Prefab("VoiceChatSetup", typeof(PhotonView), typeof(AudioSource), typeof(Recorder), typeof(Speaker));
            voices._vrVoiceChatSetupPrefab = voices._pcVoiceChatSetupPrefab = voices._iosVoiceChatSetupPrefab = voices._macVoiceChatSetupPrefab = voices._visionOSVoiceChatSetupPrefab = voice;

            // The menu's mic button says what a click does.
            var menu = scene.Root.GetComponentInChildren<WristMenuFunctions>(true);
            if (menu != null)
            {
                Set(menu, "_mutetooltip", ((Toggle)Field(menu, "_microphoneToggle").GetValue(menu)).gameObject.AddComponent<SynergyTooltipTrigger>());
            }

            // Video chat: the Agora connection, the remote users' video and a screen for each.
            var video = Add(scene.Root, "VideoChat", typeof(AgoraConnectionManager), typeof(RemoteVideoManager), typeof(VideoChatScreenController));
            Set(video.GetComponent<VideoChatScreenController>(), "_screenParent", Add(video.transform, "Screens").transform);
            Set(video.GetComponent<VideoChatScreenController>(), "_screenPrefab", Prefab("VideoScreen", typeof(RectTransform), typeof(VideoSurface)).GetComponent<VideoSurface>());
        }
    }
}
