/*
 * Replays a captured finite static-model lighting publication as a coroutine and records the
 * outcome as a canonical JSON report. Before any work starts, Run checks the scene, the bundle,
 * the build identity and three input sidecars, and it passes a recheck of them to the probe for
 * use at later boundaries. It then drives the probe's replay enumerator. Afterwards it inventories
 * the output directory and writes report.json. A success report is streamed in fragments to a
 * temporary file, read back byte for byte and then moved into place. A failure report is validated
 * and written in canonical form. ValidateReport is the one schema gate for read-back, for the
 * streamed target-free clone and for the failure path. Output files plus report text share one 32
 * MiB ceiling, and a report may carry at most 4096 targets.
 */
namespace IxdeZa.Bootstrap
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using VoxelPlay;

    public static class IxdeZaStaticModelReplay
    {
        /// <summary>
        /// 32L &lt;&lt; 20 is 33,554,432 bytes. This ceiling is shared by all inventoried output
        /// files together with the report's own UTF-8 bytes.
        /// </summary>
        private const long HardArtifactBytes = 32L << 20;

        /// <summary>
        /// Upper bound on target observations in a report. ValidateReport applies it both to a
        /// parsed targets array and to a streamed target count.
        /// </summary>
        private const int HardTargets = 4096;

        /// <summary>
        /// Uses reflection, including non-public members, to read three dictionary fields and
        /// requires each to be an IDictionary with no entries. It then requires that no
        /// VoxelPlaceholder exists, including inactive ones.
        /// </summary>
        internal static void ValidateEmptyEntry(VoxelPlayEnvironment environment)
        {
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            foreach (string name in new[] { "cachedChunks", "bakedMeshes", "bakedMeshesWithGather" })
            {
                FieldInfo field = typeof(VoxelPlayEnvironment).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The loop continues only for a field that exists and holds an empty dictionary. A
                // missing field, a non-dictionary value or any entry falls through to the throw.
                if (field != null && field.GetValue(environment) is System.Collections.IDictionary caches && caches.Count == 0) continue;
                throw new InvalidDataException("Static-model replay requires an empty entry cache: " + name);
            }
            VoxelPlaceholder[] entryModels = UnityEngine.Object.FindObjectsByType<VoxelPlaceholder>(FindObjectsInactive.Include);
            if (entryModels.Length != 0) throw new InvalidDataException("Static-model replay requires no preexisting model instances.");
        }

        /// <summary>
        /// The request keys must equal the expected model coverage keys element by element, in the
        /// same order, with ordinal comparison. For example ["a","b"] against ["b","a"] fails. A
        /// null list or null expectation also fails.
        /// </summary>
        internal static void ValidateCoverage(IReadOnlyList<string> keys, StaticModelExpectedInputs expected)
        {
            if (keys == null || expected == null || !expected.Model.Coverage.Select(row => row.Key).SequenceEqual(keys, StringComparer.Ordinal)) throw new InvalidDataException("Static-model request key coverage differs from expected sidecars.");
        }

        /// <summary>
        /// Both the bootstrap assembly hash and the native build identity in the bundle provenance
        /// must equal the values computed for this process. The bootstrap hash is returned so Run
        /// can store it as buildIdentity and compare it again at each boundary.
        /// </summary>
        internal static string ValidateBuildIdentity(IxdeZaFiniteLightingBundle.Provenance provenance)
        {
            string bootstrap = IxdeZaFiniteLightingReplayProbe.ComputeBootstrapAssemblySha256();
            if (provenance == null || provenance.bootstrapAssemblySha256 != bootstrap || provenance.nativeBuildIdentity != IxdeZaFiniteLightingReplayProbe.ComputeNativeBuildIdentity()) throw new InvalidDataException("Static-model bundle build/bootstrap provenance differs from this process.");
            return bootstrap;
        }

        /// <summary>
        /// Hashes the three sidecars, each with its own size ceiling: 4 MiB for emitter and 64 MiB
        /// each for model and render. Run takes this snapshot at admission and recomputes it in the
        /// boundary check, where any byte change makes the DeepEquals comparison fail.
        /// </summary>
        private static JObject InputHashes(StaticModelReplayRequest request)
        {
            return new JObject
            {
                ["emitter"] = HashFile(request.ExpectedEmitterInputsFile, 4L << 20),
                ["model"] = HashFile(request.ExpectedModelInputsFile, 64L << 20),
                ["render"] = HashFile(request.ExpectedRenderInputsFile, 64L << 20)
            };
        }

        /// <summary>
        /// Rejects an empty file or one longer than maximum, then returns the SHA-256 as 64
        /// lowercase hex characters. FileShare.Read lets other readers keep the file open during
        /// hashing.
        /// </summary>
        private static string HashFile(string path, long maximum)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 1L || stream.Length > maximum) throw new InvalidDataException("Replay file outside byte bound: " + path);
                using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(stream).Select(value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// The seven property names written here are exactly the set that ValidateReport requires
        /// of each phase entry.
        /// </summary>
        private static JObject Receipt(StaticModelPhaseReceipt value)
        {
            return new JObject { ["phase"] = value.Phase, ["complete"] = value.Complete, ["readSetBefore"] = value.ReadSetBefore, ["readSetAfter"] = value.ReadSetAfter, ["targetCount"] = value.TargetCount, ["artifactBytes"] = value.ArtifactBytes, ["failure"] = value.Failure };
        }

        /// <summary>
        /// Builds the whole success report in memory from JsonUtility output, canonicalizes it, and
        /// then passes the text back through ReadReport with the observations as the census. The
        /// returned string has therefore passed schema validation and target comparison. Run writes
        /// files through WriteSuccessfulReportFile instead.
        /// </summary>
        internal static string WriteSuccessfulReport(
            string headerJson,
            StaticModelGatherPlan plan,
            StaticModelPublicationResult result)
        {
            // The plan's target ids and the observations' targets must match one for one in the
            // same order. A missing, extra or reordered target throws before any JSON is built.
            if (plan == null || result == null || !result.Success || !plan.OrderedTargets.Select(row => row.Id).SequenceEqual(result.TargetObservations.Select(row => row.Target))) throw new InvalidDataException("Successful report requires the complete ordered preflight/publication census.");
            JObject root = StaticModelReplayContracts.LoadScannedCanonicalObject(headerJson, "$reportHeader");
            // The preflight receipt uses the plan digest as both read-set values and charges zero
            // artifact bytes. ValidateReport then requires the publication receipt to carry that
            // same digest in both of its slots.
            root["phases"] = new JArray(
                Receipt(new StaticModelPhaseReceipt("preflight", true, plan.ReadSetDigest, plan.ReadSetDigest, plan.OrderedTargets.Count, 0, "")),
                Receipt(result.CompletionReceipt));
            root["completion"] = new JObject
            {
                ["publication"] = JObject.Parse(JsonUtility.ToJson(result.NativePublication)),
                ["hookSnapshotSha256"] = result.HookSnapshotSha256,
                ["pendingTreeCount"] = result.PendingTreeCount
            };
            root["targets"] = new JArray(result.TargetObservations
                .Select(row => JObject.Parse(IxdeZaStaticModelWireWriter.WriteTargetObservation(row))));
            root["success"] = true;
            root["failure"] = "";
            string report = StaticModelReplayContracts.CanonicalJson(root);
            // The return value is discarded. The call serves only to throw when the text fails the
            // schema or its targets differ from the observations.
            ReadReport(report, result.TargetObservations);
            return report;
        }

        /// <summary>
        /// Streams the report into a uniquely named temporary file beside path while counting UTF-8
        /// bytes against remainingBytes, and flushes it to disk. It then enumerates the fragments a
        /// second time and compares them with the file contents before moving the file to path. The
        /// whole report is never held as one string or byte array.
        /// </summary>
        internal static void WriteSuccessfulReportFile(
            string headerJson,
            StaticModelGatherPlan plan,
            StaticModelPublicationResult result,
            string path,
            long remainingBytes)
        {
            // 32L << 20 matches HardArtifactBytes. A negative budget or one above the ceiling is
            // rejected before any file is created.
            if (remainingBytes < 0 || remainingBytes > 32L << 20) throw new InvalidDataException("Invalid remaining report artifact budget.");
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            if (File.Exists(path)) throw new InvalidDataException("Report output must be fresh.");
            try
            {
                long written = 0L;
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    foreach (string fragment in SuccessfulReportFragments(headerJson, plan, result))
                    {
                        // No BOM is written, and throwOnInvalid makes an unpaired surrogate throw
                        // instead of being silently replaced.
                        byte[] bytes = new UTF8Encoding(false, true).GetBytes(fragment);
                        // Written as a subtraction so the sum cannot overflow. For example, with
                        // remainingBytes 1000 and written 900, a 150-byte fragment exceeds the 100
                        // bytes left and throws.
                        if (bytes.Length > remainingBytes - written) throw new InvalidDataException("Combined report and output files exceed the byte budget.");
                        output.Write(bytes, 0, bytes.Length);
                        written += bytes.Length;
                    }
                    // Flush(true) asks the operating system to push the data to disk, so the
                    // readback checks what was persisted.
                    output.Flush(true);
                }
                using (FileStream input = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // This second enumeration re-runs every check and regenerates each fragment,
                    // so the file is compared against fresh output rather than a retained copy.
                    foreach (string fragment in SuccessfulReportFragments(headerJson, plan, result))
                    {
                        byte[] expected = new UTF8Encoding(false, true).GetBytes(fragment);
                        // The buffer is at most 8192 bytes. An empty fragment gets a zero-length
                        // buffer and skips the read loop.
                        byte[] actual = new byte[Math.Min(8192, expected.Length)];
                        int position = 0;
                        while (position < expected.Length)
                        {
                            int count = Math.Min(actual.Length, expected.Length - position);
                            int read = input.Read(actual, 0, count);
                            if (read == 0) throw new InvalidDataException("Truncated report readback.");
                            for (int index = 0; index < read; index++)
                                if (actual[index] != expected[position + index]) throw new InvalidDataException("Report readback differs from final census.");
                            position += read;
                        }
                    }
                    // After the last fragment, the stream must sit exactly at the written count,
                    // and one more ReadByte must report end of file.
                    if (input.Position != written || input.ReadByte() != -1) throw new InvalidDataException("Report readback has extra bytes.");
                }
                // The move happens only after a clean readback. The finally then finds no
                // temporary file, while on any exception it deletes the partial file.
                File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Lazy iterator: none of its checks run until the first MoveNext. It builds a target-free
        /// report, splits the native publication into per-field JSON, validates the clone with the
        /// streamed target count, and yields JSON text property by property in ordinal order.
        /// Targets and publication fields are serialized one at a time, and every enumeration
        /// repeats the entire computation.
        /// </summary>
        private static IEnumerable<string> SuccessfulReportFragments(
            string headerJson,
            StaticModelGatherPlan plan,
            StaticModelPublicationResult result)
        {
            if (plan == null || result == null || !result.Success || !plan.OrderedTargets.Select(row => row.Id).SequenceEqual(result.TargetObservations.Select(row => row.Target))) throw new InvalidDataException("Successful report requires the complete ordered preflight/publication census.");
            StaticModelReplayContracts.MeasureCanonicalJson(headerJson, "$reportHeader", 56L << 20);
            // The canonical header and scalar receipts are always retained.  Retain a census estimate before allocating
            // native JsonUtility text, then use a budgeted JsonTextReader: malformed maximum-size text fails before a
            // whole-object parse, while valid output remains within the declared resident publication bound.
            JObject report = StaticModelReplayContracts.LoadScannedCanonicalObject(headerJson, "$reportHeader");
            report["phases"] = new JArray(
                Receipt(new StaticModelPhaseReceipt("preflight", true, plan.ReadSetDigest, plan.ReadSetDigest, plan.OrderedTargets.Count, 0, "")),
                Receipt(result.CompletionReceipt));
            // The plan and result graph is costed before JsonUtility allocates the publication
            // text. An oversized census therefore fails before that allocation.
            long census = EstimateReportCensusRetained(plan, result);
            string publicationJson = JsonUtility.ToJson(result.NativePublication);
            long nativeTextBytes = Encoding.UTF8.GetByteCount(publicationJson);
            // Example: 1 MiB of native text, a 2 MiB census and 100 targets give 8,388,608 +
            // 8,388,608 + 2,097,152 + 51,200 + 65,536 = 18,991,104 bytes, which is under the 64
            // MiB limit.
            long retained = checked((nativeTextBytes * 8L) + (8L << 20) + census + ((long)result.TargetObservations.Count * 512L) + 65536L);
            if (retained > 64L << 20) throw new InvalidDataException("Native publication text exceeds retained diagnostic budget.");
            // Ordinal sorting fixes the field order used both in the validated clone and in the
            // streamed publication object.
            SortedDictionary<string, string> native = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // DateParseHandling.None keeps date-like strings as plain strings, and MaxDepth 128
            // rejects deeper nesting while reading.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(publicationJson)) { DateParseHandling = DateParseHandling.None, MaxDepth = 128 })
            {
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new InvalidDataException("Missing native publication.");
                while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType != JsonToken.PropertyName) throw new InvalidDataException("Invalid native publication field.");
                    string name = (string)reader.Value;
                    // A repeated property name is rejected. The extra Read moves the reader from
                    // the name onto its value, and hitting end of input there throws.
                    if (native.ContainsKey(name) || !reader.Read()) throw new InvalidDataException("Duplicate or missing native publication field.");
                    using (StringWriter text = new StringWriter(CultureInfo.InvariantCulture))
                    using (JsonTextWriter writer = new JsonTextWriter(text))
                    {
                        // WriteToken copies the current value, including a whole nested object or
                        // array, as compact JSON text for this one field.
                        writer.WriteToken(reader);
                        writer.Flush();
                        native.Add(name, text.ToString());
                    }
                }
                // The loop must have stopped on the closing brace, and nothing may follow it in
                // the text.
                if (reader.TokenType != JsonToken.EndObject || reader.Read()) throw new InvalidDataException("Invalid native publication terminator.");
            }
            // Drops the whole-text reference so only the per-field strings stay reachable.
            publicationJson = null;
            // Keep both final fragments and the canonical JObject tree resident: peak native storage is two UTF-16 text
            // copies, both integer DOM trees, and the independently counted maximum census.
            retained = checked((nativeTextBytes * 4L) + (8L << 20) + census + ((long)result.TargetObservations.Count * 512L) + 65536L);
            JObject fragments = new JObject();
            foreach (KeyValuePair<string, string> @field in native)
            {
                // The clone fully parses only the "after" field and scalar fields, meaning text
                // that does not start with '{' or '['. Other object and array fields appear as
                // null, so Exact still sees every key. The streamed output below re-parses and
                // writes the real value of every field.
                if (@field.Key == "after" || (@field.Value.Length != 0 && @field.Value[0] != '{' && @field.Value[0] != '['))
                    fragments[@field.Key] = FragmentValue(@field.Value, retained);
                else
                    fragments[@field.Key] = JValue.CreateNull();
            }
            report["completion"] = new JObject
            {
                ["publication"] = fragments,
                ["hookSnapshotSha256"] = result.HookSnapshotSha256,
                ["pendingTreeCount"] = result.PendingTreeCount
            };
            // The structural header's empty target array remains resident while this target-free clone is validated.
            report["targets"] = new JArray();
            report["success"] = true;
            report["failure"] = "";
            // Passing 0 for the byte count and the real target count lets the header, receipts,
            // publication checks and file inventory be validated while the targets array stays
            // empty.
            ValidateReport(report, 0L, result.TargetObservations.Count);

            // Sums the sizes in the header's file inventory. In Run this inventory comes from
            // CollectFiles.
            long fileBytes = ((JArray)report["files"]).Sum(row => (long)row["size"]);
            long emittedBytes = 0L;
            // Emitted report bytes are charged against the space the files leave. For example, 30
            // MiB of files leaves 2 MiB for report text, and the throw stops the stream mid-way.
            foreach (string fragment in ReportFragments())
            {
                emittedBytes = checked(emittedBytes + Encoding.UTF8.GetByteCount(fragment));
                if (emittedBytes > HardArtifactBytes - fileBytes) throw new InvalidDataException("Combined report and output files exceed the byte budget.");
                yield return fragment;
            }
            // Writes the root object by hand in ordinal property order. Targets and publication
            // fields are emitted piece by piece rather than from a resident tree.
            IEnumerable<string> ReportFragments()
            {
                yield return "{";
                bool first = true;
                foreach (JProperty property in report.Properties().OrderBy(row => row.Name, StringComparer.Ordinal))
                {
                    if (!first) yield return ",";
                    first = false;
                    yield return JsonConvert.ToString(property.Name) + ":";
                    if (property.Name == "completion")
                    {
                        // The literal keys hookSnapshotSha256, pendingTreeCount and publication
                        // are already in ordinal order.
                        yield return "{\"hookSnapshotSha256\":" + JsonConvert.ToString(result.HookSnapshotSha256) + ",\"pendingTreeCount\":" + result.PendingTreeCount.ToString(CultureInfo.InvariantCulture) + ",\"publication\":{";
                        bool firstField = true;
                        foreach (KeyValuePair<string, string> @field in native)
                        {
                            if (!firstField) yield return ",";
                            firstField = false;
                            yield return JsonConvert.ToString(@field.Key) + ":";
                            // Each field is re-parsed through FragmentValue and canonicalized, so
                            // the streamed value comes from canonical serialization rather than
                            // the raw JsonUtility text.
                            yield return StaticModelReplayContracts.CanonicalJson(FragmentValue(@field.Value, retained));
                        }
                        yield return "}}";
                    }
                    else if (property.Name == "targets")
                    {
                        yield return "[";
                        // Identities are tracked during streaming, so a repeated target throws
                        // mid-write, and the caller then deletes its temporary file.
                        HashSet<StaticModelTargetId> identities = new HashSet<StaticModelTargetId>();
                        for (int index = 0; index < result.TargetObservations.Count; index++)
                        {
                            StaticModelTargetObservation value = result.TargetObservations[index];
                            if (!identities.Add(value.Target)) throw new InvalidDataException("Duplicated report target.");
                            string json = IxdeZaStaticModelWireWriter.WriteTargetObservation(value);
                            // Each target's text is size-checked. It must also reproduce itself
                            // exactly after being read and written again, or streaming stops.
                            StaticModelReplayContracts.MeasureCanonicalJson(json, "$report.targets", retained);
                            if (IxdeZaStaticModelWireWriter.WriteTargetObservation(StaticModelReplayContracts.ReadTargetObservationJson(json)) != json)
                                throw new InvalidDataException("Serialized target differs from final sample/stream census.");
                            if (index != 0) yield return ",";
                            yield return json;
                        }
                        yield return "]";
                    }
                    else
                    {
                        yield return StaticModelReplayContracts.CanonicalJson(property.Value);
                    }
                }
                yield return "}";
            }
        }

        /// <summary>
        /// Wraps the raw value in an object so a scalar or array can go through the object-only
        /// canonical loader. For example, raw 3 becomes {"value":3}, and the JValue 3 is returned.
        /// </summary>
        private static JToken FragmentValue(string raw, long retained)
        {
            string fragment = "{\"value\":" + raw + "}";
            StaticModelReplayContracts.MeasureCanonicalJson(fragment, "$report.fragment", retained);
            return StaticModelReplayContracts.LoadScannedCanonicalObject(fragment, "$report.fragment")["value"];
        }

        /// <summary>
        /// Estimates retained memory by walking plan and result through reflection. Each
        /// non-primitive node costs 256 bytes, each string character costs 4, and each enumerable
        /// item costs 16. Public instance fields are followed unless marked NonSerialized. Public
        /// readable non-indexed properties are followed only for types in IxdeZa.Bootstrap. For
        /// example, the string "abc" costs 256 + 12 = 268. Unity objects, primitives, enums and
        /// decimals cost nothing.
        /// </summary>
        private static long EstimateReportCensusRetained(StaticModelGatherPlan plan, StaticModelPublicationResult result)
        {
            HashSet<object> seen = new HashSet<object>(new ReportReferenceComparer());
            long total = 0L;
            void Charge(long bytes)
            {
                total = checked(total + bytes);
                // The running total is checked after every charge, so a huge graph stops as soon
                // as it passes 64 MiB instead of being walked to the end.
                if (total > 64L << 20) throw new InvalidDataException("Report census exceeds retained diagnostic budget.");
            }
            void Visit(object value, int depth)
            {
                if (value == null || value is UnityEngine.Object) return;
                Type type = value.GetType();
                if (type.IsPrimitive || type.IsEnum || value is decimal) return;
                if (depth > 64) throw new InvalidDataException("Report census nesting exceeds bound.");
                // Each reference object is charged only once, so shared or cyclic graphs
                // terminate. Value types are not deduplicated because every boxing creates a new
                // reference.
                if (!type.IsValueType && !seen.Add(value)) return;
                // Account for object headers, including empty objects and structs, while preserving the explicit ceiling.
                Charge(256);
                // Strings return here before the IEnumerable branch, which would otherwise charge
                // each character as an item.
                if (value is string text) { Charge(checked(4L * text.Length)); return; }
                if (value is System.Collections.IEnumerable enumerable)
                {
                    foreach (object item in enumerable) { Charge(16); Visit(item, depth + 1); }
                    return;
                }
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (!Attribute.IsDefined(field, typeof(NonSerializedAttribute))) Visit(field.GetValue(value), depth + 1);
                if (type.Namespace == "IxdeZa.Bootstrap")
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        if (property.CanRead && property.GetIndexParameters().Length == 0) Visit(property.GetValue(value), depth + 1);
            }
            Visit(plan, 0); Visit(result, 0);
            return total;
        }

        /// <summary>
        /// Compares by object identity and ignores any overridden Equals or GetHashCode. Two
        /// distinct objects with equal values are therefore both charged.
        /// </summary>
        private sealed class ReportReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object value) { return RuntimeHelpers.GetHashCode(value); }
        }

        /// <summary>
        /// Lists only the top-level files, sorted ordinally by name, and hashes each one while
        /// keeping a running total at or below 32 MiB. It throws on a reparse point or an existing
        /// report.json. The ordinal order matches the strictly increasing order that ValidateReport
        /// requires.
        /// </summary>
        private static JArray CollectFiles(string directory, out long total)
        {
            JArray files = new JArray();
            total = 0L;
            foreach (string path in Directory.GetFiles(directory).OrderBy(Path.GetFileName, StringComparer.Ordinal))
            {
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || Path.GetFileName(path) == "report.json") throw new InvalidDataException("Unexpected output alias or prior report.");
                long bytes = new FileInfo(path).Length;
                total = checked(total + bytes);
                if (total > 32L << 20) throw new InvalidDataException("Replay files exceed aggregate 32 MiB artifact budget.");
                // HashFile rejects zero-length files, which fits ValidateReport's rule that every
                // listed size is positive.
                files.Add(new JObject { ["path"] = Path.GetFileName(path), ["size"] = bytes, ["sha256"] = HashFile(path, 32L << 20) });
            }
            return files;
        }

        /// <summary>
        /// The real UTF-8 length of the report is passed on, so the report text counts against the
        /// combined budget together with the listed files.
        /// </summary>
        public static JObject ReadReport(string json)
        {
            StaticModelReplayContracts.MeasureCanonicalJson(json, "$report");
            return ValidateReport(StaticModelReplayContracts.LoadScannedCanonicalObject(json, "$report"), Encoding.UTF8.GetByteCount(json));
        }

        /// <summary>
        /// Checks the exact header keys and values, hash formats, the target count and uniqueness,
        /// the success or failure invariants, and the file inventory. When streamedTargetCount is
        /// given, that count stands in for the targets array, which must then be empty.
        /// </summary>
        private static JObject ValidateReport(JObject root, long jsonBytes, int? streamedTargetCount = null)
        {
            Exact(root, "schemaVersion", "profile", "runIdentity", "allocationOrder", "processId", "bundleIdentity", "buildIdentity", "inputHashes", "phases", "completion", "targets", "files", "success", "failure");
            if ((int?)root["schemaVersion"] != 1 || (string)root["profile"] != "CapturedFiniteStaticModelPublicationReplayV1" || ((string)root["allocationOrder"] != "forward" && (string)root["allocationOrder"] != "reverse") || root["processId"]?.Type != JTokenType.Integer || (int)root["processId"] <= 0 || root["success"]?.Type != JTokenType.Boolean || root["failure"]?.Type != JTokenType.String) throw new InvalidDataException("Invalid static-model report header.");
            foreach (string name in new[] { "runIdentity", "bundleIdentity", "buildIdentity" }) StaticModelReplayContracts.RequireSha256Value((string)root[name], "$report." + name);
            Exact(root["inputHashes"] as JObject, "emitter", "model", "render");
            foreach (JProperty hash in ((JObject)root["inputHashes"]).Properties()) StaticModelReplayContracts.RequireSha256Value((string)hash.Value, "$report.inputHashes." + hash.Name);
            JArray phases = root["phases"] as JArray, targets = root["targets"] as JArray, files = root["files"] as JArray;
            if (phases == null || targets == null || files == null) throw new InvalidDataException("Missing or oversized report inventories.");
            int targetCount = streamedTargetCount ?? targets.Count;
            // && binds tighter than ||, so the last clause rejects a non-empty targets array only
            // when a streamed count was supplied.
            if (targetCount < 0 || targetCount > HardTargets || streamedTargetCount.HasValue && targets.Count != 0) throw new InvalidDataException("Missing or oversized report inventories.");
            HashSet<StaticModelTargetId> identities = new HashSet<StaticModelTargetId>();
            // Each target is parsed with the wire reader, and a repeated target id is rejected.
            foreach (JToken token in targets)
                if (!identities.Add(StaticModelReplayContracts.ReadTargetObservationJson(token.ToString()).Target)) throw new InvalidDataException("Duplicated report target.");

            bool success = (bool)root["success"];
            if (success)
            {
                // A success report needs an empty failure text, at least one target and exactly
                // the preflight and publication receipts.
                if ((string)root["failure"] != "" || targetCount == 0 || phases.Count != 2) throw new InvalidDataException("Successful replay requires complete nonempty inventories.");
                for (int index = 0; index < phases.Count; index++)
                {
                    Exact(phases[index] as JObject, "phase", "complete", "readSetBefore", "readSetAfter", "targetCount", "artifactBytes", "failure");
                    // Receipts must be named preflight and then publication, be complete, and
                    // carry the target count. Both read-set values in each receipt must equal
                    // preflight's readSetBefore, so the read set stayed the same throughout.
                    if ((string)phases[index]["phase"] != (index == 0 ? "preflight" : "publication") || (bool?)phases[index]["complete"] != true || (int?)phases[index]["targetCount"] != targetCount || (string)phases[index]["failure"] != "" ||
                        (string)phases[index]["readSetBefore"] != (string)phases[0]["readSetBefore"] || (string)phases[index]["readSetAfter"] != (string)phases[0]["readSetBefore"]) throw new InvalidDataException("Incomplete phase receipt or changed read set.");
                    StaticModelReplayContracts.RequireSha256Value((string)phases[index]["readSetBefore"], "$report.phases.readSetBefore");
                    long? artifactBytes = (long?)phases[index]["artifactBytes"];
                    if (!artifactBytes.HasValue || artifactBytes.Value < 0 || artifactBytes.Value > HardArtifactBytes) throw new InvalidDataException("Phase artifact bytes outside bound.");
                }
                JObject completion = root["completion"] as JObject; Exact(completion, "publication", "hookSnapshotSha256", "pendingTreeCount"); StaticModelReplayContracts.RequireSha256Value((string)completion["hookSnapshotSha256"], "$report.completion.hookSnapshotSha256");
                // The publication object must hold exactly the public, non-NonSerialized instance
                // field names of the publication report type.
                JObject publication = completion["publication"] as JObject; string[] publicationFields = typeof(IxdeZaNativeLightingDrain.PublicationReport).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(row => !Attribute.IsDefined(row, typeof(NonSerializedAttribute))).Select(row => row.Name).ToArray(); Exact(publication, publicationFields);
                if ((int?)completion["pendingTreeCount"] != 0 || (bool?)publication["completed"] != true || (string)publication["profile"] != "FiniteStaticModelAttachedPublicationV1" || (string)publication["outcome"] != "publication-queues-drained") throw new InvalidDataException("Incomplete native publication evidence.");
                foreach (string name in new[] { "topologyUnchanged", "boundaryCaptured", "strictServerInputsVerified", "nativeMissingNeighborSelectionVerified" })
                    if (publication[name]?.Type != JTokenType.Boolean || !(bool)publication[name]) throw new InvalidDataException("Unverified native publication invariant: " + name);
                // "after" must have exactly these eight counters, and the loop below requires each
                // to be the integer 0.
                Exact(publication["after"] as JObject, "pendingLightmaps", "renderQueue", "meshQueue", "sunRemoval", "sunSpread", "torchRemoval", "torchSpread", "waterSources");
                foreach (JProperty queue in ((JObject)publication["after"]).Properties())
                    if (queue.Value.Type != JTokenType.Integer || (long)queue.Value != 0L) throw new InvalidDataException("Native publication queue is not drained: " + queue.Name);
            }
            else if (string.IsNullOrWhiteSpace((string)root["failure"]) || targetCount != 0 || phases.Count != 0 || root["completion"].Type != JTokenType.Null)
                throw new InvalidDataException("Failed replay cannot carry partial success.");

            // Each listed file must be a bare name other than report.json, with names strictly
            // ascending in ordinal order and positive sizes whose running total stays within 32
            // MiB.
            string previous = null; long fileBytes = 0L;
            foreach (JToken token in files)
            {
                Exact(token as JObject, "path", "size", "sha256"); string path = (string)token["path"];
                if (string.IsNullOrWhiteSpace(path) || Path.GetFileName(path) != path || path == "report.json" || path.Contains("/") || path.Contains("\\") || previous != null && string.CompareOrdinal(previous, path) >= 0) throw new InvalidDataException("Invalid output file inventory path/order.");
                long? bytes = (long?)token["size"]; if (bytes == null || bytes <= 0) throw new InvalidDataException("Invalid output file size."); fileBytes = checked(fileBytes + bytes.Value);
                if (fileBytes > HardArtifactBytes) throw new InvalidDataException("Output inventory exceeds byte budget.");
                StaticModelReplayContracts.RequireSha256Value((string)token["sha256"], "$report.files.sha256"); previous = path;
            }
            // In the streamed check jsonBytes is 0, so only the files count here. The emitting
            // loop enforces the report text's share separately.
            if (checked(fileBytes + jsonBytes) > HardArtifactBytes) throw new InvalidDataException("Combined report and output files exceed the byte budget.");
            if (success)
            {
                HashSet<string> outputs = new HashSet<string>(files.Select(row => (string)row["path"]), StringComparer.Ordinal);
                // A success report must list these five evidence files and at least one
                // output-*.bin payload.
                foreach (string required in new[] { "drain.json", "emitter-inputs-prepared.json", "emitter-inputs-post-init.json", "emitter-inputs-pre-drain.json", "emitter-inputs-final.json" })
                    if (!outputs.Contains(required)) throw new InvalidDataException("Missing output evidence: " + required);
                if (!outputs.Any(path => path.StartsWith("output-", StringComparison.Ordinal) && path.EndsWith(".bin", StringComparison.Ordinal))) throw new InvalidDataException("Missing final resident payload inventory.");
            }
            return root;
        }

        /// <summary>
        /// Adds to the schema check that the report succeeded and that its targets deep-equal the
        /// census as written by the wire writer, order included.
        /// </summary>
        public static JObject ReadReport(string json, IReadOnlyList<StaticModelTargetObservation> finalCensus)
        {
            if (finalCensus == null) throw new ArgumentNullException(nameof(finalCensus));
            JObject root = ReadReport(json);
            JArray expected = new JArray(finalCensus.Select(row => JObject.Parse(IxdeZaStaticModelWireWriter.WriteTargetObservation(row))));
            if (!(bool)root["success"] || !JToken.DeepEquals(root["targets"], expected)) throw new InvalidDataException("Serialized report differs from the independent final sample/target/output census.");
            return root;
        }

        private static void Exact(JObject value, params string[] fields)
        {
            // JObject property names are unique, so a count match plus every name being listed
            // means the names equal the given set. For example, {"a":1} against ("a","b") fails on
            // the count. A null object also fails.
            if (value == null || value.Properties().Count() != fields.Length || value.Properties().Any(row => !fields.Contains(row.Name, StringComparer.Ordinal))) throw new InvalidDataException("Static-model report has missing or unknown fields.");
        }

        /// <summary>
        /// Coroutine with three stages. Admission records any exception as text. The probe's
        /// enumerator is then driven until it ends or throws. If the output directory was admitted,
        /// the report is written. exit receives 0 only when nothing failed and the output stage was
        /// reached.
        /// </summary>
        public static IEnumerator Run(StaticModelReplayRequest request, Action<int> exit)
        {
            JObject hashes;
            IxdeZaFiniteLightingBundle.Bundle bundle;
            string build, nativeBuild;
            // The body of an iterator is deferred, so this check runs on the first MoveNext, not
            // when Run is called.
            if (exit == null) throw new ArgumentNullException(nameof(exit));
            string failure = null; bool haveOutput = false; IxdeZaFiniteLightingReplayProbe probe = null; IEnumerator execution = null; JObject report = null;
            // The repository root is taken as the parent of Application.dataPath, and it is used
            // for both path validations.
            string repositoryRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            try
            {
                StaticModelReplayContracts.ValidatePaths(request, repositoryRoot);

                Scene scene = SceneManager.GetActiveScene(); if (scene.name != "NativeGenerationBaseline") throw new InvalidDataException("Static-model replay requires the isolated NativeGenerationBaseline scene.");

                bundle = IxdeZaFiniteLightingBundle.LoadVerified(request.BundleDirectory);

                if (!bundle.IsEmissive) throw new InvalidDataException("Static-model replay requires an emissive bundle.");

                hashes = InputHashes(request);

                StaticModelExpectedInputs expected = StaticModelReplayContracts.ReadExpected(request.ExpectedModelInputsFile, request.ExpectedRenderInputsFile);

                ValidateCoverage(request.UsedModelKeys, expected);

                build = ValidateBuildIdentity(bundle.Provenance);

                nativeBuild = IxdeZaFiniteLightingReplayProbe.ComputeNativeBuildIdentity();

                // Captures the admission hashes, the bundle identity and both build identities,
                // and recomputes them to detect changes. It runs once right away and is handed to
                // the probe for later boundaries.
                Action currentBoundary = () =>
                {
                    if (!JToken.DeepEquals(hashes, InputHashes(request))) throw new InvalidDataException("Static-model input sidecar bytes changed after admission.");
                    if (IxdeZaFiniteLightingBundle.LoadVerified(request.BundleDirectory).Identity != bundle.Identity || IxdeZaFiniteLightingReplayProbe.ComputeBootstrapAssemblySha256() != build || IxdeZaFiniteLightingReplayProbe.ComputeNativeBuildIdentity() != nativeBuild) throw new InvalidDataException("Static-model bundle or bootstrap bytes changed after admission.");
                };
                currentBoundary();
                // The skeleton starts out as a failure report. On success it becomes the streamed
                // header, and the streaming code replaces phases, completion, targets, success and
                // failure.
                report = new JObject
                {
                    ["schemaVersion"] = 1,
                    ["profile"] = "CapturedFiniteStaticModelPublicationReplayV1",
                    ["runIdentity"] = StaticModelReplayContracts.ComputeIdentity(bundle.Identity, request, (string)hashes["emitter"], (string)hashes["model"], (string)hashes["render"]),
                    ["allocationOrder"] = request.AllocationOrder,
                    ["processId"] = Process.GetCurrentProcess().Id,
                    ["bundleIdentity"] = bundle.Identity,
                    ["buildIdentity"] = build,
                    ["inputHashes"] = hashes,
                    ["phases"] = new JArray(),
                    ["completion"] = JValue.CreateNull(),
                    ["targets"] = new JArray(),
                    ["files"] = new JArray(),
                    ["success"] = false,
                    ["failure"] = "Replay has not completed."
                };
                // The directory is created before haveOutput is set. Any earlier admission failure
                // therefore writes no report and ends with exit code 1.
                Directory.CreateDirectory(request.OutputDirectory);

                // A report is written only after the verified bundle and all three expected sidecars are admitted.
                haveOutput = true;
                // Keeps frames advancing while the player window is not focused, so the coroutine
                // continues.
                Application.runInBackground = true;
                GameObject bridgeObject = new GameObject("Verified static-model emissive import bridge");
                probe = bridgeObject.AddComponent<IxdeZaFiniteLightingReplayProbe>();
                execution = probe.ReplayStaticModel(request, expected, currentBoundary);
            }
            catch (Exception error)
            {
                failure = error.ToString();
            }

            if (execution != null)
                // Unexpected exits still dispose the coroutine.
                using (execution as IDisposable)
                {
                    while (true)
                    {
                        bool moved = false;
                        object current = null;
                        // C# does not allow yield return inside a try block that has a catch, so
                        // only MoveNext and Current are wrapped. The first exception stops the
                        // loop.
                        try { moved = execution.MoveNext(); if (moved) current = execution.Current; }
                        catch (Exception error) { failure = error.ToString(); }
                        if (failure != null || !moved) break;
                        yield return current;
                    }
                }

            if (haveOutput) { try {

                // Report paths are validated again before anything is written to the output
                // directory.
                StaticModelReplayContracts.ValidateReportPaths(request, repositoryRoot);

                if (failure == null)
                {
                    StaticModelPublicationResult completion = probe.StaticPublication;
                    // Success requires the probe's completion, import and lighting flags plus a
                    // successful publication result. Otherwise this throws, and the failure report
                    // path is not taken.
                    if (!probe.ReplayReport.completed || !probe.ReplayReport.importVerified || !probe.ReplayReport.lightingCompleted || completion == null || !completion.Success)
                        throw new InvalidDataException("Static-model replay did not complete every prerequisite and native publication.");
                }
                else report["failure"] = failure;
                // The inventory is taken before report.json exists, and the listed bytes are
                // deducted from the 32 MiB budget given to the report.
                report["files"] = CollectFiles(request.OutputDirectory, out long outputBytes);
                StaticModelArtifactBudget artifactBudget = new StaticModelArtifactBudget(HardArtifactBytes - outputBytes);
                // On success this canonical text becomes the streamed header. On failure it is the
                // complete report.
                string artifactJson = StaticModelReplayContracts.CanonicalJson(report);
                if (failure == null)
                {
                    WriteSuccessfulReportFile(artifactJson, probe.StaticPlan, probe.StaticPublication, Path.Combine(request.OutputDirectory, "report.json"), artifactBudget.RemainingBytes);
                }
                else
                {
                    // Preserve the structural state diagnostic while retaining the exact artifact byte accounting.
                    ReadReport(artifactJson);
                    // CreateNew makes the write fail if report.json already exists, instead of
                    // replacing it.
                    using (FileStream output = new FileStream(Path.Combine(request.OutputDirectory, "report.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        artifactBudget.WriteCanonical(artifactJson, output, "$report");
                }
            } catch (Exception error) { // artifact inventory/footer; never rewrite a prior acceptance report

                failure = error.ToString(); } }
            if (failure != null) UnityEngine.Debug.LogError(failure);
            // Exit code 0 requires both no recorded failure and an admitted output directory.
            // Every failure is logged first.
            exit(failure == null && haveOutput ? 0 : 1);
        }

    }

}
