using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
	/// <summary>
	/// Canonical identity for one item or loot instance. Spawn, inventory,
	/// equipment, and loot reactors must converge on the same value for the same
	/// artifact lifecycle; component presentation IDs are deliberately separate.
	/// </summary>
	public readonly struct ItemInstanceId : IEquatable<ItemInstanceId>, IComparable<ItemInstanceId>
	{
		public ItemInstanceId(ulong value)
		{
			Value = value;
		}

		public ulong Value { get; }

		/// <summary>
		/// Zero is reserved as invalid, so default(ItemInstanceId) is invalid.
		/// </summary>
		public bool IsValid => Value != 0;

		public bool Equals(ItemInstanceId other) => Value == other.Value;
		public override bool Equals(object? obj) => obj is ItemInstanceId other && Equals(other);
		public override int GetHashCode() => Value.GetHashCode();
		public int CompareTo(ItemInstanceId other) => Value.CompareTo(other.Value);
		public override string ToString() => $"ItemInstance({Value})";

		public static bool operator ==(ItemInstanceId left, ItemInstanceId right) => left.Equals(right);
		public static bool operator !=(ItemInstanceId left, ItemInstanceId right) => !left.Equals(right);
	}
}
