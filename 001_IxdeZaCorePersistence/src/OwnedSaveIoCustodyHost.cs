/*
 * Writes an encoded save to a temporary sibling file, reads it back byte for byte, then swaps it
 * over the live file. Each outcome becomes an OwnedSaveIoReceipt that is kept as the last receipt
 * and sent to an optional receiver. Reserve pays a fixed control charge to a proof budget, and
 * Initialize pays the rest and allocates buffers and a hasher; Initialize must run before
 * PublishOwnedBytes, TryRetireCustody or TryRecoverUncertainOutcome. A failed publish leaves
 * custody flags that TryRetireCustody clears. A throw during the replace sets an uncertain flag
 * that only TryRecoverUncertainOutcome clears, by hashing the live file, and both states block
 * further publishes and Dispose.
 */
using System;
using System.IO;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Persistence;

/// <summary>One receipt vocabulary for owned temp/live I/O; no arbitrary path or exception request shape exists.</summary>
public readonly record struct OwnedSaveIoReceipt(
    long OperationId,
    OwnedSaveOutcomeStatus Status,
    OwnedSaveIoStage Stage,
    OwnedSaveIoError SaveError = OwnedSaveIoError.None,
    int NativeError = 0,
    int CloseError = 0,
    long BytesWritten = 0,
    long BytesVerified = 0,
    bool CommitAttempted = false,
    bool BackupInstalled = false,
    bool CurrentAdvanced = false,
    OwnedSaveCustodyFlags CustodyFlags = OwnedSaveCustodyFlags.None)
{
    /// <summary>
    /// Operation ids start at 1 because PublishOwnedBytes increments the counter before use, so a
    /// default receipt, with id 0, reads as no operation.
    /// </summary>
    public bool IsPresent => OperationId != 0;

    /// <summary>
    /// Counts both a direct commit and a commit confirmed later by the recovery probe; an absent
    /// receipt (id 0) is never committed, whatever its status.
    /// </summary>
    public bool IsCommitted =>
        IsPresent &&
        (Status == OwnedSaveOutcomeStatus.Committed ||
        Status == OwnedSaveOutcomeStatus.RecoveredCommitted);

    /// <summary>True while custody remains or the outcome is uncertain or failed-retained.</summary>
    public bool RequiresRecoveryOrRetirement =>
        CustodyFlags != OwnedSaveCustodyFlags.None ||
        Status == OwnedSaveOutcomeStatus.Uncertain ||
        Status == OwnedSaveOutcomeStatus.FailedRetained;

    /// <summary>Maps a WorldSaveError onto the owned I/O error vocabulary.</summary>
    internal static OwnedSaveIoError FromWorldSaveError(WorldSaveError error) => error switch
    {
        WorldSaveError.InvalidFormat => OwnedSaveIoError.InvalidFormat,
        WorldSaveError.UnsupportedSchema => OwnedSaveIoError.UnsupportedSchema,
        WorldSaveError.ChecksumMismatch => OwnedSaveIoError.ChecksumMismatch,
        WorldSaveError.LimitExceeded => OwnedSaveIoError.LimitExceeded,
        WorldSaveError.IoFailure => OwnedSaveIoError.IoFailure,
        WorldSaveError.NoRecoverableSave => OwnedSaveIoError.NoRecoverableSave,
        _ => OwnedSaveIoError.IoFailure
    };
}

/// <summary>
/// Descriptorless managed-runtime seam for owned temp/live file I/O.
/// </summary>
internal sealed class SystemOwnedSaveStreamChannel : IOwnedSaveStreamChannel, IDisposable
{
    /// <summary>
    /// Each field is set by its Open method and reset to null by its Close method or Dispose, so a
    /// second close finds null and returns 0.
    /// </summary>
    private FileStream _writeStream;
    private FileStream _readStream;

