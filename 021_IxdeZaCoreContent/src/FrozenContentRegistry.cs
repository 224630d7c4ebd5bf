/*
 * Describes a frozen content catalog. A declaration carries a checked key, kind, schema version,
 * non-zero source hash and distinct key references, and its resolved form pairs it with a
 * one-based handle and handle references. FrozenContentRegistry maps keys to those handles and
 * stores declarations in arrays indexed by handle minus one. Adopting a saved mapping or content
 * identity returns a new registry that carries the saved hash, shares the key-to-handle map and
 * keeps the native hashes for comparison. A mapping adoption must come before any content
 * adoption, and each identity can take a different hash at most once.
 */
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>A deterministic content graph registration failure.</summary>
public sealed class ContentRegistryException : InvalidOperationException
{
    /// <summary>
    /// The error code is kept beside the message, so the failure can be matched without reading
    /// text.
    /// </summary>
    public ContentRegistryException(ContentRegistryError code, string message) : base(message) => Code = code;
    public ContentRegistryError Code { get; }
}

/// <summary>One typed declaration to compile into a frozen registry.</summary>
public sealed class ContentDeclaration
{
    private readonly ReadOnlyCollection<ContentKey> _references;

    public ContentDeclaration(ContentKey key, ContentKind kind, ushort schemaVersion, Hash256 sourceHash, params ContentKey[] references)
    {
        if (!key.IsValid) throw new ArgumentException("Content key must be valid.", nameof(key));
        if (kind == ContentKind.Unknown) throw new ArgumentOutOfRangeException(nameof(kind));
        if (schemaVersion == 0) throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        // An all-zero source hash is refused. This also applies to adopted template hashes,
        // because those are rebuilt through this constructor.
        if (sourceHash.IsZero) throw new ArgumentException("Source hash must be non-zero.", nameof(sourceHash));
        Key = key;
        Kind = kind;
        SchemaVersion = schemaVersion;
        SourceHash = sourceHash;
        // References are cloned, so later changes to the caller's array have no effect; a null
        // params array yields no references.
        var copied = references is null ? Array.Empty<ContentKey>() : (ContentKey[])references.Clone();
        var seenReferences = new HashSet<ContentKey>();
        for (var index = 0; index < copied.Length; index++)
        {
            if (!copied[index].IsValid) throw new ArgumentException("Every content reference must be valid.", nameof(references));
            // Every reference must be valid and distinct: passing the same key twice throws
            // instead of being merged.
            if (!seenReferences.Add(copied[index])) throw new ArgumentException($"Content reference '{copied[index]}' is duplicated.", nameof(references));
        }
        _references = Array.AsReadOnly(copied);
    }

    public ContentKey Key { get; }
    public ContentKind Kind { get; }
    public ushort SchemaVersion { get; }
    public Hash256 SourceHash { get; }
    public IReadOnlyList<ContentKey> References => _references;
}

/// <summary>A typed declaration with its assigned one-based numeric content handle.</summary>
public sealed class ResolvedContentDeclaration
{
    private readonly ReadOnlyCollection<ContentHandle> _references;

    internal ResolvedContentDeclaration(ContentHandle handle, ContentDeclaration declaration, ContentHandle[]? references)
    {
        Handle = handle;
        Declaration = declaration ?? throw new ArgumentNullException(nameof(declaration));
        // Handle references are cloned too, and null gives an empty list.
        _references = Array.AsReadOnly(references is null ? [] : (ContentHandle[])references.Clone());
    }

    public ContentHandle Handle { get; }
    public ContentDeclaration Declaration { get; }
    public IReadOnlyList<ContentHandle> References => _references;
}

/// <summary>An immutable content catalog backed by a Core mapping. It is not Godot-specific.</summary>
/// <remarks>
/// Save files must persist <see cref="MappingHash"/> and declarations in a compatible handle order before adopting a
/// saved world. Numeric handles alone are not a compatibility contract once graph topology can change.
/// </remarks>
public sealed class FrozenContentRegistry
{
    /// <summary>
    /// Both arrays are indexed by handle value minus one: handle 1 is at index 0, so handle value 0
    /// never has a slot.
    /// </summary>
    private readonly ContentDeclaration[] _declarations;
    private readonly ResolvedContentDeclaration[] _resolvedDeclarations;
    private readonly Dictionary<ContentKey, ContentHandle> _handles;

