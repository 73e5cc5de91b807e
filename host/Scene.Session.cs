// The scene's session parts (Unity's part: scenes and prefabs are not in the sources): the remote
// avatars' voice indicator and beacon, the voice spawner and its prefab, the mic button's tooltip, video
// chat, the pointing tools and the shared browser.
using System;
using Agora.Rtc;
using BelvoTo.Common.Multiplayer;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.GenericWristMenu;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.Utilities;
using Modules.RemoteVideoSystem;
using Modules.StreamingConnectionManager;
using BelvoTo.Synergy.Shared;
using BelvoTo.Synergy.Shared.Tools;
using BelvoTo.Synergy.Shared.WristMenu;
using Photon.Pun;
using Photon.Voice.Unity;
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.Common.Multiplayer.UI;
using Synergy.Common.VideoChat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom.Avatar;

namespace Host
{
    public static partial class Scene
    {
        /// <summary>
        /// Builds the session objects on the scene's multiplayer object, root, tools and viewer
        /// root. Steps that read a field through reflection or cast its value fail if the scene
        /// lacks that field or holds another type there.
        /// </summary>
        static partial void SessionParts(ScenePart scene)
        {
            // The other players' avatars show a speaking icon (blank sprites stand for the art).
            var indicator = Prefab("UserVoiceIndicator", typeof(RectTransform), typeof(UserVoiceIndicator2D)).GetComponent<UserVoiceIndicator2D>();
            // The voice level is a plain child object, with no components of its own.
            Set(indicator, "_voiceLevel", Add(indicator.transform, "VoiceLevel"));
            Set(indicator, "_voiceSprite", Add(indicator.transform, "VoiceSprite", typeof(Image)).GetComponent<Image>());
            // One blank 1x1 sprite per audio level. Each texture takes the field's name without
            // its underscore, so "_muteAudio" gives "muteAudio".
            foreach (var sprite in new[] { "_lowAudio", "_mediumAudio", "_highAudio", "_muteAudio" })
                Set(indicator, sprite, Sprite.Create(new Texture2D(1, 1) { name = sprite.TrimStart('_') }, new Rect(0, 0, 1, 1), Vector2.zero));
            // Passing true lets the search find the spawner even when it sits on an inactive
            // object.
            var remote = scene.Multiplayer.GetComponentInChildren<PhotonAvatarSpawner>(true)._otherPlayerPrefab.GetComponent<SynergyAvatarController>();
            Set(remote, "_voiceIndicatorPrefab", indicator);

            // A player's signal (the P key) lights the beacon over that player's avatar for the others.
            var beacon = Visual(remote.transform, "Beacon").gameObject;
            // The beacon starts hidden, so it shows only while a signal lights it.
            beacon.SetActive(false);
            Set(remote.gameObject.AddComponent<PlayerBeacon>(), "_beaconObject", beacon);
            var matchMaker = scene.Multiplayer.GetComponent<PhotonMatchMaker>();
            // PlayerSignal goes on the networked player prefab read from the match maker, not on
            // the remote avatar that holds the beacon.
            var signal = ((GameObject)Field(matchMaker, "_networkedPlayerPrefab").GetValue(matchMaker)).AddComponent<PlayerSignal>();
            // Each state gets its own material instance, so changing one never changes the other.
            // Shader.Find returns null when the shader is not in the build.
            Set(signal, "_defaultBeaconMaterial", new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "BeaconDefault" });
            Set(signal, "_signalingBeaconMaterial", new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "BeaconSignaling" });

            // Each player's voice: one setup for every platform.
            var voices = scene.Multiplayer.AddComponent<SynergyPhotonVoiceSpawner>();
            var voice = Prefab("VoiceChatSetup", typeof(PhotonView), typeof(AudioSource), typeof(Recorder), typeof(Speaker));
            // One prefab fills all five platform fields, so every platform spawns the same setup.
            voices._vrVoiceChatSetupPrefab = voices._pcVoiceChatSetupPrefab = voices._iosVoiceChatSetupPrefab = voices._macVoiceChatSetupPrefab = voices._visionOSVoiceChatSetupPrefab = voice;

