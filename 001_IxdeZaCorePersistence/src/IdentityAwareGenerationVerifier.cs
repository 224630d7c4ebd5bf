/*
 * Checks a bindings bundle against its manifest without other world data. The manifest and schema
 * are validated, and the byte count must lie within fixed bounds and equal the descriptor. The
 * hash must also match, and the decoded bindings must name the manifest's world and generation and
 * hold only the owner reservation. Failures are reported as IdentityAwareGenerationException with
 * an error code.
 */
using System;
namespace IxdeZa.Core.Persistence
{
    public static class IdentityAwareGenerationVerifier
    {
        public static WorldActorBindings VerifyOfflineBindings(IdentityAwareGenerationManifest manifest, byte[] encodedBindings)
        {
            if (encodedBindings == null) throw new ArgumentNullException(nameof(encodedBindings));
            IdentityAwareGenerationCodec.ValidateManifest(manifest);
            if (!IdentityAwareGenerationManifest.IsSupportedSchema(manifest.SchemaVersion))
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.UnsupportedSchema, $"Identity-aware generation schema {manifest.SchemaVersion} is unsupported.");
            // Size bounds come before hashing, so an oversized buffer is rejected without hashing
            // it.
            if (encodedBindings.Length > 196674) throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.SizeLimitExceeded, "The encoded world actor bindings exceed the byte limit.");
            if (encodedBindings.Length < 66) throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.InvalidData, "The encoded world actor bindings are truncated.");
            if ((ulong)encodedBindings.Length != manifest.Bindings.EncodedLength)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.BindingMismatch, "The encoded bindings length does not match the manifest descriptor.");
            // The hash is checked before decoding, so the decoder only sees bytes whose length and
            // hash the manifest names.
            if (Kernel.Hash256.Compute(encodedBindings) != manifest.Bindings.Hash)
                throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.BindingMismatch, "The encoded bindings hash does not match the manifest descriptor.");
            var bindings = WorldActorBindingsCodec.Decode(encodedBindings);
            if (bindings.WorldId != manifest.WorldId) throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.BindingMismatch, "The bindings world does not match the manifest world.");
            if (bindings.Generation != manifest.Generation) throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.BindingMismatch, "The bindings generation does not match the manifest generation.");
            // Exactly one binding is allowed, and it must equal the owner; an empty list or an
            // extra actor fails.
            if (bindings.Bindings.Count != 1 || bindings.Bindings[0] != manifest.Owner) throw IdentityAwareGenerationCodec.Failure(IdentityAwareGenerationError.BindingMismatch, "Offline bindings must contain exactly the complete manifest owner reservation.");
            return bindings;
        }
    }

    /// <summary>
    /// Carries an error code; deriving from IOException lets I/O handlers catch it.
    /// </summary>
    public sealed class IdentityAwareGenerationException : System.IO.IOException
    {
        public IdentityAwareGenerationException(IdentityAwareGenerationError error, string message, Exception innerException = null) : base(message, innerException) { Error = error; }
        public IdentityAwareGenerationError Error { get; }
    }
}
