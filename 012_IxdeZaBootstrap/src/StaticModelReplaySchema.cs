/*
 * Validates the JSON sidecars for static voxel models, a captured target observation and render
 * inputs, and turns each into records holding read-only lists. Each entry point walks its JSON
 * tree top-down. It calls Fields on every object to check it against a named field list, then
 * reads typed values through small helpers that pass a JSON path such as $model.models[2].recipe
 * to Fail when a rule is broken. Lists that must be canonical are checked with SortedAfter as they
 * are read, so order and uniqueness come from one ordinal comparison. ValidateModel parses
 * coverage, models and dependencies completely before ValidateCrossReferences ties them together
 * through dictionaries keyed by model key and asset identity.
 */
namespace IxdeZa.Bootstrap
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using VoxelPlay;
    using IxdeZa.Core.Content;

    /// <summary>
    /// Stateless holder of the schema rules; the only static data is the StreamSemantics table.
    /// </summary>
    internal static class StaticModelReplaySchema
    {
        /// <summary>
        /// Required order of the twelve vertex stream records in every mesh: ReadMesh compares
        /// stream i's semantic against entry i, so reordering this array changes which JSON is
        /// accepted.
        /// </summary>
        private static readonly string[] StreamSemantics = new[]
        {
            "Position", "Normal", "Tangent", "Color", "UV0", "UV1", "UV2", "UV3",
            "UV4", "UV5", "UV6", "UV7"
        };

        /// <summary>
        /// Parses the $model sidecar in three passes (coverage, model definitions, dependencies),
        /// each requiring strictly ordinal-ascending keys. Only then does it run
        /// ValidateCrossReferences, which needs both lookup dictionaries filled. The three
        /// array-size limits are checked before any row is parsed, so an oversized array is refused
        /// without walking it.
        /// </summary>
        internal static StaticModelModelInputs ValidateModel(JObject root)
        {
            Fields(root, "$model", "schemaVersion", "profile", "packKey", "presetKey",
                "contentHash", "mappingHash", "nativeRecipeHash", "coverage", "models",
                "dependencies");
            // Both bounds are 1, so schemaVersion must be exactly 1; the returned value is not
            // kept.
            Int(root["schemaVersion"], "$model.schemaVersion", 1, 1);
            Literal(root["profile"], "$model.profile", "StaticModelGatherExpectedInputsV1");
            string pack = NonEmpty(root["packKey"], "$model.packKey");
            string preset = NonEmpty(root["presetKey"], "$model.presetKey");
            string content = Sha(root["contentHash"], "$model.contentHash");
            string mapping = Sha(root["mappingHash"], "$model.mappingHash");
            string native = Sha(root["nativeRecipeHash"], "$model.nativeRecipeHash");
            JArray coverage = Array(root["coverage"], "$model.coverage");
            JArray models = Array(root["models"], "$model.models");
            JArray dependencies = Array(root["dependencies"], "$model.dependencies");
            if (coverage.Count > 4096) Fail("$model.coverage", "exceeds key limit");
            if (models.Count > 32) Fail("$model.models", "exceeds 32 model definitions");
            if (dependencies.Count > 4096) Fail("$model.dependencies", "exceeds dependency limit");
            List<StaticModelCoverageRow> coverageRows = new List<StaticModelCoverageRow>();
            // previous holds the last accepted key; null lets the first row pass SortedAfter, and
            // the variable is reset before each later array.
            string previous = null;
            for (int i = 0; i < coverage.Count; i++)
            {
                string path = "$model.coverage[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(coverage[i], path);
                Fields(row, path, "key", "hasModel", "modelIdentity");
                // Because SortedAfter rejects equal neighbours as well as descending ones,
                // coverage keys are unique without a separate set.
                string key = Key(row["key"], path + ".key"); SortedAfter(previous, key, path + ".key"); previous = key;
                bool hasModel = Bool(row["hasModel"], path + ".hasModel");
                string identity = String(row["modelIdentity"], path + ".modelIdentity");
                // A positive row must carry a full asset identity; a negative row must carry the
                // string null, not some other text.
                if (hasModel) StableIdentity(identity, path + ".modelIdentity");
                else if (identity != "null") Fail(path + ".modelIdentity", "no-model coverage must use literal null");
                coverageRows.Add(new StaticModelCoverageRow(key, hasModel, identity));
            }

            List<StaticModelDefinition> parsedModels = new List<StaticModelDefinition>();
            // Keyed ordinally; ValidateCrossReferences uses it to find the model for each positive
            // coverage row.
            Dictionary<string, StaticModelDefinition> modelByKey =
                new Dictionary<string, StaticModelDefinition>(StringComparer.Ordinal);
            previous = null;
            for (int i = 0; i < models.Count; i++)
            {
                string path = "$model.models[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(models[i], path);
                Fields(row, path, "key", "modelIdentity", "recipe", "node", "meshIdentity",
                    "materialIdentities");
                string key = Key(row["key"], path + ".key"); SortedAfter(previous, key, path + ".key"); previous = key;
                string modelIdentity = StableIdentity(String(row["modelIdentity"], path + ".modelIdentity"),
                    path + ".modelIdentity");
                // Recipe and node are validated by their own readers, which apply their own field
                // lists under this row's path.
                var recipe = ReadRecipe(Object(row["recipe"], path + ".recipe"), path + ".recipe");
                var node = ReadNode(Object(row["node"], path + ".node"), path + ".node");
                string mesh = StableIdentity(String(row["meshIdentity"], path + ".meshIdentity"),
                    path + ".meshIdentity");
                // Material identities must each be well formed and ordinal-sorted without repeats,
                // so slot order is canonical and can be compared element by element with the
                // prefab's list.
                string[] materials = IdentityArray(row["materialIdentities"], path + ".materialIdentities");
                var definition = new StaticModelDefinition(key, modelIdentity, recipe, node, mesh,
                    ReadOnly(materials));
                if (!modelByKey.TryAdd(key, definition)) Fail(path + ".key", "duplicate model key");
                parsedModels.Add(definition);
            }

            List<StaticModelDependency> parsedDependencies = new List<StaticModelDependency>();
            // Looked up through Dependency during the cross-reference checks; identities are
            // sorted and unique, so each asset appears once.
            Dictionary<string, StaticModelDependency> dependencyByIdentity =
                new Dictionary<string, StaticModelDependency>(StringComparer.Ordinal);
            previous = null;
            for (int i = 0; i < dependencies.Count; i++)
            {
                string path = "$model.dependencies[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(dependencies[i], path);
                Fields(row, path, "assetIdentity", "kind", "content");
                string identity = StableIdentity(
                    String(row["assetIdentity"], path + ".assetIdentity"), path + ".assetIdentity");
                SortedAfter(previous, identity, path + ".assetIdentity"); previous = identity;
                string kind = String(row["kind"], path + ".kind");
                JObject contentObject = Object(row["content"], path + ".content");
                // kind is read as plain text and resolved only inside ReadDependency, where an
                // unsupported kind fails.
                var payload = ReadDependency(kind, contentObject, path + ".content");
                StaticModelDependency dependency = new StaticModelDependency(identity, kind, payload);
                if (!dependencyByIdentity.TryAdd(identity, dependency))
                    Fail(path + ".assetIdentity", "duplicate dependency identity");
                parsedDependencies.Add(dependency);
            }
            // Runs last because every rule there (budgets, coverage and model agreement, the
            // dependency graph) needs all three lists parsed.
            ValidateCrossReferences(coverageRows, parsedModels, parsedDependencies, modelByKey,
                dependencyByIdentity);
            // ReadOnly copies each list into an array, so the returned inputs do not change if
            // these local lists are touched later.
            return new StaticModelModelInputs(pack, preset, content, mapping, native,
                ReadOnly(coverageRows), ReadOnly(parsedModels), ReadOnly(parsedDependencies));
        }

        /// <summary>
        /// Reads one captured target: its chunk coordinates and voxel slot, transform and bake
        /// vectors as 32-bit float strings, exactly 27 light and tint samples, and mesh content
        /// checked by the same ReadMesh used for dependencies. Unlike the model sidecar,
        /// materialIdentities and componentTypes here only need to be string arrays, not sorted
        /// identities.
        /// </summary>
        internal static StaticModelTargetObservation ReadTargetObservation(JObject root)
        {
            Fields(root, "$targetObservation", "target", "position", "rotation", "scale",
                "nativeBakeRotationBits", "gatherCenter", "samples", "mesh",
                "materialIdentities", "componentTypes", "active");
            JObject target = Object(root["target"], "$targetObservation.target");
            Fields(target, "$targetObservation.target", "chunkX", "chunkY", "chunkZ", "voxelIndex",
                "stableKey", "partIndex");
            // Chunk coordinates accept any int; voxelIndex must lie in 0..4095, and partIndex must
            // be exactly 0 because both of its bounds are 0.
            var id = new StaticModelTargetId(Int(target["chunkX"], "$targetObservation.target.chunkX", int.MinValue, int.MaxValue),
                Int(target["chunkY"], "$targetObservation.target.chunkY", int.MinValue, int.MaxValue),
                Int(target["chunkZ"], "$targetObservation.target.chunkZ", int.MinValue, int.MaxValue),
                Int(target["voxelIndex"], "$targetObservation.target.voxelIndex", 0, 4095),
                Key(target["stableKey"], "$targetObservation.target.stableKey"),
                Int(target["partIndex"], "$targetObservation.target.partIndex", 0, 0));
            // Rotations take four components and positions, scales and centres take three; each
            // component must pass the finite 32-bit check.
            string[] position = Bits(root["position"], "$targetObservation.position", 3);
            string[] rotation = Bits(root["rotation"], "$targetObservation.rotation", 4);
            string[] scale = Bits(root["scale"], "$targetObservation.scale", 3);
            string[] nativeRotation = Bits(root["nativeBakeRotationBits"], "$targetObservation.nativeBakeRotationBits", 4);
            string[] center = Bits(root["gatherCenter"], "$targetObservation.gatherCenter", 3);
            JArray samples = Array(root["samples"], "$targetObservation.samples");
            // The count is fixed before the loop, so the loop below fills all 27 slots of cells in
            // JSON order.
            if (samples.Count != 27) Fail("$targetObservation.samples", "requires exactly 27 samples");
            StaticModelCellSample[] cells = new StaticModelCellSample[27];
            for (int i = 0; i < samples.Count; i++)
            {
                string path = "$targetObservation.samples[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(samples[i], path);
                Fields(row, path, "x", "y", "z", "light", "torch", "tint");
                JArray tint = Array(row["tint"], path + ".tint"); if (tint.Count != 4) Fail(path + ".tint", "requires exactly four RGBA8 channels");
                // Each channel is range-checked to 0..255 before the checked byte cast, so the
                // cast cannot overflow; a tint of [255,128,0,255] becomes four bytes in that
                // order.
                byte[] rgba = new byte[4]; for (int j = 0; j < rgba.Length; j++) rgba[j] = checked((byte)Int(tint[j], path + ".tint[" + j.ToString(CultureInfo.InvariantCulture) + "]", 0, 255));
                // Coordinates are unbounded ints, while light and torch are limited to 0..255.
                cells[i] = new StaticModelCellSample(Int(row["x"], path + ".x", int.MinValue, int.MaxValue),
                    Int(row["y"], path + ".y", int.MinValue, int.MaxValue), Int(row["z"], path + ".z", int.MinValue, int.MaxValue),
                    Int(row["light"], path + ".light", 0, 255), Int(row["torch"], path + ".torch", 0, 255), rgba);
            }
            StaticModelMeshContent mesh = ReadMesh(Object(root["mesh"], "$targetObservation.mesh"), "$targetObservation.mesh");
            string[] materials = Strings(root["materialIdentities"], "$targetObservation.materialIdentities");
            string[] componentTypes = Strings(root["componentTypes"], "$targetObservation.componentTypes");
            bool active = Bool(root["active"], "$targetObservation.active");
            // Contract exceptions from the constructor are rethrown untouched, keeping their own
            // path; any other exception is reported at $targetObservation with its message
            // appended. The return default gives the catch branch a value after Fail.
            try { return new StaticModelTargetObservation(id, position, rotation, nativeRotation, scale, center, cells, mesh, materials, componentTypes, active); }
            catch (StaticModelReplayContractException) { throw; }
            catch (Exception exception) { Fail("$targetObservation", "invalid target observation: " + exception.Message); return default; }
        }

        /// <summary>
        /// Parses the $render sidecar. Both key lists must be sorted unique content keys, and every
        /// nonCustom key must also appear in usedKeys. The embedded terrain inputs must name the
        /// same pack and preset, and native source files must be listed in strictly ascending path
        /// order, each with one SHA.
        /// </summary>
        internal static StaticModelRenderInputs ValidateRender(JObject root)
        {
            Fields(root, "$render", "schemaVersion", "profile", "packKey", "presetKey",
                "usedKeys", "nonCustomKeys", "terrainInputs", "modelInputsSha256", "nativeSources");
            Int(root["schemaVersion"], "$render.schemaVersion", 1, 1);
            Literal(root["profile"], "$render.profile", "StaticModelAttachedRenderInputsV1");
            string pack = NonEmpty(root["packKey"], "$render.packKey");
            string preset = NonEmpty(root["presetKey"], "$render.presetKey");
            string[] used = SortedKeys(root["usedKeys"], "$render.usedKeys");
            string[] nonCustom = SortedKeys(root["nonCustomKeys"], "$render.nonCustomKeys");
            // The set makes the subset check linear: with usedKeys holding keys A and B,
            // nonCustomKeys [B] passes, while a key C outside usedKeys fails and is named in the
            // message.
            HashSet<string> usedSet = new HashSet<string>(used, StringComparer.Ordinal);
            foreach (string key in nonCustom)
                if (!usedSet.Contains(key)) Fail("$render.nonCustomKeys", "key is absent from usedKeys: " + key);
            // pack and preset are passed in so ReadTerrain can require its own copies to match
            // them exactly.
            var terrain = ReadTerrain(Object(root["terrainInputs"], "$render.terrainInputs"), "$render.terrainInputs", pack, preset);
            string modelSha = Sha(root["modelInputsSha256"], "$render.modelInputsSha256");
            JArray sources = Array(root["nativeSources"], "$render.nativeSources");
            var files = new List<StaticModelSourceFile>(); string previous = null;
            for (int i = 0; i < sources.Count; i++)
            {
                string path = "$render.nativeSources[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(sources[i], path); Fields(row, path, "path", "sha256");
                // Paths are compared ordinally, so a duplicate or any out-of-order entry fails at
                // the offending index.
                string sourcePath = NonEmpty(row["path"], path + ".path"); SortedAfter(previous, sourcePath, path + ".path"); previous = sourcePath;
                files.Add(new StaticModelSourceFile(sourcePath, Sha(row["sha256"], path + ".sha256")));
            }
            return new StaticModelRenderInputs(pack, preset, ReadOnly(used), ReadOnly(nonCustom), terrain,
                modelSha, ReadOnly(files));
        }

        /// <summary>
        /// Builds a recipe from a fixed field set. renderType must be one of the listed native
        /// names, prefabMaterial must be the literal PrefabMaterial, and offset, rotation, scale
        /// and offsetRandomRange each need exactly three finite float strings.
        /// </summary>
        private static StaticModelRecipe ReadRecipe(JObject obj, string path)
        {
            Fields(obj, path, "renderType", "prefabMaterial", "createGameObject", "computeLighting",
                "gpuInstancing", "isDynamic", "generateCollider", "generateNavMesh",
                "overrideMainTexture", "offset", "rotation", "scale", "offsetRandom",
                "offsetRandomRange", "offsetRandomVegetation", "rotationRandomY",
                "castShadows", "receiveShadows");
            string renderType = NonEmpty(obj["renderType"], path + ".renderType");
            // Ordinal Contains makes this case-sensitive, so a lower-case opaque is refused.
            if (!new[] { "Opaque", "Cutout", "Water", "CutoutCross", "Cloud", "Custom",
                "Opaque6tex", "Transp6tex", "Invisible", "OpaqueNoAO", "OpaqueAnimated", "Fluid" }.
                Contains(renderType, StringComparer.Ordinal)) Fail(path + ".renderType", "unknown native render type");
            return new StaticModelRecipe(renderType, LiteralValue(obj["prefabMaterial"], path + ".prefabMaterial", "PrefabMaterial"),
                Bool(obj["createGameObject"], path + ".createGameObject"),
                Bool(obj["computeLighting"], path + ".computeLighting"),
                Bool(obj["gpuInstancing"], path + ".gpuInstancing"),
                Bool(obj["isDynamic"], path + ".isDynamic"),
                Bool(obj["generateCollider"], path + ".generateCollider"),
                Bool(obj["generateNavMesh"], path + ".generateNavMesh"),
                Bool(obj["overrideMainTexture"], path + ".overrideMainTexture"),
                Bits(obj["offset"], path + ".offset", 3), Bits(obj["rotation"], path + ".rotation", 3),
                Bits(obj["scale"], path + ".scale", 3), Bool(obj["offsetRandom"], path + ".offsetRandom"),
                Bits(obj["offsetRandomRange"], path + ".offsetRandomRange", 3),
                Bool(obj["offsetRandomVegetation"], path + ".offsetRandomVegetation"),
                Bool(obj["rotationRandomY"], path + ".rotationRandomY"),
                Bool(obj["castShadows"], path + ".castShadows"),
                Bool(obj["receiveShadows"], path + ".receiveShadows"));
        }

        /// <summary>
        /// Node snapshots must list exactly Transform, MeshFilter and MeshRenderer in that order,
        /// so an extra component, a missing one or a different order all fail. The same reader
        /// serves model rows and prefab dependency content, so SameNode can compare them field by
        /// field.
        /// </summary>
        private static StaticModelNode ReadNode(JObject obj, string path)
        {
            Fields(obj, path, "activeSelf", "layer", "localPosition", "localRotation", "localScale",
                "componentTypes", "rendererEnabled", "shadowCastingMode", "receiveShadows");
            string[] components = Strings(obj["componentTypes"], path + ".componentTypes");
            if (!components.SequenceEqual(new[] { "Transform", "MeshFilter", "MeshRenderer" }, StringComparer.Ordinal))
                Fail(path + ".componentTypes", "expected exact Transform/MeshFilter/MeshRenderer census");
            string shadow = NonEmpty(obj["shadowCastingMode"], path + ".shadowCastingMode");
            if (!new[] { "Off", "On", "TwoSided", "ShadowsOnly" }.Contains(shadow, StringComparer.Ordinal))
                Fail(path + ".shadowCastingMode", "unknown shadow mode");
            return new StaticModelNode(Bool(obj["activeSelf"], path + ".activeSelf"),
                Int(obj["layer"], path + ".layer", 0, 31),
                Bits(obj["localPosition"], path + ".localPosition", 3),
                Bits(obj["localRotation"], path + ".localRotation", 4),
                Bits(obj["localScale"], path + ".localScale", 3), ReadOnly(components),
                Bool(obj["rendererEnabled"], path + ".rendererEnabled"), shadow,
                Bool(obj["receiveShadows"], path + ".receiveShadows"));
        }

        /// <summary>
        /// Maps kind to exactly one populated slot of the payload, in the positional order prefab,
        /// mesh, material, shader, texture; the other four arguments are null.
        /// ValidateCrossReferences reads only the slot matching the kind it has checked.
        /// </summary>
        private static StaticModelDependencyPayload ReadDependency(string kind, JObject content, string path)
        {
            switch (kind)
            {
            case "Prefab":
                // Prefab content has no reader of its own, so its field list is checked here
                // before the node, mesh identity and sorted material identities are read.
                Fields(content, path, "node", "meshIdentity", "materialIdentities");
                return new StaticModelDependencyPayload(new StaticModelPrefabContent(
                    ReadNode(Object(content["node"], path + ".node"), path + ".node"),
                    StableIdentity(String(content["meshIdentity"], path + ".meshIdentity"), path + ".meshIdentity"),
                    ReadOnly(IdentityArray(content["materialIdentities"], path + ".materialIdentities"))),
                    null, null, null, null);
            case "Mesh":
                return new StaticModelDependencyPayload(null, ReadMesh(content, path), null, null, null);
            case "Material":
                return new StaticModelDependencyPayload(null, null, ReadMaterial(content, path), null, null);
            case "Shader":
                return new StaticModelDependencyPayload(null, null, null, ReadShader(content, path), null);
            case "Texture":
                return new StaticModelDependencyPayload(null, null, null, null, ReadTexture(content, path));
            // Any kind outside the five cases fails; return default gives this branch a value
            // after Fail.
            default:
                Fail(path + ".kind", "unsupported dependency kind");
                return default;
            }
        }

        /// <summary>
        /// Checks one mesh: vertexCount 0..100000, a UInt16 or UInt32 index format, six finite
        /// bounds components, and exactly twelve vertex streams in StreamSemantics order, each
        /// sized to vertexCount. Submesh index streams must stay within the vertex range. Index
        /// counts are summed across submeshes and capped at 300000 per mesh.
        /// </summary>
        private static StaticModelMeshContent ReadMesh(JObject obj, string path)
        {
            Fields(obj, path, "vertexCount", "indexFormat", "bounds", "streams", "submeshes");
            int vertexCount = Int(obj["vertexCount"], path + ".vertexCount", 0, 100000);
            string indexFormat = NonEmpty(obj["indexFormat"], path + ".indexFormat");
            if (indexFormat != "UInt16" && indexFormat != "UInt32")
                Fail(path + ".indexFormat", "unsupported index format");
            string[] bounds = Bits(obj["bounds"], path + ".bounds", 6);
            JArray streams = Array(obj["streams"], path + ".streams");
            // The stream count is checked before the loop indexes streams[i], so the loop never
            // reads past the array.
            if (streams.Count != StreamSemantics.Length) Fail(path + ".streams", "must include all 12 vertex stream records");
            var parsedStreams = new List<StaticModelStream>();
            for (int i = 0; i < StreamSemantics.Length; i++)
            {
                string streamPath = path + ".streams[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                // index: false makes ReadStream require each present stream's count to equal
                // vertexCount.
                var stream = ReadStream(Object(streams[i], streamPath), streamPath, index: false, vertexCount, indexFormat);
                // The semantic is compared after the stream is parsed, so stream i must be
                // StreamSemantics[i]; absent streams still need their own record in their slot.
                if (stream.Semantic != StreamSemantics[i]) Fail(streamPath + ".semantic", "stream order or semantic is invalid");
                parsedStreams.Add(stream);
            }
            JArray submeshes = Array(obj["submeshes"], path + ".submeshes");
            var parsedSubmeshes = new List<StaticModelSubmesh>();
            long totalIndices = 0;
            for (int i = 0; i < submeshes.Count; i++)
            {
                string sub = path + ".submeshes[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(submeshes[i], sub);
                Fields(row, sub, "topology", "baseVertex", "firstVertex", "vertexCount", "bounds", "indices");
                string topology = NonEmpty(row["topology"], sub + ".topology");
                if (!new[] { "Triangles", "Quads", "Lines", "LineStrip", "Points" }.Contains(topology, StringComparer.Ordinal))
                    Fail(sub + ".topology", "unsupported mesh topology");
                int baseVertex = Int(row["baseVertex"], sub + ".baseVertex", int.MinValue, int.MaxValue);
                // Each value alone is capped at vertexCount, but their sum can still run past the
                // mesh, so the next check adds them as long: vertexCount 100 with firstVertex 90
                // and vertexCount 20 gives 110 and fails.
                int firstVertex = Int(row["firstVertex"], sub + ".firstVertex", 0, vertexCount);
                int subVertexCount = Int(row["vertexCount"], sub + ".vertexCount", 0, vertexCount);
                if (checked((long)firstVertex + subVertexCount) > vertexCount)
                    Fail(sub + ".vertexCount", "submesh vertex range exceeds mesh bounds");
                string[] subBounds = Bits(row["bounds"], sub + ".bounds", 6);
                // Index streams are read with a vertexCount of 0 because ReadStream skips the
                // vertex-count comparison when index is true.
                var indices = ReadStream(Object(row["indices"], sub + ".indices"), sub + ".indices", index: true, 0, indexFormat);
                // && binds tighter than ||, so Triangles needs a multiple of three indices and
                // Lines a multiple of two; other topologies accept any count.
                if (topology == "Triangles" && indices.Count % 3 != 0 || topology == "Lines" && indices.Count % 2 != 0)
                    Fail(sub + ".indices.count", "index count is incompatible with topology");
                // Every index plus baseVertex must land inside this mesh's vertex range.
                ValidateIndexValues(indices, baseVertex, vertexCount, sub + ".indices");
                // Running total across submeshes: two submeshes of 200000 indices each reach
                // 400000 and fail on the second.
                totalIndices = checked(totalIndices + indices.Count);
                if (totalIndices > 300000) Fail(sub + ".indices.count", "exceeds per-mesh index budget");
                parsedSubmeshes.Add(new StaticModelSubmesh(topology, baseVertex, firstVertex, subVertexCount,
                    ReadOnly(subBounds), indices));
            }
            return new StaticModelMeshContent(vertexCount, indexFormat, ReadOnly(bounds), ReadOnly(parsedStreams),
                ReadOnly(parsedSubmeshes));
        }

        /// <summary>
        /// Validates one stream record and returns it with its original base64 text. Absent streams
        /// must have zero dimension and count, encoding absent and no bytes. Present vertex streams
        /// must match vertexCount and a layout descriptor, and present index streams must be
        /// uint32le with four bytes per index. In every case the sha256 field must equal StreamHash
        /// over semantic, dimension, count, encoding and the decoded bytes.
        /// </summary>
        private static StaticModelStream ReadStream(JObject obj, string path, bool index, int vertexCount,
            string indexFormat)
        {
            Fields(obj, path, "semantic", "present", "dimension", "count", "encoding", "sha256", "dataBase64");
            string semantic = NonEmpty(obj["semantic"], path + ".semantic");
            bool present = Bool(obj["present"], path + ".present");
            int dimension = Int(obj["dimension"], path + ".dimension", 0, 4);
            int count = Int(obj["count"], path + ".count", 0, 300000);
            string encoding = NonEmpty(obj["encoding"], path + ".encoding");
            string sha = Sha(obj["sha256"], path + ".sha256");
            string base64 = String(obj["dataBase64"], path + ".dataBase64");
            // The cap is on base64 characters, 4*1024*1024 = 4194304, and is checked before
            // decoding, so oversized text is refused without allocating its bytes.
            if (base64.Length > 4 * 1024 * 1024) Fail(path + ".dataBase64", "stream exceeds byte budget");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64); }
            catch (FormatException) { Fail(path + ".dataBase64", "invalid base64 data"); return default; }
            // Round-tripping rejects any other spelling of the same bytes, such as embedded
            // whitespace that FromBase64String would skip, so each stream has one accepted text.
            if (Convert.ToBase64String(bytes) != base64)
                Fail(path + ".dataBase64", "base64 must use canonical encoding");
            if (!present)
            {
                // An absent stream must have dimension 0, count 0, no decoded bytes and the
                // encoding absent.
                if (dimension != 0 || count != 0 || bytes.Length != 0 || encoding != "absent")
                    Fail(path, "absent streams require zero count/dimension and empty bytes");
            }
            else
            {
                // Present streams need count and dimension both above zero; the upper limits
                // 300000 and 4 were applied when they were read.
                if (count == 0 || dimension == 0) Fail(path, "present streams require positive count and dimension");
                if (index)
                {
                    if (semantic != "Index" || dimension != 1) Fail(path, "index stream semantic and dimension are invalid");
                    if (encoding != "uint32le")
                        Fail(path + ".encoding", "submesh indices must use the canonical uint32le wire representation");
                    // The expected length comes from CheckedByteCount with the index count and a
                    // width of 4 bytes per uint32le index.
                    if (bytes.Length != StaticModelReplayContracts.CheckedByteCount(count, 4, path + ".count"))
                        Fail(path + ".dataBase64", "byte length does not match index count");
                }
                else
                {
                    if (count != vertexCount) Fail(path + ".count", "vertex stream count differs from mesh vertex count");
                    if (!ValidStreamEncoding(semantic, dimension, encoding))
                        Fail(path + ".encoding", "native vertex layout descriptor is missing or inconsistent");
                    // Colour elements have a fixed width of 4, one byte per rgba8 channel whatever
                    // the dimension. Other semantics derive their width from dimension through
                    // CheckedByteCount at four bytes per float component.
                    int elementWidth = semantic == "Color" ? 4 : StaticModelReplayContracts.CheckedByteCount(dimension, 4, path + ".dimension");
                    if (bytes.Length != StaticModelReplayContracts.CheckedByteCount(count, elementWidth, path + ".count"))
                        Fail(path + ".dataBase64", "byte length does not match stream count and dimension");
                    // Only float streams are scanned for NaN or infinity; Color bytes are RGBA8,
                    // and any byte value is valid.
                    if (semantic != "Color") ValidateFiniteFloatStream(bytes, path + ".dataBase64");
                }
            }
            // The ordinal comparison means the stored digest must be lowercase hex, exactly as
            // StreamHash writes it.
            if (!string.Equals(StreamHash(semantic, dimension, count, encoding, bytes), sha,
                StringComparison.Ordinal))
                Fail(path + ".sha256", "stream digest does not match semantic, layout and bytes");
            return new StaticModelStream(semantic, present, dimension, count, encoding, sha, base64);
        }

        /// <summary>
        /// Splits encoding on / into exactly four parts. The first part is checked per semantic and
        /// the second against the listed component formats. The third must equal dimension, and the
        /// fourth must be 0..3, with NumberStyles.None refusing signs and spaces. For example,
        /// float32le/Float32/3/0 is accepted for Position with dimension 3, and
        /// float32le/Float32/2/0 for UV0 with dimension 2.
        /// </summary>
        private static bool ValidStreamEncoding(string semantic, int dimension, string encoding)
        {
            string[] parts = encoding.Split('/');
            if (parts.Length != 4 || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int described) ||
                described != dimension || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int normalize) ||
                normalize < 0 || normalize > 3)
                return false;
            if (!new[] { "Float32", "Float16", "UNorm8", "SNorm8", "UInt8", "SInt8", "UNorm16", "SNorm16", "UInt16", "SInt16" }
                .Contains(parts[1], StringComparer.Ordinal)) return false;
            // Color must be rgba8 with dimension 4, and Tangent must be float32x4le with dimension
            // 4; any other semantic, such as Index, falls through to false.
            if (semantic == "Color") return dimension == 4 && parts[0] == "rgba8";
            if (semantic == "Tangent") return dimension == 4 && parts[0] == "float32x4le";
            // Position and Normal need dimension 3 exactly, while UV0..UV7 accept 2 to 4, all with
            // a float32le first part; UV5 with dimension 1 returns false.
            if ((semantic == "Position" || semantic == "Normal" || semantic.StartsWith("UV", StringComparison.Ordinal)) &&
                dimension >= (semantic.StartsWith("UV", StringComparison.Ordinal) ? 2 : 3) &&
                dimension <= (semantic.StartsWith("UV", StringComparison.Ordinal) ? 4 : 3))
                return parts[0] == "float32le";
            return false;
        }

        /// <summary>
        /// Reads each four-byte group as a little-endian float, reversing the copy first on
        /// big-endian hosts, and fails on the first NaN or infinity. A trailing group shorter than
        /// four bytes is not read.
        /// </summary>
        private static void ValidateFiniteFloatStream(byte[] bytes, string path)
        {
            for (int offset = 0; offset + 3 < bytes.Length; offset += 4)
            {
                byte[] value = new[] { bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3] };
                if (!BitConverter.IsLittleEndian) System.Array.Reverse(value);
                float floatValue = BitConverter.ToSingle(value, 0);
                if (float.IsNaN(floatValue) || float.IsInfinity(floatValue)) Fail(path, "stream contains NaN or infinity");
            }
        }

        /// <summary>
        /// Decodes the stored base64 again and assembles each index little-endian; the width is two
        /// only when the encoding is uint16le and four otherwise. Each value is widened to long
        /// before baseVertex is added, so a large unsigned index cannot wrap. With baseVertex -2,
        /// raw 5 becomes 3 and passes if vertexCount exceeds 3, while raw 1 becomes -1 and fails.
        /// </summary>
        private static void ValidateIndexValues(StaticModelStream indices, int baseVertex, int vertexCount, string path)
        {
            byte[] bytes = Convert.FromBase64String(indices.DataBase64);
            int width = indices.Encoding == "uint16le" ? 2 : 4;
            for (int offset = 0; offset < bytes.Length; offset += width)
            {
                long value = width == 2 ? bytes[offset] | (long)(bytes[offset + 1] << 8)
                    : bytes[offset] | (long)bytes[offset + 1] << 8 |
                    (long)bytes[offset + 2] << 16 | (long)bytes[offset + 3] << 24;
                value += baseVertex;
                if (value < 0 || value >= vertexCount) Fail(path + ".dataBase64", "index is outside the mesh vertex range");
            }
        }

        /// <summary>
        /// Digest covering layout and data together. The UTF-8 text of semantic, dimension, count
        /// and encoding, each followed by a NUL separator, is hashed with the raw bytes using
        /// SHA-256 and written as 64 lowercase hex digits. The separators keep fields apart:
        /// Position with dimension 3 and count 12 hashes a different preamble than dimension 31 and
        /// count 2.
        /// </summary>
        private static string StreamHash(
            string semantic,
            int dimension,
            int count,
            string encoding,
            byte[] bytes)
        {
            byte[] preamble = System.Text.Encoding.UTF8.GetBytes(
                semantic + "\0" +
                dimension.ToString(CultureInfo.InvariantCulture) + "\0" +
                count.ToString(CultureInfo.InvariantCulture) + "\0" +
                encoding + "\0"
            );
            byte[] payload = new byte[preamble.Length + bytes.Length];
            Buffer.BlockCopy(preamble, 0, payload, 0, preamble.Length);
            Buffer.BlockCopy(bytes, 0, payload, preamble.Length, bytes.Length);
            using var sha = System.Security.Cryptography.SHA256.Create();
            return string.Concat(sha.ComputeHash(payload).Select(value =>
                value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reads a material: shader identity, renderQueue 0..5000, sorted unique keywords, and
        /// properties sorted by name. Float, Range and Int take one value, Color and Vector four,
        /// Texture none, and any other type fails. Int values are read as JSON integers and all
        /// others as finite 32-bit float strings. Only Texture properties carry two-component
        /// textureScale and textureOffset; for other types those arrays must be empty and
        /// textureIdentity must be the string null.
        /// </summary>
        private static StaticModelMaterialContent ReadMaterial(JObject obj, string path)
        {
            Fields(obj, path, "shaderIdentity", "renderQueue", "keywords", "properties");
            string shader = StableIdentity(String(obj["shaderIdentity"], path + ".shaderIdentity"), path + ".shaderIdentity");
            int queue = Int(obj["renderQueue"], path + ".renderQueue", 0, 5000);
            string[] keywords = Strings(obj["keywords"], path + ".keywords");
            RequireSortedUnique(keywords, path + ".keywords");
            JArray propertiesToken = Array(obj["properties"], path + ".properties");
            var properties = new List<StaticModelMaterialProperty>();
            string previous = null;
            for (int i = 0; i < propertiesToken.Count; i++)
            {
                string propertyPath = path + ".properties[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(propertiesToken[i], propertyPath);
                Fields(row, propertyPath, "name", "type", "value", "textureIdentity", "textureScale",
                    "textureOffset");
                string name = NonEmpty(row["name"], propertyPath + ".name"); SortedAfter(previous, name, propertyPath + ".name"); previous = name;
                string type = String(row["type"], propertyPath + ".type");
                // valueCount -1 marks an unknown type; Vector gives 4, so its value array needs
                // exactly four entries.
                int valueCount = type == "Float" || type == "Range" || type == "Int" ? 1 :
                    type == "Color" || type == "Vector" ? 4 : type == "Texture" ? 0 : -1;
                if (valueCount < 0) Fail(propertyPath + ".type", "unsupported material property type");
                string[] values = System.Array.Empty<string>(); int[] integers = System.Array.Empty<int>();
                // For Int, the numbers go into integers and values stays empty, so the finite-bits
                // loop below checks nothing.
                if (type == "Int")
                {
                    JArray intValues = Array(row["value"], propertyPath + ".value");
                    integers = new int[intValues.Count];
                    for (int j = 0; j < intValues.Count; j++)
                        integers[j] = Int(intValues[j], propertyPath + ".value[" + j.ToString(CultureInfo.InvariantCulture) + "]",
                            int.MinValue, int.MaxValue);
                }
                else values = Strings(row["value"], propertyPath + ".value");
                if ((type == "Int" ? integers.Length : values.Length) != valueCount)
                    Fail(propertyPath + ".value", "material property has incorrect arity");
                foreach (string value in values) StaticModelReplayContracts.RequireFiniteBits(value, propertyPath + ".value", 32);
                string textureIdentity = String(row["textureIdentity"], propertyPath + ".textureIdentity");
                // A count of 0 for non-texture types requires an empty array in these fields.
                string[] scale = Bits(row["textureScale"], propertyPath + ".textureScale", type == "Texture" ? 2 : 0);
                string[] offset = Bits(row["textureOffset"], propertyPath + ".textureOffset", type == "Texture" ? 2 : 0);
                // A Texture property may still use null for an unassigned slot;
                // ValidateCrossReferences skips such properties when resolving texture
                // dependencies.
                if (type == "Texture" && textureIdentity != "null") StableIdentity(textureIdentity, propertyPath + ".textureIdentity");
                else if (textureIdentity != "null") Fail(propertyPath + ".textureIdentity", "unused texture identity must be literal null");
                properties.Add(new StaticModelMaterialProperty(name, type, ReadOnly(values), ReadOnly(integers),
                    textureIdentity, ReadOnly(scale), ReadOnly(offset)));
            }
            return new StaticModelMaterialContent(shader, queue, ReadOnly(keywords), ReadOnly(properties));
        }

        /// <summary>
        /// Reads a shader's name, source dependency hash and property schema. Schema names only
        /// need to be distinct, not sorted, and each entry's type must be one of the six material
        /// property types, with dimension 0..4.
        /// </summary>
        private static StaticModelShaderContent ReadShader(JObject obj, string path)
        {
            Fields(obj, path, "name", "propertySchema", "sourceDependencyHash");
            string name = NonEmpty(obj["name"], path + ".name"), sourceHash = Sha(obj["sourceDependencyHash"], path + ".sourceDependencyHash");
            JArray schema = Array(obj["propertySchema"], path + ".propertySchema");
            var properties = new List<StaticModelShaderProperty>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < schema.Count; i++)
            {
                string propertyPath = path + ".propertySchema[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(schema[i], propertyPath);
                Fields(row, propertyPath, "name", "type", "dimension");
                string propertyName = NonEmpty(row["name"], propertyPath + ".name");
                if (!names.Add(propertyName)) Fail(propertyPath + ".name", "duplicate shader property");
                string type = String(row["type"], propertyPath + ".type");
                if (!new[] { "Float", "Range", "Int", "Color", "Vector", "Texture" }.Contains(type, StringComparer.Ordinal))
                    Fail(propertyPath + ".type", "unsupported shader property type");
                int dimension = Int(row["dimension"], propertyPath + ".dimension", 0, 4);
                properties.Add(new StaticModelShaderProperty(propertyName, type, dimension));
            }
            return new StaticModelShaderContent(name, ReadOnly(properties), sourceHash);
        }

        /// <summary>
        /// Reads texture metadata with fixed bounds: width and height 1..16384, depth 1..2048,
        /// mipCount 1..32, anisoLevel 0..16, and mipMapBias as one finite float string. Format,
        /// filter and wrap modes only need to be non-empty.
        /// </summary>
        private static StaticModelTextureContent ReadTexture(JObject obj, string path)
        {
            Fields(obj, path, "dimension", "width", "height", "depth", "mipCount", "format",
                "isDataSRGB", "filterMode", "wrapU", "wrapV", "wrapW", "anisoLevel",
                "mipMapBias", "sourceDependencyHash", "importerJsonSha256");
            string dimension = NonEmpty(obj["dimension"], path + ".dimension");
            if (!new[] { "Tex2D", "Tex3D", "Cube", "Tex2DArray", "CubeArray" }.Contains(dimension, StringComparer.Ordinal))
                Fail(path + ".dimension", "unsupported texture dimension");
            return new StaticModelTextureContent(dimension, Int(obj["width"], path + ".width", 1, 16384),
                Int(obj["height"], path + ".height", 1, 16384), Int(obj["depth"], path + ".depth", 1, 2048),
                Int(obj["mipCount"], path + ".mipCount", 1, 32), NonEmpty(obj["format"], path + ".format"),
                Bool(obj["isDataSRGB"], path + ".isDataSRGB"), NonEmpty(obj["filterMode"], path + ".filterMode"),
                NonEmpty(obj["wrapU"], path + ".wrapU"), NonEmpty(obj["wrapV"], path + ".wrapV"),
                NonEmpty(obj["wrapW"], path + ".wrapW"), Int(obj["anisoLevel"], path + ".anisoLevel", 0, 16),
                Bit(obj["mipMapBias"], path + ".mipMapBias"), Sha(obj["sourceDependencyHash"], path + ".sourceDependencyHash"),
                Sha(obj["importerJsonSha256"], path + ".importerJsonSha256"));
        }

        /// <summary>
        /// Ties the parsed model sidecar together in a fixed order. Source budgets are checked over
        /// unique meshes, and coverage and model rows are matched in both directions. Each model is
        /// resolved to its Prefab, Mesh and Material dependencies, and each material to its Shader
        /// and Textures. Last, every dependency must have been reached. The referenced set grows
        /// along this walk, so the material pass must follow the model pass and the final loop must
        /// come last.
        /// </summary>
        private static void ValidateCrossReferences(List<StaticModelCoverageRow> coverage,
            List<StaticModelDefinition> models, List<StaticModelDependency> dependencies,
            Dictionary<string, StaticModelDefinition> modelByKey,
            Dictionary<string, StaticModelDependency> dependencyByIdentity)
        {
            long vertexTotal = 0, indexTotal = 0;
            // Budgets count each Mesh dependency once, since identities are unique, not once per
            // model using it: two models sharing one mesh of 1000 vertices add 1000.
            foreach (StaticModelDependency dependency in dependencies.Where(row => row.Kind == "Mesh"))
            {
                vertexTotal = checked(vertexTotal + dependency.Payload.Mesh.VertexCount);
                indexTotal = checked(indexTotal + dependency.Payload.Mesh.Submeshes.Sum(row => row.Indices.Count));
            }
            if (vertexTotal > 262144) Fail("$model.dependencies", "unique source vertex budget exceeded");
            if (indexTotal > 786432) Fail("$model.dependencies", "unique source index budget exceeded");
            Dictionary<string, StaticModelCoverageRow> coverageByKey = new Dictionary<string, StaticModelCoverageRow>(StringComparer.Ordinal);
            // Coverage keys are already unique from the sorted read, so Add cannot meet a
            // duplicate here.
            foreach (StaticModelCoverageRow row in coverage) coverageByKey.Add(row.Key, row);
            foreach (StaticModelCoverageRow row in coverage)
            {
                // A positive row needs a model row with the same key and an identical identity; a
                // negative row must have no model row at all.
                if (row.HasModel)
                {
                    if (!modelByKey.TryGetValue(row.Key, out StaticModelDefinition definition))
                        Fail("$model.coverage", "coverage points to missing model: " + row.Key);
                    if (!string.Equals(row.ModelIdentity, definition.ModelIdentity, StringComparison.Ordinal))
                        Fail("$model.coverage", "model identity differs from model row: " + row.Key);
                }
                else if (modelByKey.ContainsKey(row.Key))
                    Fail("$model.coverage", "no-model key also has a model row: " + row.Key);
            }
            // Together with the per-row checks above and the loop below, this makes positive
            // coverage rows and model rows match one to one.
            if (coverage.Count(row => row.HasModel) != models.Count) Fail("$model.coverage", "coverage and model definition counts differ");
            foreach (StaticModelDefinition model in models)
                if (!coverageByKey.TryGetValue(model.Key, out StaticModelCoverageRow row) || !row.HasModel)
                    Fail("$model.models." + model.Key + ".key", "model has no matching positive coverage row");
            HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
            foreach (StaticModelDefinition model in models)
            {
                // A model's identity must name a Prefab dependency whose node, mesh and material
                // list equal the model row exactly, so the model row repeats the prefab's own
                // graph.
                StaticModelDependency prefab = Dependency(dependencyByIdentity, model.ModelIdentity,
                    "$model.models." + model.Key + ".modelIdentity", "Prefab");
                referenced.Add(model.ModelIdentity);
                var content = prefab.Payload.Prefab;
                if (!SameNode(model.Node, content.Node) || model.MeshIdentity != content.MeshIdentity ||
                    !model.MaterialIdentities.SequenceEqual(content.MaterialIdentities, StringComparer.Ordinal))
                    Fail("$model.models." + model.Key, "model row does not match its prefab dependency graph");
                Dependency(dependencyByIdentity, model.MeshIdentity, "$model.models." + model.Key + ".meshIdentity", "Mesh");
                referenced.Add(model.MeshIdentity);
                foreach (string material in model.MaterialIdentities)
                {
                    Dependency(dependencyByIdentity, material, "$model.models." + model.Key + ".materialIdentities", "Material");
                    referenced.Add(material);
                }
            }
            foreach (StaticModelDependency dependency in dependencies)
            {
                // Only materials are walked here; a material not named by any model slot fails
                // before its shader is looked up.
                if (dependency.Kind != "Material") continue;
                if (!referenced.Contains(dependency.AssetIdentity)) Fail("$model.dependencies." + dependency.AssetIdentity, "material is not referenced by a model slot");
                StaticModelMaterialContent material = dependency.Payload.Material;
                StaticModelDependency shader = Dependency(dependencyByIdentity, material.ShaderIdentity,
                    "$model.dependencies." + dependency.AssetIdentity + ".content.shaderIdentity", "Shader");
                referenced.Add(dependency.AssetIdentity); referenced.Add(material.ShaderIdentity);
                // ToDictionary keys by name; shader property names were made unique in ReadShader.
                Dictionary<string, StaticModelShaderProperty> schema = shader.Payload.Shader.PropertySchema
                    .ToDictionary(row => row.Name, StringComparer.Ordinal);
                // Equal counts, plus every material property being found by name, give an exact
                // match: material names are unique from sorting, so no shader property can be left
                // unmatched.
                if (schema.Count != material.Properties.Count)
                    Fail("$model.dependencies." + dependency.AssetIdentity + ".content.properties", "material properties do not exactly match shader property schema");
                foreach (StaticModelMaterialProperty value in material.Properties)
                {
                    if (!schema.TryGetValue(value.Name, out StaticModelShaderProperty expected) || expected.Type != value.Type)
                        Fail("$model.dependencies." + dependency.AssetIdentity + ".content.properties." + value.Name, "property is missing from or differs from captured shader schema");
                    // The shader dimension must agree with the type's arity: a Color property
                    // needs dimension 4 and a Texture property dimension 0.
                    int arity = value.Type == "Float" || value.Type == "Range" || value.Type == "Int" ? 1 :
                        value.Type == "Color" || value.Type == "Vector" ? 4 : 0;
                    if (expected.Dimension != arity) Fail("$model.dependencies." + shader.AssetIdentity + ".content.propertySchema." + value.Name, "shader property arity differs from property type");
                    // Textures are reached only through non-null Texture properties; a Texture
                    // dependency used by none of them fails in the final loop.
                    if (value.Type == "Texture" && value.TextureIdentity != "null")
                    {
                        Dependency(dependencyByIdentity, value.TextureIdentity,
                            "$model.dependencies." + dependency.AssetIdentity + ".content.properties." + value.Name + ".textureIdentity", "Texture");
                        referenced.Add(value.TextureIdentity);
                    }
                }
            }
            // Anything not reached through a model, its prefab, mesh and materials, or a
            // material's shader and textures is rejected, so the dependency list holds no extra
            // assets.
            foreach (StaticModelDependency dependency in dependencies)
                if (!referenced.Contains(dependency.AssetIdentity))
                    Fail("$model.dependencies." + dependency.AssetIdentity, "unreferenced dependency is not allowed");
        }

        /// <summary>
        /// Resolves identity to a registered dependency and requires its kind to match; the
        /// reported path names the referencing field, not the dependency row.
        /// </summary>
        private static StaticModelDependency Dependency(
            Dictionary<string, StaticModelDependency> all,
            string identity,
            string path,
            string kind)
        {
            if (!all.TryGetValue(identity, out StaticModelDependency row))
            {
                Fail(path, "dependency identity is not registered");
                return null;
            }
            if (row.Kind != kind) Fail(path, "dependency kind is not " + kind);
            return row;
        }

        /// <summary>
        /// Compares every node field, with vectors and component lists compared element by element
        /// as ordinal strings, so float components must be spelled identically.
        /// </summary>
        private static bool SameNode(StaticModelNode a, StaticModelNode b)
        {
            return a.ActiveSelf == b.ActiveSelf && a.Layer == b.Layer &&
                a.RendererEnabled == b.RendererEnabled &&
                a.ShadowCastingMode == b.ShadowCastingMode &&
                a.ReceiveShadows == b.ReceiveShadows &&
                a.LocalPosition.SequenceEqual(b.LocalPosition, StringComparer.Ordinal) &&
                a.LocalRotation.SequenceEqual(b.LocalRotation, StringComparer.Ordinal) &&
                a.LocalScale.SequenceEqual(b.LocalScale, StringComparer.Ordinal) &&
                a.ComponentTypes.SequenceEqual(b.ComponentTypes, StringComparer.Ordinal);
        }

        /// <summary>
        /// Reads the terrain inputs embedded in the render sidecar. Each authored definition is
        /// first validated, dependencies and then render fields, and only afterwards converted by
        /// the Read helpers. Those helpers cast and index without checks of their own, so they
        /// depend on that order.
        /// </summary>
        private static StaticModelTerrainInputs ReadTerrain(JObject obj, string path, string pack, string preset)
        {
            Fields(obj, path, "schemaVersion", "profile", "pack", "presetKey", "phase",
                "authoredDefinitions");
            Int(obj["schemaVersion"], path + ".schemaVersion", 1, 1);
            Literal(obj["profile"], path + ".profile", "FiniteTerrainMesherInputsV1");
            if (String(obj["pack"], path + ".pack") != pack) Fail(path + ".pack", "pack differs from render sidecar");
            if (String(obj["presetKey"], path + ".presetKey") != preset) Fail(path + ".presetKey", "preset differs from render sidecar");
            // phase must be the literal prepared.
            string phase = LiteralValue(obj["phase"], path + ".phase", "prepared");
            JArray authored = Array(obj["authoredDefinitions"], path + ".authoredDefinitions");
            var definitions = new List<StaticModelTerrainDefinition>();
            string previous = null;
            for (int i = 0; i < authored.Count; i++)
            {
                string definitionPath = path + ".authoredDefinitions[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                JObject row = Object(authored[i], definitionPath);
                Fields(row, definitionPath, "key", "definitionAsset", "dependencies", "renderFields");
                string key = Key(row["key"], definitionPath + ".key"); SortedAfter(previous, key, definitionPath + ".key"); previous = key;
                string asset = String(row["definitionAsset"], definitionPath + ".definitionAsset");
                // definitionAsset may be the string null; otherwise it must be a full asset
                // identity.
                if (asset != "null") StableIdentity(asset, definitionPath + ".definitionAsset");
                JObject dependencies = Object(row["dependencies"], definitionPath + ".dependencies");
                ValidateTerrainDependencies(dependencies, definitionPath + ".dependencies");
                JObject fields = Object(row["renderFields"], definitionPath + ".renderFields");
                ValidateTerrainRenderFields(fields, definitionPath + ".renderFields");
                definitions.Add(new StaticModelTerrainDefinition(
                    key,
                    asset,
                    ReadTerrainDependencies(dependencies),
                    ReadTerrainFields(fields)));
            }
            return new StaticModelTerrainInputs(pack, preset, phase, ReadOnly(definitions));
        }

        /// <summary>
        /// Checks a terrain definition's dependency object. The three material fields are optional
        /// identities. textures must hold an animationFrames array plus exactly the Texture2D field
        /// names reported by ExpectedTextureFields, each an optional identity. Unknown names fail
        /// while the properties are walked, and missing ones fail in the two presence checks
        /// afterwards.
        /// </summary>
        private static void ValidateTerrainDependencies(JObject obj, string path)
        {
            Fields(obj, path, "materialProfile", "secondaryMaterialProfile", "overrideMaterial", "textures");
            foreach (string field in new[] { "materialProfile", "secondaryMaterialProfile", "overrideMaterial" })
            {
                string value = String(obj[field], path + "." + field);
                if (value != "null") StableIdentity(value, path + "." + field);
            }
            JObject textures = Object(obj["textures"], path + ".textures");
            foreach (JProperty property in textures.Properties())
            {
                string texturePath = path + ".textures." + property.Name;
                if (property.Name == "animationFrames")
                {
                    // Each frame must have exactly top, side and bottom, each an optional
                    // identity; an empty frame array is accepted.
                    JArray frames = Array(property.Value, texturePath);
                    for (int frameIndex = 0; frameIndex < frames.Count; frameIndex++)
                    {
                        string framePath = texturePath + "[" + frameIndex.ToString(CultureInfo.InvariantCulture) + "]";
                        JObject frame = Object(frames[frameIndex], framePath);
                        Fields(frame, framePath, "top", "side", "bottom");
                        foreach (string face in new[] { "top", "side", "bottom" })
                            ValidateOptionalIdentity(frame[face], framePath + "." + face);
                    }
                }
                else
                {
                    // ExpectedTextureFields is recomputed by reflection for each property checked.
                    if (!ExpectedTextureFields().Contains(property.Name, StringComparer.Ordinal))
                        Fail(texturePath, "unknown terrain texture dependency field");
                    ValidateOptionalIdentity(property.Value, texturePath);
                }
            }
            if (textures.Property("animationFrames", StringComparison.Ordinal) == null)
                Fail(path + ".textures.animationFrames", "required field is missing");
            foreach (string field in ExpectedTextureFields())
                if (textures.Property(field, StringComparison.Ordinal) == null)
                    Fail(path + ".textures." + field, "required texture dependency field is missing");
        }

        /// <summary>
        /// Derives the required texture field names from VoxelDefinition by reflection: public
        /// instance fields typed Texture2D whose names begin with texture, sorted ordinally. Adding
        /// or renaming such a field on VoxelDefinition changes which terrain JSON is accepted.
        /// </summary>
        private static string[] ExpectedTextureFields()
        {
            return typeof(VoxelDefinition)
                .GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Where(field => field.FieldType == typeof(Texture2D) &&
                    field.Name.StartsWith("texture", StringComparison.Ordinal))
                .Select(field => field.Name)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Requires exactly the listed render field names and checks each value's type by its name.
        /// Names ending in Bits are finite float strings, and renderType and vegetationWindMode are
        /// non-empty strings. opaque is an int in 0..255. animationSpeed, horizontalSpreadLimit,
        /// names ending in Grow and texturesPackingSize may be any int, and every other field is a
        /// boolean.
        /// </summary>
        private static void ValidateTerrainRenderFields(JObject obj, string path)
        {
            string[] expected = new[]
            {
                "renderType","opaque","occludesTop","occludesBottom","occludesLeft","occludesRight",
                "occludesForward","occludesBack","alphaBits","colorVariationBits","animationSpeed",
                "horizontalSpreadLimit","showFoam","windAnimation","vegetationWindMode",
                "vegetationMinHeightBits","vegetationMaxHeightBits","vegetationMinWidthBits",
                "vegetationMaxWidthBits","vegetationMinGrow","vegetationMaxGrow","offsetRandomVegetation",
                "rotationAffectsGeometryOnly","isUpsideDown","supportsBevel","overrideMaterial",
                "texturesByMaterial","overrideMaterialGreedyMeshing","texturesCustomPacking",
                "texturesPackingSize","texturesPackingScaleBits","texturesPackingNormalMap",
                "texturesPackingReliefMap","texturesPackingPBRMap","worldSpaceUVs","disableAntiTiling",
                "generateCollider","generateColliders","generateNavMesh","navigatable","usesDenseLeaves"
            };
            Fields(obj, path, expected);
            foreach (JProperty property in obj.Properties())
            {
                string fieldPath = path + "." + property.Name;
                // The Bits suffix is tested first, so texturesPackingScaleBits is read as a float
                // string rather than falling to a later branch.
                if (property.Name.EndsWith("Bits", StringComparison.Ordinal)) Bit(property.Value, fieldPath);
                else if (property.Name == "renderType" || property.Name == "vegetationWindMode") NonEmpty(property.Value, fieldPath);
                else if (property.Name == "opaque") Int(property.Value, fieldPath, 0, 255);
                else if (property.Name == "animationSpeed" || property.Name == "horizontalSpreadLimit" ||
                    property.Name.EndsWith("Grow", StringComparison.Ordinal) || property.Name == "texturesPackingSize")
                    Int(property.Value, fieldPath, int.MinValue, int.MaxValue);
                else Bool(property.Value, fieldPath);
            }
        }

        /// <summary>
        /// Converts terrain dependencies that have already been validated, so the casts and the
        /// generic $. paths never meet unchecked input. Texture properties are sorted ordinally by
        /// name, making the reference list independent of JSON property order; animation frames
        /// keep their array order.
        /// </summary>
        private static StaticModelTerrainDependencies ReadTerrainDependencies(JObject obj)
        {
            JObject textures = (JObject)obj["textures"];
            var references = new List<StaticModelTerrainTextureReference>();
            var frames = new List<StaticModelTerrainAnimationFrame>();
            foreach (JProperty property in textures.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
            {
                if (property.Name == "animationFrames")
                {
                    foreach (JObject frame in (JArray)property.Value)
                        frames.Add(new StaticModelTerrainAnimationFrame(
                            String(frame["top"], "$.top"),
                            String(frame["side"], "$.side"),
                            String(frame["bottom"], "$.bottom")));
                }
                else references.Add(new StaticModelTerrainTextureReference(
                    property.Name, String(property.Value, "$.textures." + property.Name)));
            }
            return new StaticModelTerrainDependencies(
                String(obj["materialProfile"], "$.materialProfile"),
                String(obj["secondaryMaterialProfile"], "$.secondaryMaterialProfile"),
                String(obj["overrideMaterial"], "$.overrideMaterial"),
                ReadOnly(references),
                ReadOnly(frames));
        }

        /// <summary>
        /// Turns validated render fields into name, encoding and value triples sorted by name. The
        /// encoding follows the same name rules as validation, with booleans told apart from
        /// integers by token type. String tokens keep their text, and other tokens are written as
        /// compact JSON, so true stays true and 12 stays 12.
        /// </summary>
        private static IReadOnlyList<StaticModelTerrainField> ReadTerrainFields(JObject obj)
        {
            var fields = new List<StaticModelTerrainField>();
            foreach (JProperty property in obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
            {
                string encoding = property.Name.EndsWith("Bits", StringComparison.Ordinal) ? "Float32Bits" :
                    property.Name == "renderType" || property.Name == "vegetationWindMode" ? "Enum" :
                    property.Value.Type == JTokenType.Boolean ? "Boolean" : "Integer";
                string value = property.Value.Type == JTokenType.String ? property.Value.Value<string>() :
                    property.Value.ToString(Newtonsoft.Json.Formatting.None);
                fields.Add(new StaticModelTerrainField(property.Name, encoding, value));
            }
            return ReadOnly(fields);
        }

        /// <summary>
        /// The string null marks an empty slot; anything else must be a full asset identity.
        /// </summary>
        private static void ValidateOptionalIdentity(JToken token, string path)
        {
            string value = String(token, path);
            if (value != "null") StableIdentity(value, path);
        }
        /// <summary>
        /// Each entry must be a well-formed identity, and the list must be strictly
        /// ordinal-ascending.
        /// </summary>
        private static string[] IdentityArray(JToken token, string path)
        {
            string[] values = Strings(token, path);
            foreach (string value in values) StableIdentity(value, path);
            RequireSortedUnique(values, path);
            return values;
        }

        /// <summary>
        /// Wraps each string in a JValue so Key's content-key rules apply, then requires ordinal
        /// order without repeats.
        /// </summary>
        private static string[] SortedKeys(JToken token, string path)
        {
            string[] values = Strings(token, path);
            foreach (string value in values) Key(new JValue(value), path);
            RequireSortedUnique(values, path);
            return values;
        }

        /// <summary>
        /// A content key must be 1 to 256 characters and come back unchanged from ContentKey.Parse,
        /// so any spelling that Parse would rewrite is refused. Contract exceptions are rethrown so
        /// their path and reason survive; any other exception from parsing becomes content key is
        /// invalid.
        /// </summary>
        private static string Key(JToken token, string path)
        {
            string value = String(token, path);
            if (value.Length == 0 || value.Length > 256) Fail(path, "content key length is invalid");
            try { if (ContentKey.Parse(value).Value != value) Fail(path, "content key is not canonical"); }
            catch (StaticModelReplayContractException) { throw; }
            catch (Exception) { Fail(path, "content key is invalid"); }
            return value;
        }

        /// <summary>
        /// An asset identity is three colon-separated parts: 32 lowercase hex digits, a decimal
        /// long, and 32 lowercase hex digits. The middle part must be the canonical invariant
        /// spelling of its value, so -5 is accepted, while +5, 05 or a padded 5 parse but differ
        /// from 5 when printed back.
        /// </summary>
        private static string StableIdentity(string value, string path)
        {
            string[] parts = value.Split(':');
            if (parts.Length != 3 || parts[0].Length != 32 || parts[2].Length != 32 ||
                parts[0].Any(c => !IsLowerHex(c)) || parts[2].Any(c => !IsLowerHex(c)))
                Fail(path, "expected guid:localFileId:dependencyHash asset identity");
            long localFileId;
            if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out localFileId))
                Fail(path, "invalid asset local file id");
            if (!string.Equals(localFileId.ToString(CultureInfo.InvariantCulture), parts[1], StringComparison.Ordinal))
                Fail(path, "asset local file id must use canonical decimal spelling");
            return value;
        }

        /// <summary>
        /// Uppercase hex is excluded, so each identity has one spelling.
        /// </summary>
        private static bool IsLowerHex(char value) => value is >= '0' and <= '9' or >= 'a' and <= 'f';

        /// <summary>
        /// Checks each adjacent pair through SortedAfter and reports the index of the later
        /// element; empty and single-element arrays pass.
        /// </summary>
        private static void RequireSortedUnique(string[] values, string path)
        {
            for (int i = 1; i < values.Length; i++)
                SortedAfter(values[i - 1], values[i], path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]");
        }

        /// <summary>
        /// A comparison result of zero or more fails, so duplicates and descending order are both
        /// caught by one test. Ordinal order compares UTF-16 code units, so B sorts before a, and
        /// the list a, B fails.
        /// </summary>
        private static void SortedAfter(string previous, string current, string path)
        {
            if (previous != null && string.CompareOrdinal(previous, current) >= 0)
                Fail(path, "values must be unique and ordinal-sorted");
        }

        /// <summary>
        /// Requires exactly count strings, each accepted by RequireFiniteBits as a finite 32-bit
        /// value; a count of 0 demands an empty array.
        /// </summary>
        private static string[] Bits(JToken token, string path, int count)
        {
            string[] values = Strings(token, path);
            if (values.Length != count) Fail(path, "wrong number of float components");
            foreach (string value in values) StaticModelReplayContracts.RequireFiniteBits(value, path, 32);
            return values;
        }

        /// <summary>
        /// Single-value form of Bits, used for lone float fields such as mipMapBias and terrain
        /// Bits fields.
        /// </summary>
        private static string Bit(JToken token, string path)
        {
            string value = String(token, path);
            StaticModelReplayContracts.RequireFiniteBits(value, path, 32);
            return value;
        }

        /// <summary>
        /// Requires an array in which every element reads as a string, and reports the element
        /// index in the path.
        /// </summary>
        private static string[] Strings(JToken token, string path)
        {
            JArray array = Array(token, path);
            string[] values = new string[array.Count];
            for (int i = 0; i < array.Count; i++)
                values[i] = String(array[i], path + "[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            return values;
        }

        private static int Int(JToken token, string path, int min, int max)
        {
            return StaticModelReplayContracts.ReadIntValue(token, path, min, max);
        }

        private static bool Bool(JToken token, string path)
        {
            return StaticModelReplayContracts.ReadBoolValue(token, path);
        }

        private static string String(JToken token, string path)
        {
            return StaticModelReplayContracts.ReadStringValue(token, path);
        }

        /// <summary>
        /// Whitespace-only text is refused as well as empty text.
        /// </summary>
        private static string NonEmpty(JToken token, string path)
        {
            string value = String(token, path); if (string.IsNullOrWhiteSpace(value)) Fail(path, "value must not be empty");
            return value;
        }

        private static string LiteralValue(JToken token, string path, string expected)
        {
            string value = String(token, path); if (value != expected) Fail(path, "expected literal " + expected);
            return value;
        }

        private static void Literal(JToken token, string path, string expected)
        {
            LiteralValue(token, path, expected);
        }

        private static string Sha(JToken token, string path)
        {
            string value = String(token, path);
            StaticModelReplayContracts.RequireSha(value, path);
            return value;
        }

        /// <summary>
        /// A missing token and a token of another type both fail here, because the as cast yields
        /// null for either.
        /// </summary>
        private static JArray Array(JToken token, string path)
        {
            JArray array = token as JArray; if (array == null) Fail(path, "expected an array"); return array;
        }

        private static JObject Object(JToken token, string path)
        {
            JObject value = token as JObject; if (value == null) Fail(path, "expected an object"); return value;
        }

        private static void Fields(JObject obj, string path, params string[] fields)
        {
            StaticModelReplayContracts.RequireFields(obj, path, fields);
        }

        /// <summary>
        /// Every rule in this class reports through this one method with a JSON path and a reason.
        /// </summary>
        private static void Fail(string path, string reason)
        {
            StaticModelReplayContracts.Fail(path, reason);
        }

        /// <summary>
        /// ToArray copies the elements, so the read-only view does not follow later changes to the
        /// source list.
        /// </summary>
        private static IReadOnlyList<T> ReadOnly<T>(IEnumerable<T> values)
        {
            return System.Array.AsReadOnly(values.ToArray());
        }
    }
}
