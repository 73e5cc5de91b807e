// Stand-in shared by the glTF/FBX library stand-ins (glTFast, UnityGLTF, TriLib, GLTFUtility): reads and writes glTF
// through the served package SharpGLTF.Core. Nodes become GameObjects (names, hierarchy, local transforms), meshes become
// Meshes (vertices, submesh triangles, normals, uvs) on MeshFilter/MeshRenderer with plain materials (base colour only).
// glTF is right-handed, Unity left-handed: X is mirrored, winding reversed and V flipped both ways.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using N = System.Numerics;

namespace UnityEngine.StandIn
{
    public static class GltfLoader
    {
        public static ModelRoot Read(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("glTF file not found: " + path, path);
            return ModelRoot.Load(path);
        }

        /// <summary>Reads the file and builds its default scene under a new root named after the file.</summary>
        public static GameObject Load(string path, Material defaultMaterial = null)
        {
            var model = Read(path);
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            Instantiate(model, -1, root.transform, defaultMaterial);
            return root;
        }

        /// <summary>Builds a scene (-1: the default one, else the first) under parent, its nodes' meshes only when withMeshes;
        /// returns the meshes made, one per glTF mesh.</summary>
        public static List<Mesh> Instantiate(ModelRoot model, int sceneIndex, Transform parent, Material defaultMaterial = null, bool withMeshes = true)
        {
            // -1 or any out-of-range index picks the default scene, else the first; a model with
            // no scenes builds nothing and returns an empty list.
            var scene = sceneIndex >= 0 && sceneIndex < model.LogicalScenes.Count ? model.LogicalScenes[sceneIndex]
                : model.DefaultScene ?? model.LogicalScenes.FirstOrDefault();
            var meshes = new Dictionary<SharpGLTF.Schema2.Mesh, Mesh>();
            var materials = new Dictionary<SharpGLTF.Schema2.Material, Material>();
            if (scene != null)
                foreach (var node in scene.VisualChildren) Build(node, parent, meshes, materials, defaultMaterial, withMeshes);
            return meshes.Values.ToList();
        }

        static void Build(Node node, Transform parent, Dictionary<SharpGLTF.Schema2.Mesh, Mesh> meshes,
            Dictionary<SharpGLTF.Schema2.Material, Material> materials, Material defaultMaterial, bool withMeshes)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node" + node.LogicalIndex : node.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            var lt = node.LocalTransform.GetDecomposed();
            t.localPosition = new Vector3(-lt.Translation.X, lt.Translation.Y, lt.Translation.Z);
            t.localRotation = new Quaternion(lt.Rotation.X, -lt.Rotation.Y, -lt.Rotation.Z, lt.Rotation.W);
            t.localScale = new Vector3(lt.Scale.X, lt.Scale.Y, lt.Scale.Z);
            // Skins, morph targets, animations and cameras are not read, so a skinned or animated
            // model comes in as static meshes.
            if (node.Mesh != null && withMeshes)
            {
                if (!meshes.TryGetValue(node.Mesh, out var mesh)) meshes[node.Mesh] = mesh = ToMesh(node.Mesh);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = node.Mesh.Primitives
                    .Where(p => p.DrawPrimitiveType == SharpGLTF.Schema2.PrimitiveType.TRIANGLES)
                    .Select(p => p.Material == null ? defaultMaterial ?? Plain("Default", Color.white) : ToMaterial(p.Material, materials)).ToArray();
            }
            foreach (var child in node.VisualChildren) Build(child, t, meshes, materials, defaultMaterial, withMeshes);
        }

        /// <summary>
        /// Always the built-in Standard shader, whatever render pipeline or material generator the
        /// caller asked for.
        /// </summary>
        static Material Plain(string name, Color color) => new Material(Shader.Find("Standard")) { name = name, color = color };

        static Material ToMaterial(SharpGLTF.Schema2.Material m, Dictionary<SharpGLTF.Schema2.Material, Material> materials)
        {
            if (!materials.TryGetValue(m, out var mat))
            {
                // Textures, metallic-roughness, emission and alpha mode are dropped, so a textured
                // model shows only its flat base colour.
                var c = m.FindChannel("BaseColor")?.Color ?? N.Vector4.One;
                materials[m] = mat = Plain(m.Name ?? "Material" + m.LogicalIndex, new Color(c.X, c.Y, c.Z, c.W));
            }
            return mat;
        }

