/*
 * Chooses how a creature is represented from a distance in centimetres. Within the full-actor
 * radius it is a full actor; beyond that, up to the larger simplified radius, it is a simplified
 * simulation. Past that radius, or when the creature is not simulation-relevant, it is a dormant
 * record. Both radii are validated on construction and are also written into the creature
 * phenotype hash.
 */
namespace IxdeZa.Core.Generation;

using System;

public readonly struct CreatureRepresentationPolicy : IEquatable<CreatureRepresentationPolicy>
{
    public CreatureRepresentationPolicy(
        int fullActorRadiusCentimeters,
        int simplifiedRadiusCentimeters)
    {
        if (fullActorRadiusCentimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fullActorRadiusCentimeters));
        }

        // The simplified radius must be strictly larger, so the simplified band is never empty;
        // for example, (1000, 1000) throws.
        if (simplifiedRadiusCentimeters <= fullActorRadiusCentimeters)
        {
            throw new ArgumentOutOfRangeException(nameof(simplifiedRadiusCentimeters));
        }

        FullActorRadiusCentimeters = fullActorRadiusCentimeters;
        SimplifiedRadiusCentimeters = simplifiedRadiusCentimeters;
    }

    public int FullActorRadiusCentimeters { get; }

    public int SimplifiedRadiusCentimeters { get; }

    public CreatureRepresentationTier Resolve(
        int distanceCentimeters,
        bool simulationRelevant = true)
    {
        if (distanceCentimeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(distanceCentimeters));
        }

        // Each radius is inclusive on its inner side. With radii 1000 and 4000, distance 1000
        // gives FullActor, 1001 gives SimplifiedSimulation, 4000 still gives SimplifiedSimulation
        // and 4001 gives DormantRecord.
        if (!simulationRelevant ||
            distanceCentimeters > SimplifiedRadiusCentimeters)
        {
            return CreatureRepresentationTier.DormantRecord;
        }

        return distanceCentimeters > FullActorRadiusCentimeters
            ? CreatureRepresentationTier.SimplifiedSimulation
            : CreatureRepresentationTier.FullActor;
    }

    public bool Equals(CreatureRepresentationPolicy other) =>
        FullActorRadiusCentimeters == other.FullActorRadiusCentimeters &&
        SimplifiedRadiusCentimeters == other.SimplifiedRadiusCentimeters;

    public override bool Equals(object? obj) =>
        obj is CreatureRepresentationPolicy other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(
            FullActorRadiusCentimeters,
            SimplifiedRadiusCentimeters);

    public static bool operator ==(
        CreatureRepresentationPolicy left,
        CreatureRepresentationPolicy right) => left.Equals(right);

    public static bool operator !=(
        CreatureRepresentationPolicy left,
        CreatureRepresentationPolicy right) => !left.Equals(right);
}
