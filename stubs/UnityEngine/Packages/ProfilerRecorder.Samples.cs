// Stand-in for Unity.Profiling.ProfilerRecorder.UnitType and GetSample: the memory counters are in
// bytes, the script markers in nanoseconds; a marker's sample reads its value and its hits in the
// last finished frame.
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
            ProfilerFrameSamples.Read(m_Name, out _, out long hits);
            return new ProfilerRecorderSample { Value = Read(), Count = UnitType == ProfilerMarkerDataUnit.Bytes ? 0 : hits };
        }
    }
}
