/*
 * Runs an opt-in, command-line-triggered benchmark of block placing and breaking in the player,
 * then writes the results as a JSON report and exits the application. The Start coroutine steps
 * the Measure enumerator by hand so that any exception becomes a failed report instead of an
 * aborted run. Measure waits for the offline world to be ready and builds a fixed test cell with a
 * camera and an inventory of stone. It then swaps the composition root's private voxel backend for
 * a timing wrapper, alternates place and break 64 times, and checks geometry, collider, inventory
 * and camera visibility after each edit. A final burst tests buffered entity-ID allocation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaBlockPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// A named timing span: ms is its duration, and startMs is its offset from the command's
        /// submit checkpoint (only backend stages set it).
        /// </summary>
        [Serializable] public sealed class Stage { public string name; public double ms, startMs; }
        /// <summary>
        /// One measured operation. bufferedBefore and bufferedAfter hold the identity's prefetched
        /// entity-ID count around the call, and convergenceFrames counts extra frames until the
        /// geometry revisions match.
        /// </summary>
        [Serializable] public sealed class Sample
        {
            public string operation;
            public double callMs, frameMs; public int bufferedBefore, bufferedAfter, convergenceFrames;
            public uint requested, applied; public bool allocated;
            public List<Stage> stages = new List<Stage>(), backend = new List<Stage>();
        }
        /// <summary>
        /// Root object serialized with JsonUtility. success stays false unless Measure reaches its
        /// end and the report is written.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public bool success, editor; public string failure, pack, cpu, gpu, unity;
            public int seed; public long budget; public double readySeconds;
            public List<Sample> samples = new List<Sample>();
        }

        /// <summary>
        /// Returns the text after the first command-line argument that starts with prefix, or null
        /// if none does; an argument equal to the prefix yields an empty string.
        /// </summary>
        private static string Argument(string prefix)
        { return System.Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length); }
        /// <summary>
        /// Reads a private instance field by name through reflection; a wrong name or type fails
        /// with an exception, which Start turns into a failed report.
        /// </summary>
        private static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
        private static uint Revision(VoxelChunk chunk, string name) { return Field<uint>(chunk, name); }
        /// <summary>
        /// Converts Stopwatch ticks since start to milliseconds, e.g. 25,000 ticks at a frequency
        /// of 10,000,000 give 2.5 ms.
        /// </summary>
        private static double Milliseconds(long start)
        { return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency; }

        private static void Require(bool condition, string message)
        { if (!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Wraps the real transactional backend and forwards every call to it. Only TryPrepare and
        /// the prepared mutation's Apply, Complete and Dispose are timed, and Rollback and the
        /// chunk calls pass through untimed.
        /// </summary>
        private sealed class TimedBackend : ITransactionalVoxelBackend
        {
            private readonly ITransactionalVoxelBackend _inner;
            /// <summary>
            /// Stage list to append backend timings to; null turns recording off, which the loop
            /// uses after the third cycle.
            /// </summary>
            public List<Stage> Samples;
            /// <summary>
            /// Timestamp of the "command.submit" checkpoint, set by the checkpoint callback so
            /// backend stage offsets line up with the command stages.
            /// </summary>
            public long CommandStart;
            public TimedBackend(ITransactionalVoxelBackend inner) { _inner = inner; }
            public bool IsReady { get { return _inner.IsReady; } }
            public bool TryRead(VoxelAddress address, out VoxelValue value) { return _inner.TryRead(address, out value); }
            public VoxelBackendResult Commit(ChunkCoord chunk, System.Collections.Generic.IReadOnlyList<VoxelWrite> writes) { return _inner.Commit(chunk, writes); }
            public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload) { return _inner.CaptureChunk(chunk, out payload); }
            public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload) { return _inner.ApplyVerifiedChunk(chunk, payload); }
            public VoxelBackendResult TryPrepare(IReadOnlyList<VoxelWrite> writes, out IPreparedVoxelMutation mutation)
            {
                var start = Stopwatch.GetTimestamp(); var result = _inner.TryPrepare(writes, out var inner);
                // A null inner mutation is passed on as null rather than wrapped, so callers see
                // the same result as with the unwrapped backend.
                Record("prepare", start); mutation = inner == null ? null : new TimedMutation(this, inner); return result;
            }
            private void Record(string name, long start)
            {
                var end = Stopwatch.GetTimestamp();
                Samples?.Add(new Stage { name = name, ms = (end - start) * 1000.0 / Stopwatch.Frequency,
                    startMs = (start - CommandStart) * 1000.0 / Stopwatch.Frequency });
            }
            private sealed class TimedMutation : IPreparedVoxelMutation, IDisposable
            {
                private readonly TimedBackend _owner;
                private readonly IPreparedVoxelMutation _inner;
                public TimedMutation(TimedBackend owner, IPreparedVoxelMutation inner) { _owner = owner; _inner = inner; }
                public VoxelBackendResult Apply() { var start = Stopwatch.GetTimestamp(); var r = _inner.Apply(); _owner.Record("apply", start); return r; }
                public void Complete() { var start = Stopwatch.GetTimestamp(); _inner.Complete(); _owner.Record("complete", start); }
                public void Rollback() { _inner.Rollback(); }
                public void Dispose() { var start = Stopwatch.GetTimestamp(); _inner.Dispose(); _owner.Record("dispose", start); }
            }
        }

        /// <summary>
        /// Runs after the first scene loads, and only when the report-path argument is present; the
        /// host survives scene changes so the coroutine can finish.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install()
        {
            if (Argument("--ixdeza-block-probe=") == null) return;
            var host = new GameObject("Isolated block performance probe"); DontDestroyOnLoad(host); host.AddComponent<IxdeZaBlockPlayerProbe>();
        }
        private IEnumerator Start()
        {
            UnityEngine.Application.runInBackground = true;
            var result = new Report { editor = UnityEngine.Application.isEditor, unity = UnityEngine.Application.unityVersion,
                cpu = SystemInfo.processorType, gpu = SystemInfo.graphicsDeviceName };
            // The measurement is advanced manually because a yield cannot sit inside a try with a
            // catch; each MoveNext is guarded, and the first exception ends the run with its text
            // stored as the failure.
            using (var run = Measure(result))
            {
                while (true)
                {
                    bool next;
                    try { next = run.MoveNext(); }
                    catch (Exception exception) { result.failure = exception.ToString(); result.success = false; break; }
                    if (!next) break;
                    yield return run.Current;
                }
            }
            try
            {
                // The report is written even after a failed measurement, so the failure text
                // reaches disk; a relative or missing path counts as a failure.
                var path = Argument("--ixdeza-block-probe="); Require(Path.IsPathRooted(path), "Absolute report path required.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, JsonUtility.ToJson(result, true));
            }
            catch (Exception exception) { result.success = false; UnityEngine.Debug.LogError(exception); }
            // Exit code 0 only if measurement succeeded and the report was written, otherwise 1.
            IxdeZaApplicationExit.Request(result.success ? 0 : 1);
        }
        private static IEnumerator<object> Measure(Report report)
        {
            var path = Argument("--ixdeza-persistence-base=");
            // Refuses to run unless persistence goes to an absolute path, the offline identity is
            // freshly created and no network session was requested.
            Require(Path.IsPathRooted(path) && Argument("--ixdeza-identity-offline=") == "new" && !IxdeZaNetworkLaunchOptions.IsRequested, "Probe requires a new isolated identity world and an absolute persistence path.");
            var deadline = Time.realtimeSinceStartup + 240f;
            // The root's private readiness check for world generation is looked up once and
            // invoked each frame below, so timing starts only after generation work has settled.
            var method = typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress", BindingFlags.NonPublic | BindingFlags.Instance);
            IxdeZaOfflineCompositionRoot root = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (root != null && root.IsReady && root.Controller != null && !(bool)method.Invoke(root, null)) break;
                yield return null;
            }
            Require(root != null && root.IsReady && Time.realtimeSinceStartup < deadline, "Startup timed out.");
            // The player controller is disabled so that player input and movement do not disturb
            // the fixture during the measurements.
            report.readySeconds = Time.realtimeSinceStartup; root.Controller.enabled = false;
            var environment = root.Environment; var identity = Field<OfflineWorldReadySession>(root, "_identitySession");
            Require(identity != null && identity.Mode == WorldGameplayMode.StandardLocal, "Standard identity session required.");
            report.pack = root.ActivePackId.ToString(); report.seed = environment.world.seed; report.budget = environment.maxCPUTimePerFrame;
            // 120 idle frames are recorded as "baseline" samples to compare edit frames against.
            for (int warm = 0; warm < 120; warm++)
            {
                var start = Stopwatch.GetTimestamp(); yield return null;
                report.samples.Add(new Sample { operation = "baseline", frameMs = Milliseconds(start) });
            }
            var position = environment.distanceAnchor.position;
            var chunk = environment.GetChunk(new VoxelPlay.Vector3d(position.x, position.y, position.z), true);
            deadline = Time.realtimeSinceStartup + 30f;
            while (!chunk.isPopulated && Time.realtimeSinceStartup < deadline) yield return null;
            Require(chunk.isPopulated, "Fixture chunk unavailable.");
            // Clears a 3 by 4 by 3 block of voxels, x and z 7 to 9 and y 7 to 10, with index x +
            // z*16 + y*256. The test cell 2184 is 8 + 8*16 + 8*256, the centre of the cleared
            // area, so it has empty neighbours and air above.
            for (int x = 7; x <= 9; x++) for (int y = 7; y <= 10; y++) for (int z = 7; z <= 9; z++)
            { var index = x + z * 16 + y * 256; chunk.ClearMicroVoxels(index); chunk.voxels[index].Clear((byte)15); }
            var cell = (Vector3)environment.GetVoxelPosition(chunk, 2184);
            var camera = UnityEngine.Camera.main; Require(camera != null, "Rendered camera required.");
            // A copy of the main camera takes the MainCamera tag and is placed one unit above and
            // one behind the cell, looking at it, so the edited cell is in view for rendering.
            var explicitCamera = new GameObject("Block probe camera").AddComponent<UnityEngine.Camera>();
            explicitCamera.CopyFrom(camera); camera.enabled = false; camera.tag = "Untagged"; explicitCamera.tag = "MainCamera";
            environment.cameraMain = explicitCamera;
            explicitCamera.transform.position = cell + new Vector3(0f, 1f, -1f); explicitCamera.transform.LookAt(cell);
            environment.ChunkRedraw(chunk, true, true, true, false);
            // Waits at least two frames and at most 300 until the chunk's private requested and
            // applied geometry revisions match.
            for (int warm = 0; warm < 300 && (warm < 2 || Revision(chunk, "geometryRevisionRequested") != Revision(chunk, "geometryRevisionApplied")); warm++) yield return null;
            Require(Revision(chunk, "geometryRevisionRequested") == Revision(chunk, "geometryRevisionApplied"), "Fixture geometry did not converge.");

            // Gives slot 0 exactly 32 stone blocks; the revision is raised by one, and the
            // snapshot is restored into the store and applied to the root through its private
            // method, then saved.
            var stacks = new ItemStack[root.Inventory.SlotCount]; stacks[0] = new ItemStack(root.Content.Resolve(ContentKey.Parse("built_in:item/stone/block")), 32);
            var snapshot = new InventorySnapshot(root.Inventory.Owner, root.Inventory.Revision + 1, root.Inventory.HotbarSlotCount, 0, stacks);
            Field<InventoryStore>(root, "_inventories").RestoreExact(snapshot);
            var applyInventory = root.GetType().GetMethod("ApplyInventory", BindingFlags.NonPublic | BindingFlags.Instance);
            applyInventory.Invoke(root, new object[] { snapshot });
            Require(root.SaveNow(), root.StatusMessage);
            var pipeline = Field<object>(root, "_creativeVoxelTransactions");
            var backendField = pipeline.GetType().GetField("_backend", BindingFlags.NonPublic | BindingFlags.Instance);
            var original = (ITransactionalVoxelBackend)backendField.GetValue(pipeline);
            // The timing wrapper replaces the pipeline's private backend; the finally block puts
            // the original back even if a check throws.
            var measuredBackend = new TimedBackend(original); backendField.SetValue(pipeline, measuredBackend);
            try
            {
                for (int cycle = 0; cycle < 64; cycle++)
                    for (int sub = 0; sub < 2; sub++)
                    {
                        var place = sub == 0;
                        if (!place && cycle == 0)
                        {
                            var allocator = (IBufferedEntityIdAllocator)identity.Entities;
                            EntityId drainedId = default;
                            int drained = 0;
                            // Before the first break, the buffered entity-ID allocator is drained
                            // so the break meets an empty buffer. Reaching 1024 draws is treated
                            // as unbounded and fails the run.
                            while (allocator.TryAllocateBuffered(ref drainedId)) { if (++drained >= 1024) break; }
                            Require(drained < 1024, "Unable to arrange bounded depletion probe.");
                        }
                        var row = new Sample { operation = place ? "place" : "break", bufferedBefore = identity.PrefetchedEntityIdCount };
                        report.samples.Add(row);
                        // Detailed stage and backend timings are collected only for cycles 0 to 2
                        // to keep the report small.
                        measuredBackend.Samples = cycle < 3 ? row.backend : null;
                        var start = Stopwatch.GetTimestamp(); var stageStart = start;
                        // Each checkpoint records the time since the previous checkpoint;
                        // stageStart is reset after the Stage is added, so the bookkeeping itself
                        // is not counted in the next stage.
                        root.BlockEditCheckpoint = cycle < 3 ? checkpoint => { var now = Stopwatch.GetTimestamp(); if (checkpoint == "command.submit") measuredBackend.CommandStart = now; row.stages.Add(new Stage { name = checkpoint, ms = (now - stageStart) * 1000.0 / Stopwatch.Frequency }); stageStart = Stopwatch.GetTimestamp(); } : (Action<string>)null;
                        if (place)
                        {
                            Require(root.TryPlace(chunk, 2184), root.StatusMessage);
                            row.callMs = Milliseconds(start); row.bufferedAfter = identity.PrefetchedEntityIdCount;
                        }
                        else
                        {
                            deadline = Time.realtimeSinceStartup + 10f;
                            EntityId dropped;
                            // A rejected break is recorded as "break_deferred" and retried next
                            // frame in a new row. The block must still be present and the slot
                            // must hold 31 after the earlier place, within a 10-second limit.
                            while (!root.TryBreak(chunk, 2184, out dropped))
                            {
                                row.operation = "break_deferred";
                                row.callMs = Milliseconds(start); row.bufferedAfter = identity.PrefetchedEntityIdCount;
                                Require(chunk.voxels[2184].hasContent && root.Inventory.GetSlot(0).Quantity == 31, "Rejected break changed the block or inventory.");
                                Require(Time.realtimeSinceStartup < deadline, "Buffered break retry timed out: " + root.StatusMessage);
                                yield return null;
                                row.frameMs = Milliseconds(start);
                                row = new Sample { operation = "break", bufferedBefore = identity.PrefetchedEntityIdCount };
                                report.samples.Add(row);
                                measuredBackend.Samples = cycle < 3 ? row.backend : null;
                                start = stageStart = Stopwatch.GetTimestamp();
                            }
                            row.callMs = Milliseconds(start); row.bufferedAfter = identity.PrefetchedEntityIdCount;
                            root.BlockEditCheckpoint = null; measuredBackend.Samples = null;
                            // The dropped item must be picked up so the inventory returns to 32
                            // for the next cycle.
                            Require(dropped.IsValid && root.TryPickup(dropped), "Drop pickup failed.");
                        }
                        yield return null;
                        row.frameMs = Milliseconds(start);
                        for (int frame = 0; frame < 300 && Revision(chunk, "geometryRevisionRequested") != Revision(chunk, "geometryRevisionApplied"); frame++)
                        { row.convergenceFrames++; yield return null; }
                        row.requested = Revision(chunk, "geometryRevisionRequested"); row.applied = Revision(chunk, "geometryRevisionApplied");
                        Require(row.requested == row.applied, "Edited geometry did not converge.");
                        Physics.SyncTransforms();
                        // A ray starting 1.25 above the cell centre and cast 1.5 downward reaches
                        // the cell's top face only if a block is there, so a hit must match a
                        // place and a miss must match a break.
                        var collided = chunk.mc != null && chunk.mc.enabled && chunk.mc.Raycast(new Ray(cell + Vector3.up * 1.25f, Vector3.down), out _, 1.5f);
                        Require(collided == place, "Collider disagrees with accepted block edit.");
                        Require(root.Inventory.GetSlot(0).Quantity == (place ? 31 : 32), "Inventory was not conserved.");
                        Require(GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(explicitCamera), new Bounds(cell, Vector3.one)), "Edited cell left camera frustum.");
                    }
            }
            finally { root.BlockEditCheckpoint = null; backendField.SetValue(pipeline, original); }
            var seen = new HashSet<ulong>();
            EntityId allocatedId = default;
            // 128 buffered allocation attempts. Each granted ID must be valid and unseen, and a
            // refused attempt must leave the ID invalid.
            for (int burst = 0; burst < 128; burst++)
            {
                var sample = new Sample { operation = "buffered_allocation_burst", bufferedBefore = identity.PrefetchedEntityIdCount };
                var start = Stopwatch.GetTimestamp();
                sample.allocated = ((IBufferedEntityIdAllocator)identity.Entities).TryAllocateBuffered(ref allocatedId);
                if (sample.allocated) Require(allocatedId.IsValid && seen.Add(allocatedId.Value), "Invalid or duplicate entity ID.");
                else Require(!allocatedId.IsValid, "Unavailable reservation exposed an ID.");
                sample.callMs = Milliseconds(start); sample.bufferedAfter = identity.PrefetchedEntityIdCount;
                report.samples.Add(sample);
            }
            // After the health check, a final save must succeed before the run is marked
            // successful.
            identity.CheckEntityIdPrefetchHealth();
            Require(root.SaveNow(), root.StatusMessage);
            report.success = true;
        }
    }
}
