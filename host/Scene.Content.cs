// The scene's content viewers and tools: the viewer prefabs on the general viewer root, the
// spawner's UI, drawing, animation and scenario prefabs, the network spawner, the drawing system
// with its pen tip, the permission settings, the file browser, the image capture panel and the
// thumbnail and panorama cameras.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.Utilities;
using Microsoft.MixedReality.Toolkit.UI;
using Photon.Pun;
using RenderHeads.Media.AVProVideo;
using Synergy.Common.Multiplayer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRMeetingRoom.AnimationSystem.ContentSystem;

namespace Host
{
    public static partial class Scene
    {
        static partial void ContentParts(ScenePart scene)
        {
            var spawner = scene.Spawner;
            var content = scene.Content;

            // The viewer UI: a root canvas and the modules each viewer adds to it.
            var uiRoot = Ui<MenuAnchorSwitch>("ViewerUI", "_topCollisionTrigger", "_bottomCollisionTrigger", "_leftCollisionTrigger", "_rightCollisionTrigger");
            uiRoot.AddComponent<Canvas>();
            spawner.UiRootPrefab = uiRoot;
            // The edit menu over each viewer: title bar, anchors and the edit permission (authors and admins).
            var menu = Fill<ContentEditMenu>(Prefab("ContentEditMenu", typeof(RectTransform), typeof(ContentEditMenu)), "_editButtonParent", "_titlePanel",
                "_titleAndButtonBar", "_titleEditButton", "_titleInputField", "_boundingBoxNotificationContainer", "_boundingBoxNotificationLabel",
                "_titleAndButtonsParent", "_topAnchor", "_bottomAnchor", "_leftAnchor", "_rightAnchor");
            Set(menu, "_editPermissions", new SynergyPermission { UserPermission = UserPermission.Author | UserPermission.Admin });
            var titleInput = menu.transform.Find("titleInputField").GetComponent<TMP_InputField>(); // its text is redrawn on a new title
            titleInput.textComponent = Add(titleInput.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            Empty(menu, "_disableWhenLocked");
            Empty(menu, "_viewerTypeStates");
            spawner.GeneralViewerUI = menu.gameObject;
            spawner.ErrorUiPrefab = Ui<ContentErrorUI>("ErrorUI", "_errorPanelRoot", "_imgIcon", "_header", "_body", "_refreshButton",
                "_deleteContentButton", "_manageContentButton", "_loadingWindow");
            spawner.NotSupportedUiPrefab = Prefab("NotSupportedUI", typeof(RectTransform));
            Add(spawner.NotSupportedUiPrefab.transform, "Text", typeof(TextMeshProUGUI));
            spawner.Ui2DBackgroundPrefab = Prefab("BackgroundUI", typeof(RectTransform), typeof(Image));
            spawner.UiLoadingIndicatorPrefab = Ui<ContentLoadingIndicator>("LoadingIndicator", "_loadingIndicator", "_iconType", "_txtName");
            spawner.InfoPanelUiPrefab = Ui<ContentInfoPanelUI>("InfoPanel", "_infoPanel", "_backgroundPanel", "_titleText", "_descriptionText",
                "_urlText", "_urlButton", "_okButton");
            spawner.ModelLayerUiPrefab = Prefab("ModelLayerUI", typeof(RectTransform));

            // Each viewer's state goes to the other clients through the controllers beside its root; the root is moved by
            // its manipulator and gizmo and holds its place among a scenario's steps.
            foreach (var controller in new[] { typeof(NetworkedPDFViewerController), typeof(NetworkedTextViewerController), typeof(NetworkedVideoPlayerController),
                typeof(NetworkedIotDashboardViewerController), typeof(NetworkedInfoPanelUiController), typeof(NetworkedModelAnimationController),
                typeof(ObjectManipulator), typeof(ScenarioUIData) })
                scene.ViewerRoot.AddComponent(controller);
            var gizmo = Add(scene.ViewerRoot.transform, "Gizmo", typeof(ObjectManipulatorGizmoController));
            Set(scene.ViewerRoot.AddComponent<ObjectManipulatorGizmo>(), "_objectManipulatorGizmoController", gizmo.GetComponent<ObjectManipulatorGizmoController>());

            // The content viewers the general viewer root instantiates by content type.
            var root = scene.ViewerRoot.GetComponent<ViewerRoot>();
            Set(root, "_contentParent", Add(root.transform, "Content").transform);
            Set(root, "_imageViewerPrefab", Viewer<ImageViewer>("ImageViewer", "_imagePlane", "_backpanel"));
            // The video viewer plays through the controller beside its media player.
            var video = Prefab("VideoViewer", typeof(RectTransform), typeof(MediaPlayer), typeof(MediaPlayerVideoController), typeof(VideoViewer));
            video.AddComponent<AudioSource>();
            Set(root, "_videoViewerPrefab", Canvas(Fill<VideoViewer>(video, "_thumbnailImage", "_backPanel")));
            Set(video.GetComponent<VideoViewer>(), "_videoControllerUIPrefab", Controls<ContentVideoControlUI>("VideoControls"));
            var pdf = Viewer<PdfViewer>("PdfViewer", "_sizeTransform", "_pdfImage", "_backPanel");
            Set(pdf, "_pdfControlUIPrefab", Controls<ContentPDFControlUI>("PdfControls"));
            Set(root, "_pdfViewerPrefab", pdf);
            Set(root, "_emptyViewerPrefab", Viewer<EmptyViewer>("EmptyViewer"));
            // The text viewer's editable rect: an input field with its scrollbar inside the scaled content rect.
            var textRect = Prefab("TextViewerContentRect", typeof(RectTransform));
            var scaled = Add(textRect.transform, "Content", typeof(RectTransform), typeof(TextViewerScrollbarScaler));
            Add(scaled.transform, "Input", typeof(RectTransform), typeof(TMP_InputField));
            Set(scaled.GetComponent<TextViewerScrollbarScaler>(), "_scrollbar", Add(scaled.transform, "Scrollbar", typeof(RectTransform), typeof(Scrollbar)).transform);
            var text = Viewer<TextViewer>("TextViewer");
            Set(text, "_textViewerContentRectPrefab", textRect);
            Set(text, "_textViewerControlUIPrefab", Controls<ContentTextViewerControlUI>("TextControls"));
            Set(root, "_textViewerPrefab", text);
            var dashboard = Viewer<IotDashboardViewer>("IotDashboardViewer", "ContentPanel", "HorizontalLayoutGroup");
            dashboard.DataPointPrefab = Controls<IotDashboardCell>("IotDashboardCell");
            dashboard.ColumnPrefab = Prefab("IotDashboardColumn", typeof(RectTransform), typeof(GridLayoutGroup));
            Set(root, "_iotDashboardViewerPrefab", dashboard);
            Set(root, "_portalViewerPrefab", Ui<PortalViewer>("PortalViewer", "_imageHolder", "_headlineText", "_text").GetComponent<PortalViewer>());
            Set(root, "_procedurePrefab", Ui<ProcedureViewer>("ProcedureViewer", "_text").GetComponent<ProcedureViewer>());
            // A measurement handle: its handle UI and angle display; two handles join by a link showing the distance.
            var measurement = Ui<MeasurementHandleViewer>("MeasurementViewer", "_handle", "_measurementAngles").GetComponent<MeasurementHandleViewer>();
            Fill<MeasurementAngles>(measurement.transform.Find("measurementAngles").gameObject, "_angleText", "_angleDisplay");
            Set(measurement, "_measurementUIOnHandle", Controls<ContentMeasurementHandleUI>("MeasurementHandleUI"));
            var link = Prefab("MeasurementLink", typeof(LineRenderer), typeof(MeasurementLink));
            Set(link.GetComponent<MeasurementLink>(), "_line", link.GetComponent<LineRenderer>());
            Set(link.GetComponent<MeasurementLink>(), "_distanceText", Add(link.transform, "Distance", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            Set(measurement, "_measurementLink", link);
            Set(root, "_measurementPrefab", measurement);
            Set(root, "_drawingMaterial", new Material(Shader.Find("Unlit")));

            // The light roots' viewers, the scenario viewer and its manager.
            Set(spawner, "_drawingViewerPrefab", Prefab("DrawingViewer", typeof(DrawingViewer), typeof(DrawingSurface)));
            var animation = Prefab("AnimationViewer", typeof(AnimationViewer));
            Add(animation.transform, "Player", typeof(AnimationPlayer)); // moves the viewer the animation sits on
            Set(spawner, "_animationViewerPrefab", animation);
            var scenario = Prefab("ScenarioViewer", typeof(ContentScenarioViewer));
            scenario.GetComponent<ContentScenarioViewer>().FileInfo = new BelvoTo.InternalBackend.BackendFileInfo(); // a serialized class is never null
            Set(spawner, "_scenarioViewer", scenario);
            Set(spawner, "_scenarioManager", content.GetComponent<ContentScenarioManager>());

            // Spawning over the network, drawing with its materials, and the workspace's permissions.
            var network = Add(content.transform, "NetworkSpawner", typeof(PhotonView), typeof(ContentNetworkSpawner));
            Set(network.GetComponent<PhotonView>(), "_viewId", 2);
            var drawing = Add(content.transform, "Drawing", typeof(DrawingSystem), typeof(DrawingSpawner));
            var (drawing2D, drawing3D) = (new Material(Shader.Find("Unlit")), new Material(Shader.Find("Unlit")));
            Set(drawing.GetComponent<DrawingSystem>(), "_2dMaterial", drawing2D);
            Set(drawing.GetComponent<DrawingSystem>(), "_3dMaterial", drawing3D);
            Add(content.transform, "Permissions", typeof(PermissionConfig));

            // The drawing pen's networked tip (spawned by name for the pen tool): its drawer draws from the tip point in the
            // scene's drawing materials and its synchronizer sends the strokes on.
            var tip = Prefab("DrawingPenTip", typeof(PhotonView), typeof(SynergyDrawingImplementor), typeof(DrawingSynchronizer), typeof(DrawingPenTip));
            var drawer = tip.GetComponent<SynergyDrawingImplementor>();
            var model = Add(tip.transform, "Model");
            Set(drawer, "_drawOriginPoint", Add(model.transform, "Point"));
            Set(drawer, "_drawingMaterial2D", drawing2D);
            Set(drawer, "_drawingMaterial3D", drawing3D);
            Empty(drawer, "_modelColorHolders");
            Set(tip.GetComponent<DrawingPenTip>(), "_model", model);
            Set(tip.GetComponent<DrawingPenTip>(), "_drawer", drawer);
            Empty(tip.GetComponent<DrawingPenTip>(), "_modelCapObjects");

            // The file browser a file is chosen in, the image capture upload panel, and the space's thumbnail and panorama cameras.
            var browser = Controls<AdvancedFileBrowser>("FileBrowser").GetComponent<AdvancedFileBrowser>();
            browser.transform.SetParent(content.transform, false);
            browser.gameObject.SetActive(false);
            Set(browser, "_fileEntryPrefab", Controls(typeof(AdvancedFileBrowser).Assembly.GetType("BelvoTo.ContentSystem.MenuSystem.FileEntry"), "FileEntry"));
            Set(browser, "_tagTogglePrefab", Controls<FilterToggle>("FilterToggle"));
            Set(content.GetComponent<ContentSpaceManager>(), "_advancedFileBrowser", browser);
            var capture = Controls<ImageCaptureUploaderUI>("ImageCaptureUploader");
            capture.transform.SetParent(content.transform, false);
            capture.SetActive(false);
            var panorama = Add(content.transform, "Panorama", typeof(SpawnVRPanorama)).GetComponent<SpawnVRPanorama>();
            panorama._VRPanoramaCamera = Prefab("PanoramaCamera", typeof(Camera), typeof(MILAREXPanoramaCapture));
            panorama._thumbnailCamera = Prefab("ThumbnailCamera", typeof(Camera));
        }

        /// <summary>A viewer prefab: a canvas with the viewer component and the children of the named fields.</summary>
        static T Viewer<T>(string name, params string[] fields) where T : Base2DViewer => Canvas(Ui<T>(name, fields).GetComponent<T>());

        static T Canvas<T>(T viewer) where T : Base2DViewer
        {
            Set(viewer, "_canvas", viewer.gameObject.AddComponent<Canvas>());
            return viewer;
        }

        /// <summary>A control panel prefab: every control its component is given in the scene, one child each.</summary>
        static GameObject Controls<T>(string name) where T : Component => Controls(typeof(T), name);

        static GameObject Controls(Type type, string name)
        {
            var prefab = Prefab(name, typeof(RectTransform), type);
            var component = prefab.GetComponent(type);
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), false)).ToList();
            Fill(component, fields.Where(f => f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType)).Select(f => f.Name).ToArray());
            foreach (var list in fields.Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>) && f.GetValue(component) == null))
                Empty(component, list.Name);
            if (fields.Exists(f => f.Name == "_editPermissions"))
                Set(component, "_editPermissions", new SynergyPermission { UserPermission = UserPermission.Author | UserPermission.Admin });
            return prefab;
        }

        /// <summary>
        /// A UI prefab with the component that reads the named fields, each a child of its field's type
        /// (a GameObject, or one carrying the field's component).
        /// </summary>
        static GameObject Ui<T>(string name, params string[] fields) where T : Component => Fill<T>(Prefab(name, typeof(RectTransform), typeof(T)), fields).gameObject;

        static T Fill<T>(GameObject prefab, params string[] fields) where T : Component => (T)Fill(prefab.GetComponent<T>(), fields);

        static Component Fill(Component target, params string[] fields)
        {
            var prefab = target.gameObject;
            foreach (var field in fields)
            {
                var type = Field(target, field).FieldType;
                var component = type == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : type; // a text field holds the UI text
                var child = Add(prefab.transform, field.TrimStart('_'), typeof(RectTransform));
                if (type != typeof(GameObject) && !typeof(Transform).IsAssignableFrom(type)) child.AddComponent(component);
                Set(target, field, type == typeof(GameObject) ? child : child.GetComponent(type));
            }
            return target;
        }
    }
}
