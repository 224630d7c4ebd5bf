/*
 * Byte-backed codes starting at 1, so a default zero value matches no named status.
 */
namespace IxdeZa.Packs.Isekai.Runtime
{
    public enum IsekaiMasteryEvidenceCommitStatus : byte
    {
        Committed = 1,
        Accepted = Committed,
        Resolved = Committed,
        Miss = 2,
        ButtonPress = 3,
        Rejected = 4,
        Duplicate = 5,
        Preview = 6,
    }
}
