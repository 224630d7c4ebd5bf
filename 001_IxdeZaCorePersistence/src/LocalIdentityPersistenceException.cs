using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// A local identity record (entity allocator or local profile) failed to encode or decode.
    /// Error gives the reason.
    /// </summary>
    public sealed class LocalIdentityPersistenceException : IOException
    {
        public LocalIdentityPersistenceException(LocalIdentityPersistenceError error, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public LocalIdentityPersistenceError Error { get; }
    }
}
