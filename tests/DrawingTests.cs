/*
 * Tests drawing. Strokes kept in a drawing viewer's state come back after the space is saved and
 * reopened. A save fails with NotFound once the drawing's file has been deleted. An older space
 * that stores a Drawings list on a viewer loads those strokes into that viewer. The remaining
 * tests build extruded meshes and round-trip points and shapes through bytes. They also check that
 * a tracer near a plane draws projected points until it moves beyond the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using BelvoTo.UnityUtil;
using BelvoTo.DrawingSystem.Implementations;
using BelvoTo.Utilities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class DrawingTests : ContentSystemTestBase
    {
        /// <summary>
        /// Builds a stroke of n points from Points, lifted by x on the y axis so that two strokes
        /// do not overlap. The stroke is tied to the given viewer through SimpleRootViewerId, and
        /// its container and mesh object are taken from the extruder.
        /// </summary>
        static DrawingItem Stroke(Color color, int n, float x, string boardId)
        {
            var extruder = new PointExtruder(ExtrudeShape.GetShape(DrawShapeType.LineTwoSided, 0.01f), color);
            var item = new DrawingItem(color, extruder, extruder.GetDrawingContainer(), extruder.GetCurrentMeshObject()) { SimpleRootViewerId = boardId };
            item.AddPoints(Points(n).Select(p => new OrientedPoint(p.Position + new Vector3(0, x, 0), p.Rotation, p.ConnectToPrevious)).ToList());
            return item;
        }

        /// <summary>
        /// Reads strokes back the way they are stored. It takes the first DrawingState under the
        /// viewer, counting inactive objects, turns it into bytes and deserializes them.
        /// </summary>
        static List<DrawingItem> Strokes(IContentViewer viewer) =>
            SavedDrawingState.Deserialize(viewer.GetTransform().GetComponentInChildren<DrawingState>(true).GetStateAsBytes()).GetState();

        [Fact]
        public void A_space_saved_with_two_strokes_reopens_with_both_strokes_in_its_drawing_viewer()
        {
            InLobby();
            OpenNewSpace();
            IContentViewer drawing = null;
            // The spawned viewer arrives only through the callback, so the state is looked up
            // after Wait yields it.
            DrawingSystem.Instance.SpawnDrawing(new Vector3(0, 1, 1), Quaternion.identity, null, v => drawing = v); // the pen, drawing in the air
            var state = Wait(() => drawing).GetTransform().GetComponentInChildren<DrawingState>();
            var strokes = new List<DrawingItem> { Stroke(Color.red, 3, 0, drawing.UniqueID), Stroke(Color.blue, 5, 1, drawing.UniqueID) };
            strokes.ForEach(state.AddDrawingItem);

            // The strokes checked below come from the saved space, not from the objects built
            // here.
            var space = Reopen(Save());

            // Single also requires that the reopened space holds exactly one drawing viewer among
            // its permanent viewers.
            var back = Strokes(space.GetActivePermanentViewers().Single(v => v.GetContentType() == ContentType.Drawing));
            Assert.Equal(strokes, back);
            // Colour is compared on its own, in stroke order, besides the list equality above.
            Assert.Equal(strokes.Select(s => s.DrawingColor), back.Select(s => s.DrawingColor));
            NoErrors();
        }

        [Fact]
        public void A_space_whose_drawing_file_was_deleted_meanwhile_fails_to_save_and_reports_the_error()
        {
            InLobby();
            OpenNewSpace();
            IContentViewer drawing = null;
            DrawingSystem.Instance.SpawnDrawing(new Vector3(0, 1, 1), Quaternion.identity, null, v => drawing = v);
            var state = Wait(() => drawing).GetTransform().GetComponentInChildren<DrawingState>();
            state.AddDrawingItem(Stroke(Color.red, 3, 0, drawing.UniqueID));
            Save();
            bool deleted = false; // the file browser deletes the drawing's file
            // The error callback throws, so a failed delete fails the test instead of leaving the
            // wait below to time out.
            Storage.DeleteFile(drawing.GetContentSetups()[0].File, BelvoTo.InternalBackend.OperationPriority.High, () => deleted = true, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => deleted, 600));

            // The blue stroke is added to the drawing whose stored file no longer exists.
            state.AddDrawingItem(Stroke(Color.blue, 5, 1, drawing.UniqueID));
            BelvoTo.InternalBackend.BackendFileInfo saved = null;
            BelvoTo.InternalBackend.SynergyHttpError failure = null;
            Spaces.SaveContentSpace(null, null, false, f => saved = f, onError: e => failure = e);
            // The save must report NotFound through onError and never call the success callback.
            Assert.Equal(BelvoTo.InternalBackend.SynergyErrorStatus.NotFound, Wait(() => failure).StatusCode);
            Assert.Null(saved);
        }

        [Fact]
        public void An_old_space_with_a_drawings_list_opens_with_those_strokes_in_a_drawing_viewer()
        {
            InLobby();
            var strokes = new List<DrawingItem> { Stroke(Color.red, 3, 0, "board"), Stroke(Color.green, 4, 1, "board") };
            var board = ContentViewerSetup.WrapBackendFileInfo(ContentSpaceManager.GenerateEmptyViewerFileInfo());
            // The older format keeps each stroke serialized on the viewer setup itself.
            board.Drawings = strokes.Select(s => s.Serialize()).ToList();
            var json = JsonHelper.ToJson(new ContentSpaceSetup { Title = "Old", IsQuickAR = true, PermanentContentViewers = { board } });

            Session.CallbackHandler.StartExistingContentSpaceSession(Upload("Old.space", Encoding.ASCII.GetBytes(json)), "Review");

            Loaded();
            // The viewer keeps its EmptyViewer type but still carries a DrawingState holding the
            // listed strokes.
            var whiteboard = Spaces.ActiveContentSpace.GetActivePermanentViewers().Single();
            Assert.Equal(ContentType.EmptyViewer, whiteboard.GetContentType());
            Assert.Equal(strokes, Strokes(whiteboard));
            NoErrors();
        }

        /// <summary>
        /// Makes n points 0.1 apart along x, all turned 90° about y. Each point is joined to its
        /// previous except the one at gapAt. The default of -1 matches no index, so then every
        /// point is joined.
        /// </summary>
        static List<OrientedPoint> Points(int n, int gapAt = -1) => Enumerable.Range(0, n)
            .Select(i => new OrientedPoint(new Vector3(i * 0.1f, 0, 0), Quaternion.Euler(0, 90, 0), i != gapAt)).ToList();

        /// <summary>
        /// Adds the points, draws, and returns the shared mesh of the extruder's current mesh
        /// object.
        /// </summary>
        static Mesh Draw(ExtrudeShape shape, List<OrientedPoint> points)
        {
            var extruder = new PointExtruder(shape, Color.red);
            extruder.AddPoints(points);
            extruder.Draw();
            return extruder.GetCurrentMeshObject().GetComponent<MeshFilter>().sharedMesh;
        }

        [Fact]
        public void Points_added_to_an_extruder_build_a_mesh_that_follows_the_shape_and_the_points()
        {
            var pipe = ExtrudeShape.GetShape(DrawShapeType.Pipe, 0.007f);
            var line = ExtrudeShape.GetShape(DrawShapeType.LineOneSided, 0.2f);
            Assert.Equal(6, pipe.Verts.Length); // a thin pipe gets the six-sided minimum
            // A pipe's six vertices close into a ring of six edges, while the one-sided line
            // contributes one edge.
            foreach (var (shape, edges) in new[] { (pipe, 6), (line, 1) })
            {
                var mesh = Draw(shape, Points(5));
                // A ring of the shape's vertices per point; a quad (6 indices) per rim edge between neighbours.
                Assert.Equal(5 * shape.Verts.Length, mesh.vertexCount);
                Assert.Equal(4 * edges * 6, mesh.triangles.Length);
                // The last vertex must be the shape's last vertex placed by the last point.
                Assert.True(mesh.vertices[5 * shape.Verts.Length - 1] == Points(5)[4].LocalToWorld(shape.Verts.Last()));
            }
            // The gap at point 3 drops the 2–3 segment, leaving 3 of the 4 pairs: 3 × 1 edge × 6
            // indices.
            Assert.Equal(3 * 6, Draw(line, Points(5, gapAt: 3)).triangles.Length); // a point not joined to its previous leaves a gap

            var points = Points(3, gapAt: 1);
            var bytes = OrientedPoint.ToBytes(points);
            // Seven extra zero bytes must not produce a fourth point.
            var back = OrientedPoint.FromBytes(bytes.Concat(new byte[7]).ToArray(), 0); // a short tail is ignored
            Assert.Equal(3, back.Count);
            // Each point is compared field by field: position, rotation and whether it joins its
            // previous.
            Assert.All(back.Zip(points), p => Assert.True(p.First.Position == p.Second.Position && p.First.Rotation == p.Second.Rotation
                && p.First.ConnectToPrevious == p.Second.ConnectToPrevious));
            var shapeBytes = pipe.ToBytes();
            var shapeBack = ExtrudeShape.FromBytes(shapeBytes);
            Assert.Equal(pipe.Verts, shapeBack.Verts);
            Assert.Equal(pipe.Normals, shapeBack.Normals);
            Assert.Equal(pipe.UCoord, shapeBack.UCoord);
            Assert.Equal(pipe.Lines, shapeBack.Lines);
            Assert.Equal((0.007f, DrawShapeType.Pipe), (shapeBack.Thickness, shapeBack.Type));
            Assert.Equal(0, BitConverter.ToInt32(shapeBytes, shapeBytes.Length - 4)); // the stored int of a pipe (the old Circle/Ball) is 0
        }

        [Fact]
        public void Shape_bytes_with_a_length_past_the_data_are_refused()
        {
            // ExtrudeShape.FromBytes must throw ArgumentException for these eight bytes instead of
            // reading beyond them.
            Assert.Throws<ArgumentException>(() => ExtrudeShape.FromBytes(new byte[] { 0xFF, 0xFF, 0, 0, 1, 2, 3, 4 }));
        }

        [Fact]
        public void A_tracer_moving_near_a_plane_draws_onto_the_plane_each_frame_and_stops_beyond_the_threshold()
        {
            Start(user: null); // the start's frame hook
            var tracer = new GameObject("Pen").transform;
            tracer.position = new Vector3(0, 0, 0.1f);
            // The plane passes through the origin facing +z with a 0.25 threshold, so the tracer
            // starts 0.1 from it, within range.
            var drawer = new PlaneProjectionDrawer(tracer, ExtrudeShape.GetShape(DrawShapeType.LineTwoSided, 0.01f),
                new ProjectionPlane(Vector3.zero, Vector3.forward), 0.25f, Color.blue);
            drawer.StartTracing();
            // Each frame moves the tracer 0.05 along x, and on odd steps also 0.05 along y,
            // keeping it at z 0.1.
            for (int i = 0; i < 6; i++)
            {
                Engine.Frame();
                tracer.position += new Vector3(0.05f, i % 2 * 0.05f, 0);
            }
            var points = drawer.GetAllPoints().SelectMany(p => p).ToList();
            Assert.True(points.Count >= 4);
            // Projection onto the plane puts every drawn point at z 0.
            Assert.All(points, p => Assert.Equal(0f, p.Position.z, 5));
            Assert.True(drawer.GetCurrentExtruder().GetCurrentMeshObject().GetComponent<MeshFilter>().sharedMesh.vertexCount >= 16);

            // The tracer is now about 1.1 from the plane, beyond the 0.25 threshold, so three
            // frames must add no point.
            tracer.position += new Vector3(0.1f, 0, 1f);
            Engine.RunFrames(3);
            Assert.Equal(points.Count, drawer.GetAllPoints().Sum(p => p.Count));
            drawer.StopTracing();
        }
    }
}
