namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// What a natural resource search found, in the one shape the prepare phase reads: whether a
    /// node was found, the route that found it, and the node's state before any mining.
    /// </summary>
    internal sealed class NaturalResourceSearchResult
    {
        public bool Found;
        public string Route;
        public string InitialNodeState;
        public string InitialNodeStateKey;
    }
}
