// Stand-in for Voxel Play's VoxelChunk: the geometry revision a redraw asks for and the one the mesher
// has applied, which the integration reads by name to tell whether a chunk's drawn geometry is current.
namespace VoxelPlay {

    public partial class VoxelChunk {

        uint geometryRevisionRequested;
        uint geometryRevisionApplied;

        /// <summary>A render asks for the next geometry revision; the stand-in meshes at once, so it is applied too.</summary>
        internal void ApplyNextGeometryRevision() {
            geometryRevisionApplied = ++geometryRevisionRequested;
        }
    }
}
