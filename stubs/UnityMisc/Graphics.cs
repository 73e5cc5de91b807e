// Stand-in for Unity's drawing and render settings (UnityEngine: Graphics, GL, Gizmos, QualitySettings,
// RenderSettings, DynamicGI, LightmapSettings, light probes, MaterialPropertyBlock): nothing is drawn; settings keep
// their values, Graphics.CopyTexture copies the pixels of one readable Texture2D into another, and Graphics.Blit of a
// Texture2D into a render texture of its size keeps its pixels there for Texture2D.ReadPixels.

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>
        /// Nothing is drawn, whereas Unity queues the mesh for rendering; the other draw, GL and
        /// Gizmos calls here likewise draw nothing.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity renders any source into dest and scales it to fit. This stub copies pixels
            // only from a Texture2D that is exactly dest's size, and otherwise does nothing.
            if (source is Texture2D s && dest != null && s.width == dest.width && s.height == dest.height) dest.Pixels = s.GetPixels32();
        }
        public static void CopyTexture(Texture src, Texture dst) => CopyTexture(src, 0, 0, dst, 0, 0);

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // The element and mip indices are ignored, and textures of another type or size copy
            // nothing, where Unity copies the chosen slice and level.
            if (src is Texture2D s && dst is Texture2D d && s.width == d.width && s.height == d.height) d.CopyPixels(s);
        }
    }

    public partial class Texture2D
    {
        internal void CopyPixels(Texture2D from) => _pixels = from.GetPixels32();

        // ReadPixels: the source rectangle of the active render texture, to destX, destY (rows bottom first).
        internal void ReadActive(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from?.Pixels == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height) _pixels[dy * width + dx] = from.Pixels[sy * from.width + sx];
                }
        }
    }

    public static partial class GL
    {
        public const int QUADS = 7;
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadIdentity() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public static partial class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public partial class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    public enum LightmapsMode { NonDirectional, CombinedDirectional }

    public partial class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static partial class LightmapSettings
    {
        /// <summary>
        /// Read-only here, unlike Unity, where lightmaps can be assigned.
        /// </summary>
        public static LightmapData[] lightmaps { get; } = new LightmapData[0];
        public static LightmapsMode lightmapsMode { get; set; } = LightmapsMode.NonDirectional;
        public static LightmapsMode lightmapsModeLegacy => lightmapsMode;
        public static LightProbes lightProbes { get; }
    }

    public sealed partial class LightProbes : Object
    {
        public Rendering.SphericalHarmonicsL2[] bakedProbes { get; set; }
        public Vector3[] positions { get; }
        public int count => positions?.Length ?? 0;
        public static void Tetrahedralize() { }
    }

    public sealed partial class LightProbeGroup : Behaviour
    {
        public Vector3[] probePositions { get; } = new Vector3[0];
    }

    public partial class Camera
    {
        /// <summary>
        /// Returns true without rendering anything, where Unity renders the six faces into the
        /// cubemap.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap) => true;
    }

    public partial class RenderTexture
    {
        internal Color32[] Pixels;
        public void ConvertToEquirect(RenderTexture equirect) { }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Nine coefficients for each of red, green and blue, as [rgb, coefficient].</summary>
    public unsafe partial struct SphericalHarmonicsL2
    {
        fixed float _c[27];

        public float this[int rgb, int coefficient]
        {
            get => _c[rgb * 9 + coefficient];
            set => _c[rgb * 9 + coefficient] = value;
        }

        public void Clear() { for (int i = 0; i < 27; i++) _c[i] = 0; }
    }
}
