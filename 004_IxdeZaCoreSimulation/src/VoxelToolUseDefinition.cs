/*
 * Holds a validated tool definition: a valid item, a positive finite range and default cooldown,
 * and optional positive per-voxel cooldown overrides, with CooldownFor choosing the override for a
 * voxel or otherwise the default.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

public readonly struct VoxelToolUseDefinition
{
    private readonly IReadOnlyDictionary<ContentHandle, double> _voxelCooldowns;

    public VoxelToolUseDefinition(ContentHandle item, double range, double cooldownSeconds,
        IEnumerable<KeyValuePair<ContentHandle, double>>? voxelCooldowns = null)
    {
        if (!item.IsValid) throw new ArgumentException("Tool item must be valid.", nameof(item));
        // The square of the range must be finite as well; for example, 1e200 is rejected because
        // squaring it gives infinity.
        if (!Finite(range) || !Finite(range * range) || range <= 0) throw new ArgumentOutOfRangeException(nameof(range));
        if (!Finite(cooldownSeconds) || cooldownSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(cooldownSeconds));
        var cooldowns = new Dictionary<ContentHandle, double>();
        if (voxelCooldowns is not null)
        {
            foreach (var pair in voxelCooldowns)
            {
                if (!pair.Key.IsValid) throw new ArgumentException("Voxel handle must be valid.", nameof(voxelCooldowns));
                if (!Finite(pair.Value) || pair.Value <= 0)
                    throw new ArgumentOutOfRangeException(nameof(voxelCooldowns));
                // Dictionary.Add throws on a duplicate voxel handle, so each voxel can have at
                // most one override.
                cooldowns.Add(pair.Key, pair.Value);
            }
        }
        _voxelCooldowns = cooldowns;
        Item = item;
        Range = range;
        CooldownSeconds = cooldownSeconds;
    }

    public ContentHandle Item { get; }
    public double Range { get; }
    public double CooldownSeconds { get; }
    internal IEnumerable<KeyValuePair<ContentHandle, double>> VoxelCooldowns => _voxelCooldowns;
    /// <summary>
    /// A default-constructed struct has a null dictionary, so the null check makes it fall back to
    /// CooldownSeconds, which is 0 in that case.
    /// </summary>
    internal double CooldownFor(ContentHandle voxel) => _voxelCooldowns is not null &&
        _voxelCooldowns.TryGetValue(voxel, out var selected) ? selected : CooldownSeconds;
    internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
