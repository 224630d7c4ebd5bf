namespace IxdeZa.UI
{
    /// <summary>Fixed slot counts of the gameplay HUD.</summary>
    public static class IxdeZaHudLayout
    {
        /// <summary>Ability slots shown at once: one page of the six-slot loadout.</summary>
        public const int VisibleAbilitySlotCount = 3;

        /// <summary>Hotbar slots, 0 to 8.</summary>
        public const int ItemSlotCount = 9;
    }
}
