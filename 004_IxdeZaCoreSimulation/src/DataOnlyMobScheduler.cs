/*
 * Keeps a fixed array of wandering mob records and updates each one only when its scheduled tick
 * arrives. The constructor draws positions and velocities from a seeded linear congruential
 * generator and staggers the first updates by index across the interval. Tick walks the whole
 * array and skips records that are not yet due. For each due record it steps the generator, nudges
 * and clamps the velocity, moves the record and reschedules it one interval later. ComputeChecksum
 * hashes every field in index order with FNV-1a so that runs can be compared.
 */
namespace IxdeZa.Core.Simulation
{
    public sealed class DataOnlyMobScheduler
    {
        private const int StateBytes = 24;
        private readonly MobState[] _states;
        private readonly uint _updateIntervalTicks;

        public DataOnlyMobScheduler(int count, uint updateIntervalTicks, uint seed)
        {
            if (count <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(count));
            }

            // A zero interval would divide by zero in the NextTick modulo below, and it would stop
            // rescheduling from moving forward.
            if (updateIntervalTicks == 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(updateIntervalTicks));
            }

            _states = new MobState[count];
            _updateIntervalTicks = updateIntervalTicks;
            var random = seed == 0 ? 1u : seed;
            for (var index = 0; index < _states.Length; index++)
            {
                random = Next(random);
                // Each position takes 15 bits (0..32767) from a different bit range of the same
                // value, and each velocity falls in -3..3. NextTick = index % interval, so with an
                // interval of 4, index 6 is first due at tick 2.
                _states[index] = new MobState
                {
                    PositionX = unchecked((int)random & 32767),
                    PositionZ = unchecked((int)((random >> 8) & 32767u)),
                    VelocityX = unchecked((int)(random % 7u)) - 3,
                    VelocityZ = unchecked((int)((random >> 4) % 7u)) - 3,
                    NextTick = (uint)index % updateIntervalTicks,
                    Random = random
                };
            }
        }

        public int Count => _states.Length;

        public long EstimatedStateBytes => (long)_states.Length * StateBytes;

        public int Tick(uint tick)
        {
            var updatedCount = 0;
            for (var index = 0; index < _states.Length; index++)
            {
                var state = _states[index];
                // A record that is behind by several intervals updates once and is rescheduled
                // from the current tick; missed steps are not replayed.
                if (state.NextTick > tick)
                {
                    continue;
                }

                state.Random = Next(state.Random);
                // Each axis changes by -1, 0 or +1 and is then clamped; for example, a velocity of
                // 4 plus a step of +1 gives 5, which ClampVelocity returns as 4.
                state.VelocityX = ClampVelocity(state.VelocityX + unchecked((int)(state.Random % 3u)) - 1);
                state.VelocityZ = ClampVelocity(state.VelocityZ + unchecked((int)((state.Random >> 3) % 3u)) - 1);
                state.PositionX += state.VelocityX;
                state.PositionZ += state.VelocityZ;
                state.NextTick = tick + _updateIntervalTicks;
                _states[index] = state;
                updatedCount++;
            }

            return updatedCount;
        }

        public ulong ComputeChecksum()
        {
            const ulong offset = 14695981039346656037UL;
            const ulong prime = 1099511628211UL;
            var checksum = offset;

            for (var index = 0; index < _states.Length; index++)
            {
                var state = _states[index];
                checksum = Mix(checksum, unchecked((uint)state.PositionX), prime);
                checksum = Mix(checksum, unchecked((uint)state.PositionZ), prime);
                checksum = Mix(checksum, unchecked((uint)state.VelocityX), prime);
                checksum = Mix(checksum, unchecked((uint)state.VelocityZ), prime);
                checksum = Mix(checksum, state.NextTick, prime);
                checksum = Mix(checksum, state.Random, prime);
            }

            return checksum;
        }
        /// <summary>
        /// Keeps velocities within -4..4 inclusive.
        /// </summary>
        private static int ClampVelocity(int value)
        {
            if (value < -4)
            {
                return -4;
            }

            return value > 4 ? 4 : value;
        }
        private static uint Next(uint value) => unchecked(value * 1664525u + 1013904223u);

        private static ulong Mix(ulong checksum, uint value, ulong prime)
        {
            checksum = unchecked((checksum ^ (byte)value) * prime);
            checksum = unchecked((checksum ^ (byte)(value >> 8)) * prime);
            checksum = unchecked((checksum ^ (byte)(value >> 16)) * prime);
            return unchecked((checksum ^ (byte)(value >> 24)) * prime);
        }

        private struct MobState
        {
            public int PositionX;
            public int PositionZ;
            public int VelocityX;
            public int VelocityZ;
            public uint NextTick;
            public uint Random;
        }
    }
}
