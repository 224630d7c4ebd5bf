/*
 * Turns live ability state into a versioned save image and back again. Capture reads each actor
 * from the authority and records cooldowns, statuses and formula cooldowns as ticks remaining past
 * the capture tick, plus formula drafts, loadouts and creature or agent data. Restore first checks
 * the image against the active packs and the formula ownership graph. It then rebuilds drafts,
 * formula cooldowns, actors and loadouts in that order, adding the remaining ticks to the restore
 * tick. The public restore paths refuse images that carry coordinated world sections such as
 * projectiles or attachments. Staging builds a fresh authority advanced to the restore tick and
 * commits into it, so the caller's live authority is left untouched.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public sealed class AbilityPersistenceService
{
    /// <summary>
    /// Public entry point. It forwards to CaptureCore with no creature authority and a default
    /// creature owner, so the creature partition turns on only when admitted agents are supplied.
    /// </summary>
    public AbilitySaveImage Capture(ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
        FrozenContentRegistry content, ActiveWorldPackSet definitions, AbilityAuthority authority,
        ulong captureTick, AbilityPersistenceScope scope = AbilityPersistenceScope.Save, AbilityFormulaAuthority? formulaAuthority = null,
        AbilityLoadoutStore? loadoutStore = null, TimedProjectileItemAuthority? projectiles = null,
        SurfaceAttachmentAuthority? attachments = null, DroppedItemCheckpoint? drops = null,
        VoxelTemplateAuthority? templates = null) =>
        CaptureCore(gamePackId, gamePackVersion, packSetHash, content, definitions, authority, captureTick, scope,
            formulaAuthority, loadoutStore, projectiles, attachments, drops, templates, null, default);

    /// <summary>
    /// Checks arguments, then builds one save state per captured actor, in the order CaptureActors
    /// returns them. The finished image is run through the same compatibility check a restore would
    /// use before it is returned, so an image that could not be loaded is never handed out.
    /// </summary>
    internal AbilitySaveImage CaptureCore(ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
        FrozenContentRegistry content, ActiveWorldPackSet definitions, AbilityAuthority authority,
        ulong captureTick, AbilityPersistenceScope scope, AbilityFormulaAuthority? formulaAuthority,
        AbilityLoadoutStore? loadoutStore, TimedProjectileItemAuthority? projectiles, SurfaceAttachmentAuthority? attachments,
        DroppedItemCheckpoint? drops, VoxelTemplateAuthority? templates, CreatureInteractionAuthority? creatures,
        EntityId creatureOwner, IReadOnlyCollection<EntityId>? admittedAgents = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(authority);
        // Template checkpoints must come from the same registry object that supplies the header
        // hashes, or their content keys could not be resolved against that header.
        if (templates is not null && !ReferenceEquals(templates.Content, content)) throw new ArgumentException("Template capture requires the same frozen registry.", nameof(templates));
        if (projectiles is not null && (scope != AbilityPersistenceScope.Save ||
            !projectiles.IsBoundTo(authority))) throw new ArgumentException("Projectile capture requires save scope and the same actor authority.", nameof(projectiles));
        // The creature and agent partition is active when a creature authority is given or at
        // least one admitted agent is listed.
        bool creatureGameplayPartition = creatures is not null || admittedAgents is { Count: > 0 };
        HashSet<EntityId>? admitted = creatureGameplayPartition
            ? CreatureAbilityPersistence.AgentAdmission(creatureOwner, admittedAgents)
            : null;
        var header = Header(gamePackId, gamePackVersion, packSetHash, content, scope);
        var actors = authority.CaptureActors();
        var creatureMappings = CreatureAbilityPersistence.CaptureAndValidateCreatureMappings(
            definitions, authority, creatures, actors);
        // Owner-scope validation needs the admitted set, which is non-null exactly when the
        // partition flag is set, so the null-forgiving use is sound.
        if (creatureGameplayPartition) CreatureAbilityPersistence.ValidateOwnerScopeFromAuthorities(
            actors, creatureMappings, creatureOwner, admitted!);
        var actorStates = new AbilityActorSaveState[actors.Count];
        // Drafts and formula cooldowns are read once for all actors and filtered per owner inside
        // the loop below.
        var drafts = formulaAuthority?.GetAllDrafts();
        IReadOnlyList<(AbilityFormulaId FormulaId, ulong ReadyAtTick)>? cooldowns = formulaAuthority?.GetAllCooldowns();
        // One 32-byte buffer is reused for every compiled formula hash and filled again before
        // each Hash256 is built.
        var formulaHashBytes = formulaAuthority is not null ? new byte[32] : null;
        for (int i = 0; i < actors.Count; i++)
        {
            var actor = actors[i];
            var owner = actor.AbilityState.Actor;
            var abilityCooldowns = new List<AbilityCooldownSaveState>();
            for (int j = 0; j < actor.AbilityState.Cooldowns.Count; j++)
            {
                var value = actor.AbilityState.Cooldowns[j];
                // Every cooldown must name an ability known to the active definitions. A stale
                // snapshot stops the capture rather than writing an entry restore could not
                // resolve.
                if (!definitions.TryGetAbility(value.Ability, out var definitionReference))
                    throw new InvalidOperationException($"Ability snapshot contains unknown cooldown '{value.Ability}'.");
                // The scope decides which persistence classes go into the image. A cooldown whose
                // definition's class is not allowed for this scope is dropped.
                if (!AbilitySaveCompatibility.Allowed(scope, definitionReference.Cooldown.Persistence)) continue;
                // Cooldowns that are already ready at the capture tick are dropped. This also
                // keeps Remaining from ever seeing a zero or negative span.
                if (value.ReadyAtTick > captureTick)
                    abilityCooldowns.Add(new AbilityCooldownSaveState(value.Ability, Remaining(captureTick, value.ReadyAtTick)));
            }
            var statuses = new List<AbilityStatusSaveState>();
            for (int j = 0; j < actor.AbilityState.Statuses.Count; j++)
            {
                var value = actor.AbilityState.Statuses[j];
                if (!definitions.TryGetStatusEffect(value.Status, out var definitionReference))
                    throw new InvalidOperationException($"Ability snapshot contains unknown status '{value.Status}'.");
                // The status copy and its definition must agree on persistence, because the copy's
                // value is what gets filtered and written.
                if (value.Persistence != definitionReference.Persistence)
                    throw new InvalidOperationException(
                        $"Ability status '{value.Status}' persistence no longer matches its active definition.");
                if (!AbilitySaveCompatibility.Allowed(scope, value.Persistence)) continue;
                // As with cooldowns, statuses that have expired by the capture tick are left out.
                // Live ones store the ticks remaining, not the absolute expiry.
                if (value.ExpiresAtTick > captureTick)
                    statuses.Add(new AbilityStatusSaveState(value.Status, value.SourceInvocation, value.SourceActor,
                        value.Stacks, Remaining(captureTick, value.ExpiresAtTick), value.Persistence));
            }
            var formulas = new List<AbilityFormulaSaveState>();
            var loadouts = new List<AbilityLoadoutSaveState>();
            var formulaCooldowns = new List<AbilityFormulaCooldownSaveState>();
            if (formulaAuthority is not null)
            {
                for (int j = 0; j < drafts!.Count; j++)
                {
                    var draft = drafts[j];
                    // Drafts belonging to other actors are skipped here and are picked up in those
                    // actors' own iterations.
                    if (draft.Owner != owner) continue;
                    // A draft with no compiled form keeps the default hash. On restore,
                    // TryCompileRestoredFormula treats a zero hash as "no compiled formula".
                    var hash = new Hash256();
                    if (formulaAuthority.TryGetCompiled(draft.Id, out var compiled))
                    {
                        WriteFormulaHashBytes(compiled.CompiledHash, formulaHashBytes!);
                        hash = Hash256.FromBytes(formulaHashBytes!);
                    }
                    var cells = draft.Blueprint.Cells;
                    var saveCells = new List<AbilityFormulaCellSaveState>(cells.Count);
                    for (int c = 0; c < cells.Count; c++)
                    {
                        var cell = cells[c];
                        saveCells.Add(new AbilityFormulaCellSaveState(cell.Coordinate.X, cell.Coordinate.Y,
                            cell.Piece, cell.QuarterTurns, cell.LiteralValue));
                    }
                    // The literal 1 is the compiler version. TryCompileRestoredFormula only
                    // recompiles when it reads back this same value.
                    formulas.Add(new AbilityFormulaSaveState(draft.Id, draft.Revision, draft.Blueprint.DisplayName,
                        saveCells, hash, 1, draft.Blueprint.SourceTemplateKey));
                }
                for (int j = 0; j < cooldowns!.Count; j++)
                {
                    var cooldown = cooldowns[j];
                    // A formula cooldown is kept only when its draft still exists and belongs to
                    // this actor. ValidateFormulaGraph enforces the same pairing on restore.
                    if (!formulaAuthority.TryGetDraft(cooldown.FormulaId, out var draftOwner, out _, out _) || draftOwner != owner) continue;
                    if (cooldown.ReadyAtTick > captureTick)
                        formulaCooldowns.Add(new AbilityFormulaCooldownSaveState(
                            cooldown.FormulaId, Remaining(captureTick, cooldown.ReadyAtTick)));
                }
            }
            if (loadoutStore is not null && loadoutStore.TryGet(owner, out var loadout))
            {
                for (int j = 0; j < loadout.Entries.Count; j++)
                {
                    var entry = loadout.Entries[j];
                    // Authored slots store the ability and zero out the formula fields. Formula
                    // slots do the reverse, so only one half of each record carries meaning.
                    loadouts.Add(new AbilityLoadoutSaveState(entry.Slot, entry.Invocation.IsAuthored,
                        entry.Invocation.IsAuthored ? entry.Invocation.AuthoredAbility : default,
                        entry.Invocation.IsAuthored ? default : entry.Invocation.FormulaId,
                        entry.Invocation.IsAuthored ? 0 : entry.Invocation.FormulaRevision, entry.DisabledReason));
                }
            }
            CreatureActorSaveState? creature = null;
            if (creatureMappings is not null && creatureMappings.TryGetValue(owner, out var mapping))
                creature = new CreatureActorSaveState(mapping.CreatureKey, actor.Position, mapping.Corruption,
                    mapping.Revision, mapping.Resolution);
            // An agent position is recorded only for admitted actors that are not creatures.
            // Creatures already carry their position inside the creature record.
            AbilityVector? agentPosition = creature is null && admitted is not null && admitted.Contains(owner)
                ? actor.Position : null;
            actorStates[i] = new AbilityActorSaveState(owner, actor.AbilityState.Revision, actor.Resources,
                actor.UnlockedAbilities, abilityCooldowns, statuses, formulas, loadouts, formulaCooldowns,
                creature, agentPosition, null);
        }
        // The optional checkpoints are taken at capture time. Dropped items are stored exactly as
        // the caller passed them in.
        var image = new AbilitySaveImage(header, actorStates, projectiles?.CaptureCheckpoint(captureTick),
            attachments?.CaptureCheckpoint(), drops, templates?.CaptureCheckpoint());
        EnsureCompatible(image, gamePackId, gamePackVersion, packSetHash, content, definitions);
        return image;
    }

    /// <summary>
    /// Builds an image with a header but no actors or world sections, for saves that have no
    /// ability state. The header still binds it to the given pack and content hashes.
    /// </summary>
    public AbilitySaveImage CaptureEmpty(ContentKey gamePackId, SemanticVersion gamePackVersion, Hash256 packSetHash,
        FrozenContentRegistry content, AbilityPersistenceScope scope = AbilityPersistenceScope.Save)
    {
        ArgumentNullException.ThrowIfNull(content);
        return new AbilitySaveImage(Header(gamePackId, gamePackVersion, packSetHash, content, scope), [], null, null, null, null);
    }

    /// <summary>
    /// Validates the image against the expected pack identity and content before wrapping it. A
    /// mismatch throws AbilitySaveException with IncompatibleContent.
    /// </summary>
    public AbilityRestorePackage PrepareRestore(AbilitySaveImage image, ContentKey expectedGamePackId,
        SemanticVersion expectedGamePackVersion, Hash256 expectedPackSetHash, FrozenContentRegistry content,
        ActiveWorldPackSet definitions, WorldSaveRecoverySource source = WorldSaveRecoverySource.Current)
    {
        EnsureCompatible(image, expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content, definitions);
        return new AbilityRestorePackage(image, source);
    }

    /// <summary>
    /// Restores actor state into a new authority instead of an existing one. Images with
    /// coordinated sections are rejected up front, and no construction escrow is passed.
    /// </summary>
    public AbilityRestoreStageResult StageRestore(AbilityRestorePackage package, ActiveWorldPackSet definitions,
        ulong restoreTick, IAbilityWorldQuery? worldQuery = null, Func<EntityId, AbilityVector>? positionResolver = null,
        Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider = null,
        CoreMemoryAccount? constructionAccount = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (HasCoordinatedGameplayState(package.Image))
            throw new InvalidOperationException("Use coordinated gameplay restore for projectile or attachment state.");
        return StageRestoreActors(package, definitions, restoreTick, worldQuery, positionResolver,
            formulaCompileContextProvider, constructionAccount, default);
    }

    /// <summary>
    /// Creates the staged authority in one of three ways. An assigned escrow is used first, then
    /// plain construction when no memory account is given, and otherwise owned construction charged
    /// to that account. A non-success status from either owned path throws.
    /// </summary>
    internal AbilityRestoreStageResult StageRestoreActors(
        AbilityRestorePackage package, ActiveWorldPackSet definitions, ulong restoreTick,
        IAbilityWorldQuery? worldQuery, Func<EntityId, AbilityVector>? positionResolver,
        Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider, CoreMemoryAccount? constructionAccount,
        AbilityAuthority.ConstructionEscrow constructionEscrow, int constructionOrdinal = 0)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(definitions);
        var stagedFormulas = new AbilityFormulaAuthority();
        AbilityAuthority stagedAuthority;
        if (constructionEscrow.IsAssigned)
        {
            var construction = constructionEscrow.TryCreate(constructionAccount, constructionOrdinal,
                definitions, worldQuery, stagedFormulas, out stagedAuthority!);
            if (construction != CoreMemoryStatus.Success) throw new InvalidOperationException(
                "Owned staged Authority construction escrow is unavailable: " + construction);
        }
        else if (constructionAccount is null)
        {
            stagedAuthority = new AbilityAuthority(definitions, worldQuery, stagedFormulas);
        }
        else
        {
            var construction = AbilityAuthority.TryCreateWithOwnedConstruction(
                constructionAccount, definitions, worldQuery, stagedFormulas, out stagedAuthority!);
            if (construction != CoreMemoryStatus.Success) throw new InvalidOperationException(
                "Owned staged Authority construction is unavailable: " + construction);
        }
        var stagedLoadouts = new AbilityLoadoutStore();
        // The staged authority is advanced to the restore tick before actors are restored. This
        // way, restored expiry ticks line up with the authority's current tick.
        stagedAuthority!.AdvanceTo(restoreTick);
        CommitActorRestore(package, definitions, stagedAuthority, restoreTick, positionResolver, stagedFormulas, stagedLoadouts,
            formulaCompileContextProvider);
        return new AbilityRestoreStageResult(stagedAuthority, stagedFormulas, stagedLoadouts);
    }

    /// <summary>
    /// Restores into caller-owned authorities. Like StageRestore, it rejects images that carry
    /// coordinated gameplay sections.
    /// </summary>
    public void CommitRestore(AbilityRestorePackage package, ActiveWorldPackSet definitions, AbilityAuthority authority,
        ulong restoreTick, Func<EntityId, AbilityVector>? positionResolver = null,
        AbilityFormulaAuthority? formulaAuthority = null, AbilityLoadoutStore? loadoutStore = null,
        Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (HasCoordinatedGameplayState(package.Image))
            throw new InvalidOperationException("Use coordinated gameplay restore for projectile or attachment state.");
        CommitActorRestore(package, definitions, authority, restoreTick, positionResolver, formulaAuthority,
            loadoutStore, formulaCompileContextProvider);
    }

    /// <summary>
    /// True when any of the nine coordinated world sections is present. Those sections are restored
    /// through a separate coordinated path, not here.
    /// </summary>
    private static bool HasCoordinatedGameplayState(AbilitySaveImage image) =>
        image.Projectiles is not null || image.Attachments is not null ||
        image.Drops is not null || image.Templates is not null ||
        image.Workstations is not null || image.Structures is not null ||
        image.Parked is not null || image.Household is not null || image.Appearance is not null;

    /// <summary>
    /// Shared commit logic. Compatibility is checked against the definitions' own manifest and
    /// content, then the formula graph is checked, before anything is written. Every draft is
    /// restored before any formula cooldown, and both happen before actors and loadouts. This lets
    /// loadout checks see the final draft state.
    /// </summary>
    private void CommitActorRestore(AbilityRestorePackage package, ActiveWorldPackSet definitions,
        AbilityAuthority authority, ulong restoreTick, Func<EntityId, AbilityVector>? positionResolver,
        AbilityFormulaAuthority? formulaAuthority, AbilityLoadoutStore? loadoutStore,
        Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(authority);
        var image = package.Image;
        EnsureCompatible(image, definitions.RootManifest.Id, definitions.RootManifest.Version,
            definitions.PackSetHash, definitions.Content, definitions);
        ValidateFormulaGraph(image);
        // Loadouts are gathered here and swapped in with one ReplaceAll at the end, rather than
        // written actor by actor.
        var restoredLoadouts = loadoutStore is null ? null : new List<AbilityLoadoutSnapshot>(image.Actors.Count);
        if (formulaAuthority is not null)
        {
            for (int i = 0; i < image.Actors.Count; i++)
            {
                var owner = image.Actors[i];
                for (int j = 0; j < owner.Formulas.Count; j++)
                    RestoreFormulaDraft(owner, owner.Formulas[j], formulaAuthority, formulaCompileContextProvider);
            }
            for (int i = 0; i < image.Actors.Count; i++)
            {
                var owner = image.Actors[i];
                for (int j = 0; j < owner.FormulaCooldowns.Count; j++)
                {
                    var cooldown = owner.FormulaCooldowns[j];
                    // Remaining ticks become absolute again. For example, 250 remaining at restore
                    // tick 5000 becomes ready at tick 5250.
                    formulaAuthority.RestoreCooldown(cooldown.FormulaId, AddTicks(restoreTick, cooldown.RemainingTicks));
                }
            }
        }
        for (int i = 0; i < image.Actors.Count; i++)
        {
            var saved = image.Actors[i];
            AbilityVector position;
            // Position priority runs creature record, agent position, owner position, resolver,
            // the actor already in the authority, and finally the default vector.
            if (saved.Creature is not null) position = saved.Creature.Position;
            else if (saved.AgentPosition is { } agentPosition) position = agentPosition;
            else if (saved.OwnerPosition is { } ownerPosition) position = ownerPosition;
            else if (positionResolver is not null) position = positionResolver(saved.Actor);
            else if (authority.TryGetActor(saved.Actor, out var existing)) position = existing.Position;
            else position = default;
            // A non-finite position stops the restore before RestoreActor is called for this
            // actor.
            if (!position.IsFinite) throw new InvalidOperationException($"Restore position for ability actor '{saved.Actor}' is not finite.");
            var cooldownsRestored = new AbilityCooldownRuntimeState[saved.Cooldowns.Count];
            for (int j = 0; j < cooldownsRestored.Length; j++)
                cooldownsRestored[j] = new AbilityCooldownRuntimeState(saved.Cooldowns[j].Ability, AddTicks(restoreTick, saved.Cooldowns[j].RemainingTicks));
            var statusesRestored = new AbilityStatusRuntimeState[saved.Statuses.Count];
            for (int j = 0; j < statusesRestored.Length; j++)
            {
                var value = saved.Statuses[j];
                statusesRestored[j] = new AbilityStatusRuntimeState(value.Status, value.SourceInvocation, value.SourceActor,
                    value.Stacks, AddTicks(restoreTick, value.RemainingTicks), value.Persistence);
            }
            authority.RestoreActor(saved.Actor, position, saved.Resources, saved.UnlockedAbilities,
                cooldownsRestored, statusesRestored, saved.Revision, restoreTick);
            if (loadoutStore is not null)
            {
                var entries = new List<AbilityLoadoutEntry>();
                for (int j = 0; j < saved.Loadouts.Count; j++)
                {
                    var slot = saved.Loadouts[j];
                    var invocation = slot.IsAuthored ? AbilityInvocation.Authored(slot.AuthoredAbility)
                        : AbilityInvocation.Formula(slot.FormulaId, slot.FormulaRevision);
                    var disabled = slot.DisabledReason;
                    // Formula slots are checked again against the restored formulas. A slot that
                    // no longer matches is kept but marked InvalidFormula rather than dropped.
                    if (!slot.IsAuthored && !IsRestoredFormulaLoadoutValid(saved.Actor, slot, formulaAuthority))
                        disabled = LoadoutSlotDisabledReason.InvalidFormula;
                    entries.Add(new AbilityLoadoutEntry(slot.Slot, invocation, disabled));
                }
                // Each restored snapshot starts at revision 0. Actors are added even when they
                // have no loadout entries.
                restoredLoadouts!.Add(new AbilityLoadoutSnapshot(saved.Actor, 0, entries));
            }
        }
        loadoutStore?.ReplaceAll(restoredLoadouts!);
    }

    private static bool IsRestoredFormulaLoadoutValid(EntityId actor, AbilityLoadoutSaveState saved,
        AbilityFormulaAuthority? formulaAuthority) =>
        IsRestoredFormulaLoadoutValid(actor, saved.FormulaId, saved.FormulaRevision, formulaAuthority);

    /// <summary>
    /// A formula slot is valid only if all of these hold. A formula authority exists, the draft is
    /// owned by this actor at the saved revision, and a compiled formula exists whose source
    /// revision matches. Any missing piece yields false.
    /// </summary>
    internal static bool IsRestoredFormulaLoadoutValid(
        EntityId actor, AbilityFormulaId formulaId, uint formulaRevision, AbilityFormulaAuthority? formulaAuthority) =>
        formulaAuthority is not null &&
        formulaAuthority.TryGetDraft(formulaId, out var owner, out var revision, out _) &&
        owner == actor && revision == formulaRevision &&
        formulaAuthority.TryGetCompiled(formulaId, out var compiled) &&
        compiled.SourceRevision == formulaRevision;

    /// <summary>
    /// Rebuilds the blueprint from the saved cells, keeping the saved revision. It then restores
    /// the draft together with a recompiled formula, or with null when recompilation is skipped or
    /// does not match.
    /// </summary>
    private static void RestoreFormulaDraft(AbilityActorSaveState owner, AbilityFormulaSaveState saved, AbilityFormulaAuthority formulaAuthority,
        Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider)
    {
        var cells = new AbilityFormulaCell[saved.Cells.Count];
        for (int i = 0; i < cells.Length; i++)
        {
            var value = saved.Cells[i];
            cells[i] = new AbilityFormulaCell(new FormulaCoordinate(value.X, value.Y), value.Piece, value.QuarterTurns, value.LiteralValue);
        }
        var blueprint = new AbilityFormulaBlueprint(saved.Id, owner.Actor, saved.Revision, saved.DisplayName, cells, saved.SourceTemplateKey);
        var compiled = TryCompileRestoredFormula(owner.Actor, blueprint, saved.CompiledHash, saved.CompilerVersion, formulaCompileContextProvider);
        formulaAuthority.RestoreDraft(owner.Actor, blueprint, saved.Revision, compiled);
    }

    /// <summary>
    /// Returns null when nothing was compiled at capture (zero hash), when the compiler version is
    /// not 1, or when no compile context provider is given. Otherwise it recompiles and accepts the
    /// result only if its hash equals the saved one.
    /// </summary>
    internal static CompiledAbilityFormula? TryCompileRestoredFormula(
        EntityId ownerActor, AbilityFormulaBlueprint blueprint, Hash256 compiledHash,
        ushort compilerVersion, Func<EntityId, FormulaCompileContext>? formulaCompileContextProvider)
    {
        if (compiledHash.IsZero || compilerVersion != 1 ||
            formulaCompileContextProvider is null) return null;
        var compileContext = formulaCompileContextProvider(ownerActor);
        var compileResult = AbilityFormulaCompiler.Compile(blueprint, compileContext);
        return compileResult.IsValid && compileResult.Formula.CompiledHash == FormulaHash.FromHash256(compiledHash)
            ? compileResult.Formula : null;
    }

    /// <summary>
    /// Runs in two passes over the actors. The first maps every draft id to its owner and revision
    /// and rejects duplicates. The second checks that statuses and cooldowns point to drafts that
    /// pass 1 found.
    /// </summary>
    private static void ValidateFormulaGraph(AbilitySaveImage image)
    {
        var owners = new Dictionary<AbilityFormulaId, FormulaSaveReference>();
        for (int i = 0; i < image.Actors.Count; i++)
        {
            var actor = image.Actors[i];
            for (int j = 0; j < actor.Formulas.Count; j++)
            {
                var formula = actor.Formulas[j];
                if (!owners.TryAdd(formula.Id, new FormulaSaveReference(actor.Actor, formula.Revision)))
                    throw InvalidFormulaGraph($"Formula draft '{formula.Id}' appears under more than one ability actor.");
            }
        }
        for (int i = 0; i < image.Actors.Count; i++)
        {
            var actor = image.Actors[i];
            for (int j = 0; j < actor.Statuses.Count; j++)
            {
                var status = actor.Statuses[j];
                // Statuses from authored abilities need no draft, so only formula-sourced statuses
                // are checked.
                if (status.SourceInvocation.IsAuthored) continue;
                // A formula-sourced status must name the draft's owner as its source actor and
                // must carry the draft's revision.
                if (!owners.TryGetValue(status.SourceInvocation.FormulaId, out var owner) || owner.Owner != status.SourceActor ||
                    owner.Revision != status.SourceInvocation.FormulaRevision)
                    throw InvalidFormulaGraph($"Formula status source '{status.SourceInvocation}' does not match a persisted draft owner and revision.");
            }
            for (int j = 0; j < actor.FormulaCooldowns.Count; j++)
            {
                var ownerId = actor.FormulaCooldowns[j].FormulaId;
                // A formula cooldown only has to match the owner, not the revision, and that owner
                // must be the actor the cooldown is stored under.
                if (!owners.TryGetValue(ownerId, out var owner) || owner.Owner != actor.Actor)
                    throw InvalidFormulaGraph($"Formula cooldown '{ownerId}' does not reference a persisted draft owned by ability actor '{actor.Actor}'.");
            }
        }
    }

    private static AbilitySaveException InvalidFormulaGraph(string message) =>
        new(AbilitySaveError.InvalidFormat, message);

    /// <summary>
    /// Packs the four 64-bit hash words into 32 bytes, A first, each in big-endian order. For
    /// example, A = 0x0102030405060708 fills bytes 0 to 7 with 01 through 08.
    /// </summary>
    internal static void WriteFormulaHashBytes(FormulaHash hash, byte[] destination32)
    {
        WriteUInt64BigEndian(destination32, 0, hash.A);
        WriteUInt64BigEndian(destination32, 8, hash.B);
        WriteUInt64BigEndian(destination32, 16, hash.C);
        WriteUInt64BigEndian(destination32, 24, hash.D);
    }

    /// <summary>
    /// Writes the most significant byte first, shifting down 8 bits for each following byte.
    /// </summary>
    private static void WriteUInt64BigEndian(byte[] destination, int offset, ulong value)
    {
        destination[offset] = (byte)(value >> 56);
        destination[offset + 1] = (byte)(value >> 48);
        destination[offset + 2] = (byte)(value >> 40);
        destination[offset + 3] = (byte)(value >> 32);
        destination[offset + 4] = (byte)(value >> 24);
        destination[offset + 5] = (byte)(value >> 16);
        destination[offset + 6] = (byte)(value >> 8);
        destination[offset + 7] = (byte)value;
    }

    /// <summary>
    /// Owner and revision of one persisted draft, used only inside ValidateFormulaGraph.
    /// </summary>
    private readonly struct FormulaSaveReference
    {
        public FormulaSaveReference(EntityId owner, uint revision) { Owner = owner; Revision = revision; }
        public EntityId Owner { get; }
        public uint Revision { get; }
    }

    /// <summary>
    /// Every header gets the fixed format number 15, plus the registry's mapping and content hashes
    /// taken from the registry itself.
    /// </summary>
    private static AbilitySaveHeader Header(ContentKey gamePackId, SemanticVersion gamePackVersion,
        Hash256 packSetHash, FrozenContentRegistry content, AbilityPersistenceScope scope) =>
        new(15, scope, gamePackId,
            gamePackVersion, packSetHash, content.MappingHash, content.ContentHash);

    /// <summary>
    /// Turns any compatibility error into an AbilitySaveException with IncompatibleContent and the
    /// error name in the message.
    /// </summary>
    private static void EnsureCompatible(AbilitySaveImage image, ContentKey gamePackId,
        SemanticVersion gamePackVersion, Hash256 packSetHash, FrozenContentRegistry content,
        ActiveWorldPackSet definitions)
    {
        var error = AbilitySaveCompatibility.Validate(image, gamePackId, gamePackVersion, packSetHash, content, definitions);
        if (error != AbilitySaveCompatibilityError.None) throw new AbilitySaveException(
            AbilitySaveError.IncompatibleContent, $"Ability save compatibility failed: {error}.");
    }

    /// <summary>
    /// Callers pass an end tick later than the capture tick, so the difference is at least 1. A
    /// span over uint.MaxValue throws. For example, capture tick 1000 and end tick 1250 give 250.
    /// </summary>
    internal static uint Remaining(ulong captureTick, ulong endTick)
    {
        var remaining = endTick - captureTick;
        if (remaining == 0 || remaining > uint.MaxValue) throw new InvalidOperationException(
            "Persisted ability duration is outside the supported tick range.");
        return (uint)remaining;
    }

    /// <summary>
    /// Throws when adding the duration would go past ulong.MaxValue, so restored ticks never wrap.
    /// </summary>
    internal static ulong AddTicks(ulong tick, uint duration)
    {
        if (ulong.MaxValue - tick < duration) throw new AbilitySaveException(
            AbilitySaveError.InvalidFormat, "Ability restore tick overflowed.");
        return tick + duration;
    }
}
