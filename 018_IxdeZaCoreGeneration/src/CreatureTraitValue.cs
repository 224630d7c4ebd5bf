/*
 * Pairs a trait key with an integer value; an invalid key is rejected and equality covers both
 * fields. The creature phenotype sorts these by key, rejects repeated keys and hashes each key and
 * value.
 */
namespace IxdeZa.Core.Generation;

using System;
using IxdeZa.Core.Content;

public readonly struct CreatureTraitValue : IEquatable<CreatureTraitValue>
{
    public CreatureTraitValue(ContentKey trait, int value)
    {
        if (!trait.IsValid)
        {
            throw new ArgumentException(
                "Creature trait key must be valid.",
                nameof(trait));
        }

        Trait = trait;
        Value = value;
    }

    public ContentKey Trait { get; }

    public int Value { get; }

    /// <summary>
    /// Two values for the same trait are unequal here, yet the phenotype still rejects them as a
    /// repeat because it compares only the key.
    /// </summary>
    public bool Equals(CreatureTraitValue other) =>
        Trait == other.Trait && Value == other.Value;

    public override bool Equals(object? obj) =>
        obj is CreatureTraitValue other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(Trait, Value);

    public static bool operator ==(
        CreatureTraitValue left,
        CreatureTraitValue right) => left.Equals(right);

    public static bool operator !=(
        CreatureTraitValue left,
        CreatureTraitValue right) => !left.Equals(right);
}
