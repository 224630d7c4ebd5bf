// Stand-in for Unity.Profiling.ProfilerRecorder: the StartNew form with options that the
// multiplayer soak probe (020) calls; the options change nothing here.
namespace Unity.Profiling
{
    public partial struct ProfilerRecorder
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options)
            => StartNew(category, statName, capacity);
    }
}
