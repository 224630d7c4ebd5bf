/*
 * Decides whether an actor may use the held item on a voxel now, and remembers per actor when the
 * next use may happen. TryValidate checks the clock, the cooldown and the hand or tool range, then
 * computes the next ready time without storing it. The caller records that time afterwards through
 * RecordAccepted or RecordAcceptedAfterPublication, so a validation that is never recorded sets no
 * cooldown.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Revalidates current hand equipment and range against a prepared voxel intent without changing backend state.
/// </summary>
public sealed class VoxelToolUseAuthority
{
    private readonly FrozenItemBlockCatalog _blocks;
    /// <summary>
    /// Keyed by item; a duplicate item makes Dictionary.Add in the constructor throw.
    /// </summary>
    private readonly Dictionary<ContentHandle, VoxelToolUseDefinition> _tools =
        new Dictionary<ContentHandle, VoxelToolUseDefinition>();
    private readonly Dictionary<EntityId, double> _readyAt = new Dictionary<EntityId, double>();
    /// <summary>
    /// Null means the distance cannot be measured, which TryValidate treats as out of range.
    /// </summary>
    private readonly Func<EntityId, VoxelAddress, double?> _distanceSquared;
    private readonly Func<double> _clock;

    public VoxelToolUseAuthority(
        FrozenItemBlockCatalog blocks,
        IEnumerable<VoxelToolUseDefinition> tools,
        Func<EntityId, VoxelAddress, double?> distanceSquared,
        Func<double> clock)
    {
        _blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
        _distanceSquared = distanceSquared ?? throw new ArgumentNullException(nameof(distanceSquared));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        if (tools == null)
        {
            throw new ArgumentNullException(nameof(tools));
        }
        foreach (VoxelToolUseDefinition tool in tools)
        {
            VoxelToolUseDefinition captured = new VoxelToolUseDefinition(
                tool.Item, tool.Range, tool.CooldownSeconds, tool.VoxelCooldowns);
            ItemBlockBinding ignored;
            // TryValidate treats a held block item as an empty hand, so a block item registered as
            // a tool would never reach its definition.
            if (_blocks.TryGetByItem(tool.Item, out ignored))
            {
                throw new ArgumentException("A tool cannot also be a block item.", nameof(tools));
            }
            _tools.Add(tool.Item, captured);
        }
    }

    internal bool TryValidate(
        EntityId actor,
        ItemStack selected,
        VoxelAddress address,
        ContentHandle targetVoxel,
        out double nextReadyAt,
        out string error,
        double miningInterval = 0,
        double handRange = 0)
    {
        nextReadyAt = 0;
        error = string.Empty;
        double now = _clock();
        if (!VoxelToolUseDefinition.Finite(now) || now < 0)
        {
            error = "Authoritative use clock is unavailable.";
            return false;
        }
        double ready;
        if (_readyAt.TryGetValue(actor, out ready) && now < ready)
        {
            error = "Voxel tool use is cooling down.";
            return false;
        }
        ItemBlockBinding placeholder;
        bool unarmedResult = selected.IsEmpty || _blocks.TryGetByItem(selected.Item, out placeholder);
        // Unarmed use with no mining interval passes at once, skipping the range check and leaving
        // nextReadyAt at 0.
        if (unarmedResult && miningInterval <= 0)
        {
            return true;
        }
        VoxelToolUseDefinition descriptor;
        bool hasDescriptor = _tools.TryGetValue(selected.Item, out descriptor);
        // A non-block item with no tool definition is refused unless a mining interval is given;
        // with one, it is judged like a bare hand.
        if (!unarmedResult && !hasDescriptor)
        {
            if (miningInterval <= 0)
            {
                error = "Selected item does not support voxel harvesting.";
                return false;
            }
            unarmedResult = true;
        }
        double? distanceSquared = _distanceSquared(actor, address);
        // Squared distance is compared with the squared range: handRange 4 lets 16 pass and 16.01
        // fail. A null, NaN or negative distance also fails, and with the default handRange of 0
        // only a distance of 0 passes.
        if (!distanceSquared.HasValue || !VoxelToolUseDefinition.Finite(distanceSquared.Value)
            || distanceSquared.Value < 0
            || distanceSquared.Value > (unarmedResult ? handRange * handRange
                : descriptor.Range * descriptor.Range))
        {
            error = "Voxel tool target is unavailable or out of range.";
            return false;
        }
        // Without a positive mining interval, this point is reached only after a tool descriptor
        // was found. For example, now 10 and a voxel cooldown of 0.5 give 10.5.
        nextReadyAt = now + (miningInterval > 0 ? miningInterval : descriptor.CooldownFor(targetVoxel));
        if (!VoxelToolUseDefinition.Finite(nextReadyAt))
        {
            error = "Authoritative cooldown overflow.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Non-positive times are ignored, so the 0 from the unarmed path stores nothing; a new time
    /// overwrites the old one.
    /// </summary>
    internal void RecordAccepted(EntityId actor, double nextReadyAt)
    {
        if (nextReadyAt > 0)
        {
            _readyAt[actor] = nextReadyAt;
        }
    }

    /// <summary>
    /// Recomputes the ready time from the clock and the tool's per-voxel cooldown, ignoring any
    /// mining interval. Empty hands and non-tool items record nothing.
    /// </summary>
    internal void RecordAcceptedAfterPublication(
        EntityId actor, ItemStack selected, ContentHandle targetVoxel)
    {
        VoxelToolUseDefinition descriptor;
        if (selected.IsEmpty || !_tools.TryGetValue(selected.Item, out descriptor))
        {
            return;
        }
        double now = _clock();
        double ready = now + descriptor.CooldownFor(targetVoxel);
        if (!VoxelToolUseDefinition.Finite(now) || now < 0 || !VoxelToolUseDefinition.Finite(ready))
        {
            throw new InvalidOperationException(
                "Authoritative use clock is unavailable after publication.");
        }
        RecordAccepted(actor, ready);
    }
}
