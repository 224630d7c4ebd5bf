/*
 * Maps voxel content keys to the sound material used for each kind of block, built once into a
 * private dictionary and read only through TryGet. Create fills that dictionary in a fixed order:
 * first a collection initializer of hand-listed keys, then keys produced by other content
 * catalogs, then more hand-listed keys added one at a time. Last come the hidden shape states and
 * open door keys, which copy a material already stored for another key. The copy steps depend on
 * all earlier entries, and every step after the initializer uses Add, so a repeated key there
 * stops the build.
 */
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// A static class with one read path. There is no instance state and no way to register materials
/// from outside, so every key the catalog knows has to be produced inside Create.
/// </summary>
public static class BuiltInBlockSoundCatalog
{
    /// <summary>
    /// Assigned from Create when the class is first initialized, so the whole table is built on the
    /// first access to the class. If anything inside Create throws, whether a repeated Add, a
    /// missing source lookup or a key that fails to parse, the runtime wraps it in a
    /// TypeInitializationException. Every later use of the class then fails in the same way. Only
    /// TryGet reads this field, and nothing writes to it after Create returns.
    /// </summary>
    private static readonly Dictionary<ContentKey, BuiltInBlockSoundMaterial> Materials = Create();

    /// <summary>
    /// A direct dictionary lookup using ContentKey's own equality and hash code, with no fallback
    /// of its own. On a hit it returns true and the stored material; for example,
    /// "isekai:voxel/maple_log" gives Wood. On a miss it returns false and material is set to
    /// default(BuiltInBlockSoundMaterial), which callers should not read as a real answer. Keys
    /// mapped to Silent still return true, so a caller can tell "known and quiet" apart from "not
    /// in the catalog".
    /// </summary>
    public static bool TryGet(ContentKey key, out BuiltInBlockSoundMaterial material) =>
        Materials.TryGetValue(key, out material);

