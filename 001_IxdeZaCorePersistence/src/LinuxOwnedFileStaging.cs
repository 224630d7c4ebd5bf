using System;
using System.Runtime.InteropServices;
using System.Threading;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

public sealed partial class LinuxOwnedFileStaging : IDisposable, IVoxelAuthorityProofBudgetBinding
{
    /// <summary>
    /// Set only through ReserveNewFilePublication or the testing entry point. When false, the
    /// new-name steps return default and ResetPublication and ReadPublication do nothing or return
    /// default.
    /// </summary>
    readonly bool _newFilePublication;
    /// <summary>
    /// NUL-terminated ASCII name in a 256-byte buffer allocated by Initialize: the new target name
    /// in new-file mode, the current file's name in replacement mode. _publicationNameLength counts
    /// characters without the terminator.
    /// </summary>
    byte[] _publicationName;
    int _publicationNameLength;
    /// <summary>
    /// Latest new-name receipt; its State decides which publication step may run next and whether
    /// retirement is blocked.
    /// </summary>
    LinuxPublicationReceipt _publication;
    readonly bool _replacementPublication;
    /// <summary>
    /// Backup target name and the temporary link name used to build it, each NUL-terminated in its
    /// own 256-byte buffer, with their lengths kept alongside.
    /// </summary>
    byte[] _backupName, _backupStageName;
    int _backupNameLength, _backupStageLength;
    /// <summary>
    /// True while the temporary backup link may exist in the directory. It blocks retirement and
    /// counts as replacement custody until the link is renamed onto the backup name or unlinked.
    /// </summary>
    bool _backupStageOwned;
    /// <summary>
    /// Device and inode of the file being replaced, captured by PrepareReplacement and compared
    /// again before the swap and during reconciliation to tell whether a name still refers to that
    /// file.
    /// </summary>
    ulong _originalDevice, _originalInode;
    /// <summary>
    /// Latest replacement receipt; its State and Step select the next permitted replacement call
    /// and the branch ReconcileReplacement takes.
    /// </summary>
    LinuxReplacementReceipt _replacement;
    /// <summary>
    /// Reserved from the budget at reserve time and held in _control; Initialize reserves the rest
    /// of the mode's quote, which is the quote minus this amount.
    /// </summary>
    public const long ControlBytes = 1024;
    readonly IVoxelAuthorityProofBudget _budget;
    readonly IDisposable _control;
    /// <summary>
    /// _thread is the managed id of the constructing thread, checked on every entry. _callLimit
    /// caps read and write calls in one WriteAndVerify, and _maximumBytes caps its count.
    /// </summary>
    readonly int _pathCapacity, _scratchCapacity, _callLimit, _maximumBytes, _thread;
    /// <summary>
    /// When set, the parent directory is opened on its own and the staged file is created and
    /// removed relative to it, which makes directory fsync and the publication steps possible.
    /// </summary>
    readonly bool _anchored;
    IDisposable _storage;
    byte[] _path, _scratch;
    /// <summary>
    /// Descriptors are -1 when not held. _phase is 0 before the first Begin, otherwise one of the
    /// phase constants below. _closeError keeps the first error from closing the staged file, and
    /// _nameOffset indexes the final path component inside _path.
    /// </summary>
    int _originalFd = -1, _fd = -1, _directoryFd = -1, _phase, _closeError, _nameOffset;
    /// <summary>
    /// First error from closing _directoryFd, kept across retries by CloseOwnedFdOnce.
    /// </summary>
    int _directoryCloseError;
    /// <summary>
    /// All native calls go through this interface: the public reserve paths use
    /// LibcLinuxStagingSyscallOps.Instance, and the testing entry point injects its own.
    /// </summary>
    readonly ILinuxStagingSyscallOps _syscalls;
    IOwnedSaveOutcomeReceiver _outcomeReceiver;
    /// <summary>
    /// Set by AcknowledgePostSyncCloseUncertainty. It switches off both retirement-blocking
    /// properties for the rest of the operation, and Begin clears it.
    /// </summary>
    bool _closeUncertaintyAcknowledged;
    /// <summary>
    /// True when directory entries changed after the last successful fsync of _directoryFd;
    /// retirement does not finish while it is set.
    /// </summary>
    bool _namespaceDirty;
    /// <summary>
    /// Generation number raised by each Begin. Operation handles keep the value they were issued
    /// with, so a handle from an earlier Begin fails Valid; 0 is never accepted.
    /// </summary>
    long _sequence;
    /// <summary>
    /// _started makes Initialize single-shot, _ready marks the buffers as allocated, _busy is held
    /// during every native step, and _created means the staged name exists and must be unlinked on
    /// retirement.
    /// </summary>
    bool _started, _ready, _busy, _disposed, _created;
    /// <summary>
    /// Result of the retirement that reached Retired, returned again by repeat Retire calls for the
    /// same operation.
    /// </summary>
    LinuxFileResult _lastRetirement;
    /// <summary>
    /// Phases advance Prepared, Opened, Verified, turn to Failed on any error, and end at Retired;
    /// Begin accepts only phase 0 or Retired.
    /// </summary>
    const int Prepared = 1, Opened = 2, Verified = 3, Failed = 4, Retired = 5, AtCwd = -100, Flags = 655554;
    const int ErrorNoEntry = 2, ErrorInterrupted = 4, ErrorExists = 17, SymlinkNoFollow = 256, MinimumStatScratch = 144;
    const int DirectoryFlags = 720896, ReadOnlyFileFlags = 657408;
    /// <summary>
    /// The mask and regular-file value are applied to the mode word read from a stat buffer.
    /// RenameNoReplace makes a rename fail when the target exists, and RenameReplace overwrites the
    /// target.
    /// </summary>
    const uint ModeTypeMask = 61440, ModeRegularFile = 32768, RenameNoReplace = 1, RenameReplace = 0;
    const string Libc = "libc.so.6";
    /// <summary>
    /// Storage quote for new-file mode: the plain owned quote plus one aligned 256-byte name
    /// buffer. With path 100 and scratch 144 it is 1352 + 296 = 1648.
    /// </summary>
    public static long QuoteNewFilePublicationBytes(int pathCapacity, int scratchCapacity)
    {
        // Reconciling a publication stats names into _scratch, which needs MinimumStatScratch bytes.
        if (scratchCapacity < MinimumStatScratch)
        {
            throw new ArgumentOutOfRangeException(nameof(scratchCapacity));
        }
        // checked turns any overflow in the sum into an OverflowException instead of a wrapped
        // quote.
        checked
        {
            return QuoteOwnedBytes(pathCapacity, scratchCapacity) + AlignArray(256L);
        }
    }
    /// <summary>
    /// Reserves an anchored instance in new-file mode; ReserveCore checks the capacities and limits
    /// and pays the control reservation.
    /// </summary>
    public static LinuxOwnedFileStaging ReserveNewFilePublication(
        IVoxelAuthorityProofBudget budget, int pathCapacity,
        int scratchCapacity, int maximumCalls, int maximumBytes) =>
        ReserveCore(
            budget, pathCapacity, scratchCapacity, maximumCalls,
            maximumBytes, true, true);
    /// <summary>
    /// By operator precedence the acknowledgement flag guards only the new-file clause, and
    /// ReplacementPreventsRetirement applies its own acknowledgement check. A new-name rename that
    /// is pending confirmation or uncertain stops Retire, SynchronizeDirectory and Dispose from
    /// finishing.
    /// </summary>
    bool PublicationPreventsRetirement =>
        !_closeUncertaintyAcknowledged &&
        (_newFilePublication &&
            (_publication.State == LinuxPublicationState.PendingConfirmation ||
                _publication.State == LinuxPublicationState.Uncertain)) ||
            ReplacementPreventsRetirement;
    /// <summary>
    /// Called by Begin so each operation starts with no stored target name and a None receipt
    /// stamped with the new sequence.
    /// </summary>
    void ResetPublication()
    {
        if (!_newFilePublication)
        {
            return;
        }
        _publicationNameLength = 0;
        _publication = new LinuxPublicationReceipt(
            LinuxPublicationState.None, false, 0, _sequence);
    }
    /// <summary>
    /// Backs Operation.Publication. A stale handle, a call from another thread or a non-new-file
    /// instance gets default instead of an exception.
    /// </summary>
    LinuxPublicationReceipt ReadPublication(long sequence)
    {
        if (!_newFilePublication || sequence == 0 || sequence != _sequence ||
            Thread.CurrentThread.ManagedThreadId != _thread)
        {
            return default;
        }
        return _publication;
    }
    /// <summary>
    /// Unlike Operation.Publication this ignores the sequence and throws when called off the owner
    /// thread, so it reports the stored receipt whatever handle is outstanding.
    /// </summary>
    public LinuxPublicationReceipt LastPublication
    {
        get
        {
            RequireOwner();
            return _publication;
        }
    }
    /// <summary>
    /// Accepts 1 to 255 printable ASCII characters with neither slash, excluding '.' and '..'. The
    /// name is therefore a single directory entry and fits, with its NUL, in a 256-byte buffer.
    /// </summary>
    static bool ValidPublicationName(string name)
    {
        if (name == null || name.Length == 0 || name.Length > 255 ||
            name == "." || name == "..")
        {
            return false;
        }
        for (int a = 0; a < name.Length; a++)
        {
            if (name[a] < 32 || name[a] > 126 || name[a] == '/' ||
                name[a] == '\\')
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Compares a requested name with the stored target character by character, so repeat
    /// RenameNewFile calls are idempotent only for the same name.
    /// </summary>
    bool MatchesPublicationName(string name)
    {
        if (name == null || name.Length != _publicationNameLength)
        {
            return false;
        }
        for (int a = 0; a < name.Length; a++)
        {
            if (name[a] != _publicationName[a])
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Walks the staged file's final component up to its NUL and requires the name to match it
    /// exactly. For /d/slot.tmp, _nameOffset is 3: 'slot.tmp' matches, 'slot' fails inside the
    /// loop, and 'slot.tmpx' fails the final length test.
    /// </summary>
    bool MatchesStagingName(string name)
    {
        int a = 0;
        for (; _path[_nameOffset + a] != 0; a++)
        {
            if (a == name.Length || name[a] != _path[_nameOffset + a])
            {
                return false;
            }
        }
        return a == name.Length;
    }
    /// <summary>
    /// Moves the verified staged file to a new name in the same directory without overwriting
    /// anything. It runs only in Verified on a current handle and returns default otherwise. On
    /// success the receipt stays PendingConfirmation until ConfirmNewFile syncs the directory.
    /// </summary>
    unsafe LinuxPublicationReceipt RenameNewFile(long sequence, string name)
    {
        if (!Valid(sequence) || !_newFilePublication || _phase != Verified)
        {
            return default;
        }
        // After a rename has been attempted, the same name returns the stored receipt unchanged. A
        // different name gets a Rejected receipt that is returned but not stored, so the recorded
        // attempt is kept.
        if (_publication.State != LinuxPublicationState.None)
        {
            if (!MatchesPublicationName(name))
            {
                return new LinuxPublicationReceipt(
                    LinuxPublicationState.Rejected, false, 0, sequence);
            }
            return _publication;
        }
        // The staged name itself is refused as a target, and this rejection is also returned
        // without being stored.
        if (!ValidPublicationName(name) || MatchesStagingName(name))
        {
            return new LinuxPublicationReceipt(
                LinuxPublicationState.Rejected, false, 0, sequence);
        }
        _busy = true;
        try
        {
            // ValidPublicationName limits the name to ASCII of at most 255 characters, so each
            // char fits in one byte and the NUL lands at index name.Length inside the 256-byte
            // buffer.
            for (int a = 0; a < name.Length; a++)
            {
                _publicationName[a] = (byte)name[a];
            }
            _publicationName[name.Length] = 0;
            _publicationNameLength = name.Length;
            // The kernel may commit the rename and then fail reporting;
            // therefore rename entry itself is the latch.
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.Uncertain, true, 0, sequence);
            int result;
            int renameError;
            fixed (byte* staging = _path)
            fixed (byte* publication = _publicationName)
            {
                // Both names resolve against _directoryFd. RenameNoReplace makes an existing
                // target fail with ErrorExists instead of being replaced.
                result = _syscalls.RenameAt2(_directoryFd,
                    (IntPtr)(staging + _nameOffset), _directoryFd,
                    (IntPtr)publication, RenameNoReplace,
                    out renameError);
            }
            // When the error is ErrorExists the receipt becomes Rejected and _created is still
            // set, so Retire can unlink the staged file; any other error stays Uncertain for
            // ReconcileNewPublication.
            if (result != 0)
            {
                // Errors other than an existing target may still be a
                // committed success; retain Uncertain until resolution.
                _publication = new LinuxPublicationReceipt(
                    renameError == ErrorExists
                        ? LinuxPublicationState.Rejected
                        : LinuxPublicationState.Uncertain,
                    true, renameError, sequence);
                EmitPublicationOutcome(_publication, OwnedSaveIoStage.CommitReplace, false);
                return _publication;
            }
            // The staged name no longer exists, so retirement must not unlink it. The moved entry
            // leaves the directory dirty until ConfirmNewFile syncs it.
            _created = false;
            _namespaceDirty = true;
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.PendingConfirmation, true, 0, sequence);
            EmitPublicationOutcome(_publication, OwnedSaveIoStage.SyncDirectory, false);
            return _publication;
        }
        catch (DllNotFoundException)
        {
            // These handlers treat a missing native library or entry point as a rename that never
            // ran, and report Rejected.
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.Rejected, false, 0, sequence);
            EmitPublicationOutcome(_publication, OwnedSaveIoStage.CommitReplace, false);
            return _publication;
        }
        catch (EntryPointNotFoundException)
        {
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.Rejected, false, 0, sequence);
            EmitPublicationOutcome(_publication, OwnedSaveIoStage.CommitReplace, false);
            return _publication;
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Second new-name step: fsyncs the directory so the rename is durable, then closes the staged
    /// file and directory descriptors. A receipt in any state other than PendingConfirmation is
    /// returned unchanged.
    /// </summary>
    LinuxPublicationReceipt ConfirmNewFile(long sequence)
    {
        if (!Valid(sequence) || !_newFilePublication || _phase != Verified)
        {
            return default;
        }
        if (_publication.State != LinuxPublicationState.PendingConfirmation)
        {
            return _publication;
        }
        _busy = true;
        try
        {
            // A failed directory fsync keeps PendingConfirmation, now carrying the error, so the
            // call can be retried.
            if (_syscalls.Fsync(_directoryFd, out int nativeError) != 0)
            {
                _publication = new LinuxPublicationReceipt(
                    LinuxPublicationState.PendingConfirmation, true,
                    nativeError, sequence);
                    EmitPublicationOutcome(_publication, OwnedSaveIoStage.SyncDirectory, false);
                return _publication;
            }
            _namespaceDirty = false;
            // Descriptors are closed only after the directory sync, and each close keeps an
            // earlier recorded error rather than replacing it.
            CloseOwnedFdOnce(ref _fd, out _closeError, _closeError);
            CloseOwnedFdOnce(
                ref _directoryFd, out _directoryCloseError,
                _directoryCloseError);
            // The staged file's close error takes priority. With _closeError 0 and
            // _directoryCloseError 5, close is 5, giving Uncertain and stage CloseDirectory; with
            // both 0 the result is Committed and Completed.
            int close = _closeError != 0
                ? _closeError : _directoryCloseError;
            _publication = new LinuxPublicationReceipt(
                close == 0
                    ? LinuxPublicationState.Committed
                    : LinuxPublicationState.Uncertain,
                true, close, sequence);
            EmitPublicationOutcome(_publication,
                _closeError != 0 ? OwnedSaveIoStage.CloseTemp :
                close != 0 ? OwnedSaveIoStage.CloseDirectory : OwnedSaveIoStage.Completed,
                false);
            return _publication;
        }
        catch (DllNotFoundException)
        {
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.Uncertain, true, 0, sequence);
            return _publication;
        }
        catch (EntryPointNotFoundException)
        {
            _publication = new LinuxPublicationReceipt(
                LinuxPublicationState.Uncertain, true, 0, sequence);
            return _publication;
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Resolves an Uncertain new-name receipt by statting both names through _directoryFd without
    /// following a final symlink. Other states are returned unchanged, and every path that reaches
    /// the inspection emits a recovery outcome.
    /// </summary>
    unsafe LinuxPublicationReceipt ReconcileNewPublication(long sequence)
    {
        if (!Valid(sequence) || !_newFilePublication || _phase != Verified)
        {
            return default;
        }
        if (_publication.State != LinuxPublicationState.Uncertain)
        {
            return _publication;
        }
        _busy = true;
        try
        {
            // Once ConfirmNewFile has closed the directory descriptor the names can no longer be
            // checked here, so the receipt stays Uncertain; AcknowledgePostSyncCloseUncertainty
            // covers that case.
            if (_directoryFd >= 0)
            {
                fixed (byte* staging = _path)
                fixed (byte* publication = _publicationName)
                {
                    bool stagingPresent = StatName(
                        staging + _nameOffset, out _, out _, out uint stagingMode, out int stagingError);
                    bool publicationPresent = StatName(
                        publication, out _, out _, out uint publicationMode,
                        out int publicationError);
                    // Target present as a regular file and staged name definitely absent: the
                    // rename took effect, so the receipt goes back to PendingConfirmation and
                    // needs ConfirmNewFile.
                    if (publicationPresent &&
                        (publicationMode & ModeTypeMask) ==
                            ModeRegularFile &&
                        !stagingPresent &&
                        stagingError == ErrorNoEntry)
                    {
                        _created = false;
                        _namespaceDirty = true;
                        _publication = new LinuxPublicationReceipt(
                            LinuxPublicationState.PendingConfirmation,
                            true, 0, sequence);
                        EmitPublicationOutcome(_publication, OwnedSaveIoStage.Reconcile, true);
                        return _publication;
                    }
                    // Target definitely absent and staged file still present: the rename did not
                    // happen. The staged name is marked for unlinking on retirement, and the
                    // attempt is Rejected with its original native error.
                    if (!publicationPresent &&
                        publicationError == ErrorNoEntry &&
                        stagingPresent &&
                        (stagingMode & ModeTypeMask) ==
                            ModeRegularFile)
                    {
                        _created = true;
                        _publication = new LinuxPublicationReceipt(
                            LinuxPublicationState.Rejected,
                            true, _publication.NativeError, sequence);
                        EmitPublicationOutcome(_publication, OwnedSaveIoStage.Reconcile, true);
                        return _publication;
                    }
                }
            }
            // Any other mix, including stat errors other than ErrorNoEntry, leaves the receipt
            // Uncertain.
            EmitPublicationOutcome(_publication, OwnedSaveIoStage.Reconcile, true);
            return _publication;
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Lets an operation finish when the rename or swap has already been synced but a later close
    /// reported an error, so there is nothing left to reconcile. All custody must be released
    /// first; then _closeUncertaintyAcknowledged is set and retirement is no longer blocked.
    /// </summary>
    LinuxFileResult AcknowledgePostSyncCloseUncertainty(long sequence)
    {
        if (!Valid(sequence) || _phase != Verified)
        {
            return Invalid();
        }
        if (!_newFilePublication && !_replacementPublication)
        {
            return Invalid();
        }
        // Anything still held returns RetirementPending rather than Invalid, which tells the
        // caller to finish cleanup first.
        if (_namespaceDirty || _created || _fd >= 0 || _originalFd >= 0 ||
            _directoryFd >= 0 || _backupStageOwned)
        {
            return new LinuxFileResult(LinuxFileCode.RetirementPending, 0, 0, 0);
        }
        if (_newFilePublication &&
            _publication.State != LinuxPublicationState.Uncertain)
        {
            return Invalid();
        }
        // For replacement, only an Uncertain receipt whose step compares at or above
        // CloseCandidate qualifies.
        if (_replacementPublication &&
            (_replacement.State != LinuxReplacementState.Uncertain ||
                _replacement.Step < LinuxReplacementStep.CloseCandidate))
        {
            return Invalid();
        }
        _closeUncertaintyAcknowledged = true;
        // Success still carries the directory close error and the staged file close error, so the
        // caller keeps seeing them.
        return new LinuxFileResult(
            LinuxFileCode.Success, _directoryCloseError, 0, _closeError);
    }
    /// <summary>
    /// A replacement blocks retirement while the backup or the swap waits for its directory sync or
    /// is Uncertain, unless acknowledged; BackupReady does not block.
    /// </summary>
    bool ReplacementPreventsRetirement =>
        !_closeUncertaintyAcknowledged &&
        _replacementPublication &&
        (_replacement.State == LinuxReplacementState.BackupPendingSync ||
            _replacement.State == LinuxReplacementState.PendingConfirmation ||
            _replacement.State == LinuxReplacementState.Uncertain);
    /// <summary>
    /// True while the original file's read descriptor is open or the temporary backup link may
    /// exist; Dispose treats it as custody that RetireCore must release.
    /// </summary>
    bool ReplacementHasCustody =>
        _replacementPublication &&
        (_originalFd >= 0 || _backupStageOwned);
    /// <summary>
    /// Adds two more aligned 256-byte buffers to the new-file quote. With path 100 and scratch 144
    /// it is 1648 + 2 × 296 = 2240.
    /// </summary>
    public static long QuoteReplacementPublicationBytes(
        int pathCapacity, int scratchCapacity)
    {
        if (scratchCapacity < MinimumStatScratch)
        {
            throw new ArgumentOutOfRangeException(nameof(scratchCapacity));
        }
        checked
        {
            // Candidate custody + current/backup/backup-stage names.
            return QuoteNewFilePublicationBytes(pathCapacity, scratchCapacity) +
                2 * AlignArray(256L);
        }
    }
    public static LinuxOwnedFileStaging ReserveReplacementPublication(
        IVoxelAuthorityProofBudget budget, int pathCapacity,
        int scratchCapacity, int maximumCalls, int maximumBytes)
    {
        // Called only so that invalid capacities throw before any budget is reserved; its value is
        // discarded.
        QuoteReplacementPublicationBytes(pathCapacity, scratchCapacity);
        return ReserveCore(
            budget, pathCapacity, scratchCapacity, maximumCalls,
            maximumBytes, true, false, true);
    }
    /// <summary>
    /// Clears all three name lengths and the receipt at Begin; the buffers themselves are reused.
    /// </summary>
    void ResetReplacement()
    {
        if (!_replacementPublication)
        {
            return;
        }
        _publicationNameLength = _backupNameLength = _backupStageLength = 0;
        _replacement = new LinuxReplacementReceipt(
            LinuxReplacementState.None, LinuxReplacementStep.None,
            false, false, false, 0, _sequence);
    }
    /// <summary>
    /// Overwrites _replacement with the given state, step and error, stamped with the current
    /// sequence. The three flags keep their previous values unless passed. It returns the stored
    /// receipt, so the catch blocks can return it directly.
    /// </summary>
    LinuxReplacementReceipt ReplacementFact(
        LinuxReplacementState state, LinuxReplacementStep step, int error = 0,
        bool? linked = null, bool? backup = null, bool? current = null) =>
        _replacement = new LinuxReplacementReceipt(
            state, step, linked ?? _replacement.BackupLinked,
            backup ?? _replacement.BackupInstalled,
            current ?? _replacement.CurrentRenamed, error, _sequence);
    /// <summary>
    /// Builds a Rejected receipt for bad or mismatched names without storing it, so an attempt
    /// already in progress keeps its recorded state.
    /// </summary>
    LinuxReplacementReceipt RejectedReplacement(long sequence) =>
        new LinuxReplacementReceipt(
            LinuxReplacementState.Rejected, LinuxReplacementStep.Preflight,
            _replacement.BackupLinked, _replacement.BackupInstalled,
            _replacement.CurrentRenamed, 0, sequence);
    /// <summary>
    /// Same guard as ReadPublication, applied to replacement receipts.
    /// </summary>
    LinuxReplacementReceipt ReadReplacement(long sequence)
    {
        if (!_replacementPublication || sequence == 0 ||
            sequence != _sequence ||
            Thread.CurrentThread.ManagedThreadId != _thread)
        {
            return default;
        }
        return _replacement;
    }
    /// <summary>
    /// Throws off the owner thread and otherwise returns the stored receipt, whichever handle is
    /// current.
    /// </summary>
    public LinuxReplacementReceipt LastReplacement
    {
        get { RequireOwner(); return _replacement; }
    }
    /// <summary>
    /// Callers must validate the name with ValidPublicationName first, so it fits the 256-byte
    /// buffer with its terminator.
    /// </summary>
    static void CopyName(string name, byte[] target)
    {
        for (int a = 0; a < name.Length; a++) target[a] = (byte)name[a];
        target[name.Length] = 0;
    }
    /// <summary>
    /// Character-by-byte equality with a stored name of the given length; null never matches.
    /// </summary>
    static bool SameName(string name, byte[] target, int length)
    {
        if (name == null || name.Length != length) return false;
        for (int a = 0; a < length; a++) if (name[a] != target[a]) return false;
        return true;
    }
    /// <summary>
    /// fstatat relative to _directoryFd, without following a final symlink, into _scratch. Device
    /// is read at offset 0, inode at 8 and the mode word at 24. On failure the outputs are zeroed
    /// and error holds the native code. The call overwrites _scratch.
    /// </summary>
    unsafe bool StatName(
        byte* name, out ulong device, out ulong inode, out uint mode,
        out int error)
    {
        fixed (byte* buffer = _scratch)
        {
            if (_syscalls.FstatAt(_directoryFd, (IntPtr)name,
                    (IntPtr)buffer, SymlinkNoFollow,
                    out error) != 0)
            {
                device = inode = 0;
                mode = 0;
                return false;
            }
            device = (ulong)Marshal.ReadInt64((IntPtr)buffer);
            inode = (ulong)Marshal.ReadInt64((IntPtr)(buffer + 8));
            mode = (uint)Marshal.ReadInt32((IntPtr)(buffer + 24));
            return true;
        }
    }
    /// <summary>
    /// Preflight and backup before replacing an existing file. It checks the names, records the
    /// current file's identity, opens and syncs it, hard-links it under the temporary name and
    /// renames that link over the backup name. It ends in BackupPendingSync, and ConfirmBackup must
    /// follow before ReplaceCurrent.
    /// </summary>
    unsafe LinuxReplacementReceipt PrepareReplacement(
        long sequence, string current, string backup, string temporaryBackup)
    {
        if (!Valid(sequence) || !_replacementPublication || _phase != Verified)
        {
            return default;
        }
        // A second call with the same three names returns the stored receipt; any other triple
        // gets an unstored Rejected receipt.
        if (_replacement.State != LinuxReplacementState.None)
        {
            return SameName(current, _publicationName, _publicationNameLength) &&
                SameName(backup, _backupName, _backupNameLength) &&
                SameName(temporaryBackup, _backupStageName, _backupStageLength)
                    ? _replacement
                    : RejectedReplacement(sequence);
        }
        // All three names must be valid, pairwise distinct and different from the staged file's
        // name.
        if (!ValidPublicationName(current) || !ValidPublicationName(backup) ||
            !ValidPublicationName(temporaryBackup) || current == backup ||
            current == temporaryBackup || backup == temporaryBackup ||
            MatchesStagingName(current) || MatchesStagingName(backup) ||
            MatchesStagingName(temporaryBackup))
        {
            return RejectedReplacement(sequence);
        }
        _busy = true;
        // step records how far the sequence got, so the native-support catch blocks report the
        // step that was in progress.
        LinuxReplacementStep step = LinuxReplacementStep.Preflight;
        try
        {
            CopyName(current, _publicationName);
            _publicationNameLength = current.Length;
            CopyName(backup, _backupName);
            _backupNameLength = backup.Length;
            CopyName(temporaryBackup, _backupStageName);
            _backupStageLength = temporaryBackup.Length;
            fixed (byte* cur = _publicationName, old = _backupName,
                         temp = _backupStageName, scratch = _scratch)
            {
                // The current name must exist as a regular file; its device and inode become the
                // identity checked in later steps.
                if (!StatName(cur, out ulong device, out ulong inode,
                        out uint mode, out int statusError) ||
                    (mode & ModeTypeMask) != ModeRegularFile)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step, statusError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                _originalDevice = device;
                _originalInode = inode;
                // An existing backup must also be a regular file, since it will be overwritten
                // later. A missing backup is accepted, and any other stat error rejects.
                if (StatName(old, out _, out _, out mode, out statusError))
                {
                    if ((mode & ModeTypeMask) != ModeRegularFile)
                    {
                        ReplacementFact(
                            LinuxReplacementState.Rejected, step);
                        EmitReplacementOutcome(_replacement, false);
                        return _replacement;
                    }
                }
                else if (statusError != ErrorNoEntry)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step, statusError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // Opens the current file read-only. From here on a rejection leaves _originalFd
                // open, and RetireReplacementPrefix closes it during retirement.
                _originalFd = _syscalls.OpenAt(
                    _directoryFd, (IntPtr)cur,
                    ReadOnlyFileFlags, 0,
                    out int openError);
                if (_originalFd < 0)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step, openError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // fstat on the new descriptor must show the same device, inode and regular type
                // that the name showed, confirming the opened file is the one just checked.
                if (_syscalls.Fstat(_originalFd, (IntPtr)scratch, out openError) != 0)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step, openError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                if (Marshal.ReadInt64((IntPtr)scratch) != (long)_originalDevice ||
                    Marshal.ReadInt64((IntPtr)(scratch + 8)) != (long)_originalInode ||
                    (((uint)Marshal.ReadInt32((IntPtr)(scratch + 24)) &
                        ModeTypeMask) != ModeRegularFile))
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // The original's data is synced before it becomes the backup.
                if (_syscalls.Fsync(_originalFd, out openError) != 0)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected, step, openError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                step = LinuxReplacementStep.LinkBackup;
                // As with the new-name rename, the receipt is set to Uncertain before linking, so
                // a failure inside the call leaves it unresolved rather than clean.
                ReplacementFact(LinuxReplacementState.Uncertain, step);
                if (_syscalls.LinkAt(_directoryFd, (IntPtr)cur, _directoryFd,
                        (IntPtr)temp, 0, out openError) != 0)
                {
                    // ErrorExists means the temporary name was already taken and no link was made,
                    // so the result is Rejected. Other errors may hide a created link and stay
                    // Uncertain for ReconcileReplacement.
                    ReplacementFact(
                        openError == ErrorExists
                            ? LinuxReplacementState.Rejected
                            : LinuxReplacementState.Uncertain, step,
                        openError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // The temporary link now exists, which adds custody and dirties the directory.
                _backupStageOwned = true;
                _namespaceDirty = true;
                step = LinuxReplacementStep.InstallBackup;
                ReplacementFact(
                    LinuxReplacementState.Uncertain, step, 0, linked: true);
                // Renames the temporary link onto the backup name, replacing any earlier backup.
                if (_syscalls.RenameAt2(_directoryFd, (IntPtr)temp, _directoryFd,
                        (IntPtr)old, RenameReplace,
                        out openError) != 0)
                {
                    ReplacementFact(
                        LinuxReplacementState.Uncertain, step, openError);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // The temporary name was consumed by the rename, and the backup name now points at
                // the original file, waiting for a directory sync.
                _backupStageOwned = false;
                _namespaceDirty = true;
                ReplacementFact(
                    LinuxReplacementState.BackupPendingSync,
                    LinuxReplacementStep.SyncBackup,
                    backup: true);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
        }
        catch (DllNotFoundException)
        {
            // Missing native support leaves the step that was running as Uncertain.
            return ReplacementFact(
                LinuxReplacementState.Uncertain, step, 0);
        }
        catch (EntryPointNotFoundException)
        {
            return ReplacementFact(
                LinuxReplacementState.Uncertain, step, 0);
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Makes the backup rename durable by fsyncing the directory. A failure keeps BackupPendingSync
    /// so it can be retried; success moves to BackupReady, which ReplaceCurrent requires.
    /// </summary>
    LinuxReplacementReceipt ConfirmBackup(long sequence)
    {
        if (!Valid(sequence) || !_replacementPublication || _phase != Verified)
        {
            return default;
        }
        if (_replacement.State != LinuxReplacementState.BackupPendingSync)
        {
            return _replacement;
        }
        _busy = true;
        try
        {
            if (_syscalls.Fsync(_directoryFd, out int error) != 0)
            {
                ReplacementFact(
                    LinuxReplacementState.BackupPendingSync,
                    LinuxReplacementStep.SyncBackup, error);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
            _namespaceDirty = false;
            ReplacementFact(LinuxReplacementState.BackupReady,
                LinuxReplacementStep.SyncBackup);
            EmitReplacementOutcome(_replacement, false);
            return _replacement;
        }
        catch (DllNotFoundException)
        {
            return ReplacementFact(LinuxReplacementState.Uncertain,
                LinuxReplacementStep.SyncBackup);
        }
        catch (EntryPointNotFoundException)
        {
            return ReplacementFact(LinuxReplacementState.Uncertain,
                LinuxReplacementStep.SyncBackup);
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Swaps the verified staged file over the current name. It runs only from BackupReady; other
    /// states are returned unchanged.
    /// </summary>
    unsafe LinuxReplacementReceipt ReplaceCurrent(long sequence)
    {
        if (!Valid(sequence) || !_replacementPublication || _phase != Verified)
        {
            return default;
        }
        if (_replacement.State != LinuxReplacementState.BackupReady)
        {
            return _replacement;
        }
        _busy = true;
        try
        {
            fixed (byte* cur = _publicationName, staging = _path)
            {
                // The current name must still be the regular file recorded at preflight. If it was
                // replaced or removed in between, the swap is Rejected with step Preflight and the
                // installed backup remains.
                if (!StatName(cur, out ulong device, out ulong inode,
                        out uint mode, out int error) ||
                    (mode & ModeTypeMask) != ModeRegularFile ||
                    device != _originalDevice || inode != _originalInode)
                {
                    ReplacementFact(
                        LinuxReplacementState.Rejected,
                        LinuxReplacementStep.Preflight, error);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // Set to Uncertain before the rename, as in the other native steps.
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.RenameCurrent);
                // RenameReplace overwrites the current name with the staged file; any failure
                // stays Uncertain at RenameCurrent for reconciliation.
                if (_syscalls.RenameAt2(_directoryFd, (IntPtr)(staging + _nameOffset),
                        _directoryFd, (IntPtr)cur,
                        RenameReplace, out error) != 0)
                {
                    ReplacementFact(
                        LinuxReplacementState.Uncertain,
                        LinuxReplacementStep.RenameCurrent, error);
                    EmitReplacementOutcome(_replacement, false);
                    return _replacement;
                }
                // The staged name is gone and the current name now refers to the new file; the
                // directory sync in ConfirmReplacement completes the swap.
                _created = false;
                _namespaceDirty = true;
                ReplacementFact(LinuxReplacementState.PendingConfirmation,
                    LinuxReplacementStep.SyncCurrent, current: true);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
        }
        catch (DllNotFoundException)
        {
            return ReplacementFact(
                LinuxReplacementState.Uncertain,
                LinuxReplacementStep.RenameCurrent);
        }
        catch (EntryPointNotFoundException)
        {
            return ReplacementFact(
                LinuxReplacementState.Uncertain,
                LinuxReplacementStep.RenameCurrent);
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Syncs the directory after the swap, then closes the staged file, original and directory
    /// descriptors. A failed sync keeps PendingConfirmation; a close error gives Uncertain at the
    /// matching close step, which AcknowledgePostSyncCloseUncertainty can then clear.
    /// </summary>
    LinuxReplacementReceipt ConfirmReplacement(long sequence)
    {
        if (!Valid(sequence) || !_replacementPublication || _phase != Verified)
        {
            return default;
        }
        if (_replacement.State != LinuxReplacementState.PendingConfirmation)
        {
            return _replacement;
        }
        _busy = true;        LinuxReplacementStep step = LinuxReplacementStep.SyncCurrent;
        try
        {
            if (_syscalls.Fsync(_directoryFd, out int error) != 0)
            {
                ReplacementFact(
                    LinuxReplacementState.PendingConfirmation, step, error);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
            _namespaceDirty = false;
            // All three closes run before any error is checked, so every descriptor is released
            // even when an earlier close fails.
            CloseOwnedFdOnce(ref _fd, out _closeError, _closeError);
            CloseOwnedFdOnce(ref _originalFd, out int originalError);
            CloseOwnedFdOnce(
                ref _directoryFd, out _directoryCloseError,
                _directoryCloseError);
            // Errors are reported in order: staged file, then original, then directory. With
            // original error 9 and directory error 5 the result is CloseOriginal carrying 9.
            if (_closeError != 0)
            {
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.CloseCandidate, _closeError);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
            if (originalError != 0)
            {
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.CloseOriginal, originalError);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
            if (_directoryCloseError != 0)
            {
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.CloseDirectory,
                    _directoryCloseError);
                EmitReplacementOutcome(_replacement, false);
                return _replacement;
            }
            ReplacementFact(LinuxReplacementState.Committed,
                LinuxReplacementStep.CloseDirectory);
            EmitReplacementOutcome(_replacement, false);
            return _replacement;
        }
        catch (DllNotFoundException)
        {
            return ReplacementFact(
                LinuxReplacementState.Uncertain, step); 
        }
        catch (EntryPointNotFoundException)
        {
            return ReplacementFact(
                LinuxReplacementState.Uncertain, step); 
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// Resolves an Uncertain replacement by inspecting the names involved in the interrupted step.
    /// Other states pass through unchanged, and every return emits a recovery outcome. Without a
    /// directory descriptor, or for the close steps, nothing is inspected and Uncertain remains.
    /// </summary>
    unsafe LinuxReplacementReceipt ReconcileReplacement(long sequence)
    {
        if (!Valid(sequence) || !_replacementPublication || _phase != Verified)
        {
            return default;
        }
        if (_replacement.State != LinuxReplacementState.Uncertain)
        {
            return _replacement;
        }
        _busy = true;
        try
        {
            if (_directoryFd >= 0)
            {
                fixed (byte* cur = _publicationName, old = _backupName,
                             backupStage = _backupStageName, staging = _path)
                {
                    // Interrupted link: if the temporary name exists it is treated as the link,
                    // marked as custody and unlinked. Once it is gone, the attempt is Rejected
                    // with the backup not linked.
                    if (_replacement.Step == LinuxReplacementStep.LinkBackup)
                    {
                        if (StatName(
                                backupStage, out _, out _, out _, out int backupStageError))
                        {
                            _backupStageOwned = true;
                            _namespaceDirty = true;
                            // A removal that fails with anything but ErrorNoEntry keeps custody
                            // and Uncertain, so reconciliation can be repeated.
                            if (_syscalls.UnlinkAt(_directoryFd,
                                    (IntPtr)backupStage, 0, out int removeError) != 0 &&
                                removeError != ErrorNoEntry)
                            {
                                ReplacementFact(
                                    LinuxReplacementState.Uncertain,
                                    LinuxReplacementStep.LinkBackup, removeError,
                                    linked: true);
                                EmitReplacementOutcome(_replacement, true);
                                return _replacement;
                            }
                            _backupStageOwned = false;
                        }
                        else if (backupStageError != ErrorNoEntry)
                        {
                            // A stat error other than absence gives no answer, so Uncertain stays.
                            ReplacementFact(
                                LinuxReplacementState.Uncertain,
                                LinuxReplacementStep.LinkBackup, backupStageError);
                            EmitReplacementOutcome(_replacement, true);
                            return _replacement;
                        }
                        // If an unlink was done, _namespaceDirty stays set and retirement syncs
                        // the directory.
                        ReplacementFact(
                            LinuxReplacementState.Rejected, LinuxReplacementStep.LinkBackup,
                            _replacement.NativeError, linked: false);
                        EmitReplacementOutcome(_replacement, true);
                        return _replacement;
                    }
                    // Interrupted backup install: a missing temporary name and a backup name that
                    // points at the recorded original mean the rename happened, so the receipt
                    // returns to BackupPendingSync.
                    if (_replacement.Step == LinuxReplacementStep.InstallBackup)
                    {
                        bool stagingPresent = StatName(backupStage, out _, out _, out _, out int stagingError);
                        bool oldPresent = StatName(
                            old, out ulong oldDevice, out ulong oldInode,
                            out uint oldMode, out int oldError);
                        if (!stagingPresent &&
                            stagingError == ErrorNoEntry &&
                            oldPresent &&
                            (oldMode & ModeTypeMask) == ModeRegularFile &&
                            oldDevice == _originalDevice &&
                            oldInode == _originalInode)
                        {
                            _backupStageOwned = false;
                            _namespaceDirty = true;
                            ReplacementFact(
                                LinuxReplacementState.BackupPendingSync,
                                LinuxReplacementStep.SyncBackup,
                                linked: true, backup: true);
                            EmitReplacementOutcome(_replacement, true);
                            return _replacement;
                        }
                        // Temporary name still present: it is removed and the install is Rejected.
                        // If the removal fails with another error, custody stays set and control
                        // falls through to leave Uncertain.
                        if (stagingPresent)
                        {
                            _backupStageOwned = true;
                            _namespaceDirty = true;
                            if (_syscalls.UnlinkAt(_directoryFd,
                                    (IntPtr)(backupStage), 0, out int removeError) == 0 ||
                                removeError == ErrorNoEntry)
                            {
                                _backupStageOwned = false;
                                ReplacementFact(
                                    LinuxReplacementState.Rejected,
                                    LinuxReplacementStep.InstallBackup,
                                    _replacement.NativeError);
                                EmitReplacementOutcome(_replacement, true);
                                return _replacement;
                            }
                        }
                    }
                    // Interrupted swap: a missing staged name and a current name pointing at a
                    // different regular file mean the staged file was moved into place.
                    if (_replacement.Step == LinuxReplacementStep.RenameCurrent)
                    {
                        bool stagingPresent = StatName(
                            staging + _nameOffset, out _, out _,
                            out uint stagingMode, out int stagingError);
                        bool currentPresent = StatName(
                            cur, out ulong currentDevice, out ulong currentInode,
                            out uint currentMode, out int currentError);
                        if (!stagingPresent && stagingError == ErrorNoEntry &&
                            currentPresent &&
                            (currentMode & ModeTypeMask) == ModeRegularFile)
                        {
                            if (currentDevice != _originalDevice ||
                                currentInode != _originalInode)
                            {
                                _created = false;
                                _namespaceDirty = true;
                                ReplacementFact(
                                    LinuxReplacementState.PendingConfirmation,
                                    LinuxReplacementStep.SyncCurrent,
                                    current: true);
                                EmitReplacementOutcome(_replacement, true);
                                return _replacement;
                            }
                        }
                        // Staged file still present and current name still the original: no swap
                        // occurred. The staged file goes back to retirement's care and the attempt
                        // is Rejected.
                        if (stagingPresent &&
                            (stagingMode & ModeTypeMask) == ModeRegularFile &&
                            currentPresent && currentDevice == _originalDevice &&
                            currentInode == _originalInode)
                        {
                            _created = true;
                            ReplacementFact(
                                LinuxReplacementState.Rejected,
                                LinuxReplacementStep.RenameCurrent,
                                _replacement.NativeError,
                                current: false);
                            EmitReplacementOutcome(_replacement, true);
                            return _replacement;
                        }
                    }
                }
            }
            // Any other combination leaves the receipt Uncertain.
            EmitReplacementOutcome(_replacement, true);
            return _replacement;
        }
        finally
        {
            _busy = false;
        }
    }
    /// <summary>
    /// First part of retirement in replacement mode. It refuses while the replacement blocks
    /// retirement or the temporary link may exist, then closes the original's descriptor. A close
    /// error turns the receipt Uncertain at CloseOriginal and keeps retirement pending. Outside
    /// replacement mode it returns true at once.
    /// </summary>
    bool RetireReplacementPrefix()
    {
        if (!_replacementPublication)
        {
            return true;
        }
        if (ReplacementPreventsRetirement || _backupStageOwned)
        {
            return false;
        }
        if (_originalFd >= 0)
        {
            try
            {
                CloseOwnedFdOnce(ref _originalFd, out int closeError);
                if (closeError != 0)
                {
                    ReplacementFact(LinuxReplacementState.Uncertain,
                        LinuxReplacementStep.CloseOriginal,
                        closeError);
                    EmitReplacementOutcome(_replacement, false);
                    return false;
                }
            }
            catch (DllNotFoundException)
            {
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.CloseOriginal);
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                ReplacementFact(LinuxReplacementState.Uncertain,
                    LinuxReplacementStep.CloseOriginal);
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Replaces the receiver used for outcome receipts; null turns emission off. It is refused
    /// while busy, so a callback cannot swap the receiver during a step.
    /// </summary>
    public void AttachOutcomeReceiver(IOwnedSaveOutcomeReceiver receiver)
    {
        RequireOwner();
        if (_disposed || _busy)
        {
            throw new InvalidOperationException("Staging owner unavailable.");
        }
        _outcomeReceiver = receiver;
    }
    /// <summary>
    /// Same checks as the public reserve paths, but support is decided by the injected backend's
    /// IsAbiSupported, the mode flags are explicit and a receiver can be supplied. The quote for
    /// the chosen mode is computed only to validate the capacities.
    /// </summary>
    internal static LinuxOwnedFileStaging ReserveWithSyscallsForTesting(
        IVoxelAuthorityProofBudget budget, int pathCapacity,
        int scratchCapacity, int maximumCalls, int maximumBytes,
        bool anchored, bool newFilePublication, bool replacementPublication,
        ILinuxStagingSyscallOps syscalls,
        IOwnedSaveOutcomeReceiver receiver = null)
    {
        if (budget == null) throw new ArgumentNullException(nameof(budget));
        if (syscalls == null) throw new ArgumentNullException(nameof(syscalls));
        if (replacementPublication)
        {
            QuoteReplacementPublicationBytes(pathCapacity, scratchCapacity);
        }
        else if (newFilePublication)
        {
            QuoteNewFilePublicationBytes(pathCapacity, scratchCapacity);
        }
        else
        {
            QuoteOwnedBytes(pathCapacity, scratchCapacity);
        }
        // Limits are 1 to 65,536 calls and 0 to 67,108,864 bytes; a fault in either throws under
        // the maximumCalls parameter name.
        if (maximumCalls < 1 || maximumCalls > 65_536 || maximumBytes < 0 ||
            maximumBytes > 67_108_864) throw new ArgumentOutOfRangeException(nameof(maximumCalls));
        if (!syscalls.IsAbiSupported) throw new PlatformNotSupportedException("Staging syscall backend is not supported.");
        // A null reservation from the budget counts as a refusal.
        IDisposable control = budget.ReserveAuthorityProof(ControlBytes)
            ?? throw new InvalidOperationException("Original control payment required.");
        return new LinuxOwnedFileStaging(
            budget, control, pathCapacity, scratchCapacity, maximumCalls,
            maximumBytes, anchored, newFilePublication, replacementPublication, syscalls, receiver);
    }
    /// <summary>
    /// Snapshot of what the instance still holds, attached to every receipt.
    /// </summary>
    OwnedSaveCustodyFlags CurrentCustodyFlags()
    {
        OwnedSaveCustodyFlags flags = OwnedSaveCustodyFlags.None;
        if (_fd >= 0) flags |= OwnedSaveCustodyFlags.TempHandleOpen;
        if (_created) flags |= OwnedSaveCustodyFlags.TempFilePresent;
        if (_originalFd >= 0) flags |= OwnedSaveCustodyFlags.OriginalHandleOpen;
        if (_directoryFd >= 0) flags |= OwnedSaveCustodyFlags.DirectoryHandleOpen;
        if (_backupStageOwned) flags |= OwnedSaveCustodyFlags.BackupStagePresent;
        if (_namespaceDirty) flags |= OwnedSaveCustodyFlags.NamespaceDirty;
        return flags;
    }
    /// <summary>
    /// Announces a new operation with Reserved status.
    /// </summary>
    void EmitStagingReserved(long sequence)
    {
        if (_outcomeReceiver == null)
        {
            return;
        }
        OwnedSaveIoReceipt receipt = new OwnedSaveIoReceipt(
            sequence, OwnedSaveOutcomeStatus.Reserved,
            OwnedSaveIoStage.ReserveOperation, OwnedSaveIoError.None, 0, 0,
            0L, 0L, false, false, false, CurrentCustodyFlags());
        // Exceptions from the receiver are discarded, so Begin still returns its Operation.
        try
        {
            _outcomeReceiver.OnOperationReserved(receipt);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Maps a publication receipt to a receipt for the receiver. Receipts from reconciliation go
    /// through NotifyRecovery, all others through NotifyOutcome.
    /// </summary>
    void EmitPublicationOutcome(
        in LinuxPublicationReceipt receipt, OwnedSaveIoStage stage,
        bool isRecovery)
    {
        if (_outcomeReceiver == null)
        {
            return;
        }
        // PendingConfirmation is reported as FailedRetained. Committed and Rejected become their
        // Recovered forms when they come from reconciliation; for example, a Rejected result from
        // ReconcileNewPublication reports RecoveredRolledBack.
        OwnedSaveOutcomeStatus status = receipt.State switch
        {
            LinuxPublicationState.Committed => isRecovery
                ? OwnedSaveOutcomeStatus.RecoveredCommitted
                : OwnedSaveOutcomeStatus.Committed,
            LinuxPublicationState.Rejected => isRecovery
                ? OwnedSaveOutcomeStatus.RecoveredRolledBack
                : OwnedSaveOutcomeStatus.RejectedClean,
            LinuxPublicationState.Uncertain => OwnedSaveOutcomeStatus.Uncertain,
            LinuxPublicationState.PendingConfirmation => OwnedSaveOutcomeStatus.FailedRetained,
            _ => OwnedSaveOutcomeStatus.None,
        };
        // The close-error slot carries _closeError, or _directoryCloseError when _closeError is 0.
        OwnedSaveIoReceipt ioReceipt = new OwnedSaveIoReceipt(
            receipt.Generation, status, stage, OwnedSaveIoError.None,
            receipt.NativeError, _closeError != 0 ? _closeError : _directoryCloseError, 0, 0,
            receipt.RenameAttempted, false, receipt.IsCommitted,
            CurrentCustodyFlags());
        if (isRecovery)
        {
            OwnedSaveIoCustodyHost.NotifyRecovery(_outcomeReceiver, ioReceipt);
            return;
        }
        OwnedSaveIoCustodyHost.NotifyOutcome(_outcomeReceiver, ioReceipt);
    }
    /// <summary>
    /// Replacement counterpart of EmitPublicationOutcome: the receipt's step picks the stage and
    /// its state picks the status.
    /// </summary>
    void EmitReplacementOutcome(
        in LinuxReplacementReceipt receipt, bool isRecovery)
    {
        if (_outcomeReceiver == null)
        {
            return;
        }
        OwnedSaveIoStage stage = receipt.Step switch
        {
            LinuxReplacementStep.Preflight => OwnedSaveIoStage.Preflight,
            LinuxReplacementStep.LinkBackup => OwnedSaveIoStage.LinkBackup,
            LinuxReplacementStep.InstallBackup => OwnedSaveIoStage.InstallBackup,
            LinuxReplacementStep.SyncBackup => OwnedSaveIoStage.SyncBackup,
            LinuxReplacementStep.RenameCurrent => OwnedSaveIoStage.CommitReplace,
            LinuxReplacementStep.SyncCurrent => OwnedSaveIoStage.SyncDirectory,
            LinuxReplacementStep.CloseCandidate => OwnedSaveIoStage.CloseTemp,
            LinuxReplacementStep.CloseOriginal => OwnedSaveIoStage.CloseOriginal,
            LinuxReplacementStep.CloseDirectory => OwnedSaveIoStage.CloseDirectory,
            _ => OwnedSaveIoStage.None,
        };
        // BackupPendingSync, BackupReady and PendingConfirmation all report FailedRetained.
        OwnedSaveOutcomeStatus status = receipt.State switch
        {
            LinuxReplacementState.Committed => isRecovery
                ? OwnedSaveOutcomeStatus.RecoveredCommitted
                : OwnedSaveOutcomeStatus.Committed,
            LinuxReplacementState.Rejected => isRecovery
                ? OwnedSaveOutcomeStatus.RecoveredRolledBack
                : OwnedSaveOutcomeStatus.RejectedClean,
            LinuxReplacementState.Uncertain => OwnedSaveOutcomeStatus.Uncertain,
            LinuxReplacementState.BackupPendingSync => OwnedSaveOutcomeStatus.FailedRetained,
            LinuxReplacementState.BackupReady => OwnedSaveOutcomeStatus.FailedRetained,
            LinuxReplacementState.PendingConfirmation => OwnedSaveOutcomeStatus.FailedRetained,
            _ => OwnedSaveOutcomeStatus.None,
        };
        // Rename-attempted is true once the current name was swapped or while the swap step is in
        // progress. BackupInstalled and CurrentRenamed fill the next two flags, where the
        // publication path passes false and IsCommitted.
        OwnedSaveIoReceipt ioReceipt = new OwnedSaveIoReceipt(
            receipt.Generation, status, stage, OwnedSaveIoError.None,
            receipt.NativeError, _closeError != 0 ? _closeError : _directoryCloseError,
            0, 0, receipt.CurrentRenamed || receipt.Step == LinuxReplacementStep.RenameCurrent,
            receipt.BackupInstalled, receipt.CurrentRenamed, CurrentCustodyFlags());
        if (isRecovery)
        {
            OwnedSaveIoCustodyHost.NotifyRecovery(_outcomeReceiver, ioReceipt);
            return;
        }
        OwnedSaveIoCustodyHost.NotifyOutcome(_outcomeReceiver, ioReceipt);
    }
    /// <summary>
    /// Closes a descriptor at most once: fd becomes -1 before the close, so a retry never reaches
    /// the same number again even if close failed. firstError keeps a nonzero existingError;
    /// otherwise it takes the new error, or -1 when close failed without one. With existing 5 and a
    /// failing close with 9, firstError stays 5.
    /// </summary>
    int CloseOwnedFdOnce(ref int fd, out int firstError, int existingError = 0)
    {
        firstError = existingError;
        if (fd < 0) return existingError;
        int toClose = fd;
        fd = -1;
        int result = _syscalls.Close(toClose, out int error) < 0
            ? (error != 0 ? error : -1) : 0;
        if (firstError == 0 && result != 0) firstError = result;
        return firstError;
    }
    /// <summary>
    /// Reached through ReserveCore and the testing entry point. It records the constructing thread
    /// as owner and falls back to the libc backend when none is given.
    /// </summary>
    LinuxOwnedFileStaging(
        IVoxelAuthorityProofBudget budget, IDisposable control, int path,
        int scratch, int calls, int bytes, bool anchored,
        bool newFilePublication, bool replacementPublication,
        ILinuxStagingSyscallOps syscalls = null,
        IOwnedSaveOutcomeReceiver receiver = null) { _syscalls = syscalls ?? LibcLinuxStagingSyscallOps.Instance; _outcomeReceiver = receiver;
        _replacementPublication = replacementPublication;
        _newFilePublication = newFilePublication; _anchored = anchored; _budget = budget; _control = control; _pathCapacity = path; _scratchCapacity = scratch; _callLimit = calls; _maximumBytes = bytes; _thread = Thread.CurrentThread.ManagedThreadId; }
    /// <summary>
    /// Path capacity must be 1 to 4095 and scratch 1 to 65,536, and either fault is reported under
    /// pathCapacity. The quote is ControlBytes plus the aligned path buffer (including its NUL) and
    /// the scratch buffer. With path 100 and scratch 144: 1024 + 144 + 184 = 1352.
    /// </summary>
    public static long QuoteOwnedBytes(int pathCapacity, int scratchCapacity)
    {
        if (pathCapacity is < 1 or > 4095 || scratchCapacity is < 1 or > 65_536) throw new ArgumentOutOfRangeException(nameof(pathCapacity));
        checked { return ControlBytes + AlignArray(pathCapacity + 1L) + AlignArray(scratchCapacity); }
    }
    /// <summary>
    /// &amp; binds last, giving (40 + bytes + 7) &amp; ~7: add 40, then round up to a multiple of
    /// 8. 256 gives 303 &amp; ~7 = 296; 101 gives 148 &amp; ~7 = 144.
    /// </summary>
    static long AlignArray(long bytes) => checked(40L + bytes + 7L & ~7L);
    /// <summary>
    /// Compares by reference identity, not equality.
    /// </summary>
    public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) => ReferenceEquals(_budget, budget);
    /// <summary>
    /// Support check for the default libc backend only.
    /// </summary>
    public static bool IsSupported => LibcLinuxStagingSyscallOps.Instance.IsAbiSupported;
    /// <summary>
    /// Unanchored: the staged file is opened by its absolute path and no directory descriptor is
    /// held, so SynchronizeDirectory is refused.
    /// </summary>
    public static LinuxOwnedFileStaging Reserve(IVoxelAuthorityProofBudget budget,int pathCapacity,int scratchCapacity,int maximumCalls,int maximumBytes) => ReserveCore(budget,pathCapacity,scratchCapacity,maximumCalls,maximumBytes,false);
    /// <summary>
    /// Anchored: the parent directory is opened on its own, without a publication mode.
    /// </summary>
    public static LinuxOwnedFileStaging ReserveAnchored(IVoxelAuthorityProofBudget budget,int pathCapacity,int scratchCapacity,int maximumCalls,int maximumBytes) => ReserveCore(budget,pathCapacity,scratchCapacity,maximumCalls,maximumBytes,true);
    /// <summary>
    /// Validates capacities and limits, checks platform support, then reserves ControlBytes;
    /// Initialize reserves the storage part of the quote later.
    /// </summary>
    static LinuxOwnedFileStaging ReserveCore(IVoxelAuthorityProofBudget budget,int pathCapacity,int scratchCapacity,int maximumCalls,int maximumBytes,bool anchored, bool newFilePublication = false, bool replacementPublication = false)
    {
        if (budget is null) throw new ArgumentNullException(nameof(budget));
        QuoteOwnedBytes(pathCapacity, scratchCapacity);
        if (maximumCalls < 1 || maximumCalls > 65_536 || maximumBytes < 0 || maximumBytes > 67_108_864) throw new ArgumentOutOfRangeException(nameof(maximumCalls));
        if (!IsSupported) throw new PlatformNotSupportedException("Linux staging candidate ABI is not qualified.");
        IDisposable control = budget.ReserveAuthorityProof(ControlBytes) ?? throw new InvalidOperationException("Original control payment required.");
        return new(budget,control,pathCapacity,scratchCapacity,maximumCalls,maximumBytes,anchored, newFilePublication, replacementPublication);
    }
    /// <summary>
    /// Single-shot: _started is set before the reservation, so a failed reservation cannot be
    /// retried on this instance.
    /// </summary>
    public void Initialize()
    {
        RequireOwner();
        if (_started || _disposed || _busy) throw new InvalidOperationException("Staging initialization lifetime.");
        _started = true; _busy = true;
        try {
            // Reserves the mode's full quote less ControlBytes, which was already paid at reserve.
            // Plain mode with path 100 and scratch 144 reserves 1352 − 1024 = 328.
            _storage = _budget.ReserveAuthorityProof((_replacementPublication
                    ? QuoteReplacementPublicationBytes(_pathCapacity, _scratchCapacity)
                    : _newFilePublication ? QuoteNewFilePublicationBytes(
                    _pathCapacity, _scratchCapacity) :
                    QuoteOwnedBytes(_pathCapacity, _scratchCapacity)) - ControlBytes) ??
                throw new InvalidOperationException("Original storage payment required.");
            // _path gets one extra byte for the NUL that Begin writes.
            _path = new byte[_pathCapacity + 1]; _scratch = new byte[_scratchCapacity];
            if (_newFilePublication || _replacementPublication)
            {
                // 256 bytes hold a 255-character name plus its NUL.
                _publicationName = new byte[256];
            }
            if (_replacementPublication)
            {
                _backupName = new byte[256];
                _backupStageName = new byte[256];
            }
            _ready = true;
        } finally { _busy = false; }
    }
    /// <summary>
    /// Starts a new operation, allowed only when none has run yet or the previous one is Retired.
    /// </summary>
    public Operation Begin(string path)
    {
        RequireOwner();
        if (!_ready || _disposed || _busy || _phase is not (0 or Retired)) throw new InvalidOperationException("Previous staging operation is not retired.");
        if (!ValidPath(path)) throw new ArgumentException("Canonical absolute ASCII staging path required.", nameof(path));
        if (_sequence == long.MaxValue) throw new InvalidOperationException("Staging generation exhausted.");
        // nameOffset ends as the index after the last '/'. /var/save/slot.tmp has its last slash
        // at 9, so nameOffset is 10. /slot.tmp gives 1, which anchored mode refuses because the
        // parent would be the root.
        int nameOffset = 1;
        for (int i = 0; i != path.Length; i++) if (path[i] == '/') nameOffset = i + 1;
        if (_anchored && nameOffset == 1) throw new ArgumentException("Root is not an exclusive staging parent.", nameof(path));
        for (int i = 0; i != path.Length; i++) _path[i] = (byte)path[i];
        _path[path.Length] = 0;
        _nameOffset = nameOffset;
        _namespaceDirty = false;
        // Raising the sequence invalidates every Operation from the previous Begin; close errors,
        // the cached retirement, the acknowledgement and both receipts are reset too.
        _sequence++; _phase = Prepared; _closeError = 0; _directoryCloseError = 0; _lastRetirement = default; _closeUncertaintyAcknowledged = false; ResetPublication(); ResetReplacement();
        EmitStagingReserved(_sequence);
        return new Operation(this,_sequence);
    }
    bool ValidPath(string path)
    {
        // Paths are validated before Linux receives a C string.  Spaces are
        // allowed because the retained path has an exact length; embedded NUL
        // and dot segments are rejected instead of letting the kernel pick a
        // different target.
        if (path == null || path.Length < 2 || path.Length > _pathCapacity || path[0] != '/' || path[^1] == '/') return false;
        // The loop runs up to i == path.Length so the last segment is checked as well. /a//b fails
        // on its empty segment, and /a/./b and /a/../b fail on dot segments.
        int start = 1;
        for (int i = 1; i <= path.Length; i++) {
            if (i != path.Length && (path[i] < 32 || path[i] > 126 || path[i] == '\\')) return false;
            if (i == path.Length || path[i] == '/') {
                int length = i - start;
                if (length == 0 || (length == 1 && path[start] == '.') || (length == 2 && path[start] == '.' && path[start + 1] == '.')) return false;
                start = i + 1;
            }
        }
        return true;
    }
    /// <summary>
    /// Throws off the owner thread; used by the public members that are not sequence-checked.
    /// </summary>
    void RequireOwner() { if (Thread.CurrentThread.ManagedThreadId != _thread) throw new InvalidOperationException("Staging owner thread."); }
    /// <summary>
    /// Gate for every per-operation step: not busy, initialized, not disposed, the current sequence
    /// and the owner thread. Because _busy is held while step outcomes are delivered, a call made
    /// from inside such a receiver callback fails here.
    /// </summary>
    bool Valid(long sequence) => !_busy && _ready && !_disposed && sequence != 0 && sequence == _sequence && Thread.CurrentThread.ManagedThreadId == _thread;
    /// <summary>
    /// Returned for stale handles, wrong phases or bad arguments; it changes no state.
    /// </summary>
    static LinuxFileResult Invalid() => new(LinuxFileCode.InvalidLifetime,0,0,0);
    /// <summary>
    /// Creates the staged file. Anchored mode first opens the parent directory and then opens the
    /// name relative to it; plain mode opens the absolute path. Any failure moves to Failed, after
    /// which only Retire applies.
    /// </summary>
    unsafe LinuxFileResult Open(long sequence)
    {
        if (!Valid(sequence) || _phase != Prepared) return Invalid();
        _busy = true;
        try {
            int error=0;
            fixed (byte* p=_path) {
                if (_anchored) {
                    // The slash before the name is overwritten with NUL so the pinned buffer reads
                    // as the parent path, and finally restores it. /var/save/slot.tmp reads as
                    // /var/save for this single call.
                    int slashOffset = _nameOffset - 1;
                    byte slash = _path[slashOffset];
                    _path[slashOffset] = 0;
                    try {
                    _directoryFd = _syscalls.OpenAt(
                        AtCwd, (IntPtr)p,
                        DirectoryFlags, 0,
                        out error);
                    }
                    finally { _path[slashOffset] = slash; }
                    if (_directoryFd < 0) { _phase = Failed; return new(LinuxFileCode.NativeFailure,error,0,0); }
                }
                // Plain mode passes the absolute path with AtCwd; openat ignores the directory
                // argument for an absolute path.
                _fd = _syscalls.OpenAt(
                    _anchored
                        ? _directoryFd
                        : AtCwd,
                    (IntPtr)(p + (_anchored ? _nameOffset : 0)), Flags, 384,
                    out error);
                // If the directory opened but the file did not, _directoryFd stays open, and
                // retirement closes it.
                if (_fd < 0) { _phase = Failed; return new(LinuxFileCode.NativeFailure,error,0,0); }
            }
            // The new entry dirties the parent directory. Only anchored operations track this,
            // because only they hold a descriptor to sync.
            _created = true; _namespaceDirty = _anchored; _phase = Opened; return new(LinuxFileCode.Success,0,0,0);
        } catch(DllNotFoundException) { _phase = Failed; return new(LinuxFileCode.Unsupported,0,0,0); }
        catch(EntryPointNotFoundException) { _phase = Failed; return new(LinuxFileCode.Unsupported,0,0,0); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Ends the operation as Failed and reports how many bytes were reached.
    /// </summary>
    LinuxFileResult Fail(LinuxFileCode code,int error,long bytes) { _phase = Failed; return new(code,error,bytes,0); }
    /// <summary>
    /// Writes count bytes, syncs them, then reads the file back from the start through _scratch and
    /// compares it with the input. Every read and write counts against the call limit. Only a full
    /// match moves the operation to Verified; any failure ends it as Failed, to be retired.
    /// </summary>
    unsafe LinuxFileResult WriteAndVerify(long sequence, byte[] input, int count)
    {
        if (!Valid(sequence) || _phase != Opened) return Invalid();
        if (input == null || count < 0 || count > input.Length) return Invalid();
        // An oversize count fails the operation before any I/O, whereas the bad arguments above
        // return Invalid without changing phase.
        if (count > _maximumBytes) return Fail(LinuxFileCode.Capacity, 0, 0);
        _busy = true;
        try {
            int calls = 0, error;
            long done = 0;
            fixed (byte* data = input)
            fixed (byte* scratch = _scratch) {
                while (done < count) {
                    if (++calls > _callLimit) return Fail(LinuxFileCode.CallLimit, 0, done);
                    long written = _syscalls.Write(_fd, (IntPtr)(data + done), (ulong)(count - done), out error);
                    // An interrupted call is retried but still counts toward the call limit; a
                    // zero-byte write is treated as a failure rather than looped on.
                    if (written < 0 && error == ErrorInterrupted) continue;
                    if (written <= 0) return Fail(LinuxFileCode.NativeFailure, error, done);
                    done += written;
                }
                if (_syscalls.Fsync(_fd, out error) != 0) return Fail(LinuxFileCode.NativeFailure, error, done);
                if (_syscalls.LSeek(_fd, 0, 0, out error) != 0) return Fail(LinuxFileCode.NativeFailure, error, done);
                long verified = 0;
                // The loop runs once more after the last byte, so a file longer than the input
                // fails verification instead of passing.
                while (true) {
                    if (++calls > _callLimit) return Fail(LinuxFileCode.CallLimit, 0, verified);
                    // want is at least 1, so a read is still requested once verified equals count.
                    // For count 300 and scratch 144, reads return 144, 144 and 12, then 1 byte is
                    // requested and 0 is expected.
                    long want = Math.Max(1, Math.Min(_scratch.Length, count - verified));
                    long read = _syscalls.Read(_fd, (IntPtr)scratch, (ulong)want, out error);
                    if (read < 0 && error == ErrorInterrupted) continue;
                    if (read < 0) return Fail(LinuxFileCode.NativeFailure, error, verified);
                    if (read == 0) break;
                    // Reading more data than was written fails verification.
                    if (verified + read > count) return Fail(LinuxFileCode.VerificationFailure, 0, verified);
                    for (long i = 0; i < read; i++)
                        if (scratch[i] != data[verified + i]) return Fail(LinuxFileCode.VerificationFailure, 0, verified);
                    verified += read;
                }
                if (verified != count) return Fail(LinuxFileCode.VerificationFailure, 0, verified);
            }
            _phase = Verified;
            return new(LinuxFileCode.Success, 0, count, 0);
        } catch(DllNotFoundException) { return Fail(LinuxFileCode.Unsupported, 0, 0); }
        catch(EntryPointNotFoundException) { return Fail(LinuxFileCode.Unsupported, 0, 0); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Extra directory fsync for an anchored operation that is Opened or Verified, clearing the
    /// dirty flag on success. It is refused while a publication or replacement blocks retirement.
    /// </summary>
    LinuxFileResult SynchronizeDirectory(long sequence)
    {
        if (!Valid(sequence) || !_anchored || _directoryFd < 0 || PublicationPreventsRetirement || _phase is not (Opened or Verified)) return Invalid();
        _busy = true;
        try {
            if (_syscalls.Fsync(_directoryFd,out int error) == 0) { _namespaceDirty = false; return new(LinuxFileCode.Success, 0,0,0); }
            return new(LinuxFileCode.NativeFailure,error,0,0);
        } catch(DllNotFoundException) { return new(LinuxFileCode.Unsupported,0,0,0); }
        catch(EntryPointNotFoundException) { return new(LinuxFileCode.Unsupported,0,0,0); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Can be called repeatedly; each call resumes from whatever is still held.
    /// </summary>
    LinuxFileResult Retire(long sequence)
    {
        if (!Valid(sequence)) return Invalid();
        _busy = true;
        try { return RetireCore(); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Releases the operation's native custody in order: replacement prefix, staged name, staged
    /// file descriptor, directory sync, directory descriptor. It returns RetirementPending while
    /// anything remains and caches the final result once Retired.
    /// </summary>
    unsafe LinuxFileResult RetireCore()
    {
        if (PublicationPreventsRetirement || !RetireReplacementPrefix())
        {
            return new LinuxFileResult(
                LinuxFileCode.RetirementPending, 0, 0, 0);
        }
        if (_phase == Retired) return _lastRetirement;
        // The phase is Failed while retirement is unfinished, so every step except Retire fails
        // its phase check.
        _phase = Failed;
        int unlinkError=0;
        try {
            if (_created) {
                // Anchored unlinking needs the directory descriptor; once that is closed, the name
                // cannot be removed here.
                if (_anchored && _directoryFd < 0) return new(LinuxFileCode.RetirementPending,0,0,0);
                fixed (byte* p=_path) {
                    if (_syscalls.UnlinkAt(
                            _anchored
                                ? _directoryFd
                                : AtCwd,
                            (IntPtr)(p + (_anchored ? _nameOffset : 0)), 0,
                            out int error) != 0)
                    {
                        // ErrorNoEntry counts as already removed; other errors keep _created set
                        // and are reported.
                        if (error != ErrorNoEntry) unlinkError = error; else _created = false;
                    } else _created = false;
                }
                // Removing the name dirties the directory again.
                if (_anchored && !_created) _namespaceDirty = true;
            }
            if (_fd >= 0)
            {
                CloseOwnedFdOnce(ref _fd, out _closeError, _closeError);
            }
            // The directory stays open while the staged name remains, so a later retry can still
            // unlink it. When dirty it is synced before closing, and a failed sync leaves it open
            // for the next attempt.
            if (_anchored && !_created && _directoryFd >= 0)
            {
                if (_namespaceDirty)
                {
                    if (_syscalls.Fsync(_directoryFd, out int directoryError) != 0)
                    {
                        return new(LinuxFileCode.RetirementPending,
                            directoryError,0, _closeError);
                    }
                    _namespaceDirty = false;
                }
                CloseOwnedFdOnce(ref _directoryFd, out _directoryCloseError,
                    _directoryCloseError);
            }
        } catch(DllNotFoundException) {
                return new(LinuxFileCode.RetirementPending,unlinkError,0,
                    _closeError);
        } catch(EntryPointNotFoundException) {
                return new(LinuxFileCode.RetirementPending,unlinkError,0,
                    _closeError);
        }
        if (_created || _fd >= 0 || _directoryFd >= 0 || _namespaceDirty)
        {
            return new(LinuxFileCode.RetirementPending,unlinkError,0,
                _closeError);
        }
        _phase = Retired;
        // Success only when neither close reported an error; otherwise NativeFailure, still
        // Retired, with both errors kept.
        _lastRetirement = new(_closeError == 0 && _directoryCloseError == 0
                ? LinuxFileCode.Success
                : LinuxFileCode.NativeFailure,
            _directoryCloseError,0,_closeError);
        return _lastRetirement;
    }
    public LinuxFileResult LastRetirementResult
    {
        get { RequireOwner(); return _lastRetirement; }
    }
    /// <summary>
    /// Retires whatever is still held, then releases the buffers and both budget reservations. If
    /// custody remains after that attempt it throws and leaves the instance undisposed, so Dispose
    /// can be called again later.
    /// </summary>
    public void Dispose()
    {
        RequireOwner();
        if (_busy) throw new InvalidOperationException("Staging owner busy.");
        _busy = true;
        try {
            if (!_disposed) {
                if (_created || _fd >= 0 || _directoryFd >= 0 ||
                    _namespaceDirty || PublicationPreventsRetirement ||
                    ReplacementHasCustody) RetireCore();
                if (_created || _fd >= 0 || _directoryFd >= 0 ||
                    _namespaceDirty || PublicationPreventsRetirement ||
                    ReplacementHasCustody)
                {
                    throw new InvalidOperationException(
                        "Staging native retirement remains pending.");
                }
                _ready = false; _disposed = true;
                _path = null;
                _scratch = null;
                _publicationName = null;
                _backupName = null;
                _backupStageName = null;
                _control?.Dispose();
            }
            // Storage is released by any call that gets here while it is still held.
            if (_storage is not null) { _storage.Dispose(); _storage = null; }
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// Handle returned by Begin that pairs the owner with a sequence. default(Operation) has no
    /// owner and yields Invalid or default receipts, and handles from an earlier Begin fail the
    /// sequence check.
    /// </summary>
    public readonly struct Operation
    {
        readonly LinuxOwnedFileStaging _owner;
        readonly long _sequence;
        internal Operation(LinuxOwnedFileStaging owner,long sequence){_owner=owner;_sequence=sequence;}
        public LinuxFileResult Open() => _owner?.Open(_sequence) ?? Invalid();
        public LinuxFileResult WriteAndVerify(byte[] input,int count) => _owner?.WriteAndVerify(_sequence,input,count) ?? Invalid();
        public LinuxReplacementReceipt Replacement =>
            _owner?.ReadReplacement(_sequence) ?? default;
        public LinuxReplacementReceipt PrepareReplacement(
            string current, string backup, string temporaryBackup) =>
            _owner?.PrepareReplacement(
                _sequence, current, backup,
                temporaryBackup) ?? default;
        public LinuxReplacementReceipt ConfirmBackup() =>
            _owner?.ConfirmBackup(_sequence) ?? default;
        public LinuxReplacementReceipt ReplaceCurrent() =>
            _owner?.ReplaceCurrent(_sequence) ?? default;
        public LinuxReplacementReceipt ConfirmReplacement() =>
            _owner?.ConfirmReplacement(_sequence) ?? default;
        public LinuxReplacementReceipt ReconcileReplacement() =>
            _owner?.ReconcileReplacement(_sequence) ?? default;
        public LinuxPublicationReceipt Publication =>
            _owner?.ReadPublication(_sequence) ?? default;
        public LinuxPublicationReceipt RenameNewFile(string name) =>
            _owner?.RenameNewFile(_sequence, name) ?? default;
        public LinuxPublicationReceipt ConfirmNewFile() =>
            _owner?.ConfirmNewFile(_sequence) ?? default;
        public LinuxPublicationReceipt ReconcileNewPublication() =>
            _owner?.ReconcileNewPublication(_sequence) ?? default;
        public LinuxFileResult AcknowledgePostSyncCloseUncertainty() =>
            _owner?.AcknowledgePostSyncCloseUncertainty(_sequence) ?? Invalid();
        public LinuxFileResult SynchronizeDirectory() =>
            _owner?.SynchronizeDirectory(_sequence) ?? Invalid();
        public LinuxFileResult Retire() => _owner?.Retire(_sequence) ?? Invalid();
    }
}
