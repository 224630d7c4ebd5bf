// Stand-in for Unity.Profiling.ProfilerMarker (a named profiler sample; nothing is recorded).
using System;

namespace Unity.Profiling
{
    public partial struct ProfilerMarker
    {
        public ProfilerMarker(string name) { Name = name; }
        public ProfilerMarker(ProfilerCategory category, string name) { Name = name; }

        public string Name { get; }

        public void Begin() { }
        public void Begin(UnityEngine.Object contextUnityObject) { }
        public void End() { }
        public AutoScope Auto() => new AutoScope();

        public partial struct AutoScope : IDisposable
        {
            public void Dispose() { }
        }
    }
}
