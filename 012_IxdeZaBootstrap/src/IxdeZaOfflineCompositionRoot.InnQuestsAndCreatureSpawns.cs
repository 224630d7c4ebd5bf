/*
 * Holds several helpers of the offline composition root: a test for columns the village already
 * claims, the end of an inn rest, the adventurer guild entries for the quest window,
 * face-neighbour enumeration for voxels, and two coroutines that prepare creature spawns. Both
 * coroutines follow the same pattern. They wait for the first landmark generator to finish,
 * request voxel columns through a VoxelPlay4CreatureSpawnSurface, wait until those columns are
 * ready, and then place creatures. During every wait they stop when the runtime attempt epoch
 * changes or the generation health check fails, and they give up after 120 real-time seconds.
 * Identity spawns go into _preparedCreatureSpawns, while legacy actors are registered directly
 * with _abilityAuthority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        #region Village footprint API patch
        /// <summary>
        /// Returns true when the column is already taken by a road, the village footprint, the
        /// field or bank keep-out sets, trail cells, or any paddy other than the one being tested.
        /// A paddy's own cells therefore never block it. If paddy is null, every paddy in _paddies
        /// is checked.
        /// </summary>
        private bool IsVillageColumn(VillagePaddy paddy, int x, int z)
        {
            Vector2Int column = new Vector2Int(x, z);
            // Only the bank keep-out set and the trail set are null-checked. The road, footprint
            // and field keep-out sets must already exist before this method is called.
            if (_villageRoadColumns.Contains(column) || _villageFootprint.Contains(column) || _villageFieldKeepOut.Contains(column) || (_villageBankKeepOut != null && _villageBankKeepOut.Contains(column)) || (_trailCells != null && _trailCells.Contains(column))) { return true; }
            foreach (VillagePaddy other in _paddies) { if (!ReferenceEquals(other, paddy) && other.Contains(x, z, 1)) { return true; } }
            return false;
        }
        #endregion

        #region Inn rest
        /// <summary>
        /// Ends a night at the inn. It moves the clock to 8 when a day clock exists, clears the
        /// nightfall start time, restores health, and completes the accepted action with a message.
        /// </summary>
        private void FinishInnRest(ContentHandle health, SurvivalNeedsSnapshot needs)
        {
            if (HasDayClock) { environment.SetTimeOfDay(8f, -1f); }
            _nightfallStartedAt = -1f;
            // If MaxHealth is zero or negative, 1000 is passed instead, so a snapshot with
            // MaxHealth 0 still requests a restore of 1000. The "(+N máu)" suffix is added only
            // when the returned amount is positive.
            int rested = RestoreTalkResource(health, needs.MaxHealth > 0 ? needs.MaxHealth : 1000);
            UnityEngine.Debug.Log("IXDEZA_TALK lodged until morning rested=" + rested);
            CompleteAcceptedAction("Một đêm yên giấc ở quán trọ. Trời đã sáng." + (rested > 0 ? " (+" + rested + " máu)" : string.Empty));
        }
        #endregion

        #region Isekai quest window renderer
        /// <summary>
        /// Yields nothing unless story quests apply. An unregistered player sees one sign-up card,
        /// and only after a summoning outcome exists. A registered player sees the active quest
        /// entry, if there is one, followed by a card showing rank progress.
        /// </summary>
        private IEnumerable<IxdeZaQuestUiEntry> AdventurerGuildQuests()
        {
            if (!StoryQuestsApply) { yield break; }
            IsekaiAdventurerGuild.State state = GuildState;
            if (!state.Registered)
            {
                if (!HasSummoningOutcome()) { yield break; }
                // The sign-up entry and the registered rank card share the id
                // "isekai_adventurer_guild_card", so the window has a single card id whether or
                // not the player is registered.
                yield return new IxdeZaQuestUiEntry("isekai_adventurer_guild_card",
                    IxdeZa.UI.IxdeZaQuestKind.MainStory, "Hội Mạo Hiểm Giả",
                    "Ở chợ Hoàng Thành có quầy của Hội Mạo Hiểm Giả. Mạo hiểm giả nhận ủy thác ở đó để kiếm xu và lên hạng.",
                    new[] { new IxdeZaQuestStepUi("Đăng ký với Lễ tân Hội Mạo Hiểm Giả ở chợ Hoàng Thành", false) },
                    "Hội Mạo Hiểm Giả", GuildWayDetail(IsekaiAdventurerGuild.ReceptionistSpeaker), null, false, null, null, true);
                yield break;
            }
            IsekaiAdventurerGuild.Quest quest = state.ActiveQuest;
            if (quest != null)
            {
                // Each step tuple holds the step text (Item1) and a done flag (Item2). The flags
                // take into account how many of the quest item are in the bag.
                var steps = IsekaiAdventurerGuild.Steps(state, GuildItemsInBag(quest.Item));
                var uiSteps = new IxdeZaQuestStepUi[steps.Length];
                for (int i = 0; i < steps.Length; i++) { uiSteps[i] = new IxdeZaQuestStepUi(steps[i].Item1, steps[i].Item2); }
                // A Deliver quest counts as delivering once its first step is done and the item
                // has not been handed over. For example, after collecting the item but before
                // handing it over, the waypoint points to quest.Recipient instead of the
                // receptionist.
                bool delivering = quest.Kind == IsekaiAdventurerGuild.QuestKind.Deliver && !state.HandedOver
                    && steps.Length > 0 && steps[0].Item2;
                // The coin reward line adds "(+10 lần đầu)" only while the active quest has not
                // been cleared before.
                yield return new IxdeZaQuestUiEntry("isekai_adventurer_guild",
                    IxdeZa.UI.IxdeZaQuestKind.MainStory, quest.Title, quest.Brief,
                    uiSteps, "Hội Mạo Hiểm Giả · Hạng " + quest.Rank,
                    delivering ? GuildWayDetailByName(quest.Recipient) : GuildWayDetail(IsekaiAdventurerGuild.ReceptionistSpeaker),
                    new[] { quest.Coins + " Đồng xu đồng" + (state.HasCleared(state.Active) ? "" : " (+" + 10 + " lần đầu)"),
                        quest.Points + " điểm hội" }, false, null, null, true);
            }
            var progress = new List<IxdeZaQuestStepUi>();
            // Walks the Rank enum from F up to HighestRank, so it relies on the enum values rising
            // in that order. A row is marked reached when the current rank's numeric value is at
            // least that row's value. If the player's rank sits two steps above F, the first three
            // rows are shown as done.
            for (IsekaiAdventurerGuild.Rank rank = IsekaiAdventurerGuild.Rank.F; rank <= IsekaiAdventurerGuild.HighestRank; rank++)
            { progress.Add(new IxdeZaQuestStepUi(IsekaiAdventurerGuild.RankName(rank) + ": "
                + IsekaiAdventurerGuild.PointsFor(rank) + " điểm", (int)state.Rank >= (int)rank)); }
            yield return new IxdeZaQuestUiEntry("isekai_adventurer_guild_card",
                IxdeZa.UI.IxdeZaQuestKind.MainStory, "Thẻ hội · " + IsekaiAdventurerGuild.RankName(state.Rank),
                IsekaiAdventurerGuild.CardSummary(state), progress, "Hội Mạo Hiểm Giả", null, null, false, null, null, true);
        }
        #endregion

        #region Voxel neighbours
        /// <summary>
        /// Lazily yields up to six face-adjacent addresses in this order: above, below, +x, -x, +z,
        /// -z. Any step the layout rejects is left out, so cells at the grid edge yield fewer
        /// neighbours.
        /// </summary>
        private static IEnumerable<VoxelAddress> Neighbours(VoxelGridLayout layout, VoxelAddress at)
        {
            VoxelAddress above = default, below = default, east = default, west = default, north = default, south = default;
            if (layout.TryStepAbove(at, out above)) { yield return above; }
            if (layout.TryStepBelow(at, out below)) { yield return below; }
            if (layout.TryStep(at, 1, 0, 0, out east)) { yield return east; }
            if (layout.TryStep(at, -1, 0, 0, out west)) { yield return west; }
            if (layout.TryStep(at, 0, 0, 1, out north)) { yield return north; }
            if (layout.TryStep(at, 0, 0, -1, out south)) { yield return south; }
        }
        #endregion

        #region Creature spawn preparation
        /// <summary>
        /// Fills _preparedCreatureSpawns with species and positions for the active pack and
        /// generation preset, placing them around the landmark's moonfall centre.
        /// </summary>
        private IEnumerator PrepareIdentityCreatureSpawns(int attemptEpoch)
        {
            VoxelPlay4CreatureSpawnSurface surface = null;
            // The list is cleared first, so every early exit below leaves it empty rather than
            // holding entries from an earlier attempt.
            _preparedCreatureSpawns.Clear();
            ContentKey generationPreset = _selectedGenerationPresetKey ?? BuiltInWorldPackIds.IsekaiWorldGeneration;
            IReadOnlyList<BuiltInCreatureSpawnRow> rows = BuiltInCreatureSpawns.ForWorld(_activePack.RootManifest.Id, generationPreset);
            if (rows.Count == 0) { yield break; }
            IsekaiLandmarkGenerator landmark = FindFirstLandmarkGenerator();
            if (landmark == null) { yield break; }
            // A single deadline covers both waiting loops. Time spent waiting for terrain details
            // reduces the time left for waiting on columns.
            float deadline = Time.realtimeSinceStartup + 120f;
            while (!landmark.HasGatheringNodePositions || landmark.IsGenerationInProgress)
            {
                // If a newer startup attempt has begun, this coroutine stops silently and leaves
                // that attempt in charge.
                if (attemptEpoch != _runtimeAttemptEpoch) { yield break; }
                if (!CheckGenerationHealth()) { yield break; }
                if (Time.realtimeSinceStartup >= deadline)
                { FailRuntimeStartup("Creature spawn timed out waiting for generated terrain details.", attemptEpoch); yield break; }
                yield return null;
            }
            ContentKey[] species = new ContentKey[rows.Count];
            for (int index = 0; index < rows.Count; index++) { species[index] = rows[index].Creature; }
            // The persisted population is validated against the species of every row before any
            // columns are requested.
            IsekaiCreatureSceneController.ValidatePersistedPopulation(_activePack, species);
            surface = new VoxelPlay4CreatureSpawnSurface(environment);
            var candidates = new List<(BuiltInCreatureSpawnRow row, int x, int z, int floorY)>();
            uint seed = (uint)environment.world.seed;
            WorldCreatureInteractionDefinition interaction = default;
            int offsetX = default, offsetZ = default;
            foreach (BuiltInCreatureSpawnRow row in rows)
            {
                // A spawn row whose species has no creature interaction in the active pack stops
                // preparation with an exception.
                if (!_activePack.TryGetCreatureInteraction(row.Creature, out interaction))
                { throw new InvalidOperationException("Spawn species is not registered in the active frozen pack."); }
                for (int attempt = 0; attempt < row.Attempts; attempt++)
                {
                    row.Candidate(seed, attempt, out offsetX, out offsetZ);
                    // Candidate offsets are added to the rounded moonfall centre. For example, a
                    // centre x of 100.4 rounds to 100, and an offset of -7 gives x 93.
                    int x = Mathf.RoundToInt(landmark.MoonfallCenterPosition.x) + offsetX;
                    int z = Mathf.RoundToInt(landmark.MoonfallCenterPosition.z) + offsetZ;
                    int floorY;
                    // A candidate is kept only if it lies outside non-route landmarks and its
                    // column can be prepared. The floor Y it reports is stored for later
                    // placement.
                    if (!IsInsideNonRouteLandmark(landmark, x, z) && surface.Prepare(x, z, out floorY))
                    { candidates.Add((row, x, z, floorY)); }
                }
            }
            // Waits until every kept candidate column is populated, because TryPlace below needs
            // loaded voxels.
            while (!AreAllCandidatesReady(surface, candidates))
            {
                if (attemptEpoch != _runtimeAttemptEpoch) { yield break; }
                if (!CheckGenerationHealth()) { yield break; }
                if (Time.realtimeSinceStartup >= deadline)
                { FailRuntimeStartup("Creature spawn timed out waiting for populated voxel columns.", attemptEpoch); yield break; }
                yield return null;
            }
            AbilityVector position = default;
            foreach (BuiltInCreatureSpawnRow row in rows)
            {
                // Candidates are tried in the order they were added, and any position near an
                // already prepared spawn is skipped. With Count 3 and ten candidates, the loop
                // stops after the third successful placement.
                int placed = 0;
                for (int index = 0; index < candidates.Count; index++)
                {
                    var candidate = candidates[index];
                    if (ReferenceEquals(candidate.row, row) && surface.TryPlace(candidate.x, candidate.z, candidate.floorY, out position) && !HasNearbyPreparedSpawn(position))
                    {
                        _preparedCreatureSpawns.Add((row.Creature, position));
                        if (++placed == row.Count) { break; }
                    }
                }
                // If no candidate of the row could be placed and a village approach exists, one
                // fallback position is resolved near that approach.
                if (placed == 0 && IxdeZaWorldSelection.TryGetIsekaiVillageApproach(environment, out Vector3 approach))
                {
                    // The height callback grounds the resolved position on a voxel floor when the
                    // column can be prepared and placed on. Otherwise it keeps the y value it was
                    // given.
                    Vector3 resolved = IsekaiNetworkCreatureLayout.Resolve(row.Creature, approach, pos =>
                    {
                        int x = Mathf.RoundToInt(pos.x);
                        int z = Mathf.RoundToInt(pos.z);
                        int floorY;
                        AbilityVector grounded = default;
                        if (surface.Prepare(x, z, out floorY) && surface.TryPlace(x, z, floorY, out grounded)) { return (float)grounded.Y; }
                        return pos.y;
                    });
                    _preparedCreatureSpawns.Add((row.Creature, new AbilityVector(resolved.x, resolved.y, resolved.z)));
                }
            }
        }

        /// <summary>
        /// Places the two fixed legacy creatures, the forest sprite and the road mimic, and
        /// registers them as ability actors.
        /// </summary>
        private IEnumerator PrepareLegacyCreatureActors(int attemptEpoch)
        {
            EntityId[] creatures = new EntityId[] { _forestSpriteEntity, _roadMimicEntity };
            // A restored save must already contain both actors. Their saved poses are kept, and no
            // placement is done.
            if (HasRestoredSave)
            {
                foreach (EntityId creature in creatures)
                {
                    if (!_abilityAuthority.TryGetActor(creature, out AbilityActorRuntimeSnapshot _))
                    { throw new InvalidOperationException("Legacy save is missing a creature pose: " + creature); }
                }
                yield break;
            }
            IsekaiLandmarkGenerator landmark = FindFirstLandmarkGenerator();
            // Without a landmark, the creatures are placed 4 blocks left and right of the
            // controller (or of this object) and 6 blocks forward, at block centres. An origin of
            // (10.7, y, 20.2) gives x values 6.5 and 14.5 at z 26.5.
            if (landmark == null)
            {
                Vector3 origin = controller != null ? controller.transform.position : transform.position;
                for (int index = 0; index < creatures.Length; index++)
                {
                    float x = Mathf.Floor(origin.x) + (index == 0 ? -4f : 4f) + 0.5f;
                    float z = Mathf.Floor(origin.z) + 6f + 0.5f;
                    float ground = GeneratorGroundHeight(x, z);
                    // If the generator height is NaN or infinite, the origin's y is used instead.
                    float y = float.IsNaN(ground) || float.IsInfinity(ground) ? origin.y : Mathf.Floor(ground) + AbyssGaugeInterval;
                    _abilityAuthority.RegisterActor(creatures[index], new AbilityVector(x, y, z), null, null, 0u);
                }
                yield break;
            }
            float deadline = Time.realtimeSinceStartup + 120f;
            // This wait also covers pending native publication, because placement below uses
            // PublishedVillageFloorY. A timeout here throws instead of calling FailRuntimeStartup.
            while (!landmark.HasGatheringNodePositions || landmark.IsGenerationInProgress || landmark.IsNativePublicationPending)
            {
                if (attemptEpoch != _runtimeAttemptEpoch) { yield break; }
                if (!CheckGenerationHealth()) { yield break; }
                if (Time.realtimeSinceStartup >= deadline)
                { throw new InvalidOperationException("Timed out waiting for legacy village publication."); }
                yield return null;
            }
            VoxelPlay4CreatureSpawnSurface surface = new VoxelPlay4CreatureSpawnSurface(environment);
            // The columns sit one block either side of the rounded centre and two blocks along z.
            // A centre of (50.6, 30.2) gives x 50 and 52 at z 32. columnsX lines up by index with
            // creatures, so the sprite takes centreX - 1.
            int centreX = Mathf.RoundToInt(landmark.MoonfallCenterPosition.x);
            int columnZ = Mathf.RoundToInt(landmark.MoonfallCenterPosition.z) + 2;
            int floorY = landmark.PublishedVillageFloorY;
            int[] columnsX = new int[] { centreX - 1, centreX + 1 };
            foreach (int columnX in columnsX)
            {
                if (!surface.PrepareColumn(columnX, columnZ, floorY))
                { throw new InvalidOperationException("Legacy creature column is outside the world bounds."); }
            }
            while (!AreAllColumnsReady(surface, columnsX, columnZ, floorY))
            {
                if (attemptEpoch != _runtimeAttemptEpoch) { yield break; }
                if (!CheckGenerationHealth()) { yield break; }
                if (Time.realtimeSinceStartup >= deadline)
                { throw new InvalidOperationException("Timed out waiting for legacy creature voxel columns."); }
                yield return null;
            }
            // Both positions are found before either actor is registered, so an obstructed floor
            // throws before anything is registered.
            AbilityVector[] positions = new AbilityVector[creatures.Length];
            for (int index = 0; index < creatures.Length; index++)
            {
                if (!surface.TryPlace(columnsX[index], columnZ, floorY, out positions[index]))
                { throw new InvalidOperationException("Published legacy creature floor is obstructed."); }
            }
            for (int index = 0; index < creatures.Length; index++)
            { _abilityAuthority.RegisterActor(creatures[index], positions[index], null, null, 0u); }
        }
        #endregion
    }
}
