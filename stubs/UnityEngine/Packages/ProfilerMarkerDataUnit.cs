// Stand-in for Unity.Profiling.ProfilerMarkerDataUnit: the unit a profiler counter's values are in.
namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined,
        TimeNanoseconds,
        Bytes,
        Count,
        Percent,
        FrequencyHz
    }
}
