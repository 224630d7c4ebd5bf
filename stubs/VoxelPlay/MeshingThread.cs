// Stand-in for Voxel Play's MeshingThread: a chunk mesher with its job ring, greedy meshers and cached
// environment flags, and the job lifecycle hook that a caller registers to follow each ring slot.
// Nothing is drawn; no worker thread is started.
using System.Threading;

namespace VoxelPlay {

    public abstract partial class MeshingThread {

        /// <summary>Phases a ring slot passes through after admission, in order.</summary>
        public enum JobLifecyclePhase {
            Generating = 0,
            Generated = 1,
            Uploading = 2,
            Uploaded = 3
        }

        /// <summary>Follows each ring slot: admission, each phase, and the thread's end.</summary>
        public interface IJobLifecycle {
            bool TryAdmit(MeshingThread mesher, int slot, VoxelChunk chunk, uint revision, out ulong ticket);
            void Transition(MeshingThread mesher, int slot, ulong ticket, VoxelChunk chunk, uint revision, JobLifecyclePhase phase);
            void Joined(MeshingThread mesher);
        }

        public MeshJobData[] meshJobs;
        public object indicesUpdating = new object();
        public Thread meshGenerationThread;
        public int meshJobMeshLastIndex, meshJobMeshDataGenerationIndex, meshJobMeshDataGenerationReadyIndex, meshJobMeshUploadIndex;

        public VoxelPlayGreedyMesherLit[] greedyMesherLit;
        public VoxelPlayGreedyMesherLitAO[] greedyMesherLitAO;
        public VoxelPlayGreedyMesher greedyCollider, greedyNavMesh;

        // Environment settings cached when the thread starts.
        bool allowAO, enableTinting, enableColliders, enableNavMesh;
        float[] vertexLightFactor = { 1f, 0.85f, 0.7f, 0.55f, 0.45f, 0.35f, 0.25f, 0.15f };
        int[] cornerKill = new int[8];

        IJobLifecycle jobLifecycle;
        ulong[] jobLifecycleTickets;
        MeshJobData[] jobLifecycleRing;
        int jobLifecycleFlags;
        int jobLifecycleBodies;

        public IJobLifecycle RegisteredJobLifecycle => jobLifecycle;
        public bool JobLifecycleFaulted => (jobLifecycleFlags & 1) != 0;

        /// <summary>Allocates the job ring and the greedy meshers and caches the environment's settings.</summary>
        public virtual void Init(int poolSize, bool allowAO, bool enableTinting, bool enableColliders, bool enableNavMesh) {
            meshJobs = new MeshJobData[poolSize];
            for (int i = 0; i < meshJobs.Length; i++) meshJobs[i].Init();
            meshJobMeshLastIndex = meshJobMeshDataGenerationIndex = meshJobMeshDataGenerationReadyIndex = meshJobMeshUploadIndex = poolSize - 1;
            greedyMesherLit = new VoxelPlayGreedyMesherLit[16];
            greedyMesherLitAO = new VoxelPlayGreedyMesherLitAO[16];
            greedyCollider = enableColliders ? new VoxelPlayGreedyMesher() : null;
            greedyNavMesh = enableNavMesh ? new VoxelPlayGreedyMesher() : null;
            this.allowAO = allowAO; this.enableTinting = enableTinting;
            this.enableColliders = enableColliders; this.enableNavMesh = enableNavMesh;
        }

        /// <summary>Greedy mesher of lit quads for one material bucket, created when first asked for.</summary>
        public VoxelPlayGreedyMesherLit GetGreedyLit(int index) {
            return greedyMesherLit[index] ?? (greedyMesherLit[index] = new VoxelPlayGreedyMesherLit());
        }

        /// <summary>Greedy mesher of quads lit per corner for one material bucket, created when first asked for.</summary>
        public VoxelPlayGreedyMesherLitAO GetGreedyLitAO(int index) {
            return greedyMesherLitAO[index] ?? (greedyMesherLitAO[index] = new VoxelPlayGreedyMesherLitAO());
        }

        /// <summary>Registers the one lifecycle hook and its ticket array (one entry a ring slot); refused while one is registered.</summary>
        public bool TryRegisterJobLifecycle(IJobLifecycle lifecycle, ulong[] tickets) {
            lock (indicesUpdating) {
                if (lifecycle == null || tickets == null || jobLifecycle != null || meshJobs == null || tickets.Length != meshJobs.Length) return false;
                jobLifecycle = lifecycle;
                jobLifecycleTickets = tickets;
                jobLifecycleRing = meshJobs;
                jobLifecycleFlags = 0;
                jobLifecycleBodies = 0;
                return true;
            }
        }
    }
}
