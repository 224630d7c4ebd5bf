/*
 * Declares the contracts for applying a voxel template plan. A plan carries its content registry,
 * its writes, and the reads and per-chunk revisions it was built against, and it can be checked
 * against a revision store and a read view. A transactional backend turns a plan into a prepared
 * mutation, and its extended forms do so under a revision lease or capture proposed chunk payloads
 * instead. Smaller capability interfaces cover read batching, sealing a finished mutation,
 * retaining an uncertain outcome, rollback verification, durable recovery receipts and recovery
 * source lifetime.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

public interface IVoxelTemplateExecutionPlan
{
    FrozenContentRegistry Content { get; }
    IReadOnlyList<VoxelTemplateWrite> Writes { get; }
    IReadOnlyDictionary<ChunkCoord, uint> ReadRevisions { get; }
    IReadOnlyDictionary<VoxelAddress, VoxelTemplateRead> Reads { get; }

    bool IsCurrent(ChunkRevisionStore revisions);
    VoxelTemplatePlanStatus ValidateReads(IVoxelTemplateReadView view);
}

public interface IVoxelTemplateReadView
{
    FrozenContentRegistry Content { get; }
    bool TryRead(VoxelAddress address, out VoxelTemplateRead state);
}

public interface IVoxelTemplateReadBatchProvider
{
    /// <summary>
    /// The batch lasts until the returned object is disposed, so a using block scopes it.
    /// </summary>
    IDisposable BeginTemplateReadBatch();
}

public interface IVoxelTemplateTransactionalBackend
    : IVoxelBackend
{
    FrozenContentRegistry Content { get; }

    bool IsBoundTo(ChunkRevisionStore revisions);

    VoxelBackendResult TryPrepareTemplate(
        VoxelTemplatePlan plan,
        out IPreparedVoxelMutation mutation);
}

public interface IVoxelTemplateRevisionAdmissionBackend
    : IVoxelTemplateTransactionalBackend
{
    /// <summary>
    /// This overload has the same name as the inherited one and adds a lease, so a call chooses
    /// between them by the arguments it passes.
    /// </summary>
    VoxelBackendResult TryPrepareTemplate(
        VoxelTemplatePlan plan,
        ChunkRevisionStore.TemplateMutationLease lease,
        out IPreparedVoxelMutation mutation);
}

public interface IVoxelTemplatePayloadProposalBackend
    : IVoxelTemplateTransactionalBackend,
      IVoxelPayloadProposalBackend
{
    VoxelBackendResult TryCaptureTemplateProposed(
        VoxelTemplatePlan plan,
        out IReadOnlyList<VoxelChunkPayloadProposal> chunks);
}

/// <summary>
/// Each alias has the same value as its target, so a test against Ready also matches Success,
/// Valid, Applicable and Supported.
/// </summary>
public enum VoxelTemplatePlanStatus
{
    InvalidRequest,
    Ready,
    Unavailable,
    Occupied,
    UnsupportedFoundation,
    StaleRead,
    LimitExceeded,
    // Other names the planners and backends use for the same statuses.
    Success = Ready,
    Valid = Ready,
    Applicable = Ready,
    Supported = Ready,
    UnloadedRead = Unavailable,
    RecoveryIntentRequired = Unavailable,
    Faulted = Unavailable,
    StaleContentRevision = StaleRead,
    ContentMismatch = StaleRead
}

/// <summary>
/// Besides Accept and Quarantine, the seal is IDisposable, so a holder can also dispose it.
/// </summary>
public interface IVoxelMutationCompletionSeal
        : IDisposable
{
    void Accept();
    void Quarantine();
}

public interface IVoxelMutationRecoveryRetention
{
    void RetainUncertainOutcome();
}

public interface IVoxelMutationRollbackVerification
{
    // Backend-owned capability proof. Planners never set this.
    bool IsRollbackVerified { get; }
}

public interface IVoxelMutationDurableRecovery
{
    VoxelDurablePublicationDecision BindRecoveryReceipt(
        VoxelMutationReceiptKey receipt);
}

public interface IVoxelRecoverySourceLifetime
{
    bool IsHeld { get; }
}
