/*
 * World save errors, which copy a save was recovered from, and reasons a world save mismatches
 * loaded content or generation provenance.
 */
namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Io is the same value as IoFailure.
    /// </summary>
    public enum WorldSaveError { InvalidFormat, UnsupportedSchema, ChecksumMismatch, LimitExceeded, IoFailure, NoRecoverableSave, Io = IoFailure }
    public enum WorldSaveRecoverySource { Current, Backup }

    public enum WorldSaveCompatibilityError
    {
        None,
        UnsupportedSchema,
        GamePackMismatch,
        GamePackVersionMismatch,
        PackSetMismatch,
        MappingMismatch,
        ContentMismatch,
        GenerationProvenanceMissing,
        GenerationWorldMismatch,
        GenerationTemplateMismatch
    }
}
