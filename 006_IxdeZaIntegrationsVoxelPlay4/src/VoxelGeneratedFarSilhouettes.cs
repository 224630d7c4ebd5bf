/*
 * Reduces generated chunk voxels into per-4x4-column summaries (height interval, top material,
 * predominant side material) and splices them into distant super-chunk column samples. Note queues
 * each chunk's cells. One background drain at a time, gated by a compare-exchange flag, runs
 * Reduce, merges the results into the shared block dictionary and queues the chunk column for
 * TakeChangedColumns. Clear swaps in a new dictionary, so batches queued earlier write into the
 * old one and are not reported. The nested Sampler reads blocks through TryGetBlock and inserts a
 * raised interval into the terrain's own column scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelGeneratedFarSilhouettes
    {
        /// <summary>
        /// Any value but "0", including an unset variable, leaves this on.
        /// </summary>
        public static readonly bool Enabled = Environment.GetEnvironmentVariable("IXDEZA_STRUCTURE_FAR") != "0";

        public const int BlockSize = 4;

        /// <summary>
        /// Top is one above the highest mass voxel, so it is exclusive, and Bottom is the lowest
        /// mass voxel Y. SideCount is the tally behind SideType, and SideOfLand says whether that
        /// type is in the land table.
        /// </summary>
        public readonly struct Block
        {
            public readonly int Top;
            public readonly int Bottom;
            public readonly ushort TopType;
            public readonly ushort SideType;
            public readonly int SideCount;
            public readonly bool SideOfLand;
            public Block(int top, int bottom, ushort topType, ushort sideType, int sideCount, bool sideOfLand)
            { Top = top; Bottom = bottom; TopType = topType; SideType = sideType; SideCount = sideCount; SideOfLand = sideOfLand; }
        }

        /// <summary>
        /// Carries the dictionary that was current when Note queued it, so results land in that
        /// view even after Clear.
        /// </summary>
        readonly struct Pending
        {
            public readonly ConcurrentDictionary<long, Block> Into;
            public readonly int ChunkX, ChunkY, ChunkZ;
            public readonly int[] Cells;
            public readonly VoxelDefinition[] Definitions;
            public Pending(ConcurrentDictionary<long, Block> into, int chunkX, int chunkY, int chunkZ, int[] cells, VoxelDefinition[] definitions)
            { Into = into; ChunkX = chunkX; ChunkY = chunkY; ChunkZ = chunkZ; Cells = cells; Definitions = definitions; }
        }

        volatile ConcurrentDictionary<long, Block> _blocks = new ConcurrentDictionary<long, Block>();
        readonly ConcurrentQueue<Pending> _pending = new ConcurrentQueue<Pending>();
        readonly ConcurrentQueue<long> _changed = new ConcurrentQueue<long>();
        /// <summary>Per-type land classification, indexed by voxel type.</summary>
        volatile bool[] _land = Array.Empty<bool>();
        /// <summary>
        /// This is 1 while a drain task runs. The compare-exchange in Note and Drain keeps Reduce
        /// single-threaded, which lets _counts serve as shared scratch.
        /// </summary>
        int _draining;
        // Per-batch tally scratch; touched by the single-consumer drain only.
        readonly Dictionary<ushort, int>[] _counts;
        int _reduced;

        public VoxelGeneratedFarSilhouettes()
        {
            _counts = new Dictionary<ushort, int>[BlockSize * BlockSize];
            for (int i = 0; i < _counts.Length; i++) _counts[i] = new Dictionary<ushort, int>();
        }

        public int Blocks { get { return _blocks.Count; } }
        public int PendingBatches { get { return _pending.Count; } }
        public int ReducedBatches { get { return Volatile.Read(ref _reduced); } }

        public void Clear()
        {
            // Publish a fresh view; a drain caught mid-flight writes into the discarded one.
            Volatile.Write(ref _blocks, new ConcurrentDictionary<long, Block>());
            Volatile.Write(ref _reduced, 0);
            long dropped;
            while (_changed.TryDequeue(out dropped)) { }
        }

        /// <summary>
        /// Sizes the table to the largest index plus one: {3, 7} gives 8 entries with 3 and 7 true.
        /// Null or empty input yields an empty table, so no type counts as land. The sequence is
        /// enumerated twice.
        /// </summary>
        public void SetLandTypes(System.Collections.Generic.IEnumerable<ushort> types)
        {
            int length = 0;
            if (types != null)
                foreach (ushort index in types) if (index >= length) length = index + 1;
            var marks = new bool[length];
            if (types != null)
                foreach (ushort index in types) marks[index] = true;
            Volatile.Write(ref _land, marks);
        }

        /// <summary>
        /// Gathers the indices of each biome's top, dirt, lake bed, shore and additional top and
        /// dirt voxels. Nulls and index 0 are skipped, and repeats are kept.
        /// </summary>
        public static System.Collections.Generic.List<ushort> LandTypesOf(WorldDefinition world)
        {
            var types = new System.Collections.Generic.List<ushort>();
            if (world == null) return types;
            void Visit(VoxelDefinition definition) { if (definition != null && definition.index > 0) types.Add(definition.index); }
            void VisitBiome(BiomeDefinition b)
            {
                if (b == null) return;
                Visit(b.voxelTop); Visit(b.voxelDirt); Visit(b.voxelLakeBed); Visit(b.voxelShore);
                if (b.voxelTopAdditional != null) for (int i = 0; i < b.voxelTopAdditional.Length; i++) Visit(b.voxelTopAdditional[i]?.voxelDefinition);
                if (b.voxelDirtAdditional != null) for (int i = 0; i < b.voxelDirtAdditional.Length; i++) Visit(b.voxelDirtAdditional[i]?.voxelDefinition);
            }
            VisitBiome(world.defaultBiome);
            if (world.biomes != null) for (int i = 0; i < world.biomes.Length; i++) VisitBiome(world.biomes[i]);
            return types;
        }

        /// <summary>Per-batch, no lock held: reduce 16x16 cells to per-4x4-block interval and predominant side material, merged into the batch's view.</summary>
        void Reduce(Pending batch)
        {
            Span<int> tops = stackalloc int[BlockSize * BlockSize];
            Span<int> bottoms = stackalloc int[BlockSize * BlockSize];
            Span<ushort> topTypes = stackalloc ushort[BlockSize * BlockSize];
            Span<bool> used = stackalloc bool[BlockSize * BlockSize];
            used.Clear();
            for (int i = 0; i < _counts.Length; i++) _counts[i].Clear();
            // Read once so the whole batch uses one table even if SetLandTypes swaps it meanwhile.
            var land = _land;
            int[] cells = batch.Cells;
            VoxelDefinition[] definitions = batch.Definitions;
            int count = Math.Min(cells.Length, definitions.Length);
            for (int i = 0; i < count; i++)
            {
                VoxelDefinition definition = definitions[i];
                // Single rule for top and side material: mass we would paint as mesh mass.
                if (definition == null || !IsMass(definition)) continue;
                ushort type = definition.index;
                int value = cells[i];
                // Only 0..4095 can address a 16x16x16 chunk.
                if (type == 0 || value < 0 || value >= 4096) continue;
                // value % 16 feeds the block's X and value / 16 % 16 its Z, each divided by 4;
                // value / 256 is Y. For 1234: X 2, Z 13, Y 4, so block = 3*4 + 0 = 12, and with
                // ChunkY 2 the top is 36, stored as 37.
                int block = (value / 16 % 16 / BlockSize) * BlockSize
                    + value % 16 / BlockSize;
                int top = batch.ChunkY * 16 + value / 256;
                // The strict > means the first voxel reaching a new height sets the top type, and
                // later voxels at the same height keep it.
                if (!used[block] || top + 1 > tops[block]) { tops[block] = top + 1; topTypes[block] = type; }
                if (!used[block] || top < bottoms[block]) bottoms[block] = top;
                used[block] = true;
                var counts = _counts[block];
                counts.TryGetValue(type, out int tally);
                counts[type] = tally + 1;
            }
            bool any = false;
            for (int block = 0; block < BlockSize * BlockSize; block++)
            {
                if (!used[block]) continue;
                // Predominant side material: structure wins over land, otherwise the larger count wins.
                ushort sideType = topTypes[block];
                int bestCount = 0;
                bool sideOfLand = true;
                foreach (var entry in _counts[block])
                {
                    bool entryLand = entry.Key < land.Length && land[entry.Key];
                    if (bestCount > 0 && (entryLand != sideOfLand ? entryLand : entry.Value <= bestCount)) continue;
                    bestCount = entry.Value;
                    sideType = entry.Key;
                    sideOfLand = entryLand;
                }
                var found = new Block(tops[block], bottoms[block], topTypes[block], sideType, bestCount, sideOfLand);
                // Block 12 of chunk (cx, cz) becomes world block (cx*4, cz*4 + 3). Chunks at
                // another ChunkY that hit the same column merge into it.
                long key = BlockKey(batch.ChunkX * BlockSize + block % BlockSize, batch.ChunkZ * BlockSize + block / BlockSize);
                batch.Into.AddOrUpdate(key, found, (_, old) => Merge(old, found));
                any = true;
            }
            // Batches aimed at a view that Clear has since replaced are neither counted nor
            // reported.
            if (any && batch.Into == _blocks)
            {
                Interlocked.Increment(ref _reduced);
                _changed.Enqueue(((long)batch.ChunkX << 32) | (uint)batch.ChunkZ);
            }
        }

        /// <summary>
        /// A strictly higher top brings its top type, and Bottom takes the lower value. The side
        /// follows the Reduce rule but compares the two single counts without summing them.
        /// </summary>
        static Block Merge(Block old, Block found)
        {
            bool higher = found.Top > old.Top;
            bool side = old.SideOfLand != found.SideOfLand ? old.SideOfLand : found.SideCount > old.SideCount;
            return new Block(higher ? found.Top : old.Top, Math.Min(old.Bottom, found.Bottom),
                higher ? found.TopType : old.TopType, side ? found.SideType : old.SideType,
                side ? found.SideCount : old.SideCount, side ? found.SideOfLand : old.SideOfLand);
        }

        /// <summary>
        /// Z is cast to uint so a negative Z doesn't sign-extend over X in the high half.
        /// </summary>
        static long BlockKey(int blockX, int blockZ) => ((long)blockX << 32) | (uint)blockZ;

        public bool TryGetBlock(double worldX, double worldZ, out Block block)
        {
            // Floor puts world X -1 in block -1, where truncation would give 0.
            int x = (int)Math.Floor(worldX / BlockSize), z = (int)Math.Floor(worldZ / BlockSize);
            return _blocks.TryGetValue(BlockKey(x, z), out block);
        }

        /// <summary>
        /// Returns how many keys were appended; the same column can appear more than once.
        /// </summary>
        public int TakeChangedColumns(List<ValueTuple<int, int>> into, int limit)
        {
            int taken = 0;
            while (taken < limit && _changed.TryDequeue(out long key))
            {
                into.Add(new ValueTuple<int, int>((int)(key >> 32), (int)(uint)key));
                taken++;
            }
            return taken;
        }

        /// <summary>
        /// An exception stops the loop and is logged. The finally block then releases the flag and
        /// restarts a drain if batches remain.
        /// </summary>
        void Drain()
        {
            try
            {
                Pending batch;
                while (_pending.TryDequeue(out batch)) Reduce(batch);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IXDEZA_STRUCTURE_FAR_FAULT " + exception);
            }
            finally
            {
                Volatile.Write(ref _draining, 0);
                // A producer can enqueue between the loop exit and the release above.
                if (!_pending.IsEmpty && Interlocked.CompareExchange(ref _draining, 1, 0) == 0) Task.Run(Drain);
            }
        }

        /// <summary>
        /// Captures the current view before queuing. The arrays are kept by reference and read
        /// later on the drain thread.
        /// </summary>
        public void Note(int chunkX, int chunkY, int chunkZ, int[] cells, VoxelDefinition[] definitions)
        {
            if (cells == null || definitions == null || cells.Length == 0) return;
            var owner = _blocks;
            _pending.Enqueue(new Pending(owner, chunkX, chunkY, chunkZ, cells, definitions));
            if (Interlocked.CompareExchange(ref _draining, 1, 0) == 0) Task.Run(Drain);
        }

        /// <summary>Only opaque render types count as mass.</summary>
        static bool IsMass(VoxelDefinition definition)
        {
            switch (definition.renderType)
            {
                case RenderType.Opaque:
                case RenderType.Opaque6tex:
                case RenderType.OpaqueNoAO:
                case RenderType.CustomToAdd: return true;
            }
            return false;
        }

        public ISuperChunkSampler CreateSampler(VoxelPlayEnvironment environment)
        {
            if (environment is null || environment.world is null) return null;
            var terrain = environment.world.terrainGenerator as Terrain3DGenerator;
            return !(terrain is null) ? new Sampler(environment, terrain, this) : null;
        }

        /// <summary>
        /// Keeps scratch and the last raised column between calls, so TryGetTree only skips a tree
        /// when it follows the SampleColumn of that same column.
        /// </summary>
        sealed class Sampler : ISuperChunkSampler
        {
            /// <summary>
            /// Terrain tops within MinRise of the silhouette top don't cover it. A silhouette
            /// bottom within FloatingGap above the next terrain top is stretched down to that top.
            /// </summary>
            const double MinRise = 2, FloatingGap = 4;
            readonly VoxelPlayEnvironment _environment;
            readonly Terrain3DGenerator _terrain;
            readonly VoxelGeneratedFarSilhouettes _silhouettes;
            readonly float[] _scratch;
            SuperChunksQuality _quality;
            float _yScanStep;
            bool _raised;
            double _raisedX, _raisedZ;

            public Sampler(VoxelPlayEnvironment environment, Terrain3DGenerator terrain, VoxelGeneratedFarSilhouettes silhouettes)
            {
                _environment = environment; _terrain = terrain; _silhouettes = silhouettes;
                int scratch = terrain.GetSmoothStepValuesScratchSize();
                _scratch = scratch > 0 ? new float[scratch] : new float[64];
                _quality = environment.superChunksQuality;
                _yScanStep = SuperChunkQualitySettings.Get(_quality).yScanStep;
            }

            public int SampleColumn(double x, double z, ColumnInterval[] intervals, out double waterY, out ushort waterTypeIndex)
            {
                SuperChunksQuality quality = _environment.superChunksQuality;
                if (quality != _quality) { _quality = quality; _yScanStep = SuperChunkQualitySettings.Get(quality).yScanStep; }
                int capacity = 8;
                bool hasWater = _terrain.TrySampleSuperChunkWaterSurface(x, z, _scratch, out waterY, out waterTypeIndex);
                if (!hasWater) waterTypeIndex = 0;
                // Solid intervals fill 0..solidCount-1, and water intervals follow up to count.
                int count = _terrain.ScanSuperChunkColumnIntervals(x, z, _scratch, _yScanStep > 0f ? _yScanStep : 8, capacity, hasWater ? capacity : 0, intervals, out int solidCount);
                // Keep intervals below the water surface just under it.
                if (hasWater) for (int i = solidCount; i < count; i++)
                    if (intervals[i].yTop >= waterY - 0.01) intervals[i].yTop = waterY - 0.02;
                _raised = false;
                if (!_silhouettes.TryGetBlock(x, z, out VoxelGeneratedFarSilhouettes.Block silhouette)) return count;
                if (hasWater && silhouette.Top <= waterY || count >= intervals.Length) return count;
                int aboveAir = 0;
                while (aboveAir < solidCount && intervals[aboveAir].yTop > silhouette.Top - MinRise) aboveAir++;
                if (aboveAir > 0 && intervals[aboveAir - 1].yBottom < silhouette.Top) return count;
                double bottom = silhouette.Bottom;
                // Example with Top 70, Bottom 64 and first solid top 62: 62 is not above 68, so
                // aboveAir is 0. Since 64 <= 66, bottom drops to 62, and the interval 62..70 is
                // inserted at index 0.
                if (aboveAir < solidCount && bottom <= intervals[aboveAir].yTop + FloatingGap) bottom = intervals[aboveAir].yTop;
                if (hasWater && bottom < waterY) bottom = waterY;
                if (silhouette.Top - bottom < 1) return count;
                // The count < Length check above guarantees a free slot for this shift.
                Array.Copy(intervals, aboveAir, intervals, aboveAir + 1, count - aboveAir);
                intervals[aboveAir] = new ColumnInterval { yTop = silhouette.Top, yBottom = bottom, topTypeIndex = silhouette.TopType, sideTypeIndex = silhouette.SideType, bottomTypeIndex = silhouette.SideType };
                _raised = true; _raisedX = x; _raisedZ = z;
                return count + 1;
            }

            public bool TryGetTree(double x, double z, double groundY, out SuperChunkTreeCandidate tree)
            {
                // Columns raised by the last sample get no tree.
                if (_raised && x == _raisedX && z == _raisedZ) { tree = default; return false; }
                tree = default;
                bool found = _terrain.TrySampleSuperChunkTreeCandidate(x, z, groundY - 0.01, _scratch, ref tree);
                return found;
            }
        }
    }
}
