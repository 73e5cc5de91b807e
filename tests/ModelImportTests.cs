using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelvoTo.ModelImportExport;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class ModelImportTests : SceneTestBase
    {
        // A glb with a node "Box" holding a node "Part" with one triangle.
        string Glb()
        {
            var model = ModelRoot.CreateModel();
            // Nine floats give three vertices (0,0,0), (1,0,0) and (0,1,0), at 4 bytes each, so 36
            // bytes. BitConverter writes host byte order, and glTF buffers are little-endian.
            var bytes = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }.SelectMany(BitConverter.GetBytes).ToArray();
            var positions = model.CreateAccessor();
            // Offset 0, three VEC3 float elements, not normalized. The accessor covers the whole
            // 36-byte view.
            positions.SetVertexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, 3, DimensionType.VEC3, EncodingType.FLOAT, false);
            var mesh = model.CreateMesh("Triangle");
            mesh.CreatePrimitive().SetVertexAccessor("POSITION", positions);
            // The mesh goes on "Part", the child, so the asserts can check that the hierarchy is
            // kept.
            model.UseScene("Scene").CreateNode("Box").CreateNode("Part").Mesh = mesh;
            var path = Path.Combine(TempDir, "box.glb");
            model.SaveGLB(path);
            return path;
        }

        static Transform Part(GameObject model) => model.GetComponentsInChildren<Transform>().Single(t => t.name == "Part");

        [Fact]
        public async Task A_glb_loads_through_the_scene_importer_and_a_missing_file_reports_its_error()
        {
            Start();
            // The importer singleton is used only after the start's scene has run a frame.
            Engine.Frame();

            var (ok, model, error) = await ModelImportExportSingleton.Instance.Importer.LoadModelAsync(Glb());
            Assert.True(ok);
            Assert.Null(error);
            Assert.Equal("Box", Part(model).parent.name);
            // Three vertices, one per position written in Glb.
            Assert.Equal(3, Part(model).GetComponent<MeshFilter>().sharedMesh.vertexCount);

            var copy = Path.Combine(TempDir, "copy.glb");
            // Round trip: the exported copy must load again through the same importer.
            Assert.True(await ModelImportExportSingleton.Instance.Exporter.ExportModelAsync(model, copy));
            Assert.True((await ModelImportExportSingleton.Instance.Importer.LoadModelAsync(copy)).success);

            (ok, model, error) = await ModelImportExportSingleton.Instance.Importer.LoadModelAsync(Path.Combine(TempDir, "missing.glb"));
            Assert.False(ok);
            Assert.Null(model);
            Assert.NotNull(error);
        }

        [Theory]
        [InlineData(typeof(GLTFUtilityImportExport))]
        [InlineData(typeof(TriLibFBXImporter))]
        [InlineData(typeof(KhronosGLTFImportExport))]
        public void The_other_importers_build_the_nodes_of_the_file(Type importer)
        {
            // Each importer runs on its own new GameObject. They are driven only through the
            // shared base class.
            var load = ((AbstractModelImportExport)new GameObject("Importer").AddComponent(importer)).LoadModelAsync(Glb());
            Assert.True(Engine.RunUntil(() => load.IsCompleted, 10)); // callback-style loads answer on the next frame
            Assert.True(load.Result.success);
            Assert.Equal("Box", Part(load.Result.importedGameObject).parent.name);
        }
    }
}
