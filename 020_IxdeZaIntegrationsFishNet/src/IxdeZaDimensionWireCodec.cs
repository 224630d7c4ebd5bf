/*
 * Converts dimension route scopes, and the voxel, command-result and chunk-snapshot messages built
 * on them, between core domain types and flat wire structs. It also provides a compact binary form
 * for the scope alone. Every message conversion first converts its scope through the scope ToWire
 * or FromWire overload, so scope validation and the key byte limit apply to every message kind.
 * Outbound methods require an already valid scope and reject null payload objects. Inbound methods
 * check each field in turn and throw ArgumentException on the first one that fails, so no partly
 * built object is ever returned.
 */
using System;
using System.Text;
using IxdeZa.Core.Application;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.FishNet
{
    /// <summary>
    /// Fail-closed transport codec for all dimension-scoped ixdeza multiplayer transactions.
    /// Enforces strict structural, boundary, and semantic invariants.
    /// </summary>
    public static class IxdeZaDimensionWireCodec
    {
        /// <summary>
        /// Upper bound on the dimension key's UTF-8 byte count, checked on every encode and decode
        /// path; 256 is 0x0100, so the binary length prefix holds it as bytes 0x00, 0x01.
        /// </summary>
        public const int MaxDimensionKeyUtf8Bytes = 256;
        /// <summary>
        /// Size of Guid.ToByteArray output, used for both the world and the session nonce fields of
        /// the binary layout.
        /// </summary>
        private const int GuidByteLength = 16;
        /// <summary>
        /// Also the size of a scope with an empty key, so a serialized buffer is this plus the key
        /// byte count, e.g. 52 bytes for a 10-byte key.
        /// </summary>
        private const int MinBinaryScopeLength = 42; // 16 (World) + 2 (Len) + 0 (Min Name) + 16 (Nonce) + 8 (Epoch)

        /// <summary>
        /// Throws instead of substituting replacement characters: GetBytes and GetByteCount throw
        /// on unpaired surrogates and GetString throws on invalid byte sequences. Without this, a
        /// malformed key would silently turn into U+FFFD characters and could then parse as a
        /// different key.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Converts a validated route scope into a transport wire struct.
        /// Throws if the scope is structurally invalid or exceeds byte limits.
        /// </summary>
        public static DimensionRouteScopeWire ToWire(DimensionRouteScope scope)
        {
            // Scope validity is delegated to DimensionRouteScope.IsValid; only the key byte length
            // is checked in this method.
            if (!scope.IsValid)
            {
                throw new ArgumentException("A valid route scope is required.", nameof(scope));
            }

            string internedKey = scope.Dimension.Value;
            // The key is encoded only to measure its byte length, because the wire struct carries
            // the string itself; the encode throws on unpaired surrogates.
            byte[] utf8Bytes = StrictUtf8.GetBytes(internedKey);
            if (utf8Bytes.Length > MaxDimensionKeyUtf8Bytes)
            {
                throw new ArgumentException($"Dimension key UTF-8 representation exceeds {MaxDimensionKeyUtf8Bytes} bytes.", nameof(scope));
            }

            // GUIDs are sent in the hyphenated "D" format (36 characters), which Guid.TryParse in
            // FromWire reads back.
            return new DimensionRouteScopeWire
            {
                WorldId = scope.World.Value.ToString("D"),
                DimensionKey = internedKey,
                SessionNonce = scope.SessionNonce.ToString("D"),
                Epoch = scope.Epoch
            };
        }

        /// <summary>
        /// Reconstructs and validates a route scope from a transport wire struct.
        /// Throws if any structural or boundary invariants are violated.
        /// </summary>
        public static DimensionRouteScope FromWire(DimensionRouteScopeWire wire)
        {
            // Checks run in field order and throw on the first failure, so a message with several
            // bad fields reports only the first one.
            if (string.IsNullOrWhiteSpace(wire.WorldId))
            {
                throw new ArgumentException("World ID cannot be null or empty.", nameof(wire));
            }

            // Guid.Empty is rejected as well as unparsable text, matching the empty-GUID checks in
            // DeserializeScope.
            if (!Guid.TryParse(wire.WorldId, out Guid parsedWorldGuid) || parsedWorldGuid == Guid.Empty)
            {
                throw new ArgumentException($"Invalid or empty world GUID: '{wire.WorldId}'.", nameof(wire));
            }

            if (string.IsNullOrWhiteSpace(wire.DimensionKey))
            {
                throw new ArgumentException("Dimension key cannot be null or empty.", nameof(wire));
            }

            int byteLength;
            try
            {
                // The byte count is measured before ContentKey parsing, so an oversized key is
                // rejected without being parsed. GetByteCount throws on unpaired surrogates, and
                // that exception is rewrapped below.
                byteLength = StrictUtf8.GetByteCount(wire.DimensionKey);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Dimension key contains malformed UTF-8 characters: {ex.Message}", nameof(wire), ex);
            }

            if (byteLength > MaxDimensionKeyUtf8Bytes)
            {
                throw new ArgumentException($"Dimension key UTF-8 byte length ({byteLength}) exceeds maximum of {MaxDimensionKeyUtf8Bytes}.", nameof(wire));
            }

            ContentKey parsedContentKey;
            // The key must both parse and report IsValid.
            if (!ContentKey.TryParse(wire.DimensionKey, out parsedContentKey) || !parsedContentKey.IsValid)
            {
                throw new ArgumentException($"Invalid ContentKey format for dimension key: '{wire.DimensionKey}'.", nameof(wire));
            }

            if (string.IsNullOrWhiteSpace(wire.SessionNonce))
            {
                throw new ArgumentException("Session nonce cannot be null or empty.", nameof(wire));
            }

            if (!Guid.TryParse(wire.SessionNonce, out Guid parsedNonceGuid) || parsedNonceGuid == Guid.Empty)
            {
                throw new ArgumentException($"Invalid or empty session nonce GUID: '{wire.SessionNonce}'.", nameof(wire));
            }

            // Zero is refused on both the wire-struct and the binary paths; any nonzero epoch is
            // accepted, with no upper bound.
            if (wire.Epoch == 0)
            {
                throw new ArgumentException("Routing epoch must be greater than zero.", nameof(wire));
            }

            return new DimensionRouteScope(
                new WorldId(parsedWorldGuid),
                parsedContentKey,
                parsedNonceGuid,
                wire.Epoch
            );
        }

        /// <summary>
        /// Serializes a validated scope into a raw binary byte array.
        /// Layout: [16 bytes World GUID][2 bytes DimensionKey Length][N bytes UTF8 Key][16 bytes Session GUID][8 bytes Epoch].
        /// </summary>
        public static byte[] SerializeScope(DimensionRouteScope scope)
        {
            if (!scope.IsValid)
            {
                throw new ArgumentException("A valid route scope is required.", nameof(scope));
            }

            string key = scope.Dimension.Value;
            byte[] keyBytes = StrictUtf8.GetBytes(key);
            if (keyBytes.Length > MaxDimensionKeyUtf8Bytes)
            {
                throw new ArgumentException($"Dimension key UTF-8 length exceeds {MaxDimensionKeyUtf8Bytes} bytes.", nameof(scope));
            }

            // The buffer is sized exactly. For a 10-byte key it is 42 + 10 = 52 bytes: the key
            // sits at offsets 18–27, the nonce at 28–43 and the epoch at 44–51.
            byte[] buffer = new byte[MinBinaryScopeLength + keyBytes.Length];
            int offset = 0;

            // 16 bytes: World Guid
            Buffer.BlockCopy(scope.World.Value.ToByteArray(), 0, buffer, offset, GuidByteLength);
            offset += GuidByteLength;

            // 2 bytes: DimensionKey Length (UInt16 Little-Endian)
            buffer[offset] = (byte)(keyBytes.Length & 0xFF);
            // Low byte first: a 256-byte key writes 0x00 then 0x01.
            buffer[offset + 1] = (byte)((keyBytes.Length >> 8) & 0xFF);
            offset += 2;

            // N bytes: DimensionKey UTF-8 Bytes
            Buffer.BlockCopy(keyBytes, 0, buffer, offset, keyBytes.Length);
            offset += keyBytes.Length;

            // 16 bytes: Session Nonce Guid
            Buffer.BlockCopy(scope.SessionNonce.ToByteArray(), 0, buffer, offset, GuidByteLength);
            offset += GuidByteLength;

            // 8 bytes: Epoch (UInt64 Little-Endian)
            ulong epoch = scope.Epoch;
            // Least significant byte first, so epoch 1 becomes 01 00 00 00 00 00 00 00.
            for (int i = 0; i < 8; i++)
            {
                buffer[offset + i] = (byte)((epoch >> (i * 8)) & 0xFF);
            }

            // offset now equals buffer.Length; nothing follows the epoch.
            return buffer;
        }

        /// <summary>
        /// Deserializes and validates a scope from a raw binary byte array.
        /// Checks array bounds prior to parsing to prevent out-of-bounds reads.
        /// </summary>
        public static DimensionRouteScope DeserializeScope(byte[] buffer)
        {
            // The minimum length is checked first, so the fixed-position reads of the world GUID
            // and the length prefix cannot run past the array.
            if (buffer == null || buffer.Length < MinBinaryScopeLength)
            {
                throw new ArgumentException($"Scope buffer is null or shorter than minimum {MinBinaryScopeLength} bytes.", nameof(buffer));
            }

            int offset = 0;

            // 16 bytes: World Guid
            byte[] worldGuidBytes = new byte[GuidByteLength];
            Buffer.BlockCopy(buffer, offset, worldGuidBytes, 0, GuidByteLength);
            // new Guid(byte[]) reverses Guid.ToByteArray, so the byte order matches
            // SerializeScope.
            Guid parsedWorldGuid = new Guid(worldGuidBytes);
            if (parsedWorldGuid == Guid.Empty)
            {
                throw new ArgumentException("Deserialized world GUID is empty.", nameof(buffer));
            }
            offset += GuidByteLength;

            // 2 bytes: DimensionKey Length
            ushort keyLength = (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
            // Zero is rejected, matching the non-empty key check in FromWire, and the upper bound
            // matches the encoder.
            if (keyLength == 0 || keyLength > MaxDimensionKeyUtf8Bytes)
            {
                throw new ArgumentException($"Deserialized dimension key length {keyLength} is outside valid range [1, {MaxDimensionKeyUtf8Bytes}].", nameof(buffer));
            }

            // Second bounds check, now that the key length is known: a 10-byte key needs at least
            // 52 bytes. Bytes after the epoch are not inspected.
            if (buffer.Length < MinBinaryScopeLength + keyLength)
            {
                throw new ArgumentException($"Buffer truncated: expected at least {MinBinaryScopeLength + keyLength} bytes, found {buffer.Length}.", nameof(buffer));
            }
            offset += 2;

            // N bytes: DimensionKey UTF-8 Bytes
            string parsedKeyString;
            try
            {
                // Decodes exactly keyLength bytes starting at offset 18. Invalid UTF-8 throws, and
                // the exception is rewrapped with the original as its inner exception.
                parsedKeyString = StrictUtf8.GetString(buffer, offset, keyLength);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Malformed UTF-8 in dimension key bytes: {ex.Message}", nameof(buffer), ex);
            }

            ContentKey parsedContentKey;
            if (!ContentKey.TryParse(parsedKeyString, out parsedContentKey) || !parsedContentKey.IsValid)
            {
                throw new ArgumentException($"Deserialized dimension key '{parsedKeyString}' is not a valid ContentKey.", nameof(buffer));
            }
            offset += keyLength;

            // 16 bytes: Session Nonce Guid
            byte[] nonceGuidBytes = new byte[GuidByteLength];
            Buffer.BlockCopy(buffer, offset, nonceGuidBytes, 0, GuidByteLength);
            // Same GUID byte order as the world field.
            Guid parsedNonceGuid = new Guid(nonceGuidBytes);
            if (parsedNonceGuid == Guid.Empty)
            {
                throw new ArgumentException("Deserialized session nonce GUID is empty.", nameof(buffer));
            }
            offset += GuidByteLength;

            // 8 bytes: Epoch
            ulong epoch = 0;
            // Inverse of the encoder loop: byte i supplies bits 8i to 8i+7.
            for (int i = 0; i < 8; i++)
            {
                epoch |= (ulong)buffer[offset + i] << (i * 8);
            }

            if (epoch == 0)
            {
                throw new ArgumentException("Deserialized epoch must be greater than zero.", nameof(buffer));
            }

            return new DimensionRouteScope(
                new WorldId(parsedWorldGuid),
                parsedContentKey,
                parsedNonceGuid,
                epoch
            );
        }

        // ---------------------------------------------------------
        // Voxel Command Routing Conversions
        // ---------------------------------------------------------

        /// <summary>
        /// Converts a validated voxel edit command and request context into a dimension-scoped transport wire struct.
        /// </summary>
        public static DimensionScopedVoxelCommandBroadcast ToWire(
            DimensionRouteScope scope,
            ulong requestId,
            VoxelEditCommand command
        )
        {
            // A null command and a zero request ID are rejected before the scope is converted, so
            // these errors are reported ahead of any scope error.
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (requestId == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(requestId), "Request ID must be greater than zero.");
            }

            DimensionRouteScopeWire routeWire = ToWire(scope);

            // Only the address, operation, content handle value and expected revision are copied.
            // The operation enum is narrowed to a byte, which FromWire checks against the defined
            // values.
            return new DimensionScopedVoxelCommandBroadcast
            {
                Scope = routeWire,
                RequestId = requestId,
                ChunkX = command.Address.Chunk.X,
                ChunkY = command.Address.Chunk.Y,
                ChunkZ = command.Address.Chunk.Z,
                LocalIndex = command.Address.LocalIndex,
                Operation = (byte)command.Operation,
                ContentHandle = command.Content.Value,
                ExpectedRevision = command.ExpectedRevision
            };
        }

        /// <summary>
        /// Reconstructs and validates a voxel edit command and request context from a dimension-scoped transport wire struct.
        /// </summary>
        public static (DimensionRouteScope Scope, ulong RequestId, VoxelEditCommand Command) FromWire(
            DimensionScopedVoxelCommandBroadcast wire
        )
        {
            // The scope is decoded first, so a bad scope is reported before any command field.
            DimensionRouteScope scope = FromWire(wire.Scope);

            if (wire.RequestId == 0UL)
            {
                throw new ArgumentException("Request ID must be greater than zero.", nameof(wire));
            }

            // Negative indexes are refused; this method applies no upper bound.
            if (wire.LocalIndex < 0)
            {
                throw new ArgumentException("Local index cannot be negative.", nameof(wire));
            }

            // Rejects operation bytes that have no named VoxelEditOperation member, because a cast
            // alone would accept any value.
            if (!Enum.IsDefined(typeof(VoxelEditOperation), wire.Operation))
            {
                throw new ArgumentException($"Unknown voxel edit operation: {wire.Operation}.", nameof(wire));
            }

            VoxelEditOperation operationEnum = (VoxelEditOperation)wire.Operation;

            // Only Place carries content. For every other operation the received handle value is
            // dropped and ContentHandle.Invalid is used instead.
            ContentHandle contentHandle = operationEnum == VoxelEditOperation.Place
                ? new ContentHandle(wire.ContentHandle)
                : ContentHandle.Invalid;

            VoxelEditCommand command = new VoxelEditCommand(
                operationEnum,
                new VoxelAddress(new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ), wire.LocalIndex),
                contentHandle,
                wire.ExpectedRevision
            );

            return (scope, wire.RequestId, command);
        }

        // ---------------------------------------------------------
        // Voxel Delta Routing Conversions
        // ---------------------------------------------------------

        /// <summary>
        /// Converts a committed voxel delta into a dimension-scoped transport wire struct to broadcast state updates to clients.
        /// </summary>
        public static DimensionScopedVoxelDeltaBroadcast ToWire(
            DimensionRouteScope scope,
            VoxelDelta delta
        )
        {
            if (delta == null)
            {
                throw new ArgumentNullException(nameof(delta));
            }

            DimensionRouteScopeWire routeWire = ToWire(scope);

            // Each write keeps only its local index and content value. The chunk is sent once from
            // delta.Chunk, so the receiver rebuilds every address in that single chunk.
            IxdeZaVoxelWriteWire[] writeWires = new IxdeZaVoxelWriteWire[delta.Writes.Count];
            for (int i = 0; i < delta.Writes.Count; i++)
            {
                writeWires[i] = new IxdeZaVoxelWriteWire
                {
                    LocalIndex = delta.Writes[i].Address.LocalIndex,
                    ContentHandle = delta.Writes[i].Value.Content.Value
                };
            }

            return new DimensionScopedVoxelDeltaBroadcast
            {
                Scope = routeWire,
                ChunkX = delta.Chunk.X,
                ChunkY = delta.Chunk.Y,
                ChunkZ = delta.Chunk.Z,
                BaseRevision = delta.BaseRevision,
                Revision = delta.Revision,
                Writes = writeWires
            };
        }

        /// <summary>
        /// Reconstructs and validates a voxel delta from a dimension-scoped transport wire struct on the client receiver.
        /// </summary>
        public static (DimensionRouteScope Scope, VoxelDelta Delta) FromWire(
            DimensionScopedVoxelDeltaBroadcast wire
        )
        {
            DimensionRouteScope scope = FromWire(wire.Scope);

            // A null Writes array is refused, but an empty one is accepted and yields a delta with
            // no writes.
            if (wire.Writes == null)
            {
                throw new ArgumentException("Writes array cannot be null.", nameof(wire));
            }

            // Requires Revision to be greater than BaseRevision: base 4 with revision 5 passes,
            // while 5 with 5 fails. The size of the gap is not limited.
            if (wire.Revision <= wire.BaseRevision)
            {
                throw new ArgumentException("Delta Revision must be strictly greater than BaseRevision.", nameof(wire));
            }

            ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);

            // Each write is placed in the broadcast's one chunk, with its local index and content
            // handle taken as sent.
            VoxelWrite[] writes = new VoxelWrite[wire.Writes.Length];
            for (int i = 0; i < wire.Writes.Length; i++)
            {
                writes[i] = new VoxelWrite(
                    new VoxelAddress(chunk, wire.Writes[i].LocalIndex),
                    new VoxelValue(new ContentHandle(wire.Writes[i].ContentHandle))
                );
            }

            VoxelDelta delta = new VoxelDelta(
                chunk,
                wire.BaseRevision,
                wire.Revision,
                writes
            );

            return (scope, delta);
        }

        // ---------------------------------------------------------
        // Voxel Command Result Status Routing Conversions
        // ---------------------------------------------------------

        /// <summary>
        /// Converts a world command result into a dimension-scoped transport wire struct to notify the requester.
        /// </summary>
        public static DimensionScopedVoxelCommandResultBroadcast ToWire(
            DimensionRouteScope scope,
            ulong requestId,
            WorldCommandResult result
        )
        {
            // A zero request ID is rejected before the scope is converted.
            if (requestId == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(requestId), "Request ID must be greater than zero.");
            }

            DimensionRouteScopeWire routeWire = ToWire(scope);

            // Status is widened to int on the wire, and a null message is sent as an empty string.
            return new DimensionScopedVoxelCommandResultBroadcast
            {
                Scope = routeWire,
                RequestId = requestId,
                Accepted = result.IsAccepted,
                Status = (int)result.Status,
                Message = result.Message ?? string.Empty
            };
        }

        /// <summary>
        /// Reconstructs and validates a command result and request context from a dimension-scoped transport wire struct.
        /// </summary>
        public static (DimensionRouteScope Scope, ulong RequestId, WorldCommandResult Result) FromWire(
            DimensionScopedVoxelCommandResultBroadcast wire
        )
        {
            DimensionRouteScope scope = FromWire(wire.Scope);

            if (wire.RequestId == 0UL)
            {
                throw new ArgumentException("Request ID must be greater than zero.", nameof(wire));
            }

            // The status integer is cast without a range check; it is used only on the rejected
            // path.
            WorldCommandStatus statusEnum = (WorldCommandStatus)wire.Status;

            WorldCommandResult result;
            // An accepted result is rebuilt with a null delta, a default entity and a null
            // inventory, and the wire Status and Message are not read. Only rejections carry the
            // status and message back.
            if (wire.Accepted)
            {
                result = WorldCommandResult.Accept(wire.RequestId, (VoxelDelta)null, default(EntityId), (InventorySnapshot)null);
            }
            else
            {
                result = WorldCommandResult.Reject(wire.RequestId, statusEnum, wire.Message);
            }

            return (scope, wire.RequestId, result);
        }

        // ---------------------------------------------------------
        // Chunk Snapshot Routing Conversions
        // ---------------------------------------------------------

        /// <summary>
        /// Converts a chunk snapshot request into a dimension-scoped transport wire struct.
        /// </summary>
        public static DimensionScopedChunkSnapshotRequestBroadcast ToWireSnapshotRequest(
            DimensionRouteScope scope,
            ChunkCoord chunk,
            uint knownRevision
        )
        {
            // Apart from the scope conversion, no checks are made: any chunk coordinate and any
            // known revision, including 0, pass through.
            DimensionRouteScopeWire routeWire = ToWire(scope);

            return new DimensionScopedChunkSnapshotRequestBroadcast
            {
                Scope = routeWire,
                ChunkX = chunk.X,
                ChunkY = chunk.Y,
                ChunkZ = chunk.Z,
                KnownRevision = knownRevision
            };
        }

        /// <summary>
        /// Reconstructs and validates a chunk snapshot request from a dimension-scoped transport wire struct.
        /// </summary>
        public static (DimensionRouteScope Scope, ChunkCoord Chunk, uint KnownRevision) FromWire(
            DimensionScopedChunkSnapshotRequestBroadcast wire
        )
        {
            // Only the scope is validated; the coordinates and known revision are returned as
            // received.
            DimensionRouteScope scope = FromWire(wire.Scope);
            ChunkCoord chunk = new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ);

            return (scope, chunk, wire.KnownRevision);
        }

        /// <summary>
        /// Converts a validated chunk snapshot envelope into a dimension-scoped transport wire struct.
        /// </summary>
        public static DimensionScopedChunkSnapshotBroadcast ToWire(
            DimensionRouteScope scope,
            ChunkSnapshotEnvelope envelope
        )
        {
            if (envelope == null)
            {
                throw new ArgumentNullException(nameof(envelope));
            }

            DimensionRouteScopeWire routeWire = ToWire(scope);

            // Hashes travel as their ToString text and are read back with Hash256.Parse in
            // FromWire. The flags enum is narrowed to ushort.
            return new DimensionScopedChunkSnapshotBroadcast
            {
                Scope = routeWire,
                SchemaVersion = envelope.SchemaVersion,
                ChunkX = envelope.Chunk.X,
                ChunkY = envelope.Chunk.Y,
                ChunkZ = envelope.Chunk.Z,
                Revision = envelope.Revision,
                PackSetHash = envelope.PackSetHash.ToString(),
                MappingHash = envelope.MappingHash.ToString(),
                ContentHash = envelope.ContentHash.ToString(),
                Flags = (ushort)envelope.Flags,
                DeclaredPayloadLength = envelope.PayloadLength,
                DeclaredPayloadHash = envelope.PayloadHash.ToString(),
                Payload = envelope.CopyPayload()
            };
        }

        /// <summary>
        /// Reconstructs and validates a chunk snapshot envelope from a dimension-scoped transport wire struct.
        /// </summary>
        public static (DimensionRouteScope Scope, ChunkSnapshotEnvelope Envelope) FromWire(
            DimensionScopedChunkSnapshotBroadcast wire
        )
        {
            DimensionRouteScope scope = FromWire(wire.Scope);

            // Checks run cheapest first: null payload, then the actual length against the declared
            // length, then hash parsing and hash computation.
            if (wire.Payload == null)
            {
                throw new ArgumentException("Payload cannot be null.", nameof(wire));
            }

            if (wire.Payload.Length != wire.DeclaredPayloadLength)
            {
                throw new ArgumentException(
                    $"Payload byte length ({wire.Payload.Length}) does not match declared length ({wire.DeclaredPayloadLength}).",
                    nameof(wire)
                );
            }

            // All four hash strings are parsed before the payload hash is compared.
            Hash256 packSetHash = Hash256.Parse(wire.PackSetHash);
            Hash256 mappingHash = Hash256.Parse(wire.MappingHash);
            Hash256 contentHash = Hash256.Parse(wire.ContentHash);
            Hash256 declaredPayloadHash = Hash256.Parse(wire.DeclaredPayloadHash);

            // Recomputes the hash over the received bytes, so a payload of the right length whose
            // content differs from the declared hash is refused.
            Hash256 actualHash = Hash256.Compute(wire.Payload);
            if (actualHash != declaredPayloadHash)
            {
                throw new ArgumentException("Payload actual hash does not match declared hash.", nameof(wire));
            }

            ChunkSnapshotEnvelope envelope = new ChunkSnapshotEnvelope(
                wire.SchemaVersion,
                new ChunkCoord(wire.ChunkX, wire.ChunkY, wire.ChunkZ),
                wire.Revision,
                packSetHash,
                mappingHash,
                contentHash,
                (ChunkPayloadFlags)wire.Flags,
                wire.DeclaredPayloadLength,
                declaredPayloadHash,
                wire.Payload
            );

            return (scope, envelope);
        }
    }
}
