using System;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Versioned descriptor produced by the armless-only attachment-contention sentinel. Every
    /// measurement is a paired reading from the same isolated, untouched siege — the unarmed
    /// cohort's unchanged pose plus a full prop board — so cost and pose movement cannot arise from
    /// another phase, another world or another worker. No path or inventory content is recorded:
    /// the digest is a stable comparison value, not evidence.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaAttachmentContentionReport
    {
        /// <summary>
        /// Public fields on a [Serializable] class; renaming a field changes its key in serialized
        /// output.
        /// </summary>
        public bool complete;
        public bool success;
        public bool reconnected;
        public bool inventoryIsolated;

        public string role;
        public string pack;
        public string failure;
        public string sharedStatus;
        public string secondStatus;
        public string digest;

        public int initialRows;
        public int finalRows;
        public int refundDelta;
        public int completedPhase;

        public ulong actor;
        public ulong reconnectActor;
        public ulong actorA;
        public ulong actorB;
        public ulong observer;

        // Write-pressure characterisation. acceptedMutations counts every accepted actor change —
        // the repeated placement revisions and, at armless density, the settled movement revisions
        // the network also applies. Robustness asks that the visual animation event stream stay
        // exact through all of them; it is not an artificial changed-move count. The distance and
        // score figures are measurements of the run, not gates: what came of an accepted change
        // belongs to the movement system, never to the attachment guarantee.
        public ulong cursor;
        public ulong revision;
        public int sustainedSeconds;
        public int acceptedMutations;
        public int idleChecks;
        public bool highRate;

        public int mutationPhases;
        public int visualPlacedPhases;
        public int visualRecoveredPhases;

        public IxdeZaPlayerCadenceReport mutationCadence;
        public double mutationElapsedSeconds;
        public double[] mutationRoundTripMilliseconds;

        /// <summary>
        /// A parameterless constructor lets callers and serializers create an empty report and fill
        /// it field by field.
        /// </summary>
        public IxdeZaAttachmentContentionReport() { }
    }
}
