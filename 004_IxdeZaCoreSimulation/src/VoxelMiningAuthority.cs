/*
 * Keeps a per-voxel record of how much mining damage has built up, so repeated tool hits can wear
 * a block down over time. Callers use TryPreview to compute the damage total after one more hit
 * without storing it, then call RecordHit to store that total, and Remove to drop a record. Each
 * stored record expires a fixed recovery time after its last hit. The number of records is capped,
 * and expired records are cleared only when a new address needs room at the cap.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>Authority-local bounded mining-progress memory.</summary>
    public sealed class VoxelMiningAuthority
    {
        /// <summary>
        /// Returns the base durability of a voxel content. TryPreview multiplies it by the
        /// durability scale.
        /// </summary>
        private readonly Func<ContentHandle, int> _durability;
        /// <summary>
        /// Returns the damage a tool (first argument) deals to a voxel content (second argument)
        /// per hit. Values of zero or less make TryPreview fail.
        /// </summary>
        private readonly Func<ContentHandle, ContentHandle, int> _damage;
        private readonly Func<double> _clock;
        private readonly int _capacity;
        private readonly double _recoverySeconds;
        /// <summary>
        /// One entry per mined address. RecordHit overwrites it, and it is removed by Remove or by
        /// the expiry sweep in TryPreview.
        /// </summary>
        private readonly Dictionary<VoxelAddress, Entry> _damageByVoxel =
            new Dictionary<VoxelAddress, Entry>();
        /// <summary>
        /// Reusable scratch list for the sweep, because a dictionary cannot have entries removed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<VoxelAddress> _expired = new List<VoxelAddress>();
        public VoxelMiningAuthority(Func<ContentHandle, int> durability,
            Func<ContentHandle, ContentHandle, int> damage, Func<double> clock,
            double interval = 0.40d, double handRange = 5d, double recoverySeconds = 10d,
            int capacity = 4096)
        {
            _durability = durability ?? throw new ArgumentNullException("durability");
            _damage = damage ?? throw new ArgumentNullException("damage");
            _clock = clock ?? throw new ArgumentNullException("clock");
            // Each double must be finite and strictly positive, and the capacity must be at least
            // one. Any failure throws the same exception.
            if (!VoxelToolUseDefinition.Finite(interval) || interval <= 0.0d ||
                !VoxelToolUseDefinition.Finite(handRange) || handRange <= 0.0d ||
                !VoxelToolUseDefinition.Finite(recoverySeconds) || recoverySeconds <= 0.0d ||
                capacity < 1)
            {
                throw new ArgumentOutOfRangeException("interval");
            }
            Interval = interval;
            HandRange = handRange;
            _recoverySeconds = recoverySeconds;
            _capacity = capacity;
        }
        public double Interval { get; }
        public double HandRange { get; }
        public int TrackedCount { get { return _damageByVoxel.Count; } }
        /// <summary>
        /// Works out the damage total after one more hit but never stores it. Earlier damage counts
        /// only if the stored entry has the same content and revision and has not yet expired. A
        /// changed block or an expired entry therefore restarts from zero. The result is clamped to
        /// the scaled durability, so a caller can compare accumulated with durability to see
        /// whether the block breaks.
        /// </summary>
        public bool TryPreview(VoxelAddress address, ContentHandle voxel, uint revision,
            ContentHandle tool, out int accumulated, out int durability, out string error,
            int durabilityScale = 1)
        {
            accumulated = 0; error = string.Empty;
            // Scales below 1 are treated as 1. This output is set before validation, so it is
            // filled even when the method returns false.
            durability = _durability(voxel) * Math.Max(1, durabilityScale);
            double now = _clock();
            int hit = _damage(tool, voxel);
            if (!VoxelToolUseDefinition.Finite(now) || now < 0.0d || durability <= 0 || hit <= 0)
            {
                error = "Mining policy or clock is invalid.";
                return false;
            }
            Entry current;
            if (_damageByVoxel.TryGetValue(address, out current) && current.Voxel == voxel &&
                current.Revision == revision && now < current.Until)
            {
                accumulated = current.Damage;
            }
            // The capacity gate applies only to addresses that are not tracked yet. It sweeps
            // expired entries first and fails only if the map is still full, so existing entries
            // can always keep accumulating.
            if (!_damageByVoxel.ContainsKey(address) && _damageByVoxel.Count >= _capacity)
            {
                _expired.Clear();
                foreach (var entry in _damageByVoxel)
                {
                    if (now >= entry.Value.Until) _expired.Add(entry.Key);
                }
                foreach (VoxelAddress expired in _expired) _damageByVoxel.Remove(expired);
                if (_damageByVoxel.Count >= _capacity)
                {
                    error = "Mining capacity reached.";
                    return false;
                }
            }
            // The sum is taken in long so it cannot overflow. Example: durability 10 × scale 2 =
            // 20, stored 14, hit 7 gives 21, which is clamped to 20.
            long next = (long)accumulated + hit;
            accumulated = next > durability ? durability : (int)next;
            return true;
        }
        /// <summary>
        /// Stores the total unchecked and resets the expiry to now plus the recovery time. It does
        /// not check capacity; that gate lives in TryPreview.
        /// </summary>
        public void RecordHit(VoxelAddress address, ContentHandle voxel, uint revision, int accumulated)
        {
            _damageByVoxel[address] = new Entry(voxel, revision, accumulated,
                _clock() + _recoverySeconds);
        }
        public void Remove(VoxelAddress address) { _damageByVoxel.Remove(address); }
        private readonly struct Entry
        {
            public readonly ContentHandle Voxel; public readonly uint Revision;
            public readonly int Damage; public readonly double Until;
            public Entry(ContentHandle voxel, uint revision, int damage, double until)
            {
                Voxel = voxel; Revision = revision; Damage = damage; Until = until;
            }
        }
    }
}
