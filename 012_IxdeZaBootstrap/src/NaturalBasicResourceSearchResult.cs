namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A basic item that the natural terrain yields, as the prepare phase's search found it; it
    /// stands in when no crafting recipe's ores are needed.
    /// </summary>
    internal sealed class NaturalBasicResourceSearchResult
    {
        public bool Found;
        public string BasicItemId;
        public string InitialNodeStateKey;

        public NaturalResourceSearchResult ToNaturalResourceSearchResult()
        {
            return new NaturalResourceSearchResult
            {
                Found = Found,
                Route = "direct-server-planet-minable-basic-item",
                InitialNodeState = InitialNodeStateKey,
                InitialNodeStateKey = InitialNodeStateKey
            };
        }
    }
}