            // The menu's mic button says what a click does; its laser pointer, attention ping and capture image buttons.
            var menu = scene.Root.GetComponentInChildren<WristMenuFunctions>(true);
            // Without a wrist menu, the tooltip and the three buttons are skipped.
            if (menu != null)
            {
                // The tooltip sits on the mic toggle's own object.
                Set(menu, "_mutetooltip", ((Toggle)Field(menu, "_microphoneToggle").GetValue(menu)).gameObject.AddComponent<SynergyTooltipTrigger>());
                MenuButton(menu, "LaserPointer", menu.OnLaserPointerClicked);
                MenuButton(menu, "AttentionPing", menu.OnAttentionPingClicked);
                MenuButton(menu, "CaptureImage", menu.OnCaptureImageClicked);
            }

            // Video chat: the Agora connection, the remote users' video and a screen for each.
            var video = Add(scene.Root, "VideoChat", typeof(AgoraConnectionManager), typeof(RemoteVideoManager), typeof(VideoChatScreenController));
            // The screens are parented under a "Screens" child of the video chat object.
            Set(video.GetComponent<VideoChatScreenController>(), "_screenParent", Add(video.transform, "Screens").transform);
            Set(video.GetComponent<VideoChatScreenController>(), "_screenPrefab", Prefab("VideoScreen", typeof(RectTransform), typeof(VideoSurface)).GetComponent<VideoSurface>());

            // The pointing tools: the master client spawns what a player points with as a room object.
            scene.Multiplayer.AddComponent<ObjectSpawner>();
            var laser = ((GameObject)Field(scene.Tools, "_laserPointerWrapper").GetValue(scene.Tools)).AddComponent<NetworkedToolWrapper>();
            // This name is kept equal to the beam prefab's name on the next line.
            Set(laser, "_networkPrefab", "LaserPointerBeam");
            var beam = Prefab("LaserPointerBeam", typeof(PhotonView), typeof(WorldTransformLerper), typeof(LaserPointerVisuals)).GetComponent<LaserPointerVisuals>();
            // PUN serializes only the components in ObservedComponents, so this list is what syncs
            // the lerper.
            beam.GetComponent<PhotonView>().ObservedComponents.Add(beam.GetComponent<WorldTransformLerper>());
            Set(beam, "_pointerOrigin", Add(beam.transform, "Origin").transform);
            Set(beam, "_graphicChild", Visual(beam.transform, "Beam").transform);
            Set(beam, "_reticle", Visual(beam.transform, "Reticle").transform);
            Set(beam, "_laserPointerModel", Add(beam.transform, "Model"));

            var ping = Prefab("AttentionPing", typeof(PhotonView), typeof(Animator), typeof(WorldTransformLerper), typeof(AttentionPingController)).GetComponent<AttentionPingController>();
            // Same as the beam: the lerper must be observed for the ping's transform to sync.
            ping.GetComponent<PhotonView>().ObservedComponents.Add(ping.GetComponent<WorldTransformLerper>());
            ping.attentionBeaconChild = Add(ping.transform, "Beacon");

