using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The probe's start and the small helpers its prepare and restore runs share: options,
    /// checks, cell reads, chunk payload files, settlement waits and the native observers.
    /// </summary>
    public sealed partial class IxdeZaAuthoredDesignRestartProbe
    {
        private const string Prefix = "--ixdeza-authored-";
        /// <summary>One real-time budget for the whole run, as the persistence restart probe has.</summary>
        private const float TimeoutSeconds = 240f;
        /// <summary>Consecutive settled frames a whole chunk set needs, as a single chunk does.</summary>
        private const int SettledFrames = 5;
        private const int MaximumRestoreTraceEntries = 96;

        private IxdeZaNativeVegetationTrace _vegetationTrace;
        private IxdeZaNativeTreeLightingWitness _treeLightingWitness;
        private string _treeLightingWitnessPath;
        // Cell counts the placement walks publish as they go (checked, occupied, air).
        private int installedCellCount, residentCellCount, preEditCellCount;
        private int restoreInstalledCellCount, restoreResidentCellCount, restoreCheckedAirCellCount;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Installs only for an authored restart run: a phase and a report to write.
            if (string.IsNullOrEmpty(Arg("phase")) || string.IsNullOrEmpty(Arg("report"))) return;
            var host = new GameObject("IxdeZa authored design restart probe");
            // Survives scene loads, so the probe outlives the world it tests.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaAuthoredDesignRestartProbe>();
        }

        private IEnumerator Start()
        {
            Application.runInBackground = true;
            string reportPath = Arg("report");
            var report = new Report { phase = Arg("phase") };
            // Run and the waits it yields are stepped here one level at a time, so an exception
            // from any nested wait ends the run and lands in the report.
            var running = new Stack<IEnumerator>();
            running.Push(Run(report));
            while (running.Count > 0)
            {
                object yielded;
                bool more;
                try
                {
                    more = running.Peek().MoveNext();
                    yielded = more ? running.Peek().Current : null;
                }
                catch (Exception exception)
                {
                    report.success = false;
                    report.failure = AppendFailure(report.failure, exception.ToString());
                    break;
                }
                if (!more) { (running.Pop() as IDisposable)?.Dispose(); continue; }
                if (yielded is IEnumerator nested) { running.Push(nested); continue; }
                yield return yielded;
            }
            // Innermost first, so Run's own finally block runs last.
            try { while (running.Count > 0) (running.Pop() as IDisposable)?.Dispose(); }
            catch (Exception exception)
            {
                report.success = false;
                report.failure = AppendFailure(report.failure, exception.ToString());
            }
            try
            {
                if (_treeLightingWitness != null) _treeLightingWitness.Flush(_treeLightingWitnessPath);
            }
            catch (Exception exception)
            {
                report.success = false;
                report.captureFailure = true;
                report.failure = AppendFailure(report.failure, exception.ToString());
            }
            try
            {
                Require(Path.IsPathRooted(reportPath), "Absolute report path required.");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
                File.WriteAllText(reportPath, JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                report.success = false;
                Debug.LogError("Authored design restart report could not be written: " + exception);
            }
            yield return null;
            IxdeZaApplicationExit.Request(report.success ? 0 : 1);
        }

        /// <summary>The value of "--ixdeza-authored-NAME=VALUE", or null when absent.</summary>
        private static string Arg(string name)
        {
            string prefix = Prefix + name + "=";
            return Environment.GetCommandLineArgs()
                .FirstOrDefault(value => value != null && value.StartsWith(prefix, StringComparison.Ordinal))?
                .Substring(prefix.Length);
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>Reads an instance field by name, public or not, declared on the type or a base.</summary>
        private static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().FullName, name);
        }

        private static string AppendFailure(string existing, string failure)
        {
            return string.IsNullOrEmpty(existing) ? failure : existing + Environment.NewLine + failure;
        }

        /// <summary>Red in the high byte down to alpha in the low one, as the backend packs Rgba.</summary>
        private static int Pack(Color32 color)
        {
            return unchecked((int)((uint)color.r << 24 | (uint)color.g << 16 | (uint)color.b << 8 | color.a));
        }

        private static Color32 Unpack(int rgba)
        {
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }

        private static Target MakeTarget(VoxelAuthoredDesignPlannedCell cell)
        {
            return new Target
            {
                position = new Vector3Int(cell.Position.X, cell.Position.Y, cell.Position.Z),
                voxel = cell.VoxelKey.Value,
                color = new Color32(cell.R, cell.G, cell.B, cell.A),
                yaw = cell.Yaw
            };
        }

        /// <summary>The planned cell stands where the target does and holds the same voxel, colour and yaw.</summary>
        private static bool SameCell(Target target, VoxelAuthoredDesignPlannedCell cell)
        {
            return !cell.IsEmpty && target.position.x == cell.Position.X &&
                   target.position.y == cell.Position.Y && target.position.z == cell.Position.Z &&
                   string.Equals(target.voxel, cell.VoxelKey.Value, StringComparison.Ordinal) &&
                   Pack(target.color) == Pack(new Color32(cell.R, cell.G, cell.B, cell.A)) &&
                   target.yaw == cell.Yaw;
        }

        /// <summary>The chunk already in the environment that holds the cell, and the cell's index in it.
        /// No chunk is created.</summary>
        private static bool TryRead(IxdeZaOfflineCompositionRoot root, Vector3Int position,
            out VoxelChunk chunk, out int index)
        {
            chunk = null;
            index = -1;
            VoxelPlayEnvironment env = root != null ? root.Environment : null;
            return env != null && env.GetVoxelIndex(
                       new Vector3d(position.x + 0.5, position.y + 0.5, position.z + 0.5),
                       out chunk, out index, false) &&
                   chunk != null && chunk.voxels != null && index >= 0 && index < chunk.voxels.Length;
        }

        /// <summary>The native cell is empty in its populated chunk.</summary>
        private static bool IsEmpty(IxdeZaOfflineCompositionRoot root, Vector3Int position)
        {
            return TryRead(root, position, out VoxelChunk chunk, out int index) &&
                   chunk.isPopulated && chunk.voxels[index].isEmpty;
        }

        /// <summary>The native cell holds the target's voxel with its colour and yaw, read from both the
        /// chunk and the backend. The chunk and index are handed back for an edit of that cell.</summary>
        private static bool ReadMatches(IxdeZaOfflineCompositionRoot root, Target target,
            out VoxelChunk chunk, out int index)
        {
            return TryRead(root, target.position, out chunk, out index) && chunk.isPopulated &&
                   TryReadCurrentVoxel(root, target.position, out _, out string key,
                       out Color32 color, out byte yaw) &&
                   string.Equals(key, target.voxel, StringComparison.Ordinal) &&
                   Pack(color) == Pack(target.color) && yaw == target.yaw;
        }

        private static Vector3Int ChunkCenter(ChunkCoord coord)
        {
            return new Vector3Int(coord.X * 16 + 8, coord.Y * 16 + 8, coord.Z * 16 + 8);
        }

        /// <summary>Every chunk a placement's cells (occupied and air) fall in, ordered by X, Y, Z.</summary>
        private static IReadOnlyList<ChunkCoord> GetPlacementChunks(IReadOnlyList<VoxelAuthoredDesignPlannedCell> cells)
        {
            return cells.Select(cell => new ChunkCoord(cell.Position.X >> 4, cell.Position.Y >> 4, cell.Position.Z >> 4))
                .Distinct().OrderBy(coord => coord.X).ThenBy(coord => coord.Y).ThenBy(coord => coord.Z)
                .ToArray();
        }

        /// <summary>Stands the player before the chunk's centre, as for the break target, so the
        /// chunk and its neighbourhood stream and render around it.</summary>
        private static void FocusChunk(IxdeZaOfflineCompositionRoot root, ChunkCoord coord)
        {
            Vector3Int center = ChunkCenter(coord);
            root.Controller.MoveTo(new Vector3(center.x + .5f, center.y + 2.5f, center.z - 4.5f));
            Camera camera = root.Environment.cameraMain;
            if (camera != null)
            {
                camera.transform.position = root.Controller.transform.position;
                camera.transform.LookAt(center + Vector3.one * .5f);
            }
            root.Environment.NotifyCameraMove();
        }

        /// <summary>The chunk holding the cell is populated and rendered, and neither it nor any
        /// resident chunk around it has lighting or meshing still pending.</summary>
        private static bool IsChunkAndNeighbourhoodSettled(IxdeZaOfflineCompositionRoot root, Vector3Int position)
        {
            VoxelPlayEnvironment env = root.Environment;
            if (env == null || !TryRead(root, position, out VoxelChunk center, out _) ||
                !center.isPopulated || !center.isRendered || !IsQuiet(center)) return false;
            int chunkX = position.x >> 4, chunkY = position.y >> 4, chunkZ = position.z >> 4;
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dy == 0 && dz == 0) continue;
                var neighbourCenter = new Vector3d((chunkX + dx) * 16 + 8, (chunkY + dy) * 16 + 8, (chunkZ + dz) * 16 + 8);
                if (env.GetChunk(neighbourCenter, out VoxelChunk neighbour, false) && neighbour != null &&
                    !IsQuiet(neighbour)) return false;
            }
            return true;
        }

        private static bool IsQuiet(VoxelChunk chunk)
        {
            return !chunk.needsLightmapRebuild && !chunk.needsMeshRebuild && !chunk.inqueue;
        }

        /// <summary>Settles the native producers first when the bounded producer profile is asked for,
        /// then waits until every chunk of the set and its neighbourhood stay settled together for
        /// five frames in a row. Throws at the deadline.</summary>
        private static IEnumerator<object> WaitForWholeChunkSetSettled(IxdeZaOfflineCompositionRoot root,
            IReadOnlyList<ChunkCoord> chunks, float deadline, Report report)
        {
            Require(root.Environment != null && chunks != null && chunks.Count > 0,
                "Whole chunk set settlement requires an environment and a nonempty chunk set.");
            report.wholeSetSettled = false;
            report.wholeSetStableFrames = 0;
            if (report.producerProfile == IxdeZaNativeProducerSettlement.Profile)
            {
                var producers = new ProducerSettlementReport();
                report.producerSettlement = producers;
                using (var settlement = new IxdeZaNativeProducerSettlement(root.Environment, deadline))
                {
                    producers.before = settlement.Before;
                    try
                    {
                        while (!settlement.Completed)
                        {
                            settlement.PumpSlice();
                            yield return null;
                        }
                        settlement.RequireComplete();
                    }
                    finally
                    {
                        producers.completed = settlement.Completed;
                        producers.iterations = settlement.Iterations;
                        producers.createdChunks = settlement.CreatedChunks;
                        producers.failure = settlement.Failure;
                        producers.after = settlement.After;
                    }
                }
            }
            int stable = 0;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (chunks.All(chunk => IsChunkAndNeighbourhoodSettled(root, ChunkCenter(chunk))))
                {
                    report.wholeSetStableFrames = ++stable;
                    if (stable >= SettledFrames)
                    {
                        report.wholeSetSettled = true;
                        yield break;
                    }
                }
                else
                {
                    stable = 0;
                    report.wholeSetStableFrames = 0;
                }
                yield return null;
            }
            throw new TimeoutException("Placement chunk set of " + chunks.Count +
                " chunks did not settle lighting and rendering together before deadline.");
        }

        /// <summary>With the bounded producer profile, the producers must have settled and must still
        /// have no work pending when the payloads are captured.</summary>
        private static void RequireProducerCaptureReady(IxdeZaOfflineCompositionRoot root, Report report)
        {
            if (report.producerProfile != IxdeZaNativeProducerSettlement.Profile) return;
            Require(report.producerSettlement != null && report.producerSettlement.completed,
                "Bounded native producers did not settle before payload capture.");
            Require(IxdeZaNativeProducerSettlement.IsComplete(
                    IxdeZaNativeProducerSettlement.Capture(root.Environment)),
                "Native producer work appeared again before payload capture.");
        }

        /// <summary>Captures every chunk of the set through the production backend into its own fresh
        /// file beside the report, and lists each file with its length and SHA-256.</summary>
        private static ChunkPayload[] CaptureAllChunkPayloads(IxdeZaOfflineCompositionRoot root,
            IReadOnlyList<ChunkCoord> chunks, string reportPath)
        {
            Require(chunks != null && chunks.Count > 0, "Chunk payload capture requires a nonempty chunk set.");
            var manifest = new ChunkPayload[chunks.Count];
            for (int i = 0; i < chunks.Count; i++)
            {
                ChunkCoord coord = chunks[i];
                byte[] payload = CaptureChunkPayload(root, coord);
                string path = Path.GetFullPath(ChunkPayloadPath(reportPath, coord));
                WriteFreshFile(path, payload);
                manifest[i] = new ChunkPayload
                {
                    x = coord.X, y = coord.Y, z = coord.Z, path = path,
                    bytes = payload.Length, sha256 = PayloadHash(payload)
                };
            }
            return manifest;
        }

        /// <summary>Captures the chunk holding the cell into the report's ".chunk.bin" file.</summary>
        private static void CaptureFullChunkPayload(IxdeZaOfflineCompositionRoot root, Vector3Int position,
            string reportPath, Report report)
        {
            if (!TryRead(root, position, out VoxelChunk chunk, out int index) ||
                !root.TryGetAddress(chunk, index, out VoxelAddress address))
                throw new InvalidOperationException(
                    "Full chunk payload target has no stable authority address at " + position + ".");
            byte[] payload = CaptureChunkPayload(root, address.Chunk);
            string path = Path.GetFullPath(Path.ChangeExtension(reportPath, ".chunk.bin"));
            WriteFreshFile(path, payload);
            report.fullChunkPayloadPath = path;
            report.fullChunkPayloadBytes = payload.Length;
            report.fullChunkPayloadSha256 = PayloadHash(payload);
            report.payloadChunkX = address.Chunk.X;
            report.payloadChunkY = address.Chunk.Y;
            report.payloadChunkZ = address.Chunk.Z;
        }

        /// <summary>CreateNew refuses an existing file, so an earlier artifact is never overwritten.</summary>
        private static void WriteFreshFile(string path, byte[] contents)
        {
            Require(Path.IsPathRooted(path), "Absolute diagnostic output path required.");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                stream.Write(contents, 0, contents.Length);
        }

        /// <summary>Keeps the first 96 verified-chunk restore steps; one more marks the trace truncated.</summary>
        private static void RecordRestoreTrace(Report report, ChunkCoord coord, VoxelChunk chunk, string stage)
        {
            RestoreTraceObservation[] trace = report.restoreTraceObservations ?? Array.Empty<RestoreTraceObservation>();
            if (trace.Length >= MaximumRestoreTraceEntries)
            {
                report.restoreTraceTruncated = true;
                return;
            }
            Array.Resize(ref trace, trace.Length + 1);
            trace[trace.Length - 1] = new RestoreTraceObservation { x = coord.X, y = coord.Y, z = coord.Z, stage = stage };
            report.restoreTraceObservations = trace;
        }

        /// <summary>A neighbourhood target needs its one explicit switch, a canonical coordinate and
        /// the paired terrain relight profile; without a target no switch may be given.</summary>
        private static void ValidateRelightNeighborhoodOptions(string target, int optionCount, string relightProfile)
        {
            if (target == null && optionCount == 0) return;
            Require(optionCount == 1 && relightProfile == "CapturedTerrainPairV1" &&
                    IxdeZaNativeVegetationTrace.TryParseTarget(target, out _),
                "Relight neighborhood requires one canonical target, its explicit switch and the paired terrain relight profile.");
        }

        /// <summary>The bounded producer profile needs its one explicit switch and the bounded
        /// publication profile; without a profile no switch may be given.</summary>
        private static void ValidateProducerProfile(string producerProfile, int optionCount, string publicationProfile)
        {
            if (producerProfile == null && optionCount == 0) return;
            Require(producerProfile == IxdeZaNativeProducerSettlement.Profile && optionCount == 1 &&
                    publicationProfile == "BoundedExistingNeighboursV1",
                "Producer profile requires one explicit bounded producer switch with the bounded publication profile.");
        }

        /// <summary>Restore runs with the publication and producer profiles its prepare ran with.</summary>
        private static void ValidatePublicationPair(Report report, Report prior)
        {
            // A profile not given is null here and reads back empty from the prior report.
            Require((prior.publicationProfile ?? "") == (report.publicationProfile ?? "") &&
                    (prior.producerProfile ?? "") == (report.producerProfile ?? ""),
                "Prepare and restore publication and producer profiles must match.");
        }

        /// <summary>Starts the requested native observer once the environment is initialized; until
        /// then, and when no observer is asked for, does nothing.</summary>
        private void TryInitializeVegetationTrace(IxdeZaOfflineCompositionRoot root, Report report,
            string target, string reportPath)
        {
            if (!report.vegetationTraceRequested && !report.treeLightingWitnessRequested) return;
            if (_vegetationTrace != null || _treeLightingWitness != null) return;
            VoxelPlayEnvironment env = root.Environment;
            if (env == null || !env.initialized || env.world == null) return;
            if (report.treeLightingWitnessRequested)
            {
                _treeLightingWitnessPath = IxdeZaNativeTreeLightingWitness.OutputPath(Path.GetFullPath(reportPath));
                _treeLightingWitness = new IxdeZaNativeTreeLightingWitness(env, target);
                return;
            }
            ActiveWorldPackSet activeContent = root.ActiveContentForProbes;
            if (activeContent == null) return;
            IxdeZaPackRuntimeBindings bindings = IxdeZaWorldSelection.PackBindingRegistry.Build(activeContent);
            var codec = new VoxelPlay4ChunkCodec(activeContent.Content, bindings.VoxelBindings, bindings.PropertyBindings);
            _vegetationTrace = new IxdeZaNativeVegetationTrace(env, codec, target,
                Path.GetDirectoryName(Path.GetFullPath(reportPath)));
        }

        /// <summary>Takes one sample of each running observer. An optional sample is skipped while the
        /// requested observer has not started yet; any other sample then fails the run.</summary>
        private void CaptureVegetationTrace(Report report, string phase, bool optional)
        {
            if (!report.vegetationTraceRequested && !report.treeLightingWitnessRequested) return;
            if (_vegetationTrace == null && _treeLightingWitness == null)
            {
                Require(optional, "Requested native lighting observer is not running at " + phase + ".");
                return;
            }
            if (_vegetationTrace != null) _vegetationTrace.Capture(phase);
            if (_treeLightingWitness != null) _treeLightingWitness.Capture(phase);
        }

        /// <summary>Runs a wait with an observer sample as it begins and as it ends.</summary>
        private IEnumerator<object> ObserveVegetationWait(IEnumerator<object> wait, Report report, string phase)
        {
            CaptureVegetationTrace(report, phase + "-begin", false);
            using (wait)
            {
                while (wait.MoveNext()) yield return wait.Current;
            }
            CaptureVegetationTrace(report, phase + "-end", false);
        }
    }
}
