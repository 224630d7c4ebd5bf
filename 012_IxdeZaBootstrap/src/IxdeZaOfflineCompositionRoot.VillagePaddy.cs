using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// One rice field of the home village (LoadVillagePaddies): its plot, where it lies in the
        /// world, its terrace layout and the ground level of each basin once laid.
        /// </summary>
        sealed class VillagePaddy
        {
            public int Index;
            public IsekaiHomeAmbience.Plot Plot;
            public bool Outer;
            public TerraceFieldSettings Settings;
            public int X0;
            public int Z0;
            public int Width;
            public int Depth;
            public TerraceFieldCell[] Cells;
            /// <summary>Each cell's basin, -1 on a bund.</summary>
            public int[] BasinOf;
            /// <summary>Each basin's inclusive X0, Z0, X1, Z1 within the field.</summary>
            public (int X0, int Z0, int X1, int Z1)[] Basins;
            /// <summary>Each basin's ground level (the standing voxel's Y).</summary>
            public int[] BasinLevels;
            public bool Laid;
            public bool Skipped;
            public bool Resown;

            public bool Rice => Plot.Crop == IsekaiHomeAmbience.Crop.Rice;

            /// <summary>Whether the world column (x, z) lies within the field or <paramref name="margin"/> cells of it.</summary>
            public bool Contains(int x, int z, int margin)
            {
                return x >= X0 - margin && x <= X0 + Width - 1 + margin
                    && z >= Z0 - margin && z <= Z0 + Depth - 1 + margin;
            }

            /// <summary>The ground level of the field cell (x, z): its basin's, or on a bund the nearest basin's.</summary>
            public int LevelOf(int x, int z)
            {
                int basin = BasinOf[z * Width + x];
                if (basin < 0)
                {
                    int bestDistance = int.MaxValue;
                    for (int i = 0; i < Basins.Length; i++)
                    {
                        int distance = z < Basins[i].Z0 ? Basins[i].Z0 - z : z > Basins[i].Z1 ? z - Basins[i].Z1 : 0;
                        if (distance < bestDistance) { bestDistance = distance; basin = i; }
                    }
                }
                return basin < 0 || BasinLevels == null ? 0 : BasinLevels[basin];
            }
        }

        /// <summary>A paddy cell reserved for one working figure (TryTakePaddyJob).</summary>
        sealed class PaddyJob
        {
            public VillagePaddy Paddy;
            public int X;
            public int Z;
            public int Level;
            public VoxelAddress Address;
            public PaddyJobKind Kind;
        }
    }
}
