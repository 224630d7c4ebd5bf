using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

/// <summary>Immutable ability-session save metadata.</summary>
public readonly struct AbilitySaveHeader
{
    /// <summary>Current full world-save ability schema version.</summary>
    public const ushort CurrentSchemaVersion = 15;

    /// <summary>Historical reconnect-only ability schema version.</summary>
    public const ushort ReconnectSchemaVersion = 8;

    /// <summary>Creates a valid save header.</summary>
    public AbilitySaveHeader(
        ushort schemaVersion,
        AbilityPersistenceScope scope,
        ContentKey gamePackId,
        SemanticVersion gamePackVersion,
        Hash256 packSetHash,
        Hash256 mappingHash,
        Hash256 contentHash)
    {
        // Only zero is rejected. The version is not compared with CurrentSchemaVersion or
        // ReconnectSchemaVersion in this constructor.
        if (schemaVersion == 0)
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        // An integer cast to the enum that matches no named member is rejected.
        if (!Enum.IsDefined(typeof(AbilityPersistenceScope), scope))
            throw new ArgumentOutOfRangeException(nameof(scope));
        if (!gamePackId.IsValid)
            throw new ArgumentException("Game-pack ID must be valid.", nameof(gamePackId));
        // All three identity hashes must be non-zero. GamePackVersion is stored without a check.
        if (packSetHash.IsZero)
            throw new ArgumentException("Pack-set hash must be non-zero.", nameof(packSetHash));
        if (mappingHash.IsZero)
            throw new ArgumentException("Mapping hash must be non-zero.", nameof(mappingHash));
        if (contentHash.IsZero)
            throw new ArgumentException("Content hash must be non-zero.", nameof(contentHash));

        SchemaVersion = schemaVersion;
        Scope = scope;
        GamePackId = gamePackId;
        GamePackVersion = gamePackVersion;
        PackSetHash = packSetHash;
        MappingHash = mappingHash;
        ContentHash = contentHash;
    }

    /// <summary>Ability schema version used to decode snapshot bytes.</summary>
    public ushort SchemaVersion { get; }

    /// <summary>Persistence scope named by this save.</summary>
    public AbilityPersistenceScope Scope { get; }

    /// <summary>Game pack whose compiled registries were captured.</summary>
    public ContentKey GamePackId { get; }

    /// <summary>Game pack semantic version.</summary>
    public SemanticVersion GamePackVersion { get; }

    /// <summary>Canonical mounted pack-set identity.</summary>
    public Hash256 PackSetHash { get; }

    /// <summary>Collision-checking pack-mapping identity.</summary>
    public Hash256 MappingHash { get; }

    /// <summary>Compiled per-kind content identity.</summary>
    public Hash256 ContentHash { get; }
}

/// <summary>One residual cooldown named by stable ability handle.</summary>
public readonly struct AbilityCooldownSaveState
{
    /// <summary>Creates a cooldown restoration record.</summary>
    public AbilityCooldownSaveState(ContentHandle ability, uint remainingTicks)
    {
        if (!ability.IsValid)
            throw new ArgumentException("Cooldown ability handle must be valid.", nameof(ability));
        // A cooldown with zero ticks left is rejected, so only cooldowns that are still running
        // are stored.
        if (remainingTicks == 0)
            throw new ArgumentOutOfRangeException(nameof(remainingTicks));

        Ability = ability;
        RemainingTicks = remainingTicks;
    }

    /// <summary>Ability whose cooldown is active.</summary>
    public ContentHandle Ability { get; }

    /// <summary>Remaining simulation ticks.</summary>
    public uint RemainingTicks { get; }
}

