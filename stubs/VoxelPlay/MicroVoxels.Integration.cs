// Stand-in for Voxel Play's MicroVoxels: the material, colour palette, sharing and template members
// the game's Voxel Play integration reads and sets.
using System;
using UnityEngine;

namespace VoxelPlay {

    public partial class MicroVoxels {

        /// <summary>Definition painted on the lower secondaryTypeHeight micro rows, if any.</summary>
        public VoxelDefinition secondaryType;
        public int secondaryTypeHeight = 8;
        public MicroVoxelLayout layout = MicroVoxelLayout.Default;
        /// <summary>Per-micro-voxel colours: palette entries picked by colorIndices (4096 of them).</summary>
        public Color32[] palette;
        public byte[] colorIndices;
        /// <summary>True once the grid was placed in a chunk cell (a private copy).</summary>
        public bool placedInCell;
        /// <summary>True while the grid is shared by several cells (copy before editing).</summary>
        public bool isShared;
        /// <summary>The shared mesh data of this grid's shape.</summary>
        public MicroVoxelsPrototype prototype;
        public bool needsMeshDataUpdate;

        /// <summary>Occupied micro voxels, always counted from the grid (a set value is not kept).</summary>
        public int count {
            get {
                if (gridData == null) return 0;
                int n = 0;
                for (int k = 0; k < gridData.Length; k++) n += System.Numerics.BitOperations.PopCount(gridData[k]);
                return n;
            }
            set { }
        }

        /// <summary>All micro voxels occupied and no second material or colours.</summary>
        public bool isFullSingleMaterial => count == SIZE * SIZE * SIZE && secondaryType == null && (palette == null || palette.Length == 0);

        /// <summary>Opacity (0..15) in proportion to the occupied share of the cell.</summary>
        public byte GetOpaqueProportional() {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(15f * count / (SIZE * SIZE * SIZE)), 0, 15);
        }

        static MicroVoxels _topHalf, _bottomHalf;

        /// <summary>Template filling the upper half of a cell (an upper slab).</summary>
        public static MicroVoxels topHalfVoxelTemplate => _topHalf ??= Half(true);

        /// <summary>Template filling the lower half of a cell (a lower slab).</summary>
        public static MicroVoxels bottomHalfDefaultVoxelTemplate => _bottomHalf ??= Half(false);

        static MicroVoxels Half(bool upper) {
            MicroVoxels m = new MicroVoxels { isShared = true };
            int y0 = upper ? SIZE / 2 : 0;
            for (int y = y0; y < y0 + SIZE / 2; y++)
                for (int z = 0; z < SIZE; z++)
                    for (int x = 0; x < SIZE; x++) m.SetOccupied(x, y, z);
            return m;
        }
    }
}
