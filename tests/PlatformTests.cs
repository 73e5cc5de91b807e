using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.XRCore.Teleport;
using BelvoTo.GenericWristMenu;
using Meta.XR;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using VRMeetingRoom;
using Xunit;
using Object = UnityEngine.Object;

namespace App.Tests
{
    /// <summary>The platforms' navigation and headset parts, from the start's scene.</summary>
    public class PlatformTests : SceneTestBase
    {
        [Fact]
        public void Pc_holding_w_walks_forward_d_with_the_right_button_sideways_and_space_teleports()
        {
            StartInLobby();
            Transform head = Camera.main.transform;
            var started = new List<Vector3>();
            TeleportManager.Instance.OnTeleportStarted += started.Add;

            Vector3 before = head.position;
            StandInInput.Hold(KeyCode.W);
            Engine.RunFrames(20);
            StandInInput.Release(KeyCode.W);
            Engine.RunFrames(2);
            // Holding W moves the head forward along z by more than 0.1. x stays the same to three
            // decimals.
            Assert.True(head.position.z - before.z > 0.1f, $"{before} -> {head.position}");
            Assert.Equal(before.x, head.position.x, 3);

            before = head.position;
            // D only moves the head sideways while the right mouse button is held. The keys are
            // released in reverse order.
            StandInInput.Hold(KeyCode.Mouse1);
            StandInInput.Hold(KeyCode.D);
            Engine.RunFrames(20);
            StandInInput.Release(KeyCode.D);
            StandInInput.Release(KeyCode.Mouse1);
            Engine.RunFrames(2);
            Assert.True(head.position.x - before.x > 0.1f, $"{before} -> {head.position}");
            Assert.Equal(before.z, head.position.z, 3);

            StandInInput.Press(KeyCode.Space);
            Engine.RunFrames(3);
            // One press of Space gives exactly one teleport.
            Assert.Single(started);
            Assert.Empty(Errors);
        }

        [Fact]
        public void Pc_ctrl_h_hides_and_shows_the_on_screen_menu_in_a_space()
        {
            OpenSpace(StartInLobby());
            GameObject menu = Object.FindObjectOfType<WristMenu>(true).gameObject;
            // The menu turns active some frames after the space loads.
            Assert.True(Engine.RunUntil(() => menu.activeSelf, 300));
            // The first Ctrl+H hides the menu and the second shows it again.
            foreach (bool visible in new[] { false, true })
            {
                StandInInput.Press(KeyCode.LeftControl);
                StandInInput.Press(KeyCode.H);
                Engine.RunFrames(2);
                Assert.Equal(visible, menu.activeSelf);
            }
        }

