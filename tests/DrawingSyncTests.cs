/*
 * Tests for saving, decoding and syncing drawings and for animations on viewers. Stroke and Item
 * build drawings with known points and placement. These are round-tripped through
 * SavedDrawingState, and one is also written in the legacy BinaryFormatter layout to check
 * migration and the type allow-list. The sync test runs two pen-tip synchronizers on one client
 * and relays the owner's RPCs to the copy, rewriting board ids so the copy draws on a second
 * board. The animation tests place an animation viewer on a board, then save and reopen the space
 * or play the path frame by frame.
 */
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
    public class DrawingSyncTests : ContentSystemTestBase
    {
        /// <summary>
        /// Points at the given x, stepping y by 0.1. For n=3, x=0 that gives (0,0,0), (0,0.1,0) and
        /// (0,0.2,0). The third argument is false only for the first point.
        /// </summary>
        static List<OrientedPoint> Stroke(int n, float x) => Enumerable.Range(0, n)
            .Select(i => new OrientedPoint(new Vector3(x, i * 0.1f, 0), Quaternion.identity, i > 0)).ToList();

        /// <summary>
        /// A drawing on a two-sided line shape 0.01 thick, tied to the viewer id "board", with a
        /// fixed position and a 30-degree yaw, holding a stroke of n points.
        /// </summary>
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
            // Serializes both drawings at revision 7 and decodes them again.
            var state = SavedDrawingState.Deserialize(SavedDrawingState.Serialize(items, 7));
            var back = state.GetState();
            Assert.Equal(7, state.Revision); // nothing migrated
            Assert.Equal(items, back); // same points
            // Item equality covers the points, so colour, position, shape type and thickness are
            // compared on their own.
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
            /// <summary>
            /// Returning null leaves reading to the formatter's default resolution; this binder
            /// only matters when writing.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) => null;

            /// <summary>
            /// Arrays, primitives and strings keep their default names. Every other type is written
            /// as BelvoTo.ContentSystem.&lt;Name&gt; in that assembly, so Intruder is written as
            /// BelvoTo.ContentSystem.Intruder.
            /// </summary>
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
            // Resolves an assembly request whose simple name matches a namespace of the app's
            // types, such as BelvoTo.ContentSystem, to DrawingItem's assembly. Otherwise the
            // legacy names would not load.
            ResolveEventHandler resolve = (_, e) => app.GetTypes().Any(t => t.Namespace == new AssemblyName(e.Name).Name) ? app : null; // as the host
            AppDomain.CurrentDomain.AssemblyResolve += resolve;
            try
            {
                var item = Item(Color.green, 4, 0);
                // A drawing from before 1.9: no shape bytes.
                (item.ColorData, item.PositionData, item.RotationData, item.ScaleData) = (item.DrawingColor.Serialize(), new[] { 0f, 1, 0 }, new[] { 0f, 0, 0, 1 }, new[] { 1f, 1, 1 });
                item.PointData = OrientedPoint.ToBytes(item.AccumulatedPoints);
                var state = new SavedDrawingState { Revision = 4 };
                // The legacy bytes go straight into the encoded list at revision 4, bypassing
                // Serialize.
                state.encodedDrawings.Add(Legacy(item));
                var back = state.GetState().Single();
                Assert.Equal(5, state.Revision); // migrated: to be saved
                Assert.Equal(item, back);
                // With no shape bytes, the drawing comes back as a Pipe 0.007 thick, not the
                // two-sided 0.01 line it was made with.
                Assert.Equal((Color.green, DrawShapeType.Pipe, 0.007f), (back.DrawingColor, back.shape.Type, back.shape.Thickness));

                // Assert.Throws needs exactly Exception, not a subclass, when the type is off the
                // allow-list.
                Assert.Throws<Exception>(() => DrawingItem.Deserialize(Legacy(new Intruder()), out _));
            }
            finally
            {
                // The resolver is process-wide, so it is removed even when an assertion fails.
                AppDomain.CurrentDomain.AssemblyResolve -= resolve;
            }
        }

        // A pen tip as the pen tool's spawner makes it on the master client: the scene's room object, owned by the local actor.
        static DrawingSynchronizer Pen(string key)
        {
            // The instantiation data carries the key and the local actor number.
            var tip = PhotonNetwork.InstantiateRoomObject("DrawingPenTip", Vector3.zero, Quaternion.identity, 0, new object[] { key, PhotonNetwork.LocalPlayer.ActorNumber });
            tip.GetComponent<PhotonView>().TransferOwnership(PhotonNetwork.LocalPlayer.ActorNumber);
            return tip.GetComponent<DrawingSynchronizer>();
        }

        [Fact]
        public void A_stroke_drawn_by_one_pen_reaches_the_other_copy_with_the_same_points_and_a_reset_clears_it()
        {
            InLobby();
            OpenNewSpace();
            IContentViewer ownerBoard = null, copyBoard = null;
            DrawingSystem.Instance.SpawnDrawing(new Vector3(0, 1, 1), Quaternion.identity, null, v => ownerBoard = v);
            DrawingSystem.Instance.SpawnDrawing(new Vector3(1, 1, 1), Quaternion.identity, null, v => copyBoard = v);
            var board = Wait(() => ownerBoard).GetTransform();
            Wait(() => copyBoard);

            // The stand-in is one client: both pens are the local actor's; what the owner sends to the others is handed to the
            // copy, which stands for the other client's pen, and the second board for that client's copy of the first.
            var owner = Pen("1<0");
            var copy = Pen("1<1");
            // Replays on the copy only RPCs from the owner's view aimed at Others or All. Any
            // argument equal to the owner board's id becomes the copy board's id. The copy's own
            // RPCs fail the view check, so a replay is never relayed again.
            Action<PhotonView, string, RpcTarget?, Player, object[]> network = (view, name, target, player, args) =>
            {
                if (view == owner.photonView && (target == RpcTarget.Others || target == RpcTarget.All))
                    copy.photonView.RPC(name, RpcTarget.All, args.Select(a => a as string == ownerBoard.UniqueID ? copyBoard.UniqueID : a).ToArray());
            };
            // PunDriver.RpcSent is static, so the handler is detached in the finally block.
            PunDriver.RpcSent += network;
            try
            {
                Engine.RunFrames(2); // ownership settles and the owner's listeners attach
                var pen = owner.GetComponent<BaseSynchronizedDrawer>().GetDrawBehaviour();
                pen.ReparentDrawingTo(board); // the pen touched the board
                var stroke = Stroke(5, 0.2f);
                // Adding points to the owner's extruder is what sends the stroke through the
                // relay.
                pen.CurrentExtruder.AddPoints(stroke);

                var received = Get<DrawingItem>(copy, "_drawingItem");
                Assert.Equal(stroke.Select(p => p.Position), received.AccumulatedPoints.Select(p => p.Position));
                var state = copyBoard.GetTransform().GetComponent<DrawingState>(); // the stroke landed on the other client's board, in step
                // The copy's drawing is the one its board's DrawingState now holds as current.
                Assert.Same(received, state.GetCurrent());
                Assert.Equal(board.GetComponent<DrawingState>().Revision, state.Revision);
                // The copy's mesh has one ring of shape vertices per point: 5 points times the
                // shape's vertex count.
                Assert.Equal(5 * owner.GetComponent<BaseSynchronizedDrawer>().GetShape().Verts.Length,
                    Get<PointExtruder>(copy, "_remoteExtruder").GetCurrentMeshObject().GetComponent<MeshFilter>().sharedMesh.vertexCount);
                copy.photonView.RPC("RpcUpdateDrawData", RpcTarget.All, OrientedPoint.ToBytes(stroke), null, copyBoard.UniqueID, null, state.Revision, true);
                Assert.Equal(5, received.AccumulatedPoints.Count); // a replay at a revision already held is skipped

                // The reset reaches the copy through the same relay, emptying its extruder and its
                // drawing's points.
                pen.Reset();
                Assert.True(Get<PointExtruder>(copy, "_remoteExtruder").IsEmpty());
                Assert.Empty(Get<DrawingItem>(copy, "_drawingItem").AccumulatedPoints);
            }
            finally
            {
                PunDriver.RpcSent -= network;
            }
        }

        /// <summary>
        /// Three keyframes from the origin through (1,y,0) to (2,y,0), with a yaw of 90 degrees at
        /// the middle key, over one second.
        /// </summary>
        static AnimationData Animation(string title, float y) => AnimationData.CreateNew(Guid.NewGuid(), title,
            new[] { Vector3.zero, new Vector3(1, y, 0), new Vector3(2, y, 0) },
            new[] { Quaternion.identity, Quaternion.Euler(0, 90, 0), Quaternion.identity }, 1f);

        // An animation placed on a whiteboard, as the animation tool places it.
        AnimationViewer Animated(out IContentViewer board)
        {
            // Places an empty viewer at (5,0,0) to act as the board. The animation viewer goes at
            // the origin with the board's id as the third argument to Place.
            InLobby();
            OpenNewSpace();
            board = Place(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo()), new Vector3(5, 0, 0)).Item2;
            return Place(ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateAnimationViewerFileInfo()), Vector3.zero, board.UniqueID).Item1.GetComponentInChildren<AnimationViewer>();
        }

        [Fact]
        public void An_animation_saved_in_a_space_reopens_with_the_same_animations()
        {
            var viewer = Animated(out _);
            viewer.SetAnimationData(Animation("Open", 0));
            viewer.SetAnimationData(Animation("Close", 1));

            // Saves the space and opens the saved copy.
            var space = Reopen(Save());

            var other = space.GetComponentInChildren<AnimationViewer>();
            // Waits up to 300 frames for the reopened viewer to load its animation file; on
            // failure the message lists the collected errors.
            Assert.True(Engine.RunUntil(() => Fields.Get<object>(other, "_currentAnimationFile") != null, 300), string.Join("\n", Errors));
            Assert.Equal(viewer.GetAnimationData(), other.GetAnimationData());
            Assert.Equal(viewer.GetAnimationData().Select(a => (a.AnimationId, a.DurationSeconds)),
                other.GetAnimationData().Select(a => (a.AnimationId, a.DurationSeconds)));
            // The second animation set, at index 1, is still the active one after reopening.
            Assert.Equal(1, other.GetActiveAnimationIndex());
        }

        [Fact]
        public void The_player_moves_the_viewer_it_sits_on_along_the_path_over_frames()
        {
            var player = Animated(out var board).GetPlayer();
            var animated = board.GetTransform();
            // The path is applied relative to the board's start at (5,0,0).
            animated.localPosition = new Vector3(5, 0, 0);
            player.SetAnimationData(Animation("Open", 1));
            var finished = false;
            player.AnimationFinishedEvent += () => finished = true;
            player.Play();
            Engine.RunFrames(30); // half a second of the one-second path
            // Halfway through the path x is near 5 + 1 = 6.
            Assert.InRange(animated.localPosition.x, 5.5f, 6.5f);
            Engine.RunFrames(40);
            Assert.True(finished);
            // After 70 frames the path has ended at its last key (2,1,0), offset by the start
            // (5,0,0): (7,1,0).
            Assert.True(new Vector3(7, 1, 0) == animated.localPosition);
        }
    }
}
