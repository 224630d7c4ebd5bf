/*
 * Turns a verified emissive chunk bundle and its frozen content bindings into the expected
 * static-model inputs and terrain render inputs. Any mismatch with the exact shape and budget
 * rules throws InvalidDataException. Capture decodes every payload to find the used content keys
 * and maps each key to one Block voxel definition. It then makes two passes over the custom-model
 * keys: the first sums mesh sizes from metadata before any vertex data is read, and the second
 * records prefab, mesh, material, shader and texture dependencies keyed by catalog identity.
 * Non-custom keys go through the terrain JSON path. Floats are kept as raw 32-bit patterns in hex,
 * and each stream carries a SHA-256 over its descriptor and bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaStaticModelAssets
    {
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Caps the number of distinct custom-model keys in one capture. Both passes in
        /// CaptureAtomic enforce it: the first with a counter, the second with the size of the
        /// models list.
        /// </summary>
        private const int MaximumCustomModels = 32;
        /// <summary>
        /// Per-mesh limits, checked by PreflightMesh before any stream is read. The index limit
        /// applies to the sum over all submeshes of one mesh.
        /// </summary>
        private const int MaximumMeshVertices = 100_000;
        private const int MaximumMeshIndices = 300_000;
        /// <summary>
        /// Aggregate limits over distinct source meshes. A mesh shared by several prefabs counts
        /// once, because the preflight pass dedupes meshes by reference.
        /// </summary>
        private const int MaximumUniqueVertices = 262_144;
        private const int MaximumUniqueIndices = 786_432;

        /// <summary>
        /// Replay entry point. It first checks that the live VoxelPlay environment still matches
        /// the non-custom keys named by the expected render inputs. It then rebuilds a capture
        /// context from the same replay pieces and runs the ordinary capture.
        /// </summary>
        public static StaticModelExpectedInputs Capture(StaticModelReplayContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // The metadata is required because CaptureAtomic validates it and reads shader hashes,
            // texture hashes and native sources from it.
            if (context.Metadata == null) throw new InvalidDataException("Replay capture requires sealed static-model metadata.");
            var source = new StaticModelAssetCaptureContext(context.Content, context.Bindings, context.VerifiedBundle, context.ReferenceCatalog, context.Metadata, context.PreparedReferences);
            // Runs before Capture opens the catalog's atomic resolution scope, so a mismatched
            // environment fails before any reference is resolved.
            ValidateNativeTerrainDerivedInputs(context.Environment, source, context.ExpectedInputs.Render.NonCustomKeys);
            return Capture(source);
        }

        /// <summary>
        /// Throws unless dense trees are on, the definition exists and its cached usesDenseLeaves
        /// equals the authored denseLeaves. CaptureAtomic later writes denseLeaves into the terrain
        /// JSON's usesDenseLeaves field, so this check makes that overwrite agree with the live
        /// cache.
        /// </summary>
        internal static void ValidateNativeDenseLeaves(VoxelPlay.VoxelDefinition definition, bool denseTrees)
        {
            if (!denseTrees || definition == null || definition.usesDenseLeaves != definition.denseLeaves)
                throw new InvalidDataException("Static-model terrain dense-leaf cache/global differs from the exact authored prediction.");
        }

        /// <summary>
        /// Checks each pending terrain key once against the environment's definition table. A
        /// binding is checked only while its key is still pending, so a second binding for the same
        /// key is skipped. A key with no binding at all leaves the set non-empty and fails after
        /// the loop.
        /// </summary>
        internal static void ValidateNativeTerrainDerivedInputs(VoxelPlay.VoxelPlayEnvironment environment, StaticModelAssetCaptureContext source, IEnumerable<string> nonCustomKeys)
        {
            // Both flags are fixed preconditions. denseTrees is also handed on to
            // ValidateNativeDenseLeaves.
            if (environment == null || !environment.serverMode || !environment.denseTrees) throw new InvalidDataException("Static-model publication requires fixed serverMode=true and denseTrees=true inputs.");
            // Ordinal set, so key matching does not depend on culture. Repeated entries in
            // nonCustomKeys collapse to one.
            var pending = new HashSet<string>(nonCustomKeys, StringComparer.Ordinal);
            foreach (var binding in source.Bindings)
            {
                var key = source.Content.GetDeclaration(binding.Content).Key.Value;
                if (!pending.Remove(key)) continue;
                var index = binding.Definition.index;
                // The definition must sit at its own index within both the used count and the
                // array, and must be the very same object. For example, index 5 with
                // voxelDefinitionsCount 5 fails even if the array is longer.
                if (environment.voxelDefinitions == null || index >= environment.voxelDefinitionsCount || index >= environment.voxelDefinitions.Length || !ReferenceEquals(environment.voxelDefinitions[index], binding.Definition)) throw new InvalidDataException("Native dense-leaf definition differs from its exact stable-key binding.");
                ValidateNativeDenseLeaves(binding.Definition, environment.denseTrees);
                var definition = binding.Definition;
                // In server mode all six thumbnail caches must be unset: the three textures null
                // and the three instanced flags false.
                if (definition.textureThumbnailTop != null || definition.textureThumbnailSide != null || definition.textureThumbnailBottom != null || definition.textureThumbnailTopInstanced || definition.textureThumbnailSideInstanced || definition.textureThumbnailBottomInstanced) throw new InvalidDataException("Static-model server thumbnail caches differ from the exact null prediction.");
            }
            if (pending.Count != 0) throw new InvalidDataException("Native dense-leaf validation is missing used terrain bindings.");
        }

        /// <summary>
        /// Public capture entry. All catalog lookups for one capture run inside a single
        /// BeginAtomicResolution scope, which is disposed on return or on exception.
        /// </summary>
        public static StaticModelExpectedInputs Capture(StaticModelAssetCaptureContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            using (context.ReferenceCatalog.BeginAtomicResolution()) return CaptureAtomic(context);
        }

        /// <summary>
        /// Builds model inputs (coverage rows, custom models, dependencies) and render inputs (used
        /// and terrain keys, prepared terrain, model hash, native sources). Every rule failure
        /// surfaces as InvalidDataException.
        /// </summary>
        private static StaticModelExpectedInputs CaptureAtomic(StaticModelAssetCaptureContext context)
        {
            // Both validations run inside the atomic scope, before any bundle data is read.
            context.ReferenceCatalog.Validate();
            context.Metadata.Validate();
            var bundle = context.VerifiedBundle;
            if (!bundle.IsEmissive || bundle.Provenance == null) throw new InvalidDataException("Static-model capture requires a verified emissive bundle with provenance.");
            var pack = bundle.Provenance.pack;
            var presetKey = bundle.Provenance.presetKey;
            // Only the two listed packs are accepted. The preset key must be non-blank, resolve in
            // frozen content and declare a Preset; a failure anywhere in that chain gives the same
            // error.
            if ((pack != "Survival" && pack != "Isekai") || string.IsNullOrWhiteSpace(presetKey) || !context.Content.TryResolve(Core.Content.ContentKey.Parse(presetKey), out var presetHandle) || context.Content.GetDeclaration(presetHandle).Kind != Core.Content.ContentKind.Preset) throw new InvalidDataException("Bundle pack/preset provenance is not registered in frozen content.");
            // Compares ordinally against the ToString form of the registry hashes, so any
            // difference in case or formatting fails.
            if (!string.Equals(bundle.Provenance.contentHash, context.Content.ContentHash.ToString(), StringComparison.Ordinal) || !string.Equals(bundle.Provenance.mappingHash, context.Content.MappingHash.ToString(), StringComparison.Ordinal)) throw new InvalidDataException("Verified bundle content/mapping provenance does not match the frozen registry.");
            // Sorted ordinal set: used keys are unique and both passes below visit them in ordinal
            // order. That order fixes the order of coverage rows and models.
            var used = new SortedSet<string>(StringComparer.Ordinal);
            // Running budget for decode buffers, counted as four times each payload's Length. For
            // example, two payloads of 8 MiB each reach exactly 64 MiB and pass, while one more
            // byte fails.
            long decodedPayloadBytes = 0;
            // Payloads are visited in ordinal key order, so the budget trips at the same payload
            // on every run.
            foreach (var payload in bundle.Payloads.OrderBy(row => row.Key, StringComparer.Ordinal))
            {
                if (payload.Value == null) throw new InvalidDataException("Verified bundle contains a null payload.");
                // checked makes a long overflow throw instead of wrapping.
                checked { decodedPayloadBytes += (long)payload.Value.Length * 4; }
                if (decodedPayloadBytes > 64L * 1024 * 1024) throw new InvalidDataException("Decoded source payload buffers exceed the 64 MiB diagnostic budget.");
                VoxelPlay4ChunkCodec.StableChunkImage image;
                // Any decoder exception is rewrapped, with the original kept as the inner
                // exception.
                try { image = VoxelPlay4ChunkCodec.DecodeStable(payload.Value); }
                catch (Exception exception) { throw new InvalidDataException("Verified payload cannot be decoded by the stable chunk codec.", exception); }
                foreach (var key in image.UsedContentKeys) used.Add(key.Value);
            }
            // Checked after all payloads are merged, so the limit counts distinct keys across the
            // whole bundle.
            if (used.Count > 4096) throw new InvalidDataException("Used model key count exceeds the M1 limit.");
            // Maps each used key to its single Block binding. Bindings of other kinds are skipped,
            // and Block bindings for unused keys are skipped without checks.
            var definitions = new Dictionary<string, VoxelPlay.VoxelDefinition>(StringComparer.Ordinal);
            foreach (var binding in context.Bindings)
            {
                Core.Content.ContentDeclaration declaration;
                try { declaration = context.Content.GetDeclaration(binding.Content); }
                catch (Exception exception) { throw new InvalidDataException("Binding references a handle outside frozen content.", exception); }
                if (declaration.Kind != Core.Content.ContentKind.Block) continue;
                var key = declaration.Key.Value;
                // TryAdd runs before the null test, so a second binding for a used key fails as a
                // duplicate, and a null definition fails on its first occurrence.
                if (used.Contains(key) && (!definitions.TryAdd(key, binding.Definition) || binding.Definition == null)) throw new InvalidDataException("Used key has duplicate or null voxel bindings: " + key);
            }
            // Prepared references are indexed by key. Null entries and repeated keys are rejected
            // outright, even for keys that are not in use.
            var prepared = new Dictionary<string, StaticModelPreparedModelReference>(StringComparer.Ordinal);
            foreach (var reference in context.PreparedReferences)
            {
                if (reference == null || !prepared.TryAdd(reference.Key, reference)) throw new InvalidDataException("Prepared model reference keys are null or duplicated.");
            }
            // Reference-equality set: a mesh used by several prefabs is preflighted and counted
            // only once.
            var meshes = new HashSet<Mesh>();
            // Preflight totals. Vertices and indices are held to the unique-mesh limits, stream
            // bytes to 32 MiB and the retained upper bound to 64 MiB.
            long totalSourceVertices = 0, totalSourceIndices = 0, sourceRetainedUpperBound = 0, decodedStreamBytes = 0;
            int customCount = 0;
            // First pass: validates every custom key and sums mesh sizes without reading vertex
            // arrays, so oversized inputs fail before any capture allocation.
            foreach (var key in used)
            {
                // Every used key needs a Block binding, whether or not it is custom.
                if (!definitions.TryGetValue(key, out var definition)) throw new InvalidDataException("Used key has no frozen voxel binding: " + key);
                if (definition.renderType != VoxelPlay.RenderType.CustomModel) continue;
                if (!IsAdmittedRecipe(definition) || definition.model == null) throw new InvalidDataException("Unsupported custom voxel recipe: " + key);
                // The prepared reference must point at the same definition object and the same
                // prefab object, so a changed definition or prefab is rejected.
                if (!prepared.TryGetValue(key, out var reference) || !ReferenceEquals(reference.Definition, definition) || !ReferenceEquals(reference.Model, definition.model)) throw new InvalidDataException("Prepared model reference changed for used key: " + key);
                // Pre-increment, so the 33rd custom key throws.
                if (++customCount > MaximumCustomModels) throw new InvalidDataException("Custom model count exceeds the static-model limit.");
                var filter = definition.model.GetComponent<MeshFilter>();
                var renderer = definition.model.GetComponent<MeshRenderer>();
                // The root must have exactly three components and no children. CaptureNode later
                // checks the components' type names.
                if (filter == null || renderer == null || filter.sharedMesh == null || !definition.model.activeSelf || definition.model.transform.childCount != 0 || definition.model.GetComponents<Component>().Length != 3) throw new InvalidDataException("Static model prefab must be one active Transform/MeshFilter/MeshRenderer root: " + key);
                // Exact float comparisons: any nonzero position, non-identity rotation or non-unit
                // scale fails.
                if (!IsZero(definition.model.transform.localPosition) || !IsIdentity(definition.model.transform.localRotation) || !IsOne(definition.model.transform.localScale)) throw new InvalidDataException("Static model prefab root transform must be identity: " + key);
                if (meshes.Add(filter.sharedMesh))
                {
                    var preflight = PreflightMesh(filter.sharedMesh);
                    totalSourceVertices = checked(totalSourceVertices + preflight.Vertices);
                    totalSourceIndices = checked(totalSourceIndices + preflight.Indices);
                    decodedStreamBytes = checked(decodedStreamBytes + preflight.ProjectedBytes);
                    sourceRetainedUpperBound = checked(sourceRetainedUpperBound + preflight.RetainedUpperBound);
                    if (totalSourceVertices > MaximumUniqueVertices || totalSourceIndices > MaximumUniqueIndices) throw new InvalidDataException("Unique source mesh totals exceed static-model bounds.");
                    if (decodedStreamBytes > 32L * 1024 * 1024 || sourceRetainedUpperBound > 64L * 1024 * 1024) throw new InvalidDataException("Unique source mesh streams exceed aggregate artifact or retained-input budgets before capture allocation.");
                }
            }
            // Adds a fixed reserve per custom model for prepared metadata: 1 MiB retained and 256
            // KiB of stream each. For example, 32 models add 32 MiB and 8 MiB.
            sourceRetainedUpperBound = checked(sourceRetainedUpperBound + (long)customCount * 1024L * 1024);
            decodedStreamBytes = checked(decodedStreamBytes + (long)customCount * 256L * 1024);
            if (decodedStreamBytes > 32L * 1024 * 1024 || sourceRetainedUpperBound > 64L * 1024 * 1024) throw new InvalidDataException("Prepared model metadata reserve exceeds aggregate artifact or retained-input budgets before capture allocation.");
            // Second pass: adds a coverage row for every used key in ordinal order, and a model
            // plus its dependencies for each custom key.
            var coverage = new List<StaticModelCoverageRow>();
            var models = new List<StaticModelDefinition>();
            // Dependencies are keyed by catalog identity, so an identity reached by several models
            // is stored once. Later writes replace earlier ones for prefabs, shaders and
            // materials, while meshes and textures keep their first capture.
            var dependencies = new Dictionary<string, StaticModelDependency>(StringComparer.Ordinal);
            foreach (var key in used)
            {
                if (!definitions.TryGetValue(key, out var definition)) throw new InvalidDataException("Used key has no frozen voxel binding: " + key);
                if (definition.renderType != VoxelPlay.RenderType.CustomModel)
                {
                    // Non-custom keys get a row with false and the literal identity "null", and
                    // later become terrain keys.
                    coverage.Add(new StaticModelCoverageRow(key, false, "null"));
                    continue;
                }
                // Rechecks a subset of the admitted recipe; the full rule set already ran in the
                // first pass.
                if (definition.prefabMaterial != VoxelPlay.CustomVoxelMaterial.None || definition.model == null || definition.overrideMainTexture || definition.isDynamic || definition.generateCollider || definition.generateNavMesh) throw new InvalidDataException("Unsupported custom voxel recipe: " + key);
                if (!prepared.TryGetValue(key, out var reference) || !ReferenceEquals(reference.Definition, definition) || !ReferenceEquals(reference.Model, definition.model)) throw new InvalidDataException("Prepared model reference changed for used key: " + key);
                // Guards the list size independently of the first pass's counter.
                if (models.Count >= MaximumCustomModels) throw new InvalidDataException("Custom model count exceeds the static-model limit.");
                // CaptureNode runs before the shape check below, so a bad component set throws
                // from there first.
                var root = CaptureNode(definition.model);
                var filter = definition.model.GetComponent<MeshFilter>();
                var renderer = definition.model.GetComponent<MeshRenderer>();
                if (filter == null || renderer == null || filter.sharedMesh == null || !definition.model.activeSelf || definition.model.transform.childCount != 0 || definition.model.GetComponents<Component>().Length != 3) throw new InvalidDataException("Static model prefab must be one active Transform/MeshFilter/MeshRenderer root: " + key);
                // Identities come from the reference catalog, not from object names, and they key
                // all dependency rows.
                var prefabIdentity = context.ReferenceCatalog.Resolve(definition.model);
                var meshIdentity = context.ReferenceCatalog.Resolve(filter.sharedMesh);
                // Mesh content is captured only the first time its identity is seen.
                if (!dependencies.TryGetValue(meshIdentity, out var meshDependency))
                {
                    var meshContent = CaptureMesh(filter.sharedMesh);
                    meshDependency = new StaticModelDependency(meshIdentity, "Mesh", new StaticModelDependencyPayload(null, meshContent, null, null, null));
                    dependencies[meshIdentity] = meshDependency;
                }
                _ = meshDependency.Payload.Mesh;
                // A null sharedMaterials array counts as no materials.
                var materials = renderer.sharedMaterials ?? Array.Empty<Material>();
                // Every slot, null ones included, is passed to Resolve in renderer order, and that
                // order is stored on both the prefab row and the model.
                var naturalMaterialOrder = materials.Select(material => context.ReferenceCatalog.Resolve(material)).ToArray();
                dependencies[prefabIdentity] = new StaticModelDependency(prefabIdentity, "Prefab", new StaticModelDependencyPayload(new StaticModelPrefabContent(root, meshIdentity, Array.AsReadOnly(naturalMaterialOrder)), null, null, null, null));
                foreach (var material in materials)
                {
                    // Null slots add no material, shader or texture rows.
                    if (material == null) continue;
                    var materialIdentity = context.ReferenceCatalog.Resolve(material);
                    var shaderIdentity = context.ReferenceCatalog.Resolve(material.shader);
                    // CaptureMaterialProperties reads values according to this schema. It may add
                    // texture rows to dependencies before the shader and material rows below are
                    // written.
                    var schema = CaptureShader(material.shader, shaderIdentity, context.Metadata);
                    var properties = CaptureMaterialProperties(material, material.shader, schema, context, dependencies);
                    dependencies[shaderIdentity] = new StaticModelDependency(shaderIdentity, "Shader", new StaticModelDependencyPayload(null, null, null, schema, null));
                    // Keywords are deduplicated and sorted ordinally, so the order of keywords on
                    // the material does not change the row.
                    dependencies[materialIdentity] = new StaticModelDependency(materialIdentity, "Material", new StaticModelDependencyPayload(null, null, new StaticModelMaterialContent(shaderIdentity, material.renderQueue, Array.AsReadOnly((material.shaderKeywords ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray()), Array.AsReadOnly(properties)), null, null));
                }
                // The recipe copies every flag and stores the transform values as raw float bits,
                // including fields the admission check had forced to fixed values.
                var recipe = new StaticModelRecipe(definition.renderType.ToString(), definition.prefabMaterial.ToString(), definition.createGameObject, definition.computeLighting, definition.gpuInstancing, definition.isDynamic, definition.generateCollider, definition.generateNavMesh, definition.overrideMainTexture, Bits(definition.offset), Bits(definition.rotation), Bits(definition.scale), definition.offsetRandom, Bits(definition.offsetRandomRange), definition.offsetRandomVegetation, definition.rotationRandomY, definition.castShadows, definition.receiveShadows);
                models.Add(new StaticModelDefinition(key, prefabIdentity, recipe, root, meshIdentity, Array.AsReadOnly(naturalMaterialOrder)));
                coverage.Add(new StaticModelCoverageRow(key, true, prefabIdentity));
            }
            // Native sources as path and SHA-256 pairs. Their recipe hash goes into the model
            // inputs, and the list itself goes into the render inputs.
            var sources = context.Metadata.NativeSources.Select(row => new StaticModelSourceFile(row.path, row.sha256)).ToArray();
            var recipeHash = StaticModelReplayContracts.ComputeNativeRecipeHash(sources);
            // Dependencies are sorted ordinally by identity, so dictionary order never reaches the
            // model.
            var model = new StaticModelModelInputs(pack, presetKey, bundle.Provenance.contentHash, bundle.Provenance.mappingHash, recipeHash, Array.AsReadOnly(coverage.ToArray()), Array.AsReadOnly(models.ToArray()), Array.AsReadOnly(dependencies.Values.OrderBy(row => row.AssetIdentity, StringComparer.Ordinal).ToArray()));
            // SHA-256 of the UTF-8 model JSON from the wire writer, in lowercase hex. The render
            // inputs carry this hash to tie the two outputs together.
            var modelHash = Sha256(Encoding.UTF8.GetBytes(IxdeZaStaticModelWireWriter.ModelJson(model)));
            // Every custom key either added a model or threw, so this leaves exactly the
            // non-custom keys, still in ordinal order.
            var terrainKeys = used.Where(key => models.All(model => model.Key != key)).ToArray();
            // Preflights the size of terrain and coverage metadata before the terrain JSON is
            // built.
            var terrainBounds = EstimateTerrainAndCoverage(context, used, terrainKeys, definitions);
            // The first estimate joins the 32 MiB stream total and the second joins the 64 MiB
            // retained total.
            if (checked(decodedStreamBytes + terrainBounds.Item1 > 32L * 1024 * 1024 || sourceRetainedUpperBound + terrainBounds.Item2 > 64L * 1024 * 1024)) throw new InvalidDataException("Terrain and coverage inputs exceed aggregate artifact or retained-input budgets before terrain capture.");
            // Terrain inputs are produced as JSON by IxdeZaFiniteTerrainRenderInputs and parsed
            // back here.
            var terrainRoot = JObject.Parse(IxdeZaFiniteTerrainRenderInputs.CaptureStaticModelPreparedJson(context.Content, context.Bindings, terrainKeys, context.ReferenceCatalog, pack, presetKey));
            foreach (JObject item in (JArray)terrainRoot["authoredDefinitions"])
            {
                // Overwrites each terrain row's usesDenseLeaves with the authored denseLeaves
                // flag. This is the same equality that ValidateNativeDenseLeaves demands of live
                // definitions.
                item["renderFields"]["usesDenseLeaves"] = definitions[(string)item["key"]].denseLeaves;
            }
            var terrain = ReadPreparedTerrain(terrainRoot);
            var render = new StaticModelRenderInputs(pack, presetKey, Array.AsReadOnly(used.ToArray()), Array.AsReadOnly(terrainKeys), terrain, modelHash, Array.AsReadOnly(sources));
            return new StaticModelExpectedInputs(model, render);
        }

        /// <summary>
        /// Converts the prepared terrain JSON into typed rows using direct casts, so a missing or
        /// wrongly shaped node surfaces as a runtime exception rather than InvalidDataException.
        /// </summary>
        private static StaticModelTerrainInputs ReadPreparedTerrain(JObject root)
        {
            var definitions = new List<StaticModelTerrainDefinition>();
            foreach (JObject item in (JArray)root["authoredDefinitions"])
            {
                var dependencies = (JObject)item["dependencies"];
                var textures = (JObject)dependencies["textures"];
                var references = new List<StaticModelTerrainTextureReference>();
                var frames = new List<StaticModelTerrainAnimationFrame>();
                // Texture slots are sorted ordinally by name. The animationFrames property becomes
                // frame rows, and every other property becomes a named texture reference.
                foreach (var property in textures.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    if (property.Name == "animationFrames")
                    {
                        foreach (JObject frame in (JArray)property.Value) frames.Add(new StaticModelTerrainAnimationFrame((string)frame["top"], (string)frame["side"], (string)frame["bottom"]));
                    }
                    else references.Add(new StaticModelTerrainTextureReference(property.Name, (string)property.Value));
                }
                var terrainDependencies = new StaticModelTerrainDependencies((string)dependencies["materialProfile"], (string)dependencies["secondaryMaterialProfile"], (string)dependencies["overrideMaterial"], Array.AsReadOnly(references.ToArray()), Array.AsReadOnly(frames.ToArray()));
                // Render fields are sorted ordinally by name.
                var fields = ((JObject)item["renderFields"]).Properties().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property =>
                {
                    // Kind is chosen by name first, then by JSON type. Names ending in Bits are
                    // Float32Bits, renderType and vegetationWindMode are Enum, JSON booleans are
                    // Boolean, and anything else is Integer. For example, usesDenseLeaves true
                    // becomes Boolean with text "true".
                    var kind = property.Name.EndsWith("Bits", StringComparison.Ordinal) ? "Float32Bits" : property.Name == "renderType" || property.Name == "vegetationWindMode" ? "Enum" : property.Value.Type == JTokenType.Boolean ? "Boolean" : "Integer";
                    // String values keep their raw text; other tokens use compact JSON, so a
                    // number 7 becomes "7".
                    var text = property.Value.Type == JTokenType.String ? property.Value.Value<string>() : property.Value.ToString(Formatting.None);
                    return new StaticModelTerrainField(property.Name, kind, text);
                });
                definitions.Add(new StaticModelTerrainDefinition((string)item["key"], (string)item["definitionAsset"], terrainDependencies, Array.AsReadOnly(fields.ToArray())));
            }
            return new StaticModelTerrainInputs((string)root["pack"], (string)root["presetKey"], (string)root["phase"], Array.AsReadOnly(definitions.ToArray()));
        }

        /// <summary>
        /// Upper-bound estimate of the metadata size for coverage rows and terrain definitions,
        /// returned as the pair (retained, projected).
        /// </summary>
        private static (long Retained, long Projected) EstimateTerrainAndCoverage(StaticModelAssetCaptureContext context, IEnumerable<string> usedKeys, IEnumerable<string> terrainKeys, IDictionary<string, VoxelPlay.VoxelDefinition> definitions)
        {
            long retained = 0, projected = 0;
            foreach (var key in usedKeys)
            {
                // Each used key costs 512 plus its escaped length. For example, a 10-character key
                // gives 574 retained and 1722 projected.
                var row = checked(512 + EscapedStringBudget(key));
                retained = checked(retained + row);
                projected = checked(projected + row * 3);
            }
            // Reflects the texture fields once: the public Texture2D fields of VoxelDefinition
            // whose names start with "texture", minus server thumbnails, in ordinal order.
            var textureFields = typeof(VoxelPlay.VoxelDefinition).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(field => field.FieldType == typeof(Texture2D) && field.Name.StartsWith("texture", StringComparison.Ordinal) && !IxdeZaFiniteTerrainRenderInputs.IsServerThumbnail(field)).OrderBy(field => field.Name, StringComparer.Ordinal).ToArray();
            foreach (var key in terrainKeys)
            {
                if (!definitions.TryGetValue(key, out var definition) || definition == null) throw new InvalidDataException("Terrain definition is missing during bounded metadata preflight: " + key);
                // A terrain row starts at 4096 plus the escaped key. It then adds identity budgets
                // for the definition, both profiles and the override material, 128 plus the field
                // name for each texture field, and 512 for each animation frame.
                long row = checked(4096 + EscapedStringBudget(key));
                AddIdentityBudget(ref row, context.ReferenceCatalog, definition);
                AddIdentityBudget(ref row, context.ReferenceCatalog, definition.materialProfile);
                AddIdentityBudget(ref row, context.ReferenceCatalog, definition.secondaryMaterialProfile);
                AddIdentityBudget(ref row, context.ReferenceCatalog, definition.overrideMaterialNonGeo);
                foreach (var field in textureFields)
                {
                    row = checked(row + 128 + EscapedStringBudget(field.Name));
                    AddIdentityBudget(ref row, context.ReferenceCatalog, field.GetValue(definition) as UnityEngine.Object);
                }
                // A null animation array counts as no frames.
                foreach (var frame in definition.animationTextures ?? Array.Empty<VoxelPlay.AnimationTextureSet>())
                {
                    row = checked(row + 512);
                    AddIdentityBudget(ref row, context.ReferenceCatalog, frame.textureTop);
                    AddIdentityBudget(ref row, context.ReferenceCatalog, frame.textureSide);
                    AddIdentityBudget(ref row, context.ReferenceCatalog, frame.textureBottom);
                }
                retained = checked(retained + row);
                // Terrain rows project at four times their retained size, while coverage rows
                // project at three times.
                projected = checked(projected + row * 4);
                // Checked after each terrain key, so a long list stops at the first key over
                // budget.
                if (retained > 32L * 1024 * 1024 || projected > 64L * 1024 * 1024) throw new InvalidDataException("Terrain and coverage metadata exceed aggregate budgets before terrain capture.");
            }
            return (retained, projected);
        }

        /// <summary>
        /// A null asset costs 8; any other asset costs 128 plus its escaped identity. Unity's
        /// overloaded null test also treats destroyed objects as null here.
        /// </summary>
        private static void AddIdentityBudget(ref long total, IxdeZaGenerationReferenceCatalog catalog, UnityEngine.Object asset)
        {
            if (asset == null) { total = checked(total + 8); return; }
            var identity = catalog.Resolve(asset);
            total = checked(total + 128 + EscapedStringBudget(identity));
        }

        /// <summary>
        /// Allows six characters per source character plus two, which covers the longest JSON
        /// escape and the surrounding quotes. For example, "abc" budgets 20 and null budgets 2.
        /// </summary>
        private static long EscapedStringBudget(string value) => checked((long)(value ?? string.Empty).Length * 6 + 2);

        /// <summary>
        /// Records each shader property in declaration order with a component count: 1 for Float,
        /// Range and Int, 0 for Texture, 4 for Color and Vector. An unsupported type maps to null
        /// and throws, as does a missing or blank source hash in the metadata.
        /// </summary>
        private static StaticModelShaderContent CaptureShader(Shader shader, string identity, IxdeZaStaticModelReferenceMetadata metadata)
        {
            if (shader == null) throw new InvalidDataException("Material has no shader.");
            var properties = new List<StaticModelShaderProperty>();
            for (var index = 0; index < shader.GetPropertyCount(); index++)
            {
                var name = shader.GetPropertyName(index);
                var type = PropertyType(shader.GetPropertyType(index));
                if (string.IsNullOrEmpty(name) || type == null) throw new InvalidDataException("Shader has an unnamed or unsupported property.");
                var components = type == "Float" || type == "Range" || type == "Int" ? 1 : type == "Texture" ? 0 : 4;
                properties.Add(new StaticModelShaderProperty(name, type, components));
            }
            var sourceHash = metadata.ResolveSourceHash(identity);
            if (string.IsNullOrWhiteSpace(sourceHash)) throw new InvalidDataException("Shader source hash is missing from pre-build metadata: " + identity);
            return new StaticModelShaderContent(shader.name, Array.AsReadOnly(properties.ToArray()), sourceHash);
        }

        /// <summary>
        /// Walks the shader schema in ordinal name order and reads each value from the material.
        /// Slots that do not apply stay as empty arrays, and the texture identity stays "null".
        /// </summary>
        private static StaticModelMaterialProperty[] CaptureMaterialProperties(Material material, Shader shader, StaticModelShaderContent schema, StaticModelAssetCaptureContext context, Dictionary<string, StaticModelDependency> dependencies)
        {
            var properties = new List<StaticModelMaterialProperty>();
            foreach (var row in schema.PropertySchema.OrderBy(row => row.Name, StringComparer.Ordinal))
            {
                var value = Array.Empty<string>();
                var intValue = Array.Empty<int>();
                var texture = "null";
                var scale = Array.Empty<string>();
                var offset = Array.Empty<string>();
                switch (row.Type)
                {
                    case "Float":
                    case "Range":
                        value = ReadScalarOrColorMaterialBits(material, row.Name, row.Type);
                        break;
                    case "Int":
                        // Int properties keep their integer value rather than float bits.
                        intValue = new[] { material.GetInt(row.Name) };
                        break;
                    case "Color":
                        value = ReadScalarOrColorMaterialBits(material, row.Name, row.Type);
                        break;
                    case "Vector":
                        var vector = material.GetVector(row.Name);
                        value = new[] { Bit(vector.x), Bit(vector.y), Bit(vector.z), Bit(vector.w) };
                        break;
                    case "Texture":
                        var source = material.GetTexture(row.Name);
                        // Scale and offset are recorded even when no texture is assigned.
                        scale = Bits(material.GetTextureScale(row.Name));
                        offset = Bits(material.GetTextureOffset(row.Name));
                        if (source != null)
                        {
                            texture = context.ReferenceCatalog.Resolve(source);
                            // Texture content is captured once per identity, even when several
                            // materials or properties share it.
                            if (!dependencies.ContainsKey(texture)) dependencies[texture] = new StaticModelDependency(texture, "Texture", new StaticModelDependencyPayload(null, null, null, null, CaptureTexture(source, texture, context.Metadata)));
                        }
                        break;
                }
                properties.Add(new StaticModelMaterialProperty(row.Name, row.Type, Array.AsReadOnly(value), Array.AsReadOnly(intValue), texture, Array.AsReadOnly(scale), Array.AsReadOnly(offset)));
            }
            return properties.ToArray();
        }

        /// <summary>
        /// Returns raw float bits: one string for Float or Range, four (r, g, b, a) for Color. Any
        /// other type throws.
        /// </summary>
        internal static string[] ReadScalarOrColorMaterialBits(Material material, string name, string type)
        {
            switch (type)
            {
                case "Float":
                case "Range":
                    return new[] { Bit(material.GetFloat(name)) };
                case "Color":
                    var color = material.GetColor(name);
                    return new[] { Bit(color.r), Bit(color.g), Bit(color.b), Bit(color.a) };
                default: throw new InvalidDataException("Scalar/color readback does not support this declared property type.");
            }
        }

        /// <summary>
        /// Needs exactly one importer row for the identity: SingleOrDefault throws on duplicates,
        /// and a missing or blank hash throws InvalidDataException. The slice count is depth for 3D
        /// and 2D-array textures, the cubemap count for cubemap arrays, otherwise 1. Both the slice
        /// count and the mip count are raised to at least 1.
        /// </summary>
        private static StaticModelTextureContent CaptureTexture(Texture texture, string identity, IxdeZaStaticModelReferenceMetadata metadata)
        {
            var importerHash = metadata.TextureImporters.SingleOrDefault(row => row.assetIdentity == identity)?.importerJsonSha256;
            if (string.IsNullOrWhiteSpace(importerHash)) throw new InvalidDataException("Texture importer metadata is missing for asset: " + identity);
            var sourceHash = metadata.ResolveSourceHash(identity) ?? throw new InvalidDataException("Texture source hash is missing from pre-build metadata: " + identity);
            var slices = texture is Texture3D volume ? volume.depth : texture is Texture2DArray array ? array.depth : texture is CubemapArray cubeArray ? cubeArray.cubemapCount : 1;
            return new StaticModelTextureContent(texture.dimension.ToString(), texture.width, texture.height, Math.Max(1, slices), Math.Max(1, texture.mipmapCount), texture.graphicsFormat.ToString(), UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat), texture.filterMode.ToString(), texture.wrapModeU.ToString(), texture.wrapModeV.ToString(), texture.wrapModeW.ToString(), texture.anisoLevel, Bit(texture.mipMapBias), sourceHash, importerHash);
        }

        /// <summary>
        /// Maps Unity shader property types to schema names. Any other value yields null, which
        /// CaptureShader rejects.
        /// </summary>
        private static string PropertyType(UnityEngine.Rendering.ShaderPropertyType type)
        {
            switch (type)
            {
                case UnityEngine.Rendering.ShaderPropertyType.Float: return "Float";
                case UnityEngine.Rendering.ShaderPropertyType.Range: return "Range";
                case UnityEngine.Rendering.ShaderPropertyType.Int: return "Int";
                case UnityEngine.Rendering.ShaderPropertyType.Color: return "Color";
                case UnityEngine.Rendering.ShaderPropertyType.Vector: return "Vector";
                case UnityEngine.Rendering.ShaderPropertyType.Texture: return "Texture";
                default: return null;
            }
        }

        /// <summary>
        /// Compares component type names as sorted sets, so component order does not matter; a null
        /// component entry becomes an empty name and fails. The node stores the expected names
        /// rather than the live ones, plus active state, layer, transform bits and renderer shadow
        /// settings, with Off and false as fallbacks.
        /// </summary>
        private static StaticModelNode CaptureNode(GameObject model)
        {
            var transform = model.transform;
            var renderer = model.GetComponent<MeshRenderer>();
            var components = model.GetComponents<Component>();
            var expected = new[] { "Transform", "MeshFilter", "MeshRenderer" };
            if (components.Length != expected.Length || !components.Select(component => component == null ? "" : component.GetType().Name).OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(expected.OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal)) throw new InvalidDataException("Static model prefab component census is unsupported.");
            return new StaticModelNode(model.activeSelf, model.layer, Bits(transform.localPosition), Bits(transform.localRotation), Bits(transform.localScale), Array.AsReadOnly(expected), renderer != null && renderer.enabled, renderer == null ? "Off" : renderer.shadowCastingMode.ToString(), renderer != null && renderer.receiveShadows);
        }

        /// <summary>
        /// Sizes a mesh from metadata alone: vertex count, index count summed over submeshes, and
        /// the vertex attribute layout, without reading vertex or index arrays.
        /// </summary>
        private static (int Vertices, long Indices, long ProjectedBytes, long RetainedUpperBound) PreflightMesh(Mesh mesh)
        {
            int vertexCount = mesh.vertexCount;
            if (vertexCount < 0 || vertexCount > MaximumMeshVertices) throw new InvalidDataException("Mesh vertex limit exceeded before stream allocation.");
            long indices = 0;
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                indices = checked(indices + mesh.GetIndexCount(submesh));
                if (indices > MaximumMeshIndices) throw new InvalidDataException("Mesh index limit exceeded before index allocation.");
            }
            var attributes = mesh.GetVertexAttributes();
            bool hasPosition = false;
            long vertexElementBytes = 0;
            foreach (var attribute in attributes)
            {
                var semantic = attribute.attribute;
                // Only position, normal, tangent, color and UV0 to UV7 are accepted.
                if (semantic != UnityEngine.Rendering.VertexAttribute.Position && semantic != UnityEngine.Rendering.VertexAttribute.Normal && semantic != UnityEngine.Rendering.VertexAttribute.Tangent && semantic != UnityEngine.Rendering.VertexAttribute.Color && (semantic < UnityEngine.Rendering.VertexAttribute.TexCoord0 || semantic > UnityEngine.Rendering.VertexAttribute.TexCoord7)) throw new InvalidDataException("Unsupported native mesh vertex attribute: " + semantic);
                if (semantic == UnityEngine.Rendering.VertexAttribute.Position) hasPosition = true;
                // Position and normal allow up to 3 components; every other attribute allows up to
                // 4.
                int maximumDimension = semantic == UnityEngine.Rendering.VertexAttribute.Position || semantic == UnityEngine.Rendering.VertexAttribute.Normal ? 3 : 4;
                var nativeFormat = attribute.format.ToString();
                // Streams must be 0 to 3 and formats must be in the list. Color must be exactly
                // UNorm8 with 4 components, matching what ByteStream requires.
                if (attribute.dimension < 1 || attribute.dimension > maximumDimension || attribute.stream < 0 || attribute.stream > 3 || !new[] { "Float32", "Float16", "UNorm8", "SNorm8", "UInt8", "SInt8", "UNorm16", "SNorm16", "UInt16", "SInt16" }.Contains(nativeFormat, StringComparer.Ordinal) || (semantic == UnityEngine.Rendering.VertexAttribute.Color && (attribute.format != UnityEngine.Rendering.VertexAttributeFormat.UNorm8 || attribute.dimension != 4))) throw new InvalidDataException("Unsupported native mesh attribute layout: " + semantic);
                // Capture widens every non-color attribute to float32, so each costs dimension
                // times 4 bytes per vertex; color stays at 4 bytes per vertex.
                vertexElementBytes = checked(vertexElementBytes + vertexCount * (semantic == UnityEngine.Rendering.VertexAttribute.Color ? 4L : checked(attribute.dimension * 4L)));
            }
            if (!hasPosition) throw new InvalidDataException("Mesh has no position attribute.");
            // Indices are written as 32-bit values whatever the mesh's index format.
            long indexBytes = checked(indices * 4);
            long projectedBytes = checked(vertexElementBytes + indexBytes);
            // The Base64 size of the projected bytes: the byte count rounded up to whole 3-byte
            // groups, times 4. For example, 100 bytes give 136.
            long mipBytes = checked((projectedBytes + 2) / 3 * 4);
            // The metadata reserve is 4096 plus 1024 per submesh plus 512 per attribute.
            long exactMetadataReserve = checked(4096 + (long)mesh.subMeshCount * 1024 + (long)attributes.Length * 512);
            long retained = checked(mipBytes + exactMetadataReserve);
            long booleanModelEstimate = checked(vertexCount * 16L * 8);
            // Worked example: 100 vertices with float3 position and normal and one 300-index
            // submesh give 3600 projected bytes, 4800 Base64 bytes, a 6144 reserve, 10944 for the
            // third element and 70976 for the upper bound.
            long retainedReserve = checked(projectedBytes * 6 + indexBytes * 2 + booleanModelEstimate + mipBytes * 2 + exactMetadataReserve * 4);
            // The third element carries the Base64-plus-reserve size that callers add to their
            // stream budget; the fourth carries the retained upper bound.
            return (vertexCount, indices, retained, retainedReserve);
        }

        /// <summary>
        /// Accepted custom recipes have no prefab material, have GameObject creation and lighting
        /// on, and have no instancing, dynamics, collider, navmesh, texture override, random offset
        /// or random Y rotation. Offset, rotation and scale must be exactly identity.
        /// </summary>
        private static bool IsAdmittedRecipe(VoxelPlay.VoxelDefinition definition)
        {
            return definition.prefabMaterial == VoxelPlay.CustomVoxelMaterial.None &&
                definition.createGameObject && definition.computeLighting &&
                !definition.gpuInstancing && !definition.isDynamic &&
                !definition.generateCollider && !definition.generateNavMesh &&
                !definition.overrideMainTexture && !definition.offsetRandom && !definition.rotationRandomY && IsZero(definition.offset) && IsZero(definition.rotation) && IsOne(definition.scale);
        }

        /// <summary>
        /// Exact float equality with no tolerance.
        /// </summary>
        private static bool IsZero(Vector3 value) { return value.x == 0 && value.y == 0 && value.z == 0; }
        private static bool IsOne(Vector3 value) { return value.x == 1 && value.y == 1 && value.z == 1; }
        private static bool IsIdentity(Quaternion value) { return value.x == 0 && value.y == 0 && value.z == 0 && value.w == 1; }

        private static readonly string[] Semantics = { "Position", "Normal", "Tangent", "Color", "UV0", "UV1", "UV2", "UV3", "UV4", "UV5", "UV6", "UV7" };

        /// <summary>
        /// Emits twelve streams in fixed order: Position, Normal, Tangent, Color, then UV0 to UV7.
        /// Normal, tangent and color are marked absent when their array length differs from the
        /// vertex count. Position is always written, so its native dimension must be 3. Each
        /// submesh adds its topology, base and first vertex, vertex count, bounds bits and its own
        /// index stream.
        /// </summary>
        private static StaticModelMeshContent CaptureMesh(Mesh mesh)
        {
            int vertexCount = mesh.vertexCount;
            var positions = mesh.vertices;
            var normals = mesh.normals;
            var tangents = mesh.tangents;
            var colors = mesh.colors32;
            var streams = new List<StaticModelStream>();
            streams.Add(FloatStream("Position", positions.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(), 3, vertexCount, mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position).ToString(), mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Position), mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position)));
            streams.Add(normals.Length == vertexCount ? FloatStream("Normal", normals.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(), 3, vertexCount, mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Normal).ToString(), mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Normal), mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Normal)) : Absent("Normal"));
            streams.Add(tangents.Length == vertexCount ? FloatStream("Tangent", tangents.SelectMany(v => new[] { v.x, v.y, v.z, v.w }).ToArray(), 4, vertexCount, mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Tangent).ToString(), mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Tangent), mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Tangent)) : Absent("Tangent"));
            streams.Add(colors.Length == vertexCount ? ByteStream(colors, mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Color).ToString(), mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Color), mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Color)) : Absent("Color"));
            for (var channel = 0; channel < 8; channel++) streams.Add(CaptureUvChannel(mesh, channel));
            var submeshes = new List<StaticModelSubmesh>();
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                long indexCount = mesh.GetIndexCount(submesh);
                if (indexCount > MaximumMeshIndices) throw new InvalidDataException("Mesh index limit exceeded before index allocation.");
                var indices = mesh.GetIndices(submesh, false);
                // The index array must match the count read just before, and its byte size must
                // fit in an int.
                if (indices.Length != indexCount || indices.Length * 4L > int.MaxValue) throw new InvalidDataException("Mesh index buffer changed or exceeds allocation bounds.");
                var bytes = new byte[checked(indices.Length * 4)];
                // Each index is widened to uint32 and copied as four bytes; the stream is labelled
                // uint32le.
                for (var index = 0; index < indices.Length; index++) Buffer.BlockCopy(BitConverter.GetBytes((uint)indices[index]), 0, bytes, index * 4, 4);
                var indexStream = MakeStream("Index", true, 1, indices.Length, "uint32le", bytes);
                var bounds = mesh.GetSubMesh(submesh).bounds;
                // Bounds are stored as center then extents, three float bit strings each.
                submeshes.Add(new StaticModelSubmesh(mesh.GetTopology(submesh).ToString(), mesh.GetSubMesh(submesh).baseVertex, mesh.GetSubMesh(submesh).firstVertex, mesh.GetSubMesh(submesh).vertexCount, Bits(bounds.center).Concat(Bits(bounds.extents)).ToArray(), indexStream));
            }
            var meshBounds = mesh.bounds;
            return new StaticModelMeshContent(vertexCount, mesh.indexFormat.ToString(), Bits(meshBounds.center).Concat(Bits(meshBounds.extents)).ToArray(), Array.AsReadOnly(streams.ToArray()), Array.AsReadOnly(submeshes.ToArray()));
        }

        /// <summary>
        /// Observation path. It runs the same preflight as capture, but holds this one mesh's
        /// preflight totals to the 32 MiB and 64 MiB budgets before the full capture.
        /// </summary>
        internal static StaticModelMeshContent CaptureMeshForObservation(Mesh mesh)
        {
            if (mesh == null) throw new InvalidDataException("Observed static-model mesh is missing.");
            var preflight = PreflightMesh(mesh);
            if (preflight.Vertices > MaximumMeshVertices || preflight.Indices > MaximumMeshIndices || preflight.ProjectedBytes > 32L * 1024 * 1024 || preflight.RetainedUpperBound > 64L * 1024 * 1024) throw new InvalidDataException("Observed static-model mesh exceeds M2 stream or allocation bounds.");
            return CaptureMesh(mesh);
        }

        /// <summary>
        /// Captures one UV channel as floats in its native dimension. A missing channel is recorded
        /// as absent, except on a zero-vertex mesh, where it throws. A present channel must pass
        /// the float layout check, return exactly vertexCount values and contain only finite
        /// numbers.
        /// </summary>
        internal static StaticModelStream CaptureUvChannel(Mesh mesh, int channel)
        {
            if (mesh == null || !mesh.isReadable) throw new InvalidDataException("UV capture requires a readable mesh.");
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            int vertexCount = mesh.vertexCount;
            if (vertexCount < 0 || vertexCount > MaximumMeshVertices) throw new InvalidDataException("UV vertex count exceeds bounds before capture allocation.");
            var semanticName = "UV" + channel.ToString(CultureInfo.InvariantCulture);
            var semantic = UnityEngine.Rendering.VertexAttribute.TexCoord0 + channel;
            if (!mesh.HasVertexAttribute(semantic))
            {
                if (vertexCount == 0) throw new InvalidDataException("Empty mesh has no admitted UV layout: " + semanticName);
                return Absent(semanticName);
            }
            int dimension = mesh.GetVertexAttributeDimension(semantic);
            string nativeFormat = mesh.GetVertexAttributeFormat(semantic).ToString();
            int nativeDimension = mesh.GetVertexAttributeDimension(semantic);
            int nativeStream = mesh.GetVertexAttributeStream(semantic);
            ValidateFloatLayout(semanticName, dimension, nativeFormat, nativeDimension, nativeStream);
            var values = new List<Vector4>(vertexCount);
            // GetUVs into Vector4 fills all four components; only the first dimension components
            // of each vertex are kept below.
            mesh.GetUVs(channel, values);
            if (values.Count != vertexCount || mesh.vertexCount != vertexCount) throw new InvalidDataException("Present UV data is incomplete or changed during capture: " + semanticName);
            var floats = new float[checked(vertexCount * dimension)];
            for (int vertex = 0; vertex < vertexCount; vertex++)
            {
                for (int component = 0; component < dimension; component++)
                {
                    float value = values[vertex][component];
                    if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("UV components must be finite: " + semanticName);
                    // Values are interleaved by vertex: with dimension 2 and three vertices the
                    // layout is u0 v0 u1 v1 u2 v2.
                    floats[vertex * dimension + component] = value;
                }
            }
            return FloatStream(semanticName, floats, dimension, vertexCount, nativeFormat, nativeDimension, nativeStream);
        }

        /// <summary>
        /// Accepts 1 to 4 components, a native dimension equal to the requested one, streams 0 to 3
        /// and the listed native formats.
        /// </summary>
        private static void ValidateFloatLayout(string semantic, int dim, string nativeFormat, int nativeDimension, int nativeStream)
        {
            if (dim < 1 || dim > 4 || nativeDimension != dim || nativeStream < 0 || nativeStream > 3 || !new[] { "Float32", "Float16", "UNorm8", "SNorm8", "UInt8", "SInt8", "UNorm16", "SNorm16", "UInt16", "SInt16" }.Contains(nativeFormat, StringComparer.Ordinal)) throw new InvalidDataException("Unsupported native vertex stream layout: " + semantic);
        }

        /// <summary>
        /// Validates the native layout, then stores the managed floats as 4-byte values. The
        /// encoding names the stored form and the native layout, e.g. float32le/Float32/3/0 for a
        /// float3 position on stream 0; tangents use float32x4le instead.
        /// </summary>
        private static StaticModelStream FloatStream(string semantic, float[] values, int dim, int count, string nativeFormat, int nativeDimension, int nativeStream)
        {
            ValidateFloatLayout(semantic, dim, nativeFormat, nativeDimension, nativeStream);
            var bytes = new byte[values.Length * 4];
            for (var index = 0; index < values.Length; index++) Buffer.BlockCopy(BitConverter.GetBytes(values[index]), 0, bytes, index * 4, 4);
            var encoding = (semantic == "Tangent" ? "float32x4le" : "float32le") + "/" + nativeFormat + "/" + nativeDimension.ToString(CultureInfo.InvariantCulture) + "/" + nativeStream.ToString(CultureInfo.InvariantCulture);
            return MakeStream(semantic, true, dim, count, encoding, bytes);
        }

        /// <summary>
        /// Vertex colors keep their 8-bit channels as r, g, b, a bytes per vertex, and the native
        /// layout must already be UNorm8 with 4 components.
        /// </summary>
        private static StaticModelStream ByteStream(Color32[] colors, string nativeFormat, int nativeDimension, int nativeStream)
        {
            if (nativeFormat != "UNorm8" || nativeDimension != 4) throw new InvalidDataException("Vertex colors must use native RGBA8 UNorm layout.");
            var bytes = new byte[colors.Length * 4];
            for (int index = 0; index < colors.Length; index++)
            {
                bytes[index * 4] = colors[index].r;
                bytes[index * 4 + 1] = colors[index].g;
                bytes[index * 4 + 2] = colors[index].b;
                bytes[index * 4 + 3] = colors[index].a;
            }
            return MakeStream("Color", true, 4, colors.Length, "rgba8/" + nativeFormat + "/4/" + nativeStream.ToString(CultureInfo.InvariantCulture), bytes);
        }

        /// <summary>
        /// Absent streams have dimension and count 0, the encoding "absent" and no bytes, so they
        /// still hash to a fixed value for each semantic.
        /// </summary>
        private static StaticModelStream Absent(string semantic) { return MakeStream(semantic, false, 0, 0, "absent", Array.Empty<byte>()); }
        /// <summary>
        /// The hash covers a NUL-separated descriptor of semantic, dimension, count and encoding
        /// followed by the bytes, so equal bytes under a different layout hash differently. The
        /// bytes themselves are kept as Base64.
        /// </summary>
        private static StaticModelStream MakeStream(string semantic, bool present, int dimension, int count, string encoding, byte[] bytes)
        {
            var descriptor = Encoding.UTF8.GetBytes(semantic + "\0" + dimension.ToString(CultureInfo.InvariantCulture) + "\0" + count.ToString(CultureInfo.InvariantCulture) + "\0" + encoding + "\0");
            var hashInput = descriptor.Concat(bytes).ToArray();
            using (var sha = SHA256.Create()) return new StaticModelStream(semantic, present, dimension, count, encoding, string.Concat(sha.ComputeHash(hashInput).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))), Convert.ToBase64String(bytes));
        }

        private static string[] Bits(Vector3 v) { return new[] { Bit(v.x), Bit(v.y), Bit(v.z) }; }
        private static string[] Bits(Vector2 v) { return new[] { Bit(v.x), Bit(v.y) }; }
        private static string[] Bits(Quaternion q) { return new[] { Bit(q.x), Bit(q.y), Bit(q.z), Bit(q.w) }; }
        private static string[] Bits(Vector4 v) { return new[] { Bit(v.x), Bit(v.y), Bit(v.z), Bit(v.w) }; }
        /// <summary>
        /// Raw IEEE-754 bit pattern as eight lowercase hex digits. For example, 1.0f gives 3f800000
        /// and -0.0f gives 80000000, so two values that compare equal can still be recorded
        /// differently.
        /// </summary>
        private static string Bit(float value) { return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0).ToString("x8", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Lowercase hex SHA-256, used here for the model hash.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }
    }
}
