/*
 * Wraps a ulong as its own sapling identity type; equality, hashing, ordering and text all use
 * that single number, so it works as a dictionary or sort key.
 */
using System;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Strongly typed opaque durable identity for a single instantiated sapling.
/// </summary>
public readonly struct SaplingInstanceId : IEquatable<SaplingInstanceId>, IComparable<SaplingInstanceId>
{
    public SaplingInstanceId(ulong value)
    {
        Value = value;
    }

    public ulong Value { get; }

    /// <summary>
    /// Zero means no identity, so default(SaplingInstanceId) is never valid.
    /// </summary>
    public bool IsValid => Value != 0UL;

    /// <summary>
    /// Orders by numeric value, so id 3 sorts before id 10.
    /// </summary>
    public int CompareTo(SaplingInstanceId other) => Value.CompareTo(other.Value);

    public bool Equals(SaplingInstanceId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is SaplingInstanceId other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString();

    public static bool operator ==(SaplingInstanceId left, SaplingInstanceId right) => left.Equals(right);

    public static bool operator !=(SaplingInstanceId left, SaplingInstanceId right) => !left.Equals(right);
}
