/*
 * Builds a command bus with a single handler over a ready voxel backend and runs each voxel edit
 * synchronously. The constructor registers one VoxelEditCommandHandler that shares the host's
 * content, backend and revision store, then freezes the handler set. Execute submits the edit with
 * an authoritative context and drains one command at once.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Application;

/// <summary>Headless host that executes voxel edit commands through a command bus.</summary>
public sealed class OfflineWorldHost
{
    private readonly WorldCommandBus _commands;

    public OfflineWorldHost(FrozenContentRegistry content, IVoxelBackend backend, int commandCapacity = 256)
        : this(content, backend, new ChunkRevisionStore(), commandCapacity)
    {
    }

    public OfflineWorldHost(FrozenContentRegistry content, IVoxelBackend backend, ChunkRevisionStore revisions, int commandCapacity = 256)
    {
        Content = content ?? throw new ArgumentNullException(nameof(content));
        Backend = backend ?? throw new ArgumentNullException(nameof(backend));
        Revisions = revisions ?? throw new ArgumentNullException(nameof(revisions));
        // Readiness is checked once here; the handler rechecks it on every edit.
        if (!backend.IsReady) { throw new InvalidOperationException("The voxel backend must be ready before the offline world host starts."); }
        _commands = new WorldCommandBus(commandCapacity);
        _commands.Register(new VoxelEditCommandHandler(Content, Backend, Revisions));
        _commands.FreezeHandlers();
    }

    public FrozenContentRegistry Content { get; }
    public IVoxelBackend Backend { get; }
    public ChunkRevisionStore Revisions { get; }

    public WorldCommandResult Execute(ulong actorId, VoxelEditCommand command)
    {
        WorldCommandSubmission submission = _commands.Submit(new WorldCommandContext(actorId, true), command);
        // A queue rejection has no ticket, so the result uses ticket 0 and the submission's
        // status.
        if (!submission.Accepted) { return WorldCommandResult.Reject(0, submission.Status, "Command queue rejected the command."); }
        // Only Execute submits to this private bus, and it drains right after each submission, so
        // an accepted submission should be there to run. Finding nothing is treated as a broken
        // invariant.
        if (!_commands.TryExecuteNext(out WorldCommandResult result)) { throw new InvalidOperationException("An accepted command disappeared from the command queue."); }
        return result;
    }
}