    public void OpenTempForWrite(string temporaryPath)
    {
        // Resolving the full path first lets a relative temp path still yield its parent folder; a
        // root-level path gives no directory, and creation is skipped.
        string directory = Path.GetDirectoryName(Path.GetFullPath(temporaryPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create truncates a temp left from an earlier operation, FileShare.None keeps
        // other openers out while writing, and WriteThrough asks the OS to pass writes straight to
        // the device.
        _writeStream = new FileStream(
            temporaryPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1,
            FileOptions.WriteThrough);
    }

    public int WriteTemp(byte[] buffer, int offset, int count)
    {
        // FileStream.Write writes the whole span or throws, so returning count lets the host's
        // write loop finish in one pass.
        _writeStream.Write(buffer, offset, count);
        return count;
    }

    /// <summary>
    /// flushToDisk forces buffered data through the OS cache before the handle is closed and the
    /// file is read back.
    /// </summary>
    public void FlushTemp() => _writeStream.Flush(flushToDisk: true);

    public int CloseTempWrite()
    {
        // Clearing the field before disposing means a failed or repeated close never tries the
        // same stream twice.
        FileStream stream = _writeStream;
        _writeStream = null;
        if (stream is null)
        {
            return 0;
        }

        try
        {
            stream.Dispose();
            return 0;
        }
        catch (IOException exception)
        {
            // Only IOException is turned into a code, and an HResult of 0 becomes -1 so the
            // caller's nonzero check still sees a failure; other exception types propagate.
            return exception.HResult != 0 ? exception.HResult : -1;
        }
    }

    public void OpenTempForRead(string temporaryPath)
    {
        // FileShare.Read lets other readers share the file during verification but blocks writers.
        _readStream = new FileStream(
            temporaryPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1);
    }

    /// <summary>
    /// May return fewer bytes than asked; the host loops, and treats 0 before the expected length
    /// as a mismatch.
    /// </summary>
    public int ReadTempVerify(byte[] buffer, int offset, int count) => _readStream.Read(buffer, offset, count);

    public int CloseTempRead()
    {
        FileStream stream = _readStream;
        _readStream = null;
        if (stream is null)
        {
            return 0;
        }

        try
        {
            stream.Dispose();
            return 0;
        }
        catch (IOException exception)
        {
            return exception.HResult != 0 ? exception.HResult : -1;
        }
    }

    /// <summary>
    /// When the live file exists, File.Replace swaps the temp in and moves the old live file to the
    /// backup path. With no live file there is nothing to back up, so a plain move installs the
    /// temp. An exception from either call is reported by the host as an uncertain commit.
    /// </summary>
    public void ReplaceOrMove(string temporaryPath, string currentPath, string backupPath, bool backupAlreadyExists)
    {
        if (backupAlreadyExists || File.Exists(currentPath))
        {
            File.Replace(temporaryPath, currentPath, backupPath, ignoreMetadataErrors: true);
        }
        else
        {
            File.Move(temporaryPath, currentPath);
        }
    }

    public bool Exists(string path) => File.Exists(path);

    /// <summary>
    /// Returns 0 whether the temp was missing or deleted; a failed delete surfaces as an exception,
    /// which the host records as a retained failure.
    /// </summary>
    public int DeleteTemp(string temporaryPath)
    {
        if (!File.Exists(temporaryPath))
        {
            return 0;
        }

        File.Delete(temporaryPath);
        return 0;
    }

    /// <summary>
    /// Returns -1 with nativeError 0 when the file is absent, which recovery reads as no save
    /// existing. Otherwise it streams the file through SHA-256 in chunks the size of the caller's
    /// buffer, writes the 32-byte digest into digestOut32 and returns the total byte count. Open
    /// and read exceptions propagate to the caller.
    /// </summary>
    public long ReadFileAndComputeSha256(string path, byte[] verificationBuffer, byte[] digestOut32, out int nativeError)
    {
        nativeError = 0;
        if (!File.Exists(path))
        {
            return -1;
        }

        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1);
        using System.Security.Cryptography.SHA256Managed hasher = new();
        hasher.Initialize();
        long length = 0;
        int read;
        while ((read = stream.Read(verificationBuffer, 0, verificationBuffer.Length)) > 0)
        {
            hasher.TransformBlock(verificationBuffer, 0, read, null, 0);
            length += read;
        }

        // A zero-length final block finalises the hash without adding data.
        hasher.TransformFinalBlock(verificationBuffer, 0, 0);
        Buffer.BlockCopy(hasher.Hash!, 0, digestOut32, 0, 32);
        return length;
    }

    /// <summary>
    /// Dispose errors are swallowed so a failure on one stream still lets the other be released.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _writeStream?.Dispose();
        }
        catch
        {
        }

        _writeStream = null;
        try
        {
            _readStream?.Dispose();
        }
        catch
        {
        }

        _readStream = null;
    }
}

