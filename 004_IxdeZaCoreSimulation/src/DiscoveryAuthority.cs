/*
 * Tracks which landmarks each player has found and which landmarks anyone has found, using the
 * landmark definitions given at construction. TryDiscoverLandmark checks the discoverer's distance
 * to a landmark and records a first find for them. It does the same for party members standing
 * within that radius, awards mastery XP and knowledge unlocks through an optional
 * ProgressionStore, then raises OnLandmarkDiscovered. CaptureAll turns both discovery sets into a
 * sorted save snapshot, and RestoreAll loads one back, replacing all current state.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    public sealed class DiscoveryAuthority
    {
        /// <summary>
        /// Landmarks found by at least one player. Entries are added only on a discoverer's first
        /// find or by RestoreAll, and are cleared only by RestoreAll.
        /// </summary>
        private readonly HashSet<ContentKey> _worldDiscoveredLandmarks = new HashSet<ContentKey>();
        /// <summary>
        /// Per-player sets, created lazily the first time a player is within range of a landmark or
        /// receives a shared discovery.
        /// </summary>
        private readonly Dictionary<EntityId, HashSet<ContentKey>> _playerDiscoveries = new Dictionary<EntityId, HashSet<ContentKey>>();
        private readonly Dictionary<ContentKey, LandmarkDiscoveryDefinition> _landmarks;

        /// <summary>
        /// Raised only for a discoverer's first find of a landmark, after awards and party sharing
        /// are done; repeat visits do not raise it.
        /// </summary>
        public event Action<DiscoveryResult>? OnLandmarkDiscovered;

        public DiscoveryAuthority(IEnumerable<LandmarkDiscoveryDefinition> landmarks)
        {
            if (landmarks == null)
            {
                throw new ArgumentNullException(nameof(landmarks));
            }

            // Null entries are skipped, and a repeated key throws instead of letting a later
            // definition replace an earlier one.
            _landmarks = new Dictionary<ContentKey, LandmarkDiscoveryDefinition>();
            foreach (var l in landmarks)
            {
                if (l != null)
                {
                    if (_landmarks.ContainsKey(l.Key))
                    {
                        throw new ArgumentException($"Duplicate landmark key: {l.Key}", nameof(landmarks));
                    }

                    _landmarks[l.Key] = l;
                }
            }
        }

        public int LandmarkCount => _landmarks.Count;

        public bool IsWorldFirstDiscovered(ContentKey landmarkKey)
        {
            return _worldDiscoveredLandmarks.Contains(landmarkKey);
        }

        public bool HasDiscovered(EntityId player, ContentKey landmarkKey)
        {
            // Invalid ids and players with no recorded discoveries both answer false, so callers
            // need not check registration first.
            if (!player.IsValid || !_playerDiscoveries.TryGetValue(player, out HashSet<ContentKey>? discoveries))
            {
                return false;
            }

            return discoveries.Contains(landmarkKey);
        }

        public IReadOnlyCollection<ContentKey> GetPlayerDiscoveries(EntityId player)
        {
            if (!player.IsValid || !_playerDiscoveries.TryGetValue(player, out HashSet<ContentKey>? discoveries))
            {
                return Array.Empty<ContentKey>();
            }

            // Returns an array rather than the live set, so callers get no handle on the stored
            // HashSet.
            return AbilityRuntimeState.CopyToArray(discoveries);
        }

        public bool TryDiscoverLandmark(EntityId discoverer, EscortPosition discovererPosition, ContentKey landmarkKey, ProgressionStore? progressionStore, IReadOnlyList<(EntityId Member, EscortPosition Position)> partyMembers, out DiscoveryResult result)
        {
            result = default;

            // Invalid discoverers and invalid or unknown keys fail with the result left at
            // default.
            if (!discoverer.IsValid || !landmarkKey.IsValid || !_landmarks.TryGetValue(landmarkKey, out LandmarkDiscoveryDefinition landmark))
            {
                return false;
            }

            double dist = EscortPosition.Distance(discovererPosition, landmark.CenterPosition);
            // The radius check is inclusive: with a radius of 10, a distance of exactly 10 passes
            // and 10.01 fails.
            if (dist > landmark.DiscoveryRadius)
            {
                return false;
            }

            if (!_playerDiscoveries.TryGetValue(discoverer, out HashSet<ContentKey>? discoveries))
            {
                discoveries = new HashSet<ContentKey>();
                _playerDiscoveries[discoverer] = discoveries;
            }

            // A repeat visit still returns true, but with the first-discovery flag false, zero XP,
            // an invalid unlock handle, no shared members and no event. Callers must read the
            // result to tell the two cases apart.
            if (discoveries.Contains(landmarkKey))
            {
                result = new DiscoveryResult(landmarkKey, discoverer, false, 0, ContentHandle.Invalid, Array.Empty<EntityId>());
                return true;
            }

            // First discovery for discoverer
            discoveries.Add(landmarkKey);
            // Both sets are updated before any awards, so the discovery stands even when no
            // progression store is given or the awards do not go through.
            _worldDiscoveredLandmarks.Add(landmarkKey);

            // Award mastery and unlocks to discoverer
            if (progressionStore != null && progressionStore.TryGetSnapshot(discoverer, out ProgressionSnapshot snapshot))
            {
                if (landmark.ExplorationMasteryHandle.IsValid && landmark.FirstDiscoveryMasteryXp > 0)
                {
                    // The out snapshot replaces the one read above, so the unlock below is
                    // attempted with the revision after the mastery award.
                    progressionStore.TryAwardMastery(discoverer, snapshot.Revision, landmark.ExplorationMasteryHandle, landmark.FirstDiscoveryMasteryXp, 1, out snapshot, out _);
                }

                if (landmark.KnowledgeUnlockHandle.IsValid)
                {
                    progressionStore.TryGrantUnlock(discoverer, snapshot.Revision, landmark.KnowledgeUnlockHandle, false, out _, out _);
                }
            }

            // Share discovery with party members in radius
            List<EntityId> sharedMembers = new List<EntityId>();
            if (partyMembers != null)
            {
                foreach (var pair in partyMembers)
                {
                    EntityId member = pair.Member;
                    EscortPosition pos = pair.Position;

                    // Invalid ids are skipped here, and so is the discoverer, who was handled
                    // above.
                    if (member.IsValid && member != discoverer)
                    {
                        double memberDist = EscortPosition.Distance(pos, landmark.CenterPosition);
                        if (memberDist <= landmark.DiscoveryRadius)
                        {
                            if (!_playerDiscoveries.TryGetValue(member, out HashSet<ContentKey>? memberDiscoveries))
                            {
                                memberDiscoveries = new HashSet<ContentKey>();
                                _playerDiscoveries[member] = memberDiscoveries;
                            }

                            // HashSet.Add returns false for a member who already knows the
                            // landmark, so that member is neither listed as shared nor awarded
                            // again.
                            if (memberDiscoveries.Add(landmarkKey))
                            {
                                sharedMembers.Add(member);

                                // Award shared mastery/unlocks
                                if (progressionStore != null && progressionStore.TryGetSnapshot(member, out ProgressionSnapshot memberSnapshot))
                                {
                                    // Shared members receive SharedPartyMasteryXp instead of the
                                    // first-discovery amount, again chaining the snapshot revision
                                    // from mastery into unlock.
                                    if (landmark.ExplorationMasteryHandle.IsValid && landmark.SharedPartyMasteryXp > 0)
                                    {
                                        progressionStore.TryAwardMastery(member, memberSnapshot.Revision, landmark.ExplorationMasteryHandle, landmark.SharedPartyMasteryXp, 1, out memberSnapshot, out _);
                                    }

                                    if (landmark.KnowledgeUnlockHandle.IsValid)
                                    {
                                        progressionStore.TryGrantUnlock(member, memberSnapshot.Revision, landmark.KnowledgeUnlockHandle, false, out _, out _);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The result reports the landmark's configured XP and unlock handle whether or not a
            // progression store was present to apply them.
            result = new DiscoveryResult(landmarkKey, discoverer, true, landmark.FirstDiscoveryMasteryXp, landmark.KnowledgeUnlockHandle, sharedMembers);
            OnLandmarkDiscovered?.Invoke(result);
            return true;
        }

        public DiscoverySaveSnapshot CaptureAll()
        {
            // The pairs are copied into an array so they can be sorted, keeping the snapshot
            // independent of dictionary enumeration order.
            var playerPairs = new KeyValuePair<EntityId, HashSet<ContentKey>>[_playerDiscoveries.Count];
            int pIndex = 0;
            foreach (var pair in _playerDiscoveries)
            {
                playerPairs[pIndex++] = pair;
            }

            // Sort by EntityId.Value for determinism
            if (playerPairs.Length > 1)
            {
                // Players are ordered by EntityId.Value and each key set by ordinal comparison of
                // ContentKey.Value, so the same state always yields an identical snapshot.
                Array.Sort(playerPairs, (a, b) => a.Key.Value.CompareTo(b.Key.Value));
            }

            var playerEntries = new PlayerDiscoveryEntry[playerPairs.Length];
            for (int i = 0; i < playerPairs.Length; i++)
            {
                playerEntries[i] = new PlayerDiscoveryEntry(
                    playerPairs[i].Key,
                    CopySortedKeys(playerPairs[i].Value)
                );
            }

            return new DiscoverySaveSnapshot(
                CopySortedKeys(_worldDiscoveredLandmarks),
                playerEntries
            );
        }

        private static ContentKey[] CopySortedKeys(HashSet<ContentKey> keys)
        {
            ContentKey[] arr = AbilityRuntimeState.CopyToArray(keys);
            if (arr.Length > 1)
            {
                Array.Sort(arr, (a, b) => string.CompareOrdinal(a.Value, b.Value));
            }
            return arr;
        }

        public void RestoreAll(DiscoverySaveSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // Replaces rather than merges. Both sets are cleared first, and the world set is taken
            // from the snapshot as stored, not rebuilt from the player entries.
            _worldDiscoveredLandmarks.Clear();
            foreach (var key in snapshot.WorldDiscoveredLandmarks)
            {
                _worldDiscoveredLandmarks.Add(key);
            }

            _playerDiscoveries.Clear();
            foreach (var player in snapshot.PlayerDiscoveries)
            {
                // A later entry for the same player overwrites an earlier one. Each player gets a
                // new set built from the snapshot's keys.
                _playerDiscoveries[player.Player] = new HashSet<ContentKey>(player.Discoveries);
            }
        }
    }
}
