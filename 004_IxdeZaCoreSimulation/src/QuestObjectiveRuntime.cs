/*
 * Tracks quest objective progress per owner, applies each domain event ID at most once, and holds
 * tick-based reservations on content targets and voxel addresses. Objectives live in a map keyed
 * by objective ID, plus a per-owner list of IDs; CreateObjective and Load fill both. Objectives
 * move to Expired only inside AdvanceTime, which also deletes lapsed reservations. The reservation
 * queries treat a lapsed entry as free even before AdvanceTime removes it. An ExpiryTick or
 * ExpirationTick of 0 means the entry never lapses.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public readonly partial record struct ObjectiveUpdateResult
{
    public ObjectiveUpdateStatus Status { get; }
    public string Message { get; }
    public IReadOnlyList<QuestObjectiveProgress> UpdatedObjectives { get; }
    public bool IsAccepted => Status == ObjectiveUpdateStatus.Accepted;

    /// <summary>
    /// Accepted results carry an empty message. Duplicate and Reject always carry an empty array,
    /// so UpdatedObjectives is never null from these factories.
    /// </summary>
    public static ObjectiveUpdateResult Accept(IReadOnlyList<QuestObjectiveProgress> updated) =>
        new(ObjectiveUpdateStatus.Accepted, string.Empty, updated);

    public static ObjectiveUpdateResult Duplicate(string message) =>
        new(ObjectiveUpdateStatus.Duplicate, message, Array.Empty<QuestObjectiveProgress>());

    public static ObjectiveUpdateResult Reject(ObjectiveUpdateStatus status, string message) =>
        new(status, message, Array.Empty<QuestObjectiveProgress>());
}

public sealed class QuestObjectiveRuntime
{
    private readonly ActiveWorldPackSet _packSet;
    private readonly Dictionary<QuestObjectiveId, QuestObjectiveProgress> _objectives = new();
    /// <summary>
    /// IDs are listed in the order they were added for that owner, and GetOwnerObjectives and
    /// ApplyDomainEvent walk them in that order.
    /// </summary>
    private readonly Dictionary<EntityId, List<QuestObjectiveId>> _objectivesByOwner = new();
    /// <summary>
    /// Neither Load nor any other method here clears this set, so an event ID seen before a Load is
    /// still refused after it.
    /// </summary>
    private readonly HashSet<ulong> _processedEvents = new();

    // Target/area reservations: which entity reserved what, until when
    private readonly Dictionary<ContentHandle, (EntityId Claimant, uint ExpiryTick)>
        _targetReservations = new();
    /// <summary>
    /// A conflict is found only when the VoxelAddress matches exactly. The radius is stored with
    /// the entry, but no check in this class reads it.
    /// </summary>
    private readonly Dictionary<VoxelAddress, (EntityId Claimant, float Radius, uint ExpiryTick)>
        _areaReservations = new();

    public QuestObjectiveRuntime(ActiveWorldPackSet packSet)
    {
        _packSet = packSet ?? throw new ArgumentNullException(nameof(packSet));
    }

    /// <summary>
    /// This is the live value collection of the map, so later updates show through it.
    /// </summary>
    public IReadOnlyCollection<QuestObjectiveProgress> ActiveObjectives => _objectives.Values;

    public QuestObjectiveProgress CreateObjective(
        QuestObjectiveId id,
        ContentHandle definitionHandle,
        EntityId owner,
        uint startTick,
        uint timeLimitTicks = 0)
    {
        if (!id.IsValid)
        {
            throw new ArgumentException("Objective ID must be valid.", nameof(id));
        }

        if (!owner.IsValid)
        {
            throw new ArgumentException("Owner must be valid.", nameof(owner));
        }

        if (!_packSet.TryGetQuestObjective(definitionHandle, out var definition))
        {
            throw new ArgumentException(
                $"Unknown quest objective definition {definitionHandle}.",
                nameof(definitionHandle));
        }

        // An explicit limit overrides the definition's. For example, with timeLimitTicks 0, a
        // definition limit of 300 and startTick 1000, the objective expires at 1300. If both
        // limits are 0, expiration is 0 and AdvanceTime never expires the objective. The addition
        // wraps instead of throwing.
        var limit = timeLimitTicks > 0 ? timeLimitTicks : definition.TimeLimitTicks;
        var expirationTick = limit > 0 ? unchecked(startTick + limit) : 0;

        var progress = new QuestObjectiveProgress(
            id,
            definitionHandle,
            definition.Kind,
            owner,
            currentProgress: 0,
            targetProgress: definition.TargetCount,
            revision: 0,
            status: QuestObjectiveStatus.Active,
            startedTick: startTick,
            expirationTick: expirationTick);

        // Add throws on a duplicate ID before the owner index is touched, so the two maps stay in
        // step.
        _objectives.Add(id, progress);

        if (!_objectivesByOwner.TryGetValue(owner, out var ownedIds))
        {
            ownedIds = new List<QuestObjectiveId>();
            _objectivesByOwner.Add(owner, ownedIds);
        }

        ownedIds.Add(id);

        return progress;
    }

    public bool TryGetObjective(QuestObjectiveId id, out QuestObjectiveProgress progress)
    {
        return _objectives.TryGetValue(id, out progress);
    }

    public IReadOnlyList<QuestObjectiveProgress> GetOwnerObjectives(EntityId owner)
    {
        if (!_objectivesByOwner.TryGetValue(owner, out var ownedIds))
        {
            return Array.Empty<QuestObjectiveProgress>();
        }

        var result = new List<QuestObjectiveProgress>(ownedIds.Count);
        foreach (var id in ownedIds)
        {
            // An ID that has no entry in the objective map is skipped rather than returned as a
            // gap.
            if (_objectives.TryGetValue(id, out var progress))
            {
                result.Add(progress);
            }
        }

        return result;
    }

    // Snapshot/restore

    public IReadOnlyCollection<QuestObjectiveProgress> CaptureAll()
    {
        return AbilityRuntimeState.CopyToArray(_objectives.Values);
    }

    public void Load(IEnumerable<QuestObjectiveProgress> states)
    {
        if (states is null)
        {
            throw new ArgumentNullException(nameof(states));
        }

        // Both maps are cleared before any entry is checked. If a later entry is null or
        // duplicated, the throw leaves only the entries read before it.
        _objectives.Clear();
        _objectivesByOwner.Clear();

        foreach (var state in states)
        {
            if (state is null)
            {
                throw new ArgumentException("States cannot contain null entries.");
            }

            // A repeated ID in the input is refused here rather than overwriting the earlier
            // state.
            if (!_objectives.TryAdd(state.Id, state))
            {
                throw new ArgumentException($"Duplicate objective ID {state.Id}.");
            }

            if (!_objectivesByOwner.TryGetValue(state.Owner, out var ownedIds))
            {
                ownedIds = new List<QuestObjectiveId>();
                _objectivesByOwner.Add(state.Owner, ownedIds);
            }

            ownedIds.Add(state.Id);
        }
    }

    public ObjectiveUpdateResult ApplyDomainEvent(QuestDomainEvent domainEvent)
    {
        // Idempotent: reject already-processed events
        if (_processedEvents.Contains(domainEvent.EventId))
        {
            return ObjectiveUpdateResult.Duplicate(
                $"Duplicate domain event ID {domainEvent.EventId}");
        }

        if (!domainEvent.Actor.IsValid)
        {
            return ObjectiveUpdateResult.Reject(
                ObjectiveUpdateStatus.Rejected,
                "Domain event actor is invalid.");
        }

        // The ID is recorded only after the actor check passes, so an event rejected for an
        // invalid actor can be sent again with the same ID. An accepted event with no matching
        // objective still uses up its ID.
        _processedEvents.Add(domainEvent.EventId);

        // Find objectives owned by event actor that match the event kind
        if (!_objectivesByOwner.TryGetValue(domainEvent.Actor, out var ownedIds))
        {
            return ObjectiveUpdateResult.Accept(Array.Empty<QuestObjectiveProgress>());
        }

        var updated = new List<QuestObjectiveProgress>();

        foreach (var id in ownedIds)
        {
            if (!_objectives.TryGetValue(id, out var progress))
            {
                continue;
            }

            // Only active objectives whose kind equals the event's kind can advance; completed or
            // expired ones are left alone.
            if (progress.Status != QuestObjectiveStatus.Active || progress.Kind != domainEvent.Kind)
            {
                continue;
            }

            // The target filter applies only when the definition is found and names a valid
            // target. An event without a valid target still counts toward a targeted objective,
            // and a definition missing from the pack set does not block progress.
            if (_packSet.TryGetQuestObjective(progress.Definition, out var objDef))
            {
                if (objDef.TargetContent.IsValid)
                {
                    // If definition requires specific target, event must match
                    if (domainEvent.TargetContent.IsValid &&
                        objDef.TargetContent != domainEvent.TargetContent)
                    {
                        continue;
                    }
                }
            }

            var newProgress = progress.WithProgress(domainEvent.Amount, domainEvent.Tick);
            // The new progress value replaces the stored one in place. Reassigning an existing key
            // does not disturb the outer loop, which enumerates the owner's ID list rather than
            // this map.
            _objectives[id] = newProgress;
            updated.Add(newProgress);
        }

        return ObjectiveUpdateResult.Accept(updated);
    }

    // Reservations

    public bool TryReserveTarget(
        EntityId claimant,
        ContentHandle target,
        uint currentTick,
        uint durationTicks)
    {
        if (!claimant.IsValid || !target.IsValid)
        {
            return false;
        }

        // Check for conflicting reservation
        if (_targetReservations.TryGetValue(target, out var existing))
        {
            // The expiry is inclusive. A hold taken at tick 100 for 50 ticks expires at 150;
            // another claimant is refused at 150 and succeeds at 151. The same claimant may always
            // re-reserve, and doing so replaces the expiry.
            if (existing.ExpiryTick == 0 || currentTick <= existing.ExpiryTick)
            {
                // Active reservation; only same claimant can re-reserve
                if (existing.Claimant != claimant)
                {
                    return false;
                }
            }
        }

        // The new expiry is computed from currentTick and wraps only by throwing
        // OverflowException. A duration of 0 gives an expiry equal to currentTick, which is
        // never-expiring only when currentTick is also 0.
        var expiry = checked(currentTick + durationTicks);
        _targetReservations[target] = (claimant, expiry);
        return true;
    }

    public bool IsTargetReserved(ContentHandle target, EntityId actor, uint currentTick)
    {
        if (!target.IsValid)
        {
            return false;
        }

        if (_targetReservations.TryGetValue(target, out var reservation))
        {
            if (reservation.ExpiryTick == 0 || currentTick <= reservation.ExpiryTick)
            {
                // True only when someone other than the asking actor holds an active reservation;
                // the holder itself sees false.
                return reservation.Claimant != actor;
            }
        }

        return false;
    }

    public bool ReleaseTargetReservation(EntityId claimant, ContentHandle target)
    {
        if (!claimant.IsValid || !target.IsValid)
        {
            return false;
        }

        // Only the recorded claimant can release, and it can do so even after the reservation has
        // lapsed.
        if (_targetReservations.TryGetValue(target, out var reservation) &&
            reservation.Claimant == claimant)
        {
            _targetReservations.Remove(target);
            return true;
        }

        return false;
    }

    public bool TryReserveArea(
        EntityId claimant,
        VoxelAddress location,
        float radius,
        uint currentTick,
        uint durationTicks)
    {
        if (!claimant.IsValid)
        {
            return false;
        }

        // These are the same inclusive-expiry and same-claimant rules as for target reservations,
        // keyed by exact address.
        if (_areaReservations.TryGetValue(location, out var existing))
        {
            if (existing.ExpiryTick == 0 || currentTick <= existing.ExpiryTick)
            {
                if (existing.Claimant != claimant)
                {
                    return false;
                }
            }
        }

        var expiry = checked(currentTick + durationTicks);
        _areaReservations[location] = (claimant, radius, expiry);
        return true;
    }

    /// <summary>
    /// No validity check is made on the actor, so an invalid actor sees any active area reservation
    /// as held by someone else.
    /// </summary>
    public bool IsAreaReserved(VoxelAddress location, EntityId actor, uint currentTick)
    {
        if (_areaReservations.TryGetValue(location, out var reservation))
        {
            if (reservation.ExpiryTick == 0 || currentTick <= reservation.ExpiryTick)
            {
                return reservation.Claimant != actor;
            }
        }

        return false;
    }

    public bool ReleaseAreaReservation(EntityId claimant, VoxelAddress location)
    {
        if (!claimant.IsValid)
        {
            return false;
        }

        if (_areaReservations.TryGetValue(location, out var reservation) &&
            reservation.Claimant == claimant)
        {
            _areaReservations.Remove(location);
            return true;
        }

        return false;
    }

    public void AdvanceTime(uint currentTick)
    {
        // Expire objectives past their expiration tick
        var toExpire = new List<QuestObjectiveProgress>();
        foreach (var progress in _objectives.Values)
        {
            if (progress.Status == QuestObjectiveStatus.Active &&
                progress.ExpirationTick > 0 && currentTick > progress.ExpirationTick)
            {
                toExpire.Add(progress.WithStatus(QuestObjectiveStatus.Expired));
            }
        }

        foreach (var expired in toExpire)
        {
            _objectives[expired.Id] = expired;
        }

        // Release expired target reservations
        var expiredTargets = new List<ContentHandle>();
        foreach (var kvp in _targetReservations)
        {
            // Entries with ExpiryTick 0 are never removed here; only ReleaseTargetReservation or
            // ReleaseAreaReservation clears them.
            if (kvp.Value.ExpiryTick > 0 && currentTick > kvp.Value.ExpiryTick)
            {
                expiredTargets.Add(kvp.Key);
            }
        }

        foreach (var target in expiredTargets)
        {
            _targetReservations.Remove(target);
        }

        // Release expired area reservations
        var expiredAreas = new List<VoxelAddress>();
        foreach (var kvp in _areaReservations)
        {
            if (kvp.Value.ExpiryTick > 0 && currentTick > kvp.Value.ExpiryTick)
            {
                expiredAreas.Add(kvp.Key);
            }
        }

        foreach (var address in expiredAreas)
        {
            _areaReservations.Remove(address);
        }
    }
}
