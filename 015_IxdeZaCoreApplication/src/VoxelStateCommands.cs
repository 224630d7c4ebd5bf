/*
 * Forwards an interaction action on one voxel to VoxelStateInteractionService and maps the
 * service's result onto WorldCommandResult. The command carries the chunk revision and the voxel
 * content the caller expects at the address. The handler checks authority and a nonzero actor
 * before the call.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Application;

public sealed class VoxelStateInteractionCommand : IWorldCommand
{
    public VoxelStateInteractionCommand(VoxelAddress address, uint expectedChunkRevision, ContentHandle expectedContent, VoxelInteractionAction action)
    {
        // An invalid expected content fails at construction, so every command names a valid
        // content handle.
        if (!expectedContent.IsValid) { throw new ArgumentException("Expected voxel content must be valid.", nameof(expectedContent)); }
        Address = address;
        ExpectedChunkRevision = expectedChunkRevision;
        ExpectedContent = expectedContent;
        Action = action;
    }

    public VoxelAddress Address { get; }
    public uint ExpectedChunkRevision { get; }
    public ContentHandle ExpectedContent { get; }
    public VoxelInteractionAction Action { get; }
}

public sealed class VoxelStateInteractionCommandHandler : IWorldCommandHandler<VoxelStateInteractionCommand>
{
    private readonly VoxelStateInteractionService _service;

    public VoxelStateInteractionCommandHandler(VoxelStateInteractionService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public WorldCommandResult Execute(ulong ticket, WorldCommandContext context, VoxelStateInteractionCommand command)
    {
        // Authority is checked before the actor id, so a context that fails both checks is
        // reported as Unauthorized.
        if (!context.IsAuthoritative) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Voxel interactions require authoritative execution."); }
        if (context.ActorId == 0) { return WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, "Actor ID is invalid."); }
        VoxelStateInteractionResult result = _service.Execute(new EntityId(context.ActorId), command.Address, command.ExpectedChunkRevision, command.ExpectedContent, command.Action);
        // Accepted results carry the service's delta. Unavailable becomes NotReady,
        // RevisionConflict becomes Conflict, and any unlisted status becomes InternalError.
        return result.Status switch
        {
            VoxelStateInteractionStatus.Accepted => WorldCommandResult.Accept(ticket, result.Delta),
            VoxelStateInteractionStatus.Unavailable => WorldCommandResult.Reject(ticket, WorldCommandStatus.NotReady, result.Message),
            VoxelStateInteractionStatus.InvalidTarget => WorldCommandResult.Reject(ticket, WorldCommandStatus.Invalid, result.Message),
            VoxelStateInteractionStatus.RevisionConflict => WorldCommandResult.Reject(ticket, WorldCommandStatus.Conflict, result.Message),
            VoxelStateInteractionStatus.NoChange => WorldCommandResult.Reject(ticket, WorldCommandStatus.NoChange, result.Message),
            VoxelStateInteractionStatus.BackendRejected => WorldCommandResult.Reject(ticket, WorldCommandStatus.BackendRejected, result.Message),
            _ => WorldCommandResult.Reject(ticket, WorldCommandStatus.InternalError, "Unknown voxel interaction result."),
        };
    }
}
