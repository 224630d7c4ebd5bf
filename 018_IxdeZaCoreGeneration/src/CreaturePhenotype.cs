/*
 * Holds an immutable, validated description of a generated creature and derives two content hashes
 * from it. The constructor checks every key and the source hash, copies the module and trait
 * inputs into arrays, sorts them ordinally and rejects repeated sockets or traits. As a result,
 * the same inputs in any order give the same lists and the same hashes. The visual hash covers the
 * schema version, source hash, the four content keys and the modules. The phenotype hash then
 * chains that visual hash with the seed, the representation radii and the traits, so it must be
 * computed second.
 */
namespace IxdeZa.Core.Generation;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

public sealed class CreaturePhenotype
{
    public const ushort CurrentSchemaVersion = 1;

    /// <summary>
    /// Tags written at the start of each hash input, which keep phenotype and visual hash inputs
    /// apart even where the bytes after them match.
    /// </summary>
    private const string PhenotypeHashFormat =
        "ixdeza.creature-phenotype.v1";

    private const string VisualHashFormat =
        "ixdeza.creature-visual.v1";

    private readonly ReadOnlyCollection<CreatureModuleSelection> _modules;
    private readonly ReadOnlyCollection<CreatureTraitValue> _traits;

    public CreaturePhenotype(
        ushort schemaVersion,
        ContentKey species,
        ContentKey bodyPlan,
        ContentKey animationProfile,
        ContentKey palette,
        ulong seed,
        Hash256 sourceContentHash,
        IEnumerable<CreatureModuleSelection> modules,
        IEnumerable<CreatureTraitValue> traits,
        CreatureRepresentationPolicy representation)
    {
        // Zero is the only version rejected; any other value, including one above
        // CurrentSchemaVersion, is accepted and hashed as given.
        if (schemaVersion == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        if (!species.IsValid)
        {
            throw new ArgumentException("Creature species key must be valid.", nameof(species));
        }

        if (!bodyPlan.IsValid)
        {
            throw new ArgumentException("Creature body-plan key must be valid.", nameof(bodyPlan));
        }

        if (!animationProfile.IsValid)
        {
            throw new ArgumentException("Creature animation-profile key must be valid.", nameof(animationProfile));
        }

        if (!palette.IsValid)
        {
            throw new ArgumentException("Creature palette key must be valid.", nameof(palette));
        }

        if (sourceContentHash.IsZero)
        {
            throw new ArgumentException("Creature source content hash must be non-zero.", nameof(sourceContentHash));
        }

        if (modules == null)
        {
            throw new ArgumentNullException(nameof(modules));
        }

        if (traits == null)
        {
            throw new ArgumentNullException(nameof(traits));
        }

        // The input is copied before sorting, so the caller's sequence is not reordered and later
        // changes to it do not reach the stored lists.
        CreatureModuleSelection[] sortedModules =
            CopyToArray(modules);

        // Sorting by socket first puts repeated sockets next to each other, so one pass over
        // neighbours finds them. For example, sockets [tail, head, tail] sort to [head, tail,
        // tail], and the check at index 2 throws.
        if (sortedModules.Length > 1)
        {
            Array.Sort(
                sortedModules,
                CompareModuleSelections);

            for (int index = 1; index < sortedModules.Length; index++)
            {
                // Only the socket is compared, so two different modules in one socket are still
                // rejected.
                if (sortedModules[index - 1].Socket == sortedModules[index].Socket)
                {
                    throw new ArgumentException(
                        $"Creature phenotype contains duplicate module socket " +
                        $"'{sortedModules[index].Socket}'.");
                }
            }
        }

        CreatureTraitValue[] sortedTraits =
            CopyToArray(traits);

        if (sortedTraits.Length > 1)
        {
            // Ordinal comparison keeps the order, and with it the phenotype hash, independent of
            // the current culture.
            Array.Sort(
                sortedTraits,
                (left, right) => string.CompareOrdinal(
                    left.Trait.Value,
                    right.Trait.Value));

            for (int index = 1; index < sortedTraits.Length; index++)
            {
                // Repeated trait keys throw even when their values differ, because only Trait is
                // compared.
                if (sortedTraits[index - 1].Trait == sortedTraits[index].Trait)
                {
                    throw new ArgumentException(
                        $"Creature phenotype contains duplicate trait " +
                        $"'{sortedTraits[index].Trait}'.");
                }
            }
        }

        SchemaVersion = schemaVersion;
        Species = species;
        BodyPlan = bodyPlan;
        AnimationProfile = animationProfile;
        Palette = palette;
        Seed = seed;
        SourceContentHash = sourceContentHash;
        Representation = representation;
        _modules = Array.AsReadOnly(sortedModules);
        _traits = Array.AsReadOnly(sortedTraits);
        // VisualHash must be assigned before ComputePhenotypeHash runs, because the phenotype hash
        // writes VisualHash's bytes; swapping these two lines would hash it before it is set.
        VisualHash = ComputeVisualHash();
        PhenotypeHash = ComputePhenotypeHash();
    }

    public ushort SchemaVersion { get; }

    public ContentKey Species { get; }

    public ContentKey BodyPlan { get; }

    public ContentKey AnimationProfile { get; }

    public ContentKey Palette { get; }

    public ulong Seed { get; }

    public Hash256 SourceContentHash { get; }

    public CreatureRepresentationPolicy Representation { get; }

    public IReadOnlyList<CreatureModuleSelection> Modules => _modules;

    public IReadOnlyList<CreatureTraitValue> Traits => _traits;

    public Hash256 PhenotypeHash { get; }

    public Hash256 VisualHash { get; }

    /// <summary>
    /// Writes the visual fields into a memory buffer in a fixed order and hashes the bytes. Seed,
    /// representation and traits are left out, so creatures that differ only in those share a
    /// visual hash.
    /// </summary>
    private Hash256 ComputeVisualHash()
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(
            stream,
            Encoding.UTF8,
            leaveOpen: true);

        WriteString(writer, VisualHashFormat);
        writer.Write(SchemaVersion);
        writer.Write(SourceContentHash.ToByteArray());
        WriteString(writer, Species.Value);
        WriteString(writer, BodyPlan.Value);
        WriteString(writer, AnimationProfile.Value);
        WriteString(writer, Palette.Value);
        // The module count comes before the pairs and every string carries a length prefix, so the
        // boundaries between entries stay unambiguous in the hashed bytes.
        writer.Write(_modules.Count);

        for (int index = 0; index < _modules.Count; index++)
        {
            WriteString(writer, _modules[index].Socket.Value);
            WriteString(writer, _modules[index].Module.Value);
        }

        // Flush pushes anything the writer still holds into the stream before ToArray reads it.
        writer.Flush();
        return Hash256.Compute(stream.ToArray());
    }

