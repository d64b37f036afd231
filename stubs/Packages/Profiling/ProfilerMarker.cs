// Stand-in for the profiler's Unity.Profiling.ProfilerMarker: names a span of code for the profiler (none runs here).
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        public readonly struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }

        public ProfilerMarker(string name) { }

        public AutoScope Auto() => default;
    }
}
