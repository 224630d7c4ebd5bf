/*
 * Admits voxel chunks into the engine's native render queue by calling ChunkRedraw on each one,
 * timed against absolute deadlines read from env.stopWatch. There are three admission routines: a
 * captured scope, a declared resident set (plain or emissive), and a captured neighborhood around
 * a parsed center. Each one validates its input chunks, checks queue consistency with
 * TryValidateRenderQueue, checks capacity against the engine's linkedChunks array, and redraws in
 * coordinate order. After each redraw it confirms the chunk's inqueue flag. The Report records the
 * outcome, moving from "rejected-before-publication" to "partial-publication" to "admitted", and a
 * finally block snapshots the resulting queue. Nothing already published is ever rolled back.
 */
using System;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
	public static partial class IxdeZaNativeLightingDrain
	{
		/// <summary>
		/// Succeeds only when, after redrawing every chunk, the engine's queue count equals the
		/// admitted set size and every admitted chunk is inqueue. Any chunks queued before the call
		/// therefore make the final count check fail.
		/// </summary>
		private static bool TryAdmitCapturedScope(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks,
			Report report, long deadline, out string failure)
		{
			failure = null;
			// Reset first so a report from an early return shows that nothing was published. It
			// changes to "partial-publication" once any redraw starts.
			report.admissionOutcome = "rejected-before-publication";
			report.admissionOperation = CapturedScopeAdmissionOperation;
			// Compares by object reference, so two distinct chunk objects are never merged. It is
			// declared outside the try so the finally block can see how far validation got.
			System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk> admitted =
				new System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk>(new ChunkReferenceComparer());
			try
			{
				// Deadlines are compared against the stopwatch's ElapsedMilliseconds, so it must
				// exist and be running. Scope size is limited to 1 through 3000 chunks.
				if (env == null || env.stopWatch == null || !env.stopWatch.IsRunning ||
					chunks == null || chunks.Count < 1 || chunks.Count > 3000)
				{
					failure = "Invalid captured admission scope or stopwatch.";
					return false;
				}
				// The deadline is an absolute millisecond mark on env.stopWatch, not a duration.
				if (env.stopWatch.ElapsedMilliseconds >= deadline)
				{
					failure = "Admission deadline exhausted before publication.";
					return false;
				}
				// Ordinal string keys built by Coord catch two different chunk objects that claim
				// the same grid coordinate.
				System.Collections.Generic.HashSet<string> coordinates =
					new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
				foreach (VoxelPlay.VoxelChunk chunk in chunks)
				{
					int x, y, z;
					// Short-circuit order matters: admitted.Add runs before the coordinate check.
					// On failure the set may already hold chunks, and that is enough to trigger
					// the post-admission snapshot in finally.
					if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
						chunk.voxels.Length != VoxelCountPerChunk || !admitted.Add(chunk) ||
						!TryChunkCoordinate(chunk.position, out x, out y, out z) || !coordinates.Add(Coord(x, y, z)))
					{
						failure = "Invalid or duplicate captured admission chunk.";
						return false;
					}
				}
				// Checked before any redraw. A null list means no entries are recorded.
				if (!TryValidateRenderQueue(env, admitted, env.chunksInRenderQueueCount, null, out failure))
					return false;
				object linkedChunks = FindField(env.GetType(), "linkedChunks").GetValue(env);
				System.Array linkedArray = linkedChunks as System.Array;
				// At most Length - 1 chunks fit. For example, a 3001-element linkedChunks array
				// allows up to 3000 admitted chunks.
				if (linkedArray == null || admitted.Count > linkedArray.Length - 1)
				{
					failure = "Captured scope exceeds native render queue capacity.";
					return false;
				}
				// Sorts by position x, then y, then z, so the redraw order does not depend on the
				// order of the input list.
				System.Collections.Generic.List<VoxelPlay.VoxelChunk> targets = System.Linq.Enumerable.ToList(
					System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(
						System.Linq.Enumerable.OrderBy(chunks, c => c.position.x), c => c.position.y), c => c.position.z));
				foreach (VoxelPlay.VoxelChunk target in targets)
				{
					// Checked before every redraw. Once one redraw has run, any later failure
					// leaves the earlier chunks queued.
					if (env.stopWatch.ElapsedMilliseconds >= deadline)
					{
						failure = "Admission deadline exhausted during publication; no rollback.";
						return false;
					}
					int x, y, z;
					// The return value is ignored because the validation loop already proved each
					// coordinate readable.
					TryChunkCoordinate(target.position, out x, out y, out z);
					// Recorded before the redraw, so renderState and ignoreFrustum reflect the
					// chunk's state before the call.
					report.admissionTargets.Add(new RenderQueueEntry { x = x, y = y, z = z, renderState = (int)target.renderState, ignoreFrustum = target.ignoreFrustum });
					report.admissionAttempts++;
					report.admissionOutcome = "partial-publication";
					// The fourth argument is true here, while the declared-resident and
					// neighborhood routines pass false.
					env.ChunkRedraw(target, false, true, true, true);
					report.admissionCompletedCalls++;
					if (env.stopWatch.ElapsedMilliseconds >= deadline)
					{
						failure = "Admission deadline exhausted after publication; no rollback.";
						return false;
					}
					// The chunk's inqueue flag is the only per-call evidence that the engine
					// actually queued it.
					if (!target.inqueue)
					{
						failure = "Native redraw did not admit its target; no rollback.";
						return false;
					}
				}
				if (!TryValidateRenderQueue(env, admitted, env.chunksInRenderQueueCount, null, out failure))
					return false;
				// Exact equality: the queue must contain the admitted set and nothing else.
				if (env.chunksInRenderQueueCount != admitted.Count || System.Linq.Enumerable.Any(admitted, c => !c.inqueue))
				{
					failure = "Native queue does not cover the entire captured scope.";
					return false;
				}
				report.admissionOutcome = "admitted";
				return true;
			}
			catch (Exception exception)
			{
				failure = DescribeException(exception);
				return false;
			}
			finally
			{
				// Runs on success, failure and exception alike, but only once at least one chunk
				// entered the set. Exceptions and the validation message are discarded so the
				// snapshot never replaces the original result or failure.
				if (env != null && admitted.Count > 0)
				{
					System.Collections.Generic.List<RenderQueueEntry> postAdmissionQueue = new System.Collections.Generic.List<RenderQueueEntry>();
					try
					{
						report.postAdmissionQueueCaptured = TryValidateRenderQueue(env, admitted, env.chunksInRenderQueueCount, postAdmissionQueue, out string postAdmissionFailure);
						if (report.postAdmissionQueueCaptured)
							report.postAdmissionRenderQueue = postAdmissionQueue;
					}
					catch { report.postAdmissionQueueCaptured = false; }
				}
			}
		}

		/// <summary>
		/// Both modes require policyPresenceVerified. Emissive mode needs the water-seam policy
		/// expected, attached, environment-matched and with zero pending items, plus a callback
		/// attestation. Plain mode needs all three attachment flags false. All six queue counters
		/// and the water-source count must be zero before it delegates to
		/// TryValidateDeclaredResidentExternalState.
		/// </summary>
		private static bool TryValidateDeclaredResidentPreconditions(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks, QueueState before,
			bool expectedWaterSeamPolicyAttached, IxdeZaNativeWaterSeamObservation.Snapshot waterSeam,
			bool emissiveAdmission,
			IxdeZaEmissiveLightingCallbacks.Attestation callbackAttestation,
			IxdeZaNativeProducerSettlement.State expectedProducer, out string failure)
		{
			failure = null;
			if (env == null || chunks == null || chunks.Count < 1 ||
				chunks.Count > 3000)
			{
				failure = "Declared resident admission requires a nonempty captured resident set within the 3000-chunk cap.";
				return false;
			}
			if (waterSeam == null || !waterSeam.policyPresenceVerified ||
				(emissiveAdmission
					? !expectedWaterSeamPolicyAttached || !waterSeam.expectedAttached ||
						!waterSeam.attached || !waterSeam.environmentMatched ||
						waterSeam.pendingCount != 0 || callbackAttestation == null
					: expectedWaterSeamPolicyAttached || waterSeam.expectedAttached ||
						waterSeam.attached))
			{
				failure = emissiveAdmission
					? "Emissive resident admission requires the attached, environment-matched water policy with empty suppression state."
					: "Declared resident admission requires an explicitly absent water-seam policy.";
				return false;
			}
			// Six counters must be zero: render, mesh, and sun and torch removal and spread.
			if (before == null || before.renderQueue != 0 || before.meshQueue != 0 ||
				before.sunRemoval != 0 || before.sunSpread != 0 ||
				before.torchRemoval != 0 || before.torchSpread != 0)
			{
				failure = "Declared resident admission requires zero render, mesh, and four light queues before admission.";
				return false;
			}
			if (before.waterSources != 0)
			{
				failure = "Declared resident admission does not support active water sources.";
				return false;
			}
			// Emissive mode expects the Idle lifecycle. Plain mode passes null, which is harmless
			// because the lifecycle is read only in the emissive branch.
			return TryValidateDeclaredResidentExternalState(env, chunks, emissiveAdmission,
				callbackAttestation, expectedProducer,
				emissiveAdmission ? IsekaiLandmarkGenerator.GenerationLifecycleState.Idle :
					(IsekaiLandmarkGenerator.GenerationLifecycleState?)null, out failure);
		}

		/// <summary>
		/// Runs once before admission and, in emissive mode, again before and after each redraw. It
		/// requires no water flood sources, clouds disabled, no null or cloud chunks, a settled
		/// producer, an unchanged callback state, and no chunk light sources.
		/// </summary>
		private static bool TryValidateDeclaredResidentExternalState(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks, bool emissiveAdmission,
			IxdeZaEmissiveLightingCallbacks.Attestation callbackAttestation,
			IxdeZaNativeProducerSettlement.State expectedProducer,
			IsekaiLandmarkGenerator.GenerationLifecycleState? expectedLifecycle, out string failure)
		{
			failure = null;
			if (env == null || chunks == null)
			{
				failure = "Declared resident external-state inputs are unavailable.";
				return false;
			}
			if (env.WaterFloodSourceCount != 0)
			{
				failure = "Active water sources appeared during declared resident lighting admission.";
				return false;
			}
			// A null chunk fails here too, which lets the light-source lambda below dereference
			// every chunk.
			if (env.enableClouds || System.Linq.Enumerable.Any(chunks, chunk => chunk == null || chunk.isCloud))
			{
				failure = "Declared resident admission does not support enabled clouds or resident cloud chunks.";
				return false;
			}
			try
			{
				if (emissiveAdmission)
				{
					if (expectedProducer == null || expectedLifecycle == null)
					{
						failure = "Emissive producer lifecycle baseline is unavailable.";
						return false;
					}
					// Its result is not inspected, so a mismatch is reported only if it throws.
					// The catch turns that into the "lifecycle changed" failure.
					IxdeZaNativeProducerSettlement.CaptureForEmissiveLighting(env,
						(IsekaiLandmarkGenerator.GenerationLifecycleState)expectedLifecycle,
						expectedProducer);
				}
				else if (!IxdeZaNativeProducerSettlement.IsComplete(IxdeZaNativeProducerSettlement.Capture(env)))
				{
					failure = "Native producer work or an unsupported detail callback appeared during declared resident lighting admission.";
					return false;
				}
			}
			catch (Exception exception)
			{
				failure = (emissiveAdmission ?
					"Emissive replay producer lifecycle changed: " :
					"Declared resident producer state is unknown: ") + DescribeException(exception);
				return false;
			}
			// Emissive mode needs the callbacks to match the attestation. Plain mode needs every
			// listed mutation event to have no handler at all.
			if (emissiveAdmission)
			{
				if (!IxdeZaEmissiveLightingCallbacks.IsSame(env, callbackAttestation, out failure))
					return false;
			}
			else if (!TryEnsureNoMutationCallbacks(env, out failure))
				return false;
			// A null lightSources list counts as empty.
			if (System.Linq.Enumerable.Any(chunks, chunk => chunk.lightSources != null && chunk.lightSources.Count != 0))
			{
				failure = "Item-light or other chunk light sources appeared during declared resident lighting admission.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// A null hook fails. The hook returns null to pass, an empty string for a generic failure,
		/// or any other string used as the failure text. If it throws, the exception becomes the
		/// failure.
		/// </summary>
		private static bool TryInputAttestation(System.Func<string> inputAttestation, out string failure)
		{
			failure = null;
			if (inputAttestation == null)
			{
				failure = "Declared resident emissive input attestation hook is required.";
				return false;
			}
			try
			{
				string result = inputAttestation();
				// Only null means success. An empty string falls through to the generic failure
				// message below.
				if (result == null) return true;
				failure = string.IsNullOrEmpty(result) ?
					"Declared resident emissive input attestation failed." : result;
			}
			catch (Exception exception)
			{
				failure = "Declared resident emissive input attestation threw: " + DescribeException(exception);
			}
			return false;
		}

		/// <summary>
		/// Stops at the first event that cannot be read or that has any handler attached.
		/// </summary>
		private static bool TryEnsureNoMutationCallbacks(VoxelPlay.VoxelPlayEnvironment env,
			out string failure)
		{
			failure = null;
			if (env == null)
			{
				failure = "Cannot attest mutation callbacks without an environment.";
				return false;
			}
			foreach (string eventName in FiniteAdmissionMutationEvents)
			{
				if (!TryReadEventDelegate(env, eventName, out Delegate handler, out failure))
					return false;
				if (handler != null)
				{
					failure = "Declared resident admission rejects attached mutation-capable callback " + eventName + ".";
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The event must exist on the environment type. Its value is then read from a field named
		/// &lt;event&gt;k__BackingField, or failing that a field named after the event.
		/// </summary>
		private static bool TryReadEventDelegate(VoxelPlay.VoxelPlayEnvironment env, string eventName,
			out Delegate handler, out string failure)
		{
			handler = null;
			failure = null;
			if (env.GetType().GetEvent(eventName,
				System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) == null)
				{
					failure = "Cannot attest mutation callback event " + eventName + ".";
					return false;
				}
			System.Reflection.FieldInfo field = FindField(env.GetType(), "<" + eventName + ">k__BackingField") ??
				FindField(env.GetType(), eventName);
			// The field must be delegate-typed. A null value means no handler is attached and is
			// still a successful read.
			if (field == null || !typeof(System.Delegate).IsAssignableFrom(field.FieldType))
			{
				failure = "Cannot read callback state for " + eventName + "; finite admission is unsupported.";
				return false;
			}
			handler = field.GetValue(env) as System.Delegate;
			return true;
		}
		/// <summary>
		/// Applies the same per-chunk validation as captured admission, then fills targets in
		/// ascending integer x, y, z coordinate order.
		/// </summary>
		private static bool TryCreateDeclaredResidentAdmissionTargets(System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks,
			System.Collections.Generic.List<RenderQueueEntry> targets, out string failure)
		{
			failure = null;
			if (chunks == null || targets == null || chunks.Count < 1 ||
				chunks.Count > 3000)
			{
				failure = "Declared resident target input must contain between 1 and 3000 chunks.";
				return false;
			}
			// Cleared only after the argument check, so a later validation failure leaves targets
			// empty.
			targets.Clear();
			System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk> admitted =
				new System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk>(new ChunkReferenceComparer());
			System.Collections.Generic.HashSet<string> coordinates =
				new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> ordered =
				new System.Collections.Generic.List<VoxelPlay.VoxelChunk>(chunks);
			foreach (VoxelPlay.VoxelChunk chunk in chunks)
			{
				int x, y, z;
				if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
					chunk.voxels.Length != VoxelCountPerChunk || !admitted.Add(chunk) ||
					!TryChunkCoordinate(chunk.position, out x, out y, out z) ||
					!coordinates.Add(Coord(x, y, z)))
				{
					failure = "Declared resident target set contains an invalid, unpopulated, or duplicate chunk.";
					return false;
				}
			}
			// Compares by integer coordinates. For example, (0,1,5) sorts before (0,2,0) because x
			// ties and y decides.
			ordered.Sort((a, b) =>
			{
				TryChunkCoordinate(a.position, out int ax, out int ay, out int az);
				TryChunkCoordinate(b.position, out int bx, out int by, out int bz);
				int comparison = ax.CompareTo(bx);
				return comparison != 0 ? comparison :
					(comparison = ay.CompareTo(by)) != 0 ? comparison : az.CompareTo(bz);
			});
			foreach (VoxelPlay.VoxelChunk target in ordered)
			{
				TryChunkCoordinate(target.position, out int x, out int y, out int z);
				targets.Add(new RenderQueueEntry { x = x, y = y, z = z,
					renderState = (int)target.renderState, ignoreFrustum = target.ignoreFrustum });
			}
			return true;
		}

		/// <summary>
		/// Unlike captured scope, the queue must start completely empty, with no resident chunk
		/// already inqueue. In emissive mode, input attestation and external state are rechecked
		/// immediately before and after each redraw.
		/// </summary>
		private static bool TryAdmitDeclaredResident(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks, Report report, long deadline,
			bool emissiveAdmission,
			System.Func<string> inputAttestation,
			IxdeZaEmissiveLightingCallbacks.Attestation callbackAttestation,
			IxdeZaNativeProducerSettlement.State expectedProducer,
			IsekaiLandmarkGenerator.GenerationLifecycleState? expectedLifecycle,
			out string failure)
		{
			failure = null;
			report.admissionOutcome = "rejected-before-publication";
			report.admissionOperation = DeclaredResidentAdmissionOperation;
			try
			{
				// TryCreateDeclaredResidentAdmissionTargets writes directly into
				// report.admissionTargets.
				if (env == null || env.stopWatch == null || !env.stopWatch.IsRunning ||
					!TryCreateDeclaredResidentAdmissionTargets(chunks, report.admissionTargets, out failure))
				{
					// failure is still null only when the environment or stopwatch check
					// short-circuited, so a generic message is supplied.
					if (failure == null) failure = "Invalid declared resident admission scope or stopwatch.";
					return false;
				}
				if (env.stopWatch.ElapsedMilliseconds >= deadline)
				{
					failure = "Declared resident admission deadline exhausted before publication.";
					return false;
				}
				System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk> expected =
					new System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk>(chunks, new ChunkReferenceComparer());
				if (!TryValidateRenderQueue(env, expected, env.chunksInRenderQueueCount, null, out failure))
					return false;
				if (env.chunksInRenderQueueCount != 0 || System.Linq.Enumerable.Any(chunks, chunk => chunk.inqueue))
				{
					failure = "Declared resident admission requires an empty render queue and no prequeued resident chunks.";
					return false;
				}
				// The null-conditional means a missing linkedChunks field ends as a capacity
				// failure rather than an exception.
				object linkedChunks = FindField(env.GetType(), "linkedChunks")?.GetValue(env);
				System.Array linkedArray = linkedChunks as System.Array;
				if (linkedArray == null || chunks.Count > linkedArray.Length - 1)
				{
					failure = "Declared resident set exceeds native render queue capacity.";
					return false;
				}
				foreach (VoxelPlay.VoxelChunk target in System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(
					System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(chunks, c => c.position.x), c => c.position.y), c => c.position.z)))
				{
					if (env.stopWatch.ElapsedMilliseconds >= deadline)
					{
						failure = "Declared resident admission deadline exhausted during admission; no rollback.";
						return false;
					}
					// Runs before each redraw, so an attestation change stops admission before the
					// engine is touched again.
					if (emissiveAdmission && !TryValidateEmissiveAdmissionStep(env, chunks,
							inputAttestation, callbackAttestation, expectedProducer, expectedLifecycle,
							out failure))
						return false;
					report.admissionAttempts++;
					report.admissionOutcome = "partial-publication";
					env.ChunkRedraw(target, false, true, false, true);
					report.admissionCompletedCalls++;
					// Either a passed deadline or a chunk that was not queued ends admission.
					// Earlier chunks stay queued.
					if (env.stopWatch.ElapsedMilliseconds >= deadline || !target.inqueue)
					{
						failure = "Declared resident redraw was not admitted before the deadline; no rollback.";
						return false;
					}
					if (emissiveAdmission && !TryValidateEmissiveAdmissionStep(env, chunks,
							inputAttestation, callbackAttestation, expectedProducer, expectedLifecycle,
							out failure))
						return false;
				}
				if (!TryValidateRenderQueue(env, expected, env.chunksInRenderQueueCount, null, out failure))
					return false;
				// Because the queue started empty, an exact count match together with every chunk
				// being inqueue means each resident appears once.
				if (env.chunksInRenderQueueCount != chunks.Count || System.Linq.Enumerable.Any(chunks, chunk => !chunk.inqueue))
				{
					failure = "Native render queue does not contain every declared resident exactly once.";
					return false;
				}
				report.admissionOutcome = "admitted";
				return true;
			}
			catch (Exception exception)
			{
				failure = DescribeException(exception);
				return false;
			}
			finally
			{
				// The try-scoped set is not visible here, so it is rebuilt from chunks with nulls
				// skipped, since the input may have failed validation.
				System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk> expected = chunks == null ? null :
					new System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk>(System.Linq.Enumerable.Where(chunks, c => c != null), new ChunkReferenceComparer());
				if (env != null && expected != null && expected.Count > 0)
				{
					System.Collections.Generic.List<RenderQueueEntry> postAdmissionQueue = new System.Collections.Generic.List<RenderQueueEntry>();
					try
					{
						report.postAdmissionQueueCaptured = TryValidateRenderQueue(env, expected,
							env.chunksInRenderQueueCount, postAdmissionQueue,
							out string postAdmissionFailure);
						if (report.postAdmissionQueueCaptured)
							report.postAdmissionRenderQueue = postAdmissionQueue;
					}
					catch { report.postAdmissionQueueCaptured = false; }
				}
			}
		}

		/// <summary>
		/// Input attestation runs first, then the emissive external-state check. The first failure
		/// is returned.
		/// </summary>
		private static bool TryValidateEmissiveAdmissionStep(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> chunks,
			System.Func<string> inputAttestation,
			IxdeZaEmissiveLightingCallbacks.Attestation callbackAttestation,
			IxdeZaNativeProducerSettlement.State expectedProducer,
			IsekaiLandmarkGenerator.GenerationLifecycleState? expectedLifecycle,
			out string failure)
		{
			if (!TryInputAttestation(inputAttestation, out failure)) return false;
			if (!TryValidateDeclaredResidentExternalState(env, chunks, true,
					callbackAttestation, expectedProducer, expectedLifecycle, out failure))
				return false;
			return true;
		}

		/// <summary>
		/// Parses target into a center coordinate and admits only captured chunks within one chunk
		/// on every axis, at most 27. Chunks that were already queued may stay queued. Capacity and
		/// the final count both include them.
		/// </summary>
		private static bool TryAdmitCapturedNeighborhood(VoxelPlay.VoxelPlayEnvironment env,
			System.Collections.Generic.List<VoxelPlay.VoxelChunk> capturedChunks, string target, Report report,
			long deadline, out string failure)
		{
			failure = null;
			report.admissionOutcome = "rejected-before-publication";
			report.admissionOperation = DeclaredResidentAdmissionOperation;
			report.neighborhoodTarget = target;
			System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk> expected =
				new System.Collections.Generic.HashSet<VoxelPlay.VoxelChunk>(new ChunkReferenceComparer());
			try
			{
				if (env == null || env.stopWatch == null || !env.stopWatch.IsRunning ||
					capturedChunks == null || capturedChunks.Count < 1 ||
					capturedChunks.Count > 3000 ||
					!IxdeZaNativeVegetationTrace.TryParseTarget(target, out IxdeZaNativeGenerationBaselineProbe.Coord center))
				{
					failure = "Invalid captured neighborhood scope, target or stopwatch.";
					return false;
				}
				if (env.stopWatch.ElapsedMilliseconds >= deadline)
				{
					failure = "Neighborhood admission deadline exhausted before publication.";
					return false;
				}
				System.Collections.Generic.HashSet<string> coordinates =
					new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
				System.Collections.Generic.List<VoxelPlay.VoxelChunk> affected =
					new System.Collections.Generic.List<VoxelPlay.VoxelChunk>();
				// The center chunk itself must be among the captured chunks, not just some of its
				// neighbors.
				bool centerCaptured = false;
				foreach (VoxelPlay.VoxelChunk chunk in capturedChunks)
				{
					int x, y, z;
					if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
						chunk.voxels.Length != VoxelCountPerChunk || !expected.Add(chunk) ||
						!TryChunkCoordinate(chunk.position, out x, out y, out z) ||
						!coordinates.Add(Coord(x, y, z)))
					{
						failure = "Invalid or duplicate captured neighborhood chunk.";
						return false;
					}
					if (x == center.x && y == center.y && z == center.z)
						centerCaptured = true;
					// Each axis is compared independently. For example, with center (4,0,-2),
					// chunk (5,1,-3) is affected, while (6,0,-2) is outside and only counted if it
					// needs a lightmap rebuild.
					if (System.Math.Abs(x - center.x) <= 1 && System.Math.Abs(y - center.y) <= 1 &&
						System.Math.Abs(z - center.z) <= 1)
						affected.Add(chunk);
					else if (chunk.needsLightmapRebuild)
						report.neighborhoodOutsidePendingLightmaps++;
				}
				if (!centerCaptured || affected.Count < 1 || affected.Count > 27)
				{
					failure = "Captured neighborhood center is absent or target count invalid.";
					return false;
				}
				// Read from report.initialLightQueueInputs, which must be filled before this call.
				report.neighborhoodPreexistingLightQueueNodes = report.initialLightQueueInputs.Count;
				// Isolation is recorded for the report only and does not block admission.
				report.neighborhoodIsolatedAtCapture =
					report.neighborhoodOutsidePendingLightmaps == 0 &&
					report.neighborhoodPreexistingLightQueueNodes == 0 &&
					report.boundaryCaptured && report.admissionInputsCaptured;
				if (!TryValidateRenderQueue(env, expected, env.chunksInRenderQueueCount, null, out failure))
					return false;
				object linkedChunks = FindField(env.GetType(), "linkedChunks").GetValue(env);
				System.Array linkedArray = linkedChunks as System.Array;
				// For example, with 4 chunks already queued and 27 affected chunks of which 3 are
				// inqueue, expectedQueued is 28, so linkedChunks needs at least 29 slots.
				int expectedQueued = env.chunksInRenderQueueCount +
					System.Linq.Enumerable.Count(affected, c => !c.inqueue);
				if (linkedArray == null || expectedQueued > linkedArray.Length - 1)
				{
					failure = "Captured neighborhood exceeds remaining native render queue capacity.";
					return false;
				}
				foreach (VoxelPlay.VoxelChunk chunk in System.Linq.Enumerable.ThenBy(
					System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(affected, c => c.position.x),
						c => c.position.y), c => c.position.z))
				{
					if (env.stopWatch.ElapsedMilliseconds >= deadline)
					{
						failure = "Neighborhood admission deadline exhausted during publication; no rollback.";
						return false;
					}
					TryChunkCoordinate(chunk.position, out int x, out int y, out int z);
					report.admissionTargets.Add(new RenderQueueEntry { x = x, y = y, z = z,
						renderState = (int)chunk.renderState, ignoreFrustum = chunk.ignoreFrustum });
					report.admissionAttempts++;
					report.admissionOutcome = "partial-publication";
					env.ChunkRedraw(chunk, false, true, false, true);
					report.admissionCompletedCalls++;
					if (env.stopWatch.ElapsedMilliseconds >= deadline || !chunk.inqueue)
					{
						failure = "Neighborhood admission deadline exhausted or target not admitted; no rollback.";
						return false;
					}
				}
				if (!TryValidateRenderQueue(env, expected, env.chunksInRenderQueueCount, null, out failure))
					return false;
				// The count must match expectedQueued exactly, so the queue holds the prior
				// members plus the newly admitted chunks and nothing else.
				if (env.chunksInRenderQueueCount != expectedQueued || System.Linq.Enumerable.Any(affected, c => !c.inqueue))
				{
					failure = "Native queue does not cover selected neighborhood and prior members.";
					return false;
				}
				report.admissionOutcome = "admitted";
				return true;
			}
			catch (Exception exception)
			{
				failure = DescribeException(exception);
				return false;
			}
			finally
			{
				// expected may be only partly filled if validation stopped early. Any nonempty set
				// still triggers the snapshot.
				if (env != null && expected.Count > 0)
				{
					System.Collections.Generic.List<RenderQueueEntry> postAdmissionQueue = new System.Collections.Generic.List<RenderQueueEntry>();
					try
					{
						report.postAdmissionQueueCaptured = TryValidateRenderQueue(env, expected, env.chunksInRenderQueueCount, postAdmissionQueue, out string postAdmissionFailure);
						if (report.postAdmissionQueueCaptured)
							report.postAdmissionRenderQueue = postAdmissionQueue;
					}
					catch { report.postAdmissionQueueCaptured = false; }
				}
			}
		}

		/// <summary>
		/// Reads a named field from target, then that object's int field "count". count stays -1 if
		/// the field, the list or the count field is missing or mistyped.
		/// </summary>
		private static bool TryReadFastListCount(object target, string name, out int count)
		{
			count = -1;
			System.Reflection.FieldInfo field = FindField(target.GetType(), name);
			object list = field != null ? field.GetValue(target) : null;
			if (list == null)
				return false;
			System.Reflection.FieldInfo countField = FindField(list.GetType(), "count");
			if (countField == null || countField.FieldType != typeof(int))
				return false;
			count = (int)countField.GetValue(list);
			// A negative stored count is still written to count but reported as failure.
			return count >= 0;
		}
	}
}
