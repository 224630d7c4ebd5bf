/*
 * Writes one validated generation candidate to disk. The candidate's manifest and six bundles are
 * copied and rebuilt through the factory. The bundles are written into the slot the manifest
 * names, and each one is read back and compared. Only then is the manifest staged in a temporary
 * file, verified, committed over the live manifest with a backup, and verified again. A lock
 * serialises calls, and once disk writing has begun, any failure marks the publisher faulted, so
 * every later call on this instance is refused.
 */
using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Carries a publish error code; deriving from IOException lets callers that handle I/O
    /// failures catch it without knowing this type.
    /// </summary>
    public sealed class IdentityAwareGenerationPublishException : IOException
    {
        public IdentityAwareGenerationPublishException(IdentityAwareGenerationPublishError error, string message, Exception innerException = null) : base(message, innerException) { Error = error; }
        public IdentityAwareGenerationPublishError Error { get; }
    }

    public sealed class IdentityAwareGenerationPublisher
    {
        private readonly IBoundedAtomicFileSystem _fileSystem;
        private readonly string _basePath;
        private readonly bool _parallelBundleWrites;
        private readonly object _gate = new object();
        /// <summary>
        /// Set after a failure once writing has begun and never cleared here, because the slot
        /// files or the manifest may then be half-updated.
        /// </summary>
        private bool _writerFaulted;
        public IdentityAwareGenerationPublisher(IBoundedAtomicFileSystem fileSystem, string basePath)
            : this(fileSystem, basePath, fileSystem is SystemBoundedAtomicFileSystem) { }
        public IdentityAwareGenerationPublisher(IBoundedAtomicFileSystem fileSystem, string basePath, bool parallelBundleWrites)
        {
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", nameof(basePath));
            _basePath = basePath;
            _parallelBundleWrites = parallelBundleWrites;
        }
        public bool IsWriterFaulted { get { lock (_gate) return _writerFaulted; } }

        public void Publish(IdentityAwareGenerationCandidate candidate)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            lock (_gate)
            {
                if (_writerFaulted) throw Failure(IdentityAwareGenerationPublishError.WriterFaulted, "This generation publisher is faulted; reopen the world and reconcile CURRENT.");
                byte[] manifest, world, inventory, progression, ability, bindings, receipts;
                IdentityAwareGenerationCandidate validated;
                // Separates validation failures, reported as InvalidCandidate without faulting the
                // writer, from failures after disk I/O begins, which do fault it.
                bool ioStarted = false;
                try
                {
                    manifest = candidate.CopyManifest();
                    world = candidate.CopyBundle(IdentityAwareBundleKind.World);
                    inventory = candidate.CopyBundle(IdentityAwareBundleKind.Inventory);
                    progression = candidate.CopyBundle(IdentityAwareBundleKind.Progression);
                    ability = candidate.CopyBundle(IdentityAwareBundleKind.Ability);
                    bindings = candidate.CopyBundle(IdentityAwareBundleKind.Bindings);
                    receipts = candidate.CopyBundle(IdentityAwareBundleKind.Receipts);
                    // Rebuilding through the factory rechecks the copied bytes against each other,
                    // and the bytes written below are then taken from the validated result rather
                    // than from the caller's candidate.
                    validated = IdentityAwareGenerationCandidateFactory.Create(manifest, world, inventory, progression, ability, bindings, receipts);
                    manifest = validated.CopyManifest(); world = validated.CopyBundle(IdentityAwareBundleKind.World); inventory = validated.CopyBundle(IdentityAwareBundleKind.Inventory);
                    progression = validated.CopyBundle(IdentityAwareBundleKind.Progression); ability = validated.CopyBundle(IdentityAwareBundleKind.Ability);
                    bindings = validated.CopyBundle(IdentityAwareBundleKind.Bindings); receipts = validated.CopyBundle(IdentityAwareBundleKind.Receipts);
                }
                catch (Exception exception)
                {
                    throw Failure(IdentityAwareGenerationPublishError.InvalidCandidate, "The identity-aware generation candidate is invalid.", exception);
                }
                try
                {
                    byte slot = validated.Manifest.Slot;
                    var writes = new[]
                    {
                        new BundleWrite(WorldSaveGenerationCoordinator.GetWorldSlotPath(_basePath, slot), world, IdentityAwareBundleKind.World),
                        new BundleWrite(WorldSaveGenerationCoordinator.GetInventorySlotPath(_basePath, slot), inventory, IdentityAwareBundleKind.Inventory),
                        new BundleWrite(WorldSaveGenerationCoordinator.GetProgressionSlotPath(_basePath, slot), progression, IdentityAwareBundleKind.Progression),
                        new BundleWrite(WorldSaveGenerationCoordinator.GetAbilitySlotPath(_basePath, slot), ability, IdentityAwareBundleKind.Ability),
                        new BundleWrite(IdentityAwareWorldStoragePaths.GetBindingsSlotPath(_basePath, slot), bindings, IdentityAwareBundleKind.Bindings),
                        new BundleWrite(IdentityAwareWorldStoragePaths.GetReceiptsSlotPath(_basePath, slot), receipts, IdentityAwareBundleKind.Receipts)
                    };
                    // Every bundle length is checked against its kind's limit before anything is
                    // written; ioStarted is still false, so a failure here leaves the writer
                    // unfaulted and the exception passes out unwrapped.
                    foreach (var write in writes) IdentityAwareGenerationReadLimits.ValidateEncodedLength(write.Kind, (uint)write.Bytes.Length);
                    ioStarted = true;
                    // Up to three bundles are written and verified at once; failures then arrive
                    // wrapped in an AggregateException, so they are reported as IoFailure rather
                    // than passed through.
                    if (_parallelBundleWrites)
                        System.Threading.Tasks.Parallel.ForEach(writes, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 }, WriteAndVerify);
                    else
                        foreach (var write in writes) WriteAndVerify(write);
                    var manifestPath = WorldSaveGenerationCoordinator.GetManifestPath(_basePath);
                    var temporaryPath = manifestPath + ".tmp";
                    var backupPath = manifestPath + ".bak";
                    ioStarted = true;
                    // The manifest goes last so that, by the time it is committed, every bundle it
                    // describes has been durably written and verified in the slot.
                    _fileSystem.WriteDurable(temporaryPath, manifest);
                    // The staged manifest is read back with 337 as both read bounds and compared
                    // byte for byte before it may replace the live one.
                    VerifyExact(temporaryPath, manifest, 337);
                    IdentityAwareGenerationCodec.Decode(manifest);
                    // Replaces the live manifest with the verified temporary file, keeping the
                    // previous one at the .bak path; the next readback confirms what now sits at
                    // the live path.
                    _fileSystem.CommitTemp(temporaryPath, manifestPath, backupPath);
                    VerifyExact(manifestPath, manifest, 337);
                }
                catch (Exception exception) when (ioStarted)
                {
                    _writerFaulted = true;
                    // A publish exception keeps its own error code; anything else is wrapped as
                    // IoFailure.
                    if (exception is IdentityAwareGenerationPublishException publishException) throw publishException;
                    throw Failure(IdentityAwareGenerationPublishError.IoFailure, "Identity-aware generation publication failed and faulted this writer.", exception);
                }
            }
        }

        private void WriteAndVerify(BundleWrite bundle)
        {
            _fileSystem.WriteDurable(bundle.Path, bundle.Bytes);
            VerifyExact(bundle.Path, bundle.Bytes, bundle.Bytes.Length);
        }
        private void VerifyExact(string path, byte[] expected, int exactLength)
        {
            // exactLength is passed as both bounds; any byte difference then throws, which the
            // caller turns into a faulted writer.
            var actual = _fileSystem.ReadBounded(path, exactLength, exactLength);
            if (!BytesEqual(actual, expected)) throw new IOException("A generation publication readback differs from its candidate bytes.");
        }
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            int difference = 0;
            // ORs the XOR of every byte pair so the loop always runs the full length instead of
            // stopping at the first difference; for example 0x0F against 0x0E leaves difference 1.
            for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
        private static IdentityAwareGenerationPublishException Failure(IdentityAwareGenerationPublishError error, string message, Exception exception = null) => new(error, message, exception);
        /// <summary>
        /// Pairs each bundle's target path with its bytes and kind, so one array drives both the
        /// length checks and the writes.
        /// </summary>
        private readonly struct BundleWrite
        {
            internal BundleWrite(string path, byte[] bytes, IdentityAwareBundleKind kind) { Path = path; Bytes = bytes; Kind = kind; }
            internal string Path { get; }
            internal byte[] Bytes { get; }
            internal IdentityAwareBundleKind Kind { get; }
        }
    }
}
