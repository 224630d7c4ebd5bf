/*
 * Owned save I/O error codes stored in a byte; default 0 is None.
 */
namespace IxdeZa.Core.Persistence
{
    public enum OwnedSaveIoError : byte
    {
        None = 0, InvalidFormat, UnsupportedSchema, ChecksumMismatch,
        LimitExceeded, IoFailure, NoRecoverableSave, CloseFailure, Cancelled
    }

}