/// <summary>
/// Original bounded owned temp/live I/O host. Current state is some but unknown if only the old live file is
/// visible and the temp operation is non-terminal; committed only follows an external witness of the candidate;
/// RecoveredRolledBack accepts the original predecessor or an explicit empty no-existing-save baseline. Temp
/// mutation facts do not imply current advancement.
/// </summary>
public sealed class OwnedSaveIoCustodyHost : IDisposable, IVoxelAuthorityProofBudgetBinding
{
    /// <summary>
    /// Reserve pays this amount before the host exists, and Initialize pays the quoted total minus
    /// this amount, so the two reservations together equal QuoteOwnedIoBytes.
    /// </summary>
    public const long ControlBytes = 1024L;
    private readonly IVoxelAuthorityProofBudget _budget;
    private readonly IDisposable _control;
    private readonly int _encodedCapacity;
    private readonly int _verificationCapacity;
    /// <summary>
    /// Managed id of the constructing thread; every public instance member except
    /// IsBoundToProofBudget checks it and throws on any other thread.
    /// </summary>
    private readonly int _thread;
    private readonly IOwnedSaveStreamChannel _channel;
    private IOwnedSaveOutcomeReceiver _receiver;
    private IDisposable _storage;
    /// <summary>
    /// Scratch buffer for readback and for the recovery probe; its length is the
    /// verificationCapacity given to Reserve.
    /// </summary>
    private byte[] _verification;
    /// <summary>
    /// SHA-256 of the bytes being published, taken before any file I/O so that recovery can
    /// recognise the candidate if it reached the live path.
    /// </summary>
    private byte[] _candidateDigest;
    private byte[] _probeDigest;
    private System.Security.Cryptography.SHA256Managed _hasher;
    private bool _started;
    private bool _ready;
    /// <summary>
    /// Set for the length of each mutating call. RequireReady rejects calls while it is set, so a
    /// receiver callback that calls back into the host gets an exception, which the notifier
    /// swallows.
    /// </summary>
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// Set only when an exception escapes after the replace was attempted, and cleared only when a
    /// recovery probe matches the candidate or the baseline.
    /// </summary>
    private bool _uncertain;
    private bool _commitAttempted;
    private long _operationId;
    /// <summary>
    /// TempHandleOpen is set while a temp stream is open, and TempFilePresent from creating the
    /// temp until it is replaced or deleted. Any bit left set blocks publishing and disposal.
    /// </summary>
    private OwnedSaveCustodyFlags _custody;
    private OwnedSaveIoReceipt _lastReceipt;
    /// <summary>
    /// Length of the last candidate, used by the recovery probe to compare against the live file's
    /// length.
    /// </summary>
    private int _pendingLength;
    /// <summary>
    /// First nonzero close code of the current operation; later close failures do not overwrite it.
    /// </summary>
    private int _pendingCloseError;
    /// <summary>
    /// Temp path of the last operation, kept so a leftover temp can be deleted later; it is cleared
    /// once the temp is replaced or deleted.
    /// </summary>
    private string _pendingTempPath;

    private OwnedSaveIoCustodyHost(
        IVoxelAuthorityProofBudget budget,
        IDisposable control,
        int encodedCapacity,
        int verificationCapacity,
        IOwnedSaveStreamChannel channel,
        IOwnedSaveOutcomeReceiver receiver)
    {
        _budget = budget;
        _control = control;
        _encodedCapacity = encodedCapacity;
        _verificationCapacity = verificationCapacity;
        _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        // Reserve passes null here, which gives the FileStream-backed channel; only the testing
        // factory injects another.
        _channel = channel ?? new SystemOwnedSaveStreamChannel();
        _receiver = receiver;
    }

    /// <summary>
    /// Adds 40 to the payload and rounds up to a multiple of 8: AlignArray(32) = (40 + 32 + 7)
    /// &amp; ~7 = 72, and AlignArray(4096) = 4136.
    /// </summary>
    private static long AlignArray(long payload) => checked(40L + payload + 7L) & ~7L;

    /// <summary>
    /// With the default verification capacity the quote is 1024 + 4136 + 72 + 72 + 928 = 6232.
    /// encodedCapacity is range-checked (1 to 67,108,864) but does not change the total; the host
    /// never allocates a copy of the encoded bytes.
    /// </summary>
    public static long QuoteOwnedIoBytes(int encodedCapacity, int verificationCapacity = 4096)
    {
        if (encodedCapacity is < 1 or > 67_108_864)
        {
            throw new ArgumentOutOfRangeException(nameof(encodedCapacity));
        }

        if (verificationCapacity is < 64 or > 65_536)
        {
            throw new ArgumentOutOfRangeException(nameof(verificationCapacity));
        }

        return checked(
            ControlBytes +
            AlignArray(verificationCapacity) +
            AlignArray(32) +
            AlignArray(32) +
            928L);
    }

