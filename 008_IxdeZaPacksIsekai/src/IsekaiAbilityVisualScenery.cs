using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>
    /// Values are explicit and byte-sized. Accepted is 0, the default for an unset status.
    /// </summary>
    public enum IsekaiAbilityCastStatus : byte
    {
        Accepted = 0,
        OwnerNotFound = 1,
        ProgressionRevisionMismatch = 2,
        TechniqueLocked = 3,
        AbilityLocked = 4,
        StaleAbilityRevision = 5,
        InsufficientMana = 6,
        CooldownActive = 7,
        CastInProgress = 8,
        InvalidTarget = 9,
        Rejected = 10,
        // The name the network door probe uses for a cast the authority committed.
        Committed = Accepted,
        // Names the offline root uses for an ability not yet unlocked: by the story stage, or by
        // the technique's mastery.
        LockedByStage = AbilityLocked,
        InsufficientMastery = TechniqueLocked,
    }

    /// <summary>
    /// Starts at 1, so a default value of 0 names no kind.
    /// </summary>
    public enum IsekaiAbilityVisualKind : byte
    {
        Projectile = 1,
        Pulse = 2,
    }

    public interface IIsekaiCreatureInteractionSession
    {
        int Mana { get; }
        event Action<CreatureInteractionExecutionResult> CommandCompleted;
        event Action<CreatureInteractionSnapshot> SnapshotChanged;
        bool TryGetSnapshot(EntityId entityId, out CreatureInteractionSnapshot snapshot);
        bool Submit(EntityId targetId, int expectedRevision, ContentKey actionKey);
    }
}
