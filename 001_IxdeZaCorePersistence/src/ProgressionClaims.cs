/*
 * Progression save decode errors, with InvalidFormat as default 0, and reasons a save mismatches
 * loaded content.
 */
namespace IxdeZa.Core.Persistence
{
    public enum ProgressionSaveError
    {
        InvalidFormat,
        UnsupportedSchema,
        ChecksumMismatch,
        LimitExceeded,
        IncompatibleContent,
        /// <summary>
        /// ContentMismatch shares IncompatibleContent's value, so either name matches the same
        /// error.
        /// </summary>
        ContentMismatch = IncompatibleContent
    }

    public enum ProgressionSaveCompatibilityError
    {
        None,
        UnsupportedSchema,
        GamePackMismatch,
        GamePackVersionMismatch,
        PackSetMismatch,
        MappingMismatch,
        ContentMismatch,
        InvalidContentHandle,
    }
}
