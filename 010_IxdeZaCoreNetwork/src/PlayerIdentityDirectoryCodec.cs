/*
 * Serialises a validated identity directory into a little-endian binary body followed by a SHA-256
 * checksum of that body, and parses such bytes back into a directory. Encode runs the snapshot
 * through TryFromSnapshot first and writes the re-captured records, so their order in the output
 * is fixed by reservation identifier. Decode checks size, then checksum, then header, record
 * fields and trailing data, and finally the same TryFromSnapshot rules. Each failure it detects
 * surfaces as a PlayerIdentityPersistenceException carrying an error code.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

/// <summary>Checksummed, strictly bounded codec for committed identity directories.</summary>
public static class PlayerIdentityDirectoryCodec
{
    /// <summary>
    /// Decode accepts only this schema value; any other yields UnsupportedSchema.
    /// </summary>
    public const ushort CurrentSchemaVersion = 1;
    public const int MaximumRecordCount = 4_096;
    /// <summary>
    /// The limit covers body and checksum together: 8 × 1024 × 1024 = 8,388,608 bytes.
    /// </summary>
    public const int MaximumEncodedBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Written first and checked first on decode, so bytes of another format are rejected before
    /// any record is read.
    /// </summary>
    private const uint Magic = 0x5244_4950;
    private const int ChecksumLength = 32;
    private const int GuidLength = 16;
    /// <summary>
    /// No byte-order mark and throw on invalid input, so lone surrogates fail encoding and
    /// malformed UTF-8 fails decoding instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static byte[] Encode(PlayerIdentityDirectory directory)
    {
        if (directory is null)
        {
            throw new ArgumentNullException(nameof(directory));
        }

        return Encode(directory.CaptureSnapshot());
    }

    /// <summary>
    /// The record-count limit is checked before validation, and validation before any byte is
    /// written.
    /// </summary>
    public static byte[] Encode(PlayerIdentityDirectorySnapshot snapshot)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        if (snapshot.Records.Count > MaximumRecordCount)
        {
            throw Failure(
                PlayerIdentityPersistenceError.SizeLimitExceeded,
                "The identity directory exceeds the record limit.");
        }

        if (!PlayerIdentityDirectory.TryFromSnapshot(snapshot, out var directory, out var validationError))
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidData,
                $"The identity directory snapshot is invalid ({validationError}).");
        }

        // Writing from a fresh snapshot of the validated directory uses its sorted order rather
        // than the caller's order.
        var canonical = directory.CaptureSnapshot();
        try
        {
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, StrictUtf8, leaveOpen: true))
            {
                // Header: 4-byte magic, 2-byte schema, 8-byte revision and 4-byte count, 18 bytes
                // in all.
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                writer.Write(canonical.PublicationRevision);
                writer.Write(canonical.Records.Count);
                for (var index = 0; index < canonical.Records.Count; index++)
                {
                    var record = canonical.Records[index];
                    // Per record: issuer and subject as length-prefixed UTF-8, world and player
                    // GUIDs, 8-byte actor, reservation GUID, 8-byte creation revision and 1-byte
                    // lifecycle.
                    WriteString(writer, body, record.Principal.Issuer, 128, "issuer");
                    WriteString(writer, body, record.Principal.Subject, 256, "subject");
                    WriteGuid(writer, record.Reference.WorldId.Value);
                    WriteGuid(writer, record.Reference.PlayerId.Value);
                    writer.Write(record.Reference.ActorId.Value);
                    WriteGuid(writer, record.Reference.ReservationId.Value);
                    writer.Write(record.Reference.CreationRevision);
                    writer.Write((byte)record.Lifecycle);
                    // Checked after each record, so an oversized directory fails soon after
                    // crossing the limit.
                    EnsureBodyLimit(body.Length);
                }

                // Flushing before the final length check and ToArray ensures every written byte is
                // in the stream.
                writer.Flush();
                EnsureBodyLimit(body.Length);
                var bytes = body.ToArray();
                // The checksum covers the whole body and is appended after it, so the output is
                // body length plus 32 bytes.
                var checksum = ComputeChecksum(bytes, 0, bytes.Length);
                var encoded = new byte[checksum.Length + bytes.Length];
                Buffer.BlockCopy(bytes, 0, encoded, 0, bytes.Length);
                Buffer.BlockCopy(checksum, 0, encoded, bytes.Length, checksum.Length);
                return encoded;
            }
        }
        catch (EncoderFallbackException exception)
        {
            throw new PlayerIdentityPersistenceException(
                PlayerIdentityPersistenceError.InvalidData,
                "The identity directory contains invalid Unicode.",
                exception);
        }
    }

    /// <summary>
    /// The checksum over everything before the last 32 bytes is verified before any field is read,
    /// so corruption is reported as ChecksumMismatch rather than as a parse error.
    /// </summary>
    public static PlayerIdentityDirectory Decode(byte[] encoded)
    {
        if (encoded is null)
        {
            throw new ArgumentNullException(nameof(encoded));
        }

        if (encoded.Length > MaximumEncodedBytes)
        {
            throw Failure(PlayerIdentityPersistenceError.SizeLimitExceeded,
                "The encoded identity directory exceeds the byte limit.");
        }

        // The smallest valid input is the 18-byte header with zero records plus the 32-byte
        // checksum, 50 bytes.
        if (encoded.Length < 4 + sizeof(ushort) + sizeof(ulong) + sizeof(int) + ChecksumLength)
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidData,
                "The encoded identity directory is truncated.");
        }

        var checksumOffset = encoded.Length - ChecksumLength;
        var expectedChecksum = ComputeChecksum(encoded, 0, checksumOffset);
        if (!FixedTimeEquals(encoded, checksumOffset, expectedChecksum))
        {
            throw Failure(PlayerIdentityPersistenceError.ChecksumMismatch,
                "The identity directory checksum does not match.");
        }

        try
        {
            // The stream covers only the body, so reads stop at the checksum; a short read raises
            // EndOfStreamException, which is mapped below to InvalidData.
            using var body = new MemoryStream(encoded, 0, checksumOffset, writable: false, publiclyVisible: true);
            using var reader = new BinaryReader(body, StrictUtf8, leaveOpen: true);
            if (reader.ReadUInt32() != Magic)
            {
                throw Failure(PlayerIdentityPersistenceError.InvalidData,
                    "The identity directory magic is invalid.");
            }

            var schema = reader.ReadUInt16();
            if (schema != CurrentSchemaVersion)
            {
                throw Failure(PlayerIdentityPersistenceError.UnsupportedSchema,
                    $"Identity directory schema {schema} is unsupported.");
            }

            var revision = reader.ReadUInt64();
            var count = reader.ReadInt32();
            // Bounds the array allocated next, whatever count the header claims.
            if (count < 0 || count > MaximumRecordCount)
            {
                throw Failure(PlayerIdentityPersistenceError.SizeLimitExceeded,
                    "The identity directory record count is invalid.");
            }

            var records = new PlayerBindingRecord[count];
            for (var index = 0; index < count; index++)
            {
                var issuer = ReadString(reader, body, checksumOffset, 128, "issuer");
                var subject = ReadString(reader, body, checksumOffset, 256, "subject");
                var worldId = new WorldId(ReadGuid(reader));
                var playerId = new PlayerId(ReadGuid(reader));
                var actorId = new EntityId(reader.ReadUInt64());
                var reservationId = new ReservationId(ReadGuid(reader));
                var creationRevision = reader.ReadUInt64();
                // Any byte value is cast here; undefined lifecycle values are rejected later by
                // TryFromSnapshot.
                var lifecycle = (PlayerBindingLifecycle)reader.ReadByte();
                var principal = new VerifiedPrincipal(issuer, subject);
                var reference = new ActorReservationReference(
                    worldId, playerId, actorId, reservationId, creationRevision);
                records[index] = new PlayerBindingRecord(principal, reference, lifecycle);
            }

            // Every body byte must belong to a record; leftover bytes mean the count and the
            // contents disagree.
            if (body.Position != checksumOffset)
            {
                throw Failure(PlayerIdentityPersistenceError.InvalidData,
                    "The identity directory has trailing data.");
            }

            if (!PlayerIdentityDirectory.TryFromSnapshot(
                    new PlayerIdentityDirectorySnapshot(revision, records), out var directory,
                    out var validationError))
            {
                throw Failure(PlayerIdentityPersistenceError.InvalidData,
                    $"The identity directory snapshot is invalid ({validationError}).");
            }

            return directory;
        }
        catch (PlayerIdentityPersistenceException)
        {
            throw;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or DecoderFallbackException or ArgumentException or ArgumentOutOfRangeException)
        {
            throw new PlayerIdentityPersistenceException(
                PlayerIdentityPersistenceError.InvalidData,
                "The encoded identity directory is malformed or truncated.",
                exception);
        }
    }

    /// <summary>
    /// Rejects null, empty or overlong values by character count, then by UTF-8 byte count;
    /// GetBytes throws EncoderFallbackException on invalid surrogates, which Encode maps to
    /// InvalidData.
    /// </summary>
    private static void WriteString(
        BinaryWriter writer, MemoryStream body, string value, int maximumCharacters, string fieldName)
    {
        if (value is null || value.Length == 0 || value.Length > maximumCharacters)
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidData,
                $"The principal {fieldName} length is invalid.");
        }

        var bytes = StrictUtf8.GetBytes(value);
        // For UTF-8 GetMaxByteCount returns (n + 1) × 3, so 128 characters allow 387 bytes and 256
        // allow 771, the same bounds ReadString enforces.
        var maximumBytes = StrictUtf8.GetMaxByteCount(maximumCharacters);
        if (bytes.Length == 0 || bytes.Length > maximumBytes)
        {
            throw Failure(PlayerIdentityPersistenceError.SizeLimitExceeded,
                $"The principal {fieldName} exceeds its UTF-8 byte limit.");
        }

        writer.Write(bytes.Length);
        writer.Write(bytes);
        EnsureBodyLimit(body.Length);
    }

    /// <summary>
    /// Checks the claimed length against the field's byte bound and against the bytes left before
    /// the checksum before allocating, then checks the decoded character count against the limit
    /// Encode uses.
    /// </summary>
    private static string ReadString(
        BinaryReader reader, MemoryStream body, int bodyLength, int maximumCharacters, string fieldName)
    {
        var length = reader.ReadInt32();
        var maximumBytes = StrictUtf8.GetMaxByteCount(maximumCharacters);
        if (length <= 0 || length > maximumBytes || length > bodyLength - body.Position)
        {
            throw Failure(PlayerIdentityPersistenceError.SizeLimitExceeded,
                $"The principal {fieldName} byte length is invalid.");
        }

        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidData,
                $"The principal {fieldName} is truncated.");
        }

        // Strict decoding throws DecoderFallbackException on invalid UTF-8, which Decode maps to
        // InvalidData.
        var value = StrictUtf8.GetString(bytes);
        if (value.Length == 0 || value.Length > maximumCharacters)
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidData,
                $"The principal {fieldName} character length is invalid.");
        }

        return value;
    }

    /// <summary>
    /// Guid.ToByteArray and the Guid(byte[]) constructor use the same 16-byte layout, so values
    /// round-trip.
    /// </summary>
    private static void WriteGuid(BinaryWriter writer, Guid value)
    {
        writer.Write(value.ToByteArray());
    }

    private static Guid ReadGuid(BinaryReader reader)
    {
        // A short read becomes EndOfStreamException, which Decode reports as malformed or
        // truncated data.
        var bytes = reader.ReadBytes(GuidLength);
        if (bytes.Length != GuidLength)
        {
            throw new EndOfStreamException();
        }

        return new Guid(bytes);
    }

    /// <summary>
    /// The body limit is the total limit minus the 32 checksum bytes, so body plus checksum never
    /// exceed MaximumEncodedBytes.
    /// </summary>
    private static void EnsureBodyLimit(long bodyLength)
    {
        if (bodyLength > MaximumEncodedBytes - ChecksumLength)
        {
            throw Failure(PlayerIdentityPersistenceError.SizeLimitExceeded,
                "The encoded identity directory exceeds the byte limit.");
        }
    }

    /// <summary>
    /// Creates and disposes a SHA-256 instance per call.
    /// </summary>
    private static byte[] ComputeChecksum(byte[] bytes, int offset, int count)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(bytes, offset, count);
    }

    /// <summary>
    /// Compares all 32 bytes without stopping at the first mismatch, OR-ing together the XOR of
    /// each pair; the caller passes the offset where the last 32 bytes begin.
    /// </summary>
    private static bool FixedTimeEquals(byte[] encoded, int checksumOffset, byte[] actual)
    {
        var difference = 0;
        for (var index = 0; index < actual.Length; index++)
        {
            difference |= encoded[checksumOffset + index] ^ actual[index];
        }

        return difference == 0;
    }

    private static PlayerIdentityPersistenceException Failure(
        PlayerIdentityPersistenceError error,
        string message)
    {
        return new PlayerIdentityPersistenceException(error, message);
    }
}

/// <summary>
/// Carries an error code so callers can tell size, checksum, schema and data failures apart without
/// reading the message.
/// </summary>
public sealed class PlayerIdentityPersistenceException : Exception
{
    public PlayerIdentityPersistenceException(PlayerIdentityPersistenceError error, string message)
        : base(message)
    {
        Error = error;
    }

    public PlayerIdentityPersistenceException(
        PlayerIdentityPersistenceError error,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        Error = error;
    }

    public PlayerIdentityPersistenceError Error { get; }
}
