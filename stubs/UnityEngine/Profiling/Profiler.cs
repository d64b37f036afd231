// Stand-in for UnityEngine.Profiling.Profiler: memory figures of this process.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalReservedMemoryLong() => System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;

        public static long GetMonoHeapSizeLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}
