/*
 * Persists a player identity directory as one file with sibling TEMP and BACKUP files, and
 * publishes new versions only by exact-byte compare-and-swap. Load decodes CURRENT and does not
 * take the lock. InitializeNew and Publish share one lock, refuse to run on a faulted writer, and
 * hand encoded bytes to WriteCandidate, which writes TEMP, verifies it, commits it over CURRENT
 * and then verifies CURRENT. Publish also checks that the expected snapshot matches CURRENT byte
 * for byte and that the candidate is exactly one allowed step ahead. An exception while writing
 * marks the writer faulted, and no later write is accepted.
 */
using System;
using IxdeZa.Core.Persistence;

namespace IxdeZa.Core.Network;

/// <summary>
/// Single-writer CURRENT/TEMP/BACKUP identity directory store with strict exact-byte
/// compare-and-swap publication.
/// </summary>
public sealed class PlayerIdentityDirectoryStore
{
    /// <summary>
    /// Does every existence check, read, durable write and commit; this class never opens files
    /// itself.
    /// </summary>
    private readonly IAtomicFileSystem _fileSystem;
    private readonly string _currentPath;
    /// <summary>
    /// Serializes InitializeNew and Publish and guards reads of _writerFaulted; Load does not take
    /// it.
    /// </summary>
    private readonly object _writerGate = new object();
    /// <summary>
    /// Set by WriteCandidate on failure and never cleared in this class, so a faulted instance
    /// stays unusable for writes.
    /// </summary>
    private bool _writerFaulted;

    public PlayerIdentityDirectoryStore(IAtomicFileSystem fileSystem, string currentPath)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        if (string.IsNullOrWhiteSpace(currentPath))
            throw new ArgumentException("An identity directory path is required.", nameof(currentPath));

