/*
 * Step and state codes for Linux save replacement and publication. Both state enums share None,
 * Rejected, PendingConfirmation, Committed and Uncertain, but their byte values differ from
 * PendingConfirmation on, so never cast between them.
 */
namespace IxdeZa.Core.Persistence
{
    public enum LinuxReplacementStep : byte
    {
        None = 0,
        Preflight,
        LinkBackup,
        InstallBackup,
        SyncBackup,
        RenameCurrent,
        SyncCurrent,
        CloseCandidate,
        CloseOriginal,
        CloseDirectory
    }

    public enum LinuxReplacementState : byte
    {
        None = 0,
        Rejected,
        BackupPendingSync,
        BackupReady,
        PendingConfirmation,
        Committed,
        Uncertain
    }

    public enum LinuxPublicationState : byte
    {
        None = 0,
        Rejected,
        PendingConfirmation,
        Committed,
        Uncertain
    }
}
