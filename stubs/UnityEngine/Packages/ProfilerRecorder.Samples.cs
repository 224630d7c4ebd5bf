// Stand-in for Unity.Profiling.ProfilerRecorder.UnitType and GetSample: the memory counters are in
// bytes, the script markers in nanoseconds; a marker's sample reads its value and a count of zero,
// since the stand-in records no marker hits.
using System;

namespace Unity.Profiling
{
    public partial struct ProfilerRecorder
    {
        public ProfilerMarkerDataUnit UnitType
            => m_Name != null && (m_Name.IndexOf("Memory", StringComparison.OrdinalIgnoreCase) >= 0 || m_Name.IndexOf("GC", StringComparison.Ordinal) >= 0)
                ? ProfilerMarkerDataUnit.Bytes
                : ProfilerMarkerDataUnit.TimeNanoseconds;

        public ProfilerRecorderSample GetSample(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
            return new ProfilerRecorderSample { Value = Read(), Count = 0 };
        }
    }
}
