// Stand-in for Unity Collections (Unity.Collections): NativeArray<T> holds a managed array; AR Foundation's CPU image
// conversion hands its result over in one. The allocator is only named.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { None, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] _items;

        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }
        public void Dispose() => _items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
