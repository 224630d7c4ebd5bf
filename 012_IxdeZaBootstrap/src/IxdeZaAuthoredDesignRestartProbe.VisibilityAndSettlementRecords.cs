/*
 * Declares serializable record types nested in the restart probe, holding public fields only and
 * no behavior. A visibility pose record holds camera angles, position and ray counts, plus an
 * array of blocker records. A pre-edit settlement receipt bundles a frame number, scheduling
 * environment, chunk observations, a trace, a producer report and a publication diagnostic.
 */
using System;
using System.IO.MemoryMappedFiles;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vector3Int = UnityEngine.Vector3Int;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe : MonoBehaviour
    {
        [Serializable]
        private sealed class VisibilityPoseObservation
        {
            public bool refinement;
            public float elevation;
            public float azimuth;
            public Vector3 cameraPosition;
            public int probes;
            public int visible;
            public int authoredBlockers;
            public int externalBlockers;
            public int noHit;
            /// <summary>
            /// Each blocker record carries a key, an authored flag, a ray count and a single sample
            /// point with its distance.
            /// </summary>
            public VisibilityBlockerObservation[] blockers;
        }

        [Serializable]
        private sealed class VisibilityBlockerObservation
        {
            public string key;
            public bool authored;
            public int rays;
            /// <summary>
            /// The sample point is kept as three separate int fields, not as a Vector3Int.
            /// </summary>
            public int sampleX;
            public int sampleY;
            public int sampleZ;
            public float sampleDistance;
        }

        [Serializable]
        private sealed class PreEditSettlementReceipt
        {
            public int frame;
            public SchedulingEnvironmentObservation environment;
            public ChunkSettlementObservation[] observations;
            public SettlementTrace trace;
            public ProducerSettlementReport producers;
            public AdmissionDiagnostic publication;
        }

        [Serializable]
        private sealed class ProducerSettlementReport
        {
            public bool completed;
            public int iterations;
            public int createdChunks;
            public string failure;
            /// <summary>
            /// The before and after fields hold two snapshots of the native producer settlement
            /// state.
            /// </summary>
            public IxdeZaNativeProducerSettlement.State before;
            public IxdeZaNativeProducerSettlement.State after;
        }
    }
}
