/*
 * Wraps a 64-bit value as the identity of a mastery evidence record, with equality, hashing and
 * ordering taken straight from that value, so it can serve as a set or dictionary key and be
 * sorted.
 */
using System;

namespace IxdeZa.Core.Simulation;

/// <summary>
/// Identity of one piece of mastery evidence; an id is awarded at most once.
/// </summary>
public readonly struct MasteryEvidenceId : IEquatable<MasteryEvidenceId>, IComparable<MasteryEvidenceId>
{
    public MasteryEvidenceId(ulong value)
    {
        Value = value;
    }

    public ulong Value { get; }

    /// <summary>
    /// Zero is the invalid id, which is what a default instance holds.
    /// </summary>
    public bool IsValid => Value != 0UL;

    public int CompareTo(MasteryEvidenceId other) => Value.CompareTo(other.Value);

    public bool Equals(MasteryEvidenceId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is MasteryEvidenceId other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString();

    public static bool operator ==(MasteryEvidenceId left, MasteryEvidenceId right) => left.Equals(right);

    public static bool operator !=(MasteryEvidenceId left, MasteryEvidenceId right) => !left.Equals(right);
}