    public static OwnedSaveIoCustodyHost Reserve(
        IVoxelAuthorityProofBudget budget,
        int encodedCapacity,
        int verificationCapacity = 4096,
        IOwnedSaveOutcomeReceiver receiver = null)
    {
        if (budget is null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        // Called here only to validate both capacities before anything is paid; the returned quote
        // is discarded.
        QuoteOwnedIoBytes(encodedCapacity, verificationCapacity);
        // A null handle from the budget means the charge was refused, and no host is created.
        IDisposable control = budget.ReserveAuthorityProof(ControlBytes);
        return control is not null
            ? new OwnedSaveIoCustodyHost(budget, control, encodedCapacity, verificationCapacity, null, receiver)
            : throw new InvalidOperationException("Original I/O control payment required.");
    }

    /// <summary>Internal Source-set seam for recorder tests; production Reserve keeps the normal file channel.</summary>
    internal static OwnedSaveIoCustodyHost ReserveWithChannelForTesting(
        IVoxelAuthorityProofBudget budget,
        int encodedCapacity,
        int verificationCapacity,
        IOwnedSaveStreamChannel channel,
        IOwnedSaveOutcomeReceiver receiver = null)
    {
        if (budget is null)
        {
            throw new ArgumentNullException(nameof(budget));
        }

        if (channel is null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        QuoteOwnedIoBytes(encodedCapacity, verificationCapacity);
        IDisposable control = budget.ReserveAuthorityProof(ControlBytes);
        return control is not null
            ? new OwnedSaveIoCustodyHost(budget, control, encodedCapacity, verificationCapacity, channel, receiver)
            : throw new InvalidOperationException("Original I/O control payment required.");
    }

    /// <summary>
    /// Compares references only and, unlike the other instance members, skips the owner-thread
    /// check.
    /// </summary>
    public bool IsBoundToProofBudget(IVoxelAuthorityProofBudget budget) => ReferenceEquals(_budget, budget);

    public OwnedSaveIoReceipt LastReceipt
    {
        get { RequireOwner(); return _lastReceipt; }
    }

    public OwnedSaveCustodyFlags PendingCustody
    {
        get { RequireOwner(); return _custody; }
    }

    public bool HasUncertainOutcome
    {
        get { RequireOwner(); return _uncertain; }
    }

    /// <summary>
    /// Can run only once: _started stays true even if the storage reservation throws, so a failed
    /// Initialize leaves the host permanently not ready. With default capacities it reserves 6232 -
    /// 1024 = 5208 bytes.
    /// </summary>
    public void Initialize()
    {
        RequireOwner();
        if (_started || _disposed || _busy)
        {
            throw new InvalidOperationException("Owned I/O host lifetime.");
        }

        _started = true;
        _busy = true;
        try
        {
            // The remainder is paid before anything is allocated, so a refused charge leaves no
            // buffers behind.
            _storage = _budget.ReserveAuthorityProof(QuoteOwnedIoBytes(_encodedCapacity, _verificationCapacity) - ControlBytes)
                ?? throw new InvalidOperationException("Original I/O storage payment required.");
            _verification = new byte[_verificationCapacity];
            _candidateDigest = new byte[32];
            _probeDigest = new byte[32];
            _hasher = new System.Security.Cryptography.SHA256Managed();
            _ready = true;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Writes and verifies an owned temporary, then replaces the current file; Committed follows a completed replace.</summary>
    public OwnedSaveIoReceipt PublishOwnedBytes(
        string currentPath,
        byte[] encoded,
        int encodedLength,
        IOwnedSaveOutcomeReceiver receiver = null)
    {
        RequireReady();
        // A prior failure must be retired, and a prior uncertain replace recovered, before a new
        // temp is started at the same derived paths.
        if (_custody != OwnedSaveCustodyFlags.None || _uncertain)
        {
            throw new InvalidOperationException("Previous I/O custody or uncertainty must be retired or recovered first.");
        }

        if (string.IsNullOrWhiteSpace(currentPath))
        {
            throw new ArgumentException("Save path is required.", nameof(currentPath));
        }

        // Accepts encodedLength 0, which writes and verifies an empty temp, and rejects lengths
        // beyond the array or beyond the capacity given to Reserve.
        if (encoded is null || encodedLength < 0 || encodedLength > encoded.Length || encodedLength > _encodedCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(encodedLength));
        }

        // A per-call receiver replaces the one given at Reserve, for this operation's
        // notifications only.
        IOwnedSaveOutcomeReceiver activeReceiver = receiver ?? _receiver;
        // The temp and backup names come from the live path by fixed suffixes; only the temp path
        // is stored for later cleanup.
        string temporary = currentPath + ".tmp";
        string backup = currentPath + ".bak";
        _busy = true;
        _operationId = checked(_operationId + 1);
        long operation = _operationId;
        _pendingTempPath = temporary;
        _pendingLength = encodedLength;
        // The candidate is hashed up front; only TryRecoverUncertainOutcome reads this digest.
        ComputeDigest(encoded, encodedLength, _candidateDigest);
        _commitAttempted = false;
        _pendingCloseError = 0;
        // The Reserved receipt is stored and announced before any I/O, so the receiver learns the
        // operation id before any file changes.
        OwnedSaveIoReceipt reserved = new(operation, OwnedSaveOutcomeStatus.Reserved, OwnedSaveIoStage.ReserveOperation);
        _lastReceipt = reserved;
        NotifyReserved(activeReceiver, reserved);

        long written = 0;
        long verified = 0;
        bool readOpen = false;
        // stage records the step in progress so that the catch block can report where an exception
        // came from.
        OwnedSaveIoStage stage = OwnedSaveIoStage.OpenTemp;
        try
        {
            _channel.OpenTempForWrite(temporary);
            // TempFilePresent is set as soon as the open succeeds, because the file then exists on
            // disk even if nothing is written.
            _custody |= OwnedSaveCustodyFlags.TempHandleOpen | OwnedSaveCustodyFlags.TempFilePresent;

            stage = OwnedSaveIoStage.WriteTemp;
            while (written < encodedLength)
            {
                // A channel reporting 0 or fewer bytes would make this loop spin, so that result
                // becomes an exception and a retained failure.
                int count = _channel.WriteTemp(encoded, (int)written, encodedLength - (int)written);
                if (count <= 0)
                {
                    throw new IOException("Zero-byte write stalled.");
                }

                written += count;
            }

            stage = OwnedSaveIoStage.FlushTemp;
            _channel.FlushTemp();

            stage = OwnedSaveIoStage.CloseTemp;
            int closeWrite = _channel.CloseTempWrite();
            // The handle counts as released even when close reported an error, but the temp file
            // stays in custody for TryRetireCustody to delete.
            _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
            if (closeWrite != 0)
            {
                _pendingCloseError = closeWrite;
                return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                    operation,
                    OwnedSaveOutcomeStatus.FailedRetained,
                    stage,
                    OwnedSaveIoError.CloseFailure,
                    closeWrite,
                    closeWrite,
                    written,
                    0,
                    false,
                    false,
                    false,
                    _custody));
            }

            stage = OwnedSaveIoStage.OpenVerify;
            _channel.OpenTempForRead(temporary);
            readOpen = true;
            _custody |= OwnedSaveCustodyFlags.TempHandleOpen;

            stage = OwnedSaveIoStage.ReadbackTemp;
            // Reads back at most one buffer at a time and compares each byte with the source; a
            // short file or any differing byte ends in a retained ChecksumMismatch. Example: with
            // a 4096-byte buffer, a 10000-byte candidate is read as 4096, 4096 and 1808 bytes.
            while (verified < encodedLength)
            {
                int request = Math.Min(_verification.Length, encodedLength - (int)verified);
                int count = _channel.ReadTempVerify(_verification, 0, request);
                if (count <= 0)
                {
                    return CloseReadAndFail(activeReceiver, operation, stage, OwnedSaveIoError.ChecksumMismatch, 0, written, verified);
                }

                for (int index = 0; index < count; index++)
                {
                    if (_verification[index] != encoded[verified + index])
                    {
                        return CloseReadAndFail(activeReceiver, operation, stage, OwnedSaveIoError.ChecksumMismatch, 0, written, verified);
                    }
                }

                verified += count;
            }

            // One more read must return 0; any extra byte means the temp is longer than the
            // candidate.
            if (_channel.ReadTempVerify(_verification, 0, 1) != 0)
            {
                return CloseReadAndFail(activeReceiver, operation, stage, OwnedSaveIoError.ChecksumMismatch, 0, written, verified);
            }

            stage = OwnedSaveIoStage.CloseTemp;
            int closeRead = _channel.CloseTempRead();
            readOpen = false;
            _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
            if (closeRead != 0)
            {
                _pendingCloseError = closeRead;
                return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                    operation,
                    OwnedSaveOutcomeStatus.FailedRetained,
                    stage,
                    OwnedSaveIoError.CloseFailure,
                    closeRead,
                    closeRead,
                    written,
                    verified,
                    false,
                    false,
                    false,
                    _custody));
            }

            stage = OwnedSaveIoStage.CommitReplace;
            // Checked before the replace so the receipt can say whether an older live file became
            // the backup. An exception here comes before _commitAttempted is set, so it stays a
            // retained failure.
            bool existedBeforeReplace = _channel.Exists(currentPath);
            // From here on an exception means the live file may or may not have changed, so the
            // catch block reports Uncertain instead of FailedRetained.
            _commitAttempted = true;
            _channel.ReplaceOrMove(temporary, currentPath, backup, existedBeforeReplace);
            // After a successful replace or move the temp name no longer exists, so nothing is
            // left to delete.
            _custody &= ~OwnedSaveCustodyFlags.TempFilePresent;
            _pendingTempPath = null;
            return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                operation,
                OwnedSaveOutcomeStatus.Committed,
                OwnedSaveIoStage.Completed,
                OwnedSaveIoError.None,
                0,
                0,
                written,
                verified,
                true,
                existedBeforeReplace,
                true,
                _custody));
        }
        // CONTENT-STYLE: ignored - stream failures preserve a typed retained or uncertain receipt.
        catch (Exception exception)
        {
            // Releases whichever temp handle is still open; readOpen tells the read stream from
            // the write stream, since both use the same custody bit.
            if (readOpen)
            {
                int closeRead = _channel.CloseTempRead();
                _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
                if (closeRead != 0 && _pendingCloseError == 0)
                {
                    _pendingCloseError = closeRead;
                }
            }
            else if ((_custody & OwnedSaveCustodyFlags.TempHandleOpen) != 0)
            {
                int closeWrite = _channel.CloseTempWrite();
                _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
                if (closeWrite != 0 && _pendingCloseError == 0)
                {
                    _pendingCloseError = closeWrite;
                }
            }

            // An HResult of 0 is mapped to -1 so that a failure never reports a native code of 0.
            int native = exception.HResult != 0 ? exception.HResult : -1;
            // Uncertain leaves _uncertain set, which blocks publishing until
            // TryRecoverUncertainOutcome compares the live file with the candidate or with a
            // baseline.
            if (_commitAttempted)
            {
                _uncertain = true;
                return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                    operation,
                    OwnedSaveOutcomeStatus.Uncertain,
                    stage,
                    OwnedSaveIoError.IoFailure,
                    native,
                    _pendingCloseError,
                    written,
                    verified,
                    true,
                    false,
                    false,
                    _custody));
            }

            return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                operation,
                OwnedSaveOutcomeStatus.FailedRetained,
                stage,
                OwnedSaveIoError.IoFailure,
                native,
                _pendingCloseError,
                written,
                verified,
                false,
                false,
                false,
                _custody));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Shared exit for readback failures: closes the read stream, keeps the first close error, and
    /// leaves TempFilePresent set so the temp can be retired.
    /// </summary>
    private OwnedSaveIoReceipt CloseReadAndFail(
        IOwnedSaveOutcomeReceiver receiver,
        long opId,
        OwnedSaveIoStage stage,
        OwnedSaveIoError error,
        int nativeError,
        long written,
        long verified)
    {
        int close = _channel.CloseTempRead();
        _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
        if (close != 0 && _pendingCloseError == 0)
        {
            _pendingCloseError = close;
        }

        return RecordOutcome(receiver, new OwnedSaveIoReceipt(
            opId,
            OwnedSaveOutcomeStatus.FailedRetained,
            stage,
            error,
            nativeError,
            _pendingCloseError,
            written,
            verified,
            false,
            false,
            false,
            _custody));
    }

    /// <summary>
    /// While uncertain it records an Uncertain receipt and changes nothing, so recovery has to run
    /// first. Otherwise it closes any open temp handle, deletes the temp and records Retired, which
    /// it also does when no custody is held.
    /// </summary>
    public OwnedSaveIoReceipt TryRetireCustody(IOwnedSaveOutcomeReceiver receiver = null)
    {
        RequireReady();
        IOwnedSaveOutcomeReceiver activeReceiver = receiver ?? _receiver;
        if (_uncertain)
        {
            return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                _operationId,
                OwnedSaveOutcomeStatus.Uncertain,
                OwnedSaveIoStage.Reconcile,
                OwnedSaveIoError.IoFailure,
                0,
                _pendingCloseError,
                0,
                0,
                _commitAttempted,
                false,
                false,
                _custody));
        }

        _busy = true;
        try
        {
            if ((_custody & OwnedSaveCustodyFlags.TempHandleOpen) != 0)
            {
                int closeWrite = _channel.CloseTempWrite();
                // Both closes are called because the flag does not say which stream is open; the
                // one whose field is null returns 0.
                int closeRead = _channel.CloseTempRead();
                _custody &= ~OwnedSaveCustodyFlags.TempHandleOpen;
                if (_pendingCloseError == 0)
                {
                    _pendingCloseError = closeWrite != 0 ? closeWrite : closeRead;
                }
            }

            if ((_custody & OwnedSaveCustodyFlags.TempFilePresent) != 0 && !string.IsNullOrEmpty(_pendingTempPath))
            {
                try
                {
                    // A nonzero code or an exception keeps TempFilePresent and the stored path, so
                    // the call can be repeated.
                    int close = _channel.DeleteTemp(_pendingTempPath);
                    if (close != 0)
                    {
                        return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                            _operationId,
                            OwnedSaveOutcomeStatus.FailedRetained,
                            OwnedSaveIoStage.UnlinkTemp,
                            OwnedSaveIoError.IoFailure,
                            close,
                            _pendingCloseError,
                            0,
                            0,
                            false,
                            false,
                            false,
                            _custody));
                    }

                    _custody &= ~OwnedSaveCustodyFlags.TempFilePresent;
                    _pendingTempPath = null;
                }
                // CONTENT-STYLE: ignored - a bounded unlink exception remains retained for retry
                catch (Exception exception)
                {
                    return RecordOutcome(activeReceiver, new OwnedSaveIoReceipt(
                        _operationId,
                        OwnedSaveOutcomeStatus.FailedRetained,
                        OwnedSaveIoStage.UnlinkTemp,
                        OwnedSaveIoError.IoFailure,
                        exception.HResult != 0 ? exception.HResult : -1,
                        _pendingCloseError,
                        0,
                        0,
                        false,
                        false,
                        false,
                        _custody));
                }
            }

            // Retiring clears the pending close error, but the Retired receipt carries the
            // previous receipt's close error, so that code still appears in the record.
            _pendingCloseError = 0;
            OwnedSaveIoReceipt receipt = new(
                _operationId,
                OwnedSaveOutcomeStatus.Retired,
                OwnedSaveIoStage.Completed,
                OwnedSaveIoError.None,
                0,
                _lastReceipt.CloseError,
                0,
                0,
                false,
                false,
                false,
                _custody);
            _lastReceipt = receipt;
            NotifyOutcome(activeReceiver, receipt);
            return receipt;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>TryRecoverUncertainOutcome(). Candidate digest wins only after a complete external probe read.</summary>
    public OwnedSaveIoReceipt TryRecoverUncertainOutcome(
        string currentPath,
        bool hasPreviousBaseline = false,
        byte[] previousBaselineDigest = null,
        int previousBaselineLength = 0,
        IOwnedSaveOutcomeReceiver receiver = null)
    {
        RequireReady();
        IOwnedSaveOutcomeReceiver activeReceiver = receiver ?? _receiver;
        // With no uncertain outcome it returns the last receipt unchanged and notifies nobody.
        if (!_uncertain)
        {
            return _lastReceipt;
        }

        if (string.IsNullOrWhiteSpace(currentPath))
        {
            throw new ArgumentException("Save path is required.", nameof(currentPath));
        }

        _busy = true;
        try
        {
            long probeLength;
            int nativeError;
            try
            {
                // The probe reuses the readback buffer for its reads and writes its digest into
                // _probeDigest.
                probeLength = _channel.ReadFileAndComputeSha256(currentPath, _verification, _probeDigest, out nativeError);
            }
            // CONTENT-STYLE: ignored - a probe exception remains explicit uncertain diagnostics.
            catch (Exception exception)
            {
                // A probe that throws leaves the outcome uncertain, so recovery can be tried
                // again.
                OwnedSaveIoReceipt probeFailure = new(
                    _operationId,
                    OwnedSaveOutcomeStatus.Uncertain,
                    OwnedSaveIoStage.ProbeCurrentCandidate,
                    OwnedSaveIoError.IoFailure,
                    exception.HResult != 0 ? exception.HResult : -1,
                    _pendingCloseError,
                    0,
                    0,
                    true,
                    false,
                    false,
                    _custody);
                _lastReceipt = probeFailure;
                NotifyRecovery(activeReceiver, probeFailure);
                return probeFailure;
            }

            // The live file counts as the candidate only when length and SHA-256 both match and no
            // native error was reported. Example: a 100-byte candidate recovers as committed only
            // if the probe returns 100 and the same digest; for an empty candidate an existing
            // empty file matches, but a missing file (-1) does not.
            if (probeLength == _pendingLength && nativeError == 0 && DigestsEqual(_probeDigest, _candidateDigest))
            {
                // Removes the leftover temp if it is still flagged; a failed delete keeps
                // TempFilePresent, which TryRetireCustody must then clear before the next publish.
                CleanupTempBestEffort();
                _uncertain = false;
                OwnedSaveIoReceipt committed = new(
                    _operationId,
                    OwnedSaveOutcomeStatus.RecoveredCommitted,
                    OwnedSaveIoStage.Reconcile,
                    OwnedSaveIoError.None,
                    0,
                    _pendingCloseError,
                    _pendingLength,
                    _pendingLength,
                    true,
                    true,
                    true,
                    _custody);
                _lastReceipt = committed;
                NotifyRecovery(activeReceiver, committed);
                return committed;
            }

            // Rollback is accepted in two cases. Either the caller says no save existed before and
            // the live file is absent (probe -1), or the caller supplies a 32-byte digest and the
            // length of the previous save and the live file matches both.
            bool baselineMatches = (!hasPreviousBaseline && probeLength < 0 && nativeError == 0) ||
                (hasPreviousBaseline &&
                previousBaselineDigest is not null &&
                previousBaselineDigest.Length == 32 &&
                probeLength == previousBaselineLength &&
                nativeError == 0 &&
                DigestsEqual(_probeDigest, previousBaselineDigest));
            if (baselineMatches)
            {
                CleanupTempBestEffort();
                _uncertain = false;
                OwnedSaveIoReceipt committed = new(
                    _operationId,
                    OwnedSaveOutcomeStatus.RecoveredRolledBack,
                    OwnedSaveIoStage.Reconcile,
                    OwnedSaveIoError.None,
                    0,
                    _pendingCloseError,
                    0,
                    0,
                    true,
                    false,
                    false,
                    _custody);
                _lastReceipt = committed;
                NotifyRecovery(activeReceiver, committed);
                return committed;
            }

            // The live file matches neither the candidate nor the stated baseline, so the flag
            // stays set and the call can be repeated with different baseline data.
            OwnedSaveIoReceipt stillUncertain = new(
                _operationId,
                OwnedSaveOutcomeStatus.Uncertain,
                OwnedSaveIoStage.Reconcile,
                OwnedSaveIoError.ChecksumMismatch,
                nativeError,
                _pendingCloseError,
                0,
                0,
                true,
                false,
                false,
                _custody);
            _lastReceipt = stillUncertain;
            NotifyRecovery(activeReceiver, stillUncertain);
            return stillUncertain;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Deletes the temp only when it is still flagged and its path is known; any failure is ignored
    /// and leaves the flag set.
    /// </summary>
    private void CleanupTempBestEffort()
    {
        if ((_custody & OwnedSaveCustodyFlags.TempFilePresent) == 0 || string.IsNullOrEmpty(_pendingTempPath))
        {
            return;
        }

        // CONTENT-STYLE: ignored - temp cleanup miss retains terminal custody and reports via TryRetireCustody.
        try
        {
            if (_channel.DeleteTemp(_pendingTempPath) == 0)
            {
                _custody &= ~OwnedSaveCustodyFlags.TempFilePresent;
                _pendingTempPath = null;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reuses the single hasher: Initialize resets it, one block covers the whole length, and a
    /// zero-length final block finalises it. Initialize must have run first, since _hasher is null
    /// before that.
    /// </summary>
    private void ComputeDigest(byte[] bytes, int length, byte[] destination32)
    {
        _hasher.Initialize();
        _hasher.TransformBlock(bytes, 0, length, null, 0);
        _hasher.TransformFinalBlock(_verification, 0, 0);
        Buffer.BlockCopy(_hasher.Hash!, 0, destination32, 0, 32);
    }

    /// <summary>
    /// Returns false for null or for any length other than 32; otherwise it folds every byte
    /// difference into one value and tests it once, without stopping early.
    /// </summary>
    internal static bool DigestsEqual(byte[] a, byte[] b)
    {
        if (a is null || b is null || a.Length != 32 || b.Length != 32)
        {
            return false;
        }

        int diff = 0;
        for (int index = 0; index < 32; index++)
        {
            diff |= a[index] ^ b[index];
        }

        return diff == 0;
    }

    /// <summary>
    /// The receipt is stored before the receiver is notified, so LastReceipt is correct even if the
    /// receiver throws.
    /// </summary>
    private OwnedSaveIoReceipt RecordOutcome(IOwnedSaveOutcomeReceiver receiver, OwnedSaveIoReceipt receipt)
    {
        _lastReceipt = receipt;
        NotifyOutcome(receiver, receipt);
        return receipt;
    }

    /// <summary>
    /// All three notifiers swallow receiver exceptions, so a callback cannot interrupt custody
    /// bookkeeping.
    /// </summary>
    private static void NotifyReserved(IOwnedSaveOutcomeReceiver receiver, in OwnedSaveIoReceipt receipt)
    {
        if (receiver is null)
        {
            return;
        }

        try
        {
            receiver.OnOperationReserved(receipt);
        }
        // CONTENT-STYLE: ignored - receiver callback failure cannot destroy custody.
        catch
        {
        }
    }

    internal static void NotifyOutcome(IOwnedSaveOutcomeReceiver receiver, in OwnedSaveIoReceipt receipt)
    {
        if (receiver is null)
        {
            return;
        }

        try
        {
            receiver.OnOutcomeRecorded(receipt);
        }
        // CONTENT-STYLE: ignored - receiver callback failure cannot destroy custody.
        catch
        {
        }
    }

    internal static void NotifyRecovery(IOwnedSaveOutcomeReceiver receiver, in OwnedSaveIoReceipt receipt)
    {
        if (receiver is null)
        {
            return;
        }

        try
        {
            receiver.OnRecoveryCompleted(receipt);
        }
        // CONTENT-STYLE: ignored - receiver callback failure cannot destroy custody.
        catch
        {
        }
    }

    private void RequireOwner()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != _thread)
        {
            throw new InvalidOperationException("Owned I/O host belongs to another thread.");
        }
    }

    /// <summary>
    /// Ready means Initialize finished, Dispose has not run, and no other host call is in progress.
    /// </summary>
    private void RequireReady()
    {
        RequireOwner();
        if (!_ready || _disposed || _busy)
        {
            throw new InvalidOperationException("Owned I/O host lifetime.");
        }
    }

    /// <summary>
    /// Refuses to dispose while custody or uncertainty remains, which leaves buffers and both
    /// budget reservations in place. Otherwise it drops the buffers and hasher, disposes the
    /// channel and returns the control charge; a repeated call skips that block.
    /// </summary>
    public void Dispose()
    {
        RequireOwner();
        if (_busy)
        {
            throw new InvalidOperationException("Owned I/O host is busy.");
        }

        _busy = true;
        try
        {
            if (!_disposed)
            {
                if (_custody != OwnedSaveCustodyFlags.None || _uncertain)
                {
                    throw new InvalidOperationException("Owned I/O custody or uncertainty remains unresolved.");
                }

                _ready = false;
                _disposed = true;
                _verification = null;
                _candidateDigest = null;
                _probeDigest = null;
                _hasher?.Dispose();
                _hasher = null;
                _channel.Dispose();
                _control.Dispose();
            }

            // Sits outside the disposed check, so a later call can still release the storage
            // reservation; setting it to null keeps that to a single dispose.
            _storage?.Dispose();
            _storage = null;
        }
        finally
        {
            _busy = false;
        }
    }
}
