using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Content;

/// <summary>A choice for one trait, weighted by how common it is.</summary>
public readonly struct CharacterGene
{
    /// <param name="beautyGain">How much full beauty adds to this choice's weight: positive for traits that beauty favours, negative for the ones it disfavours, and 0 for traits that beauty leaves alone.</param>
    public CharacterGene(int index, int weight, int beautyGain = 0)
    {
        // The index must fit in a byte, since CharacterDna stores each trait as a byte.
        if (index < 0 || index > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Weight 0 is allowed, and WeightAt still raises it to 1.
        if (weight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(weight));
        }

        Index = (byte)index;
        Weight = weight;
        BeautyGain = beautyGain;
    }

    public byte Index { get; }
    public int Weight { get; }
    public int BeautyGain { get; }

    /// <summary>The gene's odds once its beauty has been counted, and never zero: the common ones stay common, but every gene has its chance.</summary>
    public int WeightAt(int beauty)
    {
        // For example, Weight 10, BeautyGain -30 and beauty 100 give 10 - 30 = -20, which is
        // clamped to 1. Integer division truncates.
        if (BeautyGain < 0)
        {
            return Math.Max(1, Weight - -BeautyGain * beauty / CharacterDna.MaximumBeauty);
        }

        // For example, Weight 10, BeautyGain 20 and beauty 50 give 10 + 20 * 50 / 100 = 20.
        return Math.Max(1, Weight + BeautyGain * beauty / CharacterDna.MaximumBeauty);
    }
}

public sealed class CharacterGeneGroup
{
    public CharacterGeneGroup(
        CharacterSex sex,
        CharacterAge age,
        CharacterGene[] archetypes,
        int heightMinimum,
        int heightMaximum,
        CharacterGene[] hairStyles,
        CharacterGene[] faces,
        CharacterGene[] hairColours)
    {
        // The group's heights must lie inside CharacterDna's bounds, so any height in this range
        // can be built. All three failures report heightMinimum.
        if (heightMinimum < CharacterDna.MinimumHeightMillimeters
            || heightMaximum > CharacterDna.MaximumHeightMillimeters || heightMaximum < heightMinimum)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMinimum));
        }

        Sex = sex;
        Age = age;
        HeightMinimum = heightMinimum;
        HeightMaximum = heightMaximum;
        Archetypes = Some(archetypes, nameof(archetypes));
        HairStyles = Some(hairStyles, nameof(hairStyles));
        Faces = Some(faces, nameof(faces));
        HairColours = Some(hairColours, nameof(hairColours));
    }

    /// <summary>
    /// Rejects a null or empty table, then clones it so later writes to the caller's array do not
    /// reach this group.
    /// </summary>
    internal static CharacterGene[] Some(CharacterGene[] genes, string name)
    {
        if (genes == null || genes.Length == 0)
        {
            throw new ArgumentException("A trait needs at least one choice.", name);
        }

        return (CharacterGene[])genes.Clone();
    }

    public CharacterSex Sex { get; }
    public CharacterAge Age { get; }
    public int HeightMinimum { get; }    // mm
    public int HeightMaximum { get; }    // mm
    public IReadOnlyList<CharacterGene> Archetypes { get; }
    public IReadOnlyList<CharacterGene> HairStyles { get; }
    public IReadOnlyList<CharacterGene> Faces { get; }
    public IReadOnlyList<CharacterGene> HairColours { get; }
}
