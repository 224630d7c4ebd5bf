/*
 * Captures, relights and checks resident voxel chunks for a restart probe, and records the results
 * on a shared Report. RunControlledRelightDiagnostic pauses the environment and snapshots the
 * resident chunk scope. It can also write a finite lighting bundle with generation provenance,
 * then runs the native lighting drain and compares the chunk payloads after relighting with the
 * original and prior manifests. Other helpers check that an authority break left the edited cell
 * empty or filled with an active fluid, and that a cold restore kept the same state. The
 * resident-spawn helpers record one-time stage observations only when the relight profile is
 * CapturedTerrainPairV1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap {
    public sealed partial class IxdeZaAuthoredDesignRestartProbe : MonoBehaviour {
        /// <summary>
        /// The steps run in a fixed order: pause the environment, check the configuration, capture
        /// input, optionally write the bundle, drain, save the drain JSON, validate the prior
        /// manifest, capture after the drain, compare, then capture output on success. Any
        /// exception, including a failed guard, is caught and appended to
        /// report.relightDiagnosticFailure rather than propagated. The environment's enabled flag
        /// is restored in the finally block, even on failure.
        /// </summary>
        private static void RunControlledRelightDiagnostic(IxdeZaOfflineCompositionRoot root, IReadOnlyList<ChunkCoord> expectedChunks, ChunkPayload[] priorChunks, ChunkPayload[] originalChunks, string reportPath, Report report) {
            VoxelPlayEnvironment env = root != null ? root.Environment : null;
            // The drain JSON path is recorded before the try block, so the report names it even
            // when the diagnostic fails before the file is written.
            report.relightDrainJsonPath = Path.ChangeExtension(reportPath, ".relight-drain.json");
            string afterPath = Path.ChangeExtension(reportPath, ".after-relight.json");
            // The original enabled state is kept so the finally block can restore it, whether or
            // not it was already off.
            bool wasEnabled = env != null && env.enabled;
            // Only the literal phase "prepare" maps to "prepare-before-save"; any other phase
            // value, including null, yields "prior-prepare".
            report.relightReferencePhase = report.phase == "prepare"
                ? "prepare-before-save" : "prior-prepare";
            try {
                Require(env != null, "Relight diagnostic requires an initialized environment.");
                // Setting the Unity component's enabled flag to false stops its per-frame updates,
                // so the resident chunk set and lighting stay put during capture and drain.
                env.enabled = false;
                report.relightRuntimeEnableClouds = env.enableClouds;
                // The runtime cloud flag must still match the value chosen when the relight
                // profile was selected; a mismatch means the profile no longer describes what is
                // resident.
                Require(env.enableClouds == report.relightEnableClouds,
                    "Cloud configuration changed after relight profile selection.");
                // Cloud chunks are counted across every resident chunk regardless of modification
                // state. The count is kept on the report even when the profile allows it to be
                // nonzero.
                report.relightResidentCloudChunks = env.GetChunks(ChunkModifiedFilter.Anyone)
                    .Count(chunk => chunk != null && chunk.isCloud);
                // Only the CapturedScopeRedrawV1 profile may include resident cloud chunks; every
                // other profile requires zero.
                Require(report.relightProfile == "CapturedScopeRedrawV1"
                    || report.relightResidentCloudChunks == 0,
                    "Terrain-only relight scope unexpectedly contains cloud chunks.");
                // Both the public multithread setting and the effective value read through the
                // private field must be false, so capture and drain see one consistent,
                // single-threaded generation state.
                Require(!env.multiThreadGeneration &&
                    !Field<bool>(env, "effectiveMultithreadGeneration"),
                    "Relight input capture requires effective native multithread generation disabled.");
                // The capture scope is every resident chunk, sorted by coordinate. It is reused
                // below for the output capture, so input and output manifests cover the same set.
                IReadOnlyList<ChunkCoord> captureChunks = CaptureResidentChunkScope(env);
                string inputPath = Path.ChangeExtension(
                    reportPath, ".relight-input.json");
                report.relightInputChunkPayloads = CaptureAllChunkPayloads(
                    root, captureChunks, inputPath);
                // The finite lighting bundle is written only when the report names a bundle
                // directory; otherwise this whole block is skipped.
                if (report.finiteLightingBundleDirectory != null) {
                    ActiveWorldPackSet activeContent = root.ActiveContentForProbes;
                    IxdeZaPackRuntimeBindings bindings =
                        IxdeZaWorldSelection.PackBindingRegistry.Build(activeContent);
                    var replayCodec = new VoxelPlay4ChunkCodec(
                        activeContent.Content,
                        bindings.VoxelBindings,
                        bindings.PropertyBindings);
                    // A null stored preset key falls back to the built-in basic world generation
                    // key, so replay provenance always has a preset.
                    ContentKey? replayPreset = Field<ContentKey?>(
                        root, "_selectedGenerationPresetKey");
                    ContentKey replayKey = replayPreset.HasValue
                        ? replayPreset.GetValueOrDefault()
                        : BuiltInWorldPackIds.BasicWorldGeneration;
                    WorldId replayWorldId = Field<WorldId>(root, "_identityWorldId");
                    uint replaySeed = Field<uint>(root, "_identityGenerationSeed");
                    // Provenance needs the preset key, world id, content and seed to resolve;
                    // without it the bundle cannot record its config and template source hashes.
                    Require(IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(
                        replayKey, replayWorldId, activeContent.Content,
                        replaySeed, out WorldGenerationProvenance replayProvenance),
                        "Finite capture requires generation provenance.");
                    // The bootstrap assembly file is hashed so a bundle can be tied to the exact
                    // probe binary that produced it.
                    string bootstrapAssemblyPath = AssemblyExtension.GetLoadedAssemblyPath(
                        typeof(IxdeZaAuthoredDesignRestartProbe).Assembly);
                    string bootstrapAssemblySha256;
                    using (var sha = SHA256.Create()) {
                        // BitConverter gives dash-separated uppercase hex; removing the dashes and
                        // lowercasing gives a 64-character lowercase SHA-256 string, the same form
                        // as PayloadHash.
                        bootstrapAssemblySha256 = BitConverter.ToString(
                            sha.ComputeHash(File.ReadAllBytes(bootstrapAssemblyPath)))
                            .Replace("-", "").ToLowerInvariant();
                    }
                    // The seed is formatted with the invariant culture so the provenance text does
                    // not change with the machine's locale.
                    var bundle = IxdeZaFiniteLightingBundle.Capture(env, replayCodec,
                        new IxdeZaFiniteLightingBundle.Provenance {
                            pack = Field<IxdeZaBuiltInPack>(root, "_selectedPack")
                                .ToString(),
                            presetKey = replayKey.Value,
                            seed = replaySeed.ToString(CultureInfo.InvariantCulture),
                            worldId = replayWorldId.ToString(),
                            contentHash = activeContent.Content.ContentHash.ToString(),
                            mappingHash = activeContent.Content.MappingHash.ToString(),
                            configHash = replayProvenance.ConfigHash.ToString(),
                            sourceHash = replayProvenance.TemplateSourceHash.ToString(),
                            unityVersion = UnityEngine.Application.unityVersion,
                            bootstrapAssemblySha256 = bootstrapAssemblySha256,
                            nativeBuildIdentity = IxdeZaFiniteLightingReplayProbe
                                .ComputeNativeBuildIdentity()
                        }, report.finiteLightingBundleDirectory);
                    report.finiteLightingBundleIdentity = bundle.Identity;
                }
                // The water seam policy check is valid only on the authored Survival pack, so
                // other packs fail here before the drain runs.
                Require(Field<IxdeZaBuiltInPack>(root, "_selectedPack") ==
                        IxdeZaBuiltInPack.Survival,
                    "Absent water seam policy diagnostic requires the authored Survival world.");
                // The numeric arguments, the admission profile and the neighborhood target are
                // passed to the native drain as given; the drain returns its result as raw JSON
                // text.
                string rawJson = IxdeZaNativeLightingDrain.RunWithExpectedWaterSeamPolicy(
                    env, 4096, 30000,
                    report.relightAdmissionProfile, true,
                    false, report.relightNeighborhoodTarget);
                Require(!string.IsNullOrEmpty(rawJson), "Native lighting drain returned no JSON result.");
                // The raw JSON is kept as an artifact before decoding, so a decoding failure still
                // leaves the drain output on disk. WriteFreshTextFile refuses to replace an
                // existing file.
                WriteFreshTextFile(report.relightDrainJsonPath, rawJson);
                var parsed = JsonUtility.FromJson<IxdeZaNativeLightingDrain.Report>(rawJson);
                Require(parsed != null, "Native lighting drain JSON could not be decoded.");
                report.relightDrainOutcome = parsed.outcome;
                report.relightDrainFailure = parsed.failure;
                report.relightDrainTopologyUnchanged = parsed.topologyUnchanged;
                // afterPath is passed as the report path so the per-chunk output names it derives
                // are checked for clashes with prior artifacts and with existing files before the
                // capture below writes anything.
                ValidatePriorChunkPayloadManifest(priorChunks, expectedChunks, afterPath);
                report.afterRelightChunkPayloads = CaptureAllChunkPayloads(
                    root, expectedChunks, afterPath);
                // Both comparisons use the expected placement chunks, not the wider capture scope;
                // each one returns false rather than failing when the manifests differ.
                report.afterRelightMatchesOriginal = CompareChunkPayloadManifests(
                    originalChunks, report.afterRelightChunkPayloads, expectedChunks);
                report.afterRelightMatchesPrior = CompareChunkPayloadManifests(
                    priorChunks, report.afterRelightChunkPayloads, expectedChunks);
                // The output payloads are captured only when the drain reports drained queues and
                // unchanged topology; otherwise relightOutputChunkPayloads keeps its earlier
                // value.
                if (report.relightDrainOutcome == "lighting-queues-drained" &&
                    report.relightDrainTopologyUnchanged) {
                    string path = Path.ChangeExtension(reportPath, ".relight-output.json");
                    report.relightOutputChunkPayloads = CaptureAllChunkPayloads(
                        root, captureChunks, path);
                }
                // A drain that ran but reported another outcome, or a topology change, marks the
                // diagnostic failed without an exception; a null outcome is shown as "<missing>".
                if (report.relightDrainOutcome != "lighting-queues-drained" ||
                    !report.relightDrainTopologyUnchanged) {
                    report.relightDiagnosticFailed = true;
                    report.relightDiagnosticFailure = "Relight diagnostic failed: outcome=" +
                        (report.relightDrainOutcome ?? "<missing>") + ", topologyUnchanged=" +
                        report.relightDrainTopologyUnchanged + ".";
                }
            } catch (Exception ex) {
                report.relightDiagnosticFailed = true;
                // AppendFailure receives any failure text already set, together with the exception
                // text, so earlier failure detail is combined rather than simply overwritten.
                report.relightDiagnosticFailure = AppendFailure(
                    report.relightDiagnosticFailure, ex.ToString());
            } finally { if (env != null) env.enabled = wasEnabled; }
        }

        /// <summary>
        /// Maps every resident environment chunk to an integer chunk coordinate and returns the
        /// coordinates ordered by X, then Y, then Z. The order is deterministic, so manifests built
        /// from it are stable between runs.
        /// </summary>
        private static IReadOnlyList<ChunkCoord> CaptureResidentChunkScope(VoxelPlayEnvironment env) {
            List<VoxelChunk> chunks = env != null
                ? env.GetChunks(ChunkModifiedFilter.Anyone) : null;
            // The scope must hold between 1 and 3000 chunks; an empty or missing environment fails
            // here.
            Require(chunks != null && chunks.Count >= 1 &&
                    chunks.Count <= 3000,
                "Relight input scope must contain between 1 and 3000 environment chunks.");
            var byKey = new Dictionary<string, ChunkCoord>(StringComparer.Ordinal);
            foreach (VoxelChunk raw in chunks) {
                // Each chunk must be populated and hold exactly 4096 voxels, which is 16 × 16 × 16
                // for the chunk size used below.
                Require(raw != null && raw != null && raw.isPopulated &&
                        raw.voxels != null && raw.voxels.Length == 4096,
                    "Every relight input scope chunk must be populated and contain exactly 4096 voxels.");
                Vector3d position = raw.position;
                Require(!double.IsNaN(position.x) && !double.IsInfinity(position.x) &&
                        !double.IsNaN(position.y) && !double.IsInfinity(position.y) &&
                        !double.IsNaN(position.z) && !double.IsInfinity(position.z),
                    "Relight input scope contains a non-finite chunk position.");
                // Positions are chunk centers, so dividing by 16 and flooring gives the chunk
                // index. For example, x = 40 gives floor(2.5) = 2, and x = -8 gives floor(-0.5) =
                // -1.
                int size = 16;
                double chunkX = Math.Floor(position.x / size);
                double chunkY = Math.Floor(position.y / size);
                double chunkZ = Math.Floor(position.z / size);
                // The bounds are checked on the doubles before the int casts, so the casts below
                // cannot overflow or truncate an out-of-range value.
                Require(chunkX >= -8388608d && chunkX <= 8388607d &&
                        chunkY >= -32768d && chunkY <= 32767d &&
                        chunkZ >= -8388608d && chunkZ <= 8388607d,
                    "Relight input scope contains an out-of-range chunk coordinate.");
                int x = (int)chunkX;
                int y = (int)chunkY;
                int z = (int)chunkZ;
                // The position must sit exactly on a center: index × 16 + 8. For index 2 that is
                // 40 and for index -1 it is -8, so a corner-aligned position such as 32 fails.
                Require(Math.Abs(position.x - ((double)x * size + 8d)) <= 1e-06 &&
                        Math.Abs(position.y - ((double)y * size + 8d)) <= 1e-06 &&
                        Math.Abs(position.z - ((double)z * size + 8d)) <= 1e-06,
                    "Relight input scope contains a non-center-aligned chunk position.");
                var coord = new ChunkCoord(x, y, z);
                string key = ChunkKey(x, y, z);
                // Two resident chunks that map to the same coordinate fail the scope instead of
                // being merged.
                Require(!byKey.ContainsKey(key), "Relight input scope contains a duplicate chunk coordinate: " + key);
                byKey.Add(key, coord);
            }
            return byKey.Values.OrderBy(coord => coord.X).ThenBy(coord => coord.Y)
                .ThenBy(coord => coord.Z).ToArray();
        }

        /// <summary>
        /// Writes a new text file at an absolute path, creating missing directories.
        /// FileMode.CreateNew makes the write fail if the file already exists, so an earlier
        /// artifact is never replaced. StreamWriter encodes as UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteFreshTextFile(string path, string contents) {
            Require(Path.IsPathRooted(path), "Absolute diagnostic output path required.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None))
            using (var writer = new StreamWriter(stream)) writer.Write(contents);
        }

        /// <summary>
        /// ChangeExtension replaces the report's extension, so report path /out/r.json with
        /// coordinate (1, -2, 3) gives /out/r.chunk.1_-2_3.bin.
        /// </summary>
        static string ChunkPayloadPath(string reportPath, ChunkCoord coord) {
            return Path.ChangeExtension(reportPath, ".chunk." +
                coord.X + "_" + coord.Y + "_" + coord.Z + ".bin");
        }

        /// <summary>
        /// Checks that the prior manifest covers exactly the expected coordinates, and that each
        /// entry names a distinct absolute file whose length and SHA-256 still match. It also
        /// checks that each output path derived from reportPath is unused: distinct, not a prior
        /// payload and not already on disk. It fails through Require and returns nothing.
        /// </summary>
        static void ValidatePriorChunkPayloadManifest(ChunkPayload[] prior,
            IReadOnlyList<ChunkCoord> expectedCoordinates, string reportPath) {
            Require(prior != null && prior.Length == expectedCoordinates.Count,
                "Prepare manifest does not contain exactly the active placement chunk set.");
            var expectedKeys = new HashSet<string>(expectedCoordinates.Select(
                coord => ChunkKey(coord.X, coord.Y, coord.Z)), StringComparer.Ordinal);
            // Path sets ignore case, so two paths differing only in letter case count as the same
            // file; coordinate keys are compared exactly.
            var priorPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var priorKeys = new HashSet<string>(StringComparer.Ordinal);
            // A null entry or a repeated coordinate fails the same check, because the key is added
            // only after the null test passes.
            foreach (ChunkPayload entry in prior) {
                Require(entry != null && priorKeys.Add(ChunkKey(
                    entry.x, entry.y, entry.z)),
                    "Prepare chunk manifest contains a duplicate or null coordinate.");
                Require(Path.IsPathRooted(entry.path),
                    "Prepare chunk manifest requires absolute payload paths.");
                string priorPath = Path.GetFullPath(entry.path);
                Require(priorPaths.Add(priorPath),
                    "Prepare chunk manifest contains duplicate payload paths.");
                // The size limit is checked before the file is read, so a file over 64 MiB
                // (67108864 bytes) is never loaded into memory.
                Require(File.Exists(priorPath) && new FileInfo(priorPath).Length <= 67108864L,
                    "Prepare chunk payload is missing or exceeds the stable payload limit: " + priorPath);
                byte[] persistedPayload = File.ReadAllBytes(priorPath);
                Require(persistedPayload.Length == entry.bytes &&
                        PayloadHash(persistedPayload) == entry.sha256,
                    "Prepare chunk payload does not match its manifest: " + priorPath);
            }
            // The count was checked above and duplicates are rejected in the loop, so set equality
            // here means the manifest holds exactly the expected coordinates.
            Require(priorKeys.SetEquals(expectedKeys),
                "Prepare chunk manifest coordinate set differs from the active placement.");
            // Output paths are derived from reportPath for every expected coordinate, so a
            // collision between two derived paths is caught here too.
            foreach (ChunkCoord coord in expectedCoordinates) {
                string output = Path.GetFullPath(ChunkPayloadPath(reportPath, coord));
                Require(outputPaths.Add(output), "Restore chunk manifest output paths collide.");
                Require(!priorPaths.Contains(output),
                    "Restore chunk output would overwrite a prepare payload artifact.");
                Require(!File.Exists(output), "Refusing to overwrite an existing restore payload artifact: " + output);
            }
        }

        /// <summary>
        /// Reads the voxel at the chunk's center to obtain a backend address, requires that address
        /// to lie in the same chunk, then asks the production backend to capture that chunk as
        /// bytes.
        /// </summary>
        static byte[] CaptureChunkPayload(IxdeZaOfflineCompositionRoot root, ChunkCoord coord) {
            Vector3Int center = ChunkCenter(coord);
            // The address check guards against the center position resolving to a neighboring
            // chunk, which would capture the wrong payload.
            if (!TryRead(root, center, out VoxelChunk chunk, out int index) ||
                !root.TryGetAddress(chunk, index, out VoxelAddress address) ||
                !address.Chunk.Equals(coord))
                throw new InvalidOperationException("Expected production chunk is unavailable: " + coord);
            var backend = Field<VoxelPlay4Backend>(root, "_backend");
            VoxelBackendResult result = backend.CaptureChunk(address.Chunk, out byte[] payload);
            Require(result.IsSuccess && payload != null,
                "Production backend could not capture placement chunk " + coord + ": " + result);
            return payload;
        }

        /// <summary>
        /// Returns true only when both manifests hold exactly the given coordinates once each,
        /// every entry points to a different existing file of at most 64 MiB, each file still
        /// matches its recorded length and hash, and the two payloads are byte-for-byte equal.
        /// Every other case returns false rather than failing.
        /// </summary>
        static bool CompareChunkPayloadManifests(ChunkPayload[] expected,
            ChunkPayload[] actual, IReadOnlyList<ChunkCoord> coordinates) {
            // A null manifest or a count that differs from the coordinate list returns false
            // straight away.
            if (expected == null || actual == null ||
                expected.Length != coordinates.Count || actual.Length != coordinates.Count)
                return false;
            var expectedByKey = new Dictionary<string, ChunkPayload>(StringComparer.Ordinal);
            var actualByKey = new Dictionary<string, ChunkPayload>(StringComparer.Ordinal);
            // TryAdd returns false on a repeated coordinate, so duplicates in either manifest make
            // the comparison fail.
            foreach (ChunkPayload entry in expected) {
                if (entry == null ||
                    !expectedByKey.TryAdd(ChunkKey(entry.x, entry.y, entry.z), entry)) return false;
            }
            foreach (ChunkPayload entry in actual) {
                if (entry == null ||
                    !actualByKey.TryAdd(ChunkKey(entry.x, entry.y, entry.z), entry)) return false;
            }
            var expectedKeys = new HashSet<string>(coordinates.Select(
                coord => ChunkKey(coord.X, coord.Y, coord.Z)), StringComparer.Ordinal);
            // Given matching counts, this proves both manifests are keyed by exactly the expected
            // coordinate set.
            if (expectedByKey.Count != expectedKeys.Count ||
                actualByKey.Count != expectedKeys.Count ||
                expectedKeys.Any(key => !expectedByKey.ContainsKey(key) ||
                    !actualByKey.ContainsKey(key))) return false;
            foreach (string key in expectedKeys) {
                ChunkPayload before = expectedByKey[key];
                ChunkPayload after = actualByKey[key];
                // Two entries that resolve to the same file, ignoring case, return false, so a
                // manifest compared with itself never counts as a match.
                if (!Path.IsPathRooted(before.path) ||
                    !Path.IsPathRooted(after.path) ||
                    string.Equals(Path.GetFullPath(before.path), Path.GetFullPath(after.path),
                        StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(before.path) || !File.Exists(after.path) ||
                    new FileInfo(before.path).Length > 67108864L ||
                    new FileInfo(after.path).Length > 67108864L)
                    return false;
                // Each file is checked against its own manifest entry before the byte comparison,
                // so a file edited after capture fails even if both sides changed the same way.
                byte[] priorPayload = File.ReadAllBytes(before.path);
                byte[] afterPayload = File.ReadAllBytes(after.path);
                if (priorPayload.Length != before.bytes ||
                    afterPayload.Length != after.bytes ||
                    PayloadHash(priorPayload) != before.sha256 ||
                    PayloadHash(afterPayload) != after.sha256 ||
                    !priorPayload.SequenceEqual(afterPayload)) return false;
            }
            return true;
        }

        /// <summary>
        /// Coordinate key such as "1,-2,3", used for the dictionaries and sets above and in the
        /// failure messages.
        /// </summary>
        static string ChunkKey(int x, int y, int z) {
            return x + "," + y + "," + z;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the bytes, 64 characters, in the same form as the sha256 values
        /// these checks compare against.
        /// </summary>
        static string PayloadHash(byte[] payload) {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Records what the edited cell holds after an authority break. It is either verified empty
        /// in both the VoxelPlay voxel and the backend, or a readable voxel that differs from the
        /// original and that the active dynamic simulation treats as a fluid. The recorded fields
        /// are what VerifyPersistedBreakResult checks after a restore.
        /// </summary>
        static void RecordAuthorityBreakResult(IxdeZaOfflineCompositionRoot root,
            Target source, Report report) {
            // The empty result is stored with an empty key, zero color and zero yaw, which
            // VerifyPersistedBreakResult requires exactly.
            if (IsVerifiedEmpty(root, source.position)) {
                report.editedCellResultKind = "empty";
                report.editedCellVoxelKey = string.Empty;
                report.editedCellRgba = 0;
                report.editedCellYaw = 0;
                report.editedCellVerified = true;
                return;
            }
            Require(TryReadCurrentVoxel(root, source.position,
                out ContentHandle fluidHandle, out string fluidKey,
                out Color32 color, out byte yaw),
                "Authority break left an unreadable non-empty target state.");
            // A non-empty cell that still holds the original authored voxel means the break did
            // not take effect.
            Require(!string.Equals(fluidKey, source.voxel, StringComparison.Ordinal),
                "Authority break target retained its original authored voxel.");
            // Any non-empty result other than a fluid registered with the active simulation is
            // rejected.
            Require(root.EnvironmentCoordinator != null &&
                    root.EnvironmentCoordinator.DynamicSimulation != null &&
                    root.EnvironmentCoordinator.DynamicSimulation.IsFluid(fluidHandle),
                "Authority break target changed to a non-empty voxel outside the active generic fluid contract.");
            report.editedCellResultKind = "fluid-inflow";
            report.editedCellVoxelKey = fluidKey;
            // The color is stored packed into one value, and the restore check compares it in the
            // same packed form.
            report.editedCellRgba = Pack(color);
            report.editedCellYaw = yaw;
            report.editedCellVerified = true;
        }

        /// <summary>
        /// After a cold restore, checks that the edited cell matches the result the prior run
        /// recorded. For an empty result, both layers must still be empty. For a fluid inflow, the
        /// stored key must resolve to an active fluid voxel definition, and the cell must hold that
        /// key with the same packed color and yaw.
        /// </summary>
        static void VerifyPersistedBreakResult(IxdeZaOfflineCompositionRoot root,
            Report prior, Target source) {
            ContentKey fluidKey = default;
            // The key is parsed before the prior report is validated; hasFluidKey stays false for
            // a null report or an unparsable key.
            bool hasFluidKey = prior != null &&
                ContentKey.TryParse(prior.editedCellVoxelKey, out fluidKey);
            Require(prior != null && prior.editedCellVerified &&
                    !string.IsNullOrEmpty(prior.editedCellResultKind),
                "Prior report lacks an explicitly verified authority edit result.");
            // An empty result must carry exactly the empty-state values written by
            // RecordAuthorityBreakResult.
            if (prior.editedCellResultKind == "empty") {
                Require(string.IsNullOrEmpty(prior.editedCellVoxelKey) &&
                        prior.editedCellRgba == 0 && prior.editedCellYaw == 0 &&
                        IsVerifiedEmpty(root, source.position),
                    "Cold restore did not preserve the verified empty edit result.");
                return;
            }
            ContentHandle priorHandle = default;
            // Any result kind other than "empty" or "fluid-inflow" fails here, as does a fluid key
            // that equals the original voxel or is not a fluid in the current content.
            Require(prior.editedCellResultKind == "fluid-inflow" &&
                    hasFluidKey &&
                    !string.Equals(fluidKey.Value, source.voxel, StringComparison.Ordinal) &&
                    root.Content.TryResolve(fluidKey, out priorHandle) &&
                    root.Content.GetDeclaration(priorHandle).Kind ==
                        ContentKind.VoxelDefinition &&
                    root.EnvironmentCoordinator != null &&
                    root.EnvironmentCoordinator.DynamicSimulation != null &&
                    root.EnvironmentCoordinator.DynamicSimulation.IsFluid(priorHandle),
                "Prior inflow result does not resolve to an active voxel registered by the generic fluid contract.");
            Require(TryReadCurrentVoxel(root, source.position,
                out ContentHandle handle, out string key, out Color32 color,
                out byte yaw) &&
                string.Equals(key, fluidKey.Value, StringComparison.Ordinal) &&
                Pack(color) == prior.editedCellRgba && yaw == prior.editedCellYaw,
                "Cold restore changed the authority-approved fluid inflow state at the edited cell.");
        }

        /// <summary>
        /// Reads the cell through both the VoxelPlay chunk and the production backend, and succeeds
        /// only when both report content and the content is a voxel definition. Outputs are reset
        /// first, so a false return leaves them at their defaults.
        /// </summary>
        static bool TryReadCurrentVoxel(IxdeZaOfflineCompositionRoot root,
            Vector3Int position, out ContentHandle handle, out string key,
            out Color32 color, out byte yaw) {
            handle = default;
            key = string.Empty;
            color = default;
            yaw = 0;
            // The checks run in order: VoxelPlay position lookup, VoxelPlay content flag, address
            // mapping, backend read, backend emptiness. The first failure ends the read.
            if (!TryRead(root, position, out VoxelChunk chunk, out int index) ||
                !chunk.voxels[index].hasContent ||
                !root.TryGetAddress(chunk, index, out VoxelAddress address) ||
                !Field<VoxelPlay4Backend>(root, "_backend").TryRead(address,
                    out VoxelValue value) || value.IsEmpty)
                return false;
            handle = value.Content;
            ContentDeclaration declaration = root.Content.GetDeclaration(handle);
            if (declaration.Kind != ContentKind.VoxelDefinition) return false;
            key = declaration.Key.Value;
            // Color and rotation come from the VoxelPlay voxel, while the key comes from the
            // backend content declaration.
            color = chunk.voxels[index].color;
            // The checked cast throws an OverflowException for a rotation outside 0 to 255 instead
            // of silently wrapping it.
            yaw = checked((byte)chunk.voxels[index].GetTextureRotation());
            return true;
        }

        /// <summary>
        /// True only when both the VoxelPlay voxel and the backend value at the position are empty;
        /// an unreadable position counts as not verified empty.
        /// </summary>
        static bool IsVerifiedEmpty(IxdeZaOfflineCompositionRoot root, Vector3Int position) {
            return TryRead(root, position, out VoxelChunk chunk, out int index) &&
                   chunk.voxels[index].isEmpty &&
                   root.TryGetAddress(chunk, index, out VoxelAddress address) &&
                   Field<VoxelPlay4Backend>(root, "_backend").TryRead(address,
                       out VoxelValue value) && value.IsEmpty;
        }

        /// <summary>
        /// Records whether a controller exists, and if so its type and flat-start settings,
        /// together with Unity's global random state serialized as JSON. Reading Random.state does
        /// not advance the generator.
        /// </summary>
        static ResidentSpawnPolicy CaptureResidentSpawnPolicy(VoxelPlayFirstPersonController controller) {
            var policy = new ResidentSpawnPolicy {
                controllerAvailable = controller != null,
                unityRandomStateJson = JsonUtility.ToJson(UnityEngine.Random.state)
            };
            if (controller != null) {
                policy.controllerType = controller.GetType().FullName;
                policy.startOnFlat = controller.startOnFlat;
                policy.startOnFlatIterations = controller.startOnFlatIterations;
            }
            return policy;
        }

        /// <summary>
        /// Adds a relocation sample only for the CapturedTerrainPairV1 profile; every other profile
        /// records nothing.
        /// </summary>
        static void CaptureResidentRelocation(IxdeZaOfflineCompositionRoot root,
            Report report, string stage, Vector3Int? focus) {
            if (report.relightProfile != "CapturedTerrainPairV1") return;
            report.residentRelocationObservations.Add(
                CaptureResidentSample(root, stage, focus));
        }

        /// <summary>
        /// Works out which one-time spawn stages occur on this observation and latches each in the
        /// shared state, so every stage is reported at most once across calls. It returns nothing
        /// until the environment is initialized. One call can yield up to four stages, always in
        /// the same order.
        /// </summary>
        static string[] SelectResidentSpawnStages(
            ResidentSpawnState state, bool initialized, Vector3 controllerPosition,
            Vector3d anchorPosition, bool completed) {
            if (!initialized) return Array.Empty<string>();
            var stages = new List<string>(4);
            // The first initialized call sets the baselines, so the movement checks below cannot
            // fire on that same call.
            if (!state.initialized) {
                state.initialized = true; state.controllerBaseline = controllerPosition;
                state.anchorBaseline = anchorPosition;
                stages.Add("first-initialized-observed");
            }
            // Movement means a change of 16-unit chunk relative to the baseline, not any change of
            // position. For example, from x = 15 to x = 16 is a move, but from x = 0 to x = 15 is
            // not.
            if (!state.controllerMoved &&
                !SameNativeChunk(state.controllerBaseline, controllerPosition)) {
                state.controllerMoved = true;
                stages.Add("first-controller-chunk-change-observed");
            }
            if (!state.anchorMoved &&
                !SameNativeChunk(state.anchorBaseline, anchorPosition)) {
                state.anchorMoved = true;
                stages.Add("first-anchor-chunk-change-observed");
            }
            // The spawn receipt can be reported in the same call as the first initialized stage if
            // completion is already true.
            if (!state.completed && completed) {
                state.completed = true;
                stages.Add("first-spawn-receipt-observed");
            }
            return stages.ToArray();
        }

        /// <summary>
        /// Floors each axis divided by 16 separately, so negative positions map correctly: -0.5 and
        /// 0.5 fall in chunks -1 and 0.
        /// </summary>
        static bool SameNativeChunk(Vector3d a, Vector3d b) {
            return Math.Floor(a.x / 16d) ==
                Math.Floor(b.x / 16d) &&
                Math.Floor(a.y / 16d) ==
                Math.Floor(b.y / 16d) &&
                Math.Floor(a.z / 16d) ==
                Math.Floor(b.z / 16d);
        }

        /// <summary>
        /// Records one sample for each newly reached spawn stage, only for the
        /// CapturedTerrainPairV1 profile and only when both an environment and a controller exist.
        /// </summary>
        static void CaptureResidentSpawn(IxdeZaOfflineCompositionRoot root,
            Report report, ResidentSpawnState state) {
            if (report.relightProfile != "CapturedTerrainPairV1" || root.Environment == null ||
                root.Controller == null) return;
            VoxelPlayEnvironment env = root.Environment;
            // Only the spawn-aware controller can report completion; with any other controller
            // type completed stays false, so the spawn receipt stage is never recorded.
            bool completed = root.Controller is VoxelPlay4SpawnAwareFirstPersonController spawnController &&
                             spawnController.HasCompletedInitialSpawn(env, env.world);
            foreach (string stage in SelectResidentSpawnStages(
                state, env.initialized, root.Controller.transform.position,
                env.currentAnchorPos, completed)) {
                report.residentSpawnObservations.Add(CaptureResidentSample(
                    root, stage, null));
            }
        }
    }
}
