// Jobs of the content system (019) from the start's scene, on the stand-in backend (stubs/backend).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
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
        protected readonly ReferenceManager Scene;
        protected ContentSystemManager ContentSystem => Scene.ContentSystemManager;
        protected static ContentSpaceManager Spaces => ContentSpaceManager.Instance;
        protected StorageManager Storage => ContentSystem.StorageManager;
        protected static SynergySessionState Session => SynergyStateManager.GetSingleton<SynergySessionState>(true);

        protected ContentSystemTestBase(string user = "anna@example.test", string password = "anna-test")
        {
            Scene = StartInLobby(user, password);
        }

        protected T Wait<T>(Func<T> result) where T : class
        {
            Assert.True(Engine.RunUntil(() => result() != null, 600), "timed out: " + string.Join("\n", Errors));
            return result();
        }

        protected void Loaded() =>
            Assert.True(Engine.RunUntil(() => Spaces.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200), "the space did not load: " + string.Join("\n", Errors));

        /// <summary>The lobby's "new space": a session on the backend's quick-AR environment.</summary>
        protected ContentSpace OpenNewSpace()
        {
            var environment = Spaces.GetARReplacementEnvironment();
            Assert.True(Engine.RunUntil(() => environment.IsCompleted, 600));
            Session.CallbackHandler.StartNewContentSpaceSession(environment.Result, "Review", "", 10, true);
            Loaded();
            return Spaces.ActiveContentSpace;
        }

        /// <summary>Leaves the space and opens the saved one from the lobby.</summary>
        protected ContentSpace Reopen(BackendFileInfo saved)
        {
            Session.CallbackHandler.LeaveCurrentSpace();
            Assert.True(Engine.RunUntil(() => Spaces.ActiveContentSpace == null && Photon.Pun.PhotonNetwork.InLobby, 1200), "the space was not left");
            Session.CallbackHandler.StartExistingContentSpaceSession(saved, "Review");
            Loaded();
            return Spaces.ActiveContentSpace;
        }

        protected BackendFileInfo Save()
        {
            BackendFileInfo saved = null;
            Spaces.SaveContentSpace(null, null, false, f => saved = f);
            return Wait(() => saved);
        }

        /// <summary>Places a viewer as the UI does: asks the network spawner, gets the viewer's id back.</summary>
        protected (GameObject, IContentViewer) Place(ContentViewerSetup setup, Vector3 position)
        {
            string id = null;
            ContentNetworkSpawner.Instance.RequestSpawnContent(setup, position, Quaternion.identity, null, v => id = v);
            return Spaces.GetViewer(Wait(() => id));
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

        /// <summary>No error but those Unity logs too: a coroutine on an object loaded hidden, and each viewer root after the first
        /// publishing its FormattedDisplayState.</summary>
        protected void NoErrors()
        {
            var errors = Errors.Where(e => !e.StartsWith("Coroutine couldn't be started") && !e.StartsWith("Double registration of singleton stateholder VeltaRio.FormattedDisplayState"));
            Assert.False(errors.Any(), string.Join("\n", errors));
        }

        protected static byte[] Png() => new Texture2D(4, 2).EncodeToPNG();

        protected static byte[] Pdf()
        {
            var builder = new PdfDocumentBuilder();
            builder.AddPage(200, 100);
            return builder.Build();
        }

        protected static byte[] Glb()
        {
            var model = SharpGLTF.Schema2.ModelRoot.CreateModel();
            model.UseScene("s").CreateNode("n");
            return model.WriteGLB().ToArray();
        }

        protected IotDevice Pump()
        {
            List<IotDevice> devices = null;
            Storage.GetIotDevices(OperationPriority.High, l => devices = l, e => throw new Exception(e.ToString()), null);
            return Wait(() => devices).Single(d => d.DisplayName == "Pump 1");
        }
    }

    public class ContentSpaceTests : ContentSystemTestBase
    {
        [Fact]
        public void Each_viewer_placed_in_a_new_space_is_back_with_its_type_and_position_after_save_and_reopen()
        {
            OpenNewSpace();
            var files = new (ContentViewerSetup, ContentType)[]
            {
                (ContentViewerSetup.WrapBackendFileInfo(Upload("pump.png", Png())), ContentType.Image),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("plan.pdf", Pdf())), ContentType.Document),
                (ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateTextViewerFileInfo()), ContentType.Text),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("intro.mp4", new byte[64])), ContentType.Video),
                (ContentViewerSetup.WrapBackendFileInfo(Upload("pump.glb", Glb())), ContentType.Model),
                (ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateIotDashboardFileInfo(Pump())), ContentType.IotDashboard),
            };
            for (int i = 0; i < files.Length; i++)
            {
                var (go, viewer) = Place(files[i].Item1, new Vector3(i, 1, 2));
                Assert.Equal(files[i].Item2, viewer.GetContentType());
            }
            Engine.RunFrames(30);

            var space = Reopen(Save());

            Engine.RunFrames(30);
            var viewers = space.GetActivePermanentViewers().OrderBy(v => v.GetTransform().localPosition.x).ToList();
            Assert.Equal(files.Select(f => f.Item2), viewers.Select(v => v.GetContentType()));
            Assert.All(viewers.Select((v, i) => (v, i)), p => Assert.True(p.v.GetTransform().localPosition == new Vector3(p.i, 1, 2)));
            Assert.All(viewers, v => Assert.True(((ViewerRoot)v).MediaReady, v.GetContentType() + " did not load"));
            NoErrors();
        }
    }
}