    internal FrozenContentRegistry(ContentDeclaration[] declarations, ResolvedContentDeclaration[] resolvedDeclarations, Dictionary<ContentKey, ContentHandle> handles, Hash256 mappingHash, Hash256 contentHash)
    {
        _declarations = declarations;
        _resolvedDeclarations = resolvedDeclarations;
        // The handle map is copied, so later changes to the passed dictionary never reach this
        // registry. Adopted registries share this copy.
        _handles = new Dictionary<ContentKey, ContentHandle>(handles);
        MappingHash = mappingHash;
        // Native hashes start equal to the current ones, so both adoption flags begin false.
        NativeMappingHash = mappingHash;
        ContentHash = contentHash;
        NativeContentHash = contentHash;
    }

    /// <summary>Private safe clone for adopting persisted hashes without changing compiled indices.</summary>
    private FrozenContentRegistry(FrozenContentRegistry source, Hash256 mappingHash, Hash256 contentHash, ContentDeclaration[] declarations, ResolvedContentDeclaration[] resolvedDeclarations, int adoptedTemplateSourceCount)
    {
        _declarations = declarations;
        _resolvedDeclarations = resolvedDeclarations;
        // Handles are shared with the source registry; only the hashes and, after template
        // adoption, the declaration arrays differ.
        _handles = source._handles;
        MappingHash = mappingHash;
        NativeMappingHash = source.NativeMappingHash;
        ContentHash = contentHash;
        NativeContentHash = source.NativeContentHash;
        AdoptedTemplateSourceCount = adoptedTemplateSourceCount;
    }

    public int Count => _declarations.Length;
    public Hash256 MappingHash { get; }
    public Hash256 NativeMappingHash { get; }
    public bool IsMappingIdentityAdopted => MappingHash != NativeMappingHash;
    public Hash256 ContentHash { get; }
    public Hash256 NativeContentHash { get; }
    public bool IsContentIdentityAdopted => ContentHash != NativeContentHash;
    public int AdoptedTemplateSourceCount { get; }

    /// <summary>
    /// Adopts a saved whole-registry identity and, when needed, saved template source hashes. Topology and numeric
    /// indices remain native so the returned registry stays internally consistent.
    /// </summary>
    public FrozenContentRegistry AdoptContentIdentity(Hash256 savedContentHash, IReadOnlyDictionary<ContentKey, Hash256>? savedTemplateSources = null)
    {
        if (savedContentHash.IsZero) throw new ArgumentException("An adopted content identity must be non-zero.", nameof(savedContentHash));
        // Adopting the hash already in use returns this registry unchanged, and any template
        // sources passed with it are then ignored.
        if (savedContentHash == ContentHash) return this;
        // Only one content adoption with a different hash is allowed. A registry that has already
        // adopted a mapping hash may still adopt a content hash.
        if (IsContentIdentityAdopted) throw new InvalidOperationException("A registry that already adopted a saved content identity cannot adopt another one.");
        var declarations = _declarations;
        var resolved = _resolvedDeclarations;
        var sourceAdoptions = 0;
        if (savedTemplateSources is not null)
        {
            foreach (var saved in savedTemplateSources)
            {
                if (saved.Value.IsZero) throw new ArgumentException("A saved template source hash must be non-zero.", nameof(savedTemplateSources));
                if (!_handles.TryGetValue(saved.Key, out var handle)) throw new ArgumentException($"Saved template '{saved.Key}' is not in this registry.", nameof(savedTemplateSources));
                var native = _declarations[handle.Value - 1];
                // Only world-generation templates can take a saved source hash; unknown keys or
                // other kinds throw.
                if (native.Kind != ContentKind.WorldGeneration) throw new ArgumentException($"Content '{saved.Key}' is not a world-generation template.", nameof(savedTemplateSources));
                // A saved hash that matches the native one changes nothing and is not counted in
                // AdoptedTemplateSourceCount.
                if (native.SourceHash == saved.Value) continue;
                // Both arrays are cloned once, on the first template whose hash really differs.
                // The source registry's arrays are therefore never written, and an adoption
                // without changed templates shares them.
                if (declarations == _declarations)
                {
                    declarations = (ContentDeclaration[])_declarations.Clone();
                    resolved = (ResolvedContentDeclaration[])_resolvedDeclarations.Clone();
                }
                // The rebuilt declaration keeps the key, kind, version and references and swaps
                // only the source hash. Its constructor checks the hash and the references again.
                var declaration = new ContentDeclaration(native.Key, native.Kind, native.SchemaVersion, saved.Value, CopyToArray(native.References));
                var existing = _resolvedDeclarations[handle.Value - 1];
                declarations[handle.Value - 1] = declaration;
                // The resolved entry keeps its handle and handle references, so lookups by handle
                // give the same slots as before.
                resolved[handle.Value - 1] = new ResolvedContentDeclaration(existing.Handle, declaration, CopyToArray(existing.References));
                sourceAdoptions++;
            }
        }
        // The mapping hash is carried over, and the native hashes come from this registry through
        // the private constructor.
        return new FrozenContentRegistry(this, MappingHash, savedContentHash, declarations, resolved, sourceAdoptions);
    }

