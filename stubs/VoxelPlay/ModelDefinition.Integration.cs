// Stand-in for Voxel Play's ModelDefinition: the tree placement settings the integration reads.
namespace VoxelPlay {

    public partial class ModelDefinition {

        /// <summary>Trees are turned a random quarter turn where they are placed.</summary>
        public bool treeRandomRotation = true;
        /// <summary>The model is lowered to follow the terrain under it.</summary>
        public bool fitToTerrain;
        /// <summary>Lowest row holding a bit (int.MaxValue until computed).</summary>
        public int yMin = int.MaxValue;
    }
}
