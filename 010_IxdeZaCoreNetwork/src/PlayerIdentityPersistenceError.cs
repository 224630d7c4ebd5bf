/*
 * Lists the specific identity persistence failures as plain codes that carry no data or
 * publication details.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network
    {
    /// <summary>Specific identity persistence failure without data or publication details.</summary>
    public enum PlayerIdentityPersistenceError : int
        {
        /// <summary>
        /// Numbering starts at 1, so a default zero value matches no named failure.
        /// </summary>
        InvalidData = 1,
        UnsupportedSchema,
        ChecksumMismatch,
        SizeLimitExceeded,
        MissingCurrent,
        AlreadyInitialized,
        StaleExpectedSnapshot,
        InvalidPublication,
        WriterFaulted,
        IoFailure,
        }
    }
