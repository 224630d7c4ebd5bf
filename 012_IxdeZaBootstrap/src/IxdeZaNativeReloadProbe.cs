/*
 * Runs the native generation baseline twice in one player process, once before and once after a
 * single-mode reload of the NativeGenerationBaseline scene, and checks that the two runs agree.
 * Start wraps the Capture coroutine so that any exception becomes the summary's failure text. It
 * then shuts down whatever phase runtime is still held in current, writes reload-report.json to
 * the output folder and quits with an exit code. Capture hashes the expected input files and
 * drives each phase through a fresh IxdeZaNativeGenerationBaselineProbe host, then checks and
 * hashes the artifacts each phase writes. Between the phases it shuts the runtime down, reloads
 * the scene and confirms the old objects are gone, and after both phases it compares the artifacts
 * byte for byte and the two reports field by field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap {
    /// <summary>Cold-player reload witness for two independently prepared graph-sample runtimes.</summary>
    public sealed class IxdeZaNativeReloadProbe : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Result written as reload-report.json. completed is set only on the last line of Capture,
        /// and failure holds the text of whatever exception stopped the run. phases holds the
        /// "before" entry at index 0 and the "after" entry at index 1.
        /// </summary>
        [Serializable] public sealed class Summary {
            public int schemaVersion = 1;
            public string scope = "cold-player-single-scene-reload-prepared-native-world";
            public bool complete; public bool completed; public bool oldObjectsDestroyed; public bool newRuntimeReferences; public bool inputsUnchanged;
            public Phase[] phases = new Phase[2]; public bool requestIdentityMatched; public string requestSha256; public string failure;
            public int processId; public int sceneLoadedCount; public string[] comparedFiles;
        }
        /// <summary>
        /// Identity of one phase: the entity ids of its environment, world and terrain, plus the
        /// SHA-256 of each artifact file it wrote, so the two phases can be compared from the
        /// report alone.
        /// </summary>
        [Serializable] public sealed class Phase {
            public string name; public string reportSha256; public string boundarySha256; public string stateSha256;
            public string skySha256; public string skyEdgeSha256; public string skyBoundsSha256; public string skyTransitionSha256;
            public string skyReadinessSha256; public string skyPublicationSha256; public string skyRenderedSeamsSha256;
            public string ownedLayeredPoliciesSha256; public string environmentId; public string worldId; public string terrainId;
        }
        /// <summary>
        /// Serialised only to obtain a correctly escaped JSON "outputDirectory" member for
        /// CreatePhaseRequestJson.
        /// </summary>
        [Serializable] sealed class PhaseOutput { public string outputDirectory; }
        /// <summary>
        /// Maps each expected-input file path to the hash read at the start of Capture. Keys are
        /// compared ordinally, and a path listed twice is hashed once.
        /// </summary>
        readonly Dictionary<string, string> expectedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        static bool installed;
        /// <summary>
        /// current holds the phase probe whose runtime Start must shut down. It is cleared after
        /// the first phase has already been shut down, so cleanup does not run twice on that
        /// runtime.
        /// </summary>
        string requestJson; string output; Summary summary; IxdeZaNativeGenerationBaselineProbe current;

        /// <summary>
        /// Returns the request JSON with its single outputDirectory value replaced by output, after
        /// the same validation as ValidateRequestJson. It throws instead of returning an error
        /// message, and the path must be absolute.
        /// </summary>
        public static string CreatePhaseRequestJson(string json, string output) {
            var error = ValidateRequestJson(json);
            if (error != null) throw new InvalidDataException(error);
            if (string.IsNullOrWhiteSpace(output) || !Path.IsPathRooted(output)) throw new ArgumentException("Absolute phase output required.", "output");
            // Matches the key, optional whitespace around the colon, and a complete JSON string
            // value in which backslash escapes, including escaped quotes, are consumed as pairs.
            var regex = new Regex("\"outputDirectory\"\\s*:\\s*\"(?:\\\\.|[^\"\\\\])*\"");
            // A second match anywhere, even inside a nested object, is rejected, so there is no
            // doubt which value gets replaced.
            if (regex.Matches(json).Count != 1) throw new InvalidDataException("Exactly one outputDirectory field required.");
            var value = UnityEngine.JsonUtility.ToJson(new PhaseOutput { outputDirectory = output });
            // For output /runs/a/before, ToJson gives {"outputDirectory":"/runs/a/before"}, and
            // dropping the first and last characters leaves the member text that replaces the
            // match. The evaluator form inserts that text literally, so a $ in the path is not
            // read as a substitution pattern.
            return regex.Replace(json, _ => value.Substring(1, value.Length - 2), 1);
        }

        /// <summary>
        /// Returns null when the request is acceptable and a message otherwise. The baseline
        /// probe's own checks run first, and their message is returned unchanged.
        /// </summary>
        public static string ValidateRequestJson(string json) {
            var error = IxdeZaNativeGenerationBaselineProbe.ValidateRequestJson(json);
            if (error != null) return error;
            var request = UnityEngine.JsonUtility.FromJson<IxdeZaNativeGenerationBaselineProbe.Request>(json);
            if (request.pack != "Survival" || request.presetKey != "built_in:world/basic"
                || request.mode != "graph-samples" || !request.captureStateReset) {
                return "Reload probe requires Survival/basic graph samples with state reset.";
            }
            // Only the inputs and policy expectation files are mandatory here; the references and
            // models files are hashed in Capture only when they are named.
            if (string.IsNullOrEmpty(request.expectedInputsFile) || string.IsNullOrEmpty(request.expectedPolicyFile))
                return "Reload probe requires independent numerical and policy expectations.";
            return null;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install() {
        }

        /// <summary>
        /// Does nothing when requestJson is null. Otherwise it owns the run and ends the
        /// application: exit code 0 when Capture completed without a failure, 1 otherwise, and 3
        /// when the report itself could not be written.
        /// </summary>
        IEnumerator Start() {
            if (requestJson == null) yield break;
            // runInBackground keeps frames, and with them this coroutine, advancing while the
            // player window is unfocused. The request hash covers the UTF-8 bytes of the exact
            // request text.
            UnityEngine.Application.runInBackground = true; summary = new Summary{ requestSha256 = Hash(Encoding.UTF8.GetBytes(requestJson)), processId = Process.GetCurrentProcess().Id };
            // Subscribed before the first phase so that the reload inside Capture is counted.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            var run = Capture();
            // C# forbids yield return inside a try block that has a catch clause, so the inner
            // enumerator is stepped by hand. MoveNext runs inside the try and the yielded value is
            // passed on outside it. An exception ends the loop and is stored as the failure
            // instead of escaping Start.
            while (true) { bool moved; object yielded = null; try { moved = run.MoveNext(); if (moved) yielded = run.Current; } catch (Exception exception) { summary.failure = exception.ToString(); break; } if (!moved) break; yield return yielded; }
            run.Dispose();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            // Shuts down the runtime of the phase still held in current, which after a full run is
            // the second phase. A cleanup exception marks the run incomplete and is appended to
            // any failure text.
            try { if (current != null && current.PhaseEnvironment != null) VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(current.PhaseEnvironment, null); }
            catch (Exception exception) { summary.completed = false; summary.failure += " Cleanup: " + exception; }
            // If the report cannot be written, the run exits with code 3 and skips the normal exit
            // below.
            try { File.WriteAllText(Path.Combine(output, "reload-report.json"), UnityEngine.JsonUtility.ToJson(summary, true)); }
            catch (Exception exception) { UnityEngine.Debug.LogError(exception); UnityEngine.Application.Quit(3); yield break; }
            UnityEngine.Application.Quit(summary.completed && string.IsNullOrEmpty(summary.failure) ? 0 : 1);
        }

        /// <summary>
        /// Only single-mode loads of the baseline scene are counted; Capture requires exactly one
        /// after its reload.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode) { if (scene.name == "NativeGenerationBaseline" && mode == LoadSceneMode.Single) summary.sceneLoadedCount++; }

        /// <summary>
        /// Steps run strictly in order: hash the expected inputs, run phase 0, shut down and
        /// reload, run phase 1, then compare the results. Any failed check throws, and Start
        /// records it; completed is set only if every step passes.
        /// </summary>
        IEnumerator<object> Capture() {
            var request = UnityEngine.JsonUtility.FromJson<IxdeZaNativeGenerationBaselineProbe.Request>(requestJson);
            // Hashes every expectation file named in the request before any phase runs; empty
            // names are skipped.
            foreach (var file in new[] { request.expectedInputsFile, request.expectedPolicyFile, request.expectedReferencesFile,
                     request.expectedModelsFile, request.expectedUsedModelsFile })
                if (!string.IsNullOrEmpty(file)) expectedHashes[file] = Hash(File.ReadAllBytes(file));
            VoxelPlayEnvironment oldEnvironment = null; WorldDefinition oldWorld = null; VoxelPlayTerrainGenerator oldTerrain = null;
            for (int phaseIndex = 0; phaseIndex < 2; phaseIndex++) {
                // Re-checked at the start of each phase, so a file edited during the first phase
                // or the reload stops the run before the second phase starts.
                foreach (var expected in expectedHashes) if (Hash(File.ReadAllBytes(expected.Key)) != expected.Value) throw new InvalidDataException("Expected input changed across reload.");
                // Searches inactive objects too and keeps only probes that carry a reference
                // catalog. The scene must supply exactly one, and its catalog is handed to the
                // phase host.
                var catalogs = UnityEngine.Object.FindObjectsByType<IxdeZaNativeGenerationBaselineProbe>(UnityEngine.FindObjectsInactive.Include).Where(probe => probe.referenceCatalog != null).ToArray();
                if (catalogs.Length != 1) throw new InvalidDataException("Exactly one scene reference catalog is required per phase.");
                string name = phaseIndex == 0 ? "before" : "after", phasePath = Path.Combine(output, name);
                // Each phase runs on a new GameObject with its own baseline probe. The probe is
                // configured with the original request, the phase folder output/before or
                // output/after, and the scene catalog.
                var host = new UnityEngine.GameObject("Native reload phase " + name); current = host.AddComponent<IxdeZaNativeGenerationBaselineProbe>();
                current.ConfigureReloadPhase(requestJson, phasePath, catalogs[0].referenceCatalog);
                // Waits one frame at a time, for up to 180 seconds of real time, for the phase
                // probe to report that it has finished.
                float deadline = UnityEngine.Time.realtimeSinceStartup + 180f; while (!current.PhaseFinished && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
                if (!current.PhaseFinished) throw new TimeoutException("Reload phase timed out: " + name);
                if (!current.PhaseReport.completed || !string.IsNullOrEmpty(current.PhaseReport.failure)) throw new InvalidDataException("Reload phase failed: " + name + " " + current.PhaseReport.failure);
                // Kept so that their identities can be recorded and, in the second phase, compared
                // with the first phase's objects.
                var environment = current.PhaseEnvironment; var world = environment.world; var terrain = world.terrainGenerator;
                // Each probe report from here on is read from the phase folder and checked for its
                // expected flags and counts, such as exactly 45 boundary rows. Any mismatch throws
                // with a message naming that report family.
                var boundary = UnityEngine.JsonUtility.FromJson<IxdeZaLayeredBoundaryProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "layered-boundary.json")));
                if (boundary == null || boundary.complete || !boundary.allMatched || boundary.rows == null || boundary.rows.Length != 45) throw new InvalidDataException("Boundary phase is incomplete or malformed.");
                var sky = UnityEngine.JsonUtility.FromJson<IxdeZaSkyPayloadProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-payload.json")));
                if (sky == null || sky.complete || !sky.allMatched || !sky.profileMatched || !sky.stableMaterialReferencesMatched || sky.positiveRockCells <= 0 || sky.positiveSurfaceCells <= 0) throw new InvalidDataException("Authored sky payload witness is missing or malformed.");
                var edge = UnityEngine.JsonUtility.FromJson<IxdeZaSkyEdgeProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-edge.json")));
                var bounds = UnityEngine.JsonUtility.FromJson<IxdeZaSkyBoundsProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-bounds.json")));
                // The edge report needs exactly 4 staged cells and at least 4 seam rows. The
                // bounds report needs exactly 14 rows and must show that the bounds it injected
                // were restored.
                if (edge == null || edge.complete || !edge.allMatched || edge.emptyOwnerRows <= 0 || edge.stagedCells != 4 || !edge.microOnlyGuardMatched || edge.seamRows < 4 || edge.positiveSeamCells <= 0 || bounds == null || bounds.complete || !bounds.allMatched || !bounds.boundsRestored || !bounds.injectedFiniteBounds || bounds.rows == null || bounds.rows.Length != 14) throw new InvalidDataException("Sky edge or controlled bounds witness is missing.");
                var transition = UnityEngine.JsonUtility.FromJson<IxdeZaSkyTransitionProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-transition.json")));
                var preflight = UnityEngine.JsonUtility.FromJson<IxdeZaSkyPublicationReadiness.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-publication-readiness.json")));
                // The readiness report is taken before publication, so it must show no admission
                // attempt and no completed publication. Its row count must equal its required
                // count, and its target and required counts become the reference for the
                // publication and seam reports.
                if (transition == null || transition.complete || !transition.allMatched || transition.surfaceCells <= 0 || transition.rimTransitions != 4
                    || preflight == null || preflight.complete || preflight.publicationCompleted || preflight.admissionAttempted
                    || preflight.targetCount <= 0 || preflight.rows == null || preflight.rows.Length != preflight.requiredCount) throw new InvalidDataException("Sky transition or publication preflight evidence is invalid.");
                var publication = UnityEngine.JsonUtility.FromJson<IxdeZaSkyPublicationProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-publication.json")));
                // Publication must have attempted admission, completed lighting and publication,
                // and matched its target hashes. It must leave no custom models and no pending
                // water seams, and reproduce the preflight counts with one row per required entry.
                if (publication == null || publication.complete || !publication.admissionAttempted || !publication.populatedInventoryComplete || !publication.modelReferenceClosureVerified
                    || !publication.waterSeamCallbackAttached || !publication.lightingCompleted || !publication.publicationCompleted || !publication.targetHashesMatched
                    || publication.customModelCount != 0 || publication.waterSeamPendingCount != 0 || publication.targetCount != preflight.targetCount || publication.requiredCount != preflight.requiredCount
                    || publication.populatedCount != preflight.requiredCount || publication.rows == null || publication.rows.Length != preflight.requiredCount)
                    throw new InvalidDataException("Sky publication evidence is missing or incomplete.");
                var seams = UnityEngine.JsonUtility.FromJson<IxdeZaSkyRenderedSeamProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "sky-rendered-seams.json")));
                // Rendered seams must come from a graphics-backed run with every listed fault path
                // verified. There must be a collider for each rendered chunk, counts equal to the
                // preflight's, and at least one seam entry.
                if (seams == null || seams.complete || !seams.graphicsBacked || !seams.nonServerModeVerified || !seams.serverModeRestored || !seams.faultPathsVerified
                    || !seams.foreignCallbackFaultVerified || !seams.iterationCapFaultVerified || !seams.midDrainCancellationVerified || !seams.resumptionStateRejectionVerified
                    || !seams.lightingCompleted || !seams.publicationCompleted || !seams.targetHashesMatched || !seams.targetSeamsVerified || !seams.rimSeamsVerified
                    || seams.renderedChunkCount <= 0 || seams.colliderChunkCount != seams.renderedChunkCount || seams.targetCount != preflight.targetCount || seams.requiredCount != preflight.requiredCount
                    || seams.populatedCount != preflight.requiredCount || seams.rows == null || seams.rows.Length != preflight.requiredCount || seams.seams == null || seams.seams.Length == 0)
                    throw new InvalidDataException("Sky rendered seam evidence is missing or incomplete.");
                var policies = UnityEngine.JsonUtility.FromJson<IxdeZaOwnedLayeredPoliciesProbe.Report>(File.ReadAllText(Path.Combine(phasePath, "owned-layered-policies.json")));
                // Besides each policy flag, every array must match its declared count. With no
                // authored designs, the detail slot must be -1 and the config identity "none";
                // with designs present, the slot must be non-negative.
                if (policies == null || policies.complete || !policies.allPoliciesMatched || !policies.sourceGeneratorVerified
                    || !policies.bedrockPolicyVerified || !policies.strataPolicyVerified || !policies.cavePolicyVerified || !policies.skyPolicyVerified
                    || !policies.authoredDesignPolicyVerified || !policies.detailGeneratorSlotVerified
                    || !policies.stableMaterialReferencesVerified || !policies.presetConfigHashVerified || policies.oreBandCount <= 0 || policies.authoredDesignCount < 0
                    || policies.authoredPaletteKeyCount <= 0 || policies.oreBands == null || policies.oreBands.Length != policies.oreBandCount
                    || policies.authoredDesigns == null || policies.authoredDesigns.Length != policies.authoredDesignCount
                    || policies.authoredPaletteKeys == null || policies.authoredPaletteKeys.Length != policies.authoredPaletteKeyCount
                    || ((policies.authoredDesignCount == 0 && (policies.authoredDesignDetailSlotIndex != -1 || policies.authoredDesignConfigIdentity != "none"))
                        || (policies.authoredDesignCount > 0 && policies.authoredDesignDetailSlotIndex < 0)))
                    throw new InvalidDataException("Owned layered policies evidence is missing or incomplete.");
                // Records the entity ids of the live objects and the SHA-256 of each artifact,
                // including report.json and state-reset.json, which are not parsed at this point.
                summary.phases[phaseIndex] = new Phase { name = name, environmentId = environment.GetEntityId().ToString(), worldId = world.GetEntityId().ToString(), terrainId = terrain.GetEntityId().ToString(),
                    reportSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "report.json"))),
                    skyTransitionSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-transition.json"))), skyReadinessSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-publication-readiness.json"))),
                    skyPublicationSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-publication.json"))),
                    skyRenderedSeamsSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-rendered-seams.json"))), skyEdgeSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-edge.json"))),
                    skyBoundsSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-bounds.json"))), skySha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "sky-payload.json"))),
                    boundarySha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "layered-boundary.json"))),
                    stateSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "state-reset.json"))),
                    ownedLayeredPoliciesSha256 = Hash(File.ReadAllBytes(Path.Combine(phasePath, "owned-layered-policies.json"))) };
                if (phaseIndex == 0) {
                    oldEnvironment = environment; oldWorld = world; oldTerrain = terrain;
                    // The first runtime is shut down before the scene is replaced. Its objects
                    // stay referenced so their destruction can be checked afterwards.
                    VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(environment, null);
                    var load = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("NativeGenerationBaseline", LoadSceneMode.Single);
                    // Allows 90 seconds of real time for the scene load.
                    if (load == null) throw new InvalidOperationException("Scene reload did not start."); deadline = UnityEngine.Time.realtimeSinceStartup + 90f;
                    while (!load.isDone && UnityEngine.Time.realtimeSinceStartup < deadline) yield return null;
                    // One more frame passes after the load before the old objects are checked.
                    if (!load.isDone) throw new TimeoutException("Scene reload timed out."); yield return null;
                    // Unity's overloaded equality reports destroyed objects as null, so all three
                    // references must compare equal to null here.
                    summary.oldObjectsDestroyed = oldEnvironment == null && oldWorld == null && oldTerrain == null;
                    if (!summary.oldObjectsDestroyed || summary.sceneLoadedCount != 1) throw new InvalidOperationException("Old runtime objects survived or scene reload count differs.");
                    // Cleared because this runtime is already shut down, so Start's cleanup only
                    // handles a later phase.
                    current = null;
                } else {
                    // The second phase's environment, world and terrain must each be a different
                    // object from the first phase's.
                    summary.newRuntimeReferences = oldEnvironment != environment && oldWorld != world && oldTerrain != terrain;
                    if (!summary.newRuntimeReferences) throw new InvalidOperationException("Runtime references were reused.");
                }
            }
            // Artifact names compared byte for byte between output/before and output/after.
            // Entries 2 and 3 are overwritten with the input file names that the second phase's
            // report lists.
            string[] comparisons = { "layered-boundary.json", "state-reset.json", "player-inputs.json", "policy-inputs.json", "sky-payload.json", "sky-edge.json", "sky-bounds.json", "sky-transition.json", "sky-publication-readiness.json", "sky-publication.json", "sky-rendered-seams.json", "owned-layered-policies.json" };
            comparisons[2] = current.PhaseReport.playerInputsFile; comparisons[3] = current.PhaseReport.policyInputsFile;
            foreach (string name in comparisons) {
                // Each name must be a bare file name with no directory part, so both reads stay
                // inside the two phase folders.
                if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name) throw new InvalidDataException("Invalid phase artifact name.");
                if (!File.ReadAllBytes(Path.Combine(output, "before", name)).SequenceEqual(File.ReadAllBytes(Path.Combine(output, "after", name)))) throw new InvalidDataException("Reload artifact mismatch: " + name);
            }
            var before = UnityEngine.JsonUtility.FromJson<IxdeZaNativeGenerationBaselineProbe.Report>(File.ReadAllText(Path.Combine(output, "before", "report.json")));
            // The phases ran with different output folders, so that field is set to the second
            // phase's value in the first report and in the request read at the start before the
            // requests are compared.
            var after = current.PhaseReport; before.request.outputDirectory = after.request.outputDirectory; request.outputDirectory = after.request.outputDirectory;
            // Requests are compared through their JsonUtility serialisation, so every serialised
            // field must match. The first report is checked against the second, and the original
            // request against the second.
            summary.requestIdentityMatched = UnityEngine.JsonUtility.ToJson(before.request) == UnityEngine.JsonUtility.ToJson(after.request) && UnityEngine.JsonUtility.ToJson(request) == UnityEngine.JsonUtility.ToJson(after.request);
            // Both reports must confirm matching numerical and policy inputs, and their graph
            // sample rows must serialise identically and in the same order.
            if (!summary.requestIdentityMatched || !before.numericalInputsMatched || !after.numericalInputsMatched || !before.policyInputsMatched || !after.policyInputsMatched
                || !before.graphSamples.Select(row => UnityEngine.JsonUtility.ToJson(row)).SequenceEqual(after.graphSamples.Select(row => UnityEngine.JsonUtility.ToJson(row))))
                throw new InvalidDataException("Request identity, attestation or graph samples changed across reload.");
            // The content, mapping, generation config and generation source hashes must be
            // identical across the reload.
            if (before.contentHash != after.contentHash || before.mappingHash != after.mappingHash || before.generationConfigHash != after.generationConfigHash || before.generationSourceHash != after.generationSourceHash)
                throw new InvalidDataException("Generation provenance changed across reload.");
            // A final check that no expectation file changed during the second phase or the
            // comparisons.
            foreach (var expected in expectedHashes) if (Hash(File.ReadAllBytes(expected.Key)) != expected.Value) throw new InvalidDataException("Expected input changed during second phase.");
            summary.inputsUnchanged = true; summary.comparedFiles = comparisons; summary.completed = true;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the bytes: 64 characters with no separators.
        /// </summary>
        static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    }
}