    /// <summary>
    /// Builds the table in stages whose order matters. The hand-listed initializer comes first,
    /// then the loops over other content catalogs, then explicit Add calls grouped by material, and
    /// finally the two copy loops that read entries already present. Moving either copy loop
    /// earlier would make its lookups run before their source keys exist. Moving an Add section
    /// into the initializer would change what happens on a repeated key, from an exception to a
    /// silent overwrite.
    /// </summary>
    private static Dictionary<ContentKey, BuiltInBlockSoundMaterial> Create()
    {
        // The entries in this initializer use indexer assignment, not Add. A key written twice
        // here does not throw; the later value replaces the earlier one, so listing a key first as
        // Stone and then as Wood leaves Wood. Entries are loosely grouped by material, but the
        // grouping does not decide anything: the four brick and stone slab_top and stairs_top keys
        // sit among the Sand entries yet are Stone. Cactus bark is Grass, the dirt path key from
        // IsekaiPathContent is Soil inside the Grass group, and the brazier is Stone next to Wood
        // items.
        var values = new Dictionary<ContentKey, BuiltInBlockSoundMaterial>
        {
            [ContentKey.Parse("built_in:voxel/brick/block")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/fence")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/pillar")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/slab")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/stairs")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/wall")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/block")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/fence")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/pillar")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/slab")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/slab_top")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/stairs")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/stairs_top")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/sandstone/wall")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/block")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/fence")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/pillar")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/slab")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/stairs")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/wall")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/defaultvoxel")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/colorizer/voxels/solid/solidvoxel")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/bare/voxelbaretop")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/bare/voxeldefinition")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxelorecoal")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregold")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/6-numbers/voxel6sides")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/animated/animatedtextures")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/bedrock/voxelbedrock")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/bevelledcube/bevelledcube")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/bigtextures/bluebricks")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/brickwall/voxelbrickwall")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/instanced/voxelinstancedexample")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/sandstone/voxelsandstone")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/worldspacemappedwithbumpmap/worldspacemapped")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/bare/fi_voxelbaretop")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/ruins/fi_voxelruinbrickcracked")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/ruins/fi_voxelruinfloor")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/ruins/fi_voxelruinstone")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/bedrock/hq_voxelbedrock")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/construction/hq_bricks")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/construction/hq_voxelpaving02")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/gems/incrustedgems")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/blue_brick/blue_bricks")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/brown_porcelain/brown_porcelain")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/cold_lava/cold_lava")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/concrete/concrete")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/gem/gem")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/ground_rocks/ground_rocks")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/marble/marble")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/stone_wall/stone_wall")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/terrazzo/terrazzo")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/tiling/tiling")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/wet_pebbles/wet_pebbles")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/shrine_stone")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/spirit_stone")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/spirit_ore")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/iron_ore")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/sulfur_ore")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_tile")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_slope_tile_north")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_slope_tile_east")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_slope_tile_south")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_slope_tile_west")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("isekai:voxel/roof_slope_timber_north")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/roof_slope_timber_east")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/roof_slope_timber_south")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/roof_slope_timber_west")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("ixdeza:sample_voxel")] = BuiltInBlockSoundMaterial.Stone,

            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1bark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreebark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreebark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingfloor")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingroof")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingstep")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingstep_upside_down")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingwoodwall")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/decorations/wallpicture/voxelwallpicture")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/door/voxeldoorleft")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/door/voxeldoorright")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/door2/door-simple-left")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/door2/door-simple-right")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelancientbark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelmossbark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark2")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/bark/bark")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/wood_parquet/wood_parquet")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/wood_parquet_white/wood_parquet_white")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/bamboo_culm")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/bamboo_culm_tip")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/bamboo_plank")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/shrine_timber")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/vermilion_lacquer")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/maple_log")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/maple_plank")] = BuiltInBlockSoundMaterial.Wood,

            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/bare/voxelbaredirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingsoil")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/forest/voxelforestdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslanddirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/rainforest/voxelrainforestdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/savannah/voxelsavannahdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/shrubland/voxelshrublanddirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/taiga/voxeltaigadirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/tundra/voxeltundradirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/bare/fi_voxelbaredirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/forest/fi_voxelforestdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/rainforest/fi_voxelrainforestdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/shrubland/fi_voxelshrublanddirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/tundra/fi_voxeltundradirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/forest/hq_voxelforestdirt")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/ground/biggroundvoxel")] = BuiltInBlockSoundMaterial.Soil,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/mud_ground/mud_ground")] = BuiltInBlockSoundMaterial.Soil,

            [ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachdirt")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachtop")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/desert/voxeldesertdirt")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/desert/voxeldeserttop")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/sand/fi_hq_voxelsand")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/sand/hq_voxelsand")] = BuiltInBlockSoundMaterial.Sand,
            [ContentKey.Parse("built_in:voxel/brick/slab_top")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/brick/stairs_top")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/slab_top")] = BuiltInBlockSoundMaterial.Stone,
            [ContentKey.Parse("built_in:voxel/stone/stairs_top")] = BuiltInBlockSoundMaterial.Stone,

            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/cactustree/voxelcactusbark")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1leaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreeleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreeleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/colorfulbush")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/greenbush")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/greenbushbig")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/greenyellowbush")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/greenyellowbushbig")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/forest/voxelforesttop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslandtop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/rainforest/voxelrainforesttop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/savannah/voxelsavannahtop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/shrubland/voxelshrublandtop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/taiga/voxeltaigatop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/tundra/voxeltundratop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelemeraldleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxellushleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush1")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush2")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush3")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush4")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_half")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_thick")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/forest/fi_voxelforesttop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/rainforest/fi_voxelrainforesttop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/shrubland/fi_voxelshrublandtop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/tundra/fi_voxeltundratop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves2")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush1")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush2")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush3")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush4")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/forest/hq_voxelforesttop")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("isekai:voxel/bamboo_shoot")] = BuiltInBlockSoundMaterial.Grass,
            [ContentKey.Parse("isekai:voxel/bamboo_root_turf")] = BuiltInBlockSoundMaterial.Grass,
            [IsekaiPathContent.DirtPathVoxel] = BuiltInBlockSoundMaterial.Soil,

            [ContentKey.Parse("isekai:voxel/paper_lantern")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/royal_banner")] = BuiltInBlockSoundMaterial.Wood,
            [ContentKey.Parse("isekai:voxel/brazier")] = BuiltInBlockSoundMaterial.Stone,

            [ContentKey.Parse("isekai:voxel/carpenter_bench")] = BuiltInBlockSoundMaterial.Wood,
        };
        // Generates the timber shape keys: every species from BuiltInTimberCatalog.Species
        // combined with the same eight shape names that the brick, stone and sandstone families
        // list by hand above. The family passed to BuiltInShapeFamilyDescriptor.Key is "timber/"
        // plus the species, so three species would give 3 × 8 = 24 keys, all Wood. The key format
        // belongs to that descriptor, not to this loop. Because this uses Add, a generated key
        // that equals one already in the initializer throws, as does a species that appears twice.
        foreach (var species in BuiltInTimberCatalog.Species)
            foreach (var shape in new[] { "block", "slab", "slab_top", "stairs", "stairs_top", "fence", "wall", "pillar" })
                values.Add(BuiltInShapeFamilyDescriptor.Key("timber/" + species, shape), BuiltInBlockSoundMaterial.Wood);
        // Every key returned by IsekaiFurnitureContent.Voxels() becomes Wood, with no exception
        // per item. Any furniture piece that should sound different has to be left out of that
        // enumeration or handled in a separate step. Overwriting it afterward would not work here,
        // because a second Add for the same key throws.
        foreach (var key in IsekaiFurnitureContent.Voxels())
            values.Add(key, BuiltInBlockSoundMaterial.Wood);
        // Rug keys all become Soft, the same material used by the carpet, green blob and paper
        // wall entries further down. Because this runs before those explicit Soft entries, a rug
        // key that also appeared there would throw at the later Add, not here.
        foreach (var key in IsekaiRugContent.Voxels())
            values.Add(key, BuiltInBlockSoundMaterial.Soft);
        // The only generated step that picks a material per item. A farm voxel whose IsPlant is
        // true becomes Grass, and any other farm voxel becomes Soil. For example, a crop voxel
        // flagged as a plant sounds like foliage, while a voxel with IsPlant false sounds like
        // dirt. The decision rests entirely on that flag, not on the key text.
        foreach (var voxel in IsekaiFarmContent.Voxels)
            values.Add(voxel.Key, voxel.IsPlant ? BuiltInBlockSoundMaterial.Grass : BuiltInBlockSoundMaterial.Soil);
        // Every flora plant becomes Grass, whatever its key. This runs after the farm loop, so a
        // plant key that farm content had already produced would throw here instead of taking the
        // flora value.
        foreach (var plant in IsekaiFloraContent.Plants)
            values.Add(plant.Key, BuiltInBlockSoundMaterial.Grass);
        // These three are added after all generated keys, so any of them being produced earlier by
        // furniture, rug, farm or flora content would throw. The forge is Stone.
        values.Add(ContentKey.Parse("isekai:voxel/forge"), BuiltInBlockSoundMaterial.Stone);
        // The apothecary table is Wood, set apart from the furniture loop.
        values.Add(ContentKey.Parse("isekai:voxel/apothecary_table"), BuiltInBlockSoundMaterial.Wood);
        // The spirit refinery is Stone, like the forge two entries above.
        values.Add(ContentKey.Parse("isekai:voxel/spirit_refinery"), BuiltInBlockSoundMaterial.Stone);

        // Fence gates come in seven suffix families: forest, grassforest, savannah, snow, moss,
        // ancient and hqforest. The seven closed keys are listed first and all are Wood.
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_hqforest"), BuiltInBlockSoundMaterial.Wood);
        // The open counterparts of the seven gates above, also Wood. They are added explicitly, so
        // if any of them were also the OpenKey of a door in BuiltInDoorContentCatalog, the door
        // copy at the end of Create would throw on its Add.
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        // Lattice windows use the same seven suffixes as the fence gates. This gives seven closed
        // keys here and seven "_open" keys after them, fourteen entries in all, every one Wood.
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_hqforest"), BuiltInBlockSoundMaterial.Wood);
        // The open lattice window keys. Each one mirrors a closed key above and has the same Wood
        // material.
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        // Side-facing lattice windows repeat the same fourteen-key pattern: seven closed keys and
        // then seven open keys, all Wood. Together the fence gates, lattice windows and side
        // lattice windows add 3 × 14 = 42 Wood entries.
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/lattice_window_side_hqforest_open"), BuiltInBlockSoundMaterial.Wood);

        // The glass section is grouped by suffix rather than by piece. Each suffix gets six keys
        // in a fixed order: window, window open, side window, side window open, door and door
        // open. Seven suffixes × 6 keys give 42 Glass entries. The forest suffix comes first.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_forest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_forest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_forest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_forest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_forest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_forest_open"), BuiltInBlockSoundMaterial.Glass);
        // The grassforest suffix gets the same six glass keys: two for the window, two for the
        // side window and two for the door.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_grassforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_grassforest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_grassforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_grassforest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_grassforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_grassforest_open"), BuiltInBlockSoundMaterial.Glass);
        // The savannah suffix's six Glass keys, in the same order as the forest group.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_savannah"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_savannah_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_savannah"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_savannah_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_savannah"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_savannah_open"), BuiltInBlockSoundMaterial.Glass);
        // The snow suffix's six Glass keys. Snow here is only part of the key name; the block is
        // still Glass, not the Snow material used for the snow terrain voxels further down.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_snow"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_snow_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_snow"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_snow_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_snow"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_snow_open"), BuiltInBlockSoundMaterial.Glass);
        // The moss suffix's six Glass keys.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_moss"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_moss_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_moss"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_moss_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_moss"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_moss_open"), BuiltInBlockSoundMaterial.Glass);
        // The ancient suffix's six Glass keys.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_ancient"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_ancient_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_ancient"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_ancient_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_ancient"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_ancient_open"), BuiltInBlockSoundMaterial.Glass);
        // The hqforest suffix's six Glass keys, which complete the 42 entries of this section.
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_hqforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_hqforest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_hqforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_window_side_hqforest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_hqforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_hqforest_open"), BuiltInBlockSoundMaterial.Glass);
        // From here to the end of the window section, each suffix gets a block of 24 keys in a
        // fixed order. Those are two glass side-door keys (Glass), two side fence gate keys, four
        // sliding window keys, and sixteen awning and drop window keys (all Wood). So material
        // follows each key, not its neighbours: the glass side door is Glass while the gate beside
        // it is Wood. Seven blocks × 24 give 168 entries, and this first block is forest.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_forest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_forest_open"), BuiltInBlockSoundMaterial.Glass);
        // The side fence gate pair is Wood, like the front-facing gates listed earlier.
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_forest_open"), BuiltInBlockSoundMaterial.Wood);
        // Sliding windows come as four keys per suffix: front closed, front open, side closed and
        // side open. They are Wood even though "window" keys elsewhere can be Glass.
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_forest_open"), BuiltInBlockSoundMaterial.Wood);
        // The awning and drop windows cycle through north, east, south and west. Each direction
        // has awning closed, awning open, drop closed and drop open, so 4 directions × 4 keys give
        // 16 Wood entries per suffix. The forest ones run through the drop window west open entry.
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_forest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_forest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_forest_open"), BuiltInBlockSoundMaterial.Wood);
        // The grassforest block repeats the 24-key pattern, starting with its Glass side-door
        // pair.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_grassforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_grassforest_open"), BuiltInBlockSoundMaterial.Glass);
        // The grassforest side gate, sliding window, awning and drop entries that follow are all
        // Wood.
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_grassforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_grassforest_open"), BuiltInBlockSoundMaterial.Wood);
        // The savannah block of 24 keys, again opening with the two Glass side-door keys.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_savannah"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_savannah_open"), BuiltInBlockSoundMaterial.Glass);
        // Everything after the savannah glass pair, through the drop window west open, is Wood.
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_savannah"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_savannah_open"), BuiltInBlockSoundMaterial.Wood);
        // The snow block of 24 keys. Only the first two are Glass.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_snow"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_snow_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_snow_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_snow"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_snow_open"), BuiltInBlockSoundMaterial.Wood);
        // The moss block of 24 keys, the same Glass-then-Wood layout as the others.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_moss"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_moss_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_moss_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_moss"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_moss_open"), BuiltInBlockSoundMaterial.Wood);
        // The ancient block of 24 keys.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_ancient"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_ancient_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_ancient"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_ancient_open"), BuiltInBlockSoundMaterial.Wood);
        // The hqforest block, the last of the seven. It ends the 168-entry run that began with the
        // forest side door.
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_hqforest"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/glass_door_side_hqforest_open"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/fence_gate_side_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/sliding_window_side_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_north_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_north_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_east_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_east_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_south_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_south_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/awning_window_west_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_hqforest"), BuiltInBlockSoundMaterial.Wood);
        values.Add(ContentKey.Parse("isekai:voxel/drop_window_west_hqforest_open"), BuiltInBlockSoundMaterial.Wood);
        // Foliage and herb keys added after the window families are all Grass. Mossy earth is
        // included here, so it sounds like grass, not soil.
        values.Add(ContentKey.Parse("isekai:voxel/bamboo_leaf"), BuiltInBlockSoundMaterial.Grass);
        values.Add(ContentKey.Parse("isekai:voxel/maple_leaf"), BuiltInBlockSoundMaterial.Grass);
        values.Add(ContentKey.Parse("isekai:voxel/spirit_herb"), BuiltInBlockSoundMaterial.Grass);
        values.Add(ContentKey.Parse("isekai:voxel/mossy_earth"), BuiltInBlockSoundMaterial.Grass);

        // The only two keys with the Snow material are the earth snow dirt and snow top voxels.
        // Any other key containing "snow", such as the snow-suffixed windows, keeps its own
        // material.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowdirt"), BuiltInBlockSoundMaterial.Snow);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowtop"), BuiltInBlockSoundMaterial.Snow);

        // Built-in transparent and glass voxels are Glass. This matches the Glass used by the
        // isekai window and door keys above.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/buildings/voxelbuildingwindow"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/connectedtextureexample/voxelglass"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/transparent/hqtransparentcube"), BuiltInBlockSoundMaterial.Glass);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/broken_glass/broken_glass"), BuiltInBlockSoundMaterial.Glass);

        // The eight Metal entries, covering grids, joists and metallic or gold surfaces. No
        // generated step produces Metal, so these eight are the only Metal keys unless an
        // initializer entry or a copy step adds more.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/grid/voxelgrid"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/metallicjoist/voxelmetalicjoist"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/metalgrid/metallicgrid"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/framed_metallic/framed_metallic"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/gold/gold"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/gold_metallic/gold_metallic"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/rusty_metal/rusty_metal"), BuiltInBlockSoundMaterial.Metal);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/stained_metal/stained_metal"), BuiltInBlockSoundMaterial.Metal);

        // Soft entries also come from the rug loop earlier; these are the explicitly listed carpet
        // and blob keys.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/decorations/carpet/carpet"), BuiltInBlockSoundMaterial.Soft);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/greenblob/voxelgreenblob"), BuiltInBlockSoundMaterial.Soft);
        // The paper wall is Soft, not Wood, unlike the nearby timber-based isekai keys.
        values.Add(ContentKey.Parse("isekai:voxel/paper_wall"), BuiltInBlockSoundMaterial.Soft);

        // Liquid and liquid-like keys share the Water material. This includes the two lava keys in
        // this group, so lava lookups return Water. The two underwater shrubs in the same group
        // are Grass, because each key carries its own value.
        values.Add(ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/water/voxelwater"), BuiltInBlockSoundMaterial.Water);
        values.Add(ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/water/voxelwatersea"), BuiltInBlockSoundMaterial.Water);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/underwater/underwatershrub1"), BuiltInBlockSoundMaterial.Grass);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/underwater/underwatershrub2"), BuiltInBlockSoundMaterial.Grass);
        // Earth lava is stored as Water, the same as the water voxels around it.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/lava/voxellava"), BuiltInBlockSoundMaterial.Water);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/floatingislands/voxels/waterfall"), BuiltInBlockSoundMaterial.Water);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwater"), BuiltInBlockSoundMaterial.Water);
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwatersea"), BuiltInBlockSoundMaterial.Water);
        // The hqforest lava voxel is also stored as Water.
        values.Add(ContentKey.Parse("built_in:voxel/vp/worlds/hqforest/voxels/pbr/lava/lava_04"), BuiltInBlockSoundMaterial.Water);

        // The cloud voxel is stored as Silent, not left out. TryGet therefore returns true with
        // Silent for it, while a key missing from the table returns false.
        values.Add(ContentKey.Parse("built_in:voxel/vp/voxelplay/defaults/clouds/voxelcloud"), BuiltInBlockSoundMaterial.Silent);

        // Each hidden shape state takes the material already stored for its SourceVoxelKey. This
        // is why the loop has to run after all the explicit and generated entries. If a source key
        // is missing, the indexer throws KeyNotFoundException; if a state key was already added,
        // Add throws. A hidden state whose source is a door open key would fail here, because door
        // open keys are only added by the next loop.
        foreach (var state in BuiltInShapeContentCatalog.HiddenStates())
            values.Add(state.Key, values[state.SourceVoxelKey]);
        // Each door's open key copies whatever material its closed key already has. For example, a
        // closed key stored as Wood makes the open key Wood too, so the two states cannot drift
        // apart. The closed key must already be present, whether from the initializer, an explicit
        // Add or a hidden state. The open key must not be present yet, or Add throws.
        foreach (var door in BuiltInDoorContentCatalog.Doors)
            values.Add(door.OpenKey, values[door.ClosedKey]);
        // The dictionary returned here becomes the single table behind Materials. No other
        // reference to it is kept, so no caller can change it afterward.
        return values;
    }
}
