// Stand-in for the Unity engine (UnityEngine, Unity.Collections): members the model importers and texture loaders
// call around their libraries. Animation keeps its clips and plays nothing; NativeArray wraps a managed array.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class AnimationClip : Object { }

    public partial class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();
        public AnimationClip clip { get; set; }
        public void AddClip(AnimationClip clip, string newName) => _clips[newName] = clip;
        public bool Play() => clip != null;
    }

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

namespace UnityEngine.Assertions
{
    public static partial class Assert { }
}

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }

    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] Array;
        public NativeArray(T[] array, Allocator allocator) { Array = (T[])array.Clone(); }
        public void Dispose() => Array = null;
    }
}
