/*
 * Custody flags and I/O stages of an owned save: six bit flags mark open handles, present files
 * and namespace changes and combine freely; OwnedSaveIoStage lists the write stages.
 */
using System;

namespace IxdeZa.Core.Persistence
{
    [Flags]
    public enum OwnedSaveCustodyFlags : byte
    {
        None = 0,
        TempHandleOpen = 1 << 0,
        TempFilePresent = 1 << 1,
        OriginalHandleOpen = 1 << 2,
        DirectoryHandleOpen = 1 << 3,
        BackupStagePresent = 1 << 4,
        NamespaceDirty = 1 << 5
    }

    public enum OwnedSaveIoStage : byte
    {
        None = 0, Preflight, ReserveOperation, OpenDirectory, OpenTemp, WriteTemp, FlushTemp,
        OpenVerify, ReadbackTemp, LinkBackup, InstallBackup, SyncBackup, CommitReplace,
        SyncDirectory, CloseTemp, CloseOriginal, CloseDirectory, UnlinkTemp, Reconcile, Completed,
        /// <summary>
        /// ProbeCurrentCandidate shares Reconcile's value, so the two cannot be told apart.
        /// </summary>
        ProbeCurrentCandidate = Reconcile
    }

}