        static Mesh ToMesh(SharpGLTF.Schema2.Mesh source)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var subMeshes = new List<int[]>();
            // One primitive without normals makes the whole mesh use recalculated normals,
            // discarding those the other primitives supply; one without TEXCOORD_0 leaves the
            // whole mesh without UVs. Vertex colours, tangents and further UV sets are never read.
            bool hasNormals = true, hasUv = true;
            // Non-triangle primitives are skipped here and in Build's material list alike, so
            // submesh i and material i still belong to the same primitive.
            foreach (var p in source.Primitives.Where(p => p.DrawPrimitiveType == SharpGLTF.Schema2.PrimitiveType.TRIANGLES))
            {
                int start = v.Count;
                var pos = p.GetVertexAccessor("POSITION").AsVector3Array();
                v.AddRange(pos.Select(x => new Vector3(-x.X, x.Y, x.Z)));
                var norm = p.GetVertexAccessor("NORMAL")?.AsVector3Array();
                if (norm == null) hasNormals = false;
                else n.AddRange(norm.Select(x => new Vector3(-x.X, x.Y, x.Z)));
                var tex = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                if (tex == null) hasUv = false;
                else uv.AddRange(tex.Select(x => new Vector2(x.X, 1 - x.Y)));
                subMeshes.Add(p.GetTriangleIndices().SelectMany(f => new[] { start + f.A, start + f.C, start + f.B }).ToArray());
            }
            var mesh = new Mesh { name = source.Name ?? "Mesh" + source.LogicalIndex };
            if (v.Count > 65535) mesh.indexFormat = Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.subMeshCount = subMeshes.Count;
            for (int i = 0; i < subMeshes.Count; i++) mesh.SetTriangles(subMeshes[i], i);
            if (hasNormals) mesh.SetNormals(n);
            else mesh.RecalculateNormals();
            if (hasUv) mesh.SetUVs(0, uv);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Writes the hierarchies as one scene: binary glTF (.glb), else .gltf with its .bin beside it.</summary>
        public static void Save(IEnumerable<GameObject> roots, string path, string sceneName, bool binary, bool includeInactive = true)
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene(sceneName ?? "Scene");
            var meshes = new Dictionary<Mesh, SharpGLTF.Schema2.Mesh>();
            var materials = new Dictionary<Material, SharpGLTF.Schema2.Material>();
            foreach (var go in roots)
                if (go && (includeInactive || go.activeInHierarchy)) Write(go.transform, scene.CreateNode(go.name), model, meshes, materials, includeInactive);
            if (binary) model.SaveGLB(path);
            else model.SaveGLTF(path);
        }

        static void Write(Transform t, Node node, ModelRoot model, Dictionary<Mesh, SharpGLTF.Schema2.Mesh> meshes,
            Dictionary<Material, SharpGLTF.Schema2.Material> materials, bool includeInactive)
        {
            Vector3 p = t.localPosition, s = t.localScale;
            var r = t.localRotation;
            node.LocalTransform = new AffineTransform(new N.Vector3(s.x, s.y, s.z), new N.Quaternion(r.x, -r.y, -r.z, r.w), new N.Vector3(-p.x, p.y, p.z));
            var mesh = t.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh && mesh.vertexCount > 0)
            {
                if (!meshes.TryGetValue(mesh, out var m)) meshes[mesh] = m = ToGltf(mesh, t.GetComponent<MeshRenderer>()?.sharedMaterials, model, materials);
                node.Mesh = m;
            }
            foreach (Transform child in t)
                if (includeInactive || child.gameObject.activeSelf) Write(child, node.CreateNode(child.name), model, meshes, materials, includeInactive);
        }

        static SharpGLTF.Schema2.Mesh ToGltf(Mesh mesh, Material[] mats, ModelRoot model, Dictionary<Material, SharpGLTF.Schema2.Material> materials)
        {
            var result = model.CreateMesh(mesh.name);
            var pos = Floats(model, mesh.vertices.SelectMany(x => new[] { -x.x, x.y, x.z }), DimensionType.VEC3, mesh.vertexCount);
            var norm = mesh.normals.Length == mesh.vertexCount ? Floats(model, mesh.normals.SelectMany(x => new[] { -x.x, x.y, x.z }), DimensionType.VEC3, mesh.vertexCount) : null;
            var uv = mesh.uv.Length == mesh.vertexCount ? Floats(model, mesh.uv.SelectMany(x => new[] { x.x, 1 - x.y }), DimensionType.VEC2, mesh.vertexCount) : null;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                var tris = mesh.GetIndices(i);
                if (tris.Length == 0) continue;
                var prim = result.CreatePrimitive();
                prim.SetVertexAccessor("POSITION", pos);
                if (norm != null) prim.SetVertexAccessor("NORMAL", norm);
                if (uv != null) prim.SetVertexAccessor("TEXCOORD_0", uv);
                var bytes = new byte[tris.Length * 4];
                var flipped = new int[tris.Length];
                for (int k = 0; k + 2 < tris.Length; k += 3) (flipped[k], flipped[k + 1], flipped[k + 2]) = (tris[k], tris[k + 2], tris[k + 1]);
                System.Buffer.BlockCopy(flipped, 0, bytes, 0, bytes.Length);
                var indices = model.CreateAccessor();
                indices.SetIndexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, tris.Length, IndexEncodingType.UNSIGNED_INT);
                prim.SetIndexAccessor(indices);
                var mat = mats != null && i < mats.Length ? mats[i] : null;
                if (mat)
                {
                    if (!materials.TryGetValue(mat, out var gm))
                    {
                        materials[mat] = gm = model.CreateMaterial(mat.name);
                        gm.InitializePBRMetallicRoughness();
                        var c = mat.color;
                        var ch = gm.FindChannel("BaseColor").Value;
                        ch.Color = new N.Vector4(c.r, c.g, c.b, c.a);
                    }
                    prim.Material = gm;
                }
            }
            return result;
        }

        static Accessor Floats(ModelRoot model, IEnumerable<float> values, DimensionType dimension, int count)
        {
            var data = values.ToArray();
            var bytes = new byte[data.Length * 4];
            System.Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            var accessor = model.CreateAccessor();
            accessor.SetVertexData(model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER), 0, count, dimension, EncodingType.FLOAT, false);
            return accessor;
        }
    }
}
