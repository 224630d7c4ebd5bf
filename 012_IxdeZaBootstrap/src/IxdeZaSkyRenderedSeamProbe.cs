/*
 * Checks that the sky-island chunks named in an earlier publication report render correctly when
 * the environment is taken out of server mode, and that their meshes meet across chunk borders.
 * RunAcrossFrames is a coroutine. It validates its inputs, then runs four fault cases against
 * IxdeZaNativeLightingDrain: a foreign render callback, a drain cancelled mid-run, a drain resumed
 * with multi-threaded generation switched on, and an iteration cap of one. Then it switches server
 * mode off, drains lighting and publication, and restores server mode. It inspects each chunk's
 * payload, lightmap and meshes, compares boundary vertices for adjacent target chunks and for four
 * rim transitions, and passes the serialized Report to onComplete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Holds no state between calls apart from the cached reflection field below; everything else
    /// lives inside one RunAcrossFrames run.
    /// </summary>
    public static class IxdeZaSkyRenderedSeamProbe
    {
        /// <summary>
        /// Looks up VoxelChunk's meshDrawn field once, with both public and non-public instance
        /// flags. If the lookup returns null, every chunk reads as not drawn, so any chunk with
        /// visual vertices fails the meshDrawn check in RunAcrossFrames.
        /// </summary>
        private static readonly FieldInfo MeshDrawnField = typeof(VoxelChunk).GetField("meshDrawn",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Becomes the JSON passed to onComplete. Each stage sets its flags as it passes. A failing
        /// stage throws instead of completing, so a partial report is never handed to the callback.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public bool complete;
            /// <summary>
            /// Fixed label describing what the probe covers; it is serialized as is.
            /// </summary>
            public string scope = "graphics-backed-nonserver-sky-rendered-meshes-seam-alignment-and-fault-paths";
            public bool graphicsBacked;
            public bool nonServerModeVerified;
            public bool serverModeRestored;
            public bool faultPathsVerified;
            public bool foreignCallbackFaultVerified;
            public bool iterationCapFaultVerified;
            public bool midDrainCancellationVerified;
            public bool resumptionStateRejectionVerified;
            public bool lightingCompleted;
            public bool publicationCompleted;
            public bool targetHashesMatched;
            public bool targetSeamsVerified;
            public bool rimSeamsVerified;
            public string graphicsDeviceType;
            public string outcome;
            public string foreignCallbackOutcome;
            public string foreignCallbackFailure;
            public string iterationCapOutcome;
            public string resumptionRejectionOutcome;
            public string resumptionRejectionFailure;
            public string lightingOutcome;
            public string publicationOutcome;
            /// <summary>
            /// targetCount, requiredCount and populatedCount are copied from the publication report
            /// at the end. occupiedCount and the chunk and vertex totals are summed over the rows
            /// checked in this run.
            /// </summary>
            public int targetCount;
            public int requiredCount;
            public int populatedCount;
            public int occupiedCount;
            public int renderedChunkCount;
            public int colliderChunkCount;
            public int emptyMeshChunkCount;
            public int totalVisualVertices;
            public int totalVisualIndices;
            public int totalColliderVertices;
            public int totalColliderIndices;
            public int targetSeamCount;
            public int rimSeamCount;
            /// <summary>
            /// Counts every yield this coroutine makes, including those forwarded from the inner
            /// publication drains.
            /// </summary>
            public int frameYields;
            /// <summary>
            /// rows follows the publication row order. seams holds the target seams first, then the
            /// four rim seams.
            /// </summary>
            public Row[] rows;
            public SeamRow[] seams;
        }

        /// <summary>
        /// Holds one publication row, combining the publication data, the drain's mesh observation
        /// for that chunk and values read from the live chunk.
        /// </summary>
        [Serializable]
        public sealed class Row
        {
            public int x;
            public int y;
            public int z;
            /// <summary>
            /// occupied and target are copied unchanged from the publication row.
            /// </summary>
            public int occupied;
            /// <summary>
            /// Revisions and renderState come from the drain's mesh observation. A row is kept only
            /// when requestedRevision is positive and equals appliedRevision, and renderState is 2.
            /// </summary>
            public int requestedRevision;
            public int appliedRevision;
            public int visualVertexCount;
            public int visualSubMeshCount;
            public int visualIndexCount;
            public int sharedMaterialCount;
            public int colliderVertexCount;
            public int colliderIndexCount;
            public byte renderState;
            public bool target;
            public bool observedPopulated;
            public bool isAboveSurface;
            /// <summary>
            /// Derived from the visual vertex count, not copied from the chunk's own isEmptyMesh
            /// flag.
            /// </summary>
            public bool isEmptyMesh;
            public bool meshDrawn;
            public bool rendererEnabled;
            public bool colliderEnabled;
            /// <summary>
            /// Lowercase hex SHA-256 strings. The mesh hashes are null when the chunk has no mesh.
            /// </summary>
            public string postRenderPayloadHash;
            public string lightmapSha256;
            public string visualMeshSha256;
            public string colliderMeshSha256;
        }

        /// <summary>
        /// Holds the AnalyzeSeam result for one pair of face-adjacent chunks A and B, where B's
        /// origin is 16 units past A's along axis.
        /// </summary>
        [Serializable]
        public sealed class SeamRow
        {
            /// <summary>
            /// kind is "target-seam", or "rim-transition:" followed by the rim direction.
            /// </summary>
            public string kind;
            public string axis;
            public int ax;
            public int ay;
            public int az;
            public int bx;
            public int by;
            public int bz;
            /// <summary>
            /// World coordinate of the shared face, taken as B's origin on the seam axis.
            /// </summary>
            public int boundaryPlaneCoord;
            /// <summary>
            /// Number of A's boundary vertices that have a partner in B's set, matched exactly or,
            /// if none match exactly, within tolerance.
            /// </summary>
            public int visualSharedVertexCount;
            public int colliderSharedVertexCount;
            public bool visualCoincident;
            public bool colliderCoincident;
            public bool matched;
            /// <summary>
            /// Hash of the merged, sorted visual boundary vertices of both chunks; collider
            /// vertices are not included.
            /// </summary>
            public string seamVerticesSha256;
        }

        // Active coroutine across multiple frames returning serialized Report
        public static IEnumerator RunAcrossFrames(VoxelPlayEnvironment env, VoxelPlay4ChunkCodec codec, string transitionJson, string publicationJson, bool reverse, Action<string> onComplete)
        {
            // Because this method is an iterator, these checks and throws run on the first
            // MoveNext, not when RunAcrossFrames is called. The environment must be initialized,
            // disabled, single-threaded, the registered singleton instance, and must have a world.
            if (env == null || !env.initialized || env.enabled || env.multiThreadGeneration || VoxelPlayEnvironment.instance != env || env.world == null)
            {
                throw new ArgumentException("Active disabled synchronous environment required.");
            }
            if (codec == null || onComplete == null)
            {
                throw new ArgumentException("Codec and completion callback are required.");
            }
            // Only the layered generator with a non-null SkyIslands policy is accepted.
            var generator = env.world.terrainGenerator as VoxelPlay4LayeredTerrainGenerator;
            if (generator == null || !generator.isInitialized || generator.SkyIslands == null)
            {
                throw new ArgumentException("Initialized layered terrain generator with sky policy required.");
            }
            // GraphicsDeviceType.Null means Unity is running without a graphics device, in which
            // case no real meshes can be inspected.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("Graphics device is required for rendered sky seam probe.");
            }

            IxdeZaSkyTransitionProbe.Report transition;
            IxdeZaSkyPublicationProbe.Report publication;
            try
            {
                // Any JsonUtility parse error is rethrown as InvalidDataException, with the
                // original exception kept as the inner exception.
                transition = JsonUtility.FromJson<IxdeZaSkyTransitionProbe.Report>(transitionJson);
                publication = JsonUtility.FromJson<IxdeZaSkyPublicationProbe.Report>(publicationJson);
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Invalid transition or publication report JSON: " + ex.Message, ex);
            }
            // A transition report is accepted only when complete is false, allMatched is true and
            // rows is non-empty.
            if (transition == null || transition.complete || !transition.allMatched || transition.rows == null || transition.rows.Length == 0)
            {
                throw new InvalidDataException("Verified transition report required.");
            }
            // A publication report needs complete false; its publication, inventory and
            // target-hash flags true; and exactly requiredCount rows.
            if (publication == null || publication.complete || !publication.publicationCompleted ||
                !publication.populatedInventoryComplete || !publication.targetHashesMatched ||
                publication.rows == null || publication.rows.Length != publication.requiredCount)
            {
                throw new InvalidDataException("Verified publication report required.");
            }

            // The registered chunk count must equal requiredCount. The same count is checked again
            // after each drain to show that no chunk appeared or vanished.
            if (env.GetChunks() == null || env.GetChunks().Count != publication.requiredCount)
            {
                throw new InvalidOperationException("Environment chunks count does not match publication report requiredCount.");
            }
            // Maps "x:y:z" origin keys to live chunks. Position is read as the chunk centre:
            // subtract 8, divide by 16, round, then multiply by 16. For example, position (24, 8,
            // -8) gives key "16:0:-16". checked makes an out-of-range cast throw
            // OverflowException. A later chunk with the same key replaces the earlier one.
            var populatedLookup = new Dictionary<string, VoxelChunk>(StringComparer.Ordinal);
            foreach (var c in env.GetChunks())
            {
                if (c == null)
                {
                    throw new InvalidDataException("Null registered native chunk.");
                }
                var cx = checked((int)Math.Round((c.position.x - 8) / 16.0)) * 16;
                var cy = checked((int)Math.Round((c.position.y - 8) / 16.0)) * 16;
                var cz = checked((int)Math.Round((c.position.z - 8) / 16.0)) * 16;
                var key = cx.ToString() + ":" + cy.ToString() + ":" + cz.ToString();
                populatedLookup[key] = c;
            }

            // Fetches the chunk centred in the first publication row (its origin plus 8 on each
            // axis) without keeping the returned chunk.
            env.GetChunk(new Vector3d(publication.rows[0].x + 8d, publication.rows[0].y + 8d, publication.rows[0].z + 8d), false);

            // Reads OnChunkRender by reflection so its delegate can be tested for null. The run
            // refuses to start while any handler is attached, which leaves the fault test below as
            // the only subscriber.
            var foreignCallbackField = typeof(VoxelPlayEnvironment).GetField("OnChunkRender", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (foreignCallbackField == null)
            {
                throw new MissingFieldException("OnChunkRender field not found.");
            }
            if (foreignCallbackField.GetValue(env) != null)
            {
                throw new InvalidOperationException("Foreign OnChunkRender callback is attached.");
            }

            // The water seam policy stays attached for the whole run. The using block disposes it
            // on success, on any exception, and when the coroutine is disposed part-way through.
            using (var seamPolicy = new VoxelPlay4WaterSurfaceSeamPolicy(env))
            {
                seamPolicy.Attach();
                var report = new Report();

                // 1. Foreign callback rejection fault path
                var dummyHost = new DummyCallbackHost();
                // An empty handler is enough to make OnChunkRender non-null. The drain must refuse
                // with "unsupported-input", zero iterations and a non-empty failure text. The
                // finally block detaches the handler even when the check throws.
                VoxelChunkEvent handler = dummyHost.OnRender;
                try
                {
                    env.OnChunkRender += handler;
                    var callbackRejection = IxdeZaNativeLightingDrain.RunPublication(env, 16, 5000);
                    var foreignResult = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(callbackRejection);
                    if (foreignResult == null || foreignResult.completed || foreignResult.outcome != "unsupported-input" || foreignResult.iterations != 0 || string.IsNullOrEmpty(foreignResult.failure))
                    {
                        throw new InvalidOperationException("Foreign callback rejection fault path failed: " + callbackRejection);
                    }
                    report.foreignCallbackFaultVerified = true;
                    report.foreignCallbackOutcome = foreignResult.outcome;
                    report.foreignCallbackFailure = foreignResult.failure;
                }
                finally
                {
                    env.OnChunkRender -= handler;
                }

                // 2. Mid-drain cancellation fault path
                var initialLightingResult = IxdeZaNativeLightingDrain.Run(env, 2048, 60000, "CapturedScopeRedrawV1");
                var initialLightReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(initialLightingResult);
                if (initialLightReport == null || !initialLightReport.completed)
                {
                    throw new InvalidOperationException("Initial fault lighting drain failed: " + initialLightingResult);
                }
                // redrawChunk is the live chunk of publication row 0; stage 3 reuses it.
                var firstRow = publication.rows[0];
                var redrawChunk = populatedLookup[firstRow.x.ToString() + ":" + firstRow.y.ToString() + ":" + firstRow.z.ToString()];
                // Stamps the chunk with the current frame and requests its redraw before starting
                // the drain that is about to be cut short.
                redrawChunk.renderingFrame = Time.frameCount;
                env.ChunkRedraw(redrawChunk, false, false, true, true);
                string cancelResult = null;
                // The drain is advanced exactly once and then disposed, as if its coroutine were
                // stopped between frames. The test passes only if that step yielded, the callback
                // never fired and the chunk count is unchanged.
                var cancelEnumerator = IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(env, 2048, 60000, result => cancelResult = result).GetEnumerator();
                var moved = cancelEnumerator.MoveNext();
                cancelEnumerator.Dispose();
                if (!moved || cancelResult != null || env.GetChunks().Count != publication.requiredCount)
                {
                    throw new InvalidOperationException(string.Format("Mid-drain cancellation failed: moved={0}, cancelResult={1}, chunks={2}, required={3}.",
                        moved, cancelResult ?? "null", env.GetChunks().Count, publication.requiredCount));
                }
                report.midDrainCancellationVerified = true;

                // 3. Resumption with multi-threaded generation enabled is rejected
                IxdeZaNativeLightingDrain.Run(env, 2048, 60000, "CapturedScopeRedrawV1");
                redrawChunk.renderingFrame = Time.frameCount;
                env.ChunkRedraw(redrawChunk, false, false, true, true);
                string resumeResult = null;
                var resumeEnumerator = IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(env, 2048, 60000, result => resumeResult = result).GetEnumerator();
                // The first step must yield, so the drain is suspended at a frame boundary when
                // the environment state is changed under it.
                if (!resumeEnumerator.MoveNext())
                {
                    throw new InvalidOperationException("Resume coroutine did not yield at frame boundary.");
                }
                // One real frame passes between the drain's first and second steps.
                yield return null;
                report.frameYields++;
                try
                {
                    // multiThreadGeneration is switched on only for the resumed step. The finally
                    // block switches it off and disposes the drain even if MoveNext throws. The
                    // drain must report the rejection through its callback, so resumeResult has to
                    // carry exactly the failure text checked below.
                    env.multiThreadGeneration = true;
                    resumeEnumerator.MoveNext();
                }
                finally
                {
                    env.multiThreadGeneration = false;
                    resumeEnumerator.Dispose();
                }
                var resumeReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(resumeResult);
                if (resumeReport == null || resumeReport.completed || resumeReport.outcome != "unsupported-input" || resumeReport.failure != "multiThreadGeneration must be false.")
                {
                    throw new InvalidOperationException("Resumption state rejection fault path failed: " + resumeResult);
                }
                report.resumptionStateRejectionVerified = true;
                report.resumptionRejectionOutcome = resumeReport.outcome;
                report.resumptionRejectionFailure = resumeReport.failure;
                // One more unchecked lighting drain and a frame yield come before the
                // iteration-cap test.
                IxdeZaNativeLightingDrain.Run(env, 2048, 60000, "CapturedScopeRedrawV1");
                yield return null;
                report.frameYields++;

                // 4. Iteration cap exhaustion fault path: iterationCap = 1
                string iterCapJson = null;
                // Each inner yield is counted and forwarded to the caller, so the capped drain
                // runs across real frames. It must end with "iteration-cap-exhausted" after
                // exactly one iteration.
                using (var iterCapEnumerator = IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(env, 1, 60000, result => iterCapJson = result).GetEnumerator())
                {
                    while (iterCapEnumerator.MoveNext())
                    {
                        report.frameYields++;
                        yield return iterCapEnumerator.Current;
                    }
                }
                var iterCapResult = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(iterCapJson);
                if (iterCapResult == null || iterCapResult.completed || iterCapResult.outcome != "iteration-cap-exhausted" || iterCapResult.iterations != 1)
                {
                    throw new InvalidOperationException("Iteration-cap exhaustion fault path failed: " + iterCapJson);
                }
                report.iterationCapFaultVerified = true;
                report.iterationCapOutcome = iterCapResult.outcome;
                // Set only after all four fault stages have passed.
                report.faultPathsVerified = true;

                // Enter non-server mode
                var originalServerMode = env.serverMode;
                // The isServerMode field is written by reflection alongside the serverMode
                // property. If the field is not found, the original value is read from
                // env.isServerMode and only serverMode is changed.
                var isServerModeField = typeof(VoxelPlayEnvironment).GetField("isServerMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var originalIsServerMode = isServerModeField != null ? (bool)isServerModeField.GetValue(env) : env.isServerMode;
                string publicationResult = null;
                IxdeZaNativeLightingDrain.PublicationReport pubReport = null;
                try
                {
                    // Both flags must read false afterwards; otherwise the run throws before any
                    // non-server drain starts.
                    env.serverMode = false;
                    if (isServerModeField != null)
                    {
                        isServerModeField.SetValue(env, false);
                    }
                    if (env.serverMode || env.isServerMode)
                    {
                        throw new InvalidOperationException("Non-server mode could not be established.");
                    }

                    // Re-deposit system chunk in non-server mode
                    env.GetChunk(new Vector3d(publication.rows[0].x + 8d, publication.rows[0].y + 8d, publication.rows[0].z + 8d), false);

                    // 5. Non-server lighting-queues-drained
                    var lightingResult = IxdeZaNativeLightingDrain.Run(env, 2048, 60000, "CapturedScopeRedrawV1", allowNonServerMode: true);
                    var lightReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(lightingResult);
                    if (lightReport == null || !lightReport.completed || lightReport.outcome != "lighting-queues-drained" || !lightReport.topologyUnchanged || env.GetChunks().Count != publication.requiredCount)
                    {
                        throw new InvalidOperationException("Non-server lighting drain failed: " + lightingResult);
                    }
                    report.lightingCompleted = true;
                    report.lightingOutcome = lightReport.outcome;
                    yield return null;
                    report.frameYields++;

                    // 6. Non-server publication-queues-drained across frames
                    using (var pubEnumerator = IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(env, 2048, 60000, result => publicationResult = result, true).GetEnumerator())
                    {
                        while (pubEnumerator.MoveNext())
                        {
                            report.frameYields++;
                            yield return pubEnumerator.Current;
                        }
                    }
                    pubReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(publicationResult);
                    // Accepted only when the drain completed with "publication-queues-drained" and
                    // unchanged topology, both mesh boundaries were recorded outside server mode
                    // with the final one complete, the water seam completed with nothing pending,
                    // and the chunk count is intact.
                    if (pubReport == null || !pubReport.completed || pubReport.outcome != "publication-queues-drained" || !pubReport.topologyUnchanged ||
                        pubReport.initialMeshBoundary == null || pubReport.initialMeshBoundary.isServerMode ||
                        pubReport.finalMeshBoundary == null || !pubReport.finalMeshBoundary.complete || pubReport.finalMeshBoundary.isServerMode ||
                        pubReport.finalWaterSeam == null || !pubReport.finalWaterSeam.complete || pubReport.finalWaterSeam.pendingCount != 0 ||
                        env.GetChunks().Count != publication.requiredCount)
                    {
                        throw new InvalidOperationException("Non-server publication drain failed: " + publicationResult);
                    }
                    report.publicationCompleted = true;
                    report.publicationOutcome = pubReport.outcome;
                    report.graphicsBacked = true;
                    report.nonServerModeVerified = true;

                    report.graphicsDeviceType = SystemInfo.graphicsDeviceType.ToString();
                }
                finally
                {
                    // The finally block also runs when the coroutine is disposed while suspended
                    // at one of the yields inside the try, so the saved server-mode values are
                    // written back in that case too.
                    env.serverMode = originalServerMode;
                    if (isServerModeField != null)
                    {
                        isServerModeField.SetValue(env, originalIsServerMode);
                    }
                    // Restoration counts only when both flags read true. A run that began outside
                    // server mode therefore ends in the exception below, even though the original
                    // values were put back.
                    report.serverModeRestored = env.serverMode && env.isServerMode;
                }

                if (!report.serverModeRestored)
                {
                    throw new InvalidOperationException("Server mode was not restored successfully.");
                }

                // 7. Inspect native geometry
                if (pubReport.latestMeshObservation == null || pubReport.latestMeshObservation.scopeChunks == null)
                {
                    throw new InvalidOperationException("Publication mesh observation is unavailable.");
                }
                // Observation keys use the x, y, z stored in each observation. Lookups below build
                // the key from row coordinates divided by 16.
                var observationLookup = new Dictionary<string, IxdeZaNativeMeshObservation.ChunkObservation>(StringComparer.Ordinal);
                foreach (var obs in pubReport.latestMeshObservation.scopeChunks)
                {
                    observationLookup[obs.x.ToString() + ":" + obs.y.ToString() + ":" + obs.z.ToString()] = obs;
                }

                var rowsList = new List<Row>(publication.rows.Length);
                for (var i = 0; i < publication.rows.Length; i++)
                {
                    var packRow = publication.rows[i];
                    var packKey = packRow.x.ToString() + ":" + packRow.y.ToString() + ":" + packRow.z.ToString();
                    if (!populatedLookup.TryGetValue(packKey, out var chunk))
                    {
                        throw new InvalidOperationException("Missing chunk in populated map: " + packKey);
                    }

                    // Integer division turns an origin into a chunk index: row x=32 gives 2, row
                    // x=-16 gives -1.
                    var chunkKey = (packRow.x / 16).ToString() + ":" +
                                   (packRow.y / 16).ToString() + ":" +
                                   (packRow.z / 16).ToString();
                    if (!observationLookup.TryGetValue(chunkKey, out var obs))
                    {
                        throw new InvalidOperationException("Missing mesh observation for chunk: " + chunkKey);
                    }

                    // Verify payload integrity
                    var payloadHash = CaptureStableHashWithoutLighting(codec, chunk);
                    if (payloadHash != packRow.postPublicationHash)
                    {
                        throw new InvalidOperationException("Chunk stable payload mutated after non-server rendering: " + packKey);
                    }

                    // Verify lightmaps integrity
                    var lightmapHash = ComputeLightmapSha256(chunk);
                    if (lightmapHash != packRow.lightmapSha256)
                    {
                        throw new InvalidOperationException("Chunk lightmap mutated after non-server rendering: " + packKey);
                    }

                    // Mesh geometry inspection
                    var visualMesh = chunk.mf != null ? chunk.mf.sharedMesh : null;
                    var colliderMesh = chunk.mc != null ? chunk.mc.sharedMesh : null;

                    // Every vertex must be finite and within ±8.01 local units; otherwise the run
                    // throws before any counting.
                    ValidateMeshVertices(visualMesh);
                    ValidateMeshVertices(colliderMesh);

                    var visualVertexCount = visualMesh != null ? visualMesh.vertexCount : 0;
                    var visualSubMeshCount = visualMesh != null ? visualMesh.subMeshCount : 0;
                    var visualIndexCount = 0;
                    if (visualMesh != null)
                    {
                        // The visual index count sums GetIndexCount over all submeshes. The
                        // collider index count below is the length of the collider's triangles
                        // array.
                        for (int sub = 0; sub < visualSubMeshCount; sub++)
                        {
                            visualIndexCount += (int)visualMesh.GetIndexCount(sub);
                        }
                    }
                    var sharedMaterialCount = chunk.mr != null && chunk.mr.sharedMaterials != null ? chunk.mr.sharedMaterials.Length : 0;
                    var colliderVertexCount = colliderMesh != null ? colliderMesh.vertexCount : 0;
                    var colliderIndexCount = (colliderMesh != null && colliderMesh.triangles != null) ? colliderMesh.triangles.Length : 0;

                    var visualMeshSha = visualMesh != null ? ComputeVisualMeshSha256(visualMesh) : null;
                    var colliderMeshSha = colliderMesh != null ? ComputeColliderMeshSha256(colliderMesh) : null;

                    // Falls back to false when the reflected field is absent.
                    var meshDrawn = MeshDrawnField != null && (bool)MeshDrawnField.GetValue(chunk);

                    // A chunk with visual vertices must be occupied, not flagged isEmptyMesh,
                    // marked drawn, have an enabled renderer, have one non-null material per
                    // submesh with some indices, and have an enabled collider with geometry. Each
                    // such chunk raises the rendered and collider counts together.
                    if (visualVertexCount > 0)
                    {
                        if (packRow.occupied <= 0)
                        {
                            throw new InvalidOperationException("Empty voxel chunk has visual vertices: " + packKey);
                        }
                        if (chunk.isEmptyMesh)
                        {
                            throw new InvalidOperationException("Chunk with visual vertices marked isEmptyMesh: " + packKey);
                        }
                        if (!meshDrawn)
                        {
                            throw new InvalidOperationException("Chunk with visual vertices not marked meshDrawn: " + packKey);
                        }
                        if (chunk.mr == null || !chunk.mr.enabled)
                        {
                            throw new InvalidOperationException("Chunk mesh renderer missing or disabled: " + packKey);
                        }
                        if (sharedMaterialCount != visualSubMeshCount || visualSubMeshCount <= 0 || visualIndexCount <= 0)
                        {
                            throw new InvalidOperationException("Submesh/material mismatch: " + packKey);
                        }
                        foreach (var mat in chunk.mr.sharedMaterials)
                        {
                            if (mat == null)
                            {
                                throw new InvalidOperationException("Null shared material on rendered chunk: " + packKey);
                            }
                        }
                        if (chunk.mc == null || !chunk.mc.enabled || colliderMesh == null || colliderVertexCount <= 0 || colliderIndexCount <= 0)
                        {
                            throw new InvalidOperationException("Collider mesh missing or disabled for rendered chunk: " + packKey);
                        }
                        report.renderedChunkCount++;
                        report.colliderChunkCount++;
                    }
                    else
                    {
                        // A chunk with zero visual vertices, including one with no mesh, must have
                        // its renderer off. Its collider may stay enabled only if the collider
                        // mesh has no vertices.
                        if (chunk.mr != null && chunk.mr.enabled)
                        {
                            throw new InvalidOperationException("Zero-vertex chunk has enabled renderer: " + packKey);
                        }
                        if (chunk.mc != null && chunk.mc.enabled && colliderVertexCount > 0)
                        {
                            throw new InvalidOperationException("Zero-vertex visual chunk has active collider mesh: " + packKey);
                        }
                        report.emptyMeshChunkCount++;
                    }

                    // Totals are summed over every row, rendered or empty.
                    report.totalVisualVertices += visualVertexCount;
                    report.totalVisualIndices += visualIndexCount;
                    report.totalColliderVertices += colliderVertexCount;
                    report.totalColliderIndices += colliderIndexCount;
                    report.occupiedCount += packRow.occupied;

                    var row = new Row
                    {
                        x = packRow.x,
                        y = packRow.y,
                        z = packRow.z,
                        occupied = packRow.occupied,
                        requestedRevision = (int)obs.requestedRevision,
                        appliedRevision = (int)obs.appliedRevision,
                        visualVertexCount = visualVertexCount,
                        visualSubMeshCount = visualSubMeshCount,
                        visualIndexCount = visualIndexCount,
                        sharedMaterialCount = sharedMaterialCount,
                        colliderVertexCount = colliderVertexCount,
                        colliderIndexCount = colliderIndexCount,
                        renderState = obs.renderState,
                        target = packRow.target,
                        observedPopulated = chunk.isPopulated,
                        isAboveSurface = chunk.isAboveSurface,
                        isEmptyMesh = visualVertexCount == 0,
                        meshDrawn = meshDrawn,
                        rendererEnabled = chunk.mr != null && chunk.mr.enabled,
                        colliderEnabled = chunk.mc != null && chunk.mc.enabled,
                        postRenderPayloadHash = payloadHash,
                        lightmapSha256 = lightmapHash,
                        visualMeshSha256 = visualMeshSha,
                        colliderMeshSha256 = colliderMeshSha
                    };

                    // The observation must show a positive requested revision that was fully
                    // applied, with renderState 2. Otherwise the run throws, naming the
                    // chunk-index key.
                    if (row.requestedRevision <= 0 || row.requestedRevision != row.appliedRevision || row.renderState != 2)
                    {
                        throw new InvalidOperationException("Chunk mesh observation renderState incomplete: " + chunkKey);
                    }

                    rowsList.Add(row);
                }
                report.rows = rowsList.ToArray();

                // 8. Verify target adjacent seams
                var targetRowsLookup = rowsList.Where(r => r.target).ToDictionary(r => r.x.ToString() + ":" + r.y.ToString() + ":" + r.z.ToString(), StringComparer.Ordinal);
                var computedSeams = new List<SeamRow>();

                var pairsToAnalyze = new List<(Row rowA, Row rowB, string axis)>();
                // Only neighbours 16 units further along +X, +Y and +Z are probed, so each
                // adjacent target pair is analysed once, with A as the lower chunk. Sorting by x,
                // z, then y fixes the seam order. For example, targets at (0,0,0), (16,0,0) and
                // (0,16,0) yield a +X seam and a +Y seam, both starting from the first.
                foreach (var rowA in rowsList.Where(r => r.target).OrderBy(r => r.x).ThenBy(r => r.z).ThenBy(r => r.y))
                {
                    var keyX = (rowA.x + 16).ToString() + ":" + rowA.y.ToString() + ":" + rowA.z.ToString();
                    if (targetRowsLookup.TryGetValue(keyX, out var rowB_X))
                    {
                        pairsToAnalyze.Add((rowA, rowB_X, "+X"));
                    }

                    var keyY = rowA.x.ToString() + ":" + (rowA.y + 16).ToString() + ":" + rowA.z.ToString();
                    if (targetRowsLookup.TryGetValue(keyY, out var rowB_Y))
                    {
                        pairsToAnalyze.Add((rowA, rowB_Y, "+Y"));
                    }

                    var keyZ = rowA.x.ToString() + ":" + rowA.y.ToString() + ":" + (rowA.z + 16).ToString();
                    if (targetRowsLookup.TryGetValue(keyZ, out var rowB_Z))
                    {
                        pairsToAnalyze.Add((rowA, rowB_Z, "+Z"));
                    }
                }

                foreach (var pair in pairsToAnalyze)
                {
                    // AnalyzeSeam throws on misalignment, so every seam added here has passed.
                    var seamRow = AnalyzeSeam(pair.rowA, pair.rowB, pair.axis, "target-seam", populatedLookup);
                    computedSeams.Add(seamRow);
                    report.targetSeamCount++;
                }

                // 9. Verify rim-transitions
                var rimRows = transition.rows.Where(r => r.kind == "rim-transition").ToList();
                // Exactly four rim-transition rows are required, and each produces one seam.
                if (rimRows.Count != 4)
                {
                    throw new InvalidOperationException("Expected exactly 4 rim-transition rows.");
                }

                foreach (var rimRow in rimRows)
                {
                    var transX = rimRow.transitionX;
                    var transZ = rimRow.transitionZ;

                    int neighborX = transX;
                    int neighborZ = transZ;
                    // The neighbour column is one block away in the stated direction. The default
                    // case covers "-Z" and any other direction text.
                    switch (rimRow.direction)
                    {
                        case "+X": neighborX++; break;
                        case "-X": neighborX--; break;
                        case "+Z": neighborZ++; break;
                        default: neighborZ--; break;
                    }

                    // The chunk row is the midpoint between bottom and top, floored to a multiple
                    // of 16. For example, bottom 40 and top 70 give 40+15=55, which floors to 48.
                    var chunkY = FloorAligned(rimRow.bottom + (rimRow.top - rimRow.bottom) / 2, 16);
                    // BoundaryPair puts the source chunk first and the chunk across the boundary
                    // second.
                    var pair = BoundaryPair(transX, transZ, neighborX, neighborZ, chunkY, 16);
                    if (pair.Count != 2)
                    {
                        throw new InvalidOperationException("Rim boundary pair does not contain 2 chunks.");
                    }

                    var coordA = pair[0];
                    var coordB = pair[1];
                    Row rowA;
                    Row rowB;
                    string axis;

                    // Orders the pair so rowA has the lower coordinate and the axis is "+X" or
                    // "+Z". First throws InvalidOperationException if either chunk is not among
                    // the rows.
                    if (coordB.x > coordA.x)
                    {
                        axis = "+X";
                        rowA = rowsList.First(r => r.x == coordA.x && r.y == coordA.y && r.z == coordA.z);
                        rowB = rowsList.First(r => r.x == coordB.x && r.y == coordB.y && r.z == coordB.z);
                    }
                    else if (coordA.x > coordB.x)
                    {
                        axis = "+X";
                        rowA = rowsList.First(r => r.x == coordB.x && r.y == coordB.y && r.z == coordB.z);
                        rowB = rowsList.First(r => r.x == coordA.x && r.y == coordA.y && r.z == coordA.z);
                    }
                    else if (coordB.z > coordA.z)
                    {
                        axis = "+Z";
                        rowA = rowsList.First(r => r.x == coordA.x && r.y == coordA.y && r.z == coordA.z);
                        rowB = rowsList.First(r => r.x == coordB.x && r.y == coordB.y && r.z == coordB.z);
                    }
                    else if (coordA.z > coordB.z)
                    {
                        axis = "+Z";
                        rowA = rowsList.First(r => r.x == coordB.x && r.y == coordB.y && r.z == coordB.z);
                        rowB = rowsList.First(r => r.x == coordA.x && r.y == coordA.y && r.z == coordA.z);
                    }
                    else
                    {
                        throw new InvalidOperationException("Rim chunk pair is not adjacent along X or Z axis.");
                    }

                    var seamRow = AnalyzeSeam(rowA, rowB, axis, "rim-transition:" + rimRow.direction, populatedLookup);
                    computedSeams.Add(seamRow);
                    report.rimSeamCount++;
                }

                report.seams = computedSeams.ToArray();

                // Final gate: at least one rendered chunk, a collider for every rendered chunk, at
                // least one target seam, and four rim seams.
                if (report.renderedChunkCount <= 0 || report.colliderChunkCount != report.renderedChunkCount || report.targetSeamCount <= 0 || report.rimSeamCount != 4)
                {
                    throw new InvalidOperationException("Seam or rendered chunk count precondition failed.");
                }

                // The counts are copied from the publication report. The matched and verified
                // flags are set here because reaching this point means every check above passed.
                report.targetCount = publication.targetCount;
                report.requiredCount = publication.requiredCount;
                report.populatedCount = publication.populatedCount;
                report.targetHashesMatched = true;
                report.targetSeamsVerified = true;
                report.rimSeamsVerified = true;
                report.outcome = "graphics-backed-nonserver-sky-meshes-and-seams-verified";

                // Called once, only on success, with pretty-printed JSON. Failures surface as
                // exceptions from MoveNext instead.
                onComplete(JsonUtility.ToJson(report, true));
            }
        }

        /// <summary>
        /// Compares the vertices lying on the shared face of two chunks, for both visual and
        /// collider meshes. It throws when either side has boundary vertices but none match the
        /// other side; otherwise it returns the counts and a hash of the face.
        /// </summary>
        private static SeamRow AnalyzeSeam(Row rowA, Row rowB, string axis, string kind,
            Dictionary<string, VoxelChunk> populated)
        {
            // For example, A at x=0 and B at x=16 on "+X" give 16.
            var boundaryPlaneCoord = axis == "+X" ? rowB.x : (axis == "+Y" ? rowB.y : rowB.z);
            // The dictionary indexer throws KeyNotFoundException if a row has no live chunk.
            var chunkA = populated[rowA.x.ToString() + ":" + rowA.y.ToString() + ":" + rowA.z.ToString()];
            var chunkB = populated[rowB.x.ToString() + ":" + rowB.y.ToString() + ":" + rowB.z.ToString()];

            var visualMeshA = chunkA.mf != null ? chunkA.mf.sharedMesh : null;
            var visualMeshB = chunkB.mf != null ? chunkB.mf.sharedMesh : null;
            var colliderMeshA = chunkA.mc != null ? chunkA.mc.sharedMesh : null;
            var colliderMeshB = chunkB.mc != null ? chunkB.mc.sharedMesh : null;

            // Extract boundary shared vertices in absolute world coordinates at boundary plane
            var visualBoundaryA = ExtractBoundaryVertices(visualMeshA, chunkA.position, axis, true);
            var visualBoundaryB = ExtractBoundaryVertices(visualMeshB, chunkB.position, axis, false);

            // Exact matches are counted first. The tolerance fallback runs only when there are no
            // exact matches and both sides have boundary vertices.
            var visualSharedCount = visualBoundaryA.Count(pt => visualBoundaryB.Contains(pt));
            if (visualSharedCount == 0 && visualBoundaryA.Count > 0 && visualBoundaryB.Count > 0)
            {
                // Fall back to matching within a tolerance of 3 thousandths per axis
                visualSharedCount = visualBoundaryA.Count(ptA => visualBoundaryB.Any(ptB =>
                    Math.Abs(ptA.Item1 - ptB.Item1) <= 3 && Math.Abs(ptA.Item2 - ptB.Item2) <= 3 && Math.Abs(ptA.Item3 - ptB.Item3) <= 3));
            }

            // Collider meshes are compared the same way, independently of the visual result.
            var colliderBoundaryA = ExtractBoundaryVertices(colliderMeshA, chunkA.position, axis, true);
            var colliderBoundaryB = ExtractBoundaryVertices(colliderMeshB, chunkB.position, axis, false);

            var colliderSharedCount = colliderBoundaryA.Count(pt => colliderBoundaryB.Contains(pt));
            if (colliderSharedCount == 0 && colliderBoundaryA.Count > 0 && colliderBoundaryB.Count > 0)
            {
                colliderSharedCount = colliderBoundaryA.Count(ptA => colliderBoundaryB.Any(ptB =>
                    Math.Abs(ptA.Item1 - ptB.Item1) <= 3 && Math.Abs(ptA.Item2 - ptB.Item2) <= 3 && Math.Abs(ptA.Item3 - ptB.Item3) <= 3));
            }

            // Sorted seam vertices SHA256
            var sortedSeam = new SortedSet<(int, int, int)>(Comparer<(int, int, int)>.Create((p1, p2) =>
            {
                var c1 = p1.Item1.CompareTo(p2.Item1);
                if (c1 != 0) return c1;
                var c2 = p1.Item2.CompareTo(p2.Item2);
                if (c2 != 0) return c2;
                return p1.Item3.CompareTo(p2.Item3);
            }));
            // Takes the union of both visual sides, ordered by x, then y, then z, with duplicates
            // merged, so the hash does not depend on mesh vertex order.
            foreach (var pt in visualBoundaryA) sortedSeam.Add(pt);
            foreach (var pt in visualBoundaryB) sortedSeam.Add(pt);

            string seamSha;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Writes the count, then each triple as little-endian 32-bit integers.
                bw.Write(sortedSeam.Count);
                foreach (var pt in sortedSeam)
                {
                    bw.Write(pt.Item1);
                    bw.Write(pt.Item2);
                    bw.Write(pt.Item3);
                }
                bw.Flush();
                seamSha = Hash(ms.ToArray());
            }

            // A side with no boundary vertices passes as it stands. Otherwise at least one shared
            // vertex is needed, so a face with geometry on only one side is accepted.
            var visualOk = visualBoundaryA.Count == 0 || visualBoundaryB.Count == 0 || visualSharedCount > 0;
            var colliderOk = colliderBoundaryA.Count == 0 || colliderBoundaryB.Count == 0 || colliderSharedCount > 0;
            var matched = visualOk && colliderOk;

            if (!visualOk || !colliderOk || !matched)
            {
                // The failure message lists both visual sets converted back to world units with
                // three decimals.
                var visualA = string.Join("; ", visualBoundaryA.Select(p => string.Format("({0:F3},{1:F3},{2:F3})", p.Item1 / 1000.0, p.Item2 / 1000.0, p.Item3 / 1000.0)));
                var visualB = string.Join("; ", visualBoundaryB.Select(p => string.Format("({0:F3},{1:F3},{2:F3})", p.Item1 / 1000.0, p.Item2 / 1000.0, p.Item3 / 1000.0)));
                throw new InvalidOperationException(
                    string.Format("Seam alignment failed: kind={0}, axis={1}, chunks=A({2},{3},{4})_B({5},{6},{7}), visualShared={8}, colliderShared={9}, visualA=[{10}], visualB=[{11}]",
                        kind, axis, rowA.x, rowA.y, rowA.z, rowB.x, rowB.y, rowB.z, visualSharedCount, colliderSharedCount, visualA, visualB));
            }

            return new SeamRow
            {
                kind = kind,
                axis = axis,
                ax = rowA.x,
                ay = rowA.y,
                az = rowA.z,
                bx = rowB.x,
                by = rowB.y,
                bz = rowB.z,
                boundaryPlaneCoord = boundaryPlaneCoord,
                visualSharedVertexCount = visualSharedCount,
                colliderSharedVertexCount = colliderSharedCount,
                visualCoincident = visualOk,
                colliderCoincident = colliderOk,
                matched = matched,
                seamVerticesSha256 = seamSha
            };
        }

        /// <summary>
        /// Returns world positions, in integer thousandths, of mesh vertices on the chunk face
        /// facing the other chunk. A null mesh gives an empty set.
        /// </summary>
        private static HashSet<(int, int, int)> ExtractBoundaryVertices(Mesh mesh, Vector3d chunkPosition, string axis, bool isA)
        {
            var result = new HashSet<(int, int, int)>();
            if (mesh == null)
            {
                return result;
            }

            // A uses its +8 face and B its -8 face, with a local tolerance of 0.005.
            var boundaryLocal = isA ? 8.0f : -8.0f;
            var verts = mesh.vertices;
            foreach (var vert in verts)
            {
                var localCoord = axis == "+X" ? vert.x : (axis == "+Y" ? vert.y : vert.z);
                if (Math.Abs(localCoord - boundaryLocal) <= 0.005f)
                {
                    // Local position plus chunk centre gives the world position. Each axis is
                    // snapped, scaled by 1000 and rounded, and the HashSet drops duplicates. For
                    // example, 16.0005 snaps to 16 and becomes 16000.
                    var absCoord = chunkPosition + new Vector3d(vert.x, vert.y, vert.z);
                    var x = (int)Math.Round(SnapCoordinate(absCoord.x) * 1000.0);
                    var y = (int)Math.Round(SnapCoordinate(absCoord.y) * 1000.0);
                    var z = (int)Math.Round(SnapCoordinate(absCoord.z) * 1000.0);
                    result.Add((x, y, z));
                }
            }

            return result;
        }

        /// <summary>
        /// Pulls a value onto the 1/16 grid only when it is within 0.002 of a grid point. For
        /// example, 16.001 becomes 16, while 3.2 lies 0.0125 from 3.1875 and is returned unchanged.
        /// </summary>
        private static double SnapCoordinate(double val)
        {
            const double step = 0.0625;
            // Math.Round without a mode rounds exact halves to even.
            var snapped = Math.Round(val / step) * step;
            return Math.Abs(val - snapped) <= 0.002 ? snapped : val;
        }

        /// <summary>
        /// Throws on the first vertex that is NaN, infinite or outside ±8.01 on any local axis. A
        /// null mesh passes.
        /// </summary>
        private static void ValidateMeshVertices(Mesh mesh)
        {
            if (mesh == null)
            {
                return;
            }
            var verts = mesh.vertices;
            foreach (var v in verts)
            {
                if (float.IsNaN(v.x) || float.IsInfinity(v.x) || float.IsNaN(v.y) || float.IsInfinity(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.z) ||
                    v.x < -8.01f || v.x > 8.01f || v.y < -8.01f || v.y > 8.01f || v.z < -8.01f || v.z > 8.01f)
                {
                    throw new InvalidOperationException("Mesh vertex coordinate out of bounds or non-finite: " + v.ToString());
                }
            }
        }

        /// <summary>
        /// Floors toward negative infinity, unlike integer division: -1 gives -16, 17 gives 16.
        /// </summary>
        private static int FloorAligned(int value, int size)
        {
            return (int)Math.Floor((double)value / size) * size;
        }

        /// <summary>
        /// Immutable chunk-origin triple used only by BoundaryPair and the rim seam code.
        /// </summary>
        private readonly struct Coordinate
        {
            public readonly int x;
            public readonly int y;
            public readonly int z;
            public Coordinate(int x, int y, int z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }
        }

        /// <summary>
        /// Always returns two origins at height y: the chunk holding column (ax, az) first, then
        /// the chunk across the boundary toward (bx, bz).
        /// </summary>
        private static List<Coordinate> BoundaryPair(int ax, int az, int bx, int bz, int y, int size)
        {
            var sourceX = FloorAligned(ax, size);
            var sourceZ = FloorAligned(az, size);
            var transitionX = FloorAligned(bx, size);
            var transitionZ = FloorAligned(bz, size);
            var result = new List<Coordinate> { new Coordinate(sourceX, y, sourceZ) };
            // If the neighbour column lies in a different aligned chunk, that chunk is used. For
            // example, ax=15, bx=16 give origins 0 and 16.
            if (transitionX != sourceX || transitionZ != sourceZ)
            {
                result.Add(new Coordinate(transitionX, y, transitionZ));
            }
            else
            {
                // If both columns fall in the same chunk, the code steps one chunk along the axis
                // that changed. For example, ax=5, bx=6 give origins 0 and 16. Z is stepped only
                // when x is unchanged.
                var neighborX = sourceX;
                var neighborZ = sourceZ;
                if (bx != ax)
                {
                    neighborX += bx > ax ? size : -size;
                }
                else
                {
                    neighborZ += bz > az ? size : -size;
                }
                result.Add(new Coordinate(neighborX, y, neighborZ));
            }
            return result;
        }

        /// <summary>
        /// Hashes vertex and submesh counts, then vertices, normals, UV channel 0, 32-bit colours,
        /// bounds and each submesh's triangles. Each array is preceded by its length.
        /// </summary>
        private static string ComputeVisualMeshSha256(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(mesh.vertexCount);
                bw.Write(mesh.subMeshCount);

                var verts = mesh.vertices;
                if (verts != null)
                {
                    bw.Write(verts.Length);
                    for (int i = 0; i < verts.Length; i++)
                    {
                        bw.Write(verts[i].x);
                        bw.Write(verts[i].y);
                        bw.Write(verts[i].z);
                    }
                }
                else
                {
                    bw.Write(0);
                }

                // A null array and an empty array both write a zero length, so they hash alike.
                var norms = mesh.normals;
                if (norms != null)
                {
                    bw.Write(norms.Length);
                    for (int i = 0; i < norms.Length; i++)
                    {
                        bw.Write(norms[i].x);
                        bw.Write(norms[i].y);
                        bw.Write(norms[i].z);
                    }
                }
                else
                {
                    bw.Write(0);
                }

                // UV channel 0 is read as Vector4, and all four components are written whatever
                // the channel's real width.
                var uvs = new List<Vector4>();
                mesh.GetUVs(0, uvs);
                bw.Write(uvs.Count);
                for (int i = 0; i < uvs.Count; i++)
                {
                    bw.Write(uvs[i].x);
                    bw.Write(uvs[i].y);
                    bw.Write(uvs[i].z);
                    bw.Write(uvs[i].w);
                }

                var colors = mesh.colors32;
                if (colors != null)
                {
                    bw.Write(colors.Length);
                    for (int i = 0; i < colors.Length; i++)
                    {
                        bw.Write(colors[i].r);
                        bw.Write(colors[i].g);
                        bw.Write(colors[i].b);
                        bw.Write(colors[i].a);
                    }
                }
                else
                {
                    bw.Write(0);
                }

                // Bounds centre and size go in after the colours and before the triangles.
                var bounds = mesh.bounds;
                bw.Write(bounds.center.x);
                bw.Write(bounds.center.y);
                bw.Write(bounds.center.z);
                bw.Write(bounds.size.x);
                bw.Write(bounds.size.y);
                bw.Write(bounds.size.z);

                // Triangles are written per submesh in index order, each list preceded by its
                // length.
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    var tris = mesh.GetTriangles(sub);
                    if (tris != null)
                    {
                        bw.Write(tris.Length);
                        for (int i = 0; i < tris.Length; i++)
                        {
                            bw.Write(tris[i]);
                        }
                    }
                    else
                    {
                        bw.Write(0);
                    }
                }

                bw.Flush();
                return Hash(ms.ToArray());
            }
        }

        /// <summary>
        /// Hashes only the vertex positions and the triangles array, each preceded by its length.
        /// </summary>
        private static string ComputeColliderMeshSha256(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                var verts = mesh.vertices;
                if (verts != null)
                {
                    bw.Write(verts.Length);
                    for (int i = 0; i < verts.Length; i++)
                    {
                        bw.Write(verts[i].x);
                        bw.Write(verts[i].y);
                        bw.Write(verts[i].z);
                    }
                }
                else
                {
                    bw.Write(0);
                }

                var tris = mesh.triangles;
                if (tris != null)
                {
                    bw.Write(tris.Length);
                    for (int i = 0; i < tris.Length; i++)
                    {
                        bw.Write(tris[i]);
                    }
                }
                else
                {
                    bw.Write(0);
                }

                bw.Flush();
                return Hash(ms.ToArray());
            }
        }

        /// <summary>
        /// Packs light and torchLight of the first 4096 voxels as interleaved byte pairs into 8192
        /// bytes and hashes them.
        /// </summary>
        private static string ComputeLightmapSha256(VoxelChunk chunk)
        {
            var payload = new byte[8192];
            for (var i = 0; i < 4096; i++)
            {
                payload[i * 2] = chunk.voxels[i].light;
                payload[i * 2 + 1] = chunk.voxels[i].torchLight;
            }
            return Hash(payload);
        }

        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters without dashes.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Hashes the codec's stable encoding with all light values zeroed, so lighting changes do
        /// not alter the payload hash. The voxels array must hold exactly 4096 entries.
        /// </summary>
        private static string CaptureStableHashWithoutLighting(
            VoxelPlay4ChunkCodec codec,
            VoxelChunk chunk)
        {
            var voxels = chunk.voxels;
            if (voxels == null || voxels.Length != 4096)
            {
                throw new InvalidOperationException("VoxelChunk voxels array is invalid.");
            }
            var savedLight = new byte[voxels.Length];
            var savedTorch = new byte[voxels.Length];
            for (var index = 0; index < voxels.Length; index++)
            {
                savedLight[index] = voxels[index].light;
                savedTorch[index] = voxels[index].torchLight;
                // Light is cleared in place on the live chunk, so anything reading it before the
                // finally block sees zeros.
                voxels[index].light = 0;
                voxels[index].torchLight = 0;
            }
            try
            {
                return Hash(codec.CaptureStable(chunk).Encode());
            }
            finally
            {
                // Restores the saved light and torch values even if CaptureStable or Encode
                // throws.
                for (var index = 0; index < voxels.Length; index++)
                {
                    voxels[index].light = savedLight[index];
                    voxels[index].torchLight = savedTorch[index];
                }
            }
        }

        /// <summary>
        /// Provides an empty handler used only to make OnChunkRender non-null for the
        /// foreign-callback fault test.
        /// </summary>
        private sealed class DummyCallbackHost
        {
            public void OnRender(VoxelChunk chunk)
            {
            }
        }
    }
}
