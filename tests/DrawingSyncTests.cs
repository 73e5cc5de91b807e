using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using BelvoTo.Utilities;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom.AnimationSystem.ContentSystem;
using VRMeetingRoom.AnimationSystem.Serialization;
using Xunit;
using static App.Tests.Fields;

namespace App.Tests
{
    public class DrawingSyncTests : TestBase
    {
        static List<OrientedPoint> Stroke(int n, float x) => Enumerable.Range(0, n)
            .Select(i => new OrientedPoint(new Vector3(x, i * 0.1f, 0), Quaternion.identity, i > 0)).ToList();

        static DrawingItem Item(Color color, int n, float x)
        {
            var extruder = new PointExtruder(ExtrudeShape.GetShape(DrawShapeType.LineTwoSided, 0.01f), color);
            var item = new DrawingItem(color, extruder, extruder.GetDrawingContainer(), extruder.GetCurrentMeshObject())
            {
                SimpleRootViewerId = "board", LocalPosition = new Vector3(x, 1, 0), LocalRotation = Quaternion.Euler(0, 30, 0), ContainerScale = Vector3.one
            };
            item.AddPoints(Stroke(n, x));
            return item;
        }

        [Fact]
        public void A_saved_drawing_state_with_several_drawings_reads_back_the_same()
        {
            var items = new List<DrawingItem> { Item(Color.red, 3, 0), Item(Color.blue, 5, 1) };
            var state = SavedDrawingState.Deserialize(SavedDrawingState.Serialize(items, 7));
            var back = state.GetState();
            Assert.Equal(7, state.Revision); // nothing migrated
            Assert.Equal(items, back); // same points
            Assert.Equal(items.Select(i => (i.DrawingColor, i.LocalPosition, i.shape.Type, i.shape.Thickness)),
                back.Select(i => (i.DrawingColor, i.LocalPosition, i.shape.Type, i.shape.Thickness)));
        }

        [Serializable]
        class Intruder
        {
            public string SimpleRootViewerId = "board";
        }

        // Names types as the Unity build did: by the part's assembly, BelvoTo.ContentSystem.
        sealed class PartAssemblyNames : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName) => null;

