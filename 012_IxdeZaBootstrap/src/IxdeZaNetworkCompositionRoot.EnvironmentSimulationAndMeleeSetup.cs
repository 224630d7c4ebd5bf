/*
 * Turns the active pack's content into environment simulation rules, advances that simulation for
 * a server tick and commits the resulting voxel writes, and builds the melee combat authority.
 * InitializeEnvironmentSimulation resolves content keys into handles, groups them into reaction,
 * falling, fluid, thermal, combustion, sapling and flora rule lists, and hands them to authorities
 * that one coordinator combines. AdvanceServerEnvironment asks that coordinator for one tick of
 * writes, keeps only the last write per voxel and commits the result chunk by chunk through the
 * shared _backend. ComposeNetworkMeleeAuthority always calls ClearNetworkMeleeRuntime first, so an
 * old melee authority is retired before a new one is built, and only the Isekai pack with all
 * combat dependencies gets one.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Debugging;
using FishNet.Object;
using UnityEngine;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNetworkCompositionRoot :
        MonoBehaviour,
        IDroppedItemView,
        IHotbarView
    {
        /// <summary>
        /// Content keys that fail to resolve are skipped one by one rather than aborting. Without a
        /// backend or pack the method returns before assigning anything, so every environment field
        /// keeps its previous value.
        /// </summary>
        private void InitializeEnvironmentSimulation()
        {
            if (_backend == null || _activePack == null)
            {
                return;
            }

            // This single layout instance is passed to every authority built at the end, so they
            // all share one grid layout.
            var layout = new VoxelGridLayout(16);
            var reactions = new List<VoxelEnvironmentalReactionRule>();
            var falling = new List<FallingBlockRule>();
            var saplings = new List<SaplingSpeciesDefinition>();

            // Fluids keep the order of the keys that resolved, so fluids[0] is the first key that
            // resolved. The Contains check drops a handle already added when two keys resolve to
            // the same content.
            var fluids = new List<ContentHandle>();
            foreach (var key in new[]
            {
                "built_in:voxel/vp/voxelplay/defaults/water/voxelwater",
                "built_in:voxel/vp/voxelplay/defaults/water/voxelwatersea",
                "built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwater",
                "built_in:voxel/vp/worlds/hqforest/voxels/other/water/hq_voxelwatersea",
                "built_in:voxel/vp/worlds/floatingislands/voxels/waterfall"
            })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out var fluid) && fluid.IsValid && !fluids.Contains(fluid))
                {
                    fluids.Add(fluid);
                }
            }

            var lavas = new List<ContentHandle>();
            foreach (var key in new[]
            {
                "built_in:voxel/vp/worlds/earth/voxels/other/lava/voxellava",
                "built_in:voxel/vp/worlds/hqforest/voxels/pbr/cold_lava/cold_lava",
                "built_in:voxel/vp/worlds/hqforest/voxels/pbr/lava/lava_04"
            })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(key), out var lava) && lava.IsValid && !lavas.Contains(lava))
                {
                    lavas.Add(lava);
                }
            }

            // If the first stone key gives no valid handle the fallback key is tried; stone can
            // still end up invalid, which disables the lava reactions below but not the vine
            // rules.
            _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/stone/block"), out var stone);
            if (!stone.IsValid)
            {
                _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock"), out stone);
            }

            var thermal = new List<ThermalTransformationRule>();
            var combustion = new List<CombustionRule>();
            var fluidRules = new List<FluidSpreadRule>();
            var surfaceFlora = new List<SurfaceSpreadFloraRule>();
            var sporeFlora = new List<SporeFungusFloraRule>();
            var columnarFlora = new List<ColumnarFloraRule>();
            var vineFlora = new List<HangingVineFloraRule>();
            // Each lava and fluid pair registers two rules that both yield stone, one with target
            // Neighbor and one with the arguments swapped and target Self, so the pair reacts
            // whichever voxel triggers it. With three lavas and five fluids that is 3 × 5 × 2 = 30
            // rules.
            if (lavas.Count > 0 && fluids.Count > 0 && stone.IsValid)
            {
                foreach (var lava in lavas)
                {
                    foreach (var fluid in fluids)
                    {
                        reactions.Add(new VoxelEnvironmentalReactionRule(
                            lava, fluid, stone, VoxelReactionTarget.Neighbor));
                        reactions.Add(new VoxelEnvironmentalReactionRule(
                            fluid, lava, stone, VoxelReactionTarget.Self));
                    }
                }
            }

            foreach (var water in fluids)
            {
                // Water spreads every tick up to six voxels; lava (below) every third tick up to
                // three.
                fluidRules.Add(new FluidSpreadRule(water, 1, 6));
            }

            foreach (var lava in lavas)
            {
                // Lava has a three-voxel horizontal reach.
                fluidRules.Add(new FluidSpreadRule(lava, 3, 3));
            }

            // Every sand or desert key that resolves gets its own falling rule; keys that fail are
            // skipped, so the rule count ranges from zero to seven.
            foreach (var path in new[]
            {
                "built_in:voxel/vp/worlds/hqforest/voxels/other/sand/hq_voxelsand",
                "built_in:voxel/vp/worlds/floatingislands/voxels/sand/fi_hq_voxelsand",
                "built_in:voxel/vp/worlds/earth/voxels/desert/voxeldeserttop",
                "built_in:voxel/vp/worlds/earth/voxels/desert/voxeldesertdirt",
                "built_in:voxel/vp/worlds/earth/voxels/other/sandstone/voxelsandstone",
                "built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachdirt",
                "built_in:voxel/vp/voxelplay/defaults/shore/voxelbeachtop"
            })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(path), out var unsupported) && unsupported.IsValid)
                {
                    // Sand and desert blocks fall, displacing the resolved fluids and sliding
                    // diagonally. If no fluid resolves, the fluid list is empty.
                    falling.Add(new FallingBlockRule(
                        unsupported, true,
                        fluids, true));
                }
            }

            // Burnable rules are only registered when at least one lava resolved. Each gets
            // ContentHandle.Invalid as its second argument and the full lava and fluid lists; an
            // empty fluid list is still passed as is.
            if (lavas.Count > 0)
            {
                foreach (var path in new[]
                {
                    "isekai:voxel/bamboo_leaf", "isekai:voxel/bamboo_culm", "isekai:voxel/bamboo_plank",
                    "isekai:voxel/maple_log", "isekai:voxel/maple_plank", "isekai:voxel/maple_leaf",
                    "built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestleaves",
                    "built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark",
                    "built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1leaves",
                    "built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1bark",
                    "built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreeleaves",
                    "built_in:voxel/vp/worlds/earth/trees/savannahtree/savannahtreebark",
                    "built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreeleaves",
                    "built_in:voxel/vp/worlds/earth/trees/snowtree/snowtreebark",
                    "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelemeraldleaves",
                    "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxellushleaves",
                    "built_in:voxel/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelancientbark",
                    "built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestleaves",
                    "built_in:voxel/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark",
                    "built_in:voxel/timber/grassforest/plank"
                })
                {
                    if (_activePack.Content.TryResolve(ContentKey.Parse(path), out var burnable) && burnable.IsValid)
                    {
                        combustion.Add(new CombustionRule(
                            burnable, ContentHandle.Invalid, lavas, fluids, 1));
                    }
                }
            }

            // For each snow voxel that resolves, one thermal rule per lava turns it into
            // fluids[0], and one more rule takes fluids[0] with the snow voxel back to snow. With
            // both snow keys, three lavas and a fluid present that is 2 × (3 + 1) = 8 rules; with
            // no fluid none are added.
            foreach (var path in new[]
            {
                "built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowtop",
                "built_in:voxel/vp/worlds/earth/voxels/snow/voxelsnowdirt"
            })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(path), out var melting) && melting.IsValid)
                {
                    if (lavas.Count > 0 && fluids.Count > 0)
                    {
                        foreach (var lava in lavas)
                        {
                            thermal.Add(new ThermalTransformationRule(melting, lava, fluids[0]));
                        }
                    }

                    if (fluids.Count > 0)
                    {
                        thermal.Add(new ThermalTransformationRule(fluids[0], melting, melting));
                    }
                }
            }

            // The success results of these three lookups are ignored; every later use checks
            // IsValid on the handle instead.
            _activePack.Content.TryResolve(BuiltInWorldPackIds.MossyEarthVoxel, out var mossySoil);
            _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslanddirt"), out var dirt);
            _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslandtop"), out var grassSoil);
            // The bamboo shoot handle is the sapling for all three species below, so species
            // differ only by trunk, leaves, numbers, soil and the final flag. The maple species is
            // only tried when the shoot resolved.
            if (_activePack.Content.TryResolve(BuiltInWorldPackIds.BambooShootVoxel, out var bambooSapling))
            {
                if (_activePack.Content.TryResolve(BuiltInWorldPackIds.BambooCulmVoxel, out var bambooTrunk)
                    && _activePack.Content.TryResolve(BuiltInWorldPackIds.BambooLeafVoxel, out var bambooLeaves))
                {
                    // Bamboo has a shorter generation interval than the hardwood species.
                    saplings.Add(new SaplingSpeciesDefinition(
                        bambooSapling, bambooTrunk, bambooLeaves,
                        100, 5, 0,
                        mossySoil.IsValid ? mossySoil : dirt, true));
                }

                if (_activePack.Content.TryResolve(BuiltInWorldPackIds.MapleLogVoxel, out var mapleTrunk)
                    && _activePack.Content.TryResolve(BuiltInWorldPackIds.MapleLeafVoxel, out var mapleLeaves))
                {
                    saplings.Add(new SaplingSpeciesDefinition(
                        bambooSapling, mapleTrunk, mapleLeaves,
                        120, 5, 2,
                        mossySoil.IsValid ? mossySoil : dirt, false));
                }
            }

            // The earth forest tree needs both bark and leaves to resolve and a valid shoot.
            // Unlike bamboo and maple it prefers dirt and falls back to mossy soil.
            if (_activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark"), out var earthBark)
                && _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestleaves"), out var earthLeaves)
                && bambooSapling.IsValid)
            {
                saplings.Add(new SaplingSpeciesDefinition(
                    bambooSapling, earthBark, earthLeaves, 120,
                    4, 2, dirt.IsValid ? dirt : mossySoil,
                    false));
            }

            // Mossy and grass soil each spread onto dirt only when both their handles are valid;
            // the two rules differ only in their fifth flag.
            if (mossySoil.IsValid && dirt.IsValid)
            {
                surfaceFlora.Add(new SurfaceSpreadFloraRule(
                    mossySoil, dirt, mossySoil, default(ContentHandle),
                    false, false));
            }

            if (grassSoil.IsValid && dirt.IsValid)
            {
                surfaceFlora.Add(new SurfaceSpreadFloraRule(
                    grassSoil, dirt, grassSoil, default(ContentHandle),
                    true, false));
            }

            // The cactus rule lists desert top as its only allowed base and depends only on both
            // lookups succeeding, with no IsValid check.
            if (_activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/cactustree/voxelcactusbark"), out var cactus)
                && _activePack.Content.TryResolve(ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/desert/voxeldeserttop"), out var sandTop))
            {
                columnarFlora.Add(new ColumnarFloraRule(
                    cactus, new[] { sandTop }, 3,
                    80, false,
                    true));
            }

            foreach (var path in new[]
            {
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_half",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_vine_thick"
            })
            {
                // Each resolved vine key adds its own rule anchored to the stone handle chosen
                // above, whether or not that handle is valid.
                if (_activePack.Content.TryResolve(ContentKey.Parse(path), out var hangingVine) && hangingVine.IsValid)
                {
                    vineFlora.Add(new HangingVineFloraRule(
                        hangingVine, new[] { stone }, 3,
                        60));
                }
            }

            // These bushes, herbs and shoots are only collected here and handed to the flora
            // authority as one list.
            var auxiliaryVegetation = new List<ContentHandle>();
            foreach (var path in new[]
            {
                "built_in:voxel/vp/worlds/earth/vegetation/colorfulbush",
                "built_in:voxel/vp/worlds/earth/vegetation/greenbush",
                "built_in:voxel/vp/worlds/earth/vegetation/greenbushbig",
                "built_in:voxel/vp/worlds/earth/vegetation/greenyellowbush",
                "built_in:voxel/vp/worlds/earth/vegetation/greenyellowbushbig",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush1",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush2",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush3",
                "built_in:voxel/vp/worlds/floatingislands/vegetation/fi_hq_bush4",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush1",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush2",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush3",
                "built_in:voxel/vp/worlds/hqforest/vegetation/hq_bush4",
                "isekai:voxel/spirit_herb", "isekai:voxel/bamboo_shoot"
            })
            {
                if (_activePack.Content.TryResolve(ContentKey.Parse(path), out var vegetation) && vegetation.IsValid)
                {
                    auxiliaryVegetation.Add(vegetation);
                }
            }

            // The crop authority is only rebuilt when a farming authority exists; otherwise
            // _cropGrowthAuthority keeps its previous value, and that value is what the
            // coordinator receives.
            _dynamicSimulationAuthority = new VoxelDynamicSimulationAuthority(
                layout, _backend, reactions, falling, thermal, combustion,
                fluidRules);
            if (_farmingAuthority != null)
            {
                _cropGrowthAuthority = new CropEnvironmentalGrowthAuthority(
                    _farmingAuthority, _activePack, _backend, layout,
                    fluids, 4,
                    16);
            }
            _saplingGrowthAuthority = new SaplingGrowthAuthority(
                layout, _backend, saplings);
            _floraEcosystemAuthority = new FloraEcosystemAuthority(
                layout, _backend, surfaceFlora, sporeFlora,
                columnarFlora, vineFlora,
                auxiliaryVegetation);
            _environmentCoordinator = new VoxelEnvironmentCoordinator(
                _dynamicSimulationAuthority, _cropGrowthAuthority,
                _saplingGrowthAuthority, _floraEcosystemAuthority);
        }

        /// <summary>
        /// Returns without writing anything until InitializeEnvironmentSimulation has produced a
        /// coordinator and a backend is set.
        /// </summary>
        private void AdvanceServerEnvironment(ulong serverTick)
        {
            if (_environmentCoordinator == null || _backend == null)
            {
                return;
            }

            // The tick is narrowed to uint; in the default unchecked context values above
            // uint.MaxValue keep only their low 32 bits.
            var result = _environmentCoordinator.AdvanceTick((uint)serverTick, 1u);
            if (result.VoxelWrites.Count == 0)
            {
                return;
            }

            // The same node may be written more than once in a tick;
            // commit only its final value.
            var byAddress = new Dictionary<VoxelAddress, VoxelWrite>();
            // Later writes replace earlier ones at the same address, so if a voxel is written
            // water then stone in one tick only the stone write survives.
            for (var i = 0; i < result.VoxelWrites.Count; i++)
            {
                byAddress[result.VoxelWrites[i].Address] = result.VoxelWrites[i];
            }

            // The chunks list records each chunk the first time it is seen while enumerating
            // byAddress, so every chunk gets exactly one commit in the loop below.
            var byChunk = new Dictionary<ChunkCoord, List<VoxelWrite>>();
            var chunks = new List<ChunkCoord>();
            foreach (var finalWrite in byAddress.Values)
            {
                var chunk = finalWrite.Address.Chunk;
                if (!byChunk.TryGetValue(chunk, out var chunkWrites))
                {
                    chunkWrites = new List<VoxelWrite>();
                    byChunk.Add(chunk, chunkWrites);
                    chunks.Add(chunk);
                }

                chunkWrites.Add(finalWrite);
            }

            for (var i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                // Each chunk receives one batch holding all of its final writes for this tick.
                _backend.Commit(chunk, byChunk[chunk].ToArray());
            }
        }

        /// <summary>
        /// Both melee fields end up null unless the pack is Isekai, it has a combat profile, the
        /// inventory, ability and creature authorities all exist, and at least one melee item
        /// resolves.
        /// </summary>
        private void ComposeNetworkMeleeAuthority()
        {
            ClearNetworkMeleeRuntime();
            _meleeAuthority = null;
            _meleeHandler = null;
            if (_options.Pack != IxdeZaBuiltInPack.Isekai
                || _activePack?.CombatProfile == null || _inventories == null
                || _abilityAuthority == null || _creatureAuthority == null)
            {
                return;
            }

            var melee = new List<MeleeItemDefinition>();
            foreach (var row in BuiltInNativeItemDefinitions.MeleeItems)
            {
                // Item keys are resolved through _content, not the active pack's content, and keys
                // that don't resolve are skipped.
                if (!_content.TryResolve(row.ItemKey, out var item)) continue;
                // Cooldown seconds are multiplied by 20 and rounded up, never below 1: 0.5 s gives
                // 10, 0.01 s gives ceil(0.2) = 1, and 0 s is raised to 1.
                var cooldown = (uint)Math.Max(
                    1.0, Math.Ceiling(row.CooldownSeconds * 20.0));
                melee.Add(new MeleeItemDefinition(
                    item, row.Damage, row.Range, cooldown));
            }

            // Returning here leaves both melee fields null, which ClearNetworkMeleeRuntime and the
            // lines above already set.
            if (melee.Count == 0) return;

            // World collision is wrapped by the Isekai query, which adds the pack and creature
            // authority, and the melee authority takes its health rules from the pack's combat
            // profile.
            var worldQuery = new IxdeZaMeleeWorldCollisionQuery(
                _environment, ResolveNetworkMeleeSourceCollider,
                ResolveNetworkCreatureCollider);
            var combatQuery = new global::IxdeZa.Packs.Isekai.IsekaiMeleeWorldQuery(
                _activePack, _creatureAuthority, worldQuery);
            _meleeAuthority = new MeleeItemAuthority(
                _activePack, _inventories, _abilityAuthority,
                _activePack.CombatProfile.Health, melee, combatQuery);
            _meleeHandler = new MeleeItemCommandHandler(_meleeAuthority);
        }

        /// <summary>
        /// The replication server side is closed and the authority disposed before anything is
        /// checked, so both get the chance to finish their work.
        /// </summary>
        private void ClearNetworkMeleeRuntime()
        {
            if (_meleeReplication != null) _meleeReplication.CloseServer();
            _meleeAuthority?.Dispose();
            // Throws when either still reports unretired, and does so before the fields are
            // nulled, so a failed clear keeps the references. _meleeReplication itself is closed
            // but never nulled here.
            if ((_meleeReplication != null && !_meleeReplication.IsServerRetired) ||
                (_meleeAuthority != null && !_meleeAuthority.IsRetired)) throw new InvalidOperationException(
                    "Melee borrowers must drain before Root clears or replaces them.");
            _meleeHandler = null;
            _meleeAuthority = null;
        }
    }
}
