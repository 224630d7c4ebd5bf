/*
 * Runs a one-shot replay of a sealed finite lighting bundle inside a native Voxel Play environment
 * and writes evidence files into a fresh output directory. Install reads the request switch and
 * validates the request through ValidateRequestJson, or hands static-model requests to a separate
 * coroutine host, then attaches this component. Start pumps the Replay coroutine, records any
 * exception in the report, writes report.json and quits with a status code. Replay loads the
 * bundle, checks provenance against the running build, initializes the environment, imports the
 * chunks, drains lighting, optionally publishes with repeated attestations, and encodes the
 * resident chunks to hashed .bin files. ReplayStaticModel lets an outside caller pump the same
 * Replay enumerator, and all stages share state through the instance fields that earlier stages
 * fill.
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using Debug = UnityEngine.Debug;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One-shot native replay/materializer. It imports only Unity-independent bundle
    /// bytes and invokes the standard per-chunk Voxel Play relight/remesh hooks.
    /// </summary>
    public sealed class IxdeZaFiniteLightingReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Prefix of the command-line switch whose remainder is the absolute path of the request
        /// file. Install stops the process if the switch appears more than once.
        /// </summary>
        private const string RequestArgument = "--ixdeza-finite-lighting-request=";
        /// <summary>
        /// Admission profile passed to the non-emissive drain. IsCompletedDrain requires the drain
        /// report to echo it back.
        /// </summary>
        private const string AdmissionProfile = "DeclaredResidentLightingAdmissionV1";
        /// <summary>
        /// Request value that selects the emissive path. Replay requires it to agree with the
        /// bundle's own IsEmissive flag, in both directions.
        /// </summary>
        private const string EmissiveReplayProfile = "CapturedFiniteEmissiveLightingReplayV1";
        /// <summary>
        /// Admission profile that IsCompletedDrain requires in the drain report when the bundle is
        /// emissive.
        /// </summary>
        private const string EmissiveAdmissionProfile =
            "DeclaredResidentEmissiveLightingAdmissionV1";

        /// <summary>
        /// Parsed request, set by Install or ReplayStaticModel before Start or Replay runs. When it
        /// is null, Start does nothing.
        /// </summary>
        private Request _request;
        /// <summary>
        /// Evidence collected across all stages. Start serializes it to report.json even when a
        /// stage threw, so partial results are kept.
        /// </summary>
        private Report _report;
        private VoxelPlayEnvironment _environment;
        private VoxelPlay4ChunkCodec _codec;
        private IxdeZaFiniteLightingBundle.Bundle _bundle;
        private IxdeZaGenerationReferenceCatalog _referenceCatalog;
        /// <summary>
        /// Sidecar texts read under a byte bound. The report hashes the UTF-8 bytes of this decoded
        /// text, and the later comparisons parse the same strings.
        /// </summary>
        private string _expectedUsedModels;
        private string _expectedRenderInputs;
        private string _expectedEmitterInputs;
        /// <summary>
        /// Emitter values captured from pack content and bindings before initialization. They are
        /// reused for the payload inventories and the bundle import.
        /// </summary>
        private IxdeZaFiniteEmitterInputs.AuthoredSnapshot _authoredEmitterInputs;
        /// <summary>
        /// Payload emitter inventory from before initialization. Validation and snapshot files
        /// compare against this copy, not against the post-init recapture.
        /// </summary>
        private IxdeZaFiniteEmitterInputs.PayloadInventory _payloadEmitterInputs;
        /// <summary>
        /// Effective emitter lookup warmed after initialization. Drain-time checks observe the
        /// environment against it.
        /// </summary>
        private IxdeZaFiniteEmitterInputs.EffectiveSnapshot _effectiveEmitterInputs;
        private IxdeZaEmissiveLightingCallbacks.Attestation _emissiveCallbacks;
        /// <summary>
        /// True when ReplayStaticModel drives Replay. Start then returns at once, so the same
        /// replay does not also run under Start.
        /// </summary>
        private bool _externallyDriven;
        /// <summary>
        /// Static-model inputs, set only by ReplayStaticModel. A non-null _staticRequest switches
        /// on every static-model step in Replay.
        /// </summary>
        private StaticModelReplayRequest _staticRequest;
        private StaticModelExpectedInputs _staticExpected;
        private StaticModelAssetCaptureContext _staticAssets;
        /// <summary>
        /// Caller-supplied attestation, invoked at each static-model checkpoint and before every
        /// resume of the static publication enumerator.
        /// </summary>
        private Action _staticInputAttestation;

        /// <summary>
        /// Request shape that JsonUtility fills in Install. ValidateRequestJson has already fixed
        /// which fields may appear for each profile.
        /// </summary>
        [Serializable]
        public sealed class Request
        {
            public int schemaVersion;
            public string bundleDirectory;
            public string outputDirectory;
            /// <summary>
            /// Either forward or reverse. Replay passes reverse to the bundle import as a boolean.
            /// </summary>
            public string allocationOrder;
            /// <summary>
            /// Either null or FiniteTerrainPublicationV1. The publication steps in Replay are gated
            /// on this value.
            /// </summary>
            public string publicationProfile;
            public string expectedUsedModelsFile;
            /// <summary>
            /// Canonical content keys that Replay requires to equal, as a set and in count, the
            /// keys decoded from the bundle payloads.
            /// </summary>
            public string[] usedModelKeys;
            public string expectedRenderInputsFile;
            /// <summary>
            /// Either null or the emissive replay profile. Static-model requests never reach this
            /// type through Install.
            /// </summary>
            public string replayProfile;
            public string expectedEmitterInputsFile;
        }

        /// <summary>
        /// Describes one encoded resident chunk written to the output directory. It is keyed by the
        /// chunk-grid coordinates that CenterToChunk returns.
        /// </summary>
        [Serializable]
        public sealed class OutputChunk
        {
            public int x;
            public int y;
            public int z;
            public string file;
            /// <summary>
            /// Lowercase hex SHA-256 of the exact bytes written for this chunk.
            /// </summary>
            public string sha256;
            public long size;
        }


        /// <summary>
        /// Serializable copy of the bundle import report. Replay treats the import as verified when
        /// each boolean flag is true, the identity matches the input identity and the count is
        /// positive.
        /// </summary>
        [Serializable]
        public sealed class ImportEvidence
        {
            public bool complete;
            public bool payloadsVerified;
            public bool flagsVerified;
            public bool globalsVerified;
            public bool topologyVerified;
            public bool queuesEmpty;
            public string bundleIdentity;
            public string failure;
            /// <summary>
            /// Number of chunks the import allocated. WriteOutputChunks later requires the resident
            /// chunk count to equal it.
            /// </summary>
            public int allocatedChunkCount;
        }

        /// <summary>
        /// Top-level report.json. Each stage fills its fields as it completes, so a failed run
        /// still shows how far it got.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public int schemaVersion = 1;
            public int processId;
            public Request request;
            public bool completed;
            public bool importVerified;
            public bool lightingCompleted;
            public bool publicationCompleted;
            /// <summary>
            /// Counts how many times the publication enumerator was resumed after a yielded frame
            /// and the render inputs were attested again.
            /// </summary>
            public int publicationResumeAttestationCount;
            public string failure;
            public string inputIdentity;
            public string readbackImportIdentity;
            /// <summary>
            /// Holds the same bootstrap assembly hash as bootstrapAssemblySha256, which
            /// AssertProvenance also checks against the bundle.
            /// </summary>
            public string buildHash;
            public string bootstrapAssemblySha256;
            public string unityVersion;
            public ImportEvidence import;
            public string drainSha256;
            public bool drainCompleted;
            /// <summary>
            /// Fixed name under the output directory for the raw drain JSON, whose hash is stored
            /// in drainSha256.
            /// </summary>
            public string drainFile = "drain.json";
            public string publicationSha256;
            public string publicationFile = "publication.json";
            public string usedModelsPreparedFile;
            public string usedModelsPreparedSha256;
            public string usedModelsPostInitFile;
            public string usedModelsPostInitSha256;
            public string usedModelsPrePublicationFile;
            public string usedModelsPrePublicationSha256;
            public string usedModelsFinalFile;
            public string usedModelsFinalSha256;
            public string expectedUsedModelsSha256;
            public string expectedRenderInputsSha256;
            public string expectedEmitterInputsSha256;
            public string emitterInputsPreparedFile;
            public string emitterInputsPreparedSha256;
            public string emitterInputsPostInitFile;
            public string emitterInputsPostInitSha256;
            public string emitterInputsPreDrainFile;
            public string emitterInputsPreDrainSha256;
            public string emitterInputsFinalFile;
            public string emitterInputsFinalSha256;
            /// <summary>
            /// Chunks written after the lighting drain, sorted by x, then y, then z.
            /// </summary>
            public List<OutputChunk> outputChunks = new List<OutputChunk>();
            public string renderInputsPreparedFile;
            public string renderInputsPreparedSha256;
            public string renderInputsPostInitFile;
            public string renderInputsPostInitSha256;
            public string renderInputsPrePublicationFile;
            public string renderInputsPrePublicationSha256;
            public string renderInputsFinalFile;
            public string renderInputsFinalSha256;
            /// <summary>
            /// Chunks written after terrain publication, with the post-publication- file prefix.
            /// </summary>
            public List<OutputChunk> postPublicationChunks = new List<OutputChunk>();
        }

        /// <summary>
        /// Queue lengths read back from the drain JSON. The -1 defaults mean a queue missing from
        /// the JSON fails the zero checks in IsCompletedDrain instead of passing.
        /// </summary>
        [Serializable]
        private sealed class DrainQueueState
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
        /// Subset of the drain and publication JSON read back with JsonUtility. Fields missing from
        /// the JSON keep their defaults, so a missing flag reads as false.
        /// </summary>
        [Serializable]
        private sealed class DrainResult
        {
            public string outcome;
            public string admissionProfile;
            public string profile;
            public string failure;
            public bool completed;
            public bool topologyUnchanged;
            public DrainQueueState after;
        }

        /// <summary>
        /// Sizes the native chunk pool for static-model replay as one slot above the resident
        /// count, capped at 3000. For example, 10 residents give 11, and 3000 residents give 3000
        /// because the cap wins. Counts outside 1..3000 throw.
        /// </summary>
        internal static int SelectStaticModelPoolCapacity(int residentCount)
        {
            if (residentCount < 1 || residentCount > 3000)
                throw new InvalidDataException("Static-model resident count must be within 1..3000.");
            return Math.Min(3000, residentCount + 1);
        }

        /// <summary>Authoritative Unity-free request accepted by Install.</summary>
        public static string ValidateRequestJson(string json)
        {
            // Returns null when the request is valid, otherwise a message. The outer catch turns
            // any parser exception into a message, so callers get every failure through one return
            // value.
            try
            {
                // The 65536 bound counts UTF-16 characters and is checked before any parsing.
                if (string.IsNullOrWhiteSpace(json) || json.Length > 65536)
                    return "Invalid request size.";
                // JsonUtility would silently accept arbitrary unknown fields.
                var withoutStrings = Regex.Replace(json,
                    "\"(?:\\\\.|[^\"\\\\])*\"", "\"\"", RegexOptions.CultureInvariant);
                // String literals, keys included, were blanked to "" first, so commas and brackets
                // inside values cannot trigger this check. For example, {"a":",}"} becomes {"":""}
                // and passes, while [1,] fails.
                if (Regex.IsMatch(withoutStrings, ",\\s*[}\\]]",
                        RegexOptions.CultureInvariant))
                    return "Trailing commas are not valid request JSON.";
                // First pass only walks tokens to find comments, which this reader otherwise
                // accepts. Multiple-content mode keeps it reading past the root, so comments after
                // the object are found too.
                using (var textReader = new JsonTextReader(new StringReader(json)))
                {
                    textReader.DateParseHandling = DateParseHandling.None;
                    // Nesting deeper than 4 makes the reader throw, and the outer catch reports
                    // that as the validation message.
                    textReader.MaxDepth = 4;
                    textReader.SupportMultipleContent = true;
                    while (textReader.Read())
                    {
                        if (textReader.TokenType == JsonToken.Comment)
                            return "Comments are not allowed in request JSON.";
                    }
                }
                JObject root;
                // Second pass loads a single value with duplicate property names treated as an
                // error. Comments are loaded on purpose so the tree check below can see them.
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    reader.MaxDepth = 4;
                    reader.SupportMultipleContent = true;
                    var settings = new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                        CommentHandling = CommentHandling.Load,
                        LineInfoHandling = LineInfoHandling.Load
                    };
                    // A root that is an array, a scalar or null yields null from the cast and is
                    // rejected.
                    root = JToken.ReadFrom(reader, settings) as JObject;
                    if (root == null) return "Request root must be one JSON object.";
                    if (root.DescendantsAndSelf().Any(item => item.Type == JTokenType.Comment))
                        return "Comments are not allowed in request JSON.";
                    // With multiple content enabled, a successful further read means another value
                    // follows the root object.
                    if (reader.Read()) return "Trailing JSON content is not allowed.";
                }
                // Full set of accepted names across all profiles. The per-profile field counts
                // below catch fields that are missing.
                var allowed = new[] { "schemaVersion", "bundleDirectory", "outputDirectory", "allocationOrder", "publicationProfile", "expectedUsedModelsFile", "usedModelKeys", "expectedRenderInputsFile", "replayProfile", "expectedEmitterInputsFile" };
                // Names are compared ordinally, so a field spelled with different letter case
                // counts as unknown.
                if (root.Properties().Any(property => !allowed.Contains(property.Name, StringComparer.Ordinal)))
                    return "Request has missing or unknown fields.";
                var schema = root["schemaVersion"];
                var bundle = root["bundleDirectory"];
                var outputToken = root["outputDirectory"];
                var order = root["allocationOrder"];
                var publicationToken = root["publicationProfile"];
                // Publication is on only when the field is a string equal to
                // FiniteTerrainPublicationV1. Any other value or type fails on the next check.
                bool publication = publicationToken != null
                    && publicationToken.Type == JTokenType.String
                    && publicationToken.Value<string>() == "FiniteTerrainPublicationV1";
                if (publicationToken != null && !publication)
                    return "Unknown publication profile.";
                var replayProfileToken = root["replayProfile"];
                // Same rule as publicationProfile: only the exact emissive profile string enables
                // the emissive path.
                bool emissive = replayProfileToken != null
                    && replayProfileToken.Type == JTokenType.String
                    && replayProfileToken.Value<string>() == EmissiveReplayProfile;
                if (replayProfileToken != null && !emissive) return "Unknown replay profile.";
                if (publication && emissive) return "Publication and emissive replay profiles cannot be combined.";
                if (emissive)
                {
                    var expectedEmitterInputsToken = root["expectedEmitterInputsFile"];
                    // The emissive shape is the four base fields plus replayProfile and
                    // expectedEmitterInputsFile, six in all. Together with the allowed-name check,
                    // this leaves no room for publication fields.
                    if (expectedEmitterInputsToken == null ||
                        expectedEmitterInputsToken.Type != JTokenType.String ||
                        root.Properties().Count() != 6)
                    {
                        return "CapturedFiniteEmissiveLightingReplayV1 requires the exact six-field request shape.";
                    }
                }
                else if (publication)
                {
                    // Sidecar fields must be present with the right JSON types before the field
                    // count is checked.
                    var modelsFileToken = root["expectedUsedModelsFile"];
                    var keysToken = root["usedModelKeys"];
                    var renderFileToken = root["expectedRenderInputsFile"];
                    if (modelsFileToken == null || modelsFileToken.Type != JTokenType.String ||
                        keysToken == null || keysToken.Type != JTokenType.Array ||
                        renderFileToken == null || renderFileToken.Type != JTokenType.String)
                        return "FiniteTerrainPublicationV1 requires expected used-model and render-input sidecars.";
                    // Eight fields: the four base fields plus publicationProfile and its three
                    // sidecar fields.
                    if (root.Properties().Count() != 8)
                        return "FiniteTerrainPublicationV1 requires the exact eight-field request shape.";
                }
                else if (root.Properties().Count() != 4)
                    return "Default lighting request has missing or unknown fields.";
                // An integer token type is required, so 1.0 or "1" fail even though they read as
                // one.
                if (schema == null || schema.Type != JTokenType.Integer || schema.Value<int>() != 1)
                    return "Unsupported schema.";
                if (bundle == null || bundle.Type != JTokenType.String || string.IsNullOrWhiteSpace(bundle.Value<string>()) ||
                    outputToken == null || outputToken.Type != JTokenType.String || string.IsNullOrWhiteSpace(outputToken.Value<string>()))
                    return "Bundle and output directories must be nonempty strings.";
                // Allocation order is an exact, case-sensitive match against the two accepted
                // words.
                if (order == null || order.Type != JTokenType.String ||
                    (order.Value<string>() != "forward" && order.Value<string>() != "reverse"))
                    return "Allocation order must be forward or reverse.";
                // Builds a typed request from the validated tokens so the path checks below run on
                // these values. Fields that belong to inactive profiles stay null.
                var request = new Request
                {
                    schemaVersion = schema.Value<int>(),
                    bundleDirectory = bundle.Value<string>(),
                    outputDirectory = outputToken.Value<string>(),
                    allocationOrder = order.Value<string>(),
                    publicationProfile = publication
                        ? "FiniteTerrainPublicationV1" : null,
                    expectedUsedModelsFile = publication
                        ? (string)root["expectedUsedModelsFile"] : null,
                    usedModelKeys = publication
                        ? root["usedModelKeys"].Values<string>().ToArray()
                        : null,
                    expectedRenderInputsFile = publication
                        ? (string)root["expectedRenderInputsFile"] : null,
                    replayProfile = emissive ? EmissiveReplayProfile : null,
                    expectedEmitterInputsFile = emissive
                        ? (string)root["expectedEmitterInputsFile"] : null
                };
                // Paths must be fully qualified and must not be a filesystem root. Relative paths
                // would resolve against the working directory.
                if (!IsAbsoluteNonRootDirectory(request.bundleDirectory) ||
                    !IsAbsoluteNonRootDirectory(request.outputDirectory))
                    return "Bundle and output paths must be absolute non-root directories.";
                // Overlap means equal, or one directory inside the other, compared
                // case-insensitively after normalization.
                if (PathsOverlap(request.bundleDirectory, request.outputDirectory))
                    return "Bundle and output directories must not overlap.";
                if (publication)
                {
                    var keysArray = root["usedModelKeys"] as JArray;
                    // Between 1 and 4096 string entries, the same bound that
                    // CaptureUsedContentKeys applies to the decoded key set.
                    if (keysArray == null || keysArray.Count < 1 || keysArray.Count > 4096 ||
                        keysArray.Any(item => item.Type != JTokenType.String))
                        return "FiniteTerrainPublicationV1 usedModelKeys must be a bounded array of strings.";
                    foreach (var key in request.usedModelKeys)
                    {
                        ContentKey parsed;
                        // Each key must parse and round-trip to identical text, so a non-canonical
                        // spelling fails even when it parses.
                        try { parsed = ContentKey.Parse(key); }
                        catch (Exception) { return "FiniteTerrainPublicationV1 usedModelKeys must be canonical content keys."; }
                        if (parsed.Value != key)
                            return "FiniteTerrainPublicationV1 usedModelKeys must be canonical content keys.";
                    }
                    // Sidecar files must be fully qualified. Keys must be distinct under ordinal
                    // comparison, nonblank, and at most 256 characters.
                    if (!Path.IsPathFullyQualified(request.expectedUsedModelsFile) ||
                        !Path.IsPathFullyQualified(request.expectedRenderInputsFile) ||
                        request.usedModelKeys.Distinct(StringComparer.Ordinal).Count() != request.usedModelKeys.Length ||
                        request.usedModelKeys.Any(key => string.IsNullOrWhiteSpace(key) || key.Length > 256))
                        return "FiniteTerrainPublicationV1 sidecar paths or used model keys are invalid.";
                    // PathsOverlap on a directory and a file path also catches a sidecar stored
                    // inside the output directory.
                    if (PathsOverlap(request.outputDirectory, request.expectedUsedModelsFile) ||
                        PathsOverlap(request.outputDirectory, request.expectedRenderInputsFile) ||
                        PathsOverlap(request.expectedUsedModelsFile, request.expectedRenderInputsFile))
                        return "FiniteTerrainPublicationV1 sidecars must be separate from output and each other.";
                }
                if (emissive)
                {
                    // Emissive paths are checked on their own, including the expected-input file,
                    // which must be fully qualified and nonblank.
                    if (!IsAbsoluteNonRootDirectory(request.bundleDirectory) ||
                        !IsAbsoluteNonRootDirectory(request.outputDirectory) ||
                        !Path.IsPathFullyQualified(request.expectedEmitterInputsFile) ||
                        string.IsNullOrWhiteSpace(request.expectedEmitterInputsFile))
                    {
                        return "Emissive bundle, output, and independent expected-input paths must be absolute.";
                    }
                    // The expected emitter sidecar must sit outside both the bundle and the output
                    // directory, so replay output cannot stand in for it.
                    if (PathsOverlap(request.bundleDirectory, request.outputDirectory) ||
                        PathsOverlap(request.outputDirectory, request.expectedEmitterInputsFile) ||
                        PathsOverlap(request.bundleDirectory, request.expectedEmitterInputsFile))
                    {
                        return "Emissive bundle, output, and expected inputs must be separate.";
                    }
                    // The builder fills publication fields only for publication requests, and this
                    // check confirms none came through on the emissive path.
                    if (!string.IsNullOrEmpty(request.expectedUsedModelsFile) ||
                        request.usedModelKeys != null ||
                        !string.IsNullOrEmpty(request.expectedRenderInputsFile))
                    {
                        return "Emissive replay cannot include publication sidecars.";
                    }
                }
                return null;
            }
            catch (Exception exception) { return exception.GetType().Name + ": " + exception.Message; }
        }

        /// <summary>
        /// Runs once after the first scene loads. In a player without the switch it returns with no
        /// side effects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Never install from an editor/code-gen process: the latter would create
            // an undestroyable native singleton outside Play Mode.
            if (Application.isEditor) return;
            string path = null;
            // Scans every argument so a second copy of the switch is caught even after the first
            // match.
            foreach (var raw in Environment.GetCommandLineArgs())
            {
                if (!raw.StartsWith(RequestArgument, StringComparison.Ordinal)) continue;
                if (path != null)
                {
                    Debug.LogError("Finite lighting replay request switch was supplied more than once.");
                    Application.Quit(2);
                    return;
                }
                path = raw.Substring(RequestArgument.Length);
            }
            if (path == null) return;
            try
            {
                // The replay depends on components of this diagnostic scene, such as the baseline
                // probe's reference catalog.
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name !=
                    "NativeGenerationBaseline")
                    throw new InvalidOperationException(
                        "Finite lighting replay requires the NativeGenerationBaseline diagnostic scene.");
                // The request file path must be fully qualified, the same rule as the paths inside
                // the request.
                if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Request path must be absolute.");
                string requestText = File.ReadAllText(path);
                // Peeks at replayProfile before full validation. The static-model profile is not
                // accepted by ValidateRequestJson and goes through its own contract parser
                // instead.
                if ((string)JObject.Parse(requestText)["replayProfile"] ==
                    "CapturedFiniteStaticModelPublicationReplayV1")
                {
                    var staticRequest = StaticModelReplayContracts.ParseRequest(requestText);
                    // The static-model path runs on a separate host object and returns without
                    // creating this probe here.
                    var runner = new GameObject("Explicit static-model replay runner");
                    runner.AddComponent<StaticModelReplayCoroutineHost>().Begin(staticRequest);
                    return;
                }
                // Validation runs before JsonUtility because JsonUtility ignores unknown fields
                // and never reports duplicates.
                string requestError = ValidateRequestJson(requestText);
                if (requestError != null) throw new InvalidDataException(requestError);
                var request = JsonUtility.FromJson<Request>(requestText);
                // The output directory must not yet exist as a file or directory, so nothing from
                // an earlier run can mix into this one.
                if (File.Exists(request.outputDirectory) || Directory.Exists(request.outputDirectory))
                    throw new IOException("Output directory must be fresh; refusing overwrite.");
                Directory.CreateDirectory(request.outputDirectory);
                var host = new GameObject("Explicit finite lighting replay probe");
                // _request is assigned right after AddComponent, before Unity calls Start on the
                // new component.
                var probe = host.AddComponent<IxdeZaFiniteLightingReplayProbe>();
                probe._request = request;
            }
            catch (Exception exception)
            {
                // Setup failures exit with status 2, distinct from the status 1 that Start uses
                // for replay failures.
                Debug.LogError(exception);
                Application.Quit(2);
            }
        }

        /// <summary>
        /// Pumps Replay by hand instead of yielding it directly, so any exception from any stage is
        /// caught and recorded, and report.json is still written.
        /// </summary>
        private IEnumerator Start()
        {
            // Nothing to do when Install did not configure a request, or when an outside caller
            // pumps Replay itself.
            if (_request == null || _externallyDriven) yield break;
            // Keeps frames advancing while the player window is unfocused, since the replay waits
            // on frames.
            Application.runInBackground = true;
            _report = new Report
            {
                request = _request,
                processId = Process.GetCurrentProcess().Id,
                unityVersion = Application.unityVersion
            };
            var replay = Replay();
            while (true)
            {
                object current;
                bool more;
                try
                {
                    // MoveNext and Current sit inside the try because C# does not allow yield
                    // return inside a try block that has a catch clause.
                    more = replay.MoveNext();
                    current = more ? replay.Current : null;
                }
                catch (Exception exception)
                {
                    _report.failure = exception.ToString();
                    break;
                }
                // A normal end of the enumerator leaves failure unset, and completed reflects
                // whether Replay reached its last line.
                if (!more) break;
                yield return current;
            }
            try
            {
                // The report is written after success and after failure alike. Only this write can
                // still fail the run afterward.
                File.WriteAllText(Path.Combine(_request.outputDirectory, "report.json"),
                    JsonUtility.ToJson(_report, true));
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
                _report.completed = false;
                _report.failure = exception.ToString();
            }
            // Exit code 0 requires Replay to have set completed and no failure to be recorded.
            // Otherwise the exit code is 1.
            Application.Quit(_report.completed && string.IsNullOrEmpty(_report.failure) ? 0 : 1);
        }

        /// <summary>
        /// Filled by the publication callback during static-model replay and checked once the
        /// enumerator ends.
        /// </summary>
        internal StaticModelPublicationResult StaticPublication { get; private set; }
        internal StaticModelGatherPlan StaticPlan { get; private set; }
        internal Report ReplayReport { get { return _report; } }
        /// <summary>
        /// Configures an externally driven emissive replay with static-model inputs and returns the
        /// Replay enumerator for the caller to pump. Unlike Start, nothing here catches exceptions,
        /// writes report.json or quits.
        /// </summary>
        internal IEnumerator ReplayStaticModel(
            StaticModelReplayRequest request,
            StaticModelExpectedInputs expected,
            Action attest)
        {
            // Makes any later Start on this component return at once.
            _externallyDriven = true;
            _staticRequest = request;
            _staticExpected = expected;
            _staticInputAttestation = attest;
            // The request is built directly without ValidateRequestJson. It uses the emissive
            // profile, so Replay requires an emissive bundle.
            _request = new Request
            {
                schemaVersion = 1,
                replayProfile = EmissiveReplayProfile,
                bundleDirectory = request.BundleDirectory,
                outputDirectory = request.OutputDirectory,
                allocationOrder = request.AllocationOrder,
                expectedEmitterInputsFile = request.ExpectedEmitterInputsFile
            };
            _report = new Report
            {
                request = _request,
                processId = Process.GetCurrentProcess().Id,
                unityVersion = Application.unityVersion
            };
            return Replay();
        }

        /// <summary>
        /// Stage order matters here. The bundle and provenance are checked before the environment
        /// activates. Emitter and render snapshots are taken at set phases. Import happens only
        /// after initialization with the native pipeline disabled, and publication only after a
        /// completed lighting drain.
        /// </summary>
        private IEnumerator Replay()
        {
            // The bundle loader verifies the bundle. Everything later reads from _bundle.
            _bundle = IxdeZaFiniteLightingBundle.LoadVerified(_request.bundleDirectory);
            // The request profile and the bundle profile must agree in both directions, so a
            // non-emissive request cannot replay an emissive bundle either.
            if (_bundle.IsEmissive != (_request.replayProfile == EmissiveReplayProfile))
                throw new InvalidDataException("Request replayProfile does not match the exact bundle profile.");
            var provenance = _bundle.Provenance;
            _report.inputIdentity = _bundle.Identity;
            // The bundle identity must be 64 lowercase hex characters. It is compared later with
            // the identity read back after import.
            if (!IsSha256(_report.inputIdentity))
                throw new InvalidDataException("Bundle identity is missing or malformed.");
            string pack = provenance.pack;
            string preset = provenance.presetKey;
            string seedText = provenance.seed;
            string worldIdText = provenance.worldId;
            uint seed;
            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits in
            // UInt32 range pass. For example, "42" passes, while "+42" and " 42" fail.
            if (!uint.TryParse(seedText, NumberStyles.None,
                    CultureInfo.InvariantCulture, out seed))
                throw new InvalidDataException("Bundle seed is not UInt32 decimal text.");
            Guid worldGuid;
            // Round-tripping through ToString("D") rejects uppercase hex and other spellings, so
            // only the lowercase hyphenated form of a non-empty GUID passes.
            if (!Guid.TryParseExact(worldIdText, "D", out worldGuid) ||
                worldGuid == Guid.Empty || worldGuid.ToString("D") != worldIdText)
                throw new InvalidDataException("Bundle world ID is not canonical.");
            IxdeZaBuiltInPack selectedPack = ParsePack(pack);
            // Deliberately sample-only. Do not discover/load other built-in assets.
            var sample = Resources.Load<VoxelDefinition>("Worlds/DefaultWorld/Voxels/SampleVoxel");
            if (sample == null) throw new InvalidDataException("Diagnostic sample voxel asset is missing.");
            // The pack is activated with a hash over the fixed asset path joined by | to the
            // sample's name.
            var active = BuiltInWorldPackFactory.Activate(selectedPack,
                Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel|" + sample.name)));
            if (_request.publicationProfile == "FiniteTerrainPublicationV1")
            {
                // The keys are gathered from the verified payloads themselves, independent of the
                // request.
                string[] usedKeys =
                    CaptureUsedContentKeys(_bundle);
                // Set equality plus equal length means the declared list has no extra keys, no
                // missing keys and no repeats.
                var declared = new HashSet<string>(_request.usedModelKeys, StringComparer.Ordinal);
                if (!declared.SetEquals(usedKeys) || _request.usedModelKeys.Length != usedKeys.Length)
                    throw new InvalidDataException(
                        "Declared used-model keys differ from exact stable payload content-key coverage, including micro-secondary keys.");
                // Both sidecars are limited to 4194304 bytes and must be non-empty.
                _expectedUsedModels = ReadBoundedSidecar(
                    _request.expectedUsedModelsFile,
                    4194304);
                _expectedRenderInputs = ReadBoundedSidecar(
                    _request.expectedRenderInputsFile,
                    4194304);
                _report.expectedUsedModelsSha256 = Sha256(
                    Encoding.UTF8.GetBytes(_expectedUsedModels));
                _report.expectedRenderInputsSha256 = Sha256(
                    Encoding.UTF8.GetBytes(_expectedRenderInputs));
        // Reuse only the existing diagnostic scene's own component. The replay
        // singleton remains separate and still resolves through the common
        // reference map.
        var baseline = FindAnyObjectByType<IxdeZaNativeGenerationBaselineProbe>();
                // The catalog comes from the scene's baseline probe.
                // CaptureFiniteRenderAttestation uses it to resolve references.
                _referenceCatalog = baseline == null
                    ? null : baseline.referenceCatalog;
                if (_referenceCatalog == null)
                    throw new InvalidDataException(
                        "FiniteTerrainPublicationV1 requires the baseline scene's stable generation reference catalog.");
            }
            // The environment object stays inactive while it is configured, and is activated just
            // before native initialization.
            var environmentObject = new GameObject("Finite lighting replay native environment");
            environmentObject.SetActive(false);
            _environment = environmentObject.AddComponent<VoxelPlayEnvironment>();
            // Selects pack, seed, world and preset on the environment before any content bindings
            // are built.
            IxdeZaWorldSelection.Prepare(_environment, selectedPack, seed,
                new WorldId(worldGuid), null, ContentKey.Parse(preset));
            var bindings = IxdeZaWorldSelection.PackBindingRegistry.Build(active);
            // The codec maps pack content through the bindings. It is used for payload emitter
            // capture, for import, and for encoding the output chunks.
            _codec = new VoxelPlay4ChunkCodec(active.Content, bindings.VoxelBindings,
                bindings.PropertyBindings);
            // Static-model replay needs the scene's catalog and native metadata in addition to the
            // bindings.
            if (_staticRequest != null)
            {
                var baseline = FindAnyObjectByType<IxdeZaNativeGenerationBaselineProbe>();
                _referenceCatalog = baseline == null
                    ? null : baseline.referenceCatalog;
                if (_referenceCatalog == null || baseline.staticModelMetadata == null)
                    throw new InvalidDataException(
                        "Static-model replay requires the scene's prepared catalog and native metadata.");
                // Prepared references cover each binding whose definition renders as Custom and
                // has a model, keyed by that content's declared key text.
                var preparedReferences = bindings.VoxelBindings
                    .Where(row => row.Definition.renderType == RenderType.Custom &&
                        row.Definition.model != null)
                    .Select(row => new StaticModelPreparedModelReference(
                        active.Content.GetDeclaration(row.Content).Key.Value,
                        row.Definition,
                        row.Definition.model))
                    .ToArray();
                _staticAssets = new StaticModelAssetCaptureContext(
                    active.Content, bindings.VoxelBindings, _bundle,
                    _referenceCatalog, baseline.staticModelMetadata,
                    preparedReferences);
                // This first check runs before initialization, so ValidateStaticModelAssets skips
                // its native terrain check here.
                ValidateStaticModelAssets();
            }
            if (_bundle.IsEmissive)
            {
                // Emissive replay also requires the bundle's recorded pack name to be exactly
                // Isekai.
                if (_bundle.Provenance.pack != "Isekai")
                    throw new InvalidDataException(
                        "Emissive replay profile is admitted only for Isekai's normal attached policy.");
                _authoredEmitterInputs =
                    IxdeZaFiniteEmitterInputs.CaptureAuthored(
                        active.Content, bindings.VoxelBindings);
                // Each chunk row's payload is looked up by an "x,y,z" key built from its
                // coordinates, for example "0,-1,2".
                var payloads = _bundle.Chunks.Select(row => new
                    IxdeZaFiniteEmitterInputs.PayloadChunk(
                        row.x, row.y, row.z,
                        _bundle.Payloads[row.x.ToString() + "," + row.y.ToString() +
                            "," + row.z.ToString()]));
                _payloadEmitterInputs =
                    IxdeZaFiniteEmitterInputs.CapturePayloadInventory(
                        _codec, payloads, _authoredEmitterInputs);
                // Requires at least one nonzero primary emitter, and both inventories must equal
                // the sealed bundle JSON text exactly under ordinal comparison.
                if (!_payloadEmitterInputs.HasNonZeroPrimaryEmitter ||
                    !string.Equals(_payloadEmitterInputs.AuthoredCanonicalJson,
                        _bundle.AuthoredEmitterInputsJson, StringComparison.Ordinal) ||
                    !string.Equals(_payloadEmitterInputs.CanonicalJson,
                        _bundle.PayloadEmitterInputsJson, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Prepared authored and exact payload emitter inventories do not match the sealed bundle.");
                _expectedEmitterInputs = ReadBoundedSidecar(
                    _request.expectedEmitterInputsFile, 4194304);
                // Checks the authored and payload sections now. The effective section is checked
                // after initialization, once it exists.
                ValidateExpectedEmitterInputs(_expectedEmitterInputs,
                    _payloadEmitterInputs);
                _report.expectedEmitterInputsSha256 = Sha256(
                    Encoding.UTF8.GetBytes(_expectedEmitterInputs));
                _report.emitterInputsPreparedFile = "emitter-inputs-prepared.json";
                // The prepared snapshot holds no effective section, because the environment has
                // not been initialized yet.
                _report.emitterInputsPreparedSha256 = WriteEmitterInputsSnapshot(
                    _report.emitterInputsPreparedFile);
                string callbackFailure;
                // Captures the emissive lighting callbacks before initialization so later checks
                // can detect any change.
                if (!IxdeZaEmissiveLightingCallbacks.TryCapture(
                        _environment, out _emissiveCallbacks, out callbackFailure))
                    throw new InvalidDataException(
                        "Normal emissive callback inventory failed before initialization: " +
                        callbackFailure);
                // The captured descriptors must deep-equal the sealed list in the bundle,
                // including element order.
                if (!JToken.DeepEquals(JArray.FromObject(_emissiveCallbacks.callbacks),
                        JArray.Parse(_bundle.CallbackDescriptorsJson)))
                    throw new InvalidDataException(
                        "Replay callback descriptors differ from the independently sealed source callback inventory.");
            }
            _environment.serverMode = true;
            // Dense trees are switched on only for static-model replay.
            if (_staticRequest != null) _environment.denseTrees = true;
            _environment.multiThreadGeneration = false;
            // The prepared-phase attestation compares against the sidecar's prepared half, because
            // postInit is false.
            if (_request.publicationProfile ==
                    "FiniteTerrainPublicationV1")
                CaptureFiniteRenderAttestation(active.Content, bindings.VoxelBindings,
                    _request.usedModelKeys, pack, preset, "prepared", postInit: false);
            // The assembly hash is stored twice in the report and also checked against the bundle
            // provenance below.
            string buildHash = ComputeBootstrapAssemblySha256();
            _report.buildHash = buildHash;
            _report.bootstrapAssemblySha256 = buildHash;
            WorldGenerationProvenance generation;
            // Regenerates config and source hashes from the bundle's preset, world, content and
            // seed, so they can be compared with the recorded provenance.
            if (!IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
                    ContentKey.Parse(preset), new WorldId(worldGuid), active.Content, seed,
                    out generation))
                throw new InvalidDataException(
                    "Runtime could not resolve the bundle's generation provenance.");
            string configHash = generation.ConfigHash.ToString();
            string sourceHash = generation.TemplateSourceHash.ToString();
            // Every provenance field must match the running build, content and Unity version, or
            // the replay stops before any world state exists.
            AssertProvenance(provenance, pack, preset, seedText, worldIdText,
                active.Content.ContentHash.ToString(), active.Content.MappingHash.ToString(),
                configHash, sourceHash, Application.unityVersion, buildHash);
            // Default pool size of 3000. Static-model replay replaces it with a size based on the
            // bundle's chunk count and also prewarms that many.
            _environment.maxChunks = 3000;
            if (_staticRequest != null)
            {
                _environment.maxChunks = SelectStaticModelPoolCapacity(
                    _bundle.Chunks.Count);
                _environment.prewarmChunksInEditor = _environment.maxChunks;
            }
            _environment.delayedInitialization = true;
            _environment.serverMode = true;
            _environment.enableClouds = false;
            _environment.loadSavedGame = false;
            _environment.enableTrees = true;
            _environment.enableVegetation = true;
            _environment.enableOres = true;
            _environment.enableDetailGenerators = true;
            _environment.multiThreadGeneration = false;
            // Anchors chunk distance to the environment's own transform.
            _environment.distanceAnchor = environmentObject.transform;
            environmentObject.SetActive(true);
            // Activating the object and running the native environment setup starts
            // initialization, which the loop below waits for.
            VoxelAuthoredTreeRuntime.InitializeNativeEnvironment(
                _environment, false);
            // Polls one frame at a time for up to 120 seconds of real time, then disables the
            // environment so the native world pipeline stops before reconstructed chunks are
            // imported.
            float initDeadline = Time.realtimeSinceStartup + 120f;
            while (!_environment.initialized && Time.realtimeSinceStartup < initDeadline)
                yield return null;
            if (!_environment.initialized)
                throw new TimeoutException("Finite replay native environment initialization.");
            // Stop the native world pipeline before importing reconstructed
            // volumes.
            _environment.enabled = false;
            if (_bundle.IsEmissive)
            {
                var payloads = _bundle.Chunks.Select(row => new
                    IxdeZaFiniteEmitterInputs.PayloadChunk(
                        row.x, row.y, row.z,
                        _bundle.Payloads[row.x.ToString() + "," + row.y.ToString() +
                            "," + row.z.ToString()]));
                // The payload inventory is captured again after initialization and used to warm
                // the effective lookup. Comparisons still use the pre-init _payloadEmitterInputs.
                var postInitPayload =
                    IxdeZaFiniteEmitterInputs.CapturePayloadInventory(
                        _codec, payloads, _authoredEmitterInputs);
                _effectiveEmitterInputs =
                    IxdeZaFiniteEmitterInputs.WarmEffectiveLookup(
                        _environment, _authoredEmitterInputs, postInitPayload);
                string postInitCallbackFailure;
                // Callbacks must be unchanged from the inventory captured before initialization.
                if (!IxdeZaEmissiveLightingCallbacks.IsSame(
                        _environment, _emissiveCallbacks,
                        out postInitCallbackFailure))
                    throw new InvalidDataException(
                        "Emissive callbacks changed during native initialization: " +
                        postInitCallbackFailure);
                string postInitEmitterFailure;
                if (!IxdeZaFiniteEmitterInputs.ObserveEffective(
                        _environment, _effectiveEmitterInputs,
                        out postInitEmitterFailure))
                    throw new InvalidDataException(
                        "Effective emitter inputs failed after native initialization: " +
                        postInitEmitterFailure);
                // All three sections of the expected sidecar are now compared, including effective
                // inputs.
                ValidateExpectedEmitterInputs(_expectedEmitterInputs,
                    _payloadEmitterInputs, _effectiveEmitterInputs);
                _report.emitterInputsPostInitFile = "emitter-inputs-post-init.json";
                _report.emitterInputsPostInitSha256 = WriteEmitterInputsSnapshot(
                    _report.emitterInputsPostInitFile, _effectiveEmitterInputs);
            }
            if (_request.publicationProfile ==
                    "FiniteTerrainPublicationV1")
                CaptureFiniteRenderAttestation(active.Content, bindings.VoxelBindings,
                    _request.usedModelKeys, pack, preset, "post-init", postInit: true);
            // The replay environment must be the static instance, so native calls resolve to it
            // rather than to another environment.
            if (VoxelPlayEnvironment.instance != _environment)
                throw new InvalidOperationException(
                    "Replay environment is not the sole native main context.");
            // Import must start from zero resident chunks. A null chunk list counts as failure
            // too.
            if (_environment.GetChunks(ChunkModifiedFilter.Anyone) == null ||
                _environment.GetChunks(ChunkModifiedFilter.Anyone).Count != 0)
                throw new InvalidDataException("Fresh replay environment already contains resident chunks before import.");
            // Static-model checkpoint: caller attestation, a full asset check now that the
            // environment is initialized, and an empty-entry check.
            if (_staticRequest != null)
            {
                _staticInputAttestation();
                ValidateStaticModelAssets();
                IxdeZaStaticModelReplay.ValidateEmptyEntry(_environment);
            }
            // Reverse order allocates the chunks in reverse. The authored emitter snapshot is
            // passed to the import as well.
            var importReport = IxdeZaFiniteLightingBundle.ImportAndVerify(
                _environment, _codec, _bundle, _request.allocationOrder == "reverse",
                _authoredEmitterInputs);
            _report.import = CopyImportEvidence(importReport);
            _report.readbackImportIdentity = _report.import.bundleIdentity;
            // Every import flag must be true, the read-back identity must equal the input
            // identity, and at least one chunk must have been allocated.
            _report.importVerified = _report.import.complete &&
                _report.import.payloadsVerified && _report.import.flagsVerified &&
                _report.import.globalsVerified && _report.import.topologyVerified &&
                _report.import.queuesEmpty &&
                string.Equals(_report.inputIdentity, _report.readbackImportIdentity,
                    StringComparison.Ordinal) &&
                _report.import.allocatedChunkCount > 0;
            if (!_report.importVerified)
                throw new InvalidDataException("Bundle import/readback verification failed: " +
                    (_report.import.failure ?? "incomplete import report."));
            string drainJson;
            if (_bundle.IsEmissive)
            {
                _report.emitterInputsPreDrainFile =
                    "emitter-inputs-pre-drain.json";
                _report.emitterInputsPreDrainSha256 = WriteEmitterInputsSnapshot(
                    _report.emitterInputsPreDrainFile, _effectiveEmitterInputs);
                // The emissive drain calls ValidateEmissiveInputsDuringDrain to recheck emitters,
                // callbacks and item lights while it runs.
                drainJson = IxdeZaNativeLightingDrain
                    .RunDeclaredResidentEmissiveLightingAdmissionV1(
                        _environment, 4096, 30000,
                        ValidateEmissiveInputsDuringDrain);
            }
            else
                drainJson = IxdeZaNativeLightingDrain.RunWithExpectedWaterSeamPolicy(
                    _environment, 4096, 30000, AdmissionProfile,
                    false, true);
            // The drain JSON is written and hashed before it is parsed, so the evidence remains
            // even when the gate below fails.
            File.WriteAllText(Path.Combine(_request.outputDirectory, _report.drainFile), drainJson);
            _report.drainSha256 = Sha256(Encoding.UTF8.GetBytes(drainJson));
            var drain = JsonUtility.FromJson<DrainResult>(drainJson);
            // The expected admission profile follows the bundle's emissive flag, so a report from
            // the other drain kind fails.
            _report.drainCompleted = IsCompletedDrain(drain,
                _bundle.IsEmissive ? EmissiveAdmissionProfile : AdmissionProfile);
            _report.lightingCompleted = _report.drainCompleted;
            if (!_report.drainCompleted)
                throw new InvalidDataException("Declared resident lighting gate failed: " +
                    (drain == null ? "missing drain report" : drain.failure ?? drain.outcome));
            // Static-model publication runs only after lighting completed, with the inputs
            // attested again first.
            if (_staticRequest != null)
            {
                _staticInputAttestation();
                ValidateStaticModelAssets();
                var staticContext = new StaticModelReplayContext(
                    _environment, active.Content, bindings.VoxelBindings, _bundle,
                    _referenceCatalog, _staticExpected, _staticAssets.Metadata,
                    _staticAssets.PreparedReferences);
                // Preflight plans the gather targets, and an empty target list is rejected.
                StaticPlan = IxdeZaStaticModelGather.Preflight(staticContext);
                if (StaticPlan.OrderedTargets.Count == 0)
                    throw new InvalidDataException(
                        "Static-model candidate must contain a nonempty target census.");
                var staticPublication =
                    IxdeZaNativeLightingDrain
                        .RunFiniteStaticModelAttachedPublicationV1AcrossFrames(
                            staticContext, StaticPlan, value => StaticPublication = value);
                // The try/finally disposes the publication enumerator even when an attestation or
                // a step throws partway through.
                try
                {
                    // Attestation runs before each MoveNext, so inputs are rechecked after every
                    // frame the publication yields.
                    while (true)
                    {
                        _staticInputAttestation();
                        if (!staticPublication.MoveNext()) break;
                        yield return staticPublication.Current;
                    }
                }
                finally
                {
                    (staticPublication as IDisposable)?.Dispose();
                }
                // Success is taken from the value passed to the callback, not from the enumerator
                // ending.
                if (StaticPublication == null || !StaticPublication.Success)
                    throw new InvalidDataException(
                        "Static-model native publication failed: " +
                        (StaticPublication == null ? null : StaticPublication.Failure));
                _staticInputAttestation();
                // Emitter and callback checks run once more after publication, as they did during
                // the drain.
                string emissiveFailure = ValidateEmissiveInputsDuringDrain();
                if (emissiveFailure != null)
                    throw new InvalidDataException(emissiveFailure);
                _report.publicationCompleted = true;
            }
            if (_bundle.IsEmissive)
            {
                _report.emitterInputsFinalFile = "emitter-inputs-final.json";
                _report.emitterInputsFinalSha256 = WriteEmitterInputsSnapshot(
                    _report.emitterInputsFinalFile, _effectiveEmitterInputs);
            }
            // Writes the post-drain resident chunks, whether or not publication follows.
            WriteOutputChunks();
            if (_request.publicationProfile ==
                    "FiniteTerrainPublicationV1")
            {
        // Attests the render inputs once before the first publication step runs.
        CaptureFiniteRenderAttestation(active.Content, bindings.VoxelBindings,
                    _request.usedModelKeys, pack, preset, "pre-publication",
                    postInit: true);
                // Keep exactly one enumerator and re-attest the render inputs
                // each time it is resumed after a frame.
                string publicationJson = null;
                // Uses exactly one enumerator so its state carries across frames, and the using
                // block disposes it on any exit.
                using (var publicationFrames =
                    IxdeZaNativeLightingDrain
                        .RunFiniteTerrainPublicationV1AcrossFrames(
                            _environment, 4096, 30000,
                            value => publicationJson = value)
                        .GetEnumerator())
                {
                    while (publicationFrames.MoveNext())
                    {
                        yield return publicationFrames.Current;
                        // The render inputs are re-attested after every resumed frame, and each
                        // attestation overwrites the pre-publication files and report slot.
                        CaptureFiniteRenderAttestation(active.Content,
                            bindings.VoxelBindings, _request.usedModelKeys, pack,
                            preset, "pre-publication", postInit: true);
                        _report.publicationResumeAttestationCount += 1;
                    }
                }
                // The callback must have supplied a publication report by the time the enumerator
                // ends.
                if (string.IsNullOrWhiteSpace(publicationJson))
                    throw new InvalidDataException(
                        "FiniteTerrainPublicationV1 returned no publication report.");
                File.WriteAllText(
                    Path.Combine(_request.outputDirectory, _report.publicationFile),
                    publicationJson);
                _report.publicationSha256 = Sha256(
                    Encoding.UTF8.GetBytes(publicationJson));
                var publication =
                    JsonUtility.FromJson<DrainResult>(publicationJson);
                // Completion requires the completed flag, the publication-queues-drained outcome
                // and the exact profile name in the report.
                _report.publicationCompleted = publication != null &&
                    publication.completed &&
                    publication.outcome == "publication-queues-drained" &&
                    publication.profile ==
                        "FiniteTerrainPublicationV1";
                if (!_report.publicationCompleted)
                    throw new InvalidDataException(
                        "FiniteTerrainPublicationV1 failed: " +
                        (publication == null
                            ? "missing report"
                            : publication.failure ?? publication.outcome));
                // The final attestation uses the effective half of the render sidecar and its own
                // file names.
                CaptureFiniteRenderAttestation(active.Content,
                    bindings.VoxelBindings, _request.usedModelKeys, pack,
                    preset, "final", postInit: true);
                // Post-publication chunks use a distinct prefix, so they sit beside the earlier
                // output files without colliding.
                _report.postPublicationChunks =
                    WriteOutputChunks("post-publication-");
            }
            // Reached only when no stage threw. Start uses this flag for the exit code.
            _report.completed = true;
        }

        /// <summary>
        /// Compares freshly captured static-model assets with the expected sidecars and throws with
        /// the first differing JSON path. The native terrain-derived check runs only once the
        /// environment is initialized.
        /// </summary>
        private void ValidateStaticModelAssets()
        {
            if (_environment.initialized)
                IxdeZaStaticModelAssets.ValidateNativeTerrainDerivedInputs(
                    _environment, _staticAssets,
                    _staticExpected.Render.NonCustomKeys);
            var captured = IxdeZaStaticModelAssets.Capture(_staticAssets);
            // Coverage keys must match the request's used-model keys in the same order, not merely
            // as a set.
            if (!captured.Model.Coverage.Select(row => row.Key).SequenceEqual(
                    _staticRequest.UsedModelKeys, StringComparer.Ordinal))
                throw new InvalidDataException(
                    "Independent source stable-key coverage differs from static-model sidecars.");
            // Both sides go through the same wire writer, so the comparison is on canonical text.
            var actualModel = IxdeZaStaticModelWireWriter.ModelJson(captured.Model);
            var expectedModel = IxdeZaStaticModelWireWriter.ModelJson(
                _staticExpected.Model);
            var actualRender = IxdeZaStaticModelWireWriter.RenderJson(
                captured.Render);
            var expectedRender = IxdeZaStaticModelWireWriter.RenderJson(
                _staticExpected.Render);
            // When the model text differs, the model JSON is diffed under $model. Otherwise the
            // render JSON is diffed under $render.
            if (actualModel != expectedModel || actualRender != expectedRender)
                throw new InvalidDataException(
                    "Independent source assets differ from static-model sidecars: " +
                    FirstAssetDifference(
                        JToken.Parse(actualModel != expectedModel ? expectedModel : expectedRender),
                        JToken.Parse(actualModel != expectedModel ? actualModel : actualRender),
                        actualModel != expectedModel ? "$model" : "$render"));
        }

        /// <summary>
        /// Walks into the first differing object property, or array element when lengths match, and
        /// reports the path plus up to 160 characters of each side. For example, expected
        /// {"a":[1,2]} against actual {"a":[1,3]} under $model gives "$model.a[1]: expected=2;
        /// actual=3".
        /// </summary>
        private static string FirstAssetDifference(
            JToken expected, JToken actual, string path)
        {
            // Deep-equal tokens whose texts still differed can only differ in how they were
            // serialized.
            if (JToken.DeepEquals(expected, actual)) return path + ": serialization differs";
            var expectedObject = expected as JObject;
            if (expectedObject != null)
            {
                var actualObject = actual as JObject;
                // Only properties of the expected object are walked. A property present only in
                // actual falls through to the whole-object text below.
                if (actualObject != null)
                    foreach (var property in expectedObject.Properties())
                        if (!JToken.DeepEquals(property.Value, actualObject[property.Name]))
                            return FirstAssetDifference(
                                property.Value, actualObject[property.Name],
                                path + "." + property.Name);
            }
            var expectedArray = expected as JArray;
            if (expectedArray != null)
            {
                var actualArray = actual as JArray;
                if (actualArray != null && expectedArray.Count == actualArray.Count)
                    for (int i = 0; i < expectedArray.Count; i++)
                        if (!JToken.DeepEquals(expectedArray[i], actualArray[i]))
                            return FirstAssetDifference(
                                expectedArray[i], actualArray[i],
                                path + "[" + i.ToString() + "]");
            }
            // A property missing from actual comes through as null and is shown as <missing>.
            string expectedText = expected == null ? "<missing>" : expected.ToString(Formatting.None);
            string actualText = actual == null ? "<missing>" : actual.ToString(Formatting.None);
            return path + ": expected=" +
                expectedText.Substring(0, Math.Min(160, expectedText.Length)) +
                "; actual=" + actualText.Substring(
                    0, Math.Min(160, actualText.Length));
        }

        // Re-read each already-verified stable payload and collect the same keys
        // later used as the explicit prepared/post-init/final allow-lists.
        private static string[] CaptureUsedContentKeys(IxdeZaFiniteLightingBundle.Bundle bundle)
        {
            // An ordinal sorted set merges the keys across all payloads, so the result is
            // deduplicated and ordered.
            var keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var payload in bundle.Payloads.Values)
            {
                var stable = VoxelPlay4ChunkCodec.DecodeStable(payload);
                // Reads the decoded payload's non-public ContentKeys field by reflection. If the
                // field is absent or not a sequence of ContentKey, the run fails rather than
                // returning an empty list.
                var inventory = stable.GetType().GetField("ContentKeys",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var values = inventory == null
                    ? null
                    : inventory.GetValue(stable) as IEnumerable<ContentKey>;
                if (values == null) throw new InvalidDataException(
                    "Stable payload key inventory is unavailable.");
                foreach (var key in values) keys.Add(key.Value);
            }
            // The same 1..4096 bound that request validation applies to usedModelKeys.
            if (keys.Count == 0 || keys.Count > 4096)
                throw new InvalidDataException("Used key inventory is outside the publication bound.");
            return keys.ToArray();
        }

        /// <summary>
        /// Checks the file length against the bound before reading, then checks the decoded text's
        /// UTF-8 size again. A missing or empty file fails.
        /// </summary>
        private static string ReadBoundedSidecar(string path, int maximumBytes)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < 1 || info.Length > maximumBytes)
                throw new InvalidDataException("Sidecar is missing or outside the size bound.");
            string text = File.ReadAllText(path);
            if (Encoding.UTF8.GetByteCount(text) > maximumBytes)
                throw new InvalidDataException("Sidecar exceeds byte bound.");
            return text;
        }

        /// <summary>
        /// Requires exactly five top-level keys even before effective inputs exist. The
        /// effectiveInputs section is compared only when an effective snapshot is passed.
        /// </summary>
        private void ValidateExpectedEmitterInputs(
            string json,
            IxdeZaFiniteEmitterInputs.PayloadInventory inventory,
            IxdeZaFiniteEmitterInputs.EffectiveSnapshot effective = null)
        {
            JObject root;
            try { root = JObject.Parse(json); }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "Expected emitter sidecar is not one JSON object.", exception);
            }
            RequireExactKeys(root, "schemaVersion", "profile",
                "authoredInputs", "payloadInputs", "effectiveInputs");
            // The sections are compared structurally with DeepEquals, so key order and whitespace
            // in the sidecar do not matter.
            if ((int?)root["schemaVersion"] != 1 ||
                (string)root["profile"] != "FiniteEmitterExpectedInputsV1" ||
                !JToken.DeepEquals(root["authoredInputs"],
                    JObject.Parse(inventory.AuthoredCanonicalJson)) ||
                !JToken.DeepEquals(root["payloadInputs"],
                    JObject.Parse(inventory.CanonicalJson)) ||
                (effective != null && !JToken.DeepEquals(root["effectiveInputs"],
                    JObject.Parse(effective.SemanticJson))))
                throw new InvalidDataException(
                    "Independent expected emitter sidecar does not match prepared authored values and exact stable payload emitter inventory.");
        }

        /// <summary>
        /// Returns null when emitter inputs, callbacks and item-light sources are unchanged,
        /// otherwise a failure message. It is passed to the emissive drain and reused after static
        /// publication.
        /// </summary>
        private string ValidateEmissiveInputsDuringDrain()
        {
            // Any missing piece of the captured state counts as failure rather than being skipped.
            if (_environment == null || _payloadEmitterInputs == null ||
                _effectiveEmitterInputs == null || _emissiveCallbacks == null)
                return "Emissive lighting input attestation is incomplete.";
            string failure;
            if (!IxdeZaFiniteEmitterInputs.ObserveEffective(
                    _environment, _effectiveEmitterInputs, out failure)) return failure;
            if (!IxdeZaEmissiveLightingCallbacks.IsSame(
                    _environment, _emissiveCallbacks, out failure)) return failure;
            // Fails when any resident chunk has a non-empty lightSources list, and also when the
            // resident list is null.
            var resident = _environment.GetChunks(ChunkModifiedFilter.Anyone);
            if (resident == null || resident.Any(chunk =>
                    chunk != null && chunk.lightSources != null &&
                    chunk.lightSources.Count != 0))
                return "Item-light source inventory changed during emissive lighting.";
            return null;
        }

        /// <summary>
        /// Writes the authored and payload inventories, plus the effective sections when given, as
        /// indented UTF-8 without a byte-order mark. It returns the SHA-256 of those same bytes.
        /// </summary>
        private string WriteEmitterInputsSnapshot(string fileName,
            IxdeZaFiniteEmitterInputs.EffectiveSnapshot effective = null)
        {
            var root = new JObject {
                ["schemaVersion"] = 1,
                ["profile"] = "FiniteEmitterObservationV1",
                ["authoredInputs"] = JObject.Parse(
                    _payloadEmitterInputs.AuthoredCanonicalJson),
                ["payloadInputs"] = JObject.Parse(
                    _payloadEmitterInputs.CanonicalJson)
            };
            if (effective != null)
            {
                root["effectiveInputs"] = JObject.Parse(effective.SemanticJson);
                root["effectiveDiagnostics"] = JObject.Parse(
                    effective.CanonicalJson);
            }
            string text = root.ToString(Formatting.Indented);
            File.WriteAllText(Path.Combine(_request.outputDirectory, fileName), text,
                new UTF8Encoding(false));
            // Encoding.UTF8.GetBytes emits no byte-order mark, so this hash matches the bytes
            // written to the file.
            return Sha256(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Equal counts plus every name being in the expected set means the names match exactly, in
        /// any order. A null object fails as well.
        /// </summary>
        private static void RequireExactKeys(JObject obj, params string[] keys)
        {
            var expected = new HashSet<string>(keys, StringComparer.Ordinal);
            if (obj == null || obj.Properties().Count() != expected.Count ||
                obj.Properties().Any(property => !expected.Contains(property.Name)))
                throw new InvalidDataException(
                    "Emitter sidecar contains missing or unknown fields.");
        }

        /// <summary>
        /// Writes used-models-&lt;phase&gt;.json and render-inputs-&lt;phase&gt;.json, checks each
        /// against its expected sidecar, and records names and hashes in that phase's report slot.
        /// postInit selects the sidecar's effective half, and false selects the prepared half. The
        /// catalog and both sidecars must already be loaded.
        /// </summary>
        private void CaptureFiniteRenderAttestation(
            FrozenContentRegistry content,
            IEnumerable<VoxelPlay4Binding> bindings,
            string[] keys, string pack, string preset, string phase,
            bool postInit)
        {
            string jsonText = IxdeZaGenerationUsedModels.CaptureJson(
                content, bindings, keys, _referenceCatalog.Resolve,
                pack, preset, postInit);
            string fileName = "used-models-" + phase + ".json";
            // The snapshot is written before it is validated, so a mismatching snapshot stays on
            // disk for inspection.
            File.WriteAllText(Path.Combine(_request.outputDirectory, fileName), jsonText);
            IxdeZaGenerationUsedModels.ValidateExpectedSnapshot(
                jsonText, _expectedUsedModels, fileName);
            string hash = Sha256(Encoding.UTF8.GetBytes(jsonText));
            string renderText = IxdeZaFiniteTerrainRenderInputs.CaptureJson(
                _environment, content, bindings, keys, _referenceCatalog,
                pack, preset, postInit);
            string renderFile = "render-inputs-" + phase + ".json";
            File.WriteAllText(Path.Combine(_request.outputDirectory, renderFile),
                renderText);
            // The expected render sidecar must have exactly two object members, prepared and
            // effective.
            var expectedRender = JObject.Parse(_expectedRenderInputs);
            if (expectedRender.Properties().Count() != 2 ||
                !(expectedRender["prepared"] is JObject) ||
                !(expectedRender["effective"] is JObject) ||
                !JToken.DeepEquals(expectedRender[postInit ? "effective" : "prepared"],
                    JObject.Parse(renderText)))
                throw new InvalidDataException(
                    "Render-input snapshot differs from expected sidecar at " + phase);
            string renderHash = Sha256(Encoding.UTF8.GetBytes(renderText));
            // An unknown phase throws only after both files were already written.
            switch (phase)
            {
                case "prepared":
                    _report.usedModelsPreparedFile = fileName;
                    _report.usedModelsPreparedSha256 = hash;
                    _report.renderInputsPreparedFile = renderFile;
                    _report.renderInputsPreparedSha256 = renderHash;
                    break;
                case "post-init":
                    _report.usedModelsPostInitFile = fileName;
                    _report.usedModelsPostInitSha256 = hash;
                    _report.renderInputsPostInitFile = renderFile;
                    _report.renderInputsPostInitSha256 = renderHash;
                    break;
                case "pre-publication":
                    _report.usedModelsPrePublicationFile = fileName;
                    _report.usedModelsPrePublicationSha256 = hash;
                    _report.renderInputsPrePublicationFile = renderFile;
                    _report.renderInputsPrePublicationSha256 = renderHash;
                    break;
                case "final":
                    _report.usedModelsFinalFile = fileName;
                    _report.usedModelsFinalSha256 = hash;
                    _report.renderInputsFinalFile = renderFile;
                    _report.renderInputsFinalSha256 = renderHash;
                    break;
                default: throw new InvalidOperationException("Unknown attestation phase.");
            }
        }

        private void WriteOutputChunks()
        {
            // Replaces the report's list with the chunks written under the output- prefix.
            _report.outputChunks = WriteOutputChunks("output-");
        }

        /// <summary>
        /// Encodes each resident chunk and writes &lt;prefix&gt;x-y-z.bin. The resident count must
        /// equal the import count, so a chunk added or lost since import fails the step.
        /// </summary>
        private List<OutputChunk> WriteOutputChunks(string prefix)
        {
            var resident = _environment.GetChunks(ChunkModifiedFilter.Anyone);
            if (resident == null || resident.Count != _report.import.allocatedChunkCount)
                throw new InvalidDataException("Final resident coordinates differ from the imported bundle inventory.");
            var chunks = new List<OutputChunk>(resident.Count);
            foreach (var chunk in resident)
            {
                // Each chunk must be non-null and hold a full array of 4096 voxels before it is
                // encoded.
                if (chunk == null || chunk.voxels == null || chunk.voxels.Length != 4096)
                    throw new InvalidDataException("Final resident chunk is null or has an incomplete voxel payload.");
                int x = CenterToChunk(chunk.position.x);
                int y = CenterToChunk(chunk.position.y);
                int z = CenterToChunk(chunk.position.z);
                byte[] payload = _codec.Encode(chunk);
                string fileName = prefix + x.ToString(CultureInfo.InvariantCulture) + "-" +
                    y.ToString(CultureInfo.InvariantCulture) + "-" +
                    z.ToString(CultureInfo.InvariantCulture) + ".bin";
                string path = Path.Combine(_request.outputDirectory, fileName);
                // Refuses to overwrite an existing file, so two chunks that map to one grid cell
                // also fail here.
                if (File.Exists(path)) throw new IOException("Output payload already exists: " + fileName);
                File.WriteAllBytes(path, payload);
                chunks.Add(new OutputChunk
                {
                    x = x, y = y, z = z, file = fileName,
                    size = payload.Length, sha256 = Sha256(payload)
                });
            }
            // Sorts by x, then y, then z, so the report order does not depend on how the resident
            // chunks were enumerated.
            chunks.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y != b.y
                ? a.y.CompareTo(b.y) : a.z.CompareTo(b.z));
            if (chunks.Select(c => c.x + "," + c.y + "," + c.z).Distinct(StringComparer.Ordinal).Count() != chunks.Count)
                throw new InvalidDataException("Final resident chunk coordinates are duplicated.");
            return chunks;
        }

        /// <summary>
        /// A drain counts as complete only with completed and topologyUnchanged set, the
        /// lighting-queues-drained outcome, the expected admission profile, and zero in each
        /// checked queue.
        /// </summary>
        private static bool IsCompletedDrain(DrainResult drain, string expectedAdmissionProfile)
        {
            if (drain == null || !drain.completed || !drain.topologyUnchanged ||
                drain.outcome != "lighting-queues-drained" ||
                drain.admissionProfile != expectedAdmissionProfile ||
                drain.after == null) return false;
            return drain.after.pendingLightmaps == 0 && drain.after.renderQueue == 0 &&
                drain.after.sunRemoval == 0 && drain.after.sunSpread == 0 &&
                drain.after.torchRemoval == 0 && drain.after.torchSpread == 0 &&
                drain.after.waterSources == 0;
        }

        /// <summary>
        /// Copies the import report into the serializable evidence type so JsonUtility includes it
        /// in report.json. A null report throws.
        /// </summary>
        private static ImportEvidence CopyImportEvidence(
            IxdeZaFiniteLightingBundle.ImportReport value)
        {
            if (value == null) throw new InvalidDataException("Bundle import returned no report.");
            return new ImportEvidence
            {
                complete = value.complete,
                bundleIdentity = value.bundleIdentity,
                allocatedChunkCount = value.allocatedChunkCount,
                payloadsVerified = value.payloadsVerified,
                flagsVerified = value.flagsVerified,
                globalsVerified = value.globalsVerified,
                topologyVerified = value.topologyVerified,
                queuesEmpty = value.queuesEmpty,
                failure = value.failure
            };
        }

        /// <summary>
        /// Compares each recorded provenance field with its runtime value by ordinal string
        /// equality and throws on the first mismatch. The native build identity is computed here
        /// rather than passed in.
        /// </summary>
        private static void AssertProvenance(
            IxdeZaFiniteLightingBundle.Provenance provenance,
            string pack, string preset,
            string seed, string worldId,
            string contentHash, string mappingHash,
            string configHash, string sourceHash,
            string unityVersion, string assemblyHash)
        {
            CheckProvenance("pack", provenance.pack, pack);
            CheckProvenance("presetKey", provenance.presetKey, preset);
            CheckProvenance("seed", provenance.seed, seed);
            CheckProvenance("worldId", provenance.worldId, worldId);
            CheckProvenance("contentHash", provenance.contentHash, contentHash);
            CheckProvenance("mappingHash", provenance.mappingHash, mappingHash);
            CheckProvenance("configHash", provenance.configHash, configHash);
            CheckProvenance("sourceHash", provenance.sourceHash, sourceHash);
            CheckProvenance("unityVersion", provenance.unityVersion, unityVersion);
            CheckProvenance("nativeBuildIdentity", provenance.nativeBuildIdentity,
                ComputeNativeBuildIdentity());
            CheckProvenance("bootstrapAssemblySha256",
                provenance.bootstrapAssemblySha256, assemblyHash);
        }

        private static void CheckProvenance(string member, string actual, string expected)
        {
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidDataException("Bundle provenance mismatch for " + member +
                    ": expected " + expected + ", found " + actual + ".");
        }

        /// <summary>
        /// Case-sensitive enum parse. Numeric text also parses, but the value must still be
        /// DefaultPack or ExtendedDefault.
        /// </summary>
        private static IxdeZaBuiltInPack ParsePack(string value)
        {
            IxdeZaBuiltInPack pack;
            if (!Enum.TryParse(value, false, out pack) ||
                (pack != IxdeZaBuiltInPack.DefaultPack &&
                 pack != IxdeZaBuiltInPack.ExtendedDefault))
                throw new InvalidDataException("Unsupported finite replay pack: " + value);
            return pack;
        }

        /// <summary>
        /// Hashes the bytes of the loaded bootstrap assembly file. The run fails when that file
        /// cannot be found.
        /// </summary>
        public static string ComputeBootstrapAssemblySha256()
        {
            string assemblyPath = typeof(IxdeZaFiniteLightingReplayProbe)
                .Assembly.GetLoadedAssemblyPath();
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
                throw new InvalidDataException(
                    "Bootstrap assembly bytes are unavailable for build identity.");
            return Sha256(File.ReadAllBytes(assemblyPath));
        }

        /// <summary>
        /// Joins the Voxel Play assembly's full name with the SHA-256 of its file, separated by
        /// |sha256=.
        /// </summary>
        public static string ComputeNativeBuildIdentity()
        {
            var assembly = typeof(VoxelPlayEnvironment).Assembly;
            string assemblyPath = assembly.GetLoadedAssemblyPath();
            if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
                throw new InvalidDataException(
                    "Voxel Play assembly bytes are unavailable for native build identity.");
            return assembly.FullName + "|sha256=" + Sha256(File.ReadAllBytes(assemblyPath));
        }

        /// <summary>
        /// Maps a chunk center coordinate to its index on a 16-unit grid where centers sit at
        /// 16*i+8. For example, center 24 gives 1 and center -8 gives -1, while center 20 gives
        /// 0.75, which is 0.25 off the grid and throws.
        /// </summary>
        private static int CenterToChunk(double center)
        {
            if (double.IsNaN(center) || double.IsInfinity(center))
                throw new InvalidDataException("Chunk coordinate is non-finite.");
            double raw = center / 16d - 0.5;
            // The checked conversion throws on values too large for int instead of wrapping
            // around.
            int rounded = checked((int)Math.Round(raw, MidpointRounding.AwayFromZero));
            if (Math.Abs(raw - rounded) > 0.0001)
                throw new InvalidDataException("Chunk position is not center-aligned.");
            return rounded;
        }

        /// <summary>
        /// Returns lowercase hex, the same form that IsSha256 accepts.
        /// </summary>
        private static string Sha256(byte[] bytes)
        {
            using (var digest = SHA256.Create())
                return string.Concat(digest.ComputeHash(bytes)
                    .Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters. Null counts as empty and fails.
        /// </summary>
        private static bool IsSha256(string value)
        {
            return Regex.IsMatch(value ?? string.Empty, "^[0-9a-f]{64}$",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Compares the normalized path with its root, ignoring trailing separators and letter
        /// case. For example, C:\ and / are refused, while C:\out passes.
        /// </summary>
        private static bool IsAbsoluteNonRootDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetPathRoot(fullPath);
            return !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                (root ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A trailing separator is added before the prefix test so sibling names do not match.
        /// /data/out and /data/output do not overlap, while /data/out/sub overlaps /data/out.
        /// Comparison ignores case.
        /// </summary>
        private static bool PathsOverlap(string first, string second)
        {
            string a = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string b = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string aExact = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string bExact = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(aExact, bExact, StringComparison.OrdinalIgnoreCase) ||
                a.StartsWith(b, StringComparison.OrdinalIgnoreCase) ||
                b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
        }
    }
}
