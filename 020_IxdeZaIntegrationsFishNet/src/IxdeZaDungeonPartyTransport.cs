/*
 * Turns a dungeon instance's authoritative state into a flat network struct and sends it to the
 * players in that instance. IxdeZaDungeonWireCodec.ToWire reads the instance summary and, when an
 * encounter authority is given, the boss health, and it converts countdowns from ticks to seconds.
 * IxdeZaDungeonServerSession keeps the last struct it recorded for each instance. CaptureSnapshot
 * always builds and records one, while CheckInstanceDelta builds one and reports it only when
 * selected fields have moved since the recorded one. BroadcastToParty sends any broadcast to each
 * participant whose connection is found and active.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Network-serializable dungeon instance wire structure using primitive types.
    /// </summary>
    public struct IxdeZaDungeonInstanceWire
    {
        public ulong InstanceId;
        public string DungeonKey;
        public uint Seed;
        public byte Lifecycle;
        public uint CreatedTick;
        public uint LifecycleChangeTick;
        public uint ReconnectGraceTicks;
        public uint CollapseWarningTicks;
        public uint EscapeCountdownTicks;
        public bool BossDefeated;
        public bool RewardCommitted;
        public uint BossCurrentHealth;
        public uint BossMaxHealth;
        public float EscapeTimeRemainingSeconds;
        public float WarningTimeRemainingSeconds;
        /// <summary>
        /// Parallel to ParticipantStatuses: index i in both arrays describes the same participant.
        /// </summary>
        public ulong[] ParticipantIds;
        public byte[] ParticipantStatuses;
        public float SafeEntranceX;
        public float SafeEntranceY;
        public float SafeEntranceZ;
        public float ExtractionX;
        public float ExtractionY;
        public float ExtractionZ;

        /// <summary>
        /// A zero instance ID marks the default struct that ToWire returns for a null summary.
        /// </summary>
        public bool IsValid => InstanceId != 0UL;
    }

    /// <summary>
    /// Protocol codec for converting dungeon simulation authority state to network wire structs.
    /// </summary>
    public static class IxdeZaDungeonWireCodec
    {
        public static IxdeZaDungeonInstanceWire ToWire(
            DungeonInstanceSummary summary,
            DungeonEncounterAuthority encounters,
            uint currentTick,
            uint ticksPerSecond = 20
        )
        {
            if (summary == null)
            {
                // The default struct has InstanceId 0, so IsValid is false.
                return default;
            }

            uint bossCurrent = 0u;
            uint bossMax = 0u;
            // Without an encounter authority, or when no boss status is reported, both health
            // values stay 0.
            if (encounters != null &&
                encounters.TryGetBossStatus(summary.InstanceId, out uint reportedCurrent, out uint reportedMax, out _, out _))
            {
                bossCurrent = reportedCurrent;
                bossMax = reportedMax;
            }

            float warningSeconds = 0.0f;
            // Remaining time counts from the lifecycle change. With change tick 100, warning 200
            // and current tick 250, the target is 300, 50 ticks remain, and that is 2.5 s at 20
            // ticks per second. Past the target the result clamps to 0, and a zero tick rate also
            // gives 0 instead of dividing.
            if (summary.Lifecycle == DungeonLifecycle.Collapsing && summary.CollapseWarningTicks > 0u)
            {
                uint targetTick = summary.LifecycleChangeTick + summary.CollapseWarningTicks;
                uint remainingTicks = targetTick > currentTick ? targetTick - currentTick : 0u;
                warningSeconds = ticksPerSecond > 0u ? (float)remainingTicks / ticksPerSecond : 0.0f;
            }

            float escapeSeconds = 0.0f;
            // Same calculation as the warning timer, applied only while the instance is
            // Extracting.
            if (summary.Lifecycle == DungeonLifecycle.Extracting && summary.EscapeCountdownTicks > 0u)
            {
                uint targetTick = summary.LifecycleChangeTick + summary.EscapeCountdownTicks;
                uint remainingTicks = targetTick > currentTick ? targetTick - currentTick : 0u;
                escapeSeconds = ticksPerSecond > 0u ? (float)remainingTicks / ticksPerSecond : 0.0f;
            }

            IReadOnlyList<DungeonParticipant> participants = summary.Participants;
            ulong[] ids = new ulong[participants.Count];
            byte[] statuses = new byte[participants.Count];
            for (int i = 0; i < participants.Count; i++)
            {
                ids[i] = participants[i].ActorId.Value;
                statuses[i] = (byte)participants[i].Status;
            }

            return new IxdeZaDungeonInstanceWire
            {
                InstanceId = summary.InstanceId.Value,
                DungeonKey = summary.DungeonHandle.ToString(),
                Seed = summary.Seed,
                Lifecycle = (byte)summary.Lifecycle,
                CreatedTick = summary.CreatedTick,
                LifecycleChangeTick = summary.LifecycleChangeTick,
                ReconnectGraceTicks = summary.ReconnectGraceTicks,
                CollapseWarningTicks = summary.CollapseWarningTicks,
                EscapeCountdownTicks = summary.EscapeCountdownTicks,
                BossDefeated = summary.BossDefeated,
                RewardCommitted = summary.RewardCommitted,
                BossCurrentHealth = bossCurrent,
                BossMaxHealth = bossMax,
                WarningTimeRemainingSeconds = warningSeconds,
                EscapeTimeRemainingSeconds = escapeSeconds,
                ParticipantIds = ids,
                ParticipantStatuses = statuses,
                SafeEntranceX = (float)summary.SafeEntrancePosition.X,
                SafeEntranceY = (float)summary.SafeEntrancePosition.Y,
                SafeEntranceZ = (float)summary.SafeEntrancePosition.Z,
                ExtractionX = 0f,
                ExtractionY = 0f,
                ExtractionZ = 0f
            };
        }
    }

    /// <summary>
    /// Manages tracking of last-sent dungeon simulation states to dispatch directed network broadcasts on server.
    /// </summary>
    public sealed class IxdeZaDungeonServerSession
    {
        private readonly DungeonAuthority _dungeonAuthority;
        private readonly DungeonEncounterAuthority _encounterAuthority;
        /// <summary>
        /// Keyed by the raw instance ID value. Holds the struct last recorded by CaptureSnapshot or
        /// last reported by CheckInstanceDelta.
        /// </summary>
        private readonly Dictionary<ulong, IxdeZaDungeonInstanceWire> _lastWirePerInstance =
            new Dictionary<ulong, IxdeZaDungeonInstanceWire>();

        public IxdeZaDungeonServerSession(
            DungeonAuthority dungeonAuthority,
            DungeonEncounterAuthority encounterAuthority = null)
        {
            _dungeonAuthority = dungeonAuthority ?? throw new System.ArgumentNullException(nameof(dungeonAuthority));
            // Optional; when null, every wire struct carries zero boss health.
            _encounterAuthority = encounterAuthority;
        }

        public DungeonAuthority DungeonAuthority => _dungeonAuthority;
        public DungeonEncounterAuthority EncounterAuthority => _encounterAuthority;

        /// <summary>
        /// Captures current state of a dungeon instance as a snapshot wire broadcast.
        /// </summary>
        public IxdeZaDungeonSnapshotBroadcast CaptureSnapshot(
            DungeonInstanceId instanceId,
            uint currentTick)
        {
            if (!_dungeonAuthority.TryGetInstance(instanceId, out DungeonInstanceSummary summary))
            {
                // An unknown instance yields a default broadcast whose Instance.IsValid is false,
                // and the cache is left unchanged.
                return default;
            }

            IxdeZaDungeonInstanceWire wire = IxdeZaDungeonWireCodec.ToWire(
                summary,
                _encounterAuthority,
                currentTick
            );

            // Recording the snapshot makes later CheckInstanceDelta calls compare against what the
            // snapshot sent.
            _lastWirePerInstance[instanceId.Value] = wire;

            return new IxdeZaDungeonSnapshotBroadcast
            {
                Instance = wire,
                ServerTick = currentTick
            };
        }

        /// <summary>
        /// Computes instance wire state and detects delta changes. Returns true if changed.
        /// </summary>
        public bool CheckInstanceDelta(
            DungeonInstanceId instanceId,
            uint currentTick,
            out IxdeZaDungeonDeltaBroadcast delta)
        {
            delta = default;
            if (!_dungeonAuthority.TryGetInstance(instanceId, out DungeonInstanceSummary summary))
            {
                return false;
            }

            IxdeZaDungeonInstanceWire currentWire = IxdeZaDungeonWireCodec.ToWire(
                summary,
                _encounterAuthority,
                currentTick
            );

            // With no recorded struct the comparison is skipped, so the first call for an instance
            // always returns true.
            if (_lastWirePerInstance.TryGetValue(instanceId.Value, out IxdeZaDungeonInstanceWire lastWire))
            {
                bool lifecycleChanged = lastWire.Lifecycle != currentWire.Lifecycle;
                bool bossHealthChanged = lastWire.BossCurrentHealth != currentWire.BossCurrentHealth;
                bool bossDefeatChanged = lastWire.BossDefeated != currentWire.BossDefeated;

                // Timers change every tick, so they trigger only after drifting at least 0.5 s
                // from the last reported value, which is 10 ticks at 20 ticks per second.
                // Comparing against the reported value rather than the previous tick lets a steady
                // countdown produce a delta about every half second.
                bool escapeTimeChanged = Mathf.Abs(lastWire.EscapeTimeRemainingSeconds -
                    currentWire.EscapeTimeRemainingSeconds) >= 0.5f;

                bool warningTimeChanged = Mathf.Abs(lastWire.WarningTimeRemainingSeconds -
                    currentWire.WarningTimeRemainingSeconds) >= 0.5f;

                // Only statuses are compared. A change in participant IDs with equal statuses, or
                // in boss max health, seed or entrance position, does not by itself trigger a
                // delta.
                bool participantsChanged = !BytesEqual(
                    lastWire.ParticipantStatuses,
                    currentWire.ParticipantStatuses
                );

                if (!lifecycleChanged &&
                    !bossHealthChanged &&
                    !bossDefeatChanged &&
                    !escapeTimeChanged &&
                    !warningTimeChanged &&
                    !participantsChanged)
                {
                    // The cache is not updated on this path, so small timer drift keeps
                    // accumulating until it crosses the threshold.
                    return false;
                }
            }

            _lastWirePerInstance[instanceId.Value] = currentWire;

            delta = new IxdeZaDungeonDeltaBroadcast
            {
                Instance = currentWire,
                ServerTick = currentTick
            };

            return true;
        }

        /// <summary>
        /// The same reference, including both null, counts as equal; null against a non-null array
        /// counts as unequal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == right) return true;
            if (left == null || right == null) return false;
            if (left.Length != right.Length) return false;

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Broadcasts a broadcast payload to all connections in a dungeon instance party.
        /// </summary>
        public void BroadcastToParty<T>(
            DungeonInstanceId instanceId,
            NetworkManager networkManager,
            System.Func<EntityId, NetworkConnection> connectionLookup,
            T broadcast)
            where T : struct, global::FishNet.Broadcast.IBroadcast
        {
            // A missing manager, server manager or lookup makes the call a silent no-op instead of
            // throwing.
            if (networkManager == null || networkManager.ServerManager == null || connectionLookup == null)
            {
                return;
            }

            if (!_dungeonAuthority.TryGetInstance(instanceId, out DungeonInstanceSummary summary))
            {
                return;
            }

            // Recipients come from the instance's current participant list, not from the cached
            // wire struct.
            foreach (DungeonParticipant participant in summary.Participants)
            {
                // Participants without a connection, or with an inactive one, are skipped
                // silently.
                NetworkConnection connection = connectionLookup(participant.ActorId);
                if (connection != null && connection.IsActive)
                {
                    // Sent on the reliable channel, with FishNet's requireAuthenticated argument
                    // set to true.
                    networkManager.ServerManager.Broadcast(connection, broadcast, true, Channel.Reliable);
                }
            }
        }
    }
}
