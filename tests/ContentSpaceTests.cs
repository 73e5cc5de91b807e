// Jobs of the content system (019) from the start's scene, on the stand-in backend (stubs/backend).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BelvoTo.UnityUtil;
using Synergy.Common.Multiplayer;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UglyToad.PdfPig.Writer;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using Xunit;

namespace App.Tests
{
    /// <summary>The start's scene, logged in and in the lobby, with the calls the content UI makes.</summary>
    public abstract class ContentSystemTestBase : SceneTestBase
    {
        /// <summary>
        /// Assigned by InLobby; ContentSystem and Storage read through it, so each test must call
        /// InLobby before using them.
        /// </summary>
        protected ReferenceManager Scene;
        protected ContentSystemManager ContentSystem => Scene.ContentSystemManager;
        /// <summary>
        /// Looked up again on every access rather than cached, so it reflects the singleton of the
        /// current scene.
        /// </summary>
        protected static ContentSpaceManager Spaces => ContentSpaceManager.Instance;
        protected StorageManager Storage => ContentSystem.StorageManager;
        protected static SynergySessionState Session => SynergyStateManager.GetSingleton<SynergySessionState>(true);

        /// <summary>Starts the scene and logs in as the user (an admin of the workspace by default).</summary>
        protected void InLobby(string user = "anna@example.test", string password = "anna-test") => Scene = StartInLobby(user, password);

        /// <summary>
        /// Polls the getter each frame until it returns non-null, within 600, then calls it once
        /// more for the result; a timeout fails with every logged error so the cause shows in the
        /// output.
        /// </summary>
        protected T Wait<T>(Func<T> result) where T : class
        {
            Assert.True(Engine.RunUntil(() => result() != null, 600), "timed out: " + string.Join("\n", Errors));
            return result();
        }

        /// <summary>
        /// Any load state at or past Loaded ends the wait; a timeout lists the logged errors.
        /// </summary>
        protected void Loaded() =>
            Assert.True(Engine.RunUntil(() => Spaces.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200), "the space did not load: " + string.Join("\n", Errors));

        /// <summary>The lobby's "new space": a session on the backend's quick-AR environment.</summary>
        protected ContentSpace OpenNewSpace()
        {
            Wait(() => UserState.VersionResponse.Value); // the backend's version answer names the environment
            // Returns a task that is polled through the engine loop, so frames keep running while
            // the backend answers.
            var environment = Spaces.GetARReplacementEnvironment();
            Assert.True(Engine.RunUntil(() => environment.IsCompleted, 600));
            Session.CallbackHandler.StartNewContentSpaceSession(environment.Result, "Review", "", 10, true);
            Loaded();
            // The new space is whichever space the manager has active once loading has completed.
            return Spaces.ActiveContentSpace;
        }

        /// <summary>Leaves the space and opens the saved one from the lobby.</summary>
        protected ContentSpace Reopen(BackendFileInfo saved)
        {
            Session.CallbackHandler.LeaveCurrentSpace();
            // Leaving must have completed, with no active space and the network client back in the
            // lobby, before the saved space is started.
            Assert.True(Engine.RunUntil(() => Spaces.ActiveContentSpace == null && Photon.Pun.PhotonNetwork.InLobby, 1200), "the space was not left");
            Session.CallbackHandler.StartExistingContentSpaceSession(saved, "Review");
            Loaded();
            return Spaces.ActiveContentSpace;
        }

        protected BackendFileInfo Save()
        {
            BackendFileInfo saved = null;
            // Saves the active space; the callback receives the saved file info, which Wait turns
            // into a blocking result.
            Spaces.SaveContentSpace(null, null, false, f => saved = f);
            return Wait(() => saved);
        }

        /// <summary>Places a viewer as the UI does: asks the network spawner, gets the viewer's id back.</summary>
        protected (GameObject, IContentViewer) Place(ContentViewerSetup setup, Vector3 position, string parentId = null)
        {
            string id = null;
            // The spawner reports the new viewer's id through a callback; Wait blocks until it
            // arrives and GetViewer maps it to the object and its viewer interface.
            ContentNetworkSpawner.Instance.RequestSpawnContent(setup, position, Quaternion.identity, parentId, v => id = v);
            return Spaces.GetViewer(Wait(() => id));
        }

        protected BackendFileInfo Upload(string name, byte[] bytes, List<string> tags = null, long memoryUsage = 0)
        {
            BackendFileInfo uploaded = null;
            // Uploads through the saver the UI uses and throws from the error callback; the memory
            // usage in the metadata lets a test make a small file claim a large footprint.
            ContentSystem.ContentSaver.SaveNewContent(bytes, null, null, name, tags ?? new List<string>(), new List<string>(),
                file => uploaded = file, error => throw new Exception(error.ToString()), null, new CustomMetaData { Title = name, MemoryUsage = memoryUsage });
            return Wait(() => uploaded);
        }

