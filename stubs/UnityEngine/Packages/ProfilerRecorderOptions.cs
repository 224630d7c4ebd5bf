// Stand-in for Unity.Profiling.ProfilerRecorderOptions: how a ProfilerRecorder records (ignored
// here); the members the project names.
using System;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        WrapAroundWhenCapacityReached = 1,
        SumAllSamplesInFrame = 2,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame
    }
}
