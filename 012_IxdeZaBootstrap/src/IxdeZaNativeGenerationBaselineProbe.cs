/*
 * Runs one headless native voxel-world capture from a JSON request, writes every artifact into the
 * request's output directory, and finishes with report.json. Start steps Capture as a coroutine.
 * Capture prepares an inactive host and records reference, model, policy and input attestations
 * around native Init. It then either samples the terrain graph or requests chunks one at a time,
 * taking each requested chunk's stable bytes inside the OnChunkAfterCreate callback. Optional
 * later stages pump producer queues under caps, snapshot the resident pool, drain emitter source
 * light queues and run lighting and publication drains, and the static validators re-check the
 * request and the finished report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using UnityObject = UnityEngine.Object;
using Environment = VoxelPlay.VoxelPlayEnvironment;
using WorldSelection = IxdeZa.Bootstrap.IxdeZaWorldSelection;

namespace IxdeZa.Bootstrap
{
    // Headless diagnostic only: capture production-generated chunks and native
    // readback. Does not create saved-world authority or prove graph parity.
    public sealed partial class IxdeZaNativeGenerationBaselineProbe : MonoBehaviour
    {
        /// <summary>
        /// Chunk coordinates in chunk units. The code turns each into a world-space chunk center as
        /// c*16+8 per axis, so chunk (1,-1,2) maps to (24,-8,40).
        /// </summary>
        [Serializable] public sealed class Coord
        {
            public int x; public int y; public int z;
            /// <summary>
            /// This "x,y,z" key is the identity shared by _captured, creationOrder, the snapshot
            /// key sets and the coverage checks in ValidateReportJson. Any change here must match
            /// the string concatenations used elsewhere in the class.
            /// </summary>
            public string Key { get { return x.ToString() + "," + y + "," + z; } }
        }
        /// <summary>
        /// A graph sample position. The declarative family reads only x and z; the 3D family also
        /// reads y.
        /// </summary>
        [Serializable] public sealed class Point { public double x, y, z; }
        /// <summary>
        /// Deserialized with JsonUtility, so absent fields keep their defaults.
        /// ParseRequestWithModelStop then overwrites stopAfterModelReferences, and in stop mode
        /// expectedModelsFile, from a strict token reader.
        /// </summary>
        [Serializable] public sealed class Request
        {
            public int schemaVersion;
            /// <summary>
            /// The code compares mode with "chunks" and "graph-samples", stage with
            /// "NativeChunkCreateCallback" (Capture throws on anything else), and order with
            /// "forward" and "reverse". seed must parse as a uint and worldId as a Guid.
            /// </summary>
            public string pack, presetKey, dimensionKey, seed, mode, order, stage, outputDirectory, worldId;
            /// <summary>
            /// Requested chunk coordinates. In chunks mode the report must cover each exactly once,
            /// and for a finite world each chunk center must lie inside the world bounds.
            /// </summary>
            public Coord[] chunks;
            /// <summary>
            /// When non-null, Capture creates a vegetation trace for this chunk, and DrainProducers
            /// records trace points around its pump calls.
            /// </summary>
            public string vegetationTraceChunk;
            public Point[] samples;
            /// <summary>
            /// Turns on DrainProducers after the after-request snapshot. The three caps below are
            /// then enforced at run time and checked again by ValidateReportJson.
            /// </summary>
            public bool drainProducers;
            public bool captureStateReset;
            public bool stopAfterModelReferences;
            /// <summary>
            /// Landmark mode requires exactly one enabled landmark generator among the enabled
            /// detail producers and drives it through DoDetailWork. It is also the only path in
            /// which world snapshots, lighting and publication drains are taken.
            /// </summary>
            public bool driveIsekaiLandmark;
            public bool naturalBambooCoverage;
            /// <summary>
            /// Lighting and publication drains run only inside the landmark branch, after a
            /// successful producer drain. Publication also requires lighting, because it is nested
            /// under it.
            /// </summary>
            public bool drainLighting;
            public bool drainPublication;
            /// <summary>
            /// Null means "NativeScheduler". The profile "CapturedScopeRedrawV1" changes the
            /// lighting diagnostic file name, and the validator checks the name with the same rule.
            /// </summary>
            public string admissionProfile;
            /// <summary>
            /// Caps on drain loop iterations, on wall-clock milliseconds of the drain stopwatch,
            /// and on chunks created while draining. The same iteration and timeout values are
            /// passed to the lighting and publication drains.
            /// </summary>
            public int drainMaxIterations;
            public int drainTimeoutMilliseconds;
            public int drainMaxCreatedChunks;
            /// <summary>
            /// Paths of expected snapshots. Each file is checked against a 4 MiB size bound before
            /// it is read, and its text is then compared with, or validated against, the freshly
            /// captured JSON.
            /// </summary>
            public string expectedInputsFile;
            public string expectedPolicyFile;
            public string expectedReferencesFile;
            public string expectedModelsFile;
            public string expectedUsedModelsFile;
            /// <summary>
            /// The declared set of used-model keys. After a world snapshot, the keys found in the
            /// stable chunk images must equal this set under ordinal set comparison.
            /// </summary>
            public string[] usedModelKeys;
            /// <summary>
            /// A non-whitespace value turns on the emitter path: authored emitter inputs before
            /// Init, source light queue tracing, the captured emitter source queue drain, and the
            /// finite lighting bundle written into this directory.
            /// </summary>
            public string finiteEmissiveBundleDirectory;
        }
        /// <summary>
        /// One captured chunk payload. occupied counts voxels with content and so lies in 0..4096;
        /// payloadFile is a bare file name inside the output directory.
        /// </summary>
        [Serializable] public sealed class ChunkRow
        {
            public int x, y, z, occupied, contentVersion;
            /// <summary>
            /// The afterRequests fields hold a re-encoding taken once all requested chunks exist.
            /// changedAfterCallback is set when that hash differs from the callback payload hash.
            /// </summary>
            public string payloadFile, payloadSha256, stage, afterRequestsSha256, afterRequestsFile; public bool changedAfterCallback;
            /// <summary>
            /// Pending native work sampled inside the creation callback, before any later chunk is
            /// requested.
            /// </summary>
            public PendingWork callbackWork;
            /// <summary>
            /// Set only when producers are drained. It is a further encoding of the same chunk,
            /// written under an after_drain_ prefix.
            /// </summary>
            public string afterDrainFile;
            public string afterDrainSha256;
        }
        /// <summary>
        /// Queue counts read from the environment at one instant. details holds one descriptive
        /// string per detail generator.
        /// </summary>
        [Serializable] public sealed class PendingWork
        {
            public int trees, vegetation, deferredVegetation, deferredWriteTargets,
                waterSources, meshQueue;
            public List<string> details = new List<string>();
        }
        /// <summary>
        /// One node value for one sample. valueBits keeps the float's raw bit pattern, so
        /// comparisons are exact, including for NaN and negative zero.
        /// </summary>
        [Serializable] public sealed class GraphRow
        {
            public int sampleIndex, nodeIndex, operation, inputIndex0, inputIndex1, valueBits;
            /// <summary>
            /// Semicolon-joined role names when this node is a resolved terminal. For example, it
            /// reads "height;moisture;" if both terminals resolve to the same node.
            /// </summary>
            public string terminalRoles;
        }
        /// <summary>
        /// The defaults (-1 counts, true flags) can never pass the emptiness test, so a default or
        /// partly filled instance is never read as drained.
        /// </summary>
        [Serializable] public sealed class ProducerDrainState
        {
            public int schemaVersion; public int trees = -1, vegetation = -1, deferredVegetation = -1, deferredWriteTargets = -1,
                detailPending = -1, detailProducerWork = -1, detailPublicationPending = -1;
            public bool detailBusy = true, detailFaulted = true, detailUnknownLifecycle = true;
            public int deferredCreateQueue = -1, deferredReadyQueue = -1;
        }
        /// <summary>
        /// The outcome is one of native-queues-drained, deadline-exhausted, iteration-cap-exhausted
        /// or created-chunk-cap-exhausted. It is native-operation-failed when the drain loop leaves
        /// through an exception.
        /// </summary>
        [Serializable] public sealed class DrainReport
        {
            public string outcome;
            public int iterations, createdChunks;
            public long elapsedMilliseconds;
            public bool nativeQueuesDrained;
            public ProducerDrainState before, after;
            public LandmarkDrainReport landmark;
            /// <summary>
            /// Default scope text. Landmark mode replaces it with a landmark-specific description.
            /// </summary>
            public string scope = "Native tree/vegetation/deferred-write queue closure, including pending target chunks under caps; no ExploreArea, detail producer, lighting or water pump.";
            /// <summary>
            /// Target keys in the order the drain iterations materialized them, with one list per
            /// target kind.
            /// </summary>
            public List<string> vegetationTargets = new List<string>();
            public List<string> deferredWriteTargets = new List<string>();
            public List<string> modelGatherTargets = new List<string>();
        }
        /// <summary>
        /// The landmark lifecycle as the drain observed it: state names before exploration and at
        /// the end, and how many DoDetailWork slices were issued.
        /// </summary>
        [Serializable] public sealed class LandmarkDrainReport
        {
            public bool started, completed;
            public string initialState, finalState;
            public int doWorkCalls;
            /// <summary>
            /// The landmark's resolved MoonfallCenterPosition, used as the ExploreArea request
            /// position.
            /// </summary>
            public Vector3 anchor;
        }
        /// <summary>
        /// One retained light queue entry. chunk and x/y/z are chunk coordinates, queueOrdinal is
        /// the entry's index in the queue's backing array, and light is read only for removal
        /// queues.
        /// </summary>
        [Serializable] public sealed class SourceLightQueueNode
        {
            public string queue, chunk;
            public int x, y, z, voxelIndex, light, queueOrdinal;
            public bool hasLight;
        }
        /// <summary>
        /// One trace row per observed change. A count of -1 means there was no prior snapshot or
        /// that the queue read failed.
        /// </summary>
        [Serializable] public sealed class SourceLightQueueRow
        {
            public string stage, readFailure;
            public int iteration;
            /// <summary>
            /// Describes the sampling done by CaptureSourceLightQueueSnapshot and
            /// TraceSourceLightQueues. nodesMayBeIncomplete stays true because at most 64 entries
            /// per queue are retained.
            /// </summary>
            public string nodeSampling = "bounded-head32-tail32-per-queue-max32-new-per-row";
            public bool nodesMayBeIncomplete = true;
            public int sunRemovalBefore = -1, sunRemovalAfter = -1,
                sunSpreadBefore = -1, sunSpreadAfter = -1,
                torchRemovalBefore = -1, torchRemovalAfter = -1,
                torchSpreadBefore = -1, torchSpreadAfter = -1;
            /// <summary>
            /// Entries whose identity was absent from the previous snapshot's retained entries, at
            /// most 32 per row across all four queues.
            /// </summary>
            public List<SourceLightQueueNode> newNodes =
                new List<SourceLightQueueNode>();
        }
        /// <summary>
        /// The whole light queue trace. truncated becomes true once 4096 rows exist, and later
        /// changes are dropped.
        /// </summary>
        [Serializable] public sealed class SourceLightQueueTrace
        {
            public bool truncated;
            public int schemaVersion = 1;
            public string profile = "ProducerStageNativeLightQueueTraceV1";
            public List<SourceLightQueueRow> rows =
                new List<SourceLightQueueRow>();
        }
        /// <summary>
        /// An index entry naming one written source payload file and its SHA-256.
        /// </summary>
        [Serializable] public sealed class SourcePayloadRow
        {
            public int x, y, z;
            public string file, sha256;
        }
        [Serializable] public sealed class SourcePayloadSet
        {
            /// <summary>
            /// WriteSourcePayloadIndex sets this to "ProducerSettledSourceStablePayloadSetV1".
            /// </summary>
            public string profile;
            public int schemaVersion = 1;
            public List<SourcePayloadRow> chunks = new List<SourcePayloadRow>();
        }
        /// <summary>
        /// The single report.json document. Capture fills it step by step, and ValidateReportJson
        /// reads it back into the same type, so the field names are part of the on-disk contract.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public int schemaVersion = 1, expectedNodeCount, processId;
            public Request request;
            /// <summary>
            /// Capture sets completed only at its end and clears it again if self-validation fails.
            /// Capture never sets parityEligible to true, and ValidateReportJson rejects a true
            /// value.
            /// </summary>
            public bool completed, parityEligible, nativeInitialized;
            public string failure, generatorType, profileDigest, contentHash, mappingHash, unityVersion;
            public string effectiveAdmissionProfile;
            public string generationConfigHash, generationSourceHash;
            public string preparedConfigFile, stopReason, completionPredicate, schedule;
            public string noiseSeedOffset, profileDigestScope;
            public Vector3Int groundOffset;
            public bool worldInfinite; public Vector3 worldCenter, worldExtents;
            public PendingWork initialWork, afterRequestsWork;
            /// <summary>
            /// In chunks mode, creationOrder receives the key of each OnChunkAfterCreate callback,
            /// capped at 10000 entries. It may hold duplicates if a key is created twice.
            /// </summary>
            public List<string> details = new List<string>(), creationOrder = new List<string>();
            public List<string> textureFiles = new List<string>(), resolvedTerminals = new List<string>();
            public List<string> textureDimensions = new List<string>();
            public List<ChunkRow> chunks = new List<ChunkRow>();
            /// <summary>
            /// World snapshots of every resident chunk after the producer, lighting and publication
            /// drains. The validator requires all three to cover the same key set.
            /// </summary>
            public List<ChunkRow> drainedWorldChunks = new List<ChunkRow>();
            public List<ChunkRow> lightingWorldChunks = new List<ChunkRow>();
            public List<ChunkRow> publicationWorldChunks = new List<ChunkRow>();
            /// <summary>
            /// Graph mode rows: expectedNodeCount rows for each request sample.
            /// </summary>
            public List<GraphRow> graphSamples = new List<GraphRow>();
            public string lightingDiagnosticFile, lightingDiagnosticSha256;
            public bool lightingDiagnosticCompleted;
            public string publicationDiagnosticFile, publicationDiagnosticSha256;
            public bool publicationDiagnosticCompleted;
            /// <summary>
            /// The producer drain record. Its after state is recaptured in the drain's finally
            /// block, so it always reflects the state at exit.
            /// </summary>
            public DrainReport producerDrain;
            public string playerInputsFile, playerInputsSha256, expectedInputsSha256, inputValidation;
            public bool numericalInputsMatched;
            public string policyInputsFile, policyInputsSha256, expectedPolicySha256, stateResetFile, stateResetSha256;
            public bool policyInputsMatched;
            public string graphReferencesFile, graphReferencesSha256, expectedReferencesSha256;
            public bool graphReferencesMatched;
            public string modelReferencesFile, modelReferencesSha256, expectedModelsSha256;
            public bool modelReferencesMatched;
            /// <summary>
            /// Set only on the stop-after-model-references path. Such a report can never pass
            /// ValidateReportJson.
            /// </summary>
            public bool modelReferencesStoppedBeforeInit;
            public bool modelReferencesPreInitObserved, modelReferencesHostInactive,
                modelReferencesApplicationIsPlaying;
            public string preparedUsedModelsFile, preparedUsedModelsSha256;
            public string postInitUsedModelsFile, postInitUsedModelsSha256;
            public string finalUsedModelsFile, finalUsedModelsSha256;
            public string expectedUsedModelsSha256;
            public bool usedModelsMatched, usedModelKeysMatched;
            public string[] actualUsedModelKeys;
            public string vegetationTraceFile, vegetationTraceSha256;
            public string naturalBambooCoverageFile, naturalBambooCoverageSha256;
            public string finiteEmissiveBundleDirectory;
            public string finiteEmissiveBundleIdentity;
            public string finiteEmitterExpectedInputsFile;
            public string finiteEmitterExpectedInputsSha256;
            public string sourceLightQueueTraceFile;
            public string sourceLightQueueTraceSha256;
            public string sourceQueueDrainFile;
            public string sourceQueueDrainSha256;
            public bool sourceQueueDrainCompleted;
            public string sourcePayloadBeforeIndexFile;
            public string sourcePayloadBeforeIndexSha256;
            public string sourcePayloadAfterIndexFile;
            public string sourcePayloadAfterIndexSha256;

            public string sourcePayloadBeforeInventoryFile;
            public string sourcePayloadBeforeInventorySha256;
            public string sourcePayloadAfterInventoryFile;
            public string sourcePayloadAfterInventorySha256;

            public string sourceEffectiveDiagnosticsFile;
            public string sourceEffectiveDiagnosticsSha256;
            public string sourceEffectiveSemanticFile;
            public string sourceEffectiveSemanticSha256;
        }

        /// <summary>
        /// Resolves asset references to stable identities for the graph, model, policy and
        /// used-model captures. It is required whenever one of those expected files is supplied.
        /// </summary>
        public IxdeZaGenerationReferenceCatalog referenceCatalog;
        public IxdeZaStaticModelReferenceMetadata staticModelMetadata;
        /// <summary>
        /// Callback captures keyed by Coord.Key. A key present here means the requested chunk's
        /// first creation is already recorded, and later callbacks for it are ignored.
        /// </summary>
        readonly Dictionary<string, ChunkRow> _captured = new Dictionary<string, ChunkRow>();
        Request _request;
        /// <summary>
        /// The raw request text is kept because the static validators re-parse it strictly instead
        /// of trusting the deserialized object.
        /// </summary>
        string _requestJson;
        /// <summary>
        /// True only for a phase set up by ConfigureReloadPhase. In that case Start never calls
        /// Application.Quit, and the caller polls PhaseFinished instead.
        /// </summary>
        bool _managedReloadPhase;
        Report _report;
        Environment _environment;
        IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec _codec;
        IxdeZaNativeVegetationTrace _vegetationTrace;
        IxdeZaNaturalBambooCoverage _naturalBambooCoverage;
        /// <summary>
        /// The first exception text raised inside OnCreated. The callback stores it instead of
        /// throwing, and the request loops rethrow it as InvalidDataException at their next check.
        /// </summary>
        string _captureFailure;
        /// <summary>
        /// While true, OnCreated counts each creation against drainMaxCreatedChunks. DrainProducers
        /// sets the flag and clears it in its finally block.
        /// </summary>
        bool _draining;
        int _drainCreatedChunks;
        /// <summary>
        /// Text of the expected used-models file. When non-null it turns on used-model capture at
        /// the prepared, post-Init and final points, and key collection during world snapshots.
        /// </summary>
        string _expectedUsedModels;
        /// <summary>
        /// Content keys found by the most recent CaptureWorldSnapshot. The set is cleared at the
        /// start of each snapshot.
        /// </summary>
        readonly HashSet<string> _lastWorldUsedKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Authored emitter inputs captured before native Init. CaptureAndDrainEmitterSourceQueues
        /// and the bundle capture both throw if this is still null.
        /// </summary>
        IxdeZaFiniteEmitterInputs.AuthoredSnapshot _preparedEmitterInputs;
        /// <summary>
        /// The effective emitter snapshot warmed before the source queue drain and later passed to
        /// the bundle capture.
        /// </summary>
        IxdeZaFiniteEmitterInputs.EffectiveSnapshot _sourceEffectiveInputs;
        readonly SourceLightQueueTrace _sourceLightQueueTrace =
            new SourceLightQueueTrace();
        /// <summary>
        /// The previous snapshot, used for change detection. It is null until the first trace call.
        /// </summary>
        SourceLightQueueSnapshot _lastSourceLightQueueSnapshot;
        /// <summary>
        /// The last drain iteration reached. It is stamped on trace rows taken outside the drain
        /// loop, such as the final flush.
        /// </summary>
        int _sourceLightQueueTraceIteration;
        /// <summary>
        /// A fixed queue order. Snapshots and new-node scans walk the queues in this order, so the
        /// 32-node row limit favours earlier queues.
        /// </summary>
        static readonly string[] SourceLightQueueNames =
        {
            "sunLightmapRemovalQueue", "sunLightmapSpreadQueue",
            "torchLightmapRemovalQueue", "torchLightmapSpreadQueue"
        };
        /// <summary>
        /// Set once Start has written report.json or failed to write it. The report and the
        /// environment stay readable afterwards for the caller.
        /// </summary>
        internal bool PhaseFinished { get; private set; }
        internal Report PhaseReport { get { return _report; } }
        internal Environment PhaseEnvironment { get { return _environment; } }

        // Runtime reload orchestration owns its output tree and reference catalog.
        internal void ConfigureReloadPhase(
            string json, string output, IxdeZaGenerationReferenceCatalog catalog)
        {
            // A component configures at most one phase. A second call, or a call after Start has
            // created a report, throws.
            if (_request != null || _report != null)
                throw new InvalidOperationException("Phase already configured.");
            // The caller's JSON is validated before anything is created on disk.
            string error = IxdeZaNativeReloadProbe.ValidateRequestJson(json);
            if (error != null) throw new InvalidDataException(error);
            // The output path must not exist yet, so files from an earlier run cannot mix with
            // this phase's evidence.
            if (Directory.Exists(output) || File.Exists(output))
                throw new IOException("Phase output must be fresh.");
            Directory.CreateDirectory(output);
            // The request that actually runs is the JSON rewritten by CreatePhaseRequestJson, and
            // later validations compare against that same text.
            _requestJson = IxdeZaNativeReloadProbe.CreatePhaseRequestJson(
                json, output);
            _request = JsonUtility.FromJson<Request>(_requestJson);
            referenceCatalog = catalog;
            // Marks the phase as externally managed, so Start neither logs and quits on failure
            // nor quits on completion.
            _managedReloadPhase = true;
        }

        // Fail before Unity JSON construction.
        public static string ValidateRequestJson(string json)
        {
            // Delegates with true as the second argument. ValidateReportJson calls the same
            // overload with false.
            return ValidateRequestJson(json, true);
        }

        /// <summary>
        /// JsonUtility silently accepts repeated or mistyped fields. This streaming reader
        /// therefore enforces that stopAfterModelReferences appears at most once at the top level
        /// and holds a JSON boolean. It also collects every top-level property name into fields.
        /// </summary>
        static bool ReadModelStopFlag(string json, out HashSet<string> fields)
        {
            fields = new HashSet<string>(StringComparer.Ordinal);
            bool value = false;
            int occurrences = 0;
            using (var reader = new Newtonsoft.Json.JsonTextReader(
                new StringReader(json)))
            {
                while (reader.Read())
                {
                    // Depth 1 is a property directly inside the root object, so nested objects
                    // with the same property name are ignored.
                    if (reader.TokenType != Newtonsoft.Json.JsonToken.PropertyName ||
                        reader.Depth != 1) continue;
                    var name = (string)reader.Value;
                    fields.Add(name);
                    if (name != "stopAfterModelReferences") continue;
                    // The inner Read advances to the value token. A second occurrence or a
                    // non-boolean value throws instead of returning.
                    if (++occurrences != 1 || !reader.Read() ||
                        reader.TokenType != Newtonsoft.Json.JsonToken.Boolean)
                        throw new InvalidDataException(
                            "stopAfterModelReferences must be one top-level boolean field.");
                    value = (bool)reader.Value;
                }
            }
            // An absent field yields false.
            return value;
        }
        /// <summary>
        /// Returns true only when the named property appears exactly once at the top level with a
        /// string value. A duplicate or a non-string value returns false at once; a missing
        /// property returns false with value null.
        /// </summary>
        static bool TryReadTopLevelString(
            string json, string name, out string value)
        {
            value = null;
            int occurrences = 0;
            using (var reader = new Newtonsoft.Json.JsonTextReader(
                new StringReader(json)))
                while (reader.Read())
                {
                    if (reader.TokenType !=
                            Newtonsoft.Json.JsonToken.PropertyName ||
                        reader.Depth != 1 || (string)reader.Value != name)
                        continue;
                    if (++occurrences != 1 || !reader.Read() ||
                        reader.TokenType != Newtonsoft.Json.JsonToken.String)
                        return false;
                    value = (string)reader.Value;
                }
            // Example: {"expectedModelsFile":"a.json"} yields true and "a.json". The same name
            // given twice yields false as soon as the second occurrence is reached.
            return occurrences == 1;
        }
        /// <summary>
        /// Builds the request object the validators use. JsonUtility fills most fields, then the
        /// strict readers replace the fields where duplicates or type coercion would matter.
        /// </summary>
        static Request ParseRequestWithModelStop(string json)
        {
            var request = JsonUtility.FromJson<Request>(json);
            HashSet<string> fields;
            string expectedUsedModelsFile;
            // ReadModelStopFlag throws InvalidDataException on a malformed flag. The callers
            // either turn that into an error string or let it propagate.
            request.stopAfterModelReferences = ReadModelStopFlag(json, out fields);
            // expectedModelsFile is replaced by the strict reading only in stop mode, and only
            // when that reading succeeds; otherwise the JsonUtility value stays.
            if (request.stopAfterModelReferences &&
                TryReadTopLevelString(
                    json, "expectedModelsFile", out expectedUsedModelsFile))
                request.expectedModelsFile = expectedUsedModelsFile;
            return request;
        }

        // Authenticate the final native queue snapshot, not old-run evidence.
        // Drain startup/producers can enqueue; only a completed Unity report
        // carrying this "after" state is a drained world attestation.
        public static string ValidateProducerDrainStateJson(string json)
        {
            try
            {
                // A null, empty or oversized input (over 16 KiB) is rejected before any regex or
                // parse work.
                if (string.IsNullOrEmpty(json) || json.Length > 16 * 1024)
                    return "Invalid drain state.";
                string[] required = {
                    "schemaVersion", "trees", "vegetation", "deferredVegetation",
                    "deferredWriteTargets", "deferredCreateQueue",
                    "deferredReadyQueue", "detailPending", "detailProducerWork",
                    "detailPublicationPending"
                };
                // Each count must appear as a non-negative integer literal followed by a comma or
                // a closing brace. A minus sign, a quoted value or an exponent fails the pattern,
                // so the -1 sentinel is never accepted.
                foreach (string name in required)
                    if (!Regex.IsMatch(
                            json, "\"" + name + "\"\\s*:\\s*[0-9]+\\s*[,}]"))
                        return "Missing/invalid count: " + name;
                string[] booleans = {
                    "detailBusy", "detailFaulted", "detailUnknownLifecycle"
                };
                // Flags must be the literals true or false. A missing flag is therefore reported
                // by name instead of falling back to the class default of true.
                foreach (string name in booleans)
                    if (!Regex.IsMatch(
                            json, "\"" + name + "\"\\s*:\\s*(true|false)\\s*[,}]"))
                        return "Missing/invalid flag: " + name;
                // Parsing happens only after the literal checks, so JsonUtility defaults cannot
                // hide absent fields.
                var state = JsonUtility.FromJson<ProducerDrainState>(json);
                if (state.schemaVersion != 1) return "Unknown drain state schema.";
                // Drained means all six native queue counts and the three detail counters are
                // zero, and all three detail flags are false.
                bool empty = NativeQueuesEmpty(state) && state.detailPending == 0 &&
                    state.detailProducerWork == 0 && state.detailPublicationPending == 0 &&
                    !state.detailBusy && !state.detailFaulted &&
                    !state.detailUnknownLifecycle;
                return empty
                    ? null
                    : "Producer/application work remains or lifecycle is unproven.";
            }
            catch (Exception exception)
            {
                // Any parse or regex exception becomes an error string. Callers compare the result
                // with null and never see the exception.
                return exception.GetType().Name + ": " + exception.Message;
            }
        }
        /// <summary>
        /// The six native request and application queues. The detail-producer fields are checked
        /// separately by ValidateProducerDrainStateJson.
        /// </summary>
        static bool NativeQueuesEmpty(ProducerDrainState s)
        {
            return s.trees == 0 && s.vegetation == 0 && s.deferredVegetation == 0 &&
                   s.deferredWriteTargets == 0 && s.deferredCreateQueue == 0 &&
                   s.deferredReadyQueue == 0;
        }

        /// <summary>
        /// Chunk coordinate ranges that fit the packed chunk hash decoded in
        /// MaterializeOneDeferredWriteTarget: a signed 24-bit range for x and z, and a signed
        /// 16-bit range for y.
        /// </summary>
        static bool NativeCoordinateRange(double x, double y, double z)
        {
            return x >= -8388608 && x <= 8388607 && y >= -32768 && y <= 32767 &&
                   z >= -8388608 && z <= 8388607;
        }

        /// <summary>
        /// Checks that every requested chunk center lies inside a finite world. Infinite worlds and
        /// graph-samples requests pass without a check.
        /// </summary>
        public static string ValidateChunkBoundsJson(
            string requestJson, bool infinite, Vector3 center, Vector3 extents)
        {
            // The request must first pass full request validation, so the bounds check never works
            // on a malformed request.
            string error = ValidateRequestJson(requestJson);
            if (error != null) return error;
            var request = ParseRequestWithModelStop(requestJson);
            if (infinite || request.mode == "graph-samples") return null;
            // NaN or infinite bounds, or a zero or negative extent on any axis, make the whole
            // world invalid.
            for (int i = 0; i < 3; i++)
                if (float.IsNaN(center[i]) || float.IsInfinity(center[i]) ||
                    float.IsNaN(extents[i]) || float.IsInfinity(extents[i]) ||
                    extents[i] <= 0f)
                    return "Invalid finite world bounds.";
            foreach (var c in request.chunks)
            {
                // Each requested chunk's center must lie inside the finite world.
                double[] coordinates = { c.x * 16.0 + 8.0, c.y * 16.0 + 8.0, c.z * 16.0 + 8.0 };
                // Example: center 0 and extent 64 on x admit chunk x=3 (center 56) but reject
                // chunk x=4 (center 72), reported with axis=0.
                for (int i = 0; i < 3; i++)
                    if (coordinates[i] < center[i] - extents[i] ||
                        coordinates[i] > center[i] + extents[i])
                        return "Chunk center outside finite world bounds: " +
                               c.Key + "; axis=" + i;
            }
            return null;
        }

        // Static gate; never treats a deserialized mode name as proof of parity.
        public static string ValidateReportJson(string requestJson, string reportJson)
        {
            // The report gate. Each requested feature demands its matching evidence fields in the
            // report, and the first failing check returns its message; null means the report is
            // accepted.
            string error = ValidateRequestJson(requestJson, false);
            if (error != null) return error;
            // Report-level hashes must be 64 lowercase hex digits, which is exactly what Sha
            // produces. The chunk payload patterns below also accept uppercase.
            const string digest = "^[0-9a-f]{64}$";
            try
            {
                Request request = ParseRequestWithModelStop(requestJson);
                var r = JsonUtility.FromJson<Report>(reportJson);

                // A stop-mode request, or a report that stopped before Init, is rejected before
                // any completeness check.
                if (request.stopAfterModelReferences ||
                    r != null && r.modelReferencesStoppedBeforeInit)
                {
                    return "Pre-Init model-reference diagnostics cannot qualify a full baseline.";
                }
                if (r == null || r.schemaVersion != 1 || !r.completed || !string.IsNullOrEmpty(r.failure))
                    return "Incomplete report.";
                // Diagnostic stage B is a bounded state attestation; never a baseline.
                if (r.parityEligible || request.stage != "NativeChunkCreateCallback")
                    return "Diagnostic stage only; parity and settlement are not established.";
                // Request identity is checked by serializing the strictly parsed request and the
                // report's embedded request with JsonUtility and comparing the two strings. Any
                // serialized field difference fails.
                if (JsonUtility.ToJson(request) != JsonUtility.ToJson(r.request))
                    return "Request identity mismatch.";
                // Each optional stage below is checked only when the request asked for it. Its
                // evidence must then carry the exact fixed file name and a well-formed digest.
                if (request.captureStateReset)
                {
                    if (r.stateResetFile != "state-reset.json" ||
                        !Regex.IsMatch(r.stateResetSha256 ?? "", digest))
                        return "Missing state reset diagnostic.";
                }
                if (request.naturalBambooCoverage)
                {
                    if (r.naturalBambooCoverageFile != "natural-bamboo-coverage.json" ||
                        !Regex.IsMatch(r.naturalBambooCoverageSha256 ?? "", digest))
                        return "Missing natural bamboo diagnostic.";
                }
                // profileDigest, contentHash and mappingHash are required in every accepted
                // report.
                if (string.IsNullOrEmpty(r.profileDigest) || string.IsNullOrEmpty(r.contentHash) || string.IsNullOrEmpty(r.mappingHash))
                    return "Missing identity.";
                if (!string.IsNullOrEmpty(request.expectedInputsFile))
                {
                    if (!r.numericalInputsMatched ||
                        !Regex.IsMatch(r.playerInputsSha256 ?? "", digest) ||
                        !Regex.IsMatch(r.expectedInputsSha256 ?? "", digest))
                        return "Expected numerical inputs were not verified.";
                }
                // Emitter mode requires a completed source queue drain report, before and after
                // payload indexes, before and after emitter inventories, and both effective
                // emitter sidecars, each under its fixed name.
                if (!string.IsNullOrWhiteSpace(request.finiteEmissiveBundleDirectory))
                {
                    if (!r.sourceQueueDrainCompleted ||
                        r.sourceQueueDrainFile != "source-queue-drain.json" ||
                        !Regex.IsMatch(r.sourceQueueDrainSha256 ?? "", digest) ||
                        r.sourcePayloadBeforeIndexFile !=
                            "source-payload-before-index.json" ||
                        r.sourcePayloadAfterIndexFile !=
                            "source-payload-after-index.json" ||
                        !Regex.IsMatch(r.sourcePayloadBeforeIndexSha256 ?? "", digest) ||
                        !Regex.IsMatch(r.sourcePayloadAfterIndexSha256 ?? "", digest) ||
                        r.sourcePayloadBeforeInventoryFile !=
                            "source-emitter-inventory-before.json" ||
                        r.sourcePayloadAfterInventoryFile !=
                            "source-emitter-inventory-after.json" ||
                        !Regex.IsMatch(r.sourcePayloadBeforeInventorySha256 ?? "", digest) ||
                        !Regex.IsMatch(r.sourcePayloadAfterInventorySha256 ?? "", digest) ||
                        r.sourceEffectiveDiagnosticsFile !=
                            "source-effective-diagnostics.json" ||
                        !Regex.IsMatch(r.sourceEffectiveDiagnosticsSha256 ?? "", digest) ||
                        r.sourceEffectiveSemanticFile !=
                            "source-effective-semantic.json" ||
                        !Regex.IsMatch(r.sourceEffectiveSemanticSha256 ?? "", digest))
                        return "Captured emitter source queue settlement evidence is incomplete.";
                }
                if (!string.IsNullOrEmpty(request.expectedPolicyFile))
                {
                    // Unlike the other attestations, the policy check also requires the captured
                    // hash to equal the expected hash.
                    if (!r.policyInputsMatched ||
                        r.policyInputsFile != "policy-inputs.json" ||
                        r.policyInputsSha256 != r.expectedPolicySha256 ||
                        !Regex.IsMatch(r.policyInputsSha256 ?? "", digest) ||
                        !Regex.IsMatch(r.expectedPolicySha256 ?? "", digest))
                        return "Expected policy inputs were not verified.";
                }
                if (!string.IsNullOrEmpty(request.expectedReferencesFile))
                {
                    if (!r.graphReferencesMatched ||
                        !Regex.IsMatch(r.graphReferencesSha256 ?? "", digest) ||
                        !Regex.IsMatch(r.expectedReferencesSha256 ?? "", digest))
                        return "Expected graph references were not verified.";
                }

                if (!string.IsNullOrEmpty(request.expectedModelsFile))
                {
                    if (!r.modelReferencesMatched ||
                        !Regex.IsMatch(r.modelReferencesSha256 ?? "", digest) ||
                        !Regex.IsMatch(r.expectedModelsSha256 ?? "", digest))
                        return "Expected model references were not verified.";
                }
                if (!string.IsNullOrEmpty(request.expectedUsedModelsFile))
                {
                    // All three used-model snapshots must hash to the expected file's hash, so
                    // each written snapshot must be byte-identical to the expected text.
                    if (!r.usedModelsMatched || !r.usedModelKeysMatched ||
                        r.preparedUsedModelsFile != "used-models-prepared.json" ||
                        r.postInitUsedModelsFile != "used-models-post-init.json" ||
                        r.finalUsedModelsFile != "used-models-final.json" ||
                        !Regex.IsMatch(r.expectedUsedModelsSha256 ?? "", digest) ||
                        r.preparedUsedModelsSha256 != r.expectedUsedModelsSha256 ||
                        r.postInitUsedModelsSha256 != r.expectedUsedModelsSha256 ||
                        r.finalUsedModelsSha256 != r.expectedUsedModelsSha256)
                        return "Used-model snapshots were not verified.";
                    // The actual keys must have no duplicates, must match the declared list in
                    // length, and must equal it as a set. A declared list that contains duplicates
                    // can therefore never match.
                    if (r.actualUsedModelKeys == null ||
                        r.actualUsedModelKeys.Length != request.usedModelKeys.Length ||
                        r.actualUsedModelKeys.Distinct(StringComparer.Ordinal).Count() != r.actualUsedModelKeys.Length ||
                        !new HashSet<string>(
                            request.usedModelKeys, StringComparer.Ordinal).SetEquals(
                            r.actualUsedModelKeys))
                        return "Actual used-model key coverage differs.";
                }

                if (request.drainProducers)
                {
                    var drain = r.producerDrain;
                    // The drain must end with the drained outcome and empty native queues in its
                    // after state. Its iteration and created-chunk counts must lie within the
                    // request's caps.
                    if (drain == null || drain.before == null || drain.after == null ||
                        drain.after.schemaVersion != 1 ||
                        drain.outcome != "native-queues-drained" ||
                        !drain.nativeQueuesDrained || !NativeQueuesEmpty(drain.after) ||
                        drain.iterations < 0 || drain.iterations > request.drainMaxIterations ||
                        drain.createdChunks < 0 || drain.createdChunks > request.drainMaxCreatedChunks ||
                        drain.elapsedMilliseconds < 0)
                        return "Bounded native producer drain incomplete.";
                    // Stronger explicit mode only: also attestable drained world
                    // and a completed landmark producer publication.
                    if (request.driveIsekaiLandmark)
                    {
                        // Landmark mode also requires the lifecycle to go from NotStarted to
                        // Completed with between one and iterations DoDetailWork calls. The after
                        // state must also pass the full drain-state check, including the detail
                        // counters.
                        if (drain.landmark == null || !drain.landmark.started ||
                            !drain.landmark.completed ||
                            drain.landmark.initialState != "NotStarted" ||
                            drain.landmark.finalState != "Completed" ||
                            drain.landmark.doWorkCalls < 1 ||
                            drain.landmark.doWorkCalls > drain.iterations ||
                            ValidateProducerDrainStateJson(
                                JsonUtility.ToJson(drain.after)) != null)
                            return "Bounded landmark producer/publication incomplete.";
                    }
                }

                if (request.mode == "chunks")
                {
                    // Each row must use the requested stage, have a plausible occupied count and a
                    // payload hash, and carry a key not seen before. The count equality plus the
                    // coverage check below then make rows and requested chunks match one to one.
                    if (r.chunks == null || r.chunks.Count != request.chunks.Length)
                        return "Missing chunks.";
                    var keys = new HashSet<string>();
                    foreach (var row in r.chunks)
                    {
                        if (row == null || row.stage != request.stage || row.occupied < 0 || row.occupied > 4096 || string.IsNullOrEmpty(row.payloadFile) ||
                            !Regex.IsMatch(row.payloadSha256 ?? "", "^[0-9a-fA-F]{64}$") || !keys.Add(row.x + "," + row.y + "," + row.z))
                            return "Invalid chunk record.";
                        if (request.drainProducers)
                        {
                            // Stronger stage B: same coordinates, new immutable bytes.
                            if (string.IsNullOrEmpty(row.afterDrainFile) ||
                                !Regex.IsMatch(
                                    row.afterDrainSha256 ?? "",
                                    "^[0-9a-fA-F]{64}$"))
                                return "Missing after-drain chunk evidence.";
                        }
                    }
                    // Coverage is also checked in the other direction, using the same key format
                    // as Coord.Key.
                    if (request.chunks.Any(c => !keys.Contains(c.Key)))
                        return "Wrong chunk coverage.";
                    if (request.driveIsekaiLandmark)
                    {
                        // Every chunk creation observed by the diagnostic's
                        // bounded drain, including dependencies.
                        if (r.drainedWorldChunks == null ||
                            r.drainedWorldChunks.Count < 1 ||
                            r.drainedWorldChunks.Count > 3000 ||
                            r.creationOrder == null ||
                            r.creationOrder.Count < 1 ||
                            r.creationOrder.Count > 10000)
                            return "Missing/oversized drained world coverage.";
                        // Every drained world row must be a bare file name with no directory part,
                        // lie inside the native coordinate range, and be unique. The key set must
                        // then equal the set of observed creation keys and include every requested
                        // chunk.
                        var worldKeys = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var row in r.drainedWorldChunks)
                        {
                            if (row == null || row.stage != "NativeProducerDrain" ||
                                !NativeCoordinateRange(row.x, row.y, row.z) ||
                                row.occupied < 0 || row.occupied > 4096 ||
                                string.IsNullOrWhiteSpace(row.payloadFile) ||
                                Path.GetFileName(row.payloadFile) != row.payloadFile ||
                                !Regex.IsMatch(
                                    row.payloadSha256 ?? "", "^[0-9a-fA-F]{64}$") ||
                                !worldKeys.Add(
                                    row.x + "," + row.y + "," + row.z))
                                return "Invalid drained world chunk.";
                        }
                        if (!worldKeys.SetEquals(r.creationOrder) ||
                            request.chunks.Any(c => !worldKeys.Contains(c.Key)))
                            return "Drained world snapshot does not cover observed creation/request coordinates.";
                        // Stronger Stage B': same number/order of policy-surfaced
                        // world chunks after bounded, publication-free propagation.
                        if (!request.drainLighting) return null;
                        // The expected profile and file name are recomputed from the request with
                        // the same rule that Capture uses.
                        string expectedProfile =
                            request.admissionProfile ?? "NativeScheduler";
                        string expectedLightingFile =
                            expectedProfile == "CapturedScopeRedrawV1"
                                ? "lighting-diagnostic-CapturedScopeRedrawV1.json"
                                : "lighting-diagnostic.json";
                        if (r.effectiveAdmissionProfile != expectedProfile ||
                            r.lightingDiagnosticFile != expectedLightingFile)
                            return "Lighting admission profile identity mismatch.";
                        // The lighting row count must equal the drained world's key count, and
                        // below the key sets must be equal, so lighting neither added nor dropped
                        // a chunk.
                        if (!r.lightingDiagnosticCompleted ||
                            string.IsNullOrWhiteSpace(r.lightingDiagnosticFile) ||
                            Path.GetFileName(r.lightingDiagnosticFile) !=
                                r.lightingDiagnosticFile ||
                            !Regex.IsMatch(
                                r.lightingDiagnosticSha256 ?? "",
                                "^[0-9a-fA-F]{64}$") ||
                            r.lightingWorldChunks == null ||
                            r.lightingWorldChunks.Count != worldKeys.Count)
                            return "Missing or invalid lighting diagnostic evidence.";
                        var lightKeys = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var row in r.lightingWorldChunks)
                        {
                            if (row == null ||
                                row.stage != "NativeLightingDrain" ||
                                !NativeCoordinateRange(row.x, row.y, row.z) ||
                                row.occupied < 0 || row.occupied > 4096 ||
                                string.IsNullOrWhiteSpace(row.payloadFile) ||
                                Path.GetFileName(row.payloadFile) != row.payloadFile ||
                                !Regex.IsMatch(
                                    row.payloadSha256 ?? "", "^[0-9a-fA-F]{64}$") ||
                                !lightKeys.Add(
                                    row.x + "," + row.y + "," + row.z))
                                return "Invalid lighting world chunk.";
                        }
                        if (!lightKeys.SetEquals(worldKeys))
                            return "Lighting world snapshot changed the captured coordinate scope.";
                        // Strongest Stage B'': publication drain over the same
                        // captured coordinate scope.
                        if (!request.drainPublication) return null;
                        // Publication evidence uses one fixed file name and the same one-to-one
                        // key rule as lighting.
                        if (r.publicationDiagnosticFile != "publication-diagnostic.json" ||
                            !r.publicationDiagnosticCompleted ||
                            string.IsNullOrWhiteSpace(
                                r.publicationDiagnosticSha256) ||
                            !Regex.IsMatch(
                                r.publicationDiagnosticSha256,
                                "^[0-9a-fA-F]{64}$") ||
                            r.publicationWorldChunks == null ||
                            r.publicationWorldChunks.Count != worldKeys.Count)
                            return "Missing or invalid publication diagnostic evidence.";
                        var pubKeys = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var row in r.publicationWorldChunks)
                        {
                            if (row == null ||
                                row.stage != "NativePublicationDrain" ||
                                !NativeCoordinateRange(row.x, row.y, row.z) ||
                                row.occupied < 0 || row.occupied > 4096 ||
                                string.IsNullOrWhiteSpace(row.payloadFile) ||
                                Path.GetFileName(row.payloadFile) != row.payloadFile ||
                                !Regex.IsMatch(
                                    row.payloadSha256 ?? "", "^[0-9a-fA-F]{64}$") ||
                                !pubKeys.Add(
                                    row.x + "," + row.y + "," + row.z))
                                return "Invalid publication world chunk.";
                        }
                        if (!pubKeys.SetEquals(worldKeys))
                            return "Publication world snapshot changed the captured coordinate scope.";
                    }
                }
                else
                {
                    // Graph mode needs a node count in 1..4096 and exactly node count times sample
                    // count rows. For example, 12 nodes and 3 samples require 36 rows.
                    if (r.expectedNodeCount <= 0 || r.expectedNodeCount > 4096 ||
                        r.graphSamples == null ||
                        r.graphSamples.Count != r.expectedNodeCount * request.samples.Length)
                        return "Missing graph node samples.";
                    // Each (sample, node) pair may appear only once. Together with the exact row
                    // count, every pair therefore appears exactly once.
                    var rows = new HashSet<string>();
                    foreach (var row in r.graphSamples)
                        if (row == null || row.sampleIndex < 0 || row.sampleIndex >= request.samples.Length ||
                            row.nodeIndex < 0 || row.nodeIndex >= r.expectedNodeCount ||
                            !rows.Add(row.sampleIndex + ":" + row.nodeIndex))
                            return "Invalid/duplicate graph node sample.";
                }
                return null;
            }
            catch (Exception exception)
            {
                return exception.GetType().Name + ": " + exception.Message;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() { }

        /// <summary>
        /// The entry coroutine. With no configured request it does nothing. Otherwise it builds the
        /// report shell, steps Capture itself, and always attempts to write report.json.
        /// </summary>
        IEnumerator Start()
        {
            if (_request == null) yield break;
            Application.runInBackground = true;
            _report = new Report
            {
                request = _request,
                processId = Process.GetCurrentProcess().Id,
                unityVersion = Application.unityVersion
            };
            IEnumerator run = Capture();
            // C# does not allow yield return inside a try block that has a catch clause. The
            // iterator is therefore advanced by hand: MoveNext runs inside try/catch, the yielded
            // value is returned outside it, and any Capture exception becomes report.failure.
            while (true)
            {
                object step = null;
                try
                {
                    if (!run.MoveNext()) break;
                    step = run.Current;
                }
                catch (Exception exception)
                {
                    _report.failure = exception.ToString();
                    break;
                }
                // Whatever Capture yields, null or a Unity yield instruction, is passed through
                // unchanged as this coroutine's own step.
                yield return step;
            }
            // Dispose is mandatory before dropping the iterator: DrainProducers
            // may be suspended inside a finally block.
            ((IDisposable)run).Dispose();
            try
            {
                // Also covers early Capture failures.
                FlushSourceLightQueueTrace();
                // Unsubscribing here covers both success and failure, so no later native creation
                // reaches OnCreated after the run.
                if (_environment != null)
                    _environment.OnChunkAfterCreate -= OnCreated;
                // The terminal trace point is taken before the trace file is hashed, so the hash
                // covers the complete file.
                if (_vegetationTrace != null)
                {
                    _vegetationTrace.Capture("terminal");
                    _report.vegetationTraceFile = "vegetation-trace.jsonl";
                    _report.vegetationTraceSha256 = Sha(File.ReadAllBytes(
                        Path.Combine(_request.outputDirectory, _report.vegetationTraceFile)));
                }
                // report.json is written last, after every other file hash has been stored in the
                // report.
                File.WriteAllText(Path.Combine(_request.outputDirectory, "report.json"),
                    JsonUtility.ToJson(_report, true));
            }
            catch (Exception exception)
            {
                _report.failure = exception.ToString();
                // A failed report write still marks the phase finished. Outside a managed phase
                // the process then exits with code 3.
                PhaseFinished = true;
                // Managed save/load orchestration owns process exit and its
                // aggregate writer/checker verdict.
                if (!_managedReloadPhase)
                {
                    UnityEngine.Debug.LogError(exception);
                    Application.Quit(3);
                }
                yield break;
            }
            PhaseFinished = true;
            if (_managedReloadPhase) yield break;
            // Exit code 0 requires completed and no failure. Any other ending exits with 1,
            // including a failed trace flush, which writes report.failure before the report is
            // saved.
            Application.Quit(_report.completed && string.IsNullOrEmpty(_report.failure) ? 0 : 1);
        }

        // Prepares a fresh inactive native host, initializes it and captures the
        // requested diagnostic stages into the output directory.
        IEnumerator<object> Capture()
        {
            // The search includes inactive objects, so any environment already present in the
            // loaded scenes aborts the run.
            if (UnityObject.FindObjectsByType<Environment>(FindObjectsInactive.Include).Length != 0)
                throw new InvalidOperationException(
                    "Fresh sole native environment required; no singleton swapping allowed.");
            if (_request.stage != "NativeChunkCreateCallback")
                throw new InvalidOperationException(
                    "SettledEnvironment has no verified bounded detail/lighting/water completion predicate yet.");
            // Enum.Parse throws on an unknown pack name, and Start records that as the run's
            // failure.
            var pack = (IxdeZaBuiltInPack)Enum.Parse(typeof(IxdeZaBuiltInPack), _request.pack);
            var sampleVoxel = Resources.Load<VoxelDefinition>("Worlds/DefaultWorld/Voxels/SampleVoxel");
            // The pack set is activated with a hash of the sample voxel resource path joined to
            // the loaded asset's name.
            var packSet = BuiltInWorldPackFactory.Activate(pack, Hash256.Compute(Encoding.UTF8.GetBytes(
                "Worlds/DefaultWorld/Voxels/SampleVoxel|" + sampleVoxel.name)));
            // The host starts inactive so the environment can be added and prepared before Unity
            // activates it. Activation happens only after all pre-Init captures.
            var host = new GameObject("Sole main native world");
            host.SetActive(false);
            _environment = host.AddComponent<Environment>();
            IxdeZaWorldSelection.Prepare(_environment, pack,
                uint.Parse(_request.seed, CultureInfo.InvariantCulture),
                new WorldId(Guid.Parse(_request.worldId)), null,
                ContentKey.Parse(_request.presetKey));
            // World bounds are read from the prepared environment and used to re-validate the raw
            // request, so chunk requests outside a finite world fail before Init.
            _report.worldInfinite = _environment.world.infinite;
            _report.worldCenter = _environment.world.center;
            _report.worldExtents = _environment.world.extents;
            string boundsError = ValidateChunkBoundsJson(
                _requestJson, _report.worldInfinite, _report.worldCenter, _report.worldExtents);
            if (boundsError != null) throw new InvalidDataException(boundsError);

            // Graph references are captured from the prepared terrain generator before native
            // Init. The comparison with the expected file is an ordinal comparison of the whole
            // text.
            if (referenceCatalog != null)
            {
                referenceCatalog.Validate();
                string references = IxdeZaGenerationGraphReferences.CaptureJson(
                    _environment.world.terrainGenerator, referenceCatalog.Resolve,
                    _request.pack, _request.presetKey);
                _report.graphReferencesFile = "graph-references.json";
                _report.graphReferencesSha256 = Sha(Encoding.UTF8.GetBytes(references));
                File.WriteAllText(Path.Combine(_request.outputDirectory, _report.graphReferencesFile), references);
                if (!string.IsNullOrEmpty(_request.expectedReferencesFile))
                {
                    // The file's size is checked before it is read, as for every expected file
                    // below.
                    if (new FileInfo(_request.expectedReferencesFile).Length > 4 * 1024 * 1024)
                        throw new InvalidDataException("Expected references exceed size bound.");
                    string expectedReferences = File.ReadAllText(_request.expectedReferencesFile);
                    _report.expectedReferencesSha256 = Sha(Encoding.UTF8.GetBytes(expectedReferences));
                    if (!string.Equals(expectedReferences, references, StringComparison.Ordinal))
                        throw new InvalidDataException("Prepared graph reference mismatch before native Init.");
                    _report.graphReferencesMatched = true;
                }
            }
            else if (!string.IsNullOrEmpty(_request.expectedReferencesFile))
                throw new InvalidDataException("Diagnostic scene reference catalog is missing.");

            var bindings = IxdeZaWorldSelection.PackBindingRegistry.Build(packSet);
            // Authored emitter inputs are captured here, before Init. The emissive stage later
            // refuses to run without them.
            if (!string.IsNullOrWhiteSpace(_request.finiteEmissiveBundleDirectory))
                _preparedEmitterInputs = IxdeZaFiniteEmitterInputs.CaptureAuthored(
                    packSet.Content, bindings.VoxelBindings);
            if (!string.IsNullOrEmpty(_request.expectedModelsFile))
            {
                // Stop mode first proves that the host is still inactive, uninitialized and not
                // marked as playing, before any model work is done.
                if (_request.stopAfterModelReferences)
                {
                    _report.nativeInitialized = _environment.initialized;
                    _report.modelReferencesHostInactive = !host.activeSelf && !host.activeInHierarchy;
                    _report.modelReferencesApplicationIsPlaying = _environment.applicationIsPlaying;
                    if (_report.nativeInitialized || !_report.modelReferencesHostInactive ||
                        _report.modelReferencesApplicationIsPlaying)
                        throw new InvalidOperationException(
                            "Model-reference capture did not observe an inactive, uninitialized native host.");
                    _report.modelReferencesPreInitObserved = true;
                }
                // Model capture needs the catalog resolver even when graph references were
                // skipped.
                if (referenceCatalog == null)
                    throw new InvalidDataException("Diagnostic model reference catalog is missing.");
                // Door model inputs are built from the prepared world, the pack content and the
                // voxel bindings, then serialized through the catalog resolver.
                string models = IxdeZaGenerationModelReferences.CaptureJson(
                    IxdeZaGenerationDoorModels.CreateInputs(
                        _environment.world, packSet.Content, bindings.VoxelBindings),
                    referenceCatalog.Resolve, _request.pack, _request.presetKey);
                _report.modelReferencesFile = "model-references.json";
                _report.modelReferencesSha256 = Sha(Encoding.UTF8.GetBytes(models));
                File.WriteAllText(Path.Combine(_request.outputDirectory, _report.modelReferencesFile), models);
                // The captured JSON is already on disk when the expected file is checked, so a
                // size or content rejection leaves it available for inspection.
                if (new FileInfo(_request.expectedModelsFile).Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Expected models exceed size bound.");
                string expectedModels = File.ReadAllText(_request.expectedModelsFile);
                _report.expectedModelsSha256 = Sha(Encoding.UTF8.GetBytes(expectedModels));
                if (!string.Equals(models, expectedModels, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Prepared model references do not match expected Editor snapshot.");
                _report.modelReferencesMatched = true;
            }
            // The stop path re-checks the host state after model capture and ends Capture early
            // with completed false. Outside a managed phase the exit code is therefore nonzero,
            // and ValidateReportJson would reject the report.
            if (_request.stopAfterModelReferences)
            {
                _report.nativeInitialized = _environment.initialized;
                _report.modelReferencesHostInactive = !host.activeSelf && !host.activeInHierarchy;
                _report.modelReferencesApplicationIsPlaying = _environment.applicationIsPlaying;
                if (!_report.modelReferencesPreInitObserved || !_report.modelReferencesMatched ||
                    _report.nativeInitialized || !_report.modelReferencesHostInactive ||
                    _report.modelReferencesApplicationIsPlaying)
                    throw new InvalidOperationException(
                        "Model-reference stop did not observe a matched, inactive, uninitialized native host.");
                _report.modelReferencesStoppedBeforeInit = true;
                _report.completed = false;
                _report.parityEligible = false;
                _report.contentHash = packSet.Content.ContentHash.ToString();
                _report.mappingHash = packSet.Content.MappingHash.ToString();
                _report.generatorType = _environment.world.terrainGenerator.GetType().FullName;
                _report.stopReason =
                    "Explicit model-reference comparison completed before codec creation, host activation or native Init; full baseline not captured.";
                yield break;
            }

            // The codec converts between native chunks and the content-keyed payload format. Every
            // chunk file in the run is produced by it.
            _codec = new VoxelPlay4ChunkCodec(
                packSet.Content, bindings.VoxelBindings, bindings.PropertyBindings);
            // The prepared used-model snapshot is taken before Init. CaptureUsedModels
            // dereferences referenceCatalog, which is checked first.
            if (!string.IsNullOrEmpty(_request.expectedUsedModelsFile))
            {
                if (referenceCatalog == null)
                    throw new InvalidDataException("Used-model reference catalog is missing.");
                if (new FileInfo(_request.expectedUsedModelsFile).Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Expected used models exceed size bound.");
                _expectedUsedModels = File.ReadAllText(_request.expectedUsedModelsFile);
                _report.expectedUsedModelsSha256 = Sha(Encoding.UTF8.GetBytes(_expectedUsedModels));
                _report.preparedUsedModelsFile = "used-models-prepared.json";
                _report.preparedUsedModelsSha256 = CaptureUsedModels(
                    packSet.Content, bindings.VoxelBindings, false, _report.preparedUsedModelsFile);
            }
            _report.contentHash = packSet.Content.ContentHash.ToString();
            _report.mappingHash = packSet.Content.MappingHash.ToString();
            // Provenance supplies the generation config hash and template source hash recorded
            // here. The profile digest and the emitter bundle reuse them.
            WorldGenerationProvenance provenance;
            IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
                ContentKey.Parse(_request.presetKey), new WorldId(Guid.Parse(_request.worldId)),
                packSet.Content, (ulong)uint.Parse(_request.seed, CultureInfo.InvariantCulture),
                out provenance);
            _report.generationConfigHash = provenance.ConfigHash.ToString();
            _report.generationSourceHash = provenance.TemplateSourceHash.ToString();

            // maxChunks matches the 3000-chunk bound that every world snapshot enforces. The
            // following flags select server mode, no saved game, all producers on and
            // single-threaded generation.
            _environment.maxChunks = 3000;
            _environment.delayedInitialization = true;
            _environment.serverMode = true;
            _environment.loadSavedGame = false;
            // Clouds are turned off only in emitter runs.
            if (!string.IsNullOrWhiteSpace(_request.finiteEmissiveBundleDirectory))
                _environment.enableClouds = false;
            _environment.enableTrees = true;
            _environment.enableVegetation = true;
            _environment.enableOres = true;
            _environment.enableDetailGenerators = true;
            _environment.multiThreadGeneration = false;
            _environment.distanceAnchor = host.transform;
            // Subscribing before activation lets OnCreated observe the very first chunk creation.
            _environment.OnChunkAfterCreate += OnCreated;
            host.SetActive(true);
            VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(_environment, false);
            // Native initialization is polled once per frame for up to 120 seconds of real time.
            float initDeadline = Time.realtimeSinceStartup + 120f;
            while (!_environment.initialized && Time.realtimeSinceStartup < initDeadline)
                yield return null;
            if (!_environment.initialized) throw new TimeoutException("Native initialization.");
            _report.nativeInitialized = true;
            // Disabling the component after Init stops Unity from calling its per-frame update. No
            // chunk work then happens except through the explicit calls below.
            _environment.enabled = false;
            if (_request.vegetationTraceChunk != null)
            {
                _vegetationTrace = new IxdeZaNativeVegetationTrace(
                    _environment, _codec, _request.vegetationTraceChunk, _request.outputDirectory);
                _vegetationTrace.Capture("initialized");
            }
            // The static instance must be this host's environment; otherwise the run is aborted as
            // a generator context mismatch.
            if (!ReferenceEquals(Environment.instance, _environment))
                throw new InvalidOperationException("Generator main context mismatch.");

            // Policy attestation runs after Init on the live environment. The captured JSON and
            // both hashes are stored before ValidateExpectedJson decides, so a rejection keeps its
            // evidence.
            if (!string.IsNullOrEmpty(_request.expectedPolicyFile))
            {
                if (referenceCatalog == null)
                    throw new InvalidDataException(
                        "Policy attestation requires the diagnostic stable reference catalog.");
                if (new FileInfo(_request.expectedPolicyFile).Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Expected policy exceeds size bound.");
                string policy = IxdeZaGenerationPolicyAttestation.CaptureJson(
                    _environment, referenceCatalog.Resolve, _request.pack, _request.presetKey);
                _report.policyInputsFile = "policy-inputs.json";
                File.WriteAllText(Path.Combine(_request.outputDirectory, _report.policyInputsFile), policy);
                _report.policyInputsSha256 = Sha(Encoding.UTF8.GetBytes(policy));
                string expectedPolicy = File.ReadAllText(_request.expectedPolicyFile);
                _report.expectedPolicySha256 = Sha(Encoding.UTF8.GetBytes(expectedPolicy));
                string policyError;
                if (!IxdeZaGenerationPolicyAttestation.ValidateExpectedJson(
                        expectedPolicy, policy, out policyError))
                    throw new InvalidDataException("Runtime policy attestation failed: " + policyError);
                _report.policyInputsMatched = true;
            }
            // The second used-model snapshot, now taken after Init.
            if (_expectedUsedModels != null)
            {
                _report.postInitUsedModelsFile = "used-models-post-init.json";
                _report.postInitUsedModelsSha256 = CaptureUsedModels(
                    packSet.Content, bindings.VoxelBindings, true, _report.postInitUsedModelsFile);
            }
            _report.generatorType = _environment.world.terrainGenerator.GetType().FullName;
            _report.noiseSeedOffset = JsonUtility.ToJson(NoiseTools.seedOffset);
            _report.groundOffset = _environment.world.terrainGenerator.groundOffset;
            _report.schedule =
                "Fresh server-mode main environment; native Init; serialized explicit ChunkCheckArea; native details enabled; no streaming ExploreArea/DoWork pump.";
            _report.completionPredicate =
                "Observation checkpoint only: immediate OnChunkAfterCreate. Tree/vegetation queues and reentrant detail/deferred writes may remain. No generation or settlement completion claim.";
            _report.initialWork = CapturePendingWork();
            _report.stopReason =
                "Capture only: asynchronous detail exploration/publication and settled lighting/water are not proven; stage B and whole-profile parity remain blocked.";
            _report.parityEligible = false;
            // One descriptive line per non-null detail generator, showing its state right after
            // Init.
            foreach (var generator in _environment.world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>())
                if (generator != null)
                    _report.details.Add(generator.GetType().FullName + ":enabled=" + generator.enabled +
                                        ":busy=" + generator.busy + ":pending=" + generator.pendingDetailChunks.Count +
                                        ":producerWork=" + generator.pendingWorkCount);
            string preparedTerrain = JsonUtility.ToJson(_environment.world.terrainGenerator, true);
            _report.preparedConfigFile = "prepared-terrain.json";
            File.WriteAllText(Path.Combine(_request.outputDirectory, _report.preparedConfigFile), preparedTerrain);
            // The digest hashes presetKey, the config hash and the serialized prepared terrain,
            // joined by '|'. It identifies this run only, as profileDigestScope states.
            _report.profileDigest = Sha(Encoding.UTF8.GetBytes(
                _request.presetKey + "|" + provenance.ConfigHash + "|" + preparedTerrain));
            _report.profileDigestScope =
                "Diagnostic run fingerprint only: serialized Unity references may be process-local; not a canonical prepared profile identity.";
            // Numerical player inputs are always captured. On a mismatch with the expected
            // snapshot, the validator's message is stored in the report before the throw.
            string playerInputs = IxdeZaPlayerInputAttestation.CaptureJson(_environment);
            _report.playerInputsFile = "player-inputs.json";
            File.WriteAllText(Path.Combine(_request.outputDirectory, _report.playerInputsFile), playerInputs);
            _report.playerInputsSha256 = Sha(Encoding.UTF8.GetBytes(playerInputs));
            _report.inputValidation =
                "Captured numerical inputs only; expected input snapshot not supplied; asset closure remains unsupported.";
            if (!string.IsNullOrEmpty(_request.expectedInputsFile))
            {
                if (new FileInfo(_request.expectedInputsFile).Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Expected inputs exceed size bound.");
                string expectedInputs = File.ReadAllText(_request.expectedInputsFile);
                _report.expectedInputsSha256 = Sha(Encoding.UTF8.GetBytes(expectedInputs));
                string inputValidation;
                if (!IxdeZaPlayerInputAttestation.ValidateExpectedJson(
                        expectedInputs, playerInputs, out inputValidation))
                {
                    _report.inputValidation = inputValidation;
                    throw new InvalidDataException("Player input validation failed: " + inputValidation);
                }
                _report.inputValidation = inputValidation;
                _report.numericalInputsMatched = true;
            }
            // The state-reset probe receives the request itself. The validator later requires this
            // file's fixed name and digest.
            if (_request.captureStateReset)
            {
                string stateReset = IxdeZaNativeStateProbe.CaptureJson(
                    _environment, _codec, referenceCatalog, _request);
                _report.stateResetFile = "state-reset.json";
                _report.stateResetSha256 = Sha(Encoding.UTF8.GetBytes(stateReset));
                File.WriteAllText(Path.Combine(_request.outputDirectory, _report.stateResetFile), stateReset);
            }

            string skyTransition = null;
            bool reverse = _request.order == "reverse";
            // Managed phases write the layered and sky probe files. skyPayload feeds the edge,
            // bounds and transition probes, and skyTransition feeds readiness and, later, the
            // publication and seam probes.
            if (_managedReloadPhase)
            {
                File.WriteAllText(Path.Combine(_request.outputDirectory, "layered-boundary.json"),
                    IxdeZaLayeredBoundaryProbe.CaptureJson(_environment, _codec, reverse));
                string skyPayload = IxdeZaSkyPayloadProbe.CaptureJson(_environment, _codec, reverse);
                File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-payload.json"), skyPayload);
                File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-edge.json"),
                    IxdeZaSkyEdgeProbe.CaptureJson(_environment, _codec, skyPayload, reverse));
                File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-bounds.json"),
                    IxdeZaSkyBoundsProbe.CaptureJson(_environment, _codec, skyPayload, reverse));
                skyTransition = IxdeZaSkyTransitionProbe.CaptureJson(_environment, _codec, skyPayload, reverse);
                File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-transition.json"), skyTransition);
                File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-publication-readiness.json"),
                    IxdeZaSkyPublicationReadiness.CaptureJson(_environment, skyTransition));
                File.WriteAllText(Path.Combine(_request.outputDirectory, "owned-layered-policies.json"),
                    IxdeZaOwnedLayeredPoliciesProbe.CaptureJson(
                        _environment, _codec, reverse, _report.generationConfigHash));
            }

            // Graph mode samples the terrain graph directly and requests no chunks.
            if (_request.mode == "graph-samples")
            {
                CaptureGraph();
                if (_managedReloadPhase)
                {
                    // The managed phase records pending work before the multi-frame sky probes
                    // run.
                    if (_report.afterRequestsWork == null)
                        _report.afterRequestsWork = CapturePendingWork();
                    string skyPublication = null;
                    // Each probe iterator is drained here, passing its frames out through Capture,
                    // and reports its JSON through the callback. The seam probe must produce
                    // non-empty output.
                    IEnumerator publicationFrames = IxdeZaSkyPublicationProbe.RunAcrossFrames(
                        _environment, _codec, skyTransition, reverse, value => skyPublication = value);
                    while (publicationFrames.MoveNext()) yield return publicationFrames.Current;
                    File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-publication.json"), skyPublication);
                    string skySeams = null;
                    IEnumerator seamFrames = IxdeZaSkyRenderedSeamProbe.RunAcrossFrames(
                        _environment, _codec, skyTransition, skyPublication, reverse, value => skySeams = value);
                    while (seamFrames.MoveNext()) yield return seamFrames.Current;
                    if (string.IsNullOrEmpty(skySeams))
                        throw new InvalidDataException("Sky rendered seam probe did not complete.");
                    File.WriteAllText(Path.Combine(_request.outputDirectory, "sky-rendered-seams.json"), skySeams);
                }
            }
            else
            {
                // The bamboo preparation hands its object over through SetNaturalBambooCoverage.
                // If the field is still null after the iterator ends, preparation did not finish.
                if (_request.naturalBambooCoverage)
                {
                    IEnumerator bambooFrames = IxdeZaNaturalBambooCoverage.Prepare(
                        _environment, _request.outputDirectory, SetNaturalBambooCoverage);
                    while (bambooFrames.MoveNext()) yield return bambooFrames.Current;
                    if (_naturalBambooCoverage == null)
                        throw new InvalidDataException("Natural bamboo expectation preparation did not complete.");
                }
                // "forward" keeps the request order; any other value requests the chunks in
                // reverse.
                Coord[] requestOrder = _request.order == "forward"
                    ? _request.chunks
                    : _request.chunks.Reverse().ToArray();
                if (!string.IsNullOrWhiteSpace(_request.finiteEmissiveBundleDirectory))
                    TraceSourceLightQueues("before-requested-chunks", 0);
                // Each chunk is requested synchronously through RequestObservedChunk. A stored
                // callback failure, or a chunk that never reached the callback, aborts the run.
                foreach (var c in requestOrder)
                {
                    var center = new Vector3d(c.x * 16.0 + 8.0, c.y * 16.0 + 8.0, c.z * 16.0 + 8.0);
                    // The three delegates check the captured map, issue ChunkCheckArea with zero
                    // extents, and allocate the chunk while reading isPopulated.
                    RequestObservedChunk(
                        () => _captured.ContainsKey(c.Key),
                        () => _environment.ChunkCheckArea(center, Vector3.zero, false),
                        () => _environment.GetChunkUnpopulated(center).isPopulated);
                    if (_captureFailure != null) throw new InvalidDataException(_captureFailure);
                    if (!_captured.ContainsKey(c.Key))
                        throw new InvalidOperationException("No native completion callback: " + c.Key);
                }
                if (!string.IsNullOrWhiteSpace(_request.finiteEmissiveBundleDirectory))
                    TraceSourceLightQueues("after-requested-chunks", 0);
                // After all requests, each target is encoded again in request order, and files are
                // prefixed after_requests_. A null chunk here means the chunk has left the pool.
                foreach (var c in _request.chunks)
                {
                    var chunk = _environment.GetChunk(
                        new Vector3d(c.x * 16.0 + 8.0, c.y * 16.0 + 8.0, c.z * 16.0 + 8.0), false);
                    if (chunk == null) throw new InvalidOperationException("Captured target recycled.");
                    var row = _captured[c.Key];
                    byte[] bytes = _codec.Encode(chunk);
                    row.afterRequestsSha256 = Sha(bytes);
                    row.changedAfterCallback = row.afterRequestsSha256 != row.payloadSha256;
                    row.afterRequestsFile = "after_requests_" + row.payloadFile;
                    File.WriteAllBytes(Path.Combine(_request.outputDirectory, row.afterRequestsFile), bytes);
                    if (row.changedAfterCallback)
                        _report.stopReason += " Later mutation at " + c.Key + ".";
                }
                _report.afterRequestsWork = CapturePendingWork();

                // The producer drain runs inside Capture's own iteration, so its frames pass
                // through Start, and disposing Capture also runs the drain's finally block.
                if (_request.drainProducers)
                {
                    foreach (object step in DrainProducers())
                        yield return step;
                    if (_naturalBambooCoverage != null)
                    {
                        // Bamboo coverage is verified only against a drained world.
                        if (_report.producerDrain.outcome != "native-queues-drained")
                            throw new InvalidDataException(
                                "Natural bamboo verification requires completed native producer drain.");
                        string bamboo = _naturalBambooCoverage.VerifyJson();
                        _report.naturalBambooCoverageFile = "natural-bamboo-coverage.json";
                        _report.naturalBambooCoverageSha256 = Sha(Encoding.UTF8.GetBytes(bamboo));
                        File.WriteAllText(Path.Combine(_request.outputDirectory, _report.naturalBambooCoverageFile), bamboo);
                    }
                    // Requested chunks are encoded again after the drain under after_drain_ names,
                    // which the validator requires whenever draining is requested.
                    foreach (var c in _request.chunks)
                    {
                        var chunk = _environment.GetChunk(
                            new Vector3d(c.x * 16.0 + 8.0, c.y * 16.0 + 8.0, c.z * 16.0 + 8.0), false);
                        if (chunk == null) throw new InvalidOperationException("Drain recycled target.");
                        var row = _captured[c.Key];
                        byte[] bytes = _codec.Encode(chunk);
                        row.afterDrainFile = "after_drain_" + row.payloadFile;
                        row.afterDrainSha256 = Sha(bytes);
                        File.WriteAllBytes(Path.Combine(_request.outputDirectory, row.afterDrainFile), bytes);
                    }
                    // World snapshots and every later stage run only when landmark drive was
                    // requested and the drain reached native-queues-drained. A capped or timed-out
                    // drain skips them, and validation rejects it later.
                    if (_request.driveIsekaiLandmark &&
                        _report.producerDrain.outcome == "native-queues-drained")
                    {
                        // The drained snapshot also refreshes the used-key set that later checks
                        // read.
                        CaptureWorldSnapshot(_report.drainedWorldChunks, "NativeProducerDrain", "drained_world_");
                        if (!string.IsNullOrWhiteSpace(_request.finiteEmissiveBundleDirectory))
                        {
                            if (_report.producerDrain.outcome != "native-queues-drained")
                                throw new InvalidDataException(
                                    "Emissive bundle capture requires a complete native producer settlement.");
                            // Before the emitter drain, the trace is sampled and flushed and
                            // OnCreated is detached. From here on, chunk creations no longer reach
                            // the capture callback or creationOrder.
                            TraceSourceLightQueues("before-CaptureEmissive", _sourceLightQueueTraceIteration);
                            FlushSourceLightQueueTrace();
                            _environment.OnChunkAfterCreate -= OnCreated;
                            // Source queues are drained and attested before the callback inventory
                            // and the bundle capture.
                            CaptureAndDrainEmitterSourceQueues();
                            IxdeZaEmissiveLightingCallbacks.Attestation callbacks;
                            string callbackError;
                            if (!IxdeZaEmissiveLightingCallbacks.TryCapture(
                                    _environment, out callbacks, out callbackError))
                                throw new InvalidDataException(
                                    "Normal Isekai emissive callback inventory failed: " + callbackError);
                            if (_preparedEmitterInputs == null)
                                throw new InvalidDataException(
                                    "Prepared authored emitter inputs were not captured before native Init.");
                            // The bundle receives full provenance, including hashes of the native
                            // build and of this assembly, plus the effective emitter inputs warmed
                            // before the source drain.
                            var bundle = IxdeZaFiniteLightingBundle.CaptureEmissive(
                                _environment, _codec,
                                new IxdeZaFiniteLightingBundle.Provenance {
                                    pack = _request.pack,
                                    presetKey = _request.presetKey,
                                    seed = _request.seed,
                                    worldId = _request.worldId,
                                    contentHash = _report.contentHash,
                                    mappingHash = _report.mappingHash,
                                    configHash = _report.generationConfigHash,
                                    sourceHash = _report.generationSourceHash,
                                    unityVersion = Application.unityVersion,
                                    nativeBuildIdentity = IxdeZaFiniteLightingReplayProbe.ComputeNativeBuildIdentity(),
                                    bootstrapAssemblySha256 = IxdeZaFiniteLightingReplayProbe.ComputeBootstrapAssemblySha256()
                                },
                                _preparedEmitterInputs, callbacks,
                                _request.finiteEmissiveBundleDirectory, _sourceEffectiveInputs);
                            _report.finiteEmissiveBundleDirectory = bundle.DirectoryPath;
                            _report.finiteEmissiveBundleIdentity = bundle.Identity;
                            _report.finiteEmitterExpectedInputsFile = "finite-emitter-expected-inputs.json";
                            // The expected-inputs file merges the bundle's authored, payload and
                            // effective semantic JSON into one indented document. It is written as
                            // UTF-8 without a byte order mark, so the stored hash covers the same
                            // bytes as the file.
                            var expectedEmitterInputs = new Newtonsoft.Json.Linq.JObject {
                                ["schemaVersion"] = 1,
                                ["profile"] = "FiniteEmitterExpectedInputsV1",
                                ["authoredInputs"] = Newtonsoft.Json.Linq.JObject.Parse(bundle.AuthoredEmitterInputsJson),
                                ["payloadInputs"] = Newtonsoft.Json.Linq.JObject.Parse(bundle.PayloadEmitterInputsJson),
                                ["effectiveInputs"] = Newtonsoft.Json.Linq.JObject.Parse(bundle.EffectiveEmitterSemanticInputsJson)
                            };
                            string expectedEmitterJson = expectedEmitterInputs.ToString(
                                Newtonsoft.Json.Formatting.Indented);
                            _report.finiteEmitterExpectedInputsSha256 = Sha(Encoding.UTF8.GetBytes(expectedEmitterJson));
                            File.WriteAllText(
                                Path.Combine(_request.outputDirectory, _report.finiteEmitterExpectedInputsFile),
                                expectedEmitterJson, new UTF8Encoding(false));
                            File.WriteAllText(
                                Path.Combine(_request.outputDirectory, "finite-emitter-effective-diagnostics.json"),
                                bundle.EffectiveEmitterInputsJson);
                        }
                        if (_request.drainLighting)
                        {
                            // The creation count is recorded here and compared after the pump; any
                            // change aborts the run.
                            int createdBeforeLighting = _report.creationOrder.Count;
                            _report.effectiveAdmissionProfile = _request.admissionProfile ?? "NativeScheduler";
                            // The lighting drain runs synchronously with the request's caps and
                            // admission profile. It returns its report as JSON, which is written
                            // to disk before it is judged.
                            string lighting = IxdeZaNativeLightingDrain.Run(
                                _environment, _request.drainMaxIterations,
                                _request.drainTimeoutMilliseconds, _report.effectiveAdmissionProfile);
                            _report.lightingDiagnosticFile =
                                _report.effectiveAdmissionProfile == "CapturedScopeRedrawV1"
                                    ? "lighting-diagnostic-CapturedScopeRedrawV1.json"
                                    : "lighting-diagnostic.json";
                            _report.lightingDiagnosticSha256 = Sha(Encoding.UTF8.GetBytes(lighting));
                            File.WriteAllText(Path.Combine(_request.outputDirectory, _report.lightingDiagnosticFile), lighting);
                            // Only the completed, outcome and failure fields of the parsed report
                            // are used to gate the next step.
                            var lightingReport = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(lighting);
                            if (_report.creationOrder.Count != createdBeforeLighting)
                                throw new InvalidDataException("Lighting pump created native chunks.");
                            _report.lightingDiagnosticCompleted = lightingReport.completed;
                            if (!lightingReport.completed)
                                throw new InvalidDataException("Lighting diagnostic rejected: " +
                                    lightingReport.outcome + ": " + lightingReport.failure);
                            CaptureWorldSnapshot(_report.lightingWorldChunks, "NativeLightingDrain", "lighting_world_");
                            // With used-model checking on, the lighting snapshot's keys must
                            // already equal the declared set before publication.
                            if (_expectedUsedModels != null &&
                                !_lastWorldUsedKeys.SetEquals(_request.usedModelKeys))
                                throw new InvalidDataException(
                                    "Actual full-pool used-model keys differ from the declared corpus before publication.");
                            // Publication spans several frames. Its JSON arrives through the
                            // callback, and a null result means the drain never finished.
                            if (_request.drainPublication)
                            {
                                string publication = null;
                                foreach (object step in IxdeZaNativeLightingDrain.RunPublicationAcrossFrames(
                                             _environment, _request.drainMaxIterations,
                                             _request.drainTimeoutMilliseconds, value => publication = value))
                                    yield return step;
                                if (publication == null)
                                    throw new InvalidDataException("Publication diagnostic did not complete.");
                                _report.publicationDiagnosticFile = "publication-diagnostic.json";
                                _report.publicationDiagnosticSha256 = Sha(Encoding.UTF8.GetBytes(publication));
                                File.WriteAllText(Path.Combine(_request.outputDirectory, _report.publicationDiagnosticFile), publication);
                                var publicationReport =
                                    JsonUtility.FromJson<IxdeZaNativeLightingDrain.PublicationReport>(publication);
                                if (_report.creationOrder.Count != createdBeforeLighting)
                                    throw new InvalidDataException("Publication pump created native chunks.");
                                _report.publicationDiagnosticCompleted = publicationReport.completed;
                                if (!publicationReport.completed)
                                    throw new InvalidDataException("Publication diagnostic rejected: " +
                                        publicationReport.outcome + ": " + publicationReport.failure);
                                CaptureWorldSnapshot(_report.publicationWorldChunks, "NativePublicationDrain", "publication_world_");
                            }
                        }
                    }
                }
            }

            // Graph runs and runs without a drain still get an after-requests record here.
            if (_report.afterRequestsWork == null)
                _report.afterRequestsWork = CapturePendingWork();
            // The final used-model check: the keys from the last world snapshot, sorted ordinally,
            // must equal the declared set, and then a third snapshot is written.
            if (_expectedUsedModels != null)
            {
                _report.actualUsedModelKeys = _lastWorldUsedKeys
                    .OrderBy(key => key, StringComparer.Ordinal).ToArray();
                if (!_lastWorldUsedKeys.SetEquals(_request.usedModelKeys))
                    throw new InvalidDataException(
                        "Actual full-pool used-model keys differ from the declared corpus.");
                _report.usedModelKeysMatched = true;
                _report.finalUsedModelsFile = "used-models-final.json";
                _report.finalUsedModelsSha256 = CaptureUsedModels(
                    packSet.Content, bindings.VoxelBindings, true, _report.finalUsedModelsFile);
                _report.usedModelsMatched = true;
            }
            // completed is set before self-validation because ValidateReportJson rejects
            // incomplete reports. A failure clears it again and throws, and Start records the
            // error.
            _report.completed = true;
            string reportError = ValidateReportJson(_requestJson, JsonUtility.ToJson(_report));
            if (reportError != null)
            {
                _report.completed = false;
                throw new InvalidDataException(reportError);
            }
        }

        // The caller must observe OnChunkAfterCreate before allocation/population,
        // not merely test final population afterward.
        internal static void RequestObservedChunk(
            Func<bool> captured,
            Action checkArea,
            Func<bool> allocateAndIsPopulated)
        {
            // The three delegates let this sequencing run against any environment; all three are
            // required.
            if (captured == null) throw new ArgumentNullException("captured");
            if (checkArea == null) throw new ArgumentNullException("checkArea");
            if (allocateAndIsPopulated == null)
                throw new ArgumentNullException("allocateAndIsPopulated");
            // Sequence: stop if the chunk is already captured. Otherwise request the area and stop
            // if the callback fired. Then allocate and read population, and stop if that fired the
            // callback. A chunk found populated without any callback is an error; otherwise the
            // area is requested once more.
            if (captured()) return;
            checkArea();
            if (captured()) return;
            // If allocation returns an already-populated chunk that the callback never saw, its
            // first content was produced unobserved, and this run cannot capture it.
            bool populatedBeforeObservation = allocateAndIsPopulated();
            if (captured()) return;
            if (populatedBeforeObservation)
                throw new InvalidOperationException(
                    "Target populated before observed callback.");
            // Idempotent retry: once the callback is captured no further request is issued.
            checkArea();
        }

        /// <summary>
        /// Per-queue counts and retained entries at one trace point. A count of -1 with an empty
        /// list marks a queue that could not be read, and the reason is appended to Failure.
        /// </summary>
        sealed class SourceLightQueueSnapshot
        {
            public readonly Dictionary<string, int> Counts =
                new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly Dictionary<string, List<SourceLightQueueNode>> Nodes =
                new Dictionary<string, List<SourceLightQueueNode>>(StringComparer.Ordinal);
            public string Failure;
        }

        // Captures stable source payloads and emitter inventories before and
        // after the captured emitter source queue drain; any change is rejected.
        void CaptureAndDrainEmitterSourceQueues()
        {
            // The order matters: payloads and inventory before, then the effective lookup and
            // callback inventory, the sidecars, the drain with a per-step leak check, and finally
            // payloads after. Each sidecar is written as soon as its data exists, so a later
            // rejection leaves it on disk.
            if (_preparedEmitterInputs == null)
                throw new InvalidDataException("Prepared authored emitter inputs were not captured before native Init.");
            var beforePayloads = CaptureSourcePayloads("before");
            var beforeInventory = IxdeZaFiniteEmitterInputs.CapturePayloadInventory(_codec, beforePayloads, _preparedEmitterInputs);
            // Settled payloads without a nonzero primary emitter are refused before any drain.
            if (!beforeInventory.HasNonZeroPrimaryEmitter)
                throw new InvalidDataException("Producer-settled source has no nonzero primary emitter coverage.");
            IxdeZaFiniteEmitterInputs.EffectiveSnapshot sourceEffective =
                IxdeZaFiniteEmitterInputs.WarmEffectiveLookup(
                    _environment, _preparedEmitterInputs, beforeInventory);
            _sourceEffectiveInputs = sourceEffective;
            IxdeZaEmissiveLightingCallbacks.Attestation callbacks;
            string reason;
            if (!IxdeZaEmissiveLightingCallbacks.TryCapture(
                    _environment, out callbacks, out reason))
                throw new InvalidDataException(
                    "Normal Isekai emissive callback inventory failed before source lighting: " + reason);
            WriteSourceSidecar("source-effective-diagnostics.json",
                sourceEffective.CanonicalJson, value => {
                    _report.sourceEffectiveDiagnosticsFile =
                        "source-effective-diagnostics.json";
                    _report.sourceEffectiveDiagnosticsSha256 = value;
                });
            WriteSourceSidecar("source-effective-semantic.json",
                sourceEffective.SemanticJson, value => {
                    _report.sourceEffectiveSemanticFile =
                        "source-effective-semantic.json";
                    _report.sourceEffectiveSemanticSha256 = value;
                });
            WriteSourceSidecar("source-emitter-inventory-before.json",
                beforeInventory.CanonicalJson, value => {
                    _report.sourcePayloadBeforeInventoryFile =
                        "source-emitter-inventory-before.json";
                    _report.sourcePayloadBeforeInventorySha256 = value;
                });
            // The topology is only the sorted list of chunk coordinates. It is compared after the
            // drain to confirm that no chunk appeared or disappeared.
            var topologyBefore = SourcePayloadTopology(beforePayloads);
            var beforeIndex = WriteSourcePayloadIndex(
                "source-payload-before", beforePayloads);
            _report.sourcePayloadBeforeIndexFile = beforeIndex.Item1;
            _report.sourcePayloadBeforeIndexSha256 = beforeIndex.Item2;

            // The supplied check runs inside the drain. It returns a message as soon as the
            // effective emitter state or the emissive callbacks differ from their pre-drain
            // captures, and null while they are unchanged.
            string json = IxdeZaNativeLightingDrain.RunCapturedEmitterSourceQueuesV1(
                _environment, 4096, 30000, () => {
                    string effectiveLeak;
                    if (!IxdeZaFiniteEmitterInputs.ObserveEffective(
                            _environment, sourceEffective, out effectiveLeak))
                        return "Effective emitter state changed during source queue drain: " + effectiveLeak;
                    string callbackLeak;
                    if (!IxdeZaEmissiveLightingCallbacks.IsSame(
                            _environment, callbacks, out callbackLeak))
                        return "Normal emissive callbacks changed during source queue drain: " + callbackLeak;
                    return null;
                });
            // The raw report is written and hashed before any of its fields are inspected.
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("Captured emitter source queue drain returned no report.");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            File.WriteAllBytes(Path.Combine(_request.outputDirectory, "source-queue-drain.json"), bytes);
            _report.sourceQueueDrainFile = "source-queue-drain.json";
            _report.sourceQueueDrainSha256 = Sha(bytes);
            var parsed = Newtonsoft.Json.Linq.JObject.Parse(json);
            // A missing completed field counts as false.
            _report.sourceQueueDrainCompleted = parsed.Value<bool?>("completed") ?? false;
            // Admission profile and topologyUnchanged are checked immediately. Completion and
            // failure are checked only after the after-state evidence has been written.
            if (!string.Equals(
                    parsed.Value<string>("admissionProfile"),
                    "CapturedEmitterSourceQueuesV1",
                    StringComparison.Ordinal) ||
                !(parsed.Value<bool?>("topologyUnchanged") ?? false))
                throw new InvalidDataException(
                    "Captured emitter source queue report was not admitted or changed topology: " +
                    (parsed.Value<string>("failure") ?? "unexpected profile or topology."));

            var afterPayloads = CaptureSourcePayloads("after");
            // The resident coordinate set must be identical before and after the drain.
            if (!Newtonsoft.Json.Linq.JToken.DeepEquals(
                    topologyBefore, SourcePayloadTopology(afterPayloads)))
                throw new InvalidDataException(
                    "Captured emitter source queue drain changed the resident payload topology.");
            var afterInventory = IxdeZaFiniteEmitterInputs.CapturePayloadInventory(
                _codec, afterPayloads, _preparedEmitterInputs);
            // The emitter inventory derived from stable payloads must be the same canonical text
            // before and after.
            if (!string.Equals(beforeInventory.CanonicalJson,
                               afterInventory.CanonicalJson,
                               StringComparison.Ordinal))
                throw new InvalidDataException(
                    "Captured emitter source queue drain changed the stable payload emitter inventory.");
            WriteSourceSidecar("source-emitter-inventory-after.json",
                afterInventory.CanonicalJson, value => {
                    _report.sourcePayloadAfterInventoryFile =
                        "source-emitter-inventory-after.json";
                    _report.sourcePayloadAfterInventorySha256 = value;
                });
            var afterIndex = WriteSourcePayloadIndex(
                "source-payload-after", afterPayloads);
            _report.sourcePayloadAfterIndexFile = afterIndex.Item1;
            _report.sourcePayloadAfterIndexSha256 = afterIndex.Item2;
            // Drain completion is judged last, so a rejected drain still leaves the after
            // payloads, inventory and index on disk.
            if (!_report.sourceQueueDrainCompleted ||
                !string.IsNullOrEmpty(parsed.Value<string>("failure")))
                throw new InvalidDataException(
                    "Captured emitter source queue drain rejected: " +
                    (parsed.Value<string>("outcome") ?? "unknown outcome") + ": " +
                    (parsed.Value<string>("failure") ?? "incomplete report."));
        }
        /// <summary>
        /// Stable payloads of every resident chunk, sorted by position. The pool must hold 1 to
        /// 3000 chunks, each populated, with 4096 voxels and a unique chunk coordinate.
        /// </summary>
        List<IxdeZaFiniteEmitterInputs.PayloadChunk>
            CaptureSourcePayloads(string phase)
        {
            var resident = _environment.GetChunks();
            if (resident == null || resident.Count < 1 || resident.Count > 3000)
                throw new InvalidDataException("Emitter source resident chunk set is empty or exceeds its finite bound.");
            var chunks = new List<IxdeZaFiniteEmitterInputs.PayloadChunk>(
                resident.Count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var chunk in resident.OrderBy(c => c.position.x)
                                         .ThenBy(c => c.position.y)
                                         .ThenBy(c => c.position.z))
            {
                if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                    chunk.voxels.Length != 4096)
                    throw new InvalidDataException(
                        "Emitter source contains an unpopulated or malformed native chunk during " +
                        phase + ".");
                // Math.Floor maps negative positions correctly: a chunk positioned at x = -8 gives
                // -0.5 and so chunk -1, where an integer cast would give 0.
                int x = (int)Math.Floor(chunk.position.x / 16.0);
                int y = (int)Math.Floor(chunk.position.y / 16.0);
                int z = (int)Math.Floor(chunk.position.z / 16.0);
                if (!seen.Add(x + "," + y + "," + z))
                    throw new InvalidDataException(
                        "Emitter source contains duplicate resident coordinates.");
                chunks.Add(new IxdeZaFiniteEmitterInputs.PayloadChunk(
                    x, y, z, _codec.CaptureStable(chunk).Encode()));
            }
            return chunks;
        }
        /// <summary>
        /// Coordinates only, sorted by x, then y, then z, so two captures compare with
        /// JToken.DeepEquals regardless of pool order.
        /// </summary>
        Newtonsoft.Json.Linq.JObject SourcePayloadTopology(
            List<IxdeZaFiniteEmitterInputs.PayloadChunk> chunks)
        {
            var rows = new Newtonsoft.Json.Linq.JArray(chunks
                .OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z)
                .Select(c => new Newtonsoft.Json.Linq.JObject {
                    ["x"] = c.X, ["y"] = c.Y, ["z"] = c.Z
                }));
            return new Newtonsoft.Json.Linq.JObject { ["chunks"] = rows };
        }
        // Immutable sidecars anchor exact capture-half payload bytes for an
        // independent Editor/capture replay.  They are run-local evidence and
        // are deliberately not a finite lighting-bundle format.
        Tuple<string, string> WriteSourcePayloadIndex(
            string prefix,
            List<IxdeZaFiniteEmitterInputs.PayloadChunk> chunks)
        {
            // Writes one payload file per chunk plus an index listing each file and its hash, and
            // returns the index name and hash. Example: prefix source-payload-before and chunk
            // (0,-1,2) give source-payload-before_0_-1_2.bin and source-payload-before-index.json,
            // the names ValidateReportJson expects.
            var set = new SourcePayloadSet {
                profile = "ProducerSettledSourceStablePayloadSetV1"
            };
            foreach (var chunk in chunks.OrderBy(c => c.X)
                                        .ThenBy(c => c.Y).ThenBy(c => c.Z))
            {
                string file = prefix + "_" + chunk.X + "_" + chunk.Y + "_" +
                              chunk.Z + ".bin";
                File.WriteAllBytes(
                    Path.Combine(_request.outputDirectory, file), chunk.Payload);
                set.chunks.Add(new SourcePayloadRow {
                    x = chunk.X, y = chunk.Y, z = chunk.Z, file = file,
                    sha256 = Sha(chunk.Payload)
                });
            }
            string name = prefix + "-index.json";
            string json = JsonUtility.ToJson(set, true);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            File.WriteAllBytes(Path.Combine(_request.outputDirectory, name), bytes);
            // The index hash is taken over the exact bytes written.
            return Tuple.Create(name, Sha(bytes));
        }

        /// <summary>
        /// A null text is written as an empty file. The hash of the written bytes goes to the
        /// caller's setter, which records both the file name and the hash on the report.
        /// </summary>
        void WriteSourceSidecar(string file, string contents, Action<string> recordHash)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(contents ?? string.Empty);
            File.WriteAllBytes(Path.Combine(_request.outputDirectory, file), bytes);
            recordHash(Sha(bytes));
        }
        /// <summary>
        /// Snapshots every resident chunk in position order under the given stage and file prefix,
        /// appending rows to the given list. When used-model checking is on, it also rebuilds the
        /// used-key set.
        /// </summary>
        void CaptureWorldSnapshot(
            List<ChunkRow> rows, string stage, string prefix)
        {
            // No request/generation activity is permitted after the producer
            // drain. 3000 = maxChunks; a larger pool is an invalid diagnostic.
            var chunks = _environment.GetChunks();
            if (chunks.Count < 1 || chunks.Count > 3000)
                throw new InvalidDataException("Drained native pool outside snapshot bound.");
            var seen = new HashSet<string>();
            _lastWorldUsedKeys.Clear();
            foreach (var chunk in chunks.OrderBy(c => c.position.x)
                                        .ThenBy(c => c.position.y)
                                        .ThenBy(c => c.position.z))
            {
                int x = (int)Math.Floor(chunk.position.x / 16.0), y = (int)Math.Floor(chunk.position.y / 16.0),
                    z = (int)Math.Floor(chunk.position.z / 16.0);
                string key = x + "," + y + "," + z;
                // Coordinates outside the packed-hash range, or two chunks at the same coordinate,
                // abort the snapshot.
                if (!NativeCoordinateRange(x, y, z) || !seen.Add(key))
                    throw new InvalidDataException(
                        "Invalid/duplicate native snapshot coordinate: " + key);
                var stable = _codec.CaptureStable(chunk);
                byte[] bytes = stable.Encode();
                if (_expectedUsedModels != null)
                {
                    // Content keys are read by reflection from the stable image's nonpublic
                    // ContentKeys field. The used-key set is capped at 4096 entries.
                    var keyField = typeof(IxdeZa.Integrations.VoxelPlay4.VoxelPlay4ChunkCodec.StableChunkImage).GetField(
                        "ContentKeys", System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.NonPublic) ??
                      throw new MissingFieldException("Stable image content keys");
                    var keys = keyField.GetValue(stable) as
                        IReadOnlyList<IxdeZa.Core.Content.ContentKey>;
                    if (keys == null)
                        throw new InvalidDataException("Stable image key table is unavailable.");
                    foreach (var contentKey in keys) _lastWorldUsedKeys.Add(contentKey.Value);
                    if (_lastWorldUsedKeys.Count > 4096)
                        throw new InvalidDataException("Actual used-key coverage exceeds bound.");
                }
                // Each payload must survive decoding and re-encoding byte for byte before it is
                // written.
                if (!bytes.SequenceEqual(IxdeZa.Integrations.VoxelPlay4.
                        VoxelPlay4ChunkCodec.DecodeStable(bytes).Encode()))
                    throw new InvalidDataException("Drained snapshot round trip differs: " + key);
                string file = prefix + x + "_" + y + "_" + z + ".bin";
                File.WriteAllBytes(Path.Combine(_request.outputDirectory, file), bytes);
                rows.Add(new ChunkRow {
                    x = x, y = y, z = z, stage = stage,
                    payloadFile = file, payloadSha256 = Sha(bytes),
                    occupied = chunk.voxels.Count(v => v.hasContent),
                    contentVersion = chunk.contentVersion });
            }
            // The resident key set must equal the set of observed creation keys and contain every
            // requested chunk. Duplicates in creationOrder do not matter because the comparison is
            // set-based.
            if (!seen.SetEquals(_report.creationOrder) ||
                _request.chunks.Any(c => !seen.Contains(c.Key)))
                throw new InvalidDataException(
                    "Native pool lost observed/requested chunks before snapshot.");
        }
        // Capture the exact non-default genomes used by the drained native world
        // while voxel definitions are still alive. The sidecar's SHA participates
        // in the generated-state input attestation and its exact entries are
        // verified by the independently reloaded baseline checker.
        string CaptureUsedModels(
            IxdeZa.Core.Content.FrozenContentRegistry content,
            IEnumerable<IxdeZa.Integrations.VoxelPlay4.VoxelPlay4Binding> bindings,
            bool postInit, string file)
        {
            // The catalog is dereferenced here, which is why callers check referenceCatalog first.
            // The snapshot is written before ValidateExpectedSnapshot is called, and the returned
            // hash is taken over the exact text.
            string json = IxdeZaGenerationUsedModels.CaptureJson(
                content, bindings, _request.usedModelKeys,
                referenceCatalog.Resolve, _request.pack, _request.presetKey, postInit);
            // The snapshot is limited to 4 MiB of UTF-8 before anything is written.
            if (Encoding.UTF8.GetByteCount(json) > 4 * 1024 * 1024)
                throw new InvalidDataException("Used-model snapshot exceeds size bound.");
            File.WriteAllText(Path.Combine(_request.outputDirectory, file), json);
            IxdeZaGenerationUsedModels.ValidateExpectedSnapshot(
                json, _expectedUsedModels, file);
            return Sha(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// The native creation callback. It counts drain creations and records creation order. For
        /// a requested chunk's first callback it writes round-tripped stable bytes and a row.
        /// Failures are stored rather than thrown, except for the drain tripwire.
        /// </summary>
        void OnCreated(VoxelChunk chunk)
        {
            // The counter advances only while draining. The exception is thrown on the creation
            // that brings the count to the cap; for example, the 100th creation with a cap of 100.
            if (_draining && ++_drainCreatedChunks >= _request.drainMaxCreatedChunks)
                throw new InvalidOperationException(
                    "Producer drain created-chunk safety tripwire reached; process must exit.");
            // Graph runs record nothing here.
            if (_request.mode != "chunks") return;
            int x = (int)Math.Floor(chunk.position.x / 16.0), y = (int)Math.Floor(chunk.position.y / 16.0),
                z = (int)Math.Floor(chunk.position.z / 16.0);
            string id = x + "," + y + "," + z;
            if (_vegetationTrace != null) _vegetationTrace.Capture("created:" + id);
            // Creation order stops growing at 10000 entries, the same bound the validator accepts.
            if (_report.creationOrder.Count < 10000) _report.creationOrder.Add(id);
            // Chunks that were not requested are recorded only in creation order.
            if (!_request.chunks.Any(c => c.x == x && c.y == y && c.z == z)) return;
            // Only the first callback per requested key is captured, and after one failure no
            // further captures are attempted.
            if (_captured.ContainsKey(id) || _captureFailure != null) return;
            try
            {
                byte[] bytes = _codec.CaptureStable(chunk).Encode();
                byte[] decoded = IxdeZa.Integrations.VoxelPlay4.
                    VoxelPlay4ChunkCodec.DecodeStable(bytes).Encode();
                // Round-trip before publication; invalid bytes never become evidence.
                if (!bytes.SequenceEqual(decoded)) throw new InvalidDataException("Stable round trip differs.");
                string file = "chunk_" + x + "_" + y + "_" + z + ".bin";
                File.WriteAllBytes(Path.Combine(_request.outputDirectory, file), bytes);
                // The pending-work sample reflects the native queues at the moment this chunk's
                // creation callback runs.
                var row = new ChunkRow {
                    x = x, y = y, z = z, occupied = chunk.voxels.Count(v => v.hasContent),
                    contentVersion = chunk.contentVersion, payloadFile = file,
                    payloadSha256 = Sha(bytes), stage = "NativeChunkCreateCallback",
                    callbackWork = CapturePendingWork()
                };
                _captured.Add(id, row);
                _report.chunks.Add(row);
            }
            catch (Exception exception) { _captureFailure = exception.ToString(); }
        }
        /// <summary>
        /// Builds a drain-state snapshot. Native counts come from CapturePendingWork, plus two
        /// queue counts read by reflection, and the detail fields are summed over enabled detail
        /// generators only.
        /// </summary>
        ProducerDrainState CaptureDrainState()
        {
            // Reads a nonpublic field by name. A null value counts as empty, any ICollection gives
            // its Count, and any other type throws.
            int QueueCount(string name)
            {
                var field = typeof(Environment).GetField(name,
                    BindingFlags.Instance | BindingFlags.NonPublic) ??
                    throw new MissingFieldException(name);
                var value = field.GetValue(_environment);
                if (value == null) return 0;
                var collection = value as ICollection;
                if (collection != null) return collection.Count;
                throw new InvalidOperationException("Pinned queue type changed: " + name);
            }
            var work = CapturePendingWork();
            // Detail counters start at zero and flags at false because they are accumulated below
            // with += and |=.
            var state = new ProducerDrainState {
                schemaVersion = 1, trees = work.trees, vegetation = work.vegetation,
                deferredVegetation = work.deferredVegetation,
                deferredWriteTargets = work.deferredWriteTargets,
                deferredCreateQueue = QueueCount("pendingDeferredVoxelWriteChunks"),
                deferredReadyQueue = QueueCount("readyDeferredVoxelWriteHashes"),
                detailPending = 0, detailProducerWork = 0, detailPublicationPending = 0,
                detailBusy = false, detailFaulted = false, detailUnknownLifecycle = false
            };
            foreach (var generator in _environment.world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>())
                if (generator != null && generator.enabled)
                {
                    state.detailPending += generator.pendingDetailChunks.Count;
                    state.detailProducerWork += generator.pendingWorkCount;
                    state.detailBusy |= generator.busy;
                    // A landmark generator adds its fault flag, and adds one pending publication
                    // while its native publication is outstanding.
                    var landmark = generator as IxdeZa.Integrations.VoxelPlay4.IsekaiLandmarkGenerator;
                    if (landmark != null)
                    {
                        state.detailFaulted |= landmark.HasGenerationFault;
                        state.detailPublicationPending +=
                            landmark.IsNativePublicationPending ? 1 : 0;
                        // Stronger explicit mode only; otherwise the landmark is
                        // classified like any other detail producer below.
                        if (_request.driveIsekaiLandmark)
                        {
                            state.detailUnknownLifecycle |=
                                landmark.GenerationState != IsekaiLandmarkGenerator.GenerationLifecycleState.Completed;
                            continue;
                        }
                    }
                    // Any other enabled generator counts as unknown lifecycle if it has no public
                    // DoWork, or declares one outside VoxelPlayDetailGenerator, unless it is a
                    // VoxelAuthoredDesignGenerator. Such a generator stops
                    // ValidateProducerDrainStateJson from reporting drained.
                    var doWork = generator.GetType().GetMethod("DoWork");
                    state.detailUnknownLifecycle |= doWork == null ||
                        (doWork.DeclaringType != typeof(VoxelPlayDetailGenerator) &&
                         !(generator is IxdeZa.Integrations.VoxelPlay4.VoxelAuthoredDesignGenerator));
                }
            return state;
        }

        // Native cooperative pump only: optional landmark DoDetailWork, the
        // deferred-write drain and the tree/vegetation request processors,
        // plus one materialized pending target per iteration, under the
        // request's iteration, time and created-chunk caps.
        IEnumerable<object> DrainProducers()
        {
            // The three processors are looked up once by name, and a missing one throws before the
            // drain starts. Their positions matter: index 1 receives a float deadline, the others
            // a long.
            var methods = new[] {
                typeof(Environment).GetMethod("DrainPendingDeferredVoxelWrites",
                    BindingFlags.Instance | BindingFlags.NonPublic) ??
                    throw new MissingMethodException("DrainPendingDeferredVoxelWrites"),
                typeof(Environment).GetMethod("CheckTreeRequests",
                    BindingFlags.Instance | BindingFlags.NonPublic) ??
                    throw new MissingMethodException("CheckTreeRequests"),
                typeof(Environment).GetMethod("CheckVegetationRequests",
                    BindingFlags.Instance | BindingFlags.NonPublic) ??
                    throw new MissingMethodException("CheckVegetationRequests")
            }.ToArray();
            // The report is created here, so a drain that later throws still leaves a report whose
            // counts, timing and outcome the finally block fills in.
            var report = _report.producerDrain = new DrainReport { before = CaptureDrainState() };
            _report.completionPredicate =
                "After callback/after-requests snapshots, drain only already-enqueued native requests under cooperative slices and hard process timeout. " +
                "Success requires all six native request/application queues zero; detail lifecycle and Stage B remain unproven.";
            var timer = Stopwatch.StartNew();
            // From here, OnCreated counts creations against the cap until the finally block clears
            // the flag.
            _draining = true;
            IsekaiLandmarkGenerator landmark = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(
                        _request.finiteEmissiveBundleDirectory))
                    TraceSourceLightQueues("drain-start", 0);
                MethodInfo detailPump = null;
                if (_request.driveIsekaiLandmark)
                {
                    // Landmark mode accepts exactly one enabled landmark plus any number of
                    // enabled authored design generators. Any other enabled detail producer aborts
                    // the drain.
                    var details = (_environment.world.detailGenerators ??
                        Array.Empty<VoxelPlayDetailGenerator>())
                        .Where(d => d != null && d.enabled).ToArray();
                    if (details.Count(d =>
                            d is IsekaiLandmarkGenerator) != 1 ||
                        details.Any(d => !(d is IsekaiLandmarkGenerator) &&
                                         !(d is
                                             IxdeZa.Integrations.VoxelPlay4.
                                             VoxelAuthoredDesignGenerator)))
                        throw new InvalidOperationException(
                            "Unsupported enabled detail producer set for landmark drive.");
                    landmark = details.OfType<IsekaiLandmarkGenerator>().Single();
                    report.landmark = new LandmarkDrainReport {
                        initialState = landmark.GenerationState.ToString(),
                        anchor = landmark.MoonfallCenterPosition
                    };
                    report.scope =
                        "Bounded Isekai landmark producer and native tree/vegetation/deferred-write application; no Stage B lighting/water settlement.";
                    _report.schedule +=
                        " Then opt-in landmark ExploreArea at resolved Moonfall anchor and native DoDetailWork under drain caps.";
                    _report.completionPredicate =
                        "Observed landmark start and Completed publication state, all six native queues and detail work empty; Stage B/full input closure remain unproven.";
                    // The landmark must still be NotStarted, so that its completion can be
                    // attributed to this drain.
                    if (landmark.GenerationState !=
                        IsekaiLandmarkGenerator.GenerationLifecycleState.NotStarted)
                        throw new InvalidOperationException(
                            "Landmark did not start from a fresh idle lifetime.");
                    // Protected native lifecycle/processor method.
                    detailPump = typeof(Environment).GetMethod("DoDetailWork",
                        BindingFlags.Instance | BindingFlags.NonPublic) ??
                        throw new MissingMethodException("DoDetailWork");
                    // Use the resolved Moonfall anchor, not an arbitrary player;
                    // this remains an ordinary native request, not a synthetic
                    // terrain/landmark/trigger.
                    var anchor = report.landmark.anchor;
                    if (!string.IsNullOrWhiteSpace(
                            _request.finiteEmissiveBundleDirectory))
                        TraceSourceLightQueues("before-ExploreArea", 0);
                    // ExploreArea receives the anchor and a deadline of the environment stopwatch
                    // plus 5 ms. Afterwards the landmark must be in GeneratingStructure; otherwise
                    // exploration did not queue it.
                    landmark.ExploreArea(
                        new Vector3d(anchor.x, anchor.y, anchor.z), false,
                        _environment.stopWatch.ElapsedMilliseconds + 5);
                    if (!string.IsNullOrWhiteSpace(
                            _request.finiteEmissiveBundleDirectory))
                        TraceSourceLightQueues("after-ExploreArea", 0);
                    report.landmark.started =
                        landmark.GenerationState ==
                        IsekaiLandmarkGenerator.GenerationLifecycleState.GeneratingStructure;
                    if (!report.landmark.started)
                        throw new InvalidOperationException(
                            "Landmark exploration did not queue the producer.");
                }
                // Each iteration first records the state and tests for success, then checks the
                // caps; only after that does it run one slice of work and yield a frame.
                while (true)
                {
                    // The state is recaptured at the top of every iteration, so success is always
                    // judged on current counts.
                    report.after = CaptureDrainState();
                    report.nativeQueuesDrained = NativeQueuesEmpty(report.after);
                    if (landmark != null)
                    {
                        // While the drain runs, only GeneratingStructure and MergingWithTerrain
                        // are accepted as non-final states; any state other than those or
                        // Completed throws.
                        report.landmark.finalState = landmark.GenerationState.ToString();
                        report.landmark.completed =
                            landmark.GenerationState ==
                            IsekaiLandmarkGenerator.GenerationLifecycleState.Completed;
                        // Any other terminal state is rejected; do not convert a
                        // producer error into a mislabeled bounded timeout.
                        if (landmark.GenerationState !=
                                IsekaiLandmarkGenerator.GenerationLifecycleState.GeneratingStructure &&
                            landmark.GenerationState !=
                                IsekaiLandmarkGenerator.GenerationLifecycleState.MergingWithTerrain &&
                            !report.landmark.completed)
                            throw new InvalidOperationException(
                                "Landmark terminal rejection: " +
                                report.landmark.finalState);
                    }
                    // In publication mode, a missing neighbor chunk that a custom-model lighting
                    // gather needs also keeps the drain open.
                    bool pendingModelGatherTarget =
                        _request.drainPublication &&
                        FindFirstMissingCustomModelGatherTarget(
                            out KeyValuePair<string, Vector3d> firstModelGatherTarget);
                    // Success needs empty native queues, no missing gather target and, in landmark
                    // mode, a completed landmark whose full drain state validates. Success is
                    // tested before the caps, so a state that drains exactly at a cap still
                    // succeeds.
                    if (report.nativeQueuesDrained && !pendingModelGatherTarget &&
                        (landmark == null ||
                         (report.landmark.completed &&
                          ValidateProducerDrainStateJson(
                              JsonUtility.ToJson(report.after)) == null)))
                    {
                        report.outcome = "native-queues-drained";
                        break;
                    }
                    // Caps are checked in the order time, iterations, created chunks, and the
                    // first exhausted one names the outcome.
                    if (timer.ElapsedMilliseconds >= _request.drainTimeoutMilliseconds)
                    { report.outcome = "deadline-exhausted"; break; }
                    if (report.iterations >= _request.drainMaxIterations)
                    { report.outcome = "iteration-cap-exhausted"; break; }
                    if (_drainCreatedChunks >= _request.drainMaxCreatedChunks)
                    { report.outcome = "created-chunk-cap-exhausted"; break; }
                    report.iterations++;
                    _sourceLightQueueTraceIteration = report.iterations;
                    if (landmark != null && landmark.GenerationState ==
                        IsekaiLandmarkGenerator.GenerationLifecycleState.GeneratingStructure)
                    {
                        report.landmark.doWorkCalls++;
                        // Each work slice ends at the environment stopwatch plus the smaller of 5
                        // ms and the remaining drain budget; with 3 ms left, the slice is 3 ms.
                        long detailUntil = _environment.stopWatch.ElapsedMilliseconds +
                            Math.Min(5, _request.drainTimeoutMilliseconds -
                                        timer.ElapsedMilliseconds);
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "before-DoDetailWork", report.iterations);
                        // DoDetailWork is invoked only while the landmark is in
                        // GeneratingStructure.
                        detailPump.Invoke(_environment, new object[] { detailUntil });
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "after-DoDetailWork", report.iterations);
                        if (_vegetationTrace != null) _vegetationTrace.Capture("after-detail");
                    }
                    for (int i = 0; i < methods.Length; i++)
                    {
                        if (timer.ElapsedMilliseconds >= _request.drainTimeoutMilliseconds) break;
                        if (_vegetationTrace != null) _vegetationTrace.
                            Capture("before:" + methods[i].Name);
                        long until = _environment.stopWatch.ElapsedMilliseconds +
                                     Math.Min(5, _request.drainTimeoutMilliseconds - timer.ElapsedMilliseconds);
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "before-" + methods[i].Name, report.iterations);
                        // CheckTreeRequests, at index 1, receives its deadline as a float, so the
                        // long value is converted for that call only.
                        methods[i].Invoke(_environment, new object[] { i == 1 ? (object)(float)until : until });
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "after-" + methods[i].Name, report.iterations);
                        if (_vegetationTrace != null) _vegetationTrace.
                            Capture("after:" + methods[i].Name);
                        // A capture failure stored by the callback during a processor call stops
                        // the drain at once.
                        if (_captureFailure != null) throw new InvalidDataException(_captureFailure);
                        // Reaching the created-chunk cap skips the remaining processors, and the
                        // next iteration then reports the cap.
                        if (_drainCreatedChunks >= _request.drainMaxCreatedChunks) break;
                    }
                    // Enqueued-only authored targets can pre-date a captured
                    // request chunk yet avoid ChunkCreate. One bounded cycle
                    // materializes an eligible request.
                    if (timer.ElapsedMilliseconds < _request.drainTimeoutMilliseconds &&
                        _drainCreatedChunks < _request.drainMaxCreatedChunks)
                    {
                        // Each iteration materializes at most one deferred-write target and then
                        // one deferred-vegetation target, each only while time and created-chunk
                        // budget remain.
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "before-MaterializeOneDeferredWriteTarget",
                                report.iterations);
                        MaterializeOneDeferredWriteTarget(report);
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "after-MaterializeOneDeferredWriteTarget",
                                report.iterations);
                    }
                    if (timer.ElapsedMilliseconds < _request.drainTimeoutMilliseconds &&
                        _drainCreatedChunks < _request.drainMaxCreatedChunks)
                    {
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "before-MaterializeOneDeferredVegetationTarget",
                                report.iterations);
                        MaterializeOneDeferredVegetationTarget(report);
                        if (!string.IsNullOrWhiteSpace(
                                _request.finiteEmissiveBundleDirectory))
                            TraceSourceLightQueues(
                                "after-MaterializeOneDeferredVegetationTarget",
                                report.iterations);
                    }
                    // Only after all finite producer/request work settles, admit
                    // landmark pieces that reference known missing custom models.
                    if (_request.drainPublication && report.nativeQueuesDrained &&
                        (landmark == null || report.landmark.completed) &&
                        timer.ElapsedMilliseconds < _request.drainTimeoutMilliseconds &&
                        _drainCreatedChunks < _request.drainMaxCreatedChunks)
                        MaterializeOneCustomModelGatherTarget(report);
                    // Keep Unity/the batch deadline responsive without weakening
                    // native caps; this is a real Unity frame boundary, not sleep.
                    yield return null;
                }
            }
            finally
            {
                // The finally block runs on success, on cap exit, on an exception and on iterator
                // disposal. The report therefore always carries counts, elapsed time, a fresh
                // after state and an outcome.
                _draining = false;
                report.createdChunks = _drainCreatedChunks;
                report.elapsedMilliseconds = timer.ElapsedMilliseconds;
                // A final snapshot of the now-in-flight counters may be nonzero.
                // It is a timeout state, not closure evidence; never keep an older
                // empty snapshot under a timeout/failure outcome.
                report.after = CaptureDrainState();
                if (landmark != null && report.landmark != null)
                {
                    report.landmark.finalState = landmark.GenerationState.ToString();
                    report.landmark.completed =
                        landmark.GenerationState ==
                        IsekaiLandmarkGenerator.GenerationLifecycleState.Completed;
                }
                // No outcome here means the loop left through an exception.
                if (report.outcome == null) report.outcome = "native-operation-failed";
                // A timeout/native fault must still leave a partial sidecar.
                if (!string.IsNullOrWhiteSpace(
                        _request.finiteEmissiveBundleDirectory))
                    FlushSourceLightQueueTrace();
            }
        }
        // Pending deferred vegetation targets: materialize the first target
        // chunk in ordinal key order.
        void MaterializeOneDeferredVegetationTarget(DrainReport report)
        {
            // The native dictionary maps a chunk hash to a list of vegetation requests. Each
            // entry's first request position gives its chunk, which must reproduce the key through
            // GetChunkHash and lie inside the world before any target is chosen.
            var field = typeof(Environment).GetField("pendingDeferredVegetation",
                BindingFlags.Instance | BindingFlags.NonPublic) ??
                throw new MissingFieldException("pendingDeferredVegetation");
            var raw = field.GetValue(_environment) as IDictionary;
            if (raw == null) throw new InvalidOperationException("Pinned deferred vegetation dictionary unavailable.");
            var pending = new SortedDictionary<string, Vector3d>(StringComparer.Ordinal);
            foreach (DictionaryEntry entry in raw)
            {
                var requests = entry.Value as IList;
                // An empty request list is treated as corrupt pending state, not skipped.
                if (requests == null || requests.Count == 0) throw new InvalidOperationException("Invalid deferred vegetation target.");
                var requestField = requests[0].GetType().GetField("position") ??
                    throw new MissingFieldException("VegetationRequest.position");
                var position = (Vector3d)requestField.GetValue(requests[0]);
                double tx = Math.Floor(position.x / 16.0), ty = Math.Floor(position.y / 16.0),
                    tz = Math.Floor(position.z / 16.0);
                if (!NativeCoordinateRange(tx, ty, tz))
                    throw new InvalidDataException(
                        "Deferred vegetation target outside coordinate contract.");
                var hashMethod = typeof(Environment).GetMethod(
                        "GetChunkHash", BindingFlags.Static | BindingFlags.NonPublic,
                        null, new[] { typeof(int), typeof(int), typeof(int) }, null) ??
                    throw new MissingMethodException("GetChunkHash");
                if ((long)hashMethod.Invoke(null, new object[] { (int)tx, (int)ty, (int)tz }) !=
                    (long)entry.Key)
                    throw new InvalidDataException("Deferred vegetation target/key mismatch.");
                var center = new Vector3d(tx * 16.0 + 8.0, ty * 16.0 + 8.0, tz * 16.0 + 8.0);
                if (!_report.worldInfinite)
                {
                    var extents = _report.worldExtents;
                    if (Math.Abs(center.x - _report.worldCenter.x) > extents.x ||
                        Math.Abs(center.y - _report.worldCenter.y) > extents.y ||
                        Math.Abs(center.z - _report.worldCenter.z) > extents.z)
                        throw new InvalidDataException(
                            "Deferred vegetation target outside finite world bounds.");
                }
                // Targets are ordered by ordinal key text, not numerically: "-1,0,0" comes before
                // "0,0,0", and "10,0,0" comes before "2,0,0".
                pending[tx.ToString(CultureInfo.InvariantCulture) + "," +
                        ty.ToString(CultureInfo.InvariantCulture) + "," +
                        tz.ToString(CultureInfo.InvariantCulture)] = center;
            }
            // With nothing pending, the iteration adds no vegetation target.
            if (pending.Count == 0) return;
            var first = pending.First();
            report.vegetationTargets.Add(first.Key);
            MaterializeTarget(first.Value);
        }

        // Deferred-write drain: one target, then the ready-only processor for
        // that chunk when it is populated.
        void MaterializeOneDeferredWriteTarget(DrainReport report)
        {
            // Chooses the numerically smallest pending chunk hash, decodes its coordinates, and
            // materializes that chunk. If the chunk is then populated, it runs the native ready
            // processor for that hash.
            var field = typeof(Environment).GetField("pendingDeferredVoxelWrites",
                BindingFlags.Instance | BindingFlags.NonPublic) ??
                throw new MissingFieldException("pendingDeferredVoxelWrites");
            var pending = field.GetValue(_environment) as IDictionary;
            if (pending == null)
                throw new InvalidOperationException("Pinned deferred write dictionary unavailable.");
            if (pending.Count == 0) return;
            // The constants describe the packed hash: x in bits 40..63, y in bits 24..39 and z in
            // bits 0..23, each stored with an offset so that negative values fit.
            const int coordinateBits = 24;
            const int coordinateOffset = 1 << (coordinateBits - 1);
            const int coordinateMask = (1 << coordinateBits) - 1;
            long chunkHash = pending.Keys.Cast<long>().OrderBy(value => value).First();
            // Invert the chunk hash: 24-bit x/z and 16-bit y, each offset.
            int tx = (int)((chunkHash >> 40) & coordinateMask) - coordinateOffset;
            int ty = (int)((chunkHash >> 24) & 0xFFFF) - 32768;
            int tz = (int)(chunkHash & coordinateMask) - coordinateOffset;
            var center = new Vector3d(tx * 16.0 + 8.0, ty * 16.0 + 8.0, tz * 16.0 + 8.0);
            report.deferredWriteTargets.Add(tx + "," + ty + "," + tz);
            MaterializeTarget(center);
            // If materializing did not produce a populated chunk, the ready processor is not run
            // for this hash in this iteration.
            var chunk = _environment.GetChunk(center, false);
            if (chunk != null && chunk.isPopulated)
            {
                // Protected native processor for this chunk only.
                var process = typeof(Environment).GetMethod("DeferredVoxelWriteChunkReady", BindingFlags.Instance | BindingFlags.NonPublic) ??
                              throw new MissingMethodException("DeferredVoxelWriteChunkReady");
                process.Invoke(_environment, new object[] { chunkHash });
            }
        }
        /// <summary>
        /// Requests one chunk center through the ordinary native path and refuses centers outside a
        /// finite world. If the chunk is not yet populated, it is allocated explicitly and the
        /// request is repeated once.
        /// </summary>
        void MaterializeTarget(Vector3d center)
        {
            if (!_report.worldInfinite)
            {
                var extents = _report.worldExtents;
                if (Math.Abs(center.x - _report.worldCenter.x) > extents.x ||
                    Math.Abs(center.y - _report.worldCenter.y) > extents.y ||
                    Math.Abs(center.z - _report.worldCenter.z) > extents.z)
                    throw new InvalidDataException("Deferred target outside finite world bounds.");
            }
            _environment.ChunkCheckArea(center, Vector3.zero, false);
            // An unpopulated owner is requested once more before checking for
            // a capture failure.
            var existing = _environment.GetChunk(center, false);
            if (existing == null || !existing.isPopulated)
            {
                _environment.GetChunkUnpopulated(center);
                _environment.ChunkCheckArea(center, Vector3.zero, false);
            }
            // A capture failure stored by OnCreated during these calls is rethrown here.
            if (_captureFailure != null) throw new InvalidDataException(_captureFailure);
        }

        // Custom-model voxels that compute lighting and are drawn per voxel
        // need their neighbors for the lighting gather.
        static bool RequiresCustomModelLightingGather(
            VoxelDefinition definition, bool globalIllumination, Voxel voxel)
        {
            // True for a voxel of Custom render type with computeLighting set, when the definition
            // has createGameObject or will not use GPU instancing at play time, and only if global
            // illumination is on or the voxel is colored.
            if (definition == null || definition.renderType != RenderType.Custom ||
                !definition.computeLighting) return false;
            bool willUseInstancing = definition.gpuInstancing && Application.isPlaying;
            return (definition.createGameObject || !willUseInstancing) &&
                   (globalIllumination || voxel.isColored);
        }

        // Missing-neighbor targets: append under their own exact key,
        // including a Y face/edge/corner.
        static void CollectCustomModelGatherNeighborCoordinates(
            int chunkX, int chunkY, int chunkZ, int voxelIndex,
            ICollection<string> existingChunkKeys,
            IDictionary<string, Vector3d> missingTargets)
        {
            // Adds the coordinates of every neighbor chunk touched by the 3x3x3 block around one
            // voxel. It skips the voxel's own chunk, chunks already populated, and keys already
            // collected.
            if (voxelIndex < 0 || voxelIndex >= 4096 ||
                existingChunkKeys == null || missingTargets == null) return;
            // voxelIndex is y*256 + z*16 + x. Example: 4095 is (15,15,15), a corner whose block
            // reaches seven neighbor chunks, while 273 is (1,1,1) and returns at once.
            int y = voxelIndex / (16 * 16);
            int xz = voxelIndex % (16 * 16);
            int z = xz / 16;
            int x = xz % 16;
            if (x > 0 && x < 15 && y > 0 && y < 15 && z > 0 && z < 15)
                return; // Every neighbor is local.
            for (int deltaY = -1; deltaY <= 1; deltaY++)
                for (int deltaZ = -1; deltaZ <= 1; deltaZ++)
                    for (int deltaX = -1; deltaX <= 1; deltaX++)
                    {
                        // On each axis, the offset moves to the neighbor chunk only when the voxel
                        // coordinate plus the delta leaves 0..15.
                        int neighborChunkX = chunkX + (x + deltaX < 0 ? -1 : x + deltaX > 15 ? 1 : 0);
                        int neighborChunkY = chunkY + (y + deltaY < 0 ? -1 : y + deltaY > 15 ? 1 : 0);
                        int neighborChunkZ = chunkZ + (z + deltaZ < 0 ? -1 : z + deltaZ > 15 ? 1 : 0);
                        if (neighborChunkX == chunkX && neighborChunkY == chunkY &&
                            neighborChunkZ == chunkZ) continue;
                        string key = neighborChunkX.ToString(CultureInfo.InvariantCulture) + "," +
                            neighborChunkY.ToString(CultureInfo.InvariantCulture) + "," +
                            neighborChunkZ.ToString(CultureInfo.InvariantCulture);
                        // Do not overwrite a native/enqueued entry with a synthetic center.
                        if (existingChunkKeys.Contains(key) || missingTargets.ContainsKey(key)) continue;
                        missingTargets[key] = new Vector3d(neighborChunkX * 16.0 + 8.0,
                            neighborChunkY * 16.0 + 8.0, neighborChunkZ * 16.0 + 8.0);
                    }
        }

        /// <summary>
        /// Collects missing gather neighbors over all populated chunks, checks every candidate
        /// against the coordinate and world bounds, and returns the candidate that comes first in
        /// ordinal order.
        /// </summary>
        bool FindFirstMissingCustomModelGatherTarget(
            out KeyValuePair<string, Vector3d> target)
        {
            var chunks = _environment.GetChunks();
            var existing = new HashSet<string>(StringComparer.Ordinal);
            if (chunks != null)
                foreach (var chunk in chunks)
                    if (chunk != null && chunk.isPopulated)
                    {
                        int tx = (int)Math.Floor(chunk.position.x / 16.0);
                        int ty = (int)Math.Floor(chunk.position.y / 16.0);
                        int tz = (int)Math.Floor(chunk.position.z / 16.0);
                        existing.Add(tx.ToString(CultureInfo.InvariantCulture) + "," +
                            ty.ToString(CultureInfo.InvariantCulture) + "," +
                            tz.ToString(CultureInfo.InvariantCulture));
                    }
            var missingTargets = new SortedDictionary<string, Vector3d>(StringComparer.Ordinal);
            // The nonpublic effectiveGlobalIllumination property is used when present; otherwise
            // the public globalIllumination field is used.
            var effectiveGlobalIlluminationProperty = typeof(Environment).GetProperty(
                "effectiveGlobalIllumination", BindingFlags.Instance | BindingFlags.NonPublic);
            bool effectiveGlobalIllumination = effectiveGlobalIlluminationProperty != null
                ? (bool)effectiveGlobalIlluminationProperty.GetValue(_environment)
                : _environment.globalIllumination;
            var definitions = _environment.voxelDefinitions;
            if (chunks != null)
                foreach (var chunk in chunks)
                {
                    if (chunk == null || !chunk.isPopulated ||
                        chunk.voxels == null || chunk.voxels.Length != 4096) continue;
                    int chunkX = (int)Math.Floor(chunk.position.x / 16.0);
                    int chunkY = (int)Math.Floor(chunk.position.y / 16.0);
                    int chunkZ = (int)Math.Floor(chunk.position.z / 16.0);
                    for (int voxelIndex = 0; voxelIndex < 4096; voxelIndex++)
                    {
                        int y = voxelIndex / (16 * 16);
                        int xz = voxelIndex % (16 * 16);
                        int z = xz / 16;
                        int x = xz % 16;
                        // Only boundary voxels can need another chunk, which is 4096 - 14^3 = 1352
                        // voxels per chunk.
                        if (x > 0 && x < 15 && y > 0 && y < 15 && z > 0 && z < 15) continue;
                        var voxel = chunk.voxels[voxelIndex];
                        // Type indices of 2 or below, and indices beyond the definitions array,
                        // are skipped.
                        if (voxel.typeIndex <= 2 || definitions == null ||
                            voxel.typeIndex >= definitions.Length) continue;
                        var definition = definitions[voxel.typeIndex];
                        // Voxels that the environment reports as hidden are excluded.
                        if (RequiresCustomModelLightingGather(
                                definition, effectiveGlobalIllumination, voxel) &&
                            !_environment.VoxelIsHidden(chunk, voxelIndex))
                            CollectCustomModelGatherNeighborCoordinates(
                                chunkX, chunkY, chunkZ, voxelIndex,
                                existing, missingTargets);
                    }
                }
            foreach (var candidate in missingTargets)
            {
                // Every candidate is validated, not only the first sorted key.
                var center = candidate.Value;
                double tx = Math.Floor(center.x / 16.0);
                double ty = Math.Floor(center.y / 16.0);
                double tz = Math.Floor(center.z / 16.0);
                // A single out-of-range candidate fails the whole search by throwing, even if it
                // would not have been chosen.
                if (!NativeCoordinateRange(tx, ty, tz))
                    throw new InvalidDataException(
                        "Custom-model gather target outside coordinate contract.");
                if (!_report.worldInfinite)
                {
                    if (Math.Abs(center.x - _report.worldCenter.x) > _report.worldExtents.x ||
                        Math.Abs(center.y - _report.worldCenter.y) > _report.worldExtents.y ||
                        Math.Abs(center.z - _report.worldCenter.z) > _report.worldExtents.z)
                        throw new InvalidDataException(
                            "Custom-model gather target outside finite world bounds.");
                }
            }
            if (missingTargets.Count > 0)
            {
                target = missingTargets.First();
                return true;
            }
            target = default(KeyValuePair<string, Vector3d>);
            return false;
        }
        // Materialize at most the first actually-missing neighbor through the
        // normal bounded callback.
        bool MaterializeOneCustomModelGatherTarget(DrainReport report)
        {
            // The chosen key is added to the report before it is materialized, so the key is
            // recorded even if materialization throws.
            KeyValuePair<string, Vector3d> first;
            if (!FindFirstMissingCustomModelGatherTarget(out first)) return false;
            report.modelGatherTargets.Add(first.Key);
            MaterializeTarget(first.Value);
            return true;
        }
        /// <summary>
        /// Exports node noise textures, then samples every node of the terrain graph at each
        /// request sample in SampleOrder. Only the declarative height/moisture family and the 3D
        /// density family are supported; any other family throws.
        /// </summary>
        void CaptureGraph()
        {
            var generator = _environment.world.terrainGenerator;
            // The generator is initialized on demand, so its steps and cached terminals exist.
            if (!generator.isInitialized) generator.Initialize();
            if (generator is TerrainDefaultGenerator declarative)
            {
                // Terminal reads the cached, resolved terminal index, and that resolved index, not
                // the authored one, decides the role tags.
                int altitude = Terminal(declarative, typeof(TerrainDefaultGenerator), "cachedAltitudeTerminalIndex", declarative.terminalStepIndex);
                int moisture = Terminal(declarative, typeof(TerrainDefaultGenerator), "cachedMoistureTerminalIndex", declarative.moistureTerminalStepIndex);
                _report.expectedNodeCount = declarative.Steps.Length;
                ExportTextures(declarative.Steps.Select(s => s.noiseValues).ToArray());
                for (int i = 0; i < declarative.Steps.Length; i++)
                {
                    var step = declarative.Steps[i];
                    _report.textureDimensions.Add(i + ":runtimeSize=" + step.noiseTextureSize +
                        ":samples=" + (step.noiseValues != null ? step.noiseValues.Length : 0) +
                        ":texture=" + (step.noiseTexture != null ? step.noiseTexture.width + "x" + step.noiseTexture.height : "none"));
                }
                foreach (int index in SampleOrder())
                {
                    var sample = _request.samples[index];
                    // The height and moisture outputs are discarded; the rows read each step's
                    // value field after this call.
                    declarative.GetHeightAndMoisture(sample.x, sample.z, out float _, out float _);
                    for (int node = 0; node < declarative.Steps.Length; node++)
                    {
                        var step = declarative.Steps[node];
                        _report.graphSamples.Add(new GraphRow {
                            sampleIndex = index, nodeIndex = node, operation = (int)step.operation,
                            inputIndex0 = step.inputIndex0, inputIndex1 = step.inputIndex1,
                            valueBits = BitConverter.SingleToInt32Bits(step.value),
                            terminalRoles = (node == altitude ? "height;" : "") +
                                            (node == moisture ? "moisture;" : "")
                        });
                    }
                }
                return;
            }
            if (generator is Terrain3DGenerator stages)
            {
                int density = Terminal(stages, typeof(Terrain3DGenerator), "cachedDensityTerminal", stages.densityTerminalStepIndex);
                int voxel = Terminal(stages, typeof(Terrain3DGenerator), "cachedVoxelTerminal", stages.voxelTerminalStepIndex);
                int tree = Terminal(stages, typeof(Terrain3DGenerator), "cachedTreeTerminal", stages.treeTerminalStepIndex);
                int vegetation = Terminal(stages, typeof(Terrain3DGenerator), "cachedVegetationTerminal", stages.vegetationTerminalStepIndex);
                int water = Terminal(stages, typeof(Terrain3DGenerator), "cachedWaterTerminal", stages.waterTerminalStepIndex);
                _report.expectedNodeCount = stages.Steps.Length;
                ExportTextures(stages.Steps.Select(s => s.noiseValues).ToArray());
                for (int i = 0; i < stages.Steps.Length; i++)
                {
                    var step = stages.Steps[i];
                    _report.textureDimensions.Add(i + ":runtimeSize=" + step.noiseTextureSize +
                        ":samples=" + (step.noiseValues != null ? step.noiseValues.Length : 0) +
                        ":texture=" + (step.noiseTexture != null ? step.noiseTexture.width + "x" + step.noiseTexture.height : "none"));
                }
                // One buffer is reused for every sample; EvaluateDensity fills it with all node
                // values.
                float[] values = new float[stages.Steps.Length];
                foreach (int index in SampleOrder())
                {
                    var sample = _request.samples[index];
                    stages.EvaluateDensity(sample.x, sample.y, sample.z, values);
                    for (int node = 0; node < stages.Steps.Length; node++)
                    {
                        var step = stages.Steps[node];
                        _report.graphSamples.Add(new GraphRow { sampleIndex = index,
                            nodeIndex = node, operation = (int)step.operation,
                            inputIndex0 = step.inputIndex0, inputIndex1 = step.inputIndex1,
                            valueBits = BitConverter.SingleToInt32Bits(values[node]),
                            terminalRoles = (node == density ? "density;" : "") + (node == voxel ? "voxel;" : "") +
                                            (node == tree ? "tree;" : "") + (node == vegetation ? "vegetation;" : "") +
                                            (node == water ? "water;" : "") });
                    }
                }
                return;
            }
            throw new InvalidOperationException("Unknown native graph family.");
        }

        /// <summary>
        /// Gives the sample indices in forward or reverse order. Rows keep their original
        /// sampleIndex either way.
        /// </summary>
        IEnumerable<int> SampleOrder()
        {
            return _request.order == "forward"
                ? Enumerable.Range(0, _request.samples.Length)
                : Enumerable.Range(0, _request.samples.Length).Reverse();
        }
        /// <summary>
        /// Reads queue sizes through public counters and two nonpublic members found by reflection.
        /// A missing member throws, so a changed native layout fails with an explicit error.
        /// </summary>
        PendingWork CapturePendingWork()
        {
            var deferredCount = typeof(Environment).GetProperty(
                    "DeferredVoxelWritePendingCount", BindingFlags.Instance | BindingFlags.NonPublic) ??
                throw new MissingMemberException("Pinned VP4 deferred-write diagnostic is unavailable.");
            var deferredVegetationCount = typeof(Environment).GetField(
                    "pendingDeferredVegetationCount", BindingFlags.Instance | BindingFlags.NonPublic) ??
                throw new MissingFieldException("Pinned VP4 deferred-vegetation diagnostic is unavailable.");
            var work = new PendingWork {
                trees = _environment.treesInCreationQueueCount, vegetation = _environment.vegetationInCreationQueueCount,
                deferredVegetation = (int)deferredVegetationCount.GetValue(_environment),
                deferredWriteTargets = (int)deferredCount.GetValue(_environment),
                waterSources = _environment.WaterFloodSourceCount, meshQueue = _environment.chunksInMeshQueueCount
            };
            // Expose landmark lifecycle without copying prefab/blueprint/resource IDs or payloads.
            foreach (var generator in _environment.world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>())
                if (generator != null)
                    work.details.Add(generator.GetType().FullName + ":enabled=" + generator.enabled +
                                     ":busy=" + generator.busy + ":pending=" + generator.pendingDetailChunks.Count +
                                     ":producerWork=" + generator.pendingWorkCount +
                                     (generator is IxdeZa.Integrations.VoxelPlay4.IsekaiLandmarkGenerator landmark
                                         ? ":generationState=" + landmark.GenerationState
                                         : ""));
            return work;
        }
        /// <summary>
        /// Reads a nonpublic terminal index and logs it next to the authored index, in the form
        /// "cachedVoxelTerminal:authored=3:resolved=3".
        /// </summary>
        int Terminal(object generator, Type declaringType, string field, int authored)
        {
            var info = declaringType.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
            if (info == null) throw new MissingFieldException(declaringType.FullName, field);
            int resolved = (int)info.GetValue(generator);
            _report.resolvedTerminals.Add(field + ":authored=" + authored + ":resolved=" + resolved);
            return resolved;
        }
        /// <summary>
        /// Writes each non-null node's noise values as raw 32-bit floats in BinaryWriter's
        /// little-endian order, then hashes the file read back from disk. Null entries produce no
        /// file, so file numbers keep their node positions.
        /// </summary>
        void ExportTextures(float[][] values)
        {
            for (int node = 0; node < values.Length; node++)
            {
                if (values[node] == null) continue;
                string file = "node_" + node + "_texture_f32.bin";
                using (var stream = File.Create(Path.Combine(_request.outputDirectory, file)))
                using (var writer = new BinaryWriter(stream))
                    foreach (float value in values[node]) writer.Write(value);
                _report.textureFiles.Add(file + ":" + Sha(File.ReadAllBytes(Path.Combine(_request.outputDirectory, file))));
            }
        }
        /// <summary>
        /// Lowercase hex of SHA-256 without separators, 64 characters long, which is the form every
        /// digest regex in the validators expects.
        /// </summary>
        static string Sha(byte[] bytes)
        {
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        // A phase-quality sidecar only. It is not a lighting bundle and not
        // part of any capture-half/settlement attestation. Reading the exact
        // fixed queue fields here preserves their FIFO order and identities.
        void TraceSourceLightQueues(string stage, int iteration)
        {
            // Does nothing unless emitter mode is on. Otherwise it compares a new snapshot with
            // the previous one and appends a row only on a change or a read failure.
            if (string.IsNullOrWhiteSpace(
                    _request == null ? null : _request.finiteEmissiveBundleDirectory))
                return;
            var snapshot = CaptureSourceLightQueueSnapshot();
            var previous = _lastSourceLightQueueSnapshot;
            _lastSourceLightQueueSnapshot = snapshot;
            // The first snapshot counts as changed only if some queue is nonempty. Later snapshots
            // count as changed when any count differs or a queue is missing from the previous
            // snapshot.
            bool changed = (previous == null
                ? snapshot.Counts.Values.Any(count => count != 0)
                : snapshot.Counts.Any(pair => {
                    int old;
                    return !previous.Counts.TryGetValue(pair.Key, out old) ||
                           old != pair.Value;
                })) || !string.IsNullOrEmpty(snapshot.Failure);
            if (!changed) return;
            // Once 4096 rows exist, further changes only set the truncated flag. The previous
            // snapshot still advances, so later comparisons use the latest state.
            if (_sourceLightQueueTrace.rows.Count >= 4096)
            {
                _sourceLightQueueTrace.truncated = true;
                return;
            }

            var row = new SourceLightQueueRow {
                stage = stage, iteration = iteration,
                readFailure = snapshot.Failure
            };
            // On the first row the before counts stay -1.
            if (previous != null)
            {
                row.sunRemovalBefore = GetQueueCount(previous, "sunLightmapRemovalQueue");
                row.sunSpreadBefore = GetQueueCount(previous, "sunLightmapSpreadQueue");
                row.torchRemovalBefore = GetQueueCount(previous, "torchLightmapRemovalQueue");
                row.torchSpreadBefore = GetQueueCount(previous, "torchLightmapSpreadQueue");
            }
            row.sunRemovalAfter = GetQueueCount(snapshot, "sunLightmapRemovalQueue");
            row.sunSpreadAfter = GetQueueCount(snapshot, "sunLightmapSpreadQueue");
            row.torchRemovalAfter = GetQueueCount(snapshot, "torchLightmapRemovalQueue");
            row.torchSpreadAfter = GetQueueCount(snapshot, "torchLightmapSpreadQueue");
            // New entries are those whose identity was not among the previous retained entries.
            // The scan stops at 32 entries for the whole row, so later queues can be cut off.
            foreach (string name in SourceLightQueueNames)
            {
                IEnumerable<string> previousIdentities = previous != null &&
                    previous.Nodes.TryGetValue(name, out var oldNodes)
                    ? oldNodes.Select(QueueNodeIdentity) : Enumerable.Empty<string>();
                var seen = new HashSet<string>(previousIdentities, StringComparer.Ordinal);
                List<SourceLightQueueNode> nodes;
                if (!snapshot.Nodes.TryGetValue(name, out nodes)) continue;
                foreach (var node in nodes)
                {
                    if (seen.Contains(QueueNodeIdentity(node))) continue;
                    row.newNodes.Add(node);
                    if (row.newNodes.Count >= 32) break;
                }
                if (row.newNodes.Count >= 32) break;
            }
            _sourceLightQueueTrace.rows.Add(row);
        }

        /// <summary>
        /// Reads each queue's count and backing array by reflection and keeps at most the first 32
        /// and last 32 entries by index. A failure on one queue is recorded, and the remaining
        /// queues are still read.
        /// </summary>
        SourceLightQueueSnapshot CaptureSourceLightQueueSnapshot()
        {
            var snapshot = new SourceLightQueueSnapshot();
            foreach (string name in SourceLightQueueNames)
            {
                try
                {
                    var queueField = FindField(typeof(Environment), name);
                    object queue = queueField == null ? null : queueField.GetValue(_environment);
                    var countField = queue == null ? null : FindField(queue.GetType(), "count");
                    var valuesField = queue == null ? null : FindField(queue.GetType(), "values");
                    if (queue == null || countField == null ||
                        countField.FieldType != typeof(int) ||
                        valuesField == null || !valuesField.FieldType.IsArray)
                        throw new InvalidOperationException(
                            "Pinned queue layout is unavailable: " + name);
                    // A count outside 0..array length is treated as a corrupt layout.
                    int count = (int)countField.GetValue(queue);
                    Array values = valuesField.GetValue(queue) as Array;
                    if (count < 0 || values == null || count > values.Length)
                        throw new InvalidOperationException(
                            "Pinned queue count/storage is invalid: " + name);
                    snapshot.Counts[name] = count;
                    var retained = new List<SourceLightQueueNode>(Math.Min(count, 64));
                    Type nodeType = valuesField.FieldType.GetElementType();
                    var chunkField = FindField(nodeType, "chunk");
                    var voxelField = FindField(nodeType, "voxelIndex");
                    // Only removal queues carry a light value in their entries.
                    bool hasLight = name.EndsWith(
                        "RemovalQueue", StringComparison.Ordinal);
                    FieldInfo lightField = hasLight
                        ? FindField(nodeType, "light") : null;
                    if (nodeType == null || chunkField == null || voxelField == null ||
                        voxelField.FieldType != typeof(int) ||
                        (hasLight && (lightField == null || lightField.FieldType != typeof(int))))
                        throw new InvalidOperationException(
                            "Pinned queue node layout is unsupported: " + name);
                    // Example: count 100 keeps indices 0..31 and 68..99, while count 40 keeps all
                    // 40, because the tail starts at max(32, 8) = 32.
                    var ordinals = new SortedSet<int>();
                    for (int i = 0; i < Math.Min(count, 32); i++) ordinals.Add(i);
                    for (int i = Math.Max(32, count - 32); i < count; i++)
                        ordinals.Add(i);
                    foreach (int i in ordinals)
                    {
                        object node = values.GetValue(i);
                        var chunk = node == null
                            ? null : chunkField.GetValue(node) as VoxelChunk;
                        // A null entry or null chunk at a retained index fails the whole queue
                        // read.
                        if (chunk == null)
                            throw new InvalidOperationException(
                                "Queue contains a null chunk: " + name);
                        int px = (int)Math.Floor(chunk.position.x / 16.0);
                        int py = (int)Math.Floor(chunk.position.y / 16.0);
                        int pz = (int)Math.Floor(chunk.position.z / 16.0);
                        int voxelIndex = (int)voxelField.GetValue(node);
                        int light = hasLight ? (int)lightField.GetValue(node) : 0;
                        retained.Add(new SourceLightQueueNode {
                            queue = name,
                            chunk = px + "," + py + "," + pz,
                            x = px, y = py, z = pz,
                            voxelIndex = voxelIndex,
                            hasLight = hasLight,
                            light = light,
                            queueOrdinal = i
                        });
                    }
                    snapshot.Nodes[name] = retained;
                }
                catch (Exception exception)
                {
                    snapshot.Counts[name] = -1;
                    snapshot.Nodes[name] =
                        new List<SourceLightQueueNode>();
                    snapshot.Failure = (snapshot.Failure == null
                        ? string.Empty : snapshot.Failure + " | ") + name + ": " +
                        exception.GetType().Name + ": " + exception.Message;
                }
            }
            return snapshot;
        }

        // A secondary IO failure is recorded on the report, but never
        // suppresses report/checker/fingerprint/reload completion.
        void FlushSourceLightQueueTrace()
        {
            // Requires emitter mode and an output directory. Each call takes a final sample and
            // then rewrites the whole trace file, so repeated flushes leave the latest complete
            // trace.
            if (string.IsNullOrWhiteSpace(
                    _request == null ? null : _request.finiteEmissiveBundleDirectory) ||
                string.IsNullOrWhiteSpace(_request.outputDirectory)) return;
            try
            {
                // Best-effort end-of-phase sample. _sourceLightQueueTraceIteration
                // preserves the last captured diagnostic phase.
                TraceSourceLightQueues("final",
                    _sourceLightQueueTraceIteration);
                // The file is written as UTF-8 without a byte order mark, so the hash of the
                // encoded string matches the file's bytes.
                string json = JsonUtility.ToJson(_sourceLightQueueTrace, true);
                File.WriteAllText(Path.Combine(
                        _request.outputDirectory, "source-light-queue-trace.json"),
                    json, new UTF8Encoding(false));
                if (_report != null)
                {
                    _report.sourceLightQueueTraceFile = "source-light-queue-trace.json";
                    _report.sourceLightQueueTraceSha256 = Sha(Encoding.UTF8.GetBytes(json));
                }
            }
            catch (Exception exception)
            {
                // Failures are appended to report.failure with a " | " separator instead of being
                // thrown.
                if (_report != null)
                    _report.failure = (_report.failure == null
                        ? string.Empty : _report.failure + " | ") +
                        "Source light queue trace flush failed: " +
                        exception.GetType().Name + ": " + exception.Message;
            }
        }

        /// <summary>
        /// Returns -1 for a missing snapshot or a missing queue.
        /// </summary>
        static int GetQueueCount(
            SourceLightQueueSnapshot snapshot, string name)
        {
            int count;
            return snapshot != null && snapshot.Counts.TryGetValue(name, out count)
                ? count : -1;
        }
        /// <summary>
        /// The identity includes queue, chunk, voxel index, ordinal and light, so an entry that
        /// only moved to another index counts as new.
        /// </summary>
        static string QueueNodeIdentity(SourceLightQueueNode node)
        {
            return node.queue + "|" + node.chunk + "|" +
                   node.voxelIndex.ToString(CultureInfo.InvariantCulture) + "|" +
                   node.queueOrdinal.ToString(CultureInfo.InvariantCulture) + "|" +
                   (node.hasLight ? node.light.ToString(CultureInfo.InvariantCulture) : "-");
        }
        // The pinned fields are nonpublic instance members; a bounded
        // base-type walk finds the declaring type.
        static FieldInfo FindField(Type type, string name)
        {
            // DeclaredOnly limits each lookup to one type level, and the loop climbs the base
            // types until it finds a match or reaches the root.
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(name,
                    BindingFlags.Instance | BindingFlags.DeclaredOnly |
                    BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field;
            }
            return null;
        }
        /// <summary>
        /// True when the two paths are equal or one lies inside the other. Paths are resolved to
        /// full form, trailing separators are trimmed, and comparison ignores case. "/out/a" and
        /// "/out/a/b" overlap; "/out/a" and "/out/ab" do not.
        /// </summary>
        static bool PathsOverlap(string first, string second)
        {
            string left = Path.GetFullPath(first).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string right = Path.GetFullPath(second).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase) ||
                   left.StartsWith(right + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                   right.StartsWith(left + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The callback target for the bamboo preparation iterator. Capture treats a field still
        /// null afterwards as an unfinished preparation.
        /// </summary>
        void SetNaturalBambooCoverage(IxdeZaNaturalBambooCoverage value) {
            _naturalBambooCoverage = value;
        }
    }
}
