using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// The game's own ore veins for a 3D terrain, in place of Voxel Play's: each rule's veins are
    /// replayed from their owner chunk, so a vein that crosses a chunk border is the same whichever
    /// chunk is painted first.
    /// </summary>
    public sealed class VoxelPlay4OrePopulation
    {
        public sealed class Rule
        {
            public Rule(VoxelPlay4BiomeOreOverride facts, BiomeDefinition biome, VoxelDefinition ore)
            {
                Facts = facts ?? throw new ArgumentNullException(nameof(facts));
                Biome = biome ?? throw new ArgumentNullException(nameof(biome));
                Ore = ore ?? throw new ArgumentNullException(nameof(ore));
                Candidates = new VoxelPlay4OreCandidates(facts);
            }

            public VoxelPlay4BiomeOreOverride Facts { get; }
            public BiomeDefinition Biome { get; }
            public VoxelDefinition Ore { get; }
            internal VoxelPlay4OreCandidates Candidates { get; }
        }

        private readonly Rule[] _rules;

        public VoxelPlay4OrePopulation(IEnumerable<Rule> rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            _rules = new List<Rule>(rules).ToArray();
            foreach (Rule rule in _rules)
                if (rule == null) throw new ArgumentException("Ore rules cannot be null.", nameof(rules));
        }

        public IReadOnlyList<Rule> Rules => _rules;

        /// <summary>
        /// Writes the veins that reach this chunk. An owner chunk holds a rule's veins when its
        /// biome probability falls in the rule's probability range. A vein cell takes the ore only
        /// inside this chunk, in the rule's biome, at a depth in the rule's range, on a solid
        /// opaque voxel that this paint did not stage.
        /// </summary>
        public void Apply(VoxelPlayEnvironment environment, VoxelChunk chunk,
            VoxelPlay4WaterAwareTerrain3DGenerator terrain, bool[] staged)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            if (chunk == null || chunk.isCloud || chunk.voxels == null || environment.world == null) return;
            const int size = VoxelPlayEnvironment.CHUNK_SIZE;
            Vector3d min = chunk.position - new Vector3d(size / 2, size / 2, size / 2);
            var origin = new Vector3Int((int)Math.Floor(min.x), (int)Math.Floor(min.y), (int)Math.Floor(min.z));
            var self = new Vector3Int(FloorDiv(origin.x), FloorDiv(origin.y), FloorDiv(origin.z));
            int seed = environment.world.seed;
            foreach (Rule rule in _rules)
            {
                VoxelPlay4BiomeOreOverride facts = rule.Facts;
                // A vein reaches at most MaximumReach cells past its owner chunk.
                int reach = (rule.Candidates.MaximumReach + size - 1) / size;
                for (int oy = -reach; oy <= reach; oy++)
                    for (int oz = -reach; oz <= reach; oz++)
                        for (int ox = -reach; ox <= reach; ox++)
                        {
                            var owner = new Vector3Int(self.x + ox, self.y + oy, self.z + oz);
                            double probability = VoxelPlay4OreCandidates.BiomeProbability(owner, seed, facts.BiomeKey);
                            if (probability < facts.ProbabilityMin || probability >= facts.ProbabilityMax) continue;
                            rule.Candidates.VisitOwner(owner, seed, cell =>
                                Place(environment, chunk, terrain, staged, rule, origin, cell));
                        }
            }
        }

        private static void Place(VoxelPlayEnvironment environment, VoxelChunk chunk,
            VoxelPlay4WaterAwareTerrain3DGenerator terrain, bool[] staged, Rule rule, Vector3Int origin, Vector3Int cell)
        {
            const int size = VoxelPlayEnvironment.CHUNK_SIZE;
            int x = cell.x - origin.x, y = cell.y - origin.y, z = cell.z - origin.z;
            if ((uint)x >= size || (uint)y >= size || (uint)z >= size) return;
            int local = y * size * size + z * size + x;
            if (staged != null && staged[local]) return;
            ref Voxel voxel = ref chunk.voxels[local];
            if (!voxel.hasContent || voxel.hasWater || voxel.typeIndex >= environment.voxelDefinitions.Length) return;
            VoxelDefinition current = environment.voxelDefinitions[voxel.typeIndex];
            if (current == null || current == rule.Ore || !current.isSolid || !current.renderType.isOpaque()) return;
            HeightMapInfo column = terrain != null ? terrain.PaintTerrainInfo(cell.x, cell.z) : environment.GetTerrainInfo(cell.x, cell.z);
            int depth = (int)column.groundLevel - cell.y;
            if (depth < rule.Facts.DepthMin || depth > rule.Facts.DepthMax) return;
            BiomeDefinition biome = terrain != null ? terrain.ResolveOreBiome(cell) : column.biome;
            if (!ReferenceEquals(biome, rule.Biome)) return;
            voxel.SetFastOpaque(rule.Ore);
        }

        private static int FloorDiv(int value) => value >= 0 ? value / 16 : -((-value + 15) / 16);
    }
}
