/*
 * Converts core simulation status objects into flat wire structs for network broadcasts. Each
 * ToWire copies fields across, replaces invalid content keys with empty strings, narrows enum
 * states to byte and narrows positions to float. The escort and boss versions also compute values
 * the status does not hold directly: a progress ratio and whole respawn seconds.
 */
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    public static class IxdeZaRegionalWireCodec
    {
        public static IxdeZaEscortWagonWire ToWire(EscortStatus status, int totalWaypoints = 0)
        {
            // The ratio is the waypoint index over the last index, clamped to 0..1. Index 3 of 5
            // waypoints gives 3/4 = 0.75, index 7 of 5 clamps to 1, and a total of 0 or 1
            // waypoints gives 0.
            float ratio = totalWaypoints > 1
                ? Mathf.Clamp01((float)status.CurrentWaypointIndex / (totalWaypoints - 1))
                : 0f;
            return new IxdeZaEscortWagonWire
            {
                MissionKey = status.Key.IsValid ? status.Key.Value : string.Empty,
                State = (byte)status.State,
                ProgressRatio = ratio,
                CurrentHealth = status.CurrentHealth,
                MaxHealth = status.MaxHealth,
                CurrentWaypointIndex = status.CurrentWaypointIndex,
                TotalWaypoints = totalWaypoints,
                PositionX = (float)status.CurrentPosition.X,
                PositionY = (float)status.CurrentPosition.Y,
                PositionZ = (float)status.CurrentPosition.Z,
                RecoveryTimeRemaining = status.RecoveryTimeRemaining,
                LeashTimer = status.LeashTimer,
                AssignedPlayerId = status.AssignedPlayer.Value
            };
        }

        public static IxdeZaFactionFrontWire ToWire(RegionalFrontStatus status)
        {
            return new IxdeZaFactionFrontWire
            {
                FrontKey = status.FrontKey.IsValid ? status.FrontKey.Value : string.Empty,
                SettlementKey = status.SettlementKey.IsValid ? status.SettlementKey.Value : string.Empty,
                FactionKey = status.FactionKey.IsValid ? status.FactionKey.Value : string.Empty,
                State = (byte)status.State,
                Pressure = status.Pressure,
                MaxPressure = status.MaxPressure,
                PatrolSpawnRatePermille = status.PatrolSpawnRatePermille,
                CommissionBonusPermille = status.CommissionBonusPermille,
                RouteThreatPermille = status.RouteThreatPermille
            };
        }

        public static IxdeZaEliteBossWire ToWire(RegionalEliteBossAuthority boss, uint currentTick, uint ticksPerSecond = 20U)
        {
            // A missing boss or definition gives a default wire, whose empty BossKey marks that
            // there is no boss.
            if (boss is null || boss.Definition is null)
            {
                return default;
            }

            // Stays at zero once the respawn tick has passed, so the unsigned subtraction never
            // runs below zero.
            uint remainingTicks = boss.RespawnAvailableTick > currentTick
                ? boss.RespawnAvailableTick - currentTick
                : 0U;
            // Rounds up to whole seconds: 41 ticks at 20 per second gives (41 + 19) / 20 = 3,
            // while 40 ticks gives 2. A rate of 0 reports 0 seconds.
            uint seconds = ticksPerSecond > 0
                ? (remainingTicks + ticksPerSecond - 1U) / ticksPerSecond
                : 0U;
            return new IxdeZaEliteBossWire
            {
                BossKey = boss.Definition.BossKey.IsValid ? boss.Definition.BossKey.Value : string.Empty,
                CreatureKey = boss.Definition.CreatureKey.IsValid ? boss.Definition.CreatureKey.Value : string.Empty,
                LandmarkKey = boss.Definition.LandmarkKey.IsValid ? boss.Definition.LandmarkKey.Value : string.Empty,
                State = (byte)boss.State,
                CurrentHealth = boss.CurrentHealth,
                MaxHealth = boss.MaxHealth,
                ClaimedPartyId = boss.ClaimedParty.Value,
                ReservationExpiryTick = boss.ReservationExpiryTick,
                RespawnAvailableTick = boss.RespawnAvailableTick,
                RespawnSecondsRemaining = seconds,
                SpawnAddressChunkX = boss.Definition.SpawnAddress.Chunk.X,
                SpawnAddressChunkY = boss.Definition.SpawnAddress.Chunk.Y,
                SpawnAddressChunkZ = boss.Definition.SpawnAddress.Chunk.Z,
                SpawnAddressLocalIndex = boss.Definition.SpawnAddress.LocalIndex
            };
        }
    }
}
