/*
 * Exposes the offline runtime's authorities, stores and read-only snapshots to other code, and
 * runs the formula editor between the UI and the formula authority. Editor models are built by
 * checking readiness and the actor's progression, loadout and equipment, then projecting a piece
 * palette from learned knowledge. From there a model either copies the active pack's first
 * template or is refreshed from an owned canonical draft. Editor commands are fenced on the
 * progression revision, checked against the active templates and learned pieces, and dispatched to
 * the authority's create, update, delete or compile-and-equip calls. Every reply carries the
 * current progression and loadout revisions where known, and the file also builds the player UI
 * snapshot and gates casting on mana.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        public ContentHandle SampleItemContent => _sampleItemContent;
        public FrozenContentRegistry Content => _content;

        /// <summary>
        /// Resolves the key to a handle and rejects anything not declared as a voxel. It then takes
        /// the binding that FindSingleVoxelBinding returns from the pack's voxel bindings and looks
        /// the runtime voxel up by that binding's definition name. It throws rather than returning
        /// null, so callers always get a voxel that exists in the running environment.
        /// </summary>
        internal VoxelDefinition ResolveSceneProbeVoxel(ContentKey key)
        {
            var handle = _content.Resolve(key);
            if (_content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                throw new InvalidOperationException("Scene probe content must be a voxel.");
            var binding = FindSingleVoxelBinding(_packBindings.VoxelBindings, handle);
            var voxel = environment.GetVoxelDefinition(binding.Definition.name);
            if (voxel == null)
                throw new InvalidOperationException("Scene probe voxel is absent from the active runtime.");
            return voxel;
        }

        public FrozenItemCatalog ItemCatalog => _itemCatalog;
        public WorldGameplayMode GameplayMode => _selectedGameplayMode;
        public bool SupportsCreativeInventoryUi => HasCreativeInventoryAuthority();
        public InventorySnapshot Inventory => _inventory;
        /// <summary>
        /// Yields null when there is no progression store, the actor id is invalid, or the store
        /// has no snapshot for the actor.
        /// </summary>
        public ProgressionSnapshot Progression => _progressions != null && _actor.IsValid && _progressions.TryGetSnapshot(_actor, out var progression) ? progression : null;
        public QuestProgressionRuntime QuestProgression => _questProgression;
        public EntityId ActorEntityId => _actor;
        public CreatureInteractionAuthority CreatureAuthority => _creatureAuthority;
        public IsekaiCreatureSceneController CreatureScene => _creatureScene;
        public IsekaiGuildGameplayRuntime GuildGameplay => _guildGameplay;
        public MasteryAuthority MasteryAuthority => _masteryAuthority;
        public PermanentUnlockAuthority PermanentUnlockAuthority => _permanentUnlockAuthority;
        /// <summary>
        /// Whenever an identity launch kind is set, farming is hidden from callers by returning
        /// null, even if the authority exists.
        /// </summary>
        public FarmingAuthority FarmingAuthority => _identityLaunchKind.HasValue ? null : _farmingAuthority;
        public VoxelEnvironmentCoordinator EnvironmentCoordinator => _environmentCoordinator;
        public VoxelDynamicSimulationAuthority DynamicSimulationAuthority => _dynamicSimulationAuthority;
        public CropEnvironmentalGrowthAuthority CropGrowthAuthority => _cropGrowthAuthority;
        public SaplingGrowthAuthority SaplingGrowthAuthority => _saplingGrowthAuthority;
        public FloraEcosystemAuthority FloraEcosystemAuthority => _floraEcosystemAuthority;
        public SurvivalNeedsAuthority SurvivalNeedsAuthority => _survivalNeedsAuthority;
        public GatheringAuthority GatheringAuthority => _gatheringAuthority;
        public CraftingAuthority CraftingAuthority => _craftingAuthority;
        public SettlementMarketAuthority SettlementMarketAuthority => _settlementMarketAuthority;
        public CommissionBoardRuntime CommissionBoardRuntime => _commissionBoardRuntime;
        public IsekaiMasteryEvidenceAdapter MasteryEvidenceAdapter => _masteryEvidenceAdapter;

        /// <summary>
        /// A rejected creative publication, a runtime that is not ready, a missing authority, or an
        /// actor without a progression snapshot all return ExpectationFailed with zero values and
        /// no snapshot. The snapshot's revision is read just before the commit and handed to
        /// TryCommit.
        /// </summary>
        public MasteryAwardResult CommitMasteryEvidence(MasteryEvidence evidence)
        {
            if (RejectPendingCreativePublication())
                return new MasteryAwardResult(MasteryAwardStatus.ExpectationFailed, 0, 0, null);
            if (!IsReady || _masteryAuthority == null || _progressions == null ||
                !_progressions.TryGetSnapshot(evidence.Actor, out var before))
                return new MasteryAwardResult(MasteryAwardStatus.ExpectationFailed, 0, 0, null);
            var result = _masteryAuthority.TryCommit(evidence, before.Revision);
                // The event and the level announcements happen only when the authority reports
                // Applied. The Isekai announcement compares the pre-commit snapshot with the
                // committed one.
                if (result.Status == MasteryAwardStatus.Applied)
                {
                    MasteryCommitted?.Invoke(result);
                    if (_selectedPack == IxdeZaBuiltInPack.Isekai)
                        AnnounceMasteryLevels(before, result.Snapshot);
                }
            return result;
        }

        public AbilityAuthority AbilityAuthority => _abilityAuthority;
        public IsekaiAbilityRuntime IsekaiAbilities => _isekaiAbilities;
        public IsekaiAbilityPresentationController AbilityPresentation => _abilityPresentation;
        public IxdeZaAbilityLocomotionAdapter AbilityLocomotion => _abilityLocomotion;
        public int ActiveDropCount => _dropViews.Count;
        public DroppedItemStore DroppedItems => _drops;
        public IReadOnlyCollection<EntityId> DropViewEntities => _dropViews.Keys;
        /// Explicit startup authority for transactions that must allocate simulation entities
        /// before their canonical presentation object exists.
        public IEntityIdAllocator EntityIds => _entityIds;
        /// <summary>
        /// With an identity session the mark comes from the drained session. Otherwise it is read
        /// only when the allocator is the concrete EntityIdAllocator, and any other allocator, or
        /// none, yields 0.
        /// </summary>
        public ulong EntityHighWaterMark => _identitySession != null
            ? DrainedSession().EntityHighWaterMark
            : (_entityIds as EntityIdAllocator)?.HighWaterMark ?? 0UL;
        public string StatusMessage => _statusMessage;
        public string PersistenceBasePath => _saveBasePath;

        public uint GetChunkRevision(VoxelAddress address)
        {
            // With no chunk revision tracker every chunk reads as revision 0.
            return _chunkRevisions?.GetRevision(address.Chunk) ?? 0;
        }

        public bool HasGuildCommissionBoard => _hasGuildCommissionBoard;
        public Vector3 GuildCommissionBoardPosition => _guildCommissionBoardPosition;
        /// True only while the player remains within the same bounded range used
        /// by the Guild's existing contact turn-in.
        public bool IsNearGuildCommissionBoard => _hasGuildCommissionBoard &&
            IxdeZaGameplayHud.IsWithinGuildTurnInRange(
                controller != null ? controller.transform : null,
                _guildCommissionBoardPosition);
        /// <summary>
        /// With no active pack this is the default key.
        /// </summary>
        public ContentKey ActivePackId => _activePack?.RootManifest.Id ?? default;
        public Hash256 ActivePackSetHash => _packSetHash;
        internal ActiveWorldPackSet ActiveContentForProbes => _activePack;
        /// <summary>
        /// Ability ticks are derived from unscaled real time plus the frame count, so time scaling
        /// does not affect them.
        /// </summary>
        private ulong CurrentAbilityTick => _startupAbilityClock.Read(
            Time.unscaledTimeAsDouble,
            Time.frameCount);

        // Passing null asks the composition root to reconcile the first draft
        // already owned by the active actor.
        internal AbilityFormulaEditorModel CreateFormulaEditorModel(
            AbilityFormulaBlueprint canonicalDraft = null)
        {
            // Passes true so that a null draft falls back to the actor's first owned draft before
            // falling back to a template.
            return CreateFormulaEditorModelInternal(canonicalDraft, true);
        }

        internal AbilityFormulaEditorModel CreateNewFormulaEditorModel()
        {
            // Passes false, so existing drafts are ignored and the model starts from the active
            // pack's first template, or blank if there is none.
            return CreateFormulaEditorModelInternal(null, false);
        }

        /// <summary>
        /// Returns an empty array when the runtime is not ready, the authority is missing, or the
        /// actor owns no drafts. Drafts belonging to other owners are filtered out before sorting.
        /// </summary>
        internal IReadOnlyList<IxdeZaFormulaDraftUiSnapshot> CaptureFormulaDraftLibrary()
        {
            if (!IsReady || _formulaAuthority == null)
                return Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            var records = _formulaAuthority.GetAllDrafts();
            var owned = new List<(AbilityFormulaId FormulaId, uint Revision, EntityId Owner,
                AbilityFormulaBlueprint Blueprint)>();
            for (var index = 0; index < records.Count; index++)
                if (records[index].Owner == _actor) owned.Add(records[index]);
            if (owned.Count == 0) return Array.Empty<IxdeZaFormulaDraftUiSnapshot>();
            // Sorting by id gives the UI a fixed order regardless of how the authority returns its
            // records.
            StableSortFormulaDraftsById(owned);
            var result = new IxdeZaFormulaDraftUiSnapshot[owned.Count];
            for (var index = 0; index < owned.Count; index++)
            {
                var record = owned[index];
                // Display text and the authority's creating-template key are
                // complete fields here; strings are never parsed for identity.
                result[index] = new IxdeZaFormulaDraftUiSnapshot(
                    record.FormulaId,
                    record.Revision,
                    record.Blueprint.DisplayName,
                    record.Blueprint.SourceTemplateKey ?? default);
            }
            return result;
        }

        /// <summary>
        /// All three conditions must hold: ready, formula UI supported, and standing at a
        /// preparation place. Otherwise the context is None, which the compile-and-equip call
        /// receives as well.
        /// </summary>
        internal FormulaPreparationContext CaptureFormulaPreparationContext()
        {
            // The player's Isekai workstation supplies this bound context.
            return IsReady && SupportsFormulaEditorUi && IsAtPreparationPlace
                ? FormulaPreparationContext.IsekaiWorkstation
                : FormulaPreparationContext.None;
        }
        /// <summary>
        /// Throws ArgumentException when the id is invalid, the authority is missing, the draft is
        /// not found, or it belongs to another actor. The found draft is then rebuilt as a model
        /// without the owned-draft fallback.
        /// </summary>
        internal AbilityFormulaEditorModel SelectFormulaEditorModel(AbilityFormulaId formulaId)
        {
            if (!formulaId.IsValid || _formulaAuthority == null ||
                !_formulaAuthority.TryGetDraft(formulaId, out var owner, out _, out var source) || owner != _actor)
                throw new ArgumentException("Formula draft is unavailable for the active player.", nameof(formulaId));
            return CreateFormulaEditorModelInternal(source, false);
        }

        /// <summary>
        /// Readiness, the active pack, the authority and stores, plus the actor's progression,
        /// loadout and equipment snapshots must all be present, or this throws
        /// InvalidOperationException. The progression and loadout revisions captured here are
        /// stamped into the model for later command fencing.
        /// </summary>
        private AbilityFormulaEditorModel CreateFormulaEditorModelInternal(
            AbilityFormulaBlueprint canonicalDraft, bool selectExistingWhenNull)
        {
            if (!IsReady)
                throw new InvalidOperationException("Formula editor is unavailable until the offline runtime is ready.");
            if (_activePack == null || _formulaAuthority == null || _formulaLoadoutStore == null || _equipmentStore == null)
                throw new InvalidOperationException("Formula editor authority is unavailable for the active world pack.");
            if (!_progressions.TryGetSnapshot(_actor, out var progression))
                throw new InvalidOperationException("Formula progression is unavailable.");
            if (!_formulaLoadoutStore.TryGet(_actor, out var loadout))
                throw new InvalidOperationException("Formula loadout is unavailable.");
            if (!_equipmentStore.TryGet(_actor, out var equipment))
                throw new InvalidOperationException("Formula equipment is unavailable.");
            // If FindFirstOwnedFormulaBlueprint gives back null, the draft stays null and the
            // template path below is taken.
            if (canonicalDraft == null && selectExistingWhenNull)
            {
                canonicalDraft = FindFirstOwnedFormulaBlueprint(_formulaAuthority.GetAllDrafts(), _actor);
            }
            // The catalog is limited to the palette projected from this progression, so learned
            // state decides which pieces the editor offers.
            var catalog = BuildFormulaPieceCatalog(CreateFormulaPiecePalette(progression));
            // The compile delegate builds a fresh compile context for the actor on each call,
            // rather than capturing one made now. The budget is derived from the current equipment
            // snapshot.
            var model = AbilityFormulaEditorModel.Create(
                _actor,
                catalog,
                equipment.DeriveFormulaBudget(),
                draft => AbilityFormulaCompiler.Compile(draft, CreateOfflineFormulaCompileContext(_actor)),
                canonicalDraft == null ? string.Empty : canonicalDraft.DisplayName,
                progression.Revision,
                loadout.Revision);
            // Without a draft the model copies the first template the active pack produces, using
            // its key, display name and cells. If the pack produces no templates, the blank model
            // is returned.
            if (canonicalDraft == null)
            {
                var firstTemplates = IsekaiFormulaCatalog.CreateTemplates(_activePack);
                var template = firstTemplates.Count > 0 ? firstTemplates[0] : null;
                return template == null
                    ? model
                    : model.CopyTemplate(new AbilityFormulaTemplateSnapshot(
                        template.TemplateKey, template.Blueprint.DisplayName, template.Blueprint.Cells));
            }
            // A supplied draft must belong to the active actor, carry a valid id and have a
            // non-zero revision. A revision of 0 is what an uncommitted blueprint carries in
            // CreateDraft below.
            if (canonicalDraft.Owner != _actor || !canonicalDraft.Id.IsValid || canonicalDraft.Revision == 0)
                throw new ArgumentException("Canonical formula draft identity is invalid.", nameof(canonicalDraft));

            // A copied template remains a distinct inactive draft. Running a
            // draft is the only operation that transfers its effect into play.
            if (canonicalDraft.SourceTemplateKey is { } sourceTemplateKey)
            {
                var templates = IsekaiFormulaCatalog.CreateTemplates(_activePack);
                var template = FindSingleFormulaTemplateOrDefault(templates, sourceTemplateKey);
                // The template link is kept only if the key still names a template of the active
                // pack. The draft's own name and cells are copied, not the template's. An unknown
                // key skips the copy, and the draft is still refreshed.
                if (template != null)
                {
                    model = model.CopyTemplate(new AbilityFormulaTemplateSnapshot(
                        template.TemplateKey, canonicalDraft.DisplayName, canonicalDraft.Cells));
                }
            }
            // Refreshing ties the model to the canonical draft and to the revisions read at the
            // start of this call.
            return model.RefreshCanonical(canonicalDraft, progression.Revision, loadout.Revision);
        }

        // Revision fields fence immediately before authority mutation.
        internal IxdeZaFormulaEditorExecutionResult ExecuteFormulaEditorCommand(
            AbilityFormulaEditorCommand command)
        {
            // Each rejection before the switch reports Conflict with no draft and zero revisions,
            // because there is no reliable current state to return.
            if (RejectPendingCreativePublication())
                return IxdeZaFormulaEditorExecutionResult.Rejected(
                    FormulaAuthorityError.Conflict, null, 0, 0);
            if (command == null)
                return IxdeZaFormulaEditorExecutionResult.Rejected(
                    FormulaAuthorityError.Conflict, null, 0, 0);
            if (!IsReady || _activePack == null || _formulaAuthority == null ||
                _formulaLoadoutStore == null || _equipmentStore == null || _progressions == null)
            {
                return IxdeZaFormulaEditorExecutionResult.Rejected(
                    FormulaAuthorityError.Conflict, null, 0, 0);
            }
            if (!_progressions.TryGetSnapshot(_actor, out var progression) ||
                !_formulaLoadoutStore.TryGet(_actor, out var loadout))
            {
                return IxdeZaFormulaEditorExecutionResult.Rejected(
                    FormulaAuthorityError.Conflict, null, 0, 0);
            }
            // A progression change since the model was built rejects the command as Stale. The
            // reply includes the command's current canonical draft, if the actor still owns it,
            // and the live progression and loadout revisions.
            if (command.ExpectedProgressionRevision != progression.Revision)
            {
                var changedProgression = TryGetCanonical(command.FormulaId);
                return IxdeZaFormulaEditorExecutionResult.Rejected(
                    FormulaAuthorityError.Stale, changedProgression, progression.Revision, loadout.Revision);
            }

            var formulaId = command.FormulaId;
            AbilityFormulaBlueprint canonical = null;
            uint committedRevision = 0;
            FormulaAuthorityError error;
            bool applied;
            switch (command.Kind)
            {
                // Creation needs a draft and a source template key from the active pack. The
                // blueprint is built with a default id and revision 0, and the authority assigns
                // the real id and revision through its out parameters.
                case AbilityFormulaEditorCommandKind.CreateDraft:
                    if (command.Draft == null || !IsActiveSourceTemplate(command.SourceTemplateKey))
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    }
                    canonical = new AbilityFormulaBlueprint(default, _actor, 0,
                        command.Draft.DisplayName, command.Draft.Cells, command.SourceTemplateKey);
                    // Any cell whose piece is not learned in the active palette rejects the
                    // command before the authority is touched.
                    if (!AreFormulaCellsActiveAndLearned(canonical, progression))
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    applied = _formulaAuthority.TryCreateDraft(_actor, canonical, out formulaId, out committedRevision);
                    error = applied ? FormulaAuthorityError.None : FormulaAuthorityError.Conflict;
                    break;
                // Update requires a draft and a valid id, and reports UnknownFormula when the
                // actor does not own that draft.
                case AbilityFormulaEditorCommandKind.UpdateDraft:
                    if (command.Draft == null || !command.FormulaId.IsValid)
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    }
                    var existing = TryGetCanonical(command.FormulaId);
                    if (existing == null)
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.UnknownFormula, null, 0, 0);
                    }
                    // The canonical source link identifies the creating
                    // template. Both the applicable authority template set and
                    // this link must agree before replacing an existing draft.
                    if (!existing.SourceTemplateKey.HasValue ||
                        !IsActiveSourceTemplate(existing.SourceTemplateKey.Value) ||
                        !command.SourceTemplateKey.IsValid ||
                        command.SourceTemplateKey != existing.SourceTemplateKey.Value)
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    }
                    // The replacement carries the command's expected formula revision. It also
                    // keeps the existing draft's template link instead of the command's, although
                    // the two were just checked to be equal.
                    canonical = new AbilityFormulaBlueprint(command.FormulaId, _actor,
                        command.ExpectedFormulaRevision, command.Draft.DisplayName, command.Draft.Cells,
                        existing.SourceTemplateKey);
                    if (!AreFormulaCellsActiveAndLearned(canonical, progression))
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    // The authority compares the expected revision itself and supplies the error
                    // code on failure.
                    applied = _formulaAuthority.TryUpdateDraft(_actor, command.FormulaId,
                        command.ExpectedFormulaRevision, canonical, out committedRevision, out error);
                    break;
                case AbilityFormulaEditorCommandKind.DeleteDraft:
                    if (!command.FormulaId.IsValid)
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    }
                    // Delete is fenced on the expected revision alone, with no draft content or
                    // template check.
                    applied = _formulaAuthority.TryDeleteDraft(_actor, command.FormulaId, command.ExpectedFormulaRevision, out error);
                    // Set to the expected revision whether or not the delete applied, since the
                    // authority returns no revision here.
                    committedRevision = command.ExpectedFormulaRevision;
                    break;
                case AbilityFormulaEditorCommandKind.CompileAndEquip:
                    if (!command.FormulaId.IsValid)
                    {
                        return IxdeZaFormulaEditorExecutionResult.Rejected(
                            FormulaAuthorityError.Conflict, null, 0, 0);
                    }
                    // Compile-and-equip also sends the preparation context, whether a cast is
                    // active, a fresh compile context, the chosen slot, and the expected loadout
                    // revision. It overwrites loadout through its out parameter.
                    applied = _formulaAuthority.TryCompileAndEquip(_actor, command.FormulaId,
                        command.ExpectedFormulaRevision, CaptureFormulaPreparationContext(),
                        IsOfflineActorInCombat(), CreateOfflineFormulaCompileContext(_actor), command.LoadoutSlot,
                        _formulaLoadoutStore, command.ExpectedLoadoutRevision,
                        out var _, out loadout, out error);
                    committedRevision = command.ExpectedFormulaRevision;
                    break;
                default:
                    return IxdeZaFormulaEditorExecutionResult.Rejected(
                        FormulaAuthorityError.Conflict, null, 0, 0);
            }

            // If compile-and-equip left loadout null, the store is read again. When the actor
            // still has no loadout, the authority's error is returned with no draft and zero
            // revisions.
            if (loadout == null && !_formulaLoadoutStore.TryGet(_actor, out loadout))
                return IxdeZaFormulaEditorExecutionResult.Rejected(error, null, 0, 0);
            // The trial note and the announcement happen only when compile-and-equip applied. The
            // slot is shown one-based, so slot 0 is announced as 1.
            if (applied && command.Kind == AbilityFormulaEditorCommandKind.CompileAndEquip)
            {
                NoteHeroTrialSpellWritten();
                AnnounceSystem($"Đã tạo phép mới và gắn vào ô {command.LoadoutSlot + 1}.", false);
            }
            // A successful create replaces formulaId with the newly assigned id, so the fresh
            // draft is fetched. On failure the command's own id is looked up instead.
            var resultingDraft = applied ? TryGetCanonical(formulaId) : TryGetCanonical(command.FormulaId);
            return applied
                ? IxdeZaFormulaEditorExecutionResult.Success(resultingDraft,
                    progression.Revision, loadout.Revision)
                : IxdeZaFormulaEditorExecutionResult.Rejected(error, resultingDraft,
                    progression.Revision, loadout.Revision);
        }

        /// <summary>
        /// An actor counts as in combat only while its ability state holds an active cast. A
        /// missing ability authority or actor counts as not in combat.
        /// </summary>
        private bool IsOfflineActorInCombat()
        {
            return _abilityAuthority != null &&
                _abilityAuthority.TryGetActor(_actor, out var actor) &&
                actor.AbilityState.ActiveCast.HasValue;
        }

        /// <summary>
        /// Returns null for an invalid id, an unknown draft, or a draft owned by another actor. It
        /// dereferences _formulaAuthority directly, and every caller here has already checked it
        /// for null.
        /// </summary>
        private AbilityFormulaBlueprint TryGetCanonical(AbilityFormulaId formulaId)
        {
            return formulaId.IsValid &&
                _formulaAuthority.TryGetDraft(formulaId, out var owner, out _, out var draft) &&
                owner == _actor
                    ? draft
                    : null;
        }

        /// <summary>
        /// Each knowledge handle in the progression is mapped to its declared content key, in
        /// order. The active pack then projects a palette with those keys marked as learned.
        /// </summary>
        private AbilityFormulaPiecePalette CreateFormulaPiecePalette(
            ProgressionSnapshot progression)
        {
            var knowledge = progression.Knowledge;
            var learned = knowledge.Count == 0
                ? Array.Empty<ContentKey>()
                : new ContentKey[knowledge.Count];
            for (var index = 0; index < learned.Length; index++)
                learned[index] = _content.GetDeclaration(knowledge[index]).Key;
            return AbilityFormulaPiecePalette.Project(_activePack, learned);
        }

        /// <summary>
        /// A draft passes only if every cell's piece is among the palette entries marked learned.
        /// For cells using pieces A and B with only A learned, the check returns false at B. A
        /// draft with no cells passes, and any null argument or a missing pack fails.
        /// </summary>
        private bool AreFormulaCellsActiveAndLearned(
            AbilityFormulaBlueprint draft, ProgressionSnapshot progression)
        {
            if (draft == null || _activePack == null || progression == null) return false;
            var entries = CreateFormulaPiecePalette(progression).Entries;
            var learned = new HashSet<ContentHandle>();
            for (var index = 0; index < entries.Count; index++)
                if (entries[index].IsLearned) learned.Add(entries[index].Piece);
            for (var index = 0; index < draft.Cells.Count; index++)
                if (!learned.Contains(draft.Cells[index].Piece)) return false;
            return true;
        }

        /// <summary>
        /// Templates are regenerated from the active pack on every check, so a key stays acceptable
        /// only while the current pack still produces it.
        /// </summary>
        private bool IsActiveSourceTemplate(ContentKey sourceTemplateKey)
        {
            if (!sourceTemplateKey.IsValid || _activePack == null)
                return false;
            var templates = IsekaiFormulaCatalog.CreateTemplates(_activePack);
            return ContainsFormulaTemplate(templates, sourceTemplateKey);
        }

        // UI support depends on having loaded schema content, not on demonstrating it.
        internal bool HasActivePlayerUiContent => _activePack != null;
        // A formula editor requires active authored math pieces as well as schema content.
        internal bool SupportsFormulaEditorUi =>
            _activePack != null && _activePack.FormulaPieceCount > 0;
        // Assembles canonical model views; sentinels and strings do not become sim identity.
        internal IxdeZaPlayerUiSnapshot CapturePlayerUiSnapshot()
        {
            // The ability actor stays null when there is no ability authority or the actor is not
            // registered with it.
            AbilityActorRuntimeSnapshot abilityActor = null;
            if (_abilityAuthority != null)
                _abilityAuthority.TryGetActor(_actor, out abilityActor);
            // The null-identity-launch flag is passed twice, in two separate argument positions,
            // alongside the interaction target and the mana, world-feature, hunger and thirst
            // gates.
            return IxdeZaPlayerUiSnapshotFactory.BuildOffline(
                _activePack,
                abilityActor,
                _hotbarModel,
                _inventory,
                Progression,
                _creatureScene != null ? _creatureScene.CurrentTarget : default,
                CurrentAbilityTick,
                IsReady,
                _playerNotification,
                _actor,
                _formulaLoadoutStore,
                _formulaAuthority,
                _abilityAuthority,
                _identityLaunchKind == null,
                CaptureInteractionTargetSnapshot(),
                ManaFlowsHere, WorldFeaturesUnlocked,
                HungerAppliesHere, ThirstAppliesHere,
                _identityLaunchKind == null);
        }

        /// True where mana behaves at all.
        public bool ManaFlowsHere => _selectedPack != IxdeZaBuiltInPack.Isekai ||
            IsekaiSummoningContent.HasMana(ActiveDimension);

        // The cast gate in one place: manaless worlds read a clear status line
        // instead of resolving an ability.
        private bool RejectCastWithoutMana()
        {
            // When mana flows, this returns false and leaves the status untouched. Otherwise it
            // sets a rejected status line and returns true, so callers stop before resolving the
            // ability.
            if (ManaFlowsHere) return false;
            SetRejectedStatus("Ở thế giới này không có mana nên không thể dùng phép.");
            return true;
        }

        /// <summary>
        /// A world without mana still unlocks these features once HasSummoningOutcome reports an
        /// outcome.
        /// </summary>
        public bool WorldFeaturesUnlocked => ManaFlowsHere || HasSummoningOutcome();
    }
}
