/*
 * Captures as JSON how every used voxel key is rendered. It checks and sorts the keys, then maps
 * each one to its single voxel binding through the frozen content registry. For each key it
 * records the render flags and the exact bits of the offset, scale and rotation vectors. The
 * custom models go to IxdeZaGenerationModelReferences for a static mesh snapshot. Each rule
 * checked here throws InvalidDataException instead of producing partial output.
 * ValidateExpectedSnapshot compares such a string with a prepared one character for character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaGenerationUsedModels
    {
        /// <summary>
        /// Input limits per snapshot: at most 4096 used keys of at most 256 characters each, 65536
        /// enumerated bindings and 32 custom models.
        /// </summary>
        private const int MaxUsedKeys = 4096;
        private const int MaxKeyLength = 256;
        private const int MaxBindings = 65536;
        private const int MaxCustomModels = 32;
        private const string Recipe = "native-prefab-model-identity-v1";
        private const string Scope = "used-model-identity-recipe-reference-diagnostic";
        /// <summary>
        /// The serialized shape; coverage rows follow the ordinal order of the keys.
        /// </summary>
        [Serializable]
        private sealed class Snapshot
        {
            public int schemaVersion = 1;
            public string scope = "used-model-identity-recipe-reference-diagnostic";
            public string pack;
            public string presetKey;
            public CoverageRow[] coverage;
            public string staticModelsJson;
        }
        [Serializable]
        private sealed class CoverageRow
        {
            public string key;
            public int renderType;
            public bool hasModel;
            public bool generateCollider;
            public bool generateNavMesh;
            public bool createGameObject;
            public string[] offsetBits;
            public string[] scaleBits;
            public string[] rotationBits;
            public bool offsetRandom;
            public string[] offsetRandomRangeBits;
            public bool offsetRandomVegetation;
            public bool rotationRandomY;
        }
        /// <summary>
        /// Null, empty or whitespace-only strings fail even when both are equal. The file argument
        /// only names the source in the error message.
        /// </summary>
        public static void ValidateExpectedSnapshot(string actualJson, string expectedJson, string file) { if (string.IsNullOrWhiteSpace(actualJson) || string.IsNullOrWhiteSpace(expectedJson) || !string.Equals(actualJson, expectedJson, StringComparison.Ordinal)) { throw new InvalidDataException("Used-model snapshot differs from Editor sidecar at " + file); } }
        public static string CaptureJson(FrozenContentRegistry content, IEnumerable<VoxelPlay4Binding> bindings, string[] usedKeys, Func<UnityEngine.Object, string> resolver, string pack, string presetKey, bool postInit)
        {
            if (content == null) throw Invalid("Frozen content registry is required.");
            if (bindings == null) throw Invalid("Voxel bindings are required.");
            if (resolver == null) throw Invalid("Asset identity resolver is required.");
            if (usedKeys == null || usedKeys.Length < 1 || usedKeys.Length > MaxUsedKeys) throw Invalid("Used key count must be between 1 and the snapshot limit.");
            var keys = (string[])usedKeys.Clone();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            // Each key must come through a parse-and-print round trip unchanged, so a key that
            // ContentKey.Parse accepts but normalizes differently is rejected. Keys over 256
            // characters and repeated keys are rejected too.
            foreach (var k in keys) { if (string.IsNullOrEmpty(k) || k.Length > MaxKeyLength) throw Invalid("Used keys must be nonempty and within the key length limit."); ContentKey canonical; try { canonical = ContentKey.Parse(k); } catch (FormatException) { throw Invalid("Used keys must be canonical content keys."); } if (!string.Equals(canonical.Value, k, StringComparison.Ordinal)) throw Invalid("Used keys must be canonical content keys."); if (!seenKeys.Add(k)) throw Invalid("Used keys must be unique."); }
            // Sorting the copy makes the rows and model list independent of the caller's key order
            // and leaves the caller's array untouched.
            Array.Sort(keys, StringComparer.Ordinal);
            var map = new Dictionary<string, VoxelDefinition>(StringComparer.Ordinal);
            var mapped = new HashSet<string>(StringComparer.Ordinal);
            int bindingCount = 0;
            // Every binding counts toward the 65536 limit and must have a definition and a
            // registry handle, even when its key is not used. Only bindings for used keys enter
            // the map, and a second binding for the same used key throws.
            foreach (var b in bindings) { if (++bindingCount > MaxBindings) throw Invalid("Voxel binding enumeration exceeds the snapshot limit."); if (b.Definition == null) throw Invalid("Voxel bindings must contain nonnull definitions."); ContentDeclaration registryDeclaration; try { registryDeclaration = content.GetDeclaration(b.Content); } catch (ArgumentOutOfRangeException) { throw Invalid("Voxel binding handle is not present in the frozen registry."); } var key = registryDeclaration.Key.Value; if (seenKeys.Contains(key)) { if (!mapped.Add(key)) throw Invalid("A used key must have exactly one voxel binding."); map.Add(key, b.Definition); } }
            var rows = new CoverageRow[keys.Length]; var models = new List<IxdeZaGenerationModelReferences.Input>();
            // Walks the keys in sorted order, so rows[i] always describes keys[i].
            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                ContentHandle handle; try { handle = content.Resolve(ContentKey.Parse(key)); } catch (System.Collections.Generic.KeyNotFoundException) { throw Invalid("A used key is missing from the frozen registry."); }
                var declaration = content.GetDeclaration(handle);
                if (declaration.Kind != ContentKind.Voxel) throw Invalid("Every used key must resolve to voxel content.");
                VoxelDefinition d; if (!map.TryGetValue(key, out d) || d == null) throw Invalid("A used key must have exactly one nonnull voxel binding.");
                bool hasModel = d.model != null;
                // Non-custom voxels may not carry a model, and after initialization they may not
                // carry a prefab either.
                if (d.renderType != RenderType.Custom)
                {
                    if (hasModel) throw Invalid("Non-custom voxel models are unsupported.");
                    if (postInit && d.prefab != null) throw Invalid("Non-custom voxel prefabs are unsupported after initialization.");
                }
                else
                {
                    // Custom voxels must use the default material, with no main texture override
                    // and no GPU instancing. After initialization the prefab must be the same
                    // object as the model, so the referenced model is that object either way,
                    // while the input still records the model as its source.
                    if (!hasModel) throw Invalid("Custom voxels require a model.");
                    if (d.prefabMaterial != CustomVoxelMaterial.Default || d.overrideMainTexture || d.gpuInstancing) throw Invalid("Custom voxel configuration is outside the supported identity recipe.");
                    if (postInit && !ReferenceEquals(d.prefab, d.model)) throw Invalid("Post-init custom prefab must be the original model object.");
                    // The limit is checked before each add, so a 33rd custom voxel throws.
                    if (models.Count >= MaxCustomModels) throw Invalid("Custom model count exceeds the static model snapshot limit of 32.");
                    var referencedModel = postInit ? d.prefab : d.model;
                    models.Add(new IxdeZaGenerationModelReferences.Input { key = key, sourceKey = key, recipe = Recipe, yawDegrees = 0, sourceModel = d.model, model = referencedModel });
                }
                // Vectors are stored as raw bit patterns, so the comparison of two snapshots is
                // exact.
                rows[i] = new CoverageRow { key = key, renderType = (int)d.renderType, hasModel = hasModel, generateCollider = d.generateCollider, generateNavMesh = d.generateNavMesh, createGameObject = d.createGameObject, offsetBits = VectorBits(d.offset), scaleBits = VectorBits(d.scale), rotationBits = VectorBits(d.rotation), offsetRandom = d.offsetRandom, offsetRandomRangeBits = VectorBits(d.offsetRandomRange), offsetRandomVegetation = d.offsetRandomVegetation, rotationRandomY = d.rotationRandomY };
            }
            return JsonUtility.ToJson(new Snapshot { pack = pack, presetKey = presetKey, coverage = rows, staticModelsJson = IxdeZaGenerationModelReferences.CaptureStaticMeshJson(models.ToArray(), resolver, pack, presetKey) });
        }
        private static string[] VectorBits(Vector3 value) { return new[] { FloatBits(value.x), FloatBits(value.y), FloatBits(value.z) }; }
        /// <summary>
        /// Reinterprets the float's IEEE 754 bits as eight lowercase hex digits. For example, 1.0f
        /// becomes 3f800000, while 0.0f and -0.0f give 00000000 and 80000000, so values that are
        /// equal as floats still differ in the snapshot. NaN and infinities are rejected.
        /// </summary>
        private static string FloatBits(float value) { if (float.IsNaN(value) || float.IsInfinity(value)) throw Invalid("Voxel configuration vectors must be finite."); return BitConverter.ToInt32(BitConverter.GetBytes(value), 0).ToString("x8", CultureInfo.InvariantCulture); }
        private static InvalidDataException Invalid(string message) { return new InvalidDataException(message); }
    }
}
