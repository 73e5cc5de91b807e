// Stand-in for Unity's native containers (Unity.Collections): NativeArray<T> is backed by a managed array;
// the allocator is only named. Texture2D takes and gives its raw data as NativeArray too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { None, Persistent }

    public partial struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] _array;
        public NativeArray(T[] array, Allocator allocator) { _array = (T[])array.Clone(); }
        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array._array, allocator) { }
        public void CopyTo(T[] array) => _array.CopyTo(array, 0);
        public T[] ToArray() => (T[])_array.Clone();
        public void Dispose() => _array = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine
{
    public partial class Texture2D
    {
        public void LoadRawTextureData(NativeArray<byte> data) => LoadRawTextureData(data.ToArray());
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray(), Allocator.None);
    }
}
