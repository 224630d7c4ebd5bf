/*
 * Gathers what a regional map view shows. That includes settlements with positions and services,
 * and faction fronts with pressure and route threat. It also holds one escort wagon, one elite
 * boss and landmark discovery counts. Each class here only stores its constructor arguments
 * without checking keys, ranges or nulls. The two sequences become read-only arrays through
 * CopyToArray. Escort and Boss are kept exactly as passed, null included.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI;

public sealed class IxdeZaSettlementUiSnapshot
{
    /// <summary>
    /// Only X and Z coordinates are stored, so a settlement's map point carries no height value.
    /// </summary>
    public IxdeZaSettlementUiSnapshot(ContentKey settlementKey, ContentKey nameKey, SettlementTier tier,
        SettlementServiceKind services, int commodityCount, int population, float positionX, float positionZ)
    {
        SettlementKey = settlementKey; NameKey = nameKey; Tier = tier; Services = services;
        CommodityCount = commodityCount; Population = population; PositionX = positionX; PositionZ = positionZ;
    }
    public ContentKey SettlementKey { get; }
    public ContentKey NameKey { get; }
    public SettlementTier Tier { get; }
    public SettlementServiceKind Services { get; }
    public int CommodityCount { get; }
    public int Population { get; }
    public float PositionX { get; }
    public float PositionZ { get; }
}

public sealed class IxdeZaFactionFrontUiSnapshot
{
    /// <summary>
    /// Pressure is not clamped to MaxPressure, and a MaxPressure of zero is accepted as is.
    /// </summary>
    public IxdeZaFactionFrontUiSnapshot(ContentKey frontKey, ContentKey settlementKey, ContentKey factionKey,
        FrontState state, int pressure, int maxPressure, ushort routeThreatPermille)
    {
        FrontKey = frontKey; SettlementKey = settlementKey; FactionKey = factionKey; State = state;
        Pressure = pressure; MaxPressure = maxPressure; RouteThreatPermille = routeThreatPermille;
    }
    public ContentKey FrontKey { get; }
    public ContentKey SettlementKey { get; }
    public ContentKey FactionKey { get; }
    public FrontState State { get; }
    public int Pressure { get; }
    public int MaxPressure { get; }
    public ushort RouteThreatPermille { get; }
}

public sealed class IxdeZaEscortWagonUiSnapshot
{
    /// <summary>
    /// ProgressRatio and CurrentWaypointIndex are stored without range checks against 0 to 1 or
    /// against TotalWaypoints.
    /// </summary>
    public IxdeZaEscortWagonUiSnapshot(ContentKey missionKey, EscortState state, float progressRatio,
        int currentHealth, int maxHealth, int currentWaypointIndex, int totalWaypoints)
    {
        MissionKey = missionKey; State = state; ProgressRatio = progressRatio; CurrentHealth = currentHealth;
        MaxHealth = maxHealth; CurrentWaypointIndex = currentWaypointIndex; TotalWaypoints = totalWaypoints;
    }
    public ContentKey MissionKey { get; }
    public EscortState State { get; }
    public float ProgressRatio { get; }
    public int CurrentHealth { get; }
    public int MaxHealth { get; }
    public int CurrentWaypointIndex { get; }
    public int TotalWaypoints { get; }
}

public sealed class IxdeZaEliteBossUiSnapshot
{
    /// <summary>
    /// Health values are unsigned, so they cannot be negative, but CurrentHealth is not capped at
    /// MaxHealth.
    /// </summary>
    public IxdeZaEliteBossUiSnapshot(ContentKey bossKey, ContentKey nameKey, EliteBossLifecycleState state,
        uint currentHealth, uint maxHealth, uint respawnSecondsRemaining, ulong reservedPartyId)
    {
        BossKey = bossKey; NameKey = nameKey; State = state; CurrentHealth = currentHealth;
        MaxHealth = maxHealth; RespawnSecondsRemaining = respawnSecondsRemaining; ReservedPartyId = reservedPartyId;
    }
    public ContentKey BossKey { get; }
    public ContentKey NameKey { get; }
    public EliteBossLifecycleState State { get; }
    public uint CurrentHealth { get; }
    public uint MaxHealth { get; }
    public uint RespawnSecondsRemaining { get; }
    public ulong ReservedPartyId { get; }
}

public sealed class IxdeZaRegionalMapSnapshot
{
    /// <summary>
    /// DiscoveredLandmarks is not checked against TotalLandmarks; both counts are stored as given.
    /// </summary>
    public IxdeZaRegionalMapSnapshot(ContentKey regionKey, ContentKey regionNameKey,
        IEnumerable<IxdeZaSettlementUiSnapshot> settlements, IEnumerable<IxdeZaFactionFrontUiSnapshot> fronts,
        IxdeZaEscortWagonUiSnapshot escort, IxdeZaEliteBossUiSnapshot boss,
        int discoveredLandmarks, int totalLandmarks)
    {
        RegionKey = regionKey; RegionNameKey = regionNameKey;
        Settlements = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(settlements));
        Fronts = Array.AsReadOnly(IxdeZaPlayerUiSnapshot.CopyToArray(fronts));
        Escort = escort; Boss = boss; DiscoveredLandmarks = discoveredLandmarks; TotalLandmarks = totalLandmarks;
    }
    public ContentKey RegionKey { get; }
    public ContentKey RegionNameKey { get; }
    public IReadOnlyList<IxdeZaSettlementUiSnapshot> Settlements { get; }
    public IReadOnlyList<IxdeZaFactionFrontUiSnapshot> Fronts { get; }
    public IxdeZaEscortWagonUiSnapshot Escort { get; }
    public IxdeZaEliteBossUiSnapshot Boss { get; }
    public int DiscoveredLandmarks { get; }
    public int TotalLandmarks { get; }
}
