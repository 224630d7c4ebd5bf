/*
 * Rejects a baseline request before any generation work starts. It checks the raw JSON, the parsed
 * request, and then the mode-specific payload and drain limits in a fixed order. It stops at the
 * first problem and returns its message, so callers see exactly one reason.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaNativeGenerationBaselineProbe
    {
        /// <summary>
        /// Validates a request before any run: well-formed JSON with one top-level model stop
        /// flag (the pre-Init model-reference stop only where allowed), schema 1, a pack, preset,
        /// known mode (and order for chunk mode), an absolute output directory, unique in-range chunks for chunk
        /// mode, samples for graph-sample mode and bounded drains. Returns the first failure, or
        /// null.
        /// </summary>
        static string ValidateRequestJson(string json, bool allowModelReferenceStop)
        {
            // Null, empty and whitespace-only input fail before any parsing is attempted.
            if (string.IsNullOrWhiteSpace(json)) return "Request JSON is empty.";
            Request request;
            try
            {
                // This parse exists only to reject duplicate property names, which the typed parse
                // below would otherwise silently overwrite. Its result is discarded, and a parse
                // error falls into the catch.
                Newtonsoft.Json.Linq.JObject.Parse(json, new Newtonsoft.Json.Linq.JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error
                });
                // Any exception from either parse becomes an "Invalid request JSON" message
                // carrying the parser's text.
                request = ParseRequestWithModelStop(json);
            }
            catch (Exception error)
            {
                return "Invalid request JSON: " + error.Message;
            }
            // A null result, for example from the JSON literal null, is reported the same way as
            // an unknown schema.
            if (request == null || request.schemaVersion != 1) return "Unknown request schema.";
            if (string.IsNullOrEmpty(request.pack) || string.IsNullOrEmpty(request.presetKey))
                return "Request pack and preset are required.";
            if (request.mode != "chunks" && request.mode != "graph-samples") return "Unknown request mode.";
            // Order is checked only in chunk mode, so graph-sample requests may leave it unset.
            if (request.mode == "chunks" && request.order != "forward" && request.order != "reverse") return "Unknown request order.";
            // A relative path such as "out/run1" is refused; only rooted paths pass.
            if (string.IsNullOrEmpty(request.outputDirectory) || !Path.IsPathRooted(request.outputDirectory))
                return "Request output directory must be an absolute path.";
            // The model-reference stop flag is accepted only when the caller passes
            // allowModelReferenceStop.
            if (request.stopAfterModelReferences && !allowModelReferenceStop)
                return "Pre-Init model-reference diagnostics cannot qualify a full baseline.";
            if (request.mode == "chunks")
            {
                // For example, 3000 chunks pass and 3001 are refused; null and an empty array are
                // refused as well.
                if (request.chunks == null || request.chunks.Length == 0 || request.chunks.Length > 3000)
                    return "Chunk mode requires 1 to 3000 chunks.";
                // Ordinal comparison treats chunk keys as exact strings, so any two chunks that
                // produce the same Key count as duplicates.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (Coord chunk in request.chunks)
                {
                    if (chunk == null || !NativeCoordinateRange(chunk.x, chunk.y, chunk.z)) return "Chunk coordinate is missing or out of native range.";
                    if (!keys.Add(chunk.Key)) return "Duplicate chunk coordinate: " + chunk.Key;
                }
            }
            else if (request.samples == null || request.samples.Length == 0 || Array.Exists(request.samples, sample => sample == null ||
                double.IsNaN(sample.x) || double.IsInfinity(sample.x) || double.IsNaN(sample.y) || double.IsInfinity(sample.y) ||
                double.IsNaN(sample.z) || double.IsInfinity(sample.z)))
                return "Graph-sample mode requires finite samples.";
            // Drain bounds apply only when at least one drain is requested. With drainLighting
            // true and drainMaxIterations 0, the request fails. With all three drains false, any
            // bound values pass.
            if ((request.drainProducers || request.drainLighting || request.drainPublication) &&
                (request.drainMaxIterations < 1 || request.drainMaxIterations > 4096 ||
                 request.drainTimeoutMilliseconds < 1 || request.drainTimeoutMilliseconds > 120000 ||
                 request.drainMaxCreatedChunks < 0))
                return "Drain bounds are out of range.";
            // A null return means the request is valid.
            return null;
        }
    }
}