            public override void BindToName(Type type, out string assemblyName, out string typeName) =>
                (assemblyName, typeName) = type.IsArray || type.IsPrimitive || type == typeof(string) ? (null, null)
                    : ("BelvoTo.ContentSystem, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null", "BelvoTo.ContentSystem." + type.Name);
        }

        static byte[] Legacy(object o)
        {
            var stream = new MemoryStream();
            new BinaryFormatter { Binder = new PartAssemblyNames() }.Serialize(stream, o);
            return stream.ToArray();
        }

        [Fact]
        public void A_legacy_binary_drawing_is_read_through_the_allow_list_and_a_class_off_the_list_is_refused()
        {
            var app = typeof(DrawingItem).Assembly;
            ResolveEventHandler resolve = (_, e) => app.GetTypes().Any(t => t.Namespace == new AssemblyName(e.Name).Name) ? app : null; // as the host
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                var item = Item(Color.green, 4, 0);
                // A drawing from before 1.9: no shape bytes.
                (item.ColorData, item.PositionData, item.RotationData, item.ScaleData) = (item.DrawingColor.Serialize(), new[] { 0f, 1, 0 }, new[] { 0f, 0, 0, 1 }, new[] { 1f, 1, 1 });
                item.PointData = OrientedPoint.ToBytes(item.AccumulatedPoints);
                var state = new SavedDrawingState { Revision = 4 };
                state.encodedDrawings.Add(Legacy(item));
                var back = state.GetState().Single();
                Assert.Equal(5, state.Revision); // migrated: to be saved
                Assert.Equal(item, back);
                Assert.Equal((Color.green, DrawShapeType.Pipe, 0.007f), (back.DrawingColor, back.shape.Type, back.shape.Thickness));

                Assert.Throws<Exception>(() => DrawingItem.Deserialize(Legacy(new Intruder()), out _));
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }

        // The scene's content-space manager with the content system and scenario manager beside it; built from a frame, on the engine's
        // context, as its async OnEnable awaits states the test never publishes.
        static ContentSpaceManager Spaces()
        {
            Engine.Frame();
            var go = new GameObject("ContentSystem", typeof(ContentViewerSpawner), typeof(ContentSystemManager), typeof(ContentScenarioManager));
            go.SetActive(false);
            var spaces = go.AddComponent<ContentSpaceManager>();
            Set(spaces, "_contentScenarioManager", go.GetComponent<ContentScenarioManager>());
            go.SetActive(true);
            return spaces;
        }

        // The board a stroke lands on: a viewer root with its drawing surface (owned by the root, as DrawingViewer sets it) and state.
        static GameObject Board()
        {
            var board = new GameObject("Board");
            board.SetActive(false);
            board.AddComponent<SimpleViewerRoot>().UniqueID = "board";
            var surface = new GameObject("Surface", typeof(BoxCollider)).AddComponent<Projection2DSurface>();
            surface.transform.SetParent(board.transform);
            board.AddComponent<DrawingSurfaceReference>().surface = surface;
            board.AddComponent<DrawingState>();
            board.SetActive(true);
            surface.DrawingOwner = board.transform;
            return board;
        }

        // A pen as PhotonNetwork would spawn it for the local actor: the view, the drawer with its scene fields, the synchronizer.
        static DrawingSynchronizer Pen(int n, Material material)
        {
            var pen = new GameObject("Pen " + n);
            pen.SetActive(false);
            var view = pen.AddComponent<PhotonView>();
            view.ViewID = 1000 + n;
            view.InstantiationData = new object[] { null, 1 };
            var tip = new GameObject("Tip");
            tip.transform.SetParent(pen.transform);
            var drawer = pen.AddComponent<SynergyDrawingImplementor>();
            Set(drawer, "_drawOriginPoint", tip);
            Set(drawer, "_drawingMaterial2D", material);
            Set(drawer, "_drawingMaterial3D", material);
            Set(drawer, "_modelColorHolders", new GameObject[0]);
            var synchronizer = pen.AddComponent<DrawingSynchronizer>();
            pen.SetActive(true);
            return synchronizer;
        }

        [Fact]
        public void A_stroke_drawn_by_one_synchronizer_reaches_the_other_copy_with_the_same_points_and_a_reset_clears_it()
        {
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom("room");
            Assert.True(Engine.RunUntil(() => PhotonNetwork.InRoom, 10));
            Engine.Layers[8] = "Drawing";
            var material = new Material(Shader.Find("Unlit"));
            var drawing = new GameObject("DrawingSystem").AddComponent<DrawingSystem>();
            Set(drawing, "_2dMaterial", material);
            Set(drawing, "_3dMaterial", material);
            drawing.Init();
            var spaces = Spaces();
            spaces.ActiveContentSpace = spaces.CurrentContentSpace = new GameObject("Space").AddComponent<ContentSpace>();

            // The stand-in is one client: both pens are the local actor's; what the owner sends to the others is handed to the
            // copy, which stands for the other client's pen (its board found by id).
            var owner = Pen(1, material);
            var copy = Pen(2, material);
            var ownerBoard = Board();
            var copyBoard = Board();
            typeof(ContentViewerSpawner).GetMethod("RegisterViewer", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(spaces.GetComponent<ContentViewerSpawner>(), new object[] { copyBoard.GetComponent<SimpleViewerRoot>(), copyBoard });
            Action<PhotonView, string, RpcTarget?, Player, object[]> network = (view, name, target, player, args) =>
            {
                if (view == owner.photonView && (target == RpcTarget.Others || target == RpcTarget.All)) copy.photonView.RPC(name, RpcTarget.All, args);
            };
            PunDriver.RpcSent += network;
            try
            {
                Engine.RunFrames(2); // ownership settles and the owner's listeners attach
                var pen = owner.GetComponent<BaseSynchronizedDrawer>().GetDrawBehaviour();
                pen.ReparentDrawingTo(ownerBoard.transform); // the pen touched the board
                var stroke = Stroke(5, 0.2f);
                pen.CurrentExtruder.AddPoints(stroke);

                var received = Get<DrawingItem>(copy, "_drawingItem");
                Assert.Equal(stroke.Select(p => p.Position), received.AccumulatedPoints.Select(p => p.Position));
                var copyState = copyBoard.GetComponent<DrawingState>(); // the stroke landed on the other client's board, in step
                Assert.Same(received, copyState.GetCurrent());
                Assert.Equal(ownerBoard.GetComponent<DrawingState>().Revision, copyState.Revision);
                Assert.Equal(5 * owner.GetComponent<BaseSynchronizedDrawer>().GetShape().Verts.Length,
                    Get<PointExtruder>(copy, "_remoteExtruder").GetCurrentMeshObject().GetComponent<MeshFilter>().sharedMesh.vertexCount);
                copy.photonView.RPC("RpcUpdateDrawData", RpcTarget.All, OrientedPoint.ToBytes(stroke), null, "board", null, copyState.Revision, true);
                Assert.Equal(5, received.AccumulatedPoints.Count); // a replay at a revision already held is skipped

                pen.Reset();
                Assert.True(Get<PointExtruder>(copy, "_remoteExtruder").IsEmpty());
                Assert.Empty(Get<DrawingItem>(copy, "_drawingItem").AccumulatedPoints);
            }
            finally
            {
                PunDriver.RpcSent -= network;
            }
        }

        static AnimationData Animation(string title, float y) => AnimationData.CreateNew(Guid.NewGuid(), title,
            new[] { Vector3.zero, new Vector3(1, y, 0), new Vector3(2, y, 0) },
            new[] { Quaternion.identity, Quaternion.Euler(0, 90, 0), Quaternion.identity }, 1f);

        // A viewer as Setup leaves it: its player, the player's animated object and the viewer root with the content setup.
        static AnimationViewer Viewer(out AnimationPlayer player, out GameObject animated)
        {
            var viewer = new GameObject("AnimationViewer").AddComponent<AnimationViewer>();
            player = new GameObject("Player").AddComponent<AnimationPlayer>();
            player.transform.SetParent(viewer.transform);
            player.SetAnimatedObject(animated = new GameObject("Animated"));
            var root = viewer.gameObject.AddComponent<SimpleViewerRoot>();
            Set(root, "_contentViewerSetup", new AnimationViewerSetup { ContentSetups = new List<ContentSetup> { new ContentSetup() } });
            Set(viewer, "_viewerRoot", root);
            Set(viewer, "_playerReference", player);
            return viewer;
        }

        [Fact]
        public void An_animation_file_packed_by_the_viewer_unpacks_to_the_same_animations()
        {
            var viewer = Viewer(out _, out _);
            viewer.SetAnimationData(Animation("Open", 0));
            viewer.SetAnimationData(Animation("Close", 1));
            var setup = viewer.GetSpecificContentViewerSetup().ContentSetups[0];

            var other = Viewer(out _, out _);
            var loaded = false;
            other.LoadContent(new ContentSetup { UnsavedBytes = setup.UnsavedBytes }, () => loaded = true, null);
            Assert.True(loaded);
            Assert.Equal(viewer.GetAnimationData(), other.GetAnimationData());
            Assert.Equal(viewer.GetAnimationData().Select(a => (a.AnimationId, a.DurationSeconds)),
                other.GetAnimationData().Select(a => (a.AnimationId, a.DurationSeconds)));
            Assert.Equal(1, other.GetActiveAnimationIndex());
        }

        [Fact]
        public void The_player_moves_its_object_along_the_path_over_frames()
        {
            Spaces();
            Viewer(out var player, out var animated);
            animated.transform.localPosition = new Vector3(5, 0, 0);
            player.SetAnimationData(Animation("Open", 1));
            var finished = false;
            player.AnimationFinishedEvent += () => finished = true;
            player.Play();
            Engine.RunFrames(30); // half a second of the one-second path
            Assert.InRange(animated.transform.localPosition.x, 5.5f, 6.5f);
            Engine.RunFrames(40);
            Assert.True(finished);
            Assert.True(new Vector3(7, 1, 0) == animated.transform.localPosition);
        }
    }
}
