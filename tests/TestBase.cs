using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>Base of the tests: each test starts on a fresh engine (Engine.Reset) with its own Application
    /// paths in a temporary folder; tests run one at a time.</summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string TempDir = Directory.CreateTempSubdirectory("app-test-").FullName;

        protected TestBase()
        {
            Engine.Reset();
            string Dir(string name) => Directory.CreateDirectory(Path.Combine(TempDir, name)).FullName;
            Engine.SetPaths(Dir("Data"), Dir("PersistentData"), Dir("StreamingAssets"), Dir("Cache"));
        }

        /// <summary>The path of an mp4 of ffmpeg's test pattern.</summary>
        protected string Mp4(int width, int height, int seconds)
        {
            string path = Path.Combine(TempDir, $"{width}x{height}.mp4");
            using var ffmpeg = System.Diagnostics.Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=size={width}x{height}:rate=10 -t {seconds} -pix_fmt yuv420p \"{path}\"");
            ffmpeg.WaitForExit();
            return path;
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            Directory.Delete(TempDir, true);
        }
    }
}

namespace App.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Builder;
    using Synergy.StateManager;
    using Synergy.SynergyAppState;
    using UnityEngine;
    using VRMeetingRoom;

    /// <summary>Base of the job tests: the start's scene (Host.Program.LoadScene) against a stand-in backend of
    /// its own, with the log and its errors kept.</summary>
    public abstract class SceneTestBase : TestBase
    {
        protected readonly WebApplication Backend;
        protected readonly List<string> Log = new List<string>();
        protected readonly List<string> Errors = new List<string>();

        protected SceneTestBase()
        {
            UnPublishAll();
            // The message bus and the deep link's file log as a new process has them: earlier tests' scenes stay
            // subscribed to the bus, and the log keeps the folder of the first test (persistentDataPath never changes).
            MessageSystem.MessageManager.Deinitialize();
            typeof(UnityUtil.Debugging.DebugFileLogger).GetField("_logFilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, Path.Combine(Application.persistentDataPath, "Milarex-player-log.txt"));
            Backend = BackendServer.Start("http://127.0.0.1:0", Path.Combine(TempDir, "backend"));
            Application.logMessageReceived += OnLog;
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
            UnPublishAll();
            // Off the engine's thread: the server's awaits must not wait for a frame.
            System.Threading.Tasks.Task.Run(() => Backend.DisposeAsync().AsTask()).Wait();
        }

        protected string BackendUrl => Backend.Urls.First();

        // The state the scene's components published goes with them (a FuncStateHolder's stays).
        protected static void UnPublishAll()
        {
            foreach (Type type in typeof(ReferenceManager).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(StateHolderBase)) && !t.ContainsGenericParameters
                && !(t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(FuncStateHolder<>))))
                SynergyStateManager.GetSingleton(type, true)?.UnPublish();
        }

        // As written, the avatar manager's own LoadingSystem publishes a second LoadingSystemState: the state
        // manager logs that error (as in Unity) and keeps the content's; and a quick-AR space's environment viewer,
        // spawned locally without a view id, still sends its unique id as the master: PUN logs that. Neither is counted.
        private void OnLog(string text, string stackTrace, LogType type)
        {
            Log.Add(text);
            if ((type == LogType.Exception || type == LogType.Error) && text != "Double registration of singleton stateholder " + typeof(LoadingSystemState)
                && !text.StartsWith("Illegal view ID:0 method: RPCSetUniqueID GO:Environment Viewer"))
            {
                Errors.Add(text + "\n" + stackTrace);
            }
        }

        /// <summary>Loads the start's scene as the host does, with the given user typed into the login panel
        /// (none: the panel stays empty).</summary>
        protected ReferenceManager Start(string user = "anna@example.test", string password = "anna-test", PlatformState.Type platform = PlatformState.Type.PC)
        {
            // The signing key is read once per process: the same as HashGeneratorTests'.
            (Host.Program.BackendUrl, Host.Program.User, Host.Program.Password, Host.Program.HmacKey, Host.Scene.Platform) = (BackendUrl, user, password, "Jefe", platform);
            Host.Program.LoadScene();
            Engine.RealTime = true;
            return (ReferenceManager)Synergy.Common.Setup.CommonSetupScript.StaticReference;
        }

        /// <summary>Starts and waits for the lobby (logged in, Photon lobby joined).</summary>
        protected ReferenceManager StartInLobby(string user = "anna@example.test", string password = "anna-test", PlatformState.Type platform = PlatformState.Type.PC)
        {
            ReferenceManager start = Start(user, password, platform);
            Assert.True(Engine.RunUntil(() => Photon.Pun.PhotonNetwork.InLobby, 1200), "the lobby was not reached");
            return start;
        }

        /// <summary>The README's start as its own process (the program reads its own command line) against this
        /// test's backend; its output.</summary>
        protected string RunHost(params string[] args)
        {
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", new[] { typeof(Host.Program).Assembly.Location, "--frames", "900",
                "--data", Path.Combine(TempDir, "host"), "--backend", BackendUrl, "--hmac-key", "key" }.Concat(args)) { RedirectStandardOutput = true, RedirectStandardError = true });
            var errors = run.StandardError.ReadToEndAsync();
            return run.StandardOutput.ReadToEnd() + errors.Result;
        }

        protected static SynergyUserState UserState => SynergyStateManager.GetSingleton<SynergyUserState>(true);
    }
}
