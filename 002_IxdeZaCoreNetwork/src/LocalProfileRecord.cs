/*
 * Pairs a non-empty local profile GUID with a valid player ID as an immutable value with value
 * equality. The constructor rejects either missing part, and IsValid repeats those checks, so a
 * default instance reports false.
 */
using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// One local profile mapping. This public data survives process death;
    /// expiring tickets, keys, and verifier material never belong here.
    /// </summary>
    public readonly struct LocalProfileRecord : IEquatable<LocalProfileRecord>
    {
        public LocalProfileRecord(Guid profileId, PlayerId playerId)
        {
            if (profileId == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(profileId));
            if (!playerId.IsValid)
                throw new ArgumentException("A valid player ID is required.", nameof(playerId));

            ProfileId = profileId;
            PlayerId = playerId;
        }

        public Guid ProfileId { get; }

        public PlayerId PlayerId { get; }

        public bool IsValid =>
            ProfileId != Guid.Empty && PlayerId.IsValid;

        public bool Equals(LocalProfileRecord other) =>
            ProfileId == other.ProfileId && PlayerId == other.PlayerId;

        public override bool Equals(object obj) =>
            obj is LocalProfileRecord other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same multiply-by-397-then-XOR fold as the other records here, and
                // unchecked lets the product wrap. Both fields also feed Equals, so equal records
                // always hash alike.
                return (ProfileId.GetHashCode() * 397) ^
                    PlayerId.GetHashCode();
            }
        }

        public static bool operator ==(LocalProfileRecord left, LocalProfileRecord right) =>
            left.Equals(right);

        public static bool operator !=(LocalProfileRecord left, LocalProfileRecord right) =>
            !left.Equals(right);
    }
}
