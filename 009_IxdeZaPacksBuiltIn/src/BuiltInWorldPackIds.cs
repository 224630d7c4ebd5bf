/*
 * Declares the built-in content keys as static readonly ContentKey fields, each parsed once from a
 * string literal when the class's static fields are first initialized. Every key has one of four
 * prefixes before the colon: ixdeza, built_in, survival or isekai. Most paths after the colon
 * start with a kind segment such as biome, voxel, item, spell or formula_piece. Related keys, such
 * as a voxel and its item or a spell and its effect, are tied only by shared wording in the
 * strings, and no field refers to another. The class has no methods and no mutable state.
 */
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>
/// Static readonly initializers run in textual order when the type is first initialized, and each
/// field is assigned once and cannot be reassigned. No initializer reads another field, so
/// reordering lines changes nothing. A new initializer that read a field declared below it would
/// see that field's default value, not its key. If any one Parse call throws, the type initializer
/// fails, and every later access to any field of this class throws TypeInitializationException, so
/// one bad literal breaks the whole set.
/// </summary>
public static class BuiltInWorldPackIds
{
    /// <summary>
    /// The first four fields, Foundation, Basic, Survival and Isekai, are each a single word after
    /// the colon with no slash. That sets them apart from the world, biome and content keys below,
    /// which carry a kind path.
    /// </summary>
    public static readonly ContentKey Foundation = ContentKey.Parse("ixdeza:foundation");
    /// <summary>
    /// The field is named Basic, but the key path is base. It sits under built_in, while Foundation
    /// is under ixdeza.
    /// </summary>
    public static readonly ContentKey Basic = ContentKey.Parse("built_in:base");
    /// <summary>
    /// The Survival pack id is under ixdeza. The stat keys it groups with use other prefixes:
    /// Stamina and Sprint under survival, Mana under isekai, and Health, Hunger and Thirst under
    /// built_in. Anything that filters by namespace must use the prefix in the string, not where a
    /// field sits in this list.
    /// </summary>
    public static readonly ContentKey Survival = ContentKey.Parse("ixdeza:survival");
    /// <summary>
    /// The Isekai key is isekai:main, so it shares its prefix with most content keys in this class.
    /// A grouping by prefix alone cannot tell this key apart from the isekai voxels, items and
    /// spells.
    /// </summary>
    public static readonly ContentKey Isekai = ContentKey.Parse("isekai:main");
    /// <summary>
    /// World generation keys start their path with world/. Two are under built_in, world/basic and
    /// the floating-islands one on the next line, and the isekai generator is isekai:world/default
    /// further down.
    /// </summary>
    public static readonly ContentKey BasicWorldGeneration = ContentKey.Parse("built_in:world/basic");
    /// <summary>
    /// This path repeats floatingislands as a folder and as the last segment, with no underscore.
    /// The dimension key below spells it floating_islands, so one key cannot be turned into the
    /// other by swapping the first segment.
    /// </summary>
    public static readonly ContentKey FloatingIslandsWorldGeneration = ContentKey.Parse("built_in:world/vp/worlds/floatingislands/floatingislands");
    /// <summary>
    /// Dimension keys follow built_in:dimension/&lt;name&gt;, and there are two: ground and
    /// floating_islands. No field here ties a dimension to its world generation key or its biomes.
    /// </summary>
    public static readonly ContentKey GroundDimension = ContentKey.Parse("built_in:dimension/ground");
    public static readonly ContentKey FloatingIslandsDimension = ContentKey.Parse("built_in:dimension/floating_islands");
    /// <summary>
    /// The two portal keys name opposite directions, ground_to_sky and sky_to_ground, and they are
    /// separate keys. Neither path contains the dimension names ground or floating_islands as a
    /// segment, so a portal cannot be derived from a dimension key by string edits.
    /// </summary>
    public static readonly ContentKey GroundToSkyPortal = ContentKey.Parse("built_in:portal/ground_to_sky");
    public static readonly ContentKey SkyToGroundPortal = ContentKey.Parse("built_in:portal/sky_to_ground");
    /// <summary>
    /// The basic grassland biome sits under biome/vp/worlds/earth/biomes. The field name says Basic
    /// while the path says earth.
    /// </summary>
    public static readonly ContentKey BasicGrasslandBiome = ContentKey.Parse("built_in:biome/vp/worlds/earth/biomes/grassland");
    /// <summary>
    /// The first five floating-island biome keys (bare, forest, rainforest, shrubland, tundra) use
    /// the long path biome/vp/worlds/floatingislands/biomes/&lt;name&gt;. The next five use the
    /// short path biome/floating_islands/&lt;name&gt;. Code that finds floating-island biomes by a
    /// path prefix has to test both forms: the forest key starts with biome/vp/, while the desert
    /// key starts with biome/floating_islands/.
    /// </summary>
    public static readonly ContentKey FloatingIslandsBareBiome = ContentKey.Parse("built_in:biome/vp/worlds/floatingislands/biomes/bare");
    public static readonly ContentKey FloatingIslandsForestBiome = ContentKey.Parse("built_in:biome/vp/worlds/floatingislands/biomes/forest");
    public static readonly ContentKey FloatingIslandsRainforestBiome = ContentKey.Parse("built_in:biome/vp/worlds/floatingislands/biomes/rainforest");
    public static readonly ContentKey FloatingIslandsShrublandBiome = ContentKey.Parse("built_in:biome/vp/worlds/floatingislands/biomes/shrubland");
    public static readonly ContentKey FloatingIslandsTundraBiome = ContentKey.Parse("built_in:biome/vp/worlds/floatingislands/biomes/tundra");
    /// <summary>
    /// The short form starts here with grassland, then savannah, desert, taiga and snow. Grassland
    /// is a biome name twice, here and under vp/worlds/earth above, and the two full strings
    /// differ.
    /// </summary>
    public static readonly ContentKey FloatingIslandsGrasslandBiome = ContentKey.Parse("built_in:biome/floating_islands/grassland");
    public static readonly ContentKey FloatingIslandsSavannahBiome = ContentKey.Parse("built_in:biome/floating_islands/savannah");
    public static readonly ContentKey FloatingIslandsDesertBiome = ContentKey.Parse("built_in:biome/floating_islands/desert");
    public static readonly ContentKey FloatingIslandsTaigaBiome = ContentKey.Parse("built_in:biome/floating_islands/taiga");
    public static readonly ContentKey FloatingIslandsSnowBiome = ContentKey.Parse("built_in:biome/floating_islands/snow");
    /// <summary>
    /// The isekai world generator lives under isekai rather than built_in, and its path ends in
    /// default rather than a world name.
    /// </summary>
    public static readonly ContentKey IsekaiWorldGeneration = ContentKey.Parse("isekai:world/default");
    /// <summary>
    /// Seven isekai biome keys follow isekai:biome/&lt;name&gt;, a flat path with no vp or worlds
    /// folder. They share only the biome/ segment with the built_in biomes.
    /// </summary>
    public static readonly ContentKey IsekaiBambooGroveBiome = ContentKey.Parse("isekai:biome/bamboo_grove");
    public static readonly ContentKey IsekaiSwampBiome = ContentKey.Parse("isekai:biome/swamp");
    /// <summary>
    /// spirit_ore_caves is a biome name. The spirit_ore voxel, item and gathering node keys further
    /// down are separate keys that share part of this text, so a text search for spirit_ore matches
    /// all of them.
    /// </summary>
    public static readonly ContentKey IsekaiSpiritOreCavesBiome = ContentKey.Parse("isekai:biome/spirit_ore_caves");
    public static readonly ContentKey IsekaiOceanBiome = ContentKey.Parse("isekai:biome/ocean");
    /// <summary>
    /// ocean and deep_ocean are two keys. A test for a path that ends with ocean matches both.
    /// </summary>
    public static readonly ContentKey IsekaiDeepOceanBiome = ContentKey.Parse("isekai:biome/deep_ocean");
    /// <summary>
    /// moss_caves and crystal_caves, together with spirit_ore_caves, end in caves. The word moss is
    /// also a window style in voxel keys such as isekai:voxel/glass_window_moss, which is a
    /// different key of a different kind.
    /// </summary>
    public static readonly ContentKey IsekaiMossCavesBiome = ContentKey.Parse("isekai:biome/moss_caves");
    public static readonly ContentKey IsekaiCrystalCavesBiome = ContentKey.Parse("isekai:biome/crystal_caves");
    /// <summary>
    /// Apart from the pack ids and localization keys, the sample voxel and its item are the only
    /// keys under ixdeza. Their paths have no kind segment, unlike the isekai:voxel/... keys.
    /// </summary>
    public static readonly ContentKey SampleVoxel = ContentKey.Parse("ixdeza:sample_voxel");
    /// <summary>
    /// The field is SampleItem, but the path is sample_voxel_item. The item key extends the voxel
    /// key's text rather than sitting under an item/ segment.
    /// </summary>
    public static readonly ContentKey SampleItem = ContentKey.Parse("ixdeza:sample_voxel_item");
    /// <summary>
    /// None of the six stat keys that start here has a kind segment: stamina, sprint, mana, health,
    /// hunger and thirst are each a single word after the colon, unlike the isekai:attribute/...
    /// keys that follow.
    /// </summary>
    public static readonly ContentKey Stamina = ContentKey.Parse("survival:stamina");
    public static readonly ContentKey Sprint = ContentKey.Parse("survival:sprint");
    public static readonly ContentKey Mana = ContentKey.Parse("isekai:mana");
    public static readonly ContentKey Health = ContentKey.Parse("built_in:health");
    public static readonly ContentKey Hunger = ContentKey.Parse("built_in:hunger");
    public static readonly ContentKey Thirst = ContentKey.Parse("built_in:thirst");
    /// <summary>
    /// Three attribute keys use isekai:attribute/&lt;name&gt;: vitality, technique and focus.
    /// isekai:technique/arcane_ward below belongs to a different kind, and its path shares only the
    /// word technique with this one.
    /// </summary>
    public static readonly ContentKey VitalityAttribute = ContentKey.Parse("isekai:attribute/vitality");
    public static readonly ContentKey TechniqueAttribute = ContentKey.Parse("isekai:attribute/technique");
    public static readonly ContentKey FocusAttribute = ContentKey.Parse("isekai:attribute/focus");
    /// <summary>
    /// These four keys are flat, one name after isekai: with no kind segment:
    /// form_forest_sprite_bond, meditate, weaken_monster and defeat_monster. A filter that picks
    /// keys by their first path segment sees none of them.
    /// </summary>
    public static readonly ContentKey FormForestSpriteBond = ContentKey.Parse("isekai:form_forest_sprite_bond");
    /// <summary>
    /// isekai:meditate and isekai:skill/meditation (MeditationAbility below) are two different
    /// keys. Code that holds one will not reach content stored under the other.
    /// </summary>
    public static readonly ContentKey Meditate = ContentKey.Parse("isekai:meditate");
    public static readonly ContentKey WeakenMonster = ContentKey.Parse("isekai:weaken_monster");
    /// <summary>
    /// isekai:defeat_monster differs from isekai:quest_outcome/defeat_monster further down only by
    /// the quest_outcome/ segment. Both exist, so the field chosen decides which content is
    /// reached.
    /// </summary>
    public static readonly ContentKey DefeatMonster = ContentKey.Parse("isekai:defeat_monster");
    /// <summary>
    /// Six abilities sit under spell/: arcane_ward, ember_bolt, frost_bind, stone_skin,
    /// healing_light and wind_step. The field names end in Ability while the paths say spell.
    /// </summary>
    public static readonly ContentKey ArcaneWardAbility = ContentKey.Parse("isekai:spell/arcane_ward");
    public static readonly ContentKey EmberBoltAbility = ContentKey.Parse("isekai:spell/ember_bolt");
    public static readonly ContentKey FrostBindAbility = ContentKey.Parse("isekai:spell/frost_bind");
    public static readonly ContentKey StoneSkinAbility = ContentKey.Parse("isekai:spell/stone_skin");
    public static readonly ContentKey HealingLightAbility = ContentKey.Parse("isekai:spell/healing_light");
    public static readonly ContentKey WindStepAbility = ContentKey.Parse("isekai:spell/wind_step");
    /// <summary>
    /// Meditation is the one ability under skill/ instead of spell/. A listing of abilities by the
    /// spell/ segment would leave it out.
    /// </summary>
    public static readonly ContentKey MeditationAbility = ContentKey.Parse("isekai:skill/meditation");
    /// <summary>
    /// Effect keys use isekai:effect/&lt;name&gt;. There are eight of them for the seven abilities,
    /// matched by name only: ember_bolt lines up with two, ember_projectile and ember_damage, and
    /// meditation with meditation_restore_mana. Three effect names start with apply_ (arcane_ward,
    /// frost_bind, stone_skin), the same three names that have status keys below.
    /// </summary>
    public static readonly ContentKey ApplyArcaneWardEffect = ContentKey.Parse("isekai:effect/apply_arcane_ward");
    public static readonly ContentKey EmberProjectileEffect = ContentKey.Parse("isekai:effect/ember_projectile");
    public static readonly ContentKey EmberDamageEffect = ContentKey.Parse("isekai:effect/ember_damage");
    public static readonly ContentKey ApplyFrostBindEffect = ContentKey.Parse("isekai:effect/apply_frost_bind");
    public static readonly ContentKey ApplyStoneSkinEffect = ContentKey.Parse("isekai:effect/apply_stone_skin");
    /// <summary>
    /// healing_light and wind_step use one name for both ability and effect, so
    /// isekai:spell/healing_light and isekai:effect/healing_light differ only in the kind segment.
    /// </summary>
    public static readonly ContentKey HealingLightEffect = ContentKey.Parse("isekai:effect/healing_light");
    public static readonly ContentKey WindStepEffect = ContentKey.Parse("isekai:effect/wind_step");
    public static readonly ContentKey MeditationRestoreManaEffect = ContentKey.Parse("isekai:effect/meditation_restore_mana");
    /// <summary>
    /// Status keys use isekai:status/&lt;name&gt;. They exist only for arcane_ward, frost_bind and
    /// stone_skin, each matching the name after apply_ in an effect key above.
    /// </summary>
    public static readonly ContentKey ArcaneWardStatus = ContentKey.Parse("isekai:status/arcane_ward");
    public static readonly ContentKey FrostBindStatus = ContentKey.Parse("isekai:status/frost_bind");
    public static readonly ContentKey StoneSkinStatus = ContentKey.Parse("isekai:status/stone_skin");
    /// <summary>
    /// Creature keys use isekai:creature/&lt;name&gt;. There are seven in this class: two here and
    /// five further down (meadow_slime, goblin_scout, lost_cat, ruin_golem, shadow_chimera).
    /// </summary>
    public static readonly ContentKey ForestSpriteCreature = ContentKey.Parse("isekai:creature/forest_sprite");
    public static readonly ContentKey RoadMimicCreature = ContentKey.Parse("isekai:creature/road_mimic");
    /// <summary>
    /// This is the only quest key. The two outcome keys after it, defeat_monster and pacify_monster
    /// under quest_outcome/, do not carry the quest name, so nothing in the strings ties them to
    /// guild_first_commission.
    /// </summary>
    public static readonly ContentKey GuildFirstCommissionQuest = ContentKey.Parse("isekai:quest/guild_first_commission");
    public static readonly ContentKey DefeatMonsterOutcome = ContentKey.Parse("isekai:quest_outcome/defeat_monster");
    public static readonly ContentKey PacifyMonsterOutcome = ContentKey.Parse("isekai:quest_outcome/pacify_monster");
    /// <summary>
    /// The name arcane_ward appears in five keys of five kinds: spell/arcane_ward,
    /// effect/apply_arcane_ward, status/arcane_ward, this technique/arcane_ward and
    /// formula_piece/effect/apply_arcane_ward. Only the kind path tells spell, status and technique
    /// apart, because their last segments are identical. This is the only technique key.
    /// </summary>
    public static readonly ContentKey ArcaneWardTechnique = ContentKey.Parse("isekai:technique/arcane_ward");
    /// <summary>
    /// The faction key moonfall_adventurers_guild shares the word moonfall with the settlement,
    /// trading post and title keys further down. Each of those is a distinct key.
    /// </summary>
    public static readonly ContentKey MoonfallAdventurersGuildFaction = ContentKey.Parse("isekai:faction/moonfall_adventurers_guild");
    /// <summary>
    /// Voxel keys use isekai:voxel/&lt;name&gt; and item keys use isekai:item/&lt;name&gt;. Where
    /// both exist for a name, they share the last segment, as mossy_earth here and
    /// isekai:item/mossy_earth further down. That pairing is by name only, and no field links the
    /// two.
    /// </summary>
    public static readonly ContentKey MossyEarthVoxel = ContentKey.Parse("isekai:voxel/mossy_earth");
    public static readonly ContentKey BambooCulmVoxel = ContentKey.Parse("isekai:voxel/bamboo_culm");
    /// <summary>
    /// bamboo_culm_tip, bamboo_shoot and bamboo_root_turf have voxel keys but no item key of the
    /// same name in this class. bamboo_culm, by contrast, has a voxel, an item and a gathering node
    /// key.
    /// </summary>
    public static readonly ContentKey BambooCulmTipVoxel = ContentKey.Parse("isekai:voxel/bamboo_culm_tip");
    public static readonly ContentKey BambooShootVoxel = ContentKey.Parse("isekai:voxel/bamboo_shoot");
    public static readonly ContentKey BambooRootTurfVoxel = ContentKey.Parse("isekai:voxel/bamboo_root_turf");
    /// <summary>
    /// paper_lantern, royal_banner and brazier likewise have only voxel keys in this class.
    /// </summary>
    public static readonly ContentKey PaperLanternVoxel = ContentKey.Parse("isekai:voxel/paper_lantern");
    public static readonly ContentKey RoyalBannerVoxel = ContentKey.Parse("isekai:voxel/royal_banner");
    public static readonly ContentKey BrazierVoxel = ContentKey.Parse("isekai:voxel/brazier");
    /// <summary>
    /// The four station keys come in voxel and item pairs on adjacent lines with the same last
    /// segment: carpenter_bench, forge, apothecary_table and spirit_refinery.
    /// </summary>
    public static readonly ContentKey CarpenterBenchVoxel = ContentKey.Parse("isekai:voxel/carpenter_bench");
    public static readonly ContentKey CarpenterBenchItem = ContentKey.Parse("isekai:item/carpenter_bench");
    public static readonly ContentKey ForgeVoxel = ContentKey.Parse("isekai:voxel/forge");
    public static readonly ContentKey ForgeItem = ContentKey.Parse("isekai:item/forge");
    public static readonly ContentKey ApothecaryTableVoxel = ContentKey.Parse("isekai:voxel/apothecary_table");
    public static readonly ContentKey ApothecaryTableItem = ContentKey.Parse("isekai:item/apothecary_table");
    public static readonly ContentKey SpiritRefineryVoxel = ContentKey.Parse("isekai:voxel/spirit_refinery");
    public static readonly ContentKey SpiritRefineryItem = ContentKey.Parse("isekai:item/spirit_refinery");
    /// <summary>
    /// Door, window and gate items come first, then their voxels. Items use seven styles in a fixed
    /// order: forest, grassforest, savannah, snow, moss, ancient, hqforest. Lattice windows have 14
    /// items, a front and a side one per style, such as lattice_window_snow and
    /// lattice_window_side_snow.
    /// </summary>
    public static readonly ContentKey LatticeWindowForestItem = ContentKey.Parse("isekai:item/lattice_window_forest");
    public static readonly ContentKey LatticeWindowSideForestItem = ContentKey.Parse("isekai:item/lattice_window_side_forest");
    public static readonly ContentKey LatticeWindowGrassforestItem = ContentKey.Parse("isekai:item/lattice_window_grassforest");
    public static readonly ContentKey LatticeWindowSideGrassforestItem = ContentKey.Parse("isekai:item/lattice_window_side_grassforest");
    public static readonly ContentKey LatticeWindowSavannahItem = ContentKey.Parse("isekai:item/lattice_window_savannah");
    public static readonly ContentKey LatticeWindowSideSavannahItem = ContentKey.Parse("isekai:item/lattice_window_side_savannah");
    public static readonly ContentKey LatticeWindowSnowItem = ContentKey.Parse("isekai:item/lattice_window_snow");
    public static readonly ContentKey LatticeWindowSideSnowItem = ContentKey.Parse("isekai:item/lattice_window_side_snow");
    public static readonly ContentKey LatticeWindowMossItem = ContentKey.Parse("isekai:item/lattice_window_moss");
    public static readonly ContentKey LatticeWindowSideMossItem = ContentKey.Parse("isekai:item/lattice_window_side_moss");
    public static readonly ContentKey LatticeWindowAncientItem = ContentKey.Parse("isekai:item/lattice_window_ancient");
    public static readonly ContentKey LatticeWindowSideAncientItem = ContentKey.Parse("isekai:item/lattice_window_side_ancient");
    public static readonly ContentKey LatticeWindowHqforestItem = ContentKey.Parse("isekai:item/lattice_window_hqforest");
    public static readonly ContentKey LatticeWindowSideHqforestItem = ContentKey.Parse("isekai:item/lattice_window_side_hqforest");
    /// <summary>
    /// Glass has three items per style (window, window side and door), 21 in all. There is no glass
    /// door side item, although glass door side voxels exist below.
    /// </summary>
    public static readonly ContentKey GlassWindowForestItem = ContentKey.Parse("isekai:item/glass_window_forest");
    public static readonly ContentKey GlassWindowSideForestItem = ContentKey.Parse("isekai:item/glass_window_side_forest");
    public static readonly ContentKey GlassDoorForestItem = ContentKey.Parse("isekai:item/glass_door_forest");
    public static readonly ContentKey GlassWindowGrassforestItem = ContentKey.Parse("isekai:item/glass_window_grassforest");
    public static readonly ContentKey GlassWindowSideGrassforestItem = ContentKey.Parse("isekai:item/glass_window_side_grassforest");
    public static readonly ContentKey GlassDoorGrassforestItem = ContentKey.Parse("isekai:item/glass_door_grassforest");
    public static readonly ContentKey GlassWindowSavannahItem = ContentKey.Parse("isekai:item/glass_window_savannah");
    public static readonly ContentKey GlassWindowSideSavannahItem = ContentKey.Parse("isekai:item/glass_window_side_savannah");
    public static readonly ContentKey GlassDoorSavannahItem = ContentKey.Parse("isekai:item/glass_door_savannah");
    public static readonly ContentKey GlassWindowSnowItem = ContentKey.Parse("isekai:item/glass_window_snow");
    public static readonly ContentKey GlassWindowSideSnowItem = ContentKey.Parse("isekai:item/glass_window_side_snow");
    public static readonly ContentKey GlassDoorSnowItem = ContentKey.Parse("isekai:item/glass_door_snow");
    public static readonly ContentKey GlassWindowMossItem = ContentKey.Parse("isekai:item/glass_window_moss");
    public static readonly ContentKey GlassWindowSideMossItem = ContentKey.Parse("isekai:item/glass_window_side_moss");
    public static readonly ContentKey GlassDoorMossItem = ContentKey.Parse("isekai:item/glass_door_moss");
    public static readonly ContentKey GlassWindowAncientItem = ContentKey.Parse("isekai:item/glass_window_ancient");
    public static readonly ContentKey GlassWindowSideAncientItem = ContentKey.Parse("isekai:item/glass_window_side_ancient");
    public static readonly ContentKey GlassDoorAncientItem = ContentKey.Parse("isekai:item/glass_door_ancient");
    public static readonly ContentKey GlassWindowHqforestItem = ContentKey.Parse("isekai:item/glass_window_hqforest");
    public static readonly ContentKey GlassWindowSideHqforestItem = ContentKey.Parse("isekai:item/glass_window_side_hqforest");
    public static readonly ContentKey GlassDoorHqforestItem = ContentKey.Parse("isekai:item/glass_door_hqforest");
    /// <summary>
    /// Sliding, awning and drop windows have one item each per style, 21 in all, with no compass
    /// direction and no side form. The voxel keys split awning and drop windows into north, east,
    /// south and west, and sliding windows into front and side. For example, the single
    /// awning_window_forest item stands beside eight awning forest voxel keys: four directions,
    /// each closed and open.
    /// </summary>
    public static readonly ContentKey SlidingWindowForestItem = ContentKey.Parse("isekai:item/sliding_window_forest");
    public static readonly ContentKey AwningWindowForestItem = ContentKey.Parse("isekai:item/awning_window_forest");
    public static readonly ContentKey DropWindowForestItem = ContentKey.Parse("isekai:item/drop_window_forest");
    public static readonly ContentKey SlidingWindowGrassforestItem = ContentKey.Parse("isekai:item/sliding_window_grassforest");
    public static readonly ContentKey AwningWindowGrassforestItem = ContentKey.Parse("isekai:item/awning_window_grassforest");
    public static readonly ContentKey DropWindowGrassforestItem = ContentKey.Parse("isekai:item/drop_window_grassforest");
    public static readonly ContentKey SlidingWindowSavannahItem = ContentKey.Parse("isekai:item/sliding_window_savannah");
    public static readonly ContentKey AwningWindowSavannahItem = ContentKey.Parse("isekai:item/awning_window_savannah");
    public static readonly ContentKey DropWindowSavannahItem = ContentKey.Parse("isekai:item/drop_window_savannah");
    public static readonly ContentKey SlidingWindowSnowItem = ContentKey.Parse("isekai:item/sliding_window_snow");
    public static readonly ContentKey AwningWindowSnowItem = ContentKey.Parse("isekai:item/awning_window_snow");
    public static readonly ContentKey DropWindowSnowItem = ContentKey.Parse("isekai:item/drop_window_snow");
    public static readonly ContentKey SlidingWindowMossItem = ContentKey.Parse("isekai:item/sliding_window_moss");
    public static readonly ContentKey AwningWindowMossItem = ContentKey.Parse("isekai:item/awning_window_moss");
    public static readonly ContentKey DropWindowMossItem = ContentKey.Parse("isekai:item/drop_window_moss");
    public static readonly ContentKey SlidingWindowAncientItem = ContentKey.Parse("isekai:item/sliding_window_ancient");
    public static readonly ContentKey AwningWindowAncientItem = ContentKey.Parse("isekai:item/awning_window_ancient");
    public static readonly ContentKey DropWindowAncientItem = ContentKey.Parse("isekai:item/drop_window_ancient");
    public static readonly ContentKey SlidingWindowHqforestItem = ContentKey.Parse("isekai:item/sliding_window_hqforest");
    public static readonly ContentKey AwningWindowHqforestItem = ContentKey.Parse("isekai:item/awning_window_hqforest");
    public static readonly ContentKey DropWindowHqforestItem = ContentKey.Parse("isekai:item/drop_window_hqforest");
    /// <summary>
    /// Fence gates have one item per style, seven in all, and four voxels per style: closed, open,
    /// side and side open.
    /// </summary>
    public static readonly ContentKey FenceGateForestItem = ContentKey.Parse("isekai:item/fence_gate_forest");
    public static readonly ContentKey FenceGateGrassforestItem = ContentKey.Parse("isekai:item/fence_gate_grassforest");
    public static readonly ContentKey FenceGateSavannahItem = ContentKey.Parse("isekai:item/fence_gate_savannah");
    public static readonly ContentKey FenceGateSnowItem = ContentKey.Parse("isekai:item/fence_gate_snow");
    public static readonly ContentKey FenceGateMossItem = ContentKey.Parse("isekai:item/fence_gate_moss");
    public static readonly ContentKey FenceGateAncientItem = ContentKey.Parse("isekai:item/fence_gate_ancient");
    public static readonly ContentKey FenceGateHqforestItem = ContentKey.Parse("isekai:item/fence_gate_hqforest");
    /// <summary>
    /// Closed fence gate voxels carry the style as the last segment, and the open voxels below add
    /// _open after it. _open is always the final suffix in these door, window and gate keys, so
    /// removing it from fence_gate_moss_open gives the closed key fence_gate_moss.
    /// </summary>
    public static readonly ContentKey FenceGateForestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_forest");
    public static readonly ContentKey FenceGateGrassforestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_grassforest");
    public static readonly ContentKey FenceGateSavannahVoxel = ContentKey.Parse("isekai:voxel/fence_gate_savannah");
    public static readonly ContentKey FenceGateSnowVoxel = ContentKey.Parse("isekai:voxel/fence_gate_snow");
    public static readonly ContentKey FenceGateMossVoxel = ContentKey.Parse("isekai:voxel/fence_gate_moss");
    public static readonly ContentKey FenceGateAncientVoxel = ContentKey.Parse("isekai:voxel/fence_gate_ancient");
    public static readonly ContentKey FenceGateHqforestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_hqforest");
    /// <summary>
    /// These are the seven open fence gate voxels, in the same style order as the closed ones
    /// above.
    /// </summary>
    public static readonly ContentKey FenceGateForestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_forest_open");
    public static readonly ContentKey FenceGateGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_grassforest_open");
    public static readonly ContentKey FenceGateSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_savannah_open");
    public static readonly ContentKey FenceGateSnowOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_snow_open");
    public static readonly ContentKey FenceGateMossOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_moss_open");
    public static readonly ContentKey FenceGateAncientOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_ancient_open");
    public static readonly ContentKey FenceGateHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_hqforest_open");
    /// <summary>
    /// There are 28 lattice window voxels: for each of the seven styles, a front closed, front
    /// open, side closed and side open key. They are written as four runs of seven, one per form,
    /// rather than grouped by style.
    /// </summary>
    public static readonly ContentKey LatticeWindowForestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_forest");
    public static readonly ContentKey LatticeWindowGrassforestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_grassforest");
    public static readonly ContentKey LatticeWindowSavannahVoxel = ContentKey.Parse("isekai:voxel/lattice_window_savannah");
    public static readonly ContentKey LatticeWindowSnowVoxel = ContentKey.Parse("isekai:voxel/lattice_window_snow");
    public static readonly ContentKey LatticeWindowMossVoxel = ContentKey.Parse("isekai:voxel/lattice_window_moss");
    public static readonly ContentKey LatticeWindowAncientVoxel = ContentKey.Parse("isekai:voxel/lattice_window_ancient");
    public static readonly ContentKey LatticeWindowHqforestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_hqforest");
    /// <summary>
    /// Front open lattice voxels put the style before _open, as in lattice_window_forest_open
    /// rather than lattice_window_open_forest.
    /// </summary>
    public static readonly ContentKey LatticeWindowForestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_forest_open");
    public static readonly ContentKey LatticeWindowGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_grassforest_open");
    public static readonly ContentKey LatticeWindowSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_savannah_open");
    public static readonly ContentKey LatticeWindowSnowOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_snow_open");
    public static readonly ContentKey LatticeWindowMossOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_moss_open");
    public static readonly ContentKey LatticeWindowAncientOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_ancient_open");
    public static readonly ContentKey LatticeWindowHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_hqforest_open");
    /// <summary>
    /// Side lattice voxels put side right after the kind name, as
    /// lattice_window_side_&lt;style&gt;, and the open forms follow with _open appended.
    /// </summary>
    public static readonly ContentKey LatticeWindowSideForestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_forest");
    public static readonly ContentKey LatticeWindowSideGrassforestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_grassforest");
    public static readonly ContentKey LatticeWindowSideSavannahVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_savannah");
    public static readonly ContentKey LatticeWindowSideSnowVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_snow");
    public static readonly ContentKey LatticeWindowSideMossVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_moss");
    public static readonly ContentKey LatticeWindowSideAncientVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_ancient");
    public static readonly ContentKey LatticeWindowSideHqforestVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_hqforest");
    public static readonly ContentKey LatticeWindowSideForestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_forest_open");
    public static readonly ContentKey LatticeWindowSideGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_grassforest_open");
    public static readonly ContentKey LatticeWindowSideSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_savannah_open");
    public static readonly ContentKey LatticeWindowSideSnowOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_snow_open");
    public static readonly ContentKey LatticeWindowSideMossOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_moss_open");
    public static readonly ContentKey LatticeWindowSideAncientOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_ancient_open");
    public static readonly ContentKey LatticeWindowSideHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/lattice_window_side_hqforest_open");
    /// <summary>
    /// Glass voxels are grouped by style instead: six keys per style (window, window open, window
    /// side, side open, door, door open), 42 in all across the seven styles.
    /// </summary>
    public static readonly ContentKey GlassWindowForestVoxel = ContentKey.Parse("isekai:voxel/glass_window_forest");
    public static readonly ContentKey GlassWindowForestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_forest_open");
    public static readonly ContentKey GlassWindowSideForestVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_forest");
    public static readonly ContentKey GlassWindowSideForestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_forest_open");
    /// <summary>
    /// This is the glass door pair for forest. Its side forms, glass_door_side_forest and its open
    /// key, sit in the per-style run that starts after the glass voxels.
    /// </summary>
    public static readonly ContentKey GlassDoorForestVoxel = ContentKey.Parse("isekai:voxel/glass_door_forest");
    public static readonly ContentKey GlassDoorForestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_forest_open");
    public static readonly ContentKey GlassWindowGrassforestVoxel = ContentKey.Parse("isekai:voxel/glass_window_grassforest");
    public static readonly ContentKey GlassWindowGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_grassforest_open");
    public static readonly ContentKey GlassWindowSideGrassforestVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_grassforest");
    public static readonly ContentKey GlassWindowSideGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_grassforest_open");
    public static readonly ContentKey GlassDoorGrassforestVoxel = ContentKey.Parse("isekai:voxel/glass_door_grassforest");
    public static readonly ContentKey GlassDoorGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_grassforest_open");
    public static readonly ContentKey GlassWindowSavannahVoxel = ContentKey.Parse("isekai:voxel/glass_window_savannah");
    public static readonly ContentKey GlassWindowSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_savannah_open");
    public static readonly ContentKey GlassWindowSideSavannahVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_savannah");
    public static readonly ContentKey GlassWindowSideSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_savannah_open");
    public static readonly ContentKey GlassDoorSavannahVoxel = ContentKey.Parse("isekai:voxel/glass_door_savannah");
    public static readonly ContentKey GlassDoorSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_savannah_open");
    public static readonly ContentKey GlassWindowSnowVoxel = ContentKey.Parse("isekai:voxel/glass_window_snow");
    public static readonly ContentKey GlassWindowSnowOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_snow_open");
    public static readonly ContentKey GlassWindowSideSnowVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_snow");
    public static readonly ContentKey GlassWindowSideSnowOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_snow_open");
    public static readonly ContentKey GlassDoorSnowVoxel = ContentKey.Parse("isekai:voxel/glass_door_snow");
    public static readonly ContentKey GlassDoorSnowOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_snow_open");
    public static readonly ContentKey GlassWindowMossVoxel = ContentKey.Parse("isekai:voxel/glass_window_moss");
    public static readonly ContentKey GlassWindowMossOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_moss_open");
    public static readonly ContentKey GlassWindowSideMossVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_moss");
    public static readonly ContentKey GlassWindowSideMossOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_moss_open");
    public static readonly ContentKey GlassDoorMossVoxel = ContentKey.Parse("isekai:voxel/glass_door_moss");
    public static readonly ContentKey GlassDoorMossOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_moss_open");
    public static readonly ContentKey GlassWindowAncientVoxel = ContentKey.Parse("isekai:voxel/glass_window_ancient");
    public static readonly ContentKey GlassWindowAncientOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_ancient_open");
    public static readonly ContentKey GlassWindowSideAncientVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_ancient");
    public static readonly ContentKey GlassWindowSideAncientOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_ancient_open");
    public static readonly ContentKey GlassDoorAncientVoxel = ContentKey.Parse("isekai:voxel/glass_door_ancient");
    public static readonly ContentKey GlassDoorAncientOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_ancient_open");
    public static readonly ContentKey GlassWindowHqforestVoxel = ContentKey.Parse("isekai:voxel/glass_window_hqforest");
    public static readonly ContentKey GlassWindowHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_hqforest_open");
    public static readonly ContentKey GlassWindowSideHqforestVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_hqforest");
    public static readonly ContentKey GlassWindowSideHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_window_side_hqforest_open");
    public static readonly ContentKey GlassDoorHqforestVoxel = ContentKey.Parse("isekai:voxel/glass_door_hqforest");
    public static readonly ContentKey GlassDoorHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_hqforest_open");
    /// <summary>
    /// From here each style has one run of 24 voxel keys in the same order. It holds glass door
    /// side and open, fence gate side and open, sliding window and open, sliding window side and
    /// open. Then, for north, east, south and west, it holds an awning window and a drop window,
    /// each closed and open. Forest comes first, and grassforest, savannah, snow, moss, ancient and
    /// hqforest follow with the same layout.
    /// </summary>
    public static readonly ContentKey GlassDoorSideForestVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_forest");
    public static readonly ContentKey GlassDoorSideForestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_forest_open");
    /// <summary>
    /// The fence gate side pair completes forest's four fence gate voxels, together with the closed
    /// and open ones listed earlier.
    /// </summary>
    public static readonly ContentKey FenceGateSideForestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_forest");
    public static readonly ContentKey FenceGateSideForestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_forest_open");
    /// <summary>
    /// Sliding windows have a front and a side form, each closed and open, so there are four
    /// sliding voxels per style.
    /// </summary>
    public static readonly ContentKey SlidingWindowForestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_forest");
    public static readonly ContentKey SlidingWindowForestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_forest_open");
    public static readonly ContentKey SlidingWindowSideForestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_forest");
    public static readonly ContentKey SlidingWindowSideForestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_forest_open");
    /// <summary>
    /// Compass keys put the direction between the kind and the style:
    /// awning_window_north_forest_open reads kind awning_window, direction north, style forest,
    /// open. Awning and drop windows together give 16 keys per style: four directions by two kinds
    /// by closed or open.
    /// </summary>
    public static readonly ContentKey AwningWindowNorthForestVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_forest");
    public static readonly ContentKey AwningWindowNorthForestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_forest_open");
    public static readonly ContentKey DropWindowNorthForestVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_forest");
    public static readonly ContentKey DropWindowNorthForestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_forest_open");
    public static readonly ContentKey AwningWindowEastForestVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_forest");
    public static readonly ContentKey AwningWindowEastForestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_forest_open");
    public static readonly ContentKey DropWindowEastForestVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_forest");
    public static readonly ContentKey DropWindowEastForestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_forest_open");
    public static readonly ContentKey AwningWindowSouthForestVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_forest");
    public static readonly ContentKey AwningWindowSouthForestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_forest_open");
    public static readonly ContentKey DropWindowSouthForestVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_forest");
    public static readonly ContentKey DropWindowSouthForestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_forest_open");
    public static readonly ContentKey AwningWindowWestForestVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_forest");
    public static readonly ContentKey AwningWindowWestForestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_forest_open");
    public static readonly ContentKey DropWindowWestForestVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_forest");
    public static readonly ContentKey DropWindowWestForestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_forest_open");
    /// <summary>
    /// The grassforest run has the same 24-key layout as forest. Across the class, each style has
    /// 36 voxel keys against 9 item keys. The 12 earlier voxels are 2 fence gate, 4 lattice and 6
    /// glass, and 24 more come in a run like this one.
    /// </summary>
    public static readonly ContentKey GlassDoorSideGrassforestVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_grassforest");
    public static readonly ContentKey GlassDoorSideGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_grassforest_open");
    public static readonly ContentKey FenceGateSideGrassforestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_grassforest");
    public static readonly ContentKey FenceGateSideGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_grassforest_open");
    public static readonly ContentKey SlidingWindowGrassforestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_grassforest");
    public static readonly ContentKey SlidingWindowGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_grassforest_open");
    public static readonly ContentKey SlidingWindowSideGrassforestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_grassforest");
    public static readonly ContentKey SlidingWindowSideGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_grassforest_open");
    public static readonly ContentKey AwningWindowNorthGrassforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_grassforest");
    public static readonly ContentKey AwningWindowNorthGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_grassforest_open");
    public static readonly ContentKey DropWindowNorthGrassforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_grassforest");
    public static readonly ContentKey DropWindowNorthGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_grassforest_open");
    public static readonly ContentKey AwningWindowEastGrassforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_grassforest");
    public static readonly ContentKey AwningWindowEastGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_grassforest_open");
    public static readonly ContentKey DropWindowEastGrassforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_grassforest");
    public static readonly ContentKey DropWindowEastGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_grassforest_open");
    public static readonly ContentKey AwningWindowSouthGrassforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_grassforest");
    public static readonly ContentKey AwningWindowSouthGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_grassforest_open");
    public static readonly ContentKey DropWindowSouthGrassforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_grassforest");
    public static readonly ContentKey DropWindowSouthGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_grassforest_open");
    public static readonly ContentKey AwningWindowWestGrassforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_grassforest");
    public static readonly ContentKey AwningWindowWestGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_grassforest_open");
    public static readonly ContentKey DropWindowWestGrassforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_grassforest");
    public static readonly ContentKey DropWindowWestGrassforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_grassforest_open");
    /// <summary>
    /// The savannah run has the same layout, and only the style word changes, as in
    /// drop_window_south_savannah_open.
    /// </summary>
    public static readonly ContentKey GlassDoorSideSavannahVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_savannah");
    public static readonly ContentKey GlassDoorSideSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_savannah_open");
    public static readonly ContentKey FenceGateSideSavannahVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_savannah");
    public static readonly ContentKey FenceGateSideSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_savannah_open");
    public static readonly ContentKey SlidingWindowSavannahVoxel = ContentKey.Parse("isekai:voxel/sliding_window_savannah");
    public static readonly ContentKey SlidingWindowSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_savannah_open");
    public static readonly ContentKey SlidingWindowSideSavannahVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_savannah");
    public static readonly ContentKey SlidingWindowSideSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_savannah_open");
    public static readonly ContentKey AwningWindowNorthSavannahVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_savannah");
    public static readonly ContentKey AwningWindowNorthSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_savannah_open");
    public static readonly ContentKey DropWindowNorthSavannahVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_savannah");
    public static readonly ContentKey DropWindowNorthSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_savannah_open");
    public static readonly ContentKey AwningWindowEastSavannahVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_savannah");
    public static readonly ContentKey AwningWindowEastSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_savannah_open");
    public static readonly ContentKey DropWindowEastSavannahVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_savannah");
    public static readonly ContentKey DropWindowEastSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_savannah_open");
    public static readonly ContentKey AwningWindowSouthSavannahVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_savannah");
    public static readonly ContentKey AwningWindowSouthSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_savannah_open");
    public static readonly ContentKey DropWindowSouthSavannahVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_savannah");
    public static readonly ContentKey DropWindowSouthSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_savannah_open");
    public static readonly ContentKey AwningWindowWestSavannahVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_savannah");
    public static readonly ContentKey AwningWindowWestSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_savannah_open");
    public static readonly ContentKey DropWindowWestSavannahVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_savannah");
    public static readonly ContentKey DropWindowWestSavannahOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_savannah_open");
    /// <summary>
    /// The snow run has the same layout. The word snow also ends the biome key
    /// built_in:biome/floating_islands/snow, and the two keys share only that text.
    /// </summary>
    public static readonly ContentKey GlassDoorSideSnowVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_snow");
    public static readonly ContentKey GlassDoorSideSnowOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_snow_open");
    public static readonly ContentKey FenceGateSideSnowVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_snow");
    public static readonly ContentKey FenceGateSideSnowOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_snow_open");
    public static readonly ContentKey SlidingWindowSnowVoxel = ContentKey.Parse("isekai:voxel/sliding_window_snow");
    public static readonly ContentKey SlidingWindowSnowOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_snow_open");
    public static readonly ContentKey SlidingWindowSideSnowVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_snow");
    public static readonly ContentKey SlidingWindowSideSnowOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_snow_open");
    public static readonly ContentKey AwningWindowNorthSnowVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_snow");
    public static readonly ContentKey AwningWindowNorthSnowOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_snow_open");
    public static readonly ContentKey DropWindowNorthSnowVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_snow");
    public static readonly ContentKey DropWindowNorthSnowOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_snow_open");
    public static readonly ContentKey AwningWindowEastSnowVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_snow");
    public static readonly ContentKey AwningWindowEastSnowOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_snow_open");
    public static readonly ContentKey DropWindowEastSnowVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_snow");
    public static readonly ContentKey DropWindowEastSnowOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_snow_open");
    public static readonly ContentKey AwningWindowSouthSnowVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_snow");
    public static readonly ContentKey AwningWindowSouthSnowOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_snow_open");
    public static readonly ContentKey DropWindowSouthSnowVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_snow");
    public static readonly ContentKey DropWindowSouthSnowOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_snow_open");
    public static readonly ContentKey AwningWindowWestSnowVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_snow");
    public static readonly ContentKey AwningWindowWestSnowOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_snow_open");
    public static readonly ContentKey DropWindowWestSnowVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_snow");
    public static readonly ContentKey DropWindowWestSnowOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_snow_open");
    /// <summary>
    /// The moss run has the same layout. The text moss also occurs in the moss_caves biome and the
    /// mossy_earth voxel and item, so matching on that substring alone would catch those keys too.
    /// </summary>
    public static readonly ContentKey GlassDoorSideMossVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_moss");
    public static readonly ContentKey GlassDoorSideMossOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_moss_open");
    public static readonly ContentKey FenceGateSideMossVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_moss");
    public static readonly ContentKey FenceGateSideMossOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_moss_open");
    public static readonly ContentKey SlidingWindowMossVoxel = ContentKey.Parse("isekai:voxel/sliding_window_moss");
    public static readonly ContentKey SlidingWindowMossOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_moss_open");
    public static readonly ContentKey SlidingWindowSideMossVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_moss");
    public static readonly ContentKey SlidingWindowSideMossOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_moss_open");
    public static readonly ContentKey AwningWindowNorthMossVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_moss");
    public static readonly ContentKey AwningWindowNorthMossOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_moss_open");
    public static readonly ContentKey DropWindowNorthMossVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_moss");
    public static readonly ContentKey DropWindowNorthMossOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_moss_open");
    public static readonly ContentKey AwningWindowEastMossVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_moss");
    public static readonly ContentKey AwningWindowEastMossOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_moss_open");
    public static readonly ContentKey DropWindowEastMossVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_moss");
    public static readonly ContentKey DropWindowEastMossOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_moss_open");
    public static readonly ContentKey AwningWindowSouthMossVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_moss");
    public static readonly ContentKey AwningWindowSouthMossOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_moss_open");
    public static readonly ContentKey DropWindowSouthMossVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_moss");
    public static readonly ContentKey DropWindowSouthMossOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_moss_open");
    public static readonly ContentKey AwningWindowWestMossVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_moss");
    public static readonly ContentKey AwningWindowWestMossOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_moss_open");
    public static readonly ContentKey DropWindowWestMossVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_moss");
    public static readonly ContentKey DropWindowWestMossOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_moss_open");
    /// <summary>
    /// The ancient run has the same layout. ancient also appears inside the boss key
    /// ancient_ruin_golem, which belongs to a different kind.
    /// </summary>
    public static readonly ContentKey GlassDoorSideAncientVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_ancient");
    public static readonly ContentKey GlassDoorSideAncientOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_ancient_open");
    public static readonly ContentKey FenceGateSideAncientVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_ancient");
    public static readonly ContentKey FenceGateSideAncientOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_ancient_open");
    public static readonly ContentKey SlidingWindowAncientVoxel = ContentKey.Parse("isekai:voxel/sliding_window_ancient");
    public static readonly ContentKey SlidingWindowAncientOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_ancient_open");
    public static readonly ContentKey SlidingWindowSideAncientVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_ancient");
    public static readonly ContentKey SlidingWindowSideAncientOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_ancient_open");
    public static readonly ContentKey AwningWindowNorthAncientVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_ancient");
    public static readonly ContentKey AwningWindowNorthAncientOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_ancient_open");
    public static readonly ContentKey DropWindowNorthAncientVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_ancient");
    public static readonly ContentKey DropWindowNorthAncientOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_ancient_open");
    public static readonly ContentKey AwningWindowEastAncientVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_ancient");
    public static readonly ContentKey AwningWindowEastAncientOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_ancient_open");
    public static readonly ContentKey DropWindowEastAncientVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_ancient");
    public static readonly ContentKey DropWindowEastAncientOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_ancient_open");
    public static readonly ContentKey AwningWindowSouthAncientVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_ancient");
    public static readonly ContentKey AwningWindowSouthAncientOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_ancient_open");
    public static readonly ContentKey DropWindowSouthAncientVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_ancient");
    public static readonly ContentKey DropWindowSouthAncientOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_ancient_open");
    public static readonly ContentKey AwningWindowWestAncientVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_ancient");
    public static readonly ContentKey AwningWindowWestAncientOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_ancient_open");
    public static readonly ContentKey DropWindowWestAncientVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_ancient");
    public static readonly ContentKey DropWindowWestAncientOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_ancient_open");
    /// <summary>
    /// The hqforest run is the seventh and last, with the same layout as forest. A test for keys
    /// ending in forest matches both glass_window_forest and glass_window_hqforest, while a test
    /// for the ending _forest matches only the first.
    /// </summary>
    public static readonly ContentKey GlassDoorSideHqforestVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_hqforest");
    public static readonly ContentKey GlassDoorSideHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/glass_door_side_hqforest_open");
    public static readonly ContentKey FenceGateSideHqforestVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_hqforest");
    public static readonly ContentKey FenceGateSideHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/fence_gate_side_hqforest_open");
    public static readonly ContentKey SlidingWindowHqforestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_hqforest");
    public static readonly ContentKey SlidingWindowHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_hqforest_open");
    public static readonly ContentKey SlidingWindowSideHqforestVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_hqforest");
    public static readonly ContentKey SlidingWindowSideHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/sliding_window_side_hqforest_open");
    public static readonly ContentKey AwningWindowNorthHqforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_hqforest");
    public static readonly ContentKey AwningWindowNorthHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_north_hqforest_open");
    public static readonly ContentKey DropWindowNorthHqforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_hqforest");
    public static readonly ContentKey DropWindowNorthHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_north_hqforest_open");
    public static readonly ContentKey AwningWindowEastHqforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_hqforest");
    public static readonly ContentKey AwningWindowEastHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_east_hqforest_open");
    public static readonly ContentKey DropWindowEastHqforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_hqforest");
    public static readonly ContentKey DropWindowEastHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_east_hqforest_open");
    public static readonly ContentKey AwningWindowSouthHqforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_hqforest");
    public static readonly ContentKey AwningWindowSouthHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_south_hqforest_open");
    public static readonly ContentKey DropWindowSouthHqforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_hqforest");
    public static readonly ContentKey DropWindowSouthHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_south_hqforest_open");
    public static readonly ContentKey AwningWindowWestHqforestVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_hqforest");
    public static readonly ContentKey AwningWindowWestHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/awning_window_west_hqforest_open");
    public static readonly ContentKey DropWindowWestHqforestVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_hqforest");
    public static readonly ContentKey DropWindowWestHqforestOpenVoxel = ContentKey.Parse("isekai:voxel/drop_window_west_hqforest_open");
    /// <summary>
    /// Building and plant voxels follow. Many of them have an item key with the same last segment
    /// in the item run further down: bamboo_plank, shrine_stone, shrine_timber, vermilion_lacquer,
    /// roof_tile, paper_wall, spirit_stone, bamboo_leaf and maple_leaf.
    /// </summary>
    public static readonly ContentKey BambooPlankVoxel = ContentKey.Parse("isekai:voxel/bamboo_plank");
    public static readonly ContentKey ShrineStoneVoxel = ContentKey.Parse("isekai:voxel/shrine_stone");
    public static readonly ContentKey ShrineTimberVoxel = ContentKey.Parse("isekai:voxel/shrine_timber");
    /// <summary>
    /// Maple log and plank keep voxel and item on adjacent lines. Bamboo plank's item key comes
    /// later, in the item run.
    /// </summary>
    public static readonly ContentKey MapleLogVoxel = ContentKey.Parse("isekai:voxel/maple_log");
    public static readonly ContentKey MaplePlankVoxel = ContentKey.Parse("isekai:voxel/maple_plank");
    public static readonly ContentKey MapleLogItem = ContentKey.Parse("isekai:item/maple_log");
    public static readonly ContentKey MaplePlankItem = ContentKey.Parse("isekai:item/maple_plank");
    public static readonly ContentKey VermilionLacquerVoxel = ContentKey.Parse("isekai:voxel/vermilion_lacquer");
    public static readonly ContentKey RoofTileVoxel = ContentKey.Parse("isekai:voxel/roof_tile");
    public static readonly ContentKey PaperWallVoxel = ContentKey.Parse("isekai:voxel/paper_wall");
    /// <summary>
    /// spirit_stone, spirit_herb and spirit_ore each have a voxel key here. Their item keys are
    /// spread out: spirit_stone in the item run below, and spirit_herb and spirit_ore next to their
    /// gathering node keys.
    /// </summary>
    public static readonly ContentKey SpiritStoneVoxel = ContentKey.Parse("isekai:voxel/spirit_stone");
    public static readonly ContentKey SpiritHerbVoxel = ContentKey.Parse("isekai:voxel/spirit_herb");
    public static readonly ContentKey SpiritOreVoxel = ContentKey.Parse("isekai:voxel/spirit_ore");
    /// <summary>
    /// Iron and sulfur ore keep voxel and item on adjacent lines. The word iron appears again in
    /// iron_arrow, an item that has no voxel key.
    /// </summary>
    public static readonly ContentKey IronOreVoxel = ContentKey.Parse("isekai:voxel/iron_ore");
    public static readonly ContentKey IronOreItem = ContentKey.Parse("isekai:item/iron_ore");
    public static readonly ContentKey SulfurOreVoxel = ContentKey.Parse("isekai:voxel/sulfur_ore");
    public static readonly ContentKey SulfurOreItem = ContentKey.Parse("isekai:item/sulfur_ore");
    /// <summary>
    /// These are the leaf voxels for bamboo and maple. Their items sit in the run that begins with
    /// mossy_earth.
    /// </summary>
    public static readonly ContentKey BambooLeafVoxel = ContentKey.Parse("isekai:voxel/bamboo_leaf");
    public static readonly ContentKey MapleLeafVoxel = ContentKey.Parse("isekai:voxel/maple_leaf");
    /// <summary>
    /// A run of eleven item keys follows, each sharing the last segment of a voxel declared
    /// earlier: mossy_earth, bamboo_culm, bamboo_plank, shrine_stone, shrine_timber,
    /// vermilion_lacquer, roof_tile, paper_wall, spirit_stone, bamboo_leaf, maple_leaf.
    /// </summary>
    public static readonly ContentKey MossyEarthItem = ContentKey.Parse("isekai:item/mossy_earth");
    public static readonly ContentKey BambooCulmItem = ContentKey.Parse("isekai:item/bamboo_culm");
    public static readonly ContentKey BambooPlankItem = ContentKey.Parse("isekai:item/bamboo_plank");
    public static readonly ContentKey ShrineStoneItem = ContentKey.Parse("isekai:item/shrine_stone");
    public static readonly ContentKey ShrineTimberItem = ContentKey.Parse("isekai:item/shrine_timber");
    public static readonly ContentKey VermilionLacquerItem = ContentKey.Parse("isekai:item/vermilion_lacquer");
    public static readonly ContentKey RoofTileItem = ContentKey.Parse("isekai:item/roof_tile");
    public static readonly ContentKey PaperWallItem = ContentKey.Parse("isekai:item/paper_wall");
    public static readonly ContentKey SpiritStoneItem = ContentKey.Parse("isekai:item/spirit_stone");
    public static readonly ContentKey BambooLeafItem = ContentKey.Parse("isekai:item/bamboo_leaf");
    public static readonly ContentKey MapleLeafItem = ContentKey.Parse("isekai:item/maple_leaf");
    /// <summary>
    /// guild_ward is an item with no voxel key of the same name.
    /// </summary>
    public static readonly ContentKey GuildWardItem = ContentKey.Parse("isekai:item/guild_ward");
    /// <summary>
    /// Localization keys exist per namespace and per locale: ixdeza and isekai, each in vi_vn
    /// and en_us, four keys in total. Adding a locale takes one key per namespace.
    /// </summary>
    public static readonly ContentKey IxdeZaVietnameseLocalization = ContentKey.Parse("ixdeza:localization/vi_vn");
    public static readonly ContentKey IxdeZaEnglishLocalization = ContentKey.Parse("ixdeza:localization/en_us");
    public static readonly ContentKey IsekaiVietnameseLocalization = ContentKey.Parse("isekai:localization/vi_vn");
    public static readonly ContentKey IsekaiEnglishLocalization = ContentKey.Parse("isekai:localization/en_us");
    /// <summary>
    /// Seven mastery keys use isekai:mastery/&lt;name&gt;: sword, bow, arcane_formula, gathering,
    /// farming, crafting and exploration. arcane_formula here is a separate kind from the
    /// formula_piece keys below.
    /// </summary>
    public static readonly ContentKey MasterySword = ContentKey.Parse("isekai:mastery/sword");
    public static readonly ContentKey MasteryBow = ContentKey.Parse("isekai:mastery/bow");
    public static readonly ContentKey MasteryArcaneFormula = ContentKey.Parse("isekai:mastery/arcane_formula");
    public static readonly ContentKey MasteryGathering = ContentKey.Parse("isekai:mastery/gathering");
    public static readonly ContentKey MasteryFarming = ContentKey.Parse("isekai:mastery/farming");
    public static readonly ContentKey MasteryCrafting = ContentKey.Parse("isekai:mastery/crafting");
    public static readonly ContentKey MasteryExploration = ContentKey.Parse("isekai:mastery/exploration");
    /// <summary>
    /// The field says GuildLesson, but the path is knowledge/guild_formula_lesson. The second
    /// knowledge key, guided_shot, comes a few lines further down.
    /// </summary>
    public static readonly ContentKey KnowledgeGuildLesson = ContentKey.Parse("isekai:knowledge/guild_formula_lesson");
    /// <summary>
    /// Title keys use isekai:title/&lt;name&gt;, and this is the only one.
    /// </summary>
    public static readonly ContentKey TitleMoonfallHelper = ContentKey.Parse("isekai:title/moonfall_helper");
    /// <summary>
    /// wooden_bow, iron_arrow, hoe and axe are item keys with no voxel keys.
    /// </summary>
    public static readonly ContentKey WoodenBowItem = ContentKey.Parse("isekai:item/wooden_bow");
    public static readonly ContentKey IronArrowItem = ContentKey.Parse("isekai:item/iron_arrow");
    public static readonly ContentKey HoeItem = ContentKey.Parse("isekai:item/hoe");
    public static readonly ContentKey AxeItem = ContentKey.Parse("isekai:item/axe");
    /// <summary>
    /// hero_mantle, abyss_regalia and wanderer_cloak are also item-only keys.
    /// </summary>
    public static readonly ContentKey HeroMantleItem = ContentKey.Parse("isekai:item/hero_mantle");
    public static readonly ContentKey AbyssRegaliaItem = ContentKey.Parse("isekai:item/abyss_regalia");
    public static readonly ContentKey WandererCloakItem = ContentKey.Parse("isekai:item/wanderer_cloak");
    public static readonly ContentKey KnowledgeGuidedShot = ContentKey.Parse("isekai:knowledge/guided_shot");
    /// <summary>
    /// There are three settlement keys. For pine_ridge and riverbend, the market keys add _market
    /// to the name, but moonfall's market is moonfall_trading_post further down. Market keys
    /// therefore cannot be built by appending _market to a settlement name.
    /// </summary>
    public static readonly ContentKey SettlementMoonfall = ContentKey.Parse("isekai:settlement/moonfall");
    public static readonly ContentKey SettlementPineRidge = ContentKey.Parse("isekai:settlement/pine_ridge");
    public static readonly ContentKey SettlementRiverbend = ContentKey.Parse("isekai:settlement/riverbend");
    public static readonly ContentKey MarketPineRidge = ContentKey.Parse("isekai:market/pine_ridge_market");
    public static readonly ContentKey MarketRiverbend = ContentKey.Parse("isekai:market/riverbend_market");
    /// <summary>
    /// Formula piece keys have a three-part path, formula_piece/&lt;category&gt;/&lt;name&gt;, with
    /// six categories in this class: selector, constant, operator, condition, action and effect.
    /// The three selector keys are select_caster, select_aimed_entity and select_aimed_voxel.
    /// </summary>
    public static readonly ContentKey SelectCasterPiece = ContentKey.Parse("isekai:formula_piece/selector/select_caster");
    public static readonly ContentKey SelectAimedEntityPiece = ContentKey.Parse("isekai:formula_piece/selector/select_aimed_entity");
    public static readonly ContentKey SelectAimedVoxelPiece = ContentKey.Parse("isekai:formula_piece/selector/select_aimed_voxel");
    /// <summary>
    /// The constant category holds one key, constant_scalar, so the word constant appears twice in
    /// its path.
    /// </summary>
    public static readonly ContentKey ConstantScalarPiece = ContentKey.Parse("isekai:formula_piece/constant/constant_scalar");
    /// <summary>
    /// There are four operator pieces: entity_position, vector_subtract, vector_normalize and
    /// scalar_multiply.
    /// </summary>
    public static readonly ContentKey EntityPositionPiece = ContentKey.Parse("isekai:formula_piece/operator/entity_position");
    public static readonly ContentKey VectorSubtractPiece = ContentKey.Parse("isekai:formula_piece/operator/vector_subtract");
    public static readonly ContentKey VectorNormalizePiece = ContentKey.Parse("isekai:formula_piece/operator/vector_normalize");
    public static readonly ContentKey ScalarMultiplyPiece = ContentKey.Parse("isekai:formula_piece/operator/scalar_multiply");
    /// <summary>
    /// There are three condition pieces: is_hostile, is_alive and has_line_of_sight.
    /// </summary>
    public static readonly ContentKey IsHostilePiece = ContentKey.Parse("isekai:formula_piece/condition/is_hostile");
    public static readonly ContentKey IsAlivePiece = ContentKey.Parse("isekai:formula_piece/condition/is_alive");
    public static readonly ContentKey HasLineOfSightPiece = ContentKey.Parse("isekai:formula_piece/condition/has_line_of_sight");
    /// <summary>
    /// There are three action pieces: spawn_projectile, query_area and domain_action. The
    /// isekai:domain_action/... keys, one here and one further down, are separate keys under their
    /// own kind segment, not formula pieces.
    /// </summary>
    public static readonly ContentKey SpawnProjectilePiece = ContentKey.Parse("isekai:formula_piece/action/spawn_projectile");
    public static readonly ContentKey QueryAreaPiece = ContentKey.Parse("isekai:formula_piece/action/query_area");
    public static readonly ContentKey DomainActionPiece = ContentKey.Parse("isekai:formula_piece/action/domain_action");
    /// <summary>
    /// The field name starts with GentleRain, but the key is isekai:domain_action/crop_care. The
    /// other domain action, moonberry_care, names its crop in the path.
    /// </summary>
    public static readonly ContentKey GentleRainCropCareAction = ContentKey.Parse("isekai:domain_action/crop_care");
    /// <summary>
    /// There are six effect pieces. apply_damage, apply_heal and apply_knockback exist only as
    /// pieces, while apply_frost_bind, apply_arcane_ward and apply_stone_skin also exist as
    /// isekai:effect/... keys.
    /// </summary>
    public static readonly ContentKey ApplyDamagePiece = ContentKey.Parse("isekai:formula_piece/effect/apply_damage");
    public static readonly ContentKey ApplyHealPiece = ContentKey.Parse("isekai:formula_piece/effect/apply_heal");
    /// <summary>
    /// formula_piece/effect/apply_frost_bind and effect/apply_frost_bind both end with
    /// effect/apply_frost_bind, so an ends-with test on that text matches both keys. Only the
    /// leading formula_piece/ tells them apart.
    /// </summary>
    public static readonly ContentKey ApplyFrostBindPiece = ContentKey.Parse("isekai:formula_piece/effect/apply_frost_bind");
    public static readonly ContentKey ApplyArcaneWardPiece = ContentKey.Parse("isekai:formula_piece/effect/apply_arcane_ward");
    public static readonly ContentKey ApplyStoneSkinPiece = ContentKey.Parse("isekai:formula_piece/effect/apply_stone_skin");
    public static readonly ContentKey ApplyKnockbackPiece = ContentKey.Parse("isekai:formula_piece/effect/apply_knockback");
    /// <summary>
    /// Rice has three keys: crop/rice, item/rice_seed and item/polished_rice. The harvested item is
    /// polished_rice, not rice, so it cannot be found by the crop name.
    /// </summary>
    public static readonly ContentKey RiceCrop = ContentKey.Parse("isekai:crop/rice");
    public static readonly ContentKey RiceSeedItem = ContentKey.Parse("isekai:item/rice_seed");
    public static readonly ContentKey PolishedRiceItem = ContentKey.Parse("isekai:item/polished_rice");
    /// <summary>
    /// Gathering node keys use isekai:gathering_node/&lt;name&gt;. Each of the three nodes
    /// (spirit_herb, spirit_ore, bamboo_culm) shares its name with both a voxel key and an item
    /// key.
    /// </summary>
    public static readonly ContentKey SpiritHerbNode = ContentKey.Parse("isekai:gathering_node/spirit_herb");
    public static readonly ContentKey SpiritHerbItem = ContentKey.Parse("isekai:item/spirit_herb");
    public static readonly ContentKey SpiritOreNode = ContentKey.Parse("isekai:gathering_node/spirit_ore");
    public static readonly ContentKey SpiritOreItem = ContentKey.Parse("isekai:item/spirit_ore");
    /// <summary>
    /// The recipe key and its item share the name healing_salve, and this is the only recipe key.
    /// </summary>
    public static readonly ContentKey HealingSalveRecipe = ContentKey.Parse("isekai:recipe/healing_salve");
    public static readonly ContentKey HealingSalveItem = ContentKey.Parse("isekai:item/healing_salve");
    /// <summary>
    /// copper_coin is the only coin item key.
    /// </summary>
    public static readonly ContentKey CopperCoinItem = ContentKey.Parse("isekai:item/copper_coin");
    /// <summary>
    /// The trading post is the third market key. Its name is moonfall_trading_post, without a
    /// _market suffix.
    /// </summary>
    public static readonly ContentKey MoonfallTradingPostMarket = ContentKey.Parse("isekai:market/moonfall_trading_post");
    /// <summary>
    /// Three more creatures: meadow_slime, goblin_scout and lost_cat.
    /// </summary>
    public static readonly ContentKey MeadowSlimeCreature = ContentKey.Parse("isekai:creature/meadow_slime");
    public static readonly ContentKey GoblinScoutCreature = ContentKey.Parse("isekai:creature/goblin_scout");
    public static readonly ContentKey LostCatCreature = ContentKey.Parse("isekai:creature/lost_cat");
    /// <summary>
    /// Dungeon keys use isekai:dungeon/&lt;name&gt;. whispering_ruins has six module keys, each
    /// whispering_ruins_&lt;part&gt; under dungeon_module/, while shadow_crag_depths has none in
    /// this class.
    /// </summary>
    public static readonly ContentKey DungeonWhisperingRuins = ContentKey.Parse("isekai:dungeon/whispering_ruins");
    public static readonly ContentKey DungeonModuleEntrance = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_entrance");
    public static readonly ContentKey DungeonModuleCorridor = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_corridor");
    public static readonly ContentKey DungeonModuleFloodedHall = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_flooded_hall");
    public static readonly ContentKey DungeonModulePuzzleGate = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_puzzle_gate");
    public static readonly ContentKey DungeonModuleBossArena = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_boss_arena");
    /// <summary>
    /// The field is DungeonModuleExtraction, but the key ends in
    /// whispering_ruins_extraction_chambers.
    /// </summary>
    public static readonly ContentKey DungeonModuleExtraction = ContentKey.Parse("isekai:dungeon_module/whispering_ruins_extraction_chambers");
    /// <summary>
    /// Boss keys use isekai:boss/&lt;name&gt;. This boss is ancient_ruin_golem while the creature
    /// on the next line is ruin_golem, so the two names differ here. For shadow_chimera below they
    /// are the same word.
    /// </summary>
    public static readonly ContentKey BossAncientRuinGolem = ContentKey.Parse("isekai:boss/ancient_ruin_golem");
    public static readonly ContentKey RuinGolemCreature = ContentKey.Parse("isekai:creature/ruin_golem");
    /// <summary>
    /// There are two collapse profile keys, standard and accelerated, and their paths carry no
    /// dungeon name.
    /// </summary>
    public static readonly ContentKey CollapseProfileStandard = ContentKey.Parse("isekai:collapse_profile/standard");
    public static readonly ContentKey CollapseProfileAccelerated = ContentKey.Parse("isekai:collapse_profile/accelerated");
    /// <summary>
    /// Landmark keys use isekai:landmark/&lt;name&gt;. dungeon_module/whispering_ruins_entrance and
    /// landmark/whispering_ruins_entrance share their last segment but are different keys.
    /// </summary>
    public static readonly ContentKey LandmarkWhisperingRuinsEntrance = ContentKey.Parse("isekai:landmark/whispering_ruins_entrance");
    /// <summary>
    /// This is the only key under commission/. The quest above uses quest/ with the name
    /// guild_first_commission, which is a different kind.
    /// </summary>
    public static readonly ContentKey CommissionDungeonExpedition = ContentKey.Parse("isekai:commission/whispering_ruins_expedition");
    /// <summary>
    /// Moonberry follows the rice pattern, but its harvested item is named moonberry, the same as
    /// the crop. So crop/moonberry and item/moonberry differ only in the kind segment.
    /// </summary>
    public static readonly ContentKey MoonberryCrop = ContentKey.Parse("isekai:crop/moonberry");
    public static readonly ContentKey MoonberrySeedItem = ContentKey.Parse("isekai:item/moonberry_seed");
    public static readonly ContentKey MoonberryItem = ContentKey.Parse("isekai:item/moonberry");
    /// <summary>
    /// This is the care action for moonberry. With crop_care above, there are two domain_action
    /// keys.
    /// </summary>
    public static readonly ContentKey MoonberryCareAction = ContentKey.Parse("isekai:domain_action/moonberry_care");
    /// <summary>
    /// This is the gathering node for bamboo culm, the third node key, declared apart from the
    /// other two.
    /// </summary>
    public static readonly ContentKey BambooCulmNode = ContentKey.Parse("isekai:gathering_node/bamboo_culm");
    /// <summary>
    /// The field DungeonShadowCrag holds shadow_crag_depths. The landmark key below ends in
    /// shadow_crag_entrance, so the dungeon and landmark names share only shadow_crag.
    /// </summary>
    public static readonly ContentKey DungeonShadowCrag = ContentKey.Parse("isekai:dungeon/shadow_crag_depths");
    /// <summary>
    /// Here boss and creature share the last segment shadow_chimera, so isekai:boss/shadow_chimera
    /// and isekai:creature/shadow_chimera differ only in the kind segment.
    /// </summary>
    public static readonly ContentKey BossShadowChimera = ContentKey.Parse("isekai:boss/shadow_chimera");
    public static readonly ContentKey ShadowChimeraCreature = ContentKey.Parse("isekai:creature/shadow_chimera");
    /// <summary>
    /// This is the second landmark key and the last field, following the same
    /// isekai:landmark/&lt;name&gt; form as the whispering ruins entrance.
    /// </summary>
    public static readonly ContentKey LandmarkShadowCragEntrance = ContentKey.Parse("isekai:landmark/shadow_crag_entrance");
}