        [Theory]
        [InlineData(PlatformState.Type.VR, "[QR] Estimating from QR code points. Wall rotation: (0.00, 180.00, 0.00)")]
        [InlineData(PlatformState.Type.iOS, "[QR] Estimating from plane. Wall rotation: (0.00, 180.00, 0.00)")]
        public void Headset_and_phone_read_the_qr_code_the_camera_sees_and_its_link_opens_the_space(PlatformState.Type platform, string estimate)
        {
            ReferenceManager start = StartWithCamera(platform);
            BackendFileInfo space = SaveSpace(start);
            QrCodePreview preview = Scan($"milarex://launch?workspaceid=ws-main&spaceid={space.id}");
            Assert.True(Engine.RunUntil(() => preview.transform.Find("Preview").gameObject.activeSelf, 600));
            // "Hall" is the title SaveSpace gives the space.
            Assert.Equal("Hall", preview.GetComponentInChildren<TMP_Text>().text);

            preview.transform.Find("Preview/Join").GetComponent<Button>().onClick.Invoke();
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));
            Assert.Equal(space.id, ContentSpaceManager.Instance.LoadedSpaceFile.id);
            // The headset estimates from the code's points and the phone from a plane. The
            // rotation is the same for both.
            Assert.Contains(estimate, Log);
            // Loaded hidden, the environment's collider coroutine cannot start; Unity logs it (as in StartTests).
            Assert.StartsWith("Coroutine couldn't be started", Assert.Single(Unexpected()));
        }

        [Theory]
        [InlineData(PlatformState.Type.VR)]
        [InlineData(PlatformState.Type.iOS)]
        public void Headset_and_phone_code_that_is_no_space_link_shows_the_error_then_scans_again(PlatformState.Type platform)
        {
            StartWithCamera(platform);
            QrCodePreview preview = Scan("https://example.test/menu");
            GameObject error = preview.transform.Find("Exception").gameObject;
            Assert.True(Engine.RunUntil(() => error.activeSelf, 600));
            Assert.Equal("Code is not a MeltaTro space", error.GetComponentInChildren<TMP_Text>().text);
            Assert.False(preview.transform.Find("Preview").gameObject.activeSelf);

            // The error closes itself after three seconds and the scanner looks again.
            int scans = Log.Count(l => l == "[QR] Collected sample 1/6...");
            // Unity's == treats a destroyed object as null, so this waits for the preview to be
            // destroyed.
            Assert.True(Engine.RunUntil(() => preview == null && Log.Count(l => l == "[QR] Collected sample 1/6...") > scans, 600));
            Assert.Null(ContentSpaceManager.Instance.LoadedSpaceFile);
            Assert.Empty(Unexpected());
        }

        // The errors but those the phone's start logs: the room scan's device mesh and image managers are not in the
        // sources, and the AR manager logs the start of its subsystems as an error.
        IEnumerable<string> Unexpected() => Errors.Where(e => !e.StartsWith("MeshManager instance is null") && !e.StartsWith("ImageManager instance is null") && !e.StartsWith("[ArManager] Initializing AR subsystems"));

        // The start on a Quest headset or an iPhone, in the lobby.
        ReferenceManager StartWithCamera(PlatformState.Type platform)
        {
            (Engine.Platform, Engine.DeviceModel) = platform == PlatformState.Type.VR ? (RuntimePlatform.Android, "Oculus Quest 3") : (RuntimePlatform.IPhonePlayer, "iPhone15,2");
            return StartInLobby(platform: platform);
        }

        static BackendFileInfo SaveSpace(ReferenceManager start)
        {
            BackendFileInfo space = null;
            start.ContentSystemManager.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => space != null, 600));
            return space;
        }

        static void OpenSpace(ReferenceManager start)
        {
            SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.StartExistingContentSpaceSession(SaveSpace(start), "Review", "");
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));
        }

        // The headset or phone looks at a wall 2 m ahead with the code on it; the user picks "scan QR code" in the lobby.
        // Returns the preview the code brings up.
        static QrCodePreview Scan(string text)
        {
            Transform head = Camera.main.transform;
            // Only the managers of the chosen platform exist, so each ?. call acts on one platform
            // only. The surface faces the head.
            Object.FindObjectOfType<EnvironmentRaycastManager>()?.StandInSetSurface(head.position + head.forward * 2, -head.forward);
            Object.FindObjectOfType<PassthroughCameraAccess>()?.StandInSetFrame(QrFrame(text));
            Object.FindObjectOfType<UnityEngine.XR.ARFoundation.ARRaycastManager>()?.StandInSetSurface(head.position + head.forward * 2, -head.forward);
            Object.FindObjectOfType<UnityEngine.XR.ARFoundation.ARCameraManager>()?.StandInSetFrame(QrFrame(text));
            UserState.CallbackHandler.UserSetFlowState(SynergyUserState.FlowState.ScanQrCodeFromMenu);
            QrCodePreview preview = null;
            // The preview is assigned inside the wait, so the last object found is returned.
            Assert.True(Engine.RunUntil(() => (preview = Object.FindObjectOfType<QrCodePreview>()) != null, 1200));
            return preview;
        }

        // A camera image of the code, 240 pixels wide, in the middle of a white 640 x 480 frame.
        static Texture2D QrFrame(string text)
        {
            var writer = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240, Margin = 1 } };
            ZXing.Rendering.PixelData code = writer.Write(text);
            // 640 × 480 × 4 = 1,228,800 bytes, all 255: opaque white.
            var rgba = Enumerable.Repeat((byte)255, 640 * 480 * 4).ToArray();
            for (int y = 0; y < code.Height; y++)
                for (int x = 0; x < code.Width; x++)
                {
                    // The code is centered at (640 − 240) / 2 = 200 and (480 − 240) / 2 = 120.
                    // Rows are flipped because raw texture rows start at the bottom, so y = 0
                    // lands on row 359.
                    int from = (y * code.Width + x) * 4, to = ((480 - 1 - (120 + y)) * 640 + 200 + x) * 4;
                    (rgba[to], rgba[to + 1], rgba[to + 2]) = (code.Pixels[from + 2], code.Pixels[from + 1], code.Pixels[from]);
                }
            var frame = new Texture2D(640, 480, TextureFormat.RGBA32, false);
            // The data must be exactly width × height × 4 bytes for RGBA32 without mipmaps.
            frame.LoadRawTextureData(rgba);
            return frame;
        }
    }
}