        _currentPath = currentPath;
    }

    public string CurrentPath => _currentPath;
    /// <summary>
    /// Sibling paths are derived by suffix, e.g. "players.dir" gives "players.dir.tmp" and
    /// "players.dir.bak"; both are passed to the commit.
    /// </summary>
    public string TemporaryPath => _currentPath + ".tmp";
    public string BackupPath => _currentPath + ".bak";

    public bool IsWriterFaulted
    {
        get
        {
            lock (_writerGate)
                return _writerFaulted;
        }
    }

    public PlayerIdentityDirectory Load()
    {
        // A missing CURRENT gets its own error kind rather than IoFailure, so callers can tell an
        // uninitialized store from a broken one.
        if (!_fileSystem.Exists(_currentPath))
            throw Failure(PlayerIdentityPersistenceError.MissingCurrent, "The current identity directory does not exist.");

        try
        {
            return PlayerIdentityDirectoryCodec.Decode(_fileSystem.ReadAllBytes(_currentPath));
        }
        catch (PlayerIdentityPersistenceException)
        {
            // Codec errors already carry their error kind and pass through unchanged; only other
            // exceptions are wrapped as IoFailure.
            throw;
        }
        catch (Exception exception)
        {
            throw new PlayerIdentityPersistenceException(
                PlayerIdentityPersistenceError.IoFailure,
                "Reading the current identity directory failed.",
                exception);
        }
    }

    public PlayerIdentityDirectory InitializeNew()
    {
        lock (_writerGate)
        {
            EnsureWriterHealthy();

            // A leftover TEMP or BACKUP also blocks initialization, since it may come from an
            // interrupted earlier publication.
            if (_fileSystem.Exists(_currentPath) || _fileSystem.Exists(TemporaryPath) || _fileSystem.Exists(BackupPath))
                throw Failure(PlayerIdentityPersistenceError.AlreadyInitialized, "Identity state already exists or requires explicit reconciliation.");

            var initial = new PlayerIdentityDirectory();
            WriteCandidate(initial);
            return initial;
        }
    }

    /// <summary>
    /// Exact-byte compare-and-swap publication. Any divergence, drift, or publication errors should be reconciled externally.
    /// </summary>
    public PlayerIdentityDirectory Publish(PlayerIdentityDirectory expected, PlayerIdentityDirectory candidate)
    {
        if (expected == null)
            throw new ArgumentNullException(nameof(expected));
        if (candidate == null)
            throw new ArgumentNullException(nameof(candidate));

        lock (_writerGate)
        {
            EnsureWriterHealthy();

            // The comparison is on encoded bytes, not object equality, so expected must re-encode
            // byte for byte to what CURRENT re-encodes to.
            var expectedBytes = PlayerIdentityDirectoryCodec.Encode(expected);
            var candidateBytes = PlayerIdentityDirectoryCodec.Encode(candidate);

            // CURRENT is re-read from disk inside the lock, so any change to it since the caller
            // took its snapshot makes the comparison below fail.
            var current = Load();
            var currentBytes = PlayerIdentityDirectoryCodec.Encode(current);
            if (!BytesEqual(currentBytes, expectedBytes))
                throw Failure(PlayerIdentityPersistenceError.StaleExpectedSnapshot, "The expected identity snapshot does not exactly match CURRENT.");

            // A candidate identical to CURRENT is a no-op: nothing is written and the revision
            // rule is not checked.
            if (BytesEqual(currentBytes, candidateBytes))
                return current;

            ValidateNextPublication(current, candidate);
            WriteCandidate(candidate, candidateBytes);
            return candidate;
        }
    }

    private void WriteCandidate(PlayerIdentityDirectory candidate, byte[]? encoded = null)
    {
        // InitializeNew passes no bytes, so they are encoded here; Publish reuses the bytes it
        // already compared.
        var candidateBytes = encoded ?? PlayerIdentityDirectoryCodec.Encode(candidate);
        var published = false;

        try
        {
            // The flag is set before any I/O, so every exception in this block, including the
            // verification failures below, faults the writer.
            published = true;
            _fileSystem.WriteDurable(TemporaryPath, candidateBytes);
            // TEMP is read back, and both its raw bytes and a decode-then-encode round trip must
            // match the candidate before anything replaces CURRENT.
            var temporaryBytes = _fileSystem.ReadAllBytes(TemporaryPath);
            var temporaryDecoded = PlayerIdentityDirectoryCodec.Decode(temporaryBytes);
            if (!BytesEqual(temporaryBytes, candidateBytes) ||
                !BytesEqual(PlayerIdentityDirectoryCodec.Encode(temporaryDecoded), candidateBytes))
            {
                throw Failure(PlayerIdentityPersistenceError.IoFailure, "The durable temporary identity directory differs from the candidate.");
            }

            // Only a verified TEMP is committed over CURRENT, with BackupPath passed alongside;
            // CURRENT is then checked the same two ways.
            _fileSystem.CommitTemp(TemporaryPath, _currentPath, BackupPath);
            var currentBytes = _fileSystem.ReadAllBytes(_currentPath);
            var currentDecoded = PlayerIdentityDirectoryCodec.Decode(currentBytes);
            if (!BytesEqual(currentBytes, candidateBytes) ||
                !BytesEqual(PlayerIdentityDirectoryCodec.Encode(currentDecoded), candidateBytes))
            {
                throw Failure(PlayerIdentityPersistenceError.IoFailure, "CURRENT does not contain the published identity candidate.");
            }
        }
        catch (Exception exception) when (published)
        {
            _writerFaulted = true;
            // Typed persistence errors keep their error kind; anything else becomes IoFailure with
            // the original as the inner exception.
            if (exception is PlayerIdentityPersistenceException typed)
                throw typed;
            throw new PlayerIdentityPersistenceException(
                PlayerIdentityPersistenceError.IoFailure,
                "Atomic identity directory publication failed and faulted this writer.",
                exception);
        }
    }

    private static void ValidateNextPublication(PlayerIdentityDirectory current, PlayerIdentityDirectory candidate)
    {
        // The MaxValue check keeps current + 1 from wrapping to zero. Example: CURRENT at revision
        // 7 accepts only a candidate at revision 8.
        if (current.PublicationRevision == ulong.MaxValue ||
            candidate.PublicationRevision != current.PublicationRevision + 1)
        {
            throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "The candidate publication revision must advance exactly once.");
        }

        var currentSnapshot = current.CaptureSnapshot();
        var candidateSnapshot = candidate.CaptureSnapshot();
        var changedExisting = 0;
        // Every existing reservation must still be found by ReservationId. An unchanged record is
        // skipped; a changed one must keep Principal and Reference and differ only by one allowed
        // lifecycle step.
        for (var index = 0; index < currentSnapshot.Records.Count; index++)
        {
            var before = currentSnapshot.Records[index];
            if (!candidate.TryGet(before.Reference.ReservationId, out var after))
                throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "A candidate cannot remove an identity reservation.");
            if (after == before)
                continue;

            changedExisting++;
            if (after.Principal != before.Principal ||
                after.Reference != before.Reference ||
                !IsAllowedTransition(before.Lifecycle, after.Lifecycle))
            {
                throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "A candidate may only perform one permitted lifecycle transition.");
            }
        }

        // Exactly one extra record marks a reservation publication, which must leave every
        // existing record unchanged. The 1L widens the sum to long.
        if (candidateSnapshot.Records.Count == currentSnapshot.Records.Count + 1L)
        {
            if (changedExisting != 0)
                throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "A reservation publication cannot also change an existing record.");

            PlayerBindingRecord added = default;
            var addedCount = 0;
            for (var index = 0; index < candidateSnapshot.Records.Count; index++)
            {
                var record = candidateSnapshot.Records[index];
                // Collects candidate records whose ReservationId is absent from CURRENT. Exactly
                // one must exist, be Pending, and have the candidate's new revision as its
                // CreationRevision, e.g. 8 in the example above.
                if (!current.TryGet(record.Reference.ReservationId, out _))
                {
                    added = record;
                    addedCount++;
                }
            }

            if (addedCount != 1 ||
                added.Lifecycle != PlayerBindingLifecycle.Pending ||
                added.Reference.CreationRevision != candidate.PublicationRevision)
            {
                throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "A publication may add exactly one new Pending reservation at its creation revision.");
            }

            return;
        }

        // Otherwise the record count must be unchanged and exactly one existing record must
        // differ. A candidate with two extra records, or one that changes nothing but the
        // revision, is rejected here.
        if (candidateSnapshot.Records.Count != currentSnapshot.Records.Count || changedExisting != 1)
            throw Failure(PlayerIdentityPersistenceError.InvalidPublication, "A publication must add one reservation or change one lifecycle.");
    }

    private static bool IsAllowedTransition(PlayerBindingLifecycle before, PlayerBindingLifecycle after)
    {
        // Only Pending to Active, Pending to Retired and Active to Retired are allowed. Retired is
        // final, and no change goes backwards or stays in the same state.
        return (before == PlayerBindingLifecycle.Pending && after == PlayerBindingLifecycle.Active)
            || (before == PlayerBindingLifecycle.Pending && after == PlayerBindingLifecycle.Retired)
            || (before == PlayerBindingLifecycle.Active && after == PlayerBindingLifecycle.Retired);
    }

    private void EnsureWriterHealthy()
    {
        if (_writerFaulted)
            throw Failure(PlayerIdentityPersistenceError.WriterFaulted, "This writer is faulted; create a new store and explicitly load/reconcile CURRENT.");
    }

    private static bool BytesEqual(byte[]? left, byte[]? right)
    {
        // Two nulls, or the same array, compare equal; one null or differing lengths do not.
        if (ReferenceEquals(left, right))
            return true;
        if (left == null || right == null || left.Length != right.Length)
            return false;

        var difference = 0;
        // XOR differences are ORed over every byte instead of returning at the first mismatch; any
        // differing byte leaves the result nonzero.
        for (var index = 0; index < left.Length; index++)
            difference |= left[index] ^ right[index];
        return difference == 0;
    }

    private static PlayerIdentityPersistenceException Failure(PlayerIdentityPersistenceError error, string? message)
    {
        return new PlayerIdentityPersistenceException(error, message);
    }
}
