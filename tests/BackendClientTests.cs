/*
 * Tests backend client calls against an in-process ASP.NET server, and checks what that server
 * recorded in its BackendState. The base class's server is always the first entry in _servers.
 * Serve returns that server's URL, or starts an extra server that demands a minimum version, and
 * Dispose disposes only these extra servers. SignedIn starts the scene once, waits until login
 * reaches HasAppSettings, and returns the scene's StorageManager. Client builds a separate
 * connection that uses the same token getter. Answer and Call turn callback-style calls into
 * return values by running frames until either callback fires, and Wait does the same for tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using VRMeetingRoom;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    /// <summary>The backend client (006) against the stand-in server: the start's scene's StorageManager,
    /// signed in by its UserManager as the start does.</summary>
    public class BackendClientTests : SceneTestBase
    {
        readonly List<WebApplication> _servers = new List<WebApplication>();
        /// <summary>
        /// Reads the state of the most recently added server, so after Serve(minVersion) it points
        /// at the new server and no longer at the scene's one.
        /// </summary>
        BackendState State => _servers.Last().Services.GetRequiredService<BackendState>();
        ReferenceManager _start;

        public BackendClientTests() => _servers.Add(Backend);

        public override void Dispose()
        {
            // Off the engine's thread: the server's awaits must not wait for a frame.
            foreach (var server in _servers.Skip(1)) Task.Run(() => server.DisposeAsync().AsTask()).Wait();
            base.Dispose();
        }

        // The scene's server, or one of its own for a minimum version.
        string Serve(string minVersion = null)
        {
            if (minVersion == null)
            {
                return BackendUrl;
            }
            // Port 0 lets the system choose a free port. Each server gets its own data folder,
            // named by its index: the first extra server, added when the list holds one entry,
            // uses "server1".
            _servers.Add(BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "server" + _servers.Count), minVersion));
            // The first entry of Urls is read for the address the server actually bound.
            return _servers.Last().Urls.First();
        }

        // The scene's backend client once its user is logged in (Anna, in her first workspace).
        StorageManager SignedIn()
        {
            // The started scene is cached, so repeated calls within one test sign in only once.
            if (_start == null)
            {
                _start = Start();
                WaitFor(() => UserState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings);
            }
            return _start.ContentSystemManager.StorageManager;
        }

        // A client of its own, signed in through the scene's UserManager.
        BackendConnection Client(string url)
        {
            SignedIn();
            // The scene's UserManager.GetAccessToken is passed as the token source, so this
            // connection uses the scene's login.
            var backend = new BackendConnection(url, 3, 1, 1, _start.UserManager.GetAccessToken);
            // "ws-main" is one of the workspaces that the user info test expects the signed-in
            // user to have.
            backend.SetWorkspace("ws-main");
            return backend;
        }

        /// <summary>
        /// Fails the test when the condition is still false after 900 frames.
        /// </summary>
        static void WaitFor(Func<bool> done) => Assert.True(Engine.RunUntil(done, 900));

        static T Wait<T>(Task<T> task)
        {
            WaitFor(() => task.IsCompleted);
            // Result is read only after the task has completed, so this does not block; a faulted
            // task throws here.
            return task.Result;
        }

        // Runs a call that answers through (onDone, onError) callbacks; returns its result or error.
        static (T, SynergyHttpError) Answer<T>(Action<Action<T>, Action<SynergyHttpError>> call)
        {
            T result = default;
            SynergyHttpError error = null;
            bool done = false;
            // Whichever callback fires sets done; the other value keeps its default, so exactly
            // one of result and error is set.
            call(r => { result = r; done = true; }, e => { error = e; done = true; });
            WaitFor(() => done);
            return (result, error);
        }

        static T Call<T>(Action<Action<T>, Action<SynergyHttpError>> call)
        {
            var (result, error) = Answer(call);
            Assert.Null(error);
            return result;
        }

        /// <summary>
        /// Every upload goes into a single container and carries the language "en", which is why
        /// the metadata test expects "en" to count 2.
        /// </summary>
        static BackendFileInfo Upload(BackendConnection backend, string name, byte[] bytes, string container, params string[] tags) =>
            Call<BackendFileInfo>((ok, fail) => backend.SaveFile(new UploadSettings(new List<string> { container }, tags.ToList(), new List<string> { "en" }),
                null, null, bytes, name, null, null, null, null, null, null, null, OperationPriority.High, ok, fail, null));

        static byte[] Read(BackendConnection backend, BackendFileInfo info) =>
            Call<byte[]>((ok, fail) => backend.GetFileBytes(info, OperationPriority.High, ok, fail));

        /// <summary>
        /// Only the original file names are returned, in the order the server sent them, which the
        /// assertions rely on.
        /// </summary>
        static List<string> Search(BackendConnection backend, SearchSettings include, SearchSettings exclude) =>
            Call<List<BackendFileInfo>>((ok, fail) => backend.SearchBackendForFiles(include, exclude, false, OperationPriority.Medium, ok, fail, null))
                .Select(f => f.originalFileName).ToList();

        [Fact]
        public void Version_check_passes_on_200_and_reports_426_and_settings_and_tips_are_read()
        {
            string url = Serve();
            var backend = SignedIn();
            VersionResponse endpoints = null;
            backend.OnEndPointsChanged += v => endpoints = v;
            // The error handler returns false; a 200 answer resolves the task to true and raises
            // OnEndPointsChanged with the server's VersionResponse.
            Assert.True(Wait(backend.CheckVersion(null, e => false)));
            Assert.Equal("Stand-in backend", endpoints.watermark);
            Assert.Equal("1.0", Call<ApplicationSettings>((ok, fail) => backend.GetApplicationSettings(ok, fail, null)).photonGameVersion);
            // TipsAndTricksBaseEndpoint is static, so this URL stays set beyond this test.
            BackendConnection.TipsAndTricksBaseEndpoint = url + "/tips";
            Assert.Equal("tip-1", Call<Tips>((ok, fail) => backend.FetchTips(ok, fail, false)).tips[0].id);

            SynergyHttpError obsolete = null;
            // The server demanding "2.0.0" refuses the client's version; the handler keeps the
            // error and returns false, and the task then resolves to false.
            Assert.False(Wait(Client(Serve("2.0.0")).CheckVersion(null, e => { obsolete = e; return false; })));
            Assert.Equal(SynergyErrorStatus.VersionObsolete, obsolete.StatusCode);
        }

        [Fact]
        public void Settings_without_photon_game_version_are_refused()
        {
            var backend = SignedIn();
            // Removing the key from the server's settings makes the client refuse the answer as
            // FileContentInconsistent.
            State.Settings.Remove("photonGameVersion");
            var (_, error) = Answer<ApplicationSettings>((ok, fail) => backend.GetApplicationSettings(ok, fail, null));
            Assert.Equal(SynergyErrorStatus.FileContentInconsistent, error.StatusCode);
        }

        [Fact]
        public void User_info_gives_organizations_and_workspaces_to_the_published_app_state()
        {
            SignedIn();
            UserInfo info = UserState.UserOrganizationInfo.Value;
            var organization = info.UserAccessResponse.organizationAccess.Single();
            Assert.Equal("Example Org", organization.OrganizationName);
            Assert.Equal(new[] { "ws-main", "ws-shared" }, organization.Workspaces.Select(w => w.WorkspaceId));
            Assert.Equal("meeting-1", info.UserAccessResponse.meetings.Single().id);
            // Loading the user info also sets the procedure builder flag on the published
            // PlatformState.
            Assert.True(SynergyStateManager.GetSingleton<PlatformState>().IsProcedureBuilderSupportedOnPlatform.Value);
        }

        [Fact]
        public void Uploaded_file_is_searched_downloaded_through_the_cache_updated_and_deleted()
        {
            var backend = SignedIn();
            // Three uploads: two into "main", one of which is also tagged "draft", and one into
            // "archive".
            var pump = Upload(backend, "pump.glb", new byte[] { 1, 2, 3 }, "main", "machines");
            Upload(backend, "notes.pdf", new byte[] { 4 }, "main", "machines", "draft");
            Upload(backend, "old.glb", new byte[] { 5 }, "archive", "machines");

            Assert.Equal(new[] { "notes.pdf", "pump.glb" }, Search(backend, new SearchSettings("main", "machines", null, null), new SearchSettings()));
            // The fourth search argument filters by extension here: "glb" keeps pump.glb and drops
            // notes.pdf.
            Assert.Equal(new[] { "pump.glb" }, Search(backend, new SearchSettings("main", null, null, "glb"), new SearchSettings()));
            // Excluding the tag "draft" removes notes.pdf from the results for "main".
            Assert.Equal(new[] { "pump.glb" }, Search(backend, new SearchSettings("main", null, null, null), new SearchSettings(null, "draft", null, null)));
            Assert.Equal(new[] { "old.glb" }, Search(backend, new SearchSettings("archive", null, null, null), new SearchSettings(null, null, null, "pdf")));

            Assert.Equal(new byte[] { 1, 2, 3 }, Read(backend, pump));
            // The server's stored copy is deleted, yet the second read still returns the bytes, so
            // they come from the client's cache.
            File.Delete(Path.Combine(State.DataDir, pump.id, "File"));
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(backend, pump));

            var updated = Call<BackendFileInfo>((ok, fail) => backend.ModifyFileFullCall(pump, new UploadSettings("main", "machines", null), null, null,
                new byte[] { 9, 9 }, "pump.glb", null, null, null, null, null, null, null, OperationPriority.High, ok, fail, null));
            // Item1 of the returned tuple is the file info; its eTag must differ from the original
            // and match the update's.
            var newest = Wait(backend.GetNewestFileInfoAsync(pump.id, OperationPriority.High)).Item1;
            Assert.NotEqual(pump.eTag, newest.eTag);
            Assert.Equal(updated.eTag, newest.eTag);
            // Reading with the new info returns the new bytes and not the cached old ones.
            Assert.Equal(new byte[] { 9, 9 }, Read(backend, newest));

            // DeleteFile's success callback takes no value, so it is adapted to ok(true) to fit
            // Call.
            Call<bool>((ok, fail) => backend.DeleteFile(updated, OperationPriority.High, () => ok(true), fail, null));
            Assert.Equal(new[] { "notes.pdf" }, Search(backend, new SearchSettings("main", null, null, null), new SearchSettings()));
            var (_, gone) = Answer<byte[]>((ok, fail) => backend.GetFileBytes(updated, OperationPriority.High, ok, fail));
            Assert.Equal(SynergyErrorStatus.NotFound, gone.StatusCode);
        }

        [Fact]
        public void A_401_on_a_file_url_refreshes_the_info_and_retries_once()
        {
            var backend = SignedIn();
            Upload(backend, "pump.glb", new byte[] { 1, 2, 3 }, "main", "machines");
            var found = Call<List<BackendFileInfo>>((ok, fail) =>
                backend.SearchBackendForFiles(new SearchSettings(), new SearchSettings(), false, OperationPriority.Medium, ok, fail, null)).Single();
            // Everything after "sig=" is replaced with an expired signature; the read still
            // succeeds because the client refreshes the file info on the 401 and retries.
            found.uri = found.uri.Substring(0, found.uri.IndexOf("sig=") + 4) + "1.0"; // a signature that expired in 1970
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(backend, found));
        }

        [Fact]
        public void Metadata_lists_count_what_was_uploaded()
        {
            var backend = SignedIn();
            Upload(backend, "a.glb", new byte[] { 1 }, "main", "machines", "pumps");
            Upload(backend, "b.glb", new byte[] { 2 }, "archive", "machines");
            // Adapts the three metadata getters, which share the (bool, priority, onDone, onError)
            // shape, and always passes false as the first argument.
            Dictionary<string, int> List(Action<bool, OperationPriority, Action<Dictionary<string, int>>, Action<SynergyHttpError>> get) =>
                Call<Dictionary<string, int>>((ok, fail) => get(false, OperationPriority.Medium, ok, fail));
            // Each container holds one file; "machines" is on both uploads and "pumps" on one.
            Assert.Equal(new Dictionary<string, int> { ["main"] = 1, ["archive"] = 1 }, List(backend.GetMetaDataContainers));
            Assert.Equal(new Dictionary<string, int> { ["machines"] = 2, ["pumps"] = 1 }, List(backend.GetMetaDataTags));
            Assert.Equal(new Dictionary<string, int> { ["en"] = 2 }, List(backend.GetMetaDataLanguages));
        }

        [Fact]
        public void Iot_devices_and_latest_values_and_meetings_are_listed()
        {
            var backend = SignedIn();
            var devices = Call<List<IotDevice>>((ok, fail) => backend.GetIotDevices(OperationPriority.Medium, ok, fail, null));
            Assert.Equal(new[] { "Boiler", "Pump 1" }, devices.Select(d => d.GetDisplayName()));
            var keys = devices[1].DataPoints.Select(p => p.CompositeKey).ToList();
            // Requests the latest values for the second device's data points, which come back in
            // the same order as the keys.
            var values = Call<List<IotDataPoint>>((ok, fail) => backend.GetIotLatestValues(keys, OperationPriority.Medium, ok, fail));
            Assert.Equal(new[] { "pump1/temperature", "pump1/pressure" }, values.Select(v => v.CompositeKey));
            // InvariantCulture parses the value with a decimal point whatever the machine's
            // culture is.
            Assert.InRange(float.Parse(values[0].LatestValueData, System.Globalization.CultureInfo.InvariantCulture), 35, 45);
            var (meetings, error) = Wait(backend.GetSynergyMeetings());
            Assert.Equal("Weekly review", meetings.Single().title);
        }

        [Fact]
        public void Pin_authenticates_and_an_lms_session_is_created_reported_and_kept_alive()
        {
            var backend = SignedIn();
            Assert.Equal("space-demo", Wait(backend.GetPinResponse("123456")).Item1.spaceId);
            // An unknown PIN gives no response, and Item2 carries a NotFound error.
            Assert.Equal(SynergyErrorStatus.NotFound, Wait(backend.GetPinResponse("999999")).Item2.StatusCode);

            var (session, error) = Wait(backend.CreateLmsSession("anna@example.test", "ws-main", "space-demo", "1", "pkg", "1", "lms.test", "l1", "Learner", DateTime.UtcNow));
            Assert.NotNull(session);
            // A null result means the report was accepted without error.
            Assert.Null(Wait(backend.SendLmsReport(LmsReport.WrapEventInReport(new LmsEvent { trainingSessionId = session, type = "completed" }))));
            Assert.Null(Wait(backend.SendLmsKeepAlivePing(session, DateTime.UtcNow)));
            // The server must have recorded exactly one report and one keep-alive, each holding
            // the session id.
            Assert.Contains(session, State.LmsReports.Single());
            Assert.Contains(session, State.LmsKeepAlives.Single());
        }

        [Fact]
        public void Temporarily_stored_data_is_read_back_from_the_returned_url()
        {
            var backend = SignedIn();
            string url = Wait(backend.TemporarilyStoreData(Encoding.UTF8.GetBytes("shared drawing")));
            // Failed reads give their download slot back.
            for (int i = 0; i < 8; i++) Assert.Null(Wait(backend.GetTemporaryStoredData(url + "-missing")));
            // The real URL still reads after eight failed reads in a row.
            Assert.Equal("shared drawing", Encoding.UTF8.GetString(Wait(backend.GetTemporaryStoredData(url))));
        }

        [Fact]
        public void Queued_analytics_events_are_uploaded_as_one_batch_and_the_debug_log_posts()
        {
            string url = Serve();
            SignedIn();
            for (int i = 0; i < 3; i++)
            {
                // Only constructing the event is needed to queue it for upload.
                new CustomAnalyticsEvent("batch-test", i);
            }
            // Counts the events in one uploaded batch whose CustomEntries contain "batch-test";
            // the null-conditional skips events without CustomEntries.
            int Mine(string batch) => JObject.Parse(batch)["events"].Count(e => e["CustomEntries"]?["batch-test"] != null);
            // The wait needs one batch holding all three events, so they cannot arrive split
            // across uploads.
            WaitFor(() => State.AnalyticsLogs.Any(b => Mine(b) == 3));

            // The post takes no callback, so the test polls the server's DebugLogs for the exact
            // body.
            FireAndForgetPoster.Create(url + "/api/v3/debug/log").PostMessage(Encoding.UTF8.GetBytes("{\"action\":\"test\"}"));
            WaitFor(() => State.DebugLogs.Contains("{\"action\":\"test\"}"));
        }
    }
}
