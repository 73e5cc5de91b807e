// Stand-in for Unity's profiler markers (Unity.Profiling): a marker's scope measures nothing.
using System;

namespace Unity.Profiling
{
    public partial struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public AutoScope Auto() => default;

        public partial struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
