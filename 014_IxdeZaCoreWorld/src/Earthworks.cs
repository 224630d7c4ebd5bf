namespace IxdeZa.Core.World
{
    /// <summary>
    /// Tidy's view of a cell: empty (or already cleared), ground tidy may clear, growth, or a fixed
    /// blocker it never touches.
    /// </summary>
    public enum EarthworksCell : byte { Empty=0, Ground=1, Growth=2, Fixed=3, EarthOrEmpty=Empty, Tidy=Ground, Solid=Growth, HardBlocker=Fixed }
    public delegate EarthworksCell EarthworksCellAt(int x, int y, int z);
    /// <summary>
    /// Follows the Try pattern: groundY is meaningful only when true is returned.
    /// </summary>
    public delegate bool EarthworksGround(int x, int z, out int groundY);
    public enum EarthworksMaterial : byte { Air=0, Surface=1, Soil=2, Rock=3, Empty=Air, Turf=Surface, MoundTop=Surface, TerracedGround=Soil,
        // A cut clears to air; the body of a fill is rock.
        Cut=Air, Fill=Rock }
}
