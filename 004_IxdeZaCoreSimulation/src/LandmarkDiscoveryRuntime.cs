/*
 * Defines the data around landmark discovery: a checked definition of each landmark's location,
 * radius, rewards and tier, the result record of one discovery, and save records for per-player
 * and world-wide discovery lists. The two save types reject null inputs and pass their sequences
 * through AbilityRuntimeState.CopyToArray before exposing them as read-only lists. Neither save
 * constructor checks the lists for duplicate or invalid keys.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Immutable definition of a Landmark Discovery event.
    /// </summary>
    public sealed class LandmarkDiscoveryDefinition
    {
        /// <summary>
        /// The defaults give a radius of 25, 500 mastery XP for a first discovery, 250 shared party
        /// XP and tier 1.
        /// </summary>
        public LandmarkDiscoveryDefinition(
            ContentKey key,
            ContentHandle landmarkHandle,
            ContentHandle explorationMasteryHandle,
            ContentHandle knowledgeUnlockHandle,
            EscortPosition centerPosition,
            double discoveryRadius = 25.0,
            long firstDiscoveryMasteryXp = 500,
            long sharedPartyMasteryXp = 250,
            ushort tier = 1)
        {
            // Only the key and the landmark handle are checked for validity; the mastery and
            // knowledge handles may be invalid, and the tier, including 0, is not checked.
            if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));
            if (!landmarkHandle.IsValid) throw new ArgumentException("Landmark handle must be valid.", nameof(landmarkHandle));
            // The radius must be positive and both XP amounts non-negative; zero XP is allowed.
            if (discoveryRadius <= 0) throw new ArgumentOutOfRangeException(nameof(discoveryRadius));
            if (firstDiscoveryMasteryXp < 0) throw new ArgumentOutOfRangeException(nameof(firstDiscoveryMasteryXp));
            if (sharedPartyMasteryXp < 0) throw new ArgumentOutOfRangeException(nameof(sharedPartyMasteryXp));

            Key = key;
            LandmarkHandle = landmarkHandle;
            ExplorationMasteryHandle = explorationMasteryHandle;
            KnowledgeUnlockHandle = knowledgeUnlockHandle;
            CenterPosition = centerPosition;
            DiscoveryRadius = discoveryRadius;
            FirstDiscoveryMasteryXp = firstDiscoveryMasteryXp;
            SharedPartyMasteryXp = sharedPartyMasteryXp;
            Tier = tier;
        }

        public ContentKey Key { get; }
        public ContentHandle LandmarkHandle { get; }
        public ContentHandle ExplorationMasteryHandle { get; }
        public ContentHandle KnowledgeUnlockHandle { get; }
        public EscortPosition CenterPosition { get; }
        public double DiscoveryRadius { get; }
        public long FirstDiscoveryMasteryXp { get; }
        public long SharedPartyMasteryXp { get; }
        public ushort Tier { get; }
    }

    /// <summary>
    /// Result of a discovery check.
    /// </summary>
    public readonly struct DiscoveryResult
    {
        /// <summary>
        /// The party list is stored as the same reference that was passed in, without a copy or a
        /// null check, so later changes to that list show through CreditedPartyMembers.
        /// </summary>
        public DiscoveryResult(ContentKey landmarkKey, EntityId discoverer, bool isFirstDiscovery, long masteryXpAwarded, ContentHandle knowledgeUnlocked, IReadOnlyList<EntityId> creditedPartyMembers)
        {
            LandmarkKey = landmarkKey;
            Discoverer = discoverer;
            IsFirstDiscovery = isFirstDiscovery;
            MasteryXpAwarded = masteryXpAwarded;
            KnowledgeUnlocked = knowledgeUnlocked;
            CreditedPartyMembers = creditedPartyMembers;
        }

        public ContentKey LandmarkKey { get; }
        public EntityId Discoverer { get; }
        public bool IsFirstDiscovery { get; }
        public long MasteryXpAwarded { get; }
        public ContentHandle KnowledgeUnlocked { get; }
        public IReadOnlyList<EntityId> CreditedPartyMembers { get; }
    }

    /// <summary>
    /// Save-ready per-player discovery state.
    /// </summary>
    public sealed class PlayerDiscoveryEntry
    {
        public PlayerDiscoveryEntry(EntityId player, IEnumerable<ContentKey> discoveries)
        {
            // The player id must be valid and the discovery sequence non-null.
            if (!player.IsValid) throw new ArgumentException("Player must be valid.", nameof(player));
            if (discoveries == null) throw new ArgumentNullException(nameof(discoveries));

            Player = player;
            Discoveries = AbilityRuntimeState.CopyToArray(discoveries);
        }

        public EntityId Player { get; }
        public IReadOnlyList<ContentKey> Discoveries { get; }
    }

    /// <summary>
    /// Save-ready snapshot of World and Player discoveries.
    /// </summary>
    public sealed class DiscoverySaveSnapshot
    {
        public DiscoverySaveSnapshot(
            IEnumerable<ContentKey> worldDiscoveredLandmarks,
            IEnumerable<PlayerDiscoveryEntry> playerDiscoveries)
        {
            // A null for either sequence throws before any copying happens, so a half-built
            // snapshot is never produced.
            if (worldDiscoveredLandmarks == null) throw new ArgumentNullException(nameof(worldDiscoveredLandmarks));
            if (playerDiscoveries == null) throw new ArgumentNullException(nameof(playerDiscoveries));

            WorldDiscoveredLandmarks = AbilityRuntimeState.CopyToArray(worldDiscoveredLandmarks);
            PlayerDiscoveries = AbilityRuntimeState.CopyToArray(playerDiscoveries);
        }

        public IReadOnlyList<ContentKey> WorldDiscoveredLandmarks { get; }
        public IReadOnlyList<PlayerDiscoveryEntry> PlayerDiscoveries { get; }
    }
}
