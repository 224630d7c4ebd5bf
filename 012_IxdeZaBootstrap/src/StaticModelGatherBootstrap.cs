/*
 * Holds the immutable records that describe a static-model gather. A StaticModelExpectedInputs
 * pairs two record trees. The model side holds coverage rows, model definitions with their recipe
 * and scene node, and dependency payloads for prefabs, meshes, materials, shaders and textures.
 * The render side holds used keys, terrain inputs and native source files. Two context classes
 * bundle the frozen runtime references for asset capture and for replay, taking private bounded
 * copies of their sequences through StaticModelContextInputCopy. StaticModelTargetId names one
 * voxel in a chunk by a canonical content key with value equality, and StaticModelGatherCell
 * carries a plain integer cell position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Root of the expected-input tree. Neither half is checked for null here, so a reader cannot
    /// rely on this type alone to guarantee that both are present.
    /// </summary>
    public sealed class StaticModelExpectedInputs
    {
        /// <summary>
        /// Internal, like every record constructor in this group, so code outside the assembly can
        /// read an expected-input tree but cannot build one.
        /// </summary>
        internal StaticModelExpectedInputs(
            StaticModelModelInputs model,
            StaticModelRenderInputs render)
        {
            Model = model;
            Render = render;
        }

        public StaticModelModelInputs Model { get; }
        public StaticModelRenderInputs Render { get; }
    }

    /// <summary>
    /// Model half of the expected inputs. SchemaVersion and Profile are computed properties rather
    /// than stored values, so any instance reports version 1 and the same profile string whatever
    /// the constructor received.
    /// </summary>
    public sealed class StaticModelModelInputs
    {
        internal StaticModelModelInputs(
            string packKey,
            string presetKey,
            string contentHash,
            string mappingHash,
            string nativeRecipeHash,
            IReadOnlyList<StaticModelCoverageRow> coverage,
            IReadOnlyList<StaticModelDefinition> models,
            IReadOnlyList<StaticModelDependency> dependencies)
        {
            PackKey = packKey;
            PresetKey = presetKey;
            ContentHash = contentHash;
            MappingHash = mappingHash;
            NativeRecipeHash = nativeRecipeHash;
            // The three lists are kept by reference, not copied. The get-only properties stop
            // reassignment, but a caller that still holds a mutable list it passed in can change
            // the contents seen through this record.
            Coverage = coverage;
            Models = models;
            Dependencies = dependencies;
        }

        public int SchemaVersion => 1;
        public string Profile => "StaticModelGatherExpectedInputsV1";
        public string PackKey { get; }
        public string PresetKey { get; }
        /// <summary>
        /// ContentHash, MappingHash and NativeRecipeHash are stored as opaque strings; this type
        /// neither computes nor compares them.
        /// </summary>
        public string ContentHash { get; }
        public string MappingHash { get; }
        public string NativeRecipeHash { get; }
        public IReadOnlyList<StaticModelCoverageRow> Coverage { get; }
        public IReadOnlyList<StaticModelDefinition> Models { get; }
        public IReadOnlyList<StaticModelDependency> Dependencies { get; }
    }

    /// <summary>
    /// One coverage entry per key. HasModel and ModelIdentity arrive as separate arguments, and the
    /// constructor does not check them against each other.
    /// </summary>
    public sealed class StaticModelCoverageRow
    {
        internal StaticModelCoverageRow(string key, bool hasModel, string modelIdentity)
        {
            Key = key;
            HasModel = hasModel;
            ModelIdentity = modelIdentity;
        }

        public string Key { get; }
        public bool HasModel { get; }
        public string ModelIdentity { get; }
    }

    /// <summary>
    /// Links a content key to its model through identity strings and its own record types, so the
    /// definition holds no engine objects and can be compared or serialized without a loaded scene.
    /// </summary>
    public sealed class StaticModelDefinition
    {
        internal StaticModelDefinition(
            string key,
            string modelIdentity,
            StaticModelRecipe recipe,
            StaticModelNode node,
            string meshIdentity,
            IReadOnlyList<string> materialIdentities)
        {
            Key = key;
            ModelIdentity = modelIdentity;
            Recipe = recipe;
            Node = node;
            MeshIdentity = meshIdentity;
            MaterialIdentities = materialIdentities;
        }

        public string Key { get; }
        public string ModelIdentity { get; }
        public StaticModelRecipe Recipe { get; }
        public StaticModelNode Node { get; }
        public string MeshIdentity { get; }
        public IReadOnlyList<string> MaterialIdentities { get; }
    }

    /// <summary>
    /// Placement and render settings for a model. Offset, Rotation, Scale and OffsetRandomRange are
    /// string lists rather than numeric vectors, so this record fixes neither a component count nor
    /// a number format; any parsing or comparison of them happens outside this type.
    /// </summary>
    public sealed class StaticModelRecipe
    {
        internal StaticModelRecipe(
            string renderType,
            string prefabMaterial,
            bool createGameObject,
            bool computeLighting,
            bool gpuInstancing,
            bool isDynamic,
            bool generateCollider,
            bool generateNavMesh,
            bool overrideMainTexture,
            IReadOnlyList<string> offset,
            IReadOnlyList<string> rotation,
            IReadOnlyList<string> scale,
            bool offsetRandom,
            IReadOnlyList<string> offsetRandomRange,
            bool offsetRandomVegetation,
            bool rotationRandomY,
            bool castShadows,
            bool receiveShadows)
        {
            RenderType = renderType;
            PrefabMaterial = prefabMaterial;
            CreateGameObject = createGameObject;
            ComputeLighting = computeLighting;
            GpuInstancing = gpuInstancing;
            IsDynamic = isDynamic;
            GenerateCollider = generateCollider;
            GenerateNavMesh = generateNavMesh;
            OverrideMainTexture = overrideMainTexture;
            Offset = offset;
            Rotation = rotation;
            Scale = scale;
            OffsetRandom = offsetRandom;
            OffsetRandomRange = offsetRandomRange;
            OffsetRandomVegetation = offsetRandomVegetation;
            RotationRandomY = rotationRandomY;
            CastShadows = castShadows;
            ReceiveShadows = receiveShadows;
        }

        public string RenderType { get; }
        public string PrefabMaterial { get; }
        public bool CreateGameObject { get; }
        public bool ComputeLighting { get; }
        public bool GpuInstancing { get; }
        public bool IsDynamic { get; }
        public bool GenerateCollider { get; }
        public bool GenerateNavMesh { get; }
        public bool OverrideMainTexture { get; }
        public IReadOnlyList<string> Offset { get; }
        public IReadOnlyList<string> Rotation { get; }
        public IReadOnlyList<string> Scale { get; }
        public bool OffsetRandom { get; }
        public IReadOnlyList<string> OffsetRandomRange { get; }
        public bool OffsetRandomVegetation { get; }
        public bool RotationRandomY { get; }
        public bool CastShadows { get; }
        public bool ReceiveShadows { get; }
    }

    /// <summary>
    /// Captured state of one scene node. The same type is used both on a model definition and
    /// inside a prefab payload, so a change to its fields affects both places.
    /// </summary>
    public sealed class StaticModelNode
    {
        internal StaticModelNode(
            bool activeSelf,
            int layer,
            IReadOnlyList<string> localPosition,
            IReadOnlyList<string> localRotation,
            IReadOnlyList<string> localScale,
            IReadOnlyList<string> componentTypes,
            bool rendererEnabled,
            string shadowCastingMode,
            bool receiveShadows)
        {
            ActiveSelf = activeSelf;
            Layer = layer;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
            LocalScale = localScale;
            ComponentTypes = componentTypes;
            RendererEnabled = rendererEnabled;
            ShadowCastingMode = shadowCastingMode;
            ReceiveShadows = receiveShadows;
        }

        public bool ActiveSelf { get; }
        public int Layer { get; }
        public IReadOnlyList<string> LocalPosition { get; }
        public IReadOnlyList<string> LocalRotation { get; }
        public IReadOnlyList<string> LocalScale { get; }
        public IReadOnlyList<string> ComponentTypes { get; }
        public bool RendererEnabled { get; }
        public string ShadowCastingMode { get; }
        public bool ReceiveShadows { get; }
    }

    /// <summary>
    /// One asset the models depend on. Kind is a free string and Payload has five content slots,
    /// none checked for null; this type does not check which slot is filled against Kind.
    /// </summary>
    public sealed class StaticModelDependency
    {
        internal StaticModelDependency(
            string assetIdentity,
            string kind,
            StaticModelDependencyPayload payload)
        {
            AssetIdentity = assetIdentity;
            Kind = kind;
            Payload = payload;
        }

        public string AssetIdentity { get; }
        public string Kind { get; }
        public StaticModelDependencyPayload Payload { get; }
    }

    /// <summary>
    /// Holds at most one content record per asset category. The constructor accepts any combination
    /// of the five, null included.
    /// </summary>
    public sealed class StaticModelDependencyPayload
    {
        internal StaticModelDependencyPayload(
            StaticModelPrefabContent prefab,
            StaticModelMeshContent mesh,
            StaticModelMaterialContent material,
            StaticModelShaderContent shader,
            StaticModelTextureContent texture)
        {
            Prefab = prefab;
            Mesh = mesh;
            Material = material;
            Shader = shader;
            Texture = texture;
        }

        public StaticModelPrefabContent Prefab { get; }
        public StaticModelMeshContent Mesh { get; }
        public StaticModelMaterialContent Material { get; }
        public StaticModelShaderContent Shader { get; }
        public StaticModelTextureContent Texture { get; }
    }

    /// <summary>
    /// Repeats the node, mesh identity and material identity shape of StaticModelDefinition,
    /// without the key or recipe.
    /// </summary>
    public sealed class StaticModelPrefabContent
    {
        internal StaticModelPrefabContent(
            StaticModelNode node,
            string meshIdentity,
            IReadOnlyList<string> materialIdentities)
        {
            Node = node;
            MeshIdentity = meshIdentity;
            MaterialIdentities = materialIdentities;
        }

        public StaticModelNode Node { get; }
        public string MeshIdentity { get; }
        public IReadOnlyList<string> MaterialIdentities { get; }
    }

    /// <summary>
    /// Describes a mesh by vertex count, index format, bounds and per-semantic vertex streams. Each
    /// submesh carries its own index data as a StaticModelStream, so the same stream shape serves
    /// vertices and indices.
    /// </summary>
    public sealed class StaticModelMeshContent
    {
        internal StaticModelMeshContent(
            int vertexCount,
            string indexFormat,
            IReadOnlyList<string> bounds,
            IReadOnlyList<StaticModelStream> streams,
            IReadOnlyList<StaticModelSubmesh> submeshes)
        {
            VertexCount = vertexCount;
            IndexFormat = indexFormat;
            Bounds = bounds;
            Streams = streams;
            Submeshes = submeshes;
        }

        public int VertexCount { get; }
        public string IndexFormat { get; }
        public IReadOnlyList<string> Bounds { get; }
        public IReadOnlyList<StaticModelStream> Streams { get; }
        public IReadOnlyList<StaticModelSubmesh> Submeshes { get; }
    }

    /// <summary>
    /// One encoded data stream. Present, Dimension and Count are stored beside the encoded text and
    /// its Sha256 string; this type only holds them and does no decoding or hashing.
    /// </summary>
    public sealed class StaticModelStream
    {
        internal StaticModelStream(
            string semantic,
            bool present,
            int dimension,
            int count,
            string encoding,
            string sha256,
            string dataBase64)
        {
            Semantic = semantic;
            Present = present;
            Dimension = dimension;
            Count = count;
            Encoding = encoding;
            Sha256 = sha256;
            DataBase64 = dataBase64;
        }

        public string Semantic { get; }
        public bool Present { get; }
        public int Dimension { get; }
        public int Count { get; }
        public string Encoding { get; }
        public string Sha256 { get; }
        public string DataBase64 { get; }
    }

    /// <summary>
    /// One submesh range. BaseVertex, FirstVertex and VertexCount are stored without range checks
    /// against the parent mesh's VertexCount.
    /// </summary>
    public sealed class StaticModelSubmesh
    {
        internal StaticModelSubmesh(
            string topology,
            int baseVertex,
            int firstVertex,
            int vertexCount,
            IReadOnlyList<string> bounds,
            StaticModelStream indices)
        {
            Topology = topology;
            BaseVertex = baseVertex;
            FirstVertex = firstVertex;
            VertexCount = vertexCount;
            Bounds = bounds;
            Indices = indices;
        }

        public string Topology { get; }
        public int BaseVertex { get; }
        public int FirstVertex { get; }
        public int VertexCount { get; }
        public IReadOnlyList<string> Bounds { get; }
        public StaticModelStream Indices { get; }
    }

    /// <summary>
    /// Material state with its shader referenced by identity string rather than by object.
    /// RenderQueue is an int and Keywords a plain string list.
    /// </summary>
    public sealed class StaticModelMaterialContent
    {
        internal StaticModelMaterialContent(
            string shaderIdentity,
            int renderQueue,
            IReadOnlyList<string> keywords,
            IReadOnlyList<StaticModelMaterialProperty> properties)
        {
            ShaderIdentity = shaderIdentity;
            RenderQueue = renderQueue;
            Keywords = keywords;
            Properties = properties;
        }

        public string ShaderIdentity { get; }
        public int RenderQueue { get; }
        public IReadOnlyList<string> Keywords { get; }
        public IReadOnlyList<StaticModelMaterialProperty> Properties { get; }
    }

    /// <summary>
    /// A single record shape serves every property type: float bits, integer values and the texture
    /// fields all exist on each instance, and Type is a string. Which fields apply to a given Type
    /// is decided outside this class.
    /// </summary>
    public sealed class StaticModelMaterialProperty
    {
        internal StaticModelMaterialProperty(
            string name,
            string type,
            IReadOnlyList<string> floatBits,
            IReadOnlyList<int> integerValues,
            string textureIdentity,
            IReadOnlyList<string> textureScale,
            IReadOnlyList<string> textureOffset)
        {
            Name = name;
            Type = type;
            FloatBits = floatBits;
            IntegerValues = integerValues;
            TextureIdentity = textureIdentity;
            TextureScale = textureScale;
            TextureOffset = textureOffset;
        }

        public string Name { get; }
        public string Type { get; }
        public IReadOnlyList<string> FloatBits { get; }
        public IReadOnlyList<int> IntegerValues { get; }
        public string TextureIdentity { get; }
        public IReadOnlyList<string> TextureScale { get; }
        public IReadOnlyList<string> TextureOffset { get; }
    }

    /// <summary>
    /// Shader description. PropertySchema lists the declared properties by name, type and
    /// dimension, separate from the values any material sets.
    /// </summary>
    public sealed class StaticModelShaderContent
    {
        internal StaticModelShaderContent(
            string name,
            IReadOnlyList<StaticModelShaderProperty> propertySchema,
            string sourceDependencyHash)
        {
            Name = name;
            PropertySchema = propertySchema;
            SourceDependencyHash = sourceDependencyHash;
        }

        public string Name { get; }
        public IReadOnlyList<StaticModelShaderProperty> PropertySchema { get; }
        public string SourceDependencyHash { get; }
    }

    /// <summary>
    /// One declared shader property. Dimension is an int and is not range-checked.
    /// </summary>
    public sealed class StaticModelShaderProperty
    {
        internal StaticModelShaderProperty(string name, string type, int dimension)
        {
            Name = name;
            Type = type;
            Dimension = dimension;
        }

        public string Name { get; }
        public string Type { get; }
        public int Dimension { get; }
    }

    /// <summary>
    /// Texture description. Dimension, Format, filter and wrap modes and MipMapBias are strings,
    /// while sizes, mip count and aniso level are ints. Depth and WrapW are kept for every texture
    /// whatever its Dimension.
    /// </summary>
    public sealed class StaticModelTextureContent
    {
        internal StaticModelTextureContent(
            string dimension,
            int width,
            int height,
            int depth,
            int mipCount,
            string format,
            bool isDataSrgb,
            string filterMode,
            string wrapU,
            string wrapV,
            string wrapW,
            int anisoLevel,
            string mipMapBias,
            string sourceDependencyHash,
            string importerJsonSha256)
        {
            Dimension = dimension;
            Width = width;
            Height = height;
            Depth = depth;
            MipCount = mipCount;
            Format = format;
            IsDataSrgb = isDataSrgb;
            FilterMode = filterMode;
            WrapU = wrapU;
            WrapV = wrapV;
            WrapW = wrapW;
            AnisoLevel = anisoLevel;
            MipMapBias = mipMapBias;
            SourceDependencyHash = sourceDependencyHash;
            ImporterJsonSha256 = importerJsonSha256;
        }

        public string Dimension { get; }
        public int Width { get; }
        public int Height { get; }
        public int Depth { get; }
        public int MipCount { get; }
        public string Format { get; }
        public bool IsDataSrgb { get; }
        public string FilterMode { get; }
        public string WrapU { get; }
        public string WrapV { get; }
        public string WrapW { get; }
        public int AnisoLevel { get; }
        public string MipMapBias { get; }
        public string SourceDependencyHash { get; }
        public string ImporterJsonSha256 { get; }
    }

    /// <summary>
    /// Render half of the expected inputs, with its own fixed SchemaVersion of 1 and profile
    /// string. It repeats PackKey and PresetKey from the model half as separate values, and nothing
    /// here checks that the two halves agree.
    /// </summary>
    public sealed class StaticModelRenderInputs
    {
        internal StaticModelRenderInputs(
            string packKey,
            string presetKey,
            IReadOnlyList<string> usedKeys,
            IReadOnlyList<string> nonCustomKeys,
            StaticModelTerrainInputs terrainInputs,
            string modelInputsSha256,
            IReadOnlyList<StaticModelSourceFile> nativeSources)
        {
            PackKey = packKey;
            PresetKey = presetKey;
            UsedKeys = usedKeys;
            NonCustomKeys = nonCustomKeys;
            TerrainInputs = terrainInputs;
            ModelInputsSha256 = modelInputsSha256;
            NativeSources = nativeSources;
        }

        public int SchemaVersion => 1;
        public string Profile => "StaticModelAttachedRenderInputsV1";
        public string PackKey { get; }
        public string PresetKey { get; }
        /// <summary>
        /// UsedKeys and NonCustomKeys are independent lists; no check ties one to the other.
        /// </summary>
        public IReadOnlyList<string> UsedKeys { get; }
        public IReadOnlyList<string> NonCustomKeys { get; }
        public StaticModelTerrainInputs TerrainInputs { get; }
        public string ModelInputsSha256 { get; }
        public IReadOnlyList<StaticModelSourceFile> NativeSources { get; }
    }

    /// <summary>
    /// Terrain inputs nested in the render side. This type names its pack field Pack rather than
    /// PackKey, and carries a fixed profile string but no SchemaVersion.
    /// </summary>
    public sealed class StaticModelTerrainInputs
    {
        internal StaticModelTerrainInputs(
            string pack,
            string presetKey,
            string phase,
            IReadOnlyList<StaticModelTerrainDefinition> authoredDefinitions)
        {
            Pack = pack;
            PresetKey = presetKey;
            Phase = phase;
            AuthoredDefinitions = authoredDefinitions;
        }

        public string Profile => "FiniteTerrainMesherInputsV1";
        public string Pack { get; }
        public string PresetKey { get; }
        public string Phase { get; }
        public IReadOnlyList<StaticModelTerrainDefinition> AuthoredDefinitions { get; }
    }

    /// <summary>
    /// One authored terrain definition, keyed by content key. It holds its asset dependencies and
    /// render fields as separate records.
    /// </summary>
    public sealed class StaticModelTerrainDefinition
    {
        internal StaticModelTerrainDefinition(
            string key,
            string definitionAsset,
            StaticModelTerrainDependencies dependencies,
            IReadOnlyList<StaticModelTerrainField> renderFields)
        {
            Key = key;
            DefinitionAsset = definitionAsset;
            Dependencies = dependencies;
            RenderFields = renderFields;
        }

        public string Key { get; }
        public string DefinitionAsset { get; }
        public StaticModelTerrainDependencies Dependencies { get; }
        public IReadOnlyList<StaticModelTerrainField> RenderFields { get; }
    }

    /// <summary>
    /// Material and texture references of a terrain definition, with any animation frames. Each is
    /// held as an identity string or a list of records, not as an engine object.
    /// </summary>
    public sealed class StaticModelTerrainDependencies
    {
        internal StaticModelTerrainDependencies(
            string materialProfile,
            string secondaryMaterialProfile,
            string overrideMaterial,
            IReadOnlyList<StaticModelTerrainTextureReference> textures,
            IReadOnlyList<StaticModelTerrainAnimationFrame> animationFrames)
        {
            MaterialProfile = materialProfile;
            SecondaryMaterialProfile = secondaryMaterialProfile;
            OverrideMaterial = overrideMaterial;
            Textures = textures;
            AnimationFrames = animationFrames;
        }

        public string MaterialProfile { get; }
        public string SecondaryMaterialProfile { get; }
        public string OverrideMaterial { get; }
        public IReadOnlyList<StaticModelTerrainTextureReference> Textures { get; }
        public IReadOnlyList<StaticModelTerrainAnimationFrame> AnimationFrames { get; }
    }

    /// <summary>
    /// One animation frame, naming the top, side and bottom face textures separately.
    /// </summary>
    public sealed class StaticModelTerrainAnimationFrame
    {
        internal StaticModelTerrainAnimationFrame(
            string top,
            string side,
            string bottom)
        {
            Top = top;
            Side = side;
            Bottom = bottom;
        }

        public string Top { get; }
        public string Side { get; }
        public string Bottom { get; }
    }

    /// <summary>
    /// Pairs the name of a definition field with the identity of the asset it refers to.
    /// </summary>
    public sealed class StaticModelTerrainTextureReference
    {
        internal StaticModelTerrainTextureReference(
            string field,
            string assetIdentity)
        {
            Field = field;
            AssetIdentity = assetIdentity;
        }

        public string Field { get; }
        public string AssetIdentity { get; }
    }

    /// <summary>
    /// A render field kept as text. ValueKind names how Value is to be read; no conversion happens
    /// in this type.
    /// </summary>
    public sealed class StaticModelTerrainField
    {
        internal StaticModelTerrainField(
            string name,
            string valueKind,
            string value)
        {
            Name = name;
            ValueKind = valueKind;
            Value = value;
        }

        public string Name { get; }
        public string ValueKind { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Pairs a source path with a digest string. Neither value is checked.
    /// </summary>
    public sealed class StaticModelSourceFile
    {
        internal StaticModelSourceFile(string path, string sha256)
        {
            Path = path;
            Sha256 = sha256;
        }

        public string Path { get; }
        public string Sha256 { get; }
    }

    /// <summary>
    /// Unlike the record types above, this constructor is public, so callers outside the assembly
    /// can hand prepared models to the contexts.
    /// </summary>
    public sealed class StaticModelPreparedModelReference
    {
        public StaticModelPreparedModelReference(
            string key,
            VoxelDefinition definition,
            GameObject model)
        {
            // Rejects null, empty and whitespace-only keys. For GameObject, == null uses
            // UnityEngine.Object's equality, so a destroyed object is rejected as well as a null
            // reference.
            if (string.IsNullOrWhiteSpace(key) || definition == null || model == null)
            {
                // One exception covers all three cases, so its message does not say which argument
                // failed.
                throw new ArgumentException(
                    "Prepared model reference requires a key, definition and model.");
            }

            Key = key;
            Definition = definition;
            Model = model;
        }

        public string Key { get; }
        public VoxelDefinition Definition { get; }
        public GameObject Model { get; }
    }

    /// <summary>
    /// Shared helper for the context constructors. It turns caller sequences into private arrays
    /// and caps their length.
    /// </summary>
    internal static class StaticModelContextInputCopy
    {
        /// <summary>
        /// Largest row count any copied input may have. A sequence of 65,536 rows passes; a
        /// 65,537th row throws.
        /// </summary>
        public const int MaximumRows = 65_536;

        /// <summary>
        /// Enumerates source exactly once into a new list and returns an array, so the result is
        /// detached from the caller's collection. A lazy sequence is fully evaluated at this call.
        /// Elements are not checked, so null rows are copied as they are, and an empty source
        /// yields an empty array.
        /// </summary>
        public static T[] CopyBounded<T>(IEnumerable<T> source, string label)
        {
            if (source == null)
            {
                throw new ArgumentNullException(label);
            }
            var copy = new List<T>();
            foreach (var row in source)
            {
                // The limit is tested before each add. With 65,536 rows already copied, one more
                // row throws InvalidDataException. Testing first also stops an endless sequence
                // after reading only one row past the limit.
                if (copy.Count == MaximumRows)
                {
                    throw new InvalidDataException(
                        label + " exceeds the 65536-row frozen-input limit.");
                }
                copy.Add(row);
            }
            return copy.ToArray();
        }
    }

    /// <summary>
    /// Bundles the frozen references used to capture static model assets. Unlike the replay
    /// context, metadata and prepared references are required here.
    /// </summary>
    public sealed class StaticModelAssetCaptureContext
    {
        public StaticModelAssetCaptureContext(
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            IxdeZaFiniteLightingBundle.Bundle verifiedBundle,
            IxdeZaGenerationReferenceCatalog referenceCatalog,
            IxdeZaStaticModelReferenceMetadata metadata,
            IEnumerable<StaticModelPreparedModelReference> preparedReferences)
        {
            // All six arguments are checked before anything is copied, so a null sequence never
            // reaches CopyBounded.
            if (content == null || bindings == null || verifiedBundle == null ||
                referenceCatalog == null || metadata == null || preparedReferences == null)
            {
                throw new ArgumentNullException(
                    "Static model asset capture requires frozen content, bindings, verified bundle, catalog, metadata and prepared references.");
            }
            Content = content;
            // Bindings and prepared references are copied and wrapped read-only, so later changes
            // to the caller's sequences do not reach this context. A sequence longer than 65,536
            // rows makes construction throw.
            Bindings = Array.AsReadOnly(
                StaticModelContextInputCopy.CopyBounded(bindings, "bindings"));
            VerifiedBundle = verifiedBundle;
            ReferenceCatalog = referenceCatalog;
            Metadata = metadata;
            PreparedReferences = Array.AsReadOnly(
                StaticModelContextInputCopy.CopyBounded(preparedReferences, "preparedReferences"));
        }

        public FrozenContentRegistry Content { get; }
        public IReadOnlyList<VoxelPlay4Binding> Bindings { get; }
        public IxdeZaFiniteLightingBundle.Bundle VerifiedBundle { get; }
        public IxdeZaGenerationReferenceCatalog ReferenceCatalog { get; }
        public IxdeZaStaticModelReferenceMetadata Metadata { get; }
        public IReadOnlyList<StaticModelPreparedModelReference> PreparedReferences { get; }
    }

    /// <summary>
    /// Replay counterpart of the capture context. It adds the VoxelPlay environment and the
    /// expected inputs, and treats metadata and prepared references as optional.
    /// </summary>
    public sealed class StaticModelReplayContext
    {
        /// <summary>
        /// Shorter form for replay without metadata or prepared references; it forwards null for
        /// both to the full constructor.
        /// </summary>
        public StaticModelReplayContext(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            IxdeZaFiniteLightingBundle.Bundle verifiedBundle,
            IxdeZaGenerationReferenceCatalog referenceCatalog,
            StaticModelExpectedInputs expectedInputs)
            : this(
                environment,
                content,
                bindings,
                verifiedBundle,
                referenceCatalog,
                expectedInputs,
                null,
                null)
        {
        }

        public StaticModelReplayContext(
            VoxelPlayEnvironment environment,
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            IxdeZaFiniteLightingBundle.Bundle verifiedBundle,
            IxdeZaGenerationReferenceCatalog referenceCatalog,
            StaticModelExpectedInputs expectedInputs,
            IxdeZaStaticModelReferenceMetadata metadata,
            IEnumerable<StaticModelPreparedModelReference> preparedReferences)
        {
            // Only these six references are required; metadata and preparedReferences may be null.
            if (environment == null || content == null || bindings == null ||
                verifiedBundle == null || referenceCatalog == null ||
                expectedInputs == null)
            {
                throw new ArgumentNullException(
                    "Static model replay context requires all frozen runtime references and expected inputs.");
            }
            Environment = environment;
            Content = content;
            Bindings = Array.AsReadOnly(
                StaticModelContextInputCopy.CopyBounded(bindings, "bindings"));
            VerifiedBundle = verifiedBundle;
            ReferenceCatalog = referenceCatalog;
            ExpectedInputs = expectedInputs;
            // Metadata stays null when not given, so readers of this property must allow for null.
            Metadata = metadata;
            // Prepared references never stay null: a missing sequence becomes a shared empty
            // array, and a given one is copied under the same row limit as the bindings.
            PreparedReferences = preparedReferences == null
                ? Array.Empty<StaticModelPreparedModelReference>()
                : Array.AsReadOnly(
                    StaticModelContextInputCopy.CopyBounded(
                        preparedReferences,
                        "preparedReferences"));
        }

        public VoxelPlayEnvironment Environment { get; }
        public FrozenContentRegistry Content { get; }
        public IReadOnlyList<VoxelPlay4Binding> Bindings { get; }
        public IxdeZaFiniteLightingBundle.Bundle VerifiedBundle { get; }
        public IxdeZaGenerationReferenceCatalog ReferenceCatalog { get; }
        public StaticModelExpectedInputs ExpectedInputs { get; }
        public IxdeZaStaticModelReferenceMetadata Metadata { get; }
        public IReadOnlyList<StaticModelPreparedModelReference> PreparedReferences { get; }
    }

    /// <summary>
    /// Identifies one model target by chunk coordinates, voxel index in the chunk, canonical stable
    /// key and part index. Equality compares these field by field, so equal targets match when used
    /// as dictionary or set keys.
    /// </summary>
    public sealed class StaticModelTargetId : IEquatable<StaticModelTargetId>
    {
        public StaticModelTargetId(
            int chunkX,
            int chunkY,
            int chunkZ,
            int voxelIndex,
            string stableKey,
            int partIndex = 0)
        {
            // Limits voxelIndex to 0 through 4095, the 16 × 16 × 16 = 4096 cells of one chunk.
            // Chunk coordinates are not range-checked and may be any int, negatives included.
            if (voxelIndex < 0 || voxelIndex >= 4096)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(voxelIndex),
                    "Voxel index must be within a 16-cubed chunk.");
            }
            // Only part 0 is accepted, so every instance has PartIndex 0 even though the field
            // takes part in equality and hashing.
            if (partIndex != 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(partIndex),
                    "M1 supports exactly one model part per target.");
            }
            // Null, empty and whitespace-only keys and keys over 256 characters are rejected
            // before parsing.
            if (string.IsNullOrWhiteSpace(stableKey) || stableKey.Length > 256)
            {
                throw new ArgumentException(
                    "Stable content key is required and must be at most 256 characters.",
                    nameof(stableKey));
            }
            // The key must equal the Value of its own parse result, so a key that parses to a
            // different spelling is refused. Because equality compares keys ordinally, this check
            // stops two spellings of one key from becoming two distinct targets.
            if (ContentKey.Parse(stableKey).Value != stableKey)
            {
                throw new ArgumentException(
                    "Stable key must be canonical.",
                    nameof(stableKey));
            }
            ChunkX = chunkX;
            ChunkY = chunkY;
            ChunkZ = chunkZ;
            VoxelIndex = voxelIndex;
            StableKey = stableKey;
            PartIndex = partIndex;
        }

        public int ChunkX { get; }
        public int ChunkY { get; }
        public int ChunkZ { get; }
        public int VoxelIndex { get; }
        public string StableKey { get; }
        public int PartIndex { get; }

        /// <summary>
        /// StableKey is compared ordinally, so keys that differ only in case are different targets.
        /// </summary>
        public bool Equals(StaticModelTargetId other)
        {
            return other != null &&
                ChunkX == other.ChunkX &&
                ChunkY == other.ChunkY &&
                ChunkZ == other.ChunkZ &&
                VoxelIndex == other.VoxelIndex &&
                PartIndex == other.PartIndex &&
                string.Equals(
                    StableKey,
                    other.StableKey,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Null, or an object of any other type, gives false through the as-cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as StaticModelTargetId);
        }

        /// <summary>
        /// Folds each field in by multiplying by 397 and XORing the next field, wrapping on
        /// overflow because of unchecked. Example: ChunkX 1 and ChunkY 2 give 397 ^ 2 = 399; 399 ×
        /// 397 = 158,403, and XOR with ChunkZ 3 gives 158,400. VoxelIndex, the key's ordinal hash
        /// and PartIndex are then folded in the same way. Equal targets always hash alike, because
        /// each input is also compared in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return unchecked(
                (((((ChunkX * 397) ^ ChunkY) * 397 ^ ChunkZ) * 397 ^ VoxelIndex) * 397 ^
                StringComparer.Ordinal.GetHashCode(StableKey)) * 397 ^ PartIndex);
        }
    }

    /// <summary>
    /// Plain integer cell position with no range checks. It does not override Equals or
    /// GetHashCode, so two cells with the same coordinates are still different objects when
    /// compared or used as keys.
    /// </summary>
    public sealed class StaticModelGatherCell
    {
        public StaticModelGatherCell(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public int X { get; }
        public int Y { get; }
        public int Z { get; }
    }
}
