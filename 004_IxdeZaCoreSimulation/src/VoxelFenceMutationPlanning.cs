/*
 * Turns a requested fence or wall edit into a plan of voxel writes, together with the exact reads
 * and chunk revisions that the plan depends on; nothing is written to the read view. Single-cell
 * placement, removal and replacement all funnel into TryPlan. TryPlan reads the target, its four
 * horizontal neighbors and, for neighbors that are fences or walls, their own four neighbors, then
 * recomputes connection masks. TryPlanConnectionsForChanges does the same for a batch of proposed
 * writes, judging every mask against the whole proposed state. Every read passes through TryRead,
 * which caches each value and captures a chunk's revision the first time that chunk is touched.
 * The captured revisions are rechecked before a plan is returned, and writes, reads and chunk
 * dependencies are sorted so the plan does not depend on dictionary enumeration order.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Plans a Fence placement and connection mutation in an independently chosen read view.
    /// </summary>
    public static class VoxelFenceMutationPlanner
    {
        /// <summary>
        /// The four horizontal directions, in the order every neighbor scan and mask build uses;
        /// each entry is a single bit, so OR-ing them builds a connection mask.
        /// </summary>
        private static readonly VoxelFenceMask[] Directions =
        {
            VoxelFenceMask.East,
            VoxelFenceMask.West,
            VoxelFenceMask.North,
            VoxelFenceMask.South
        };

        /// <summary>
        /// Resolves the family from its default content and delegates to TryPlan as a fence
        /// placement with no replacement; content that is not a registered family default fails
        /// before any voxel is read.
        /// </summary>
        public static bool TryPlanPlacement(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            ContentHandle fenceFamilyDefault,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            VoxelShapeVariantFamily family;
            if (!graph.TryGetFamilyByDefault(fenceFamilyDefault, out family))
            {
                plan = null;
                error = "Placement content is not a registered fence family default.";
                return false;
            }

            // Passing removal=false with no replacement selects the placement branch in TryPlan,
            // which requires an empty target.
            return TryPlan(
                readView,
                revisions,
                layout,
                graph,
                target,
                family,
                false,
                null,
                out plan,
                out error);
        }

        /// <summary>
        /// No family is passed, because TryPlan takes the family from the fence variant already
        /// stored at the target.
        /// </summary>
        public static bool TryPlanRemoval(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            return TryPlan(
                readView,
                revisions,
                layout,
                graph,
                target,
                null,
                true,
                null,
                out plan,
                out error);
        }

        /// <summary>
        /// Plans a Wall placement using the family default content and wall connection logic.
        /// </summary>
        internal static bool TryPlanWallPlacement(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            ContentHandle familyDefault,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            // Checked here as well as in TryPlan because the family lookup below dereferences the
            // graph first.
            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            VoxelShapeVariantFamily family;
            // A registered family is not enough: it must also report HasWalls, since the wall path
            // resolves variants through ResolveWall and ComputeMask reads its Walls list.
            if (!graph.TryGetFamilyByDefault(familyDefault, out family) || !family.HasWalls)
            {
                plan = null;
                error = "Placement content is not a registered wall-enabled shape family default.";
                return false;
            }

            // The trailing true switches TryPlan to wall lookups for the target and to wall
            // resolution for the placed variant.
            return TryPlan(
                readView,
                revisions,
                layout,
                graph,
                target,
                family,
                false,
                null,
                out plan,
                out error,
                true);
        }

        /// <summary>
        /// Plans removal of an existing Wall using the same bounded wall-neighbor recomputation as manual placement.
        /// </summary>
        internal static bool TryPlanWallRemoval(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            // With removal=true and the wall flag set, TryPlan accepts only a registered wall
            // variant at the target and writes Empty there.
            return TryPlan(
                readView,
                revisions,
                layout,
                graph,
                target,
                null,
                true,
                null,
                out plan,
                out error,
                true);
        }

        /// <summary>
        /// Plans a replacement of the target with non-connecting content.
        /// The supplied value is used exactly for the target and adjacent fences and walls are recomputed against it.
        /// </summary>
        public static bool TryPlanReplacement(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            VoxelValue replacement,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            // TryPlan rejects a replacement whose content is itself a fence or wall, so this entry
            // point can only put non-connecting content at the target.
            return TryPlan(
                readView,
                revisions,
                layout,
                graph,
                target,
                null,
                false,
                replacement,
                out plan,
                out error);
        }

        /// <summary>
        /// Plans fence and wall connection updates around a set of proposed edits.
        /// Connection state is derived from the complete proposed read view, not from individual commands.
        /// </summary>
        public static bool TryPlanConnectionsForChanges(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            IReadOnlyList<VoxelWrite> proposedWrites,
            IReadOnlyList<VoxelChunkRevisionDependency> dependencies,
            out VoxelFenceMutationPlan plan,
            out string error)
        {
            // Validates the same inputs as TryPlan; dependencies may be null, which means no
            // revisions are pinned in advance.
            if (readView == null)
            {
                throw new ArgumentNullException("readView");
            }

            if (revisions == null)
            {
                throw new ArgumentNullException("revisions");
            }

            if (layout == null)
            {
                throw new ArgumentNullException("layout");
            }

            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            if (proposedWrites == null)
            {
                throw new ArgumentNullException("proposedWrites");
            }

            // plan stays null on every failure path below, so callers can rely on the returned
            // bool alone.
            plan = null;
            if (!readView.IsReady)
            {
                error = "Voxel read view is not ready.";
                return false;
            }

            // Original value of every address consulted, keyed by address; it later decides which
            // final values differ and becomes the plan's read dependencies.
            Dictionary<VoxelAddress, VoxelValue> reads = new Dictionary<VoxelAddress, VoxelValue>();
            // Revisions are seeded from the caller's dependencies before any read, so TryRead will
            // not replace them with the store's current value and the later check compares the
            // store against the caller's revision.
            Dictionary<ChunkCoord, uint> chunks = new Dictionary<ChunkCoord, uint>();
            if (dependencies != null)
            {
                foreach (VoxelChunkRevisionDependency dependency in dependencies)
                {
                    uint existing;
                    // A chunk listed twice must name one revision: for example, 5 and 5 is
                    // accepted, while 5 and 6 fails here.
                    if (chunks.TryGetValue(dependency.Chunk, out existing) && existing != dependency.Revision)
                    {
                        error = "Proposed edits have conflicting revision dependencies.";
                        return false;
                    }

                    chunks[dependency.Chunk] = dependency.Revision;
                }
            }

            // The proposed state: each write's new value by address, consulted before the original
            // read wherever a contact or source value is needed.
            Dictionary<VoxelAddress, VoxelValue> effective = new Dictionary<VoxelAddress, VoxelValue>();
            foreach (VoxelWrite write in proposedWrites)
            {
                // Duplicates are refused rather than last-wins, so every address has exactly one
                // proposed value.
                if (!layout.Contains(write.Address) || effective.ContainsKey(write.Address))
                {
                    error = "Proposed edits contain an invalid or duplicate address.";
                    return false;
                }

                effective.Add(write.Address, write.Value);
                // Reads the original value at each written address, which is needed to test
                // whether the edit touches connections and to drop writes that change nothing.
                if (!TryRead(readView, revisions, write.Address, reads, chunks, out error))
                {
                    return false;
                }
            }

            // Addresses whose connection variant must be recomputed; a HashSet removes the
            // duplicates that arise when two edits share a neighbor.
            HashSet<VoxelAddress> sources = new HashSet<VoxelAddress>();
            foreach (VoxelWrite write in proposedWrites)
            {
                // An edit is skipped only when the graph says neither its old nor its new content
                // affects fence connections; for example, replacing stone with dirt next to a
                // fence adds no sources.
                if (!graph.AffectsFenceConnections(reads[write.Address].Content)
                    && !graph.AffectsFenceConnections(write.Value.Content))
                {
                    continue;
                }

                // The edited cell becomes a source only if its new content is a fence or wall;
                // removing a fence still makes its neighbors sources.
                if (IsConnectingShape(graph, write.Value.Content))
                {
                    sources.Add(write.Address);
                }

                foreach (VoxelFenceMask direction in Directions)
                {
                    VoxelAddress contact;
                    // A neighbor that steps past the world coordinate range aborts the whole batch
                    // rather than being treated as empty.
                    if (!layout.TryStepHorizontal(write.Address, direction, out contact))
                    {
                        error = "A required contact address exceeds the world coordinate range.";
                        return false;
                    }

                    if (!TryRead(readView, revisions, contact, reads, chunks, out error))
                    {
                        return false;
                    }

                    // The proposed value takes precedence over the read value, so a neighbor that
                    // the batch itself turns into a fence is recognized as a source.
                    VoxelValue contactValue = effective.TryGetValue(contact, out VoxelValue proposedContact)
                        ? proposedContact
                        : reads[contact];
                    if (IsConnectingShape(graph, contactValue.Content))
                    {
                        sources.Add(contact);
                    }
                }
            }

            // Starts from the proposed values; each source's entry is then overwritten with its
            // resolved variant.
            Dictionary<VoxelAddress, VoxelValue> final = new Dictionary<VoxelAddress, VoxelValue>(effective);
            VoxelAddress[] ordered = new VoxelAddress[sources.Count];
            sources.CopyTo(ordered);
            // Sources are processed in address order. Each mask reads contacts from effective
            // rather than final, so one source's resolved variant never feeds into another's and
            // the result does not depend on this order.
            Array.Sort(ordered, VoxelAddressComparer.Instance);
            foreach (VoxelAddress source in ordered)
            {
                VoxelValue sourceValue = effective.TryGetValue(source, out VoxelValue current)
                    ? current
                    : reads[source];
                // The wall lookup is tried first, so content the graph reports as a wall is
                // resolved as a wall; sourceFamily is then taken from whichever lookup succeeded.
                bool wall = graph.TryGetWall(sourceValue.Content, out VoxelShapeVariantFamily sourceFamily, out VoxelWallMask wallMask);
                if (!wall && !graph.TryGetFence(sourceValue.Content, out sourceFamily, out VoxelFenceMask _))
                {
                    continue;
                }

                // Starts with no connections; one direction bit is OR-ed in for each neighbor the
                // graph accepts.
                VoxelFenceMask connections = 0;
                foreach (VoxelFenceMask direction in Directions)
                {
                    VoxelAddress contact;
                    if (!layout.TryStepHorizontal(source, direction, out contact))
                    {
                        error = "An expanded contact address exceeds the world coordinate range.";
                        return false;
                    }

                    // Contacts of sources that were not themselves edited have not been read yet,
                    // so each one is read here, which also records its chunk revision.
                    if (!TryRead(readView, revisions, contact, reads, chunks, out error))
                    {
                        return false;
                    }

                    ContentHandle contactContent = effective.TryGetValue(contact, out VoxelValue proposed)
                        ? proposed.Content
                        : reads[contact].Content;
                    // Fences are tested through their family default content, while walls are
                    // tested with the source's actual content.
                    if ((!wall && graph.CanConnect(sourceFamily.DefaultContent, contactContent, direction))
                        || (wall && graph.CanWallConnect(sourceValue.Content, contactContent, direction)))
                    {
                        connections |= direction;
                    }
                }

                // The fence mask is cast to VoxelWallMask for walls; for example, a fence that
                // accepts East and North resolves to the family's East|North variant.
                final[source] = new VoxelValue(wall
                    ? sourceFamily.ResolveWall((VoxelWallMask)connections)
                    : sourceFamily.ResolveFence(connections));
            }

            // Fails if any chunk's revision in the store no longer matches the captured or
            // caller-pinned value, which detects changes made while contacts were read.
            foreach (KeyValuePair<ChunkCoord, uint> dependency in chunks)
            {
                if (revisions.GetRevision(dependency.Key) != dependency.Value)
                {
                    error = string.Format(
                        "Chunk {0} changed while contact dependencies were read.",
                        dependency.Key);
                    return false;
                }
            }

            List<VoxelWrite> writes = new List<VoxelWrite>(final.Count);
            foreach (KeyValuePair<VoxelAddress, VoxelValue> pair in final)
            {
                // Only entries that differ from the original read become writes, so a proposed
                // write equal to the current value, or a source whose variant is unchanged, is
                // dropped. Every key in final was read earlier, so the lookup always finds it.
                if (pair.Value != reads[pair.Key])
                {
                    writes.Add(new VoxelWrite(pair.Key, pair.Value));
                }
            }

            VoxelWrite[] resultWrites = writes.ToArray();
            // Writes are sorted by chunk, then local index, for a deterministic plan.
            Array.Sort(resultWrites, WriteComparer.Instance);
            foreach (VoxelWrite write in resultWrites)
            {
                // A chunk whose revision is already uint.MaxValue has no larger uint revision
                // left; as the error says, its revision space is exhausted, so the plan fails.
                // Chunks that are only read are not checked.
                if (chunks[write.Address.Chunk] == uint.MaxValue)
                {
                    error = string.Format("Chunk {0} revision space is exhausted.", write.Address.Chunk);
                    return false;
                }
            }

            // The read dependencies cover every address consulted, including unchanged contacts.
            plan = new VoxelFenceMutationPlan(
                resultWrites,
                CreateReadDependencies(reads),
                CreateChunkDependencies(chunks));
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Shared planner for single-target edits. Exactly one mode applies: replacement when a
        /// value is supplied, else removal, else placement. wallPlacement chooses wall or fence
        /// handling for the target only, while each neighbor is classified from its own content.
        /// </summary>
        private static bool TryPlan(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            VoxelAddress target,
            VoxelShapeVariantFamily placementFamily,
            bool removal,
            VoxelValue? replacement,
            out VoxelFenceMutationPlan plan,
            out string error,
            bool wallPlacement = false)
        {
            if (readView == null)
            {
                throw new ArgumentNullException("readView");
            }

            if (revisions == null)
            {
                throw new ArgumentNullException("revisions");
            }

            if (layout == null)
            {
                throw new ArgumentNullException("layout");
            }

            if (graph == null)
            {
                throw new ArgumentNullException("graph");
            }

            // Cleared before the readiness check so every early return leaves plan null.
            plan = null;
            if (!readView.IsReady)
            {
                error = "Voxel read view is not ready.";
                return false;
            }

            // The target is bounds-checked before reading; the neighbor steps below rely on
            // TryStepHorizontal instead.
            if (!layout.Contains(target))
            {
                error = "Target local index is outside the configured chunk layout.";
                return false;
            }

            Dictionary<VoxelAddress, VoxelValue> reads = new Dictionary<VoxelAddress, VoxelValue>();
            // Chunk revisions captured on first touch by TryRead and compared against the store
            // once all reads are done.
            Dictionary<ChunkCoord, uint> capturedRevisions = new Dictionary<ChunkCoord, uint>();
            if (!TryRead(readView, revisions, target, reads, capturedRevisions, out error))
            {
                return false;
            }

            VoxelShapeVariantFamily sourceFamily = null;
            VoxelValue targetValue = reads[target];
            // Mode checks run against the target's current value before any neighbor is read, so a
            // bad request fails with only the target read.
            if (replacement.HasValue)
            {
                // A connecting replacement would need its own mask, which this mode never
                // computes, so it is refused.
                if (IsConnectingShape(graph, replacement.Value.Content))
                {
                    error = "Fence replacements must use the placement or removal planner.";
                    return false;
                }
            }
            else if (removal)
            {
                // The target's current content must be a registered variant of the requested kind
                // (wall or fence); its family is then used only for the mode check, not for
                // writing.
                if (!(wallPlacement
                    ? graph.TryGetWall(targetValue.Content, out sourceFamily, out _)
                    : graph.TryGetFence(targetValue.Content, out sourceFamily, out _)))
                {
                    error = "Removal target is not a registered variant of the requested connection shape.";
                    return false;
                }
            }
            else
            {
                sourceFamily = placementFamily;
                // Placement never overwrites: any non-empty value at the target fails, including
                // an existing fence.
                if (!targetValue.IsEmpty)
                {
                    error = "Placement target is occupied.";
                    return false;
                }
            }

            // The target's four neighbors in Directions order; the same array is reused when
            // neighbor masks are recomputed.
            VoxelAddress[] addresses = new VoxelAddress[Directions.Length];
            for (int i = 0; i < Directions.Length; i++)
            {
                VoxelAddress neighbor;
                if (!layout.TryStepHorizontal(target, Directions[i], out neighbor))
                {
                    error = "A required cardinal address exceeds the world coordinate range.";
                    return false;
                }

                addresses[i] = neighbor;
                if (!TryRead(readView, revisions, neighbor, reads, capturedRevisions, out error))
                {
                    return false;
                }
            }

            // For each neighbor that is a fence or wall, its own four contacts are read, so
            // ComputeMask finds every contact it needs in reads. Non-connecting neighbors need no
            // second ring.
            for (int i = 0; i < addresses.Length; i++)
            {
                VoxelAddress neighbor = addresses[i];
                if (IsConnectingShape(graph, reads[neighbor].Content))
                {
                    foreach (VoxelFenceMask direction in Directions)
                    {
                        VoxelAddress secondary;
                        if (!layout.TryStepHorizontal(neighbor, direction, out secondary))
                        {
                            error = "An expanded fence dependency exceeds the world coordinate range.";
                            return false;
                        }

                        if (!TryRead(readView, revisions, secondary, reads, capturedRevisions, out error))
                        {
                            return false;
                        }
                    }
                }
            }

            // All reads are done at this point, so a matching revision for every touched chunk
            // means the values in reads form one consistent snapshot.
            foreach (KeyValuePair<ChunkCoord, uint> dependency in capturedRevisions)
            {
                if (revisions.GetRevision(dependency.Key) != dependency.Value)
                {
                    error = string.Format(
                        "Chunk {0} changed while fence dependencies were read.",
                        dependency.Key);
                    return false;
                }
            }

            // The content the target will hold once the plan applies: the replacement,
            // ContentHandle.Invalid for removal, or the family's unconnected variant for
            // placement. Neighbors are judged against this instead of the target's current value.
            ContentHandle logicalTarget = replacement.HasValue
                ? replacement.Value.Content
                : removal
                    ? ContentHandle.Invalid
                    : wallPlacement
                        ? sourceFamily.ResolveWall(default(VoxelWallMask))
                        : sourceFamily.ResolveFence(VoxelFenceMask.None);
            Dictionary<VoxelAddress, VoxelWrite> writes = new Dictionary<VoxelAddress, VoxelWrite>();
            if (replacement.HasValue)
            {
                // A replacement equal to the current value produces no write at the target,
                // although neighbors may still change.
                if (replacement.Value != targetValue)
                {
                    writes[target] = new VoxelWrite(target, replacement.Value);
                }
            }
            else if (removal)
            {
                // Removal always writes Empty; the mode check above already proved the target
                // holds a fence or wall.
                writes[target] = new VoxelWrite(target, VoxelValue.Empty);
            }
            else
            {
                // The target's contacts are its neighbors, which never equal the target, so every
                // contact comes from reads. For example, with a fence to the East and empty cells
                // elsewhere, the mask is East if the graph accepts that connection.
                VoxelFenceMask mask = ComputeMask(
                    target,
                    sourceFamily,
                    target,
                    logicalTarget,
                    reads,
                    layout,
                    graph,
                    wallPlacement);
                VoxelValue value = new VoxelValue(wallPlacement
                    ? sourceFamily.ResolveWall((VoxelWallMask)mask)
                    : sourceFamily.ResolveFence(mask));
                if (value != targetValue)
                {
                    writes[target] = new VoxelWrite(target, value);
                }
            }

            for (int i = 0; i < addresses.Length; i++)
            {
                VoxelAddress neighbor = addresses[i];
                VoxelValue current = reads[neighbor];
                VoxelShapeVariantFamily neighborFamily;
                // Neighbors are classified from their own content, so a wall placement also
                // updates adjacent fences and a fence placement also updates adjacent walls.
                bool wall = graph.TryGetWall(current.Content, out neighborFamily, out _);
                if (wall || graph.TryGetFence(current.Content, out neighborFamily, out _))
                {
                    // Passing the target and logicalTarget makes the neighbor's contact toward the
                    // target see the planned content. In the example above, the East fence gains
                    // West if the graph accepts the new unconnected variant.
                    VoxelFenceMask mask = ComputeMask(
                        neighbor,
                        neighborFamily,
                        target,
                        logicalTarget,
                        reads,
                        layout,
                        graph,
                        wall);
                    VoxelValue value = new VoxelValue(wall
                        ? neighborFamily.ResolveWall((VoxelWallMask)mask)
                        : neighborFamily.ResolveFence(mask));
                    // A neighbor whose resolved variant matches its current value produces no
                    // write.
                    if (value != current)
                    {
                        writes[neighbor] = new VoxelWrite(neighbor, value);
                    }
                }
            }

            VoxelWrite[] resultWrites = new VoxelWrite[writes.Count];
            writes.Values.CopyTo(resultWrites, 0);
            // Writes are collected by address, which prevents duplicates, then sorted into chunk
            // and local-index order.
            Array.Sort(resultWrites, WriteComparer.Instance);
            for (int i = 0; i < resultWrites.Length; i++)
            {
                ChunkCoord chunk = resultWrites[i].Address.Chunk;
                // Every written chunk was touched by TryRead, so the lookup succeeds; a chunk
                // already at uint.MaxValue fails as exhausted.
                if (capturedRevisions[chunk] == uint.MaxValue)
                {
                    error = string.Format("Chunk {0} revision space is exhausted.", chunk);
                    return false;
                }
            }

            VoxelFenceReadDependency[] readDependencies = CreateReadDependencies(reads);
            VoxelChunkRevisionDependency[] chunkDependencies = CreateChunkDependencies(capturedRevisions);
            plan = new VoxelFenceMutationPlan(resultWrites, readDependencies, chunkDependencies);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Converts every cached read into a dependency of address and original value, sorted by
        /// address so the plan's order does not depend on dictionary order.
        /// </summary>
        private static VoxelFenceReadDependency[] CreateReadDependencies(
            Dictionary<VoxelAddress, VoxelValue> reads)
        {
            VoxelFenceReadDependency[] result = new VoxelFenceReadDependency[reads.Count];
            int index = 0;
            foreach (KeyValuePair<VoxelAddress, VoxelValue> pair in reads)
            {
                result[index++] = new VoxelFenceReadDependency(pair.Key, pair.Value);
            }

            Array.Sort(result, ReadComparer.Instance);
            return result;
        }

        /// <summary>
        /// Converts the captured chunk revisions into dependencies sorted by ChunkCoord.
        /// </summary>
        private static VoxelChunkRevisionDependency[] CreateChunkDependencies(
            Dictionary<ChunkCoord, uint> revisions)
        {
            VoxelChunkRevisionDependency[] result = new VoxelChunkRevisionDependency[revisions.Count];
            int index = 0;
            foreach (KeyValuePair<ChunkCoord, uint> pair in revisions)
            {
                result[index++] = new VoxelChunkRevisionDependency(pair.Key, pair.Value);
            }

            Array.Sort(result, ChunkComparer.Instance);
            return result;
        }

        /// <summary>
        /// True when the graph knows the content as either a fence variant or a wall variant.
        /// </summary>
        private static bool IsConnectingShape(FrozenVoxelShapeGraph graph, ContentHandle content)
        {
            return graph.TryGetFence(content, out _, out _) || graph.TryGetWall(content, out _, out _);
        }

        /// <summary>
        /// Builds a connection mask for the cell at source. Any contact equal to target is given
        /// logicalTarget, and every other contact must already be in reads. Walls are tested with
        /// the family's first wall variant, and fences with the family default content.
        /// </summary>
        private static VoxelFenceMask ComputeMask(
            VoxelAddress source,
            VoxelShapeVariantFamily sourceFamily,
            VoxelAddress target,
            ContentHandle logicalTarget,
            IReadOnlyDictionary<VoxelAddress, VoxelValue> reads,
            VoxelGridLayout layout,
            FrozenVoxelShapeGraph graph,
            bool wall)
        {
            VoxelFenceMask mask = VoxelFenceMask.None;
            for (int i = 0; i < Directions.Length; i++)
            {
                VoxelFenceMask direction = Directions[i];
                VoxelAddress contact;
                if (!layout.TryStepHorizontal(source, direction, out contact))
                {
                    // The caller has already stepped in this direction without error, so a failure
                    // here means the layout answered differently on the same input.
                    throw new InvalidOperationException("A validated fence dependency became unavailable.");
                }

                ContentHandle content = contact == target ? logicalTarget : reads[contact].Content;
                if (wall ? graph.CanWallConnect(sourceFamily.Walls[0], content, direction)
                    : graph.CanConnect(sourceFamily.DefaultContent, content, direction))
                {
                    mask |= direction;
                }
            }

            return mask;
        }

        /// <summary>
        /// Reads an address at most once per plan. The chunk's revision is captured before the
        /// first read from that chunk, so any change after that point shows up in the later
        /// revision comparison.
        /// </summary>
        private static bool TryRead(
            IVoxelBackend readView,
            ChunkRevisionStore revisions,
            VoxelAddress address,
            IDictionary<VoxelAddress, VoxelValue> reads,
            IDictionary<ChunkCoord, uint> capturedRevisions,
            out string error)
        {
            // A cached address returns success without reading again, so repeated lookups see one
            // consistent value.
            if (reads.ContainsKey(address))
            {
                error = string.Empty;
                return true;
            }

            // Only the first touch of a chunk records its revision; values pre-seeded by
            // TryPlanConnectionsForChanges are kept.
            if (!capturedRevisions.ContainsKey(address.Chunk))
            {
                capturedRevisions.Add(address.Chunk, revisions.GetRevision(address.Chunk));
            }

            VoxelValue value;
            // A failed read leaves the chunk's revision captured but adds nothing to reads, and
            // the caller aborts the plan.
            if (!readView.TryRead(address, out value))
            {
                error = string.Format("Required fence dependency {0} is unavailable.", address);
                return false;
            }

            reads.Add(address, value);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Orders writes by address alone; each plan holds at most one write per address.
        /// </summary>
        private sealed class WriteComparer : IComparer<VoxelWrite>
        {
            public static readonly WriteComparer Instance = new WriteComparer();

            public int Compare(VoxelWrite left, VoxelWrite right)
            {
                return VoxelAddressComparer.Instance.Compare(left.Address, right.Address);
            }
        }

        private sealed class ReadComparer : IComparer<VoxelFenceReadDependency>
        {
            public static readonly ReadComparer Instance = new ReadComparer();

            public int Compare(VoxelFenceReadDependency left, VoxelFenceReadDependency right)
            {
                return VoxelAddressComparer.Instance.Compare(left.Address, right.Address);
            }
        }

        private sealed class ChunkComparer : IComparer<VoxelChunkRevisionDependency>
        {
            public static readonly ChunkComparer Instance = new ChunkComparer();

            public int Compare(VoxelChunkRevisionDependency left, VoxelChunkRevisionDependency right)
            {
                return left.Chunk.CompareTo(right.Chunk);
            }
        }

        /// <summary>
        /// Total order on addresses: by chunk first, then by local index within the chunk.
        /// </summary>
        private sealed class VoxelAddressComparer : IComparer<VoxelAddress>
        {
            public static readonly VoxelAddressComparer Instance = new VoxelAddressComparer();

            public int Compare(VoxelAddress left, VoxelAddress right)
            {
                int chunk = left.Chunk.CompareTo(right.Chunk);
                return chunk != 0 ? chunk : left.LocalIndex.CompareTo(right.LocalIndex);
            }
        }
    }
}