        protected BackendFileInfo Newest(string id)
        {
            BackendFileInfo info = null;
            SynergyHttpError failure = null;
            Storage.GetNewestFileInfo(id, OperationPriority.High, f => info = f, e => failure = e);
            // Either callback ends the wait because both are cast to object and joined by ??; on
            // failure info stays null, which is how tests check that a file is gone.
            Wait(() => (object)info ?? failure);
            return info;
        }

        /// <summary>No error but those Unity logs too: a coroutine on an object loaded hidden, and each viewer root after the first
        /// publishing its FormattedDisplayState.</summary>
        protected void NoErrors()
        {
            // Matches by message prefix, so any other logged error fails the test and all
            // remaining messages are listed.
            var errors = Errors.Where(e => !e.StartsWith("Coroutine couldn't be started") && !e.StartsWith("Double registration of singleton stateholder VeltaRio.FormattedDisplayState"));
            Assert.False(errors.Any(), string.Join("\n", errors));
        }

        /// <summary>
        /// A 4 by 2 texture encoded to PNG, so a loaded image can be recognized by its width of 4.
        /// </summary>
        protected static byte[] Png() => new Texture2D(4, 2).EncodeToPNG();

        /// <summary>
        /// One page of 200 by 100, built in memory and returned as bytes rather than written to
        /// disk.
        /// </summary>
        protected static byte[] Pdf()
        {
            var builder = new PdfDocumentBuilder();
            builder.AddPage(200, 100);
            return builder.Build();
        }

        /// <summary>
        /// Smallest model the tests need: one scene holding one empty node, written as binary glTF.
        /// </summary>
        protected static byte[] Glb()
        {
            var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
            model.UseScene("s").CreateNode("n");
            return model.WriteGLB().ToArray();
        }

        /// <summary>A dashboard of the pump with both its data points chosen.</summary>
        protected BackendFileInfo PumpDashboard()
        {
            var pump = Pump();
            var file = ContentSpaceManager.GenerateIotDashboardFileInfo(pump);
            // The enabled data points live inside the JSON payload, so it is decoded, changed and
            // encoded back onto the file info.
            var dashboard = IotDashboard.FromJson(file.Payload);
            dashboard.EnabledDataPoints = pump.DataPoints;
            file.Payload = dashboard.ToJson();
            return file;
        }

        protected IotDevice Pump()
        {
            List<IotDevice> devices = null;
            // Devices come from the backend; exactly one must be named Pump 1, or Single throws.
            Storage.GetIotDevices(OperationPriority.High, l => devices = l, e => throw new Exception(e.ToString()), null);
            return Wait(() => devices).Single(d => d.DisplayName == "Pump 1");
        }
    }

