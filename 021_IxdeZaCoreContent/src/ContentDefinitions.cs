/*
 * Checks WorldPack manifests and turns a set of them into a load order in which every pack comes
 * after the packs it depends on. Version ranges, dependencies and manifests each check their own
 * arguments when they are built. Resolve indexes the manifests by ID and checks that every
 * dependency is present and inside its version range. It then runs a depth-first walk in ordinal
 * ID order, so the resulting order depends only on which manifests are supplied, not on the order
 * they arrive in. ComputePackSetHash writes that resolved order, with each manifest's dependencies
 * sorted, into a length-prefixed binary stream and hashes the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>Describes an inclusive start and exclusive end version range.</summary>
public readonly struct VersionConstraint
{
    /// <summary>Creates a constraint from an inclusive minimum to an exclusive maximum.</summary>
    /// <param name="minimumInclusive">The lowest supported version.</param>
    /// <param name="maximumExclusive">The first unsupported version. Must be greater than <paramref name="minimumInclusive" />.</param>
    public VersionConstraint(SemanticVersion minimumInclusive, SemanticVersion maximumExclusive)
    {
        // This relies on SemanticVersion's comparison operators. Equal bounds are rejected, so a
        // range can never be empty: a minimum and maximum of 1.0.0 throws here.
        if (maximumExclusive <= minimumInclusive)
        {
            throw new ArgumentException("The exclusive maximum must be greater than the inclusive minimum.", nameof(maximumExclusive));
        }

        MinimumInclusive = minimumInclusive;
        MaximumExclusive = maximumExclusive;
    }

    /// <summary>Gets the lowest supported version.</summary>
    public SemanticVersion MinimumInclusive { get; }

    /// <summary>Gets the first unsupported version.</summary>
    public SemanticVersion MaximumExclusive { get; }

    /// <summary>Gets whether <paramref name="version" /> falls inside this constraint.</summary>
    public bool Contains(SemanticVersion version)
    {
        // The range is half-open. With >=1.2.0 <2.0.0, version 1.9.9 is inside and 2.0.0 is
        // outside.
        return version >= MinimumInclusive && version < MaximumExclusive;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Produces text such as ">=1.2.0 <2.0.0" from each bound's own string form. Resolve embeds
        // this text in its version-mismatch messages.
        return $">={MinimumInclusive} <{MaximumExclusive}";
    }
}

/// <summary>Describes one required dependency and its accepted version range.</summary>
public readonly struct WorldPackDependency
{
    /// <summary>Creates a dependency on a specific WorldPack and version range.</summary>
    public WorldPackDependency(ContentKey packId, VersionConstraint version)
    {
        if (!packId.IsValid)
        {
            throw new ArgumentException("Pack ID must be valid.", nameof(packId));
        }

        PackId = packId;
        Version = version;
    }

    /// <summary>Gets the depended-upon pack ID.</summary>
    public ContentKey PackId { get; }

    /// <summary>Gets the accepted version range.</summary>
    public VersionConstraint Version { get; }
}

/// <summary>Identity and dependency metadata read from one WorldPack manifest.</summary>
public sealed class WorldPackManifest
{
    /// <summary>Gets the WorldPack manifest schema version supported by this build.</summary>
    public const ushort CurrentSchemaVersion = 1;

    /// <summary>
    /// Wraps the private array built in the constructor, so callers only ever see a read-only view
    /// of it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<WorldPackDependency> _dependencies;

    /// <summary>Creates manifest metadata using the current schema version.</summary>
    public WorldPackManifest(
        ContentKey id,
        SemanticVersion version,
        IEnumerable<WorldPackDependency>? dependencies = null)
        : this(CurrentSchemaVersion, id, version, dependencies)
    {
    }

    /// <summary>Creates manifest metadata for a specific parsed schema version.</summary>
    public WorldPackManifest(
        ushort schemaVersion,
        ContentKey id,
        SemanticVersion version,
        IEnumerable<WorldPackDependency>? dependencies = null)
    {
        // Only zero is refused. A nonzero version newer than CurrentSchemaVersion is still
        // accepted and stored.
        if (schemaVersion == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        if (!id.IsValid)
        {
            throw new ArgumentException("Pack ID must be valid.", nameof(id));
        }

        SchemaVersion = schemaVersion;
        Id = id;
        Version = version;

        var ownedDependencies = ContentRegistryBuilder.CopyToArray(dependencies);
        // Duplicates are detected by pack ID alone, so two entries for the same pack with
        // different version ranges are still rejected.
        var seen = new HashSet<ContentKey>();
        for (var i = 0; i < ownedDependencies.Length; i++)
        {
            if (!seen.Add(ownedDependencies[i].PackId))
            {
                throw new ArgumentException(
                    $"Dependency '{ownedDependencies[i].PackId}' is declared more than once.",
                    nameof(dependencies));
            }
        }

        // The ReadOnlyCollection wraps the private array, and the array itself is never exposed.
        _dependencies = Array.AsReadOnly(ownedDependencies);
    }

    /// <summary>Gets the parsed manifest schema version.</summary>
    public ushort SchemaVersion { get; }

    /// <summary>Gets the pack ID.</summary>
    public ContentKey Id { get; }

    /// <summary>Gets the pack version.</summary>
    public SemanticVersion Version { get; }

    /// <summary>Gets the required dependencies in declaration order.</summary>
    public IReadOnlyList<WorldPackDependency> Dependencies => _dependencies;
}

/// <summary>A deterministic WorldPack graph failure.</summary>
public sealed class WorldPackGraphException : InvalidOperationException
{
    /// <summary>Creates an exception for the supplied graph failure.</summary>
    public WorldPackGraphException(WorldPackGraphError code, string message)
        : base(message)
    {
        // Callers can branch on Code rather than parse the message.
        Code = code;
    }

    /// <summary>Gets the structured graph failure code.</summary>
    public WorldPackGraphError Code { get; }
}

/// <summary>Resolves WorldPack dependencies into a stable, dependency-first load order.</summary>
public static class WorldPackGraph
{
    /// <summary>
    /// Validates every manifest's dependencies and returns a canonical dependency-first load order.
    /// </summary>
    public static IReadOnlyList<WorldPackManifest> Resolve(IEnumerable<WorldPackManifest> manifests)
    {
        // A null entry gets an ArgumentException, whereas a duplicate ID gets a
        // WorldPackGraphException carrying DuplicatePack.
        if (manifests is null)
        {
            throw new ArgumentNullException(nameof(manifests));
        }

        var byId = new Dictionary<ContentKey, WorldPackManifest>();
        foreach (var manifest in manifests)
        {
            if (manifest is null)
            {
                throw new ArgumentException("Pack manifests cannot contain null entries.", nameof(manifests));
            }

            if (byId.ContainsKey(manifest.Id))
            {
                throw new WorldPackGraphException(
                    WorldPackGraphError.DuplicatePack,
                    $"WorldPack '{manifest.Id}' was provided more than once.");
            }

            byId.Add(manifest.Id, manifest);
        }

        // Every dependency is checked before any ordering starts. A missing or out-of-range pack
        // is therefore reported before a cycle would be. This pass also guarantees that
        // byId[packId] in Visit cannot miss.
        foreach (var manifest in byId.Values)
        {
            for (var i = 0; i < manifest.Dependencies.Count; i++)
            {
                var dependency = manifest.Dependencies[i];
                if (!byId.TryGetValue(dependency.PackId, out var target))
                {
                    throw new WorldPackGraphException(
                        WorldPackGraphError.MissingDependency,
                        $"WorldPack '{manifest.Id}' requires missing pack '{dependency.PackId}'.");
                }

                // A pack that depends on itself passes this check if its own version is in range.
                // Visit then reports it as a cycle.
                if (!dependency.Version.Contains(target.Version))
                {
                    throw new WorldPackGraphException(
                        WorldPackGraphError.VersionMismatch,
                        $"WorldPack '{manifest.Id}' requires '{dependency.PackId}' {dependency.Version}, " +
                        $"but found {target.Version}.");
                }
            }
        }

        var result = new List<WorldPackManifest>(byId.Count);
        // A pack's state is absent while unvisited, 1 while its dependencies are being visited,
        // and 2 once it has been added to the result.
        var states = new Dictionary<ContentKey, byte>(byId.Count);
        var ids = new ContentKey[byId.Count];
        byId.Keys.CopyTo(ids, 0);
        if (ids.Length > 1)
        {
            // Ordinal comparison keeps the order independent of culture. For example, "Zeta" sorts
            // before "alpha" because uppercase letters have lower code points.
            Array.Sort(ids, static (left, right) => string.CompareOrdinal(left.Value, right.Value));
        }

        for (var i = 0; i < ids.Length; i++)
        {
            // Packs already placed by an earlier root's walk return at once, so each manifest is
            // added exactly once.
            Visit(ids[i], byId, states, result);
        }

        return result;
    }

    private static void Visit(
        ContentKey packId,
        Dictionary<ContentKey, WorldPackManifest> byId,
        Dictionary<ContentKey, byte> states,
        List<WorldPackManifest> result)
    {
        if (states.TryGetValue(packId, out var state))
        {
            if (state == 2)
            {
                return;
            }

            // Meeting state 1 means the walk has come back to a pack that is still on the current
            // path. For A→B→A, Visit(A) marks A, Visit(B) marks B, and the second Visit(A) throws
            // naming A.
            if (state == 1)
            {
                throw new WorldPackGraphException(
                    WorldPackGraphError.DependencyCycle,
                    $"A dependency cycle includes WorldPack '{packId}'.");
            }
        }

        // The mark must be set before recursing; otherwise a cycle would recurse forever instead
        // of being detected.
        states[packId] = 1;
        var manifest = byId[packId];
        // Sorting the dependencies makes the visit order, and so the result, independent of the
        // order in which they were declared.
        var dependencies = CopyAndSortDependencies(manifest.Dependencies);
        for (var i = 0; i < dependencies.Length; i++)
        {
            Visit(dependencies[i].PackId, byId, states, result);
        }

        states[packId] = 2;
        // Adding the pack only after all its dependencies gives the dependency-first order. If A
        // depends on B, the sorted roots are [A, B]; Visit(A) adds B and then A, giving [B, A].
        // Recursion depth equals the longest dependency chain.
        result.Add(manifest);
    }

    /// <summary>
    /// Sorts a copy so the manifest's own list keeps its declaration order. An empty list returns
    /// the shared empty array without allocating.
    /// </summary>
    private static WorldPackDependency[] CopyAndSortDependencies(
        IReadOnlyList<WorldPackDependency> source)
    {
        if (source.Count == 0)
        {
            return Array.Empty<WorldPackDependency>();
        }

        var result = new WorldPackDependency[source.Count];
        for (var i = 0; i < source.Count; i++)
        {
            result[i] = source[i];
        }

        if (result.Length > 1)
        {
            Array.Sort(result, static (left, right) => string.CompareOrdinal(left.PackId.Value, right.PackId.Value));
        }

        return result;
    }

    /// <summary>
    /// Computes a stable hash for the supplied pack set.
    /// </summary>
    public static Hash256 ComputePackSetHash(IEnumerable<WorldPackManifest> manifests)
    {
        // Hashing goes through Resolve, so any set that Resolve rejects throws here too.
        var ordered = Resolve(manifests);
        using var stream = new MemoryStream();
        // leaveOpen lets the outer using own the stream, while the writer is disposed separately.
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // The format tag is written first, so a hash computed under a different tag string
            // cannot match this one.
            WriteString(writer, ManifestHashFormat);
            // Counts are written as 4-byte little-endian Int32 values, and SchemaVersion as a
            // 2-byte ushort.
            writer.Write(ordered.Count);
            for (var i = 0; i < ordered.Count; i++)
            {
                var manifest = ordered[i];
                writer.Write(manifest.SchemaVersion);
                WriteString(writer, manifest.Id.Value);
                // Versions are hashed by their string form, so two versions that print alike hash
                // alike.
                WriteString(writer, manifest.Version.ToString());
                // The same sorted copy that Visit uses, so declaration order does not change the
                // hash.
                var dependencies = CopyAndSortDependencies(manifest.Dependencies);
                writer.Write(dependencies.Length);
                for (var d = 0; d < dependencies.Length; d++)
                {
                    var dependency = dependencies[d];
                    WriteString(writer, dependency.PackId.Value);
                    WriteString(writer, dependency.Version.MinimumInclusive.ToString());
                    WriteString(writer, dependency.Version.MaximumExclusive.ToString());
                }
            }

            // BinaryWriter can buffer, so it must be flushed before the stream's bytes are read.
            writer.Flush();
            return Hash256.Compute(stream.ToArray());
        }
    }

    /// <summary>
    /// Each string is written as its UTF-8 byte length followed by its bytes, so adjacent fields
    /// cannot run together: "ab"+"c" and "a"+"bc" produce different streams.
    /// </summary>
    private static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private const string ManifestHashFormat = "ixdeza.pack-set.v1";
}
