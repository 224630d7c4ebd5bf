/*
 * Tracks which actors may act and which creatures exist, and resolves purify and seal actions from
 * actors against creatures. Every mutating call first enters a scope on the shared mutation
 * reservation, so while an outside store prepare holds it, nothing here changes. Actor stats live
 * in a per-actor runtime unless an AbilityAuthority is supplied; in that case they are read and
 * written as that authority's resources, using handles resolved through the shared pack set. Each
 * creature record carries corruption, a revision counter and a resolution. The revision lets
 * callers detect stale views, and capture and restore move records to and from snapshots.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Mutable authority for content-bound creature interaction state.
/// </summary>
public sealed class CreatureInteractionAuthority
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly AbilityAuthority? _abilityAuthority;
    private readonly RegionalPopulationAuthority? _regionalPopulation;
    /// <summary>
    /// Mutating methods enter a scope on this; when a reservation is held, the scope is not entered
    /// and the method returns false, throws, or reports Reserved instead of changing state.
    /// </summary>
    private readonly StoreMutationReservation _mutations = new();
    /// <summary>
    /// In ability mode the stored value is a null placeholder, so only key membership counts, and
    /// any read of the runtime must be guarded by `_abilityAuthority == null`.
    /// </summary>
    private readonly Dictionary<EntityId, WorldPackExtensionRuntime> _actors = new(); // AbilityAuthority owns live state when configured.
    private readonly Dictionary<EntityId, CreatureRecord> _creatures = new();

    public CreatureInteractionAuthority(ActiveWorldPackSet packSet, AbilityAuthority? abilityAuthority = null, RegionalPopulationAuthority? regionalPopulation = null)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
        // Reference equality is required because stat handles resolved from this pack set are
        // passed straight to the ability authority.
        if (abilityAuthority != null && !ReferenceEquals(packSet, abilityAuthority.PackSet))
            throw new ArgumentException("Creature and ability authorities must share the same frozen pack set.", nameof(abilityAuthority));
        _abilityAuthority = abilityAuthority;
        _regionalPopulation = regionalPopulation;
    }

    /// <summary>
    /// Both comparisons are by reference; a null authority matches only an authority-less instance.
    /// </summary>
    public bool IsBoundTo(ActiveWorldPackSet pack, AbilityAuthority? authority) =>
        ReferenceEquals(_packSet, pack) && ReferenceEquals(_abilityAuthority, authority);

    /// <summary>Reserves the source-side mutation phase so no creature or actor
    /// can change while an independent checked store prepare is running.</summary>
    public bool TryReserveMutations(out IDisposable? reservation) =>
        _mutations.TryReserve(out reservation);

    public int ActorCount => _actors.Count;
    public int CreatureCount => _creatures.Count;

    /// <summary>
    /// The reservation check runs before ID validation, so an invalid ID during a reservation
    /// returns false rather than throwing; a duplicate ID also returns false.
    /// </summary>
    public bool RegisterActor(EntityId actorId)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            return false;

        if (!actorId.IsValid)
            throw new ArgumentException("Actor ID must be valid.", nameof(actorId));
        if (_actors.ContainsKey(actorId))
            return false;
        if (_abilityAuthority is null)
            return _actors.TryAdd(actorId, new WorldPackExtensionRuntime(_packSet));

        // An actor the ability authority already knows keeps its existing state; only unknown
        // actors are registered there with default state.
        if (!_abilityAuthority.TryGetActor(actorId, out _))
            _abilityAuthority.RegisterActor(actorId, default);
        return _actors.TryAdd(actorId, null!);
    }

    /// <summary>
    /// Removes only the local entry; the ability authority's actor is left as is.
    /// </summary>
    public bool UnregisterActor(EntityId actorId)
    {
        using var scope = _mutations.EnterMutation();
        return scope.IsEntered && actorId.IsValid && _actors.Remove(actorId);
    }

    /// <summary>
    /// This read does not enter the mutation scope, so it works while mutations are reserved, and
    /// it throws KeyNotFoundException for an unknown actor or, in ability mode, a missing resource.
    /// </summary>
    public int GetActorStat(EntityId actorId, ContentKey statKey)
    {
        if (!_actors.TryGetValue(actorId, out _))
            throw new KeyNotFoundException($"Actor '{actorId}' is not registered.");

        if (_abilityAuthority != null)
        {
            var statHandle = _packSet.Content.Resolve(statKey);
            if (!_abilityAuthority.TryGetActor(actorId, out var shared) ||
                !shared.TryGetResource(statHandle, out var sharedValue))
                throw new KeyNotFoundException($"Stat extension '{statKey}' is not active for actor '{actorId}'.");
            return sharedValue;
        }

        return _actors[actorId].GetStat(statKey);
    }

    public void SetActorStat(EntityId actorId, ContentKey statKey, int value)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            throw new InvalidOperationException("Creature mutations are reserved.");

        if (!_actors.TryGetValue(actorId, out var runtime))
            throw new KeyNotFoundException($"Actor '{actorId}' is not registered.");
        if (_abilityAuthority != null)
        {
            // The revision read here is handed straight to TrySetResource, so a false result is
            // reported as a concurrent revision change.
            if (!_abilityAuthority.TryGetActor(actorId, out var snapshot))
                throw new KeyNotFoundException($"Actor '{actorId}' is not registered with the ability authority.");
            var statHandle = _packSet.Content.Resolve(statKey);
            if (!_abilityAuthority.TrySetResource(actorId, snapshot.AbilityState.Revision, statHandle, value, out _))
                throw new InvalidOperationException(
                    $"Actor '{actorId}' resource revision changed while setting '{statKey}'.");
            return;
        }

        runtime.SetStat(statKey, value);
    }

    public WorldActionExecutionResult ExecuteActorAction(EntityId actorId, ContentKey actionKey)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            throw new InvalidOperationException("Creature mutations are reserved.");

        // An unregistered actor is reported as UnknownAction with zero values rather than
        // throwing.
        if (!_actors.TryGetValue(actorId, out var runtime))
            return new(WorldActionExecutionStatus.UnknownAction, actionKey, default(ContentKey), 0, 0);
        if (_abilityAuthority != null)
            return ExecuteSharedActorAction(actorId, actionKey);
        return runtime.Execute(actionKey);
    }

    /// <summary>
    /// Returns false when reserved or when the entity already has a record. It throws on an invalid
    /// ID or an inactive creature key. A new record starts at the definition's initial corruption,
    /// revision 0, Active.
    /// </summary>
    public bool Spawn(EntityId entityId, ContentKey creatureKey)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            return false;

        if (!entityId.IsValid)
            throw new ArgumentException("Creature entity ID must be valid.", nameof(entityId));
        if (!_packSet.TryGetCreatureInteraction(creatureKey, out var definition))
            throw new KeyNotFoundException($"Creature interaction '{creatureKey}' is not active.");
        return _creatures.TryAdd(entityId, new CreatureRecord
        {
            EntityId = entityId,
            Definition = definition,
            Corruption = definition.InitialCorruption,
            Revision = 0,
            Resolution = CreatureInteractionResolution.Active
        });
    }

    /// <summary>
    /// Checks whether saved values could have come from this class. Example with InitialCorruption
    /// 10 and SealThreshold 3: (10, rev 0, Active) passes, (0, rev 2, Purified) passes, (2, rev 1,
    /// Defeated) passes, (5, rev 1, Defeated) fails, and (0, rev 4, Active) fails because Active
    /// needs corruption above 0.
    /// </summary>
    public static bool IsValidSavedState(
        WorldCreatureInteractionDefinition definition,
        int corruption,
        int revision,
        CreatureInteractionResolution resolution)
    {
        if (definition is null || revision < 0 || corruption < 0 ||
            corruption > definition.InitialCorruption)
            return false;
        // Revision 0 means nothing has happened since Spawn, so the state must equal a freshly
        // spawned one exactly.
        if (revision == 0 && (corruption != definition.InitialCorruption ||
                              resolution != CreatureInteractionResolution.Active))
            return false;
        return resolution switch
        {
            CreatureInteractionResolution.Active => corruption > 0,
            CreatureInteractionResolution.Purified => revision > 0 && corruption == 0,
            CreatureInteractionResolution.Defeated => revision > 0 &&
                                                      corruption <= definition.SealThreshold,
            _ => false
        };
    }

    /// <summary>
    /// Restores all or nothing: every snapshot is validated into a temporary map before any is
    /// committed, so one bad entry throws and leaves the authority still empty. An empty authority
    /// is required up front.
    /// </summary>
    public void RestoreSnapshots(IEnumerable<CreatureInteractionSnapshot> snapshots)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
            throw new InvalidOperationException("Creature mutations are reserved.");
        if (snapshots is null)
            throw new ArgumentNullException(nameof(snapshots));
        if (_creatures.Count != 0)
            throw new InvalidOperationException("Creature restore requires an empty authority.");

        var restored = new Dictionary<EntityId, CreatureRecord>();
        foreach (CreatureInteractionSnapshot snapshot in snapshots)
        {
            // Rejects invalid or repeated IDs, inactive creature keys, a BondEligible flag that
            // disagrees with the definition, and impossible states. In ability mode it also
            // rejects entities that authority does not know as actors.
            if (!snapshot.EntityId.IsValid || restored.ContainsKey(snapshot.EntityId) ||
                !_packSet.TryGetCreatureInteraction(snapshot.CreatureKey, out var definition) ||
                snapshot.BondEligible != definition.BondEligible ||
                !IsValidSavedState(definition, snapshot.Corruption, snapshot.Revision,
                                   snapshot.Resolution) ||
                (_abilityAuthority is not null &&
                 !_abilityAuthority.TryGetActor(snapshot.EntityId, out _)))
                throw new InvalidOperationException("Invalid or unbound creature restore snapshot.");

            restored.Add(snapshot.EntityId, new CreatureRecord
            {
                EntityId = snapshot.EntityId,
                Definition = definition,
                Corruption = snapshot.Corruption,
                Revision = snapshot.Revision,
                Resolution = snapshot.Resolution
            });
        }

        // Committed only after the whole sequence passed validation.
        foreach (KeyValuePair<EntityId, CreatureRecord> entry in restored)
            _creatures.Add(entry.Key, entry.Value);
    }

    /// <summary>
    /// Read-only and not gated by the mutation reservation.
    /// </summary>
    public bool TryGetSnapshot(EntityId entityId, out CreatureInteractionSnapshot snapshot)
    {
        if (_creatures.TryGetValue(entityId, out CreatureRecord? record))
        {
            snapshot = record.Snapshot;
            return true;
        }
        snapshot = default;
        return false;
    }

    /// <summary>Snapshots captured in deterministic EntityId order.</summary>
    public IReadOnlyList<CreatureInteractionSnapshot> CaptureSnapshots()
    {
        // Dictionary enumeration order is not defined, hence the sort by EntityId; an empty
        // authority returns the shared empty array.
        int count = _creatures.Count;
        if (count == 0)
            return Array.Empty<CreatureInteractionSnapshot>();

        var snapshots = new CreatureInteractionSnapshot[count];
        int writeIndex = 0;
        foreach (CreatureRecord record in _creatures.Values)
            snapshots[writeIndex++] = record.Snapshot;
        if (count > 1)
            Array.Sort(snapshots, (left, right) => left.EntityId.CompareTo(right.EntityId));
        return snapshots;
    }

    /// <summary>
    /// Defeats an active hostile/corruption target. Purification and Defeat are
    /// mutually exclusive durable resolutions; resolved targets are not mutated.
    /// </summary>
    public bool TryDefeat(EntityId targetId, out CreatureInteractionSnapshot snapshot)
    {
        // Unlike Execute, this needs no actor, stat cost, revision match or seal threshold, and it
        // forces corruption to 0. A reserved or unknown target yields a default snapshot, while an
        // already resolved target returns false with its current snapshot.
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            snapshot = default;
            return false;
        }

        if (!_creatures.TryGetValue(targetId, out CreatureRecord? record))
        {
            snapshot = default;
            return false;
        }
        if (record.Resolution != CreatureInteractionResolution.Active)
        {
            snapshot = record.Snapshot;
            return false;
        }

        record.Resolution = CreatureInteractionResolution.Defeated;
        record.Corruption = 0;
        record.Revision++;
        snapshot = record.Snapshot;
        return true;
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure sets the status. The order is
    /// reservation, actor, target, regional claim, action existence, whether the action is this
    /// creature's purify or seal key, expected revision, active resolution, then seal threshold.
    /// Only after all of these is the actor's stat cost paid and the target changed. If a key
    /// equals both purify and seal keys, it is treated as purify.
    /// </summary>
    public CreatureInteractionExecutionResult Execute(
        EntityId actorId,
        EntityId targetId,
        int expectedRevision,
        ContentKey actionKey,
        uint currentTick = 0)
    {
        using var scope = _mutations.EnterMutation();
        if (!scope.IsEntered)
        {
            // The Reserved result still carries the target's snapshot when one exists.
            TryGetSnapshot(targetId, out var snapshot);
            return Result(CreatureInteractionExecutionStatus.Reserved,
                          actorId, actionKey, snapshot, default);
        }

        if (!_actors.TryGetValue(actorId, out WorldPackExtensionRuntime? actor))
            return Result(CreatureInteractionExecutionStatus.UnknownActor,
                          actorId, actionKey, default, default);
        if (!_creatures.TryGetValue(targetId, out CreatureRecord? target))
            return Result(CreatureInteractionExecutionStatus.UnknownTarget,
                          actorId, actionKey, default, default);
        // Another actor's regional claim on this creature at the given tick blocks the action.
        if (_regionalPopulation != null && _regionalPopulation.IsCreatureReservedByOther(actorId, targetId, currentTick))
            return Result(CreatureInteractionExecutionStatus.Reserved, actorId, actionKey, target.Snapshot, default);

        if (!_packSet.TryGetAction(actionKey, out _))
            return Result(CreatureInteractionExecutionStatus.UnknownAction,
                          actorId, actionKey, target.Snapshot, default);

        WorldCreatureInteractionDefinition definition = target.Definition;
        bool isPurify = actionKey == definition.PurifyActionKey;
        bool isDefeat = actionKey == definition.SealActionKey;
        if (!isPurify && !isDefeat)
            return Result(CreatureInteractionExecutionStatus.ActionNotAllowed,
                          actorId, actionKey, target.Snapshot, default);
        // Optimistic check: callers must pass the revision from their latest snapshot, so two
        // actions built from the same view cannot both apply.
        if (expectedRevision != target.Revision)
            return Result(CreatureInteractionExecutionStatus.StateChanged,
                          actorId, actionKey, target.Snapshot, default);
        if (target.Resolution != CreatureInteractionResolution.Active)
            return Result(CreatureInteractionExecutionStatus.TargetResolved,
                          actorId, actionKey, target.Snapshot, default);
        if (isDefeat && target.Corruption > definition.SealThreshold)
            return Result(CreatureInteractionExecutionStatus.TargetResistant,
                          actorId, actionKey, target.Snapshot, default);

        // The stat is spent before the target changes. Any status other than Accepted, including
        // NoChange, maps to InsufficientStat and leaves the target untouched.
        WorldActionExecutionResult resourceResult = _abilityAuthority == null ? actor.Execute(actionKey) : ExecuteSharedActorAction(actorId, actionKey);
        if (resourceResult.Status != WorldActionExecutionStatus.Accepted)
            return Result(CreatureInteractionExecutionStatus.InsufficientStat,
                          actorId, actionKey, target.Snapshot, resourceResult);

        if (isPurify)
        {
            // Example: corruption 10 with PurifyPower 4 leaves 6 and stays Active; a later purify
            // at 2 clamps to 0 and resolves as Purified.
            target.Corruption = Math.Max(0, target.Corruption - definition.PurifyPower);
            if (target.Corruption == 0)
                target.Resolution = CreatureInteractionResolution.Purified;
        }
        else
        {
            // A seal keeps the current corruption, which the threshold check has already bounded
            // by SealThreshold; this is what IsValidSavedState expects of Defeated.
            target.Resolution = CreatureInteractionResolution.Defeated;
        }
        // Every accepted action bumps the revision once, including a purify that leaves the
        // creature Active.
        target.Revision++;

        return Result(CreatureInteractionExecutionStatus.Accepted,
                      actorId, actionKey, target.Snapshot, resourceResult);
    }

    /// <summary>
    /// Runs an action's stat change against the ability authority's resources. An unknown action,
    /// actor or resource is reported as UnknownAction. The stat must be at least RequiredMinimum,
    /// and the new value is clamped to the stat's bounds. Example: current 5, delta -3, bounds 0 to
    /// 10 gives 2 and Accepted; current 1 with RequiredMinimum 2 gives InsufficientStat.
    /// </summary>
    private WorldActionExecutionResult ExecuteSharedActorAction(EntityId actorId, ContentKey actionKey)
    {
        if (!_packSet.TryGetAction(actionKey, out var actionDefinition))
            return new(WorldActionExecutionStatus.UnknownAction, actionKey, default(ContentKey), 0, 0);
        if (!_abilityAuthority!.TryGetActor(actorId, out var actor))
            return new(WorldActionExecutionStatus.UnknownAction, actionKey, default(ContentKey), 0, 0);
        var statHandle = _packSet.Content.Resolve(actionDefinition.StatKey);
        if (!actor.TryGetResource(statHandle, out var current))
            return new(WorldActionExecutionStatus.UnknownAction, actionKey, actionDefinition.StatKey, 0, 0);
        if (current < actionDefinition.RequiredMinimum)
            return new(WorldActionExecutionStatus.InsufficientStat, actionKey, actionDefinition.StatKey, current, current);

        var definition = _packSet.GetStat(actionDefinition.StatKey);
        // Adding in long keeps, for example, int.MaxValue plus a positive delta from wrapping
        // before the clamp.
        long sum = (long)current + actionDefinition.StatDelta;
        int value = sum < definition.Minimum ? definition.Minimum
            : sum > definition.Maximum ? definition.Maximum
            : (int)sum;
        // When clamping leaves the value where it was, nothing is written.
        if (value == current)
            return new(WorldActionExecutionStatus.NoChange, actionKey, actionDefinition.StatKey, current, value);
        // Uses the revision from the actor read above; if the set is refused, nothing changed and
        // NoChange reports current on both sides.
        if (!_abilityAuthority.TrySetResource(actorId, actor.AbilityState.Revision, statHandle, value, out _))
            return new(WorldActionExecutionStatus.NoChange, actionKey, actionDefinition.StatKey, current, current);
        return new(WorldActionExecutionStatus.Accepted, actionKey, actionDefinition.StatKey, current, value);
    }

    private static CreatureInteractionExecutionResult Result(
        CreatureInteractionExecutionStatus status,
        EntityId actorId,
        ContentKey actionKey,
        CreatureInteractionSnapshot snapshot,
        WorldActionExecutionResult resourceResult) =>
        new(status, actorId, actionKey, snapshot, resourceResult);

    /// <summary>
    /// Mutable per-creature state; only the authority's own methods change it.
    /// </summary>
    private sealed class CreatureRecord
    {
        public EntityId EntityId;
        public WorldCreatureInteractionDefinition Definition = null!;
        public int Corruption;
        public int Revision;
        public CreatureInteractionResolution Resolution;

        /// <summary>
        /// Builds a fresh snapshot on every access, taking the creature key and BondEligible from
        /// the definition.
        /// </summary>
        public CreatureInteractionSnapshot Snapshot => new(
            EntityId,
            Definition.CreatureKey,
            Corruption,
            Revision,
            Resolution,
            Definition.BondEligible);
    }
}
