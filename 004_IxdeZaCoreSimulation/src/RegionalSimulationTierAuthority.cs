using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Defines a bounded regional simulation zone governed by spatial player proximity.
/// </summary>
public sealed class SimulationZoneDefinition
{
    public SimulationZoneDefinition(
        ContentKey zoneKey,
        VoxelAddress centerAddress,
        int activeRadiusVoxels = 64,
        int reducedRadiusVoxels = 256)
    {
        if (!zoneKey.IsValid)
        {
            throw new ArgumentException("Zone key must be valid.", nameof(zoneKey));
        }
        if (activeRadiusVoxels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(activeRadiusVoxels));
        }
        // Equal radii leave no Reduced band.
        if (reducedRadiusVoxels < activeRadiusVoxels)
        {
            throw new ArgumentException("Reduced radius must be >= active radius.", nameof(reducedRadiusVoxels));
        }

        ZoneKey = zoneKey;
        CenterAddress = centerAddress;
        ActiveRadiusVoxels = activeRadiusVoxels;
        ReducedRadiusVoxels = reducedRadiusVoxels;
    }

    public ContentKey ZoneKey { get; }
    public VoxelAddress CenterAddress { get; }
    public int ActiveRadiusVoxels { get; }
    public int ReducedRadiusVoxels { get; }
}

/// <summary>
/// Transient mutable runtime state of a registered simulation zone.
/// </summary>
public sealed class SimulationZoneState
{
    public SimulationZoneState(SimulationZoneDefinition definition, SimulationTier currentTier, long lastSimulatedTick)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        CurrentTier = currentTier;
        LastSimulatedTick = lastSimulatedTick;
    }

    public SimulationZoneDefinition Definition { get; }
    public SimulationTier CurrentTier { get; internal set; }
    public long LastSimulatedTick { get; internal set; }
    public long TotalCatchUpTicksApplied { get; internal set; }
}

/// <summary>
/// Regional simulation tier authority dynamically selecting bounded simulation modes
/// based on player proximity. Synchronizes dormant state and resolves bounded
/// forward catch-up on revival.
/// </summary>
public sealed class RegionalSimulationTierAuthority
{
    /// <summary>
    /// Ticks beyond this cap in one catch-up are dropped, not carried over.
    /// </summary>
    public const long MaxCatchUpTicks = 1_200L;
    public const int ReducedIntervalTicks = 10; // Simulate reduced zones every 10th tick

    private readonly Dictionary<ContentKey, SimulationZoneState> _zones = new();

    public IReadOnlyCollection<SimulationZoneState> Zones => _zones.Values;

    /// <summary>
    /// Adds a simulation zone.
    /// </summary>
    public bool RegisterZone(SimulationZoneDefinition definition, long currentTick, SimulationTier initialTier = SimulationTier.Dormant)
    {
        if (definition is null || _zones.ContainsKey(definition.ZoneKey))
        {
            return false;
        }

        _zones[definition.ZoneKey] = new SimulationZoneState(definition, initialTier, currentTick);
        return true;
    }

    /// <summary>
    /// Removes a simulation zone.
    /// </summary>
    public bool UnregisterZone(ContentKey zoneKey)
    {
        return _zones.Remove(zoneKey);
    }

    /// <summary>
    /// Attempts to retrieve current zone state.
    /// </summary>
    public bool TryGetZoneState(ContentKey zoneKey, out SimulationZoneState state)
    {
        return _zones.TryGetValue(zoneKey, out state!);
    }

