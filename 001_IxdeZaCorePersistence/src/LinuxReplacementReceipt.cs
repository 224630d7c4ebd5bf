namespace IxdeZa.Core.Persistence;

/// <summary>
/// What a replacement publication has done so far: the state, the step it reached, which of the
/// backup link, backup install and current rename have happened, and the native error of the step.
/// </summary>
public readonly struct LinuxReplacementReceipt
{
    internal LinuxReplacementReceipt(
        LinuxReplacementState state,
        LinuxReplacementStep step,
        bool backupLinked,
        bool backupInstalled,
        bool currentRenamed,
        int error,
        long generation)
    {
        State = state;
        Step = step;
        BackupLinked = backupLinked;
        BackupInstalled = backupInstalled;
        CurrentRenamed = currentRenamed;
        NativeError = error;
        Generation = generation;
    }

    public LinuxReplacementState State { get; }

    public LinuxReplacementStep Step { get; }

    public bool BackupLinked { get; }

    public bool BackupInstalled { get; }

    public bool CurrentRenamed { get; }

    public int NativeError { get; }

    public long Generation { get; }
}