/// <summary>One residual status named by stable authored content handles.</summary>
public readonly struct AbilityStatusSaveState
{
    /// <summary>Creates an authored or generated source-invocation status save.</summary>
    public AbilityStatusSaveState(
        ContentHandle status,
        AbilityInvocation sourceInvocation,
        EntityId sourceActor,
        byte stacks,
        uint remainingTicks,
        AbilityStatePersistence persistence)
    {
        if (!status.IsValid)
            throw new ArgumentException("Status handle must be valid.", nameof(status));
        // An authored source needs a valid ability handle. A generated source needs both a valid
        // formula ID and a nonzero revision.
        if (sourceInvocation.IsAuthored)
        {
            if (!sourceInvocation.AuthoredAbility.IsValid)
                throw new ArgumentException(
                    "Source ability handle must be valid.",
                    nameof(sourceInvocation));
        }
        else if (!sourceInvocation.FormulaId.IsValid ||
                 sourceInvocation.FormulaRevision == 0)
        {
            throw new ArgumentException(
                "Source formula identity and revision must be valid.",
                nameof(sourceInvocation));
        }
        if (!sourceActor.IsValid)
            throw new ArgumentException("Source actor must be valid.", nameof(sourceActor));
        // The stack count is 1 to 255, and zero is rejected. Remaining ticks must also be at least
        // 1, so only statuses with time left are saved.
        if (stacks == 0)
            throw new ArgumentOutOfRangeException(nameof(stacks));
        if (remainingTicks == 0)
            throw new ArgumentOutOfRangeException(nameof(remainingTicks));
        if (!Enum.IsDefined(typeof(AbilityStatePersistence), persistence))
            throw new ArgumentOutOfRangeException(nameof(persistence));

        Status = status;
        SourceInvocation = sourceInvocation;
        SourceActor = sourceActor;
        Stacks = stacks;
        RemainingTicks = remainingTicks;
        Persistence = persistence;
    }

    /// <summary>Creates an authored status save; retained for authored callers.</summary>
    public AbilityStatusSaveState(
        ContentHandle status,
        ContentHandle sourceAbility,
        EntityId sourceActor,
        byte stacks,
        uint remainingTicks,
        AbilityStatePersistence persistence)
        : this(
            status,
            AbilityInvocation.Authored(sourceAbility),
            sourceActor,
            stacks,
            remainingTicks,
            persistence)
    {
    }

    /// <summary>Status content handle.</summary>
    public ContentHandle Status { get; }

    /// <summary>Authored or generated operation that initially applied the status.</summary>
    public AbilityInvocation SourceInvocation { get; }

    /// <summary>Authored source operation; invalid for generated sources.</summary>
    public ContentHandle SourceAbility => SourceInvocation.AuthoredAbility;

    /// <summary>Live source actor record.</summary>
    public EntityId SourceActor { get; }

    /// <summary>Current stack count.</summary>
    public byte Stacks { get; }

    /// <summary>Remaining in-memory simulation ticks.</summary>
    public uint RemainingTicks { get; }

    /// <summary>Persistence behavior assigned to this residual status.</summary>
    public AbilityStatePersistence Persistence { get; }
}

/// <summary>One occupied cell in a player-authored formula save.</summary>
public readonly struct AbilityFormulaCellSaveState
{
    /// <summary>Creates a valid formula-cell save record.</summary>
    public AbilityFormulaCellSaveState(
        byte x,
        byte y,
        ContentHandle piece,
        byte quarterTurns,
        int literalValue)
    {
        // Coordinates run from 0 to 8 on each axis, giving a 9-by-9 grid.
        if (x > 8)
            throw new ArgumentOutOfRangeException(
                nameof(x),
                "Formula grid X coordinate must be 0..8.");
        if (y > 8)
            throw new ArgumentOutOfRangeException(
                nameof(y),
                "Formula grid Y coordinate must be 0..8.");
        if (!piece.IsValid)
            throw new ArgumentException("Formula piece handle must be valid.", nameof(piece));
        // Values 0 to 3 stand for 0, 90, 180 and 270 degrees of clockwise rotation.
        if (quarterTurns > 3)
            throw new ArgumentOutOfRangeException(
                nameof(quarterTurns),
                "Quarter turns must be 0..3.");

        X = x;
        Y = y;
        Piece = piece;
        QuarterTurns = quarterTurns;
        // The literal value is stored without a range check.
        LiteralValue = literalValue;
    }

    /// <summary>Grid X coordinate.</summary>
    public byte X { get; }

    /// <summary>Grid Y coordinate.</summary>
    public byte Y { get; }

    /// <summary>Static formula-piece handle.</summary>
    public ContentHandle Piece { get; }

    /// <summary>Clockwise placement rotation.</summary>
    public byte QuarterTurns { get; }

    /// <summary>Literal piece payload, or zero for non-literal pieces.</summary>
    public int LiteralValue { get; }
}

