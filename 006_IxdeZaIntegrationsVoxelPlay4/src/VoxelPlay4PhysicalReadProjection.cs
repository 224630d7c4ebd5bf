using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4 {
  /// <summary>
  /// The source cells (and their chunks) whose custom geometry, reaching at most a given distance
  /// from its cell centre, may touch one target cell. Low and High bound the target cell.
  /// </summary>
  internal readonly struct VoxelPlay4PhysicalReadProjection {
    /// <summary>Chunks beyond this many on any axis from the origin are outside the supported domain (cell magnitude 32768).</summary>
    private const int ChunkLimit = 2048;
    /// <summary>The most source cells one projection may name.</summary>
    private const long MaximumCells = 1L << 24;

    public readonly int MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
    public readonly AbilityVector Low, High;
    public readonly double Reach;

    public int MinChunkX => FloorChunk(MinX);
    public int MinChunkY => FloorChunk(MinY);
    public int MinChunkZ => FloorChunk(MinZ);
    public int MaxChunkX => FloorChunk(MaxX);
    public int MaxChunkY => FloorChunk(MaxY);
    public int MaxChunkZ => FloorChunk(MaxZ);

    private VoxelPlay4PhysicalReadProjection(AbilityVector low, AbilityVector high, double reach) {
      Low = low; High = high; Reach = reach;
      // A source cell x counts when its centre x + 0.5 lies within reach of the target's slab.
      MinX = (int)Math.Floor(low.X - reach - 0.5); MaxX = (int)Math.Ceiling(high.X + reach - 0.5);
      MinY = (int)Math.Floor(low.Y - reach - 0.5); MaxY = (int)Math.Ceiling(high.Y + reach - 0.5);
      MinZ = (int)Math.Floor(low.Z - reach - 0.5); MaxZ = (int)Math.Ceiling(high.Z + reach - 0.5);
    }

    /// <summary>
    /// Projects the cell holding target. False (with the bounds filled where they are finite) when
    /// the target or reach is unsupported or the candidate volume is too large.
    /// </summary>
    public static bool TryCreate(AbilityVector target, double reach, out VoxelPlay4PhysicalReadProjection projection) {
      projection = default;
      if (!target.IsFinite || double.IsNaN(reach) || double.IsInfinity(reach) || reach < 0) return false;
      if (Math.Abs(target.X) >= 32768.0 || Math.Abs(target.Y) >= 32768.0 || Math.Abs(target.Z) >= 32768.0) return false;
      var low = new AbilityVector(Math.Floor(target.X), Math.Floor(target.Y), Math.Floor(target.Z));
      var high = new AbilityVector(low.X + 1, low.Y + 1, low.Z + 1);
      projection = new VoxelPlay4PhysicalReadProjection(low, high, reach);
      if (reach > VoxelPlay4CustomVoxelGeometry.MaximumSupportedReach) return false;
      long cells = (long)(projection.MaxX - projection.MinX + 1) * (projection.MaxY - projection.MinY + 1) * (projection.MaxZ - projection.MinZ + 1);
      return cells <= MaximumCells;
    }

    /// <summary>True when some cell centre of the chunk lies within reach of the target cell.</summary>
    public bool IntersectsChunk(int chunkX, int chunkY, int chunkZ) {
      double distance = Gap(chunkX * 16.0 + 0.5, chunkX * 16.0 + 15.5, Low.X, High.X)
        + Gap(chunkY * 16.0 + 0.5, chunkY * 16.0 + 15.5, Low.Y, High.Y)
        + Gap(chunkZ * 16.0 + 0.5, chunkZ * 16.0 + 15.5, Low.Z, High.Z);
      return distance <= Reach * Reach;
    }

    public static bool IsSupportedChunk(int x, int y, int z) =>
      x >= -ChunkLimit && x < ChunkLimit && y >= -ChunkLimit && y < ChunkLimit && z >= -ChunkLimit && z < ChunkLimit;

    private static double Gap(double low, double high, double otherLow, double otherHigh) {
      double d = otherLow > high ? otherLow - high : low > otherHigh ? low - otherHigh : 0;
      return d * d;
    }

    private static int FloorChunk(int cell) => cell >> 4;
  }
}
