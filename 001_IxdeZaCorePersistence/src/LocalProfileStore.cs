/*
 * Manages one local profile file. ProvisionForNewUse loads it or, when no profile file of any kind
 * exists, creates random profile and player IDs, publishes them through a durable temp write and
 * an atomic commit, and reads the result back. RequireExistingProfile only loads. Every read
 * demands exactly 70 bytes and verifies the checksum, then the magic and the schema. All failures
 * surface as LocalProfileStoreException with an error kind, and a failed publish marks the
 * instance faulted.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// The local profile of the current OS user at one CURRENT path: a fixed 70-byte record (4
    /// magic + 2 schema + 16 profile + 16 player, then a 32-byte checksum) published through the
    /// atomic temp/backup commit. The caller holds the path's lease.
    /// </summary>
    public sealed class LocalProfileStore
    {
        public const int EncodedLength = 70;
        private const ushort CurrentSchemaVersion = 1;
        private const uint Magic = 0x504C4E57u; // 'WNLP' little-endian.
        /// <summary>
        /// 38 bytes: magic, schema and two 16-byte GUIDs. The 32-byte hash fills the rest.
        /// </summary>
        private const int BodyLength = EncodedLength - 32;

        private readonly IBoundedAtomicFileSystem _fileSystem;
        private readonly string _currentPath;
        /// <summary>
        /// Set when publishing fails. Afterwards this instance refuses to create a profile, though
        /// it can still load one that exists.
        /// </summary>
        private bool _writerFaulted;

        public LocalProfileStore(IBoundedAtomicFileSystem fileSystem, string currentPath)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(currentPath))
                throw new ArgumentException("A profile CURRENT path is required.", nameof(currentPath));
            _currentPath = currentPath;
        }

        /// <summary>
        /// Loads CURRENT, or creates and publishes a new profile when no profile file of any kind
        /// exists. A leftover TEMP or BACKUP without CURRENT is refused rather than guessed at.
        /// </summary>
        public LocalProfileRecord ProvisionForNewUse()
        {
            // CURRENT is checked first, so an existing profile is loaded even when TEMP or BACKUP
            // files lie beside it.
            if (Probe(_currentPath)) return Load();
            if (Probe(_currentPath + ".tmp") || Probe(_currentPath + ".bak"))
                throw Failure(LocalProfileStoreError.AmbiguousArtifacts,
                    "Profile TEMP or BACKUP files exist without CURRENT and require explicit reconciliation.");
            // The faulted check comes after the probes, so a faulted writer still loads an
            // existing profile or reports leftover artifacts before refusing.
            if (_writerFaulted)
                throw Failure(LocalProfileStoreError.WriterFaulted, "This profile writer is faulted.");
            var record = new LocalProfileRecord(Guid.NewGuid(), new PlayerId(Guid.NewGuid()));
            byte[] bytes = Encode(record);
            try
            {
                _fileSystem.WriteDurable(_currentPath + ".tmp", bytes);
                _fileSystem.CommitTemp(_currentPath + ".tmp", _currentPath, _currentPath + ".bak");
            }
            catch (Exception exception)
            {
                _writerFaulted = true;
                throw Failure(LocalProfileStoreError.IoFailure, "Publishing the new local profile failed.", exception);
            }
            // The published file is read back, so a profile is returned only once it is durable
            // and exact.
            LocalProfileRecord stored = Load();
            // The record read back is compared with the generated one, so a file that decodes to
            // different IDs is refused rather than returned.
            if (stored != record)
                throw Failure(LocalProfileStoreError.InvalidData, "The published local profile differs from the new record.");
            return stored;
        }

        public LocalProfileRecord RequireExistingProfile()
        {
            if (!Probe(_currentPath))
                throw Failure(LocalProfileStoreError.MissingCurrent, "No local profile exists.");
            return Load();
        }

        private bool Probe(string path)
        {
            try { return _fileSystem.Exists(path); }
            catch (Exception exception)
            {
                throw Failure(LocalProfileStoreError.IoFailure, "Probing the local profile files failed.", exception);
            }
        }

        private LocalProfileRecord Load()
        {
            try
            {
                // Minimum and maximum are both 70, so a file of any other length fails the bounded
                // read.
                return Decode(_fileSystem.ReadBounded(_currentPath, EncodedLength, EncodedLength));
            }
            catch (BoundedFileSizeException exception)
            {
                throw Failure(LocalProfileStoreError.SizeLimitExceeded, "The local profile exceeds its exact byte limit.", exception);
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is LocalIdentityPersistenceException)
            {
                throw Failure(LocalProfileStoreError.InvalidData, "The local profile is invalid.", exception);
            }
            catch (Exception exception) when (!(exception is LocalProfileStoreException))
            {
                throw Failure(LocalProfileStoreError.IoFailure, "Reading the local profile failed.", exception);
            }
        }

        private static byte[] Encode(LocalProfileRecord record)
        {
            byte[] encoded = new byte[EncodedLength];
            // The stream covers only the first 38 bytes and cannot grow, so a write past the body
            // would throw rather than overwrite the hash area.
            using (var stream = new MemoryStream(encoded, 0, BodyLength, true))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                SaveGenerationCodec.WriteGuid(writer, record.ProfileId, new byte[16]);
                SaveGenerationCodec.WriteGuid(writer, record.PlayerId.Value, new byte[16]);
            }
            // The hash of bytes 0 to 37 is copied into bytes 38 to 69.
            Hash256.Compute(encoded, 0, BodyLength).CopyTo(encoded, BodyLength);
            return encoded;
        }

        private static LocalProfileRecord Decode(byte[] encoded)
        {
            // The checksum is verified before the fields, so corruption anywhere shows as
            // ChecksumMismatch, and only a correctly hashed record can fail on magic or schema.
            if (Hash256.Compute(encoded, 0, BodyLength) != Hash256.FromBytes(encoded, BodyLength))
                throw new LocalIdentityPersistenceException(LocalIdentityPersistenceError.ChecksumMismatch, "The local profile checksum does not match.");
            try
            {
                using (var stream = new MemoryStream(encoded, 0, BodyLength, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    if (reader.ReadUInt32() != Magic)
                        throw new LocalIdentityPersistenceException(LocalIdentityPersistenceError.InvalidData, "The local profile magic is invalid.");
                    if (reader.ReadUInt16() != CurrentSchemaVersion)
                        throw new LocalIdentityPersistenceException(LocalIdentityPersistenceError.UnsupportedSchema, "The local profile schema is unsupported.");
                    if (!SaveGenerationCodec.TryReadGuid(reader, new byte[16], out Guid profile) ||
                        !SaveGenerationCodec.TryReadGuid(reader, new byte[16], out Guid player))
                        throw new EndOfStreamException();
                    return new LocalProfileRecord(profile, new PlayerId(player));
                }
            }
            catch (ArgumentException exception)
            {
                throw new LocalIdentityPersistenceException(LocalIdentityPersistenceError.InvalidData, "The local profile holds an empty identity.", exception);
            }
        }

        private static LocalProfileStoreException Failure(LocalProfileStoreError error, string message, Exception innerException = null)
            => new LocalProfileStoreException(error, message, innerException);
    }
}
