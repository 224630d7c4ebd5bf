/*
 * Holds an issuer and subject pair. Each part must be between one and a fixed maximum number of
 * UTF-16 code units, with no control characters and no unpaired surrogates. The constructor
 * validates both parts and throws on the first bad one. IsValid reruns the same check, so a
 * default instance with null parts reports false. Equality and hashing are ordinal, with no case
 * or normalization folding.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A verifier-issued issuer/subject pair, already normalized by the
    /// verifier port. Neither part is a core credential or display name.
    /// </summary>
    public readonly struct VerifiedPrincipal : IEquatable<VerifiedPrincipal>
    {
        /// <summary>
        /// Limits count UTF-16 code units, so a character outside the Basic Multilingual Plane uses
        /// two of the allowed units.
        /// </summary>
        public const int MaximumIssuerLength = 128;
        public const int MaximumSubjectLength = 256;

        public VerifiedPrincipal(string issuer, string subject)
        {
            ValidatePart(issuer, MaximumIssuerLength, nameof(issuer));
            ValidatePart(subject, MaximumSubjectLength, nameof(subject));

            Issuer = issuer;
            Subject = subject;
        }

        public string Issuer { get; }

        public string Subject { get; }

        public bool IsValid =>
            IsValidPart(Issuer, MaximumIssuerLength) &&
            IsValidPart(Subject, MaximumSubjectLength);

        public bool Equals(VerifiedPrincipal other) =>
            StringComparer.Ordinal.Equals(Issuer, other.Issuer) &&
            StringComparer.Ordinal.Equals(Subject, other.Subject);

        public override bool Equals(object obj) =>
            obj is VerifiedPrincipal other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Null parts, as in a default instance, hash like empty strings, so GetHashCode
                // never throws.
                int hash = StringComparer.Ordinal.GetHashCode(Issuer ?? string.Empty);
                return hash * 397 ^ StringComparer.Ordinal.GetHashCode(Subject ?? string.Empty);
            }
        }

        public static bool operator ==(VerifiedPrincipal left, VerifiedPrincipal right) =>
            left.Equals(right);

        public static bool operator !=(VerifiedPrincipal left, VerifiedPrincipal right) =>
            !left.Equals(right);

        private static void ValidatePart(string value, int maximumLength, string parameterName)
        {
            // Null gets ArgumentNullException. Empty, overlong or malformed text gets
            // ArgumentException, whose message states the allowed length.
            if (value == null)
                throw new ArgumentNullException(parameterName);
            if (!IsValidPart(value, maximumLength))
            {
                throw new ArgumentException(
                    "Verified principal " + parameterName +
                    " must contain 1 to " + maximumLength +
                    " well-formed, non-control characters.",
                    parameterName);
            }
        }

        private static bool IsValidPart(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length > maximumLength)
                return false;

            // Reject embedded controls and malformed surrogate pairs instead
            // of trimming, escaping, or changing verifier ordinal material.
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                // char.IsControl covers the C0 and C1 ranges, so a tab or newline anywhere rejects
                // the part.
                if (char.IsControl(current))
                    return false;
                if (char.IsHighSurrogate(current))
                {
                    if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                        return false;
                    index++;
                }
                else if (char.IsLowSurrogate(current))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
