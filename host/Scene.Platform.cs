// The platform's part of the start's scene (Unity's part: scenes are not in the sources): the object
// interaction manager the PC camera and the AR manager ask, and the headset's parts: the passthrough
// camera and its room, QR and manual alignment with their guidance, the QR lobby and its preview,
// AR space creation, locomotion and teleport hands, and passthrough.
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.XRCore.Teleport;
using Microsoft.MixedReality.Toolkit.Providers.XRHands;
using Synergy.Common;
using Synergy.Common.Multiplayer;
using Synergy.Platform.Shared.Util;
using Synergy.Platforms.AugmentedReality;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom;
using XR.Passthrough;

namespace Host
{
    public static partial class Scene
    {
        static partial void PlatformParts(ScenePart scene)
        {
            Add(scene.Root, "ObjectInteraction", typeof(ObjectInteractionManager));
            if (scene.Platform == PlatformState.Type.VR)
            {
                HeadsetParts(scene);
            }
        }

        static void HeadsetParts(ScenePart scene)
        {
            // The deep link managers the QR link goes through, until the entry point holds them.
            if (scene.Entry.GetComponent<DeepLinkManager>() == null)
            {
                scene.Entry.AddComponent<DeepLinkManager>();
                Set(scene.Entry.AddComponent<SpacePreviewInfoFetcher>(), "_fallbackThumbnail", Blank());
            }

            // The headset's cameras: passthrough and the depth that raycasts the room.
            var meta = Add(scene.Root, "MetaXR", typeof(Meta.XR.PassthroughCameraAccess), typeof(Meta.XR.EnvironmentRaycastManager));
            var camera = scene.Head.GetComponent<Camera>();

            // Navigation: the movement lock, the controllers' locomotion, a teleport in each hand.
            var navigation = Add(scene.Root, "Navigation", typeof(NavigationInputManagerVr), typeof(MRTKLocomotionManager));
            foreach (var hand in new[] { Teleport.TeleportHand.Left, Teleport.TeleportHand.Right })
            {
                Set(Add(scene.Rig.transform.GetChild(0), hand + "Hand", typeof(Teleport)).GetComponent<Teleport>(), "_hand", hand);
            }
            var handMovement = Add(scene.Root, "HandMovement", typeof(MRTKXRHandMovementHandler)).GetComponent<MRTKXRHandMovementHandler>();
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

            // Alignment: by QR code and by hand, set on the AR manager, with the guidance screens.
            var ar = scene.Ar.GetComponent<ArManager>();
            var qr = scene.Ar.AddComponent<QrAlignmentControllerVR>();
            qr.ARCamera = camera;
            Set(ar, "_qrAlignmentController", qr);
            var manual = scene.Ar.AddComponent<ManualAlignmentControllerVR>();
            Set(manual, "_graphics", Blank());
            Set(ar, "_manualAlignmentController", manual);
            Set(ar, "_lightSetup", Add(scene.Ar.transform, "ArLights"));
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

            // The lobby's QR scan: its world canvas, and the preview of the space a code names.
            var lobby = Add(scene.Root, "QrCodeLobby", typeof(QrCodeLobbyManager)).GetComponent<QrCodeLobbyManager>();
            var uiRoot = Add(lobby.transform, "UI", typeof(Canvas));
            uiRoot.SetActive(false);
            Set(lobby, "_androidUIRoot", uiRoot);
            Set(lobby, "_androidWorldCanvas", uiRoot.GetComponent<Canvas>());
            Set(lobby, "_androidAnchor", QrCodePreview().gameObject);
            Set(lobby, "_cmdLineParamManager", scene.Entry.GetComponent<CMDLineParamManager>());
            Set(Add(scene.Root, "CreateArSpace", typeof(CreateArSpaceController)).GetComponent<CreateArSpaceController>(), "_arManager", ar);
        }

        /// <summary>The preview a scanned code shows: the space's image and title with join and close, the
        /// loading and error panels.</summary>
        static QrCodePreview QrCodePreview()
        {
            var preview = Prefab("QrCodePreview", typeof(QrCodePreview)).GetComponent<QrCodePreview>();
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
