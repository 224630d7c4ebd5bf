/*
 * Drives VoxelPlay's deferred tree, vegetation and voxel-write producers to a drained state in
 * bounded slices, reading private environment members through reflection. A State snapshot holds
 * the pending counts, and IsComplete requires them all to be zero with no busy, faulted or
 * unrecognised detail generator. Callers build a settlement with a future realtime deadline, call
 * PumpSlice until Completed, then call RequireComplete, and Dispose it to detach the chunk-created
 * handler. Each slice invokes three private producer methods with 5 ms windows and materialises at
 * most one deferred chunk of each kind. Limits on time, chunk creation and recorded failures are
 * checked between steps. An optional landmark profile replaces plain snapshots with ones that also
 * pin one unstarted landmark generator's identity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Single-use: once a public step fails, Failure is set and the instance is disposed, and later
    /// calls throw from ThrowIfFailed or EnsureActive.
    /// </summary>
    public sealed class IxdeZaNativeProducerSettlement : IDisposable
    {
        public const string Profile = "BoundedNativeProducersV1";
        /// <summary>
        /// Upper bound for any count read from the environment. ValidateCount rejects values above
        /// it or below zero, so an unexpected field value surfaces as an exception.
        /// </summary>
        private const int MaxQueueCount = 1_048_576;
        /// <summary>
        /// PumpSlice refuses to start a new slice once Iterations reaches 4096.
        /// </summary>
        private const int MaxIterations = 4096;
        /// <summary>
        /// Chunk creations seen while the handler is attached. Reaching 256 stops new slices, and
        /// exceeding it fails the next budget check.
        /// </summary>
        private const int MaxCreatedChunks = 256;
        /// <summary>
        /// Width in milliseconds of each producer call's window on the environment's own stopwatch,
        /// added in SliceDeadline.
        /// </summary>
        private const int SliceMilliseconds = 5;

        /// <summary>
        /// Used for every private member lookup on VoxelPlayEnvironment, so public members with the
        /// same names are not matched.
        /// </summary>
        private static readonly BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly VoxelPlayEnvironment _environment;
        /// <summary>
        /// Absolute deadline on the Time.realtimeSinceStartup scale, checked by CheckBudget.
        /// </summary>
        private readonly float _deadline;
        /// <summary>
        /// Started at construction. CheckBudget also fails once 30 seconds have elapsed on it,
        /// whatever the deadline: a deadline 100 s ahead still fails after 30 s.
        /// </summary>
        private readonly Stopwatch _timer = Stopwatch.StartNew();
        /// <summary>
        /// Optional callback that receives a stage name around each producer step in PumpSlice.
        /// </summary>
        private readonly Action<string> _substepObserver;
        private bool _disposed;
        /// <summary>
        /// True only after the OnChunkAfterCreate subscription succeeded, so Dispose never removes
        /// a handler it did not add.
        /// </summary>
        private bool _attached;
        /// <summary>
        /// When set, every snapshot goes through its Capture, which adds landmark identity and
        /// lifecycle pins.
        /// </summary>
        private readonly UnstartedLandmarkProfile _landmarkProfile;
        /// <summary>
        /// Snapshot taken at construction. After is refreshed by PumpSlice and RequireComplete.
        /// </summary>
        public IxdeZaNativeProducerSettlement.State Before { get; private set; }
        public IxdeZaNativeProducerSettlement.State After { get; private set; }
        public int Iterations { get; private set; }
        public int CreatedChunks { get; private set; }
        public bool Completed { get; private set; }
        /// <summary>
        /// Exception text of the first failure, or the chunk-cap message. Once it is non-null,
        /// CheckBudget and ThrowIfFailed throw it.
        /// </summary>
        public string Failure { get; private set; }

        public IxdeZaNativeProducerSettlement(VoxelPlayEnvironment environment, float deadline)
            : this(environment, deadline, null) { }

        public IxdeZaNativeProducerSettlement(
            VoxelPlayEnvironment environment,
            float deadline,
            Action<string> substepObserver
        )
            : this(environment, deadline, substepObserver, null) { }

        /// <summary>
        /// The landmark profile must be bound to this same environment; RequireEnvironment throws
        /// otherwise.
        /// </summary>
        internal IxdeZaNativeProducerSettlement(
            VoxelPlayEnvironment environment,
            float deadline,
            Action<string> substepObserver,
            UnstartedLandmarkProfile landmarkProfile
        )
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            // The deadline must be finite and still ahead of Time.realtimeSinceStartup, so a
            // settlement never starts already expired.
            if (
                float.IsNaN(deadline)
                || float.IsInfinity(deadline)
                || deadline <= UnityEngine.Time.realtimeSinceStartup
            )
            {
                throw new ArgumentOutOfRangeException(
                    "deadline",
                    "An unexpired absolute realtime deadline is required."
                );
            }

            _environment = environment;
            _deadline = deadline;
            _substepObserver = substepObserver;
            _landmarkProfile = landmarkProfile;
            _landmarkProfile?.RequireEnvironment(environment);
            try
            {
                // Before may already be complete. In that case Completed is true and the first
                // PumpSlice returns without calling any producer.
                Before = CaptureCurrent();
                After = Before;
                Completed = IsComplete(Before);
                // Subscribed last, after the snapshot succeeds. _attached is set only once the
                // handler has been added, so the catch's Dispose removes nothing that was not
                // added.
                _environment.OnChunkAfterCreate += OnChunkAfterCreate;
                _attached = true;
            }
            catch
            {
                // Marks the instance disposed so a partly built object cannot be used; the
                // original exception is then rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Plain snapshot of the environment's producer queues, partly read through reflection. It
        /// requires an initialised environment with a world, and the four named private collections
        /// must exist and be non-null.
        /// </summary>
        public static State Capture(VoxelPlayEnvironment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }

            if (!environment.initialized)
            {
                throw new InvalidOperationException(
                    "Cannot capture native producer state before environment initialization."
                );
            }

            if (environment.world == null)
            {
                throw new InvalidOperationException(
                    "Cannot capture native producer state without an active world."
                );
            }

            RequireField(environment, "pendingDeferredVoxelWriteChunks");
            RequireField(environment, "readyDeferredVoxelWriteHashes");
            RequireField(environment, "pendingDeferredVoxelWrites");
            RequireField(environment, "pendingDeferredVegetation");
            // Detail counters start at zero and are summed below. detailPublicationPending is left
            // for CaptureLandmark to fill.
            State state = new State
            {
                trees = environment.treesInCreationQueueCount,
                vegetation = environment.vegetationInCreationQueueCount,
                deferredVegetation = ReadIntField(environment, "pendingDeferredVegetationCount"),
                deferredWriteTargets = ReadIntProperty(environment, "DeferredVoxelWritePendingCount"),
                deferredCreateQueue = ReadCollectionCount(environment, "pendingDeferredVoxelWriteChunks"),
                deferredReadyQueue = ReadCollectionCount(environment, "readyDeferredVoxelWriteHashes"),
                detailPending = 0,
                detailProducerWork = 0,
            };
            VoxelPlayDetailGenerator[] details = environment.world == null
                ? Array.Empty<VoxelPlayDetailGenerator>()
                : environment.world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>();
            foreach (VoxelPlayDetailGenerator detail in details)
            {
                if (detail == null || !detail.enabled)
                {
                    continue;
                }

                // An enabled generator whose exact type is neither the base generator nor the
                // authored design generator marks the lifecycle unknown. That makes IsComplete
                // false and makes EnsureSupported throw. A landmark generator is flagged here too;
                // CaptureLandmark replaces this flag with its own.
                if (detail.GetType() != typeof(VoxelPlayDetailGenerator)
                    && detail.GetType() != typeof(VoxelAuthoredDesignGenerator))
                {
                    state.detailUnknownLifecycle = true;
                }

                // Also flagged when DoWork is absent, or when a subclass other than the authored
                // design generator declares its own DoWork.
                MethodInfo doWork = detail.GetType().GetMethod(
                    "DoWork",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                );
                if (doWork == null
                    || (
                        doWork.DeclaringType != typeof(VoxelPlayDetailGenerator)
                        && detail.GetType() != typeof(VoxelAuthoredDesignGenerator)
                    ))
                {
                    state.detailUnknownLifecycle = true;
                }

                // checked makes an int overflow across several generators throw OverflowException
                // instead of wrapping to a wrong sum.
                state.detailPending = checked(
                    state.detailPending + detail.pendingDetailChunks.Count
                );
                state.detailProducerWork = checked(
                    state.detailProducerWork + detail.pendingWorkCount
                );
                state.detailBusy = state.detailBusy || detail.busy;
            }

            state.detailPublicationPending = 0;
            // Rejects any total outside 0..MaxQueueCount, including the summed detail counts.
            ValidateCounts(state);
            return state;
        }

        /// <summary>
        /// Snapshot for callers that need a finished landmark. It passes requireComplete, so an
        /// incomplete state throws instead of being returned.
        /// </summary>
        public static State CaptureForEmissiveLighting(
            VoxelPlayEnvironment environment,
            IsekaiLandmarkGenerator.GenerationLifecycleState requiredLifecycle,
            State pinned = null
        )
        {
            return CaptureLandmark(environment, requiredLifecycle, pinned, true);
        }

        /// <summary>
        /// Extends Capture for worlds that hold exactly one enabled landmark generator in the
        /// required lifecycle. It checks that generator's DoWork(long) signature and its binding to
        /// this environment and terrain. When pinned is given, it also checks that the world, the
        /// generator array and each slot's reference and enabled flag are unchanged. The returned
        /// state carries these identities for the next pinned comparison.
        /// </summary>
        private static State CaptureLandmark(
            VoxelPlayEnvironment environment,
            IsekaiLandmarkGenerator.GenerationLifecycleState requiredLifecycle,
            State pinned,
            bool requireComplete
        )
        {
            // Only Completed, used for emissive lighting, and NotStarted, used by the unstarted
            // profile, are accepted.
            if (
                requiredLifecycle
                    != IsekaiLandmarkGenerator.GenerationLifecycleState.Completed
                && requiredLifecycle
                    != IsekaiLandmarkGenerator.GenerationLifecycleState.NotStarted
            )
            {
                throw new ArgumentOutOfRangeException(
                    "requiredLifecycle",
                    "Only Completed source and NotStarted replay lifecycles are supported."
                );
            }

            State state = Capture(environment);
            VoxelPlayDetailGenerator[] details = environment.world.detailGenerators
                ?? Array.Empty<VoxelPlayDetailGenerator>();
            IsekaiLandmarkGenerator emissive = null;
            bool unknownLifecycle = false;
            // Rebuilds the unknown-lifecycle flag so the exact landmark type counts as known,
            // unlike in Capture.
            foreach (VoxelPlayDetailGenerator detail in details)
            {
                if (detail == null || !detail.enabled)
                {
                    continue;
                }

                if (detail.GetType() == typeof(IsekaiLandmarkGenerator))
                {
                    // A second enabled landmark generator is an error; the two are not merged.
                    if (emissive != null)
                    {
                        throw new InvalidOperationException(
                            "Emissive lighting requires exactly one enabled Isekai landmark producer."
                        );
                    }
                    emissive = (IsekaiLandmarkGenerator)detail;

                    // DoWork must take one long, be declared on the landmark type itself and
                    // return bool. A subclass override or any other signature throws.
                    MethodInfo doWork = detail.GetType().GetMethod(
                        "DoWork",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(long) },
                        null
                    );
                    if (doWork == null
                        || doWork.DeclaringType != typeof(IsekaiLandmarkGenerator)
                        || doWork.ReturnType != typeof(bool))
                    {
                        throw new InvalidOperationException(
                            "Exact Isekai landmark producer work method is unavailable."
                        );
                    }
                }
                else if (detail.GetType() != typeof(VoxelPlayDetailGenerator)
                    && detail.GetType() != typeof(VoxelAuthoredDesignGenerator))
                {
                    unknownLifecycle = true;
                }
                else
                {
                    MethodInfo foreignDoWork = detail.GetType().GetMethod(
                        "DoWork",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    );
                    if (
                        foreignDoWork == null
                        || (
                            foreignDoWork.DeclaringType != typeof(VoxelPlayDetailGenerator)
                            && detail.GetType() != typeof(VoxelAuthoredDesignGenerator)
                        )
                    )
                    {
                        unknownLifecycle = true;
                    }
                }
            }

            if (emissive == null || !emissive.enabled)
            {
                throw new InvalidOperationException(
                    "Emissive lighting requires one enabled exact Isekai landmark producer."
                );
            }

            // The landmark's private fields must point, by reference, at this environment and at
            // this world's terrain generator.
            FieldInfo environmentField = typeof(IsekaiLandmarkGenerator).GetField(
                "_environment",
                BindingFlags.Instance | BindingFlags.NonPublic
            );
            FieldInfo terrainField = typeof(IsekaiLandmarkGenerator).GetField(
                "_terrain",
                BindingFlags.Instance | BindingFlags.NonPublic
            );
            if (
                environmentField == null
                || terrainField == null
                || environmentField.GetValue(emissive) != environment
                || terrainField.GetValue(emissive) != environment.world.terrainGenerator
            )
            {
                throw new InvalidOperationException(
                    "Isekai landmark producer is not initialized against this exact environment and terrain."
                );
            }

            // pinned is the state from an earlier capture. When it is null, as on a first capture,
            // these checks are skipped.
            if (pinned != null)
            {
                if (
                    !ReferenceEquals(pinned.emissiveLandmark, emissive)
                    || !ReferenceEquals(pinned.emissiveWorld, environment.world)
                    || !ReferenceEquals(pinned.emissiveDetails, environment.world.detailGenerators)
                    || pinned.emissiveDetailReferences == null
                    || pinned.emissiveDetailEnabled == null
                    || pinned.emissiveDetailReferences.Length != details.Length
                    || pinned.emissiveDetailEnabled.Length != details.Length
                )
                {
                    throw new InvalidOperationException(
                        "Isekai world, detail-generator array, or producer identity changed during emissive lighting."
                    );
                }

                // If the generator at index 2 was disabled after the pinned capture, the enabled
                // flags differ and the message names index 2.
                for (int index = 0; index < details.Length; index++)
                {
                    if (
                        !ReferenceEquals(
                            pinned.emissiveDetailReferences[index],
                            details[index]
                        )
                        || pinned.emissiveDetailEnabled[index]
                            != (details[index] != null && details[index].enabled)
                    )
                    {
                        throw new InvalidOperationException(
                            "Detail-generator identity or enabled state changed at index "
                                + index
                                + "."
                        );
                    }
                }
            }

            // With requireComplete false, pending native publication is allowed here and is
            // counted into detailPublicationPending instead.
            if (
                emissive.HasGenerationFault
                || emissive.HasPublicationFault
                || (requireComplete && emissive.IsNativePublicationPending)
            )
            {
                throw new InvalidOperationException(
                    "Isekai landmark producer has a fault or native publication work pending."
                );
            }

            IsekaiLandmarkGenerator.GenerationLifecycleState lifecycleBefore
                = emissive.GenerationState;
            if (lifecycleBefore != requiredLifecycle)
            {
                throw new InvalidOperationException(
                    "Isekai landmark lifecycle must remain "
                        + requiredLifecycle
                        + "; observed "
                        + lifecycleBefore
                        + "."
                );
            }

            // Stored as the enum's name so IsCompleteForEmissiveLighting can compare it with the
            // required state.
            state.detailLifecycle = lifecycleBefore.ToString();
            state.emissiveLandmark = emissive;
            state.emissiveWorld = environment.world;
            state.emissiveDetails = environment.world.detailGenerators;
            // Copies of the array contents, so a later in-place change to the world's array is
            // caught by the per-index comparison.
            state.emissiveDetailReferences = details.ToArray();
            state.emissiveDetailEnabled = details
                .Select(detail => detail != null && detail.enabled)
                .ToArray();
            state.detailFaulted = state.detailFaulted || emissive.HasGenerationFault;
            // Adds 1 while publication is pending, which keeps IsComplete false until it clears.
            state.detailPublicationPending = checked(
                state.detailPublicationPending
                    + (emissive.IsNativePublicationPending ? 1 : 0)
            );
            state.detailUnknownLifecycle = unknownLifecycle;
            if (requireComplete && !IsComplete(state))
            {
                throw new InvalidOperationException(
                    "Emissive producer counters, busy state, or lifecycle are incomplete."
                );
            }

            return state;
        }

        /// <summary>
        /// True only for a complete state from CaptureLandmark with the same lifecycle. A plain
        /// Capture state leaves detailLifecycle and emissiveLandmark null, so it fails.
        /// </summary>
        public static bool IsCompleteForEmissiveLighting(
            State state,
            IsekaiLandmarkGenerator.GenerationLifecycleState requiredLifecycle
        )
        {
            return IsComplete(state)
                && state.detailLifecycle
                    == requiredLifecycle.ToString()
                && state.emissiveLandmark != null;
        }

        /// <summary>
        /// Returns false for null, for any nonzero counter (including the -1 defaults of an
        /// unfilled State), and for any busy, faulted or unknown flag.
        /// </summary>
        public static bool IsComplete(State state)
        {
            return state != null
                && state.trees == 0
                && state.vegetation == 0
                && state.deferredVegetation == 0
                && state.deferredWriteTargets == 0
                && state.deferredCreateQueue == 0
                && state.deferredReadyQueue == 0
                && state.detailPending == 0
                && state.detailProducerWork == 0
                && state.detailPublicationPending == 0
                && !state.detailBusy
                && !state.detailFaulted
                && !state.detailUnknownLifecycle;
        }

        /// <summary>
        /// Runs one bounded settlement step and returns early once the current snapshot is
        /// complete. Otherwise it counts an iteration and invokes the private deferred-write, tree
        /// and vegetation producers with 5 ms windows. It then materialises at most one deferred
        /// write chunk and one deferred vegetation chunk, and recaptures. Any exception records
        /// Failure, disposes the instance and is rethrown wrapped, so the settlement cannot be
        /// pumped again.
        /// </summary>
        public void PumpSlice()
        {
            try
            {
                // The order matters: a recorded failure or a disposal throws before any capture,
                // and the budget is checked before the environment is read.
                ThrowIfFailed();
                EnsureActive();
                CheckBudget();
                EnsureSupported(CaptureCurrent());
                After = CaptureCurrent();
                if (IsComplete(After))
                {
                    Completed = true;
                    return;
                }

                // The caps are checked only while work remains, so a settlement that completes
                // exactly at a cap still succeeds.
                if (Iterations >= MaxIterations)
                {
                    throw new TimeoutException("Native settlement iteration cap reached.");
                }

                if (CreatedChunks >= MaxCreatedChunks)
                {
                    throw new TimeoutException("Native chunk callback cap reached.");
                }

                Iterations++;
                // Private producer methods are looked up by exact signature on every slice; a
                // missing one throws MissingMethodException.
                MethodInfo drainWrites = Method(
                    "DrainPendingDeferredVoxelWrites",
                    typeof(long)
                );
                MethodInfo trees = Method("CheckTreeRequests", typeof(float));
                MethodInfo vegetation = Method("CheckVegetationRequests", typeof(long));
                ObserveSubstep("producer-before-deferred-writes");
                // Each producer receives the environment stopwatch's current milliseconds plus 5
                // as its deadline. The tree method takes a float, hence the cast.
                Call(drainWrites, SliceDeadline());
                ObserveSubstep("producer-after-deferred-writes");
                CheckBudget();
                ObserveSubstep("producer-before-trees");
                Call(trees, (float)SliceDeadline());
                ObserveSubstep("producer-after-trees");
                CheckBudget();
                ObserveSubstep("producer-before-vegetation");
                Call(vegetation, SliceDeadline());
                ObserveSubstep("producer-after-vegetation");
                CheckBudget();
                ObserveSubstep("producer-before-materialize-deferred-write");
                // After the producers, at most one waiting chunk is forced for deferred writes and
                // one for deferred vegetation, so each slice makes bounded progress on both.
                MaterializeOneDeferredWriteTarget();
                ObserveSubstep("producer-after-materialize-deferred-write");
                CheckBudget();
                ObserveSubstep("producer-before-materialize-deferred-vegetation");
                MaterializeOneDeferredVegetationTarget();
                ObserveSubstep("producer-after-materialize-deferred-vegetation");
                CheckBudget();
                // Completed reflects the state after this slice's work; the next call's early
                // check confirms it again.
                After = CaptureCurrent();
                Completed = IsComplete(After);
            }
            catch (Exception exception)
            {
                // Reflection wraps errors thrown inside the invoked producers in
                // TargetInvocationException, so the inner exception is recorded as the text.
                Failure = exception is TargetInvocationException
                    && exception.InnerException != null
                        ? exception.InnerException.ToString()
                        : exception.ToString();
                Dispose();
                throw new InvalidOperationException(
                    "Bounded native producer settlement failed: " + Failure,
                    exception
                );
            }
        }

        /// <summary>
        /// Final gate. It fails if a failure was recorded, the budget expired, the instance is
        /// disposed, a detail generator is unsupported or any counter is nonzero. Because
        /// CheckBudget runs first, even a drained settlement fails once the deadline or the 30 s
        /// cap has passed. On failure it disposes and rethrows the original exception.
        /// </summary>
        public void RequireComplete()
        {
            try
            {
                ThrowIfFailed();
                CheckBudget();
                EnsureActive();
                After = CaptureCurrent();
                EnsureSupported(After);
                Completed = IsComplete(After);
                if (!Completed)
                {
                    throw new InvalidOperationException(
                        "Native producer settlement is incomplete."
                    );
                }
            }
            catch (Exception exception)
            {
                Failure = exception.ToString();
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Idempotent, and it detaches the handler only if the constructor attached it. After
        /// disposal EnsureActive throws, so PumpSlice and RequireComplete fail.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_attached)
            {
                _environment.OnChunkAfterCreate -= OnChunkAfterCreate;
                _attached = false;
            }
        }

        /// <summary>
        /// Counts every chunk creation the environment reports while the handler is attached,
        /// whatever caused it, not only those triggered here.
        /// </summary>
        private void OnChunkAfterCreate(VoxelChunk chunk)
        {
            CreatedChunks++;
            if (CreatedChunks > MaxCreatedChunks)
            {
                // OnChunkAfterCreate is VoxelPlay's authoritative owner. This
                // handler must never throw across that boundary. The production
                // cap is generous; a fault is recorded and fenced at every
                // externally callable completion/dispose checkpoint.
                Failure = "Native chunk callback cap reached.";
            }
        }

        /// <summary>
        /// Picks the lowest pending hash so successive slices take targets in a fixed order. The
        /// key packs chunk coordinates as biased fields: x in bits 40-63 plus 8388608, y in bits
        /// 24-39 plus 32768, and z in bits 0-23 plus 8388608. For example, chunk (1, -2, 3) is
        /// stored with fields 8388609, 32766 and 8388611, and unpacks back to (1, -2, 3).
        /// </summary>
        private void MaterializeOneDeferredWriteTarget()
        {
            IDictionary writes = ReadDictionary(_environment, "pendingDeferredVoxelWrites");
            if (writes.Count == 0)
            {
                return;
            }

            long hash = writes.Keys.Cast<long>().OrderBy(x => x).First();
            int x = (int)((hash >> 40) & 0xFFFFFF) - 8388608;
            int y = (int)((hash >> 24) & 0xFFFF) - 32768;
            int z = (int)(hash & 0xFFFFFF) - 8388608;
            ValidateTarget(x, y, z);
            // Re-encoding and comparing ensures the key is exactly this packing of the decoded
            // coordinates.
            long expected = ((long)(x + 8388608) << 40) | ((long)(y + 32768) << 24) | (long)(z + 8388608);
            if (expected != hash)
            {
                throw new InvalidDataException("Deferred write target/hash mismatch.");
            }

            // Converts a chunk coordinate to its world centre: 16 units per chunk plus 8 for the
            // middle, so x = 1 gives 24.
            Materialize(new Vector3d(x * 16d + 8d, y * 16d + 8d, z * 16d + 8d));
            VoxelChunk chunk = _environment.GetChunk(
                new Vector3d(x * 16d + 8d, y * 16d + 8d, z * 16d + 8d),
                false
            );
            // The readiness method is invoked only when the chunk is populated; otherwise nothing
            // is signalled in this slice.
            if (chunk != null && chunk.isPopulated)
            {
                MethodInfo ready = Method("DeferredVoxelWriteChunkReady", typeof(long));
                ready.Invoke(_environment, new object[] { hash });
            }
        }

        /// <summary>
        /// Validates every pending vegetation entry, then materialises only the first by ordinal
        /// order of its "x,y,z" key. Each entry's chunk comes from its first request's position,
        /// floored to 16-unit chunks, and the environment's GetChunkHash for that chunk must equal
        /// the dictionary key. For example, position (-0.5, 20, 33) gives chunk (-1, 1, 2) and the
        /// key "-1,1,2".
        /// </summary>
        private void MaterializeOneDeferredVegetationTarget()
        {
            IDictionary targets = ReadDictionary(_environment, "pendingDeferredVegetation");
            // Uses ordinal string order, not numeric order, so "10,0,0" sorts before "2,0,0"; the
            // order only needs to stay stable across slices.
            var ordered = new SortedDictionary<string, Vector3d>(StringComparer.Ordinal);
            foreach (DictionaryEntry kv in targets)
            {
                // An entry whose value is null, not a list or empty throws, so one malformed entry
                // blocks the whole step.
                IList requests = kv.Value as IList;
                if (requests == null || requests.Count == 0)
                {
                    throw new InvalidOperationException("Malformed deferred vegetation target.");
                }

                object request = requests[0];
                FieldInfo positionField = request.GetType().GetField(
                    "position",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                ) ?? throw new MissingFieldException("VegetationRequest.position");
                Vector3d p = (Vector3d)positionField.GetValue(request);
                // Floor rather than truncation keeps negative positions in the right chunk: -0.5
                // maps to -1, not 0. checked throws if the result exceeds the int range.
                int x = checked((int)Math.Floor(p.x / 16d));
                int y = checked((int)Math.Floor(p.y / 16d));
                int z = checked((int)Math.Floor(p.z / 16d));
                ValidateTarget(x, y, z);
                MethodInfo getHash = Method(
                    "GetChunkHash",
                    typeof(int),
                    typeof(int),
                    typeof(int),
                    true
                );
                if ((long)getHash.Invoke(null, new object[] { x, y, z }) != (long)kv.Key)
                {
                    throw new InvalidDataException(
                        "Deferred vegetation target/key mismatch."
                    );
                }

                string key = x.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ","
                    + y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ","
                    + z.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Entries that map to the same chunk collapse to one key with the same centre.
                ordered[key] = new Vector3d(x * 16d + 8d, y * 16d + 8d, z * 16d + 8d);
            }

            if (ordered.Count != 0)
            {
                Materialize(ordered.First().Value);
            }
        }

        /// <summary>
        /// Makes sure the chunk at centre exists and is populated. It checks the area first, and if
        /// GetChunk finds no populated chunk, it requests one through GetChunkUnpopulated and
        /// checks the area again. A budget check comes before each of these environment calls.
        /// </summary>
        private void Materialize(Vector3d center)
        {
            CheckBudget();
            _environment.ChunkCheckArea(center, UnityEngine.Vector3.zero, false);
            VoxelChunk chunk = _environment.GetChunk(center, false);
            if (chunk == null || !chunk.isPopulated)
            {
                CheckBudget();
                _environment.GetChunkUnpopulated(center);
                CheckBudget();
                _environment.ChunkCheckArea(center, UnityEngine.Vector3.zero, false);
            }
        }

        /// <summary>
        /// Enforces the packing range: signed 24 bits for x and z, 16 bits for y. In a finite
        /// world, the chunk centre must also lie within center ± extents on each axis. For example,
        /// a world centre x of 0 with extent 512 rejects chunk x 32, whose centre of 520 is beyond
        /// 512.
        /// </summary>
        private void ValidateTarget(int x, int y, int z)
        {
            if (
                x < -8388608
                || x > 8388607
                || y < -32768
                || y > 32767
                || z < -8388608
                || z > 8388607
            )
            {
                throw new InvalidDataException(
                    "Deferred target outside native coordinate contract."
                );
            }

            WorldDefinition world = _environment.world;
            if (world == null)
            {
                throw new InvalidOperationException("Environment has no world.");
            }

            if (!world.infinite)
            {
                var center = new Vector3d(x * 16d + 8d, y * 16d + 8d, z * 16d + 8d);
                if (
                    Math.Abs(center.x - world.center.x) > world.extents.x
                    || Math.Abs(center.y - world.center.y) > world.extents.y
                    || Math.Abs(center.z - world.center.z) > world.extents.z
                )
                {
                    throw new InvalidDataException(
                        "Deferred target outside finite world bounds."
                    );
                }
            }
        }

        /// <summary>
        /// With a landmark profile, snapshots taken just before and after the observer run the
        /// pinned identity checks, so an observer that swaps or changes the landmark or the
        /// generator array makes this throw. Without an observer it returns before the budget
        /// check, which the caller runs itself.
        /// </summary>
        private void ObserveSubstep(string stage)
        {
            if (_landmarkProfile != null)
            {
                EnsureSupported(CaptureCurrent());
            }

            if (_substepObserver == null)
            {
                return;
            }

            _substepObserver(stage);
            if (_landmarkProfile != null)
            {
                EnsureSupported(CaptureCurrent());
            }

            CheckBudget();
        }

        /// <summary>
        /// The time base is the environment's own stopwatch in milliseconds, not _timer: an elapsed
        /// 1200 ms gives 1205.
        /// </summary>
        private long SliceDeadline()
        {
            return _environment.stopWatch.ElapsedMilliseconds + SliceMilliseconds;
        }

        /// <summary>
        /// Fails on the first of these: 30 s since construction, the absolute realtime deadline,
        /// more than MaxCreatedChunks chunk creations, or a recorded Failure. The last lets the
        /// chunk handler's cap, which is set without throwing, surface here.
        /// </summary>
        private void CheckBudget()
        {
            if (
                _timer.Elapsed.TotalSeconds >= 30d
                || UnityEngine.Time.realtimeSinceStartup >= _deadline
            )
            {
                throw new TimeoutException("Native settlement deadline reached.");
            }

            if (CreatedChunks > MaxCreatedChunks)
            {
                throw new TimeoutException("Native chunk callback cap reached.");
            }

            if (Failure != null)
            {
                throw new InvalidOperationException(Failure);
            }
        }

        /// <summary>
        /// Rejects use after Dispose, then takes a fresh snapshot so an unsupported or faulted
        /// generator throws before any work.
        /// </summary>
        private void EnsureActive()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(
                    nameof(IxdeZaNativeProducerSettlement)
                );
            }

            EnsureSupported(CaptureCurrent());
        }

        /// <summary>
        /// Every instance snapshot goes through here, so a landmark profile's pins apply to every
        /// capture in this class.
        /// </summary>
        private State CaptureCurrent()
        {
            return _landmarkProfile != null
                ? _landmarkProfile.Capture()
                : Capture(_environment);
        }

        /// <summary>
        /// Checks only the fault and unknown-lifecycle flags; nonzero counters are allowed here.
        /// </summary>
        private static void EnsureSupported(State state)
        {
            if (state.detailFaulted || state.detailUnknownLifecycle)
            {
                throw new InvalidOperationException(
                    "Unsupported or faulted detail producer lifecycle."
                );
            }
        }

        private void ThrowIfFailed()
        {
            if (Failure != null)
            {
                throw new InvalidOperationException(Failure);
            }
        }

        /// <summary>
        /// Finds a non-public VoxelPlayEnvironment method by name and exact parameter types, one to
        /// three of them. A null second ends the list, so third is used only when second is given.
        /// Lookups are for instance methods unless isStatic is true. Throws MissingMethodException
        /// when the method is absent.
        /// </summary>
        private static MethodInfo Method(
            string name,
            Type argument,
            Type second = null,
            Type third = null,
            bool isStatic = false
        )
        {
            Type[] signature = second == null
                ? new[] { argument }
                : third == null
                    ? new[] { argument, second }
                    : new[] { argument, second, third };
            return typeof(VoxelPlayEnvironment).GetMethod(
                name,
                (isStatic ? BindingFlags.Static : BindingFlags.Instance)
                    | (isStatic ? BindingFlags.NonPublic : PrivateInstance),
                null,
                signature,
                null
            ) ?? throw new MissingMethodException(name);
        }

        /// <summary>
        /// Budget checks on both sides of the call stop the slice at the next step once the budget
        /// is spent.
        /// </summary>
        private void Call(MethodInfo method, object value)
        {
            CheckBudget();
            method.Invoke(_environment, new[] { value });
            CheckBudget();
        }

        /// <summary>
        /// The field value is unboxed as int, so a field of another type throws
        /// InvalidCastException; a missing field throws MissingFieldException.
        /// </summary>
        private static int ReadIntField(object instance, string name)
        {
            return ValidateCount(
                (int)(
                    typeof(VoxelPlayEnvironment).GetField(name, PrivateInstance)
                    ?? throw new MissingFieldException(name)
                ).GetValue(instance),
                name
            );
        }

        private static int ReadIntProperty(object instance, string name)
        {
            return ValidateCount(
                (int)(
                    typeof(VoxelPlayEnvironment).GetProperty(name, PrivateInstance)
                    ?? throw new MissingMemberException(name)
                ).GetValue(instance),
                name
            );
        }

        /// <summary>
        /// Counts a private field holding any ICollection. A null value or a value that is not a
        /// collection throws, so a changed field type is reported instead of being read as zero.
        /// </summary>
        private static int ReadCollectionCount(object instance, string name)
        {
            object value = (
                typeof(VoxelPlayEnvironment).GetField(name, PrivateInstance)
                ?? throw new MissingFieldException(name)
            ).GetValue(instance);
            if (value == null)
            {
                throw new InvalidOperationException("Pinned queue unavailable: " + name);
            }

            ICollection collection = value as ICollection;
            if (collection == null)
            {
                throw new InvalidOperationException("Pinned queue type changed: " + name);
            }

            return ValidateCount(collection.Count, name);
        }

        /// <summary>
        /// Same lookup as ReadCollectionCount, but returns the non-generic IDictionary view for
        /// access to keys and values.
        /// </summary>
        private static IDictionary ReadDictionary(
            VoxelPlayEnvironment environment,
            string name
        )
        {
            IDictionary value = (
                typeof(VoxelPlayEnvironment).GetField(name, PrivateInstance)
                ?? throw new MissingFieldException(name)
            ).GetValue(environment) as IDictionary;
            if (value == null)
            {
                throw new InvalidOperationException("Pinned dictionary unavailable: " + name);
            }

            return value;
        }

        /// <summary>
        /// Checks only that the private field exists and is non-null; its contents are not read.
        /// </summary>
        private static void RequireField(object instance, string name)
        {
            object value = (
                typeof(VoxelPlayEnvironment).GetField(name, PrivateInstance)
                ?? throw new MissingFieldException(name)
            ).GetValue(instance);
            if (value == null)
            {
                throw new InvalidOperationException(
                    "Pinned native collection unavailable: " + name
                );
            }
        }

        /// <summary>
        /// Accepts values from 0 to 1,048,576 and returns the count unchanged.
        /// </summary>
        private static int ValidateCount(int count, string name)
        {
            if (count < 0 || count > MaxQueueCount)
            {
                throw new InvalidOperationException(
                    "Invalid native count for " + name + ": " + count
                );
            }

            return count;
        }

        /// <summary>
        /// Applies the same range to every counter in a snapshot, after the detail sums have been
        /// added.
        /// </summary>
        private static void ValidateCounts(State state)
        {
            foreach (
                int value in new[]
                {
                    state.trees,
                    state.vegetation,
                    state.deferredVegetation,
                    state.deferredWriteTargets,
                    state.deferredCreateQueue,
                    state.deferredReadyQueue,
                    state.detailPending,
                    state.detailProducerWork,
                    state.detailPublicationPending,
                }
            )
            {
                ValidateCount(value, "settlement state");
            }
        }

        /// <summary>
        /// Snapshot of producer counters and flags. The counters default to -1, so a State that was
        /// never filled fails both IsComplete and ValidateCounts.
        /// </summary>
        [Serializable]
        public sealed class State
        {
            public int trees = -1;
            public int vegetation = -1;
            public int deferredVegetation = -1;
            public int deferredWriteTargets = -1;
            public int deferredCreateQueue = -1;
            public int deferredReadyQueue = -1;
            public int detailPending = -1;
            public int detailProducerWork = -1;
            public int detailPublicationPending = -1;
            public bool detailBusy;
            public bool detailFaulted;
            public bool detailUnknownLifecycle;
            /// <summary>
            /// The non-serialized members are filled only by CaptureLandmark. They hold the
            /// references used to detect identity changes between captures.
            /// </summary>
            [NonSerialized]
            internal string detailLifecycle;
            [NonSerialized]
            internal IsekaiLandmarkGenerator emissiveLandmark;
            [NonSerialized]
            internal WorldDefinition emissiveWorld;
            [NonSerialized]
            internal VoxelPlayDetailGenerator[] emissiveDetails;
            [NonSerialized]
            internal VoxelPlayDetailGenerator[] emissiveDetailReferences;
            [NonSerialized]
            internal bool[] emissiveDetailEnabled;
        }

        /// <summary>
        /// Binds a settlement to one environment and to one source landmark generator expected in
        /// the NotStarted lifecycle. Its constructor takes the first capture as the pin, and every
        /// later Capture compares against that pin and also requires the landmark to be idle.
        /// </summary>
        internal sealed class UnstartedLandmarkProfile
        {
            private readonly VoxelPlayEnvironment _environment;
            private readonly IsekaiLandmarkGenerator _source;
            private readonly State _pinned;

            internal UnstartedLandmarkProfile(
                VoxelPlayEnvironment environment,
                IsekaiLandmarkGenerator source
            )
            {
                _environment = environment ?? throw new ArgumentNullException("environment");
                if (source == null)
                {
                    throw new ArgumentNullException("source");
                }

                _source = source;
                // _pinned is still null during this call, so the first capture skips the identity
                // comparison and becomes the reference.
                _pinned = Capture();
            }

            internal State Capture()
            {
                State state = CaptureLandmark(
                    _environment,
                    IsekaiLandmarkGenerator.GenerationLifecycleState.NotStarted,
                    _pinned,
                    false
                );
                // Beyond the lifecycle check, any busy flag, pending detail chunk or pending work
                // on the landmark throws.
                if (
                    state.emissiveLandmark.busy
                    || state.emissiveLandmark.pendingDetailChunks.Count != 0
                    || state.emissiveLandmark.pendingWorkCount != 0
                )
                {
                    throw new InvalidOperationException(
                        "The unstarted landmark has pending native work."
                    );
                }

                // The enabled landmark, mapped to its source by GetSourceOrSelf, must be the exact
                // source instance given at construction.
                if (
                    !ReferenceEquals(
                        VoxelPlay4RuntimeWorldOwnership.GetSourceOrSelf(state.emissiveLandmark),
                        _source
                    )
                )
                {
                    throw new InvalidOperationException(
                        "The native landmark does not originate from the own frozen preset."
                    );
                }

                return state;
            }

            internal void RequireEnvironment(VoxelPlayEnvironment environment)
            {
                if (!ReferenceEquals(environment, _environment))
                {
                    throw new InvalidOperationException(
                        "The landmark profile belongs to another native environment."
                    );
                }
            }
        }
    }
}
