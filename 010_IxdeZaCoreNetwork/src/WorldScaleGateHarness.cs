/*
 * Runs the release gate's deterministic load scenarios and returns one report per scenario: mob
 * and ability-effect scheduling, voxel edits through a bounded command bus with lossy delta
 * delivery, large snapshot streaming with reconnects, interrupted save commits, and handshake
 * mismatches. The tick-based runs first spend 64 unmeasured ticks, then read thread allocation and
 * Stopwatch time around the measured ticks only. In the voxel run, the command handler and the
 * snapshot authority share one backend and revision store, so snapshots bring the client to
 * exactly what the bus wrote. Data built here comes from fixed strings and a seeded generator.
 */
using System;
using System.Diagnostics;
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Network
    {
    /// <summary>Deterministic server, voxel, streaming, interruption, and mismatch load used by the release gate.</summary>
    public static class WorldScaleGateHarness
        {
        /// <summary>
        /// Assumed size of one voxel delta. RunVoxelEdits adds it for each executed delta, dropped
        /// ones included, instead of measuring the delta itself.
        /// </summary>
        private const int EstimatedVoxelDeltaPayloadBytes = 28;

        /// <summary>Runs persisted mob state through a fixed warm-up and fixed measured interval.</summary>
        public static MobScaleReport RunMobSimulation(int mobs, int ticks, uint updateIntervalTicks, uint seed)
            {
            if (ticks <= 0) throw new ArgumentOutOfRangeException("ticks");
            DataOnlyMobScheduler scheduler = new DataOnlyMobScheduler(mobs, updateIntervalTicks, seed);
            // Warm-up ticks 0 to 63 run before any counter is read, so the cost of the first ticks
            // stays out of the measured figures. Measured ticks continue from 64; for example,
            // ticks = 100 runs ticks 64 through 163.
            for (uint tick = 0u; tick < 64u; tick++) scheduler.Tick(tick);

            // The allocation counter is per thread, so only allocations made on the calling thread
            // during the measured ticks are reported.
            long allocatedBeforeBytes = GC.GetAllocatedBytesForCurrentThread();
            long started = Stopwatch.GetTimestamp();
            long work = 0L;
            uint firstTick = 64u;
            uint stopTick = checked(firstTick + (uint)ticks);
            for (uint tick = firstTick; tick < stopTick; tick++) work += scheduler.Tick(tick);
            long elapsedTicks = Stopwatch.GetTimestamp() - started;
            long allocationBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedBeforeBytes;
            // Elapsed time is in Stopwatch ticks, not milliseconds; divide by Stopwatch.Frequency
            // to get seconds.
            return new MobScaleReport(mobs, ticks, work, scheduler.EstimatedStateBytes, allocationBytes, elapsedTicks, scheduler.ComputeChecksum());
            }

        /// <summary>Runs persisted server effect state through a fixed warm-up and fixed measured interval.</summary>
        public static AbilityEffectScaleReport RunAbilityEffects(int effects, int ticks, uint seed)
            {
            if (ticks <= 0) throw new ArgumentOutOfRangeException("ticks");
            DataOnlyAbilityEffectScheduler scheduler = new DataOnlyAbilityEffectScheduler(effects, seed);
            // Uses the same scheme as RunMobSimulation: 64 unmeasured warm-up ticks, then the
            // requested number of measured ticks starting at 64.
            for (uint tick = 0u; tick < 64u; tick++) scheduler.Tick(tick);
            long allocatedBeforeBytes = GC.GetAllocatedBytesForCurrentThread();
            long started = Stopwatch.GetTimestamp();
            long work = 0L;
            uint firstTick = 64u;
            uint stopTick = checked(firstTick + (uint)ticks);
            for (uint tick = firstTick; tick < stopTick; tick++) work += scheduler.Tick(tick);
            long elapsedTicks = Stopwatch.GetTimestamp() - started;
            long allocationBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedBeforeBytes;
            return new AbilityEffectScaleReport(effects, ticks, work, scheduler.EstimatedStateBytes, allocationBytes, elapsedTicks, scheduler.ComputeChecksum());
            }

        /// <summary>Runs bounded voxel edits through command execution and client delta/snapshot repair.</summary>
        public static VoxelEditScaleReport RunVoxelEdits(
            int submittedCommands,
            int queueCapacity,
            int arrivalsPerTick,
            int servicePerTick,
            int droppedDeltaInterval)
            {
            if (submittedCommands <= 0) throw new ArgumentOutOfRangeException("submittedCommands");
            if (queueCapacity <= 0) throw new ArgumentOutOfRangeException("queueCapacity");
            if (arrivalsPerTick <= 0) throw new ArgumentOutOfRangeException("arrivalsPerTick");
            if (servicePerTick <= 0) throw new ArgumentOutOfRangeException("servicePerTick");
            // An interval of 1 would drop every delta, since executions % 1 is always 0, so the
            // interval must be at least 2. With 4, executions 4, 8, 12 and so on are dropped.
            if (droppedDeltaInterval <= 1) throw new ArgumentOutOfRangeException("droppedDeltaInterval");

            ContentHandle content;
            FrozenContentRegistry frozen = BuildContent(out content);
            VoxelAddress address = new VoxelAddress(new ChunkCoord(0, 0, 0), 0);
            ScaleVoxelBackend server = new ScaleVoxelBackend(address, content);
            ChunkRevisionStore revisions = new ChunkRevisionStore();
            WorldCommandBus bus = new WorldCommandBus(queueCapacity);
            bus.Register<VoxelEditCommand>(new VoxelEditCommandHandler(frozen, server, revisions));
            bus.FreezeHandlers();
            // The authority's host is built on the same backend and revision store that the bus
            // handler writes, so the snapshots it captures include every executed edit.
            ServerVoxelAuthority serverAuthority = new ServerVoxelAuthority(new OfflineWorldHost(frozen, server, revisions, queueCapacity));

            SessionCompatibility compatibility = Compatibility("scale-voxel");
            ScaleVoxelBackend clientBackend = new ScaleVoxelBackend(address, content);
            ChunkRevisionStore clientRevisions = new ChunkRevisionStore();
            // The client has its own backend and revision store, so it learns of edits only
            // through the deltas and snapshots delivered below.
            ChunkReplicationClient client = new ChunkReplicationClient(compatibility, clientBackend, clientRevisions, null);
            int arrivals = 0;
            int accepted = 0;
            int rejected = 0;
            int executions = 0;
            int dropped = 0;
            int repairs = 0;
            int peakDepth = 0;
            long bytes = 0L;
            long allocatedBeforeBytes = GC.GetAllocatedBytesForCurrentThread();
            long started = Stopwatch.GetTimestamp();
            // Runs until every command has been offered and the queue is drained. Arrivals also
            // count refused submissions, so refusals cannot keep the loop going.
            while (arrivals < submittedCommands || bus.PendingCount > 0)
                {
                int toSubmit = Math.Min(arrivalsPerTick, submittedCommands - arrivals);
                for (int submitIndex = 0; submitIndex < toSubmit; submitIndex++)
                    {
                    // The sequence is the count of accepted commands, so a refused submission's
                    // sequence is reused by the next one. Accepted commands alternate between
                    // place (even) and clear (odd) on the single voxel.
                    uint sequence = (uint)accepted;
                    bool place = (sequence % 2u) == 0u;
                    VoxelEditCommand command = new VoxelEditCommand(
                        place ? VoxelEditOperation.PlaceContent : VoxelEditOperation.ClearContent,
                        address,
                        place ? content : ContentHandle.Invalid,
                        sequence);
                    WorldCommandSubmission submission = bus.Submit(new WorldCommandContext(1ul, true), command);
                    arrivals++;
                    if (submission.Accepted) accepted++; else rejected++;
                    // Depth is sampled after each submission and before this tick's service, so
                    // the peak includes everything queued during the tick.
                    peakDepth = Math.Max(peakDepth, bus.PendingCount);
                    }
                for (int serviceIndex = 0; serviceIndex < servicePerTick; serviceIndex++)
                    {
                    WorldCommandResult result = default(WorldCommandResult);
                    // Servicing for this tick ends as soon as TryExecuteNext reports that nothing
                    // was executed.
                    if (!bus.TryExecuteNext(out result)) break;
                    // Execution-time rejections are added to the same rejected counter as refused
                    // submissions.
                    if (!result.IsAccepted || result.VoxelDelta == null)
                        {
                        rejected++;
                        continue;
                        }
                    executions++;
                    bytes += EstimatedVoxelDeltaPayloadBytes;
                    // Every droppedDeltaInterval-th executed delta is withheld from the client to
                    // simulate loss, while the server state has already advanced.
                    if ((executions % droppedDeltaInterval) == 0)
                        {
                        dropped++;
                        continue;
                        }
                    DeltaApplyStatus status = client.Apply(result.VoxelDelta);
                    // After a drop, the next delta no longer follows the client's revision, which
                    // shows up as SnapshotRequired. A snapshot taken from the server, which
                    // already includes this delta's edit, then brings the client level and counts
                    // as one repair.
                    if (status == DeltaApplyStatus.SnapshotRequired)
                        {
                        ChunkSnapshotEnvelope snapshot = serverAuthority.CaptureSnapshot(address.Chunk, compatibility, ChunkPayloadFlags.None);
                        if (client.Apply(snapshot) != SnapshotApplyStatus.Applied) throw new InvalidOperationException("Scale snapshot repair failed.");
                        repairs++;
                        }
                    else if (status != DeltaApplyStatus.Applied)
                        {
                        // Any status other than Applied or SnapshotRequired aborts the run instead
                        // of being counted.
                        throw new InvalidOperationException("Scale client rejected a voxel delta.");
                        }
                    }
                }
            // If the last executed delta was dropped, no later delta exposes the gap, so the
            // revisions are compared once more and a final snapshot closes it.
            if (clientRevisions.GetRevision(address.Chunk) != revisions.GetRevision(address.Chunk))
                {
                ChunkSnapshotEnvelope snapshot = serverAuthority.CaptureSnapshot(address.Chunk, compatibility, ChunkPayloadFlags.None);
                if (client.Apply(snapshot) != SnapshotApplyStatus.Applied) throw new InvalidOperationException("Final scale snapshot repair failed.");
                repairs++;
                }
            long elapsedTicks = Stopwatch.GetTimestamp() - started;
            long allocationBytes = GC.GetAllocatedBytesForCurrentThread() - allocatedBeforeBytes;
            // The last argument is the server's final chunk revision.
            return new VoxelEditScaleReport(arrivals, executions, rejected, dropped, peakDepth, repairs, bytes, allocationBytes, elapsedTicks, revisions.GetRevision(address.Chunk));
            }

        /// <summary>Applies and verifies large snapshots through fresh clients with periodic reconnects.</summary>
        public static StreamingScaleReport RunStreaming(int snapshots, int payloadBytes, int reconnectInterval)
            {
            if (snapshots <= 0) throw new ArgumentOutOfRangeException("snapshots");
            if (payloadBytes <= 0) throw new ArgumentOutOfRangeException("payloadBytes");
            if (reconnectInterval <= 0) throw new ArgumentOutOfRangeException("reconnectInterval");
            SessionCompatibility compatibility = Compatibility("scale-streaming");
            StreamingBackend backend = new StreamingBackend();
            ChunkReplicationClient client = new ChunkReplicationClient(compatibility, backend, new ChunkRevisionStore(), null);
            long[] elapsed = new long[snapshots];
            int reconnects = 0;
            long totalBytes = 0L;
            // This is the FNV-1a 64-bit offset basis; 1099511628211 below is the matching prime.
            ulong fingerprint = 14695981039346656037UL;
            for (int snapshotIndex = 0; snapshotIndex < snapshots; snapshotIndex++)
                {
                // A reconnect replaces the backend, client and revision store every
                // reconnectInterval snapshots, never before the first. For example, interval 10
                // with 25 snapshots reconnects at indexes 10 and 20.
                if (snapshotIndex > 0 && (snapshotIndex % reconnectInterval) == 0)
                    {
                    backend = new StreamingBackend();
                    client = new ChunkReplicationClient(compatibility, backend, new ChunkRevisionStore(), null);
                    reconnects++;
                    }
                // X cycles fastest (i % 64), then Z (i / 64 % 64), then Y (i / 4096 % 8), so 32768
                // snapshots pass before a coordinate repeats. For example, index 4161 maps to X 1,
                // Y 1, Z 1.
                ChunkCoord chunk = new ChunkCoord(snapshotIndex % 64, snapshotIndex / 4096 % 8, snapshotIndex / 64 % 64);
                byte[] payload = CreatePayload(payloadBytes, snapshotIndex);
                // Timing starts after the payload is generated, so it covers only envelope
                // construction and the client apply.
                long start = Stopwatch.GetTimestamp();
                // The revision is index + 1, so revisions rise across the run, and the envelope
                // carries the same hashes as the client's compatibility.
                ChunkSnapshotEnvelope envelope = new ChunkSnapshotEnvelope(1, chunk, checked((uint)snapshotIndex + 1u), compatibility.PackSetHash, compatibility.MappingHash, compatibility.ContentHash, ChunkPayloadFlags.None, payload);
                SnapshotApplyStatus status = client.Apply(envelope);
                elapsed[snapshotIndex] = Stopwatch.GetTimestamp() - start;
                if (status != SnapshotApplyStatus.Applied) throw new InvalidOperationException("Streaming snapshot apply failed: " + status);
                totalBytes += payload.Length;
                // X, Z and the first payload byte are each folded in as one value rather than byte
                // by byte. Y and the remaining payload bytes do not affect the fingerprint.
                fingerprint = (fingerprint ^ unchecked((uint)chunk.X)) * 1099511628211UL;
                fingerprint = (fingerprint ^ unchecked((uint)chunk.Z)) * 1099511628211UL;
                fingerprint = (fingerprint ^ payload[0]) * 1099511628211UL;
                }
            Array.Sort(elapsed);
            // Nearest-rank 95th percentile over the sorted samples: index ceil(n * 0.95) - 1,
            // capped at n - 1. With 10 samples this is index 9, the maximum; with 1 sample it is
            // index 0.
            int p95Index = Math.Min(elapsed.Length - 1, (int)Math.Ceiling(elapsed.Length * 0.95) - 1);
            return new StreamingScaleReport(snapshots, reconnects, totalBytes, elapsed[p95Index], elapsed[elapsed.Length - 1], fingerprint);
            }

        /// <summary>Repeatedly interrupts final commit, loads recovery, and verifies the old generation is restored.</summary>
        public static PersistenceScaleReport RunPersistence(string directory, int interruptions, int payloadBytes)
            {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Persistence scale directory is required.", "directory");
            if (interruptions <= 0) throw new ArgumentOutOfRangeException("interruptions");
            if (payloadBytes <= 0) throw new ArgumentOutOfRangeException("payloadBytes");
            System.IO.Directory.CreateDirectory(directory);
            string path = System.IO.Path.Combine(directory, "world.wnsave");
            FaultInjectingAtomicFileSystem files = new FaultInjectingAtomicFileSystem();
            AtomicWorldSaveStore store = new AtomicWorldSaveStore(files);
            uint oldRevision = 1u;
            // Revision 1 is saved without fault injection, so a current generation exists before
            // the first interruption.
            store.Save(path, CreateWorldImage(oldRevision, payloadBytes));
            long[] restoreTicks = new long[interruptions];
            int passed = 0;
            for (int attempt = 0; attempt < interruptions; attempt++)
                {
                // Arms a single failure: the next CommitTemp throws after the temporary file has
                // been written durably and before the inner commit runs.
                files.FailNextCommit = true;
                try
                    {
                    store.Save(path, CreateWorldImage(oldRevision + 1u, payloadBytes));
                    // Reaching this line means the injected failure went unseen. This exception is
                    // not a WorldSaveException, so the catch below does not swallow it.
                    throw new InvalidOperationException("Injected persistence interruption was not observed.");
                    }
                catch (WorldSaveException error) when (error.Code == WorldSaveError.Io)
                    {
                    // Expected: the current generation must survive this failure.
                    }
                long start = Stopwatch.GetTimestamp();
                WorldRestorePackage restored = store.Load(path);
                restoreTicks[attempt] = Stopwatch.GetTimestamp() - start;
                // A pass requires the load to come from the current file and to hold the revision
                // saved before the interruption. A mismatch is counted, not thrown.
                if (restored.Source == WorldSaveRecoverySource.Current && restored.Image.Chunks[0].Revision == oldRevision) passed++;
                // The base then advances with a real save: attempt 0 interrupts revision 2 over 1
                // and then saves 2, and attempt 1 interrupts 3 over 2 and then saves 3.
                oldRevision++;
                store.Save(path, CreateWorldImage(oldRevision, payloadBytes));
                }
            Array.Sort(restoreTicks);
            int p95Index = Math.Min(restoreTicks.Length - 1, (int)Math.Ceiling(restoreTicks.Length * 0.95) - 1);
            return new PersistenceScaleReport(interruptions, passed, restoreTicks[p95Index], restoreTicks[restoreTicks.Length - 1]);
            }

        /// <summary>Exercises every primary handshake mismatch dimension without creating additional network surface.</summary>
        public static MismatchScaleReport RunMismatchMatrix()
            {
            SessionCompatibility expected = Compatibility("scale-mismatch");
            // Each variant differs from expected in one field only: protocol 2.0 instead of 1.0,
            // the pack-set hash, or the content hash. Game pack id, version and mapping hash are
            // never varied.
            SessionCompatibility protocol = new SessionCompatibility(new NetworkProtocolVersion(2, 0), expected.GamePackId, expected.GamePackVersion, expected.PackSetHash, expected.MappingHash, expected.ContentHash);
            SessionCompatibility packs = new SessionCompatibility(expected.Protocol, expected.GamePackId, expected.GamePackVersion, Hash("scale-mismatch-pack-other"), expected.MappingHash, expected.ContentHash);
            SessionCompatibility content = new SessionCompatibility(expected.Protocol, expected.GamePackId, expected.GamePackVersion, expected.PackSetHash, expected.MappingHash, Hash("scale-mismatch-content-other"));
            // The three validation results are passed in protocol, pack-set, content order.
            return new MismatchScaleReport(
                SessionHandshakeValidator.Validate(expected, new SessionHello(protocol, null)),
                SessionHandshakeValidator.Validate(expected, new SessionHello(packs, null)),
                SessionHandshakeValidator.Validate(expected, new SessionHello(content, null)));
            }

        /// <summary>
        /// Declares a single voxel content entry, freezes the registry, and returns the resolved
        /// handle through the out parameter.
        /// </summary>
        private static FrozenContentRegistry BuildContent(out ContentHandle voxel)
            {
            ContentRegistryBuilder builder = new ContentRegistryBuilder();
            ContentKey id = ContentKey.Parse("ixdeza:m5_scale_voxel");
            builder.Declare(new ContentDeclaration(id, ContentKind.Voxel, 1, Hash("m5-scale-voxel"), Array.Empty<ContentKey>()));
            FrozenContentRegistry frozen = builder.BuildAndFreeze();
            voxel = frozen.Resolve(id);
            return frozen;
            }

        /// <summary>
        /// Only the three hashes depend on the salt, so two calls with the same salt yield the same
        /// field values, which the client and the envelopes in each run rely on.
        /// </summary>
        private static SessionCompatibility Compatibility(string salt)
            {
            return new SessionCompatibility(
                new NetworkProtocolVersion(1, 0),
                ContentKey.Parse("ixdeza:foundation"),
                SemanticVersion.Parse("1.0.0"),
                Hash(salt + "-packs"),
                Hash(salt + "-mapping"),
                Hash(salt + "-content"));
            }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string, so equal strings give equal hashes.
        /// </summary>
        private static Hash256 Hash(string value) { return Hash256.Compute(Encoding.UTF8.GetBytes(value)); }

        /// <summary>
        /// Fills the buffer from a 32-bit linear congruential generator seeded with seed + 1. It
        /// keeps the top byte of each state because the low bits of such a generator repeat with
        /// short periods. The same length and seed always give the same bytes.
        /// </summary>
        private static byte[] CreatePayload(int length, int seed)
            {
            byte[] payload = new byte[length];
            uint state = unchecked((uint)(seed + 1));
            for (int i = 0; i < payload.Length; i++)
                {
                state = unchecked(state * 1664525u + 1013904223u);
                payload[i] = (byte)(state >> 24);
                }
            return payload;
            }

        /// <summary>
        /// Builds a one-chunk image at the origin whose payload is seeded from the revision;
        /// RunPersistence reads Chunks[0].Revision and relies on this single chunk.
        /// </summary>
        private static WorldSaveImage CreateWorldImage(uint revision, int payloadBytes)
            {
            return new WorldSaveImage(
                new WorldSaveHeader(6, ContentKey.Parse("ixdeza:scale_gate"), SemanticVersion.Parse("1.0.0"), Hash("scale-save-packs"), Hash("scale-save-mapping"), Hash("scale-save-content")),
                new[] { new WorldChunkSnapshot(new ChunkCoord(0, 0, 0), revision, ChunkPayloadFlags.None, CreatePayload(payloadBytes, unchecked((int)revision))) },
                null,
                null);
            }

        /// <summary>
        /// Passes every call through to the system file system except CommitTemp, which can be
        /// armed to fail once.
        /// </summary>
        private sealed class FaultInjectingAtomicFileSystem : IAtomicFileSystem
            {
            private readonly SystemAtomicFileSystem _inner = new SystemAtomicFileSystem();
            public bool FailNextCommit { get; set; }
            public bool Exists(string path) { return _inner.Exists(path); }
            public byte[] ReadAllBytes(string path) { return _inner.ReadAllBytes(path); }
            public void WriteDurable(string path, byte[] bytes) { _inner.WriteDurable(path, bytes); }
            public void CommitTemp(string temporaryPath, string currentPath, string backupPath)
                {
                if (FailNextCommit)
                    {
                    // The flag is cleared before throwing, so only one commit fails and the
                    // follow-up save in RunPersistence commits normally. The inner commit is
                    // skipped, so this call leaves the current and backup files untouched.
                    FailNextCommit = false;
                    throw new System.IO.IOException("Injected interruption after durable temporary write.");
                    }
                _inner.CommitTemp(temporaryPath, currentPath, backupPath);
                }
            }

        /// <summary>
        /// Single-voxel backend: TryRead outputs the one voxel's value, which starts as the content
        /// given at construction and changes only through commits and applied chunks, but returns
        /// true only for the configured address.
        /// </summary>
        private sealed class ScaleVoxelBackend : IVoxelBackend
            {
            private readonly VoxelAddress _address;
            private VoxelValue _value;
            public ScaleVoxelBackend(VoxelAddress address, ContentHandle content)
                {
                _address = address;
                _value = new VoxelValue(content);
                }
            public bool IsReady { get { return true; } }
            public bool TryRead(VoxelAddress address, out VoxelValue value)
                {
                // The stored value is written out for any address; only the return value tells
                // whether the address was the configured one.
                value = _value;
                return address.Equals(_address);
                }
            public VoxelBackendResult Commit(ChunkCoord chunk, System.Collections.Generic.IReadOnlyList<VoxelWrite> writes)
                {
                // Only the configured voxel exists, so a write anywhere else is refused whole.
                foreach (VoxelWrite write in writes)
                    if (!write.Address.Equals(_address)) return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidAddress, "Scale backend holds one voxel.");
                // Writes are applied only after every address has passed the check above, so a
                // refused batch changes nothing. Within an accepted batch, the last write wins.
                foreach (VoxelWrite write in writes) _value = write.Value;
                return VoxelBackendResult.Success();
                }
            public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
                {
                // The payload is the single voxel's content handle, 0 for an empty voxel.
                payload = BitConverter.GetBytes(_value.Content.Value);
                return VoxelBackendResult.Success();
                }
            public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
                {
                // Exactly four bytes are accepted, matching CaptureChunk's output; BitConverter
                // uses the machine's byte order on both sides.
                if (payload == null || payload.Length != sizeof(uint)) return VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidPayload, "Scale payload holds one content handle.");
                uint handle = BitConverter.ToUInt32(payload, 0);
                // Handle 0 restores an empty voxel, mirroring how CaptureChunk writes one.
                _value = handle == 0u ? VoxelValue.Empty : new VoxelValue(new ContentHandle(handle));
                return VoxelBackendResult.Success();
                }
            }

        /// <summary>
        /// Backend for RunStreaming that stores nothing. Reads report every address as present and
        /// empty, commits succeed without effect, capture is refused, and any non-empty payload is
        /// accepted, so streaming time reflects client-side handling rather than storage.
        /// </summary>
        private sealed class StreamingBackend : IVoxelBackend
            {
            public bool IsReady { get { return true; } }
            public bool TryRead(VoxelAddress address, out VoxelValue value) { value = VoxelValue.Empty; return true; }
            public VoxelBackendResult Commit(ChunkCoord chunk, System.Collections.Generic.IReadOnlyList<VoxelWrite> writes) { return VoxelBackendResult.Success(); }
            public VoxelBackendResult CaptureChunk(ChunkCoord chunk, out byte[] payload)
                {
                payload = null;
                return VoxelBackendResult.Reject(VoxelBackendResultCode.ChunkUnavailable, "Streaming backend is client-only.");
                }
            public VoxelBackendResult ApplyVerifiedChunk(ChunkCoord chunk, byte[] payload)
                {
                return payload != null && payload.Length != 0 ? VoxelBackendResult.Success() : VoxelBackendResult.Reject(VoxelBackendResultCode.InvalidState, "Streaming payload is empty.");
                }
            }
        }
    }
