namespace IxdeZa.Core.Content;

/// <summary>A population's bracket-and-archetype algorithm, decoded from a pack (MIGRATION §5.3.2).</summary>
/// <remarks>
/// Four groups, in this order: young female, young male, elder female, elder male. Rolling one person reads only the
/// immutable pool and the seed; the seed comes from the bracket's stream, so the person depends on the world and never
/// on the order people were drawn in.
/// </remarks>
public sealed class CharacterGenePool
{
    /// <summary>
    /// Rejects a pool where both sex weights are zero, so the sex pick always has some weight to
    /// land on.
    /// </summary>
    public CharacterGenePool(string key, int femaleWeight, int maleWeight, int elderPermille, int beauty, int beautySpread, CharacterGene[] skins, CharacterGene[] irises, CharacterGeneGroup[] groups)
    {
        if (!ContentKey.TryParse(key, out var parsed))
        {
            throw new ArgumentException("A gene pool needs a stable key.", nameof(key));
        }
        if (femaleWeight < 0 || maleWeight < 0 || femaleWeight + maleWeight == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(femaleWeight));
        }
        if (elderPermille is < 0 or > 1000)
        {
            throw new ArgumentOutOfRangeException(nameof(elderPermille));
        }
        if (beauty is < 0 or > 100 || beautySpread < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(beauty));
        }
        if (groups is null || groups.Length != 4)
        {
            throw new ArgumentException("A pool has four groups.", nameof(groups));
        }
        Key = parsed;
        FemaleWeight = femaleWeight;
        MaleWeight = maleWeight;
        ElderPermille = elderPermille;
        Beauty = beauty;
        BeautySpread = beautySpread;
        Skins = CharacterGeneGroup.Some(skins, nameof(skins));
        Irises = CharacterGeneGroup.Some(irises, nameof(irises));
        // Cloned so later writes to the caller's array cannot swap a group out of a built pool.
        Groups = (CharacterGeneGroup[])groups.Clone();
    }

    public ContentKey Key { get; }
    public int FemaleWeight { get; }
    public int MaleWeight { get; }
    public int ElderPermille { get; }
    public int Beauty { get; }
    public int BeautySpread { get; }
    public IReadOnlyList<CharacterGene> Skins { get; }
    public IReadOnlyList<CharacterGene> Irises { get; }
    public IReadOnlyList<CharacterGeneGroup> Groups { get; }

    /// <summary>Roll one person from nothing but the seed.</summary>
    public CharacterDna Roll(ulong seed)
    {
        // Every draw below takes the next value from this one stream, so moving or adding a draw
        // changes every person already rolled from a given seed.
        var random = new CharacterGeneRandom(seed, Key.Value);
        // Clamped to 0..100, which also keeps the byte cast in the result from wrapping.
        var beauty = Math.Clamp(Beauty - BeautySpread + random.Below((2 * BeautySpread) + 1), 0, 100);
        var sex = random.Pick([FemaleWeight, MaleWeight]);
        var elder = random.Below(1000) < ElderPermille;
        // Sex 0 is female and 1 is male, matching the weight order above; elder adds 2, so an
        // elder male reads group 3.
        var group = Groups[(elder ? 2 : 0) + sex];
        var archetype = Draw(ref random, group.Archetypes, beauty);
        var height = group.HeightMinimum + random.Below(group.HeightMaximum - group.HeightMinimum + 1);
        var skin = Draw(ref random, Skins, beauty);
        var eyeColour = Draw(ref random, Irises, beauty);
        var hairColour = Draw(ref random, group.HairColours, beauty);
        var hairStyle = Draw(ref random, group.HairStyles, beauty);
        var face = Draw(ref random, group.Faces, beauty);
        return new CharacterDna(seed, group.Sex, group.Age, archetype, (ushort)height, skin, face, eyeColour, hairStyle, hairColour, (byte)beauty);
    }

    /// <summary>
    /// Weights are taken at this person's beauty, and the result is the gene's own Index, not its
    /// position in the list.
    /// </summary>
    private static byte Draw(ref CharacterGeneRandom random, IReadOnlyList<CharacterGene> genes, int beauty)
    {
        var weights = new int[genes.Count];
        for (var index = 0; index < weights.Length; index++)
        {
            weights[index] = genes[index].WeightAt(beauty);
        }
        return genes[random.Pick(weights)].Index;
    }
}
