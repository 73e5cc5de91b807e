// Stand-in for the Unity engine (UnityEngine): members the model importers and texture loaders call around
// their libraries.

namespace UnityEngine
{
    public partial class ShaderVariantCollection : Object
    {
        public int variantCount { get; set; }
    }

    public partial class Texture2D
    {
        public Experimental.Rendering.GraphicsFormat graphicsFormat => Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None, R8G8B8A8_UNorm }
}
