/*
 * Two immutable value types carry an owner action from a caller to an executor and back. The
 * request holds the action kind, the target entity, and the inventory and progression revisions
 * the caller expects. The result returns a status byte, the resulting inventory and progression
 * snapshots, and a tracked stat value. Both types only store their constructor arguments.
 */
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public readonly struct IxdeZaOwnerActionRequest
    {
        public IxdeZaOwnerActionRequest(
            IxdeZaOwnerActionKind kind,
            uint expectedInventoryRevision,
            uint expectedProgressionRevision,
            EntityId targetId)
        {
            Kind = kind;
            ExpectedInventoryRevision = expectedInventoryRevision;
            ExpectedProgressionRevision = expectedProgressionRevision;
            TargetId = targetId;
        }

        public IxdeZaOwnerActionKind Kind { get; }
        public uint ExpectedInventoryRevision { get; }
        public uint ExpectedProgressionRevision { get; }
        public EntityId TargetId { get; }
    }

    public readonly struct IxdeZaOwnerActionExecutionResult
    {
        public IxdeZaOwnerActionExecutionResult(
            byte status,
            InventorySnapshot inventory,
            ProgressionSnapshot progression,
            int trackedStatValue)
        {
            Status = status;
            Inventory = inventory;
            Progression = progression;
            TrackedStatValue = trackedStatValue;
        }

        /// <summary>
        /// A raw byte; these types do not interpret its values.
        /// </summary>
        public byte Status { get; }
        public InventorySnapshot Inventory { get; }
        public ProgressionSnapshot Progression { get; }
        public int TrackedStatValue { get; }
    }
}
