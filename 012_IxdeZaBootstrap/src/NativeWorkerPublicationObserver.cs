/*
 * Pins a native voxel environment when constructed: its thread, world, terrain generator, seed,
 * lighting settings, resident chunks, tree owner, an optional water callback and the boundary
 * layout of a settled lighting publication. TryCapture later compares each pinned value with the
 * live environment and, only if nothing moved, returns a fresh settled publication. The
 * constructor throws on bad input, while TryCapture reports every problem, thrown exceptions
 * included, as false with a message. Captures must run on the thread that built the observer.
 */
namespace IxdeZa.Bootstrap
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using VoxelPlay;
    using IxdeZa.Core.Kernel;
    using IxdeZa.Integrations.VoxelPlay4;

    /// <summary>
    /// Revalidates one immutable publication basis on its owner thread.
    /// </summary>
    internal sealed class NativeWorkerPublicationObserver
    {
        private readonly VoxelPlayEnvironment _environment;
        private readonly WorldDefinition _world;
        private readonly VoxelPlayTerrainGenerator _terrain;
        /// <summary>
        /// Declared closure, keyed by chunk coordinate, holding the chunk instances resident at
        /// construction; TryCapture compares the live resident list against these instances, not
        /// against the coordinates.
        /// </summary>
        private readonly Dictionary<ChunkCoord, VoxelChunk> _chunks;
        private readonly VoxelAuthoredTreeRuntime _treeOwner;
        private readonly bool _expectedWaterPolicyAttached;
        private readonly bool _globalIllumination;
        private readonly bool _underground;
        /// <summary>
        /// Managed id of the constructing thread; any capture from another thread fails before
        /// touching the environment.
        /// </summary>
        private readonly int _thread;
        private readonly int _seed;
        private readonly int _attenuation;
        private readonly byte _noLight;
        /// <summary>
        /// JSON of the boundary rows from the construction-time publication, compared by plain
        /// string equality on every capture.
        /// </summary>
        private readonly string _topology;
        private readonly IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile _producerProfile;
        /// <summary>
        /// Set only when a water policy is expected and a producer profile is given; otherwise null
        /// and never checked.
        /// </summary>
        private readonly Delegate _waterCallback;

        /// <summary>
        /// The closure must be non-empty, hold at most 256 distinct coordinates, and name chunks
        /// that are already populated; a settled publication must also be available right away.
        /// </summary>
        internal NativeWorkerPublicationObserver(
            VoxelPlayEnvironment environment,
            IReadOnlyCollection<ChunkCoord> closure,
            bool expectedWaterPolicyAttached,
            IxdeZaNativeProducerSettlement.UnstartedLandmarkProfile producerProfile = null)
        {
            if (environment == null || !environment.initialized || environment.world == null)
                throw new ArgumentException("An initialized native owner is required.", "environment");
            if (closure == null || closure.Count < 1 || closure.Count > 256 ||
                closure.Distinct().Count() != closure.Count)
                throw new ArgumentException("A unique declared closure of 1..256 chunks is required.", "closure");
            _environment = environment;
            _producerProfile = producerProfile;
            _producerProfile?.RequireEnvironment(environment);
            // The callback is pinned under the same two conditions TryCapture uses to recheck it,
            // so the null case is never compared.
            if (expectedWaterPolicyAttached && _producerProfile != null)
                _waterCallback = IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(environment);
            _world = environment.world;
            _terrain = _world.terrainGenerator;
            _seed = _world.seed;
            _globalIllumination = environment.globalIllumination;
            _attenuation = _world.lightSunAttenuation;
            _underground = _world.lightSunAttenUnderground;
            _noLight = environment.noLightValue;
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _expectedWaterPolicyAttached = expectedWaterPolicyAttached;
            // The returned flag is ignored here; TryCapture later requires the same presence and
            // the very same instance.
            VoxelAuthoredTreeRuntime.TryGet(environment, out _treeOwner);
            _chunks = new Dictionary<ChunkCoord, VoxelChunk>();
            foreach (ChunkCoord c in closure)
            {
                new NativeChunkTopology(c, null, null, null, null, null, null);
                // Queries the chunk's centre in world units, 16 per chunk plus half a chunk:
                // coordinate (1, 0, -2) becomes (24, 8, -24).
                VoxelChunk chunk = environment.GetChunk(
                    new Vector3d(c.X * 16.0 + 8.0, c.Y * 16.0 + 8.0, c.Z * 16.0 + 8.0),
                    false);
                if (chunk == null || !chunk.isPopulated)
                    throw new ArgumentException("Every declared chunk must already be populated.", "closure");
                _chunks.Add(c, chunk);
            }
            String topologyFailure;
            IxdeZaNativeLightingDrain.PublicationReport probe;
            if (!IxdeZaNativeLightingDrain.TryCaptureSettledPublication(
                    environment, expectedWaterPolicyAttached,
                    out probe, out topologyFailure) || probe == null)
                throw new InvalidOperationException(topologyFailure ?? "A settled native publication is required.");
            // Only the boundary rows are kept from the probe report; the rest of it is dropped.
            _topology = UnityEngine.JsonUtility.ToJson(new BoundaryImage { rows = probe.boundary });
        }

        [Serializable]
        private sealed class BoundaryImage
        {
            public List<IxdeZaNativeLightingDrain.ChunkBoundary> rows;
        }

        internal bool TryCapture(
            out IxdeZaNativeLightingDrain.PublicationReport report,
            out String failure)
        {
            report = null;
            failure = null;
            try
            {
                // A capture also requires the environment to be disabled, and the world and
                // terrain generator to be the same instances, not just equal.
                if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread ||
                    _environment == null || !_environment.initialized ||
                    _environment.enabled || !object.ReferenceEquals(_environment.world, _world) ||
                    _world == null || !object.ReferenceEquals(_world.terrainGenerator, _terrain) ||
                    _world.seed != _seed ||
                    _environment.globalIllumination != _globalIllumination ||
                    _world.lightSunAttenuation != _attenuation ||
                    _world.lightSunAttenUnderground != _underground ||
                    _environment.noLightValue != _noLight)
                {
                    failure = "Pinned native owner or publication inputs changed.";
                    return false;
                }
                List<VoxelChunk> now = _environment.GetChunks(ChunkModifiedFilter.Anyone);
                if (_expectedWaterPolicyAttached && _producerProfile != null &&
                    !object.Equals(_waterCallback,
                        IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(_environment)))
                {
                    failure = "The exact own water-seam callback changed.";
                    return false;
                }
                // Equal counts, every live chunk found among the pinned instances, and no
                // duplicates together mean the live set matches the pinned set exactly; the linear
                // Contains lookup is bounded by the 256-chunk limit.
                if (now == null || now.Count != _chunks.Count || now.Count > 256 ||
                    now.Any(chunk => chunk == null || !chunk.isPopulated ||
                        !_chunks.Values.Contains(chunk)) ||
                    now.Distinct().Count() != now.Count)
                {
                    failure = "Native resident scope differs from the declared closure.";
                    return false;
                }
                VoxelAuthoredTreeRuntime tree;
                // Fails both when a tree owner appears or disappears and when it is swapped for
                // another instance.
                if (VoxelAuthoredTreeRuntime.TryGet(_environment, out tree) !=
                        (_treeOwner != null) ||
                    !object.ReferenceEquals(tree, _treeOwner))
                {
                    failure = "Pinned tree callback owner changed.";
                    return false;
                }
                if (_treeOwner != null)
                {
                    if (!_treeOwner.IsNativeInitializationComplete)
                    {
                        failure = "Protected native owner is not healthy and initialized.";
                        return false;
                    }
                    // Any exception thrown here is turned into a failure message by the catch
                    // below.
                    _treeOwner.RequireHealthy();
                }
                // Uses the producer profile's own capture when one was supplied, otherwise the
                // environment-wide capture.
                if (!IxdeZaNativeProducerSettlement.IsComplete(
                        _producerProfile?.Capture() ??
                        IxdeZaNativeProducerSettlement.Capture(_environment)))
                {
                    failure = "Native producers have pending work or an unsupported lifecycle.";
                    return false;
                }
                // On false the drain has already filled in the failure text, so it is returned
                // unchanged.
                if (!IxdeZaNativeLightingDrain.TryCaptureSettledPublication(
                        _environment, _expectedWaterPolicyAttached,
                        out report, out failure))
                    return false;
                if (_topology != UnityEngine.JsonUtility.ToJson(
                        new BoundaryImage { rows = report.boundary }))
                {
                    failure = "Pinned native topology changed.";
                    // Cleared so a caller never receives a publication whose topology differs from
                    // the pinned one.
                    report = null;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, including argument checks from the helpers, becomes a false
                // result carrying its message.
                report = null;
                failure = e.Message;
                return false;
            }
        }
    }
}
