using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// The single canonical coordinator for all zero-radius / below-threshold environmental world changes
    /// (gravity, chemical reactions, simple external hazards, simple passive growth).
    /// </summary>
    public sealed class VoxelEnvironmentCoordinator
    {
        /// <summary>
        /// Required collaborator; every physics, fluid, reaction and thermal step goes through it,
        /// so the constructor rejects null.
        /// </summary>
        private readonly VoxelDynamicSimulationAuthority _dynamicSimulation;
        /// <summary>
        /// Each of the three growth systems is optional; a null one skips its notifications in
        /// OnVoxelChanged and its phase in AdvanceTick.
        /// </summary>
        private readonly CropEnvironmentalGrowthAuthority? _cropGrowth;
        private readonly SaplingGrowthAuthority? _saplingGrowth;
        private readonly FloraEcosystemAuthority? _floraEcosystem;
        /// <summary>
        /// A set, so an address enqueued several times before a tick is simulated only once in that
        /// tick.
        /// </summary>
        private readonly HashSet<VoxelAddress> _pendingCandidateVoxels = new HashSet<VoxelAddress>();

        public VoxelEnvironmentCoordinator(
            VoxelDynamicSimulationAuthority dynamicSimulation,
            CropEnvironmentalGrowthAuthority? cropGrowth = null,
            SaplingGrowthAuthority? saplingGrowth = null,
            FloraEcosystemAuthority? floraEcosystem = null)
        {
            _dynamicSimulation = dynamicSimulation ?? throw new ArgumentNullException(nameof(dynamicSimulation));
            _cropGrowth = cropGrowth;
            _saplingGrowth = saplingGrowth;
            _floraEcosystem = floraEcosystem;
        }

        public VoxelDynamicSimulationAuthority DynamicSimulation => _dynamicSimulation;
        public CropEnvironmentalGrowthAuthority? CropGrowth => _cropGrowth;
        public SaplingGrowthAuthority? SaplingGrowth => _saplingGrowth;
        public FloraEcosystemAuthority? FloraEcosystem => _floraEcosystem;

        public void EnqueueCandidate(VoxelAddress address)
        {
            _pendingCandidateVoxels.Add(address);
        }

        public void EnqueueCandidates(IEnumerable<VoxelAddress> addresses)
        {
            // A null sequence is ignored rather than thrown on, so callers may pass an optional
            // list.
            if (addresses is null)
            {
                return;
            }

            foreach (var address in addresses)
            {
                _pendingCandidateVoxels.Add(address);
            }
        }

        /// <summary>
        /// Called after a player or external script mutates a voxel.
        /// Returns immediate neighbour updates (falling sand, etc.).
        /// </summary>
        public bool OnVoxelChanged(
            VoxelAddress address,
            out IReadOnlyList<VoxelWrite> immediateWrites)
        {
            // Without a tick, sapling planting triggered by this change is stamped with tick 0.
            return OnVoxelChanged(address, out immediateWrites, 0u);
        }

        public bool OnVoxelChanged(
            VoxelAddress address,
            out IReadOnlyList<VoxelWrite> immediateWrites,
            uint currentTick)
        {
            var writes = new List<VoxelWrite>();

            // Sliding is tried only when the block cannot fall straight down.
            if (_dynamicSimulation.TryStepFall(address, out var fallResult))
            {
                writes.AddRange(fallResult);
            }
            else if (_dynamicSimulation.TryStepSlide(address, out var slideResult))
            {
                writes.AddRange(slideResult);
            }

            // The block above may have lost its support through this change, so it gets its own
            // fall check.
            if (_dynamicSimulation.Layout.TryStepAbove(address, out var upperAddress))
            {
                if (_dynamicSimulation.TryStepFall(upperAddress, out var aboveFallResult))
                {
                    writes.AddRange(aboveFallResult);
                }
            }

            if (_dynamicSimulation.TryEvaluateReaction(address, out var reactionResult))
            {
                writes.AddRange(reactionResult);
            }

            if (_dynamicSimulation.TryEvaluateCombustion(address, out var combustionResult))
            {
                writes.AddRange(combustionResult);
            }

            if (_dynamicSimulation.TryEvaluateThermal(address, out var thermalResult))
            {
                writes.AddRange(thermalResult);
            }

            // Evaluate immediate neighbours so reactions to the changed block propagate instantly.
            VoxelAddress[] neighbors = new VoxelAddress[6];
            // Only the first neighborCount entries are filled; edge addresses can have fewer than
            // six neighbours.
            int neighborCount = _dynamicSimulation.Layout.GetCardinalNeighbors(address, neighbors);
            for (int i = 0; i < neighborCount; i++)
            {
                VoxelAddress nAddr = neighbors[i];
                if (_dynamicSimulation.TryEvaluateReaction(nAddr, out var nReactionResult))
                {
                    writes.AddRange(nReactionResult);
                }

                if (_dynamicSimulation.TryEvaluateCombustion(nAddr, out var nCombustionResult))
                {
                    writes.AddRange(nCombustionResult);
                }

                if (_dynamicSimulation.TryEvaluateThermal(nAddr, out var nThermalResult))
                {
                    writes.AddRange(nThermalResult);
                }
            }

            // Fluid dynamics: split into two separate concerns.
            // 1. FLOW: a fluid voxel itself moves if it can.
            // 2. SPREAD: an empty or fluid voxel becomes fluid if an adjacent fluid can spread here.

            // 1. If the changed voxel is a fluid itself, try to flow it.
            if (_dynamicSimulation.Backend.TryRead(address, out var changedValue) && !changedValue.IsEmpty)
            {
                if (_dynamicSimulation.IsFluid(changedValue.Content))
                {
                    if (_dynamicSimulation.TryStepFluidFlow(address, out var flowResult))
                    {
                        writes.AddRange(flowResult);
                    }

                    // Fluid that can still move is kept queued so it continues on later ticks.
                    if (_dynamicSimulation.CanFluidFlowFurther(address))
                    {
                        EnqueueCandidate(address);
                    }
                }
            }
            else
            {
                // 2. Vertical Spread expansion
                var verticalFluid = false;
                // Fluid directly above falls into this voxel and takes precedence over any
                // horizontal spread.
                if (_dynamicSimulation.Layout.TryStepAbove(address, out var aboveAddress) &&
                    _dynamicSimulation.Backend.TryRead(aboveAddress, out var aboveValue) &&
                    _dynamicSimulation.IsFluid(aboveValue.Content) &&
                    _dynamicSimulation.TryGetFluidRule(aboveValue.Content, out var aboveFluidRule))
                {
                    writes.Add(new VoxelWrite(address, aboveValue));
                    // Falling fluid resets its spread distance, so a column can spread its full
                    // range again where it lands.
                    _dynamicSimulation.RecordFluidDistance(address, 0); // Top of pillar, distance 0
                    EnqueueCandidate(address);
                    verticalFluid = true;
                }

                if (!verticalFluid)
                {
                    int[,] cardinalDeltas = new int[,]
                    {
                        { 0,  1 },   // Horizontal
                        { 0, -1 },   // Horizontal
                        { 1,  0 },   // Horizontal
                        { -1, 0 },   // Horizontal
                    };

                    // Neighbours are checked in a fixed order and the first one that qualifies
                    // wins, because of the break below.
                    for (int i = 0; i < 4; i++)
                    {
                        // A vertical step of 0 limits the search to sources on the same level.
                        if (_dynamicSimulation.Layout.TryStep(address, cardinalDeltas[i, 0], 0, cardinalDeltas[i, 1], out var sourceAddress) &&
                            _dynamicSimulation.Backend.TryRead(sourceAddress, out var sourceValue) &&
                            _dynamicSimulation.IsFluid(sourceValue.Content) &&
                            _dynamicSimulation.TryGetFluidRule(sourceValue.Content, out var sourceFluidRule))
                        {
                            int sourceDistance = _dynamicSimulation.GetFluidDistance(sourceAddress);
                            // A source spreads only while below its rule's limit; with
                            // MaxSpreadDistance 4, a source at distance 3 fills this voxel at
                            // distance 4, and that voxel cannot spread any further.
                            if (sourceDistance < sourceFluidRule.MaxSpreadDistance)
                            {
                                writes.Add(new VoxelWrite(address, sourceValue));
                                _dynamicSimulation.RecordFluidDistance(address, sourceDistance + 1);
                                EnqueueCandidate(address);
                                break;
                            }
                        }
                    }
                }
            }

            // Re-notify flora ecosystem when any voxel changes.
            if (_floraEcosystem is not null)
            {
                // Called for every change, not only when the voxel became empty.
                if (_floraEcosystem.OnVoxelBroken(address, out var ecosystemBreakWrites))
                {
                    writes.AddRange(ecosystemBreakWrites);
                }
            }

            // Broken block: if a changed voxel is empty and had an active sapling, remove it.
            if (_saplingGrowth is not null)
            {
                // Like the fluid check, the else branch also covers a failed read, so saplings are
                // removed when the voxel's state cannot be confirmed.
                if (_dynamicSimulation.Backend.TryRead(address, out var changedVoxel) && !changedVoxel.IsEmpty)
                {
                    // Attempt to plant a sapling on any non-empty voxel (growth rules decide eligibility)
                    if (_saplingGrowth.IsSapling(changedVoxel.Content))
                    {
                        // The planted result and its details are discarded; any growth writes
                        // appear later through AdvanceTick.
                        _saplingGrowth.TryPlantSapling(EntityId.Invalid, address, changedVoxel.Content, currentTick, out _, out _);
                    }
                }
                else
                {
                    // Voxel is now empty - remove any sapling at this address
                    _saplingGrowth.TryRemoveSapling(address);
                    // Also remove any sapling above this address (if trunk was broken)
                    if (_dynamicSimulation.Layout.TryStepAbove(address, out var aboveAddress))
                    {
                        // A sapling resting on this voxel loses its support, so it is removed as
                        // well.
                        _saplingGrowth.TryRemoveSapling(aboveAddress);
                    }
                }
            }

            // Empty block: if a changed crop was broken, remove any stale crop entry.
            if (_cropGrowth?.Farming is not null)
            {
                // Crops are cleaned up only when the read succeeds and the voxel is empty.
                if (_dynamicSimulation.Backend.TryRead(address, out var changedVoxel))
                {
                    if (changedVoxel.IsEmpty)
                    {
                        // Voxel is now empty - remove any crop at this address and crop entity above it
                        // Only remove stale crop if it's not in Prepared stage
                        if (!_cropGrowth.Farming.TryGetCrop(address, out var cropAtAddress) ||
                            cropAtAddress.Stage != CropStage.Prepared)
                        {
                            _cropGrowth.Farming.TryRemoveCrop(address);
                        }
                        if (_dynamicSimulation.Layout.TryStepAbove(address, out var aboveAddress))
                        {
                            // The crop above is removed from farming and its voxel cleared
                            // together, so entry and block stay consistent.
                            if (_cropGrowth.Farming.TryGetCrop(aboveAddress, out var cropAbove))
                            {
                                _cropGrowth.Farming.TryRemoveCrop(aboveAddress);
                                // Also clear the voxel above to remove the crop entity
                                writes.Add(new VoxelWrite(aboveAddress, VoxelValue.Empty));
                            }
                        }
                    }
                }
            }

            // After evaluation, enqueue any addresses that were written with gravity-sensitive
            // or fluid voxels so they can continue falling on subsequent ticks.
            for (int i = 0; i < writes.Count; i++)
            {
                var write = writes[i];
                if (write.Value.IsEmpty)
                {
                    continue;
                }

                // Empty writes are skipped above; only falling blocks and fluids need further
                // ticks.
                if (_dynamicSimulation.IsFallingBlock(write.Value.Content) ||
                    _dynamicSimulation.IsFluid(write.Value.Content))
                {
                    EnqueueCandidate(write.Address);
                }
            }

            // Deduplicate writes and convert to immediateWrites if any.
            var uniqueWrites = new Dictionary<VoxelAddress, VoxelWrite>();
            for (int i = 0; i < writes.Count; i++)
            {
                // If an address was written more than once, the last write wins, so later steps
                // override earlier ones.
                uniqueWrites[writes[i].Address] = writes[i];
            }

            var list = new List<VoxelWrite>(uniqueWrites.Values);
            immediateWrites = list;
            // True only when at least one write resulted.
            return list.Count > 0;
        }

        /// <summary>
        /// Processes the scheduled queue of active environmental voxels, fluids, falling blocks, and growth.
        /// </summary>
        public EnvironmentTickResult AdvanceTick(uint currentTick, uint tickDelta = 1u)
        {
            var allWrites = new List<VoxelWrite>();
            IReadOnlyList<CropState> cropStates = Array.Empty<CropState>();
            IReadOnlyList<TreeGrowthResult> treeResults = Array.Empty<TreeGrowthResult>();

            // Tree/sapling growth first (fast, deterministic)
            if (_saplingGrowth is not null)
            {
                // Saplings run first, so any later phase that writes the same address overrides
                // their tree writes after deduplication.
                _saplingGrowth.AdvanceTick(currentTick, out treeResults);
                foreach (var tree in treeResults)
                {
                    allWrites.AddRange(tree.TreeWrites);
                }
            }

            // Crop growth
            if (_cropGrowth is not null)
            {
                // Crop growth contributes states to the result but no voxel writes here.
                _cropGrowth.AdvanceEnvironmentalTick(currentTick, tickDelta, out cropStates);
            }

            // Flora ecosystem tick - after saplings/crops, before general environmental
            if (_floraEcosystem is not null)
            {
                _floraEcosystem.AdvanceTick(currentTick, tickDelta, out var ecosystemWrites);
                allWrites.AddRange(ecosystemWrites);
            }

            // Environmental simulation
            if (_pendingCandidateVoxels.Count > 0)
            {
                // The set is cleared before simulation, so every address enqueued from here on is
                // handled in the next call, not this one.
                var candidates = AbilityRuntimeState.CopyToArray(_pendingCandidateVoxels);
                _pendingCandidateVoxels.Clear();

                _dynamicSimulation.SimulateCandidates(candidates, out var environmentalWrites);
                allWrites.AddRange(environmentalWrites);

                // Re-enqueue any newly written falling blocks or fluids so they continue to fall/spread over the NEXT ticks.
                for (int i = 0; i < environmentalWrites.Count; i++)
                {
                    var write = environmentalWrites[i];
                    if (write.Value.IsEmpty)
                    {
                        continue;
                    }

                    if (_dynamicSimulation.IsFallingBlock(write.Value.Content) ||
                        _dynamicSimulation.IsFluid(write.Value.Content))
                    {
                        EnqueueCandidate(write.Address);
                    }
                }

                // Re-enqueue any processed fluids that can flow/spread further to unblock adjacent operations
                // on the next tick (necessary because neighbor reads during flow evaluation might be blocked
                // by sequential write loops in SimulateCandidates).
                for (int i = 0; i < candidates.Length; i++)
                {
                    var address = candidates[i];
                    if (_dynamicSimulation.CanFluidFlowFurther(address))
                    {
                        EnqueueCandidate(address);
                    }
                }
            }

            // Deduplicate writes.
            var uniqueWrites = new Dictionary<VoxelAddress, VoxelWrite>();
            for (int i = 0; i < allWrites.Count; i++)
            {
                // Writes from the candidate simulation were added last, so they win over growth
                // writes at the same address.
                uniqueWrites[allWrites[i].Address] = allWrites[i];
            }

            var writesList = new List<VoxelWrite>(uniqueWrites.Values);

            return new EnvironmentTickResult(writesList, cropStates, treeResults);
        }
    }
}
