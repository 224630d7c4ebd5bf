using System.Collections.Generic;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Rich completion summary emitted on successful extraction or retreat, suitable for
    /// inter-realm transfer, telemetry replay, and anti-cheat validation.
    /// </summary>
    public sealed class DungeonCompletionSummary
    {
        /// <summary>
        /// Instantiates a new <see cref="DungeonCompletionSummary"/>.
        /// </summary>
        /// <param name="instanceId">The unique instance identifier.</param>
        /// <param name="dungeonHandle">The source dungeon content handle.</param>
        /// <param name="seed">The procedural generation seed.</param>
        /// <param name="bossDefeated">True if the boss was defeated.</param>
        /// <param name="rewardCommitted">True if boss rewards were committed.</param>
        /// <param name="extractedSuccessfully">True if the party survived through the extraction point.</param>
        /// <param name="elapsedTimeTicks">Total elapsed simulation ticks from creation to extraction.</param>
        /// <param name="extractedParticipants">List of successfully extracted player entities.</param>
        /// <param name="safeEntrancePosition">The safe extraction entrance position (multiplayer re-coordination anchor).</param>
        public DungeonCompletionSummary(
            DungeonInstanceId instanceId,
            ContentHandle dungeonHandle,
            uint seed,
            bool bossDefeated,
            bool rewardCommitted,
            bool extractedSuccessfully,
            uint elapsedTimeTicks,
            IReadOnlyList<EntityId> extractedParticipants = null,
            EscortPosition safeEntrancePosition = default)
        {
            // All properties are get-only and are set once here. The participant list is stored as
            // passed, not copied.
            InstanceId = instanceId;
            DungeonHandle = dungeonHandle;
            Seed = seed;
            BossDefeated = bossDefeated;
            RewardCommitted = rewardCommitted;
            ExtractedSuccessfully = extractedSuccessfully;
            ElapsedTimeTicks = elapsedTimeTicks;
            // A null participant list becomes an empty array, so readers can enumerate
            // ExtractedParticipants without a null check.
            ExtractedParticipants = extractedParticipants ?? System.Array.Empty<EntityId>();
            // When no position is given the default EscortPosition is stored, and nothing here
            // tells it apart from a real position.
            SafeEntrancePosition = safeEntrancePosition;
        }

        public DungeonInstanceId InstanceId { get; }
        public ContentHandle DungeonHandle { get; }
        public uint Seed { get; }
        public bool BossDefeated { get; }
        public bool RewardCommitted { get; }
        public bool ExtractedSuccessfully { get; }
        public uint ElapsedTimeTicks { get; }
        public IReadOnlyList<EntityId> ExtractedParticipants { get; }
        public EscortPosition SafeEntrancePosition { get; }
    }
}