    /// <summary>
    /// Recalculates all zone tiers based on active player positions.
    /// On transition from Dormant to Active/Reduced, records the capped catch-up window.
    /// </summary>
    public void UpdatePlayerPositions(IEnumerable<VoxelAddress> playerPositions, long currentTick)
    {
        // Null is treated as no players, which makes every zone Dormant.
        var positionsList = playerPositions != null ? new List<VoxelAddress>(playerPositions) : new List<VoxelAddress>();

        foreach (var zone in _zones.Values)
        {
            SimulationTier newTier = SimulationTier.Dormant;

            if (positionsList.Count > 0)
            {
                double minDistance = double.MaxValue;
                foreach (var pos in positionsList)
                {
                    // Only the nearest player counts, and both radii are inclusive.
                    double dist = CalculateVoxelDistance(zone.Definition.CenterAddress, pos);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                    }
                }

                if (minDistance <= zone.Definition.ActiveRadiusVoxels)
                {
                    newTier = SimulationTier.Active;
                }
                else if (minDistance <= zone.Definition.ReducedRadiusVoxels)
                {
                    newTier = SimulationTier.Reduced;
                }
            }

            // On wake-up from dormant state, calculate catch-up window
            if (zone.CurrentTier == SimulationTier.Dormant && newTier != SimulationTier.Dormant)
            {
                // Example: last simulated at 100 and woken at 5000. That leaves 4900 pending; 1200
                // are recorded, LastSimulatedTick becomes 5000, and the other 3700 are dropped.
                long pendingTicks = currentTick - zone.LastSimulatedTick;
                if (pendingTicks > 0)
                {
                    long capped = Math.Min(pendingTicks, MaxCatchUpTicks);
                    zone.TotalCatchUpTicksApplied += capped;
                    zone.LastSimulatedTick = currentTick;
                }
            }

            // Switching between Active and Reduced, or dropping to Dormant, leaves
            // LastSimulatedTick alone, so dormancy is measured from the last simulated tick.
            zone.CurrentTier = newTier;
        }
    }

    /// <summary>
    /// Validates if a zone tick pulse should execute and calculates the number of elapsed
    /// ticks to simulate. Enforces Reduced 10th-frequency scheduling and caps bounded catch-up.
    /// </summary>
    /// <param name="zoneKey">Registered zone key.</param>
    /// <param name="currentTick">Global world tick.</param>
    /// <param name="ticksToSimulate">Number of elapsed ticks to deterministically resolve.</param>
    /// <returns>True if the zone should execute its authoritative logic this tick.</returns>
    public bool ShouldSimulateZone(ContentKey zoneKey, long currentTick, out long ticksToSimulate)
    {
        ticksToSimulate = 0;
        if (!_zones.TryGetValue(zoneKey, out var zone))
        {
            return false;
        }

        switch (zone.CurrentTier)
        {
            case SimulationTier.Active:
                // Runs whenever at least one tick is pending; long gaps are capped the same way as
                // on wake.
                long pendingActive = currentTick - zone.LastSimulatedTick;
                if (pendingActive <= 0)
                {
                    return false;
                }
                ticksToSimulate = Math.Min(pendingActive, MaxCatchUpTicks);
                // Returning true consumes the pending ticks, so later callers in the same tick get
                // false for this zone.
                zone.LastSimulatedTick = currentTick;
                return true;

            case SimulationTier.Reduced:
                // Reduced zones simulate every 10th tick
                long pendingReduced = currentTick - zone.LastSimulatedTick;
                // Example: last run at 40. Tick 49 gives 9 pending and waits; tick 50 runs with
                // 10.
                if (pendingReduced < ReducedIntervalTicks)
                {
                    return false;
                }
                ticksToSimulate = Math.Min(pendingReduced, MaxCatchUpTicks);
                zone.LastSimulatedTick = currentTick;
                return true;

            case SimulationTier.Dormant:
            default:
                return false;
        }
    }

    /// <summary>
    /// Initiates an explicit forced bounded catch-up window for a registered zone.
    /// </summary>
    public long ForceCatchUp(ContentKey zoneKey, long currentTick)
    {
        if (!_zones.TryGetValue(zoneKey, out var zone))
        {
            return 0;
        }

        // Works in any tier, including Dormant.
        long pending = currentTick - zone.LastSimulatedTick;
        if (pending <= 0)
        {
            return 0;
        }

        long capped = Math.Min(pending, MaxCatchUpTicks);
        zone.LastSimulatedTick = currentTick;
        zone.TotalCatchUpTicksApplied += capped;
        return capped;
    }

    /// <summary>
    /// Computes chunk coordinate distance in voxels.
    /// </summary>
    public static double CalculateVoxelDistance(VoxelAddress a, VoxelAddress b)
    {
        // Only chunk coordinates are compared, scaled by 16. The local index is ignored, so two
        // points in one chunk are 0 apart. Example: chunks differing by (1,0,1) are about 22.6
        // apart.
        long dx = (a.Chunk.X - b.Chunk.X) * 16L;
        long dy = (a.Chunk.Y - b.Chunk.Y) * 16L;
        long dz = (a.Chunk.Z - b.Chunk.Z) * 16L;
        return Math.Sqrt((double)(dx * dx + dy * dy + dz * dz));
    }
}