/// <summary>One player-authored ability formula record.</summary>
public sealed class AbilityFormulaSaveState
{
    /// <summary>Creates an immutable formula snapshot.</summary>
    public AbilityFormulaSaveState(
        AbilityFormulaId id,
        uint revision,
        string displayName,
        IEnumerable<AbilityFormulaCellSaveState> cells,
        Hash256 compiledHash = default,
        ushort compilerVersion = 1,
        ContentKey? sourceTemplateKey = default)
    {
        if (!id.IsValid)
            throw new ArgumentException("Formula ID must be valid.", nameof(id));
        if (revision == 0)
            throw new ArgumentOutOfRangeException(nameof(revision));
        if (compilerVersion == 0)
            throw new ArgumentOutOfRangeException(nameof(compilerVersion));
        // A null key means the revision had no source template. A key that is present must be
        // valid.
        if (sourceTemplateKey.HasValue && !sourceTemplateKey.Value.IsValid)
            throw new ArgumentException(
                "Formula source-template key must be valid when present.",
                nameof(sourceTemplateKey));
        Id = id;
        Revision = revision;
        // Null becomes an empty string. Trimming happens before the 48-character check, so
        // surrounding whitespace does not count toward the limit; for example, "  Fire  " is
        // stored as "Fire", which has length 4.
        DisplayName = displayName?.Trim() ?? string.Empty;
        if (DisplayName.Length > 48)
            throw new ArgumentException(
                "Formula display name cannot exceed 48 characters.",
                nameof(displayName));
        // Cells keep the caller's order. The grid has 81 positions (9 by 9), but a save may hold
        // at most 24 of them.
        Cells = AbilityActorSaveState.CopyToArray(cells);
        if (Cells.Count > 24)
            throw new ArgumentException(
                "Formula save cannot exceed 24 cells.",
                nameof(cells));

        HashSet<int> coordinates = new();
        for (int i = 0; i < Cells.Count; i++)
        {
            // Packs the pair into one int key, Y in the high byte and X in the low byte. Both are
            // at most 8, so every pair gets its own key; for example X = 3, Y = 5 gives 5 * 256 +
            // 3 = 1283. A repeated key means two cells share one grid position.
            int packed = (Cells[i].Y << 8) | Cells[i].X;
            if (!coordinates.Add(packed))
                throw new ArgumentException(
                    "Formula save contains duplicate coordinates.",
                    nameof(cells));
        }

        // CompiledHash is stored without the non-zero check that the save header applies to its
        // hashes.
        CompiledHash = compiledHash;
        CompilerVersion = compilerVersion;
        SourceTemplateKey = sourceTemplateKey;
    }

    /// <summary>Stable player formula ID.</summary>
    public AbilityFormulaId Id { get; }

    /// <summary>Formula edit revision.</summary>
    public uint Revision { get; }

    /// <summary>Trimmed display name saved with the revision.</summary>
    public string DisplayName { get; }

    /// <summary>Saved cell records.</summary>
    public IReadOnlyList<AbilityFormulaCellSaveState> Cells { get; }

    /// <summary>Saved compiled-definition audit hash.</summary>
    public Hash256 CompiledHash { get; }

    /// <summary>Saved compiler version for audit and diagnostics.</summary>
    public ushort CompilerVersion { get; }

    /// <summary>Shipped template used to seed this revision, when any.</summary>
    public ContentKey? SourceTemplateKey { get; }
}

