// Part of the stand-in for Unity's profiler (not a Unity type): what the player loop measured in its
// last finished frame, as Unity's frame timings and profiler recorders report it. Each frame sums
// the real elapsed time and the hits of every ProfilerMarker scope, counts the managed bytes the
// main thread allocates and times the frame's own work; when the next frame begins, those become
// the last finished frame's values.
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.Profiling
{
    static class ProfilerFrameSamples
    {
        struct Sum { public long Ticks; public long Hits; }

        static readonly object s_Gate = new object();
        static Dictionary<string, Sum> s_Current = new Dictionary<string, Sum>();
        static Dictionary<string, Sum> s_Last = new Dictionary<string, Sum>();
        static long s_FrameStart, s_AllocatedAtStart;
        static bool s_Running;

        /// <summary>Real duration of the last finished frame's work, in milliseconds (-1: none yet).</summary>
        internal static double LastFrameMilliseconds { get; private set; } = -1d;

        /// <summary>Managed bytes the main thread allocated in the last finished frame.</summary>
        internal static long LastFrameAllocatedBytes { get; private set; }

        /// <summary>Closes the previous frame (its marker sums and allocations) and starts timing this one.</summary>
        internal static void BeginFrame()
        {
            long allocated = System.GC.GetAllocatedBytesForCurrentThread();
            lock (s_Gate)
            {
                if (s_Running) LastFrameAllocatedBytes = allocated - s_AllocatedAtStart;
                s_Last = s_Current;
                s_Current = new Dictionary<string, Sum>();
            }
            s_AllocatedAtStart = allocated;
            s_FrameStart = Stopwatch.GetTimestamp();
            s_Running = true;
        }

        /// <summary>The frame's own work is done (before the player waits for the next one).</summary>
        internal static void EndFrame() => LastFrameMilliseconds = (Stopwatch.GetTimestamp() - s_FrameStart) * 1000d / Stopwatch.Frequency;

        /// <summary>Adds one finished marker scope to this frame.</summary>
        internal static void Add(string name, long startTimestamp)
        {
            if (name == null) return;
            long ticks = Stopwatch.GetTimestamp() - startTimestamp;
            lock (s_Gate)
            {
                s_Current.TryGetValue(name, out Sum sum);
                sum.Ticks += ticks;
                sum.Hits++;
                s_Current[name] = sum;
            }
        }

        /// <summary>The marker's summed time (nanoseconds) and hits in the last finished frame.</summary>
        internal static void Read(string name, out long nanoseconds, out long hits)
        {
            lock (s_Gate)
            {
                s_Last.TryGetValue(name ?? "", out Sum sum);
                nanoseconds = (long)(sum.Ticks * (1e9 / Stopwatch.Frequency));
                hits = sum.Hits;
            }
        }
    }
}
