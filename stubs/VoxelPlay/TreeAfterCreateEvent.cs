// Stand-in for Voxel Play's TreeAfterCreateEvent delegate: raised after a tree model was placed, with the cells it wrote.
using System.Collections.Generic;

namespace VoxelPlay {
    public delegate void TreeAfterCreateEvent(Vector3d position, ModelDefinition tree, List<VoxelIndex> indices);
}
