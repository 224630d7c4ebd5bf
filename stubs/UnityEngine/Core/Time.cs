// Stand-in for UnityEngine.Time: the player loop's clock (each frame lasts 1/60 s of game time; unscaledDeltaTime
// is the real length of the last finished frame's work, as on a 60 Hz vsync'd display never below 1/60 s).
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        public const float FrameDuration = 1f / 60f;

        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_TimeScale = 1f;
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static double s_LevelLoadTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedTime;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static double timeSinceLevelLoadAsDouble => s_Time - s_LevelLoadTime;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : FrameDuration * s_TimeScale;
        public static float unscaledDeltaTime => s_FrameCount > 1
            ? Mathf.Max(FrameDuration, (float)(Unity.Profiling.ProfilerFrameSamples.LastFrameMilliseconds / 1000d)) : FrameDuration;
        public static float smoothDeltaTime => FrameDuration * s_TimeScale;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        public static int frameCount => s_FrameCount;
        public static int renderedFrameCount => s_FrameCount;
        public static bool inFixedTimeStep => s_InFixedStep;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate { get; set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        // Real time since the process started (not the frame clock). The player runs its frames without
        // waiting for the display, so real time skips ahead where a frame took less than its 1/60 s: as in
        // Unity, real time passes at least as fast as the frames.
        static double s_RealSkipped;
        static double s_LastFrameReal = -1d;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds + s_RealSkipped;

        internal static void KeepRealTimeWithFrames()
        {
            double now = realtimeSinceStartupAsDouble;
            if (s_LastFrameReal >= 0d && now < s_LastFrameReal + FrameDuration)
            {
                s_RealSkipped += s_LastFrameReal + FrameDuration - now;
                now = s_LastFrameReal + FrameDuration;
            }
            s_LastFrameReal = now;
        }

        internal static void Reset()
        {
            s_TimeScale = 1f;
            s_Time = s_UnscaledTime = s_FixedTime = s_LevelLoadTime = 0d;
            s_FrameCount = 0;
            s_InFixedStep = false;
            fixedDeltaTime = 0.02f;
        }
    }
}
