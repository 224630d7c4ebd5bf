/*
 * Guards a single CURRENT commit-fence file for one expected world and durable lineage, and
 * serializes every public member on one lock. InitializeNew writes the generation-1 fence only
 * when no CURRENT, .tmp or .bak file exists. Publish is a compare-and-swap: the caller's expected
 * fence must match CURRENT byte for byte, and the new fence, built from an exactly 337-byte
 * manifest, must be the next generation. Both writes go through a durable temp file, a readback, a
 * commit with backup, and a second readback. Any exception once writing starts faults the writer
 * for good, while Load keeps working.
 */
using System;
using System.IO;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Serialized writer for the CURRENT commit fence file. All paths are explicit; callers
    /// must provide manifest bytes after the referenced world state durably exists.
    /// </summary>
    public sealed class WorldCommitFenceStore
    {
        private readonly IBoundedAtomicFileSystem _fileSystem;
        private readonly string _currentPath;
        private readonly WorldId _expectedWorld;
        private readonly ulong _expectedLineage;
        /// <summary>
        /// Serializes all reads and writes of CURRENT, so a Publish cannot interleave with another
        /// Publish or with a Load.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Set only in WriteCandidate and never cleared; both write operations refuse to run once
        /// it is true.
        /// </summary>
        private bool _writerFaulted;

        public WorldCommitFenceStore(IBoundedAtomicFileSystem fileSystem, string currentPath,
            WorldId expectedWorld, ulong expectedLineage)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(currentPath))
                throw new ArgumentException("A commit-fence CURRENT path is required.", nameof(currentPath));
            if (!expectedWorld.IsValid) throw new ArgumentException("A valid expected world ID is required.", nameof(expectedWorld));
            if (expectedLineage == 0UL) throw new ArgumentOutOfRangeException(nameof(expectedLineage));
            _currentPath = currentPath;
            _expectedWorld = expectedWorld;
            _expectedLineage = expectedLineage;
        }

        public string CurrentPath { get { lock (_gate) return _currentPath; } }

        /// <summary>
        /// Uses the same suffixes that InitializeNew and WriteCandidate build inline, so change
        /// them together.
        /// </summary>
        public string TemporaryPath { get { lock (_gate) return _currentPath + ".tmp"; } }

        public string BackupPath { get { lock (_gate) return _currentPath + ".bak"; } }

        public bool IsWriterFaulted { get { lock (_gate) return _writerFaulted; } }

        /// <summary>
        /// Unlike the write operations, this does not check the fault flag, so CURRENT can still be
        /// inspected after a failed publication.
        /// </summary>
        public WorldCommitFence Load()
        {
            lock (_gate)
                return LoadCurrent(out _);
        }

        /// <summary>
        /// Creates the first commit fence. Any existing CURRENT or recovery artifact
        /// requires explicit future reconciliation rather than a silent overwrite.
        /// </summary>
        public WorldCommitFence InitializeNew(byte[] encodedManifest)
        {
            lock (_gate)
            {
                EnsureWriterHealthy();
                // The manifest is validated before the file probe, so a wrong-length,
                // wrong-identity or non-generation-1 manifest is reported even when state already
                // exists.
                byte[] manifestBytes = SnapshotAndValidateManifest(encodedManifest,
                    requiredInitialGeneration: true);
                try
                {
                    // Any one of the three files blocks initialization, including a leftover .tmp
                    // or .bak with no CURRENT.
                    if (_fileSystem.Exists(_currentPath) || _fileSystem.Exists(_currentPath + ".tmp")
                        || _fileSystem.Exists(_currentPath + ".bak"))
                    {
                        throw Failure(CommitFenceError.AlreadyInitialized,
                            "Commit-fence state already exists or requires explicit reconciliation.");
                    }
                }
                catch (CommitFenceException)
                {
                    // Keeps AlreadyInitialized from being rewrapped as IoFailure by the catch-all
                    // below; only failures of Exists itself become IoFailure.
                    throw;
                }
                catch (Exception exception)
                {
                    throw Failure(CommitFenceError.IoFailure,
                        "Probing commit-fence initialization artifacts failed.", exception);
                }

                IdentityAwareGenerationManifest manifest = DecodeManifest(manifestBytes);
                // The fence hash is taken over the cloned 337 manifest bytes, not over the
                // caller's array.
                WorldCommitFence fence = FenceFor(manifest, manifestBytes);
                WriteCandidate(WorldCommitFenceCodec.Encode(fence));
                return fence;
            }
        }

        /// <summary>
        /// Publishes only an exact next-generation fence, preserving compare-and-swap
        /// semantics and rejecting replay-like advancement.
        /// </summary>
        public WorldCommitFence Publish(WorldCommitFence expected, byte[] encodedManifest)
        {
            lock (_gate)
            {
                EnsureWriterHealthy();
                // A default or foreign-identity expected fence is rejected here, before CURRENT is
                // read.
                ValidateFenceInput(expected, "expected snapshot");
                byte[] manifestBytes = SnapshotAndValidateManifest(encodedManifest,
                    requiredInitialGeneration: false);
                IdentityAwareGenerationManifest manifest = DecodeManifest(manifestBytes);
                WorldCommitFence candidate = FenceFor(manifest, manifestBytes);
                // Both fences are encoded so that the comparisons below work on exact canonical
                // bytes rather than on field equality.
                byte[] expectedBytes = EncodeFenceInput(expected);
                byte[] candidateBytes = EncodeFenceInput(candidate);
                WorldCommitFence current = LoadCurrent(out byte[] currentBytes);
                // Compare-and-swap check: if an earlier publish or another writer has moved
                // CURRENT, the caller's snapshot is stale and nothing is written.
                if (!BytesEqual(currentBytes, expectedBytes))
                {
                    throw Failure(CommitFenceError.StaleExpectedSnapshot,
                        "The expected commit-fence snapshot does not exactly match CURRENT.");
                }

                // This is reached only when CURRENT already equals expected, so it fires when
                // expected and candidate encode identically. Replaying a publication that is
                // already CURRENT returns without writing.
                if (BytesEqual(currentBytes, candidateBytes)) return current;
                // Example: CURRENT at generation 7 accepts only a manifest for generation 8; a
                // generation-7 manifest with a different hash, or a generation-9 manifest, is
                // InvalidPublication.
                if (!WorldCommitFence.IsValidAdvancement(current, candidate))
                {
                    throw Failure(CommitFenceError.InvalidPublication,
                        "The commit-fence candidate must advance the generation exactly once without changing identity.");
                }

                WriteCandidate(candidateBytes);
                return candidate;
            }
        }

        private WorldCommitFence LoadCurrent(out byte[] currentBytes)
        {
            currentBytes = null;
            try
            {
                if (!_fileSystem.Exists(_currentPath))
                    throw Failure(CommitFenceError.MissingCurrent, "The current commit fence does not exist.");

                // Both size arguments are EncodedLength, so the read accepts exactly 102 bytes.
                currentBytes = _fileSystem.ReadBounded(_currentPath,
                    WorldCommitFenceCodec.EncodedLength, WorldCommitFenceCodec.EncodedLength);
                WorldCommitFence fence = WorldCommitFenceCodec.Decode(currentBytes);
                EnsureCompatibleIdentity(fence);
                // Rejects files that decode but are not byte-identical to the re-encoded fence, so
                // CURRENT has exactly one accepted byte form.
                if (!BytesEqual(currentBytes, WorldCommitFenceCodec.Encode(fence)))
                {
                    throw Failure(CommitFenceError.InvalidData,
                        "The current commit-fence bytes are not the canonical encoding of the decoded fence.");
                }
                return fence;
            }
            catch (CommitFenceException)
            {
                // Typed failures from the checks above propagate as they are. The later clauses
                // map library exceptions, and anything unrecognized becomes IoFailure.
                throw;
            }
            catch (BoundedFileSizeException exception)
            {
                throw Failure(CommitFenceError.SizeLimitExceeded,
                    "The current commit fence exceeds its exact byte limit.", exception);
            }
            catch (InvalidDataException exception)
            {
                throw Failure(CommitFenceError.InvalidData,
                    "The current commit fence has an invalid length or contents.", exception);
            }
            catch (Exception exception)
            {
                throw Failure(CommitFenceError.IoFailure,
                    "Reading the current commit fence failed.", exception);
            }
        }

        private byte[] SnapshotAndValidateManifest(byte[] encodedManifest, bool requiredInitialGeneration)
        {
            if (encodedManifest == null) throw new ArgumentNullException(nameof(encodedManifest));
            // Example: 400 bytes is SizeLimitExceeded, 336 bytes is InvalidData, and only 337
            // passes.
            if (encodedManifest.Length > 337)
                throw Failure(CommitFenceError.SizeLimitExceeded,
                    "The identity-aware manifest exceeds its exact byte limit.");
            if (encodedManifest.Length != 337)
                throw Failure(CommitFenceError.InvalidData,
                    "The identity-aware manifest must contain exactly 337 bytes.");

            // The copy is what gets validated, decoded and hashed, so changes the caller makes to
            // its own array afterwards cannot alter what is published.
            byte[] manifestBytes = (byte[])encodedManifest.Clone();
            IdentityAwareGenerationManifest manifest = DecodeManifest(manifestBytes);
            EnsureCompatibleIdentity(manifest.WorldId, manifest.DurableSecurityLineage);
            // Publish passes false, so any generation passes here; the one-step rule is enforced
            // against CURRENT later.
            if (requiredInitialGeneration && manifest.Generation != 1UL)
                throw Failure(CommitFenceError.InvalidPublication,
                    "Commit-fence initialization requires generation 1.");
            return manifestBytes;
        }

        private IdentityAwareGenerationManifest DecodeManifest(byte[] manifestBytes)
        {
            try
            {
                return IdentityAwareGenerationCodec.Decode(manifestBytes);
            }
            catch (IdentityAwareGenerationException exception)
            {
                CommitFenceError error;
                // Maps the manifest codec's error kinds onto the matching fence error kinds. Any
                // other kind becomes InvalidData, with the original kept as the inner exception.
                switch (exception.Error)
                {
                case IdentityAwareGenerationError.UnsupportedSchema:
                    error = CommitFenceError.UnsupportedSchema; break;
                case IdentityAwareGenerationError.ChecksumMismatch:
                    error = CommitFenceError.ChecksumMismatch; break;
                case IdentityAwareGenerationError.SizeLimitExceeded:
                    error = CommitFenceError.SizeLimitExceeded; break;
                default:
                    error = CommitFenceError.InvalidData; break;
                }
                throw Failure(error, "The identity-aware manifest envelope is invalid.", exception);
            }
        }

        private WorldCommitFence FenceFor(IdentityAwareGenerationManifest manifest, byte[] manifestBytes)
        {
            EnsureCompatibleIdentity(manifest.WorldId, manifest.DurableSecurityLineage);
            return new WorldCommitFence(manifest.WorldId, manifest.DurableSecurityLineage,
                manifest.Generation, Hash256.Compute(manifestBytes));
        }

        private void WriteCandidate(byte[] candidateBytes)
        {
            bool committed = false;
            try
            {
                // Set before the first file operation, so an exception from any of the four steps,
                // including the temp write, faults the writer.
                committed = true;
                _fileSystem.WriteDurable(_currentPath + ".tmp", candidateBytes);
                // If the temp file's readback differs, the sequence stops before CommitTemp runs.
                VerifyExactCandidate(_currentPath + ".tmp", candidateBytes);
                _fileSystem.CommitTemp(_currentPath + ".tmp", _currentPath, _currentPath + ".bak");
                // The second readback checks that CURRENT holds exactly the candidate after the
                // commit.
                VerifyExactCandidate(_currentPath, candidateBytes);
            }
            catch (Exception exception) when (committed)
            {
                // The requested rename may have completed even if a later parent
                // fsync or verification step failed. Do not accept another write.
                _writerFaulted = true;
                throw Failure(CommitFenceError.IoFailure,
                    "Atomic commit-fence publication failed and faulted this writer.", exception);
            }
        }

        /// <summary>
        /// Requires the file at path to decode, to match the store's identity, and to equal the
        /// candidate both raw and after re-encoding. Any failure throws, and WriteCandidate turns
        /// it into a writer fault.
        /// </summary>
        private void VerifyExactCandidate(string path, byte[] candidateBytes)
        {
            byte[] bytes = _fileSystem.ReadBounded(path,
                WorldCommitFenceCodec.EncodedLength, WorldCommitFenceCodec.EncodedLength);
            WorldCommitFence decoded = WorldCommitFenceCodec.Decode(bytes);
            EnsureCompatibleIdentity(decoded);
            if (!BytesEqual(bytes, candidateBytes)
                || !BytesEqual(WorldCommitFenceCodec.Encode(decoded), candidateBytes))
            {
                throw new IOException("The commit-fence publication readback differs from the candidate.");
            }
        }

        private void ValidateFenceInput(WorldCommitFence fence, string role)
        {
            // Catches default-initialized fences, whose fields are all zero.
            if (!fence.IsValid)
                throw Failure(CommitFenceError.InvalidPublication, "The commit-fence " + role + " is invalid.");
            EnsureCompatibleIdentity(fence);
        }

        private byte[] EncodeFenceInput(WorldCommitFence fence)
        {
            // Any encoding failure is reported as InvalidPublication.
            try { return WorldCommitFenceCodec.Encode(fence); }
            catch (Exception exception)
            {
                throw Failure(CommitFenceError.InvalidPublication,
                    "The commit-fence publication input cannot be encoded.", exception);
            }
        }

        private void EnsureCompatibleIdentity(WorldCommitFence fence)
        {
            EnsureCompatibleIdentity(fence.WorldId, fence.DurableLineage);
        }

        private void EnsureCompatibleIdentity(WorldId worldId, ulong durableLineage)
        {
            // Example: the right world under a different lineage is still IncompatibleIdentity,
            // because both must match the values given to the constructor.
            if (worldId != _expectedWorld || durableLineage != _expectedLineage)
            {
                throw Failure(CommitFenceError.IncompatibleIdentity,
                    "The commit fence or manifest does not match the expected world and durable lineage.");
            }
        }

        private void EnsureWriterHealthy()
        {
            if (_writerFaulted)
            {
                throw Failure(CommitFenceError.WriterFaulted,
                    "This commit-fence writer is faulted; open a new session and explicitly inspect CURRENT.");
            }
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            int difference = 0;
            // Visits every byte and ORs in the XOR of each pair instead of returning at the first
            // difference; [1,2] against [1,3] yields 1, so the result is false.
            for (int index = 0; index < left.Length; index++) difference |= left[index] ^ right[index];
            return difference == 0;
        }

        private static CommitFenceException Failure(CommitFenceError error, string message,
            Exception innerException = null)
        {
            return new CommitFenceException(error, message, innerException);
        }
    }
}
