using System;
using System.Collections.Generic;

namespace IxdeZa.Core.Entities
{
	/// <summary>
	/// Fixed equipment schema. Every host and player projection enumerates this
	/// same ordered family, so headless and windowed renderers consume one
	/// backend equipment commit and omitted entries remain explicit empty-slot
	/// ordinals instead of a presentation-owned slot catalog.
	/// </summary>
	public static class EquipmentWornSlots
	{
		/// <summary>
		/// This order defines All and the preference in SlotFor. For example, Ring1 is tried before
		/// Ring2.
		/// </summary>
		private static readonly EquipmentSlot[] Slots =
		{
			EquipmentSlot.Outfit, EquipmentSlot.Neck, EquipmentSlot.Belt,
			EquipmentSlot.Ring1, EquipmentSlot.Ring2,
			EquipmentSlot.Charm1, EquipmentSlot.Charm2, EquipmentSlot.Charm3,
		};
		public static IReadOnlyList<EquipmentSlot> All { get; } = Array.AsReadOnly(Slots);

		public static EquipmentWearKind KindOf(EquipmentSlot slot)
		{
			switch (slot)
			{
				case EquipmentSlot.Outfit: return EquipmentWearKind.Outfit;
				case EquipmentSlot.Neck: return EquipmentWearKind.Neck;
				case EquipmentSlot.Belt: return EquipmentWearKind.Belt;
				case EquipmentSlot.Ring1:
				case EquipmentSlot.Ring2: return EquipmentWearKind.Ring;
				case EquipmentSlot.Charm1:
				case EquipmentSlot.Charm2:
				case EquipmentSlot.Charm3: return EquipmentWearKind.Charm;
				// Any slot not listed, None included, is not worn.
				default: return EquipmentWearKind.None;
			}
		}

		public static bool IsWorn(EquipmentSlot slot) =>
			KindOf(slot) != EquipmentWearKind.None;
		public static bool Accepts(EquipmentSlot slot,
			EquipmentWearKind kind) =>
			kind != EquipmentWearKind.None && KindOf(slot) == kind;

		/// <summary>Resolve wear to its first explicit empty compatible slot,
		/// or the first compatible fixed slot when the schema is full.</summary>
		public static EquipmentSlot SlotFor(EquipmentWearKind kind,
			EquipmentSnapshot? worn)
		{
			// For example, with Ring1 occupied and Ring2 empty a Ring goes to Ring2. With both
			// occupied it returns Ring1. A kind with no slot yields None, and a null snapshot
			// yields the first compatible slot.
			EquipmentSlot firstMatching = EquipmentSlot.None;
			for (int i = 0; i < Slots.Length; i++)
			{
				if (KindOf(Slots[i]) != kind) continue;
				if (firstMatching == EquipmentSlot.None)
					firstMatching = Slots[i];
				if (worn is null || !worn.TryGetEquipped(Slots[i], out _))
					return Slots[i];
			}
			return firstMatching;
		}
	}
}
