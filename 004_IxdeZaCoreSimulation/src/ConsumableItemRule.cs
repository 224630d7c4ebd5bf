/*
 * Describes what eating or drinking one unit of an item restores to hunger, thirst and health,
 * plus an optional item handed back afterwards; SurvivalNeedsAuthority stores one rule per Item
 * handle.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Content-driven configuration for an item that can be eaten or drunk.
    /// </summary>
    public sealed class ConsumableItemRule
    {
        public ConsumableItemRule(
            ContentHandle item,
            int hungerRestored,
            int thirstRestored,
            int healthRestored = 0,
            ContentHandle returnItem = default,
            ushort returnItemQuantity = 0,
            ushort maxStack = 64)
        {
            if (!item.IsValid) throw new ArgumentException("Item handle must be valid.", nameof(item));
            // MaxStack is the stack limit passed to the inventory when the return item, or the
            // consumed item during compensation, is added back; zero is refused.
            if (maxStack == 0) throw new ArgumentOutOfRangeException(nameof(maxStack));

            Item = item;
            // The restored amounts are not sign-checked and are applied as signed resource deltas;
            // a zero amount skips that resource entirely.
            HungerRestored = hungerRestored;
            ThirstRestored = thirstRestored;
            HealthRestored = healthRestored;
            ReturnItem = returnItem;
            ReturnItemQuantity = returnItemQuantity;
            MaxStack = maxStack;
        }

        public ContentHandle Item { get; }
        public int HungerRestored { get; }
        public int ThirstRestored { get; }
        public int HealthRestored { get; }
        public ContentHandle ReturnItem { get; }
        public ushort ReturnItemQuantity { get; }
        public ushort MaxStack { get; }
    }
}