    public class ContentSpaceTests : ContentSystemTestBase
    {
        [Fact]
        public void Each_viewer_placed_in_a_new_space_is_back_with_its_type_and_position_after_save_and_reopen()
        {
            InLobby();
            // The title is set on the open space so that it can be checked after the save and
            // reopen.
            OpenNewSpace().Title = "Pumpenhaus Süd";
            // One setup per content type, paired with the type the placed viewer must report; the
            // text and dashboard files are generated instead of uploaded.
            var files = new (ContentViewerSetup, ContentType)[]
            {
                (ContentViewerSetup.WrapBackendFileInfo(Upload("pump.png", Png())), ContentType.Image),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("plan.pdf", Pdf())), ContentType.Document),
                (ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateTextViewerFileInfo()), ContentType.Text),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("intro.mp4", File.ReadAllBytes(Mp4(32, 18, 1)))), ContentType.Video),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("pump.glb", Glb())), ContentType.Model),
                (ContentViewerSetup.WrapBackendFileInfo(PumpDashboard()), ContentType.IotDashboard),
            };
            // Each viewer gets x equal to its index, which later both sorts the reopened viewers
            // and gives each its expected position.
            for (int i = 0; i < files.Length; i++)
            {
                var (go, viewer) = Place(files[i].Item1, new Vector3(i, 1, 2));
                Assert.Equal(files[i].Item2, viewer.GetContentType());
            }
            Engine.RunFrames(30);

            var space = Reopen(Save());

            Assert.Equal("Pumpenhaus Süd", space.Title);
            Engine.RunFrames(30);
            // Reopened viewers come back in no assumed order, so they are sorted by x to line them
            // up with the placement loop.
            var viewers = space.GetActivePermanentViewers().OrderBy(v => v.GetTransform().localPosition.x).ToList();
            Assert.Equal(files.Select(f => f.Item2), viewers.Select(v => v.GetContentType()));
            // Unity's Vector3 == compares with a small tolerance, so positions are checked through
            // Assert.True rather than Assert.Equal.
            Assert.All(viewers.Select((v, i) => (v, i)), p => Assert.True(p.v.GetTransform().localPosition == new Vector3(p.i, 1, 2)));
            // Every viewer must have its media ready, not merely exist; the message names the type
            // that failed.
            Assert.All(viewers, v => Assert.True(((ViewerRoot)v).MediaReady, v.GetContentType() + " did not load"));
            NoErrors();
        }

        [Fact]
        public void A_deleted_environment_viewer_is_left_out_of_the_saved_space()
        {
            InLobby();
            // The environment is fetched by id through the newest-version lookup; the result's
            // first item is the file info.
            var environment = Storage.GetNewestFileInfoAsync("quick-ar-environment", OperationPriority.High);
            Assert.True(Engine.RunUntil(() => environment.IsCompleted, 600));
            var viewer = ContentViewerSetup.WrapBackendFileInfo(environment.Result.Item1);
            viewer.EnvironmentViewer = true;
            BackendFileInfo saved = null;
            // Saved straight through the saver with the viewer in EnvironmentViewers, since no
            // space is open yet to save from.
            ContentSystem.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", EnvironmentViewers = { viewer } }, null, f => saved = f, null, null, e => throw new Exception(e.ToString()));
            Session.CallbackHandler.StartExistingContentSpaceSession(Wait(() => saved), "Hall", "");
            Loaded();

            ((CommonViewerRoot)Spaces.ActiveContentSpace.GetEnvironmentViewers().Single()).DestroyViewer(true);
            // A few frames after destroying it, the setup built from the live space must no longer
            // list it, so a later save would leave it out.
            Engine.RunFrames(5);
            Assert.Empty(Spaces.ActiveContentSpace.GetContentSpaceSetup().EnvironmentViewers);
        }

        [Fact]
        public void A_placed_video_takes_its_shape_and_length_from_the_file_and_loops_or_stops_at_its_end()
        {
            InLobby();
            OpenNewSpace();

            var (go, viewer) = Place(ContentViewerSetup.WrapBackendFileInfo(Upload("clip.mp4", File.ReadAllBytes(Mp4(160, 90, 2)))), Vector3.one);

            // Sizes and the time text are read only once the video has loaded.
            Assert.True(Engine.RunUntil(() => ((ViewerRoot)viewer).MediaReady, 600), "the video did not load");
            var videoViewer = go.GetComponentInChildren<VideoViewer>();
            var (video, controls) = (videoViewer.Controller, ((ViewerRoot)viewer).UIRoot.GetComponentInChildren<ContentVideoControlUI>());
            // The private field is read by name; 160 by 90 gives a height scale of 90 / 160 =
            // 0.5625 with the width kept at 1.
            Assert.True(Fields.Get<Transform>(videoViewer, "_contentParent").localScale == new Vector3(1, 0.5625f, 1)); // 16:9
            // Total time is shown as minutes and two-digit seconds: the 2-second clip gives 0:02.
            Assert.Equal("0:02", Fields.Get<TMPro.TextMeshProUGUI>(controls, "_totalTimeText").text);
            // The 180 frames are meant to outlast the clip, so a time below 1.5 while still
            // playing shows that it started over.
            Engine.RunFrames(180); // placed videos play looping
            Assert.True(video.IsPlaying && video.CurrentTimeInSeconds < 1.5, "the video did not start again: " + video.CurrentTimeInSeconds);

            // Pausing first keeps the video at the point skip forward reaches; the skip stops at
            // the 2-second length, checked to two decimal places.
            Fields.Get<UnityEngine.UI.Button>(controls, "_pauseButton").onClick.Invoke();
            Fields.Get<UnityEngine.UI.Button>(controls, "_skipForwardButton").onClick.Invoke();
            Assert.Equal(2, video.CurrentTimeInSeconds, 2);

            // The loop button toggles, and placed videos start looping, so one press turns looping
            // off.
            Fields.Get<UnityEngine.UI.Button>(controls, "_loopButton").onClick.Invoke(); // play once
            Fields.Get<UnityEngine.UI.Button>(controls, "_playButton").onClick.Invoke(); // from the start again
            // After 90 frames the clip is still running; after 60 more it has stopped at its end
            // instead of wrapping around.
            Engine.RunFrames(90);
            Assert.True(video.IsPlaying);
            Engine.RunFrames(60);
            Assert.False(video.IsPlaying);
            Assert.Equal(2, video.CurrentTimeInSeconds, 2);
            NoErrors();
        }

        [Fact]
        public void A_procedure_placed_in_a_space_shows_its_title_and_is_back_as_a_procedure_after_save_and_reopen()
        {
            InLobby();
            OpenNewSpace();
            // A JSON upload with a steps array is placed and expected to load as a procedure
            // viewer.
            var file = Upload("Pump service.json", Encoding.UTF8.GetBytes("{\"steps\":[]}"));

            var (go, viewer) = Place(ContentViewerSetup.WrapBackendFileInfo(file), new Vector3(1, 1, 2));
            Assert.True(Engine.RunUntil(() => ((ViewerRoot)viewer).MediaReady, 600), "the procedure did not load");
            // The viewer's text shows the uploaded file name with its extension.
            Assert.Equal("Pump service.json", go.GetComponentInChildren<ProcedureViewer>().GetComponentInChildren<TMPro.TMP_Text>().text);

            var space = Reopen(Save());

            // SingleOrDefault returns null until the one viewer is back, which keeps Wait polling;
            // a second viewer would make it throw.
            var procedure = (ViewerRoot)Wait(() => space.GetActivePermanentViewers().SingleOrDefault());
            Assert.True(Engine.RunUntil(() => procedure.MediaReady, 600), "the reopened procedure did not load");
            Assert.Equal((ContentType.Procedure, new Vector3(1, 1, 2)), (procedure.GetContentType(), procedure.transform.localPosition));
            // The setup regenerated from the viewer's fields must be the procedure-specific type,
            // so a further save keeps it a procedure.
            Assert.IsType<ProcedureViewerSetup>(procedure.GenerateSetupBasedOnInputFields());
            NoErrors();
        }

        [Fact]
        public void An_iot_dashboard_in_a_space_shows_the_latest_values_of_its_data_points()
        {
            InLobby();
            OpenNewSpace();

            var (go, _) = Place(ContentViewerSetup.WrapBackendFileInfo(PumpDashboard()), Vector3.one);

            // Placing a dashboard must have created the IoT content manager.
            Assert.NotNull(ContentSpaceManager.GetManager<IotContentManager>());
            var cells = go.GetComponentsInChildren<IotDashboardCell>();
            // One cell per enabled data point; PumpDashboard enables both of the pump's points.
            Assert.Equal(2, cells.Length);
            // Cells count as empty both while showing a dash and while blank, so the wait ends
            // only when every cell has a value.
            Assert.True(Engine.RunUntil(() => cells.All(c => c.Data.text != "-" && !string.IsNullOrEmpty(c.Data.text)), 600), "no values arrived");
            var temperature = cells.Single(c => c.DataPoint.DataPointRefId == "temperature").DataPoint.LatestValueData;
            // The value arrives as a string with a dot decimal, so it is parsed with the invariant
            // culture before the range check.
            Assert.InRange(float.Parse(temperature, System.Globalization.CultureInfo.InvariantCulture), 35, 45);
        }

        [Theory]
        [InlineData("anna@example.test", "anna-test", UserPermission.Admin, true)]
        [InlineData("ben@example.test", "ben-test", UserPermission.Viewer, false)]
        public void An_admin_may_edit_a_viewer_and_a_viewer_may_not(string user, string password, UserPermission permission, bool editable)
        {
            // The second data row signs in as a user with viewer permission, so the same placement
            // yields a non-editable viewer.
            InLobby(user, password);
            OpenNewSpace();
            var (go, viewer) = Place(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()), Vector3.one);

            ((ViewerRoot)viewer).BoundsVisibilityUpdated(true); // the user points at the whiteboard
            // Two frames let the edit menu react to the bounds becoming visible.
            Engine.RunFrames(2);

            Assert.Equal(permission, PermissionManager.UserPermission);
            var menu = ((ViewerRoot)viewer).UIRoot.GetComponentInChildren<ContentEditMenu>();
            // Only users who may edit see the title and button bar, so its activeSelf is the
            // visible result of the permission.
            Assert.Equal(editable, Fields.Get<GameObject>(menu, "_titleAndButtonBar").activeSelf);
        }

        [Theory]
        [InlineData(SynergyRole.Guest, UserPermission.Guest)]
        [InlineData(SynergyRole.Author, UserPermission.Author)]
        [InlineData(SynergyRole.None, UserPermission.Viewer)]
        public void The_workspace_role_sets_the_user_permission(SynergyRole role, UserPermission permission)
        {
            // Starts without logging in, so the permission comes only from the workspace set
            // below.
            Start(user: null);
            Engine.RunFrames(1);

            // The permission manager reacts to the selected workspace one frame later; the None
            // role maps to Viewer rather than Guest.
            UserState.SelectedWorkSpace.Set(new WorkspaceAccess { Role = role });
            Engine.RunFrames(1);

            Assert.Equal(permission, PermissionManager.UserPermission);
        }

        [Fact]
        public void A_measurement_between_two_points_shows_its_length()
        {
            InLobby();
            OpenNewSpace();

            Place(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateMeasurementViewerFileInfo("m1", new List<string>(), MeasurementAxisLock.Freeform)), new Vector3(0, 1, 0));
            // The second point names the first as its link, creating a MeasurementLink; (0, 1, 0)
            // and (0.3, 1, 0.4) are sqrt(0.3² + 0.4²) = 0.5 m apart, shown as 50.0 cm.
            Place(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateMeasurementViewerFileInfo("m2", new List<string> { "m1" }, MeasurementAxisLock.Freeform)), new Vector3(0.3f, 1, 0.4f));
            Engine.RunFrames(2);

            var link = UnityEngine.Object.FindObjectOfType<MeasurementLink>();
            Assert.Equal("50.0 cm", Fields.Get<TMPro.TMP_Text>(link, "_distanceText").text);
            NoErrors();
        }

        [Fact]
        public void A_file_chosen_in_the_file_browser_is_placed()
        {
            InLobby();
            OpenNewSpace();
            Upload("pump.png", Png());
            string placed = null;
            // The browser's selection callback spawns the chosen file as the UI would and reports
            // the new viewer's id into placed.
            Spaces.OpenAdvancedFileBrowser((selected, file) => ContentNetworkSpawner.Instance.RequestSpawnContent(ContentViewerSetup.WrapBackendFileInfo(file),
                Vector3.one, Quaternion.identity, null, id => placed = id), ContentType.Image);

            TMPro.TextMeshProUGUI title = null;
            // The browser lists the file under its title text; polling finds the label once the
            // list has been built.
            Assert.True(Engine.RunUntil(() => (title = UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().FirstOrDefault(t => t.text == "pump.png")) != null, 600));
            // The button under the same parent as the title selects that file.
            title.transform.parent.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();

            Assert.Equal(ContentType.Image, Spaces.GetViewer(Wait(() => placed)).Item2.GetContentType());
            NoErrors();
        }

        [Fact]
        public void A_scenario_is_spawned_given_steps_reordered_saved_and_played_after_reopening()
        {
            InLobby();
            OpenNewSpace();
            Spaces.SpawnNewScenario("Start up");
            var spawner = Spaces.GetContentViewerSpawner();
            // Steps are spawned with order 1 and 2 into the active space; the first result is kept
            // to check where it ends up after the swap.
            var first = spawner.SpawnScenarioStep(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()), Vector3.zero, Quaternion.identity, Spaces.ActiveContentSpace, null, null, 1);
            spawner.SpawnScenarioStep(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateTextViewerFileInfo()), Vector3.one, Quaternion.identity, Spaces.ActiveContentSpace, null, null, 2);
            var scenario = Spaces.GetScenarioManager().GetCurrentScenario();

            // StepTo takes a zero-based index here: stepping to 1 makes the second entry the last
            // step reached.
            scenario.StepTo(1);
            Assert.Equal(ScenarioStepState.LastStep, scenario.ScenariostepsUI[1].GetState());
            // Going back from step 2 leaves the first entry Ready.
            scenario.CallPreviousStep(2);
            Assert.Equal(ScenarioStepState.Ready, scenario.ScenariostepsUI[0].GetState());
            // After swapping positions 0 and 1, the object spawned first sits at index 1.
            scenario.SwapSteps(0, 1);
            Assert.Same(first.SpawnedObject, scenario.ScenariostepsUI[1].ViewerObject);
            Spaces.GetScenarioManager().GetScenarioState(out var content, out var spaceJson, out var uiState);
            // The UI state is JSON of each step's state in list order, matching the live steps.
            Assert.Equal(scenario.ScenariostepsUI.Select(s => s.GetState()), JsonHelper.FromJson<List<ScenarioStepState>>(uiState));

            bool saved = false;
            // The scenario setup is saved through its own call and must succeed before the space
            // is saved and reopened.
            Spaces.SaveScenarioSetup(null, null, () => saved = true, () => throw new Exception("save"));
            Assert.True(Engine.RunUntil(() => saved, 600));
            var space = Reopen(Save());

            bool ready = false;
            Spaces.PlayScenario(space.GetScenarioFiles().Single(), () => ready = true);
            Assert.True(Engine.RunUntil(() => ready, 600));
            var played = Spaces.GetScenarioManager().GetCurrentScenario();
            // The played scenario keeps the swapped order: the text step first, then the empty
            // viewer.
            Assert.Equal(new[] { ContentType.Text, ContentType.EmptyViewer }, played.ScenariostepsUI.Select(s => s.ViewerObject.GetComponent<IContentViewer>().GetContentType()));
            NoErrors();
        }

        [Fact]
        public void A_template_space_opens_as_a_new_space_without_id()
        {
            InLobby();
            var json = JsonHelper.ToJson(new ContentSpaceSetup { Title = "Template", IsQuickAR = true });
            // Uploaded with the tag that, as the assertions below show, makes opening the file
            // start a new space.
            var template = Upload("Template.space", Encoding.ASCII.GetBytes(json), new List<string> { "|milarex|templatespace" });

            Session.CallbackHandler.StartExistingContentSpaceSession(template, "Review");

            Loaded();
            // The loaded file carries no id and loses the template tag, while the title still
            // comes from the template's JSON.
            Assert.Null(Spaces.LoadedSpaceFile.id);
            Assert.DoesNotContain("|milarex|templatespace", Spaces.LoadedSpaceFile.tags);
            Assert.Equal("Template", Spaces.ActiveContentSpace.Title);
        }

        [Fact]
        public void Saving_uploads_sub_files_and_deletes_orphans_and_deleting_the_space_deletes_its_sub_files()
        {
            InLobby();
            // Three points one unit apart along y, the first created with false as its last
            // argument and the other two with true.
            var stroke = Enumerable.Range(0, 3).Select(i => new OrientedPoint(new Vector3(0, i, 0), Quaternion.identity, i > 0)).ToList();
            // SimpleRootViewerId pen ties the drawing item to the drawing viewer whose UniqueId is
            // pen.
            var item = new DrawingItem(Color.red, new PointExtruder(ExtrudeShape.GetShape(DrawShapeType.LineTwoSided, 0.01f), Color.red), null, null) { SimpleRootViewerId = "pen" };
            item.AddPoints(stroke);
            // The drawing holds unsaved bytes at revision 2 and no uploaded file yet; saving the
            // space must upload them as a sub file.
            var drawing = new ContentSetup { ContentType = ContentType.Drawing, File = ContentSpaceManager.GenerateDrawingViewerFileInfo(), UnsavedRevision = 2, UnsavedBytes = SavedDrawingState.Serialize(new List<DrawingItem> { item }, 2) };
            var board = (EmptyViewerSetup)ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo());
            board.ChildViewerSetups.Add(new DrawingViewerSetup { UniqueId = "pen", ContentSetups = { drawing } });
            // Listed under OrphanedFiles, this upload is expected to be deleted by the space save.
            var orphan = Upload("gone.draw", new byte[] { 1 });
            var setup = new ContentSpaceSetup { Title = "Hall", IsQuickAR = true, PermanentContentViewers = { board }, OrphanedFiles = { orphan } };

            BackendFileInfo saved = null;
            ContentSystem.ContentSaver.SaveContentSpace(setup, null, f => saved = f, null, null, e => throw new Exception(e.ToString()));
            Wait(() => saved);

            // After the save the drawing's saved revision matches its unsaved one, and its file
            // has the draw extension.
            Assert.Equal(2, drawing.SavedRevision);
            Assert.Equal("draw", drawing.File.fileExtension);
            // Newest gives null when the lookup fails, so null means the orphan was deleted.
            Assert.Null(Newest(orphan.id));
            string stored = null;
            Storage.ReadFileAsAsciiString(saved, OperationPriority.High, s => stored = s, e => throw new Exception(e.ToString()));
            // Decoding the stored space JSON shows the drawing as its single sub file and an
            // emptied orphan list.
            var reloaded = ContentSpaceSetup.DecodeFromJson(Wait(() => stored));
            Assert.Equal(drawing.File.id, reloaded.GetSpaceSubFiles().Single().id);
            Assert.Empty(reloaded.OrphanedFiles);

            bool deleted = false;
            Spaces.DeleteContentSpace(saved, () => deleted = true, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => deleted, 600));
            // ?? yields the first non-null value, so the assertion holds only when both the
            // drawing and the space file are gone.
            Assert.Null(Newest(drawing.File.id) ?? Newest(saved.id));
        }

        [Fact]
        public void A_space_that_cannot_be_downloaded_fails_to_load()
        {
            InLobby();
            ContentSpaceManager.ContentSpaceLoadFailedReason? failed = null;
            Spaces.ContentSpaceLoadFailed += (reason, title, message) => failed = reason;

            // An id the backend does not hold, so the space download fails.
            Spaces.LoadContentSpace(new BackendFileInfo { id = "missing", originalFileName = "Missing.space", fileExtension = "space" });

            Assert.True(Engine.RunUntil(() => failed != null, 600));
            // A failed download reports the generic Error reason through the event.
            Assert.Equal(ContentSpaceManager.ContentSpaceLoadFailedReason.Error, failed);
        }

        [Fact]
        public void Content_loads_within_the_memory_budget_and_is_refused_beyond_it()
        {
            InLobby();
            var files = new[] { Upload("pump.png", Png()), Upload("steps.json", Encoding.UTF8.GetBytes("{\"step\":1}")), Upload("pump.glb", Glb()) };
            var loaded = new List<ContentSetup>();
            foreach (var file in files)
            {
                // Results arrive through loaded.Add in no assumed order, so each is looked up
                // below by type or extension.
                Spaces.Loader.GetContent(new ContentSetup(file), OperationPriority.High, loaded.Add, e => throw new Exception(e.ToString()));
            }

            Assert.True(Engine.RunUntil(() => loaded.Count == 3, 600));
            Assert.Equal(4, loaded.Single(s => s.ContentType == ContentType.Image).Image.width);
            // The JSON file is checked through its cache path, the text read back from disk.
            Assert.Contains("step", File.ReadAllText(loaded.Single(s => s.File.fileExtension == "json").CachePath));
            Assert.NotNull(loaded.Single(s => s.ContentType == ContentType.Model).Model);

            // The memory reader is rebuilt from current managed memory plus 1 MB, so content
            // claiming 512 MB must be refused.
            MemoryManager.SetMemoryReader(new DefaultMemoryReader(GC.GetTotalMemory(false) + 1024 * 1024));
            var big = Upload("huge.png", Png(), memoryUsage: 512L * 1024 * 1024);
            MemoryError memoryError = null;
            SynergyHttpError refused = null;
            Spaces.OnMemoryError += e => memoryError = e;
            Spaces.Loader.GetContent(new ContentSetup(big), OperationPriority.High, s => throw new Exception("loaded"), e => refused = e);
            // The refusal comes through the error callback with NotEnoughMemory, and OnMemoryError
            // names the refused file.
            Assert.Equal(SynergyErrorStatus.NotEnoughMemory, Wait(() => refused).StatusCode);
            Assert.Equal(big.id, memoryError.FileInfo.id);
            MemoryManager.SetMemoryReader(null);
        }

        [Fact]
        public void New_content_is_uploaded_with_title_and_tags()
        {
            InLobby();
            var file = Upload("manual.png", Png(), new List<string> { "pumps" });

            List<BackendFileInfo> found = null;
            // Searches by the pumps tag and the png extension with the other filters left null.
            Storage.SearchForFiles(new List<string> { "pumps" }, null, new List<string> { "png" }, null, null, null, true, OperationPriority.High, l => found = l, e => throw new Exception(e.ToString()));

            var listed = Wait(() => found).Single();
            // The listed title comes from the CustomMetaData that Upload attaches.
            Assert.Equal((file.id, "manual.png"), (listed.id, listed.MetaData.Title));
        }

        /// <summary>
        /// The backend's in-memory state, taken from its service container, which tests edit
        /// directly.
        /// </summary>
        BackendState BackendData => (BackendState)Backend.Services.GetService(typeof(BackendState));

        /// <summary>Signs in with a "pumps" tag on the backend and opens a new space.</summary>
        void InNewSpaceWithAPumpsTag()
        {
            // A file tagged pumps in the shared workspace is seeded before login so that the tag
            // is there when the collection loads.
            BackendData.Files["pump-notes"] = new StoredFile { Id = "pump-notes", Workspace = BackendData.SharedWorkspace, Tags = { "pumps" } };
            InLobby();
            OpenNewSpace();
            // The tag collection loads asynchronously; the capture tests need it in Success before
            // picking a tag.
            Assert.True(Engine.RunUntil(() => ContentSystem.TagCollection.CurrentState == BelvoTo.ContentSystem.Tags.TagCollectionManager.State.Success, 600));
        }

        /// <summary>Presses the wrist menu's capture button; the capture panel.</summary>
        static BelvoTo.Synergy.Shared.UI.ImageCaptureUploaderUI Capture()
        {
            // Passing true also finds the menu while it is inactive.
            var menu = UnityEngine.Object.FindObjectOfType<BelvoTo.Synergy.Shared.WristMenu.WristMenuFunctions>(true);
            menu.transform.Find("CaptureImage").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            return UnityEngine.Object.FindObjectOfType<BelvoTo.Synergy.Shared.UI.ImageCaptureUploaderUI>(true);
        }

        /// <summary>Types the title, picks the "pumps" tag and presses Upload, as the user does in the capture panel.</summary>
        void UploadCapture(BelvoTo.Synergy.Shared.UI.ImageCaptureUploaderUI panel, string title)
        {
            panel.titleInputField.text = title;
            // The tag must already be in the collection; marking it Included attaches it to the
            // upload.
            Assert.True(ContentSystem.TagCollection.ContainsTag("pumps", out var pumps));
            pumps.SetTagState(BelvoTo.ContentSystem.Tags.TagCollection.Included);
            Fields.Get<UnityEngine.UI.Button>(panel, "_uploadButton").onClick.Invoke();
        }

        static Synergy.Modules.PopupSystem.SynergyPopup Popup() =>
            UnityEngine.Object.FindObjectsOfType<Synergy.Modules.PopupSystem.SynergyPopup>().LastOrDefault(p => p.isActiveAndEnabled);

        /// <summary>
        /// Null when no popup is showing, which keeps Wait polling until one appears.
        /// </summary>
        static string PopupMessage() => Popup()?.transform.Find("Message").GetComponent<TMPro.TMP_Text>().text;

        [Fact]
        public void A_picture_captured_from_the_wrist_menu_is_uploaded_with_the_title_and_tag_given_in_the_capture_panel()
        {
            InNewSpaceWithAPumpsTag();
            var panel = Capture();
            // The thumbnail stays null until the capture has finished.
            var picture = (Texture2D)Wait(() => panel.thumbnail);
            // The picture is taken at the main camera's pixel size.
            Assert.Equal((Camera.main.pixelWidth, Camera.main.pixelHeight), (picture.width, picture.height));

            // A title of only spaces counts as empty and is refused with a popup.
            UploadCapture(panel, "  ");
            Assert.Equal("The title must not be empty", Wait(PopupMessage));
            UploadCapture(panel, "Pump room");
            Assert.True(Engine.RunUntil(() => PopupMessage() == "Your upload was successful", 600), string.Join("\n", Errors));
            // A successful upload closes the panel.
            Assert.False(panel.gameObject.activeSelf);

            List<BackendFileInfo> found = null;
            Storage.SearchForFiles(new List<string> { "pumps" }, null, new List<string> { "png" }, null, null, null, true, OperationPriority.High, l => found = l, e => throw new Exception(e.ToString()));
            var saved = Wait(() => found).Single();
            // The stored file name is the title plus .png, and the title is kept in the metadata.
            Assert.Equal(("Pump room.png", "Pump room"), (saved.originalFileName, saved.MetaData.Title));
            byte[] png = null;
            Storage.GetFileBytes(saved, OperationPriority.High, b => png = b, e => throw new Exception(e.ToString()));
            // The stored bytes equal the thumbnail encoded again, so the upload is that same
            // picture.
            Assert.Equal(picture.EncodeToPNG(), Wait(() => png));
            NoErrors();
        }

        [Fact]
        public void With_no_camera_the_capture_panel_says_there_is_no_picture_and_a_refused_upload_says_it_was_not_completed()
        {
            InNewSpaceWithAPumpsTag();
            var camera = Camera.main;
            // Camera.main looks up the MainCamera tag, so untagging leaves the capture without a
            // camera to render from.
            camera.tag = "Untagged";
            var panel = Capture();
            Assert.Equal("There was a problem displaying the image", Wait(PopupMessage));
            // Dismissing the popup closes the capture panel as well.
            Popup().GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.False(panel.gameObject.activeSelf);

            // The user has lost the workspace: the backend refuses the upload and the panel stays with its picture.
            camera.tag = "MainCamera";
            Capture();
            Wait(() => panel.thumbnail);
            // Clearing the user's workspace access on the backend makes the next upload be
            // refused.
            BackendData.FindUser("anna@example.test")["organizationAccess"][0]["workspaceAccess"].AsArray().Clear();
            UploadCapture(panel, "Pump room");
            Assert.True(Engine.RunUntil(() => PopupMessage() == "Upload was not completed", 600), string.Join("\n", Errors));
            // A refused upload leaves the panel open with its picture.
            Assert.True(panel.gameObject.activeSelf);
        }

        [Fact]
        public void Excluded_tags_kept_from_the_last_run_come_back_at_login_and_new_ones_are_kept()
        {
            // Excluded tags are kept as a JSON list under this PlayerPrefs key, seeded before
            // login.
            PlayerPrefs.SetString("SynergyExcludeTagLookupKey", JsonListExtenstions.ToJson(new List<string> { "valves" }));
            InLobby();
            var tags = ContentSystem.TagCollection;

            Assert.True(Engine.RunUntil(() => tags.CurrentState == BelvoTo.ContentSystem.Tags.TagCollectionManager.State.Success, 600));
            Assert.Contains("valves", tags.ExcludedTags);
            tags.AddTag("motors", BelvoTo.ContentSystem.Tags.TagCollection.Excluded);
            // The key is read after pausing, by which point the newly excluded tag must have been
            // written to it.
            Engine.SetPaused(true);
            Assert.Contains("motors", PlayerPrefs.GetString("SynergyExcludeTagLookupKey"));
        }
    }
}
