// The platform's part of the start's scene (Unity's part: scenes are not in the sources): the object
// interaction manager the PC camera and the AR manager ask, and the headset (VR) and AR (iOS) parts:
// the AR manager's planes, lights and fade, the alignment guidance, the QR lobby and its preview, AR
// space creation; on the headset the passthrough camera and room depth, QR and controller alignment,
// locomotion, teleport hands, hand movement and poses, and passthrough; on the phone the AR Foundation
// session, QR and on-screen alignment and the room scan.
using BelvoTo.CloudAnchors;
using BelvoTo.ContentSystem;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.XRCore.Teleport;
using Microsoft.MixedReality.Toolkit.Providers.XRHands;
using Modules.TextureScanSystem;
using Pelberia.Common;
using Synergy.Common;
using Synergy.Common.Multiplayer;
using Synergy.Platform.Shared.Util;
using Synergy.Platforms.AugmentedReality;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using VRMeetingRoom;
using XR.Passthrough;

namespace Host
{
    public static partial class Scene
    {
        static partial void PlatformParts(ScenePart scene)
        {
            Add(scene.Root, "ObjectInteraction", typeof(ObjectInteractionManager));
            if (scene.Platform == PlatformState.Type.VR || scene.Platform == PlatformState.Type.iOS)
            {
                HeadsetParts(scene);
            }
        }

        /// <summary>What the headset (VR) and AR (iOS) scenes hold: the AR manager's parts, the guidance, the QR
        /// lobby and AR space creation, then each platform's cameras, alignment and navigation.</summary>
        static void HeadsetParts(ScenePart scene)
        {
            // The content spaces' world map anchors, and the AR manager's planes, lights and fade.
            scene.Content.GetComponent<ContentSpaceManager>().AnchorSystem = Add(scene.Ar.transform, "AnchorSystem", typeof(AnchorWorldMapManager)).GetComponent<AnchorWorldMapManager>();
            var ar = scene.Ar.GetComponent<ArManager>();
            Set(ar, "_onSitePlanePrefab", Prefab("OnSitePlane", typeof(ARPlane), typeof(MeshFilter), typeof(MeshRenderer)));
            Set(ar, "_offSitePlanePrefab", Prefab("OffSitePlane", typeof(MeshFilter), typeof(MeshRenderer)));
            Set(ar, "_featheredMeshMaterial", new Material(Shader.Find("Universal Render Pipeline/Unlit")));
            Set(ar, "_lightSetup", Add(scene.Ar.transform, "ArLights"));
            var fade = Add(scene.Ar.transform, "Fade", typeof(Canvas));
            fade.SetActive(false);
            Set(ar, "_fadeCanvas", fade.GetComponent<Canvas>());
            Set(ar, "_fadeImage", Add(fade.transform, "Image", typeof(Image)).GetComponent<Image>());

            // The alignment guidance screens.
            var guidance = Add(scene.Root, "AnchorGuidance", typeof(AnchorGuidanceController), typeof(AudioSource)).GetComponent<AnchorGuidanceController>();
            Set(guidance, "_arManager", ar);
            var guidanceCanvas = Add(guidance.transform, "Canvas", typeof(Canvas));
            guidanceCanvas.SetActive(false);
            Set(guidance, "_guidanceCanvas", guidanceCanvas.GetComponent<Canvas>());
            foreach (var guide in new[] { "_qrCodeGuide", "_holdStillGuide", "_allSetGuide" })
            {
                Set(guidance, guide, Add(guidanceCanvas.transform, guide.TrimStart('_'), typeof(CanvasGroup)));
            }
            Set(guidance, "_cancelButton", Add(guidanceCanvas.transform, "Cancel", typeof(Button)).GetComponent<Button>());
            Set(guidance, "_foundQrCodeSound", guidance.GetComponent<AudioSource>());

            // The lobby's QR scan: the headset's world canvas or the phone's screen canvas with its waiting
            // overlay, and the preview of the space a code names.
            var lobby = Add(scene.Root, "QrCodeLobby", typeof(QrCodeLobbyManager)).GetComponent<QrCodeLobbyManager>();
            foreach (var side in new[] { "android", "ios" })
            {
                var uiRoot = Add(lobby.transform, side + "UI", typeof(Canvas));
                uiRoot.SetActive(false);
                Set(lobby, "_" + side + "UIRoot", uiRoot);
                Set(lobby, side == "ios" ? "_iOSScreenCanvas" : "_androidWorldCanvas", uiRoot.GetComponent<Canvas>());
                Set(lobby, side == "ios" ? "_iOSAnchor" : "_androidAnchor", QrCodePreview(side).gameObject);
            }
            var waiting = Add(lobby.transform, "iosWaiting");
            waiting.SetActive(false);
            Set(lobby, "_iosWaitingOverlayUI", waiting);
            Set(lobby, "_cmdLineParamManager", scene.Entry.GetComponent<CMDLineParamManager>());
            Set(Add(scene.Root, "CreateArSpace", typeof(CreateArSpaceController)).GetComponent<CreateArSpaceController>(), "_arManager", ar);

            if (scene.Platform == PlatformState.Type.VR)
            {
                VrParts(scene, ar);
            }
            else
            {
                IosParts(scene, ar);
            }
        }

