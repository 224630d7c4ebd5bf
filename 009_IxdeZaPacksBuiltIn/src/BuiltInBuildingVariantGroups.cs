/*
 * Sorts the voxel states of each built-in material family into shape groups (slab, stairs, fence,
 * wall, pillar), ties each group to one item key, and maps any member voxel back to its group.
 * Groups is built once from Create, which walks BuiltInShapeContentCatalog.Families. ByVoxel is
 * built from Groups, so it must stay declared after Groups, because static initializers run in
 * textual order. TryGet reads only that index.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn;

public static class BuiltInBuildingVariantGroups
{
    public sealed class Group
    {
        public string Key { get; }

        public string Material { get; }

        public string Shape { get; }

        public ContentKey Item { get; }

        public IReadOnlyList<ContentKey> Members { get; }

        internal Group(
            string material,
            string shape,
            ContentKey item,
            IEnumerable<ContentKey> members)
        {
            // For material m and shape "wall" the key is "built_in:building_family/m/wall".
            Key = "built_in:building_family/" + material + "/" + shape;
            Material = material;
            Shape = shape;
            Item = item;

            // Duplicate members collapse here. Sorting by ordinal Value then gives Members an
            // order that does not depend on input or hash order.
            var unique = new HashSet<ContentKey>(members);
            var sorted = new ContentKey[unique.Count];
            unique.CopyTo(sorted);
            Array.Sort(
                sorted,
                static (a, b) => StringComparer.Ordinal.Compare(a.Value, b.Value));
            Members = Array.AsReadOnly(sorted);
        }
    }

    public static IReadOnlyList<Group> Groups { get; } = CreateGroups();

    private static readonly IReadOnlyDictionary<ContentKey, Group> ByVoxel =
        CreateByVoxel(Groups);

    public static bool TryGet(
        ContentKey voxel,
        out Group group)
    {
        // Gives false and a null group when the voxel belongs to no group.
        return ByVoxel.TryGetValue(voxel, out group!);
    }

    private static IReadOnlyList<Group> CreateGroups()
    {
        var list = new List<Group>();
        foreach (var group in Create())
        {
            list.Add(group);
        }

        // Callers get a read-only wrapper over a private array, so the list cannot be changed from
        // outside.
        return Array.AsReadOnly(list.ToArray());
    }

    private static IReadOnlyDictionary<ContentKey, Group> CreateByVoxel(
        IReadOnlyList<Group> groups)
    {
        var result = new Dictionary<ContentKey, Group>();
        for (var index = 0; index < groups.Count; index++)
        {
            var group = groups[index];
            foreach (var key in group.Members)
            {
                // Dictionary.Add throws if a voxel appears in two groups, so any overlap between
                // groups makes type initialization fail on first use.
                result.Add(key, group);
            }
        }

        return result;
    }

    private static IEnumerable<Group> Create()
    {
        foreach (var family in BuiltInShapeContentCatalog.Families())
        {
            yield return new Group(
                family.Material,
                "slab",
                family.SlabItem,
                new[]
                {
                    family.Slab,
                    family.SlabTop,
                    family.SlabMerged
                });

            // 5 shapes × 2 inversions × 4 facings = 40 states, which fills the array exactly as
            // stairIndex runs from 0 to 39.
            var stairMembers = new ContentKey[40];
            var stairIndex = 0;
            for (byte shape = 0; shape < 5; shape++)
            {
                foreach (var inverted in new[] { false, true })
                {
                    for (var facing = 0; facing < 4; facing++)
                    {
                        stairMembers[stairIndex++] = family.StairState(
                            (BuiltInStairShapeKind)shape,
                            inverted,
                            facing);
                    }
                }
            }

            yield return new Group(
                family.Material,
                "stairs",
                family.StairsItem,
                stairMembers);

            // FenceState is asked for indexes 0 through 15, one per array slot; the wall loop
            // below does the same with WallState.
            ContentKey[] fences = new ContentKey[16];
            for (int index = 0; index < 16; index++)
            {
                fences[index] = family.FenceState(index);
            }

            yield return new Group(
                family.Material,
                "fence",
                family.FenceItem,
                fences);

            ContentKey[] walls = new ContentKey[16];
            for (int index = 0; index < 16; index++)
            {
                walls[index] = family.WallState(index);
            }

            yield return new Group(
                family.Material,
                "wall",
                family.WallItem,
                walls);

            // The pillar item and its single voxel are built by parsing key text from the material
            // name rather than read from family members.
            yield return new Group(
                family.Material,
                "pillar",
                ContentKey.Parse(
                    "built_in:item/" +
                    family.Material + "/pillar"),
                new[]
                {
                    ContentKey.Parse(
                        "built_in:voxel/" +
                        family.Material + "/pillar")
                });
        }
    }
}
