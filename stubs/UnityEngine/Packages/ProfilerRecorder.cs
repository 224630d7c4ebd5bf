// Stand-in for Unity.Profiling.ProfilerRecorder: reads a counter. The memory counters report this
// process's managed memory ("GC Allocated In Frame": the bytes allocated in the last finished
// frame); the others read the last finished frame's summed time of the ProfilerMarker of that name.
using System;

namespace Unity.Profiling
{
    public partial struct ProfilerRecorder : IDisposable
    {
        string m_Name;
        bool m_Valid;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1)
            => new ProfilerRecorder { m_Name = statName, m_Valid = true };

        public bool Valid => m_Valid;
        public bool IsRunning => m_Valid;
        public int Count => m_Valid ? 1 : 0;
        public int Capacity => 1;

        long Read()
        {
            if (!m_Valid || m_Name == null) return 0;
            if (m_Name.EndsWith("In Frame", StringComparison.Ordinal)) return ProfilerFrameSamples.LastFrameAllocatedBytes;
            if (m_Name.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0) return GC.GetTotalMemory(false);
            if (m_Name.IndexOf("GC", StringComparison.Ordinal) >= 0) return GC.GetTotalMemory(false);
            ProfilerFrameSamples.Read(m_Name, out long nanoseconds, out _);
            return nanoseconds;
        }

        public long LastValue => Read();
        public double LastValueAsDouble => Read();
        public long CurrentValue => Read();
        public double CurrentValueAsDouble => Read();

        public void Start() => m_Valid = true;
        public void Stop() { }
        public void Reset() { }
        public void Dispose() => m_Valid = false;
    }
}
