/*
 * Defines the data record of one probe run as a nested class of the probe. Its fields are grouped
 * as world and save identity, design placement, the edited cell and its neighbour, chunk payloads,
 * settlement, environment settings, the relight diagnostic, resident spawn samples, vegetation and
 * tree witnesses, the restore trace, and the visibility and camera capture. The class has no
 * methods and no logic, so every value is assigned from outside it. Any field a run never touches
 * keeps its initializer or the default of its type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        /// <summary>
        /// What one prepare or restore run found, written as the JSON report and read back as the
        /// prior report of the restore run. Fields stay public so they are serialized; renaming one
        /// changes the keys in saved records.
        /// </summary>
        [Serializable]
        private sealed class Report
        {
            public string phase;
            public bool success;
            public string failure;
            public bool captureFailure;

            // World and save identity.
            public string worldId;
            public string requestedWorldId;
            public string worldSlot;
            public bool hasRestoredSave;
            /// <summary>
            /// The generation is an unsigned 64-bit value and its seed an unsigned 32-bit value, so
            /// neither can hold a negative number.
            /// </summary>
            public ulong generation;
            public uint generationSeed;

            // The chosen design and its placement.
            public string profileIdentity;
            public string designKey;
            public string digest;
            public string requestedAnchor;
            /// <summary>
            /// Starts at -1 rather than the int default of 0, so a report whose selector was never
            /// assigned carries -1, while one that selected zero quarter turns carries 0.
            /// </summary>
            public int quarterTurnSelector = -1;
            /// <summary>
            /// One declaration gives three separate public fields, so each axis is its own key in
            /// the written report. The same holds for the cell, neighbour, payload chunk and camera
            /// coordinates below.
            /// </summary>
            public int anchorX, anchorY, anchorZ;
            public int placementQuarterTurns;
            public int expectedOccupiedCellCount;
            public int expectedAirCellCount;
            public int renderedPlacementChunkCount;

            // The broken cell and its untouched neighbour.
            public int x, y, z;
            public string voxelKey;
            public int rgba;
            public int yaw;
            public bool editedCellVerified;
            public string editedCellResultKind;
            public string editedCellVoxelKey;
            public int editedCellRgba;
            public int editedCellYaw;
            public bool hasUntouchedNeighbor;
            public bool neighborVerified;
            public int neighborX, neighborY, neighborZ;
            public string neighborVoxelKey;
            public int neighborRgba;
            public int neighborYaw;

            // Chunk payloads.
            public bool fullChunkPayloadRequested;
            public string fullChunkPayloadPath;
            /// <summary>
            /// The length is a long, so a payload size is not limited to the int range.
            /// </summary>
            public long fullChunkPayloadBytes;
            public string fullChunkPayloadSha256;
            public bool fullChunkPayloadMatched;
            public int payloadChunkX, payloadChunkY, payloadChunkZ;
            public bool allChunkPayloadsRequested;
            public bool allChunkPayloadsCaptured;
            public bool allChunkPayloadsMatched;
            /// <summary>
            /// Like every array field here, this has no initializer, so it stays null until a run
            /// assigns it.
            /// </summary>
            public ChunkPayload[] chunkPayloads;

            // Settlement before the edit.
            public bool wholeSetSettled;
            public int wholeSetStableFrames;
            public bool preEditWholeSetSettled;
            public int preEditStableFrames;
            public PreEditSettlementReceipt preEditSettlement;
            public SchedulingEnvironmentObservation schedulingEnvironment;
            public ChunkSettlementObservation[] chunkSettlementObservations;
            public SettlementTrace settlementTrace;
            public ProducerSettlementReport producerSettlement;
            public AdmissionDiagnostic publicationAdmission;
            public bool admissionDiagnosticRequested;
            public string producerProfile;
            public string publicationProfile;

            // Environment settings as found and as the relight profile set them.
            public bool originalEnableClouds;
            public bool originalMultiThreadGeneration;
            public bool cloudsSettingCaptured;
            public bool multiThreadGenerationCaptured;

            // The controlled relight diagnostic.
            public string relightProfile;
            public string relightAdmissionProfile;
            public string relightNeighborhoodTarget;
            public string relightReferencePhase;
            public bool relightEnableClouds;
            public bool relightRuntimeEnableClouds;
            public int relightResidentCloudChunks;
            public ChunkPayload[] relightInputChunkPayloads;
            public ChunkPayload[] relightOutputChunkPayloads;
            public string relightDrainJsonPath;
            public string relightDrainOutcome;
            public string relightDrainFailure;
            public bool relightDrainTopologyUnchanged;
            public ChunkPayload[] afterRelightChunkPayloads;
            public bool afterRelightMatchesOriginal;
            public bool afterRelightMatchesPrior;
            public bool relightDiagnosticFailed;
            public string relightDiagnosticFailure;
            public string finiteLightingBundleDirectory;
            public string finiteLightingBundleIdentity;

            // Resident spawn and relocation samples.
            public int residentSpawnPreInitializationSamples;
            public bool residentSpawnEnvironmentAlreadyInitialized;
            public ResidentSpawnPolicy residentSpawnPolicyBeforeWorldRequest;
            public ResidentSpawnPolicy residentSpawnPolicyBeforeNativeInitialization;
            /// <summary>
            /// Unlike the arrays, both lists start out empty. Samples can be appended without a
            /// null check, and a report that took no samples still holds empty lists rather than
            /// null.
            /// </summary>
            public List<ResidentRelocationObservation> residentSpawnObservations = new List<ResidentRelocationObservation>();
            public List<ResidentRelocationObservation> residentRelocationObservations = new List<ResidentRelocationObservation>();

            // Vegetation trace and tree lighting witness.
            public bool vegetationTraceRequested;
            public string vegetationTraceTarget;
            public bool treeLightingWitnessRequested;
            public string treeLightingWitnessTarget;
            public string treeLightingWitnessProfile;

            // Restore trace.
            public RestoreTraceObservation[] restoreTraceObservations;
            public bool restoreTraceTruncated;
            public bool restoreTraceCaptureFailure;
            public string restoreTraceFailure;

            // Visibility survey and the gameplay camera capture.
            public string visibilityMethod;
            public int visibilityCandidateCount;
            public int visibilityProbeCellCount;
            public int visibilityRequiredCellCount;
            public int visibilityVisibleCellCount;
            public int visibilityLegacyBestCellCount;
            public int visibilitySurveyCandidateCount;
            public int visibilitySurveyBestCellCount;
            /// <summary>
            /// Unity's Vector3 and Quaternion are value types, so they default to all zeros until
            /// assigned. An all-zero Quaternion is not the identity rotation.
            /// </summary>
            public Vector3 visibilitySurveyBestPosition;
            public Quaternion visibilitySurveyBestRotation;
            public VisibilityPoseObservation[] visibilityPoses;
            public bool cameraBoundsInView;
            /// <summary>
            /// Unlike the survey's best pose above, the camera centre, position and rotation are
            /// split into single float fields, one per component, and the rotation keeps all four
            /// quaternion components.
            /// </summary>
            public float cameraCenterX, cameraCenterY, cameraCenterZ;
            public float cameraFitRadius;
            public float cameraDistance;
            public float cameraPositionX, cameraPositionY, cameraPositionZ;
            public float cameraRotationX, cameraRotationY, cameraRotationZ, cameraRotationW;
            public bool cameraPoseStable;
            public string captureMethod;
            public string screenshotPath;
            public int screenshotPixelWidth;
            public int screenshotPixelHeight;
        }
    }
}
