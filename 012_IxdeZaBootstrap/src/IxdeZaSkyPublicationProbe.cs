/*
 * Checks that the sky-island chunks and the chunks around them can be registered, lit and meshed
 * without their voxel content changing, and builds a JSON report of the result. RunAcrossFrames
 * takes the verified rows of a sky-transition report and expands each surface or rim target into
 * its 3×3×3 block of chunks. It populates those chunks and checks that the inventory is complete
 * and that every voxel uses only the sky rock or surface material. It then attaches the water-seam
 * policy and runs the lighting drain, followed by the frame-spread publication drain. Each chunk's
 * lighting-free payload hash is compared before lighting, after lighting and after publication,
 * and each chunk's mesh revisions must have converged. The policy is disposed in a finally block,
 * and onComplete receives the JSON only if every check passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Probe for publishing sky-island support lighting and mesh convergence.
    /// 
    /// This probe registers the 26-neighbour support chunks around verified
    /// sky-island target chunks, runs the native lighting drain over the
    /// registered inventory, and then runs the redraw/mesh/water-seam
    /// publication drain across frames. It verifies that the stable chunk
    /// payloads are unchanged by either drain and that every chunk's mesh
    /// publication has converged.
    /// </summary>
    public static class IxdeZaSkyPublicationProbe
    {
        /// <summary>
        /// Serialized with JsonUtility, so every field is public. The boolean flags are set only as
        /// each stage passes, and the report is emitted only when all of them are true.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public string scope = "guarded-registered-sky-26-neighbor-support-lighting-and-publication-drain";
            public bool complete;
            public bool admissionAttempted;
            public bool populatedInventoryComplete;
            public bool modelReferenceClosureVerified;
            public bool waterSeamCallbackAttached;
            public bool lightingCompleted;
            public bool publicationCompleted;
            public bool targetHashesMatched;
            public bool serverMode;
            public string outcome;
            public string lightingOutcome;
            public string publicationOutcome;
            /// <summary>
            /// Lowercase hex SHA-256 of the UTF-8 string "outcome:rowCount:targetCount", for
            /// example "lighting-queues-drained:27:1" for one isolated target.
            /// </summary>
            public string lightingDiagnosticSha256;
            public string publicationDiagnosticSha256;
            public int targetCount;
            public int requiredCount;
            public int populatedCount;
            public int customModelCount;
            /// <summary>
            /// Copied from the final water-seam state of the publication drain, so it is always 0
            /// in an emitted report.
            /// </summary>
            public int waterSeamPendingCount;
            public int frameYields;
            public int lightingIterations;
            public int publicationIterations;
            public string[] usedMaterialKeys;
            public Row[] rows;
        }

        /// <summary>
        /// Holds one chunk of the support inventory. x, y and z are world coordinates of the
        /// chunk's minimum corner and are always multiples of 16.
        /// </summary>
        [Serializable]
        public sealed class Row
        {
            public int x;
            public int y;
            public int z;
            /// <summary>
            /// Number of voxels in the chunk with hasContent set, from 0 to 4096.
            /// </summary>
            public int occupied;
            public int requestedRevision;
            public int appliedRevision;
            public byte renderState;
            public bool target;
            public bool observedPopulated;
            public bool isAboveSurface;
            public bool isEmptyMesh;
            /// <summary>
            /// Set only for target rows, from the transition row's actualHash. Support-only
            /// neighbours leave it null.
            /// </summary>
            public string expectedTargetHash;
            /// <summary>
            /// The three payload hashes are taken with light and torchLight zeroed, so a lighting
            /// pass alone must not change them. The run fails unless all three are equal.
            /// </summary>
            public string preLightHash;
            public string postLightHash;
            public string postPublicationHash;
            /// <summary>
            /// Hash of the lighting itself: light and torchLight for each voxel, interleaved, taken
            /// after publication.
            /// </summary>
            public string lightmapSha256;
        }

        /// <summary>
        /// Runs the probe as a coroutine. The publication drain is spread
        /// across frames; the JSON report is passed to <paramref name="onComplete"/>.
        /// </summary>
        public static IEnumerator RunAcrossFrames(
            VoxelPlayEnvironment env,
            IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec codec,
            string transitionJson,
            bool reverse,
            Action<string> onComplete)
        {
            // The environment must be initialized but disabled, must generate synchronously, and
            // must be the global VoxelPlayEnvironment.instance. Any other state throws before
            // anything is registered.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration ||
                !ReferenceEquals(VoxelPlayEnvironment.instance, env) || env.world == null)
                throw new ArgumentException("Active disabled synchronous environment required.");
            if (codec == null || onComplete == null)
                throw new ArgumentException("Codec and completion callback are required.");
            
            // Verify terrain generator
            var generator = env.world.terrainGenerator as IxdeZa.Integrations.VoxelPlay4.VoxelPlay4LayeredTerrainGenerator;
            // The sky-island policy is needed later for its rock and surface definitions and its
            // profile keys.
            if (generator == null || !generator.isInitialized || generator.SkyIslands == null)
                throw new ArgumentException("Initialized layered terrain generator with sky policy required.");
            
            // Parse transition probe to get target rows
            var transition = JsonUtility.FromJson<IxdeZaSkyTransitionProbe.Report>(transitionJson);
            if (transition == null || transition.complete || !transition.allMatched ||
                transition.rows == null || transition.rows.Length == 0)
                throw new InvalidDataException("Verified transition corpus required.");
            
            // Build target inventory of all 27 neighbors per target
            var targetByCoordinate = new Dictionary<string, Row>(StringComparer.Ordinal);
            foreach (var source in transition.rows)
            {
                // Rim-transition rows are skipped without validation and add no chunks.
                if (source.kind == "rim-transition") continue;
                // A usable row is a surface or rim row that matched on all 4096 cells of a
                // 16×16×16 chunk, lies on the 16-unit chunk grid and carries a hash.
                if (source.kind != "surface" && source.kind != "rim" || !source.matched ||
                    source.matchedCells != 4096 || source.x % 16 != 0 || source.y % 16 != 0 ||
                    source.z % 16 != 0 || string.IsNullOrEmpty(source.actualHash))
                    throw new InvalidDataException("Invalid sky publication coordinate.");
                
                for (var neighbourZ = -1; neighbourZ <= 1; neighbourZ++)
                {
                    for (var neighbourY = -1; neighbourY <= 1; neighbourY++)
                    {
                        for (var neighbourX = -1; neighbourX <= 1; neighbourX++)
                        {
                            // checked makes an int overflow from a target near the edge of the int
                            // range throw OverflowException instead of wrapping.
                            var x = checked(source.x + neighbourX * 16);
                            var y = checked(source.y + neighbourY * 16);
                            var z = checked(source.z + neighbourZ * 16);
                            
                            // Chunk indices must fit a signed 24-bit range on x and z and a signed
                            // 16-bit range on y. For example, x = 134217728 gives index 8388608,
                            // which is rejected.
                            if (x / 16 < -8388608 || x / 16 > 8388607 ||
                                y / 16 < -32768 || y / 16 > 32767 ||
                                z / 16 < -8388608 || z / 16 > 8388607)
                                throw new InvalidDataException("Publication coordinate exceeds native hash domain.");
                            
                            // Adjacent targets share neighbours, so their rows merge under the
                            // same key. Targets at x=0 and x=16 with the same y and z give 36
                            // rows, not 54.
                            var coordinateKey = x + ":" + y + ":" + z;
                            if (!targetByCoordinate.TryGetValue(coordinateKey, out var row))
                            {
                                row = new Row { x = x, y = y, z = z };
                                targetByCoordinate.Add(coordinateKey, row);
                            }
                            
                            if (neighbourX == 0 && neighbourY == 0 && neighbourZ == 0)
                            {
                                row.target = true;
                                // The same target may appear twice if it carries the same hash.
                                // Two different hashes for one coordinate throw.
                                if (row.expectedTargetHash != null && row.expectedTargetHash != source.actualHash)
                                    throw new InvalidDataException("Contradictory target expectedHash for duplicate target coordinate.");
                                row.expectedTargetHash = source.actualHash;
                            }
                        }
                    }
                }
            }
            
            // One isolated target gives 27 rows. The 3000 cap limits how many chunks a single run
            // will register.
            if (targetByCoordinate.Count == 0 || targetByCoordinate.Count > 3000)
                throw new InvalidDataException("Publication support scope outside bounds.");
            
            // Create chunk snapshot to check inventory
            var initialChunks = env.GetChunks(ChunkModifiedFilter.Anyone);
            // Starting from an empty pool means every registered chunk comes from the loop below.
            // The later checks that the count equals rows.Count then detect any extra chunk.
            if (initialChunks == null || initialChunks.Count != 0)
                throw new InvalidOperationException("Native chunk inventory must be empty before sky support registration.");
            

            // Sort rows for deterministic iteration
            var rows = System.Linq.Enumerable.ToList<Row>(System.Linq.Enumerable.ThenBy<Row, int>(System.Linq.Enumerable.ThenBy<Row, int>(System.Linq.Enumerable.OrderBy<Row, int>(targetByCoordinate.Values, r => r.x), r => r.z), r => r.y));
            
            // Pre-positioning loop: allocate all support chunks
            for (var index = 0; index < rows.Count; index++)
            {
                // reverse only changes the order in which chunks are allocated. The rows list and
                // the report order stay sorted by x, then z, then y.
                var row = rows[reverse ? rows.Count - 1 - index : index];
                // Queries use the chunk centre, which is the stored corner plus 8 on each axis.
                var centerPos = new Vector3d(
                    row.x + 8d, 
                    row.y + 8d, 
                    row.z + 8d);
                
                env.ChunkCheckArea(centerPos, Vector3.zero, false);
                var chunk = env.GetChunk(centerPos, false);
                
                // If the area check did not produce a populated chunk, an unpopulated chunk is
                // allocated explicitly and the area check is repeated so that it gets populated.
                if (chunk == null || !chunk.isPopulated)
                {
                    var unpopulated = env.GetChunkUnpopulated(centerPos);
                    if (unpopulated == null || unpopulated.isPopulated)
                        throw new InvalidOperationException("Unpopulated sky support allocation failed.");
                    env.ChunkCheckArea(centerPos, Vector3.zero, false);
                    chunk = env.GetChunk(centerPos, false);
                }
                
                // Every chunk must end populated with exactly 16³ = 4096 voxels, which the hashing
                // and lightmap code later rely on.
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != 4096)
                    throw new InvalidOperationException("Sky support chunk did not complete population.");
            }
            
            // Verify readiness
            env.GetChunk(new Vector3d(rows[0].x + 8d, 
                                       rows[0].y + 8d, 
                                       rows[0].z + 8d), false);
            var readinessJson = IxdeZaSkyPublicationReadiness.CaptureJson(env, transitionJson);
            var readiness = JsonUtility.FromJson<IxdeZaSkyPublicationReadiness.Report>(readinessJson);
            // Readiness is computed independently from the same transition JSON. Its required and
            // observed counts must both equal the locally built row count, and the pool must hold
            // exactly that many chunks.
            if (readiness == null || readiness.complete ||
                !readiness.populatedInventoryComplete ||
                readiness.observedPopulatedCount != readiness.requiredCount ||
                readiness.requiredCount != rows.Count ||
                env.GetChunks(ChunkModifiedFilter.Anyone).Count != rows.Count)
                throw new InvalidOperationException("Post-registration sky publication readiness precondition failed.");
            
            // Verify zero globally masked producer queues
            if (env.treesInCreationQueueCount != 0 || env.vegetationInCreationQueueCount != 0 || env.WaterFloodSourceCount != 0)
                throw new InvalidOperationException("Producer queues must be empty.");
            
            // Resolve sky policy materials and codec map
            var skyPolicyType = typeof(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4SkyIslandPolicy);
            // These are private fields read by reflection. Renaming them in the policy or codec
            // makes the lookups return null and throws MissingFieldException here.
            var rockField = skyPolicyType.GetField("_rock", BindingFlags.NonPublic | BindingFlags.Instance);
            var surfaceField = skyPolicyType.GetField("_surface", BindingFlags.NonPublic | BindingFlags.Instance);
            var codecMapField = typeof(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec).GetField("_keyByDefinition", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (rockField == null || surfaceField == null || codecMapField == null)
                throw new MissingFieldException("Sky diagnostic fields are unavailable.");
            
            var rock = rockField.GetValue(generator.SkyIslands) as VoxelDefinition;
            var surface = surfaceField.GetValue(generator.SkyIslands) as VoxelDefinition;
            var codecMap = codecMapField.GetValue(codec) as IDictionary;
            if (rock == null || surface == null || codecMap == null)
                throw new InvalidOperationException("Sky policy materials or codec map are unavailable.");
            
            // Matching is by reference identity of the definition and ordinal equality of the key.
            // This confirms that the codec labels the policy's own rock and surface definitions
            // with the profile keys.
            if (!CodecMapsTo(codecMap, rock, generator.SkyIslands.Profile.RockKey.Value) ||
                !CodecMapsTo(codecMap, surface, generator.SkyIslands.Profile.SurfaceKey.Value))
                throw new InvalidOperationException("Codec mapping does not match sky policy rock and surface keys.");
            
            // Build snapshot of chunks by coordinate
            var chunkInventory = env.GetChunks(ChunkModifiedFilter.Anyone);
            var chunkByCoordinate = new Dictionary<string, VoxelChunk>(StringComparer.Ordinal);
            foreach (var chunk in chunkInventory)
            {
                if (chunk == null)
                    throw new InvalidDataException("Null registered native chunk.");
                
                // chunk.position is the chunk centre, so subtracting 8 recovers the minimum corner
                // used in the row keys. For example, centre 24 gives corner 16.
                var centerX = chunk.position.x - 8d;
                var centerY = chunk.position.y - 8d;
                var centerZ = chunk.position.z - 8d;

                // The corner must be finite, aligned to the 16-unit grid and inside the same index
                // range used when the rows were built. Only then is the int cast and key below
                // well defined.
                if (double.IsNaN(centerX) || double.IsNaN(centerY) || double.IsNaN(centerZ) ||
                    double.IsInfinity(centerX) || double.IsInfinity(centerY) || double.IsInfinity(centerZ) ||
                    centerX % 16d != 0 || centerY % 16d != 0 || centerZ % 16d != 0 ||
                    centerX / 16d < -8388608 || centerX / 16d > 8388607 ||
                    centerY / 16d < -32768 || centerY / 16d > 32767 ||
                    centerZ / 16d < -8388608 || centerZ / 16d > 8388607)
                    throw new InvalidDataException("Invalid registered native chunk center.");
                
                var chunkCoordKey = checked((int)centerX) + ":" + checked((int)centerY) + ":" + checked((int)centerZ);
                
                if (!chunk.isPopulated || chunk.voxels == null || chunk.voxels.Length != 4096)
                    throw new InvalidDataException("Populated chunk-pool inventory contains malformed voxel data.");
                
                // Two pool chunks at the same corner would make the per-row lookup ambiguous, so a
                // duplicate throws instead of overwriting.
                if (chunkByCoordinate.ContainsKey(chunkCoordKey))
                    throw new InvalidDataException("Duplicate populated chunk coordinate.");
                
                chunkByCoordinate.Add(chunkCoordKey, chunk);
            }
            
            var inventoryReport = new Report();
            // Collects each distinct material key seen across all rows. It is sorted ordinally
            // before it is emitted.
            var usedMaterialKeys = new HashSet<string>(StringComparer.Ordinal);
            
            // Verify each inventory row
            foreach (var row in rows)
            {
                var coordKey = row.x + ":" + row.y + ":" + row.z;
                if (!chunkByCoordinate.TryGetValue(coordKey, out var chunk))
                    throw new InvalidOperationException("Missing chunk in populated dictionary: " + coordKey);
                
                // A chunk found in the dictionary already passed the populated and 4096-voxel
                // checks.
                row.observedPopulated = true;
                row.isAboveSurface = chunk.isAboveSurface;
                if (!chunk.isAboveSurface)
                    throw new InvalidOperationException("Sky support chunk is not marked isAboveSurface: " + coordKey);
                
                var occupied = 0;
                for (var i = 0; i < chunk.voxels.Length; i++)
                    if (chunk.voxels[i].hasContent) occupied++;
                row.occupied = occupied;
                
                // Taken before any drain runs. This is the baseline that the post-lighting and
                // post-publication hashes must equal.
                row.preLightHash = CaptureStableHashWithoutLighting(codec, chunk);
                
                // Verify every material is exactly rock or surface and count custom models
                for (var i = 0; i < chunk.voxels.Length; i++)
                {
                    var voxel = chunk.voxels[i];
                    if (!voxel.hasContent) continue;
                    
                    // typeIndex indexes directly into the environment's definition table.
                    var voxelDefinition = env.voxelDefinitions[voxel.typeIndex];
                    if (voxelDefinition == null)
                        throw new InvalidOperationException("Missing voxel definition.");
                    
                    if (voxelDefinition.renderType == RenderType.Custom)
                        inventoryReport.customModelCount++;
                    
                    string materialKey = null;
                    // The direct lookup uses the dictionary's own key equality. When it misses, a
                    // linear scan by reference serves as a fallback.
                    if (codecMap.Contains(voxelDefinition))
                        materialKey = codecMap[voxelDefinition]?.ToString();
                    else
                    {
                        foreach (DictionaryEntry entry in codecMap)
                        {
                            if (entry.Key == (object)voxelDefinition)
                            {
                                materialKey = entry.Value?.ToString();
                                break;
                            }
                        }
                    }
                    
                    // A missing, empty or unrecognized key, such as a third material, fails the
                    // whole run.
                    if (string.IsNullOrEmpty(materialKey) ||
                        (materialKey != generator.SkyIslands.Profile.RockKey.Value && 
                         materialKey != generator.SkyIslands.Profile.SurfaceKey.Value))
                        throw new InvalidOperationException("Voxel material is not recognized sky rock or surface: " + materialKey);
                    
                    usedMaterialKeys.Add(materialKey);
                }
                
                // For target rows, the rebuilt payload must reproduce the hash that the transition
                // probe verified.
                if (row.target && row.preLightHash != row.expectedTargetHash)
                    throw new InvalidOperationException("Target chunk pre-light hash mismatch at " + coordKey);
            }
            
            // The count is accumulated across every voxel of every row, so a single custom-render
            // voxel anywhere rejects the inventory.
            if (inventoryReport.customModelCount != 0)
                throw new InvalidOperationException("Sky support chunks contain custom models.");
            
            // Verify no foreign OnChunkRender callback
            var onRenderField = typeof(VoxelPlayEnvironment).GetField("OnChunkRender", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (onRenderField == null)
                throw new MissingFieldException("OnChunkRender field not found.");
            // The water-seam policy is attached next. Any callback already on OnChunkRender stops
            // the run before attaching.
            if (onRenderField.GetValue(env) != null)
                throw new InvalidOperationException("Foreign OnChunkRender callback is attached.");
            
            // Attach water surface seam policy
            var waterSeamPolicy = new IxdeZa.Integrations.VoxelPlay4.VoxelPlay4WaterSurfaceSeamPolicy(env);
            // The finally block disposes the policy on success, on any exception, and when the
            // coroutine is disposed early.
            try
            {
                waterSeamPolicy.Attach();
                inventoryReport.waterSeamCallbackAttached = true;
                inventoryReport.admissionAttempted = true;
                
                // Lighting drain with exact captured scope
                var lightingReportJson = IxdeZaNativeLightingDrain.Run(env, 2048, 60000, "CapturedScopeRedrawV1");
                var lightingReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(lightingReportJson);
                // The lighting drain must report drained queues and unchanged topology, and must
                // not have added or removed any registered chunk.
                if (lightingReport == null || !lightingReport.completed ||
                    lightingReport.outcome != "lighting-queues-drained" ||
                    !lightingReport.topologyUnchanged ||
                    env.GetChunks(ChunkModifiedFilter.Anyone).Count != rows.Count)
                    throw new InvalidOperationException("Lighting drain failed or violated invariants.");
                
                inventoryReport.lightingCompleted = true;
                inventoryReport.lightingOutcome = lightingReport.outcome;
                inventoryReport.lightingIterations = 1;
                // Hashes a summary string, not lighting data. The per-chunk lightmap hashes are
                // recorded later.
                inventoryReport.lightingDiagnosticSha256 = Hash(Encoding.UTF8.GetBytes(
                    lightingReport.outcome + ":" + rows.Count + ":" + readiness.targetCount));
                
                // Capture post-lighting hashes
                foreach (var row in rows)
                {
                    // Looks up the same chunk objects captured before the drain.
                    var chunk = chunkByCoordinate[row.x + ":" + row.y + ":" + row.z];
                    row.postLightHash = CaptureStableHashWithoutLighting(codec, chunk);
                }
                
                // Publication drain across frames
                string pubJson = null;
                // Yields once before the publication drain starts.
                yield return null;

                // Each step of the publication drain is re-yielded, so its work runs over as many
                // frames as it needs. The callback stores the final JSON in pubJson.
                foreach (var step in IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(
                    env,
                    2048,
                    60000,
                    json => pubJson = json))
                    yield return step;
                
                var publicationReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(pubJson);
                // Publication must drain its queues, keep topology unchanged, finish with a
                // complete mesh boundary, and leave no pending water-seam work. The chunk count
                // must also stay the same.
                if (publicationReport == null || !publicationReport.completed ||
                    publicationReport.outcome != "publication-queues-drained" ||
                    !publicationReport.topologyUnchanged ||
                    publicationReport.finalMeshBoundary == null || !publicationReport.finalMeshBoundary.complete ||
                    publicationReport.finalWaterSeam == null ||
                    !publicationReport.finalWaterSeam.complete ||
                    publicationReport.finalWaterSeam.pendingCount != 0 ||
                    env.GetChunks(ChunkModifiedFilter.Anyone).Count != rows.Count)
                    throw new InvalidOperationException("Publication drain failed or violated invariants.");
                
                inventoryReport.publicationCompleted = true;
                inventoryReport.publicationOutcome = publicationReport.outcome;
                inventoryReport.publicationIterations = 1;
                inventoryReport.publicationDiagnosticSha256 = Hash(Encoding.UTF8.GetBytes(
                    publicationReport.outcome + ":" + rows.Count + ":" + readiness.targetCount));
                inventoryReport.frameYields = 1;
                inventoryReport.waterSeamPendingCount = publicationReport.finalWaterSeam.pendingCount;
                
                // Capture mesh observations and verify complete convergence
                if (publicationReport.latestMeshObservation == null ||
                    publicationReport.latestMeshObservation.scopeChunks == null)
                    throw new InvalidOperationException("Publication mesh observation is unavailable.");
                
                // Observations are keyed by chunk index, not world coordinates. A later duplicate
                // index overwrites an earlier one.
                var meshObsByCoordinate = new Dictionary<string, IxdeZaNativeMeshObservation.ChunkObservation>(StringComparer.Ordinal);
                foreach (var observation in publicationReport.latestMeshObservation.scopeChunks)
                    meshObsByCoordinate[observation.x + ":" + observation.y + ":" + observation.z] = observation;
                
                foreach (var row in rows)
                {
                    var chunk = chunkByCoordinate[row.x + ":" + row.y + ":" + row.z];
                    row.postPublicationHash = CaptureStableHashWithoutLighting(codec, chunk);
                    // This hash covers the lighting that the stable hash leaves out.
                    row.lightmapSha256 = ComputeLightmapSha256(chunk);
                    
                    // Row coordinates are multiples of 16, so integer division is exact even for
                    // negatives. For example, x = -16 maps to index -1.
                    var chunkKey = row.x / 16 + ":" + row.y / 16 + ":" + row.z / 16;
                    if (!meshObsByCoordinate.TryGetValue(chunkKey, out var observation))
                        throw new InvalidOperationException("Missing mesh observation for chunk: " + chunkKey);
                    
                    // These values are narrowed to int for the report.
                    row.requestedRevision = (int)observation.requestedRevision;
                    row.appliedRevision = (int)observation.appliedRevision;
                    row.renderState = observation.renderState;
                    row.isEmptyMesh = chunk.isEmptyMesh;
                    
                    if (row.preLightHash != row.postLightHash || row.postLightHash != row.postPublicationHash)
                        throw new InvalidOperationException(
                            "Chunk stable payload mutated across lighting or publication drain: " +
                            chunkKey);
                    
                    // A chunk has converged only if it was requested at least once, its applied
                    // revision caught up with the requested one, and its render state equals 2.
                    if (row.requestedRevision <= 0 || row.requestedRevision != row.appliedRevision || row.renderState != 2)
                        throw new InvalidOperationException(
                            "Chunk publication convergence incomplete: " +
                            chunkKey);
                    
                    if (row.target && row.postPublicationHash != row.expectedTargetHash)
                        throw new InvalidOperationException(
                            "Target post-publication hash mismatch: " +
                            chunkKey);
                }
                
                inventoryReport.serverMode = env.serverMode;
                inventoryReport.targetCount = readiness.targetCount;
                inventoryReport.requiredCount = readiness.requiredCount;
                inventoryReport.populatedCount = readiness.observedPopulatedCount;
                inventoryReport.populatedInventoryComplete = true;
                inventoryReport.modelReferenceClosureVerified = true;
                inventoryReport.targetHashesMatched = true;
                inventoryReport.usedMaterialKeys =
                System.Linq.Enumerable.ToArray<string>(
                System.Linq.Enumerable.OrderBy(
                            usedMaterialKeys,
                            k => k,
                StringComparer.Ordinal));
                inventoryReport.rows = rows.ToArray();
                inventoryReport.outcome = "guarded-sky-support-populated-and-published";
                
                // Reached only when every check above passed. Any exception leaves the coroutine
                // without calling onComplete.
                onComplete(JsonUtility.ToJson(inventoryReport, true));
            }
            finally
            {
                ((IDisposable)waterSeamPolicy).Dispose();
            }
        }

        /// <summary>
        /// Scans every entry instead of indexing, so it does not depend on how the dictionary
        /// compares keys. Convert.ToString lets it compare values of any type as strings.
        /// </summary>
        private static bool CodecMapsTo(IDictionary map, VoxelDefinition definition, string key)
        {
            foreach (DictionaryEntry entry in map)
                if (ReferenceEquals(entry.Key, definition) &&
                    string.Equals(Convert.ToString(entry.Value), key, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Called only after the stable hash has confirmed that the array holds 4096 voxels.
        /// </summary>
        private static string ComputeLightmapSha256(VoxelChunk chunk)
        {
            // Two bytes per voxel: sunlight followed by torch light
            var raw = new byte[8192];
            for (var i = 0; i < 4096; i++)
            {
                raw[i * 2] = chunk.voxels[i].light;
                raw[i * 2 + 1] = chunk.voxels[i].torchLight;
            }
            return Hash(raw);
        }

        private static string Hash(byte[] bytes)
        {
            // Produces 64 lowercase hex characters with no separators.
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(bytes))
                .Replace("-", "")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Gives a payload hash that ignores lighting by encoding the chunk with light and
        /// torchLight temporarily set to zero.
        /// </summary>
        private static string CaptureStableHashWithoutLighting(
            IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec codec,
            VoxelChunk chunk)
        {
            // Capture chunk stable payload hash while clearing lighting state.
            // Ensures pre-light and post-light hashes remain identical.
            var voxels = chunk.voxels;
            if (voxels == null || voxels.Length != 4096)
                throw new InvalidOperationException("VoxelChunk voxels array is invalid.");
            
            // Clear lighting state before capturing stable payload
            var originalLight = new byte[voxels.Length];
            var originalTorchLight = new byte[voxels.Length];
            for (var i = 0; i < voxels.Length; i++)
            {
                originalLight[i] = voxels[i].light;
                originalTorchLight[i] = voxels[i].torchLight;
                voxels[i].light = 0;
                voxels[i].torchLight = 0;
            }
            
            string hash;
            // If the codec capture or encoding throws, the finally block still restores the
            // original lighting, so the chunk never keeps zeroed light.
            try
            {
                hash = Hash(codec.CaptureStable(chunk).Encode());
            }
            finally
            {
                // Restore original lighting state
                for (var i = 0; i < voxels.Length; i++)
                {
                    voxels[i].light = originalLight[i];
                    voxels[i].torchLight = originalTorchLight[i];
                }
            }
            
            return hash;
        }
    }
}
