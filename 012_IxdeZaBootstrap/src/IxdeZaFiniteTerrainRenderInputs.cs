/*
 * Builds a compact JSON record of everything a finite terrain block mesher reads, so that two
 * captures can be compared by exact text. There are two phases. The "prepared" phase records only
 * the authored voxel definitions: their assets resolved through the reference catalog, their
 * texture fields and their render fields. The "post-init" phase also checks the live environment
 * and adds the effective native definitions and the fallback sentinels at slots 0 and 3. It
 * further adds the environment flags, the single meshing thread's cached tables and the current
 * water definition. Keys are sorted ordinally and floats are written as hex bit patterns, so the
 * output does not depend on caller order or culture. Any unsupported or inconsistent input throws
 * instead of being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaFiniteTerrainRenderInputs
    {
        /// <summary>
        /// Used both to enumerate texture fields and to scan for delegate fields on voxel
        /// definitions.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// Public entry point. With postInit false, env is never touched. With postInit true, env
        /// must pass ValidateEnvironment or the call throws.
        /// </summary>
        public static string CaptureJson(
            VoxelPlayEnvironment env,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            string[] usedKeys,
            IxdeZaGenerationReferenceCatalog? catalog,
            string pack,
            string presetKey,
            bool postInit
        ) =>
            CaptureJsonCore(
                env,
                content,
                bindings,
                usedKeys,
                catalog,
                pack,
                presetKey,
                postInit,
                staticServerProfile: false
            );

        /// <summary>
        /// Passes no environment and forces the prepared phase, so the environment-dependent half
        /// of CaptureJsonCore is never reached. It also turns on the profile that blanks the server
        /// thumbnail fields.
        /// </summary>
        internal static string CaptureStaticModelPreparedJson(
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            string[] usedKeys,
            IxdeZaGenerationReferenceCatalog? catalog,
            string pack,
            string presetKey
        ) =>
            CaptureJsonCore(
                env: null,
                content,
                bindings,
                usedKeys,
                catalog,
                pack,
                presetKey,
                postInit: false,
                staticServerProfile: true
            );

        /// <summary>
        /// Matches only the three thumbnail texture fields that are also marked non-serialized. A
        /// field with one of these names that is serialized does not match, so its real asset is
        /// still recorded.
        /// </summary>
        internal static bool IsServerThumbnail(FieldInfo field) =>
            field.IsNotSerialized
            && (
                field.Name == "textureThumbnailTop"
                || field.Name == "textureThumbnailSide"
                || field.Name == "textureThumbnailBottom"
            );

        /// <summary>
        /// Shared body for both entry points. The authored section is always built first; the
        /// method returns early for the prepared phase and otherwise appends the effective,
        /// sentinel, environment and meshing-thread sections.
        /// </summary>
        private static string CaptureJsonCore(
            VoxelPlayEnvironment? env,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            string[] usedKeys,
            IxdeZaGenerationReferenceCatalog? catalog,
            string pack,
            string presetKey,
            bool postInit,
            bool staticServerProfile
        )
        {
            // Every input except env is required here; env is checked later, and only when
            // postInit is set.
            if (
                content is null
                || bindings is null
                || usedKeys is null
                || catalog == null
                || string.IsNullOrWhiteSpace(pack)
                || string.IsNullOrWhiteSpace(presetKey)
            )
            {
                throw new InvalidOperationException(
                    "Finite terrain input capture requires frozen content, bindings, used keys, catalog, pack and preset.");
            }
            // Runs before any asset is resolved through the catalog in CaptureAuthoredDefinition.
            catalog.Validate();
            // On success every used key has exactly one binding, so the bindingByKey[key] lookups
            // below cannot miss.
            var bindingByKey = ResolveBindings(content, bindings, usedKeys);

            var authored = new JArray();
            // Ordinal sorting fixes the array order whatever order the caller passed. For example,
            // keys "b", "a" and "B" are written as "B", "a", "b", because uppercase letters sort
            // before lowercase.
            foreach (var key in usedKeys.OrderBy(value => value, StringComparer.Ordinal))
            {
                authored.Add(
                    CaptureAuthoredDefinition(key, bindingByKey[key].Definition, catalog, staticServerProfile));
            }
            var root = new JObject
            {
                ["schemaVersion"] = 1,
                ["profile"] = "FiniteTerrainMesherInputsV1",
                ["pack"] = pack,
                ["presetKey"] = presetKey,
                ["phase"] = postInit ? "post-init" : "prepared",
                ["authoredDefinitions"] = authored,
            };
            // The prepared phase ends here, which is why a null env is acceptable on this path.
            if (!postInit)
            {
                return root.ToString(Newtonsoft.Json.Formatting.None);
            }

            // Throws on a null env or world, which is what makes the env! and env.world!
            // dereferences below hold.
            ValidateEnvironment(env);
            var effective = new JArray();
            // Native index to content key. It rejects two keys sharing one slot, and later turns
            // secondary-shadow and water references back into stable keys.
            var mappedIndices = new Dictionary<ushort, string>();
            var mapped = new List<KeyValuePair<string, VoxelDefinition>>();
            foreach (var key in usedKeys.OrderBy(value => value, StringComparer.Ordinal))
            {
                var boundDefinition = bindingByKey[key].Definition;
                var index = boundDefinition.index;
                // Checks both the declared count and the physical array length, since
                // ValidateEnvironment only ensures the count does not exceed the length.
                if (
                    env!.voxelDefinitions is null
                    || index >= env.voxelDefinitionsCount
                    || index >= env.voxelDefinitions.Length
                    || env.voxelDefinitions[index] == null)
                {
                    throw new InvalidDataException("Used voxel key has no effective native definition: " + key);
                }
                if (mappedIndices.ContainsKey(index))
                {
                    throw new InvalidDataException("Two used content keys share one native voxel index.");
                }
                // Reference identity is required: a different object that happens to sit at the
                // same index would describe a definition the binding does not own.
                if (!ReferenceEquals(env.voxelDefinitions[index], boundDefinition))
                {
                    throw new InvalidDataException(
                        "Binding index does not identify the exact effective definition object for key: " + key);
                }
                mappedIndices.Add(index, key);
                mapped.Add(new KeyValuePair<string, VoxelDefinition>(key, env.voxelDefinitions[index]));
            }
            // Effective rows are built in a second pass, after mappedIndices is complete. This
            // lets a secondary shadow definition that points at a key later in sort order still
            // resolve to that key.
            foreach (var item in mapped)
            {
                effective.Add(CaptureEffectiveDefinition(item.Key, item.Value, env, mappedIndices));
            }
            var sentinels = new JArray();
            // The two sentinel rows use the labels the code assigns to native slots 0 and 3. They
            // are captured with an empty index map, so their own references can resolve only to
            // these native recipes.
            AddSentinel(sentinels, env, 0, "empty-hole");
            AddSentinel(sentinels, env, 3, "default-voxel");

            root["effectiveDefinitions"] = effective;
            root["nativeSentinels"] = sentinels;
            // Given the earlier checks, serverMode is always true, multiThreadGeneration is always
            // false and terrain3DSmoothEnabled is always false in this block. They are still
            // recorded so the output is self-describing.
            root["environment"] = new JObject
            {
                ["serverMode"] = env.serverMode,
                ["multiThreadGeneration"] = env.multiThreadGeneration,
                ["enableSmoothLighting"] = env.enableSmoothLighting,
                ["smoothLightingAOStrengthBits"] = FloatBits(env.smoothLightingAOStrength),
                ["enableTinting"] = env.enableTinting,
                ["enableColliders"] = env.enableColliders,
                ["enableNavMesh"] = env.enableNavMesh,
                ["enableCurvature"] = env.enableCurvature,
                ["enableChunkOcclusionCulling"] = env.enableChunkOcclusionCulling,
                ["terrain3DSmoothEnabled"] =
                    env.world!.terrainGenerator is Terrain3DGenerator smooth && smooth.enableSmoothTerrain,
            };
            root["meshingThreadState"] = CaptureMeshingThreadState(env);
            // A null water definition is written as JSON null. A non-null one must be a used key
            // or one of the two sentinels, or the capture fails.
            root["currentWaterVoxelDefinition"] = ResolveOptionalRuntimeDefinition(
                env.currentWaterVoxelDefinition,
                env,
                mappedIndices,
                "currentWaterVoxelDefinition"
            );
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Checks the used keys against frozen content, then picks the single binding for each.
        /// Bindings for voxel keys that are not in the used list are ignored, and bindings whose
        /// declaration is not a voxel are skipped.
        /// </summary>
        private static Dictionary<string, VoxelPlay4Binding> ResolveBindings(
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            string[] usedKeys
        )
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var keyText in usedKeys)
            {
                // A key is accepted only if it parses and its parsed Value equals the input text
                // exactly, so any text that parsing would normalize is rejected. A repeated key
                // fails on used.Add.
                if (
                    string.IsNullOrWhiteSpace(keyText)
                    || !ContentKey.TryParse(keyText, out var key)
                    || key.Value != keyText
                    || !used.Add(keyText))
                {
                    throw new InvalidDataException("Used voxel keys must be unique canonical content keys.");
                }
                ContentHandle handle;
                try
                {
                    // A missing key surfaces as KeyNotFoundException and is rethrown as
                    // InvalidDataException, keeping the inner exception.
                    handle = content.Resolve(key);
                }
                catch (KeyNotFoundException exception)
                {
                    throw new InvalidDataException(
                        "Used voxel key is absent from frozen content: " + keyText,
                        exception
                    );
                }
                // A key that exists but declares another content kind is rejected here rather than
                // being silently left without a binding.
                if (content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                {
                    throw new InvalidDataException("Used content key is not a voxel: " + keyText);
                }
            }

            var result = new Dictionary<string, VoxelPlay4Binding>(StringComparer.Ordinal);
            foreach (var binding in bindings)
            {
                // A binding must carry a valid handle that frozen content can find, even if its
                // key ends up unused.
                if (!binding.Content.IsValid)
                {
                    throw new InvalidDataException("Voxel binding has an invalid content handle.");
                }
                ContentDeclaration declaration;
                try
                {
                    declaration = content.GetDeclaration(binding.Content);
                }
                catch (ArgumentOutOfRangeException exception)
                {
                    throw new InvalidDataException("Voxel binding handle is absent from frozen content.", exception);
                }
                if (declaration.Kind != ContentKind.Voxel)
                {
                    continue;
                }
                var keyText = declaration.Key.Value;
                // TryAdd returns false only when the key already has a binding, so a second
                // binding for a used key throws. A binding for an unused key is neither added nor
                // checked for duplicates.
                if (used.Contains(keyText) && !result.TryAdd(keyText, binding))
                {
                    throw new InvalidDataException("Used voxel key has duplicate bindings: " + keyText);
                }
            }
            // Final pass: each used key that received no binding in the loop above throws here.
            foreach (var keyText in used)
            {
                if (!result.ContainsKey(keyText))
                {
                    throw new InvalidDataException("Used voxel key has no binding: " + keyText);
                }
            }
            return result;
        }

        /// <summary>
        /// Authored view of one definition: its asset and its dependency assets as catalog strings,
        /// all matching texture fields, animation frames and render-affecting settings. The null
        /// check comes before ValidateSupportedDefinition so that a missing definition reports the
        /// "Authored" message.
        /// </summary>
        private static JObject CaptureAuthoredDefinition(
            string key,
            VoxelDefinition definition,
            IxdeZaGenerationReferenceCatalog catalog,
            bool staticServerProfile
        )
        {
            if (definition == null)
            {
                throw new InvalidDataException("Authored voxel definition is missing: " + key);
            }
            ValidateSupportedDefinition(definition, key);
            var dependencies = new JObject
            {
                ["materialProfile"] = StableAsset(catalog, definition.materialProfile),
                ["secondaryMaterialProfile"] = StableAsset(catalog, definition.secondaryMaterialProfile),
                ["overrideMaterial"] = StableAsset(catalog, definition.overrideMaterialNonGeo),
            };
            var textures = new JObject();
            // Reflection picks every public instance Texture2D field whose name starts with
            // "texture" and sorts the fields by name. New fields of that shape are included
            // automatically, in a stable order.
            foreach (var field in typeof(VoxelDefinition)
                .GetFields(PublicInstance)
                .Where(f => f.FieldType == typeof(Texture2D) && f.Name.StartsWith("texture", StringComparison.Ordinal))
                .OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                // In the static server profile the three thumbnail fields are always written as
                // "null", whatever they hold. This is the same token StableAsset writes for a
                // missing asset.
                textures[field.Name] = staticServerProfile && IsServerThumbnail(field)
                    ? (JToken)"null"
                    : StableAsset(catalog, field.GetValue(definition) as UnityEngine.Object);
            }
            // A null animationTextures array is treated as empty and produces an empty
            // animationFrames array.
            var frames = definition.animationTextures ?? Array.Empty<AnimationTextureSet>();
            var animationFrames = new JArray();
            for (var index = 0; index < frames.Length; index++)
            {
                animationFrames.Add(new JObject
                {
                    ["top"] = StableAsset(catalog, frames[index].textureTop),
                    ["side"] = StableAsset(catalog, frames[index].textureSide),
                    ["bottom"] = StableAsset(catalog, frames[index].textureBottom),
                });
            }
            textures["animationFrames"] = animationFrames;
            dependencies["textures"] = textures;

            // Enums are written by name and floats go through FloatBits, so the comparison uses
            // exact bits. FloatBits also throws if any of these floats is NaN or infinite.
            var renderFields = new JObject
            {
                ["renderType"] = definition.renderType.ToString(),
                ["opaque"] = definition.opaque,
                ["occludesTop"] = definition.occludesTop,
                ["occludesBottom"] = definition.occludesBottom,
                ["occludesLeft"] = definition.occludesLeft,
                ["occludesRight"] = definition.occludesRight,
                ["occludesForward"] = definition.occludesForward,
                ["occludesBack"] = definition.occludesBack,
                ["alphaBits"] = FloatBits(definition.alpha),
                ["colorVariationBits"] = FloatBits(definition.colorVariation),
                ["animationSpeed"] = definition.animationSpeed,
                ["horizontalSpreadLimit"] = definition.horizontalSpreadLimit,
                ["showFoam"] = definition.showFoam,
                ["windAnimation"] = definition.windAnimation,
                ["vegetationWindMode"] = definition.vegetationWindMode.ToString(),
                ["vegetationMinHeightBits"] = FloatBits(definition.vegetationMinHeight),
                ["vegetationMaxHeightBits"] = FloatBits(definition.vegetationMaxHeight),
                ["vegetationMinWidthBits"] = FloatBits(definition.vegetationMinWidth),
                ["vegetationMaxWidthBits"] = FloatBits(definition.vegetationMaxWidth),
                ["vegetationMinGrow"] = definition.vegetationMinGrow,
                ["vegetationMaxGrow"] = definition.vegetationMaxGrow,
                ["offsetRandomVegetation"] = definition.offsetRandomVegetation,
                ["rotationAffectsGeometryOnly"] = definition.rotationAffectsGeometryOnly,
                ["isUpsideDown"] = definition.isUpsideDown,
                ["supportsBevel"] = definition.supportsBevel,
                ["overrideMaterial"] = definition.overrideMaterial,
                ["texturesByMaterial"] = definition.texturesByMaterial,
                ["overrideMaterialGreedyMeshing"] = definition.overrideMaterialGreedyMeshing,
                ["texturesCustomPacking"] = definition.texturesCustomPacking,
                ["texturesPackingSize"] = definition.texturesPackingSize,
                ["texturesPackingScaleBits"] = FloatBits(definition.texturesPackingScale),
                ["texturesPackingNormalMap"] = definition.texturesPackingNormalMap,
                ["texturesPackingReliefMap"] = definition.texturesPackingReliefMap,
                ["texturesPackingPBRMap"] = definition.texturesPackingPBRMap,
                ["worldSpaceUVs"] = definition.worldSpaceUVs,
                ["disableAntiTiling"] = definition.disableAntiTiling,
                ["generateCollider"] = definition.generateCollider,
                ["generateColliders"] = definition.generateColliders,
                ["generateNavMesh"] = definition.generateNavMesh,
                ["navigatable"] = definition.navigatable,
                ["usesDenseLeaves"] = definition.usesDenseLeaves,
            };
            return new JObject
            {
                ["key"] = key,
                ["definitionAsset"] = StableAsset(catalog, definition),
                ["dependencies"] = dependencies,
                ["renderFields"] = renderFields,
            };
        }

        /// <summary>
        /// Because asset is typed as UnityEngine.Object, == uses Unity's overloaded equality, so a
        /// destroyed object also yields the literal string "null". Any other asset is replaced by
        /// the catalog's stable reference text.
        /// </summary>
        private static string StableAsset(
            IxdeZaGenerationReferenceCatalog catalog,
            UnityEngine.Object? asset
        ) => asset == null ? "null" : catalog.Resolve(asset);

        /// <summary>
        /// Post-init capture needs the environment disabled, in server mode, with single-threaded
        /// generation and without smooth terrain. The definition table must also be at least as
        /// long as its declared count.
        /// </summary>
        private static void ValidateEnvironment(VoxelPlayEnvironment env)
        {
            if (env == null || env.world == null)
            {
                throw new InvalidOperationException(
                    "Post-Init capture requires a live environment and world.");
            }
            if (env.multiThreadGeneration || !env.serverMode || env.enabled)
            {
                throw new InvalidOperationException(
                    "Post-Init capture requires disabled synchronous server mode.");
            }
            if (env.world.terrainGenerator is Terrain3DGenerator smooth && smooth.enableSmoothTerrain)
            {
                throw new InvalidOperationException(
                    "Smooth terrain mesher inputs are unsupported by FiniteTerrainPublicationV1.");
            }
            if (env.voxelDefinitions is null || env.voxelDefinitionsCount > env.voxelDefinitions.Length)
            {
                throw new InvalidDataException("Native voxel definition table is incomplete.");
            }
        }

        /// <summary>
        /// Reads the private meshingThreads field by reflection. It requires exactly one thread
        /// whose runtime type is exactly MeshingThreadTriangle; a subtype is rejected.
        /// </summary>
        private static JObject CaptureMeshingThreadState(VoxelPlayEnvironment env)
        {
            var field = typeof(VoxelPlayEnvironment).GetField("meshingThreads", BindingFlags.Instance | BindingFlags.NonPublic);
            // If the field is missing or its declared type differs, the capture throws instead of
            // reading a field it does not understand.
            if (field is null || field.FieldType != typeof(MeshingThread[]))
            {
                throw new InvalidDataException("Pinned VP4 meshingThreads field shape is unavailable.");
            }
            if (
                field.GetValue(env) is not MeshingThread[] threads
                || threads.Length != 1
                || threads[0] is null
                || threads[0].GetType() != typeof(MeshingThreadTriangle))
            {
                throw new InvalidDataException("Finite sync capture requires exactly one native triangle meshing thread.");
            }
            var thread = threads[0];
            // Each flag must equal its environment setting or ReadCachedBool throws. The recorded
            // values therefore always match the environment; allowAO is compared against
            // enableSmoothLighting.
            var cachedFlags = new JObject
            {
                ["allowAO"] = ReadCachedBool(thread, "allowAO", env.enableSmoothLighting),
                ["enableTinting"] = ReadCachedBool(thread, "enableTinting", env.enableTinting),
                ["enableColliders"] = ReadCachedBool(thread, "enableColliders", env.enableColliders),
                ["enableNavMesh"] = ReadCachedBool(thread, "enableNavMesh", env.enableNavMesh),
            };
            // Both tables must hold exactly eight entries. The float entries are written as bit
            // strings and the integer entries as plain numbers.
            var vertexLightFactor = ReadCachedFloatArray(thread, "vertexLightFactor", 8);
            var cornerKill = ReadCachedIntArray(thread, "cornerKill", 8);
            var factorBits = new JArray();
            for (var index = 0; index < vertexLightFactor.Length; index++)
            {
                factorBits.Add(FloatBits(vertexLightFactor[index]));
            }
            var corners = new JArray();
            for (var index = 0; index < cornerKill.Length; index++)
            {
                corners.Add(cornerKill[index]);
            }
            return new JObject
            {
                ["threadType"] = typeof(MeshingThreadTriangle).FullName,
                ["threadCount"] = threads.Length,
                ["cachedFlags"] = cachedFlags,
                ["smoothLightingAOStrengthBits"] =
                    FloatBits(env.smoothLightingAOStrength),
                ["vertexLightFactorBits"] = factorBits,
                ["cornerKill"] = corners,
            };
        }

        /// <summary>
        /// Looks the field up on the MeshingThread base type with non-public instance binding. The
        /// value is returned only when it matches the environment setting, so a stale cached flag
        /// fails the capture.
        /// </summary>
        private static bool ReadCachedBool(MeshingThread thread, string fieldName, bool expected)
        {
            var field = typeof(MeshingThread).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field is null || field.FieldType != typeof(bool))
            {
                throw new InvalidDataException(
                    "Pinned VP4 meshing-thread flag is unavailable: " + fieldName);
            }
            var value = (bool)field.GetValue(thread)!;
            if (value != expected)
            {
                throw new InvalidDataException(
                    "Meshing-thread cached flag differs from environment setting: " + fieldName);
            }
            return value;
        }

        /// <summary>
        /// Rejects a missing field, a field of another type, a null array or an array whose length
        /// differs from expectedLength.
        /// </summary>
        private static float[] ReadCachedFloatArray(
            MeshingThread thread,
            string fieldName,
            int expectedLength
        )
        {
            var field = typeof(MeshingThread).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field is null || field.FieldType != typeof(float[]))
            {
                throw new InvalidDataException(
                    "Pinned VP4 meshing-thread float table is unavailable: " + fieldName);
            }
            if (field.GetValue(thread) is not float[] value || value.Length != expectedLength)
            {
                throw new InvalidDataException(
                    "Pinned VP4 meshing-thread float table has unexpected bounds: " + fieldName);
            }
            return value;
        }

        /// <summary>
        /// Same checks as ReadCachedFloatArray, applied to an int[] field.
        /// </summary>
        private static int[] ReadCachedIntArray(
            MeshingThread thread,
            string fieldName,
            int expectedLength
        )
        {
            var field = typeof(MeshingThread).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field is null || field.FieldType != typeof(int[]))
            {
                throw new InvalidDataException(
                    "Pinned VP4 meshing-thread integer table is unavailable: " + fieldName);
            }
            if (field.GetValue(thread) is not int[] value || value.Length != expectedLength)
            {
                throw new InvalidDataException(
                    "Pinned VP4 meshing-thread integer table has unexpected bounds: " + fieldName);
            }
            return value;
        }

        /// <summary>
        /// Effective view of a definition after initialization. It records the runtime slot,
        /// material buffer index, per-face texture indices and per-rotation side indices. These
        /// values come from the live environment rather than the authored asset.
        /// </summary>
        private static JObject CaptureEffectiveDefinition(
            string key,
            VoxelDefinition definition,
            VoxelPlayEnvironment env,
            IDictionary<ushort, string> indexToKey
        )
        {
            ValidateSupportedDefinition(definition, key);
            var textureSideIndices = new JArray();
            // A null textureSideIndices array is written as an empty array rather than as JSON
            // null.
            if (definition.textureSideIndices is not null)
            {
                foreach (var rotation in definition.textureSideIndices)
                {
                    textureSideIndices.Add(new JObject
                    {
                        ["forward"] = rotation.forward,
                        ["right"] = rotation.right,
                        ["back"] = rotation.back,
                        ["left"] = rotation.left,
                    });
                }
            }
            return new JObject
            {
                ["key"] = key,
                ["runtimeTypeIndex"] = definition.index,
                ["renderType"] = definition.renderType.ToString(),
                ["opaque"] = definition.opaque,
                ["materialBufferIndex"] = definition.materialBufferIndex,
                ["textureIndices"] = new JObject
                {
                    ["side"] = definition.textureIndexSide,
                    ["top"] = definition.textureIndexTop,
                    ["bottom"] = definition.textureIndexBottom,
                    ["left"] = definition.textureIndexLeft,
                    ["forward"] = definition.textureIndexForward,
                    ["right"] = definition.textureIndexRight,
                },
                ["textureSideIndices"] = textureSideIndices,
                ["usesGreedyMesherLitAO"] = definition.usesGreedyMesherLitAO,
                ["meshNoVertexPacking"] = definition.meshNoVertexPacking,
                ["secondaryShadowDefinition"] = ResolveOptionalRuntimeDefinition(
                    definition.secondaryShadowVD,
                    env,
                    indexToKey,
                    key + ".secondaryShadowVD"
                ),
            };
        }

        /// <summary>
        /// Shared gate for authored, effective, sentinel and referenced definitions.
        /// </summary>
        private static void ValidateSupportedDefinition(VoxelDefinition? definition, string key)
        {
            if (definition == null)
            {
                throw new InvalidDataException("Effective mesher definition is null: " + key);
            }
            // The runtime type must be VoxelDefinition itself, so any subclass is rejected, even
            // one that adds no fields.
            if (definition.GetType() != typeof(VoxelDefinition))
            {
                throw new InvalidDataException(
                    "Unrecognized VoxelDefinition subtype is unsupported: " + key);
            }
            // Enum.IsDefined catches renderType values cast from integers outside the declared
            // members. Custom is then excluded on its own.
            if (!Enum.IsDefined(typeof(RenderType), definition.renderType)
                || definition.renderType == RenderType.Custom)
            {
                throw new InvalidDataException(
                    "Unsupported native render type for finite block mesher: " + key);
            }
            if (
                definition.model != null
                || definition.prefab != null
                || definition.createGameObject
                || definition.isDynamic
            )
            {
                throw new InvalidDataException(
                    "Model, prefab, object-creation and dynamic voxel recipes are unsupported: " + key);
            }
            // Every public instance field whose type is a delegate must be null. A single assigned
            // callback rejects the whole definition.
            foreach (var field in definition.GetType().GetFields(PublicInstance)
                .Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType)))
            {
                if (field.GetValue(definition) is not null)
                {
                    throw new InvalidDataException(
                        "Delegate-backed voxel recipe is unsupported: " + key + "." + field.Name);
                }
            }
        }

        /// <summary>
        /// Captures a native fallback slot as an effective row. The recipe label serves as the
        /// row's key, and the row also records the recipe and the slot number.
        /// </summary>
        private static void AddSentinel(
            JArray rows,
            VoxelPlayEnvironment env,
            int index,
            string recipe
        )
        {
            // The index < 0 check guards the table lookup, since the slot arrives here as an int
            // while definition indices are ushort.
            if (
                index < 0
                || env.voxelDefinitions is null
                || index >= env.voxelDefinitionsCount
                || index >= env.voxelDefinitions.Length
                || env.voxelDefinitions[index] == null)
            {
                throw new InvalidDataException("Native fallback voxel definition is unavailable: " + recipe);
            }
            var definition = env.voxelDefinitions[index];
            ValidateSupportedDefinition(definition, recipe);
            var row = CaptureEffectiveDefinition(
                recipe,
                definition,
                env,
                new Dictionary<ushort, string>()
            );
            row["recipe"] = recipe;
            row["nativeSlot"] = index;
            rows.Add(row);
        }

        /// <summary>
        /// Turns an optional runtime definition reference into JSON: null, a content-key object or
        /// a native-recipe object. The definition must be the exact object stored at its own index
        /// in the table.
        /// </summary>
        private static JToken ResolveOptionalRuntimeDefinition(
            VoxelDefinition? definition,
            VoxelPlayEnvironment env,
            IDictionary<ushort, string> indexToKey,
            string label
        )
        {
            if (definition == null)
            {
                return JValue.CreateNull();
            }
            ValidateSupportedDefinition(definition, label);
            if (
                env.voxelDefinitions is null
                || definition.index >= env.voxelDefinitionsCount
                || definition.index >= env.voxelDefinitions.Length
                || !ReferenceEquals(env.voxelDefinitions[definition.index], definition))
            {
                throw new InvalidDataException(
                    label + " does not reference its exact object in the native definition table.");
            }
            // A used key wins over a sentinel recipe. If slot 3 were bound to a used key, the
            // reference would be reported as that key, not as "default-voxel".
            if (indexToKey.TryGetValue(definition.index, out var key))
            {
                return new JObject
                {
                    ["kind"] = "content-key",
                    ["key"] = key,
                };
            }
            if (definition.index == 0)
            {
                return new JObject
                {
                    ["kind"] = "native-recipe",
                    ["recipe"] = "empty-hole",
                };
            }
            if (definition.index == 3)
            {
                return new JObject
                {
                    ["kind"] = "native-recipe",
                    ["recipe"] = "default-voxel",
                };
            }
            // Any other slot is neither a used key nor a sentinel, so the reference cannot be
            // given a stable name.
            throw new InvalidDataException(
                label + " is not mapped to a used stable voxel key or recognized native sentinel.");
        }

        /// <summary>
        /// Returns the eight-digit lowercase hex of the float's IEEE 754 bit pattern, so equal
        /// strings mean identical floats. For example, 1.0f gives "3f800000" and -1.0f gives
        /// "bf800000", because x8 formats a negative Int32 as its two's-complement bits.
        /// </summary>
        private static string FloatBits(float value)
        {
            // NaN and infinities are rejected before formatting, so only finite settings are ever
            // recorded.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                throw new InvalidDataException("Finite terrain mesher setting is not finite.");
            }
            return BitConverter.ToInt32(BitConverter.GetBytes(value), 0)
                .ToString("x8", CultureInfo.InvariantCulture);
        }
    }
}
