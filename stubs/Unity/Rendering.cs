// Stand-in for the Unity engine (UnityEngine): rendering types as plain data. Nothing is drawn; meshes, materials,
// textures (real pixels; PNG/JPG through StbImageSharp/StbImageWriteSharp) and camera maths are real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox, SolidColor }
    public enum RenderTextureFormat { ARGB32, ARGBHalf, Default, RFloat, BGRA32 }
    public enum RenderTextureReadWrite { Linear, sRGB }

    public enum TextureFormat
    {
        Alpha8, ARGB4444, RGB24, RGBA32, ARGB32, RGB565, R16, RGBA4444, BGRA32, RHalf, RGHalf, RGBAHalf, RFloat, RGFloat, RGBAFloat,
        PVRTC_RGB2, PVRTC_RGBA2, PVRTC_RGB4, PVRTC_RGBA4, ETC_RGB4, EAC_R, EAC_R_SIGNED, EAC_RG, EAC_RG_SIGNED, ETC2_RGB, ETC2_RGBA1, ETC2_RGBA8,
        ASTC_4x4, ASTC_5x5, ASTC_6x6, ASTC_8x8, ASTC_10x10, ASTC_12x12, RG16, R8, ETC_RGB4Crunched, ETC2_RGBA8Crunched,
        ASTC_HDR_4x4, ASTC_HDR_5x5, ASTC_HDR_6x6, ASTC_HDR_8x8, ASTC_HDR_10x10, ASTC_HDR_12x12
    }

    public partial class Shader : Object
    {
        static readonly List<string> _ids = new List<string>();

        /// <summary>
        /// Shader.Find here gives a new shader for any name, unlike Unity, which gives null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                int i = _ids.IndexOf(name);
                if (i < 0) { i = _ids.Count; _ids.Add(name); }
                return i;
            }
        }

        internal static string Name(int id) { lock (_ids) return _ids[id]; }
    }

    // Properties are kept by name; an int id is the name's Shader.PropertyToID.
    public partial class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; _props = new Dictionary<string, object>(source._props); renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        T Get<T>(string n) => _props.TryGetValue(n, out var v) && v is T t ? t : default;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// HasProperty is true for every name in this stub, unlike Unity, which gives false for a
        /// property the shader lacks.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void EnableKeyword(string keyword) => _props["keyword " + keyword] = true;
        public bool SetPass(int pass) => true;
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.Name(id), value);
        public Color GetColor(string name) => Get<Color>(name);
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.Name(id), value);
        public void SetInt(string name, int value) => _props[name] = value;
        public void SetInt(int id, int value) => SetInt(Shader.Name(id), value);
        public void SetVector(string name, Vector4 value) => _props[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.Name(id), value);
        public void SetVectorArray(string name, Vector4[] values) => _props[name] = values;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.Name(id), value);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public Texture GetTexture(int id) => GetTexture(Shader.Name(id));
        public string[] GetTexturePropertyNames() => _props.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        List<int[]> _subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0], uv2 = new Vector2[0], uv3 = new Vector2[0], uv4 = new Vector2[0], uv5 = new Vector2[0], uv6 = new Vector2[0], uv7 = new Vector2[0], uv8 = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Color[] colors = new Color[0];
        public Vector4[] tangents = new Vector4[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        /// <summary>
        /// Assigning triangles here leaves bounds unchanged, unlike Unity, which recalculates the
        /// bounds when triangles are assigned.
        /// </summary>
        public int[] triangles { get => _subMeshes.SelectMany(s => s).ToArray(); set => _subMeshes = new List<int[]> { (int[])value.Clone() }; }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (value < _subMeshes.Count) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }

        /// <summary>
        /// boneWeights survive Clear in this stub, unlike Unity, which clears all vertex data.
        /// </summary>
        public void Clear() { _vertices = new Vector3[0]; _subMeshes = new List<int[]> { new int[0] }; normals = new Vector3[0]; uv = uv2 = uv3 = uv4 = uv5 = uv6 = uv7 = uv8 = new Vector2[0]; colors = new Color[0]; tangents = new Vector4[0]; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(_vertices); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void GetNormals(List<Vector3> n) { n.Clear(); n.AddRange(normals); }
        ref Vector2[] Uv(int channel)
        {
            switch (channel)
            {
                case 0: return ref uv; case 1: return ref uv2; case 2: return ref uv3; case 3: return ref uv4;
                case 4: return ref uv5; case 5: return ref uv6; case 6: return ref uv7; default: return ref uv8;
            }
        }

        public void SetUVs(int channel, List<Vector2> uvs) => Uv(channel) = uvs.ToArray();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(Uv(channel)); }
        /// <summary>
        /// A submesh index past the end adds empty submeshes here, and no bounds are recalculated.
        /// Unity instead reports an out-of-range submesh and by default recalculates bounds.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); _subMeshes[submesh] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        /// <summary>
        /// The topology is ignored: the indices are kept as if they were triangles, so no line
        /// topology is remembered. Bounds are not recalculated either, which Unity does by default.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public int[] GetIndices(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles(indices.Select(i => i + baseVertex).ToArray(), submesh);
            if (calculateBounds) RecalculateBounds();
        }
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(_subMeshes[submesh]); }
        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalized sum of the (area-weighted) normals of the triangles around it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    // Pixels are kept bottom row first, as in Unity.
    public partial class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height, textureFormat); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        /// <summary>
        /// Each of these calls makes a new 4x4 texture in this stub, unlike Unity, which returns
        /// one shared built-in texture.
        /// </summary>
        public static Texture2D whiteTexture => Filled(Color.white);
        public static Texture2D blackTexture => Filled(Color.black);
        public static Texture2D grayTexture => Filled(Color.gray);

        static Texture2D Filled(Color c)
        {
            var t = new Texture2D(4, 4);
            Array.Fill(t._pixels, (Color32)c);
            return t;
        }

        void Reinitialize(int w, int h, TextureFormat f) { width = w; height = h; format = f; _pixels = new Color32[w * h]; }
        /// <summary>
        /// Apply does nothing here, because GetPixels32, the raw data and the encoders read the
        /// kept pixels directly.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY) => ReadActive(source, destX, destY);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadActive(source, destX, destY);
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        // Raw data in the texture's format for the formats with 8-bit channels; other formats are kept as RGBA32.
        string Order => format == TextureFormat.BGRA32 ? "bgra" : format == TextureFormat.ARGB32 ? "argb" : format == TextureFormat.RGB24 ? "rgb" : format == TextureFormat.R8 ? "r" : format == TextureFormat.Alpha8 ? "a" : "rgba";

        /// <summary>
        /// No mipmap levels are kept, so the raw data holds only the full-size image. Unity's raw
        /// data for a texture with a mip chain includes every level.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var o = Order;
            var data = new byte[_pixels.Length * o.Length];
            for (int i = 0; i < _pixels.Length; i++)
                for (int k = 0; k < o.Length; k++) data[i * o.Length + k] = Channel(_pixels[i], o[k]);
            return data;
        }

        public void LoadRawTextureData(byte[] data)
        {
            var o = Order;
            for (int i = 0; i < _pixels.Length && (i + 1) * o.Length <= data.Length; i++)
            {
                var p = new Color32(0, 0, 0, 255);
                for (int k = 0; k < o.Length; k++)
                {
                    byte b = data[i * o.Length + k];
                    if (o[k] == 'r') p.r = b; else if (o[k] == 'g') p.g = b; else if (o[k] == 'b') p.b = b; else p.a = b;
                }
                _pixels[i] = p;
            }
        }

        static byte Channel(Color32 p, char c) => c == 'r' ? p.r : c == 'g' ? p.g : c == 'b' ? p.b : p.a;

        byte[] TopDownRgba()
        {
            var data = new byte[_pixels.Length * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var p = _pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    (data[i], data[i + 1], data[i + 2], data[i + 3]) = (p.r, p.g, p.b, p.a);
                }
            return data;
        }

        /// <summary>Decodes a PNG or JPG into this texture (resized to the image), as Unity's ImageConversion.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Reinitialize(img.Width, img.Height, format == TextureFormat.RGB24 ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    _pixels[(height - 1 - y) * width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }

        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable) => LoadImage(data);

        byte[] Encode(Action<ImageWriter, Stream> write)
        {
            using var s = new MemoryStream();
            write(new ImageWriter(), s);
            return s.ToArray();
        }

        public byte[] EncodeToPNG() => Encode((w, s) => w.WritePng(TopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));
        public byte[] EncodeToTGA() => Encode((w, s) => w.WriteTga(TopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s));

        public byte[] EncodeToEXR()
        {
            Debug.LogError("EncodeToEXR: the stand-in keeps 8-bit pixels and encodes no EXR.");
            return null;
        }

        public byte[] EncodeToJPG(int quality = 75) => Encode((w, s) => w.WriteJpg(TopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s, quality));
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public RenderTextureFormat format { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new render texture and ReleaseTemporary does nothing, unlike Unity,
        /// which pools temporary textures and reuses them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
        public void MarkRestoreExpected() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) => new Sprite { texture = texture, name = texture ? texture.name : "" };
    }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        [NonSerialized] bool _ownMaterials;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public Bounds localBounds { get; set; }

        public Bounds bounds => transform.ToWorld(GetComponent<MeshFilter>()?.sharedMesh is Mesh m && m ? m.bounds : localBounds);

        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])value.Clone(); _ownMaterials = false; } }
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }

        // The first access makes this renderer's own copies of the shared materials, as in Unity.
        public Material[] materials
        {
            get
            {
                if (!_ownMaterials) { _materials = _materials.Select(m => m ? Instantiate(m) : m).ToArray(); _ownMaterials = true; }
                return (Material[])_materials.Clone();
            }
            set { _materials = (Material[])value.Clone(); _ownMaterials = true; }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public partial class MeshFilter : Component
    {
        Mesh _mesh;
        [NonSerialized] bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; } }

        // The first access makes this filter's own copy of a shared mesh, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (!_own) { _mesh = _mesh ? Instantiate(_mesh) : new Mesh(); _own = true; }
                return _mesh;
            }
            set { _mesh = value; _own = true; }
        }
    }

    public enum LineAlignment { View }
    public enum LineTextureMode { Stretch }

    public partial class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        /// <summary>
        /// SetPositions here replaces the whole array, so positionCount becomes the array's length.
        /// Unity instead copies only up to the current positionCount.
        /// </summary>
        public void SetPositions(Vector3[] positions) => _positions = (Vector3[])positions.Clone();
    }

    // A camera renders nothing; its projection maths (screen and world points, rays) are real.
    public partial class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        /// <summary>
        /// Camera.current is the main camera at any time in this stub, unlike Unity, where it is
        /// the camera now rendering.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public RenderTexture activeTexture => targetTexture;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        /// <summary>
        /// With no target texture, the size comes from Screen, which is fixed at 1920 by 1080 in
        /// this stub.
        /// </summary>
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        public void Render() { }

        // Half the view's size at distance 1 (perspective) or its half size (orthographic).
        Vector2 Half => orthographic ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * aspect, MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2));

        Vector2 Ndc(Vector3 screen) => new Vector2(screen.x / pixelWidth * 2 - 1, screen.y / pixelHeight * 2 - 1);

        public Ray ScreenPointToRay(Vector3 pos)
        {
            var n = Vector2.Scale(Ndc(pos), Half);
            var t = transform;
            return orthographic ? new Ray(t.position + t.rotation * new Vector3(n.x, n.y, nearClipPlane), t.forward)
                : new Ray(t.position + t.rotation * new Vector3(n.x, n.y, 1) * nearClipPlane, t.rotation * new Vector3(n.x, n.y, 1));
        }

        public Vector3 ScreenToWorldPoint(Vector3 pos)
        {
            var n = Vector2.Scale(Ndc(pos), Half);
            float d = orthographic ? 1 : pos.z;
            return transform.position + transform.rotation * new Vector3(n.x * d, n.y * d, pos.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float d = orthographic ? 1 : l.z;
            var h = Half;
            return new Vector3((l.x / d / h.x + 1) / 2 * pixelWidth, (l.y / d / h.y + 1) / 2 * pixelHeight, l.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum TextureDimension { Tex2D, Cube }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Direct3D12 = 18 }
}
