/*
 * Converts static-model inputs, render inputs and a single target observation into canonical JSON
 * strings. Each public writer rejects a null argument and then runs a preflight. The preflight
 * walks the same property names and nesting with a WireSizeCounter, tallying compact JSON bytes,
 * string characters and tokens without building anything. Only when that passes does the writer
 * build a JObject tree through the Object, Array, String, Number and Boolean helpers and pass it
 * to StaticModelReplayContracts.CanonicalJson. Each Count* method mirrors a builder of the same
 * shape, so the two must change together. Every failure is a StaticModelReplayContractException
 * carrying a dotted field path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaStaticModelWireWriter
    {
        /// <summary>
        /// Root paths for errors raised by the model and render writers. The preflight counter
        /// reports under these roots, adding .artifactBudget or .retainedBudget when a size limit
        /// trips.
        /// </summary>
        private const string ModelPath = "$modelWire";
        private const string RenderPath = "$renderWire";

        /// <summary>
        /// Builds the model wire in three stages: null check, size and shape preflight, then tree
        /// construction and canonicalisation. The preflight visits the same fields first, so a null
        /// string or list inside the model is reported under $modelWire by the counter and never
        /// reaches the builder's generic $wire check.
        /// </summary>
        public static string ModelJson(StaticModelModelInputs model)
        {
            if (model == null) throw new StaticModelReplayContractException(ModelPath, "model inputs are required");
            // Must run before the tree is built. It throws on the 32 MiB artifact, 64 MiB
            // retained-estimate and token budgets, and on null members, before any JToken is
            // allocated.
            PreflightModel(model);
            // Property names and nesting here must match PreflightModel exactly. A field added to
            // only one side leaves it unmeasured by the size estimate or unchecked for null before
            // building.
            return StaticModelReplayContracts.CanonicalJson(Object(
                "schemaVersion", Number(model.SchemaVersion),
                "profile", String(model.Profile),
                "packKey", String(model.PackKey),
                "presetKey", String(model.PresetKey),
                "contentHash", String(model.ContentHash),
                "mappingHash", String(model.MappingHash),
                "nativeRecipeHash", String(model.NativeRecipeHash),
                "coverage", Array(model.Coverage, Coverage),
                "models", Array(model.Models, Definition),
                "dependencies", Array(model.Dependencies, Dependency)));
        }

        /// <summary>
        /// Same three stages as ModelJson, applied to the render wire. Its terrainInputs block is
        /// measured by CountTerrainInputs and built by TerrainInputs.
        /// </summary>
        public static string RenderJson(StaticModelRenderInputs render)
        {
            if (render == null) throw new StaticModelReplayContractException(RenderPath, "render inputs are required");
            // Also parses every terrain render field value, so an unparsable Boolean or Integer
            // fails here rather than during tree construction.
            PreflightRender(render);
            // The string lists usedKeys and nonCustomKeys are written in their given order. Each
            // element must be non-null, and duplicates are kept.
            return StaticModelReplayContracts.CanonicalJson(Object(
                "schemaVersion", Number(render.SchemaVersion),
                "profile", String(render.Profile),
                "packKey", String(render.PackKey),
                "presetKey", String(render.PresetKey),
                "usedKeys", Array(render.UsedKeys, String),
                "nonCustomKeys", Array(render.NonCustomKeys, String),
                "terrainInputs", TerrainInputs(render.TerrainInputs),
                "modelInputsSha256", String(render.ModelInputsSha256),
                "nativeSources", Array(render.NativeSources, SourceFile)));
        }

        /// <summary>
        /// Serialises one observed model instance, with its chunk/voxel target, transform strings,
        /// light samples, mesh, materials and components, using the same preflight-then-build
        /// pattern under the root $targetObservation.
        /// </summary>
        public static string WriteTargetObservation(StaticModelTargetObservation observation)
        {
            if (observation == null) throw new StaticModelReplayContractException("$targetObservation", "observation is required");
            PreflightTargetObservation(observation);
            // Target is non-null at this point, because PreflightTargetObservation throws at
            // $targetObservation.target otherwise.
            var target = observation.Target;
            return StaticModelReplayContracts.CanonicalJson(Object(
                "target", Object("chunkX", Number(target.ChunkX), "chunkY", Number(target.ChunkY), "chunkZ", Number(target.ChunkZ), "voxelIndex", Number(target.VoxelIndex), "stableKey", String(target.StableKey), "partIndex", Number(target.PartIndex)),
                "position", Array(observation.PositionBits, String),
                "rotation", Array(observation.RotationBits, String),
                "scale", Array(observation.ScaleBits, String),
                "nativeBakeRotationBits", Array(observation.NativeBakeRotationBits, String),
                "gatherCenter", Array(observation.GatherCenter, String),
                "samples", Array(observation.Samples, Sample),
                "mesh", Mesh(observation.Mesh),
                "materialIdentities", Array(observation.MaterialIdentities, String),
                "componentTypes", Array(observation.ComponentTypes, String),
                "active", Boolean(observation.Active)));
        }

        /// <summary>
        /// Counts the observation with the exact property order and nesting that
        /// WriteTargetObservation emits, then checks the totals in Validate.
        /// </summary>
        private static void PreflightTargetObservation(StaticModelTargetObservation observation)
        {
            var counter = new WireSizeCounter("$targetObservation");
            counter.Object(() =>
            {
                counter.Property("target", () =>
                {
                    var target = observation.Target;
                    // The target is checked explicitly instead of through Require so that a null
                    // target gets its own message at $targetObservation.target.
                    if (target == null) throw new StaticModelReplayContractException("$targetObservation.target", "target is required");
                    counter.Object(() =>
                    {
                        counter.Property("chunkX", () => counter.Number(target.ChunkX));
                        counter.Property("chunkY", () => counter.Number(target.ChunkY));
                        counter.Property("chunkZ", () => counter.Number(target.ChunkZ));
                        counter.Property("voxelIndex", () => counter.Number(target.VoxelIndex));
                        counter.Property("stableKey", () => counter.String(target.StableKey));
                        counter.Property("partIndex", () => counter.Number(target.PartIndex));
                    });
                });
                counter.Property("position", () => counter.Array(observation.PositionBits, counter.String));
                counter.Property("rotation", () => counter.Array(observation.RotationBits, counter.String));
                counter.Property("scale", () => counter.Array(observation.ScaleBits, counter.String));
                counter.Property("nativeBakeRotationBits", () => counter.Array(observation.NativeBakeRotationBits, counter.String));
                counter.Property("gatherCenter", () => counter.Array(observation.GatherCenter, counter.String));
                // Each sample must be non-null. Its six properties are counted in the same order
                // Sample writes them.
                counter.Property("samples", () => counter.Array(observation.Samples, item =>
                {
                    Require(item, "$targetObservation.samples");
                    counter.Object(() =>
                    {
                        counter.Property("x", () => counter.Number(item.X));
                        counter.Property("y", () => counter.Number(item.Y));
                        counter.Property("z", () => counter.Number(item.Z));
                        counter.Property("light", () => counter.Number(item.Light));
                        counter.Property("torch", () => counter.Number(item.Torch));
                        // Each tint element is counted as a JSON number by its decimal digits. For
                        // example, a value of 255 adds 3 bytes and one token.
                        counter.Property("tint", () => counter.Array(item.Tint, byteValue => counter.Number(byteValue)));
                    });
                }));
                // Reuses the dependency mesh counter, so a null mesh here is reported at
                // $modelWire.dependencies.content even though it belongs to the observation.
                counter.Property("mesh", () => CountMesh(counter, observation.Mesh));
                counter.Property("materialIdentities", () => counter.Array(observation.MaterialIdentities, counter.String));
                counter.Property("componentTypes", () => counter.Array(observation.ComponentTypes, counter.String));
                counter.Property("active", () => counter.Boolean(observation.Active));
            });
            // Runs after the whole walk because the retained estimate mixes bytes, characters and
            // tokens. Those can pass every per-string check yet still exceed the total.
            counter.Validate();
        }

        /// <summary>
        /// Builds one light sample object. Null samples throw at $targetObservation.samples, and a
        /// null tint list throws in Array.
        /// </summary>
        private static JObject Sample(StaticModelCellSample value)
        {
            Require(value, "$targetObservation.samples");
            return Object("x", Number(value.X), "y", Number(value.Y), "z", Number(value.Z), "light", Number(value.Light), "torch", Number(value.Torch), "tint", Array(value.Tint, item => Number(item)));
        }

        /// <summary>
        /// Walks the model wire in the same order as ModelJson. Each list element passes Require
        /// with its own path before its fields are counted.
        /// </summary>
        private static void PreflightModel(StaticModelModelInputs model)
        {
            var counter = new WireSizeCounter(ModelPath);
            counter.Object(() =>
            {
                counter.Property("schemaVersion", () => counter.Number(model.SchemaVersion));
                counter.Property("profile", () => counter.String(model.Profile));
                counter.Property("packKey", () => counter.String(model.PackKey));
                counter.Property("presetKey", () => counter.String(model.PresetKey));
                counter.Property("contentHash", () => counter.String(model.ContentHash));
                counter.Property("mappingHash", () => counter.String(model.MappingHash));
                counter.Property("nativeRecipeHash", () => counter.String(model.NativeRecipeHash));
                // Coverage rows carry key, hasModel and modelIdentity. ModelIdentity must be a
                // non-null string even when hasModel is false, because String rejects null.
                counter.Property("coverage", () => counter.Array(model.Coverage, item =>
                {
                    Require(item, "$modelWire.coverage");
                    counter.Object(() =>
                    {
                        counter.Property("key", () => counter.String(item.Key));
                        counter.Property("hasModel", () => counter.Boolean(item.HasModel));
                        counter.Property("modelIdentity", () => counter.String(item.ModelIdentity));
                    });
                }));
                // Each model definition nests a recipe and a node object, counted by CountRecipe
                // and CountNode, between its identity strings and material list.
                counter.Property("models", () => counter.Array(model.Models, item =>
                {
                    Require(item, "$modelWire.models");
                    counter.Object(() =>
                    {
                        counter.Property("key", () => counter.String(item.Key));
                        counter.Property("modelIdentity", () => counter.String(item.ModelIdentity));
                        counter.Property("recipe", () => CountRecipe(counter, item.Recipe));
                        counter.Property("node", () => CountNode(counter, item.Node));
                        counter.Property("meshIdentity", () => counter.String(item.MeshIdentity));
                        counter.Property("materialIdentities", () => counter.Array(item.MaterialIdentities, counter.String));
                    });
                }));
                // Dependencies are counted per element by CountDependency, whose content shape
                // depends on the dependency kind.
                counter.Property("dependencies", () => counter.Array(model.Dependencies, item => CountDependency(counter, item)));
            });
            counter.Validate();
        }

        /// <summary>
        /// Walks the render wire in the same order as RenderJson, including the nested terrain
        /// inputs and the list of native source path/hash pairs.
        /// </summary>
        private static void PreflightRender(StaticModelRenderInputs render)
        {
            var counter = new WireSizeCounter(RenderPath);
            counter.Object(() =>
            {
                counter.Property("schemaVersion", () => counter.Number(render.SchemaVersion));
                counter.Property("profile", () => counter.String(render.Profile));
                counter.Property("packKey", () => counter.String(render.PackKey));
                counter.Property("presetKey", () => counter.String(render.PresetKey));
                counter.Property("usedKeys", () => counter.Array(render.UsedKeys, counter.String));
                counter.Property("nonCustomKeys", () => counter.Array(render.NonCustomKeys, counter.String));
                counter.Property("terrainInputs", () => CountTerrainInputs(counter, render.TerrainInputs));
                counter.Property("modelInputsSha256", () => counter.String(render.ModelInputsSha256));
                counter.Property("nativeSources", () => counter.Array(render.NativeSources, item =>
                {
                    Require(item, "$renderWire.nativeSources");
                    counter.Object(() =>
                    {
                        counter.Property("path", () => counter.String(item.Path));
                        counter.Property("sha256", () => counter.String(item.Sha256));
                    });
                }));
            });
            counter.Validate();
        }

        /// <summary>
        /// Counts the recipe object: two strings, a run of booleans, and offset, rotation, scale
        /// and random-range string arrays, in the order Recipe emits them. A null recipe throws at
        /// $modelWire.models.recipe.
        /// </summary>
        private static void CountRecipe(WireSizeCounter counter, StaticModelRecipe value) { Require(value, "$modelWire.models.recipe"); counter.Object(() => {
            counter.Property("renderType", () => counter.String(value.RenderType));
            counter.Property("prefabMaterial", () => counter.String(value.PrefabMaterial));
            counter.Property("createGameObject", () => counter.Boolean(value.CreateGameObject));
            counter.Property("computeLighting", () => counter.Boolean(value.ComputeLighting));
            counter.Property("gpuInstancing", () => counter.Boolean(value.GpuInstancing));
            counter.Property("isDynamic", () => counter.Boolean(value.IsDynamic));
            counter.Property("generateCollider", () => counter.Boolean(value.GenerateCollider));
            counter.Property("generateNavMesh", () => counter.Boolean(value.GenerateNavMesh));
            counter.Property("overrideMainTexture", () => counter.Boolean(value.OverrideMainTexture));
            counter.Property("offset", () => counter.Array(value.Offset, counter.String));
            counter.Property("rotation", () => counter.Array(value.Rotation, counter.String));
            counter.Property("scale", () => counter.Array(value.Scale, counter.String));
            counter.Property("offsetRandom", () => counter.Boolean(value.OffsetRandom));
            counter.Property("offsetRandomRange", () => counter.Array(value.OffsetRandomRange, counter.String));
            counter.Property("offsetRandomVegetation", () => counter.Boolean(value.OffsetRandomVegetation));
            counter.Property("rotationRandomY", () => counter.Boolean(value.RotationRandomY));
            counter.Property("castShadows", () => counter.Boolean(value.CastShadows));
            counter.Property("receiveShadows", () => counter.Boolean(value.ReceiveShadows));
        }); }
        /// <summary>
        /// Counts the node object, shared by model definitions and prefab content. A null node
        /// throws at $modelWire.models.node, whichever of the two contains it.
        /// </summary>
        private static void CountNode(WireSizeCounter counter, StaticModelNode value) { Require(value, "$modelWire.models.node"); counter.Object(() => {
            counter.Property("activeSelf", () => counter.Boolean(value.ActiveSelf));
            counter.Property("layer", () => counter.Number(value.Layer));
            counter.Property("localPosition", () => counter.Array(value.LocalPosition, counter.String));
            counter.Property("localRotation", () => counter.Array(value.LocalRotation, counter.String));
            counter.Property("localScale", () => counter.Array(value.LocalScale, counter.String));
            counter.Property("componentTypes", () => counter.Array(value.ComponentTypes, counter.String));
            counter.Property("rendererEnabled", () => counter.Boolean(value.RendererEnabled));
            counter.Property("shadowCastingMode", () => counter.String(value.ShadowCastingMode));
            counter.Property("receiveShadows", () => counter.Boolean(value.ReceiveShadows));
        }); }

        /// <summary>
        /// Counts the dependency envelope. Kind is counted as a string before content, so a null
        /// Kind throws there and the kind switch never sees null.
        /// </summary>
        private static void CountDependency(WireSizeCounter counter, StaticModelDependency value)
        {
            Require(value, "$modelWire.dependencies");
            counter.Object(() =>
            {
                counter.Property("assetIdentity", () => counter.String(value.AssetIdentity));
                counter.Property("kind", () => counter.String(value.Kind));
                counter.Property("content", () => CountDependencyContent(counter, value));
            });
        }

        /// <summary>
        /// Counts only the payload member that Kind selects and ignores the others. Matching is
        /// exact: Kind "Mesh" counts payload.Mesh, while "mesh" throws as unsupported.
        /// </summary>
        private static void CountDependencyContent(WireSizeCounter counter, StaticModelDependency value)
        {
            var payload = value.Payload;
            Require(payload, "$modelWire.dependencies.content");
            switch (value.Kind)
            {
                case "Prefab": CountPrefab(counter, payload.Prefab); break;
                case "Mesh": CountMesh(counter, payload.Mesh); break;
                case "Material": CountMaterial(counter, payload.Material); break;
                case "Shader": CountShader(counter, payload.Shader); break;
                case "Texture": CountTexture(counter, payload.Texture); break;
                default: throw new StaticModelReplayContractException("$modelWire.dependencies.kind", "unsupported dependency kind");
            }
        }

        /// <summary>
        /// Counts prefab content, which is a node plus a mesh identity and material identities.
        /// </summary>
        private static void CountPrefab(WireSizeCounter counter, StaticModelPrefabContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            counter.Object(() =>
            {
                counter.Property("node", () => CountNode(counter, value.Node));
                counter.Property("meshIdentity", () => counter.String(value.MeshIdentity));
                counter.Property("materialIdentities", () => counter.Array(value.MaterialIdentities, counter.String));
            });
        }

        /// <summary>
        /// Counts mesh content: vertex count, index format, bounds strings, vertex streams and
        /// submeshes. It is also used for the target observation's mesh.
        /// </summary>
        private static void CountMesh(WireSizeCounter counter, StaticModelMeshContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            counter.Object(() =>
            {
                counter.Property("vertexCount", () => counter.Number(value.VertexCount));
                counter.Property("indexFormat", () => counter.String(value.IndexFormat));
                counter.Property("bounds", () => counter.Array(value.Bounds, counter.String));
                // Vertex streams and submesh index streams share CountStream, so both report null
                // entries at the streams path.
                counter.Property("streams", () => counter.Array(value.Streams, item => CountStream(counter, item)));
                counter.Property("submeshes", () => counter.Array(value.Submeshes, item =>
                {
                    Require(item, "$modelWire.dependencies.content.submeshes");
                    counter.Object(() =>
                    {
                        counter.Property("topology", () => counter.String(item.Topology));
                        counter.Property("baseVertex", () => counter.Number(item.BaseVertex));
                        counter.Property("firstVertex", () => counter.Number(item.FirstVertex));
                        counter.Property("vertexCount", () => counter.Number(item.VertexCount));
                        counter.Property("bounds", () => counter.Array(item.Bounds, counter.String));
                        // Each submesh carries a full stream object for its indices, counted the
                        // same way as a vertex stream.
                        counter.Property("indices", () => CountStream(counter, item.Indices));
                    });
                }));
            });
        }

        /// <summary>
        /// Counts one stream. DataBase64 is counted as an ordinary string, so a large encoded
        /// payload trips the 32 MiB artifact check inside AddString.
        /// </summary>
        private static void CountStream(WireSizeCounter counter, StaticModelStream value)
        {
            Require(value, "$modelWire.dependencies.content.streams");
            counter.Object(() =>
            {
                counter.Property("semantic", () => counter.String(value.Semantic));
                counter.Property("present", () => counter.Boolean(value.Present));
                counter.Property("dimension", () => counter.Number(value.Dimension));
                counter.Property("count", () => counter.Number(value.Count));
                counter.Property("encoding", () => counter.String(value.Encoding));
                counter.Property("sha256", () => counter.String(value.Sha256));
                counter.Property("dataBase64", () => counter.String(value.DataBase64));
            });
        }

        /// <summary>
        /// Counts material content. For each property, the value array's element type depends on
        /// the property's Type.
        /// </summary>
        private static void CountMaterial(WireSizeCounter counter, StaticModelMaterialContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            counter.Object(() =>
            {
                counter.Property("shaderIdentity", () => counter.String(value.ShaderIdentity));
                counter.Property("renderQueue", () => counter.Number(value.RenderQueue));
                counter.Property("keywords", () => counter.Array(value.Keywords, counter.String));
                counter.Property("properties", () => counter.Array(value.Properties, item =>
                {
                    Require(item, "$modelWire.dependencies.content.properties");
                    counter.Object(() =>
                    {
                        counter.Property("name", () => counter.String(item.Name));
                        counter.Property("type", () => counter.String(item.Type));
                        counter.Property("value", () =>
                        {
                            // Only the exact string "Int" selects IntegerValues, counted as
                            // numbers. Any other Type counts FloatBits as strings, matching
                            // MaterialProperty. A null Type has already thrown at the preceding
                            // property.
                            if (item.Type == "Int") counter.Array(item.IntegerValues, counter.Number);
                            else counter.Array(item.FloatBits, counter.String);
                        });
                        counter.Property("textureIdentity", () => counter.String(item.TextureIdentity));
                        counter.Property("textureScale", () => counter.Array(item.TextureScale, counter.String));
                        counter.Property("textureOffset", () => counter.Array(item.TextureOffset, counter.String));
                    });
                }));
            });
        }

        /// <summary>
        /// Counts shader content: its name, a schema list of name/type/dimension entries, and a
        /// source dependency hash.
        /// </summary>
        private static void CountShader(WireSizeCounter counter, StaticModelShaderContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            counter.Object(() =>
            {
                counter.Property("name", () => counter.String(value.Name));
                counter.Property("propertySchema", () => counter.Array(value.PropertySchema, item =>
                {
                    Require(item, "$modelWire.dependencies.content.propertySchema");
                    counter.Object(() =>
                    {
                        counter.Property("name", () => counter.String(item.Name));
                        counter.Property("type", () => counter.String(item.Type));
                        counter.Property("dimension", () => counter.Number(item.Dimension));
                    });
                }));
                counter.Property("sourceDependencyHash", () => counter.String(value.SourceDependencyHash));
            });
        }

        /// <summary>
        /// Counts texture content. Width, height, depth, mip count and aniso level are numbers;
        /// mipMapBias and the wrap and filter modes are strings.
        /// </summary>
        private static void CountTexture(WireSizeCounter counter, StaticModelTextureContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            counter.Object(() =>
            {
                counter.Property("dimension", () => counter.String(value.Dimension));
                counter.Property("width", () => counter.Number(value.Width));
                counter.Property("height", () => counter.Number(value.Height));
                counter.Property("depth", () => counter.Number(value.Depth));
                counter.Property("mipCount", () => counter.Number(value.MipCount));
                counter.Property("format", () => counter.String(value.Format));
                counter.Property("isDataSRGB", () => counter.Boolean(value.IsDataSrgb));
                counter.Property("filterMode", () => counter.String(value.FilterMode));
                counter.Property("wrapU", () => counter.String(value.WrapU));
                counter.Property("wrapV", () => counter.String(value.WrapV));
                counter.Property("wrapW", () => counter.String(value.WrapW));
                counter.Property("anisoLevel", () => counter.Number(value.AnisoLevel));
                counter.Property("mipMapBias", () => counter.String(value.MipMapBias));
                counter.Property("sourceDependencyHash", () => counter.String(value.SourceDependencyHash));
                counter.Property("importerJsonSha256", () => counter.String(value.ImporterJsonSha256));
            });
        }

        /// <summary>
        /// Counts terrain inputs, whose render field names come from the data itself rather than
        /// from fixed names.
        /// </summary>
        private static void CountTerrainInputs(WireSizeCounter counter, StaticModelTerrainInputs value)
        {
            Require(value, "$renderWire.terrainInputs");
            counter.Object(() =>
            {
                // Counted as the constant 1, because TerrainInputs always writes schemaVersion 1
                // whatever the render inputs' own version is.
                counter.Property("schemaVersion", () => counter.Number(1));
                counter.Property("profile", () => counter.String(value.Profile));
                counter.Property("pack", () => counter.String(value.Pack));
                counter.Property("presetKey", () => counter.String(value.PresetKey));
                counter.Property("phase", () => counter.String(value.Phase));
                counter.Property("authoredDefinitions", () => counter.Array(value.AuthoredDefinitions, item =>
                {
                    Require(item, "$renderWire.terrainInputs.authoredDefinitions");
                    counter.Object(() =>
                    {
                        counter.Property("key", () => counter.String(item.Key));
                        counter.Property("definitionAsset", () => counter.String(item.DefinitionAsset));
                        counter.Property("dependencies", () => CountTerrainDependencies(counter, item.Dependencies));
                        // Counts one property per render field under its own name. Duplicate names
                        // are counted twice here; TerrainRenderFields rejects them when the tree
                        // is built.
                        counter.Property("renderFields", () => counter.Object(() =>
                        {
                            foreach (var field in item.RenderFields)
                            {
                                Require(field, "$renderWire.terrainInputs.renderFields");
                                counter.Property(field.Name, () => CountTerrainField(counter, field));
                            }
                        }));
                    });
                }));
            });
        }

        /// <summary>
        /// Counts terrain dependencies. The textures object holds a fixed animationFrames array
        /// followed by one string property per texture field.
        /// </summary>
        private static void CountTerrainDependencies(WireSizeCounter counter, StaticModelTerrainDependencies value)
        {
            Require(value, "$renderWire.terrainInputs.dependencies");
            counter.Object(() =>
            {
                counter.Property("materialProfile", () => counter.String(value.MaterialProfile));
                counter.Property("secondaryMaterialProfile", () => counter.String(value.SecondaryMaterialProfile));
                counter.Property("overrideMaterial", () => counter.String(value.OverrideMaterial));
                counter.Property("textures", () => counter.Object(() =>
                {
                    // AnimationFrames is counted first because TerrainDependencies adds it to the
                    // textures object before any data-named field.
                    counter.Property("animationFrames", () => counter.Array(value.AnimationFrames, frame =>
                    {
                        Require(frame, "$renderWire.terrainInputs.dependencies.textures.animationFrames");
                        counter.Object(() =>
                        {
                            counter.Property("top", () => counter.String(frame.Top));
                            counter.Property("side", () => counter.String(frame.Side));
                            counter.Property("bottom", () => counter.String(frame.Bottom));
                        });
                    }));
                    foreach (var texture in value.Textures)
                    {
                        Require(texture, "$renderWire.terrainInputs.dependencies.textures");
                        counter.Property(texture.Field, () => counter.String(texture.AssetIdentity));
                    }
                }));
            });
        }

        /// <summary>
        /// Counts a render field value as the JSON type its ValueKind selects, using the same
        /// parsing rules as TerrainRenderFields, so invalid values fail during preflight.
        /// </summary>
        private static void CountTerrainField(WireSizeCounter counter, StaticModelTerrainField field)
        {
            switch (field.ValueKind)
            {
                case "Float32Bits":
                // Float32Bits and Enum values stay strings, copied as given.
                case "Enum": counter.String(field.Value); break;
                case "Boolean":
                    // bool.TryParse ignores case and surrounding whitespace, so "True" and " false
                    // " are accepted and counted as 4 and 5 bytes.
                    if (!bool.TryParse(field.Value, out var boolean))
                        throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "invalid Boolean value");
                    counter.Boolean(boolean);
                    break;
                case "Integer":
                    // Integer parsing uses the invariant culture and allows a leading sign and
                    // surrounding whitespace. For example, "-7" becomes the number -7 and adds 2
                    // bytes.
                    if (!int.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                        throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "invalid integer value");
                    counter.Number(integer);
                    break;
                default: throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "unsupported render field value kind");
            }
        }

        /// <summary>
        /// Builds one model definition, nesting the Recipe and Node objects.
        /// </summary>
        private static JObject Definition(StaticModelDefinition value)
        {
            Require(value, "$modelWire.models");
            return Object(
                "key", String(value.Key),
                "modelIdentity", String(value.ModelIdentity),
                "recipe", Recipe(value.Recipe),
                "node", Node(value.Node),
                "meshIdentity", String(value.MeshIdentity),
                "materialIdentities", Array(value.MaterialIdentities, String));
        }

        /// <summary>
        /// Builds one coverage row object.
        /// </summary>
        private static JObject Coverage(StaticModelCoverageRow value)
        {
            Require(value, "$modelWire.coverage");
            return Object("key", String(value.Key), "hasModel", Boolean(value.HasModel), "modelIdentity", String(value.ModelIdentity));
        }

        /// <summary>
        /// Builds the recipe object with the same eighteen properties, in the same order, that
        /// CountRecipe measures.
        /// </summary>
        private static JObject Recipe(StaticModelRecipe value)
        {
            Require(value, "$modelWire.models.recipe");
            return Object(
                "renderType", String(value.RenderType),
                "prefabMaterial", String(value.PrefabMaterial),
                "createGameObject", Boolean(value.CreateGameObject),
                "computeLighting", Boolean(value.ComputeLighting),
                "gpuInstancing", Boolean(value.GpuInstancing),
                "isDynamic", Boolean(value.IsDynamic),
                "generateCollider", Boolean(value.GenerateCollider),
                "generateNavMesh", Boolean(value.GenerateNavMesh),
                "overrideMainTexture", Boolean(value.OverrideMainTexture),
                "offset", Array(value.Offset, String),
                "rotation", Array(value.Rotation, String),
                "scale", Array(value.Scale, String),
                "offsetRandom", Boolean(value.OffsetRandom),
                "offsetRandomRange", Array(value.OffsetRandomRange, String),
                "offsetRandomVegetation", Boolean(value.OffsetRandomVegetation),
                "rotationRandomY", Boolean(value.RotationRandomY),
                "castShadows", Boolean(value.CastShadows),
                "receiveShadows", Boolean(value.ReceiveShadows));
        }

        /// <summary>
        /// Builds a node object. It is shared by model definitions and prefab content, so both use
        /// its error path.
        /// </summary>
        private static JObject Node(StaticModelNode value)
        {
            Require(value, "$modelWire.models.node");
            return Object(
                "activeSelf", Boolean(value.ActiveSelf),
                "layer", Number(value.Layer),
                "localPosition", Array(value.LocalPosition, String),
                "localRotation", Array(value.LocalRotation, String),
                "localScale", Array(value.LocalScale, String),
                "componentTypes", Array(value.ComponentTypes, String),
                "rendererEnabled", Boolean(value.RendererEnabled),
                "shadowCastingMode", String(value.ShadowCastingMode),
                "receiveShadows", Boolean(value.ReceiveShadows));
        }

        /// <summary>
        /// Builds the dependency envelope. Its content is chosen by Kind in DependencyContent.
        /// </summary>
        private static JObject Dependency(StaticModelDependency value)
        {
            Require(value, "$modelWire.dependencies");
            return Object("assetIdentity", String(value.AssetIdentity), "kind", String(value.Kind), "content", DependencyContent(value));
        }

        /// <summary>
        /// Returns only the payload member that Kind names. Unlisted kinds throw at
        /// $modelWire.dependencies.kind, matching CountDependencyContent.
        /// </summary>
        private static JObject DependencyContent(StaticModelDependency value)
        {
            var payload = value.Payload;
            Require(payload, "$modelWire.dependencies.content");
            switch (value.Kind)
            {
                case "Prefab": return Prefab(payload.Prefab);
                case "Mesh": return Mesh(payload.Mesh);
                case "Material": return Material(payload.Material);
                case "Shader": return Shader(payload.Shader);
                case "Texture": return Texture(payload.Texture);
                default: throw new StaticModelReplayContractException("$modelWire.dependencies.kind", "unsupported dependency kind");
            }
        }

        /// <summary>
        /// Builds prefab content from a node, a mesh identity and a material identity list.
        /// </summary>
        private static JObject Prefab(StaticModelPrefabContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            return Object("node", Node(value.Node), "meshIdentity", String(value.MeshIdentity), "materialIdentities", Array(value.MaterialIdentities, String));
        }

        /// <summary>
        /// Builds mesh content. It is used both for dependency payloads and for the target
        /// observation's mesh.
        /// </summary>
        private static JObject Mesh(StaticModelMeshContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            return Object(
                "vertexCount", Number(value.VertexCount),
                "indexFormat", String(value.IndexFormat),
                "bounds", Array(value.Bounds, String),
                "streams", Array(value.Streams, Stream),
                "submeshes", Array(value.Submeshes, Submesh));
        }

        /// <summary>
        /// Builds one stream object. All seven properties are required, and the hash and base64
        /// strings are copied without checking.
        /// </summary>
        private static JObject Stream(StaticModelStream value)
        {
            Require(value, "$modelWire.dependencies.content.streams");
            return Object(
                "semantic", String(value.Semantic),
                "present", Boolean(value.Present),
                "dimension", Number(value.Dimension),
                "count", Number(value.Count),
                "encoding", String(value.Encoding),
                "sha256", String(value.Sha256),
                "dataBase64", String(value.DataBase64));
        }

        /// <summary>
        /// Builds one submesh. Its indices are a stream object built by Stream.
        /// </summary>
        private static JObject Submesh(StaticModelSubmesh value)
        {
            Require(value, "$modelWire.dependencies.content.submeshes");
            return Object(
                "topology", String(value.Topology),
                "baseVertex", Number(value.BaseVertex),
                "firstVertex", Number(value.FirstVertex),
                "vertexCount", Number(value.VertexCount),
                "bounds", Array(value.Bounds, String),
                "indices", Stream(value.Indices));
        }

        /// <summary>
        /// Builds material content, with one property object per entry built by MaterialProperty.
        /// </summary>
        private static JObject Material(StaticModelMaterialContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            return Object(
                "shaderIdentity", String(value.ShaderIdentity),
                "renderQueue", Number(value.RenderQueue),
                "keywords", Array(value.Keywords, String),
                "properties", Array(value.Properties, MaterialProperty));
        }

        private static JObject MaterialProperty(StaticModelMaterialProperty value)
        {
            Require(value, "$modelWire.dependencies.content.properties");
            // Only Type "Int" uses IntegerValues as numbers. Any other Type uses FloatBits as
            // strings, so the value array's JSON type follows Type.
            JToken numeric = value.Type == "Int"
                ? (JToken)Array(value.IntegerValues, Number)
                : Array(value.FloatBits, String);
            return Object(
                "name", String(value.Name),
                "type", String(value.Type),
                "value", numeric,
                "textureIdentity", String(value.TextureIdentity),
                "textureScale", Array(value.TextureScale, String),
                "textureOffset", Array(value.TextureOffset, String));
        }

        /// <summary>
        /// Builds shader content. Each schema entry must be non-null and becomes a
        /// name/type/dimension object.
        /// </summary>
        private static JObject Shader(StaticModelShaderContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            return Object("name", String(value.Name), "propertySchema", Array(value.PropertySchema, item =>
            {
                Require(item, "$modelWire.dependencies.content.propertySchema");
                return Object("name", String(item.Name), "type", String(item.Type), "dimension", Number(item.Dimension));
            }), "sourceDependencyHash", String(value.SourceDependencyHash));
        }

        /// <summary>
        /// Builds texture content with the fifteen properties CountTexture measures, in the same
        /// order.
        /// </summary>
        private static JObject Texture(StaticModelTextureContent value)
        {
            Require(value, "$modelWire.dependencies.content");
            return Object(
                "dimension", String(value.Dimension), "width", Number(value.Width), "height", Number(value.Height), "depth", Number(value.Depth),
                "mipCount", Number(value.MipCount), "format", String(value.Format), "isDataSRGB", Boolean(value.IsDataSrgb),
                "filterMode", String(value.FilterMode), "wrapU", String(value.WrapU), "wrapV", String(value.WrapV), "wrapW", String(value.WrapW),
                "anisoLevel", Number(value.AnisoLevel), "mipMapBias", String(value.MipMapBias), "sourceDependencyHash", String(value.SourceDependencyHash), "importerJsonSha256", String(value.ImporterJsonSha256));
        }

        /// <summary>
        /// Builds the terrain inputs block, always stamped schemaVersion 1, with one object per
        /// authored definition.
        /// </summary>
        private static JObject TerrainInputs(StaticModelTerrainInputs value)
        {
            Require(value, "$renderWire.terrainInputs");
            return Object(
                "schemaVersion", Number(1),
                "profile", String(value.Profile),
                "pack", String(value.Pack),
                "presetKey", String(value.PresetKey),
                "phase", String(value.Phase),
                "authoredDefinitions", Array(value.AuthoredDefinitions, item =>
                {
                    Require(item, "$renderWire.terrainInputs.authoredDefinitions");
                    // Render fields go through TerrainRenderFields, which checks their values and
                    // names while building.
                    return Object("key", String(item.Key), "definitionAsset", String(item.DefinitionAsset), "dependencies", TerrainDependencies(item.Dependencies), "renderFields", TerrainRenderFields(item.RenderFields));
                }));
        }

        /// <summary>
        /// Builds an object keyed by each field's Name in list order. The value's JSON type follows
        /// ValueKind, using the same parse rules as CountTerrainField.
        /// </summary>
        private static JObject TerrainRenderFields(IReadOnlyList<StaticModelTerrainField> fields)
        {
            // A null list has its own message here; the counter's foreach does not produce this
            // message.
            if (fields == null) throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields", "render fields are required");
            var result = new JObject();
            foreach (var field in fields)
            {
                Require(field, "$renderWire.terrainInputs.renderFields");
                JToken value;
                switch (field.ValueKind)
                {
                    case "Float32Bits":
                    case "Enum":
                        value = String(field.Value);
                        break;
                    case "Boolean":
                        if (!bool.TryParse(field.Value, out var boolean))
                            throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "invalid Boolean value");
                        value = Boolean(boolean);
                        break;
                    case "Integer":
                        if (!int.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                            throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "invalid integer value");
                        value = Number(integer);
                        break;
                    default:
                        throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "unsupported render field value kind");
                }
                // Names are compared ordinally, so "Gloss" and "gloss" can coexist but a second
                // "Gloss" throws. The value is parsed first, so an invalid value on a duplicate
                // reports the parse error.
                if (result.Property(field.Name, StringComparison.Ordinal) != null)
                    throw new StaticModelReplayContractException("$renderWire.terrainInputs.renderFields." + field.Name, "duplicate render field");
                result.Add(field.Name, value);
            }
            return result;
        }

        /// <summary>
        /// Builds terrain dependencies. The textures object starts with animationFrames, then adds
        /// each texture under its Field name.
        /// </summary>
        private static JObject TerrainDependencies(StaticModelTerrainDependencies value)
        {
            Require(value, "$renderWire.terrainInputs.dependencies");
            var textures = new JObject
            {
                ["animationFrames"] = Array(value.AnimationFrames, frame => { Require(frame, "$renderWire.terrainInputs.dependencies.textures.animationFrames"); return Object("top", String(frame.Top), "side", String(frame.Side), "bottom", String(frame.Bottom)); })
            };
            foreach (var texture in value.Textures)
            {
                Require(texture, "$renderWire.terrainInputs.dependencies.textures");
                // Because animationFrames is already present, a texture whose Field is
                // "animationFrames" is rejected as a duplicate, just like two textures sharing a
                // field.
                if (textures.Property(texture.Field, StringComparison.Ordinal) != null)
                    throw new StaticModelReplayContractException("$renderWire.terrainInputs.dependencies.textures." + texture.Field, "duplicate texture field");
                textures.Add(texture.Field, String(texture.AssetIdentity));
            }
            // Material profile, secondary profile and override material must all be non-null
            // strings; String rejects null.
            return Object("materialProfile", String(value.MaterialProfile), "secondaryMaterialProfile", String(value.SecondaryMaterialProfile), "overrideMaterial", String(value.OverrideMaterial), "textures", textures);
        }

        /// <summary>
        /// Builds one native source entry from its path and sha256 strings.
        /// </summary>
        private static JObject SourceFile(StaticModelSourceFile value)
        {
            Require(value, "$renderWire.nativeSources");
            return Object("path", String(value.Path), "sha256", String(value.Sha256));
        }

        /// <summary>
        /// Takes alternating name/value arguments and adds them in order. For example, Object("a",
        /// String("x")) yields {"a":"x"}. An odd count, a non-string name, or a value that isn't a
        /// JToken, such as a raw int, throws at $wire.
        /// </summary>
        private static JObject Object(params object[] fields)
        {
            if (fields == null || fields.Length % 2 != 0)
                throw new StaticModelReplayContractException("$wire", "invalid explicit field mapping");
            var result = new JObject();
            for (var i = 0; i < fields.Length; i += 2)
            {
                var name = fields[i] as string;
                var value = fields[i + 1] as JToken;
                if (name == null || value == null)
                    throw new StaticModelReplayContractException("$wire", "wire field name and value are required");
                // Duplicate names are rejected ordinally, so a repeated literal name is caught at
                // build time instead of one value silently replacing the other.
                if (result.Property(name, StringComparison.Ordinal) != null)
                    throw new StaticModelReplayContractException("$wire." + name, "duplicate explicit wire field");
                result.Add(name, value);
            }
            return result;
        }

        /// <summary>
        /// Maps each element in enumeration order. An empty sequence gives [], while a null
        /// sequence or mapper throws at $wire.
        /// </summary>
        private static JArray Array<T>(IEnumerable<T> values, Func<T, JToken> map)
        {
            if (values == null || map == null) throw new StaticModelReplayContractException("$wire", "wire array is required");
            var result = new JArray();
            foreach (var value in values) result.Add(map(value));
            return result;
        }

        /// <summary>
        /// Null strings are rejected, while an empty string is written as "".
        /// </summary>
        private static JValue String(string value) { if (value == null) throw new StaticModelReplayContractException("$wire", "wire string is required"); return new JValue(value); }
        private static JValue Number(int value) { return new JValue(value); }
        private static JValue Boolean(bool value) { return new JValue(value); }
        /// <summary>
        /// Shared null check for nested objects. The error carries the caller's path, not a generic
        /// $wire path.
        /// </summary>
        private static void Require(object value, string fieldPath) { if (value == null) throw new StaticModelReplayContractException(fieldPath, "typed wire value is required"); }

        /// <summary>
        /// Measures the compact JSON that a walk would produce, byte by byte: braces, brackets,
        /// commas, colons, escaped quoted strings and number digits. Callers must nest Property
        /// calls only inside Object, and array elements only inside Array.
        /// </summary>
        private sealed class WireSizeCounter
        {
            private readonly string _fieldPath;
            /// <summary>
            /// One flag per open container, recording whether it already holds a value, so a comma
            /// byte is added before every value but the first.
            /// </summary>
            private readonly Stack<bool> _hasValue = new Stack<bool>();
            /// <summary>
            /// Bytes of the compact JSON, capped at 32 MiB by AddBytes and AddString.
            /// </summary>
            private long _canonicalBytes;
            /// <summary>
            /// UTF-16 lengths of every string value and property name, used only by the
            /// retained-size estimate.
            /// </summary>
            private long _stringCharacters;
            /// <summary>
            /// One per brace, bracket, property name and scalar value, capped at 1,000,000.
            /// </summary>
            private long _tokenCount;

            public WireSizeCounter(string fieldPath) { _fieldPath = fieldPath; }
            /// <summary>
            /// An empty object costs 2 bytes and 2 tokens. The flag pushed here lets the properties
            /// inside it add their own commas.
            /// </summary>
            public void Object(Action properties)
            {
                AddBytes(1); AddTokens(1); _hasValue.Push(false); properties(); _hasValue.Pop(); AddBytes(1); AddTokens(1);
            }
            /// <summary>
            /// Accepts IReadOnlyList so elements can be indexed. For example, ["a","b"] costs
            /// 1+3+1+3+1 = 9 bytes and 4 tokens.
            /// </summary>
            public void Array<T>(IReadOnlyList<T> values, Action<T> writeValue)
            {
                if (values == null) throw new StaticModelReplayContractException(_fieldPath, "wire array is required");
                AddBytes(1); AddTokens(1); _hasValue.Push(false);
                for (var i = 0; i < values.Count; i++) { BeforeValue(); writeValue(values[i]); }
                _hasValue.Pop(); AddBytes(1); AddTokens(1);
            }
            public void Property(string name, Action writeValue)
            {
                Require(name, _fieldPath);
                // Pops the enclosing object's flag, so calling this outside Object would pop the
                // wrong container or an empty stack.
                if (_hasValue.Pop()) AddBytes(1);
                // Name and colon count as one token. For example, a non-first "key":"ab" adds a
                // comma, 5 bytes for the quoted name, the colon and 4 for the value, which is 11
                // bytes and 2 tokens.
                _hasValue.Push(true); AddString(name); AddBytes(1); AddTokens(1); writeValue();
            }
            public void String(string value) { Require(value, _fieldPath); AddString(value); AddTokens(1); }
            /// <summary>
            /// Counts the invariant decimal form. For example, -42 adds 3 bytes.
            /// </summary>
            public void Number(int value) { var text = value.ToString(CultureInfo.InvariantCulture); AddBytes(Encoding.UTF8.GetByteCount(text)); AddTokens(1); }
            /// <summary>
            /// These are the byte lengths of the literals true and false.
            /// </summary>
            public void Boolean(bool value) { AddBytes(value ? 4 : 5); AddTokens(1); }
            public void Validate()
            {
                long retained;
                // Weights are 4 per byte, 4 per string character and 256 per token. Tokens alone
                // exceed 64 MiB beyond 262,144, since 67108864 / 256 = 262144.
                try { retained = checked(_canonicalBytes * 4L + _stringCharacters * 4L + _tokenCount * 256L); }
                catch (OverflowException) { throw new StaticModelReplayContractException(_fieldPath + ".retainedBudget", "retained-size estimate overflow"); }
                if (_tokenCount > 1000000L || retained > 67108864L) throw new StaticModelReplayContractException(_fieldPath + ".retainedBudget", "wire token/string retention exceeds 64 MiB estimate");
            }
            /// <summary>
            /// Adds the comma for every array element after the first and marks the array as
            /// non-empty.
            /// </summary>
            private void BeforeValue() { if (_hasValue.Pop()) AddBytes(1); _hasValue.Push(true); }
            /// <summary>
            /// Checks both budgets before adding a string, using the quoted but unescaped UTF-8
            /// size, then adds the real escaped size. For example, a"b is estimated at 5 bytes but
            /// written as 7 once the quote is escaped.
            /// </summary>
            private void AddString(string value)
            {
                var utf8Bytes = Encoding.UTF8.GetByteCount(value);
                long quoteSeparatedBytes, retainedEstimate, nextCharacters, nextTokens;
                try
                {
                    quoteSeparatedBytes = checked((long)utf8Bytes + 2L);
                    nextCharacters = checked(_stringCharacters + value.Length);
                    // The pending token is included because each call here is followed by exactly
                    // one AddTokens(1), either in String or after the colon in Property.
                    nextTokens = checked(_tokenCount + 1L);
                    retainedEstimate = checked((_canonicalBytes + quoteSeparatedBytes) * 4L + nextCharacters * 4L + nextTokens * 256L);
                }
                catch (OverflowException) { throw new StaticModelReplayContractException(_fieldPath + ".retainedBudget", "retained-size estimate overflow"); }
                // An oversized string fails here, before JsonConvert.ToString builds its escaped
                // form.
                if (_canonicalBytes + quoteSeparatedBytes > 33554432L) throw new StaticModelReplayContractException(_fieldPath + ".artifactBudget", "canonical artifact exceeds 32 MiB");
                if (nextTokens > 1000000L || retainedEstimate > 67108864L) throw new StaticModelReplayContractException(_fieldPath + ".retainedBudget", "wire token/string retention exceeds 64 MiB estimate");
                _stringCharacters = nextCharacters;
                // JsonConvert.ToString returns the string quoted and escaped, so the recorded
                // bytes match what the JSON writer emits for the string's escapes.
                AddBytes(Encoding.UTF8.GetByteCount(JsonConvert.ToString(value)));
            }
            /// <summary>
            /// Checked on every increment, so a walk stops as soon as the token count passes one
            /// million.
            /// </summary>
            private void AddTokens(long count) { _tokenCount = checked(_tokenCount + count); if (_tokenCount > 1000000L) throw new StaticModelReplayContractException(_fieldPath + ".retainedBudget", "wire token count exceeds 1,000,000"); }
            /// <summary>
            /// Checked on every increment, so the walk stops at the first byte beyond 32 MiB
            /// instead of only at Validate.
            /// </summary>
            private void AddBytes(long count) { _canonicalBytes = checked(_canonicalBytes + count); if (_canonicalBytes > 33554432L) throw new StaticModelReplayContractException(_fieldPath + ".artifactBudget", "canonical artifact exceeds 32 MiB"); }
        }
    }
}
