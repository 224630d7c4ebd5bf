/*
 * An IOException for local profile storage that carries a LocalProfileStoreError, so callers can
 * branch on the code rather than the message.
 */
using System;
using System.IO;

namespace IxdeZa.Core.Persistence
{
    public sealed class LocalProfileStoreException : IOException
    {
        public LocalProfileStoreException(LocalProfileStoreError error, string message, Exception? innerException = null)
            : base(message, innerException)
        {
            Error = error;
        }

        public LocalProfileStoreError Error { get; }
    }
}
