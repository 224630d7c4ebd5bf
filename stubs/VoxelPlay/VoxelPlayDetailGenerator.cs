// Stand-in for Voxel Play's VoxelPlayDetailGenerator: the base of the world's detail generators.
// The environment calls Init when it starts, AddDetail for every chunk it makes, ExploreArea
// around the player as it moves and DoWork every frame while work is pending.
using UnityEngine;

namespace VoxelPlay {

    public abstract partial class VoxelPlayDetailGenerator : ScriptableObject {

        public bool enabled = true;

        /// <summary>True when the detail changes which chunks count as terrain for occlusion.</summary>
        public virtual bool affectsOcclusionTerrainClassification { get { return false; } }

        /// <summary>Number of queued work items; DoWork is called while it is above zero.</summary>
        public virtual int pendingWorkCount { get { return 0; } }

        public virtual void Init() { }

        /// <summary>Looks at the chunks around a position; true when it queued work.</summary>
        public virtual bool ExploreArea(Vector3d position, bool checkOnlyBorders, long endTime) {
            return false;
        }

        /// <summary>Does queued work until endTime (stopwatch milliseconds); true while work remains.</summary>
        public virtual bool DoWork(long endTime) {
            return false;
        }

        /// <summary>Adds detail to a chunk that has just been generated.</summary>
        public virtual void AddDetail(VoxelChunk chunk) { }
    }
}
