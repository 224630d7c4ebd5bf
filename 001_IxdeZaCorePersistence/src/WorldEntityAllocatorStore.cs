/*
 * Keeps one world's entity-ID allocator state in a single CURRENT file and changes it only through
 * a staged write. The write encodes the state, durably writes a .tmp sibling, reads it back,
 * commits it over CURRENT with a .bak path, then reads CURRENT back. Load and Publish both go
 * through LoadCurrent, which requires CURRENT to exist, decode, match the expected world and
 * lineage, and re-encode to identical bytes. Publish is a compare-and-swap: the caller's expected
 * snapshot must equal CURRENT byte for byte before the candidate is checked and written. Every
 * public member takes _gate, and any failure during the staged write sets a flag that blocks later
 * InitializeNew and Publish calls on this instance.
 */
using System;
using System.IO;
using System.Linq;
using IxdeZa.Core.Network;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Exclusive durability adapter for one authoritative world entity-ID allocator state at
    /// one CURRENT path. All writes and health transitions serialize on one
    /// in-process gate; concurrent writers to the same path require an outer exclusive host lock.
    /// An IO or adapter fault makes this writer immediately non-writable. After an IO or commit
    /// failure, abandon this writer and explicitly inspect the paths; the fault state is not
    /// durably persisted.
    /// </summary>
    public sealed class WorldEntityAllocatorStore
    {
        /// <summary>
        /// Every existence probe, bounded read, durable write and commit goes through this, and
        /// every path passed to it is built from _currentPath.
        /// </summary>
        private readonly IBoundedAtomicFileSystem _fileSystem;
        private readonly string _currentPath;
        /// <summary>
        /// Every decoded, initialized or published state must carry this world and the lineage
        /// below; EnsureCompatibleIdentity compares both.
        /// </summary>
        private readonly WorldId _expectedWorld;
        private readonly ulong _expectedLineage;
        /// <summary>
        /// The one lock taken by each public member, so loads, probes and publications on this
        /// instance never interleave.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Only WriteCandidate's failure path sets this, and nothing here clears it, so a faulted
        /// instance stays faulted. Load still works because it never calls EnsureWriterHealthy.
        /// </summary>
        private bool _writerFaulted;

        public WorldEntityAllocatorStore(
            IBoundedAtomicFileSystem fileSystem,
            string currentPath,
            WorldId expectedWorld,
            ulong expectedLineage)
        {
            // Rejects a null file system, a blank path, an invalid world and a zero lineage, so
            // later identity checks never compare against these values.
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(currentPath))
            {
                throw new ArgumentException("An allocator CURRENT path is required.", nameof(currentPath));
            }

            if (!expectedWorld.IsValid)
            {
                throw new ArgumentException("A valid expected world ID is required.", nameof(expectedWorld));
            }

            if (expectedLineage == 0ul)
            {
                throw new ArgumentOutOfRangeException(nameof(expectedLineage));
            }

            _currentPath = currentPath;
            _expectedWorld = expectedWorld;
            _expectedLineage = expectedLineage;
        }

        /// <summary>
        /// Authoritative CURRENT pathname.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                lock (_gate)
                {
                    return _currentPath;
                }
            }
        }

        /// <summary>
        /// Exclusive staging pathname. Its presence is never treated as authoritative state.
        /// </summary>
        public string TemporaryPath
        {
            get
            {
                lock (_gate)
                {
                    // Staging and backup paths are fixed suffixes of CURRENT: world.alloc gives
                    // world.alloc.tmp and world.alloc.bak. InitializeNew and WriteCandidate build
                    // the same strings inline.
                    return _currentPath + ".tmp";
                }
            }
        }

        /// <summary>
        /// Exclusive possible-previous pathname. A stale backup never shadows CURRENT.
        /// </summary>
        public string BackupPath
        {
            get
            {
                lock (_gate)
                {
                    return _currentPath + ".bak";
                }
            }
        }

        /// <summary>
        /// True after an infrastructure failure. Create a new writer over the same pinned file
        /// system and explicitly inspect CURRENT, TEMP and BACKUP before retrying.
        /// </summary>
        public bool IsWriterFaulted
        {
            get
            {
                lock (_gate)
                {
                    return _writerFaulted;
                }
            }
        }

        /// <summary>
        /// Loads and fully verifies CURRENT. Missing, malformed, exact-limit
        /// and identity-mismatched cases have distinct errors, and no replacement file is created.
        /// </summary>
        public WorldEntityAllocatorState Load()
        {
            lock (_gate)
            {
                // The canonical bytes are discarded. Unlike the write methods, this read skips the
                // fault check, so a faulted writer can still inspect CURRENT.
                return LoadCurrent(out _);
            }
        }

        /// <summary>
        /// Durably initializes a new empty allocator for a durable world ID and lineage.
        /// Absent CURRENT, TEMP and BACKUP are required.
        /// </summary>
        public WorldEntityAllocatorState InitializeNew()
        {
            lock (_gate)
            {
                // Checked before probing, so a faulted writer never touches the disk to
                // initialize.
                EnsureWriterHealthy();
                try
                {
                    // Any of the three paths existing counts as already initialized, so a leftover
                    // staging or backup file is never overwritten by a fresh empty state.
                    if (_fileSystem.Exists(_currentPath) ||
                        _fileSystem.Exists(_currentPath + ".tmp") ||
                        _fileSystem.Exists(_currentPath + ".bak"))
                    {
                        throw Failure(
                            AllocatorStoreError.AlreadyInitialized,
                            "Allocator state already exists or requires explicit reconciliation.");
                    }
                }
                catch (AllocatorStoreException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw Failure(AllocatorStoreError.IoFailure, "Probing allocator initialization artifacts failed.", ex);
                }

                // The fresh state is built from the constructor's identity, so it passes the
                // identity checks in WriteCandidate's readbacks.
                WorldEntityAllocatorState initial = WorldEntityAllocatorState.CreateInitial(
                    _expectedWorld,
                    _expectedLineage);
                // Returned only after WriteCandidate has verified both the staged file and the
                // committed CURRENT.
                WriteCandidate(WorldEntityAllocatorCodec.Encode(initial));
                return initial;
            }
        }

        /// <summary>
        /// Atomically advances CURRENT from <paramref name="expected"/> to
        /// <paramref name="candidate"/>. Equal CURRENT and candidate snapshots are an idempotent
        /// successful no-op.
        /// </summary>
        public WorldEntityAllocatorState Publish(
            WorldEntityAllocatorState expected,
            WorldEntityAllocatorState candidate)
        {
            lock (_gate)
            {
                EnsureWriterHealthy();
                // Both inputs are validated and encoded before CURRENT is read, so a malformed
                // argument is reported as InvalidPublication rather than as a disk error.
                ValidatePublicationInput(expected, "expected snapshot");
                ValidatePublicationInput(candidate, "candidate");
                byte[] expectedBytes = EncodePublicationInput(expected);
                byte[] candidateBytes = EncodePublicationInput(candidate);

                // Comparing canonical bytes rather than objects makes the expected snapshot an
                // exact compare-and-swap token.
                WorldEntityAllocatorState current = LoadCurrent(out byte[] currentBytes);
                if (!BytesEqual(currentBytes, expectedBytes))
                {
                    throw Failure(
                        AllocatorStoreError.StaleExpectedSnapshot,
                        "The expected allocator snapshot does not exactly match CURRENT.");
                }

                // The stale check runs first, so a caller holding an outdated expected snapshot
                // fails even when its candidate equals CURRENT. Only a caller with the matching
                // snapshot gets the no-op.
                if (BytesEqual(currentBytes, candidateBytes))
                {
                    // Returns the loaded state without writing, so retrying a publication that
                    // already landed succeeds.
                    return current;
                }

                // Advancement is judged against the loaded CURRENT, which by this point is
                // byte-identical to expected.
                if (!WorldEntityAllocatorState.IsValidAdvancement(current, candidate))
                {
                    throw Failure(
                        AllocatorStoreError.InvalidPublication,
                        "The allocator candidate must advance publication revision and high-water exactly once.");
                }

                WriteCandidate(candidateBytes);
                return candidate;
            }
        }

        /// <summary>
        /// Shared read path for Load and Publish. It returns the decoded state and, through
        /// currentBytes, the exact file contents that Publish compares against.
        /// </summary>
        private WorldEntityAllocatorState LoadCurrent(out byte[] currentBytes)
        {
            currentBytes = null;
            try
            {
                if (!_fileSystem.Exists(_currentPath))
                {
                    throw Failure(AllocatorStoreError.MissingCurrent, "The current allocator state does not exist.");
                }

                // 78 is passed as both bounds, matching the exact-limit rule in Load's summary. An
                // over-long file surfaces as BoundedFileSizeException and becomes
                // SizeLimitExceeded.
                currentBytes = _fileSystem.ReadBounded(
                    _currentPath,
                    78,
                    78);

                WorldEntityAllocatorState state = WorldEntityAllocatorCodec.Decode(currentBytes);
                EnsureCompatibleIdentity(state);
                // Re-encoding the decoded state and demanding identical bytes rejects any other
                // encoding that decodes to the same values, so CURRENT has one accepted byte form.
                if (!BytesEqual(currentBytes, WorldEntityAllocatorCodec.Encode(state)))
                {
                    throw Failure(
                        AllocatorStoreError.InvalidData,
                        "The current allocator bytes are not the canonical encoding of the decoded state.");
                }

                return state;
            }
            catch (AllocatorStoreException)
            {
                throw;
            }
            catch (BoundedFileSizeException ex)
            {
                throw Failure(
                    AllocatorStoreError.SizeLimitExceeded,
                    "The current allocator state exceeds its exact byte limit.",
                    ex);
            }
            catch (InvalidDataException ex)
            {
                throw Failure(AllocatorStoreError.InvalidData, "The current allocator state has an invalid length or contents.", ex);
            }
            catch (LocalIdentityPersistenceException ex)
            {
                throw Failure(AllocatorStoreError.InvalidData, "The current allocator state is invalid.", ex);
            }
            catch (Exception ex)
            {
                throw Failure(
                    AllocatorStoreError.IoFailure,
                    "Reading the current allocator state failed.",
                    ex);
            }
        }

        /// <summary>
        /// Commits in four steps: durable write to .tmp, exact readback of .tmp, CommitTemp from
        /// .tmp into CURRENT with .bak as the backup path, then exact readback of CURRENT. Callers
        /// pass bytes they have already encoded and validated.
        /// </summary>
        private void WriteCandidate(byte[] candidateBytes)
        {
            bool commitStarted = false;
            try
            {
                commitStarted = true;
                _fileSystem.WriteDurable(_currentPath + ".tmp", candidateBytes);
                VerifyExactCandidate(_currentPath + ".tmp", candidateBytes);
                _fileSystem.CommitTemp(_currentPath + ".tmp", _currentPath, _currentPath + ".bak");
                VerifyExactCandidate(_currentPath, candidateBytes);
            }
            catch (Exception ex) when (commitStarted)
            {
                _writerFaulted = true;
                throw Failure(
                    AllocatorStoreError.IoFailure,
                    "Atomic allocator publication failed and faulted this writer.",
                    ex);
            }
        }

        /// <summary>
        /// Checks each readback twice: the raw bytes must equal the candidate, and the decoded
        /// state, whose identity must match this store, must re-encode to the candidate. A mismatch
        /// throws IOException, which WriteCandidate turns into a faulting IoFailure.
        /// </summary>
        private void VerifyExactCandidate(string path, byte[] candidateBytes)
        {
            byte[] readback = _fileSystem.ReadBounded(
                path,
                78,
                78);
            WorldEntityAllocatorState state = WorldEntityAllocatorCodec.Decode(readback);
            EnsureCompatibleIdentity(state);
            if (!BytesEqual(readback, candidateBytes) ||
                !BytesEqual(WorldEntityAllocatorCodec.Encode(state), candidateBytes))
            {
                throw new IOException("The allocator publication readback differs from the candidate.");
            }
        }

        private void ValidatePublicationInput(WorldEntityAllocatorState state, string role)
        {
            // Validity is checked before identity, so a structurally invalid input reports
            // InvalidPublication even when its world also differs.
            if (!state.IsValid)
            {
                throw Failure(
                    AllocatorStoreError.InvalidPublication,
                    "The allocator " + role + " is invalid.");
            }

            EnsureCompatibleIdentity(state);
        }

        private byte[] EncodePublicationInput(WorldEntityAllocatorState state)
        {
            try
            {
                // Any encoder exception is reported as InvalidPublication, keeping encoding
                // problems apart from IO failures.
                return WorldEntityAllocatorCodec.Encode(state);
            }
            catch (Exception ex)
            {
                throw Failure(
                    AllocatorStoreError.InvalidPublication,
                    "The allocator publication input cannot be encoded.",
                    ex);
            }
        }

        private void EnsureCompatibleIdentity(WorldEntityAllocatorState state)
        {
            // Both world ID and durable lineage must match; a state from the right world but
            // another lineage is rejected the same way.
            if (state.WorldId != _expectedWorld || state.DurableLineage != _expectedLineage)
            {
                throw Failure(
                    AllocatorStoreError.IncompatibleIdentity,
                    "The allocator state does not match the expected world and durable lineage.");
            }
        }

        private void EnsureWriterHealthy()
        {
            if (_writerFaulted)
            {
                throw Failure(
                    AllocatorStoreError.WriterFaulted,
                    "This allocator writer is faulted; open a new session and explicitly inspect CURRENT.");
            }
        }

        /// <summary>
        /// Compares lengths first, then ORs the XOR of every byte pair without stopping early. For
        /// example, 0x01 against 0x03 leaves 0x02, so the result is false. Two nulls are equal
        /// through the reference check; one null is not.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            int difference = 0;
            for (int i = 0; i < left.Length; i++)
            {
                difference |= left[i] ^ right[i];
            }

            return difference == 0;
        }

        /// <summary>
        /// Wraps each classified failure in one exception type that carries its AllocatorStoreError
        /// code.
        /// </summary>
        private static AllocatorStoreException Failure(
            AllocatorStoreError error,
            string message,
            Exception innerException = null)
        {
            return new AllocatorStoreException(error, message, innerException);
        }
    }
}
