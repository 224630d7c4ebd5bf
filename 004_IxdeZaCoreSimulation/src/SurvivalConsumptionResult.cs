/*
 * Carries the outcome of SurvivalNeedsAuthority.ConsumeItem: a status and message, the actor and
 * item, the resource deltas actually applied, and, on acceptance, the inventory and actor
 * snapshots taken after the change.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Entities;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Outcome of a survival consumption request.
    /// </summary>
    public readonly struct SurvivalConsumptionResult
    {
        public SurvivalConsumptionResult(
            SurvivalConsumptionStatus status,
            string message,
            EntityId actor,
            ContentHandle consumedItem,
            int actualHungerDelta,
            int actualThirstDelta,
            int actualHealthDelta,
            InventorySnapshot? inventorySnapshot,
            AbilityActorRuntimeSnapshot? actorSnapshot)
        {
            Status = status;
            // A null message becomes empty, so Message is never null.
            Message = message ?? string.Empty;
            Actor = actor;
            ConsumedItem = consumedItem;
            ActualHungerDelta = actualHungerDelta;
            ActualThirstDelta = actualThirstDelta;
            ActualHealthDelta = actualHealthDelta;
            InventorySnapshot = inventorySnapshot;
            ActorSnapshot = actorSnapshot;
        }

        public SurvivalConsumptionStatus Status { get; }
        public string Message { get; }
        public EntityId Actor { get; }
        public ContentHandle ConsumedItem { get; }
        /// <summary>
        /// These deltas are the amounts reported by the ability authority, which can differ from
        /// the rule's requested amounts, and are zero for a resource the profile lacks.
        /// </summary>
        public int ActualHungerDelta { get; }
        public int ActualThirstDelta { get; }
        public int ActualHealthDelta { get; }
        public InventorySnapshot? InventorySnapshot { get; }
        public AbilityActorRuntimeSnapshot? ActorSnapshot { get; }
        public bool IsAccepted => Status == SurvivalConsumptionStatus.Accepted;

        /// <summary>
        /// Rejections always carry zero deltas and no snapshots; actor and item default when the
        /// caller has none.
        /// </summary>
        public static SurvivalConsumptionResult Reject(SurvivalConsumptionStatus status, string message, EntityId actor = default, ContentHandle item = default)
            => new SurvivalConsumptionResult(status, message, actor, item, 0, 0, 0, null, null);

        /// <summary>
        /// Acceptance always has an empty message.
        /// </summary>
        public static SurvivalConsumptionResult Accept(EntityId actor, ContentHandle consumedItem, int hungerDelta, int thirstDelta, int healthDelta, InventorySnapshot inventorySnapshot, AbilityActorRuntimeSnapshot actorSnapshot)
            => new SurvivalConsumptionResult(SurvivalConsumptionStatus.Accepted, string.Empty, actor, consumedItem, hungerDelta, thirstDelta, healthDelta, inventorySnapshot, actorSnapshot);
    }
}
