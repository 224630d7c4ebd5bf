namespace IxdeZa.Core.World
{
    public enum EarthworksCell : byte { Empty=0, Ground=1, Growth=2, Fixed=3 }
    public delegate EarthworksCell EarthworksCellAt(int x, int y, int z);
    /// <summary>
    /// Follows the Try pattern: groundY is meaningful only when true is returned.
    /// </summary>
    public delegate bool EarthworksGround(int x, int z, out int groundY);
    public enum EarthworksMaterial : byte { Air=0, Surface=1, Soil=2, Rock=3 }
}
