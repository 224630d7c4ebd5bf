/*
 * Defines the value types that every command path here shares: the caller context, the result
 * returned by handlers, and the outcome of a submission to the bus. WorldCommandResult is built
 * only through its static factories, which keep accepted and rejected shapes apart. Rejections
 * never carry deltas, an entity or an inventory, and Reject refuses the Accepted status.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Application;

/// <summary>
/// The default value has actor 0 and is not authoritative, which every handler here rejects.
/// </summary>
public readonly struct WorldCommandContext
{
    public WorldCommandContext(ulong actorId, bool authenticated)
    {
        ActorId = actorId;
        IsAuthoritative = authenticated;
    }

    public ulong ActorId { get; }
    public bool IsAuthoritative { get; }
}

public readonly struct WorldCommandResult
{
    private WorldCommandResult(ulong ticket, WorldCommandStatus status, string? message, VoxelDeltaBatch? voxelDeltaBatch, EntityId entity, InventorySnapshot? inventory, int miningProgressPercent = 0)
    {
        Ticket = ticket;
        Status = status;
        // A null message is stored as an empty string, so Message is never null.
        Message = message ?? string.Empty;
        VoxelDeltaBatch = voxelDeltaBatch;
        Entity = entity;
        Inventory = inventory;
        MiningProgressPercent = miningProgressPercent;
    }

    public ulong Ticket { get; }
    public WorldCommandStatus Status { get; }
    public string Message { get; }
    public VoxelDeltaBatch? VoxelDeltaBatch { get; }
    /// <summary>
    /// Never null: with no batch it is an empty array.
    /// </summary>
    public IReadOnlyList<VoxelDelta> VoxelDeltas => VoxelDeltaBatch?.Deltas ?? Array.Empty<VoxelDelta>();
    /// <summary>
    /// Returns the delta only when the batch holds exactly one. No batch, or a batch of two or
    /// more, yields null, so larger batches must be read through VoxelDeltas.
    /// </summary>
    public VoxelDelta? VoxelDelta => VoxelDeltaBatch is { Count: 1 } ? VoxelDeltaBatch.Deltas[0] : null;
    public EntityId Entity { get; }
    public InventorySnapshot? Inventory { get; }
    public int MiningProgressPercent { get; }

    public static WorldCommandResult Progress(ulong ticket, int percent) => new(ticket, WorldCommandStatus.MiningProgress, string.Empty, null, EntityId.Invalid, null, percent);

    public bool IsAccepted => Status == WorldCommandStatus.Accepted;

    /// <summary>
    /// A single delta is wrapped in a one-element batch, so VoxelDelta hands the same delta back.
    /// </summary>
    public static WorldCommandResult Accept(ulong ticket, VoxelDelta? delta = null, EntityId entity = default, InventorySnapshot? inventory = null) => new(ticket, WorldCommandStatus.Accepted, string.Empty, delta is null ? null : new VoxelDeltaBatch(new[] { delta }), entity, inventory);

    public static WorldCommandResult AcceptBatch(ulong ticket, VoxelDeltaBatch deltaBatch, EntityId entity = default, InventorySnapshot? inventory = null) => new(ticket, WorldCommandStatus.Accepted, string.Empty, deltaBatch, entity, inventory);

    public static WorldCommandResult Reject(ulong ticket, WorldCommandStatus status, string message)
    {
        if (status == WorldCommandStatus.Accepted) { throw new ArgumentException("Use Accept for an accepted result.", nameof(status)); }
        return new(ticket, status, message, null, EntityId.Invalid, null);
    }
}

public readonly struct WorldCommandSubmission
{
    internal WorldCommandSubmission(bool accepted, ulong ticket, WorldCommandStatus status)
    {
        Accepted = accepted;
        Ticket = ticket;
        Status = status;
    }

    public bool Accepted { get; }
    public ulong Ticket { get; }
    public WorldCommandStatus Status { get; }
}
