// Stand-in for UnityEngine.FrameTiming: the CPU and GPU times of one frame, in milliseconds.
namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double gpuFrameTime;
    }
}