/// <summary>One immutable player loadout slot save record.</summary>
public readonly struct AbilityLoadoutSaveState
{
    /// <summary>Creates an authored or formula entry with validated identity.</summary>
    public AbilityLoadoutSaveState(
        byte slot,
        bool isAuthored,
        ContentHandle authoredAbility,
        AbilityFormulaId formulaId,
        uint formulaRevision,
        LoadoutSlotDisabledReason disabledReason = LoadoutSlotDisabledReason.None)
    {
        // There are six slots, numbered 0 to 5.
        if (slot >= 6)
            throw new ArgumentOutOfRangeException(nameof(slot));
        // The disabled reason must be a named member. It is checked before the slot's identity
        // fields.
        if (!Enum.IsDefined(typeof(LoadoutSlotDisabledReason), disabledReason))
            throw new ArgumentOutOfRangeException(nameof(disabledReason));
        if (isAuthored)
        {
            // An authored entry carries only a valid ability handle, with no formula ID and a
            // revision of zero. A formula entry is the reverse: no authored handle, a valid
            // formula ID, and a revision of 1 or more.
            if (!authoredAbility.IsValid || formulaId.IsValid || formulaRevision != 0)
                throw new ArgumentException(
                    "Authored loadout entries must contain only an authored ability handle.");
        }
        else if (authoredAbility.IsValid ||
                 !formulaId.IsValid ||
                 formulaRevision == 0)
        {
            throw new ArgumentException(
                "Formula loadout entries must contain only a valid formula ID and revision.");
        }

        Slot = slot;
        IsAuthored = isAuthored;
        AuthoredAbility = authoredAbility;
        FormulaId = formulaId;
        FormulaRevision = formulaRevision;
        DisabledReason = disabledReason;
    }

    /// <summary>Slot index 0..5.</summary>
    public byte Slot { get; }

    /// <summary>Whether this slot names an authored ability.</summary>
    public bool IsAuthored { get; }

    /// <summary>Valid handle when <see cref="IsAuthored"/> is true.</summary>
    public ContentHandle AuthoredAbility { get; }

    /// <summary>Valid formula ID when <see cref="IsAuthored"/> is false.</summary>
    public AbilityFormulaId FormulaId { get; }

    /// <summary>Formula identity revision. Always zero for authored entries.</summary>
    public uint FormulaRevision { get; }

    /// <summary>Explicit inactive/blocked reason retained by the loadout.</summary>
    public LoadoutSlotDisabledReason DisabledReason { get; }
}

/// <summary>One residual player-formula cooldown.</summary>
public readonly struct AbilityFormulaCooldownSaveState
{
    /// <summary>Creates a formula cooldown record.</summary>
    public AbilityFormulaCooldownSaveState(
        AbilityFormulaId formulaId,
        uint remainingTicks)
    {
        if (!formulaId.IsValid)
            throw new ArgumentException("Formula cooldown ID must be valid.", nameof(formulaId));
        if (remainingTicks == 0)
            throw new ArgumentOutOfRangeException(nameof(remainingTicks));
        FormulaId = formulaId;
        RemainingTicks = remainingTicks;
    }

    /// <summary>Formula identity affected by the cooldown.</summary>
    public AbilityFormulaId FormulaId { get; }

    /// <summary>Remaining delay ticks.</summary>
    public uint RemainingTicks { get; }
}

/// <summary>Immutable ability-facing state for one live actor.</summary>
public sealed class AbilityActorSaveState
{
    private readonly AbilityResourceRuntimeState[] _resources;
    private readonly ContentHandle[] _unlockedAbilities;
    private readonly AbilityCooldownSaveState[] _cooldowns;
    private readonly AbilityStatusSaveState[] _statuses;
    private readonly AbilityFormulaSaveState[] _formulas;
    private readonly AbilityLoadoutSaveState[] _loadouts;
    private readonly AbilityFormulaCooldownSaveState[] _formulaCooldowns;

