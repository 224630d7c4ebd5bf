using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The prepare phase's searches of the natural terrain around the player for the ores and
    /// basic items its resource chain starts from.
    /// </summary>
    public sealed partial class IxdeZaPersistenceRestartProbe
    {
        /// <summary>How far from the player's feet the bounded natural searches look, in cells.</summary>
        private const int NaturalSearchRadiusCells = 64;

        /// <summary>
        /// Two Basic Gold ores and one Coal that the terrain generated within the bounded search
        /// area around the player.
        /// </summary>
        private static bool TryFindNaturalCraftingOres(
            IxdeZaOfflineCompositionRoot root,
            out VoxelAddress firstGold,
            out VoxelAddress secondGold,
            out VoxelAddress coal)
        {
            Vector3 feet = root.Controller.transform.position;
            List<VoxelAddress> gold = IxdeZaProbeNaturalResourceSearch.FindCells(root, feet, NaturalSearchRadiusCells,
                int.MinValue, int.MaxValue, new int[] { FindBuiltInVoxelByItem(BuiltInCraftingContent.GoldOreItemKey).index }, false, 2);
            List<VoxelAddress> fuel = IxdeZaProbeNaturalResourceSearch.FindCells(root, feet, NaturalSearchRadiusCells,
                int.MinValue, int.MaxValue, new int[] { FindBuiltInVoxelByItem(BuiltInCraftingContent.CoalItemKey).index }, false, 1);
            firstGold = gold.Count > 0 ? gold[0] : default;
            secondGold = gold.Count > 1 ? gold[1] : default;
            coal = fuel.Count > 0 ? fuel[0] : default;
            return gold.Count == 2 && fuel.Count == 1;
        }

        /// <summary>
        /// The first natural surface block around the player whose item twin the active pack
        /// holds, searched ring by ring out to 16 cells with one frame per ring.
        /// </summary>
        private static IEnumerator FindNaturalBasicResources(
            IxdeZaOfflineCompositionRoot root,
            NaturalBasicResourceSearchResult result)
        {
            VoxelPlay4Backend backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            Vector3 feet = root.Controller.transform.position;
            int centerX = Mathf.FloorToInt(feet.x);
            int centerZ = Mathf.FloorToInt(feet.z);
            result.Found = false;
            for (int ring = 0; ring <= 16; ring++)
            {
                for (int z = centerZ - ring; z <= centerZ + ring; z++)
                {
                    for (int x = centerX - ring; x <= centerX + ring; x++)
                    {
                        if (Math.Max(Math.Abs(x - centerX), Math.Abs(z - centerZ)) != ring)
                        {
                            continue;
                        }
                        int surface = Mathf.FloorToInt(root.Environment.GetTerrainHeight(x + 0.5, z + 0.5, false));
                        for (int y = surface + 1; y >= surface - 2; y--)
                        {
                            if (!root.Environment.GetVoxelIndex(new Vector3d(x + 0.5, y + 0.5, z + 0.5), out VoxelChunk chunk, out int index, false) ||
                                !chunk.isPopulated || !chunk.voxels[index].hasContent)
                            {
                                continue;
                            }
                            if (root.TryGetAddress(chunk, index, out VoxelAddress address) &&
                                backend.TryRead(address, out VoxelValue value) && !value.IsEmpty)
                            {
                                string voxelKey = root.Content.GetDeclaration(value.Content).Key.Value;
                                ContentKey itemKey = ContentKey.Parse(voxelKey.Replace(":voxel/", ":item/"));
                                if (root.Content.TryResolve(itemKey, out ContentHandle item) &&
                                    root.Content.GetDeclaration(item).Kind == ContentKind.Item)
                                {
                                    result.Found = true;
                                    result.BasicItemId = itemKey.Value;
                                    result.InitialNodeStateKey = voxelKey;
                                    yield break;
                                }
                            }
                            break;
                        }
                    }
                }
                yield return null;
            }
        }

        /// <summary>The first exposed natural ore within the bounded search area around the player's feet.</summary>
        private static NaturalOreTarget FirstExposedOreFromSaveFeet(IxdeZaOfflineCompositionRoot root)
        {
            return FirstExposedOreFromCenter(root, int.MinValue, int.MaxValue, NaturalSearchRadiusCells,
                root.Controller.transform.position);
        }

        /// <summary>
        /// The first exposed natural ore whose cell lies between minY and maxY and within radius
        /// cells of the centre horizontally, with the ore's voxel content key as its state.
        /// </summary>
        private static NaturalOreTarget FirstExposedOreFromCenter(
            IxdeZaOfflineCompositionRoot root,
            int minY,
            int maxY,
            int radius,
            Vector3 center)
        {
            List<VoxelAddress> found = IxdeZaProbeNaturalResourceSearch.FindCells(root, center, radius, minY, maxY,
                IxdeZaProbeNaturalResourceSearch.NaturalOreVoxelIndices(), true, 1);
            if (found.Count == 0 ||
                !GetPrivateField<VoxelPlay4Backend>(root, "_backend").TryRead(found[0], out VoxelValue value) ||
                value.IsEmpty)
            {
                return default(NaturalOreTarget);
            }
            string voxelKey = root.Content.GetDeclaration(value.Content).Key.Value;
            return new NaturalOreTarget
            {
                Found = true,
                Anchor = found[0],
                Id = voxelKey.Replace(":voxel/", ":item/"),
                OreState = voxelKey
            };
        }

        /// <summary>The largest station distance any crafting recipe of the active pack allows, in whole cells.</summary>
        private static int MaximumRecipeRangeCells(IxdeZaOfflineCompositionRoot root)
        {
            ActiveWorldPackSet pack = GetPrivateField<ActiveWorldPackSet>(root, "_activePack");
            return pack == null ? 0 : pack.CraftingRecipes
                .Select(recipe => Mathf.CeilToInt(recipe.MaxStationDistance))
                .DefaultIfEmpty(0)
                .Max();
        }

        /// <summary>
        /// Names the active pack's crafting recipes that a "&lt;operation&gt; &lt;field&gt;=&lt;key&gt;"
        /// query points at: those whose recipe, station, result or ingredient key starts with the
        /// key, each as recipe-&gt;result x quantity. Null when the key is empty or nothing matches.
        /// </summary>
        private static string DescribeMaterialOperations(IxdeZaOfflineCompositionRoot root, string query)
        {
            int separator = query.IndexOf(' ');
            string operation = separator < 0 ? query : query.Substring(0, separator);
            int equals = query.IndexOf('=');
            string key = equals < 0 ? string.Empty : query.Substring(equals + 1).Trim();
            ActiveWorldPackSet pack = GetPrivateField<ActiveWorldPackSet>(root, "_activePack");
            if (key.Length == 0 || pack == null)
            {
                return null;
            }
            Func<ContentHandle, string> keyOf = handle => handle.IsValid
                ? root.Content.GetDeclaration(handle).Key.Value
                : string.Empty;
            Func<ContentHandle, bool> matches = handle => keyOf(handle).StartsWith(key, StringComparison.Ordinal);
            string[] recipes = pack.CraftingRecipes
                .Where(recipe => matches(recipe.Recipe) || matches(recipe.RequiredStation) || matches(recipe.ResultItem) ||
                    recipe.Ingredients.Any(ingredient => matches(ingredient.Item)))
                .Select(recipe => keyOf(recipe.Recipe) + "->" + keyOf(recipe.ResultItem) + " x" + recipe.ResultQuantity)
                .ToArray();
            return recipes.Length == 0 ? null : operation + ":" + string.Join(",", recipes);
        }
    }
}
