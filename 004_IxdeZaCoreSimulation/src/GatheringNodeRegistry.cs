using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Unique identifier for a gathering node entity instance.
/// </summary>
public readonly struct GatheringNodeId : IEquatable<GatheringNodeId>, IComparable<GatheringNodeId>
{
    /// <summary>
    /// Zero marks an invalid ID, so default(GatheringNodeId) is invalid.
    /// </summary>
    public GatheringNodeId(ulong value)
    {
        Value = value;
    }

    /// <summary>
    /// The raw integer value of this node ID.
    /// </summary>
    public ulong Value { get; }

    /// <summary>
    /// Whether this ID is valid (not zero).
    /// </summary>
    public bool IsValid => Value != 0;

    /// <summary>
    /// Ordering, equality and hashing all use the raw value alone.
    /// </summary>
    public int CompareTo(GatheringNodeId other) => Value.CompareTo(other.Value);
    public bool Equals(GatheringNodeId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is GatheringNodeId other && Equals(other);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();

    public static bool operator ==(GatheringNodeId left, GatheringNodeId right) => left.Equals(right);
    public static bool operator !=(GatheringNodeId left, GatheringNodeId right) => !left.Equals(right);
}

/// <summary>
/// Record containing transactional gathering information for an individual node.
/// </summary>
public sealed class GatheringNodeState
{
    public GatheringNodeState(
        GatheringNodeId id,
        ContentHandle definition,
        VoxelAddress address,
        int currentStock,
        int maxStock,
        uint nextRespawnTick,
        EntityId claimedOwner,
        uint reservationExpiryTick)
    {
        // An invalid ID or definition throws; the address is stored as given.
        if (!id.IsValid)
        {
            throw new ArgumentException("Node ID must be valid.", nameof(id));
        }

        if (!definition.IsValid)
        {
            throw new ArgumentException("Definition handle must be valid.", nameof(definition));
        }

        Id = id;
        Definition = definition;
        Address = address;
        // Stock limits are clamped rather than rejected. A maxStock of 0 becomes 1; with maxStock
        // 5, a currentStock of 7 becomes 5 and -3 becomes 0.
        MaxStock = Math.Max(1, maxStock);
        CurrentStock = Math.Max(0, Math.Min(currentStock, MaxStock));
        NextRespawnTick = nextRespawnTick;
        ClaimedOwner = claimedOwner;
        ReservationExpiryTick = reservationExpiryTick;
    }

    /// <summary>
    /// Unique gathering node identifier.
    /// </summary>
    public GatheringNodeId Id { get; }

    /// <summary>
    /// Immutable content definition handle.
    /// </summary>
    public ContentHandle Definition { get; }

    /// <summary>
    /// World voxel backing coordinate.
    /// </summary>
    public VoxelAddress Address { get; }

    /// <summary>
    /// Remaining harvestable charges.
    /// </summary>
    public int CurrentStock { get; }

    /// <summary>
    /// Maximum carrying charges.
    /// </summary>
    public int MaxStock { get; }

    /// <summary>
    /// Scheduled tick at which empty charges regrow.
    /// </summary>
    public uint NextRespawnTick { get; }

    /// <summary>
    /// EntityId currently holding a temporary reservation claim (default if free).
    /// </summary>
    public EntityId ClaimedOwner { get; }

    /// <summary>
    /// Simulation tick at which the active reservation claim expires.
    /// </summary>
    public uint ReservationExpiryTick { get; }

    /// <summary>
    /// Whether the node is completely depleted.
    /// </summary>
    public bool IsDepleted => CurrentStock <= 0;

    /// <summary>
    /// Whether the node is marked as reserved at a given tick.
    /// </summary>
    public bool IsReserved(uint currentTick)
    {
        // An invalid owner is never reserved. An expiry tick of 0 means the claim never expires;
        // otherwise the expiry is inclusive, so expiry 100 is still reserved at tick 100 and free
        // at 101.
        return ClaimedOwner.IsValid && (ReservationExpiryTick == 0 || currentTick <= ReservationExpiryTick);
    }

    /// <summary>
    /// Creates a copy of this state with an updated stock amount.
    /// </summary>
    public GatheringNodeState WithStock(int newStock, uint nextRespawnTick)
    {
        // Goes through the constructor, so newStock is clamped to 0..MaxStock again. The current
        // claim and its expiry carry over unchanged.
        return new GatheringNodeState(Id, Definition, Address, newStock, MaxStock, nextRespawnTick, ClaimedOwner, ReservationExpiryTick);
    }

    /// <summary>
    /// Creates a copy of this state with an updated reservation.
    /// </summary>
    public GatheringNodeState WithReservation(EntityId claimant, uint expiryTick)
    {
        // Stock and respawn tick are kept. Passing an invalid claimant makes IsReserved false
        // regardless of expiryTick.
        return new GatheringNodeState(Id, Definition, Address, CurrentStock, MaxStock, NextRespawnTick, claimant, expiryTick);
    }
}

/// <summary>
/// Result payload returned by the server simulation layer following an attempt to execute work at a node.
/// </summary>
public readonly struct GatheringTransactionResult
{
    public GatheringTransactionResult(
        GatheringTransactionStatus status,
        string message,
        GatheringNodeState nodeState,
        ItemStack yieldStack = default,
        GatheringQuality quality = GatheringQuality.Common,
        MasteryEvidence evidence = default)
    {
        Status = status;
        // A null message is stored as an empty string, so Message is never null.
        Message = message ?? string.Empty;
        NodeState = nodeState;
        YieldStack = yieldStack;
        Quality = quality;
        Evidence = evidence;
    }

    /// <summary>
    /// Status of completion.
    /// </summary>
    public GatheringTransactionStatus Status { get; }

    /// <summary>
    /// Diagnostic or validation context string.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Updated node state.
    /// </summary>
    public GatheringNodeState NodeState { get; }

    /// <summary>
    /// Items yielded into actor inventory (empty if rejected).
    /// </summary>
    public ItemStack YieldStack { get; }

    /// <summary>
    /// Yield quality tier.
    /// </summary>
    public GatheringQuality Quality { get; }

    /// <summary>
    /// Mastery evidence emitted for actor growth updates.
    /// </summary>
    public MasteryEvidence Evidence { get; }

    /// <summary>
    /// Whether the gathering transaction is successful.
    /// </summary>
    public bool IsAccepted => Status == GatheringTransactionStatus.Accepted;

    /// <summary>
    /// Whether this result has valid mastery evidence emitted.
    /// </summary>
    public bool HasEvidence => Evidence.Actor.IsValid && Evidence.OutcomeMagnitude != 0;

    /// <summary>
    /// Accepted results always carry an empty message.
    /// </summary>
    public static GatheringTransactionResult Accept(
        GatheringNodeState state,
        ItemStack yieldStack,
        GatheringQuality quality,
        MasteryEvidence evidence)
    {
        return new GatheringTransactionResult(
            GatheringTransactionStatus.Accepted,
            string.Empty,
            state,
            yieldStack,
            quality,
            evidence);
    }

    /// <summary>
    /// Rejected results carry the default yield and evidence and Common quality, and their node
    /// state may be null.
    /// </summary>
    public static GatheringTransactionResult Reject(
        GatheringTransactionStatus status,
        string message,
        GatheringNodeState state = null)
    {
        return new GatheringTransactionResult(
            status,
            message,
            state);
    }
}
