namespace IxdeZa.Bootstrap
{
    /// <summary>Maps a kernel spell's Effect id to the Nexus's sound language. Kernel spells name
    /// the effect (a projectile, a burst, a shape, a glyph) and Content spells brand it, so the word
    /// an id carries is its element — fire, frost, light — with its shape as the fallback class.</summary>
    public static class IxdeZaSpellSound
    {
        /// <summary>
        /// Cast seeds its noise with 11 plus this value, so renumbering an element changes its cast
        /// sound.
        /// </summary>
        public enum Element : byte
        {
            Arcane = 0,
            Fire = 1,
            Frost = 2,
            Light = 3,
            Wind = 4,
            Stone = 5,
            Ward = 6,
            Lightning = 7,
            Physical = 8,
            Radiant = Light
        }

        /// <summary>Which stage of a spell's life is sounding.</summary>
        public enum Phase : byte
        {
            Cast = 0,
            Launch = 1,
            Impact = 2,
            Pulse = 3,
            Tick = 4,
            Fizzle = 5,
            Draw = Cast,
            Release = Launch,
            Travel = Tick
        }

        /// <summary>
        /// The first match wins, so test order decides overlaps. "lightning" is checked before
        /// "light", and "firelight" gives Fire. Matches are plain substrings anywhere in the id. A
        /// null or empty id, or one with no match, gives Arcane.
        /// </summary>
        public static Element FromEffectId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return Element.Arcane;
            }
            // Invariant lowering keeps the matching independent of the player's locale.
            string lower = id.ToLowerInvariant();
            if (lower.Contains("fire") || lower.Contains("ember") || lower.Contains("flame") || lower.Contains("explosion"))
            {
                return Element.Fire;
            }
            if (lower.Contains("frost") || lower.Contains("ice") || lower.Contains("snow"))
            {
                return Element.Frost;
            }
            if (lower.Contains("lightning") || lower.Contains("thunder") || lower.Contains("spark"))
            {
                return Element.Lightning;
            }
            if (lower.Contains("heal") || lower.Contains("light") || lower.Contains("holy") || lower.Contains("verdict"))
            {
                return Element.Light;
            }
            if (lower.Contains("wind") || lower.Contains("gust") || lower.Contains("air"))
            {
                return Element.Wind;
            }
            if (lower.Contains("stone") || lower.Contains("rock") || lower.Contains("earth"))
            {
                return Element.Stone;
            }
            if (lower.Contains("ward") || lower.Contains("shield") || lower.Contains("shell"))
            {
                return Element.Ward;
            }
            if (lower.Contains("arrow"))
            {
                return Element.Physical;
            }
            return Element.Arcane;
        }
    }
}
