/*
 * Converts timed-projectile and voxel-batch data between core simulation types and flat wire
 * broadcasts, checking every conversion so that bad values throw ArgumentException instead of
 * reaching the core. Each outbound ToWire builds a broadcast and then runs the same check used on
 * inbound data, so a sender fails on any record a receiver would refuse. Voxel content crosses the
 * wire as stable string keys, resolved through a FrozenContentRegistry in both directions, under
 * shared chunk and write limits. ExpandRepairTargets widens a recovery set over queued batches,
 * Size estimates encoded bytes, and DecodeSnapshot maps a snapshot broadcast field for field into
 * an envelope.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>Strict aggregate conversion helpers that leave stream choice to the caller.</summary>
    public static class IxdeZaTimedProjectileWireCodec
    {
        public static IxdeZaTimedProjectileDetonationBroadcast ToWire(ulong eventId, TimedProjectileDetonation detonation, ContentKey itemKey)
        {
            if (detonation == null) throw new ArgumentNullException(nameof(detonation));
            // A null detonation is rejected here, before the projection is built, and the rest of
            // the work is handed to ToDetonationWire.
            var projection = TimedProjectileDetonationProjection.FromCommitted(detonation);
            return ToDetonationWire(eventId, in projection, itemKey);
        }

        public static IxdeZaTimedProjectileDetonationBroadcast ToDetonationWire(ulong eventId, in TimedProjectileDetonationProjection projection, ContentKey itemKey)
        {
            var result = new IxdeZaTimedProjectileDetonationBroadcast { EventId = eventId, InstanceId = projection.InstanceId, OwnerId = projection.Owner.Value, CommittedAt = projection.CommittedAt, ItemKey = itemKey.Value, PositionX = projection.Position.X, PositionY = projection.Position.Y, PositionZ = projection.Position.Z };
            // Validating after construction means a committed detonation with a zero id, zero
            // time, non-finite position or unparsable item key throws here and is never returned.
            ValidateDetonation(result);
            return result;
        }

        public static void ValidateDetonation(IxdeZaTimedProjectileDetonationBroadcast wire)
        {
            ContentKey key = default;
            // Zero is treated as "absent" for the event, instance, owner and commit time, so each
            // must be nonzero; the parsed key is not used, only its success.
            if (wire.EventId == 0 || wire.InstanceId == 0 || wire.OwnerId == 0 || wire.CommittedAt == 0 || !new AbilityVector(wire.PositionX, wire.PositionY, wire.PositionZ).IsFinite || !ContentKey.TryParse(wire.ItemKey, out key)) throw new ArgumentException("Invalid committed projectile detonation.", nameof(wire));
        }

        public static IxdeZaTimedProjectileCommandBroadcast ToWire(ulong requestId, TimedProjectileItemCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            var request = command.Request;
            var result = new IxdeZaTimedProjectileCommandBroadcast { RequestId = requestId, DirectionX = request.Direction.X, DirectionY = request.Direction.Y, DirectionZ = request.Direction.Z, ExpectedInventoryRevision = request.ExpectedInventoryRevision, SelectedSlot = request.SelectedSlot, Sequence = request.Sequence };
            // The result of FromWire is discarded; the call exists only to apply the inbound rules
            // to the outgoing command and throw early.
            FromWire(result);
            return result;
        }

        public static TimedProjectileItemCommand FromWire(IxdeZaTimedProjectileCommandBroadcast wire)
        {
            var direction = new AbilityVector(wire.DirectionX, wire.DirectionY, wire.DirectionZ);
            // For example, an aim of (0,0,0) or any NaN component is rejected, as is slot -1 or a
            // zero sequence.
            if (wire.RequestId == 0 || wire.Sequence == 0 || wire.SelectedSlot < 0 || !direction.IsFinite || direction.IsZero) throw new ArgumentException("Timed projectile requires a nonzero request/sequence, valid slot and finite nonzero aim.", nameof(wire));
            return new TimedProjectileItemCommand(direction, wire.ExpectedInventoryRevision, wire.SelectedSlot, wire.Sequence);
        }

        public static IxdeZaTimedProjectileResultBroadcast ToWire(ulong requestId, IxdeZaTimedProjectileTransportStatus transport, TimedProjectileCommandDecision decision, string message = "")
        {
            // A null decision yields no authority result, so FromWire will only accept it when the
            // transport status is something other than Accepted.
            var launch = decision?.Launch;
            var projectile = launch?.Projectile;
            // The message falls back in order: launch message, then the decision's command
            // message, then the caller's argument, then an empty string.
            return FromWire(new IxdeZaTimedProjectileResultBroadcast
            {
                RequestId = requestId,
                TransportStatus = (byte)transport,
                HasAuthorityResult = launch != null,
                LaunchStatus = launch == null ? (byte)0 : (byte)launch.Status,
                InstanceId = projectile?.InstanceId ?? 0,
                PositionX = projectile?.Position.X ?? 0, PositionY = projectile?.Position.Y ?? 0, PositionZ = projectile?.Position.Z ?? 0,
                VelocityX = projectile?.Velocity.X ?? 0, VelocityY = projectile?.Velocity.Y ?? 0, VelocityZ = projectile?.Velocity.Z ?? 0,
                SpawnedAt = projectile?.SpawnedAt ?? 0, DetonatesAt = projectile?.DetonatesAt ?? 0,
                InventoryRevision = launch?.Inventory?.Revision ?? 0, Message = launch?.Message ?? decision?.Command.Message ?? message ?? string.Empty
            });
        }

        public static IxdeZaTimedProjectileResultBroadcast FromWire(IxdeZaTimedProjectileResultBroadcast wire)
        {
            if (wire.RequestId == 0 || !Enum.IsDefined(typeof(IxdeZaTimedProjectileTransportStatus), wire.TransportStatus)) throw new ArgumentException("Unknown timed-projectile transport status or empty request ID.", nameof(wire));
            bool accepted = wire.TransportStatus == (byte)IxdeZaTimedProjectileTransportStatus.Accepted;
            // Accepted transport and an authority result must go together: accepted without a
            // result, or a failed transport with one, both throw.
            if (accepted != wire.HasAuthorityResult) throw new ArgumentException("Transport acceptance requires an authority result, and transport failure cannot carry one.", nameof(wire));
            // LaunchStatus is widened to int before the lookup, so only defined status values
            // pass.
            if (wire.HasAuthorityResult && !Enum.IsDefined(typeof(TimedProjectileItemStatus), (int)wire.LaunchStatus)) throw new ArgumentException("Unknown timed-projectile authority status.", nameof(wire));
            // Only an accepted Spawned result may carry projectile state. Every other case,
            // including an accepted result with a non-Spawned status, must have all state fields
            // zero, and a missing authority result must also leave LaunchStatus at 0.
            if (accepted && wire.LaunchStatus == (byte)TimedProjectileItemStatus.Spawned)
            {
                var position = new AbilityVector(wire.PositionX, wire.PositionY, wire.PositionZ); var velocity = new AbilityVector(wire.VelocityX, wire.VelocityY, wire.VelocityZ);
                // Detonation must come strictly after spawn, so spawn 100 with detonation 100 is
                // rejected, and the velocity must be nonzero.
                if (wire.InstanceId == 0 || !position.IsFinite || !velocity.IsFinite || velocity.IsZero || wire.DetonatesAt <= wire.SpawnedAt || wire.InventoryRevision == 0) throw new ArgumentException("Invalid accepted timed-projectile outcome.", nameof(wire));
            }
            else if ((!wire.HasAuthorityResult && wire.LaunchStatus != 0) || HasCommittedState(wire)) throw new ArgumentException("Rejected timed-projectile results cannot contain committed state.", nameof(wire));
            // A null message is normalised to empty so callers can read it without a null check.
            wire.Message ??= string.Empty;
            return wire;
        }

        /// <summary>
        /// Any nonzero field counts as committed state; a NaN component also counts because NaN !=
        /// 0 is true.
        /// </summary>
        private static bool HasCommittedState(IxdeZaTimedProjectileResultBroadcast wire) => wire.InstanceId != 0 || wire.PositionX != 0 || wire.PositionY != 0 || wire.PositionZ != 0 || wire.VelocityX != 0 || wire.VelocityY != 0 || wire.VelocityZ != 0 || wire.SpawnedAt != 0 || wire.DetonatesAt != 0 || wire.InventoryRevision != 0;

        public static void ValidateObserverSnapshot(IxdeZaTimedProjectileObserverSnapshotBroadcast wire)
        {
            if (wire.Revision == 0) throw new ArgumentException("Timed-projectile observer revision must be non-zero.", nameof(wire));
            // Tracks instance ids seen so far so that a second row with the same id fails the Add
            // and rejects the snapshot.
            var ids = new HashSet<ulong>();
            // A null projectile array is treated as an empty snapshot, which is valid as long as
            // the revision is nonzero.
            foreach (var row in wire.Projectiles ?? Array.Empty<IxdeZaTimedProjectileObserverWire>())
            {
                var position = new AbilityVector(row.PositionX, row.PositionY, row.PositionZ);
                var velocity = new AbilityVector(row.VelocityX, row.VelocityY, row.VelocityZ);
                // AdvancedThrough must lie in the inclusive range from spawn to detonation. With
                // spawn 100 and detonation 160, 160 passes and 161 throws. Unlike launch results,
                // a zero velocity is allowed here.
                if (row.InstanceId == 0 || row.OwnerId == 0 || !ids.Add(row.InstanceId) || string.IsNullOrWhiteSpace(row.ItemKey) || !position.IsFinite || !velocity.IsFinite || row.DetonatesAt <= row.SpawnedAt || row.AdvancedThrough < row.SpawnedAt || row.AdvancedThrough > row.DetonatesAt)
                    throw new ArgumentException("Invalid timed-projectile observer snapshot row.", nameof(wire));
            }
        }
    }

    /// <summary>Strict wire adapter: resolves stable voxel content before core construction.</summary>
    public static class IxdeZaVoxelBatchCodec
    {
        /// <summary>
        /// The write limit covers the whole batch, not each chunk: 64 chunks share 4096 writes. The
        /// snapshot cap is 64 MiB, which is 67,108,864 bytes.
        /// </summary>
        public const int MaximumChunks = 64, MaximumWrites = 4096, MaximumSnapshotBytes = 64 * 1024 * 1024;

        public static IxdeZaVoxelDeltaBatchBroadcast ToWire(VoxelDeltaBatch batch, FrozenContentRegistry content)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            if (content == null) throw new ArgumentNullException(nameof(content));
            int writes = 0;
            // The writes are summed across all deltas before any arrays are allocated, so an
            // oversized batch throws without building a partial broadcast.
            for (int i = 0; i < batch.Deltas.Count; i++) writes += batch.Deltas[i].Writes.Count;
            if (batch.Count > MaximumChunks || writes > MaximumWrites) throw new ArgumentException("Voxel batch exceeds wire limits.", nameof(batch));
            var chunks = new IxdeZaVoxelChunkDeltaWire[batch.Deltas.Count];
            for (int d = 0; d < batch.Deltas.Count; d++)
            {
                var delta = batch.Deltas[d];
                var flat = new IxdeZaStableVoxelWriteWire[delta.Writes.Count];
                for (int w = 0; w < delta.Writes.Count; w++)
                {
                    var write = delta.Writes[w];
                    // An empty voxel goes out as an empty key; every other value is mapped to its
                    // registry key by GetVoxelKey.
                    flat[w] = new IxdeZaStableVoxelWriteWire { LocalIndex = write.Address.LocalIndex, ContentKey = write.Value.IsEmpty ? string.Empty : GetVoxelKey(content, write.Value.Content) };
                }
                chunks[d] = new IxdeZaVoxelChunkDeltaWire { ChunkX = delta.Chunk.X, ChunkY = delta.Chunk.Y, ChunkZ = delta.Chunk.Z, BaseRevision = delta.BaseRevision, Revision = delta.Revision, Writes = flat };
            }
            return new IxdeZaVoxelDeltaBatchBroadcast { Chunks = chunks };
        }

        public static VoxelDeltaBatch FromWire(IxdeZaVoxelDeltaBatchBroadcast wire, FrozenContentRegistry content)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            // Inbound batches must hold between 1 and 64 chunks.
            if (wire.Chunks == null || wire.Chunks.Length == 0 || wire.Chunks.Length > MaximumChunks) throw new ArgumentException("Invalid voxel batch chunk count.", nameof(wire));
            int writes = 0; var deltas = new List<VoxelDelta>(wire.Chunks.Length);
            foreach (var chunk in wire.Chunks)
            {
                // Comparing against the remaining budget instead of a running sum keeps the check
                // free of overflow; after 4000 writes, the next chunk may hold at most 96.
                if (chunk.Writes == null || chunk.Writes.Length == 0 || chunk.Writes.Length > MaximumWrites - writes) throw new ArgumentException("Invalid voxel batch write count.", nameof(wire));
                writes += chunk.Writes.Length;
                var coord = new ChunkCoord(chunk.ChunkX, chunk.ChunkY, chunk.ChunkZ);
                var flat = new VoxelWrite[chunk.Writes.Length];
                for (int i = 0; i < flat.Length; i++)
                {
                    var wireWrite = chunk.Writes[i];
                    // Null and empty keys differ: null is malformed, while empty means an empty
                    // voxel.
                    if (wireWrite.ContentKey == null) throw new ArgumentException("Missing voxel key.", nameof(wire));
                    VoxelValue value = VoxelValue.Empty;
                    if (wireWrite.ContentKey.Length != 0)
                    {
                        // The length cap is checked before parsing, and the key must resolve and
                        // declare Voxel kind, so a known item key is still refused.
                        if (wireWrite.ContentKey.Length > 256 || !content.TryResolve(ContentKey.Parse(wireWrite.ContentKey), out ContentHandle handle) || content.GetDeclaration(handle).Kind != ContentKind.Voxel) throw new ArgumentException("Unknown or non-voxel stable key.", nameof(wire));
                        value = new VoxelValue(handle);
                    }
                    // Each write's address pairs the chunk coordinate with the local index sent on
                    // the wire.
                    flat[i] = new VoxelWrite(new VoxelAddress(coord, wireWrite.LocalIndex), value);
                }
                deltas.Add(new VoxelDelta(coord, chunk.BaseRevision, chunk.Revision, flat));
            }
            return new VoxelDeltaBatch(deltas);
        }

        public static ulong Size(IxdeZaVoxelDeltaBatchBroadcast wire)
        {
            // The estimate is 4 bytes of header, 24 per chunk, and 8 per write plus the key's
            // UTF-8 length. One chunk with writes keyed "a" and "" gives 4 + 24 + 9 + 8 = 45.
            ulong size = 4;
            foreach (var chunk in wire.Chunks ?? Array.Empty<IxdeZaVoxelChunkDeltaWire>())
            {
                size += 24;
                foreach (var write in chunk.Writes ?? Array.Empty<IxdeZaStableVoxelWriteWire>()) size += 8 + (ulong)Encoding.UTF8.GetByteCount(write.ContentKey ?? string.Empty);
            }
            return size;
        }

        /// <summary>Transitive closure of chunks that share a queued batch with a selected chunk.</summary>
        public static ChunkCoord[] ExpandRepairTargets(IEnumerable<ChunkCoord> targets, IEnumerable<VoxelDeltaBatch> queued)
        {
            var selected = new HashSet<ChunkCoord>(targets ?? throw new ArgumentNullException(nameof(targets)));
            var queue = new List<VoxelDeltaBatch>(queued ?? throw new ArgumentNullException(nameof(queued)));
            // The scan repeats until a pass adds nothing, since a batch checked earlier can start
            // touching later. With targets {1} and queue B{2,3} then A{1,2}, pass one adds 2 via
            // A, pass two adds 3 via B, and pass three stops.
            bool changed;
            do
            {
                changed = false;
                for (int i = 0; i < queue.Count; i++)
                {
                    var batch = queue[i]; bool touches = false;
                    for (int d = 0; d < batch.Deltas.Count; d++) if (selected.Contains(batch.Deltas[d].Chunk)) { touches = true; break; }
                    if (touches) for (int d = 0; d < batch.Deltas.Count; d++) changed |= selected.Add(batch.Deltas[d].Chunk);
                }
                // The bound is checked after each pass, so a closure that grows past 64 chunks
                // throws instead of being returned.
                if (selected.Count > MaximumChunks) throw new InvalidOperationException("Voxel recovery exceeds its chunk bound.");
            } while (changed);
            // Sorting with ChunkCoord's default comparison gives an order that does not depend on
            // the hash set.
            var result = new ChunkCoord[selected.Count]; selected.CopyTo(result); Array.Sort(result); return result;
        }

        public static ChunkSnapshotEnvelope DecodeSnapshot(IxdeZaChunkSnapshotBroadcast wire)
        {
            // Coordinates, revision, flags, declared length and payload are copied across, and
            // each of the four hash strings is parsed into a Hash256.
            return new ChunkSnapshotEnvelope(wire.SchemaVersion, new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ), wire.Revision, Hash256.Parse(wire.PackSetHash), Hash256.Parse(wire.MappingHash), Hash256.Parse(wire.ContentHash), (ChunkPayloadFlags)wire.Flags, wire.DeclaredPayloadLength, Hash256.Parse(wire.DeclaredPayloadHash), wire.Payload);
        }

        private static string GetVoxelKey(FrozenContentRegistry content, ContentHandle handle)
        {
            // A non-voxel handle anywhere in the batch aborts the whole ToWire call.
            var declaration = content.GetDeclaration(handle); if (declaration.Kind != ContentKind.Voxel) throw new ArgumentException("Batch contains non-voxel content.");
            return declaration.Key.Value;
        }
    }
}
