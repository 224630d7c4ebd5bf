/*
 * Immutable snapshot of one ability slot for display: slot number, name, mana cost, unlock state
 * and remaining cooldown in ticks.
 */
using System;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One ability slot as shown on the HUD.
    /// </summary>
    public readonly struct IxdeZaIsekaiAbilitySlotHud
    {
        public IxdeZaIsekaiAbilitySlotHud(
            int slot,
            string name,
            int manaCost,
            bool unlocked,
            ulong remainingCooldownTicks)
        {
            Slot = slot;
            // A null name throws. The other values are stored without any range check.
            Name = name ?? throw new ArgumentNullException("name");
            ManaCost = manaCost;
            Unlocked = unlocked;
            RemainingCooldownTicks = remainingCooldownTicks;
        }

        public int Slot { get; }

        public string Name { get; }

        public int ManaCost { get; }

        public bool Unlocked { get; }

        public ulong RemainingCooldownTicks { get; }
    }
}
