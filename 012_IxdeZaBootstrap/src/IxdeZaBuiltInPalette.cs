/*
 * Builds the built-in VoxelPlay voxel palette and the content catalogs that turn content keys into
 * voxel definitions, items, state transitions and shape placements. Voxel definitions come from
 * Resources through catalog entries. Wall-family voxels, hidden shape states and open door states
 * are cloned at runtime and cached in a static dictionary keyed by content key, so PrepareWorld,
 * AppendBindings and CreateShapePlacementCatalog share the same instances. PrepareWorld fills a
 * WorldDefinition's extra voxels, default geology and connected textures, and RegisterWorldContent
 * registers loaders, contributions and lazy presets for two world-generation packs. The
 * Create*Catalog methods resolve keys through a FrozenContentRegistry into door transitions,
 * facing placements, and shape families with their placements, drops and contact surfaces.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
public static class IxdeZaBuiltInPalette
{
    /// <summary>
    /// Parent for the cloned open-door models, created lazily by GetRuntimeDoorModelHost. The host
    /// is kept inactive, so models parked under it are not live in the scene.
    /// </summary>
    static Transform _runtimeDoorModelHost;

    /// <summary>
    /// Throws instead of returning null when the Resources path has no VoxelDefinition, so every
    /// caller can use the result directly. Nothing is cached here.
    /// </summary>
    public static VoxelDefinition LoadVoxel(BuiltInAssetEntry entry)
    {
        VoxelDefinition definition = Resources.Load<VoxelDefinition>(entry.ResourcePath);
        if (definition == null) throw new InvalidOperationException("Built-in voxel is missing: " + entry.ResourcePath);
        return definition;
    }

    /// <summary>
    /// Rebuilds world.moreVoxels in a fixed order: the world's own non-runtime voxels first, then
    /// each built-in voxel-definition entry, then hidden shape states, then open door states. The
    /// HashSet drops duplicates across all four groups.
    /// </summary>
    public static void PrepareWorld(WorldDefinition world)
    {
        var voxels = new List<VoxelDefinition>();
        // A null moreVoxels array is treated as empty.
        if (world.moreVoxels != null)
        {
            for (int index = 0; index < world.moreVoxels.Length; index++)
            {
                var voxel = world.moreVoxels[index];
                // Voxels named with the "IxdeZa_" prefix were made at runtime by this class.
                // They are dropped here and added again from the cache below, so calling this
                // method twice does not stack copies.
                if (voxel != null && !IsRuntimeShapeState(voxel)) voxels.Add(voxel);
            }
        }
        // The set is seeded with the voxels the world already lists. A built-in asset the world
        // names itself keeps its original position and is not appended a second time.
        var builtInVoxels = new HashSet<VoxelDefinition>(voxels);
        foreach (BuiltInAssetEntry entry in BuiltInContentCatalog.Assets)
        {
            if (entry.Kind != ContentKind.VoxelDefinition) continue;
            // For wall-family entries this returns the cached runtime clone, not the Resources
            // asset, so the world palette holds the clone.
            VoxelDefinition voxel = LoadPaletteVoxel(entry);
            if (builtInVoxels.Add(voxel)) voxels.Add(voxel);
        }
        foreach (var state in BuiltInShapeContentCatalog.HiddenStates())
        {
            VoxelDefinition hiddenVoxel = LoadRuntimeShapeState(state);
            if (builtInVoxels.Add(hiddenVoxel)) voxels.Add(hiddenVoxel);
        }
        foreach (var door in BuiltInDoorContentCatalog.Doors)
        {
            VoxelDefinition openVoxel = LoadRuntimeDoorState(door);
            if (builtInVoxels.Add(openVoxel)) voxels.Add(openVoxel);
        }
        // The whole array is replaced, not appended to.
        world.moreVoxels = voxels.ToArray();

        // Only a world with no geological layers gets the default: one solid-rock layer with
        // probability 1 spanning altitudes -1024 to 499. FindSingleAsset throws if the rock key is
        // missing or appears twice in the catalog.
        if (world.geologicalLayers == null || world.geologicalLayers.Length == 0)
        {
            BuiltInAssetEntry stone = FindSingleAsset(BuiltInNaturalResourceProfile.SolidRockVoxelKey);
            world.geologicalLayers = new[]
            {
                new GeologicalLayer
                {
                    voxelDefinition = LoadVoxel(stone),
                    probability = 1f,
                    altitudeMin = -1024,
                    altitudeMax = 499
                }
            };
        }

        // Runs after the palette is built. Each connected texture asset names its voxel, and this
        // points that voxel back at the texture. A missing asset or a missing voxel throws. If two
        // textures name the same voxel, the later one in catalog order wins.
        foreach (BuiltInAssetEntry entry in BuiltInContentCatalog.Assets)
        {
            if (entry.Kind != ContentKind.ConnectedTexture) continue;
            var texture = Resources.Load<ConnectedTexture>(entry.ResourcePath);
            if (texture == null || texture.voxelDefinition == null)
                throw new InvalidOperationException("Built-in connected texture is missing: " + entry.ResourcePath);
            texture.voxelDefinition.connectedTextures = texture;
        }
    }

    /// <summary>
    /// Each ore key maps to a (MinDepth, Thickness) pair. For example, coal starts at depth 4 with
    /// thickness 64, and gems at 12 with 128. A new profile is built on every call, and both
    /// presets call this.
    /// </summary>
    public static VoxelPlay4StrataProfile CreateStrataProfile()
    {
        var ores = new Dictionary<ContentKey, (int MinDepth, int Thickness)>
        {
            { BuiltInNaturalResourceProfile.CoalOreVoxelKey, (4, 64) },
            { BuiltInNaturalResourceProfile.GoldOreVoxelKey, (8, 96) },
            { BuiltInNaturalResourceProfile.GemsOreVoxelKey, (12, 128) }
        };
        return new VoxelPlay4StrataProfile(BuiltInNaturalResourceProfile.SolidRockVoxelKey, 3, ores);
    }

    /// <summary>
    /// Arguments are positional, so their meaning is set by the VoxelPlay4CaveProfile constructor.
    /// Only the basic preset uses this profile; the floating-islands preset passes null instead.
    /// </summary>
    public static VoxelPlay4CaveProfile CreateCaveProfile()
    {
        return new VoxelPlay4CaveProfile(
            BuiltInWorldPackIds.BasicWorldGeneration,
            0.02d,
            250,
            2000,
            2.6d,
            0.10d,
            -3,
            3,
            32,
            64,
            4);
    }

    /// <summary>
    /// Combines the solid-rock key with a grassland top voxel key. Only the basic preset uses it;
    /// the floating-islands preset passes null.
    /// </summary>
    public static VoxelPlay4SkyIslandProfile CreateSkyIslandProfile()
    {
        return new VoxelPlay4SkyIslandProfile(
            BuiltInNaturalResourceProfile.SolidRockVoxelKey,
            ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/grassland/voxelgrasslandtop"),
            2048,
            4096,
            384,
            96,
            64);
    }

    /// <summary>
    /// Binds authored-design loading to IxdeZaAuthoredDesignProfiles.Load with a null third
    /// argument. The internal overload takes the loader as a delegate so another loader can be
    /// supplied in its place.
    /// </summary>
    public static void RegisterWorldContent(VoxelPlay4WorldContentRegistry registry)
    {
        RegisterWorldContent(registry, (pack, generation) => IxdeZaAuthoredDesignProfiles.Load(pack, generation, null));
    }

    /// <summary>
    /// Registers loaders for the environment voxels and for the biomes of both packs. It then adds,
    /// for each pack, one contribution and one preset loader. Both null checks run before anything
    /// is registered, so a null argument leaves the registry untouched.
    /// </summary>
    internal static void RegisterWorldContent(
        VoxelPlay4WorldContentRegistry registry,
        Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> loadAuthoredDesigns)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (loadAuthoredDesigns == null) throw new ArgumentNullException(nameof(loadAuthoredDesigns));
        IReadOnlyList<BuiltInAssetEntry> environmentVoxels = BuiltInContentCatalog.BasicEnvironmentVoxels();
        for (int index = 0; index < environmentVoxels.Count; index++)
        {
            BuiltInAssetEntry entry = environmentVoxels[index];
            // entry is declared inside the loop body, so each lambda captures its own entry and
            // not the last one. The voxel is loaded only when the registry invokes the loader.
            registry.RegisterVoxelLoader(entry.Key, () => LoadPaletteVoxel(entry));
        }
        IReadOnlyList<BuiltInAssetEntry> earthBiomes = BuiltInContentCatalog.BasicEarthBiomes();
        for (int index = 0; index < earthBiomes.Count; index++)
        {
            BuiltInAssetEntry entry = earthBiomes[index];
            // Unlike voxel loading, a missing biome is not checked here; Resources.Load yields
            // null in that case.
            registry.RegisterBiomeLoader(entry.Key, () => Resources.Load<BiomeDefinition>(entry.ResourcePath));
        }
        IReadOnlyList<BuiltInAssetEntry> fiBiomes = BuiltInContentCatalog.FloatingIslandsBiomes();
        for (int index = 0; index < fiBiomes.Count; index++)
        {
            BuiltInAssetEntry entry = fiBiomes[index];
            registry.RegisterBiomeLoader(entry.Key, () => Resources.Load<BiomeDefinition>(entry.ResourcePath));
        }
        // The key lists are extracted once and shared by the contributions, the presets and the
        // tree-input capture. Array.AsReadOnly wrappers keep them from being changed through these
        // lists.
        IReadOnlyList<ContentKey> voxelKeys = ExtractKeys(environmentVoxels);
        IReadOnlyList<ContentKey> biomeKeys = ExtractKeys(earthBiomes);
        IReadOnlyList<ContentKey> fiBiomeKeys = ExtractKeys(fiBiomes);
        IReadOnlyList<BuiltInNaturalOreRule> naturalOreRules = BuiltInNaturalResourceProfile.Rules;
        // One override is made per natural ore rule, copied field by field in rule order. Only the
        // basic contribution receives them; the floating-islands contribution passes null.
        var oreOverrides = new VoxelPlay4BiomeOreOverride[naturalOreRules.Count];
        for (int index = 0; index < naturalOreRules.Count; index++)
        {
            BuiltInNaturalOreRule rule = naturalOreRules[index];
            oreOverrides[index] = new VoxelPlay4BiomeOreOverride(
                rule.BiomeKey,
                rule.OreVoxelKey,
                rule.ProbabilityMin,
                rule.ProbabilityMax,
                rule.DepthMin,
                rule.DepthMax,
                rule.VeinMinSize,
                rule.VeinMaxSize,
                rule.VeinsCountMin,
                rule.VeinsCountMax);
        }
        registry.RegisterContribution(new VoxelPlay4WorldContentContribution(
            BuiltInWorldPackIds.BasicWorldGeneration,
            voxelKeys,
            biomeKeys,
            default(ContentKey),
            null,
            null,
            oreOverrides,
            null));
        // The preset is built lazily. Authored designs and tree inputs load only when the registry
        // calls this lambda, not during registration. The registry itself is handed to
        // CaptureIfRequired together with the world-definition resolver.
        registry.RegisterPresetLoader(BuiltInWorldPackIds.BasicWorldGeneration, () =>
        {
            VoxelAuthoredDesignProfile authoredDesigns = loadAuthoredDesigns(
                BuiltInWorldPackIds.Basic,
                BuiltInWorldPackIds.BasicWorldGeneration);
            VoxelAuthoredTreeInputs authoredTreeInputs = IxdeZaAuthoredTreeInputs.CaptureIfRequired(
                authoredDesigns,
                registry,
                ResolveWorldDefinition,
                biomeKeys,
                default(ContentKey),
                biomeKeys,
                false,
                null,
                null,
                null);
            // The "authored:" path matches the Resources path that ResolveWorldDefinition loads.
            // This preset uses no default biome (default ContentKey) and includes both the cave
            // and sky-island profiles.
            return new VoxelPlay4WorldGenerationPreset(
                BuiltInWorldPackIds.BasicWorldGeneration,
                biomeKeys,
                default(ContentKey),
                2u,
                "ixdeza.bootstrap.vp4-basic-preset.v4",
                "authored:Worlds/BuiltIn/BuiltIn",
                null,
                null,
                null,
                biomeKeys,
                CreateStrataProfile(),
                CreateCaveProfile(),
                0,
                CreateSkyIslandProfile(),
                authoredDesigns,
                authoredTreeInputs,
                null);
        });

        registry.RegisterContribution(new VoxelPlay4WorldContentContribution(
            BuiltInWorldPackIds.FloatingIslandsWorldGeneration,
            voxelKeys,
            fiBiomeKeys,
            default(ContentKey),
            null,
            null,
            null,
            null));
        // Mirrors the basic preset loader but resolves the floating-islands world definition. It
        // also passes the forest biome where the basic loader passes default(ContentKey).
        registry.RegisterPresetLoader(BuiltInWorldPackIds.FloatingIslandsWorldGeneration, () =>
        {
            VoxelAuthoredDesignProfile authoredDesigns = loadAuthoredDesigns(
                BuiltInWorldPackIds.Basic,
                BuiltInWorldPackIds.FloatingIslandsWorldGeneration);
            VoxelAuthoredTreeInputs authoredTreeInputs = IxdeZaAuthoredTreeInputs.CaptureIfRequired(
                authoredDesigns,
                registry,
                ResolveFloatingIslandsWorldDefinition,
                fiBiomeKeys,
                BuiltInWorldPackIds.FloatingIslandsForestBiome,
                fiBiomeKeys,
                false,
                null,
                null,
                null);
            // Differs from the basic preset in three ways: the forest biome is the default biome,
            // and there is no cave profile and no sky-island profile. The strata profile is the
            // same.
            return new VoxelPlay4WorldGenerationPreset(
                BuiltInWorldPackIds.FloatingIslandsWorldGeneration,
                fiBiomeKeys,
                BuiltInWorldPackIds.FloatingIslandsForestBiome,
                1u,
                "ixdeza.bootstrap.vp4-floatingislands-preset.v1",
                "authored:Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/FloatingIslands",
                null,
                null,
                null,
                fiBiomeKeys,
                CreateStrataProfile(),
                null,
                0,
                null,
                authoredDesigns,
                authoredTreeInputs,
                null);
        });
    }

    /// <summary>
    /// Used as resolvers by CaptureIfRequired. Each call goes back to Resources.Load.
    /// </summary>
    static WorldDefinition ResolveWorldDefinition() =>
        Resources.Load<WorldDefinition>("Worlds/BuiltIn/BuiltIn");

    static WorldDefinition ResolveFloatingIslandsWorldDefinition() =>
        Resources.Load<WorldDefinition>(
            "Worlds/BuiltIn/Vendor/Worlds/FloatingIslands/FloatingIslands");

    /// <summary>
    /// Binds each built-in voxel-definition entry's resolved handle to its palette voxel. When an
    /// item builder is given and the key is not an internal authored voxel, it also declares an
    /// item block for the entry's item key, using the constant 64. Hidden shape states and open
    /// doors get voxel bindings but never items.
    /// </summary>
    public static void AppendBindings(
        FrozenContentRegistry content,
        ItemBlockCatalogBuilder items,
        ICollection<VoxelPlay4Binding> voxels)
    {
        foreach (BuiltInAssetEntry entry in BuiltInContentCatalog.Assets)
        {
            if (entry.Kind != ContentKind.VoxelDefinition) continue;
            ContentHandle content_handle = content.Resolve(entry.Key);
            voxels.Add(new VoxelPlay4Binding(content_handle, LoadPaletteVoxel(entry)));
            // Passing null for items, as AppendVoxelBindings does, yields voxel bindings only.
            if (items != null && !BuiltInShapeContentCatalog.IsInternalAuthoredVoxel(entry.Key))
                items.Declare(new ItemBlockBinding(
                    content.Resolve(entry.ItemKey),
                    content_handle,
                    64));
        }
        foreach (var state in BuiltInShapeContentCatalog.HiddenStates())
            voxels.Add(new VoxelPlay4Binding(content.Resolve(state.Key), LoadRuntimeShapeState(state)));
        foreach (var door in BuiltInDoorContentCatalog.Doors)
            voxels.Add(new VoxelPlay4Binding(content.Resolve(door.OpenKey), LoadRuntimeDoorState(door)));
    }

    /// <summary>
    /// The prefix checked here is the one given to every clone made by LoadPaletteVoxel,
    /// CreateShapeStateDefinition and LoadRuntimeDoorState. Ordinal comparison keeps the check
    /// culture-independent.
    /// </summary>
    static bool IsRuntimeShapeState(VoxelDefinition voxel)
    {
        return voxel != null && voxel.name.StartsWith("IxdeZa_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Scans the shape families for one whose Wall key equals this entry's key. Entries that are
    /// not a family's wall are loaded straight from Resources. Wall entries become a cached clone
    /// rebuilt as micro-voxel wall geometry.
    /// </summary>
    static VoxelDefinition LoadPaletteVoxel(BuiltInAssetEntry entry)
    {
        BuiltInShapeFamilyDescriptor? family = null;
        foreach (BuiltInShapeFamilyDescriptor descriptor in BuiltInShapeContentCatalog.Families())
        {
            if (descriptor.Wall != entry.Key) continue;
            family = descriptor;
            break;
        }
        if (!family.HasValue) return LoadVoxel(entry);

        // Unity's overloaded null check treats a destroyed object as null, so a destroyed cached
        // clone is rebuilt instead of returned.
        if (RuntimeShapeStates.TryGetValue(entry.Key, out VoxelDefinition existing) && existing != null)
            return existing;

        VoxelDefinition source = LoadVoxel(entry);
        VoxelDefinition voxel = UnityEngine.Object.Instantiate(source);
        voxel.name = "IxdeZa_" + family.Value.Material + "_Wall_default";
        // DontUnloadUnusedAsset keeps the clone alive through Resources.UnloadUnusedAssets.
        voxel.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Must run before ApplyRuntimeMicroGeometry. That method clears model, which is one of the
        // two places this method looks for a texture.
        PreserveCustomPresentationTexture(voxel);
        // The default palette wall uses the no-connections wall geometry.
        ApplyRuntimeMicroGeometry(voxel, VoxelPlay4MicroVoxelPrototypeFactory.CreateWall(
            VoxelPlay4WallConnections.None));
        RuntimeShapeStates[entry.Key] = voxel;
        return voxel;
    }

    public static void AppendVoxelBindings(
        FrozenContentRegistry content,
        ICollection<VoxelPlay4Binding> voxels)
    {
        AppendBindings(content, null, voxels);
    }

    /// <summary>
    /// Each built-in door yields two transitions, Open from closed to open and Close back, so
    /// capacity is the door count times two. Built-in doors use Resolve directly.
    /// IsekaiOpenableContent pairs are skipped whenever either side fails TryResolve or resolves to
    /// an invalid handle.
    /// </summary>
    public static FrozenVoxelStateTransitionCatalog CreateDoorTransitionCatalog(FrozenContentRegistry content)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        var transitions = new List<VoxelStateTransitionDefinition>(
            BuiltInDoorContentCatalog.Doors.Count * 2);
        foreach (BuiltInDoorStateDescriptor door in BuiltInDoorContentCatalog.Doors)
        {
            ContentHandle closed = content.Resolve(door.ClosedKey);
            ContentHandle open = content.Resolve(door.OpenKey);
            transitions.Add(new VoxelStateTransitionDefinition(closed, VoxelInteractionAction.Open, open));
            transitions.Add(new VoxelStateTransitionDefinition(open, VoxelInteractionAction.Close, closed));
        }
        foreach (System.Collections.Generic.KeyValuePair<ContentKey, ContentKey> pair in
                 IsekaiOpenableContent.Pairs)
        {
            if (!content.TryResolve(pair.Key, out ContentHandle closed)
                || !closed.IsValid
                || !content.TryResolve(pair.Value, out ContentHandle open)
                || !open.IsValid) continue;
            transitions.Add(new VoxelStateTransitionDefinition(closed, VoxelInteractionAction.Open, open));
            transitions.Add(new VoxelStateTransitionDefinition(open, VoxelInteractionAction.Close, closed));
        }
        return new FrozenVoxelStateTransitionCatalog(transitions);
    }

    /// <summary>
    /// A placed key is kept only if it resolves and every one of its facing keys resolves to a
    /// valid handle. Because resolved is part of the loop condition, the loop stops at the first
    /// failure. A facing list with no keys leaves resolved true, so such an entry is added with an
    /// empty array.
    /// </summary>
    public static FrozenVoxelFacingPlacementCatalog CreateFacingPlacementCatalog(FrozenContentRegistry content)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        var entries = new List<System.Collections.Generic.KeyValuePair<ContentHandle,
            System.Collections.Generic.IReadOnlyList<ContentHandle>>>();
        foreach (System.Collections.Generic.KeyValuePair<ContentKey, System.Collections.Generic.IReadOnlyList<ContentKey>>
                 pair in IsekaiOpenableContent.Facings)
        {
            if (!content.TryResolve(pair.Key, out ContentHandle placed) || !placed.IsValid) continue;
            var facings = new ContentHandle[pair.Value.Count];
            bool resolved = true;
            for (int index = 0; index < facings.Length && resolved; index++)
                resolved = content.TryResolve(pair.Value[index], out facings[index]) && facings[index].IsValid;
            if (resolved)
                entries.Add(new System.Collections.Generic.KeyValuePair<ContentHandle,
                    System.Collections.Generic.IReadOnlyList<ContentHandle>>(placed, facings));
        }
        return new FrozenVoxelFacingPlacementCatalog(content, entries);
    }

    /// <summary>
    /// Builds, for each shape family, a variant family, its placement entries and its drops. It
    /// then builds the contact surfaces that non-structural voxels offer to fences and walls.
    /// chunkEdge feeds the grid layout.
    /// </summary>
    public static FrozenVoxelShapePlacementCatalog CreateShapePlacementCatalog(
        FrozenContentRegistry content,
        int chunkEdge,
        IEnumerable<VoxelPlay4Binding> voxelBindings = null)
    {
        if (content == null) throw new ArgumentNullException(nameof(content));
        var families = new List<VoxelShapeVariantFamily>();
        var placements = new List<VoxelShapePlacementDefinition>();
        var drops = new List<VoxelShapeDropDefinition>();
        foreach (BuiltInShapeFamilyDescriptor descriptor in BuiltInShapeContentCatalog.Families())
        {
            // 40 stair handles = 5 shapes × 2 inversions × 4 yaws. The index is shape*8 +
            // inverted*4 + yaw; for example, shape 2, inverted, yaw 3 gives 16 + 4 + 3 = 23. Index
            // 0 is shape 0, not inverted, yaw 0.
            var stairs = new ContentHandle[40];
            for (int shape = 0; shape <= 4; shape++)
            for (int inverted = 0; inverted <= 1; inverted++)
            for (int yaw = 0; yaw <= 3; yaw++)
            {
                int index = shape * 8 + inverted * 4 + yaw;
                stairs[index] = content.Resolve(descriptor.StairState((BuiltInStairShapeKind)(byte)shape,
                    inverted != 0, yaw));
            }
            // Fence and wall states are indexed by their mask value, 0 through 15, so each array
            // holds 16 handles.
            var fences = new ContentHandle[16];
            for (int index = 0; index < fences.Length; index++)
                fences[index] = content.Resolve(descriptor.FenceState(index));
            var walls = new ContentHandle[16];
            for (int index = 0; index < walls.Length; index++)
                walls[index] = content.Resolve(descriptor.WallState(index));
            var family = new VoxelShapeVariantFamily(
                content.Resolve(descriptor.Block),
                content.Resolve(descriptor.Slab),
                content.Resolve(descriptor.SlabTop),
                stairs,
                fences,
                walls);
            families.Add(family);
            // Only the slab placement carries a merged handle, the state it becomes when a second
            // slab is added. The stairs, fence and wall placements use the index-0 state as their
            // entry and pass a default handle.
            ContentHandle merged = content.Resolve(descriptor.SlabMerged);
            placements.Add(new VoxelShapePlacementDefinition(
                family.LowerSlab,
                VoxelShapePlacementKind.Slab,
                family,
                merged));
            placements.Add(new VoxelShapePlacementDefinition(
                family.Stairs[0],
                VoxelShapePlacementKind.Stairs,
                family,
                default(ContentHandle)));
            placements.Add(new VoxelShapePlacementDefinition(
                family.Fences[0],
                VoxelShapePlacementKind.Fence,
                family,
                default(ContentHandle)));
            placements.Add(new VoxelShapePlacementDefinition(
                family.Walls[0],
                VoxelShapePlacementKind.Wall,
                family,
                default(ContentHandle)));
            // Each slab half drops one slab item, and the merged slab drops two. Every stair,
            // fence and wall variant drops one item of its own kind. The full block gets no drop
            // entry here.
            ContentHandle slabItem = content.Resolve(descriptor.SlabItem);
            drops.Add(new VoxelShapeDropDefinition(family.LowerSlab, slabItem, 1));
            drops.Add(new VoxelShapeDropDefinition(family.UpperSlab, slabItem, 1));
            drops.Add(new VoxelShapeDropDefinition(merged, slabItem, 2));
            ContentHandle stairsItem = content.Resolve(descriptor.StairsItem);
            for (int index = 0; index < family.Stairs.Count; index++)
                drops.Add(new VoxelShapeDropDefinition(family.Stairs[index], stairsItem, 1));
            ContentHandle fenceItem = content.Resolve(descriptor.FenceItem);
            for (int index = 0; index < family.Fences.Count; index++)
                drops.Add(new VoxelShapeDropDefinition(family.Fences[index], fenceItem, 1));
            ContentHandle wallItem = content.Resolve(descriptor.WallItem);
            for (int index = 0; index < family.Walls.Count; index++)
                drops.Add(new VoxelShapeDropDefinition(family.Walls[index], wallItem, 1));
        }

        var fenceConnections = new List<VoxelFenceConnection>();
        foreach (System.Collections.Generic.KeyValuePair<ContentKey, ContentKey> pair
            in BuiltInShapeContentCatalog.FenceConnections())
            fenceConnections.Add(new VoxelFenceConnection(
                content.Resolve(pair.Key),
                content.Resolve(pair.Value)));
        // With no bindings supplied, this loads or creates the whole palette again through
        // AppendVoxelBindings. Passing the bindings already built skips that pass; the runtime
        // clones come from the shared cache either way.
        if (voxelBindings == null)
        {
            var bindings = new List<VoxelPlay4Binding>();
            AppendVoxelBindings(content, bindings);
            voxelBindings = bindings;
        }
        // Fence and wall states are left out of the contact surfaces. Every other bound voxel,
        // including slabs and stairs, gets a surface, even when its mask is None.
        var structuralIds = new HashSet<ContentHandle>();
        for (int familyIndex = 0; familyIndex < families.Count; familyIndex++)
        {
            VoxelShapeVariantFamily family = families[familyIndex];
            for (int index = 0; index < family.Fences.Count; index++)
                structuralIds.Add(family.Fences[index]);
            for (int index = 0; index < family.Walls.Count; index++)
                structuralIds.Add(family.Walls[index]);
        }
        var surfaces = new List<VoxelShapeConnectionSurface>();
        foreach (VoxelPlay4Binding binding in voxelBindings)
            if (!structuralIds.Contains(binding.Content))
                surfaces.Add(new VoxelShapeConnectionSurface(
                    binding.Content,
                    GetContactFaces(binding.Definition)));
        var graph = new FrozenVoxelShapeGraph(content, families, fenceConnections, surfaces);
        return new FrozenVoxelShapePlacementCatalog(
            content,
            graph,
            new VoxelGridLayout(chunkEdge),
            placements,
            drops);
    }

    /// <summary>
    /// Only cube-like render types, or a fluid that generates colliders, can offer contact faces. A
    /// plain cube without micro voxels touches on all four horizontal sides. With micro voxels, a
    /// side survives only if every cell of that boundary layer is occupied. Here x=0 is West, x=15
    /// is East, z=0 is North and z=15 is South, with a as the vertical index.
    /// </summary>
    static VoxelFenceMask GetContactFaces(VoxelDefinition definition)
    {
        bool contractedCube =
            definition.renderType == RenderType.Cube
            || definition.renderType == RenderType.CubeWithMask
            || definition.renderType == RenderType.CutOutCube
            || definition.renderType == RenderType.CutOutCubeInverted
            || (definition.renderType == RenderType.Fluid && definition.generateColliders);
        if (!contractedCube) return VoxelFenceMask.None;
        MicroVoxels geometry = definition.microVoxels;
        if (!definition.usesMicroVoxels) return VoxelFenceMask.North
            | VoxelFenceMask.South
            | VoxelFenceMask.West
            | VoxelFenceMask.East;
        VoxelFenceMask faces = VoxelFenceMask.North
            | VoxelFenceMask.South
            | VoxelFenceMask.West
            | VoxelFenceMask.East;
        // The scan assumes 16 cells per axis. One empty cell anywhere on a boundary layer clears
        // that side; for example, an empty cell at (0, 7, 3) removes West.
        const int max = 15;
        for (int a = 0; a <= max; a++)
            for (int b = 0; b <= max; b++)
            {
                if (!geometry.IsOccupied(0, a, b)) faces &= ~VoxelFenceMask.West;
                if (!geometry.IsOccupied(max, a, b)) faces &= ~VoxelFenceMask.East;
                if (!geometry.IsOccupied(b, a, 0)) faces &= ~VoxelFenceMask.North;
                if (!geometry.IsOccupied(b, a, max)) faces &= ~VoxelFenceMask.South;
            }
        return faces;
    }

    /// <summary>
    /// Cached counterpart of CreateShapeStateDefinition. Repeat calls return the same instance
    /// unless it was destroyed.
    /// </summary>
    static VoxelDefinition LoadRuntimeShapeState(BuiltInShapeStateDescriptor state)
    {
        if (RuntimeShapeStates.TryGetValue(state.Key, out VoxelDefinition definition) && definition != null)
            return definition;

        VoxelDefinition voxel = CreateShapeStateDefinition(state);
        RuntimeShapeStates[state.Key] = voxel;
        return voxel;
    }

    /// <summary>
    /// Builds a new instance on every call without caching it. The name is made from every state
    /// field, so each distinct state gets a distinct name carrying the runtime prefix.
    /// </summary>
    public static VoxelDefinition CreateShapeStateDefinition(
        BuiltInShapeStateDescriptor state)
    {
        VoxelDefinition source = LoadVoxel(FindSingleAsset(state.SourceVoxelKey));
        VoxelDefinition voxel = UnityEngine.Object.Instantiate(source);
        voxel.name = "IxdeZa_" + state.Material + "_"
            + state.Kind + "_" + state.StairShape + "_"
            + (state.Inverted ? "top" : "bottom") + "_" + state.YawQuarterTurns
            + "_" + state.FenceMask;
        voxel.hideFlags = HideFlags.DontUnloadUnusedAsset;
        switch (state.Kind)
        {
            // A slab drops the clone's micro voxels and copies the source's opacity. Apart from
            // that it keeps the source's rendering.
            case BuiltInShapeStateKind.Slab:
                voxel.microVoxels = null;
                voxel.opaque = source.opaque;
                break;
            case BuiltInShapeStateKind.Stair:
                ApplyRuntimeMicroGeometry(voxel, VoxelPlay4MicroVoxelPrototypeFactory.CreateStairs(
                    state.Inverted,
                    (int)state.YawQuarterTurns,
                    (VoxelPlay4StairShape)state.StairShape));
                break;
            case BuiltInShapeStateKind.Fence:
                // The fence mask is cast numerically, so mask bits map one-to-one onto
                // VoxelPlay4FenceConnections. The wall case below casts the same way.
                ApplyRuntimeMicroGeometry(voxel, VoxelPlay4MicroVoxelPrototypeFactory.CreateFence(
                    (VoxelPlay4FenceConnections)(int)state.FenceMask));
                break;
            case BuiltInShapeStateKind.Wall:
                // As in LoadPaletteVoxel, the texture is captured before ApplyRuntimeMicroGeometry
                // clears model.
                PreserveCustomPresentationTexture(voxel);
                ApplyRuntimeMicroGeometry(voxel, VoxelPlay4MicroVoxelPrototypeFactory.CreateWall(
                    (VoxelPlay4WallConnections)(int)state.FenceMask));
                break;
            // An unknown state kind throws, and nothing is cached because caching happens in the
            // caller.
            default:
                throw new ArgumentOutOfRangeException(nameof(state));
        }
        return voxel;
    }

    /// <summary>
    /// Clones the closed door voxel and gives it a copy of its model, turned about Y by
    /// OpenYawDegrees. The result is cached under the open key. A closed voxel with neither model
    /// nor prefab throws.
    /// </summary>
    static VoxelDefinition LoadRuntimeDoorState(BuiltInDoorStateDescriptor door)
    {
        if (RuntimeShapeStates.TryGetValue(door.OpenKey, out VoxelDefinition existing) && existing != null)
            return existing;

        VoxelDefinition closed = LoadVoxel(FindSingleAsset(door.ClosedKey));
        VoxelDefinition open = UnityEngine.Object.Instantiate(closed);
        open.name = "IxdeZa_Door_open_" + closed.name;
        open.hideFlags = HideFlags.DontUnloadUnusedAsset;

        GameObject sourceModel = closed.model != null ? closed.model : closed.prefab;
        if (sourceModel == null)
            throw new InvalidOperationException("Door source voxel has no model: " + door.ClosedKey);

        Quaternion originalLocalRotation = sourceModel.transform.localRotation;
        // The copy is parented under the inactive hidden host with worldPositionStays false. It
        // therefore keeps the source's local transform and does not appear as an active scene
        // object.
        GameObject openModel = UnityEngine.Object.Instantiate(sourceModel, GetRuntimeDoorModelHost(), false);
        openModel.name = "IxdeZa_Door_open_model_" + sourceModel.name;
        openModel.hideFlags = HideFlags.HideAndDontSave;
        // The yaw is multiplied on the left, so it turns the model about its parent's Y axis on
        // top of its original local rotation. For example, 90 adds a quarter turn.
        openModel.transform.localRotation = Quaternion.Euler(0f, door.OpenYawDegrees, 0f) * originalLocalRotation;
        // Model and prefab both point at the rotated copy. The voxel rotation is copied from the
        // closed voxel so both states share one orientation.
        open.model = openModel;
        open.prefab = openModel;
        open.rotation = closed.rotation;
        RuntimeShapeStates[door.OpenKey] = open;
        return open;
    }

    /// <summary>
    /// Created on first use and recreated if Unity has destroyed it, since the null check also
    /// covers destroyed objects. HideAndDontSave keeps it out of the hierarchy and out of saved
    /// scenes.
    /// </summary>
    static Transform GetRuntimeDoorModelHost()
    {
        if (_runtimeDoorModelHost != null) return _runtimeDoorModelHost;
        var host = new GameObject("IxdeZa_RuntimeDoorModelHost")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        host.SetActive(false);
        _runtimeDoorModelHost = host.transform;
        return _runtimeDoorModelHost;
    }

    /// <summary>
    /// Only acts when the voxel has no side texture. It looks through the prefab, or else the
    /// model, across renderers including inactive children. For each material it tries "_BaseMap"
    /// first and then mainTexture, and only accepts a Texture2D.
    /// </summary>
    static void PreserveCustomPresentationTexture(VoxelDefinition voxel)
    {
        if (voxel == null || voxel.textureSide != null) return;

        GameObject surface = voxel.prefab != null ? voxel.prefab : voxel.model;
        Texture2D texture = null;
        if (surface != null)
        {
            Renderer[] renderers = surface.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                for (int j = 0; j < materials.Length; j++)
                {
                    Material material = materials[j];
                    if (material == null) continue;
                    Texture candidate = material.HasProperty("_BaseMap")
                        ? material.GetTexture("_BaseMap")
                        : null;
                    if (candidate == null) candidate = material.mainTexture;
                    if (candidate is Texture2D found)
                    {
                        texture = found;
                        break;
                    }
                }
            }
        }
        // Falls back to textureSample and throws if that is also missing, because micro-voxel
        // geometry needs a texture to project.
        if (texture == null) texture = voxel.textureSample;
        if (texture == null)
            throw new InvalidOperationException(
                "Custom shape has no texture that can be projected to runtime micro geometry: " + voxel.name);

        // The same texture is put on all six faces and the sample, so every face of the micro
        // geometry shows it.
        voxel.textureTop = texture;
        voxel.textureSide = texture;
        voxel.textureRight = texture;
        voxel.textureForward = texture;
        voxel.textureLeft = texture;
        voxel.textureBottom = texture;
        voxel.textureSample = texture;
    }

    /// <summary>
    /// Renders the voxel as CubeWithMask from micro voxels, with opacity taken as a proportion of
    /// the geometry. No face occludes its neighbour, because the shape is partial. Model,
    /// GameObject creation, colliders and instancing are turned off, and rotation and wall
    /// placement are disabled.
    /// </summary>
    static void ApplyRuntimeMicroGeometry(VoxelDefinition voxel, MicroVoxels geometry)
    {
        voxel.renderType = RenderType.CubeWithMask;
        voxel.smoothGeometry = SmoothGeometryMode.Off;
        voxel.microVoxels = geometry;
        voxel.opaque = geometry.GetOpaqueProportional();
        voxel.occludesTop = false;
        voxel.occludesBottom = false;
        voxel.occludesLeft = false;
        voxel.occludesRight = false;
        voxel.occludesForward = false;
        voxel.occludesBack = false;
        voxel.model = null;
        voxel.createGameObject = false;
        voxel.generateCollider = false;
        voxel.generateColliders = false;
        voxel.gpuInstancing = false;
        voxel.navigatable = true;
        voxel.allowsTextureRotation = false;
        voxel.rotationAffectsGeometryOnly = false;
        voxel.placeOnWall = false;
    }

    /// <summary>
    /// Copies the keys into a new array in entry order and wraps it read-only.
    /// </summary>
    static IReadOnlyList<ContentKey> ExtractKeys(IReadOnlyList<BuiltInAssetEntry> entries)
    {
        var keys = new ContentKey[entries.Count];
        for (int index = 0; index < entries.Count; index++) keys[index] = entries[index].Key;
        return Array.AsReadOnly(keys);
    }

    /// <summary>
    /// Shared cache for wall clones, hidden shape states and open doors, keyed by content key.
    /// Nothing in this class removes entries; stale ones are replaced only when Unity reports them
    /// destroyed.
    /// </summary>
    static readonly Dictionary<ContentKey, VoxelDefinition> RuntimeShapeStates =
        new Dictionary<ContentKey, VoxelDefinition>();

    /// <summary>
    /// Linear scan over the whole catalog. It throws when the key matches no entry and also when it
    /// matches more than one, so a duplicated key never silently picks one.
    /// </summary>
    static BuiltInAssetEntry FindSingleAsset(ContentKey key)
    {
        BuiltInAssetEntry found = null;
        IReadOnlyList<BuiltInAssetEntry> assets = BuiltInContentCatalog.Assets;
        for (int index = 0; index < assets.Count; index++)
        {
            if (assets[index].Key != key) continue;
            if (found != null) throw new InvalidOperationException("Sequence contains more than one matching element");
            found = assets[index];
        }
        if (found == null) throw new InvalidOperationException("Sequence contains no matching element");
        return found;
    }
}
}
