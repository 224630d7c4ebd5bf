using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        #region Opening record
        // The opening's progress rides in the village ground records under OpeningRecordKey, so
        // it is saved with the structure checkpoint: the anchor's local index holds the saved step
        // number in its low three bits and the finished chores above them; Grounded marks the
        // homecoming as seen (NoteOpeningHomecoming).

        /// <summary>The opening step of this world; Done when the world has no opening.</summary>
        private IsekaiOpeningContent.Step OpeningStep =>
            _villageGroundRecords.TryGetValue(OpeningRecordKey, out StructurePlacementSaveState record)
                ? IsekaiOpeningContent.FromSaved(record.Anchor.LocalIndex & 7)
                : IsekaiOpeningContent.Step.Done;

        /// <summary>The household chores already done in this world's opening.</summary>
        private IsekaiOpeningContent.Chore OpeningChores =>
            _villageGroundRecords.TryGetValue(OpeningRecordKey, out StructurePlacementSaveState record)
                ? (IsekaiOpeningContent.Chore)(record.Anchor.LocalIndex >> 3) & IsekaiOpeningContent.Chore.All
                : IsekaiOpeningContent.Chore.None;

        /// <summary>True while the world's opening runs (begun and not yet past its last step).</summary>
        private bool IsOpeningActive => OpeningStep != IsekaiOpeningContent.Step.Done;

        /// <summary>What the player does now in the opening, with the keys as bound.</summary>
        private IsekaiOpeningContent.Objective OpeningObjective =>
            IsekaiOpeningContent.ObjectiveOf(OpeningStep, _openingMoves, OpeningChores, OpeningKeys());

        private IsekaiOpeningContent.Keys OpeningKeys()
        {
            IxdeZaGameplayInputBindingProfile bindings = _playerUi?.InputBindings
                ?? IxdeZaGameplayInputBindingProfile.Default;
            return new IsekaiOpeningContent.Keys(
                bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveForward) + " "
                + bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveLeft) + " "
                + bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveBackward) + " "
                + bindings.GetDisplayLabel(IxdeZaGameplayInputAction.MoveRight),
                bindings.GetDisplayLabel(IxdeZaGameplayInputAction.Jump),
                bindings.GetDisplayLabel(IxdeZaGameplayInputAction.Sprint),
                bindings.GetDisplayLabel(IxdeZaGameplayInputAction.Character),
                IsekaiOpeningContent.Keys.Default.Interact);
        }

        private void SetOpeningStep(IsekaiOpeningContent.Step step)
        {
            if (!_villageGroundRecords.TryGetValue(OpeningRecordKey, out StructurePlacementSaveState record)
                || OpeningStep == step) return;
            WriteOpeningRecord(step, OpeningChores, record.Grounded);
            // Each step times itself from its first serviced frame.
            _openingStepSince = -1f;
            Debug.Log("IXDEZA_OPENING step " + step);
        }

        /// <summary>Marks a household chore done; the last of them sends the player to the field.</summary>
        private void CompleteOpeningChore(IsekaiOpeningContent.Chore chore)
        {
            if (!_villageGroundRecords.TryGetValue(OpeningRecordKey, out StructurePlacementSaveState record)) return;
            IsekaiOpeningContent.Chore done = OpeningChores | chore;
            WriteOpeningRecord(OpeningStep, done, record.Grounded);
            Debug.Log("IXDEZA_OPENING chore " + chore + " done=" + done);
            if (done == IsekaiOpeningContent.Chore.All && OpeningStep == IsekaiOpeningContent.Step.Household)
                SetOpeningStep(IsekaiOpeningContent.Next(IsekaiOpeningContent.Step.Household));
        }

        private void WriteOpeningRecord(IsekaiOpeningContent.Step step, IsekaiOpeningContent.Chore chores, bool grounded)
        {
            _villageGroundRecords[OpeningRecordKey] = new StructurePlacementSaveState(
                OpeningRecordKey,
                new VoxelAddress(new ChunkCoord(0, 0, 0), (int)step | ((int)chores << 3)),
                grounded);
        }

        /// <summary>A new world asked for its opening (from the menu, or by the IXDEZA_STORY_OPENING
        /// switch set to 1; 0 turns it off) starts it at the wake.</summary>
        private void BeginOpeningRecord()
        {
            string opening = System.Environment.GetEnvironmentVariable(OpeningSwitch);
            if (_selectedPack != IxdeZaBuiltInPack.IsekaiRegionSlice || opening == "0"
                || (!_openingRequested && opening != "1")) return;
            WriteOpeningRecord(IsekaiOpeningContent.Step.Wake, IsekaiOpeningContent.Chore.None, false);
            Debug.Log("IXDEZA_OPENING begun");
        }

        /// <summary>Forgets this session's opening progress on screen (the saved step stays in the record).</summary>
        private void ResetOpeningSession()
        {
            ResetOpeningEyesOnly();
            _openingWakeStarted = false;
            _openingMonologueOpened = false;
            _openingHomecomingPending = false;
            _openingMoves = 0;
            _openingMoveHeld = 0f;
            _openingLookTurned = 0f;
            _openingStatusSeen = false;
            _openingFirstSeenAt = -1f;
            _openingStepSince = -1f;
            _openingEyesOpenedAt = -1f;
            _openingLastYaw = float.NaN;
        }
        #endregion

        #region Structure ward
        /// <summary>Binds the voxel callers to the backend and the current revision store, the
        /// structure ward armed on them.</summary>
        private void BindInitialVoxelCallers()
        {
            _structureWard ??= new StructureWard(this);
            _voxelCallers = new RootVoxelCallerBinding(_backend, _chunkRevisions) { Ward = _structureWard };
        }

        /// <summary>True when the cell lies in the ward (footprint and a two block margin) of a
        /// settled warded structure of the active dimension.</summary>
        private bool IsStructureWarded(VoxelAddress address)
        {
            if (_structurePlacementJobs == null) return false;
            int local = address.LocalIndex;
            int x = address.Chunk.X * 16 + local % 16;
            int y = address.Chunk.Y * 16 + local / 256;
            int z = address.Chunk.Z * 16 + local / 16 % 16;
            ContentKey dimension = ActiveDimension;
            for (int i = 0; i < _structurePlacementJobs.Count; i++)
            {
                StructurePlacementJob job = _structurePlacementJobs[i];
                if (job.Settled && job.Site != null && StructureSiteDimension(job.Site) == dimension
                    && job.Site.IsInsideWard(x, y, z)) return true;
            }
            return false;
        }

        /// <summary>Tells the player once in a while that a ward held the block.</summary>
        private void NoteStructureWardRejection(VoxelAddress address)
        {
            if (Time.frameCount - _structureWardNoticeFrame < 300) return;
            _structureWardNoticeFrame = Time.frameCount;
            Debug.Log("IXDEZA_STRUCTURE_WARD rejected=" + address);
            AnnounceSystem("Kết giới của công trình giữ nguyên khối này.", false);
        }
        #endregion

        #region Hitscan
        /// <summary>Hitscan items of the pack's combat profile; rows whose item or ammunition
        /// does not resolve are left out, and with none left there is no handler.</summary>
        private void ComposeHitscanRuntime()
        {
            _hitscanHandler = null;
            _nextHitscanSequence = 1;
            if (_activePack?.CombatProfile == null || _inventories == null || _abilityAuthority == null) return;
            var hitscan = new List<HitscanItemDefinition>();
            foreach (var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                if (row.Kind != BuiltInNativeItemDefinitions.RangedKind.Hitscan
                    || !_content.TryResolve(row.ItemKey, out ContentHandle item)
                    || !_content.TryResolve(row.AmmunitionKey, out ContentHandle ammunition)) continue;
                uint cooldown = (uint)Math.Max(1d, Math.Ceiling(row.CooldownSeconds * AbilityTicksPerSecond));
                hitscan.Add(new HitscanItemDefinition(item, ammunition, row.Damage, row.Range, cooldown));
            }
            if (hitscan.Count == 0) return;
            var world = new IxdeZaHitscanWorldQuery(environment, ResolveTimedProjectileBody,
                ResolveCreatureEntity, IsTimedProjectileLegalTarget);
            _hitscanHandler = new HitscanItemCommandHandler(new HitscanItemAuthority(
                _activePack, _inventories, _abilityAuthority, _activePack.CombatProfile.Health, hitscan, world));
        }

        private static EntityId ResolveCreatureEntity(Collider collider)
        {
            IsekaiCreatureActorView view = collider != null
                ? collider.GetComponentInParent<IsekaiCreatureActorView>() : null;
            return view != null ? view.EntityId : EntityId.Invalid;
        }
        #endregion

        #region Identity load
        /// <summary>
        /// The load counterpart of CompleteIdentityNewRuntime: the accepted generation is restored
        /// into fresh stores (CompleteLoad), the root adopts them in the order a new world builds
        /// them, and the ready session is adopted as restored.
        /// </summary>
        private void CompleteIdentityLoadRuntime()
        {
            OfflineWorldLoadPreparation preparation = _identityLoadPreparation;
            _actor = preparation.Actor;
            _entityIds = preparation.Entities;
            Stopwatch clock = Stopwatch.StartNew();
            RequireProjectileCustodyClearedBeforeReplacement();
            PrepareOwnedProjectileCaptureProfile();
            RefreshTimedProjectileTargetPolicy();
            if (_selectedPack == IxdeZaBuiltInPack.IsekaiAdventureV1) PrepareIdentityAbilityWorldQuery();
            LogStartupPhase("load.capture-profile", clock);
            var grid = new VoxelGridLayout(16);
            // The staged projectile custody is taken up front for the load and given back once
            // the restored authority is adopted (or the load fails).
            BeginStagedProjectileCustodyLoad(_ownedStagedCustodyAccount);
            OfflineWorldReadySession ready;
            try
            {
                ready = preparation.CompleteLoad(
                    _backend,
                    CurrentAbilityTick,
                    _abilityWorldQuery,
                    ResolveIdentityAbilityPosition,
                    CreateTimedProjectileAuthority,
                    inventories => CreateSurfaceAttachmentAuthority(inventories, _entityIds),
                    (inventories, revisions) => CreateIdentityTemplateAuthority(inventories, revisions, _entityIds),
                    _itemCatalog,
                    grid);
            }
            catch
            {
                EndStagedProjectileCustodyLoad();
                throw;
            }
            _identitySession = ready;
            LogStartupPhase("load.complete-restore", clock);
            try
            {
                OfflineGameplayRestoreResult restored = ready.RestoreResult;
                _inventories = restored.InventoryStore;
                _equipmentStore = restored.EquipmentStore;
                _progressions = restored.ProgressionStore;
                _farmingAuthority = restored.FarmingAuthority;
                _chunkRevisions = restored.ChunkRevisionStore;
                _backend.BindMutationAdmission(_chunkRevisions);
                BindInitialVoxelCallers();
                // A projectile query staged during the restore admits its chunk requests against
                // the restored revisions.
                if (_timedProjectileWorldQuery != null)
                    _timedProjectileReadiness = new IxdeZaProjectileChunkReadiness(_timedProjectileWorldQuery, 2, _chunkRevisions);
                _formulaAuthority = restored.FormulaAuthority;
                _formulaLoadoutStore = restored.AbilityLoadoutStore;
                _abilityAuthority = restored.AbilityAuthority;
                _abilityAuthority.BindDamageImmunity(IsCreativeDamageImmune);
                if (_abilityWorldQuery != null)
                {
                    _abilityWorldQuery.BindAuthority(_abilityAuthority);
                    _abilityWorldQuery.RegisterFriendlyPlayer(_actor);
                }
                ComposeIdentityDependentState();
                _gatheringAuthority.Load(restored.GatheringNodes);
                // ComposeIdentityDependentState clears the creature authority; the restored one
                // comes back after it.
                _creatureAuthority = restored.CreatureAuthority;
                ConfigureIdentityTransactions(restored.DropStore);
                AdoptWorkstations(restored.Workstations, restored.WorkstationsCapturedUnixSeconds);
                AdoptHousehold(restored.Containers, restored.RespawnAnchor);
                AdoptAppearance(restored.Appearance);
                AdoptStructurePlacements(restored.Structures);
                LogStartupPhase("load.adopt-stores", clock);
                if (restored.ProjectileAuthority != null)
                    AdoptStagedTimedProjectileAuthority(restored.ProjectileAuthority, _abilityAuthority, _inventories);
                else
                    ComposeTimedProjectilePersistenceRuntime();
                EndStagedProjectileCustodyLoad();
                ComposeMeleeRuntime();
                _surfaceAttachmentAuthority = restored.AttachmentAuthority
                    ?? CreateSurfaceAttachmentAuthority(_inventories, _entityIds);
                _templateAuthority = restored.TemplateAuthority
                    ?? CreateIdentityTemplateAuthority(_inventories, _chunkRevisions, _entityIds);
                LogStartupPhase("load.combat", clock);
                _identityLoadPreparation = null;
                AdoptReadyIdentity(ready, restored: true);
                LogStartupPhase("load.adopt", clock);
                RefreshInventory();
                InitializeSurvivalNeeds();
            }
            catch
            {
                RecoverFailedIdentityLoadAdoption(ready);
                throw;
            }
        }
        #endregion

        #region Mastery
        /// <summary>Raised for every mastery commit the authority applied.</summary>
        public event Action<MasteryAwardResult> MasteryCommitted;

        /// <summary>Announces each mastery whose level rose with the commit.</summary>
        private void AnnounceMasteryLevels(ProgressionSnapshot before, ProgressionSnapshot after)
        {
            if (before == null || after == null || _content == null) return;
            for (int i = 0; i < after.Masteries.Count; i++)
            {
                MasteryEntry entry = after.Masteries[i];
                int was = 0;
                for (int j = 0; j < before.Masteries.Count; j++)
                {
                    if (before.Masteries[j].Mastery == entry.Mastery) { was = before.Masteries[j].Level; break; }
                }
                if (entry.Level <= was) continue;
                string key = _content.GetDeclaration(entry.Mastery).Key.Value;
                string name = key.Substring(key.LastIndexOf('/') + 1).Replace('_', ' ');
                AnnounceSystem("Thông thạo " + name + " đạt cấp " + entry.Level + ".", false);
            }
        }
        #endregion

        #region Save folder
        /// <summary>An explicit save folder that wins over the command line and the editor
        /// launch options (ResolvePersistenceBasePath); set before the scene starts.</summary>
        public static string PersistenceBasePathOverride { get; set; }
        #endregion

        #region Teardown checks
        private void RequireProjectileBorrowerDrainedBeforeNativeShutdown()
        {
            TimedProjectileItemAuthority custody = RetainedTimedProjectileCustody();
            if (custody != null && !custody.IsRetired)
                throw new InvalidOperationException("Projectile borrower must drain before native shutdown and world release.");
        }

        /// <summary>Cancels the template source request in flight and finishes it, so no capture
        /// outlives the root.</summary>
        private void CloseTemplateSourceRequests()
        {
            TemplateSourceCaptureRequest request = _templateSourceRequest;
            if (request == null) return;
            request.Cancel();
            FinishTemplateSourceRequest(request);
        }

        private void OnDestroyStructureProfiling()
        {
            if (_structurePaintRecorder.Valid) _structurePaintRecorder.Dispose();
            if (_structureDetailRecorder.Valid) _structureDetailRecorder.Dispose();
        }
        #endregion

        #region System voice
        /// <summary>Shows the queued system lines, one each frame.</summary>
        private void ServiceSystemVoice()
        {
            if (_systemVoiceQueue.Count == 0) return;
            (string line, bool urgent) = _systemVoiceQueue.Dequeue();
            _systemVoiceShownAt = Time.realtimeSinceStartup;
            AnnounceSystemNow(line, urgent);
        }
        #endregion

        #region Travel veil
        /// <summary>Covers the screen after a portal trip until the arrival is released, the
        /// structures and roads near it are built and the first view has settled.</summary>
        private void BeginTravelVeil(ContentKey destination)
        {
            if (_travelVeilActive) EndTravelVeil("restart");
            _travelVeil ??= IxdeZaTravelVeil.For(gameObject);
            _travelVeil.Show(destination == BuiltInWorldPackIds.FloatingIslandsDimension
                ? "Vương quốc Thượng Khung" : "Thung lũng Bến Giới", true);
            _travelVeilActive = true;
            _travelVeilPhase = TravelVeilPhase.Arrival;
            _travelVeilStarted = Time.realtimeSinceStartup;
            _travelVeilDeadline = _travelVeilStarted + TravelVeilTimeoutSeconds;
            _travelVeilMostSites = 0;
            _travelVeilChunksAtStart = _structureSightBacklog;
            _travelVeilSettle = null;
            _travelVeilFroze = false;
            Debug.Log("IXDEZA_TRAVEL_VEIL begin dimension=" + destination);
        }

        /// <summary>Holds the controller still under the veil; EndTravelVeil gives it back.</summary>
        private void FreezeControllerForTravelVeil()
        {
            if (_travelVeilFroze || controller == null) return;
            _travelVeilControllerWas = controller.enabled;
            controller.enabled = false;
            _travelVeilFroze = true;
        }

        private void ServiceTravelVeil()
        {
            if (!_travelVeilActive) return;
            float now = Time.realtimeSinceStartup;
            if (now >= _travelVeilDeadline || controller == null)
            {
                EndTravelVeil(controller == null ? "no-controller" : "timeout");
                return;
            }
            Vector3 position = controller.transform.position;
            switch (_travelVeilPhase)
            {
                case TravelVeilPhase.Arrival:
                    _travelVeil.Report(0.1f, _travelVeil.Say("Đặt chân tới nơi", "Arriving"), null);
                    if (!IsTravelArrivalHeld) _travelVeilPhase = TravelVeilPhase.Structures;
                    break;
                case TravelVeilPhase.Structures:
                {
                    int remaining = CountNearbyStructureWork();
                    _travelVeilMostSites = Mathf.Max(_travelVeilMostSites, remaining);
                    float built = _travelVeilMostSites > 0 ? 1f - remaining / (float)_travelVeilMostSites : 1f;
                    _travelVeil.Report(0.1f + 0.5f * built, _travelVeil.Say("Dựng công trình", "Raising the buildings"),
                        remaining > 0 ? _travelVeil.Say("Còn " + remaining + " công trình", remaining + " left") : string.Empty);
                    if (remaining == 0) _travelVeilPhase = TravelVeilPhase.Roads;
                    break;
                }
                case TravelVeilPhase.Roads:
                    _travelVeil.Report(0.65f, _travelVeil.Say("Trải đường", "Laying the roads"), string.Empty);
                    if (!KingdomRoadStretchesPendingNear(position))
                    {
                        _travelVeilPhase = TravelVeilPhase.View;
                        _travelVeilSettle = WorldSettleEnabled ? BeginWorldViewSettle(position) : null;
                    }
                    break;
                case TravelVeilPhase.View:
                {
                    float fraction = 1f;
                    if (_travelVeilSettle != null && !StepWorldViewSettle(_travelVeilSettle, out fraction))
                    {
                        _travelVeil.Report(0.7f + 0.3f * fraction, _travelVeil.Say("Mở tầm nhìn", "Opening the view"), string.Empty);
                        break;
                    }
                    EndTravelVeil("arrived");
                    break;
                }
            }
        }

        private void EndTravelVeil(string reason)
        {
            if (!_travelVeilActive) return;
            _travelVeilActive = false;
            if (_travelVeilSettle != null)
            {
                EndWorldViewSettle(_travelVeilSettle, "travel");
                _travelVeilSettle = null;
            }
            if (_travelVeilFroze && controller != null) controller.enabled = _travelVeilControllerWas;
            _travelVeilFroze = false;
            if (_travelVeil != null) _travelVeil.Hide();
            Debug.Log("IXDEZA_TRAVEL_VEIL end reason=" + reason + " seconds="
                + (Time.realtimeSinceStartup - _travelVeilStarted).ToString("F1"));
        }
        #endregion

        #region Structure entry
        /// <summary>Unfinished structure work in the active dimension near the player, which holds
        /// the controller back at entry.</summary>
        private bool HasNearbyStructureWorkBeforeLift() => HasNearbyStructureWork();

        /// <summary>Unfinished structure placements of the world.</summary>
        private int PendingStructurePlacementCount
        {
            get
            {
                if (_structurePlacementJobs == null) return 0;
                int pending = 0;
                for (int i = 0; i < _structurePlacementJobs.Count; i++)
                    if (!_structurePlacementJobs[i].Finished) pending++;
                return pending;
            }
        }

        /// <summary>Lifts the voxel engine's frame budget to the settle budget for the entry; the
        /// budget it had comes back with ReleaseGeneratedChunkCreation.</summary>
        private void RaiseSettleBudget()
        {
            if (environment == null) return;
            if (_settleBudgetWas < 0L) _settleBudgetWas = environment.maxCPUTimePerFrame;
            environment.maxCPUTimePerFrame = (int)Math.Max(environment.maxCPUTimePerFrame, WorldSettleBudgetMs);
        }

        /// <summary>Notes, once each, the seconds since the entry began at which the nearby sites
        /// finished.</summary>
        private void NoteEntrySitesDone(float startedAt)
        {
            if (_structurePlacementJobs == null) return;
            Vector3 anchor = controller != null ? controller.transform.position : transform.position;
            foreach (StructurePlacementJob job in _structurePlacementJobs)
            {
                string key = job.Nominal.Key.Value;
                if (!job.Finished || _entrySitesDone.ContainsKey(key) || !IsEntryOrNearStructure(job, anchor)) continue;
                _entrySitesDone[key] = Time.realtimeSinceStartup - startedAt;
            }
        }

        private string EntrySitesSummary()
        {
            if (_entrySitesDone.Count == 0) return string.Empty;
            var parts = new List<string>(_entrySitesDone.Count);
            foreach (KeyValuePair<string, float> site in _entrySitesDone)
                parts.Add(site.Key + "@" + site.Value.ToString("F1"));
            return " sites=" + string.Join(",", parts);
        }

        /// <summary>Lets the generated chunks held back for the entry be created, and gives the
        /// voxel engine its own frame budget back.</summary>
        private void ReleaseGeneratedChunkCreation(string reason)
        {
            int released = _backend != null ? _backend.ReleaseDeferredGeneratedChunkCreation() : 0;
            if (_settleBudgetWas >= 0L && environment != null)
            {
                environment.maxCPUTimePerFrame = (int)_settleBudgetWas;
                _settleBudgetWas = -1L;
            }
            Debug.Log("IXDEZA_GENERATED_CHUNKS_RELEASED reason=" + reason + " chunks=" + released);
        }

        /// <summary>Frame rate over the first PostEntryFpsWindowSeconds after the entry.</summary>
        private IEnumerator MeasurePostEntryFrames(string reason)
        {
            float started = Time.realtimeSinceStartup;
            float last = started;
            float worst = 0f;
            int frames = 0;
            while (Time.realtimeSinceStartup - started < PostEntryFpsWindowSeconds)
            {
                yield return null;
                float now = Time.realtimeSinceStartup;
                worst = Mathf.Max(worst, now - last);
                last = now;
                frames++;
            }
            float seconds = Time.realtimeSinceStartup - started;
            Debug.Log("IXDEZA_POST_ENTRY_FPS reason=" + reason + " fps=" + (frames / Mathf.Max(seconds, 0.001f)).ToString("F1")
                + " worstMs=" + (worst * 1000f).ToString("F0"));
        }

        /// <summary>Logs the structure service when it took a long part of the frame.</summary>
        private void NoteLongFrameParts(long startedTimestamp)
        {
            double ms = (Stopwatch.GetTimestamp() - startedTimestamp) * 1000.0 / Stopwatch.Frequency;
            if (ms < 50.0) return;
            Debug.Log("IXDEZA_LONG_FRAME part=structures ms=" + ms.ToString("F0")
                + " pending=" + PendingStructurePlacementCount);
        }
        #endregion

        #region Structure service
        /// <summary>
        /// Drives the structure placements of an Isekai world once a frame: the job list is built
        /// on first use and takes the recorded placements, the home village is sited, the arrival
        /// hold, spread, village grounds, kingdom roads and far silhouettes are serviced, and the
        /// jobs near the player, then those in sight, advance within the frame budget.
        /// </summary>
        private void ServiceStructurePlacements()
        {
            if (_selectedPack != IxdeZaBuiltInPack.Isekai || _activePack == null || controller == null
                || environment == null || !environment.initialized) return;
            if (_structurePlacementJobs == null)
            {
                _structurePlacementJobs = BuildStructurePlacementJobs();
                foreach (StructurePlacementJob job in _structurePlacementJobs) ApplyStructureRecord(job);
                _structurePlacementOwner = _structurePlacementJobs;
            }
            ContentKey dimension = ActiveDimension;
            if (_structurePlacementDimension != dimension)
            {
                // A new dimension's visit settles anew; the floating islands are entered from the sky.
                _structurePlacementDimension = dimension;
                _structurePlacementSkyArrival = dimension == BuiltInWorldPackIds.FloatingIslandsDimension;
                _structureVisitSettled = false;
            }
            if (!_homeVillagePlaced && dimension == BuiltInWorldPackIds.GroundDimension) PlaceHomeVillage();
            Vector3 actor = controller.transform.position;
            HoldActorOnStructureArrival(actor);
            ServiceStructureSpread(actor, dimension);
            ServiceVillageGrounds(actor);
            ServiceKingdomRoads(actor);
            ServiceStructureFarLand();
            SweepGeneratedChunkRedraws();
            Stopwatch budget = Stopwatch.StartNew();
            do
            {
                int before = _structureProgress;
                StepStructureJobsIn(_structurePlacementJobs, actor, dimension, false);
                if (_structureProgress == before) break;
            } while (budget.ElapsedMilliseconds < StructureSiteFrameBudgetMs);
            if (OrderStructureJobsInSight(actor, dimension))
            {
                _structureSightPass = true;
                try { StepStructureJobsIn(_structureSightOrder, actor, dimension, true); }
                finally { _structureSightPass = false; }
            }
        }

        /// <summary>A structure recorded by an earlier launch stands in the saved world: it is
        /// registered once with the generated structures and needs no build.</summary>
        private bool RegisterRecordedStructure(StructurePlacementJob job)
        {
            if (!job.Recorded) return false;
            _structureGenerationJobs ??= new List<StructurePlacementJob>();
            if (!_structureGenerationJobs.Contains(job))
            {
                _structureGenerationJobs.Add(job);
                _structureGenerationRegistered++;
            }
            return true;
        }
        #endregion

        #region Voxel effects viewer
        /// <summary>The point voxel effects face and cull from: the camera, else the player.</summary>
        private Vector3 VoxelVfxViewer()
        {
            if (environment != null && environment.cameraMain != null) return environment.cameraMain.transform.position;
            return controller != null ? controller.transform.position : transform.position;
        }
        #endregion

        #region Summoning
        /// <summary>The story flags a travel rule reads, the kept summoning outcome among them (a
        /// replayed outcome counts as a recorded one).</summary>
        private WorldStoryFlagSet SummoningTravelFlags(WorldStoryFlagSet flags)
        {
            ContentKey outcome = SavedSummoningOutcome();
            return outcome.IsValid && !flags.Contains(outcome) ? flags.With(outcome) : flags;
        }

        /// <summary>Adds a laid-out button of the summoning and review cards.</summary>
        private static IxdeZaUiButtonHandle AddSummoningButton(Transform parent, string name, string label, Action onClick)
        {
            IxdeZaUiButtonHandle button = IxdeZaUiComponents.CreateButton(parent, name, label, onClick);
            SizeButton(button);
            return button;
        }

        /// <summary>
        /// The summoning choice card. From the guide stone it offers the arrival with the kept
        /// outcome; otherwise it lists the summoning event's answers. A closable card also closes
        /// with Escape or its own button.
        /// </summary>
        private void OpenSummoningDialog(bool closable, bool fromGuideStone)
        {
            if (_summoningDialog != null) return;
            _summoningDialogClosable = closable;
            var root = new GameObject("IxdeZa Summoning", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = StoryCanvasOrder;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;
            var card = new GameObject("Card", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            card.transform.SetParent(root.transform, false);
            var cardRect = (RectTransform)card.transform;
            cardRect.anchorMin = cardRect.anchorMax = cardRect.pivot = new Vector2(0.5f, 0.5f);
            cardRect.sizeDelta = new Vector2(520f, 300f);
            IxdeZaUiSystemWindow.Apply(cardRect, null, 50f, true);
            VerticalLayoutGroup layout = card.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 18, 18);
            layout.spacing = 8f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            AddSummoningLabel(card.transform, "Title", "Lời triệu hồi", 22, IxdeZaUiTheme.TextBright, 30f);
            if (fromGuideStone)
            {
                AddSummoningLabel(card.transform, "Text", "Khối pha lê kết giới rung lên. Con đường sang Vương quốc Thượng Khung đang mở.", 15, IxdeZaUiTheme.TextPrimary, 60f);
                AddSummoningButton(card.transform, "Go", "Bước qua kết giới", () => AcceptGuideStone());
                AddSummoningButton(card.transform, "Stay", "Ở lại", CloseSummoningDialog);
            }
            else
            {
                AddSummoningLabel(card.transform, "Text", "Một giọng nói vang lên trong đầu bạn: \"Hỡi người được chọn, hãy đáp lời triệu hồi.\"", 15, IxdeZaUiTheme.TextPrimary, 60f);
                foreach (WorldChoiceOption option in SummoningEvent.Options)
                {
                    ContentKey answer = option.Key;
                    string label = answer == IsekaiSummoningContent.AcceptChoice ? "Đáp lời triệu hồi"
                        : answer == IsekaiSummoningContent.RefuseChoice ? "Từ chối" : answer.Value;
                    AddSummoningButton(card.transform, "Answer", label, () =>
                    {
                        if (!AnswerSummoning(answer, out _, out string failure)) SetRejectedStatus(failure);
                    });
                }
                if (closable) AddSummoningButton(card.transform, "Close", "Đóng  (Esc)", CloseSummoningDialog);
            }
            _summoningDialog = root;
            _playerUi?.SetStoryInputCaptured(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Debug.Log("IXDEZA_SUMMONING dialog opened guideStone=" + fromGuideStone);
        }

        private void CloseSummoningDialog()
        {
            if (_summoningDialog == null) return;
            Destroy(_summoningDialog);
            _summoningDialog = null;
            _summoningDialogClosable = false;
            if (!IsDialogueOpen && _openingEyes == null) _playerUi?.SetStoryInputCaptured(false);
        }

        private bool Summon(ContentKey outcome)
        {
            if (TrySummon(outcome, out string failureReason)) return true;
            SetRejectedStatus(failureReason);
            return false;
        }

        /// <summary>
        /// The arrival for a summoning outcome: the outcome is recorded on the summoning quest
        /// (once), the card closes, the player travels through the outcome's portal, wears its
        /// arrival outfit, its hero trial begins, and its card and (unless skipped) its arrival
        /// dialogue follow.
        /// </summary>
        private bool TrySummon(ContentKey outcome, out string failureReason)
        {
            failureReason = null;
            if (!outcome.IsValid || _questProgression == null || Progression == null)
            {
                failureReason = "The summoning is unavailable.";
                return false;
            }
            if (!HasSummoningOutcome())
            {
                QuestProgressionResult begun = _questProgression.Begin(_actor, Progression.Revision, IsekaiSummoningContent.SummoningQuest);
                uint revision = begun.Snapshot?.Revision ?? Progression.Revision;
                QuestProgressionResult resolved = _questProgression.Resolve(_actor, revision, IsekaiSummoningContent.SummoningQuest, outcome);
                if (resolved.Status != QuestProgressionStatus.Accepted)
                {
                    failureReason = "The summoning outcome was refused: " + resolved.Status + ".";
                    return false;
                }
            }
            ContentKey portal = outcome == IsekaiSummoningContent.AcceptedOutcome ? IsekaiSummoningContent.HeroPortal
                : outcome == IsekaiSummoningContent.DemonLordOutcome ? IsekaiSummoningContent.DemonLordPortal
                : (SummoningRollSeed % 3UL) switch
                {
                    0UL => IsekaiSummoningContent.LostWestPortal,
                    1UL => IsekaiSummoningContent.LostEastPortal,
                    _ => IsekaiSummoningContent.LostSouthPortal,
                };
            CloseSummoningDialog();
            if (!TryTravelFromPortalSource(portal, out failureReason)) return false;
            WearOutfit(IsekaiSummoningContent.ArrivalOutfit(outcome));
            BeginHeroTrial(outcome);
            _summoningCardOutcome = outcome;
            _arrivalDialogue = _arrivalDialogueSkipped ? null : IsekaiSummoningContent.CreateArrivalDialogue(outcome);
            _arrivalDialogueSkipped = false;
            Debug.Log("IXDEZA_SUMMONING summoned outcome=" + outcome + " portal=" + portal);
            return true;
        }

        /// <summary>Once the arrival is released, shows the outcome card for SummoningCardSeconds
        /// and opens the arrival dialogue, facing its caller.</summary>
        private void ServiceSummoningOutcomeCard()
        {
            if (_travelVeilActive || IsTravelArrivalHeld) return;
            float now = Time.realtimeSinceStartup;
            if (_summoningCard != null)
            {
                if (now - _summoningCardShownAt < SummoningCardSeconds) return;
                Destroy(_summoningCard);
                _summoningCard = null;
                _summoningCardOutcome = default;
            }
            else if (_summoningCardOutcome.IsValid)
            {
                if (UnityEngine.Application.isBatchMode) _summoningCardOutcome = default;
                else ShowSummoningOutcomeCard(_summoningCardOutcome);
                _summoningCardShownAt = now;
            }
            if (_arrivalDialogue != null && !IsDialogueOpen)
            {
                FaceSummoningCaller();
                WorldDialogueSequence arrival = _arrivalDialogue;
                _arrivalDialogue = null;
                OpenStoryScene(arrival, IsekaiSummoningContent.SpeakerName);
            }
        }

        private void ShowSummoningOutcomeCard(ContentKey outcome)
        {
            var root = new GameObject("IxdeZa Summoning Outcome", typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = StoryCanvasOrder;
            var card = new GameObject("Card", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            card.transform.SetParent(root.transform, false);
            var cardRect = (RectTransform)card.transform;
            cardRect.anchorMin = cardRect.anchorMax = cardRect.pivot = new Vector2(0.5f, 0.8f);
            cardRect.sizeDelta = new Vector2(520f, 120f);
            IxdeZaUiSystemWindow.Apply(cardRect, null, 50f, true);
            VerticalLayoutGroup layout = card.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            string title = outcome == IsekaiSummoningContent.AcceptedOutcome ? "Anh hùng được triệu hồi"
                : outcome == IsekaiSummoningContent.DemonLordOutcome ? "Ma vương giáng thế" : "Kẻ lạc giữa trời";
            AddSummoningLabel(card.transform, "Title", title, 22, IxdeZaUiTheme.TextBright, 34f);
            string seal = ReceivedSeal;
            if (seal != null) AddSummoningLabel(card.transform, "Seal", seal, 15, IxdeZaUiTheme.TextPrimary, 40f);
            _summoningCard = root;
        }
        #endregion

        #region Structure arrival
        /// <summary>The arrival cell of a site, at its floor.</summary>
        private static Vector3 StructureArrivalPosition(IsekaiStructureSite site)
            => new Vector3(site.ArrivalX + 0.5f, site.ArrivalY, site.ArrivalZ + 0.5f);

        /// <summary>The actor stays pinned on its arrival cell while the travel veil stands (with
        /// the condition hold) or, otherwise, for the first StructureArrivalPinFrames frames.</summary>
        private bool StructureArrivalPinDone()
            => ArrivalHoldByCondition
                ? !_travelVeilActive
                : StructureArrivalHoldFrames - _structureArrivalHoldFrames >= StructureArrivalPinFrames;
        #endregion

        #region Template source currency
        internal sealed partial class CanonicalPaintWitnessRequest
        {
            /// <summary>The centre of the request's chunk, where Voxel Play places that chunk.</summary>
            private Vector3d Center => new Vector3d(_coordinate.X * 16d + 8d, _coordinate.Y * 16d + 8d, _coordinate.Z * 16d + 8d);

            /// <summary>Throws unless the request still matches the live root: owner thread, not
            /// canceled, within its deadline, and the same attempt, template lifetime, environment,
            /// world, generator parts, backend, content, session, bindings, world and seed.</summary>
            internal void RequireCurrent()
            {
                if (_root == null) throw new ObjectDisposedException(nameof(CanonicalPaintWitnessRequest));
                if (_thread != Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException("Canonical paint changed thread.");
                _cancellation.ThrowIfCancellationRequested();
                if (Canceled) throw new OperationCanceledException("Canonical paint was canceled.");
                CheckOriginalDeadline();
                VoxelPlayEnvironment environment = _root.environment;
                if (_root._runtimeAttemptEpoch != _epoch || _root._templateSourceLifetime != _lifetime
                    || environment == null || !ReferenceEquals(environment, _environment)
                    || _world == null || !ReferenceEquals(environment.world, _world)
                    || !ReferenceEquals(_world.terrainGenerator, _terrain)
                    || !ReferenceEquals(_root._backend, _backend) || !ReferenceEquals(_root._content, _content)
                    || !ReferenceEquals(_root._identitySession, _session) || !ReferenceEquals(_root._packBindings, _bindings)
                    || _root._identityWorldId != _worldId || _root._packSetHash != _packHash
                    || _world.seed != _seed || Switches(environment) != _switches
                    || _terrain != null && (!ReferenceEquals(_terrain.Caves, _caves)
                        || !ReferenceEquals(_terrain.SkyIslands, _sky) || !ReferenceEquals(_terrain.Strata, _strata)))
                    throw new InvalidOperationException("Canonical paint inputs changed.");
            }

            /// <summary>Claims the result once; a canceled request cannot be claimed, and a claimed
            /// one can no longer be canceled.</summary>
            private bool TryClaim()
            {
                lock (_cancelGate)
                {
                    if (_canceled || _claimed) return false;
                    _claimed = true;
                    return true;
                }
            }
        }

        private sealed partial class TemplateSourceCaptureRequest
        {
            /// <summary>Throws unless the capture still matches the live root: its thread, not
            /// canceled, (before clock admission) within its deadline, and the same attempt,
            /// template lifetime, session and generation, stores, authority, backend and last
            /// accepted placement.</summary>
            private void RequireCurrentCore(bool checkDeadline)
            {
                _root.RequireTemplateSourceThread();
                if (_cancellation.IsCancellationRequested || Volatile.Read(ref _outcome) == 1)
                    throw new OperationCanceledException("Template source capture was canceled.");
                if (checkDeadline && Deadline.Remaining <= TimeSpan.Zero)
                    throw new TimeoutException("Template source capture exceeded its deadline.");
                if (_root._runtimeAttemptEpoch != _epoch || _root._templateSourceLifetime != _lifetime
                    || !ReferenceEquals(_root._identitySession, _session) || _session.Generation != _sessionGeneration
                    || _root.SaveGeneration != _generation
                    || !ReferenceEquals(_root._inventories, _inventories) || !ReferenceEquals(_root._chunkRevisions, _revisions)
                    || !ReferenceEquals(_root._templateAuthority, Authority) || !ReferenceEquals(_root._backend, Backend)
                    || Authority.LastAcceptedSequence(Actor) != _acceptedSequence)
                    throw new InvalidOperationException("Template source capture is no longer current.");
            }

            internal sealed partial class PreparedPassiveValidation
            {
                private void RequireThread()
                {
                    if (_thread != Thread.CurrentThread.ManagedThreadId)
                        throw new InvalidOperationException("Prepared ROOT validation belongs to its owner thread.");
                }

                /// <summary>Throws unless this is still the request's open, idle validation over the
                /// request's current inputs, bindings and content.</summary>
                internal void RequireCurrent()
                {
                    RequireThread();
                    TemplateSourceCaptureRequest request = _request;
                    if (_closed || _busy || request == null || !ReferenceEquals(request._preparedValidation, this))
                        throw new InvalidOperationException("Prepared ROOT validation is not the open owner.");
                    request.RequireCurrentAfterClockAdmission();
                    IxdeZaOfflineCompositionRoot root = request._root;
                    if (!ReferenceEquals(IxdeZaWorldSelection.LoadedPackBindingRegistry, _bindingRegistry)
                        || !ReferenceEquals(root._packBindings, _bindings) || !ReferenceEquals(root._content, _content)
                        || !ReferenceEquals(request.ModelFence, _model) || !ReferenceEquals(request.SeedInputs, _seed)
                        || !ReferenceEquals(request.ColumnInputs, _columnSource)
                        || !ReferenceEquals(request.MaterialInputs, _materialSource)
                        || !ReferenceEquals(request.ProducerInputs, _producerSource))
                        throw new InvalidOperationException("Prepared ROOT validation inputs changed.");
                }

                /// <summary>Takes the transfer images the staged transfer will retire, once.</summary>
                internal void PrepareTransferCleanup(NativeTreeModelImage models, NativeTreeRingImage ring,
                    NativeCurrentChunkDataImage current, NativeRequiredCurrentChunkDataGroupImage group)
                {
                    RequireThread();
                    if (_closed || _busy || _imageModels != null || _imageRing != null
                        || _imageCurrent != null || _imageGroup != null)
                        throw new InvalidOperationException("Prepared ROOT transfer cleanup is already owned.");
                    _imageModels = models;
                    _imageRing = ring;
                    _imageCurrent = current;
                    _imageGroup = group;
                }

                /// <summary>Throws unless the retirement still transfers the images taken by
                /// PrepareTransferCleanup.</summary>
                internal void ValidateTransferCleanup()
                {
                    RequireThread();
                    NativeRootSourceRetirementHandle retirement = _request?.Retirement;
                    if (_closed || retirement == null
                        || !ReferenceEquals(retirement.TransferModels, _imageModels)
                        || !ReferenceEquals(retirement.TransferRing, _imageRing)
                        || !ReferenceEquals(retirement.TransferCurrent, _imageCurrent)
                        || !ReferenceEquals(retirement.TransferGroup, _imageGroup))
                        throw new InvalidOperationException("Prepared ROOT transfer images changed.");
                }
            }
        }
        #endregion

        #region Empty chunk admission
        private sealed partial class BoundedEmptyAttempt
        {
            /// <summary>Before entry nothing the attempt observed may have moved: its thread and
            /// identities, not yet entered, the chunk dictionary at the same version, entries and
            /// counts, and the row still absent or the same CLR-null row.</summary>
            private void RequirePreentry()
            {
                Need(!_entered && !_joined && _thread == Thread.CurrentThread.ManagedThreadId, "pre-entry owner");
                Need(ReferenceEquals(_identityEnvironment.Target, _environment)
                    && ReferenceEquals(_environment.world, _world), "pre-entry identity");
                Need(ReferenceEquals(Read(_environment, "cachedChunks"), _cache), "pre-entry chunk dictionary");
                Need((int)_versionField.GetValue(_cache) == _version
                    && ReferenceEquals(_entriesField.GetValue(_cache), _entries)
                    && (int)_countField.GetValue(_cache) == _used && _cache.Count == _count, "pre-entry dictionary layout");
                bool present = _cache.TryGetValue(_hash, out CachedChunk row);
                Need(present ? ReferenceEquals(row, _prior) && ReferenceEquals(row.chunk, null) : _prior == null,
                    "pre-entry row");
            }
        }

        private sealed partial class KnownEmptyCompletion
        {
            private static readonly ChunkCoord[] FaceSteps =
            {
                new ChunkCoord(0, 1, 0), new ChunkCoord(0, -1, 0), new ChunkCoord(-1, 0, 0),
                new ChunkCoord(1, 0, 0), new ChunkCoord(0, 0, 1), new ChunkCoord(0, 0, -1),
            };

            private static object ReadIfPresent(object target, string name)
                => target.GetType().GetField(name, Fields)?.GetValue(target);

            /// <summary>
            /// Observes what the completion rests on: the environment's chunk dictionary and the
            /// coordinate's row, the chunk pool, its loaded count and current slot, the candidate in
            /// that slot (its graph checked), and the six neighbours' rows and chunks. An engine
            /// without these is an unsupported setup.
            /// </summary>
            private void Capture()
            {
                Need(_thread == Thread.CurrentThread.ManagedThreadId && _environment != null
                    && _environment.initialized && ReferenceEquals(_environment.world, _world), "capture owner");
                _cache = ReadIfPresent(_environment, "cachedChunks") as Dictionary<long, CachedChunk>;
                Profile(_cache != null && _cache.GetType() == typeof(Dictionary<long, CachedChunk>), "chunk dictionary");
                _cacheCount = _cache.Count;
                _cache.TryGetValue(_hash, out _row);
                _pool = ReadIfPresent(_environment, "chunksPool") as VoxelChunk[];
                _root = ReadIfPresent(_environment, "chunksRoot") as Transform;
                object loaded = ReadIfPresent(_environment, "chunksPoolLoadIndex");
                object current = ReadIfPresent(_environment, "chunksPoolCurrentIndex");
                Profile(_pool != null && _root != null && loaded is int && current is int, "chunk pool");
                _loaded = (int)loaded;
                _current = (int)current;
                Profile(_current >= 0 && _current < _loaded && _loaded <= _pool.Length, "pool cursor");
                _candidate = _pool[_current];
                RequireCandidateGraph();
                _voxels = _candidate.voxels;
                _visual = _candidate.mf.sharedMesh;
                _collider = Read(_candidate, "preparedColliderMesh") as Mesh;
                for (int face = 0; face < FaceSteps.Length; face++)
                {
                    var coordinate = new ChunkCoord(_coordinate.X + FaceSteps[face].X,
                        _coordinate.Y + FaceSteps[face].Y, _coordinate.Z + FaceSteps[face].Z);
                    _cache.TryGetValue(CanonicalPaintWitnessRequest.NativeHash(coordinate), out CachedChunk row);
                    VoxelChunk chunk = row != null ? row.chunk : null;
                    _neighbors[face] = new Neighbor
                    {
                        Coordinate = coordinate,
                        Row = row,
                        Chunk = chunk,
                        Voxels = chunk != null ? chunk.voxels : null,
                        Mesh = chunk != null && chunk.isRendered,
                        Populated = chunk != null && chunk.isPopulated,
                    };
                }
            }

            /// <summary>Before the candidate is installed, everything Capture observed must still
            /// hold: owner thread, the same world and dictionary size, the candidate's graph and
            /// voxels, and each neighbour's row.</summary>
            internal void RequirePreentry()
            {
                Need(_thread == Thread.CurrentThread.ManagedThreadId && !_joined && _storage != null
                    && _candidate != null && _neighbors != null, "pre-entry owner");
                Need(ReferenceEquals(_environment.world, _world) && _cache.Count == _cacheCount, "pre-entry chunk dictionary");
                RequireCandidateGraph();
                Need(ReferenceEquals(_candidate.voxels, _voxels), "pre-entry candidate voxels");
                for (int face = 0; face < _neighbors.Length; face++)
                {
                    _cache.TryGetValue(CanonicalPaintWitnessRequest.NativeHash(_neighbors[face].Coordinate), out CachedChunk row);
                    Need(ReferenceEquals(row, _neighbors[face].Row), "pre-entry " + Face(face) + " neighbour row");
                }
            }
        }
        #endregion

        #region Structure earthworks
        /// <summary>The ground a structure's earthworks see: the job's sampled height lattice at the
        /// column; unknown without a lattice or where it holds no finite height.</summary>
        private static bool StructureSampledGround(StructurePlacementJob job, int worldX, int worldZ, out int groundY)
        {
            groundY = 0;
            if (job.Heights == null || job.LatticeCountX < 2 || job.LatticeCountZ < 2) return false;
            float height = StructureLatticeHeight(job, worldX, worldZ);
            if (float.IsNaN(height) || float.IsInfinity(height)) return false;
            groundY = Mathf.FloorToInt(height);
            return true;
        }

        /// <summary>A gap under the floor is filled where the floor above it is sealed: the
        /// blueprint is solid in the column within <paramref name="depth"/> layers from its ground
        /// level.</summary>
        private static bool GapFillsSealed(IsekaiStructureSite site, int localX, int localZ, int depth)
        {
            var blueprint = site.Blueprint;
            for (int y = Mathf.Max(0, site.GroundLocalY); y < Mathf.Min(blueprint.SizeY, site.GroundLocalY + depth); y++)
            {
                if (blueprint.TryGetVoxel(localX, y, localZ, out ContentKey _)) return true;
            }
            return false;
        }

        /// <summary>
        /// How a grounded site follows the land instead of sitting on one flat floor: the columns
        /// its buildings (and the arrival) need flat stay level, the others lift or sink with the
        /// sampled land (TerrainFollowPlanner); columns holding nothing but the blueprint's ground
        /// sheet are left to the land itself, and the sheet elsewhere takes the local turf and soil.
        /// </summary>
        private static StructureLandFollow PlanStructureLandFollow(StructurePlacementJob job, StructurePrepareContext context)
        {
            IsekaiStructureSite site = job.Site;
            var blueprint = site.Blueprint;
            int sizeX = blueprint.SizeX, sizeY = blueprint.SizeY, sizeZ = blueprint.SizeZ;
            ContentHandle[] cells = job.Cells;
            int sheetY = site.GroundLocalY;
            var follow = new StructureLandFollow
            {
                SheetY = sheetY,
                Ground = context.Ground,
                Turf = context.Turf,
                Soil = context.Soil,
                Sheet = MostCommonLayer(cells, sizeX, sizeZ, sheetY),
                Under = MostCommonLayer(cells, sizeX, sizeZ, sheetY - 1),
                Highest = int.MinValue,
                Lowest = int.MaxValue,
            };
            int count = sizeX * sizeZ;
            var tops = new int[count];
            var land = new int?[count];
            follow.Bare = new bool[count];
            int floor = site.OriginY + sheetY - 1;
            for (int z = 0; z < sizeZ; z++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    int column = z * sizeX + x;
                    int top = -1;
                    bool onlyGround = true;
                    for (int y = 0; y < sizeY; y++)
                    {
                        if (!cells[(y * sizeZ + z) * sizeX + x].IsValid) continue;
                        top = y;
                        if (y < 0 || y > sheetY || !follow.IsGround(cells, sizeX, sizeZ, x, y, z)) onlyGround = false;
                    }
                    tops[column] = top;
                    follow.Bare[column] = top >= 0 && onlyGround;
                    if (StructureSampledGround(job, site.OriginX + x, site.OriginZ + z, out int groundY))
                        land[column] = groundY - floor;
                }
            }
            var anchors = new List<(int X, int Z)> { (site.ArrivalX - site.OriginX, site.ArrivalZ - site.OriginZ) };
            bool[] level = TerrainFollowPlanner.FindLevelColumns(sizeX, sizeZ, tops, sheetY, anchors, StructureLandFollowSettings);
            follow.Lift = TerrainFollowPlanner.PlanOffsets(sizeX, sizeZ, level, land, StructureLandFollowSettings);
            for (int column = 0; column < count; column++)
            {
                // A column kept level never goes bare.
                if (level[column]) { follow.Bare[column] = false; follow.LevelColumns++; }
                if (follow.Bare[column]) follow.BareColumns++;
                int lift = follow.Lift[column];
                if (lift > 0) follow.Lifted++;
                else if (lift < 0) follow.Sunk++;
                follow.Highest = Mathf.Max(follow.Highest, lift);
                follow.Lowest = Mathf.Min(follow.Lowest, lift);
            }
            return follow;
        }

        /// <summary>The valid cell found most often in one layer of the blueprint; invalid for a
        /// layer outside it or holding none.</summary>
        private static ContentHandle MostCommonLayer(ContentHandle[] cells, int sizeX, int sizeZ, int y)
        {
            if (y < 0 || (y + 1) * sizeX * sizeZ > cells.Length) return default;
            var counts = new Dictionary<ContentHandle, int>();
            ContentHandle best = default;
            int bestCount = 0;
            for (int i = y * sizeX * sizeZ; i < (y + 1) * sizeX * sizeZ; i++)
            {
                if (!cells[i].IsValid) continue;
                counts.TryGetValue(cells[i], out int seen);
                counts[cells[i]] = ++seen;
                if (seen > bestCount) { bestCount = seen; best = cells[i]; }
            }
            return best;
        }

        private sealed partial class StructureLandFollow
        {
            /// <summary>How far the earthworks floor sinks under a column (the negative of its
            /// lift); 0 outside the site.</summary>
            public int DepressAt(int sizeX, int sizeZ, int localX, int localZ)
            {
                if (localX < 0 || localZ < 0 || localX >= sizeX || localZ >= sizeZ) return 0;
                return -Lift[localZ * sizeX + localX];
            }
        }

        /// <summary>
        /// Where the generated land rises inside the footprint above the structure's ground level
        /// (overhangs the sampled lattice misses), it is cut away up to the structure's top; cells
        /// the structure or its earthworks already write are left to them.
        /// </summary>
        private static void AddGeneratedCutClearance(StructurePlacementJob job, StructurePrepareContext context,
            Dictionary<ChunkCoord, List<VoxelWrite>> writes, List<ChunkCoord> chunks)
        {
            Terrain3DGenerator terrain = context.SurfaceTerrain;
            IsekaiStructureSite site = job.Site;
            var blueprint = site.Blueprint;
            int baseY = site.OriginY + site.GroundLocalY;
            int topY = site.OriginY + blueprint.SizeY;
            var written = new Dictionary<ChunkCoord, ulong[]>(writes.Count);
            foreach (List<VoxelWrite> list in writes.Values)
                for (int i = 0; i < list.Count; i++) MarkStructureCellWritten(written, list[i].Address);
            var scratch = new float[Mathf.Max(1, context.SurfaceScratchLength)];
            double scan = terrain.maxHeight - terrain.minHeight + 8;
            for (int z = 0; z < blueprint.SizeZ; z++)
            {
                for (int x = 0; x < blueprint.SizeX; x++)
                {
                    if (!StructurePlacementPlans.HollowInfluenced(site, context.Host, x, z)) continue;
                    int worldX = site.OriginX + x, worldZ = site.OriginZ + z;
                    if (!terrain.TryGetSurfaceYNear(worldX + 0.5, terrain.maxHeight, worldZ + 0.5, scratch, scan, out double surface)
                        || double.IsNaN(surface) || surface < baseY) continue;
                    int cleared = 0;
                    for (int y = baseY; y <= Mathf.Min((int)Math.Floor(surface), topY); y++)
                    {
                        VoxelAddress address = StructureWorldAddress(worldX, y, worldZ);
                        if (!MarkStructureCellWritten(written, address)) continue;
                        AddStructureWrite(writes, chunks, new VoxelWrite(address, VoxelValue.Empty));
                        cleared++;
                    }
                    if (cleared == 0) continue;
                    job.GeneratedCutCleared += cleared;
                    job.GeneratedCutColumns++;
                }
            }
        }
        #endregion

        #region Village grounds
        /// <summary>Plans the banks beside village road cells against the generated ground (the
        /// top solid block one below the surface rounded up), keeping off the footprints, field
        /// and bank keep-outs, and hands each run to the ground group of its column.</summary>
        private EarthworksPlan PlanVillageRoadEarthworks(List<EarthworksRoadCell> cells, EarthworksSettings settings)
        {
            EarthworksPlan plan = EarthworksPlanner.PlanRoad(cells,
                new EarthworksGround((int x, int z, out int groundY) =>
                {
                    float surface = GeneratorGroundHeight(x + 0.5d, z + 0.5d);
                    bool known = !float.IsNaN(surface) && !float.IsInfinity(surface);
                    groundY = known ? Mathf.CeilToInt(surface) - 1 : 0;
                    return known;
                }),
                settings,
                (x, z) =>
                {
                    var column = new Vector2Int(x, z);
                    return _villageFootprint != null && _villageFootprint.Contains(column)
                        || _villageFieldKeepOut.Contains(column)
                        || _villageBankKeepOut != null && _villageBankKeepOut.Contains(column);
                });
            foreach (EarthworksRun run in plan.Runs)
                VillageGroundGroupFor(new Vector2Int(run.X, run.Z)).Earthworks.Add(run);
            return plan;
        }

        /// <summary>
        /// Lays one rice field. Every column's surface must be readable (otherwise false, to try
        /// again later); an outer field that does not fit is skipped. Each basin takes the lower
        /// median of its surfaces, held within MaxStep of the basin before it; the ground is cut
        /// or filled with plain earth to the basin's level and each bund stands BundRise above its
        /// basin. The basins are recorded, so a load finds the field laid, and a rice field is sown.
        /// </summary>
        private bool TryLayVillagePaddy(VillagePaddy paddy)
        {
            var surfaces = new Dictionary<Vector2Int, int>();
            for (int z = 0; z < paddy.Depth; z++)
            {
                for (int x = 0; x < paddy.Width; x++)
                {
                    var column = new Vector2Int(paddy.X0 + x, paddy.Z0 + z);
                    if (TryFindVillageSurface(column, out int surface, out bool loaded)) surfaces[column] = surface;
                    else if (!loaded) return false;
                }
            }
            if (paddy.Outer && !IsOuterPaddyFit(paddy, surfaces, out string reason))
            {
                paddy.Skipped = true;
                Debug.Log("IXDEZA_PADDY_SKIPPED field=" + paddy.Index + " reason=" + reason);
                return false;
            }
            ContentHandle earthHandle = default;
            if (!_content.TryResolve(ContentKey.Parse(PlainEarthVoxel), out earthHandle) || !earthHandle.IsValid)
            {
                paddy.Skipped = true;
                return false;
            }
            var earth = new VoxelValue(earthHandle);
            int previous = int.MinValue;
            var levels = new List<int>();
            for (int basin = 0; basin < paddy.Basins.Length; basin++)
            {
                levels.Clear();
                for (int z = 0; z < paddy.Depth; z++)
                    for (int x = 0; x < paddy.Width; x++)
                        if (paddy.BasinOf[z * paddy.Width + x] == basin
                            && surfaces.TryGetValue(new Vector2Int(paddy.X0 + x, paddy.Z0 + z), out int surface))
                            levels.Add(surface);
                int level;
                if (levels.Count > 0)
                {
                    levels.Sort();
                    level = levels[(levels.Count - 1) / 2];
                    if (previous != int.MinValue)
                        level = Mathf.Clamp(level, previous - paddy.Settings.MaxStep, previous + paddy.Settings.MaxStep);
                }
                else if (previous != int.MinValue) level = previous;
                else return false;
                paddy.BasinLevels[basin] = level;
                previous = level;
            }
            BeginVillageGroundWrites();
            for (int z = 0; z < paddy.Depth; z++)
            {
                for (int x = 0; x < paddy.Width; x++)
                {
                    int worldX = paddy.X0 + x, worldZ = paddy.Z0 + z;
                    int level = paddy.LevelOf(x, z);
                    int top = paddy.Cells[z * paddy.Width + x] == TerraceFieldCell.Bund
                        ? level + paddy.Settings.BundRise : level;
                    int surface = surfaces.TryGetValue(new Vector2Int(worldX, worldZ), out int known) ? known : top;
                    for (int y = surface + 1; y <= top; y++)
                        AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(worldX, y, worldZ), earth));
                    for (int y = top + 1; y <= surface; y++)
                        AddVillageGroundWrite(new VoxelWrite(StructureWorldAddress(worldX, y, worldZ), VoxelValue.Empty));
                    ClearVillageGrowth(new Vector2Int(worldX, worldZ), top + 1, top + VillageClearHeight);
                }
            }
            if (!CommitVillageFieldWrites()) return false;
            for (int basin = 0; basin < paddy.Basins.Length; basin++)
            {
                ContentKey key = PaddyKey(paddy.Index, basin);
                _villageGroundRecords[key] = new StructurePlacementSaveState(key,
                    StructureWorldAddress(paddy.X0 + paddy.Basins[basin].X0, paddy.BasinLevels[basin], paddy.Z0 + paddy.Basins[basin].Z0),
                    true);
            }
            paddy.Laid = true;
            VillagePaddiesLaid++;
            Debug.Log("IXDEZA_PADDY laid field=" + paddy.Index + " basins=" + paddy.Basins.Length + " outer=" + paddy.Outer);
            if (paddy.Rice) SowPaddyCells(paddy, "laid");
            return true;
        }
        #endregion
    }
}
