/*
 * Builds a crafting substitution catalog from fixed lists of interchangeable plank, log and stone
 * item keys, plus the fuel group from IsekaiMaterialContent. Each list mixes built_in and isekai
 * keys. Every key is resolved against a frozen content registry, and only keys that resolve to a
 * valid handle join their group. As a result, the same catalog code works whichever packs are
 * loaded.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>MW-BP-02 built-in interchangeability groups for timber planks, timber
/// logs and stone. A group whose item set is absent from the resolved content is
/// simply not registered.</summary>
public static class BuiltInCraftingSubstitutions
{
    /// <summary>
    /// Group keys name the catalog groups. They are separate from the item keys listed below.
    /// </summary>
    public static readonly ContentKey GroupTimberPlank = ContentKey.Parse("ixdeza:group/timber/plank");
    public static readonly ContentKey GroupTimberLog = ContentKey.Parse("ixdeza:group/timber/log");
    public static readonly ContentKey GroupStone = ContentKey.Parse("ixdeza:group/stone");

    /// <summary>
    /// Handles join the group in this list order, skipping any key that does not resolve.
    /// </summary>
    public static readonly IReadOnlyList<ContentKey> PlankItemKeys = Array.AsReadOnly(new[]
    {
        ContentKey.Parse("built_in:item/timber/forest/plank"),
        ContentKey.Parse("built_in:item/timber/grassforest/plank"),
        ContentKey.Parse("built_in:item/timber/savannah/plank"),
        ContentKey.Parse("built_in:item/timber/snow/plank"),
        ContentKey.Parse("built_in:item/timber/ancient/plank"),
        ContentKey.Parse("built_in:item/timber/moss/plank"),
        ContentKey.Parse("built_in:item/timber/hqforest/plank"),
        ContentKey.Parse("built_in:item/timber/hqforest2/plank"),
        ContentKey.Parse("isekai:item/maple_plank"),
        ContentKey.Parse("isekai:item/bamboo_plank"),
        ContentKey.Parse("isekai:item/shrine_timber")
    });

    // Excludes palms: palm stem is not a crafting log substitute.
    public static readonly IReadOnlyList<ContentKey> LogItemKeys = Array.AsReadOnly(new[]
    {
        ContentKey.Parse("built_in:item/vp/worlds/earth/trees/foresttree/voxelforestbark"),
        ContentKey.Parse("built_in:item/vp/worlds/earth/trees/grassforesttree/voxeltree1bark"),
        ContentKey.Parse("built_in:item/vp/worlds/earth/trees/savannahtree/savannahtreebark"),
        ContentKey.Parse("built_in:item/vp/worlds/earth/trees/snowtree/snowtreebark"),
        ContentKey.Parse("built_in:item/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelancientbark"),
        ContentKey.Parse("built_in:item/vp/worlds/floatingislands/trees/foresttree/fi_hq_voxelmossbark"),
        ContentKey.Parse("built_in:item/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark"),
        ContentKey.Parse("built_in:item/vp/worlds/hqforest/trees/foresttree/hq_voxelforestbark2"),
        ContentKey.Parse("isekai:item/maple_log"),
        ContentKey.Parse("isekai:item/bamboo_culm")
    });

    /// <summary>
    /// If only some of these keys resolve, for example the two built_in stones without the isekai
    /// pack, the group is registered with just those.
    /// </summary>
    public static readonly IReadOnlyList<ContentKey> StoneItemKeys = Array.AsReadOnly(new[]
    {
        ContentKey.Parse("built_in:item/stone/block"),
        ContentKey.Parse("built_in:item/sandstone/block"),
        ContentKey.Parse("isekai:item/shrine_stone")
    });

    /// <summary>
    /// Returns a new catalog on every call. The registry is only read.
    /// </summary>
    public static CraftingSubstitutionCatalog CreateCatalog(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        var catalog = new CraftingSubstitutionCatalog();
        // Groups are registered in a fixed order: planks, logs, stone, then fuel.
        RegisterGroupIfAny(catalog, content, GroupTimberPlank, PlankItemKeys);
        RegisterGroupIfAny(catalog, content, GroupTimberLog, LogItemKeys);
        RegisterGroupIfAny(catalog, content, GroupStone, StoneItemKeys);
        // MW-BP-06: fuel is an interchangeability group too.
        RegisterGroupIfAny(catalog, content, IsekaiMaterialContent.GroupFuel, IsekaiMaterialContent.FuelItemKeys);
        return catalog;
    }

    private static void RegisterGroupIfAny(CraftingSubstitutionCatalog catalog, FrozenContentRegistry content,
        ContentKey groupKey, IReadOnlyList<ContentKey> keys)
    {
        var handles = new List<ContentHandle>();
        for (var index = 0; index < keys.Count; index++)
        {
            // A handle is kept only when the lookup succeeds and the handle itself is valid.
            if (content.TryResolve(keys[index], out var handle) && handle.IsValid) handles.Add(handle);
        }
        // An empty group is never handed to the catalog.
        if (handles.Count > 0) catalog.RegisterGroup(groupKey, handles);
    }
}
