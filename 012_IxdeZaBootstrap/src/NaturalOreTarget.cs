using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A natural ore the prepare phase found to mine: whether one was found, the cell it anchors
    /// on, its item id and, for an exposed ore read from the terrain, the ore's state then; an
    /// anchor-only hit carries no state.
    /// </summary>
    internal struct NaturalOreTarget
    {
        public bool Found;
        public VoxelAddress Anchor;
        public string Id;
        public string OreState;
    }
}