    /// <summary>
    /// Creates restoration metadata for one live actor. Every collection is validated
    /// and sorted deterministically: resources by handle, cooldowns by handle, statuses by
    /// handle, and formulas by identity value.
    /// </summary>
    public AbilityActorSaveState(
        EntityId actor,
        uint revision,
        IEnumerable<AbilityResourceRuntimeState> resources,
        IEnumerable<ContentHandle> unlockedAbilities,
        IEnumerable<AbilityCooldownSaveState> cooldowns,
        IEnumerable<AbilityStatusSaveState> statuses,
        IEnumerable<AbilityFormulaSaveState>? formulas = null,
        IEnumerable<AbilityLoadoutSaveState>? loadouts = null,
        IEnumerable<AbilityFormulaCooldownSaveState>? formulaCooldowns = null,
        CreatureActorSaveState? creature = null,
        AbilityVector? agentPosition = default,
        AbilityVector? ownerPosition = default)
    {
        if (!actor.IsValid)
            throw new ArgumentException("Ability actor must be valid.", nameof(actor));
        // An agent pose is rejected alongside creature data. The owner check below rejects both of
        // the others, so at most one of creature, agent pose and owner pose is ever set. A pose
        // must also be finite.
        if (agentPosition is not null &&
            (!agentPosition.Value.IsFinite || creature is not null))
        {
            throw new ArgumentException(
                "Agent pose must be finite and cannot share a creature mapping.",
                nameof(agentPosition));
        }
        if (ownerPosition is not null &&
            (!ownerPosition.Value.IsFinite ||
             creature is not null ||
             agentPosition is not null))
        {
            throw new ArgumentException(
                "Owner pose must be finite and cannot share agent or creature metadata.",
                nameof(ownerPosition));
        }

        // Revision is stored as given. Unlike formula and loadout revisions, zero is accepted
        // here.
        Actor = actor;
        Revision = revision;
        Creature = creature;
        AgentPosition = agentPosition;
        OwnerPosition = ownerPosition;
        _resources = CopyToArray(resources);
        // Sorting by handle makes the stored order independent of the caller's order. After the
        // sort, any duplicates sit next to each other, so the loop below only compares each entry
        // with its predecessor.
        if (_resources.Length > 1)
            Array.Sort(_resources, static (a, b) => a.Resource.CompareTo(b.Resource));
        for (int i = 0; i < _resources.Length; i++)
        {
            ContentHandle handle = _resources[i].Resource;
            if (!handle.IsValid ||
                (i > 0 && handle == _resources[i - 1].Resource))
            {
                throw new ArgumentException(
                    $"Ability save contains an invalid or duplicate resource handle '{handle}'.");
            }
        }

        _unlockedAbilities = CopyToArray(unlockedAbilities);
        if (_unlockedAbilities.Length > 1)
            Array.Sort(_unlockedAbilities, static (a, b) => a.CompareTo(b));
        for (int i = 0; i < _unlockedAbilities.Length; i++)
        {
            ContentHandle handle = _unlockedAbilities[i];
            if (!handle.IsValid ||
                (i > 0 && handle == _unlockedAbilities[i - 1]))
            {
                throw new ArgumentException(
                    "Ability save contains an invalid or duplicate unlocked ability handle " +
                    $"'{handle}'.");
            }
        }

        _cooldowns = CopyToArray(cooldowns);
        if (_cooldowns.Length > 1)
            Array.Sort(_cooldowns, static (a, b) => a.Ability.CompareTo(b.Ability));
        for (int i = 0; i < _cooldowns.Length; i++)
        {
            ContentHandle handle = _cooldowns[i].Ability;
            // This repeats the validity check the cooldown constructor makes, because a default
            // struct value never runs that constructor.
            if (!handle.IsValid ||
                (i > 0 && handle == _cooldowns[i - 1].Ability))
                throw new ArgumentException(
                    $"Ability save contains an invalid or duplicate cooldown handle '{handle}'.");
        }

        _statuses = CopyToArray(statuses);
        if (_statuses.Length > 1)
            Array.Sort(_statuses, static (a, b) => a.Status.CompareTo(b.Status));
        for (int i = 0; i < _statuses.Length; i++)
        {
            ContentHandle handle = _statuses[i].Status;
            // This repeats the handle check from the status constructor, for the same reason as
            // with cooldowns: a default struct value skips constructor validation.
            if (!handle.IsValid || (i > 0 && handle == _statuses[i - 1].Status))
                throw new ArgumentException(
                    $"Ability save contains an invalid or duplicate status handle '{handle}'.");
        }

        _formulas = CopyToArray(formulas);
        for (int i = 0; i < _formulas.Length; i++)
        {
            // Null entries are rejected before sorting because the sort comparer reads Id on both
            // operands. A null entry would fail inside Array.Sort instead of giving this message.
            if (_formulas[i] is null)
                throw new ArgumentException(
                    "Ability save cannot contain null formula entries.",
                    nameof(formulas));
        }

        // Array.Sort is not stable. That has no effect on the result, since any two entries with
        // equal keys are rejected just below.
        if (_formulas.Length > 1)
            Array.Sort(_formulas, static (a, b) => a.Id.Value.CompareTo(b.Id.Value));

        // The loop starts at 1 and checks only adjacent pairs, which is enough after the sort. The
        // formula constructor already rejects invalid IDs, so only duplicates are tested here.
        for (int i = 1; i < _formulas.Length; i++)
        {
            if (_formulas[i].Id == _formulas[i - 1].Id)
                throw new ArgumentException(
                    $"Ability save contains a duplicate formula '{_formulas[i].Id}'.");
        }

        _loadouts = CopyToArray(loadouts);
        if (_loadouts.Length > 1)
            Array.Sort(_loadouts, static (a, b) => a.Slot.CompareTo(b.Slot));

        // Slot range and identity shape are enforced by the loadout constructor. This loop only
        // rejects two entries for the same slot.
        for (int i = 1; i < _loadouts.Length; i++)
        {
            if (_loadouts[i].Slot == _loadouts[i - 1].Slot)
                throw new ArgumentException(
                    $"Ability save contains a duplicate loadout slot '{_loadouts[i].Slot}'.");
        }

        _formulaCooldowns = CopyToArray(formulaCooldowns);
        if (_formulaCooldowns.Length > 1)
            Array.Sort(_formulaCooldowns,
                       static (a, b) => a.FormulaId.Value.CompareTo(b.FormulaId.Value));
        // The same adjacent-duplicate check as for formulas, here keyed by formula ID value.
        for (int i = 1; i < _formulaCooldowns.Length; i++)
        {
            if (_formulaCooldowns[i].FormulaId == _formulaCooldowns[i - 1].FormulaId)
                throw new ArgumentException(
                    $"Ability save contains a duplicate formula cooldown " +
                    $"'{_formulaCooldowns[i].FormulaId}'.");
        }
    }

