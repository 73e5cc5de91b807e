// Jobs of the content system (019) on the stand-in backend (stubs/backend).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using BelvoTo.Utilities;
using BelvoTo.InternalBackend;
using BelvoTo.ModelImportExport;
using BelvoTo.UnityHook;
using BelvoTo.UnityUtil;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Photon.Pun;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using VeltaRio;
using Xunit;

namespace App.Tests
{
    /// <summary>Lets a viewer root ask Photon whether this client is master, as the scene's network
    /// controller does.</summary>
    public class MasterClientCheck : MonoBehaviour
    {
        void Awake() => GetComponent<ViewerRoot>().CheckForMasterClientFunc = () => PhotonNetwork.IsMasterClient;
    }

    /// <summary>The content system as the scene holds it, on the stand-in backend, alone in a Photon room.</summary>
    public abstract class ContentSystemTestBase : TestBase
    {
        protected readonly WebApplication Backend;
        protected readonly SynergyUserState UserState = new SynergyUserState();
        protected readonly ContentSystemManager ContentSystem;
        protected readonly ContentSpaceManager Spaces;
        protected StorageManager Storage => ContentSystem.StorageManager;
        readonly StateHolderBase[] _states;

        protected ContentSystemTestBase()
        {
            Engine.RealTime = true;
            _states = new StateHolderBase[] { new PlatformState(PlatformState.Type.PC, PlatformState.SubState.Virtual, false), UserState, new AnchorAlignmentState(), new SynergyBackendUserSettings() };
            Backend = BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "backend"));
            var url = Backend.Urls.First();
            new GameObject("System", typeof(UnitySystem));
            UserState.VersionResponse.Set(new VersionResponse { quickARAdressable = "no-environment" });
            foreach (var state in _states) state.Publish();
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom("content");
            Engine.RunFrames(2);

            // The scene's content system object (host/Scene.cs) and the prefabs its spawner names.
            var go = new GameObject("ContentSystem");
            go.SetActive(false);
            var spawner = go.AddComponent<ContentViewerSpawner>();
            ContentSystem = go.AddComponent<ContentSystemManager>();
            Set(ContentSystem, "_endpoint", url);
            Set(ContentSystem, "_buildInDefaultExcludeTags", new[] { "hidden" });
            var viewerRoot = Prefab("GeneralViewer", typeof(PhotonView), typeof(ViewerRoot), typeof(MasterClientCheck), typeof(ScenarioUIData));
            Set(viewerRoot.GetComponent<ViewerRoot>(), "_emptyViewerPrefab", Prefab("Whiteboard", typeof(Canvas), typeof(EmptyViewer)).GetComponent<EmptyViewer>());
            Set(spawner, "_generalViewerPrefab", viewerRoot);
            Set(spawner, "_contentSystemManager", ContentSystem);
            var scenarioPrefab = Prefab("Scenario", typeof(ContentScenarioViewer));
            scenarioPrefab.GetComponent<ContentScenarioViewer>().FileInfo = new BackendFileInfo();
            Set(spawner, "_scenarioViewer", scenarioPrefab);
            spawner.UiRootPrefab = Prefab("ViewerUI", typeof(RectTransform), typeof(Canvas));
            Set(spawner, "_simpleViewerRootPrefab", Prefab("SimpleViewerRoot", typeof(PhotonView), typeof(SimpleViewerRoot)));
            Set(spawner, "_drawingViewerPrefab", Prefab("DrawingViewer", typeof(DrawingViewer), typeof(DrawingSurface)));
            var drawings = go.AddComponent<DrawingSystem>();
            Set(drawings, "_3dMaterial", new Material(Shader.Find("Unlit")));
            drawings.Init();
            spawner.UiObjectPrefabs = new List<GameObject>();
            var scenarios = go.AddComponent<ContentScenarioManager>();
            Set(spawner, "_scenarioManager", scenarios);
            Spaces = go.AddComponent<ContentSpaceManager>();
            Set(Spaces, "_contentScenarioManager", scenarios);
            Spaces.Loader = go.AddComponent<LoadingSystem>();
            go.SetActive(true);

