// Stand-in for FishNet.Managing.Timing.TimeManager: the network tick, counted at TickRate ticks a
// second of the engine's unscaled time since the NetworkManager was made.
using UnityEngine;

namespace FishNet.Managing.Timing
{
    public sealed partial class TimeManager
    {
        private readonly double _startTime = Time.unscaledTimeAsDouble;

        public ushort TickRate { get; } = 30;

        public uint LocalTick => (uint)((Time.unscaledTimeAsDouble - _startTime) * TickRate);

        public uint Tick => LocalTick;
    }
}
