/*
 * Validates the JSON contracts of a static-model replay and the filesystem paths they name: a
 * request, a target observation, and a model sidecar and render sidecar that must agree with each
 * other. JSON text is first pre-scanned token by token with a JsonTextReader. This pass enforces
 * strict JSON (no comments, no duplicate names, exactly one root object, finite numbers) and
 * estimates retained memory and canonical output size, all before a JToken tree is built. The
 * canonical form sorts object properties ordinally and writes compact UTF-8, and it feeds both the
 * SHA-256 identities and bounded writes to seekable streams. Every failure goes through Reject as
 * a StaticModelReplayContractException carrying a JSON-style field path and a reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    /// <summary>Contracts for the captured finite static-model replay profile.</summary>
    public static class StaticModelReplayContracts
    {
        /// <summary>
        /// Caps the usedModelKeys array in ReadKeys. ScanRetainedStream also passes this value as
        /// its StreamReader buffer size.
        /// </summary>
        public const int MaximumUsedModelKeys = 4096;
        public const int MaximumKeyLength = 256;
        /// <summary>
        /// Limit on the UTF-8 size of any JSON input and on the retained-memory estimate, which is
        /// raw bytes × 4 plus string characters × 4 plus tokens × 256.
        /// </summary>
        public const int MaximumContractBytes = 64 * 1024 * 1024;
        public const int MaximumRetainedDiagnosticBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Limit on canonical output, enforced by CanonicalUtf8 and ScanCanonicalJson, and the
        /// largest remainingBudget that WriteBoundedCanonical accepts.
        /// </summary>
        public const int MaximumAggregateArtifactBytes = 32 * 1024 * 1024;
        /// <summary>
        /// The request's replayProfile must equal this text under ordinal comparison, so any
        /// difference in case is rejected.
        /// </summary>
        public const string ReplayProfile = "CapturedFiniteStaticModelPublicationReplayV1";

        /// <summary>
        /// The complete set of request members. RequireExactFields rejects any other name and any
        /// missing one, so the request schema is closed.
        /// </summary>
        private static readonly string[] RequestFields =
        {
            "schemaVersion", "replayProfile", "bundleDirectory", "outputDirectory",
            "allocationOrder", "expectedEmitterInputsFile", "expectedModelInputsFile",
            "expectedRenderInputsFile", "usedModelKeys"
        };

        /// <summary>
        /// Runs the checks in a fixed order: text pre-scan, tree load, closed field set,
        /// schemaVersion (exactly 1), profile, allocationOrder, keys, then the five paths. Paths
        /// are only required to be nonempty strings here. Existence and overlap are checked later
        /// by ValidatePaths or ValidateReportPaths.
        /// </summary>
        public static StaticModelReplayRequest ParseRequest(string json)
        {
            // The pre-scan rejects oversized text, comments, duplicate names and extra roots
            // before any JToken tree is allocated. Its canonical byte count is discarded here.
            MeasureCanonicalJson(json, "$request");
            var value = LoadScannedCanonicalObject(json, "$request");
            RequireExactFields(value, "$request", RequestFields);
            // Minimum and maximum are both 1, so any other schema version fails with "integer is
            // out of range".
            int schema = ReadInteger(value, "schemaVersion", "$request.schemaVersion", 1, 1);
            string profile = ReadString(value, "replayProfile", "$request.replayProfile");
            if (!string.Equals(
                    profile,
                    ReplayProfile,
                    StringComparison.Ordinal))
            {
                Reject("$request.replayProfile", "unsupported replay profile");
            }

            string order = ReadString(value, "allocationOrder", "$request.allocationOrder");
            // The match is exact and case-sensitive, so "Forward" or "REVERSE" is rejected.
            if (order != "forward" && order != "reverse")
            {
                Reject("$request.allocationOrder", "expected forward or reverse");
            }

            // The as-cast yields null when usedModelKeys is absent or not an array, and ReadKeys
            // then reports "expected an array".
            string[] keys = ReadKeys(value["usedModelKeys"] as JArray, "$request.usedModelKeys");
            // C# evaluates arguments left to right, so when several paths are bad the error names
            // the first of bundleDirectory, outputDirectory and the three expected-input files.
            return new StaticModelReplayRequest(
                schema,
                profile,
                ReadPathText(value, "bundleDirectory"),
                ReadPathText(value, "outputDirectory"),
                order,
                ReadPathText(value, "expectedEmitterInputsFile"),
                ReadPathText(value, "expectedModelInputsFile"),
                ReadPathText(value, "expectedRenderInputsFile"),
                keys);
        }

        /// <summary>
        /// Gives the observation the same size and strictness pre-scan as the request, then leaves
        /// field-level validation to StaticModelReplaySchema.ReadTargetObservation.
        /// </summary>
        public static StaticModelTargetObservation ReadTargetObservationJson(string json)
        {
            MeasureCanonicalJson(json, "$targetObservation");
            return StaticModelReplaySchema.ReadTargetObservation(
                LoadScannedCanonicalObject(json, "$targetObservation"));
        }

        /// <summary>
        /// Loads both sidecars under a shared memory budget in several stages. It checks file
        /// lengths, streams a token pre-scan of each file, then reads, decodes and validates the
        /// model and then the render. After that it cross-checks them: the model hash, pack and
        /// preset keys, used-key order, the non-custom partition, terrain keys, and the native
        /// recipe hash. Only when all of these pass does it return the pair.
        /// </summary>
        public static StaticModelExpectedInputs ReadExpected(string modelPath, string renderPath)
        {
            string paththis = ValidateExistingFile(modelPath, "$model");
            string pathnext = ValidateExistingFile(renderPath, "$render");
            // Both handles are held for the whole method with FileShare.Read, so other processes
            // cannot open either file for writing between the pre-scan and the later full read.
            using (var models = new FileStream(paththis, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var renders = new FileStream(pathnext, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long modelLength = models.Length;
                long renderLength = renders.Length;
                // Cheap first bound from lengths alone. For example, two 9 MiB files give (9+9) ×
                // 4 = 72 MiB, which is over 64 MiB, so they are rejected before any scanning.
                if ((modelLength + renderLength) * 4L > MaximumContractBytes)
                {
                    Reject("$sidecars.retainedBudget", "combined sidecar bytes exceed 64 MiB");
                }

                // Each scan rewinds the stream before and after and returns fileBytes × 4 + string
                // characters × 4 + tokens × 256. The two estimates together must still fit in 64
                // MiB.
                long modelRetainedBytes = ScanRetainedStream(models, "$model");
                long renderRetainedBytes = ScanRetainedStream(renders, "$render");
                if (modelRetainedBytes + renderRetainedBytes > MaximumContractBytes)
                {
                    Reject("$sidecars.retainedBudget", "combined retained-input estimate exceeds 64 MiB");
                }

                var modelBytes = ReadPreScannedStream(models, modelLength, "$model");
                if (modelBytes.Length != modelLength)
                {
                    Reject("$model.retainedBudget", "sidecar changed after pre-scan");
                }

                // The hash covers the raw sidecar bytes, not a canonical re-encoding, so
                // whitespace or key order in the model file changes the value the render file must
                // quote.
                string modelSha256 = Sha256(modelBytes);
                StaticModelModelInputs model;
                try
                {
                    // The UTF8Encoding(false, true) decoder throws DecoderFallbackException on
                    // malformed bytes. The catch below turns that into a contract error at
                    // "$model".
                    var modelJson = ParseObject(new UTF8Encoding(false, true).GetString(modelBytes), "$model");
                    model = StaticModelReplaySchema.ValidateModel(modelJson);
                }
                catch (DecoderFallbackException ex)
                {
                    throw new StaticModelReplayContractException("$model", "sidecar must be UTF-8: " + ex.Message);
                }
                // Drops the model buffer reference before the render buffer is allocated, so both
                // raw byte arrays need not be reachable at the same time.
                modelBytes = null;

                var renderBytes = ReadPreScannedStream(renders, renderLength, "$render");
                if (renderBytes.Length != renderLength)
                {
                    Reject("$render.retainedBudget", "sidecar changed after pre-scan");
                }

                StaticModelRenderInputs render;
                try
                {
                    var renderJson = ParseObject(new UTF8Encoding(false, true).GetString(renderBytes), "$render");
                    // The render's modelInputsSha256 is checked for shape and equality against the
                    // model bytes before the rest of the render schema is validated.
                    RequireSha256Match(
                        TokenString(renderJson["modelInputsSha256"], "$render.modelInputsSha256"),
                        modelSha256,
                        "$render.modelInputsSha256");
                    render = StaticModelReplaySchema.ValidateRender(renderJson);
                }
                catch (DecoderFallbackException ex)
                {
                    throw new StaticModelReplayContractException("$render", "sidecar must be UTF-8: " + ex.Message);
                }
                renderBytes = null;

                if (!string.Equals(model.PackKey, render.PackKey, StringComparison.Ordinal))
                {
                    Reject("$render.packKey", "pack differs from model sidecar");
                }

                if (!string.Equals(model.PresetKey, render.PresetKey, StringComparison.Ordinal))
                {
                    Reject("$render.presetKey", "preset differs from model sidecar");
                }

                // Order matters: render.UsedKeys must list exactly the model coverage keys in the
                // same sequence, compared ordinally.
                if (!Enumerable.SequenceEqual(
                        Enumerable.Select(model.Coverage, row => row.Key),
                        render.UsedKeys,
                        StringComparer.Ordinal))
                {
                    Reject("$render.usedKeys", "used keys differ from model coverage inventory");
                }

                // Keeps each coverage key whose model definition is missing or whose recipe
                // RenderType is not exactly "Custom". For example, coverage [a, b, c] with only b
                // Custom yields [a, c], which must equal render.NonCustomKeys in that order.
                string[] customKeys = Enumerable
                    .Select(model.Coverage, row => row.Key)
                    .Where(key => {
                        // Linear search over model.Models for each coverage key, so the cost grows
                        // with coverage count times model count.
                        StaticModelDefinition definition = Enumerable.FirstOrDefault(
                            (IEnumerable<StaticModelDefinition>)model.Models,
                            (StaticModelDefinition candidate) => string.Equals(
                                candidate.Key,
                                key,
                                StringComparison.Ordinal));
                        return definition == null
                            || !string.Equals(
                                definition.Recipe.RenderType,
                                "Custom",
                                StringComparison.Ordinal);
                    })
                    .ToArray();
                if (!Enumerable.SequenceEqual(customKeys, render.NonCustomKeys, StringComparer.Ordinal))
                {
                    Reject("$render.nonCustomKeys", "non-custom keys do not partition coverage by custom recipe type");
                }

                // The terrain inputs must carry one authored definition per non-custom key, in the
                // same order.
                if (!Enumerable.SequenceEqual(
                        Enumerable.Select(render.TerrainInputs.AuthoredDefinitions, row => row.Key),
                        render.NonCustomKeys,
                        StringComparer.Ordinal))
                {
                    Reject(
                        "$render.terrainInputs.authoredDefinitions",
                        "terrain definitions do not match the non-custom key inventory");
                }

                // Recomputes the recipe hash from the render's native source list and requires the
                // model's stored hash to match it byte for byte.
                string nativeRecipeHash = ComputeNativeRecipeHash(render.NativeSources);
                if (!string.Equals(model.NativeRecipeHash, nativeRecipeHash, StringComparison.Ordinal))
                {
                    Reject(
                        "$model.nativeRecipeHash",
                        "does not match the ordered native source inventory and oracle version");
                }

                return new StaticModelExpectedInputs(model, render);
            }
        }

        /// <summary>
        /// Builds
        /// {"nativeSources":[{"path","sha256"}…],"oracleVersion":"StaticModelColorOracleV1"},
        /// canonicalizes it and returns lowercase hex SHA-256. A null inventory is rejected. An
        /// empty one is accepted and hashes the object with an empty array.
        /// </summary>
        public static string ComputeNativeRecipeHash(IEnumerable<StaticModelSourceFile> nativeSources)
        {
            if (nativeSources == null)
            {
                Reject("$render.nativeSources", "source inventory is required");
            }

            // Materializes the sequence once so the loop can index rows and report the failing
            // index.
            var rows = System.Linq.Enumerable.ToArray(nativeSources);
            var inventory = new JArray();
            string previous = null;
            for (int index = 0; index < rows.Length; index++)
            {
                var row = rows[index];
                if (row == null)
                {
                    Reject("$render.nativeSources[" + index + "]", "source row is required");
                }

                // A strictly increasing ordinal order is required. "a" then "b" passes, while "a"
                // then "a" or "b" then "a" gives CompareOrdinal ≥ 0 and is rejected, so duplicates
                // are caught by the same test.
                if (string.IsNullOrWhiteSpace(row.Path)
                    || (previous != null && string.CompareOrdinal(previous, row.Path) >= 0))
                {
                    Reject(
                        "$render.nativeSources[" + index + "].path",
                        "source paths must be nonempty, unique and ordinal-sorted");
                }

                // Each row hash must already be 64 lowercase hex characters. It is copied into the
                // inventory as given, not recomputed from files.
                RequireSha256(row.Sha256, "$render.nativeSources[" + index + "].sha256");
                inventory.Add(new JObject
                {
                    ["path"] = row.Path,
                    ["sha256"] = row.Sha256
                });
                previous = row.Path;
            }

            // Canonical writing sorts members ordinally, so the initializer order here does not
            // affect the hashed bytes.
            var artifact = new JObject
            {
                ["nativeSources"] = inventory,
                ["oracleVersion"] = "StaticModelColorOracleV1"
            };

            using (var digest = SHA256.Create())
            {
                // "x2" produces two lowercase hex digits per byte, 64 characters in all, which is
                // the spelling RequireSha256 accepts elsewhere.
                return string.Concat(
                    Enumerable.Select(
                        digest.ComputeHash(CanonicalUtf8(artifact)),
                        value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Derives a run identity by hashing a canonical object of the bundle identity, the three
        /// sidecar hashes, profile, schema version and used keys. The keys were ordinal-sorted by
        /// ReadKeys, so the array order is stable for equal key sets.
        /// </summary>
        public static string ComputeIdentity(
            string bundleIdentity,
            StaticModelReplayRequest request,
            string emitterSha256,
            string modelSha256,
            string renderSha256)
        {
            if (request == null)
            {
                Reject("$request", "request is required");
            }

            RequireSha256(bundleIdentity, "$bundleIdentity");
            RequireSha256(emitterSha256, "$emitterSha256");
            RequireSha256(modelSha256, "$modelSha256");
            RequireSha256(renderSha256, "$renderSha256");
            // Directory paths and allocationOrder are not members of this object, so they do not
            // change the identity.
            var value = new JObject
            {
                ["bundleIdentity"] = bundleIdentity,
                ["inputHashes"] = new JObject
                {
                    ["emitter"] = emitterSha256,
                    ["model"] = modelSha256,
                    ["render"] = renderSha256
                },
                ["replayProfile"] = request.ReplayProfile,
                ["schemaVersion"] = request.SchemaVersion,
                ["usedModelKeys"] = new JArray(request.UsedModelKeys)
            };

            using (var digest = SHA256.Create())
            {
                return string.Concat(
                    Enumerable.Select(
                        digest.ComputeHash(CanonicalUtf8(value)),
                        item => item.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Pre-run path checks. Every path is canonicalized and checked for reparse-point
        /// ancestors. Inputs must exist and the output must not exist yet. The output must not nest
        /// with the bundle, the build directory, any sidecar or any sidecar's parent directory, and
        /// the bundle and build directories must not nest with each other.
        /// </summary>
        public static void ValidatePaths(StaticModelReplayRequest request, string buildDirectory)
        {
            if (request == null)
            {
                Reject("$request", "request is required");
            }

            string bundle = ValidateExistingDirectory(request.BundleDirectory, "$request.bundleDirectory");
            string build = ValidateExistingDirectory(buildDirectory, "$buildDirectory");
            string emitter = ValidateExistingFile(
                request.ExpectedEmitterInputsFile,
                "$request.expectedEmitterInputsFile");
            string model = ValidateExistingFile(request.ExpectedModelInputsFile, "$request.expectedModelInputsFile");
            string render = ValidateExistingFile(request.ExpectedRenderInputsFile, "$request.expectedRenderInputsFile");
            // Requires a path that does not exist yet but whose parent directory does.
            string output = ValidateFreshOutput(request.OutputDirectory, "$request.outputDirectory");
            string emitterParent = Path.GetDirectoryName(emitter);
            string modelParent = Path.GetDirectoryName(model);
            string renderParent = Path.GetDirectoryName(render);
            // Disjoint means neither path equals or contains the other, so checking against
            // sidecar parents keeps the output from sitting inside, or enclosing, a directory that
            // holds an expected-input file.
            RequireDisjoint(output, bundle, "$request.outputDirectory", "$request.bundleDirectory");
            RequireDisjoint(output, build, "$request.outputDirectory", "$buildDirectory");
            RequireDisjoint(output, emitterParent, "$request.outputDirectory", "$request.expectedEmitterInputsFile parent");
            RequireDisjoint(output, modelParent, "$request.outputDirectory", "$request.expectedModelInputsFile parent");
            RequireDisjoint(output, renderParent, "$request.outputDirectory", "$request.expectedRenderInputsFile parent");
            RequireDisjoint(output, emitter, "$request.outputDirectory", "$request.expectedEmitterInputsFile");
            RequireDisjoint(output, model, "$request.outputDirectory", "$request.expectedModelInputsFile");
            RequireDisjoint(output, render, "$request.outputDirectory", "$request.expectedRenderInputsFile");
            RequireDisjoint(bundle, build, "$request.bundleDirectory", "$buildDirectory");
            // Pairwise case-insensitive equality among all six canonical paths, so for example the
            // model and render sidecars cannot be the same file.
            RejectAliases(new[] { bundle, build, emitter, model, render, output });
        }

        /// <summary>
        /// Same overlap and alias rules as ValidatePaths, except that the output must already exist
        /// as a directory instead of being fresh.
        /// </summary>
        public static void ValidateReportPaths(StaticModelReplayRequest request, string buildDirectory)
        {
            if (request == null)
            {
                Reject("$request", "request is required");
            }

            string bundle = ValidateExistingDirectory(request.BundleDirectory, "$request.bundleDirectory");
            string build = ValidateExistingDirectory(buildDirectory, "$buildDirectory");
            string emitter = ValidateExistingFile(
                request.ExpectedEmitterInputsFile,
                "$request.expectedEmitterInputsFile");
            string model = ValidateExistingFile(request.ExpectedModelInputsFile, "$request.expectedModelInputsFile");
            string render = ValidateExistingFile(request.ExpectedRenderInputsFile, "$request.expectedRenderInputsFile");
            string output = ValidateExistingDirectory(request.OutputDirectory, "$request.outputDirectory");
            string[] sidecarParents =
            {
                Path.GetDirectoryName(emitter),
                Path.GetDirectoryName(model),
                Path.GetDirectoryName(render)
            };
            RequireDisjoint(output, bundle, "$request.outputDirectory", "$request.bundleDirectory");
            RequireDisjoint(output, build, "$request.outputDirectory", "$buildDirectory");
            foreach (string parent in sidecarParents)
            {
                RequireDisjoint(output, parent, "$request.outputDirectory", "sidecar parent");
            }

            foreach (string sidecar in new[] { emitter, model, render })
            {
                RequireDisjoint(output, sidecar, "$request.outputDirectory", "sidecar");
            }

            RequireDisjoint(bundle, build, "$request.bundleDirectory", "$buildDirectory");
            RejectAliases(new[] { bundle, build, emitter, model, render, output });
        }

        /// <summary>
        /// Measures first and rejects anything over 32 MiB before allocating the MemoryStream. It
        /// then writes with the same budget, so the returned array never exceeds it.
        /// </summary>
        public static byte[] CanonicalUtf8(JToken token)
        {
            if (token == null)
            {
                Reject("$canonical", "value is required");
            }

            if (MeasureCanonical(token, "$canonical") > MaximumAggregateArtifactBytes)
            {
                Reject("$canonical", "canonical artifact exceeds 32 MiB");
            }

            using (var stream = new MemoryStream())
            {
                WriteCanonical(token, stream, MaximumAggregateArtifactBytes, "$canonical");
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Public entry that reports errors under the "$canonical" path.
        /// </summary>
        public static long WriteBoundedCanonical(
            string json,
            Stream destination,
            long remainingBudget)
        {
            return WriteBoundedCanonical(json, destination, remainingBudget, "$canonical");
        }

        internal static long MeasureCanonicalJson(string json, string fieldPath)
        {
            return ScanCanonicalJson(json, fieldPath);
        }

        /// <summary>
        /// The reservation is added to the retained-memory estimate, so a caller can charge memory
        /// already held elsewhere against the same 64 MiB. A negative reservation is rejected.
        /// </summary>
        internal static long MeasureCanonicalJson(
            string json,
            string fieldPath,
            long retainedReservation)
        {
            if (retainedReservation < 0L)
            {
                Reject(fieldPath, "invalid retained reservation");
            }

            return ScanCanonicalJson(
                json,
                fieldPath,
                retainedReservation);
        }

        /// <summary>
        /// Builds the JObject from text that a caller has already pre-scanned. Duplicate names are
        /// an error, depth is capped at 128, and date-like strings stay strings. Non-contract
        /// exceptions are wrapped with the field path.
        /// </summary>
        internal static JObject LoadScannedCanonicalObject(string json, string fieldPath)
        {
            if (json == null)
            {
                Reject(fieldPath, "JSON text is required");
            }

            try
            {
                // DateParseHandling.None keeps date-looking strings as strings, and
                // FloatParseHandling.Double matches the pre-scan, so the tree serializes to the
                // byte count the scan predicted.
                using (var reader = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 128
                })
                {
                    var token = JToken.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    // After Load the reader sits on the end of the root value. Any further
                    // successful Read means there is a second value or other trailing content.
                    if (reader.Read())
                    {
                        Reject(fieldPath, "trailing JSON content");
                    }

                    var value = token as JObject;
                    if (value == null)
                    {
                        Reject(fieldPath, "expected an object");
                    }

                    return value;
                }
            }
            catch (StaticModelReplayContractException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new StaticModelReplayContractException(fieldPath, "invalid JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-measures the loaded tree and requires it to equal the count from the text pre-scan.
        /// It then writes with that count as the exact budget, so the destination grows by at most
        /// expectedBytes.
        /// </summary>
        internal static long WritePremeasuredCanonical(
            JObject value,
            Stream destination,
            long expectedBytes,
            string fieldPath)
        {
            // A seekable stream is required because the budget check in WriteChunk and the
            // returned length both come from Position.
            if (destination == null || !destination.CanWrite || !destination.CanSeek)
            {
                Reject(fieldPath, "seekable writable destination is required");
            }

            if (MeasureCanonical(value, fieldPath) != expectedBytes)
            {
                Reject(fieldPath, "canonical byte count changed after pre-scan");
            }

            return WriteCanonical(value, destination, expectedBytes, fieldPath);
        }

        /// <summary>
        /// Order: budget range check (0 to 32 MiB), text pre-scan, comparison against the remaining
        /// budget, tree load, then the premeasured write. It returns the number of bytes written.
        /// </summary>
        internal static long WriteBoundedCanonical(
            string json,
            Stream destination,
            long remainingBudget,
            string fieldPath)
        {
            if (destination == null || !destination.CanWrite || !destination.CanSeek)
            {
                Reject(fieldPath, "seekable writable destination is required");
            }

            if (remainingBudget < 0L || remainingBudget > MaximumAggregateArtifactBytes)
            {
                Reject(fieldPath, "invalid aggregate artifact budget");
            }

            long expectedBytes = ScanCanonicalJson(json, fieldPath);
            if (expectedBytes > remainingBudget)
            {
                Reject(fieldPath, "canonical payload exceeds byte budget");
            }

            var value = LoadScannedCanonicalObject(json, fieldPath);
            return WritePremeasuredCanonical(value, destination, expectedBytes, fieldPath);
        }

        /// <summary>
        /// Multiplies two non-negative ints with overflow checking. For example, 3 × 4 returns 12,
        /// 0 × anything returns 0, and int.MaxValue × 2 is rejected as "byte count overflow".
        /// </summary>
        public static int CheckedByteCount(int count, int width, string fieldPath)
        {
            if (count < 0)
            {
                Reject(fieldPath, "count cannot be negative");
            }

            if (width < 0)
            {
                Reject(fieldPath, "element width cannot be negative");
            }

            try
            {
                return checked(count * width);
            }
            catch (OverflowException)
            {
                Reject(fieldPath, "byte count overflow");
                // Reject always throws, so this return only satisfies the compiler's
                // definite-return analysis.
                return 0;
            }
        }

        /// <summary>
        /// Decodes the canonical bytes back to a string with strict UTF-8, so it is subject to the
        /// same 32 MiB limit and finiteness checks as CanonicalUtf8.
        /// </summary>
        public static string CanonicalJson(JToken token)
        {
            return new UTF8Encoding(false, true).GetString(CanonicalUtf8(token));
        }

        /// <summary>
        /// One frame per open container during the pre-scan. Names detects duplicate members in
        /// objects, Count decides whether a comma precedes the next element, and ExpectingValue is
        /// true between a property name and its value.
        /// </summary>
        private sealed class CanonicalFrame
        {
            public readonly bool IsObject;
            public readonly HashSet<string> Names;
            public long Count;
            public bool ExpectingValue;

            public CanonicalFrame(bool isObject)
            {
                IsObject = isObject;
                Names = isObject ? new HashSet<string>(StringComparer.Ordinal) : null;
            }
        }

        /// <summary>
        /// A single streaming pass that enforces strict JSON and returns the exact canonical byte
        /// length. Comments, duplicate names, misplaced names, multiple roots, non-object roots and
        /// non-finite floats are all rejected. It also keeps the retained-memory estimate and the
        /// 32 MiB canonical limit current after every token, so oversized input stops early.
        /// </summary>
        private static long ScanCanonicalJson(
            string json,
            string fieldPath,
            long retainedReservation = 0L)
        {
            if (json == null)
            {
                Reject(fieldPath, "JSON text is required");
            }

            int bytes;
            try
            {
                // The strict encoder throws on unpaired surrogates, which are reported as invalid
                // Unicode text.
                bytes = new UTF8Encoding(false, true).GetByteCount(json);
            }
            catch (EncoderFallbackException exception)
            {
                throw new StaticModelReplayContractException(fieldPath, "invalid Unicode text: " + exception.Message);
            }

            if (bytes > MaximumContractBytes)
            {
                Reject(fieldPath, "JSON payload exceeds 64 MiB");
            }

            // The raw text is charged four times. For example, 16 MiB × 4 = 64 MiB passes, while
            // 17 MiB × 4 = 68 MiB is rejected before tokenizing.
            if (checked(retainedReservation + ((long)bytes * 4L)) > MaximumContractBytes)
            {
                Reject(fieldPath + ".retainedBudget", "JSON input exceeds retained diagnostic budget");
            }

            long tokenCount = 0L;
            long inputTextBytes = 0L;
            long canonicalBytes = 0L;
            int rootValues = 0;
            bool rootObject = false;

            var stack = new List<CanonicalFrame>();
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 128
                })
                {
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.Comment)
                        {
                            Reject(fieldPath, "comments are forbidden in strict JSON");
                        }

                        // A hard cap of one million tokens, independent of the byte-based
                        // estimate.
                        tokenCount = checked(tokenCount + 1L);
                        if (tokenCount > 1000000L)
                        {
                            Reject(fieldPath + ".retainedBudget", "JSON token count exceeds retained-input limit");
                        }

                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            if (stack.Count == 0 || !stack[stack.Count - 1].IsObject)
                            {
                                Reject(fieldPath, "property name outside an object");
                            }

                            var frame = stack[stack.Count - 1];
                            string name = (string)reader.Value;
                            // Duplicate detection is per object frame and ordinal, so the same
                            // name may appear in sibling or nested objects.
                            if (!frame.Names.Add(name))
                            {
                                Reject(fieldPath + "." + name, "duplicate property name");
                            }

                            // Counts UTF-16 characters, not bytes. This feeds only the
                            // retained-memory estimate, not the canonical size.
                            inputTextBytes = checked(inputTextBytes + name.Length);
                            // Every member after the first is preceded by a comma. Commas for
                            // array elements are counted in BeforeCanonicalValue instead.
                            if (frame.Count > 0L)
                            {
                                canonicalBytes = checked(canonicalBytes + 1L);
                            }

                            frame.Count++;
                            frame.ExpectingValue = true;
                            // JsonConvert.ToString adds quotes and escapes, and the extra 1 is the
                            // colon. For example, the name id costs "\"id\"" = 4 bytes plus 1.
                            canonicalBytes = checked(
                                canonicalBytes + Utf8Size(JsonConvert.ToString(name)) + 1L);
                        }
                        else if (reader.TokenType == JsonToken.StartObject
                                 || reader.TokenType == JsonToken.StartArray)
                        {
                            // Records whether the first root value is an object. The final check
                            // rejects arrays and scalars at the root.
                            if (stack.Count == 0 && rootValues == 0)
                            {
                                rootObject = reader.TokenType == JsonToken.StartObject;
                            }
                            // Handles the comma or property pairing for this value, then counts 1
                            // byte for the opening brace or bracket.
                            BeforeCanonicalValue(stack, ref rootValues, ref canonicalBytes, fieldPath);
                            canonicalBytes = checked(canonicalBytes + 1L);
                            stack.Add(new CanonicalFrame(reader.TokenType == JsonToken.StartObject));
                        }
                        else if (reader.TokenType == JsonToken.EndObject
                                 || reader.TokenType == JsonToken.EndArray)
                        {
                            if (stack.Count == 0)
                            {
                                Reject(fieldPath, "unexpected JSON container terminator");
                            }

                            var frame = stack[stack.Count - 1];
                            bool expectsObject = reader.TokenType == JsonToken.EndObject;
                            // Rejects a terminator that closes the wrong kind of container, and an
                            // object that closes right after a property name.
                            if (frame.IsObject != expectsObject || frame.ExpectingValue)
                            {
                                Reject(fieldPath, "malformed JSON container");
                            }

                            stack.RemoveAt(stack.Count - 1);
                            canonicalBytes = checked(canonicalBytes + 1L);
                        }
                        else
                        {
                            BeforeCanonicalValue(stack, ref rootValues, ref canonicalBytes, fieldPath);
                            if (reader.TokenType == JsonToken.String)
                            {
                                string value = (string)reader.Value;
                                inputTextBytes = checked(inputTextBytes + value.Length);
                                canonicalBytes = checked(
                                    canonicalBytes + Utf8Size(JsonConvert.ToString(value)));
                            }
                            else if (reader.TokenType == JsonToken.Integer
                                     || reader.TokenType == JsonToken.Float)
                            {
                                // Sizes numbers with the same JValue.ToString(Formatting.None)
                                // that MeasureCanonical and WriteCanonicalToken use later, so the
                                // three counts agree.
                                var number = new JValue(reader.Value);
                                if (reader.TokenType == JsonToken.Float)
                                {
                                    double parsed = Convert.ToDouble(
                                        reader.Value,
                                        CultureInfo.InvariantCulture);
                                    if (double.IsNaN(parsed) || double.IsInfinity(parsed))
                                    {
                                        Reject(fieldPath, "non-finite numbers are forbidden");
                                    }
                                }

                                canonicalBytes = checked(
                                    canonicalBytes + Utf8Size(number.ToString(Formatting.None)));
                            }
                            else if (reader.TokenType == JsonToken.Boolean)
                            {
                                // Canonical booleans are true (4 bytes) or false (5 bytes), and
                                // null is 4 bytes.
                                canonicalBytes = checked(
                                    canonicalBytes + ((bool)reader.Value ? 4 : 5));
                            }
                            else if (reader.TokenType == JsonToken.Null)
                            {
                                canonicalBytes = checked(canonicalBytes + 4L);
                            }
                            else
                            {
                                Reject(fieldPath, "unsupported JSON token");
                            }
                        }

                        // Recomputed after every token. For example, 100,000 tokens contribute
                        // 25.6 MB through the tokens × 256 term alone, before text is counted.
                        if (checked(retainedReservation + ((long)bytes * 4L) + (inputTextBytes * 4L)
                            + (tokenCount * 256L)) > MaximumContractBytes)
                        {
                            Reject(fieldPath + ".retainedBudget", "JSON token/string retention exceeds 64 MiB estimate");
                        }

                        if (canonicalBytes > MaximumAggregateArtifactBytes)
                        {
                            Reject(fieldPath + ".artifactBudget", "canonical output exceeds 32 MiB");
                        }
                    }
                }
            }
            catch (StaticModelReplayContractException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new StaticModelReplayContractException(
                    fieldPath,
                    "invalid JSON during canonical pre-scan: " + exception.Message);
            }

            // Passes only if all containers closed and exactly one root value was an object. Empty
            // text, "[]" and "1" all fail here.
            if (stack.Count != 0 || rootValues != 1 || !rootObject)
            {
                Reject(fieldPath, "expected exactly one JSON object");
            }

            return canonicalBytes;
        }

        /// <summary>
        /// Called before each value. At the root it counts values and rejects a second one. Inside
        /// an object it requires a pending property name and clears that flag. Inside an array it
        /// adds a comma for every element after the first.
        /// </summary>
        private static void BeforeCanonicalValue(
            List<CanonicalFrame> stack,
            ref int rootValues,
            ref long canonicalBytes,
            string fieldPath)
        {
            if (stack.Count == 0)
            {
                rootValues++;
                if (rootValues != 1)
                {
                    Reject(fieldPath, "trailing JSON content");
                }
                return;
            }

            var frame = stack[stack.Count - 1];
            if (frame.IsObject)
            {
                if (!frame.ExpectingValue)
                {
                    Reject(fieldPath, "object value has no property name");
                }

                frame.ExpectingValue = false;
            }
            else
            {
                if (frame.Count > 0L)
                {
                    canonicalBytes = checked(canonicalBytes + 1L);
                }
                frame.Count++;
            }
        }

        /// <summary>
        /// Parses decoded sidecar text: strict UTF-8 size limit, a first pass that only rejects
        /// comments, then a second pass that loads the tree with duplicate names as errors and
        /// trailing content rejected. It computes no canonical size or retained estimate, since
        /// ScanRetainedStream already charged these files.
        /// </summary>
        private static JObject ParseObject(string json, string path)
        {
            if (json == null)
            {
                Reject(path, "JSON text is required");
            }

            int bytes;
            try
            {
                bytes = new UTF8Encoding(false, true).GetByteCount(json);
            }
            catch (EncoderFallbackException exception)
            {
                throw new StaticModelReplayContractException(path, exception.Message);
            }

            if (bytes > MaximumContractBytes)
            {
                Reject(path, "JSON payload exceeds 64 MiB");
            }

            try
            {
                using (var scanner = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 128
                })
                {
                    // The first reader exists only to find comments. The tree is built by a fresh
                    // reader over the same string.
                    while (scanner.Read())
                    {
                        if (scanner.TokenType == JsonToken.Comment)
                        {
                            Reject(path, "comments are forbidden in strict JSON");
                        }
                    }
                }

                using (var reader = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 128
                })
                {
                    var token = JToken.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });

                    if (reader.Read())
                    {
                        Reject(path, "trailing JSON content");
                    }

                    var value = token as JObject;
                    if (value == null)
                    {
                        Reject(path, "expected an object");
                    }

                    return value;
                }
            }
            catch (StaticModelReplayContractException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new StaticModelReplayContractException(path, "invalid JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Internal wrappers that expose the private validation helpers with the same rules and
        /// error paths.
        /// </summary>
        internal static void RequireFields(JObject value, string path, params string[] fields)
        {
            RequireExactFields(value, path, fields);
        }

        internal static string ReadStringValue(JToken token, string path)
        {
            return TokenString(token, path);
        }

        /// <summary>
        /// Only JSON integer tokens are accepted, so 1.0 is rejected even though it is whole. The
        /// value is read as long, and values beyond the long range throw, which is reported as out
        /// of range. Both bounds are inclusive.
        /// </summary>
        internal static int ReadIntValue(JToken token, string path, int minimum = int.MinValue, int maximum = int.MaxValue)
        {
            if (token == null || token.Type != JTokenType.Integer)
            {
                Reject(path, "expected an integer");
            }

            long parsed;
            try
            {
                parsed = token.Value<long>();
            }
            catch
            {
                Reject(path, "integer is out of range");
                // Unreachable after Reject. It exists only so the compiler sees parsed assigned.
                return 0;
            }

            if (parsed < minimum || parsed > maximum)
            {
                Reject(path, "integer is out of range");
            }

            return checked((int)parsed);
        }

        internal static bool ReadBoolValue(JToken token, string path)
        {
            if (token == null || token.Type != JTokenType.Boolean)
            {
                Reject(path, "expected a boolean");
            }

            return token.Value<bool>();
        }

        /// <summary>
        /// A negative expectedCount accepts any length. Otherwise the count must match exactly, and
        /// every element must be a JSON string.
        /// </summary>
        internal static string[] ReadStringArray(JToken token, string path, int expectedCount = -1)
        {
            var values = token as JArray;
            if (values == null)
            {
                Reject(path, "expected an array");
            }

            if (expectedCount >= 0 && values.Count != expectedCount)
            {
                Reject(path, "array has the wrong component count");
            }

            string[] text = new string[values.Count];
            for (int i = 0; i < text.Length; i++)
            {
                text[i] = TokenString(values[i], path + "[" + i + "]");
            }

            return text;
        }

        internal static void RequireSha(string value, string path)
        {
            RequireSha256(value, path);
        }

        internal static void RequireSha256Value(string value, string path)
        {
            RequireSha256(value, path);
        }

        /// <summary>
        /// Accepts the hex spelling of an IEEE-754 bit pattern: 8 lowercase digits for bitWidth 32,
        /// and 16 for any other width. A pattern whose exponent field is all ones is rejected. For
        /// example, "7f800000" fails, while "00000000" passes.
        /// </summary>
        internal static void RequireFiniteBits(string value, string path, int bitWidth = 32)
        {
            int digits = bitWidth == 32 ? 8 : 16;
            if (value == null || value.Length != digits || value.Any(character => (character < '0' || character > '9') && (character < 'a' || character > 'f')))
            {
                Reject(path, "expected lowercase finite float bit spelling");
            }

            // Safe to parse in base 16 here because the spelling has just been limited to 8 or 16
            // hex digits, which fit in 64 bits.
            ulong bits = Convert.ToUInt64(value, 16);
            if (bitWidth == 32)
            {
                int exponent = (int)((bits >> 23) & 0xff);
                if (exponent == 0xff)
                {
                    Reject(path, "NaN and infinity are forbidden");
                }
            }
            else
            {
                ulong exponent = (bits >> 52) & 0x7ff;
                if (exponent == 0x7ff)
                {
                    Reject(path, "NaN and infinity are forbidden");
                }
            }
        }

        internal static void Fail(string path, string reason)
        {
            Reject(path, reason);
        }

        /// <summary>
        /// Rules for each key: a JSON string of at most 256 characters that round-trips unchanged
        /// through ContentKey.Parse. The keys as a whole must be strictly ascending by ordinal
        /// comparison and number at most 4096. An empty array is allowed.
        /// </summary>
        private static string[] ReadKeys(JArray values, string path)
        {
            if (values == null)
            {
                Reject(path, "expected an array");
            }

            if (values.Count > MaximumUsedModelKeys)
            {
                Reject(path, "exceeds 4096 keys");
            }

            string[] keys = new string[values.Count];
            string previous = null;
            for (int index = 0; index < values.Count; index++)
            {
                string text = TokenString(values[index], path + "[" + index.ToString(CultureInfo.InvariantCulture) + "]");
                if (text.Length > MaximumKeyLength)
                {
                    Reject(path + "[" + index + "]", "key exceeds 256 characters");
                }

                try
                {
                    // A key passes only when Parse(text).Value equals the text exactly. Any other
                    // exception from Parse is wrapped with the key's indexed path.
                    if (ContentKey.Parse(text).Value != text)
                    {
                        Reject(path + "[" + index + "]", "key is not canonical");
                    }
                }
                catch (StaticModelReplayContractException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new StaticModelReplayContractException(path + "[" + index + "]", "invalid content key: " + ex.Message);
                }

                if (previous != null && string.CompareOrdinal(previous, text) >= 0)
                {
                    Reject(path + "[" + index + "]", "keys must be unique and ordinal-sorted");
                }

                keys[index] = text;
                previous = text;
            }

            return keys;
        }

        /// <summary>
        /// Streams the file through a strict UTF-8 decoder and a JsonTextReader without building a
        /// tree. It rejects comments and more than a million tokens and keeps the retained estimate
        /// under 64 MiB. It leaves the stream at position 0 for ReadPreScannedStream.
        /// </summary>
        private static long ScanRetainedStream(
            FileStream stream,
            string fieldPath)
        {
            stream.Position = 0L;
            long fileBytes = stream.Length;
            if (fileBytes > MaximumContractBytes)
            {
                Reject(fieldPath, "file exceeds 64 MiB");
            }

            long retainedEstimate;
            try
            {
                retainedEstimate = checked(fileBytes * 4L);
            }
            catch (OverflowException)
            {
                Reject(fieldPath + ".retainedBudget", "retained-input estimate overflow");
                return 0L;
            }

            if (retainedEstimate > MaximumContractBytes)
            {
                Reject(fieldPath + ".retainedBudget", "raw text and retained copies exceed 64 MiB estimate");
            }

            long tokenCount = 0;
            long inputTextBytes = 0;
            try
            {
                // BOM detection is off, so only the strict UTF-8 decoder is used. leaveOpen is
                // true so disposing the reader does not close the caller's FileStream.
                using (var text = new StreamReader(
                           stream,
                           new UTF8Encoding(false, true),
                           false,
                           MaximumUsedModelKeys,
                           true))
                using (var reader = new JsonTextReader(text)
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 128
                })
                {
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.Comment)
                        {
                            Reject(fieldPath, "comments are forbidden in strict JSON");
                        }

                        tokenCount = checked(tokenCount + 1L);
                        if (tokenCount > 1000000L)
                        {
                            Reject(fieldPath + ".retainedBudget", "JSON token count exceeds retained-input limit");
                        }

                        // Property names and string values add their UTF-16 length to the
                        // estimate. Numbers and literals are covered only by the per-token term.
                        if (reader.TokenType == JsonToken.String || reader.TokenType == JsonToken.PropertyName)
                        {
                            string value = reader.Value as string;
                            if (value != null)
                            {
                                inputTextBytes = checked(inputTextBytes + value.Length);
                            }
                        }

                        try
                        {
                            retainedEstimate = checked(
                                fileBytes * 4L
                                + inputTextBytes * 4L
                                + tokenCount * 256L);
                        }
                        catch (OverflowException)
                        {
                            Reject(fieldPath + ".retainedBudget", "retained-input estimate overflow");
                            return 0L;
                        }

                        if (retainedEstimate > MaximumContractBytes)
                        {
                            Reject(fieldPath + ".retainedBudget", "JSON token/string retention exceeds 64 MiB estimate");
                        }
                    }
                }

                // Rewinds so the caller's next read starts at the first byte.
                stream.Position = 0L;
            }
            catch (StaticModelReplayContractException)
            {
                throw;
            }
            catch (DecoderFallbackException exception)
            {
                throw new StaticModelReplayContractException(fieldPath, "sidecar must be UTF-8: " + exception.Message);
            }
            catch (Exception exception)
            {
                throw new StaticModelReplayContractException(fieldPath, "invalid JSON during bounded pre-scan: " + exception.Message);
            }

            // Final estimate, which for an empty file is 0. Structural problems such as an empty
            // or non-object document are not rejected here but by ParseObject.
            try
            {
                retainedEstimate = checked(
                    fileBytes * 4L
                    + inputTextBytes * 4L
                    + tokenCount * 256L);
            }
            catch (OverflowException)
            {
                Reject(fieldPath + ".retainedBudget", "retained-input estimate overflow");
                return 0L;
            }

            return retainedEstimate;
        }

        /// <summary>
        /// Reads exactly expectedLength bytes, looping over partial reads. A file that became
        /// shorter hits a zero-length read, and one that became longer has an extra byte, and both
        /// are reported as changed after pre-scan.
        /// </summary>
        private static byte[] ReadPreScannedStream(
            FileStream stream,
            long expectedLength,
            string fieldPath)
        {
            if (expectedLength > int.MaxValue)
            {
                Reject(fieldPath + ".retainedBudget", "sidecar is too large for a bounded byte buffer");
            }

            stream.Position = 0L;
            byte[] bytes = new byte[(int)expectedLength];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int count = stream.Read(
                    bytes,
                    offset,
                    bytes.Length - offset);
                if (count <= 0)
                {
                    Reject(fieldPath + ".retainedBudget", "sidecar changed after pre-scan");
                }

                offset += count;
            }

            // One extra ReadByte must return -1, proving the stream ended exactly at the
            // pre-scanned length.
            if (stream.ReadByte() != -1)
            {
                Reject(fieldPath + ".retainedBudget", "sidecar changed after pre-scan");
            }

            return bytes;
        }

        /// <summary>
        /// Requires a JSON string of nonzero length. Whitespace-only text passes here but is
        /// rejected later by CanonicalPath.
        /// </summary>
        private static string ReadPathText(JObject root, string key)
        {
            string value = ReadString(root, key, "$request." + key);
            if (value.Length == 0)
            {
                Reject("$request." + key, "path is required");
            }

            return value;
        }

        /// <summary>
        /// Canonicalizes the path, requires an existing directory, and rejects reparse points on it
        /// or any ancestor.
        /// </summary>
        private static string ValidateExistingDirectory(string path, string fieldPath)
        {
            string full = CanonicalPath(path, fieldPath);
            if (!Directory.Exists(full))
            {
                Reject(fieldPath, "directory does not exist");
            }

            CheckAncestorsForReparse(full, fieldPath);
            return full;
        }

        private static string ValidateExistingFile(string path, string fieldPath)
        {
            string full = CanonicalPath(path, fieldPath);
            if (!File.Exists(full))
            {
                Reject(fieldPath, "file does not exist");
            }

            CheckAncestorsForReparse(full, fieldPath);
            return full;
        }

        /// <summary>
        /// The output itself does not exist yet, so the reparse-point walk starts at its parent
        /// directory.
        /// </summary>
        private static string ValidateFreshOutput(string path, string fieldPath)
        {
            string full = CanonicalPath(path, fieldPath);
            if (File.Exists(full) || Directory.Exists(full))
            {
                Reject(fieldPath, "output path must be fresh");
            }

            string parent = Path.GetDirectoryName(full);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            {
                Reject(fieldPath, "output parent directory must exist");
            }

            CheckAncestorsForReparse(parent, fieldPath);
            return full;
        }

        /// <summary>
        /// Order of checks: blank text, device and UNC prefixes on the slash-normalized raw text,
        /// embedded NUL, fully qualified, then GetFullPath and trailing-separator trimming. The
        /// returned form is what the overlap and alias comparisons use.
        /// </summary>
        private static string CanonicalPath(string path, string fieldPath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Reject(fieldPath, "path is required");
            }

            // Reject device and UNC namespaces before any platform-specific normalization can remove them.
            string normalizedPrefix = path.Replace('\\', '/');
            // With backslashes mapped to slashes, "\\\\server\\share" becomes "//server/share" and
            // is rejected. "//" alone already covers the "//?" and "//." forms.
            if (normalizedPrefix.StartsWith("//", StringComparison.Ordinal)
                || normalizedPrefix.StartsWith("/?/", StringComparison.Ordinal)
                || normalizedPrefix.StartsWith("/./", StringComparison.Ordinal)
                || normalizedPrefix.StartsWith("//?", StringComparison.Ordinal)
                || normalizedPrefix.StartsWith("//.", StringComparison.Ordinal))
            {
                Reject(fieldPath, "UNC and device paths are forbidden");
            }

            if (path.IndexOf('\0') >= 0)
            {
                Reject(fieldPath, "path contains a null character");
            }

            if (!IsFullyQualified(path))
            {
                Reject(fieldPath, "path must be fully qualified");
            }

            string full;
            try
            {
                // GetFullPath resolves "." and ".." segments, so "C:\\a\\..\\b" becomes "C:\\b"
                // before the overlap checks see it.
                full = Path.GetFullPath(path);
            }
            catch (Exception exception)
            {
                throw new StaticModelReplayContractException(fieldPath, "invalid path: " + exception.Message);
            }

            return TrimPath(full);
        }

        /// <summary>
        /// Walks from the path up to its root. Each existing entry whose attributes include
        /// ReparsePoint (such as a symbolic link or junction) causes rejection. The loop ends when
        /// GetDirectoryName returns null or empty at the root, or returns its input unchanged.
        /// </summary>
        private static void CheckAncestorsForReparse(string path, string fieldPath)
        {
            string current = path;
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current))
                    && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    Reject(fieldPath, "path has a reparse-point ancestor");
                }

                string parent = Path.GetDirectoryName(current);
                if (string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = parent;
            }
        }

        /// <summary>
        /// Symmetric: rejects when either path equals or contains the other.
        /// </summary>
        private static void RequireDisjoint(string first, string second, string firstPath, string secondPath)
        {
            if (IsSameOrAncestor(first, second) || IsSameOrAncestor(second, first))
            {
                Reject(firstPath, "path overlaps " + secondPath);
            }
        }

        /// <summary>
        /// Compares all pairs, n(n−1)/2 checks, with OrdinalIgnoreCase. For the six paths passed
        /// here that is 15 comparisons.
        /// </summary>
        private static void RejectAliases(IEnumerable<string> paths)
        {
            string[] values = paths.ToArray();
            for (int index = 0; index < values.Length; index++)
            {
                for (int other = index + 1; other < values.Length; other++)
                {
                    if (string.Equals(values[index], values[other], StringComparison.OrdinalIgnoreCase))
                    {
                        Reject("$paths", "paths alias after case and separator normalization");
                    }
                }
            }
        }

        /// <summary>
        /// Appends a separator before the prefix test so "C:\\data" is not taken as an ancestor of
        /// "C:\\database". A root such as "C:\\" already ends in a separator and is used as is.
        /// </summary>
        private static bool IsSameOrAncestor(string parent, string child)
        {
            if (string.Equals(parent, child, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string normalized = TrimPath(parent);
            string prefix = normalized.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                            || normalized.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                        ? normalized
                        : normalized + Path.DirectorySeparatorChar;
            return child.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Requires a rooted path with a nonempty root. For a two-character drive root such as
        /// "C:", the third character must be a separator, so "C:foo" is rejected while "C:\\foo"
        /// passes.
        /// </summary>
        private static bool IsFullyQualified(string path)
        {
            if (!Path.IsPathRooted(path))
            {
                return false;
            }

            string root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }

            if (root.Length == 2 && root[1] == ':')
            {
                if (path.Length < 3
                    || (path[2] != Path.DirectorySeparatorChar && path[2] != Path.AltDirectorySeparatorChar))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Strips trailing separators but never cuts into the root. For example, "/a/b//" becomes
        /// "/a/b", while "/" and "C:\\" are returned unchanged.
        /// </summary>
        private static string TrimPath(string path)
        {
            string root = Path.GetPathRoot(path) ?? string.Empty;
            int end = path.Length;
            while (end > root.Length
                   && (path[end - 1] == Path.DirectorySeparatorChar || path[end - 1] == Path.AltDirectorySeparatorChar))
            {
                end--;
            }

            return end == path.Length ? path : path.Substring(0, end);
        }

        /// <summary>
        /// Same integer rules as ReadIntValue, but it looks up the member by key and includes the
        /// conversion message on failure.
        /// </summary>
        private static int ReadInteger(JObject root, string key, string path, int minimum, int maximum)
        {
            var token = root[key];
            if (token == null || token.Type != JTokenType.Integer)
            {
                Reject(path, "expected an integer");
            }

            long value;
            try
            {
                value = token.Value<long>();
            }
            catch (Exception ex)
            {
                throw new StaticModelReplayContractException(path, "integer is out of range: " + ex.Message);
            }

            if (value < minimum || value > maximum)
            {
                Reject(path, "integer is out of range");
            }

            return checked((int)value);
        }

        private static string ReadString(JObject root, string key, string path)
        {
            return TokenString(root[key], path);
        }

        /// <summary>
        /// Requires a JSON string token. The empty string is accepted, and callers add any length
        /// rules.
        /// </summary>
        private static string TokenString(JToken token, string path)
        {
            if (token == null || token.Type != JTokenType.String)
            {
                Reject(path, "expected a string");
            }

            return token.Value<string>();
        }

        /// <summary>
        /// Rejects missing, non-string, empty and whitespace-only values.
        /// </summary>
        private static void RequireNonEmptyString(JToken token, string path)
        {
            if (token == null || token.Type != JTokenType.String || string.IsNullOrWhiteSpace(token.Value<string>()))
            {
                Reject(path, "expected a nonempty string");
            }
        }

        /// <summary>
        /// Reads the member as a string and requires an exact ordinal match with the expected
        /// literal.
        /// </summary>
        private static void RequireLiteral(JObject root, string key, string path, string expected)
        {
            if (!string.Equals(ReadString(root, key, path), expected, StringComparison.Ordinal))
            {
                Reject(path, "unsupported profile");
            }
        }

        /// <summary>
        /// Two passes: unknown names are reported first, then missing required ones. Duplicate
        /// entries in expected collapse in the set and do not change the result.
        /// </summary>
        private static void RequireExactFields(JObject value, string path, params string[] expected)
        {
            var names = new HashSet<string>(expected, StringComparer.Ordinal);
            foreach (var property in value.Properties())
            {
                if (!names.Contains(property.Name))
                {
                    Reject(path + "." + property.Name, "unknown field");
                }
            }

            foreach (string field in expected)
            {
                if (value.Property(field, StringComparison.Ordinal) == null)
                {
                    Reject(path + "." + field, "required field is missing");
                }
            }
        }

        /// <summary>
        /// Exactly 64 characters from 0-9 and a-f, so uppercase hex, prefixes or whitespace are
        /// rejected.
        /// </summary>
        private static void RequireSha256(string value, string path)
        {
            if (value == null || value.Length != 64 || value.Any(character => (character < '0' || character > '9') && (character < 'a' || character > 'f')))
            {
                Reject(path, "expected a lowercase 64-character SHA-256");
            }
        }

        /// <summary>
        /// Checks the shape first so a malformed value reports the shape error rather than a
        /// mismatch.
        /// </summary>
        private static void RequireSha256Match(string actual, string expected, string path)
        {
            RequireSha256(actual, path);
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
            {
                Reject(path, "does not match model sidecar bytes");
            }
        }

        private static string Sha256(byte[] bytes)
        {
            using (var digest = SHA256.Create())
            {
                return string.Concat(Enumerable.Select(
                    digest.ComputeHash(bytes),
                    value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Sets endInclusive to origin + budget and returns the Position delta. For example, origin
        /// 100 with budget 10 allows writes to end at 110, and writing 10 bytes returns 10. A
        /// non-seekable stream returns -1.
        /// </summary>
        private static long WriteCanonical(
            JToken token,
            Stream destination,
            long budget,
            string fieldPath)
        {
            long origin = destination.CanSeek ? destination.Position : 0L;
            long endInclusive = checked(origin + budget);

            WriteCanonicalToken(token, destination, endInclusive, fieldPath);
            if (!destination.CanSeek)
            {
                return -1L;
            }

            return destination.Position - origin;
        }

        /// <summary>
        /// Mirrors WriteCanonicalToken exactly: ordinal member order, commas, quoted names with a
        /// colon, and scalars via ToString(Formatting.None). For example, {"b":1,"a":true} measures
        /// 2 + (4+4) + 1 + (4+1) = 16, which is the length of {"a":true,"b":1}.
        /// </summary>
        private static long MeasureCanonical(JToken token, string fieldPath)
        {
            if (token is JObject value)
            {
                long count = 2; // braces
                bool first = true;
                foreach (var property in value.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    if (!first)
                    {
                        count = checked(count + 1L);
                    }
                    first = false;
                    count = checked(
                        count
                        + Utf8Size(JsonConvert.ToString(property.Name) + ":")
                        + MeasureCanonical(property.Value, fieldPath + "." + property.Name));
                }

                return count;
            }

            if (token is JArray values)
            {
                long count = 2; // brackets
                for (int index = 0; index < values.Count; index++)
                {
                    if (index > 0)
                    {
                        count = checked(count + 1L);
                    }

                    count = checked(
                        count
                        + MeasureCanonical(
                            values[index],
                            fieldPath + "[" + index + "]"));
                }

                return count;
            }

            // Float values in a tree built directly in code may be NaN or infinity, so they are
            // rechecked here even after a text pre-scan.
            if (token.Type == JTokenType.Float)
            {
                double number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    Reject(fieldPath, "non-finite numbers are forbidden");
                }
            }

            return Utf8Size(token.ToString(Formatting.None));
        }

        /// <summary>
        /// Strict UTF-8 byte count. Unpaired surrogates are rejected under "$canonical" whatever
        /// path the caller was measuring.
        /// </summary>
        private static int Utf8Size(string value)
        {
            try
            {
                return new UTF8Encoding(false, true).GetByteCount(value);
            }
            catch (EncoderFallbackException)
            {
                Reject("$canonical", "invalid Unicode text");
                return 0;
            }
        }

        /// <summary>
        /// Recursive writer matching MeasureCanonical chunk for chunk. Each chunk is budget-checked
        /// before it is written.
        /// </summary>
        private static void WriteCanonicalToken(JToken token, Stream destination, long endInclusive, string fieldPath)
        {
            if (token is JObject value)
            {
                WriteChunk("{", destination, endInclusive, fieldPath);
                bool first = true;
                foreach (var property in value.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    if (!first)
                    {
                        WriteChunk(",", destination, endInclusive, fieldPath);
                    }

                    first = false;
                    WriteChunk(JsonConvert.ToString(property.Name) + ":", destination, endInclusive, fieldPath);
                    WriteCanonicalToken(property.Value, destination, endInclusive, fieldPath + "." + property.Name);
                }

                WriteChunk("}", destination, endInclusive, fieldPath);
                return;
            }

            if (token is JArray values)
            {
                WriteChunk("[", destination, endInclusive, fieldPath);
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                    {
                        WriteChunk(",", destination, endInclusive, fieldPath);
                    }

                    WriteCanonicalToken(values[i], destination, endInclusive, fieldPath + "[" + i + "]");
                }

                WriteChunk("]", destination, endInclusive, fieldPath);
                return;
            }

            if (token.Type == JTokenType.Float)
            {
                double number = token.Value<double>();
                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    Reject(fieldPath, "non-finite numbers are forbidden");
                }
            }

            WriteChunk(token.ToString(Formatting.None), destination, endInclusive, fieldPath);
        }

        /// <summary>
        /// Encodes the chunk and checks that the write would stay within endInclusive before
        /// calling Write. A rejected chunk writes nothing, but chunks written earlier remain in the
        /// destination.
        /// </summary>
        private static void WriteChunk(string value, Stream destination, long endInclusive, string fieldPath)
        {
            byte[] bytes;
            try
            {
                bytes = new UTF8Encoding(false, true).GetBytes(value);
            }
            catch (EncoderFallbackException)
            {
                Reject(fieldPath, "invalid Unicode text");
                return;
            }

            long origin = destination.CanSeek ? destination.Position : 0L;
            if (origin + bytes.Length > endInclusive)
            {
                Reject(fieldPath, "canonical payload exceeds byte budget");
            }

            destination.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The single failure path for the whole class. It always throws, which is why callers
        /// follow it with unreachable returns.
        /// </summary>
        private static void Reject(string path, string reason)
        {
            throw new StaticModelReplayContractException(path, reason);
        }
    }
}
