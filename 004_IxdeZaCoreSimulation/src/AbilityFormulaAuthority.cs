/*
 * Keeps the authoritative store of player-editable ability formulas: per-id drafts with an owner
 * and revision, the last compiled formula for each id, and a ready-at tick per formula cooldown.
 * Every mutating method first enters a guard from _mutations and refuses or throws when that guard
 * is not entered, so TryReserveMutations can hold writes off. Drafts change under optimistic
 * concurrency: callers pass the revision they last saw, and the call fails on mismatch.
 * TryCompileAndEquip compiles a draft, places it in a loadout slot and caches the result for
 * TryGetCompiled. The Get/Restore pairs export and reload drafts and cooldowns.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public sealed class AbilityFormulaAuthority
{
    /// <summary>
    /// Shared gate for all writers: when it is not entered, the Try methods return false (with
    /// MutationReserved where they report an error) and the void mutators throw
    /// InvalidOperationException.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();
    /// <summary>
    /// Next id to hand out. It starts at 1, and 0 means the id space is exhausted, so
    /// AllocateFormulaId throws instead of reusing ids.
    /// </summary>
    private ulong _nextFormulaId = 1;
    private readonly Dictionary<AbilityFormulaId, FormulaDraft> _drafts = new();
    private readonly Dictionary<AbilityFormulaId, CompiledAbilityFormula> _compiled = new();
    /// <summary>
    /// Ready-at tick per formula id; deleting a draft does not remove its entry here.
    /// </summary>
    private readonly Dictionary<AbilityFormulaId, ulong> _formulaCooldowns = new();

    /// <summary>
    /// Passes straight through to _mutations; the returned IDisposable represents the reservation.
    /// </summary>
    public bool TryReserveMutations(out IDisposable? reservation)
    {
        return _mutations.TryReserve(out reservation);
    }

    public bool TryCreateDraft(
        EntityId owner,
        AbilityFormulaBlueprint blueprint,
        out AbilityFormulaId id,
        out uint revision)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            id = default;
            revision = 0;
            return false;
        }

        // An invalid owner or a null blueprint fails before allocation, so no id is consumed.
        if (!owner.IsValid || blueprint is null)
        {
            id = default;
            revision = 0;
            return false;
        }

        id = AllocateFormulaId();
        revision = 1;
        // The blueprint's own SourceTemplateKey is kept. A blueprint created without one yields a
        // draft that TryUpdateDraft and TryDeleteDraft reject as ProtectedTemplate.
        var canonical = CanonicalizeBlueprint(blueprint, id, owner, revision, blueprint.SourceTemplateKey);
        _drafts[id] = new FormulaDraft(owner, id, revision, canonical);
        return true;
    }

    public bool TryUpdateDraft(
        EntityId owner,
        AbilityFormulaId id,
        uint expectedRevision,
        AbilityFormulaBlueprint newBlueprint,
        out uint newRevision,
        out FormulaAuthorityError error)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            // On early failures newRevision echoes expectedRevision; only the owner and revision
            // mismatch branches report the stored revision, so a caller can resync.
            newRevision = expectedRevision;
            error = FormulaAuthorityError.MutationReserved;
            return false;
        }

        if (newBlueprint is null)
        {
            newRevision = expectedRevision;
            error = FormulaAuthorityError.InvalidSource;
            return false;
        }

        if (!_drafts.TryGetValue(id, out var draft))
        {
            newRevision = expectedRevision;
            error = FormulaAuthorityError.FormulaNotFound;
            return false;
        }

        // A draft with no SourceTemplateKey is protected. This check comes before the owner check,
        // so even the owner gets ProtectedTemplate.
        if (!draft.Blueprint.SourceTemplateKey.HasValue)
        {
            newRevision = expectedRevision;
            error = FormulaAuthorityError.ProtectedTemplate;
            return false;
        }

        if (draft.Owner != owner)
        {
            newRevision = draft.Revision;
            error = FormulaAuthorityError.InvalidOwner;
            return false;
        }

        if (draft.Revision != expectedRevision)
        {
            newRevision = draft.Revision;
            error = FormulaAuthorityError.RevisionMismatch;
            return false;
        }

        // checked makes a draft at uint.MaxValue throw OverflowException instead of wrapping to 0.
        // For example, revision 4 becomes 5, and the caller must pass 5 next time.
        draft.Revision = checked(draft.Revision + 1);
        // Only DisplayName and Cells come from the new blueprint. Id, owner and template key stay
        // those of the stored draft, and revision is the newly incremented one.
        draft.Blueprint = CanonicalizeBlueprint(
            newBlueprint,
            draft.Id,
            draft.Owner,
            draft.Revision,
            draft.Blueprint.SourceTemplateKey);
        newRevision = draft.Revision;
        error = FormulaAuthorityError.None;
        return true;
    }

    public bool TryDeleteDraft(
        EntityId owner,
        AbilityFormulaId id,
        uint expectedRevision,
        out FormulaAuthorityError error)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            error = FormulaAuthorityError.MutationReserved;
            return false;
        }

        if (!_drafts.TryGetValue(id, out var draft))
        {
            error = FormulaAuthorityError.FormulaNotFound;
            return false;
        }

        if (!draft.Blueprint.SourceTemplateKey.HasValue)
        {
            error = FormulaAuthorityError.ProtectedTemplate;
            return false;
        }

        if (draft.Owner != owner)
        {
            error = FormulaAuthorityError.InvalidOwner;
            return false;
        }

        if (draft.Revision != expectedRevision)
        {
            error = FormulaAuthorityError.RevisionMismatch;
            return false;
        }

        // The cached compiled formula goes with the draft, but any cooldown entry for the id stays
        // in _formulaCooldowns.
        _drafts.Remove(id);
        _compiled.Remove(id);
        error = FormulaAuthorityError.None;
        return true;
    }

    public bool TryCopyTemplate(
        EntityId owner,
        AbilityFormulaId templateId,
        ContentKey templateKey,
        out AbilityFormulaId newId,
        out uint newRevision,
        out FormulaAuthorityError error)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            newId = default;
            newRevision = 0;
            error = FormulaAuthorityError.MutationReserved;
            return false;
        }

        if (!owner.IsValid)
        {
            newId = default;
            newRevision = 0;
            error = FormulaAuthorityError.InvalidOwner;
            return false;
        }

        // Any stored draft can serve as the source; only its DisplayName and Cells are copied into
        // the new blueprint.
        if (!_drafts.TryGetValue(templateId, out var templateDraft))
        {
            newId = default;
            newRevision = 0;
            error = FormulaAuthorityError.FormulaNotFound;
            return false;
        }

        newId = AllocateFormulaId();
        newRevision = 1;
        // The copy belongs to the caller, starts at revision 1 and carries templateKey, so it
        // passes the ProtectedTemplate check in update and delete.
        var blueprint = new AbilityFormulaBlueprint(
            newId,
            owner,
            newRevision,
            templateDraft.Blueprint.DisplayName,
            templateDraft.Blueprint.Cells,
            templateKey);
        _drafts[newId] = new FormulaDraft(owner, newId, newRevision, blueprint);
        error = FormulaAuthorityError.None;
        return true;
    }

    public bool TryCompileAndEquip(
        EntityId owner,
        AbilityFormulaId id,
        uint expectedRevision,
        FormulaPreparationContext preparationContext,
        bool inCombat,
        FormulaCompileContext compileContext,
        byte loadoutSlot,
        AbilityLoadoutStore loadoutStore,
        uint expectedLoadoutRevision,
        out CompiledAbilityFormula? compiledFormula,
        out AbilityLoadoutSnapshot? loadoutSnapshot,
        out FormulaAuthorityError error)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            compiledFormula = null;
            loadoutSnapshot = null;
            error = FormulaAuthorityError.MutationReserved;
            return false;
        }
        // Delegates with DungeonLifecycle.Exploration supplied as the lifecycle; every other check
        // happens in the overload below.
        return TryCompileAndEquip(owner, id, expectedRevision,
           preparationContext, inCombat,
           DungeonLifecycle.Exploration,
           compileContext, loadoutSlot, loadoutStore,
           expectedLoadoutRevision,
           out compiledFormula, out loadoutSnapshot, out error);
    }
    public bool TryCompileAndEquip(
        EntityId owner,
        AbilityFormulaId id,
        uint expectedRevision,
        FormulaPreparationContext preparationContext,
        bool inCombat,
        DungeonLifecycle dungeonLifecycle,
        FormulaCompileContext compileContext, byte loadoutSlot,
        AbilityLoadoutStore loadoutStore,
        uint expectedLoadoutRevision,
        out CompiledAbilityFormula? compiledFormula,
        out AbilityLoadoutSnapshot? loadoutSnapshot,
        out FormulaAuthorityError error)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            compiledFormula = null;
            loadoutSnapshot = null;
            error = FormulaAuthorityError.MutationReserved;
            return false;
        }
        // Both outputs start null, so each failure branch before the loadout call returns them
        // null.
        compiledFormula = null;
        loadoutSnapshot = null;

        // Checks run in this order: combat, dungeon policy, context, store, then draft lookup,
        // ownership and revision. Compilation happens only once all of them pass.
        if (inCombat)
        {
            error = FormulaAuthorityError.InCombat;
            return false;
        }

        if (!DungeonFormulaPolicy.IsLoadoutChangeAllowed(dungeonLifecycle, inCombat))
        {
            error = FormulaAuthorityError.DungeonStateRestricted;
            return false;
        }

        // Rejects None and any cast integer outside the enum's declared values.
        if (preparationContext == FormulaPreparationContext.None
            || !Enum.IsDefined(typeof(FormulaPreparationContext), preparationContext))
        {
            error = FormulaAuthorityError.InvalidContext;
            return false;
        }

        // A missing loadout store is reported as InvalidSlot, the same error as a rejected slot
        // write.
        if (loadoutStore is null)
        {
            error = FormulaAuthorityError.InvalidSlot;
            return false;
        }

        if (!_drafts.TryGetValue(id, out var draft))
        {
            error = FormulaAuthorityError.FormulaNotFound;
            return false;
        }

        if (draft.Owner != owner)
        {
            error = FormulaAuthorityError.InvalidOwner;
            return false;
        }

        if (draft.Revision != expectedRevision)
        {
            error = FormulaAuthorityError.RevisionMismatch;
            return false;
        }

        // The compile context's progression must belong to the same owner as the draft; otherwise
        // the call fails with InvalidSource.
        if (compileContext is null || compileContext.Progression.Owner != owner)
        {
            error = FormulaAuthorityError.InvalidSource;
            return false;
        }

        var compileResult = AbilityFormulaCompiler.Compile(draft.Blueprint, compileContext);
        if (compileResult is null || !compileResult.IsValid)
        {
            error = FormulaAuthorityError.CompilationFailed;
            return false;
        }

        var compiled = compileResult.Formula!;

        // The slot is pointed at this id and the draft's current revision. If the store rejects
        // it, nothing is cached, so _compiled changes only when equipping succeeds.
        if (!loadoutStore.TrySetEntry(
            owner,
            expectedLoadoutRevision,
            loadoutSlot,
            AbilityInvocation.Formula(id, draft.Revision),
            out loadoutSnapshot,
            LoadoutSlotDisabledReason.None))
        {
            compiledFormula = null;
            error = FormulaAuthorityError.InvalidSlot;
            return false;
        }

        compiledFormula = compiled;
        // Overwrites any earlier compiled result for the id, so TryGetCompiled returns the formula
        // from the last successful equip.
        _compiled[id] = compiled;
        error = FormulaAuthorityError.None;
        return true;
    }

    /// <summary>
    /// Reads without entering the mutation guard, so it still answers while mutations are reserved.
    /// </summary>
    public bool TryGetCompiled(AbilityFormulaId id, out CompiledAbilityFormula? compiled)
    {
        return _compiled.TryGetValue(id, out compiled);
    }

    public void SetCooldown(AbilityFormulaId id, ulong readyAtTick)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            throw new InvalidOperationException("Ability definition mutations are reserved.");
        }
        // Keeps the later of the stored and new ready ticks. A stored 120 with a new 100 leaves
        // 120, so a shorter cooldown never shortens an active one.
        _formulaCooldowns[id] = _formulaCooldowns.TryGetValue(id, out var current)
            ? Math.Max(current, readyAtTick)
            : readyAtTick;
    }

    public bool IsOnCooldown(AbilityFormulaId id, ulong currentTick, out ulong readyAtTick)
    {
        // Ready exactly at currentTick counts as off cooldown: readyAt 50 at tick 50 returns
        // false. readyAtTick is zeroed whenever false is returned.
        if (_formulaCooldowns.TryGetValue(id, out readyAtTick) && readyAtTick > currentTick)
        {
            return true;
        }
        readyAtTick = 0;
        return false;
    }

    public bool TryGetDraft(
        AbilityFormulaId id,
        out EntityId owner,
        out uint revision,
        out AbilityFormulaBlueprint? blueprint)
    {
        if (_drafts.TryGetValue(id, out var draft))
        {
            owner = draft.Owner;
            revision = draft.Revision;
            blueprint = draft.Blueprint;
            return true;
        }
        owner = default;
        revision = 0;
        blueprint = null;
        return false;
    }

    /// <summary>
    /// Snapshot copy for export; it follows the dictionary's enumeration order, and later mutations
    /// do not change the returned list.
    /// </summary>
    public IReadOnlyList<(AbilityFormulaId Id, uint Revision, EntityId Owner, AbilityFormulaBlueprint Blueprint)> GetAllDrafts()
    {
        var results = new List<(AbilityFormulaId, uint, EntityId, AbilityFormulaBlueprint)>(_drafts.Count);
        foreach (var draft in _drafts.Values)
        {
            results.Add((draft.Id, draft.Revision, draft.Owner, draft.Blueprint));
        }
        return results;
    }

    public void RestoreDraft(
        EntityId owner,
        AbilityFormulaBlueprint blueprint,
        uint revision,
        CompiledAbilityFormula? compiled = null)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            throw new InvalidOperationException("Ability definition mutations are reserved.");
        }
        // Unlike the Try methods, restore throws on bad input, including revision 0, which no
        // draft created here ever holds.
        if (!owner.IsValid)
        {
            throw new ArgumentException("Owner must be valid.", nameof(owner));
        }
        if (blueprint is null)
        {
            throw new ArgumentNullException(nameof(blueprint));
        }
        if (!blueprint.Id.IsValid)
        {
            throw new ArgumentException("Restored formula ID must be valid.", nameof(blueprint));
        }
        if (revision == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }
        // A supplied compiled formula must match the blueprint id and the restored revision,
        // keeping the cache aligned with its draft.
        if (compiled is not null &&
            (compiled.Id != blueprint.Id || compiled.SourceRevision != revision))
        {
            throw new ArgumentException(
                "Restored compiled formula identity must match its authoritative source.",
                nameof(compiled));
        }

        // The blueprint's own id and template key are kept; only owner and revision are taken from
        // the arguments.
        var canonical = CanonicalizeBlueprint(
            blueprint,
            blueprint.Id,
            owner,
            revision,
            blueprint.SourceTemplateKey);
        _drafts[blueprint.Id] = new FormulaDraft(owner, blueprint.Id, revision, canonical);
        // Restoring without a compiled formula clears any cached one for that id.
        if (compiled is not null)
        {
            _compiled[blueprint.Id] = compiled;
        }
        else
        {
            _compiled.Remove(blueprint.Id);
        }
        // Moves the allocator past restored ids. Next 5 with restored id 9 becomes 10, while
        // restored id 3 leaves it at 5. Restoring ulong.MaxValue sets 0, marking ids exhausted,
        // and once it is 0 it stays 0.
        if (blueprint.Id.Value == ulong.MaxValue)
        {
            _nextFormulaId = 0;
        }
        else if (_nextFormulaId != 0 && blueprint.Id.Value >= _nextFormulaId)
        {
            _nextFormulaId = blueprint.Id.Value + 1;
        }
    }

    /// <summary>
    /// Hands out 1, 2, … up to ulong.MaxValue, then stores 0 so the following call throws
    /// OverflowException rather than wrapping.
    /// </summary>
    private AbilityFormulaId AllocateFormulaId()
    {
        if (_nextFormulaId == 0)
        {
            throw new OverflowException("Ability formula IDs are exhausted.");
        }
        var id = new AbilityFormulaId(_nextFormulaId);
        _nextFormulaId = _nextFormulaId == ulong.MaxValue ? 0 : _nextFormulaId + 1;
        return id;
    }

    /// <summary>
    /// Rebuilds the blueprint with the given id, owner, revision and template key, taking only
    /// DisplayName and Cells from source, so identity fields on the caller's blueprint are ignored.
    /// </summary>
    private static AbilityFormulaBlueprint CanonicalizeBlueprint(
        AbilityFormulaBlueprint source,
        AbilityFormulaId id,
        EntityId owner,
        uint revision,
        ContentKey? sourceTemplateKey)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        return new AbilityFormulaBlueprint(
            id,
            owner,
            revision,
            source.DisplayName,
            source.Cells,
            sourceTemplateKey);
    }

    public IReadOnlyList<(AbilityFormulaId Id, ulong ReadyAtTick)> GetAllCooldowns()
    {
        var results = new List<(AbilityFormulaId, ulong)>(_formulaCooldowns.Count);
        foreach (var kvp in _formulaCooldowns)
        {
            results.Add((kvp.Key, kvp.Value));
        }
        return results;
    }

    public void RestoreCooldown(AbilityFormulaId id, ulong readyAtTick)
    {
        using var guard = _mutations.EnterMutation();
        if (!guard.IsEntered)
        {
            throw new InvalidOperationException("Ability definition mutations are reserved.");
        }
        // Overwrites rather than taking the maximum as SetCooldown does, so a restore can move a
        // ready tick earlier.
        _formulaCooldowns[id] = readyAtTick;
    }

    /// <summary>
    /// Mutable record for one draft. Owner and Id are fixed, while TryUpdateDraft rewrites Revision
    /// and Blueprint in place.
    /// </summary>
    private sealed class FormulaDraft
    {
        public FormulaDraft(EntityId owner, AbilityFormulaId id, uint revision, AbilityFormulaBlueprint blueprint)
        {
            Owner = owner;
            Id = id;
            Revision = revision;
            Blueprint = blueprint;
        }

        public EntityId Owner { get; }
        public AbilityFormulaId Id { get; }
        public uint Revision { get; set; }
        public AbilityFormulaBlueprint Blueprint { get; set; }
    }
}
