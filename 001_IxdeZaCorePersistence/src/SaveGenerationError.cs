/*
 * Save generation failures; InvalidFormat is 0, so an unset value reads as that error.
 */
namespace IxdeZa.Core.Persistence
{
    public enum SaveGenerationError
    {
        InvalidFormat,
        UnsupportedSchema,
        ChecksumMismatch,
        IoFailure,
        NoRecoverableGeneration,
        IncompatibleContent,
        GenerationOverflow,
        IncompatibleFamily
    }
}