    /// <summary>Actor record.</summary>
    public EntityId Actor { get; }
    /// <summary>Ability domain revision.</summary>
    public uint Revision { get; }

    /// <summary>Creature identity for a creature actor; otherwise null.</summary>
    public CreatureActorSaveState? Creature { get; }

    /// <summary>
    /// Finite agent pose for a standalone ability agent; otherwise null.
    /// </summary>
    public AbilityVector? AgentPosition { get; }

    /// <summary>
    /// Finite owner pose for a player ability actor; otherwise null. This value cannot
    /// be combined with creature or agent identity.
    /// </summary>
    public AbilityVector? OwnerPosition { get; }
    /// <summary>Resources in handle order.</summary>
    public IReadOnlyList<AbilityResourceRuntimeState> Resources => _resources;
    /// <summary>Unlocked ability handles in canonical handle order.</summary>
    public IReadOnlyList<ContentHandle> UnlockedAbilities => _unlockedAbilities;
    /// <summary>Cooldowns in ability-handle order.</summary>
    public IReadOnlyList<AbilityCooldownSaveState> Cooldowns => _cooldowns;
    /// <summary>Statuses in status-handle order.</summary>
    public IReadOnlyList<AbilityStatusSaveState> Statuses => _statuses;

    /// <summary>Player formulas in canonical identity-value order.</summary>
    public IReadOnlyList<AbilityFormulaSaveState> Formulas => _formulas;

    /// <summary>Loadout slots in canonical slot order.</summary>
    public IReadOnlyList<AbilityLoadoutSaveState> Loadouts => _loadouts;

    /// <summary>Formula cooldowns in formula-ID order.</summary>
    public IReadOnlyList<AbilityFormulaCooldownSaveState> FormulaCooldowns => _formulaCooldowns;

    /// <summary>
    /// Returns a new array holding the values, or the shared Array.Empty instance when the input is
    /// null or empty. Callers therefore see a snapshot that later changes to the source sequence do
    /// not reach. AbilityFormulaSaveState also uses this helper for its cells.
    /// </summary>
    internal static T[] CopyToArray<T>(IEnumerable<T>? values)
    {
        if (values is null)
            return Array.Empty<T>();
        // ICollection<T>, which arrays and List<T> implement, is checked first so its CopyTo can
        // fill a presized array in one call.
        if (values is ICollection<T> collection)
        {
            if (collection.Count == 0)
                return Array.Empty<T>();
            T[] fast = new T[collection.Count];
            collection.CopyTo(fast, 0);
            return fast;
        }
        // A collection that reports Count without implementing ICollection<T> is enumerated into
        // an array sized from that Count.
        if (values is IReadOnlyCollection<T> sized)
        {
            if (sized.Count == 0)
                return Array.Empty<T>();
            T[] copy = new T[sized.Count];
            int write = 0;
            foreach (T value in values)
                copy[write++] = value;
            return copy;
        }

        // When the size is unknown, the values are buffered in a list and then copied out.
        List<T> list = new();
        foreach (T value in values)
            list.Add(value);
        return list.Count == 0 ? Array.Empty<T>() : list.ToArray();
    }
}