        /// <summary>The headset: passthrough camera and room depth, QR and controller alignment, locomotion,
        /// teleport hands, hand movement and poses, and passthrough.</summary>
        static void VrParts(ScenePart scene, ArManager ar)
        {
            var meta = Add(scene.Root, "MetaXR", typeof(Meta.XR.PassthroughCameraAccess), typeof(Meta.XR.EnvironmentRaycastManager));
            var camera = scene.Head.GetComponent<Camera>();
            var qr = scene.Ar.AddComponent<QrAlignmentControllerVR>();
            qr.ARCamera = camera;
            Set(ar, "_qrAlignmentController", qr);
            var manual = scene.Ar.AddComponent<ManualAlignmentControllerVR>();
            Set(manual, "_graphics", Blank());
            Set(ar, "_manualAlignmentController", manual);

            // Navigation: the movement lock, the controllers' locomotion, a teleport in each hand.
            var navigation = Add(scene.Root, "Navigation", typeof(NavigationInputManagerVr), typeof(MRTKLocomotionManager));
            foreach (var hand in new[] { Teleport.TeleportHand.Left, Teleport.TeleportHand.Right })
            {
                Set(Add(scene.Rig.transform.GetChild(0), hand + "Hand", typeof(Teleport)).GetComponent<Teleport>(), "_hand", hand);
            }
            var handMovement = Add(scene.Root, "HandMovement", typeof(MRTKXRHandMovementHandler), typeof(MRTK_HandPoseTrigger)).GetComponent<MRTKXRHandMovementHandler>();
            var visualizer = Prefab("HandMovementVisualizer", typeof(MRTKXRHandMovementVisualizer), typeof(AudioSource)).GetComponent<MRTKXRHandMovementVisualizer>();
            Set(visualizer, "_dotPrefab", Prefab("HandMovementDot", typeof(SpriteRenderer)));
            Set(visualizer, "_dotsContainer", Add(visualizer.transform, "Dots"));
            Set(visualizer, "_clickAudioSource", visualizer.GetComponent<AudioSource>());
            Set(handMovement, "_handMovementVisualizerPrefab", visualizer.gameObject);

            // Passthrough: see-through while in the lobby, immersive in a space.
            var passthrough = Add(scene.Root, "Passthrough", typeof(PassthroughController)).GetComponent<PassthroughController>();
            Set(passthrough, "_passthroughCam", camera);
            Set(passthrough, "_locomotionManager", navigation.GetComponent<MRTKLocomotionManager>());
            Set(passthrough, "_metaPassthrough", Add(passthrough.transform, "MetaPassthrough"));
            Set(passthrough, "_velbebexPassthrough", Add(passthrough.transform, "VelbebexPassthrough", typeof(VelbebexPassthroughEnabler)));
            Set(passthrough, "_passthroughCameraAccess", meta.GetComponent<Meta.XR.PassthroughCameraAccess>());
        }

