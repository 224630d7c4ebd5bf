// Stand-in for UnityEngine.Profiling.Profiler (no profiler is attached; memory figures are the process's).
using System;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool supported => false;
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; } = "";
        public static int maxUsedMemory { get; set; }

        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static bool GetAreaEnabled(ProfilerArea area) => false;
        public static void SetAreaEnabled(ProfilerArea area, bool enabled) { }
        /// <summary>
        /// Counts only the managed GC heap, without forcing a collection, whereas Unity reports
        /// memory held by its native allocators, so figures here are not comparable.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0, GC.GetGCMemoryInfo().HeapSizeBytes - GC.GetTotalMemory(false));
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
