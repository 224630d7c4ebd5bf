using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The ores that a crafting recipe needs (two Basic Gold ores and one Coal), as the prepare
    /// phase's bounded search found them in the natural terrain. The addresses are fields so the
    /// search fills them through out parameters.
    /// </summary>
    internal sealed class NaturalCraftingResourceSearchResult
    {
        public bool Success;
        public VoxelAddress FirstGold;
        public VoxelAddress SecondGold;
        public VoxelAddress Coal;
        public string RecipeId;
        public string MaterialId;
        public string InitialNodeStateKey;

        public bool Found => Success;

        public NaturalResourceSearchResult ToNaturalResourceSearchResult()
        {
            return new NaturalResourceSearchResult
            {
                Found = Success,
                Route = "direct-server-planet-minable-crafting-ore",
                InitialNodeState = InitialNodeStateKey,
                InitialNodeStateKey = InitialNodeStateKey
            };
        }
    }
}
