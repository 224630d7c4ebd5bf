// Stand-in for Voxel Play's VoxelPlayEnvironment (voxel definitions): the table of voxel kinds.
// Index 0 is the empty voxel, 1 and 2 are the engine's own (the hole and a reserved empty kind);
// every added definition gets the next index.
using System.Collections.Generic;
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayEnvironment {

        /// <summary>Definitions by index; entry 0 stays null (empty voxel).</summary>
        [System.NonSerialized]
        public VoxelDefinition[] voxelDefinitions = new VoxelDefinition[64];
        [System.NonSerialized]
        public int voxelDefinitionsCount = 1;

        readonly Dictionary<string, VoxelDefinition> voxelDefinitionsByName = new Dictionary<string, VoxelDefinition>();

        /// <summary>The definition at an index of the current environment's table.</summary>
        internal static VoxelDefinition GetVoxelDefinitionAt(int index) {
            VoxelPlayEnvironment env = _instance;
            if (env == null || index <= 0 || index >= env.voxelDefinitionsCount) return null;
            return env.voxelDefinitions[index];
        }

        void InitVoxelDefinitions() {
            voxelDefinitions = new VoxelDefinition[64];
            voxelDefinitionsCount = 1;
            voxelDefinitionsByName.Clear();
            AddVoxelDefinition(BuiltInDefinition(ref holeDefinition, "VoxelHole"));
            AddVoxelDefinition(BuiltInDefinition(ref reservedDefinition, "VoxelReserved"));
            AddVoxelDefinition(defaultVoxel);
            AddWorldVoxelDefinitions();
        }

        /// <summary>Adds the voxels the world definition names: its extra voxels, biome voxels, the terrain generator's and its block items'.</summary>
        void AddWorldVoxelDefinitions() {
            if (world == null) return;
            if (world.moreVoxels != null) AddVoxelDefinitions(world.moreVoxels);
            AddBiomeVoxels(world.defaultBiome);
            if (world.biomes != null) {
                foreach (BiomeDefinition biome in world.biomes) AddBiomeVoxels(biome);
            }
            VoxelPlayTerrainGenerator tg = world.terrainGenerator;
            if (tg != null) {
                AddVoxelDefinition(tg.waterVoxel);
                AddVoxelDefinition(tg.bedrockVoxel);
                AddVoxelDefinition(tg.shoreVoxel);
            }
            if (world.items != null) {
                foreach (ItemDefinition item in world.items) {
                    if (item != null && item.category == ItemCategory.Voxel) AddVoxelDefinition(item.voxelType);
                }
            }
        }

        static VoxelDefinition holeDefinition, reservedDefinition;

        /// <summary>One of the engine's own definitions, made once and shared by every environment.</summary>
        static VoxelDefinition BuiltInDefinition(ref VoxelDefinition definition, string name) {
            if (definition == null) {
                definition = ScriptableObject.CreateInstance<VoxelDefinition>();
                definition.name = name;
                definition.renderType = RenderType.Empty;
            }
            return definition;
        }

        void AddBiomeVoxels(BiomeDefinition biome) {
            if (biome == null) return;
            AddVoxelDefinition(biome.voxelTop);
            AddVoxelDefinition(biome.voxelDirt);
        }

        /// <summary>Registers a definition; a definition already in the table keeps its index.</summary>
        public void AddVoxelDefinition(VoxelDefinition vd) {
            if (vd == null) return;
            if (vd.index > 0 && vd.index < voxelDefinitionsCount && voxelDefinitions[vd.index] == vd) return;
            if (voxelDefinitionsCount >= voxelDefinitions.Length) {
                System.Array.Resize(ref voxelDefinitions, voxelDefinitions.Length * 2);
            }
            vd.index = (ushort)voxelDefinitionsCount;
            // A custom voxel is drawn with its model object itself once registered.
            if (vd.renderType == RenderType.Custom && vd.model != null) vd.prefab = vd.model;
            voxelDefinitions[voxelDefinitionsCount++] = vd;
            if (!string.IsNullOrEmpty(vd.name)) voxelDefinitionsByName[vd.name] = vd;
        }

        public void AddVoxelDefinitions(IEnumerable<VoxelDefinition> definitions) {
            if (definitions == null) return;
            foreach (VoxelDefinition vd in definitions) AddVoxelDefinition(vd);
        }

        /// <summary>The registered definition with this name, or null.</summary>
        public VoxelDefinition GetVoxelDefinition(string name) {
            if (name == null) return null;
            voxelDefinitionsByName.TryGetValue(name, out VoxelDefinition vd);
            return vd;
        }

        public VoxelDefinition GetVoxelDefinition(int index) {
            return index > 0 && index < voxelDefinitionsCount ? voxelDefinitions[index] : null;
        }
    }
}
