using System;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// A non-empty process-local epoch value. It cannot compare independent
    /// processes and never stands in for an operation stream's monotonic token.
    /// </summary>
    public readonly struct BootSessionEpoch : IEquatable<BootSessionEpoch>
    {
        /// <summary>
        /// Guid.Empty is refused, so only a default-constructed epoch fails IsValid and prints
        /// "invalid".
        /// </summary>
        public BootSessionEpoch(Guid value)
        {
            if (value == Guid.Empty)
                throw new ArgumentOutOfRangeException(nameof(value));

            Value = value;
        }

        public Guid Value { get; }

        public bool IsValid => Value != Guid.Empty;

        /// <summary>
        /// Equality compares the GUID alone. No ordering is defined, because epochs from separate
        /// boots carry no sequence.
        /// </summary>
        public bool Equals(BootSessionEpoch other) => Value.Equals(other.Value);

        public override bool Equals(object obj) =>
            obj is BootSessionEpoch other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => !IsValid ? "invalid" : Value.ToString("D");

        public static bool operator ==(BootSessionEpoch left, BootSessionEpoch right) =>
            left.Equals(right);

        public static bool operator !=(BootSessionEpoch left, BootSessionEpoch right) =>
            !left.Equals(right);
    }
}
