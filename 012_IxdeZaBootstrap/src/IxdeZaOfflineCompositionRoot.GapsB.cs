using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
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
            OfflineWorldReadySession ready = preparation.CompleteLoad(
                _backend,
                CurrentAbilityTick,
                _abilityWorldQuery,
                ResolveIdentityAbilityPosition,
                CreateTimedProjectileAuthority,
                inventories => CreateSurfaceAttachmentAuthority(inventories, _entityIds),
                (inventories, revisions) => CreateIdentityTemplateAuthority(inventories, revisions, _entityIds),
                _itemCatalog,
                grid);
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
    }
}
