using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Outcome of one actor–voxel–inventory transaction: the committed voxel changes, the drop it
/// spawned and the actor's inventory after it, or the reason it was refused.
/// </summary>
public sealed class InventoryTransactionResult
{
    private InventoryTransactionResult(InventoryTransactionStatus status, string? message,
        VoxelDeltaBatch? batch, EntityId dropEntity, InventorySnapshot? inventory, int miningProgressPercent)
    {
        Status = status;
        // A null message becomes empty, so callers can show Message without a null check.
        Message = message ?? string.Empty;
        VoxelDeltaBatch = batch;
        DropEntity = dropEntity;
        Inventory = inventory;
        MiningProgressPercent = miningProgressPercent;
    }

    public InventoryTransactionStatus Status { get; }
    public string Message { get; }

    /// <summary>Every chunk change the transaction committed; null when no voxel changed.</summary>
    public VoxelDeltaBatch? VoxelDeltaBatch { get; }

    /// <summary>The spawned drop, or the invalid id when nothing dropped.</summary>
    public EntityId DropEntity { get; }

    /// <summary>The actor's inventory after an accepted transaction, or the one that caused a refusal.</summary>
    public InventorySnapshot? Inventory { get; }

    /// <summary>Whole percent of the required mining work done; set only on a MiningProgress result.</summary>
    public int MiningProgressPercent { get; }

    /// <summary>Mining progress is neither accepted nor rejected, so it reads as not accepted.</summary>
    public bool IsAccepted => Status == InventoryTransactionStatus.Accepted;

    public static InventoryTransactionResult Accept(VoxelDelta? delta = null, EntityId dropEntity = default, InventorySnapshot? inventory = null)
        => new(InventoryTransactionStatus.Accepted, string.Empty,
            delta is null ? null : new VoxelDeltaBatch(new[] { delta }), dropEntity, inventory, 0);

    public static InventoryTransactionResult AcceptBatch(VoxelDeltaBatch batch, EntityId dropEntity = default, InventorySnapshot? inventory = null)
        => new(InventoryTransactionStatus.Accepted, string.Empty,
            batch ?? throw new ArgumentNullException(nameof(batch)), dropEntity, inventory, 0);

    public static InventoryTransactionResult Progress(int percent)
        => new(InventoryTransactionStatus.MiningProgress, string.Empty, null, default, null, percent);

    public static InventoryTransactionResult Reject(InventoryTransactionStatus status, string message, InventorySnapshot? inventory = null)
        => new(status, message, null, default, inventory, 0);
}
