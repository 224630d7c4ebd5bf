/*
 * Runs a fixed-size array of moving effect records, each a plain struct holding an integer
 * position, velocity, countdown and random state. The constructor fills every slot through Spawn,
 * advancing one shared linear congruential generator per index. Tick moves every slot and respawns
 * any slot whose countdown reaches zero, using a generator value mixed from that slot's state, the
 * tick and its index. ComputeChecksum folds every field of every slot, in index order, into one
 * 64-bit hash, so two instances fed the same count, seed and tick sequence can be compared by
 * value.
 */
namespace IxdeZa.Core.Simulation
{
    public sealed class DataOnlyAbilityEffectScheduler
    {
        /// <summary>
        /// EffectState has eight four-byte fields, which gives 32 bytes per slot;
        /// EstimatedStateBytes multiplies by this value, so keep it in step if fields change.
        /// </summary>
        private const int StateBytes = 32;
        private readonly EffectState[] _states;

        public DataOnlyAbilityEffectScheduler(int count, uint seed)
        {
            if (count <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(count));
            }

            _states = new EffectState[count];
            // A zero seed is mapped to 1, so seeds 0 and 1 produce identical states.
            var random = seed == 0 ? 1u : seed;
            for (var index = 0; index < count; index++)
            {
                random = Next(random);
                _states[index] = Spawn(index, 0, random);
            }
        }

        public int Count => _states.Length;

        public long EstimatedStateBytes => (long)_states.Length * StateBytes;

        public int Tick(uint tick)
        {
            for (var index = 0; index < _states.Length; index++)
            {
                // EffectState is a struct, so this is a copy; only the write-back at the end of
                // the loop stores the update.
                var state = _states[index];
                state.PositionX += state.VelocityX;
                state.PositionY += state.VelocityY;
                state.PositionZ += state.VelocityZ;
                state.RemainingTicks--;

                // Spawn always sets RemainingTicks to at least 8, so the decrement never runs from
                // zero and wraps.
                if (state.RemainingTicks == 0)
                {
                    state.Random = Next(state.Random ^ tick ^ (uint)index);
                    // The respawned state starts at Spawn's positions for this tick, so the
                    // movement just applied to the old slot is dropped.
                    state = Spawn(index, tick, state.Random);
                }

                _states[index] = state;
            }

            return _states.Length;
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
                checksum = Mix(checksum, unchecked((uint)state.PositionY), prime);
                checksum = Mix(checksum, unchecked((uint)state.PositionZ), prime);
                checksum = Mix(checksum, unchecked((uint)state.VelocityX), prime);
                checksum = Mix(checksum, unchecked((uint)state.VelocityY), prime);
                checksum = Mix(checksum, unchecked((uint)state.VelocityZ), prime);
                checksum = Mix(checksum, state.RemainingTicks, prime);
                checksum = Mix(checksum, state.Random, prime);
            }

            return checksum;
        }

        private static EffectState Spawn(int index, uint tick, uint random)
        {
            // Example with random = 13: the low three bits are 5, giving vx = 2; bits 3-4 are 1,
            // giving vy = 2; bits 5-7 are 0, giving vz = -3; and RemainingTicks = 8 + 13 = 21. vx
            // and vz lie in -3..4, with 0 turned into 1, vy lies in 1..4, and RemainingTicks lies
            // in 8..64.
            var vx = NonZeroVelocity(unchecked((int)(random & 7u)) - 3);
            var vy = unchecked((int)((random >> 3) & 3u)) + 1;
            var vz = NonZeroVelocity(unchecked((int)((random >> 5) & 7u)) - 3);
            return new EffectState
            {
                PositionX = unchecked(index * 17 + (int)tick),
                PositionY = index & 15,
                PositionZ = unchecked(index * -11 - (int)tick),
                VelocityX = vx,
                VelocityY = vy,
                VelocityZ = vz,
                RemainingTicks = 8 + random % 57,
                Random = random
            };
        }

        private static int NonZeroVelocity(int value) =>
            value == 0 ? 1 : value;

        private static uint Next(uint value) => unchecked(value * 1664525u + 1013904223u);

        /// <summary>
        /// Feeds the value's four bytes, lowest first, through the FNV-1a step: XOR the byte in,
        /// then multiply by the prime, wrapping at 64 bits.
        /// </summary>
        private static ulong Mix(ulong checksum, uint value, ulong prime)
        {
            checksum = unchecked((checksum ^ (byte)value) * prime);
            checksum = unchecked((checksum ^ (byte)(value >> 8)) * prime);
            checksum = unchecked((checksum ^ (byte)(value >> 16)) * prime);
            return unchecked((checksum ^ (byte)(value >> 24)) * prime);
        }

        private struct EffectState
        {
            public int PositionX;
            public int PositionY;
            public int PositionZ;
            public int VelocityX;
            public int VelocityY;
            public int VelocityZ;
            public uint RemainingTicks;
            public uint Random;
        }
    }
}
