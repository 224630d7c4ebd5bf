/*
 * Defines the serializable report records that the native lighting drain fills in, together with
 * the checks that gate a publication drain and then re-verify it. ValidatePublicationConfig works
 * from the captured starting state and rejects unsupported setups before any work begins.
 * ReobserveAndValidateStep re-reads topology, queue counts and the water seam into the same
 * PublicationReport, then passes it to ValidatePublicationInvariants. That method compares fresh
 * captures against the initial snapshots through SameMeshBoundary and SameFallbackArrays. Every
 * check reports through an out failure string, and the invariant checks also pick an outcome of
 * either native-operation-failed or unsupported-input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using GameKit.Dependencies.Utilities.Binary;
using VoxelPlay;
using UnityEngine;
using IxdeZa.Vfx;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
	public static partial class IxdeZaNativeLightingDrain
	{
		/// <summary>
		/// Serializable record of one chunk's coordinates, its surface flags and six neighbor
		/// descriptions held as strings. Report.boundary, PublicationReport.boundary and
		/// SourceQueueDrainReport.topology hold lists of it, and ReobserveAndValidateStep passes
		/// report.boundary to ValidateTopology.
		/// </summary>
		[Serializable]
		public sealed class ChunkBoundary
		{
			public int x;
			public int y;
			public int z;
			public bool isAboveSurface;
			public bool isExterior;
			public string top;
			public string bottom;
			public string left;
			public string right;
			public string forward;
			public string back;
		}

		/// <summary>
		/// Counts of pending work per queue. Every counter starts at -1, so a state that was never
		/// read fails the zero checks in this file. For example, an unfilled before with
		/// waterSources -1 is rejected as having active water sources.
		/// </summary>
		[Serializable]
		public sealed class QueueState
		{
			public int pendingLightmaps = -1;
			public int renderQueue = -1;
			public int meshQueue = -1;
			public int sunRemoval = -1;
			public int sunSpread = -1;
			public int torchRemoval = -1;
			public int torchSpread = -1;
			public int waterSources = -1;
		}

		/// <summary>
		/// Snapshot of the scheduler inputs behind chunk admission: the anchor position kept as
		/// doubles, distance limits, frustum settings, and the frustum planes stored as separate
		/// normal and distance arrays.
		/// </summary>
		[Serializable]
		public sealed class SchedulerAdmission
		{
			public double anchorX;
			public double anchorY;
			public double anchorZ;
			public float forceChunkSqrDistance;
			public int effectiveChunksXZDistance;
			public bool onlyRenderInFrustum;
			public bool isServerMode;
			public double lastChunkDistanceSqr;
			public int frustumCheckIteration;
			public Vector3[] frustumPlanesNormals;
			public float[] frustumPlanesDistances;
		}

		/// <summary>
		/// One render-queue row holding chunk coordinates, render state and the frustum override.
		/// It is used for the initial, latest and post-admission queue captures and for admission
		/// targets.
		/// </summary>
		[Serializable]
		public sealed class RenderQueueEntry
		{
			public int x;
			public int y;
			public int z;
			public int renderState;
			public bool ignoreFrustum;
		}

		/// <summary>
		/// One light-queue node. queue names the source queue and ordinal keeps the node's position
		/// there, so before and after lists can be lined up. removalLight is paired with the
		/// hasRemovalLight flag.
		/// </summary>
		[Serializable]
		public sealed class LightQueueInput
		{
			public string queue;
			public int ordinal;
			public int x;
			public int y;
			public int z;
			public int voxelIndex;
			public bool hasRemovalLight;
			public int removalLight;
		}

		/// <summary>
		/// Per-chunk lighting and rendering state: population, rebuild needs, queue membership,
		/// render state and frustum data. occupied is an int, not a flag.
		/// </summary>
		[Serializable]
		public sealed class ChunkLightingState
		{
			public int x;
			public int y;
			public int z;
			public bool isPopulated;
			public bool needsLightmapRebuild;
			public bool needsMeshRebuild;
			public bool inqueue;
			public int renderState;
			public bool ignoreFrustum;
			public int renderingFrame;
			public bool visibleInFrustum;
			public int frustumCheckIteration;
			public int occupied;
		}

		/// <summary>
		/// Snapshot of the resident chunk set with the scheduler inputs, total counts, per-chunk
		/// rows and render-queue rows. The scope text is serialized with the data, so the record
		/// states its own coverage.
		/// </summary>
		[Serializable]
		public sealed class ResidentObservation
		{
			public string scope = "Existing populated chunks returned by GetChunks; unpopulated pool slots are excluded. Voxel occupancy is not observed.";
			public IxdeZaNativeLightingDrain.SchedulerAdmission schedulerAdmission;
			public int totalChunks;
			public int pendingLightmaps;
			public int renderQueueCount;
			public int meshQueueCount;
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> chunks = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> renderQueue = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
		}

		/// <summary>
		/// Result record of a native lighting drain, with an optional scheduler admission phase.
		/// Fields come in initial/latest/final or before/after pairs so a run can be compared with
		/// its start. The admission fields start as not-requested and none, with zero attempts.
		/// </summary>
		[Serializable]
		public sealed class Report
		{
			public int schemaVersion = 1;
			public string neighborhoodTarget;
			public int neighborhoodOutsidePendingLightmaps;
			public int neighborhoodPreexistingLightQueueNodes;
			public bool neighborhoodIsolatedAtCapture;
			public string admissionProfile = "NativeScheduler";
			public string admissionOutcome = "not-requested";
			public string admissionOperation = "none";
			public int admissionAttempts;
			public int admissionCompletedCalls;
			public bool postAdmissionQueueCaptured;
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> admissionTargets = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> postAdmissionRenderQueue = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> postAdmissionChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> postAdmissionLightQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public IxdeZaNativeLightingDrain.QueueState postAdmissionState = new IxdeZaNativeLightingDrain.QueueState();
			public IxdeZaNativeMeshObservation.Snapshot initialMeshObservation;
			public IxdeZaNativeMeshObservation.Snapshot latestMeshObservation;
			public IxdeZaNativeMeshObservation.Snapshot postAdmissionMeshObservation;
			public IxdeZaNativeMeshBoundary.Snapshot initialMeshBoundary;
			public IxdeZaNativeMeshBoundary.Snapshot finalMeshBoundary;
			public IxdeZaNativeFallbackArrays.Snapshot initialFallbackArrays;
			public IxdeZaNativeFallbackArrays.Snapshot finalFallbackArrays;
			public IxdeZaNativeWaterSeamObservation.Snapshot initialWaterSeam;
			public IxdeZaNativeWaterSeamObservation.Snapshot finalWaterSeam;
			public string scope = "Native lighting queue drain only; scheduler admission is diagnostic identity, not full closure; no Stage B or full rendering/parity claim.";
			public string outcome;
			public string failure;
			public int iterations;
			public long elapsedMilliseconds;
			public bool completed;
			public bool topologyUnchanged;
			public bool boundaryCaptured;
			public bool globalIllumination;
			public int lightSunAttenuation;
			public bool lightSunAttenUnderground;
			public int noLightValue;
			public bool admissionInputsCaptured;
			public IxdeZaNativeLightingDrain.SchedulerAdmission latestSchedulerAdmission;
			/// <summary>
			/// NonSerialized keeps the emissive-callback attestation out of the serialized report,
			/// so it exists only in memory during the run.
			/// </summary>
			[NonSerialized]
			public IxdeZaEmissiveLightingCallbacks.Attestation initialEmissiveCallbacks;
			public IxdeZaNativeLightingDrain.SchedulerAdmission schedulerAdmission = new IxdeZaNativeLightingDrain.SchedulerAdmission();
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> latestRenderQueue = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> initialRenderQueue = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> initialChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> latestChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> initialLightQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> latestLightQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.ChunkBoundary> boundary = new List<IxdeZaNativeLightingDrain.ChunkBoundary>();
			public IxdeZaNativeLightingDrain.QueueState before = new IxdeZaNativeLightingDrain.QueueState();
			public IxdeZaNativeLightingDrain.QueueState after = new IxdeZaNativeLightingDrain.QueueState();
		}

		/// <summary>
		/// Result record of a drain limited to captured emitter source queues. outcome starts as
		/// unsupported-input and nullCacheMarkers as -1, so a report that is never updated reads as
		/// rejected and unmeasured. Light data is compared through before and after
		/// SourceLightingPayload rows, and callback guards are kept as before and after descriptor
		/// lists.
		/// </summary>
		[Serializable]
		public sealed class SourceQueueDrainReport
		{
			public int schemaVersion = 1;
			public string admissionProfile = "CapturedEmitterSourceQueuesV1";
			public string scope = "Fixed populated resident graph; exact ProcessLightmapUpdates calls only; render, mesh and pending-lightmap work are retained.";
			public string outcome = "unsupported-input";
			public string failure;
			public int iterations;
			public long elapsedMilliseconds;
			public bool completed;
			public bool topologyUnchanged;
			public bool globalIllumination;
			public int lightSunAttenuation;
			public bool lightSunAttenUnderground;
			public int noLightValue;
			public int nullCacheMarkers = -1;
			public IxdeZaNativeWaterSeamObservation.Snapshot beforeWaterCallbackGuard;
			public IxdeZaNativeWaterSeamObservation.Snapshot afterWaterCallbackGuard;
			public IxdeZaNativeLightingDrain.QueueState before = new IxdeZaNativeLightingDrain.QueueState();
			public IxdeZaNativeLightingDrain.QueueState after = new IxdeZaNativeLightingDrain.QueueState();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> initialChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> finalChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> beforeQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> afterQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.ChunkBoundary> topology = new List<IxdeZaNativeLightingDrain.ChunkBoundary>();
			public List<IxdeZaNativeLightingDrain.SourceLightingPayload> beforeLightingPayloads = new List<IxdeZaNativeLightingDrain.SourceLightingPayload>();
			public List<IxdeZaNativeLightingDrain.SourceLightingPayload> afterLightingPayloads = new List<IxdeZaNativeLightingDrain.SourceLightingPayload>();
			public List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor> beforeCallbackGuards = new List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor>();
			public List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor> afterCallbackGuards = new List<IxdeZaEmissiveLightingCallbacks.CallbackDescriptor>();
		}

		/// <summary>
		/// Per-chunk light digest made of a voxel count and a hash string of the light bytes.
		/// Before and after payloads can then be compared by string equality without storing the
		/// bytes.
		/// </summary>
		[Serializable]
		public sealed class SourceLightingPayload
		{
			public int x;
			public int y;
			public int z;
			public int voxelCount;
			public string lightBytesSha256;
		}

		/// <summary>
		/// State and result of one publication drain, shared by every check in this file.
		/// ValidatePublicationConfig reads its initial snapshots, ReobserveAndValidateStep writes
		/// after and latestWaterSeam, and ValidatePublicationInvariants compares the final captures
		/// with the initial ones. profile decides which invariant set applies.
		/// </summary>
		[Serializable]
		public sealed class PublicationReport
		{
			public int schemaVersion = 1;
			public string profile;
			public string scope;
			public string schedulingProfile = "NativeFrameAdmissionV1";
			public string nativeMissingNeighborSelectionBasis;
			public string outcome;
			public string failure;
			public int iterations;
			public int frameYields;
			public List<IxdeZaNativeLightingDrain.PublicationTrace> trace = new List<IxdeZaNativeLightingDrain.PublicationTrace>();
			/// <summary>
			/// Kept out of serialization; only the trace list itself is written.
			/// </summary>
			[NonSerialized]
			public int traceRows;
			public int renderPumpCalls;
			public int meshSubmitCalls;
			public int meshGenerateCalls;
			public int meshUploadCalls;
			public long renderPumpMilliseconds;
			public long meshSubmitMilliseconds;
			public long meshGenerateMilliseconds;
			public long meshUploadMilliseconds;
			public long elapsedMilliseconds;
			public bool completed;
			public bool topologyUnchanged;
			public bool boundaryCaptured;
			public bool nativeMissingNeighborSelectionVerified;
			/// <summary>
			/// Baseline that ValidatePublicationInvariants requires to be met again exactly under
			/// the finite profiles. A count of 3 at the start and 4 later fails as
			/// unsupported-input.
			/// </summary>
			public int nativeMissingNeighborSelectionCount;
			/// <summary>
			/// Cleared by ValidatePublicationInvariants when ValidateInputs returns a failure
			/// message under a finite profile.
			/// </summary>
			public bool strictServerInputsVerified;
			public string missingNeighborAttestationBasis;
			public bool globalIllumination;
			public int lightSunAttenuation;
			public bool lightSunAttenUnderground;
			public int noLightValue;
			public IxdeZaNativeMeshObservation.Snapshot initialMeshObservation;
			public IxdeZaNativeMeshObservation.Snapshot latestMeshObservation;
			public IxdeZaNativeMeshBoundary.Snapshot initialMeshBoundary;
			public IxdeZaNativeMeshBoundary.Snapshot finalMeshBoundary;
			public IxdeZaNativeFallbackArrays.Snapshot initialFallbackArrays;
			public IxdeZaNativeFallbackArrays.Snapshot finalFallbackArrays;
			public IxdeZaNativeWaterSeamObservation.Snapshot initialWaterSeam;
			public IxdeZaNativeWaterSeamObservation.Snapshot latestWaterSeam;
			public IxdeZaNativeWaterSeamObservation.Snapshot finalWaterSeam;
			/// <summary>
			/// Live references to the native fallback arrays, kept out of serialization.
			/// SameFallbackArrayReferences checks them against env, and
			/// TryValidateNativeMissingNeighborSelections also receives them.
			/// </summary>
			[NonSerialized]
			public Voxel[][] initialFallbackArrayReferences;
			/// <summary>
			/// Render callback recorded at the start. Under FiniteTerrainAttachedPublicationV1 it
			/// must still equal the owned water callback returned for env.
			/// </summary>
			[NonSerialized]
			internal Delegate initialRenderCallback;
			public List<IxdeZaNativeLightingDrain.RenderQueueEntry> initialRenderQueue = new List<IxdeZaNativeLightingDrain.RenderQueueEntry>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> initialChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.ChunkLightingState> latestChunkStates = new List<IxdeZaNativeLightingDrain.ChunkLightingState>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> initialLightQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.LightQueueInput> latestLightQueueInputs = new List<IxdeZaNativeLightingDrain.LightQueueInput>();
			public List<IxdeZaNativeLightingDrain.ChunkBoundary> boundary = new List<IxdeZaNativeLightingDrain.ChunkBoundary>();
			public IxdeZaNativeLightingDrain.QueueState before = new IxdeZaNativeLightingDrain.QueueState();
			public IxdeZaNativeLightingDrain.QueueState after = new IxdeZaNativeLightingDrain.QueueState();
		}

		/// <summary>
		/// One trace row for a publication phase in a given frame and iteration. It holds queue and
		/// job counts, the mesh pipeline cursors, per-chunk water rows and the ready model jobs.
		/// </summary>
		[Serializable]
		public sealed class PublicationTrace
		{
			public string phase;
			public int frame;
			public int iteration;
			public int renderQueue;
			public int updatedChunks;
			public int activeJobs;
			public int pendingWater;
			public int lastCursor;
			public int generationCursor;
			public int readyCursor;
			public int uploadCursor;
			public List<IxdeZaNativeLightingDrain.WaterPublicationTrace> water = new List<IxdeZaNativeLightingDrain.WaterPublicationTrace>();
			public List<IxdeZaNativeMeshObservation.ActiveJob> readyModelJobs = new List<IxdeZaNativeMeshObservation.ActiveJob>();
		}

		/// <summary>
		/// Per-chunk water publication row that keeps the requested and applied revision numbers
		/// side by side, along with queue, rebuild and suppression flags.
		/// </summary>
		[Serializable]
		public sealed class WaterPublicationTrace
		{
			public int x;
			public int y;
			public int z;
			public int renderingFrame;
			public uint requestedRevision;
			public uint appliedRevision;
			public bool inqueue;
			public bool needsMeshRebuild;
			public bool pendingSuppression;
		}

		/// <summary>
		/// Names of the four light queues, ordered sun then torch and removal then spread. This
		/// matches the sunRemoval, sunSpread, torchRemoval and torchSpread counters of QueueState.
		/// </summary>
		private static readonly string[] LightQueueFields = {
			"sunLightmapRemovalQueue",
			"sunLightmapSpreadQueue",
			"torchLightmapRemovalQueue",
			"torchLightmapSpreadQueue"
		};
		/// <summary>
		/// Nine chunk and tree event names grouped under the finite admission name.
		/// </summary>
		private static readonly string[] FiniteAdmissionMutationEvents = new string[] { "OnChunkBeforeCreate", "OnChunkBeforeDetailGeneration", "OnChunkAfterCreate", "OnChunkChanged", "OnChunkReuse", "OnChunkRender", "OnChunkAfterFirstRender", "OnTreeBeforeCreate", "OnTreeAfterCreate" };

		/// <summary>
		/// Decides whether a publication drain may start, returning false with the first failure
		/// found. Checks run in a fixed order: lighting queues, water sources, mesh boundary flags,
		/// the callback and water-seam shape selected by finiteTerrainPublicationV1, user edits in
		/// the mesh scope, and finally user edits in the environment.
		/// </summary>
		private static bool ValidatePublicationConfig(
			VoxelPlayEnvironment env,
			PublicationReport report,
			bool allowNonServerMode,
			bool allowFrameYield,
			bool finiteTerrainPublicationV1,
			out string failure)
		{
			failure = null;
			// Queues that LightingQueuesDrained rejects are tolerated only when all of these hold:
			// frame yields are allowed, the pending-lightmap counter and the four light-queue
			// counters are exactly zero, and RequiresPublicationFrameAdvance reports that the
			// current frame must advance. For example, pendingLightmaps 0 with sunSpread 2 still
			// fails.
			if (!LightingQueuesDrained(report.before))
			{
				if (!allowFrameYield || report.before == null || report.before.pendingLightmaps != 0 || report.before.sunRemoval != 0 || report.before.sunSpread != 0 || report.before.torchRemoval != 0 || report.before.torchSpread != 0 || env == null || env.GetChunks(ChunkModifiedFilter.All) == null || !RequiresPublicationFrameAdvance(env.GetChunks(ChunkModifiedFilter.All), Time.frameCount))
				{
					failure = "Lighting queues must be drained before publication drain.";
					return false;
				}
			}
			// Any nonzero count fails here, including the unread value -1.
			if (report.before.waterSources != 0)
			{
				failure = "Active water sources are unsupported for publication drain.";
				return false;
			}
			// Navigation mesh, see-through, connected voxels and texture-array updates must all be
			// off. Server mode is required unless allowNonServerMode is set. enableColliders is
			// not restricted here, although SameMeshBoundary later requires it to stay unchanged.
			if (report.initialMeshBoundary == null || report.initialMeshBoundary.enableNavMesh || report.initialMeshBoundary.seeThrough || report.initialMeshBoundary.usesConnectedVoxels || report.initialMeshBoundary.requireTextureArrayUpdate || (!allowNonServerMode && !report.initialMeshBoundary.isServerMode))
			{
				failure = "Unsupported mesh boundary flags for publication drain.";
				return false;
			}
			// The finite terrain profile runs with no render callbacks at all. Its seam
			// observation must have verified the policy state and found it detached.
			if (finiteTerrainPublicationV1)
			{
				if (report.initialMeshBoundary.callbacks == null || report.initialMeshBoundary.callbacks.Count != 0)
				{
					failure = "FiniteTerrainPublicationV1 requires zero render callbacks.";
					return false;
				}
				if (report.initialWaterSeam == null || !report.initialWaterSeam.policyPresenceVerified || report.initialWaterSeam.attached)
				{
					failure = "FiniteTerrainPublicationV1 requires verified absent water-seam policy state.";
					return false;
				}
			}
			else
			{
				// The non-finite path accepts exactly one render callback, so zero or two
				// callbacks fail.
				if (report.initialMeshBoundary.callbacks == null || report.initialMeshBoundary.callbacks.Count != 1)
				{
					failure = "Exactly one OnChunkRender callback is required for publication drain.";
					return false;
				}
				IxdeZaNativeMeshBoundary.CallbackDescriptor callback = report.initialMeshBoundary.callbacks[0];
				// The callback is matched on event name, full name of the declaring type and
				// method name, and it must be an instance method, not a static one.
				if (callback == null || callback.eventName != "OnChunkRender" || callback.declaringType != typeof(VoxelPlay4WaterSurfaceSeamPolicy).FullName || callback.methodName != "OnChunkRender" || callback.isStatic)
				{
					failure = "Foreign or unsupported callbacks detected for publication drain.";
					return false;
				}
				// The seam observation must also be attached and matched to this environment.
				if (report.initialWaterSeam == null || !report.initialWaterSeam.attached || !report.initialWaterSeam.environmentMatched)
				{
					failure = "Water seam observation must be attached and environment-matched for publication drain.";
					return false;
				}
			}
			// A missing mesh observation or scope list fails, as does any scope chunk with a
			// pending or awaiting-upload user edit.
			if (report.initialMeshObservation == null || report.initialMeshObservation.scopeChunks == null || Enumerable.Any(report.initialMeshObservation.scopeChunks, c => c.userEditPending || c.userEditAwaitingUpload))
			{
				failure = "User-edit fast paths are unsupported for publication drain.";
				return false;
			}
			// Environment-level user-edit collections are checked last, and HasUserEdits writes
			// failure itself.
			if (HasUserEdits(env, out failure))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Re-checks, after a drain step, that the run still matches its start. outcome starts as
		/// native-operation-failed and switches to unsupported-input for input the drain does not
		/// support, such as water, user edits or a changed neighbor inventory. Mesh-boundary and
		/// fallback-array changes keep native-operation-failed.
		/// </summary>
		private static bool ValidatePublicationInvariants(VoxelPlayEnvironment env, HashSet<VoxelChunk> meshBoundaryScope, PublicationReport report, out string failure, out string outcome)
		{
			// The finite profiles first revalidate their inputs with ValidateInputs. A non-null
			// message fails the check and also clears strictServerInputsVerified.
			if (RequiresFiniteNeighborAttestation(report))
			{
				string inputFailure = ValidateInputs(env, VoxelCountPerChunk, 30000, false);
				if (inputFailure != null)
				{
					report.strictServerInputsVerified = false;
					failure = inputFailure;
					outcome = "unsupported-input";
					return false;
				}
			}
			failure = null;
			outcome = "native-operation-failed";
			// object.Equals on delegates compares target and invocation list, so a rebuilt
			// delegate with the same target and method still passes, while any other callback
			// fails.
			if (report.profile == "FiniteTerrainAttachedPublicationV1" && !object.Equals(report.initialRenderCallback, IxdeZaWorldSelection.RequireOwnedNativeWaterCallback(env)))
			{
				failure = "The exact own attached-water callback changed during finite publication.";
				return false;
			}
			// Reads report.after, which ReobserveAndValidateStep refreshes just before this call.
			if (report.after.waterSources != 0)
			{
				outcome = "unsupported-input";
				failure = "Active water sources appeared during publication drain.";
				return false;
			}
			if (report.latestMeshObservation != null && report.latestMeshObservation.scopeChunks != null && Enumerable.Any(report.latestMeshObservation.scopeChunks, c => c.userEditPending || c.userEditAwaitingUpload))
			{
				outcome = "unsupported-input";
				failure = "User-edit fast paths appeared during publication drain.";
				return false;
			}
			string editFailure;
			if (HasUserEdits(env, out editFailure))
			{
				outcome = "unsupported-input";
				failure = editFailure;
				return false;
			}
			IxdeZaNativeMeshBoundary.Snapshot finalMeshBoundary;
			// A fresh boundary capture must equal the initial one field by field. If TryCapture
			// gave no message, the generic text is used, and the outcome stays
			// native-operation-failed.
			if (!IxdeZaNativeMeshBoundary.TryCapture(env, meshBoundaryScope, out finalMeshBoundary, out failure) || !SameMeshBoundary(report.initialMeshBoundary, finalMeshBoundary))
			{
				failure = failure ?? "Mesh boundary or callbacks changed during publication drain.";
				return false;
			}
			// FiniteTerrainPublicationV1 must still have zero callbacks, and latestWaterSeam must
			// still show a verified, detached seam.
			if (report.profile == "FiniteTerrainPublicationV1")
			{
				if (finalMeshBoundary.callbacks == null || finalMeshBoundary.callbacks.Count != 0 || report.latestWaterSeam == null || !report.latestWaterSeam.policyPresenceVerified || report.latestWaterSeam.attached)
				{
					outcome = "unsupported-input";
					failure = "FiniteTerrainPublicationV1 callback or absent-policy invariant changed during publication.";
					return false;
				}
			}
			// Starts at 0, so profiles outside the finite set never touch the selection count.
			int nativeMissingNeighborSelectionCount = 0;
			// Counts native missing-neighbor selections against the final boundary and the
			// recorded fallback array references. The next check requires the count to equal the
			// baseline in the report.
			if (RequiresFiniteNeighborAttestation(report) && !TryValidateNativeMissingNeighborSelections(env, meshBoundaryScope, finalMeshBoundary, report.initialFallbackArrayReferences, out nativeMissingNeighborSelectionCount, out failure))
			{
				outcome = "unsupported-input";
				return false;
			}
			if (RequiresFiniteNeighborAttestation(report) && nativeMissingNeighborSelectionCount != report.nativeMissingNeighborSelectionCount)
			{
				outcome = "unsupported-input";
				failure = "Native missing-neighbor selection inventory changed during publication.";
				return false;
			}
			IxdeZaNativeFallbackArrays.Snapshot finalFallbackArrays;
			// Fallback arrays must match both by value, row by row, and by reference against the
			// environment. A capture failure keeps its own message.
			if (!IxdeZaNativeFallbackArrays.TryCapture(env, out finalFallbackArrays, out failure) || !SameFallbackArrays(report.initialFallbackArrays, finalFallbackArrays) || !SameFallbackArrayReferences(report.initialFallbackArrayReferences, env))
			{
				failure = failure ?? "Native fallback arrays changed during publication drain.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// True for the three finite profiles that need missing-neighbor attestation and strict
		/// input checks. Profile strings must match exactly, including case.
		/// </summary>
		private static bool RequiresFiniteNeighborAttestation(PublicationReport report)
		{
			return report.profile == "FiniteTerrainPublicationV1" || report.profile == "FiniteTerrainAttachedPublicationV1" || report.profile == "FiniteStaticModelAttachedPublicationV1";
		}

		/// <summary>
		/// Runs one re-observation in a fixed order: topology, then queue state into report.after,
		/// then the water seam into report.latestWaterSeam, and only then
		/// ValidatePublicationInvariants, which reads both of those fields. Running the invariant
		/// check earlier would validate stale values.
		/// </summary>
		private static bool ReobserveAndValidateStep(
			VoxelPlayEnvironment env,
			List<ChunkIdentity> scope,
			HashSet<VoxelChunk> meshBoundaryScope,
			PublicationReport report,
			out string failure,
			out string outcome)
		{
			outcome = "native-operation-failed";
			// A topology mismatch also clears topologyUnchanged, so the report records it.
			if (!ValidateTopology(env, scope, report.boundary, report, out failure))
			{
				report.topologyUnchanged = false;
				return false;
			}
			if (!TryReadState(env, scope, report, false, out report.after, out failure))
			{
				return false;
			}
			// The seam capture's finite flag is true only for FiniteTerrainPublicationV1, not for
			// the two attached finite profiles.
			bool finiteTerrainPublicationV1 = report.profile == "FiniteTerrainPublicationV1";
			if (!TryCapturePublicationWaterSeam(env, meshBoundaryScope, finiteTerrainPublicationV1, out report.latestWaterSeam, out failure))
			{
				return false;
			}
			if (!ValidatePublicationInvariants(env, meshBoundaryScope, report, out failure, out outcome))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Field-by-field equality of two mesh boundary snapshots, where null snapshots or null
		/// lists count as different. Callbacks and neighbor rows are compared by index, so the same
		/// entries in a different order count as a change.
		/// </summary>
		private static bool SameMeshBoundary(IxdeZaNativeMeshBoundary.Snapshot a, IxdeZaNativeMeshBoundary.Snapshot b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			// enableColliders is compared here even though the config check does not restrict it.
			if (a.enableColliders != b.enableColliders || a.enableNavMesh != b.enableNavMesh || a.seeThrough != b.seeThrough || a.usesConnectedVoxels != b.usesConnectedVoxels || a.requireTextureArrayUpdate != b.requireTextureArrayUpdate || a.isServerMode != b.isServerMode)
			{
				return false;
			}
			if (a.callbacks == null || b.callbacks == null || a.callbacks.Count != b.callbacks.Count)
			{
				return false;
			}
			for (int i = 0; i < a.callbacks.Count; i++)
			{
				IxdeZaNativeMeshBoundary.CallbackDescriptor x = a.callbacks[i];
				IxdeZaNativeMeshBoundary.CallbackDescriptor y = b.callbacks[i];
				if (x == null || y == null)
				{
					return false;
				}
				// Assembly name and target type are compared too, so the same method name from
				// another assembly or on another target type fails.
				if (x.eventName != y.eventName || x.declaringType != y.declaringType || x.methodName != y.methodName || x.assemblySimpleName != y.assemblySimpleName || x.targetType != y.targetType || x.isStatic != y.isStatic)
				{
					return false;
				}
			}
			if (a.neighbors == null || b.neighbors == null || a.neighbors.Count != b.neighbors.Count)
			{
				return false;
			}
			for (int i = 0; i < a.neighbors.Count; i++)
			{
				IxdeZaNativeMeshBoundary.BoundaryRow x = a.neighbors[i];
				IxdeZaNativeMeshBoundary.BoundaryRow y = b.neighbors[i];
				if (x == null || y == null)
				{
					return false;
				}
				// Each neighbor row must match on source, offset, whether a target exists, target
				// coordinates and boundary kind.
				if (x.sourceX != y.sourceX || x.sourceY != y.sourceY || x.sourceZ != y.sourceZ || x.offsetX != y.offsetX || x.offsetY != y.offsetY || x.offsetZ != y.offsetZ || x.hasTarget != y.hasTarget || x.targetX != y.targetX || x.targetY != y.targetY || x.targetZ != y.targetZ || x.boundaryKind != y.boundaryKind)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares fallback array snapshots row by row by index, including each row's hash string.
		/// Nulls count as different, and equal rows in another order fail.
		/// </summary>
		private static bool SameFallbackArrays(IxdeZaNativeFallbackArrays.Snapshot a, IxdeZaNativeFallbackArrays.Snapshot b)
		{
			if (a == null || b == null)
			{
				return false;
			}
			if (a.rows == null || b.rows == null || a.rows.Length != b.rows.Length)
			{
				return false;
			}
			for (int i = 0; i < a.rows.Length; i++)
			{
				IxdeZaNativeFallbackArrays.Row x = a.rows[i];
				IxdeZaNativeFallbackArrays.Row y = b.rows[i];
				if (x == null || y == null)
				{
					return false;
				}
				if (x.name != y.name || x.count != y.count || x.semantic != y.semantic || x.opaque != y.opaque || x.sun != y.sun || x.torch != y.torch || x.flags != y.flags || x.rgb != y.rgb || x.sha256 != y.sha256)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Walks from type up through its base types looking for an instance method
		/// GenerateChunkMeshDataInMainThread that takes one long and returns void. DeclaredOnly
		/// limits each lookup to a single level, which lets the loop find private methods declared
		/// on base types; GetMethod on the derived type alone does not return those. Returns null
		/// if no level matches.
		/// </summary>
		private static MethodInfo FindGenerateChunkMeshData(Type type)
		{
			for (Type current = type; current != null; current = current.BaseType)
			{
			MethodInfo method = current.GetMethod("GenerateChunkMeshDataInMainThread", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new Type[] { typeof(long) }, null);
			if (method != null && method.ReturnType == typeof(void))
			{
				return method;
			}
			}
			return null;
		}

		/// <summary>
		/// Same upward search as FindGenerateChunkMeshData, here for
		/// UpdateMeshAndNotifyChunkChanges taking one float and returning void.
		/// </summary>
		private static MethodInfo FindUpdateMeshAndNotify(Type type)
		{
			for (Type current = type; current != null; current = current.BaseType)
			{
			MethodInfo method = current.GetMethod("UpdateMeshAndNotifyChunkChanges", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new Type[] { typeof(float) }, null);
			if (method != null && method.ReturnType == typeof(void))
			{
				return method;
			}
			}
			return null;
		}

		/// <summary>
		/// Returns true with a message when either environment user-edit collection has items. A
		/// null env, or a field FindField does not locate, counts as no edits and leaves failure
		/// null.
		/// </summary>
		private static bool HasUserEdits(VoxelPlayEnvironment env, out string failure)
		{
			failure = null;
			if (env == null)
			{
				return false;
			}
			FieldInfo pending = FindField(env.GetType(), "chunksWithPendingUserEdits");
			if (pending != null && HasCount(pending.GetValue(env)))
			{
				failure = "Environment chunksWithPendingUserEdits must be empty.";
				return true;
			}
			FieldInfo awaiting = FindField(env.GetType(), "chunksAwaitingUserEditUpload");
			if (awaiting != null && HasCount(awaiting.GetValue(env)))
			{
				failure = "Environment chunksAwaitingUserEditUpload must be empty.";
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reflective non-empty test. Null is empty, and an ICollection uses its Count. Otherwise
		/// an int field named count is read first, then an int property named Count. A collection
		/// with none of these is treated as empty.
		/// </summary>
		private static bool HasCount(object collection)
		{
			if (collection == null)
			{
				return false;
			}
			ICollection icollection = collection as ICollection;
			if (icollection != null)
			{
				return icollection.Count > 0;
			}
			FieldInfo countField = collection.GetType().GetField("count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (countField != null && countField.FieldType == typeof(int))
			{
				return (int)countField.GetValue(collection) > 0;
			}
			PropertyInfo countProperty = collection.GetType().GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			return countProperty != null && countProperty.PropertyType == typeof(int) && (int)countProperty.GetValue(collection, null) > 0;
		}

		/// <summary>
		/// Pairs a chunk reference with a position and a coordinate string captured together with
		/// it.
		/// </summary>
		private sealed class ChunkIdentity
		{
			public VoxelChunk chunk;
			public Vector3d position;
			public string coordinate;
		}

		private sealed partial class ChunkReferenceComparer : IEqualityComparer<VoxelChunk>
		{
			/// <summary>
			/// Equality uses the VoxelChunk == operator rather than comparing chunk contents.
			/// </summary>
			public bool Equals(VoxelChunk x, VoxelChunk y) { return x == y; }
		}

		/// <summary>
		/// Entry point for the finite terrain worker publication across frames. It contains no
		/// yield, so the null checks throw as soon as it is called rather than on first
		/// enumeration; env is not checked here. It forwards to RunPublicationGuarded with three
		/// fixed boolean arguments and passes attached through.
		/// </summary>
		internal static IEnumerable<object> RunFiniteTerrainWorkerPublicationAcrossFrames(VoxelPlayEnvironment env, int maxIterations, int timeoutMilliseconds, Action<string> completed, bool attached, NativeWorkerWorldSession.PublicationPumpAdmission admission, NativeWorkerWorldSession.PublicationAdmissionReceipt originalReceipt)
		{
			if (completed == null || admission == null || originalReceipt == null)
				throw new ArgumentNullException();
			return RunPublicationGuarded(env, maxIterations, timeoutMilliseconds, completed, true, false, true, attached, admission, originalReceipt);
		}
	}
}
