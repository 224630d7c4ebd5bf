// Stand-in for UnityEngine.FrameTimingManager. The stand-in player keeps no frame timing
// statistics, as on a platform without them: capturing does nothing and no timings are returned.
namespace UnityEngine
{
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
