/*
 * Defines three small immutable value types used to describe a formula layout: an identifier
 * backed by a ulong, a coordinate on a 9x9 grid, and a cell that places a piece on that grid. Each
 * constructor rejects out-of-range input, so code that uses these types can index a fixed 81-slot
 * board directly from X and Y.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Deterministic identifier for a player formula.
    /// </summary>
    public readonly struct AbilityFormulaId : IEquatable<AbilityFormulaId>, IComparable<AbilityFormulaId>
    {
        public AbilityFormulaId(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        /// <summary>
        /// Zero counts as the unset identifier, so default(AbilityFormulaId) is never valid.
        /// </summary>
        public bool IsValid => Value != 0;

        public bool Equals(AbilityFormulaId other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object? obj)
        {
            return obj is AbilityFormulaId other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public int CompareTo(AbilityFormulaId other)
        {
            return Value.CompareTo(other.Value);
        }

        public static bool operator ==(AbilityFormulaId left, AbilityFormulaId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(AbilityFormulaId left, AbilityFormulaId right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// Discrete integer-coordinate grid reference for board formula layout sigils.
    /// </summary>
    public readonly struct FormulaCoordinate : IEquatable<FormulaCoordinate>, IComparable<FormulaCoordinate>
    {
        /// <summary>
        /// Both arguments are bytes and cannot be negative, so only the upper bound of 8 needs
        /// checking. The constructor is what keeps every coordinate inside the 9x9 board that the
        /// compiler indexes as y*9+x.
        /// </summary>
        public FormulaCoordinate(byte x, byte y)
        {
            if (x > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(x), "Formula grid X coordinate must be 0..8.");
            }

            if (y > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(y), "Formula grid Y coordinate must be 0..8.");
            }

            X = x;
            Y = y;
        }

        public byte X { get; }

        public byte Y { get; }

        public bool Equals(FormulaCoordinate other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object? obj)
        {
            return obj is FormulaCoordinate other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Y goes in the high byte and X in the low byte. Both are at most 8, so distinct
            // coordinates always get distinct hashes; for example, (3, 2) gives 2<<8 | 3 = 515.
            return (Y << 8) | X;
        }

        public int CompareTo(FormulaCoordinate other)
        {
            // The order is row-major, with Y compared before X, so (8, 0) sorts before (0, 1).
            int yCompare = Y.CompareTo(other.Y);
            return yCompare != 0 ? yCompare : X.CompareTo(other.X);
        }

        public static bool operator ==(FormulaCoordinate left, FormulaCoordinate right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(FormulaCoordinate left, FormulaCoordinate right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }

    /// <summary>
    /// A player sigil placed on a specific formula board grid coordinate.
    /// </summary>
    public readonly struct AbilityFormulaCell
    {
        /// <summary>
        /// The literal is not range-checked here. The compiler checks it against the piece
        /// definition's parameter range, and QuarterTurns is limited to 0..3 so that a rotation
        /// never wraps more than once.
        /// </summary>
        public AbilityFormulaCell(FormulaCoordinate coordinate, ContentHandle piece, byte quarterTurns, int literalValue)
        {
            if (!piece.IsValid)
            {
                throw new ArgumentException("Piece handle must be valid.", nameof(piece));
            }

            if (quarterTurns > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(quarterTurns), "Quarter turns must be 0..3.");
            }

            Coordinate = coordinate;
            Piece = piece;
            QuarterTurns = quarterTurns;
            LiteralValue = literalValue;
        }

        public FormulaCoordinate Coordinate { get; }

        public ContentHandle Piece { get; }

        public byte QuarterTurns { get; }

        public int LiteralValue { get; }
    }
}
