// Stand-in for UnityEngine.FrameTimingManager: the CPU time of the player loop's last finished frame
// (the real elapsed time of its work, ProfilerFrameSamples), taken when CaptureFrameTimings is
// called. Nothing is drawn, so there is no GPU time (0, as on a platform without that counter).
namespace UnityEngine
{
    public static class FrameTimingManager
    {
        static double s_Captured = -1d;

        public static void CaptureFrameTimings() => s_Captured = Unity.Profiling.ProfilerFrameSamples.LastFrameMilliseconds;

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (s_Captured < 0d || numFrames == 0 || timings == null || timings.Length == 0) return 0;
            timings[0] = new FrameTiming { cpuFrameTime = s_Captured, cpuMainThreadFrameTime = s_Captured, gpuFrameTime = 0d };
            return 1;
        }
    }
}
