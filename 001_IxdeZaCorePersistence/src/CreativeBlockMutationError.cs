/*
 * Creative block mutation failures; numbering starts at 1, leaving default 0 unnamed.
 */
namespace IxdeZa.Core.Persistence
{
    public enum CreativeBlockMutationError
    {
        InvalidData = 1,
        UnsupportedSchema,
        UnsupportedOperation,
        ChecksumMismatch,
        SizeLimitExceeded,
        ResultMismatch
    }
}
