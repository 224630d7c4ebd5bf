/*
 * Wraps raw numbers as typed identifiers in which zero means invalid. The constructors reject
 * zero, so only default, Invalid or None can hold it. Comparison, equality and hashing all use the
 * raw value, so the invalid value sorts first.
 */
using System;

namespace IxdeZa.Core.Kernel;
#pragma warning disable CS8618

/// <summary>Entity identity. Zero is permanently invalid and has no increment operation.</summary>
public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
{
    /// <summary>
    /// The same as default(EntityId), so a field that was never set compares equal to Invalid.
    /// </summary>
    public static readonly EntityId Invalid = default;
    /// <summary>The name some callers use for the invalid ID.</summary>
    public static readonly EntityId None = Invalid;
    /// <summary>
    /// Throws on zero, so any value built with this constructor is valid.
    /// </summary>
    public EntityId(ulong value)
    {
        if (value == 0UL) throw new ArgumentOutOfRangeException(nameof(value),
            "Entity IDs start at one; zero is reserved as invalid.");
        Value = value;
    }

    public ulong Value { get; }
    public bool IsValid => Value != 0UL;
    public int CompareTo(EntityId other) => Value.CompareTo(other.Value);
    public bool Equals(EntityId other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is EntityId id && Equals(id);
    public override int GetHashCode() => Value.GetHashCode();
    /// <summary>
    /// Prints the number for a valid ID and "invalid" for zero.
    /// </summary>
    public override string ToString() => IsValid ? Value.ToString() : "invalid";
    public static bool operator ==(EntityId left, EntityId right) => left.Equals(right);
    public static bool operator !=(EntityId left, EntityId right) => !left.Equals(right);
}

/// <summary>Content-table handle. Zero is invalid.</summary>
public readonly struct ContentHandle : IEquatable<ContentHandle>, IComparable<ContentHandle>
{
    public static readonly ContentHandle Invalid = default;
    /// <summary>
    /// Throws on zero, so the only invalid handle is default, which equals Invalid.
    /// </summary>
    public ContentHandle(uint value)
    {
        if (value == 0U) throw new ArgumentOutOfRangeException(nameof(value),
            "Content handles start at one; zero is reserved as invalid.");
        Value = value;
    }

    public uint Value { get; }
    public bool IsValid => Value != 0U;
    public int CompareTo(ContentHandle other) => Value.CompareTo(other.Value);
    public bool Equals(ContentHandle other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is ContentHandle handle && Equals(handle);
    /// <summary>
    /// Reinterprets the uint bits as an int, so values above int.MaxValue become negative hash
    /// codes without throwing.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Value);
    public override string ToString() => IsValid ? Value.ToString() : "invalid";
    public static bool operator ==(ContentHandle left, ContentHandle right) => left.Equals(right);
    public static bool operator !=(ContentHandle left, ContentHandle right) => !left.Equals(right);
}
#pragma warning restore CS8618
