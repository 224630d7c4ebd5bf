// Stand-in for Voxel Play's Item: the component of an item lying in the world (a dropped or thrown item).
using UnityEngine;

namespace VoxelPlay {

    public partial class Item : MonoBehaviour {
    }
}
