// Stand-in for Unity.Profiling.ProfilerMarker (a named profiler sample): each Begin/End pair or Auto
// scope adds its real elapsed time and one hit to the frame's sums (ProfilerFrameSamples), which a
// ProfilerRecorder of the same name reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.Profiling
{
    public partial struct ProfilerMarker
    {
        // Open Begin calls of each marker on this thread, innermost last.
        [ThreadStatic] static Dictionary<string, Stack<long>> s_Open;

        public ProfilerMarker(string name) { Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { Name = name; }

        public string Name { get; }

        public void Begin()
        {
            if (Name == null) return;
            if (s_Open == null) s_Open = new Dictionary<string, Stack<long>>();
            if (!s_Open.TryGetValue(Name, out Stack<long> open)) s_Open[Name] = open = new Stack<long>();
            open.Push(Stopwatch.GetTimestamp());
        }

        public void Begin(UnityEngine.Object contextUnityObject) => Begin();

        public void End()
        {
            if (Name != null && s_Open != null && s_Open.TryGetValue(Name, out Stack<long> open) && open.Count > 0)
                ProfilerFrameSamples.Add(Name, open.Pop());
        }

        public AutoScope Auto() => new AutoScope(Name);

        public partial struct AutoScope : IDisposable
        {
            readonly string m_Name;
            readonly long m_Start;

            internal AutoScope(string name) { m_Name = name; m_Start = Stopwatch.GetTimestamp(); }

            public void Dispose() => ProfilerFrameSamples.Add(m_Name, m_Start);
        }
    }
}
