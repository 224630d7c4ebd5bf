using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World;

/// <summary>
/// NotAttempted is 0, so a default outcome reads as not attempted.
/// </summary>
public enum VoxelDurablePublicationOutcome
{
    NotAttempted,
    Unknown,
    PreviousCommitted,
    SubmittedCommitted,
    // Other names the recovery callers use: the previous manifest standing means the submitted
    // publication was aborted; the submitted one standing means the proposed revision was published.
    None = NotAttempted,
    Aborted = PreviousCommitted,
    ErasedByCoreFallback = PreviousCommitted,
    Committed = SubmittedCommitted,
    Published = SubmittedCommitted,
    PublishedProposedRevision = SubmittedCommitted,
    Restored = SubmittedCommitted,
    // The resolution history's names for a resolved outcome: the submission faulted and the
    // previous manifest stands, or the submitted content replaced the retained image.
    Faulted = PreviousCommitted,
    ContentMismatch = SubmittedCommitted
}

public interface IVoxelPayloadProposalBackend : IVoxelBackend
{
    VoxelBackendResult TryCaptureProposed(
        IReadOnlyList<VoxelWrite> writes,
        out IReadOnlyList<VoxelChunkPayloadProposal> chunks);

    VoxelBackendResult ValidateProposed(
        IReadOnlyList<VoxelChunkPayloadProposal> chunks);
}
