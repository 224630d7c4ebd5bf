// Stand-in for Unity.Profiling.ProfilerRecorderSample: one recorded value of a counter and how many
// times its marker was hit in that frame.
namespace Unity.Profiling
{
    public struct ProfilerRecorderSample
    {
        public long Value { get; internal set; }
        public long Count { get; internal set; }
    }
}
