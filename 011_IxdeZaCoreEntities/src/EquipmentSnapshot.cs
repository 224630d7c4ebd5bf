/*
 * Holds one character's equipped items as a read-only list sorted by slot, with no two entries
 * sharing a slot or an item instance. The constructor copies the caller's sequence, sorts it, and
 * checks neighbouring slots and a set of instance IDs before wrapping the private array.
 * TryGetEquipped scans that list by slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
	/// Immutable complete equipment-component commit for one character. It is
	/// deliberately owner-scoped rather than a global roster, so insertion order
	/// cannot matter and every occupied slot is sorted by slot ordinal.
	public sealed class EquipmentSnapshot
	{
		/// Finite complete schema: every EquipmentSlot except None below.
		public const int MaximumItems = 10;

		/// <summary>
		/// This wraps a private copy, so neither Items nor the caller's original collection can
		/// change the stored entries.
		/// </summary>
		private readonly ReadOnlyCollection<EquippedItem> _items;

		public EquipmentSnapshot(
			EntityId owner,
			uint revision,
			IEnumerable<EquippedItem> items)
		{
			if (!owner.IsValid)
				throw new ArgumentException("Equipment owner must be valid.", nameof(owner));
			Owner = owner;
			Revision = revision;
			EquippedItem[] array = CopyToArray(items);
			// Because the entries are sorted first, a repeated slot always sits next to its
			// duplicate, so comparing neighbours finds it.
			if (array.Length > 1)
				Array.Sort(
					array,
					static (a, b) => a.Slot.CompareTo(b.Slot));
			// No set is needed for zero or one entry, since a duplicate needs at least two.
			var seenItems = array.Length > 1
				? new HashSet<ItemInstanceId>(array.Length)
				: null;
			for (int i = 0; i < array.Length; i++)
			{
				if (i > 0 && array[i].Slot == array[i - 1].Slot)
					throw new ArgumentException(
						$"Duplicate equipment slot {array[i].Slot}.",
						nameof(items));
				if (seenItems is not null && !seenItems.Add(array[i].ItemInstanceId))
					throw new ArgumentException(
						$"Duplicate equipped item instance {array[i].ItemInstanceId}.",
						nameof(items));
			}
			_items = Array.AsReadOnly(array);
		}

		/// <summary>
		/// A null sequence becomes an empty array. Otherwise the values are always copied into a
		/// new array, sized from Count when the source type exposes one.
		/// </summary>
		internal static T[] CopyToArray<T>(IEnumerable<T>? values)
		{
			if (values is null)
				return Array.Empty<T>();
			if (values is ICollection<T> collection)
			{
				if (collection.Count == 0)
					return Array.Empty<T>();
				T[] copied = new T[collection.Count];
				collection.CopyTo(copied, 0);
				return copied;
			}
			if (values is IReadOnlyCollection<T> readOnlyCollection)
			{
				if (readOnlyCollection.Count == 0)
					return Array.Empty<T>();
				var copied = new T[readOnlyCollection.Count];
				int offset = 0;
				// IReadOnlyCollection has no CopyTo, so the array is sized from Count and filled
				// by enumeration.
				foreach (T value in values)
					copied[offset++] = value;
				return copied;
			}
			var list = new List<T>();
			foreach (T value in values)
				list.Add(value);
			return list.Count == 0
				? Array.Empty<T>()
				: list.ToArray();
		}

		public EntityId Owner { get; }
		public uint Revision { get; }
		public IReadOnlyList<EquippedItem> Items => _items;

		/// Return the equipped record for `slot`, if occupied.
		public bool TryGetEquipped(EquipmentSlot slot, out EquippedItem item)
		{
			// This is a linear scan that returns the first entry with the slot. The constructor
			// guarantees there is at most one.
			for (int i = 0; i < _items.Count; i++)
				if (_items[i].Slot == slot)
				{
					item = _items[i];
					return true;
				}
			item = default;
			return false;
		}
	}
}
