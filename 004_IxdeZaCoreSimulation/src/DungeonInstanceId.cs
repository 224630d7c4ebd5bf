using System;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Deterministic 64-bit identifier for an instanced arena created using procedural seed resolution.
    /// </summary>
    public readonly struct DungeonInstanceId : IEquatable<DungeonInstanceId>, IComparable<DungeonInstanceId>
    {
        /// <summary>
        /// Instantiates a new <see cref="DungeonInstanceId"/>.
        /// </summary>
        /// <param name="value">The numeric dungeon instance identifier.</param>
        public DungeonInstanceId(ulong value)
        {
            // Zero is reserved: it equals Invalid and default(DungeonInstanceId), and IsValid is
            // false for it.
            Value = value;
        }

        /// <summary>
        /// Gets the invalid sentinel identifier.
        /// </summary>
        public static readonly DungeonInstanceId Invalid = new DungeonInstanceId(0);

        /// <summary>
        /// Gets the numeric value of the instance identifier.
        /// </summary>
        public ulong Value { get; }

        /// <summary>
        /// Gets a value indicating whether the identifier is valid.
        /// </summary>
        public bool IsValid => Value != 0UL;

        /// <inheritdoc/>
        public bool Equals(DungeonInstanceId other)
        {
            return Value == other.Value;
        }

        /// <inheritdoc/>
        public int CompareTo(DungeonInstanceId other)
        {
            // Ordering is plain numeric order of Value and agrees with Equals.
            return Value.CompareTo(other.Value);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return obj is DungeonInstanceId other && Equals(other);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Equal values hash alike, so the struct works as a Dictionary key, as the encounter
            // and bounds maps use it.
            return Value.GetHashCode();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Example: a value of 42 prints as "DungeonInstance:42".
            return $"DungeonInstance:{Value}";
        }

        /// <summary>
        /// Operator ==.
        /// </summary>
        public static bool operator ==(DungeonInstanceId left, DungeonInstanceId right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Operator !=.
        /// </summary>
        public static bool operator !=(DungeonInstanceId left, DungeonInstanceId right)
        {
            return !left.Equals(right);
        }
    }
}