            // The shared browser: its manager streaming over Agora, and the viewer root's web browser viewer.
            Add(scene.Root, "Browsers", typeof(AgoraStreamingEngine), typeof(InternetBrowserManager));
            var browser = Prefab("WebBrowserViewer", typeof(RectTransform), typeof(Canvas), typeof(WebBrowserMouseWheelScrollHandler), typeof(WebBrowserViewer)).GetComponent<WebBrowserViewer>();
            Set(browser, "_canvas", browser.GetComponent<Canvas>());
            // Six state objects, each named after its field without the underscore, e.g.
            // "activeState".
            foreach (var state in new[] { "_activeState", "_viewerState", "_inActiveState", "_unassignedState", "_activeBrowsingState", "_terminatedState" })
                Set(browser, state, Add(browser.transform, state.TrimStart('_'), typeof(RectTransform)));
            Set(browser, "_webBrowserUIPrefab", BrowserUi());
            // The viewer root builds its web browser viewers from this prefab.
            Set(scene.ViewerRoot.GetComponent<ViewerRoot>(), "_webBrowserViewerPrefab", browser);
        }

        /// <summary>A menu button whose click calls the menu function it is wired to.</summary>
        static void MenuButton(WristMenuFunctions menu, string name, Action<WristButton> onClick)
        {
            // Builds one wrist button, with its Button, a container and a background child.
            var button = Add(menu.transform, name, typeof(RectTransform), typeof(WristButton), typeof(Button)).GetComponent<WristButton>();
            Set(button, "_button", button.GetComponent<Button>());
            Set(button, "_buttonContainer", Add(button.transform, "Container"));
            Set(button, "_childBackground", Add(button.transform, "ChildBackground"));
            // The listener passes the button that was built here, so the menu function gets the
            // clicked button.
            button.GetComponent<Button>().onClick.AddListener(() => onClick(button));
        }

        /// <summary>
        /// The browser's UI: its state panels, navigation and address controls, bookmarks, title
        /// texts, the stream's surface and the thumbnail shown while inactive.
        /// </summary>
        static GameObject BrowserUi()
        {
            var ui = Prefab("WebBrowserUI", typeof(RectTransform), typeof(WebBrowserUI)).GetComponent<WebBrowserUI>();
            // Adds a child named after the field without its underscore, holding a T, and assigns
            // that T to the field.
            T Control<T>(string field) where T : Component
            {
                var control = Add(ui.transform, field.TrimStart('_'), typeof(RectTransform), typeof(T)).GetComponent<T>();
                Set(ui, field, control);
                return control;
            }
            foreach (var button in new[] { "_btnGoBack", "_btnGoForward", "_btnRefresh", "_btnClearUrl", "_btnGoTo", "_btnBookmark", "_btnIsBookmarked",
                "_btnOpenBookmarks", "_closeBookmarksBtn", "_btnRequestActiveBrowser", "_btnRequestActiveBrowserFromViewer", "_btnReleaseActiveBrowser", "_btnTakeControl",
                "_btnRequestActiveBrowserUrlActiveState", "_btnRequestActiveBrowserUrlInactiveState", "_btnRequestActiveBrowserUrlViewerState", "_btnRequestActiveBrowserTitleViewerState" })
                Control<Button>(button);
            foreach (var text in new[] { "_activeNotBrowsingAdressField", "_viewerAddressField", "_titleText", "_titleTextActiveBrowsing" })
                Control<TextMeshProUGUI>(text);
            foreach (var input in new[] { "_activeBrowsingAdressField", "_titleTextViewer" })
                Control<TMP_InputField>(input);
            foreach (var state in new[] { "_activeState", "_activeBrowsing", "_viewerState", "_inactiveState", "_terminatedState" })
                Control<WebBrowserStateUI>(state);
            // The stream's surface object also gets a MeshRenderer.
            Control<VideoSurface>("_recievingVideoSurface").gameObject.AddComponent<MeshRenderer>();
            Control<Animator>("_loadingSpinnerAnimatorActive");
            Control<Image>("_secureConnectionIcon");
            Control<Image>("_inactiveThumbnailGameObject");
            // A blank 4x4 texture is used as the inactive thumbnail.
            Set(ui, "_defaultInactiveThumbnail", new Texture2D(4, 4));
            Set(ui, "_titleBarGo", Add(ui.transform, "TitleBar"));
            Set(ui, "_titleBarActiveGo", Add(ui.transform, "TitleBarActive"));
            var bookmarks = Add(ui.transform, "Bookmarks", typeof(RectTransform));
            // The bookmark list starts hidden.
            bookmarks.SetActive(false);
            Set(ui, "_bookmarkListParent", bookmarks);
            Set(ui, "_bookmarkList", Add(bookmarks.transform, "List", typeof(RectTransform)).GetComponent<RectTransform>());
            var bookmark = Prefab("BookmarkButton", typeof(RectTransform), typeof(Button), typeof(SynergyTooltipTrigger), typeof(BookmarkButton)).GetComponent<BookmarkButton>();
            Set(bookmark, "_btnText", Add(bookmark.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            Set(bookmark, "_selectBtn", bookmark.GetComponent<Button>());
            Set(bookmark, "_deleteBtn", Add(bookmark.transform, "Delete", typeof(Button)).GetComponent<Button>());
            Set(bookmark, "_tooltip", bookmark.GetComponent<SynergyTooltipTrigger>());
            Set(ui, "_bookmarkBtnPrefab", bookmark);
            return ui.gameObject;
        }
    }
}