    internal FrozenContentRegistry AdoptMappingIdentity(Hash256 savedMappingHash)
    {
        if (savedMappingHash.IsZero) throw new ArgumentException("An adopted mapping identity must be non-zero.", nameof(savedMappingHash));
        if (savedMappingHash == MappingHash) return this;
        // Mapping adoption must happen first: once either identity has been adopted, a different
        // mapping hash throws.
        if (IsMappingIdentityAdopted || IsContentIdentityAdopted) throw new InvalidOperationException("A registry that already adopted a saved identity cannot adopt a mapping identity.");
        // The declarations and the template source count are passed through unchanged.
        return new FrozenContentRegistry(this, savedMappingHash, ContentHash, _declarations, _resolvedDeclarations, AdoptedTemplateSourceCount);
    }

    /// <summary>Copies keys by handle order, the order callers should use when storing declarations beside a save.</summary>
    public ContentKey[] CopyKeysInHandleOrder()
    {
        // Index 0 holds the key of handle 1, the same layout that GetDeclaration reads.
        var keys = new ContentKey[_declarations.Length];
        for (var index = 0; index < keys.Length; index++) keys[index] = _declarations[index].Key;
        return keys;
    }

    /// <summary>
    /// Copies a reference list into an array for the params parameters of the constructors above.
    /// </summary>
    private static T[] CopyToArray<T>(IReadOnlyList<T> values)
    {
        var copy = new T[values.Count];
        for (var index = 0; index < copy.Length; index++) copy[index] = values[index];
        return copy;
    }
    public bool TryResolve(ContentKey key, out ContentHandle handle) => _handles.TryGetValue(key, out handle);
    /// <summary>
    /// Unlike TryResolve, a missing key throws KeyNotFoundException, and the message names the key.
    /// </summary>
    public ContentHandle Resolve(ContentKey key)
        => _handles.TryGetValue(key, out var handle) ? handle : throw new KeyNotFoundException($"Content key '{key}' is not present in the frozen registry.");

    public ContentDeclaration GetDeclaration(ContentHandle handle)
    {
        // An invalid handle, or a value above Count, throws; a valid handle n reads index n - 1.
        if (!handle.IsValid || handle.Value > _declarations.Length) throw new ArgumentOutOfRangeException(nameof(handle));
        return _declarations[handle.Value - 1];
    }

    public ResolvedContentDeclaration GetResolvedDeclaration(ContentHandle handle)
    {
        if (!handle.IsValid || handle.Value > _resolvedDeclarations.Length) throw new ArgumentOutOfRangeException(nameof(handle));
        return _resolvedDeclarations[handle.Value - 1];
    }
}
