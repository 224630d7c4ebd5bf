namespace IxdeZa.Core.World
{
    /// <summary>A column span, FromY to ToY inclusive, that a cut meant to leave empty.</summary>
    public readonly struct EarthworksCutColumn
    {
        public EarthworksCutColumn(int x, int z, int fromY, int toY) { X = x; Z = z; FromY = fromY; ToY = toY; }
        public int X { get; }
        public int Z { get; }
        public int FromY { get; }
        public int ToY { get; }
    }
}
