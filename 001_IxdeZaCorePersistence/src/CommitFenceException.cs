using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Exception with a typed reason for world commit-fence state.
    /// </summary>
    public sealed class CommitFenceException : IOException
    {
        /// <summary>
        /// Derives from IOException, so IOException handlers also catch it. Error gives the
        /// specific reason.
        /// </summary>
        public CommitFenceException(CommitFenceError error, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public CommitFenceError Error { get; }
    }
}
