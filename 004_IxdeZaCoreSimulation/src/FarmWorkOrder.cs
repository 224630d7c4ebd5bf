/*
 * Defines two ulong-backed identifier types, one for crop instances and one for work orders, in
 * which zero marks an unset id, plus an immutable work order record. A work order is never changed
 * in place: WithDelivered builds a new instance, which passes through the same constructor checks
 * again. GetStatus works out fulfilment or expiry from a tick that the caller supplies, so the
 * order itself holds no clock.
 */
namespace IxdeZa.Core.Simulation;

using System;
using IxdeZa.Core.Kernel;

public readonly struct CropInstanceId : IEquatable<CropInstanceId>, IComparable<CropInstanceId> {
    public CropInstanceId(ulong value) {
        Value = value;
    }

    public ulong Value { get; }

    /// <summary>
    /// A default-constructed id has Value 0 and so reports invalid.
    /// </summary>
    public bool IsValid => Value != 0;

    /// <summary>
    /// Orders by raw value, which lets Load find the highest crop id in a batch.
    /// </summary>
    public int CompareTo(CropInstanceId other) => Value.CompareTo(other.Value);

    public bool Equals(CropInstanceId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is CropInstanceId id && Equals(id);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString();

    public static bool operator ==(CropInstanceId left, CropInstanceId right) => left.Equals(right);

    public static bool operator !=(CropInstanceId left, CropInstanceId right) => !left.Equals(right);
}

public readonly struct FarmWorkOrderId : IEquatable<FarmWorkOrderId>, IComparable<FarmWorkOrderId> {
    public FarmWorkOrderId(ulong value) {
        Value = value;
    }

    public ulong Value { get; }

    /// <summary>
    /// As with crop ids, zero is the unset value, so default(FarmWorkOrderId) is invalid.
    /// </summary>
    public bool IsValid => Value != 0;

    public int CompareTo(FarmWorkOrderId other) => Value.CompareTo(other.Value);

    public bool Equals(FarmWorkOrderId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is FarmWorkOrderId id && Equals(id);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString();

    public static bool operator ==(FarmWorkOrderId left, FarmWorkOrderId right) => left.Equals(right);

    public static bool operator !=(FarmWorkOrderId left, FarmWorkOrderId right) => !left.Equals(right);
}

public sealed class FarmWorkOrder {
    public FarmWorkOrder(
        FarmWorkOrderId id,
        EntityId owner,
        ContentHandle requiredCrop,
        CropQuality minimumQuality,
        int targetQuantity,
        int deliveredQuantity,
        uint expirationTick) {
        if (!id.IsValid) {
            throw new ArgumentException("Work order ID must be valid.", nameof(id));
        }
        if (!owner.IsValid) {
            throw new ArgumentException("Owner must be valid.", nameof(owner));
        }
        if (!requiredCrop.IsValid) {
            throw new ArgumentException("Required crop must be valid.", nameof(requiredCrop));
        }
        if (targetQuantity <= 0) {
            throw new ArgumentOutOfRangeException(nameof(targetQuantity));
        }
        Id = id;
        Owner = owner;
        RequiredCrop = requiredCrop;
        MinimumQuality = minimumQuality;
        TargetQuantity = targetQuantity;
        // A negative delivered count is floored at zero. For example, Delivered 3 with
        // WithDelivered(-5) stores 0.
        DeliveredQuantity = Math.Max(0, deliveredQuantity);
        ExpirationTick = expirationTick;
    }

    public FarmWorkOrderId Id { get; }

    public EntityId Owner { get; }

    public ContentHandle RequiredCrop { get; }

    public CropQuality MinimumQuality { get; }

    public int TargetQuantity { get; }

    public int DeliveredQuantity { get; }

    public uint ExpirationTick { get; }

    /// <summary>
    /// Over-delivery still counts as fulfilled: target 10 with 12 delivered is true.
    /// </summary>
    public bool IsFulfilled => DeliveredQuantity >= TargetQuantity;

    /// <summary>
    /// Fulfilled is checked before expiry, so an order that was completed late still reports
    /// Fulfilled.
    /// </summary>
    public FarmWorkOrderStatus GetStatus(uint currentTick) {
        if (IsFulfilled) {
            return FarmWorkOrderStatus.Fulfilled;
        }
        // An ExpirationTick of 0 means the order never expires. Expiry is strictly after the tick:
        // with ExpirationTick 100, tick 100 is still Active and tick 101 is Expired.
        if (ExpirationTick > 0 && currentTick > ExpirationTick) {
            return FarmWorkOrderStatus.Expired;
        }
        return FarmWorkOrderStatus.Active;
    }

    /// <summary>
    /// Returns a new order and leaves this one unchanged, so the caller must store the result in
    /// place of the old order.
    /// </summary>
    public FarmWorkOrder WithDelivered(int additionalQuantity) {
        return new FarmWorkOrder(
            Id,
            Owner,
            RequiredCrop,
            MinimumQuality,
            TargetQuantity,
            DeliveredQuantity + additionalQuantity,
            ExpirationTick);
    }
}
