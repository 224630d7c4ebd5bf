using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// A creature's interaction state at one revision. Corruption and revision are stored as given,
/// with no range checks.
/// </summary>
public readonly struct CreatureInteractionSnapshot
{
    public CreatureInteractionSnapshot(
        EntityId entityId,
        ContentKey creatureKey,
        int corruption,
        int revision,
        CreatureInteractionResolution resolution,
        bool bondEligible)
    {
        EntityId = entityId;
        CreatureKey = creatureKey;
        Corruption = corruption;
        Revision = revision;
        Resolution = resolution;
        BondEligible = bondEligible;
    }

    public EntityId EntityId { get; }
    public ContentKey CreatureKey { get; }
    public int Corruption { get; }
    public int Revision { get; }
    public CreatureInteractionResolution Resolution { get; }
    public bool BondEligible { get; }
}

/// <summary>
/// Pairs the interaction status with the creature snapshot and the resource result of the world
/// action it ran. A default instance holds default values in every field.
/// </summary>
public readonly struct CreatureInteractionExecutionResult
{
    public CreatureInteractionExecutionResult(
        CreatureInteractionExecutionStatus status,
        EntityId actorId,
        ContentKey actionKey,
        CreatureInteractionSnapshot snapshot,
        WorldActionExecutionResult resourceResult)
    {
        Status = status;
        ActorId = actorId;
        ActionKey = actionKey;
        Snapshot = snapshot;
        ResourceResult = resourceResult;
    }

    public CreatureInteractionExecutionStatus Status { get; }
    public EntityId ActorId { get; }
    public ContentKey ActionKey { get; }
    public CreatureInteractionSnapshot Snapshot { get; }
    public WorldActionExecutionResult ResourceResult { get; }
}
