// Stand-in for Voxel Play's WorldDefinition: the world's underground layers.
namespace VoxelPlay {

    public partial class WorldDefinition {
        public GeologicalLayer[] geologicalLayers;
    }
}
