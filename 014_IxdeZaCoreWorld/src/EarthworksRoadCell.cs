namespace IxdeZa.Core.World
{
    /// <summary>One road column: its bed is the top of the ground the road lies on. A bridge spans the ground and
    /// takes no fill.</summary>
    public readonly struct EarthworksRoadCell
    {
        public EarthworksRoadCell(int x, int z, int bedY, bool bridge) { X = x; Z = z; BedY = bedY; Bridge = bridge; }
        public int X { get; }
        public int Z { get; }
        public int BedY { get; }
        public bool Bridge { get; }
    }
}
