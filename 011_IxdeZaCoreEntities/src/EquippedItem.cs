/*
 * Defines two immutable value types for an occupied equipment slot, both of which validate their
 * inputs in the constructor and compare by all of their fields. ItemFormulaBudget is either
 * entirely zero, meaning empty, or fully bounded. EquippedItem requires a defined slot other than
 * None, a valid item instance, a valid item type, and a valid capability whenever its budget is
 * non-empty.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Entities
{
	/// Initialize-only formula limits for the classified capability already
	/// installed for one equipped instance. The empty value intentionally has no
	/// per-axis capacity.
	public readonly struct ItemFormulaBudget : IEquatable<ItemFormulaBudget>
	{
		/// <summary>
		/// A struct's default value zeroes every field, so default(ItemFormulaBudget) is the empty
		/// budget that EquippedItem uses when no budget is given.
		/// </summary>
		public ItemFormulaBudget(ushort maxComplexity, byte maxWidth,
			byte maxHeight, ushort maxPotency, uint maxReachMm)
		{
			// The limits apply only once any field is nonzero. For example, (24, 9, 9, 1, 1) is
			// accepted, while (25, 9, 9, 1, 1) and (0, 3, 3, 1, 1) both throw.
			if (maxComplexity != 0 || maxWidth != 0 || maxHeight != 0
				|| maxPotency != 0 || maxReachMm != 0)
			{
				// Potency and reach only need to be nonzero. Complexity is capped at 24, and width
				// and height at 9.
				if (maxComplexity == 0 || maxComplexity > 24
					|| maxWidth == 0 || maxWidth > 9
					|| maxHeight == 0 || maxHeight > 9
					|| maxPotency == 0 || maxReachMm == 0)
					throw new ArgumentOutOfRangeException(
						nameof(maxComplexity),
						"Formula budgets must be empty or fully bounded by the 24-cell 9x9 runtime limits.");
			}
			MaximumComplexity = maxComplexity;
			MaximumWidth = maxWidth;
			MaximumHeight = maxHeight;
			MaximumPotency = maxPotency;
			MaximumReachMillimeters = maxReachMm;
		}

		public ushort MaximumComplexity { get; }
		public byte MaximumWidth { get; }
		public byte MaximumHeight { get; }
		public ushort MaximumPotency { get; }
		public uint MaximumReachMillimeters { get; }

		public bool Equals(ItemFormulaBudget other)
		{
			return MaximumComplexity == other.MaximumComplexity
				&& MaximumWidth == other.MaximumWidth
				&& MaximumHeight == other.MaximumHeight
				&& MaximumPotency == other.MaximumPotency
				&& MaximumReachMillimeters == other.MaximumReachMillimeters;
		}
		public override bool Equals(object? obj) =>
			obj is ItemFormulaBudget other && Equals(other);
		/// <summary>
		/// The hash combines the same five fields that Equals compares, so equal budgets hash
		/// equally.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(
			MaximumComplexity, MaximumWidth, MaximumHeight, MaximumPotency,
			MaximumReachMillimeters);
		public static bool operator ==(ItemFormulaBudget left,
			ItemFormulaBudget right) => left.Equals(right);
		public static bool operator !=(ItemFormulaBudget left,
			ItemFormulaBudget right) => !left.Equals(right);
	}

	/// One occupied equipment slot without presentation pixels, platform resource
	/// data, texture identities, atlas rectangles, or ownership handles.
	public readonly struct EquippedItem : IEquatable<EquippedItem>
	{
		public EquippedItem(
			EquipmentSlot slot,
			ItemInstanceId itemInstanceId,
			ContentHandle itemType,
			ContentHandle capability = default,
			ItemFormulaBudget formulaBudget = default)
		{
			// Enum.IsDefined also rejects integers cast to EquipmentSlot that match no declared
			// member.
			if (slot == EquipmentSlot.None || !Enum.IsDefined(typeof(EquipmentSlot), slot))
				throw new ArgumentOutOfRangeException(nameof(slot));
			if (!itemInstanceId.IsValid)
				throw new ArgumentException(
					"Item instance ID must be valid.",
					nameof(itemInstanceId));
			if (!itemType.IsValid)
				throw new ArgumentException(
					"Item type must be valid.",
					nameof(itemType));
			// Any non-empty budget has a complexity above zero, so in effect every non-empty
			// budget requires a valid capability handle.
			if (formulaBudget.MaximumComplexity > 0 && !capability.IsValid)
				throw new ArgumentException(
					"A formula budget requires a stable capability handle.",
					nameof(capability));

			Slot = slot;
			ItemInstanceId = itemInstanceId;
			ItemType = itemType;
			Capability = capability;
			FormulaBudget = formulaBudget;
		}

		public EquipmentSlot Slot { get; }
		public ItemInstanceId ItemInstanceId { get; }
		public ContentHandle ItemType { get; }
		public ContentHandle Capability { get; }
		public ItemFormulaBudget FormulaBudget { get; }

		/// <summary>
		/// Two entries are equal only when the slot, the instance, the type, the capability and the
		/// whole budget all match.
		/// </summary>
		public bool Equals(EquippedItem other)
		{
			return Slot == other.Slot
				&& ItemInstanceId.Equals(other.ItemInstanceId)
				&& ItemType.Equals(other.ItemType)
				&& Capability.Equals(other.Capability)
				&& FormulaBudget.Equals(other.FormulaBudget);
		}

		public override bool Equals(object? obj) =>
			obj is EquippedItem other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(
			Slot, ItemInstanceId, ItemType, Capability, FormulaBudget);
		public static bool operator ==(EquippedItem left, EquippedItem right) =>
			left.Equals(right);
		public static bool operator !=(EquippedItem left, EquippedItem right) =>
			!left.Equals(right);
	}
}
