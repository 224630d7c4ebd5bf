// Stand-in for Voxel Play's HeightMapCache: its capacity and how many columns it has dropped.
namespace VoxelPlay {

    public partial class HeightMapCache {
        public int MaxColumns => maxColumns;
        public long Evictions => evictions;
        /// <summary>Columns held now.</summary>
        public int Count => columns.Count;
    }
}
