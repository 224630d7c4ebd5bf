/*
 * Fifteen distinct outcomes with Pending at zero, so a default status reads as Pending. The last
 * five names alias earlier values, for example Committed and Submitted equal Accepted. Because of
 * this, a switch cannot have case labels for both an alias and the value it names.
 */
namespace IxdeZa.UI
{
    /// <summary>Outcome of one request the UI submits to the game session.</summary>
    public enum IxdeZaPlayerUiSubmissionStatus
    {
        Pending,
        NotReady,
        Accepted,
        Rejected,
        Unsupported,
        Unavailable,
        Completed,
        InvalidIntent,
        Stale,
        PublicationInProgress,
        PendingRetry,
        InvalidGameplayMode,
        Busy,
        Failed,
        FeatureAbsent,
        Committed = Accepted,
        Submitted = Accepted,
        InvalidAction = InvalidIntent,
        UnsupportedIntent = Unsupported,
        UnsupportedContent = Unsupported
    }
}