    private Hash256 ComputePhenotypeHash()
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(
            stream,
            Encoding.UTF8,
            leaveOpen: true);

        WriteString(writer, PhenotypeHashFormat);
        // The visual hash stands in for all visual fields here, so any change to them also changes
        // the phenotype hash.
        writer.Write(VisualHash.ToByteArray());
        writer.Write(Seed);
        writer.Write(Representation.FullActorRadiusCentimeters);
        writer.Write(Representation.SimplifiedRadiusCentimeters);
        writer.Write(_traits.Count);

        for (int index = 0; index < _traits.Count; index++)
        {
            WriteString(writer, _traits[index].Trait.Value);
            writer.Write(_traits[index].Value);
        }

        writer.Flush();
        return Hash256.Compute(stream.ToArray());
    }

    /// <summary>
    /// Copies any sequence into a new array. When a count is available the array is sized up front;
    /// otherwise the method grows a list while enumerating. A null input throws.
    /// </summary>
    internal static T[] CopyToArray<T>(IEnumerable<T> values)
    {
        if (values == null)
        {
            throw new ArgumentNullException(nameof(values));
        }

        if (values is ICollection<T> collection)
        {
            T[] result = new T[collection.Count];
            collection.CopyTo(result, 0);
            return result;
        }

        // Read-only collections expose a count but no CopyTo, so they are enumerated into an array
        // of that size, which relies on enumeration yielding exactly Count items.
        if (values is IReadOnlyCollection<T> readOnlyCollection)
        {
            T[] result = new T[readOnlyCollection.Count];
            int index = 0;
            foreach (T value in readOnlyCollection)
            {
                result[index++] = value;
            }

            return result;
        }

        List<T> list = new List<T>();
        foreach (T value in values)
        {
            list.Add(value);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Orders by socket key ordinally and then, for equal sockets, by module key, so the sorted
    /// order is fully determined even when a socket repeats.
    /// </summary>
    private static int CompareModuleSelections(
        CreatureModuleSelection left,
        CreatureModuleSelection right)
    {
        int comparison = string.CompareOrdinal(
            left.Socket.Value,
            right.Socket.Value);

        return comparison != 0
            ? comparison
            : string.CompareOrdinal(
                left.Module.Value,
                right.Module.Value);
    }

    /// <summary>
    /// Writes a 4-byte length followed by the UTF-8 bytes. The length counts bytes, not characters:
    /// a three-character string with one two-byte character writes length 4.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
}
