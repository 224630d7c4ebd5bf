/*
 * Encodes and decodes the identity-aware generation manifest as a fixed 337-byte record: a
 * 305-byte body written with BinaryWriter, followed by a 32-byte Hash256 of that body. Encode
 * writes the fields into the first 305 bytes of the output array and then appends the hash. Decode
 * checks the length and hash before parsing anything, reads the same fields in the same order and
 * rebuilds the owner reference. Both directions require the body to end exactly at byte 305.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    public static class IdentityAwareGenerationCodec
    {
        /// <summary>
        /// The field sizes read by Decode add up to 4+2+16+16+2+8+1+8+16+8+8 = 89 bytes, plus six
        /// 36-byte descriptors for 305 body bytes, and the 32-byte hash brings the total to 337.
        /// </summary>
        public const int EncodedLength = 337;
        private const uint Magic = 1195986519U;
        private const int BodyLength = 305;
        private const int HashLength = 32;
        private const int GuidLength = 16;

        /// <summary>
        /// Rejects an incomplete manifest or an unsupported schema before allocating. The owner's
        /// world is not written separately, since Decode takes it from the manifest's world.
        /// </summary>
        public static byte[] Encode(IdentityAwareGenerationManifest manifest)
        {
            ValidateManifest(manifest);
            if (!IdentityAwareGenerationManifest.IsSupportedSchema(manifest.SchemaVersion))
            {
                throw Failure(
                    IdentityAwareGenerationError.UnsupportedSchema,
                    $"Identity-aware generation schema {manifest.SchemaVersion} cannot be encoded.");
            }

            byte[] encoded = new byte[EncodedLength];
            byte[] scratchGuid = new byte[GuidLength];
            byte[] scratchHash = new byte[HashLength];
            // The stream wraps only the body range of the output array and cannot grow, so a write
            // past 305 bytes throws instead of reaching the hash area.
            using (var body = new MemoryStream(encoded, 0, BodyLength, true))
            {
                // leaveOpen leaves disposal of the stream to the outer using block.
                using var writer = new BinaryWriter(body, Encoding.UTF8, true);
                writer.Write(Magic);
                writer.Write(manifest.SchemaVersion);
                SaveGenerationCodec.WriteGuid(
                    writer,
                    manifest.WorldId.Value,
                    scratchGuid);
                SaveGenerationCodec.WriteGuid(
                    writer,
                    manifest.Owner.PlayerId.Value,
                    scratchGuid);
                // Mode is stored as a 16-bit value and cast back on decode.
                writer.Write((ushort)manifest.Mode);
                writer.Write(manifest.Generation);
                writer.Write(manifest.Slot);
                writer.Write(manifest.Owner.ActorId.Value);
                SaveGenerationCodec.WriteGuid(
                    writer,
                    manifest.Owner.ReservationId.Value,
                    scratchGuid);
                writer.Write(manifest.Owner.CreationRevision);
                writer.Write(manifest.DurableSecurityLineage);
                WriteDescriptor(writer, manifest.World, scratchHash);
                WriteDescriptor(writer, manifest.Inventory, scratchHash);
                WriteDescriptor(writer, manifest.Progression, scratchHash);
                WriteDescriptor(writer, manifest.Ability, scratchHash);
                WriteDescriptor(writer, manifest.Bindings, scratchHash);
                WriteDescriptor(writer, manifest.Receipts, scratchHash);
                // Flushed before Position is read so every buffered byte is counted.
                writer.Flush();
                if (body.Position != BodyLength)
                {
                    throw Failure(
                        IdentityAwareGenerationError.InvalidData,
                        "The identity-aware manifest body length is invalid.");
                }
            }

            // The hash covers bytes 0 to 304 and is stored at offset 305, filling the last 32
            // bytes.
            Hash256.Compute(encoded, 0, BodyLength).CopyTo(encoded, BodyLength);
            return encoded;
        }

        public static IdentityAwareGenerationManifest Decode(byte[] encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }
            // Length and checksum are checked before any field is parsed, so a truncated or
            // altered file fails as InvalidData or ChecksumMismatch without partial decoding.
            if (encoded.Length != EncodedLength)
            {
                throw Failure(
                    IdentityAwareGenerationError.InvalidData,
                    "An identity-aware generation manifest must contain exactly 337 bytes.");
            }
            if (
                Hash256.Compute(encoded, 0, BodyLength)
                    != Hash256.FromBytes(encoded, BodyLength)
            )
            {
                throw Failure(
                    IdentityAwareGenerationError.ChecksumMismatch,
                    "The identity-aware generation manifest checksum does not match.");
            }

            try
            {
                byte[] scratchGuid = new byte[GuidLength];
                byte[] scratchHash = new byte[HashLength];
                // Read-only view of the body alone, so the reader can never consume the stored
                // hash.
                using var body = new MemoryStream(
                    encoded,
                    0,
                    BodyLength,
                    false,
                    true);
                using var reader = new BinaryReader(body, Encoding.UTF8, true);
                if (reader.ReadUInt32() != Magic)
                {
                    throw Failure(
                        IdentityAwareGenerationError.InvalidData,
                        "The identity-aware generation manifest magic is invalid.");
                }
                ushort schema = reader.ReadUInt16();
                if (!IdentityAwareGenerationManifest.IsSupportedSchema(schema))
                {
                    throw Failure(
                        IdentityAwareGenerationError.UnsupportedSchema,
                        $"Identity-aware generation schema {schema} is unsupported.");
                }
                var worldId = new WorldId(ReadGuid(reader, scratchGuid));
                var playerId = new PlayerId(ReadGuid(reader, scratchGuid));
                // Any 16-bit value is accepted as the mode here; Read later compares it with the
                // expected mode.
                WorldGameplayMode mode = (WorldGameplayMode)reader.ReadUInt16();
                ulong generation = reader.ReadUInt64();
                byte slot = reader.ReadByte();
                var actorId = new EntityId(reader.ReadUInt64());
                var reservationId = new ReservationId(ReadGuid(reader, scratchGuid));
                ulong creationRevision = reader.ReadUInt64();
                ulong lineage = reader.ReadUInt64();
                IdentityAwareBundleDescriptor world =
                    ReadDescriptor(reader, scratchHash);
                IdentityAwareBundleDescriptor inventory =
                    ReadDescriptor(reader, scratchHash);
                IdentityAwareBundleDescriptor progression =
                    ReadDescriptor(reader, scratchHash);
                IdentityAwareBundleDescriptor ability =
                    ReadDescriptor(reader, scratchHash);
                IdentityAwareBundleDescriptor bindings =
                    ReadDescriptor(reader, scratchHash);
                IdentityAwareBundleDescriptor receipts =
                    ReadDescriptor(reader, scratchHash);
                // The fields must consume the body exactly, matching the same check in Encode.
                if (body.Position != BodyLength)
                {
                    throw Failure(
                        IdentityAwareGenerationError.InvalidData,
                        "The identity-aware generation manifest contains trailing bytes.");
                }
                // The owner reference is rebuilt with the manifest's world id, matching Encode,
                // which stores the world only once.
                var owner = new ActorReservationReference(
                    worldId,
                    playerId,
                    actorId,
                    reservationId,
                    creationRevision);
                return new IdentityAwareGenerationManifest(
                    schema,
                    worldId,
                    mode,
                    generation,
                    slot,
                    owner,
                    lineage,
                    world,
                    inventory,
                    progression,
                    ability,
                    bindings,
                    receipts);
            }
            catch (IdentityAwareGenerationException)
            {
                // Codec failures raised while parsing are rethrown unchanged so their error code
                // is kept.
                throw;
            }
            catch (Exception exception) when (
                exception is EndOfStreamException
                || exception is IOException
                || exception is ArgumentException)
            {
                throw new IdentityAwareGenerationException(
                    IdentityAwareGenerationError.InvalidData,
                    "The identity-aware generation manifest contains invalid data.",
                    exception);
            }
        }

        /// <summary>
        /// Encode calls this first; an invalid manifest is reported as InvalidData.
        /// </summary>
        internal static void ValidateManifest(
            IdentityAwareGenerationManifest manifest)
        {
            if (!manifest.IsValid)
            {
                throw Failure(
                    IdentityAwareGenerationError.InvalidData,
                    "A complete identity-aware generation manifest is required.");
            }
        }

        internal static byte[] ComputeChecksum(
            byte[] bytes,
            int offset,
            int count)
        {
            using var sha256 = SHA256.Create();
            return sha256.ComputeHash(bytes, offset, count);
        }

        internal static bool FixedTimeEquals(
            byte[] encoded,
            int checksumOffset,
            byte[] actual)
        {
            int difference = 0;
            for (int i = 0; i < actual.Length; i++)
            {
                difference |= encoded[checksumOffset + i] ^ actual[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Builds an exception with no inner cause without throwing it; callers throw the result.
        /// </summary>
        internal static IdentityAwareGenerationException Failure(
            IdentityAwareGenerationError error,
            string message)
        {
            return new IdentityAwareGenerationException(error, message, null);
        }

        /// <summary>
        /// Turns a short read into EndOfStreamException, which the filtered catch in Decode maps to
        /// InvalidData.
        /// </summary>
        private static Guid ReadGuid(BinaryReader reader, byte[] scratch16)
        {
            if (!SaveGenerationCodec.TryReadGuid(reader, scratch16, out Guid guid))
            {
                throw new EndOfStreamException();
            }
            return guid;
        }

        /// <summary>
        /// Each descriptor takes 36 bytes: a 4-byte length followed by the 32-byte hash.
        /// </summary>
        private static void WriteDescriptor(
            BinaryWriter writer,
            IdentityAwareBundleDescriptor descriptor,
            byte[] scratch32)
        {
            writer.Write(descriptor.EncodedLength);
            SaveGenerationCodec.WriteHash(writer, descriptor.Hash, scratch32);
        }

        /// <summary>
        /// Mirrors WriteDescriptor; a missing hash becomes EndOfStreamException, so Decode reports
        /// InvalidData. The length is not bounded here; the candidate factory and reader apply the
        /// per-kind limits.
        /// </summary>
        private static IdentityAwareBundleDescriptor ReadDescriptor(
            BinaryReader reader,
            byte[] scratch32)
        {
            uint length = reader.ReadUInt32();
            if (
                !SaveGenerationCodec.TryReadHash(reader, scratch32, out Hash256 hash)
            )
            {
                throw new EndOfStreamException();
            }
            return new IdentityAwareBundleDescriptor(length, hash);
        }
    }

}
