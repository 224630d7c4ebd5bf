/*
 * Builds read-only snapshots of light-emitter inputs from three sources and checks them against
 * each other: authored block bindings, decoded chunk payloads and the native VoxelPlay
 * light-intensity table. CaptureAuthored comes first and fixes each block key's intensity and
 * definition reference. CapturePayloadInventory then decodes every chunk, lists each emitting cell
 * and every key the payloads use, and checks each key against that snapshot and the codec's own
 * binding map. WarmEffectiveLookup captures the native table for those used keys, and
 * ObserveEffective later re-reads the native state and compares it with that capture. Each
 * snapshot carries canonical compact JSON and a SHA-256 of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap;

/// <summary>
/// Finite external input snapshots for authored emitters and native effective
/// emitter lookups. Stable payload decode is read-only and captures only a live
/// binding copy and byte value.
/// </summary>
public static class IxdeZaFiniteEmitterInputs
{
    /// <summary>
    /// Reflection flags that find both public and non-public members, so private fields of the
    /// codec, the environment and the decoded image can be read.
    /// </summary>
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    private const int MaxChunks = 3000;
    private const int MaxRows = 8192;
    /// <summary>
    /// 8192 * 32 = 262,144 primary emitter rows at most.
    /// </summary>
    private const int MaxEmitters = 8192 * 32;
    /// <summary>
    /// 16 MiB, measured as UTF-8 bytes of each canonical JSON string.
    /// </summary>
    private const int MaxCanonicalBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Keeps only Block declarations, keyed by their content key with ordinal comparison. The
    /// intensity is copied as a byte now, while the live VoxelDefinition is kept by reference, so
    /// later checks can tell when the definition's lightIntensity drifts from this value.
    /// </summary>
    public static AuthoredSnapshot CaptureAuthored(
        FrozenContentRegistry content,
        IEnumerable<VoxelPlay4Binding> bindings)
    {
        if (content is null || bindings is null)
            throw new ArgumentNullException(content is null ? nameof(content) : nameof(bindings));

        var rows = new Dictionary<string, AuthoredRow>(StringComparer.Ordinal);
        foreach (var binding in bindings)
        {
            ContentDeclaration declaration;
            // Only lookup misses of these two exception types are rewrapped as
            // InvalidDataException; any other failure from GetDeclaration propagates unchanged.
            try { declaration = content.GetDeclaration(binding.Content); }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or KeyNotFoundException)
            { throw new InvalidDataException("Emitter binding is absent from frozen content.", ex); }
            // Non-block bindings are skipped before the definition check, so only block bindings
            // need a live definition.
            if (declaration.Kind != ContentKind.Block) continue;
            if (binding.Definition == null)
                throw new InvalidDataException("Emitter binding has no live definition: " + declaration.Key.Value);
            var key = declaration.Key.Value;
            // Two bindings that resolve to the same key are rejected instead of letting the later
            // one overwrite the earlier.
            if (!rows.TryAdd(key, new AuthoredRow
            {
                Key = key,
                Intensity = binding.Definition.lightIntensity,
                Definition = binding.Definition
            }))
                throw new InvalidDataException("Emitter content key has duplicate bindings: " + key);
        }
        return new AuthoredSnapshot(rows);
    }

    /// <summary>
    /// Needs the AuthoredSnapshot from CaptureAuthored. Every key met in a payload must be present
    /// both there and in the codec's private binding map with the same definition reference, or the
    /// whole capture throws.
    /// </summary>
    public static PayloadInventory CapturePayloadInventory(
        VoxelPlay4ChunkCodec codec,
        IEnumerable<PayloadChunk> chunks,
        AuthoredSnapshot authored)
    {
        if (codec is null || chunks is null || authored is null)
            throw new ArgumentNullException(codec is null ? nameof(codec) : chunks is null ? nameof(chunks) : nameof(authored));
        var complete = chunks.ToList();
        // Accepts 1 to 3000 chunks; an empty set is rejected, and so is any null chunk or payload.
        if (complete.Count < 1 || complete.Count > MaxChunks ||
            complete.Any(static chunk => chunk is null || chunk.Payload is null))
            throw new InvalidDataException("Emitter payload chunk set is empty, malformed, or exceeds its bound.");
        // Sorting by X, then Y, then Z makes the output independent of the caller's enumeration
        // order, which keeps the canonical JSON and its hash stable.
        complete = complete.OrderBy(static c => c.X).ThenBy(static c => c.Y).ThenBy(static c => c.Z).ToList();
        // Coordinates are compared as invariant "x,y,z" strings, so two chunks at the same
        // position fail even if their payloads differ.
        if (complete
            .Select(static c => Coord(c.X, c.Y, c.Z))
            .Distinct(StringComparer.Ordinal)
            .Count() != complete.Count)
            throw new InvalidDataException("Emitter payload coordinates are duplicated.");

        var used = new SortedSet<string>(StringComparer.Ordinal);
        var emitters = new List<PrimaryEmitter>();
        // Reads the codec's private key-to-definition map; GetAuthoredIntensity looks this map up
        // by parsed ContentKey, not by string.
        var bindingField = typeof(VoxelPlay4ChunkCodec).GetField("_definitionByKey", Instance);
        var codecBindings = bindingField?.GetValue(codec) as System.Collections.IDictionary
            ?? throw new InvalidOperationException("Stable codec live content binding map is unavailable.");
        foreach (var chunk in complete)
        {
            var image = Decode(codec, chunk.Payload!);
            var cells = GetArray(image, "Cells");
            for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
            {
                var cell = cells.GetValue(cellIndex)!;
                // Only cells whose Tag reads as 2 are inventoried; all other cells are ignored.
                if (Convert.ToInt32(Read(cell, "Tag"), CultureInfo.InvariantCulture) != 2) continue;
                var key = Read(cell, "ContentKey").ToString()!;
                // The key counts as used even when its intensity is zero; such keys appear in the
                // used-key rows but produce no emitter row.
                used.Add(key);
                var intensity = GetAuthoredIntensity(authored, codecBindings, key);
                if (intensity == 0) continue;
                // World cell = chunk * 16 + local offset, with local X in bits 0-3, Z in bits 4-7
                // and Y in bits 8-11 of the cell index. For example, cell 300 (0x12C) in chunk
                // (1,0,2) gives local (12,1,2) and world (28,1,34). checked makes overflow throw
                // instead of wrapping.
                emitters.Add(new PrimaryEmitter
                {
                    ChunkX = chunk.X,
                    ChunkY = chunk.Y,
                    ChunkZ = chunk.Z,
                    CellIndex = cellIndex,
                    X = checked(chunk.X * 16 + (cellIndex & 15)),
                    Y = checked(chunk.Y * 16 + ((cellIndex >> 8) & 15)),
                    Z = checked(chunk.Z * 16 + ((cellIndex >> 4) & 15)),
                    Key = key,
                    Intensity = intensity
                });
                // Checked after each add, so the throw fires once the count passes 262,144.
                if (emitters.Count > MaxEmitters)
                    throw new InvalidDataException("Primary emitter inventory exceeds its finite row bound.");
            }

            foreach (var primary in GetEnumerable(image, "Micro"))
            {
                // Micro entries contribute only their secondary key, and only when HasSecondary is
                // true.
                if (!Convert.ToBoolean(Read(primary, "HasSecondary"), CultureInfo.InvariantCulture)) continue;
                var secondary = Read(primary, "SecondaryKey").ToString()!;
                // The returned intensity is discarded here; the call throws when the secondary key
                // is unbound, so it is validated before being recorded as used.
                GetAuthoredIntensity(authored, codecBindings, secondary);
                used.Add(secondary);
            }
        }
        if (used.Count > MaxRows)
            throw new InvalidDataException("Emitter dependency key inventory exceeds its bound.");
        // The used set is already ordinally sorted, so rows come out in key order; each intensity
        // is looked up and validated again.
        var rows = used.Select(key => new UsedKeyIntensity
        {
            Key = key,
            Intensity = GetAuthoredIntensity(authored, codecBindings, key)
        }).ToArray();
        // Orders emitters by chunk coordinate and then by cell index so that the emitter JSON
        // array is deterministic.
        emitters = emitters.OrderBy(static e => e.ChunkX).ThenBy(static e => e.ChunkY)
            .ThenBy(static e => e.ChunkZ).ThenBy(static e => e.CellIndex).ToList();
        var payload = new Newtonsoft.Json.Linq.JObject
        {
            ["schemaVersion"] = 1,
            ["profile"] = "FiniteEmitterPayloadInputsV1",
            ["usedKeyIntensities"] = UsedRowsJson(rows),
            ["primaryEmitters"] = EmittersJson(emitters)
        };
        // Has the same shape and profile as AuthoredSnapshot.CanonicalJson but holds only the used
        // keys, so it can be hashed and compared on its own.
        var authoredProjection = new Newtonsoft.Json.Linq.JObject
        {
            ["schemaVersion"] = 1,
            ["profile"] = "FiniteEmitterAuthoredInputsV1",
            ["usedKeyIntensities"] = UsedRowsJson(rows)
        }.ToString(Newtonsoft.Json.Formatting.None);
        var json = payload.ToString(Newtonsoft.Json.Formatting.None);
        // Both canonical strings must fit the byte bound, otherwise nothing is returned.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxCanonicalBytes ||
            System.Text.Encoding.UTF8.GetByteCount(authoredProjection) > MaxCanonicalBytes)
            throw new InvalidDataException("Emitter input inventory exceeds its canonical byte bound.");
        return new PayloadInventory(rows, emitters.ToArray(), json, authoredProjection);
    }

    /// <summary>
    /// Needs an initialized environment with definitions. Throws if a used key is missing from
    /// authored.ByKey.
    /// </summary>
    public static EffectiveSnapshot WarmEffectiveLookup(
        VoxelPlayEnvironment env,
        AuthoredSnapshot authored,
        PayloadInventory inventory)
    {
        if (env == null || authored == null || inventory == null)
            throw new ArgumentNullException(env == null ? nameof(env) : authored == null ? nameof(authored) : nameof(inventory));
        if (!env.initialized || env.voxelDefinitions == null)
            throw new InvalidOperationException("Emitter LUT warm-up requires an initialized native environment.");
        // The returned intensity is discarded. The call touches the native lookup for the first
        // used key's definition index before CaptureCached reads the table and requires its
        // version to equal the definitions version.
        if (inventory.UsedKeyIntensities.Length > 0)
            env.GetVoxelTypeLightIntensity(authored.ByKey[inventory.UsedKeyIntensities[0].Key].Definition.index);
        return CaptureCached(env, authored, inventory);
    }

    /// <summary>
    /// Reports any difference through failure and a false result instead of throwing. On success
    /// failure stays null.
    /// </summary>
    public static bool ObserveEffective(
        VoxelPlayEnvironment env,
        EffectiveSnapshot expected,
        out string failure)
    {
        failure = null;
        if (env == null || expected == null) { failure = "Native environment or expected emitter snapshot is missing."; return false; }
        try
        {
            // Captures with no authored snapshot or inventory, so no per-key checks run and only
            // the table-wide values are compared. The per-key checks come from the expected
            // snapshot below.
            var current = CaptureCached(env, null, null);
            if (current.DefinitionsVersion != expected.DefinitionsVersion ||
                current.LookupVersion != expected.LookupVersion ||
                current.LookupLength != expected.LookupLength ||
                current.LookupSha256 != expected.LookupSha256 ||
                current.TorchAttenuation != expected.TorchAttenuation)
            { failure = "Cached emitter LUT, versions, binding values, or world.lightTorchAttenuation changed."; return false; }
            // Each recorded check must still hold against live state: index in range, the same
            // definition object at that slot, an unchanged definition index, and an authored
            // intensity and table byte that both equal the captured value.
            var table = (byte[])Field(env, "lightIntensityByType").GetValue(env);
            foreach (var check in expected.Checks)
            {
                if (check.Index < 0 || check.Index >= env.voxelDefinitionsCount ||
                    check.Index >= env.voxelDefinitions.Length || check.Index >= table.Length ||
                    !ReferenceEquals(env.voxelDefinitions[check.Index], check.Definition) ||
                    check.Definition.index != check.Index ||
                    check.Definition.lightIntensity != check.Intensity ||
                    table[check.Index] != check.Intensity)
                { failure = "Authored or cached intensity changed for used emitter key: " + check.Key; return false; }
            }
            return true;
        }
        catch (Exception ex) { failure = "Cached emitter input observation failed: " + ex.Message; return false; }
    }

    /// <summary>
    /// With inventory null, authored is never read and checks stay empty. Otherwise each used key
    /// must map to a distinct native index that holds exactly its authored definition and a table
    /// byte equal to the authored intensity.
    /// </summary>
    private static EffectiveSnapshot CaptureCached(VoxelPlayEnvironment env, AuthoredSnapshot authored, PayloadInventory inventory)
    {
        var table = (byte[])Field(env, "lightIntensityByType").GetValue(env);
        var defsVersion = IntField(env, "voxelDefinitionsVersion");
        var lookupVersion = IntField(env, "lightIntensityLookupVersion");
        // The table counts as valid only when it covers every defined voxel type and was built for
        // the current definitions version.
        if (table == null || table.Length < env.voxelDefinitionsCount || lookupVersion != defsVersion)
            throw new InvalidDataException("Native emitter LUT is stale, undersized, or unavailable.");
        var diagnostics = new List<string>();
        var checks = new List<BindingCheck>();
        var usedIndices = new HashSet<int>();
        if (inventory != null)
            foreach (var row in inventory.UsedKeyIntensities)
            {
                var authoredRow = authored.ByKey[row.Key];
                int index = authoredRow.Definition.index;
                if (!usedIndices.Add(index))
                    throw new InvalidDataException("Two used emitter keys share one native voxel index.");
                if (index < 0 || index >= env.voxelDefinitionsCount ||
                    index >= env.voxelDefinitions.Length ||
                    !ReferenceEquals(env.voxelDefinitions[index], authoredRow.Definition))
                    throw new InvalidDataException("Used emitter key does not resolve to its exact live native binding: " + row.Key);
                if (index >= table.Length || table[index] != authoredRow.Intensity || authoredRow.Definition.lightIntensity != authoredRow.Intensity)
                    throw new InvalidDataException("Authored and cached emitter intensity differ for key: " + row.Key);
                // Each diagnostic entry reads key=index:tableByte, and entries are joined with
                // ';', for example two keys give "k1=5:12;k2=7:0".
                diagnostics.Add(row.Key + "=" + index.ToString(CultureInfo.InvariantCulture) + ":" + table[index].ToString(CultureInfo.InvariantCulture));
                checks.Add(new BindingCheck { Key = row.Key, Index = index, Intensity = authoredRow.Intensity, Definition = authoredRow.Definition });
            }
        var attenuation = Convert.ToInt32(Read(env.world, "lightTorchAttenuation"), CultureInfo.InvariantCulture);
        var diagnosticsJson = string.Join(";", diagnostics);
        var tableSha = Hash(table);
        var canonical = new Newtonsoft.Json.Linq.JObject
        {
            ["schemaVersion"] = 1,
            ["profile"] = "FiniteEmitterEffectiveLookupV1",
            ["definitionsVersion"] = defsVersion,
            ["lookupVersion"] = lookupVersion,
            ["lookupLength"] = table.Length,
            ["lookupSha256"] = tableSha,
            ["bindingDiagnostics"] = diagnosticsJson,
            ["worldLightTorchAttenuation"] = attenuation
        }.ToString(Newtonsoft.Json.Formatting.None);
        // Stays null without an inventory; EffectiveSnapshot then hashes it as an empty UTF-8
        // string.
        string semantic = null;
        if (inventory != null)
            semantic = new Newtonsoft.Json.Linq.JObject
            {
                ["schemaVersion"] = 1,
                ["profile"] = "FiniteEmitterEffectiveSemanticInputsV1",
                ["usedKeyIntensities"] = UsedRowsJson(inventory.UsedKeyIntensities),
                ["worldLightTorchAttenuation"] = attenuation
            }.ToString(Newtonsoft.Json.Formatting.None);
        return new EffectiveSnapshot(defsVersion, lookupVersion, table.Length,
            tableSha, diagnosticsJson, attenuation, canonical, semantic, checks.ToArray());
    }

    /// <summary>
    /// Calls the static DecodeStable(byte[]) by reflection. An exception thrown inside the call is
    /// rethrown as itself, with its original stack, instead of inside a TargetInvocationException.
    /// </summary>
    private static object Decode(VoxelPlay4ChunkCodec codec, byte[] payload)
    {
        var method = typeof(VoxelPlay4ChunkCodec).GetMethod(
            "DecodeStable", Static, null, new[] { typeof(byte[]) }, null);
        if (method is null) throw new InvalidOperationException("Stable codec DecodeStable(byte[]) contract is unavailable.");
        try { return method.Invoke(null, new object[] { payload }) ?? throw new InvalidDataException("Stable decode returned no image."); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

    private static Array GetArray(object image, string name)
        => image.GetType().GetField(name, Instance)?.GetValue(image) as Array
           ?? throw new InvalidDataException("Stable payload image field is unavailable: " + name);

    private static System.Collections.IEnumerable GetEnumerable(object image, string name)
        => image.GetType().GetField(name, Instance)?.GetValue(image) as System.Collections.IEnumerable
           ?? throw new InvalidDataException("Stable payload image field is unavailable: " + name);

    /// <summary>
    /// A property takes precedence over a field of the same name; if neither exists,
    /// InvalidDataException is thrown.
    /// </summary>
    private static object Read(object instance, string name)
    {
        var type = instance.GetType();
        if (type.GetProperty(name, Instance) is { } property) return property.GetValue(instance);
        if (type.GetField(name, Instance) is { } field) return field.GetValue(instance);
        throw new InvalidDataException("Stable payload member is unavailable: " + name);
    }

    private static FieldInfo Field(object instance, string name)
        => instance.GetType().GetField(name, Instance)
           ?? throw new InvalidDataException("Native emitter field is unavailable: " + name);

    private static int IntField(object instance, string name)
        => Convert.ToInt32(Field(instance, name).GetValue(instance), CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts the key only when it parses to a ContentKey whose Value is the identical string,
    /// exists in the authored snapshot, and maps in the codec to the same definition object,
    /// compared by reference.
    /// </summary>
    private static byte GetAuthoredIntensity(
        AuthoredSnapshot authored,
        System.Collections.IDictionary codecBindings,
        string key)
    {
        if (!ContentKey.TryParse(key, out var parsed) || parsed.Value != key ||
            !authored.ByKey.TryGetValue(key, out var row) ||
            !codecBindings.Contains(parsed) || !ReferenceEquals(codecBindings[parsed], row.Definition))
            throw new InvalidDataException("Stable payload key is absent from frozen authored bindings: " + key);
        return row.Intensity;
    }

    private static Newtonsoft.Json.Linq.JArray RowsJson(IEnumerable<AuthoredRow> rows)
        => new(rows.Select(static row => new Newtonsoft.Json.Linq.JObject
        {
            ["key"] = row.Key,
            ["intensity"] = row.Intensity
        }));

    private static Newtonsoft.Json.Linq.JArray UsedRowsJson(IEnumerable<UsedKeyIntensity> rows)
        => new(rows.Select(static row => new Newtonsoft.Json.Linq.JObject
        {
            ["key"] = row.Key,
            ["intensity"] = row.Intensity
        }));

    private static Newtonsoft.Json.Linq.JArray EmittersJson(IEnumerable<PrimaryEmitter> rows)
        => new(rows.Select(static e => new Newtonsoft.Json.Linq.JObject
        {
            ["chunk"] = new Newtonsoft.Json.Linq.JArray(e.ChunkX, e.ChunkY, e.ChunkZ),
            ["cellIndex"] = e.CellIndex,
            ["cell"] = new Newtonsoft.Json.Linq.JArray(e.X, e.Y, e.Z),
            ["key"] = e.Key,
            ["intensity"] = e.Intensity
        }));

    /// <summary>
    /// Invariant-culture "x,y,z" text, used only for duplicate detection.
    /// </summary>
    private static string Coord(int x, int y, int z)
        => x.ToString(CultureInfo.InvariantCulture) + "," + y.ToString(CultureInfo.InvariantCulture) + "," + z.ToString(CultureInfo.InvariantCulture);

    private static string Hash(string value) => Hash(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));

    /// <summary>
    /// Returns SHA-256 as 64 lowercase hex characters with no separators.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
    }

    public sealed class PayloadChunk
    {
        public PayloadChunk(int x, int y, int z, byte[] payload)
        {
            X = x;
            Y = y;
            Z = z;
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
        }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public byte[] Payload { get; }
    }

    /// <summary>
    /// ByKey shares the dictionary built by CaptureAuthored. Rows and the canonical JSON list every
    /// authored block key in ordinal key order.
    /// </summary>
    public sealed class AuthoredSnapshot
    {
        internal readonly Dictionary<string, AuthoredRow> ByKey;
        internal AuthoredSnapshot(Dictionary<string, AuthoredRow> rows)
        {
            ByKey = rows;
            Rows = rows.Values.OrderBy(static r => r.Key, StringComparer.Ordinal).ToArray();
            var json = new Newtonsoft.Json.Linq.JObject
            {
                ["schemaVersion"] = 1,
                ["profile"] = "FiniteEmitterAuthoredInputsV1",
                ["usedKeyIntensities"] = RowsJson(Rows)
            }.ToString(Newtonsoft.Json.Formatting.None);
            CanonicalJson = json;
            Sha256 = Hash(json);
        }
        public AuthoredRow[] Rows { get; }
        public string CanonicalJson { get; }
        public string Sha256 { get; }
    }

    public sealed class AuthoredRow
    {
        public string Key { get; internal set; }
        public byte Intensity { get; internal set; }
        /// <summary>
        /// Kept internal so that native identity checks can compare references; it is not
        /// serialized.
        /// </summary>
        internal VoxelDefinition Definition;
    }

    public sealed class PayloadInventory
    {
        internal PayloadInventory(UsedKeyIntensity[] keys, PrimaryEmitter[] emitters, string canonicalJson, string authoredCanonicalJson)
        {
            UsedKeyIntensities = keys;
            PrimaryEmitters = emitters;
            CanonicalJson = canonicalJson;
            Sha256 = Hash(canonicalJson);
            AuthoredCanonicalJson = authoredCanonicalJson;
            AuthoredSha256 = Hash(authoredCanonicalJson);
        }
        public UsedKeyIntensity[] UsedKeyIntensities { get; }
        public PrimaryEmitter[] PrimaryEmitters { get; }
        public string CanonicalJson { get; }
        public string Sha256 { get; }
        public string AuthoredCanonicalJson { get; }
        public string AuthoredSha256 { get; }
        /// <summary>
        /// Always false in practice, since zero-intensity cells never become primary emitters.
        /// </summary>
        public bool HasNonZeroPrimaryEmitter => PrimaryEmitters.Any(static e => e.Intensity != 0);
        public string[] DependencyKeys => UsedKeyIntensities.Select(static row => row.Key).ToArray();
    }

    public sealed class UsedKeyIntensity
    {
        public string Key { get; internal set; }
        public byte Intensity { get; internal set; }
    }

    public sealed class PrimaryEmitter
    {
        public int ChunkX { get; internal set; }
        public int ChunkY { get; internal set; }
        public int ChunkZ { get; internal set; }
        public int CellIndex { get; internal set; }
        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int Z { get; internal set; }
        public string Key { get; internal set; }
        public byte Intensity { get; internal set; }
    }

    /// <summary>
    /// Holds the native table version, length, hash, torch attenuation and per-key checks taken at
    /// capture time. ObserveEffective compares these with a fresh capture.
    /// </summary>
    public sealed class EffectiveSnapshot
    {
        internal readonly BindingCheck[] Checks;
        internal EffectiveSnapshot(int definitionsVersion, int lookupVersion, int lookupLength, string lookupSha256, string bindingDiagnostics, int torchAttenuation, string canonicalJson, string semanticJson, BindingCheck[] checks)
        {
            DefinitionsVersion = definitionsVersion;
            LookupVersion = lookupVersion;
            LookupLength = lookupLength;
            LookupSha256 = lookupSha256;
            BindingDiagnostics = bindingDiagnostics;
            TorchAttenuation = torchAttenuation;
            CanonicalJson = canonicalJson;
            Sha256 = Hash(canonicalJson);
            SemanticJson = semanticJson;
            SemanticSha256 = Hash(semanticJson);
            Checks = checks ?? Array.Empty<BindingCheck>();
        }
        public int DefinitionsVersion { get; }
        public int LookupVersion { get; }
        public int LookupLength { get; }
        public string LookupSha256 { get; }
        public string BindingDiagnostics { get; }
        public int TorchAttenuation { get; }
        public string CanonicalJson { get; }
        public string Sha256 { get; }
        public string SemanticJson { get; }
        public string SemanticSha256 { get; }
    }

    /// <summary>
    /// One used key's expected native slot, definition reference and intensity, re-verified by
    /// ObserveEffective.
    /// </summary>
    internal sealed class BindingCheck
    {
        public string Key;
        public int Index;
        public byte Intensity;
        public VoxelDefinition Definition;
    }
}
