/*
 * Applies a single place or break edit to one voxel, guarded by an optimistic chunk revision
 * check. VoxelEditCommand validates its content handle up front for placement.
 * VoxelEditCommandHandler takes the revision store's mutation scope, then checks authority,
 * backend readiness and the expected revision. It reads the current voxel, decides the new value,
 * commits one write to the backend and only then advances the chunk revision. The accepted result
 * carries a delta holding the old revision, the new revision and the write.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Application;

public sealed class VoxelEditCommand : IWorldCommand
{
    public VoxelEditCommand(VoxelEditOperation operation, VoxelAddress address, ContentHandle content, uint expectedRevision)
    {
        // Break ignores the content handle, so any handle, valid or not, is accepted with it.
        if (operation == VoxelEditOperation.Place && !content.IsValid) {
            throw new ArgumentException("Place requires a valid voxel content handle.", nameof(content));
        }
        Operation = operation;
        Address = address;
        Content = content;
        ExpectedRevision = expectedRevision;
    }

    public VoxelEditOperation Operation { get; }
    public VoxelAddress Address { get; }
    public ContentHandle Content { get; }
    public uint ExpectedRevision { get; }
}

public sealed class VoxelEditCommandHandler : IWorldCommandHandler<VoxelEditCommand>
{
    private readonly FrozenContentRegistry _content;
    private readonly IVoxelBackend _backend;
    private readonly ChunkRevisionStore _revisions;

    public VoxelEditCommandHandler(FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, VoxelEditCommand command)
    {
        using ChunkRevisionStore.MutationScope mutation = _revisions.EnterMutation();
        // The using declaration releases the mutation scope on every return below, rejections
        // included. If the scope cannot be entered, the edit is refused as NotReady before any
        // other check.
        if (!mutation.IsEntered) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.NotReady, "Chunk mutations are reserved."); }
        if (!context.IsAuthoritative) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Voxel edits require authoritative execution."); }
        if (!_backend.IsReady) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.NotReady, "Voxel backend is not ready."); }

        // The revision read here is also the starting revision of the delta. For example, a
        // command expecting revision 3 on a chunk now at 5 is rejected with "Expected chunk
        // revision 3, current revision is 5."
        uint expected = _revisions.GetRevision(command.Address.Chunk);
        if (command.ExpectedRevision != expected) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Conflict, $"Expected chunk revision {command.ExpectedRevision}, current revision is {expected}."); }
        // A chunk already at uint.MaxValue has no higher revision left, so edits to it are
        // refused.
        if (expected == uint.MaxValue) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, "Chunk revision space is exhausted."); }

        if (!_backend.TryRead(command.Address, out VoxelValue current)) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.BackendRejected, "Voxel address is unavailable."); }

        VoxelValue next;
        // Any operation other than Break takes the place path.
        if (command.Operation == VoxelEditOperation.Break)
        {
            if (current.IsEmpty) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.NoChange, "Cannot break an empty voxel."); }
            next = VoxelValue.Empty;
        }
        else
        {
            if (!current.IsEmpty) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Conflict, "Cannot place into an occupied voxel."); }
            try
            {
                // A handle the frozen registry does not hold surfaces as
                // ArgumentOutOfRangeException, which is caught below and reported as Invalid.
                if (_content.GetDeclaration(command.Content).Kind != ContentKind.Voxel) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, "Placed content is not a voxel definition."); }
            }
            catch (ArgumentOutOfRangeException)
            {
                return WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, "Placed content handle is not present in the frozen registry.");
            }
            next = new VoxelValue(command.Content);
        }

        var write = new VoxelWrite(command.Address, next);
        VoxelBackendResult commit = _backend.Commit(command.Address.Chunk, new[] { write });
        if (!commit.IsSuccess) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.BackendRejected, $"{commit.Code}: {commit.Message}"); }

        // The revision advances only after the backend accepts the write, so a backend rejection
        // leaves the chunk revision unchanged.
        uint revision = _revisions.CommitAccepted(command.Address.Chunk);
        return WorldCommandResult.Accept(ticket, new VoxelDelta(command.Address.Chunk, expected, revision, new[] { write }));
    }
}