        /// <summary>The phone's AR: the AR Foundation session with its managers, QR and on-screen alignment, and
        /// the room scan.</summary>
        static void IosParts(ScenePart scene, ArManager ar)
        {
            var session = Add(scene.Ar.transform, "ARSession", typeof(ARSession));
            var origin = Add(scene.Ar.transform, "ARSessionOrigin", typeof(ARSessionOrigin), typeof(ARRaycastManager), typeof(ARPointCloudManager));
            Set(ar, "_arSession", session.GetComponent<ARSession>());
            Set(ar, "_arSessionOrigin", origin.GetComponent<ARSessionOrigin>());
            Set(ar, "_arRaycastManager", origin.GetComponent<ARRaycastManager>());
            Set(ar, "_arCameraManager", scene.Head.AddComponent<ARCameraManager>());
            Set(ar, "_arOcclusionManager", scene.Head.AddComponent<AROcclusionManager>());
            var qr = scene.Ar.AddComponent<QrAlignmentControllerIos>();
            qr.ARCamera = scene.Head.GetComponent<Camera>();
            Set(ar, "_qrAlignmentController", qr);
            var manual = scene.Ar.AddComponent<ManualAlignmentControllerIos>();
            Set(manual, "_graphics", Blank());
            var alignmentUi = Add(scene.Ar.transform, "AlignmentUI", typeof(RectTransform));
            alignmentUi.SetActive(false);
            Set(manual, "_alignmentUi", alignmentUi);
            Set(manual, "_alignmentAreaRectTransforms", new System.Collections.Generic.List<RectTransform> { alignmentUi.GetComponent<RectTransform>() });
            Set(ar, "_manualAlignmentController", manual);

            // The room scan: its information, the scan manager with its processor (the device's mesh and
            // image managers are not in the sources), and the phone's scan controller.
            var scan = Add(scene.Root, "TextureScan", typeof(ScanInformationManager), typeof(ScanProcessor));
            var processor = scan.GetComponent<ScanProcessor>();
            Set(processor, "_finalModelMaterial", new Material(Shader.Find("Universal Render Pipeline/Lit")));
            Set(processor, "_depthShader", Shader.Find("Universal Render Pipeline/Unlit"));
            Set(processor, "_mapShader", Shader.Find("Universal Render Pipeline/Unlit"));
            Set(processor, "_depthBuffer", new RenderTexture(1024, 1024, 24));
            Set(processor, "_mapBuffer", new RenderTexture(1024, 1024, 0));
            Set(processor, "_depthMaterial", new Material(Shader.Find("Universal Render Pipeline/Unlit")));
            Set(processor, "_mapMaterial", new Material(Shader.Find("Universal Render Pipeline/Unlit")));
            var scanManager = scan.AddComponent<TextureScanManager>();
            var controller = Add(scene.Root, "IosTextureScan", typeof(IosTextureScanController)).GetComponent<IosTextureScanController>();
            Set(controller, "_textureScanManager", scanManager);
            Set(controller, "_sessionOrigin", origin.transform);
        }

        /// <summary>The preview a scanned code shows: the space's image and title with join and close, the
        /// loading and error panels.</summary>
        static QrCodePreview QrCodePreview(string side)
        {
            var preview = Prefab(side + "QrCodePreview", typeof(QrCodePreview)).GetComponent<QrCodePreview>();
            var parent = Add(preview.transform, "Preview");
            parent.SetActive(false);
            Set(preview, "_previewParent", parent);
            Set(preview, "_previewImage", Add(parent.transform, "Image", typeof(Image)).GetComponent<Image>());
            Set(preview, "_previewTitle", Add(parent.transform, "Title", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            Set(preview, "_previewJoinButton", Add(parent.transform, "Join", typeof(Button)).GetComponent<Button>());
            Set(preview, "_previewCloseButton", Add(parent.transform, "Close", typeof(Button)).GetComponent<Button>());
            Set(preview, "_loadingDetailsPanel", Add(preview.transform, "Loading"));
            var exception = Add(preview.transform, "Exception");
            exception.SetActive(false);
            Set(preview, "_exceptionPanel", exception);
            Set(preview, "_exceptionImage", Add(exception.transform, "Image", typeof(Image)).GetComponent<Image>());
            Set(preview, "_spaceExceptionText", Add(exception.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            foreach (var sprite in new[] { "_noSpaceSprite", "_noTrainingSprite", "_genericCodeSprite" })
            {
                Set(preview, sprite, Blank());
            }
            Set(preview, "_facePlayerCam", Add(preview.transform, "FacePlayer", typeof(FaceCameraAroundParentY)).GetComponent<FaceCameraAroundParentY>());
            return preview;
        }

        /// <summary>A blank placeholder for missing art.</summary>
        static Sprite Blank() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
    }
}
