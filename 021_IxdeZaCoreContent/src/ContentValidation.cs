/*
 * Preflights world pack manifests and content declarations, collecting error issues instead of
 * stopping at the first failure. Validate copies both inputs and checks each manifest's schema
 * version, then computes the pack set hash. It then checks each declaration's schema version
 * against the catalog and migration registry, and builds and freezes a throwaway registry only to
 * read its mapping and content hashes. The issues are sorted into a fixed order and returned in
 * the report, and any hash whose step threw stays at its default value.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Content;

/// <summary>One diagnostic produced while preflighting content.</summary>
public sealed class ContentValidationIssue
{
    /// <summary>
    /// Code and message are required. A null location is stored as an empty string, so sorting by
    /// location never meets null.
    /// </summary>
    public ContentValidationIssue(ContentValidationSeverity severity, string code, string location, string message)
    {
        Severity = severity;
        Code = code ?? throw new ArgumentNullException(nameof(code));
        Location = location ?? string.Empty;
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public ContentValidationSeverity Severity { get; }
    public string Code { get; }
    public string Location { get; }
    public string Message { get; }
}

/// <summary>The complete result of a successful content preflight.</summary>
public sealed class ContentValidationReport
{
    private readonly ContentValidationIssue[] _issues;

    internal ContentValidationReport(ContentValidationIssue[] issues, Hash256 packSetHash, Hash256 mappingHash, Hash256 contentHash)
    {
        _issues = issues;
        PackSetHash = packSetHash;
        MappingHash = mappingHash;
        ContentHash = contentHash;
    }

    /// <summary>
    /// This is true when there are no issues at all, because All on an empty array returns true.
    /// </summary>
    public bool IsValid => _issues.All(static issue => issue.Severity != ContentValidationSeverity.Error);
    public IReadOnlyList<ContentValidationIssue> Issues => _issues;
    public Hash256 PackSetHash { get; }
    public Hash256 MappingHash { get; }
    public Hash256 ContentHash { get; }
}

/// <summary>Preflights manifests and typed declarations without modifying their input collections.</summary>
public static class ContentContractValidator
{
    public static ContentValidationReport Validate(
        IEnumerable<WorldPackManifest> manifests,
        IEnumerable<ContentDeclaration> declarations,
        ContentSchemaCatalog? schemas = null,
        FrozenContentMigrationRegistry? migrations = null)
    {
        var issues = new List<ContentValidationIssue>();
        // Working on copies leaves the caller's collections untouched, and the same snapshot feeds
        // every later step.
        var packs = ContentRegistryBuilder.CopyToArray(manifests);
        var content = ContentRegistryBuilder.CopyToArray(declarations);
        schemas ??= ContentSchemaCatalog.CreateVersionOneDefaults();
        var packSetHash = default(Hash256);
        var mappingHash = default(Hash256);
        var contentHash = default(Hash256);

        for (var index = 0; index < packs.Length; index++)
        {
            var pack = packs[index];
            // Null entries are reported and skipped here, but they are still passed on inside the
            // array to the pack set hash.
            if (pack is null)
            {
                issues.Add(Error("manifest.null", "manifests", "Manifest collection contains a null entry."));
                continue;
            }
            if (pack.SchemaVersion != 1)
            {
                issues.Add(Error("manifest.unsupported_schema", pack.Id.Value, $"Manifest schema v{pack.SchemaVersion} is not supported; expected v1."));
            }
        }
        // Only graph and argument exceptions become issues; any other exception leaves Validate.
        try { packSetHash = WorldPackGraph.ComputePackSetHash(packs); }
        catch (Exception exception) when (exception is WorldPackGraphException or ArgumentException) { issues.Add(Error("manifest.graph", "manifests", exception.Message)); }

        for (var index = 0; index < content.Length; index++)
        {
            var declaration = content[index];
            if (declaration is null)
            {
                issues.Add(Error("content.null", "content", "Content declaration collection contains a null entry."));
                continue;
            }
            // Each declaration gets at most one schema issue, checked in this order: an unknown
            // kind, then a version above current, then an older version with no complete migration
            // path. For example, a v1 declaration of a kind at v3 needs CanMigrate(kind, 1, 3) to
            // succeed. Equal versions pass.
            if (!schemas.TryGetCurrentVersion(declaration.Kind, out var current))
            {
                issues.Add(Error("content.unknown_schema", declaration.Key.Value, $"No current schema is registered for {declaration.Kind}."));
            }
            else if (declaration.SchemaVersion > current)
            {
                issues.Add(Error("content.future_schema", declaration.Key.Value, $"Schema v{declaration.SchemaVersion} is newer than supported v{current}."));
            }
            else if (declaration.SchemaVersion < current && (migrations is null || !migrations.CanMigrate(declaration.Kind, declaration.SchemaVersion, current)))
            {
                issues.Add(Error("content.migration_missing", declaration.Key.Value, $"No complete migration path exists from v{declaration.SchemaVersion} to v{current}."));
            }
        }

        // Declarations that have schema issues are still registered, so registry errors are
        // reported alongside the schema issues.
        try
        {
            var builder = new ContentRegistryBuilder();
            for (var index = 0; index < content.Length; index++)
            {
                if (content[index] is not null)
                {
                    builder.Declare(content[index]!);
                }
            }
            var frozen = builder.BuildAndFreeze();
            mappingHash = frozen.MappingHash;
            contentHash = frozen.ContentHash;
        }
        catch (Exception exception) when (exception is ContentRegistryException or ArgumentException) { issues.Add(Error("content.registry", "content", exception.Message)); }

        var result = issues.ToArray();
        if (result.Length > 1)
        {
            // Sorting by severity, then code, location and message, gives the same issue order for
            // the same input, whatever order the issues were found in.
            Array.Sort(result, CompareIssues);
        }
        return new ContentValidationReport(result, packSetHash, mappingHash, contentHash);
    }

    private static int CompareIssues(ContentValidationIssue left, ContentValidationIssue right)
    {
        var severity = left.Severity.CompareTo(right.Severity);
        if (severity != 0) return severity;
        var code = string.CompareOrdinal(left.Code, right.Code);
        if (code != 0) return code;
        var location = string.CompareOrdinal(left.Location, right.Location);
        return location != 0 ? location : string.CompareOrdinal(left.Message, right.Message);
    }

    private static ContentValidationIssue Error(string code, string location, string message) => new(ContentValidationSeverity.Error, code, location, message);
}
