using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Content;


namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Represents a participant's status inside a transient procedural dungeon instance.
    /// </summary>
    public sealed class DungeonParticipant
    {
        /// <summary>
        /// Instantiates a new <see cref="DungeonParticipant"/>.
        /// </summary>
        /// <param name="actorId">The entity identifier of the participant.</param>
        /// <param name="status">The initial participant status.</param>
        /// <param name="lastSeenTick">The last simulation tick the participant was active.</param>
        public DungeonParticipant(EntityId actorId, DungeonParticipantStatus status, uint lastSeenTick)
        {
            // Status and LastSeenTick are settable, so the same participant object can be updated
            // in place after construction.
            ActorId = actorId;
            Status = status;
            LastSeenTick = lastSeenTick;
        }

        /// <summary>
        /// Gets the entity identifier of the participant.
        /// </summary>
        public EntityId ActorId { get; }

        /// <summary>
        /// Gets or sets the participant's status.
        /// </summary>
        public DungeonParticipantStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the last simulation tick the participant was seen active.
        /// </summary>
        public uint LastSeenTick { get; set; }
    }

    /// <summary>
    /// Represents a read-only snapshot of a transient procedural dungeon instance.
    /// </summary>
    public sealed class DungeonInstanceSummary
    {
        /// <summary>
        /// Instantiates a new <see cref="DungeonInstanceSummary"/>.
        /// </summary>
        /// <param name="instanceId">The unique instance identifier.</param>
        /// <param name="dungeonHandle">The source dungeon content handle.</param>
        /// <param name="seed">The procedural generation seed.</param>
        /// <param name="lifecycle">The current lifecycle state.</param>
        /// <param name="createdTick">The simulation tick when created.</param>
        /// <param name="lifecycleChangeTick">The simulation tick of the last lifecycle transition.</param>
        /// <param name="reconnectGraceTicks">The reconnection grace period in ticks.</param>
        /// <param name="collapseWarningTicks">The collapse warning duration in ticks.</param>
        /// <param name="escapeCountdownTicks">The extraction countdown duration in ticks.</param>
        /// <param name="bossDefeated">True if the boss has been defeated.</param>
        /// <param name="rewardCommitted">True if rewards have been committed.</param>
        /// <param name="participants">Collection of instance participants.</param>
        /// <param name="safeEntrancePosition">The safe extraction entrance position (multiplayer re-coordination anchor).</param>
        public DungeonInstanceSummary(
            DungeonInstanceId instanceId,
            ContentHandle dungeonHandle,
            uint seed,
            DungeonLifecycle lifecycle,
            uint createdTick,
            uint lifecycleChangeTick,
            uint reconnectGraceTicks,
            uint collapseWarningTicks,
            uint escapeCountdownTicks,
            bool bossDefeated,
            bool rewardCommitted,
            IReadOnlyList<DungeonParticipant> participants,
            EscortPosition safeEntrancePosition = default,
            ContentKey entranceLandmarkKey = default)
        {
            // Tick fields are stored unchecked; nothing here requires LifecycleChangeTick to be at
            // or after CreatedTick.
            InstanceId = instanceId;
            DungeonHandle = dungeonHandle;
            Seed = seed;
            Lifecycle = lifecycle;
            CreatedTick = createdTick;
            LifecycleChangeTick = lifecycleChangeTick;
            ReconnectGraceTicks = reconnectGraceTicks;
            CollapseWarningTicks = collapseWarningTicks;
            EscapeCountdownTicks = escapeCountdownTicks;
            BossDefeated = bossDefeated;
            RewardCommitted = rewardCommitted;
            // The list is kept as passed. DungeonParticipant is mutable, so later changes to a
            // participant's Status or LastSeenTick show through this summary. A null list becomes
            // empty.
            Participants = participants ?? Array.Empty<DungeonParticipant>();
            SafeEntrancePosition = safeEntrancePosition;
            // When no landmark is given the default ContentKey is stored.
            EntranceLandmarkKey = entranceLandmarkKey;
        }

        /// <summary>
        /// Gets the unique instance identifier.
        /// </summary>
        public DungeonInstanceId InstanceId { get; }

        /// <summary>
        /// Gets the source dungeon content handle.
        /// </summary>
        public ContentHandle DungeonHandle { get; }

        /// <summary>
        /// Gets the procedural generation seed.
        /// </summary>
        public uint Seed { get; }

        /// <summary>
        /// Gets the current lifecycle state.
        /// </summary>
        public DungeonLifecycle Lifecycle { get; }

        /// <summary>
        /// Gets the simulation tick when created.
        /// </summary>
        public uint CreatedTick { get; }

        /// <summary>
        /// Gets the simulation tick of the last lifecycle transition.
        /// </summary>
        public uint LifecycleChangeTick { get; }

        /// <summary>
        /// Gets the reconnection grace period in ticks.
        /// </summary>
        public uint ReconnectGraceTicks { get; }

        /// <summary>
        /// Gets the collapse warning duration in ticks.
        /// </summary>
        public uint CollapseWarningTicks { get; }

        /// <summary>
        /// Gets the extraction countdown duration in ticks.
        /// </summary>
        public uint EscapeCountdownTicks { get; }

        /// <summary>
        /// Gets a value indicating whether the boss has been defeated.
        /// </summary>
        public bool BossDefeated { get; }

        /// <summary>
        /// Gets a value indicating whether rewards have been committed.
        /// </summary>
        public bool RewardCommitted { get; }

        /// <summary>
        /// Gets the collection of participants.
        /// </summary>
        public IReadOnlyList<DungeonParticipant> Participants { get; }

        /// <summary>
        /// Gets the safe extraction entrance position (multiplayer re-coordination anchor).
        /// </summary>
        public EscortPosition SafeEntrancePosition { get; }

        /// <summary>
        /// Gets the authored landmark key for the dungeon entrance (used for multiplayer spawn resolution).
        /// </summary>
        public ContentKey EntranceLandmarkKey { get; }

        /// <summary>
        /// Retrieves a participant by ID.
        /// </summary>
        public DungeonParticipant GetParticipant(EntityId actor)
        {
            // This is a linear scan that returns the first match. With duplicate actor ids the
            // earlier entry wins, and it returns null when the actor is absent.
            for (var i = 0; i < Participants.Count; i++)
            {
                if (Participants[i].ActorId == actor)
                {
                    return Participants[i];
                }
            }

            return null;
        }
    }
}