            // Started as CommonSetupScript.InitSceneComponents starts it; the user manager picks the workspace.
            ContentSystem.InitReferences(new SignInTokenGetter(url, "anna@example.test", "anna-test").GetToken);
            ContentSystem.InitializeContentSystem();
            Storage.SetWorkspace("ws-main");
            Engine.RunFrames(2);
        }

        public override void Dispose()
        {
            // The state the scene's components published goes with them.
            foreach (var state in _states) state.UnPublish();
            foreach (var type in new[] { typeof(FormattedDisplayState), typeof(ContentSpaceManagerState), typeof(ProcedureActiveState), typeof(LoadingSystemState) })
                SynergyStateManager.GetSingleton(type, true)?.UnPublish();
            Task.Run(() => Backend.DisposeAsync().AsTask()).Wait();
            base.Dispose();
        }

        /// <summary>The login's last step: the app settings arrive and the content system starts.</summary>
        protected void LogIn()
        {
            UserState.AppSettings.Set(new ApplicationSettings());
            UserState.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings);
            Engine.RunFrames(2);
        }

        protected static void Set(object target, string field, object value) => Fields.Set(target, field, value);

        /// <summary>A prefab made in code, found by name as Resources would find it.</summary>
        protected static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name, components);
            prefab.transform.SetParent(Engine.Prefabs, false);
            Engine.RegisterResource(name, prefab);
            return prefab;
        }

        protected static T Wait<T>(Func<T> result) where T : class
        {
            Assert.True(Engine.RunUntil(() => result() != null, 3000), "timed out");
            return result();
        }

        protected BackendFileInfo Upload(string name, byte[] bytes, List<string> tags = null, long memoryUsage = 0)
        {
            BackendFileInfo uploaded = null;
            ContentSystem.ContentSaver.SaveNewContent(bytes, null, null, name, tags ?? new List<string>(), new List<string>(),
                file => uploaded = file, error => throw new Exception(error.ToString()), null, new CustomMetaData { Title = name, MemoryUsage = memoryUsage });
            return Wait(() => uploaded);
        }

        protected BackendFileInfo Newest(string id)
        {
            BackendFileInfo info = null;
            SynergyHttpError failure = null;
            Storage.GetNewestFileInfo(id, OperationPriority.High, f => info = f, e => failure = e);
            Wait(() => (object)info ?? failure);
            return info;
        }

        protected static byte[] Png()
        {
            var texture = new Texture2D(4, 2);
            return texture.EncodeToPNG();
        }
    }

    public class ContentSpaceTests : ContentSystemTestBase
    {
        [Fact]
        public void Spaces_are_listed_created_saved_loaded_copied_renamed_and_favoured()
        {
            Spaces.CreateContentSpace("Plant", null);
            var space = Spaces.ActiveContentSpace;
            space.IsQuickAR = true;
            space.IntroduceNewContentViewerWorldPos(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()),
                new Vector3(1, 0, 2), Quaternion.identity, null, null);

            BackendFileInfo saved = null;
            Spaces.SaveContentSpace(null, null, false, f => saved = f);
            Wait(() => saved);
            List<BackendFileInfo> listed = null;
            Spaces.ListAllContentSpaces(l => listed = l);
            Assert.Contains(Wait(() => listed), f => f.id == saved.id && f.fileExtension == "space");

            Spaces.LoadContentSpace(saved);
            Assert.True(Engine.RunUntil(() => Spaces.State.LoadState.Value == ContentSpaceManagerState.SpaceLoadState.AnchorsSnapped, 3000));
            var whiteboard = Spaces.ActiveContentSpace.GetActivePermanentViewers().Single();
            Assert.Equal(ContentType.EmptyViewer, whiteboard.GetContentType());
            Assert.Equal(new Vector3(1, 0, 2), whiteboard.GenerateSetupBasedOnInputFields().Position);

            BackendFileInfo copy = null;
            Spaces.CopyContentSpaceFile(saved, "Plant copy", f => copy = f, e => throw new Exception(e.ToString()));
            Assert.Equal("Plant copy", Wait(() => copy).MetaData.Title);
            Spaces.RenameContentSpaceFile(saved, "Plant 2");
            Assert.True(Engine.RunUntil(() => Newest(saved.id).MetaData.Title == "Plant 2", 300));
            bool favoured = false;
            Spaces.SetSpaceAsFavorite(saved, true, () => favoured = true, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => favoured, 3000));
            Assert.Contains("|milarex|workspacefeatured", Newest(saved.id).tags);
        }

        [Fact]
        public void A_template_space_loads_as_a_new_space_without_id()
        {
            var json = JsonHelper.ToJson(new ContentSpaceSetup { Title = "Template", IsQuickAR = true });
            var template = Upload("Template.space", Encoding.ASCII.GetBytes(json), new List<string> { "|milarex|templatespace" });

            Spaces.LoadContentSpace(template);

            Assert.True(Engine.RunUntil(() => Spaces.ActiveContentSpace != null, 3000));
            Assert.Null(Spaces.LoadedSpaceFile.id);
            Assert.DoesNotContain("|milarex|templatespace", Spaces.LoadedSpaceFile.tags);
            Assert.Equal("Template", Spaces.ActiveContentSpace.Title);
        }

        [Fact]
        public void Saving_uploads_sub_files_and_deletes_orphans_and_deleting_the_space_deletes_its_sub_files()
        {
            var stroke = Enumerable.Range(0, 3).Select(i => new OrientedPoint(new Vector3(0, i, 0), Quaternion.identity, i > 0)).ToList();
            var item = new DrawingItem(Color.red, new PointExtruder(ExtrudeShape.GetShape(DrawShapeType.LineTwoSided, 0.01f), Color.red), null, null) { SimpleRootViewerId = "pen" };
            item.AddPoints(stroke);
            var drawing = new ContentSetup { ContentType = ContentType.Drawing, File = ContentSpaceManager.GenerateDrawingViewerFileInfo(), UnsavedRevision = 2, UnsavedBytes = SavedDrawingState.Serialize(new List<DrawingItem> { item }, 2) };
            var board = (EmptyViewerSetup)ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo());
            board.ChildViewerSetups.Add(new DrawingViewerSetup { UniqueId = "pen", ContentSetups = { drawing } });
            var orphan = Upload("gone.draw", new byte[] { 1 });
            var setup = new ContentSpaceSetup { Title = "Hall", IsQuickAR = true, PermanentContentViewers = { board }, OrphanedFiles = { orphan } };

            BackendFileInfo saved = null;
            ContentSystem.ContentSaver.SaveContentSpace(setup, null, f => saved = f, null, null, e => throw new Exception(e.ToString()));
            Wait(() => saved);

            Assert.Equal(2, drawing.SavedRevision);
            Assert.Equal("draw", drawing.File.fileExtension);
            Assert.Null(Newest(orphan.id));
            string stored = null;
            Storage.ReadFileAsAsciiString(saved, OperationPriority.High, s => stored = s, e => throw new Exception(e.ToString()));
            var reloaded = ContentSpaceSetup.DecodeFromJson(Wait(() => stored));
            Assert.Equal(drawing.File.id, reloaded.GetSpaceSubFiles().Single().id);
            Assert.Empty(reloaded.OrphanedFiles);
            Spaces.LoadContentSpace(saved);
            Assert.True(Engine.RunUntil(() => Spaces.State.LoadState.Value == ContentSpaceManagerState.SpaceLoadState.AnchorsSnapped, 3000));
            var loaded = Spaces.ActiveContentSpace.GetActivePermanentViewers().Single().GetTransform().GetComponentInChildren<DrawingState>();
            Assert.Equal(stroke.Select(p => p.Position), loaded.GetCurrent().AccumulatedPoints.Select(p => p.Position));

            bool deleted = false;
            Spaces.DeleteContentSpace(saved, () => deleted = true, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => deleted, 3000));
            Assert.Null(Newest(drawing.File.id) ?? Newest(saved.id));
        }

        [Fact]
        public void A_space_that_cannot_be_downloaded_fails_to_load()
        {
            ContentSpaceManager.ContentSpaceLoadFailedReason? failed = null;
            Spaces.ContentSpaceLoadFailed += (reason, title, message) => failed = reason;

            Spaces.LoadContentSpace(new BackendFileInfo { id = "missing", originalFileName = "Missing.space", fileExtension = "space" });

            Assert.True(Engine.RunUntil(() => failed != null, 3000));
            Assert.Equal(ContentSpaceManager.ContentSpaceLoadFailedReason.Error, failed);
        }

        [Fact]
        public void Space_json_keeps_every_viewer_setup_type_and_refuses_other_types()
        {
            var setups = ContentSpaceSetup.RestrictedJsonTypes.Values.Select(t => (ContentViewerSetup)Activator.CreateInstance(t)).ToList();
            var json = JsonHelper.ToJson(new ContentSpaceSetup { Title = "All", PermanentContentViewers = setups });

            var decoded = ContentSpaceSetup.DecodeFromJson(json);

            Assert.Equal(setups.Select(s => s.GetType()), decoded.PermanentContentViewers.Select(s => s.GetType()));
            var foreign = json.Replace("BelvoTo.ContentSystem.ModelViewerSetup", "BelvoTo.ContentSystem.ContentSpaceSetup");
            Assert.Throws<JsonSerializationException>(() => ContentSpaceSetup.DecodeFromJson(foreign));
        }

        [Fact]
        public void Older_json_setups_are_migrated_to_the_current_version()
        {
            var old = new ProcedureViewerSetup { Version = "2.3.0" };
            var newer = new ProcedureViewerSetup { Version = "2.10.0" };

            old.Migrate();
            newer.Migrate();

            Assert.True(old.LockedState);
            Assert.False(newer.LockedState);
            Assert.Equal(ApplicationInformationUtility.Instance.VersionString, old.Version);
        }

        [Fact]
        public void Content_loads_within_the_memory_budget_and_is_refused_beyond_it()
        {
            var importer = new GameObject("Importer");
            Set(importer.AddComponent<ModelImportExportSingleton>(), "_importer", importer.AddComponent<GLTFastImportExport>());
            var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
            model.UseScene("s").CreateNode("n");
            var files = new[] { Upload("pump.png", Png()), Upload("steps.json", Encoding.UTF8.GetBytes("{\"step\":1}")), Upload("pump.glb", model.WriteGLB().ToArray()) };
            var loaded = new List<ContentSetup>();
            foreach (var file in files)
            {
                Spaces.Loader.GetContent(new ContentSetup(file), OperationPriority.High, loaded.Add, e => throw new Exception(e.ToString()));
            }

            Assert.True(Engine.RunUntil(() => loaded.Count == 3, 3000));
            Assert.Equal(4, loaded.Single(s => s.ContentType == ContentType.Image).Image.width);
            Assert.Contains("step", File.ReadAllText(loaded.Single(s => s.File.fileExtension == "json").CachePath));
            Assert.NotNull(loaded.Single(s => s.ContentType == ContentType.Model).Model);

            MemoryManager.SetMemoryReader(new DefaultMemoryReader(GC.GetTotalMemory(false) + 1024 * 1024));
            var big = Upload("huge.png", Png(), memoryUsage: 512L * 1024 * 1024);
            MemoryError memoryError = null;
            SynergyHttpError refused = null;
            Spaces.OnMemoryError += e => memoryError = e;
            Spaces.Loader.GetContent(new ContentSetup(big), OperationPriority.High, s => throw new Exception("loaded"), e => refused = e);
            Assert.Equal(SynergyErrorStatus.NotEnoughMemory, Wait(() => refused).StatusCode);
            Assert.Equal(big.id, memoryError.FileInfo.id);
            MemoryManager.SetMemoryReader(null);
        }

        [Theory]
        [InlineData("model.glb", ContentType.Model, FileType.Model)]
        [InlineData("plan.pdf", ContentType.Document, FileType.Pdf)]
        [InlineData("Room.space", ContentType.ContentSpaceSave, FileType.Procedure)]
        [InlineData("sketch.draw", ContentType.Drawing, FileType.Drawing)]
        [InlineData("notes.txt", ContentType.Undefined, FileType.Other)]
        public void File_extensions_map_to_content_and_file_types(string name, ContentType contentType, FileType fileType)
        {
            var extension = Path.GetExtension(name).TrimStart('.');
            Assert.Equal(contentType, FileUtilities.GetContentTypeFromFileExtension(extension.ToUpper()));
            Assert.Equal(fileType, FileUtilities.GetFileType(extension));
            Assert.Equal("text", FileUtilities.GetExtension(FileType.Web));
            Assert.Contains("web", FileUtilities.GetContentTypeFileExtensions(ContentType.WebBrowser | ContentType.Text));
        }

        [Fact]
        public void New_content_is_uploaded_with_title_and_tags()
        {
            var file = Upload("manual.png", Png(), new List<string> { "pumps" });

            List<BackendFileInfo> found = null;
            Storage.SearchForFiles(new List<string> { "pumps" }, null, new List<string> { "png" }, null, null, null, true, OperationPriority.High, l => found = l, e => throw new Exception(e.ToString()));

            var listed = Wait(() => found).Single();
            Assert.Equal((file.id, "manual.png"), (listed.id, listed.MetaData.Title));
        }

        [Fact]
        public void Fetched_tags_are_split_into_included_and_excluded_and_kept()
        {
            PlayerPrefs.SetString("SynergyExcludeTagLookupKey", JsonListExtenstions.ToJson(new List<string> { "valves" }));
            PlayerPrefs.SetString("SynergyIncludeTagLookupKey", JsonListExtenstions.ToJson(new List<string> { "pumps" }));
            Upload("a.png", Png(), new List<string> { "pumps", "valves", "hidden", "motors" });
            var tags = ContentSystem.TagCollection;
            tags.Initialize(ContentSystem, new List<string> { "hidden" }, true);

            LogIn();

            Assert.True(Engine.RunUntil(() => tags.CurrentState == BelvoTo.ContentSystem.Tags.TagCollectionManager.State.Success, 3000));
            Assert.Equal(new[] { "pumps" }, tags.IncludedTags);
            Assert.Equal(new[] { "hidden", "valves" }, tags.ExcludedTags.OrderBy(t => t));
            tags.AddTag("motors", BelvoTo.ContentSystem.Tags.TagCollection.Excluded);
            Engine.SetPaused(true);
            Assert.Contains("motors", PlayerPrefs.GetString("SynergyExcludeTagLookupKey"));
        }

        [Theory]
        [InlineData(SynergyRole.Guest, UserPermission.Guest)]
        [InlineData(SynergyRole.Viewer, UserPermission.Viewer)]
        [InlineData(SynergyRole.Author, UserPermission.Author)]
        [InlineData(SynergyRole.Admin, UserPermission.Admin)]
        [InlineData(SynergyRole.None, UserPermission.Viewer)]
        public void The_workspace_role_sets_the_user_permission(SynergyRole role, UserPermission permission)
        {
            new GameObject("Permissions").AddComponent<PermissionConfig>();
            Engine.RunFrames(1);

            UserState.SelectedWorkSpace.Set(new WorkspaceAccess { Role = role });
            Engine.RunFrames(1);

            Assert.Equal(permission, PermissionManager.UserPermission);
        }

        [Fact]
        public void A_scenario_steps_forward_and_back_reorders_saves_reloads_and_syncs_its_state()
        {
            Spaces.CreateContentSpace("Training", null);
            Spaces.ActiveContentSpace.IsQuickAR = true;
            Spaces.SpawnNewScenario("Start up");
            var spawner = Spaces.GetContentViewerSpawner();
            var first = spawner.SpawnScenarioStep(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()), Vector3.zero, Quaternion.identity, Spaces.ActiveContentSpace, null, null, 1);
            spawner.SpawnScenarioStep(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()), Vector3.one, Quaternion.identity, Spaces.ActiveContentSpace, null, null, 2);
            var scenario = Spaces.GetScenarioManager().GetCurrentScenario();

            scenario.StepTo(1);
            Assert.Equal(ScenarioStepState.LastStep, scenario.ScenariostepsUI[1].GetState());
            scenario.CallPreviousStep(2);
            Assert.Equal(ScenarioStepState.Ready, scenario.ScenariostepsUI[0].GetState());
            scenario.SwapSteps(0, 1);
            Assert.Same(first.SpawnedObject, scenario.ScenariostepsUI[1].ViewerObject);

            Spaces.GetScenarioManager().GetScenarioState(out var content, out var spaceJson, out var uiState);
            Assert.Equal(scenario.ScenariostepsUI.Select(s => s.GetState()), JsonHelper.FromJson<List<ScenarioStepState>>(uiState));
            Assert.Equal(2, ContentScenarioSetup.DecodeFromJson(content).ScenarioViewers.Count);

            bool saved = false;
            Spaces.SaveScenarioSetup(null, null, () => saved = true, () => throw new Exception("save"));
            Assert.True(Engine.RunUntil(() => saved, 3000));
            var file = Spaces.ActiveContentSpace.GetScenarioFiles().Single();
            bool ready = false;
            Spaces.PlayScenario(file, () => ready = true);
            Assert.True(Engine.RunUntil(() => ready, 3000));
            Assert.Equal(2, Spaces.GetScenarioManager().GetCurrentScenario().GetScenarioStepsCount());
        }

        [Fact]
        public void The_iot_dashboard_polls_latest_values_of_its_data_points()
        {
            List<IotDevice> devices = null;
            Storage.GetIotDevices(OperationPriority.High, l => devices = l, e => throw new Exception(e.ToString()), null);
            var pump = Wait(() => devices).Single(d => d.DisplayName == "Pump 1");
            var manager = new GameObject("Iot").AddComponent<IotContentManager>();
            var values = new Dictionary<string, string>();
            foreach (var dataPoint in pump.DataPoints)
            {
                manager.AddDataPoint(dataPoint, updated => values[updated.DataPointRefId] = updated.LatestValueData);
            }

            Assert.True(Engine.RunUntil(() => values.Count == 2, 600));
            Assert.InRange(float.Parse(values["temperature"], System.Globalization.CultureInfo.InvariantCulture), 35, 45);
        }
    }
}
