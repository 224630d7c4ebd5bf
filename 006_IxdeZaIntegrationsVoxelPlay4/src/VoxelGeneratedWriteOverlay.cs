using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IxdeZa.Core.Kernel;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Writes the game registers for chunks that the terrain generator has not made yet (landmarks,
    /// structures): one overlay per world, applied to each chunk as it is created. A chunk whose
    /// writes suppress trees gets the trees the generator grew into it swept out again.
    /// </summary>
    public sealed partial class VoxelGeneratedWriteOverlay
    {
        /// <summary>Whether worlds get an overlay at all.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>Whether requested trees are recorded whole, so they can be swept from suppressed chunks.</summary>
        public static bool WholeTreesEnabled { get; set; } = true;

        private static readonly ConditionalWeakTable<WorldDefinition, VoxelGeneratedWriteOverlay> Overlays =
            new ConditionalWeakTable<WorldDefinition, VoxelGeneratedWriteOverlay>();

        private sealed class Entry
        {
            internal readonly Dictionary<int, VoxelDefinition> Cells = new Dictionary<int, VoxelDefinition>();
            internal bool SuppressTrees;
        }

        private readonly Dictionary<ChunkCoord, Entry> _entries = new Dictionary<ChunkCoord, Entry>();
        private readonly List<BatchedTreeRequest> _trees = new List<BatchedTreeRequest>();
        private int _sweepCursor;

        /// <summary>The overlay of a world, made when missing.</summary>
        public static VoxelGeneratedWriteOverlay Install(WorldDefinition world)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            return Overlays.GetValue(world, _ => new VoxelGeneratedWriteOverlay());
        }

        /// <summary>The overlay of a world, or null when none was installed.</summary>
        public static VoxelGeneratedWriteOverlay Find(WorldDefinition world)
        {
            if (world == null) return null;
            return Overlays.TryGetValue(world, out VoxelGeneratedWriteOverlay overlay) ? overlay : null;
        }

        /// <summary>True when a freshly generated chunk still has registered writes (or the ground painter) to take.</summary>
        public static bool RequiresChunkCompletion(VoxelPlayEnvironment environment, VoxelChunk chunk)
        {
            if (environment == null || chunk == null || chunk.modified || chunk.isCloud) return false;
            VoxelGeneratedWriteOverlay overlay = Find(environment.world);
            return overlay != null && (overlay.GroundPainter != null || overlay._entries.ContainsKey(Coord(chunk)));
        }

        /// <summary>
        /// Registers writes for one chunk (a null definition clears the cell). A later write to the
        /// same cell replaces the earlier one; tree suppression, once asked for, stays.
        /// </summary>
        public void Register(int chunkX, int chunkY, int chunkZ, int[] localIndices, VoxelDefinition[] definitions, bool suppressTrees)
        {
            if (localIndices == null || definitions == null || localIndices.Length != definitions.Length)
                throw new ArgumentException("Generated writes need one definition per cell.");
            var coord = new ChunkCoord(chunkX, chunkY, chunkZ);
            if (!_entries.TryGetValue(coord, out Entry entry)) _entries.Add(coord, entry = new Entry());
            for (int i = 0; i < localIndices.Length; i++)
            {
                if ((uint)localIndices[i] >= 4096) throw new ArgumentOutOfRangeException(nameof(localIndices));
                entry.Cells[localIndices[i]] = definitions[i];
            }
            entry.SuppressTrees |= suppressTrees;
            NoteFarSilhouettes(chunkX, chunkY, chunkZ, localIndices, definitions);
        }

        /// <summary>Runs the ground painter and writes the registered cells into a created chunk; false when nothing changed.</summary>
        public bool ApplyToCreatedChunk(VoxelChunk chunk)
        {
            if (chunk == null || chunk.voxels == null || !chunk.isPopulated) return false;
            bool changed = GroundPainter != null && GroundPainter(chunk);
            if (!_entries.TryGetValue(Coord(chunk), out Entry entry)) return changed;
            foreach (KeyValuePair<int, VoxelDefinition> cell in entry.Cells)
            {
                ref Voxel voxel = ref chunk.voxels[cell.Key];
                if (cell.Value == null)
                {
                    if (!voxel.hasContent) continue;
                    voxel.Clear(voxel.light);
                }
                else
                {
                    if (voxel.typeIndex == cell.Value.index) continue;
                    voxel.Set(cell.Value);
                }
                changed = true;
            }
            return changed;
        }

        /// <summary>Keeps the trees the terrain generator asked for, so strays can be found later.</summary>
        public void RecordTreeRequests(List<BatchedTreeRequest> requests)
        {
            if (requests == null) return;
            foreach (BatchedTreeRequest request in requests)
                if (request.tree != null && request.tree.bits != null) _trees.Add(request);
        }

        /// <summary>
        /// Looks at up to roundRobin recorded trees and clears the voxels of those that grew into a
        /// chunk whose writes suppress trees; the chunks changed are added to touched. Returns the
        /// number of voxels cleared.
        /// </summary>
        public int SweepStrayTrees(VoxelPlayEnvironment environment, int roundRobin, List<VoxelChunk> touched)
        {
            if (environment == null || roundRobin <= 0 || _trees.Count == 0) return 0;
            int removed = 0;
            for (int n = 0; n < roundRobin && _trees.Count > 0; n++)
            {
                if (_sweepCursor >= _trees.Count) _sweepCursor = 0;
                BatchedTreeRequest tree = _trees[_sweepCursor];
                _trees.RemoveAt(_sweepCursor);
                removed += SweepTree(environment, tree, touched);
            }
            return removed;
        }

        private int SweepTree(VoxelPlayEnvironment environment, BatchedTreeRequest request, List<VoxelChunk> touched)
        {
            ModelDefinition model = request.tree;
            int sizeXZ = model.sizeX * model.sizeZ, removed = 0;
            foreach (ModelBit bit in model.bits)
            {
                if (bit.isEmpty || bit.voxelDefinition == null) continue;
                int y = bit.voxelIndex / sizeXZ, rest = bit.voxelIndex - y * sizeXZ, z = rest / model.sizeX, x = rest - z * model.sizeX;
                var position = new Vector3d(request.position.x + x + model.offsetX - model.sizeX / 2,
                    request.position.y + y + model.offsetY, request.position.z + z + model.offsetZ - model.sizeZ / 2);
                if (!environment.GetVoxelIndex(position, out VoxelChunk chunk, out int index, false) || chunk == null) continue;
                if (!_entries.TryGetValue(Coord(chunk), out Entry entry) || !entry.SuppressTrees) continue;
                if (entry.Cells.ContainsKey(index) || chunk.voxels[index].typeIndex != bit.voxelDefinition.index) continue;
                chunk.voxels[index].Clear(chunk.voxels[index].light);
                removed++;
                if (!touched.Contains(chunk)) touched.Add(chunk);
            }
            return removed;
        }

        /// <summary>Forgets every registered write and recorded tree.</summary>
        public void Clear()
        {
            _entries.Clear();
            _trees.Clear();
            _sweepCursor = 0;
        }

        private static ChunkCoord Coord(VoxelChunk chunk) => new ChunkCoord(
            (int)Math.Floor(chunk.position.x / 16d), (int)Math.Floor(chunk.position.y / 16d), (int)Math.Floor(chunk.position.z / 16d));
    }
}
