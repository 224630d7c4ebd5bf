/*
 * World family intent failures; numbering starts at 1, so default 0 names no member.
 */
namespace IxdeZa.Core.Persistence
{
    public enum WorldFamilyIntentError
    {
        DestinationNotUnused = 1,
        ProbeFailed,
        WriteFailed,
        ReadbackFailed,
        ReadbackMismatch,
        ExistingMarkerInvalid,
        MissingManifestHint,
        AmbiguousIdentityHint
    }
}
