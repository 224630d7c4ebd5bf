namespace IxdeZa.Core.World
{
    /// <summary>One material written in one column from FromY to ToY inclusive.</summary>
    public readonly struct EarthworksRun
    {
        public EarthworksRun(int x, int z, int fromY, int toY, EarthworksMaterial material)
        { X = x; Z = z; FromY = fromY; ToY = toY; Material = material; }
        public int X { get; }
        public int Z { get; }
        public int FromY { get; }
        public int ToY { get; }
        public EarthworksMaterial Material { get; }
    }
}
