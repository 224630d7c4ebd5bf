/*
 * Two field-only data classes with no behaviour hold the results of an attachment probe run.
 * IxdeZaAttachmentProbeReport collects counters, flags, identifiers and positions. It nests an
 * array of IxdeZaAttachmentFrameWindow records, each holding per-phase frame-time and allocation
 * samples plus device and quality settings.
 */
using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Unity's serializer includes a custom class nested inside another serialized object only when
    /// the class carries [Serializable], which is how these windows travel inside the report's
    /// frameWindows array.
    /// </summary>
    [Serializable]
    public sealed class IxdeZaAttachmentFrameWindow
    {
        public string phase;
        public string unity;
        public string gpu;
        public string cpu;
        public string graphicsApi;
        public string allocationUnit;
        public bool developmentBuild;
        public bool allocationCalibrated;
        public bool recorderValid;
        public int width;
        public int height;
        public int vSyncCount;
        public int targetFrameRate;
        public int qualityLevel;
        public int samples;
        public int unfocusedFrames;
        /// <summary>
        /// Defaults to 1 &lt;&lt; 20, which is 1,048,576 bytes. The initializer runs only when an
        /// instance is constructed, so a value read back by deserialization replaces it.
        /// </summary>
        public int calibrationPayloadBytes = 1 << 20;
        public long[] calibrationControlBytes;
        public long[] calibrationInjectedBytes;
        public double elapsedSeconds;
        public double p50FrameMs;
        public double p95FrameMs;
        public double p99FrameMs;
        public double maxFrameMs;
        public double meanAllocationBytes;
        public double p95AllocationBytes;
        public double[] frameMilliseconds;
        public long[] allocationBytes;
        public string allocationProfilePath;
    }

    [Serializable]
    public sealed class IxdeZaAttachmentProbeReport
    {
        /// <summary>
        /// Each name in a comma-separated declaration is its own public field and is serialized
        /// separately. The bools start false and the strings start null until code assigns them.
        /// </summary>
        public bool complete, success;
        public string role, pack, failure;
        public string itemKey;
        public ulong actorId, attachmentId, lastSequence;
        public int placeResponses, recoverResponses, observerSnapshots;
        public bool ownerCursor, placed, observerPlaced, targetOccupied, recovered, observerRecovered, targetCleared, inventoryDebited, inventoryRefunded, actorReconnected, reconnectSnapshot;
        public bool osRightFocused, osLeftFocused;
        public int osRightPresses, osLeftPresses, backgroundRows, peakRows, finalRows, backgroundChecks;
        public ulong finalRevision;
        public bool observerVisualPlaced, observerVisualCulled, observerVisualRestored, observerVisualRemoved;
        public int regionFirstPassVisuals, regionSecondPassVisuals, regionPoseChecks, regionsRecycled;
        public int regionPass, regionIndex;
        public bool observerNaturalRecycleRequested, observerNaturalRecycleObserved;
        public bool observerSupportUnavailableAway, observerSupportActiveAway, observerSupportPopulatedAway;
        public bool observerSupportModifiedAway, observerSupportPersistedAway, observerSupportPinnedAway;
        public int observerSupportPoolIndex, observerTravelHops;
        public int observerChunksUsedAtRecycle, observerNativeChunksCreatedDuringTravel, observerReplicaRehydratedChunks;
        public float observerAnchorAwayX, observerAnchorAwayZ, fixtureSupportY;
        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns an array, and readers must
        /// handle that case.
        /// </summary>
        public IxdeZaAttachmentFrameWindow[] frameWindows;
        public IxdeZaPlayerCadenceReport travelCadence;
        public bool osMovementCompleted;
        public int osMoveRightFrames, osMoveLeftFrames;
        public int movementAccepted, movementRejected, completedCycles, movementChunkCells;
        public float requestedMovementDistance;
        /// <summary>
        /// Unity serializes Vector3 as its x, y and z float components.
        /// </summary>
        public Vector3 movementOrigin, movementPosition, movementCameraEuler;
        public float movementFlySpeed;
        public string movementLastRejection;
        public float movementMaxDistance, movementReturnDistance;
        public IxdeZaPlayerCadenceReport movementCadence;
    }
}
