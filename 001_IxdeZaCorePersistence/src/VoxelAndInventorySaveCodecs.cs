/*
 * Inventory save errors and content compatibility reasons; InvalidFormat is 0, so a default
 * InventorySaveError reads as a format failure.
 */
namespace IxdeZa.Core.Persistence
{
    public enum InventorySaveError { InvalidFormat, UnsupportedSchema, ChecksumMismatch, LimitExceeded, IoFailure, NoRecoverableSave, IncompatibleContent }

    public enum InventorySaveCompatibilityError
    {
        None,
        UnsupportedSchema,
        GamePackMismatch,
        GamePackVersionMismatch,
        PackSetMismatch,
        MappingMismatch,
        ContentMismatch
    }
}
