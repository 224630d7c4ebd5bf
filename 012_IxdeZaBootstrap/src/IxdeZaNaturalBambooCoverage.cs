/*
 * Builds a frozen expectation of where the BambooGrove biome should naturally propose bamboo
 * trees, then checks that the voxel engine's own tree queue places those trees. Prepare runs as a
 * coroutine: it validates the disabled singleton environment and copies the landmark generation
 * plan and the bamboo models. It then scans every column of the finite world for proposals clear
 * of that plan and writes the snapshot with its SHA-256. Next it loads the candidate chunks so the
 * engine queues tree requests, reads that queue by reflection, and records the voxels at each
 * tree's projected bamboo bit positions. VerifyJson later rereads those voxels, judges each
 * request, writes a diagnostic file and throws if no tree passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    // Proposal snapshot plus queued-model provenance; not exclusion-closure truth.
    public sealed class IxdeZaNaturalBambooCoverage
    {
        /// <summary>
        /// Bounds for the scan: at most 262144 columns, one coroutine yield every 256 columns, at
        /// most 8 candidates per model, and 16-voxel chunks for every chunk coordinate in this
        /// class.
        /// </summary>
        private const int MaxColumns = 262144, YieldColumns = 256, CandidateLimitPerModel = 8, ChunkSize = 16;
        /// <summary>
        /// Lookup flags for every reflective field read here, so private instance fields of engine
        /// types are reachable.
        /// </summary>
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly VoxelPlayEnvironment _environment;
        private readonly string _outputDirectory;
        /// <summary>
        /// Plan geometry as read in Prepare; VerifyJson tests roots against this copy, not the live
        /// plan.
        /// </summary>
        private readonly PlanRow[] _plan;
        /// <summary>
        /// Bamboo models with their own copied bit arrays, sorted by name; VerifyJson resolves
        /// request model names against these.
        /// </summary>
        private readonly FrozenModel[] _frozenModels;
        /// <summary>
        /// Keys of the form "chunkX,chunkZ" for every candidate column, used to tell whether a
        /// queued root lands in a scanned candidate chunk.
        /// </summary>
        private readonly HashSet<string> _candidateChunkKeys;
        private readonly string _expectedFile, _expectedSha;
        private readonly VoxelDefinition _culm, _tip, _leaf;
        /// <summary>
        /// Queued bamboo requests captured by Prepare, each with its prior voxel readings;
        /// VerifyJson fills in their outcomes in place.
        /// </summary>
        private readonly List<RequestRow> _requests;

        /// <summary>
        /// File name and lowercase hex SHA-256 of the snapshot that Prepare wrote.
        /// </summary>
        public string ExpectedSnapshotFile { get { return _expectedFile; } }
        public string ExpectedSnapshotSha256 { get { return _expectedSha; } }

        /// <summary>
        /// Only reached from Prepare, after every argument has been validated and captured.
        /// </summary>
        private IxdeZaNaturalBambooCoverage(VoxelPlayEnvironment environment, string outputDirectory,
            PlanRow[] plan, CandidateRow[] candidates, FrozenModel[] frozenModels, string expectedFile, string expectedSha, VoxelDefinition culm,
            VoxelDefinition tip, VoxelDefinition leaf, List<RequestRow> requests)
        {
            _environment = environment; _outputDirectory = outputDirectory; _plan = plan; _frozenModels = frozenModels; _expectedFile = expectedFile;
            _expectedSha = expectedSha; _culm = culm; _tip = tip; _leaf = leaf; _requests = requests;
            _candidateChunkKeys = BuildCandidateChunkKeys(candidates);
        }

        /// <summary>
        /// Must be driven to completion; the callback receives the instance only if no check
        /// throws, so a failure surfaces as an exception from the enumerator.
        /// </summary>
        public static IEnumerator Prepare(VoxelPlayEnvironment environment, string outputDirectory, Action<IxdeZaNaturalBambooCoverage> ready)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            if (string.IsNullOrWhiteSpace(outputDirectory) || !System.IO.Path.IsPathFullyQualified(outputDirectory))
                throw new ArgumentException("Coverage output directory must be absolute.", "outputDirectory");
            if (ready == null) throw new ArgumentNullException("ready");
            // Requires an initialized environment that is not enabled; the argument and state
            // checks all run before any directory or file is created.
            if (!environment.initialized || environment.enabled)
                throw new InvalidOperationException("Natural bamboo coverage requires the initialized, disabled generation environment.");
            // Reads the engine's private static singleton by reflection; a missing field or a
            // different stored environment fails the check.
            FieldInfo singleton = typeof(VoxelPlayEnvironment).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
            if (singleton == null || singleton.GetValue(null) != environment)
                throw new InvalidOperationException("Natural bamboo coverage requires the active singleton environment.");
            // The tree queue must start empty, because CaptureBambooRequests later reads whatever
            // the queue holds and entries present now would mix into that capture.
            if (environment.treesInCreationQueueCount != 0)
                throw new InvalidOperationException("Natural bamboo expected state must be frozen before any native tree producer requests.");
            // Creates the output directory if absent, before the snapshot or diagnostic is written
            // there.
            System.IO.Directory.CreateDirectory(outputDirectory);

            // Exactly one detail generator may have a resolved layout: none gives null and this
            // throws, while more than one throws inside the helper.
            IsekaiLandmarkGenerator landmark = FindSingleResolvedLandmark(environment.world.detailGenerators);
            if (landmark == null) throw new System.IO.InvalidDataException("Natural bamboo coverage requires one resolved Isekai landmark plan.");
            // Copies each plan entry's endpoints, width and bounds; only the min/max bounds take
            // part in the intersection tests, the rest goes into the snapshot.
            var planRows = new List<PlanRow>();
            foreach (IsekaiGenerationPlanEntry entry in landmark.GenerationPlan)
                planRows.Add(new PlanRow
                {
                    stableKey = entry.StableKey.Value, startX = entry.Start.x, startZ = entry.Start.y, viaX = entry.Via.x, viaZ = entry.Via.y,
                    endX = entry.End.x, endZ = entry.End.y, halfWidth = entry.HalfWidth, hasVia = entry.HasVia, isRoute = entry.IsRoute,
                    minX = entry.MinX, maxX = entry.MaxX, minZ = entry.MinZ, maxZ = entry.MaxZ
                });
            PlanRow[] plan = planRows.ToArray();
            if (plan.Length == 0) throw new System.IO.InvalidDataException("Resolved Isekai GenerationPlan is empty.");

            // Loads the three bamboo voxel definitions by resource path; every later check
            // compares against these exact instances by reference or by their names.
            VoxelDefinition culm = Resources.Load<VoxelDefinition>("Worlds/Isekai/Voxels/BambooCulm");
            VoxelDefinition tip = Resources.Load<VoxelDefinition>("Worlds/Isekai/Voxels/BambooCulmTip");
            VoxelDefinition leaf = Resources.Load<VoxelDefinition>("Worlds/Isekai/Voxels/BambooLeaf");
            if (culm == null || tip == null || leaf == null)
                throw new System.IO.InvalidDataException("Exact Isekai BambooCulm, BambooCulmTip, and BambooLeaf definitions must resolve.");
            // BambooGrove must appear once, list trees and have positive density, since the scan
            // divides the random value by that density.
            BiomeDefinition bamboo = FindSingleBambooBiome(environment.world.biomes);
            if (bamboo == null || bamboo.trees == null || bamboo.trees.Length == 0 || bamboo.treeDensity <= 0f)
                throw new System.IO.InvalidDataException("Active world has no BambooGrove natural tree population.");
            var seen = new HashSet<ModelDefinition>();
            var bambooModelList = new List<ModelDefinition>();
            // Keeps only models whose bits use all three bamboo definitions; a model listed more
            // than once is kept once.
            for (int i = 0; i < bamboo.trees.Length; i++)
            {
                ModelDefinition model = bamboo.trees[i].tree;
                if (model == null || model.bits == null || !HasAllBambooVoxels(model.bits, culm, tip, leaf)) continue;
                if (seen.Add(model)) bambooModelList.Add(model);
            }
            // Ordinal name order makes the model list, and so the snapshot JSON and its hash,
            // independent of the biome's listing order.
            bambooModelList.Sort(delegate (ModelDefinition left, ModelDefinition right) { return StringComparer.Ordinal.Compare(left.name, right.name); });
            ModelDefinition[] models = bambooModelList.ToArray();
            if (models.Length == 0) throw new System.IO.InvalidDataException("No BambooGrove natural model contains all three authored bamboo voxel definitions.");
            var frozenModels = new FrozenModel[models.Length];
            var modelRows = new ModelRow[models.Length];
            for (int i = 0; i < models.Length; i++)
            {
                ModelDefinition source = models[i];
                var bits = new ModelBit[source.bits.Length];
                // The frozen entry holds its own array rather than the model's, so replacing or
                // reordering the source array does not change it.
                Array.Copy(source.bits, bits, source.bits.Length);
                FrozenModel frozen = new FrozenModel
                {
                    source = source, sizeX = source.sizeX, sizeZ = source.sizeZ, offsetX = source.offsetX, offsetY = source.offsetY,
                    offsetZ = source.offsetZ, randomRotation = source.treeRandomRotation, fitToTerrain = source.fitToTerrain, bits = bits
                };
                frozenModels[i] = frozen;
                // Serializable mirror of the bits for the snapshot, naming each voxel definition
                // or null.
                var rows = new BitRow[bits.Length];
                for (int bit = 0; bit < bits.Length; bit++)
                {
                    ModelBit current = bits[bit];
                    rows[bit] = new BitRow
                    {
                        voxelIndex = current.voxelIndex,
                        voxel = current.voxelDefinition == null ? null : current.voxelDefinition.name
                    };
                }
                modelRows[i] = new ModelRow
                {
                    name = source.name, sizeX = frozen.sizeX, sizeZ = frozen.sizeZ, offsetX = frozen.offsetX,
                    offsetY = frozen.offsetY, offsetZ = frozen.offsetZ, randomRotation = frozen.randomRotation,
                    fitToTerrain = frozen.fitToTerrain, bits = rows
                };
            }

            // Scans the world box shrunk by 8 voxels per side and rounded inward to whole columns;
            // center x 0 with extents x 100 gives columns -92 to 92, 185 in all.
            Vector3 center = environment.world.center, extents = environment.world.extents;
            int minX = Mathf.CeilToInt(center.x - extents.x + 8f), maxX = Mathf.FloorToInt(center.x + extents.x - 8f);
            int minZ = Mathf.CeilToInt(center.z - extents.z + 8f), maxZ = Mathf.FloorToInt(center.z + extents.z - 8f);
            // The count is computed in long so a huge box cannot overflow before the bound check;
            // infinite worlds are refused outright.
            long columnsLong = (long)(maxX - minX + 1) * (long)(maxZ - minZ + 1);
            if (environment.world.infinite || columnsLong < 1L || columnsLong > MaxColumns)
                throw new System.IO.InvalidDataException("Natural bamboo finite-world scan exceeds the 262144-column bound.");
            var perModel = new Dictionary<ModelDefinition, int>();
            var candidates = new List<CandidateRow>();
            int columns = 0;
            // A 90-second wall-clock budget for the scan; the column counter is a second guard on
            // the same loop.
            float deadline = Time.realtimeSinceStartup + 90f;
            for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
            {
                if (++columns > MaxColumns || Time.realtimeSinceStartup > deadline) throw new TimeoutException("Natural bamboo finite-world scan exceeded its bounded column/time limit.");
                // Yields once per 256 columns so the scan is spread over frames.
                if ((columns % YieldColumns) == 0) yield return null;
                HeightMapInfo info = environment.GetTerrainInfo(x, z);
                // Only BambooGrove columns with ground above water level can propose a tree.
                if (info.biome != bamboo || info.groundLevel <= environment.waterLevel) continue;
                float random = WorldRand.GetValueNoState(new Vector3(x, info.groundLevel, z));
                if (random >= bamboo.treeDensity) continue;
                // Because random is below density, random / density lies in [0, 1) before choosing
                // a model; e.g. 0.05 / 0.2 = 0.25.
                ModelDefinition model = environment.GetTree(bamboo.trees, random / bamboo.treeDensity);
                // Drops proposals whose model lacks the bamboo voxels and any whose padded chunk
                // box touches a plan bound.
                if (model == null || Array.IndexOf(models, model) < 0 || IntersectsPlanWithPadding(x, z, model, plan)) continue;
                // TryGetValue leaves count at 0 for an unseen model; once a model has 8 candidates
                // its further proposals are skipped while the scan goes on.
                int count; perModel.TryGetValue(model, out count);
                if (count >= CandidateLimitPerModel) continue;
                perModel[model] = count + 1;
                // Chunk index of the column: x = 37 gives floor(37.5 / 16) = 2, and x = -1 gives
                // floor(-0.5 / 16) = -1.
                int chunkX = FastMath.FloorToInt((x + 0.5f) / ChunkSize), chunkZ = FastMath.FloorToInt((z + 0.5f) / ChunkSize);
                candidates.Add(new CandidateRow { x = x, z = z, ground = info.groundLevel, chunkX = chunkX, chunkZ = chunkZ, random = random, proposedModel = model.name });
            }
            if (candidates.Count == 0)
                throw new System.IO.InvalidDataException("No natural BambooGrove proposals remain outside the frozen conservative authored-plan bounds.");

            var snapshot = new ExpectedSnapshot
            {
                minX = minX, maxX = maxX, minZ = minZ, maxZ = maxZ, columnsScanned = columns, plan = plan,
                bambooModels = modelRows, candidates = candidates.ToArray()
            };
            // The file is written as UTF-8 without a byte order mark and the hash is taken over
            // the UTF-8 bytes of the same string, so the recorded SHA-256 matches the file's
            // bytes.
            string expectedJson = JsonUtility.ToJson(snapshot, true);
            const string expectedFile = "natural-bamboo-expected.json";
            System.IO.File.WriteAllText(System.IO.Path.Combine(outputDirectory, expectedFile), expectedJson, new UTF8Encoding(false));
            string expectedSha;
            using (SHA256 sha = SHA256.Create()) expectedSha = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(expectedJson)));

            // This baseline is the last point before the coverage harness asks the native producer for roots.
            // Load every candidate root first so ChunkCheckArea can schedule native tree jobs; the request
            // queue is read only after those synchronous producer pushes have returned.
            foreach (CandidateRow candidate in candidates)
            {
                // Targets the centre of the candidate column, 1.5 voxels above its ground.
                Vector3d candidatePosition = new Vector3d(candidate.x + 0.5, candidate.ground + 1.5, candidate.z + 0.5);
                environment.GetChunk(candidatePosition, true);
                environment.ChunkCheckArea(candidatePosition, Vector3.zero, false);
            }
            var requests = CaptureBambooRequests(environment, models, candidates);
            // Name lookup for frozen models; Add throws if two selected models share a name.
            var frozenByName = new Dictionary<string, FrozenModel>(frozenModels.Length, StringComparer.Ordinal);
            for (int i = 0; i < frozenModels.Length; i++) frozenByName.Add(frozenModels[i].source.name, frozenModels[i]);
            // Prior voxels are recorded only for requests naming a frozen model; others keep an
            // empty list and so cannot pass later.
            foreach (RequestRow row in requests)
            {
                FrozenModel frozen;
                if (frozenByName.TryGetValue(row.model, out frozen))
                    CapturePriorVoxels(environment, row, frozen, culm, tip, leaf);
            }
            var prepared = new IxdeZaNaturalBambooCoverage(environment, outputDirectory, plan, candidates.ToArray(), frozenModels, expectedFile, expectedSha, culm, tip,
                leaf, requests);
            ready(prepared);
        }

        /// <summary>
        /// Rereads the world for every captured request and gives each an outcome string. It then
        /// writes natural-bamboo-coverage.json and returns the same JSON, or throws after writing
        /// it when no tree passed.
        /// </summary>
        public string VerifyJson()
        {
            // The diagnostic shares the request list, so the outcomes set below appear in its
            // JSON.
            var diagnostic = new Diagnostic { expectedSnapshotFile = _expectedFile, expectedSnapshotSha256 = _expectedSha, observedBambooRequests = _requests.Count, requests = _requests };
            try
            {
                // The landmark must still resolve, since its committed chunk writes are read for
                // each positive root below.
                IsekaiLandmarkGenerator currentLandmark = FindSingleResolvedLandmark(_environment.world.detailGenerators);
                if (currentLandmark == null) throw new System.IO.InvalidDataException("Resolved landmark plan disappeared before coverage verification.");
                foreach (RequestRow row in _requests)
                {
                    // Root chunk coordinates are recomputed here on three axes and replace the
                    // values set at capture; e.g. root x 37.8 gives voxel 37 and chunk 2.
                    int rootVoxelX = FastMath.FloorToInt((float)row.x);
                    int rootVoxelY = FastMath.FloorToInt((float)row.y);
                    int rootVoxelZ = FastMath.FloorToInt((float)row.z);
                    row.rootChunkX = FastMath.FloorToInt(rootVoxelX / (float)ChunkSize);
                    row.rootChunkY = FastMath.FloorToInt(rootVoxelY / (float)ChunkSize);
                    row.rootChunkZ = FastMath.FloorToInt(rootVoxelZ / (float)ChunkSize);
                    row.rootChunkMatches = _candidateChunkKeys.Contains(row.rootChunkX + "," + row.rootChunkZ);
                    FrozenModel requestedModel = FindSingleFrozenModel(row.model);
                    // Stops requests whose model is not frozen, whose root is outside the
                    // candidate chunks, whose chunk moved since queueing, or that match no scanned
                    // column and model.
                    if (requestedModel == null || !row.rootChunkMatches || !row.queueChunkIdentityMatches || !row.matchesExpectedProposal)
                    {
                        row.outcome = "request-outside-selected-model-or-candidate-chunk";
                        continue;
                    }
                    // Same padded-box test as the scan, using the frozen model size and the frozen
                    // plan.
                    row.outsideFrozenPlan = !IntersectsPlanWithPadding(rootVoxelX, rootVoxelZ, requestedModel.sizeX, requestedModel.sizeZ, _plan);
                    VoxelChunk chunk = FindChunk(row.rootChunkX, row.rootChunkY, row.rootChunkZ);
                    row.chunkPresent = chunk != null;
                    if (chunk != null)
                    {
                        row.allowTrees = chunk.allowTrees;
                        row.modified = chunk.modified;
                        // Counts committed landmark writes on this chunk that carry both Clear and
                        // DisableTrees.
                        row.clearDisableWrites = CountClearDisableWrites(currentLandmark, new Vector3Int(row.rootChunkX, row.rootChunkY, row.rootChunkZ));
                    }
                    // A positive root chunk must lie outside the plan box, be loaded, allow trees
                    // and have no such writes.
                    if (!row.outsideFrozenPlan || !row.chunkPresent || !row.allowTrees || row.clearDisableWrites != 0)
                    {
                        row.outcome = "root-chunk-not-positive";
                        continue;
                    }
                    // Each category needs at least one projected bit position whose voxel became
                    // that definition after Prepare.
                    row.culmPresent = HasNewAuthoredVoxel(row, _culm, "BambooCulm");
                    row.tipPresent = HasNewAuthoredVoxel(row, _tip, "BambooCulmTip");
                    row.leafPresent = HasNewAuthoredVoxel(row, _leaf, "BambooLeaf");
                    if (row.culmPresent && row.tipPresent && row.leafPresent)
                    {
                        row.outcome = "passed"; diagnostic.passedTrees++;
                    }
                    else row.outcome = "actual-authored-voxel-set-incomplete";
                }
                diagnostic.complete = false;
                // One passed tree is enough to pass; other rows may still carry failing outcomes.
                diagnostic.scopedAssertionsPassed = diagnostic.passedTrees > 0;
                if (!diagnostic.scopedAssertionsPassed) diagnostic.failure = "No naturally queued bamboo tree had all three authored voxel definitions in its actual projected payload outside the frozen authored-plan bound.";
            }
            catch (Exception error)
            {
                // Any exception, reflection failures included, becomes the failure text, so the
                // diagnostic is still written.
                diagnostic.complete = false; diagnostic.scopedAssertionsPassed = false; diagnostic.failure = error.GetType().Name + ": " + error.Message;
            }
            string json = JsonUtility.ToJson(diagnostic, true);
            // Written before the throw below so a failed run still leaves its diagnostic on disk.
            System.IO.File.WriteAllText(System.IO.Path.Combine(_outputDirectory, "natural-bamboo-coverage.json"), json, new UTF8Encoding(false));
            if (!diagnostic.scopedAssertionsPassed)
                throw new System.IO.InvalidDataException("Natural bamboo coverage failed; diagnostic persisted to natural-bamboo-coverage.json. " + diagnostic.failure);
            return json;
        }

        /// <summary>
        /// Copy of one plan entry; minX to maxX and minZ to maxZ are the inclusive bounds used by
        /// IntersectsPlanWithPadding.
        /// </summary>
        [Serializable] private sealed class PlanRow
        {
            public string stableKey; public int startX, startZ, viaX, viaZ, endX, endZ, halfWidth;
            public bool hasVia, isRoute;
            public int minX, maxX, minZ, maxZ;
        }
        [Serializable] private sealed class BitRow { public int voxelIndex; public string voxel; }
        [Serializable] private sealed class ModelRow
        {
            public string name; public int sizeX, sizeZ, offsetX, offsetY, offsetZ;
            public bool randomRotation, fitToTerrain;
            public BitRow[] bits;
        }
        /// <summary>
        /// In-memory model copy, kept out of the JSON, that holds the live definition for name
        /// lookup plus the geometry used to project bits.
        /// </summary>
        private sealed class FrozenModel
        {
            public ModelDefinition source;
            public int sizeX, sizeZ, offsetX, offsetY, offsetZ;
            public bool randomRotation, fitToTerrain;
            public ModelBit[] bits;
        }
        /// <summary>
        /// One accepted proposal column with its ground height, chunk index, random value and model
        /// name.
        /// </summary>
        [Serializable] private sealed class CandidateRow
        {
            public int x, z, ground, chunkX, chunkZ;
            public float random; public string proposedModel;
        }
        /// <summary>
        /// Snapshot written by Prepare; its JSON text is what ExpectedSnapshotSha256 hashes.
        /// </summary>
        [Serializable] private sealed class ExpectedSnapshot
        {
            public int columnsScanned, minX, maxX, minZ, maxZ;
            public PlanRow[] plan;
            public ModelRow[] bambooModels;
            public CandidateRow[] candidates;
            public int schemaVersion = 1;
            public string scope = "Natural BambooGrove proposal and authored-plan geometry snapshot made before ChunkCheckArea; conservative AABB exclusion, not complete authored-clear closure.";
        }
        /// <summary>
        /// One captured queue entry: capture fills position, model and chunk flags, and VerifyJson
        /// overwrites the chunk fields and adds the plan, voxel and outcome fields.
        /// </summary>
        [Serializable] private sealed class RequestRow
        {
            public int ordinal, rootChunkX, rootChunkY, rootChunkZ;
            public double x, y, z;
            public string model;
            public bool chunkPresent, allowTrees, modified, rootChunkMatches, queueChunkIdentityMatches, matchesExpectedProposal;
            public int clearDisableWrites;
            public bool outsideFrozenPlan, culmPresent, tipPresent, leafPresent;
            public string outcome;
            public List<PriorVoxelRow> priorVoxels = new List<PriorVoxelRow>();
        }
        /// <summary>
        /// Voxel at one projected bamboo bit as read in Prepare; definition is "unavailable" when
        /// the position could not be read.
        /// </summary>
        [Serializable] private sealed class PriorVoxelRow
        {
            public int x, y, z; public string category, definition; public bool readable;
        }
        [Serializable] private sealed class Diagnostic
        {
            public bool complete, scopedAssertionsPassed;
            public string expectedSnapshotFile, expectedSnapshotSha256, failure;
            public int observedBambooRequests, passedTrees;
            public int schemaVersion = 1;
            public string scope = "At least one natural bamboo tree request in a candidate chunk outside the frozen conservative authored-plan AABB; root chunk allows trees, has no committed Clear|DisableTrees writes, and actual payload contains BambooCulm, BambooCulmTip, and BambooLeaf bits from the requested model.";
            public string limitation = "Authored exclusion uses frozen GenerationPlan AABBs expanded by model extent and one chunk; this is conservative geometry evidence, not proof of the complete producer exclusion closure. fitToTerrain models use the native projected bit positions; lower-surface extension is not counted.";
            public List<RequestRow> requests = new List<RequestRow>();
        }

        /// <summary>
        /// Projects every bamboo bit of the frozen model from the request root into world space and
        /// records what voxel is there now.
        /// </summary>
        private static void CapturePriorVoxels(VoxelPlayEnvironment environment, RequestRow row, FrozenModel model, VoxelDefinition culm, VoxelDefinition tip, VoxelDefinition leaf)
        {
            // Rotation is drawn from the root position when the model rotates, else 0; values
            // other than 1 to 3 take the unrotated branch.
            int rotation = model.randomRotation ? WorldRand.RangeNoState(0, 4, new Vector3d(row.x, row.y, row.z), 1) : 0;
            int area = model.sizeX * model.sizeZ, halfX = model.sizeX / 2, halfZ = model.sizeZ / 2;
            int baseX = FastMath.FloorToInt((float)row.x), baseY = FastMath.FloorToInt((float)row.y), baseZ = FastMath.FloorToInt((float)row.z);
            foreach (ModelBit bit in model.bits)
            {
                VoxelDefinition def = bit.voxelDefinition;
                string category = def == culm ? "BambooCulm" : def == tip ? "BambooCulmTip" : def == leaf ? "BambooLeaf" : null;
                if (category == null) continue;
                // Decodes the bit index as layers of sizeX by sizeZ; with both sizes 3, index 14
                // gives dy = 1, yy = 1, xx = 2.
                int dy = bit.voxelIndex / area, flat = bit.voxelIndex - dy * area, yy = flat / model.sizeX, xx = flat % model.sizeX;
                int lx, lz;
                // Turns the offset about the model centre in quarter turns; with halves 1 and xx
                // 2, yy 1, rotation 0 gives (1, 0) and rotation 1 gives (0, -1).
                switch (rotation) { case 1: lx = yy - halfZ; lz = halfX - xx; break; case 2: lx = halfX - xx; lz = halfZ - yy; break; case 3: lx = halfZ - yy; lz = xx - halfX; break; default: lx = xx - halfX; lz = yy - halfZ; break; }
                int x = baseX + model.offsetX + lx, y = baseY + model.offsetY + dy, z = baseZ + model.offsetZ + lz;
                // A position is readable only when its chunk is found and populated; otherwise the
                // row records "unavailable".
                VoxelChunk chunk; int index; bool readable = environment.GetVoxelIndex(new Vector3d(x, y, z), out chunk, out index, false) && chunk.isPopulated;
                VoxelDefinition actual = readable ? environment.GetVoxelDefinition(chunk.voxels[index].typeIndex) : null;
                row.priorVoxels.Add(new PriorVoxelRow { x = x, y = y, z = z, category = category, readable = readable, definition = actual == null ? "unavailable" : actual.name });
            }
        }

        /// <summary>
        /// True when some readable bit position of this category held another definition at capture
        /// and now holds the expected one; positions that already had it, or were unreadable, never
        /// count.
        /// </summary>
        private bool HasNewAuthoredVoxel(RequestRow row, VoxelDefinition expected, string category)
        {
            for (int i = 0; i < row.priorVoxels.Count; i++)
            {
                PriorVoxelRow prior = row.priorVoxels[i];
                if (prior.category != category || !prior.readable || prior.definition == expected.name) continue;
                VoxelChunk chunk; int index;
                if (_environment.GetVoxelIndex(new Vector3d(prior.x, prior.y, prior.z), out chunk, out index, false) && chunk.isPopulated && _environment.GetVoxelDefinition(chunk.voxels[index].typeIndex) == expected) return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search of all chunks for the one whose centre equals the index times 16 plus 8 on
        /// each axis; e.g. index (2, 0, -1) matches centre (40, 8, -8).
        /// </summary>
        private VoxelChunk FindChunk(int x, int y, int z)
        {
            const double origin = ChunkSize * 0.5;
            foreach (VoxelChunk chunk in _environment.GetChunks(ChunkModifiedFilter.Anyone))
                if (chunk.position.x == x * ChunkSize + origin && chunk.position.y == y * ChunkSize + origin && chunk.position.z == z * ChunkSize + origin) return chunk;
            return null;
        }

        /// <summary>
        /// Reads the landmark's private committed-write map keyed by chunk index; a chunk with no
        /// entry has zero writes, and only writes with both flags set are counted.
        /// </summary>
        private static int CountClearDisableWrites(IsekaiLandmarkGenerator landmark, Vector3Int key)
        {
            IDictionary writes = (IDictionary)Read(landmark, "_committedChunkWrites");
            if (!writes.Contains(key)) return 0;
            const DeferredVoxelWriteFlags bits = DeferredVoxelWriteFlags.Clear | DeferredVoxelWriteFlags.DisableTrees;
            int count = 0;
            foreach (object write in (IEnumerable)writes[key])
                if (((DeferredVoxelWriteFlags)Read(write, "Flags") & bits) == bits) count++;
            return count;
        }

        /// <summary>
        /// Reads a public or private instance field by name; a missing field throws
        /// MissingFieldException instead of yielding null.
        /// </summary>
        private static object Read(object instance, string name)
        {
            FieldInfo info = instance.GetType().GetField(name, InstanceFields);
            if (info == null) throw new MissingFieldException(name);
            return info.GetValue(instance);
        }

        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// The "chunkX,chunkZ" format must match the strings built in CaptureBambooRequests and
        /// VerifyJson.
        /// </summary>
        private static HashSet<string> BuildCandidateChunkKeys(IReadOnlyList<CandidateRow> candidates)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < candidates.Count; i++) keys.Add(candidates[i].chunkX + "," + candidates[i].chunkZ);
            return keys;
        }

        /// <summary>
        /// Returns the sole generator with a resolved layout, null for none or a null array, and
        /// throws when two are resolved.
        /// </summary>
        private static IsekaiLandmarkGenerator FindSingleResolvedLandmark(VoxelPlayDetailGenerator[] generators)
        {
            if (generators == null) return null;
            IsekaiLandmarkGenerator selected = null;
            for (int i = 0; i < generators.Length; i++)
            {
                IsekaiLandmarkGenerator current = generators[i] as IsekaiLandmarkGenerator;
                if (current == null || !current.LayoutResolved) continue;
                if (selected != null) throw new InvalidOperationException("Sequence contains more than one matching element");
                selected = current;
            }
            return selected;
        }

        /// <summary>
        /// Same single-match rule for the biome named BambooGrove, compared by exact name.
        /// </summary>
        private static BiomeDefinition FindSingleBambooBiome(BiomeDefinition[] biomes)
        {
            if (biomes == null) return null;
            BiomeDefinition selected = null;
            for (int i = 0; i < biomes.Length; i++)
            {
                BiomeDefinition current = biomes[i];
                if (current == null || current.name != "BambooGrove") continue;
                if (selected != null) throw new InvalidOperationException("Sequence contains more than one matching element");
                selected = current;
            }
            return selected;
        }

        /// <summary>
        /// Returns as soon as all three definitions are seen; bits with other definitions are
        /// ignored.
        /// </summary>
        private static bool HasAllBambooVoxels(ModelBit[] bits, VoxelDefinition culm, VoxelDefinition tip, VoxelDefinition leaf)
        {
            bool hasCulm = false, hasTip = false, hasLeaf = false;
            for (int i = 0; i < bits.Length; i++)
            {
                VoxelDefinition current = bits[i].voxelDefinition;
                if (current == culm) hasCulm = true;
                else if (current == tip) hasTip = true;
                else if (current == leaf) hasLeaf = true;
                if (hasCulm && hasTip && hasLeaf) return true;
            }
            return false;
        }

        /// <summary>
        /// Null when no frozen model has the name; throws on a duplicate name.
        /// </summary>
        private FrozenModel FindSingleFrozenModel(string modelName)
        {
            FrozenModel selected = null;
            for (int i = 0; i < _frozenModels.Length; i++)
            {
                if (_frozenModels[i].source.name != modelName) continue;
                if (selected != null) throw new InvalidOperationException("Sequence contains more than one matching element");
                selected = _frozenModels[i];
            }
            return selected;
        }

        /// <summary>
        /// Needs an exact integer column and model name match with a scanned candidate.
        /// </summary>
        private static bool MatchesExpectedProposal(List<CandidateRow> candidates, int x, int z, string modelName)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                CandidateRow candidate = candidates[i];
                if (candidate.x == x && candidate.z == z && candidate.proposedModel == modelName) return true;
            }
            return false;
        }

        private static bool IntersectsPlanWithPadding(int x, int z, ModelDefinition model, PlanRow[] plan)
        {
            return IntersectsPlanWithPadding(x, z, model.sizeX, model.sizeZ, plan);
        }

        /// <summary>
        /// Tests the candidate's whole chunk, widened by half the model size (at least 1) plus one
        /// chunk, against each plan bound; x = 37 with size 5 gives chunk 2, pad 18 and box 14 to
        /// 65.
        /// </summary>
        private static bool IntersectsPlanWithPadding(int x, int z, int modelSizeX, int modelSizeZ, PlanRow[] plan)
        {
            int chunkX = FastMath.FloorToInt((x + 0.5f) / ChunkSize), chunkZ = FastMath.FloorToInt((z + 0.5f) / ChunkSize);
            int padX = Mathf.Max(1, modelSizeX / 2) + ChunkSize, padZ = Mathf.Max(1, modelSizeZ / 2) + ChunkSize;
            int lowX = chunkX * ChunkSize - padX, highX = chunkX * ChunkSize + ChunkSize - 1 + padX;
            int lowZ = chunkZ * ChunkSize - padZ, highZ = chunkZ * ChunkSize + ChunkSize - 1 + padZ;
            for (int i = 0; i < plan.Length; i++)
            {
                PlanRow row = plan[i];
                if (lowX <= row.maxX && highX >= row.minX && lowZ <= row.maxZ && highZ >= row.minZ) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the engine's private tree request ring by reflection; unless the ring has 20000
        /// slots and in-range indices, the layout is treated as unknown and this throws.
        /// </summary>
        private static List<RequestRow> CaptureBambooRequests(VoxelPlayEnvironment environment, ModelDefinition[] models, List<CandidateRow> candidates)
        {
            Array requests = (Array)Read(environment, "treeRequests");
            int first = (int)Read(environment, "treeRequestFirst"), last = (int)Read(environment, "treeRequestLast");
            int queued = environment.treesInCreationQueueCount;
            if (requests == null || requests.Length != 20000 || queued < 0 || queued >= requests.Length || first < -1 || first >= requests.Length || last < -1 || last >= requests.Length)
                throw new System.IO.InvalidDataException("Unknown native tree request ring during natural bamboo snapshot.");
            HashSet<string> chunkKeys = BuildCandidateChunkKeys(candidates);
            var rows = new List<RequestRow>();
            // Entries are read from the slot after first, wrapping modulo the ring length; first
            // 19999 with 2 queued reads slots 0 and 1.
            int index = first;
            for (int scan = 0; scan < queued; scan++)
            {
                index = (index + 1) % requests.Length; object request = requests.GetValue(index);
                Type type = request.GetType();
                Vector3d root = (Vector3d)type.GetField("rootPosition", InstanceFields).GetValue(request);
                ModelDefinition tree = (ModelDefinition)type.GetField("tree", InstanceFields).GetValue(request);
                // Only bamboo model requests rooted in a candidate chunk are kept, while ordinal
                // still counts skipped entries.
                if (tree == null || Array.IndexOf(models, tree) < 0) continue;
                int chunkX = FastMath.FloorToInt((float)Math.Floor(root.x) / ChunkSize), chunkZ = FastMath.FloorToInt((float)Math.Floor(root.z) / ChunkSize);
                if (!chunkKeys.Contains(chunkX + "," + chunkZ)) continue;
                VoxelChunk chunk = (VoxelChunk)type.GetField("chunk", InstanceFields).GetValue(request);
                // Identity holds when the chunk's current position equals the one stored with the
                // request.
                Vector3d originalChunkPosition = (Vector3d)type.GetField("chunkOriginalPosition", InstanceFields).GetValue(request);
                rows.Add(new RequestRow
                {
                    ordinal = scan, x = root.x, y = root.y, z = root.z, model = tree.name,
                    rootChunkX = chunkX, rootChunkZ = chunkZ,
                    chunkPresent = chunk != null, allowTrees = chunk != null && chunk.allowTrees, modified = chunk != null && chunk.modified,
                    rootChunkMatches = chunkKeys.Contains(chunkX + "," + chunkZ),
                    matchesExpectedProposal = MatchesExpectedProposal(candidates, (int)Math.Floor(root.x), (int)Math.Floor(root.z), tree.name),
                    queueChunkIdentityMatches = chunk != null && chunk.position == originalChunkPosition
                });
            }
            // The walk must end on last; any other end slot means the count and the pointers
            // disagree.
            if (queued > 0 && index != last) throw new System.IO.InvalidDataException("Native tree request ring/count mismatch.");
            return rows;
        }
    }
}
