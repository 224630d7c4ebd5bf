using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace IxdeZa.Vfx
{
    /// <summary>
    /// Values are stored as integers in JSON and in Key(), so renumbering members changes saved
    /// styles and keys.
    /// </summary>
    public enum VfxElement : byte
    {
        Arcane = 0,
        Fire = 1,
        Frost = 2,
        Lightning = 3,
        Holy = 4,
        Nature = 5,
        Earth = 6,
        Wind = 7,
        Shadow = 8,
        Water = 9,
        Physical = 10,
    }

    public enum VfxMotif : byte
    {
        Orb = 0,
        Shard = 1,
        Arrow = 2,
        Spark = 3,
    }

    public enum VfxImpactShape : byte
    {
        Burst = 0,
        Ring = 1,
        Pillar = 2,
    }

    public enum VfxPulseKind : byte
    {
        Status = 0,
        Heal = 1,
        Shield = 2,
        Motion = 3,
        Area = 4,
        // Names the style panel's preview uses for the same pulses: a burst is the area circle, a
        // shock the motion gust, a ring the shield; an element with no pulse of its own takes the
        // status one.
        Burst = Area,
        Shock = Motion,
        Ring = Shield,
        None = Status,
        // Names the offline root's ability pulses use: a ward is the shield, a buff and a plain
        // hit take the status pulse.
        Ward = Shield,
        Buff = Status,
        Hit = Status,
    }

    public enum VfxRenderMode : byte
    {
        Cube = 0,
        Streak = 1,
        Plate = 2,
        Oriented = 3,
        // Names the presets use for the same modes: the default cube is drawn as a billboard.
        Billboard = Cube,
        Alpha = Cube,
        Glow = Cube,
        Sprite = Cube,
        Stretched = Streak,
        Horizontal = Plate,
    }

    public enum VfxSpawnShape : byte
    {
        Point = 0,
        Sphere = 1,
        Cone = 2,
        Ring = 3,
        Disc = 4,
        Line = 5,
        Tube = 6,
        Star = 7,
        // Names the presets use for the same shapes (a hemisphere is a cone with a wide angle).
        PointCenter = Point,
        Hemisphere = Cone,
        Circle = Ring,
        Disk = Disc,
        XzStar = Star,
    }

    /// <summary>
    /// A skill's visual signature: an element that picks the color ramp, a motif
    /// (orb/shard/arrow/spark), an impact shape and four tunables (size, density,
    /// trail, glow).
    /// </summary>
    [Serializable]
    public sealed class VfxSkillStyle
    {
        public VfxElement element = VfxElement.Arcane;
        public VfxMotif motif = VfxMotif.Orb;
        public VfxImpactShape impact = VfxImpactShape.Burst;

        /// <summary>Custom colors replace the element ramp in <see cref="Ramp"/>.</summary>
        public bool customColors;
        public Color primary = Color.white;
        public Color secondary = Color.gray;

        public float size = 1f;
        public float density = 1f;
        public float trail = 1f;
        public float glow = 1f;

        /// <summary>Extra twist in turns, clamped to 0..1; 0 leaves the shape unchanged.</summary>
        public float spiral;

        public const float MinSize = 0.5f;
        public const float MaxSize = 2f;

        /// <summary>
        /// Every field is a value type, so the shallow copy shares nothing with the source.
        /// </summary>
        public VfxSkillStyle Clone()
        {
            return (VfxSkillStyle)MemberwiseClone();
        }

        /// <summary>
        /// Always returns a new copy and never edits this one. Undefined enum values fall back to
        /// the defaults. NaN or infinity goes to the default and other values are clamped: size 3
        /// becomes 2, and a NaN density becomes 1.
        /// </summary>
        public VfxSkillStyle Clamped()
        {
            VfxSkillStyle s = Clone();
            if (!Enum.IsDefined(typeof(VfxElement), s.element)) s.element = VfxElement.Arcane;
            if (!Enum.IsDefined(typeof(VfxMotif), s.motif)) s.motif = VfxMotif.Orb;
            if (!Enum.IsDefined(typeof(VfxImpactShape), s.impact)) s.impact = VfxImpactShape.Burst;
            s.size = Finite(s.size, 1f, MinSize, MaxSize);
            s.density = Finite(s.density, 1f, 0.3f, 2f);
            s.trail = Finite(s.trail, 1f, 0f, 2f);
            s.glow = Finite(s.glow, 1f, 0.4f, 2f);
            s.spiral = Finite(s.spiral, 0f, 0f, 1f);
            s.primary = Opaque(s.primary);
            s.secondary = Opaque(s.secondary);
            return s;
        }

        /// <summary>Content key: two styles render alike exactly when these match.</summary>
        public string Key()
        {
            // Clamping first lets out-of-range styles share a key with their clamped form: size 5
            // and size 2 give the same key.
            VfxSkillStyle s = Clamped();
            StringBuilder b = new StringBuilder(64);
            b.Append((int)s.element).Append('.').Append((int)s.motif).Append('.').Append((int)s.impact);
            // Colors enter the key only when custom, matching Ramp(), which ignores primary and
            // secondary otherwise.
            if (s.customColors) b.Append('.').Append(ColorUtility.ToHtmlStringRGB(s.primary)).Append('.').Append(ColorUtility.ToHtmlStringRGB(s.secondary));
            float[] knobs = { s.size, s.density, s.trail, s.glow, s.spiral };
            // Knobs are rounded to hundredths in invariant culture, so 1.234 becomes "123". Values
            // closer than about 0.005 can share a key.
            for (int i = 0; i < knobs.Length; i++) b.Append('.').Append(Mathf.RoundToInt(knobs[i] * 100f).ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }

        // --- persistence / sync ---

        public string ToJson()
        {
            // Writes the fields as they stand, unclamped. Readers get clamped values through
            // FromJson.
            return JsonUtility.ToJson(this);
        }

        /// <summary>Decodes and validates. Null when absent or garbled.</summary>
        public static VfxSkillStyle FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // A null result from the parser and any parse exception both become null, so callers
            // need only one check.
            try { return JsonUtility.FromJson<VfxSkillStyle>(json)?.Clamped(); }
            catch (Exception) { return null; }
        }

        // --- palettes ---

        public static VfxSkillStyle For(VfxElement element, VfxMotif motif = VfxMotif.Orb)
        {
            // customColors stays false, so primary and secondary hold ramp stops 2 and 4 for
            // display but do not change Ramp() or Key().
            return new VfxSkillStyle { element = element, motif = motif, primary = ElementPrimary(element), secondary = ElementSecondary(element) };
        }

        /// <summary>The five cooling ramp stops, hot core -> dying tail.</summary>
        public static Color[] ElementRamp(VfxElement element)
        {
            // The default branch covers Arcane and any undefined value.
            switch (element)
            {
                case VfxElement.Fire: return Hex("#FFF6C8", "#FFD060", "#FF8A20", "#D83A14", "#5A2A22");
                case VfxElement.Frost: return Hex("#F0FBFF", "#B4E8FF", "#74C8FF", "#3C9CE8", "#24507A");
                case VfxElement.Lightning: return Hex("#F8F6FF", "#D2CCFF", "#A094FF", "#7A6CFF", "#3A2E9A");
                case VfxElement.Holy: return Hex("#FFF8DC", "#FFE896", "#FFD25A", "#E8A830", "#A07020");
                case VfxElement.Nature: return Hex("#F4FFE0", "#C8F488", "#7CD850", "#3A9A3A", "#1E5A2E");
                case VfxElement.Earth: return Hex("#F4E4C4", "#D4B080", "#A07848", "#6E4E30", "#3E2C20");
                case VfxElement.Wind: return Hex("#FFFFFF", "#E8FFF6", "#B8F0DC", "#7CCCB8", "#4A8C84");
                case VfxElement.Shadow: return Hex("#F0D8FF", "#B870F0", "#7A30C0", "#401870", "#1A0C2C");
                case VfxElement.Water: return Hex("#F4FFFF", "#B8ECFF", "#5CC0F0", "#2878C8", "#183C78");
                case VfxElement.Physical: return Hex("#FFFFFF", "#ECE8E0", "#BEB6AA", "#8E867A", "#5A544C");
                default: return Hex("#FFFFFF", "#E8D8FF", "#B48CFF", "#7A50E0", "#3A2470");
            }
        }

        public static Color ElementPrimary(VfxElement element)
        {
            // Relies on every ramp having five stops; index 2 is the middle one.
            return ElementRamp(element)[2];
        }

        public static Color ElementSecondary(VfxElement element)
        {
            return ElementRamp(element)[4];
        }

        /// <summary>The element palette, or a light -> primary -> darkened-secondary
        /// ramp when the colors are custom.</summary>
        public Color[] Ramp()
        {
            if (!customColors) return ElementRamp(element);
            // Worked example with primary (1,0,0): hot is (1,0.75,0.75) and stop 1 is
            // (1,0.35,0.35). A grey secondary of 0.5 ends at 0.325.
            Color hot = Color.Lerp(primary, Color.white, 0.75f);
            return new[] { hot, Color.Lerp(primary, Color.white, 0.35f), primary, Color.Lerp(primary, secondary, 0.6f), Color.Lerp(secondary, Color.black, 0.35f) };
        }

        // --- name hints (Vietnamese and English words) ---

        static readonly KeyValuePair<VfxElement, string[]>[] ElementWords =
        {
            new KeyValuePair<VfxElement, string[]>(VfxElement.Fire, new[] { "lua", "hoa", "viem", "chay", "fire", "flame", "ember", "blaze", "burn", "inferno" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Frost, new[] { "bang", "tuyet", "han", "frost", "ice", "snow", "freeze", "glacier", "cryo" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Lightning, new[] { "set", "loi", "dien", "lightning", "thunder", "spark", "bolt", "storm" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Holy, new[] { "thanh", "quang", "sang", "thien", "holy", "light", "radiant", "divine", "sun", "heal", "hoi", "chua" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Nature, new[] { "moc", "cay", "rung", "nature", "leaf", "vine", "forest", "thorn", "poison", "doc" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Earth, new[] { "tho", "dat", "nham", "earth", "stone", "rock", "boulder", "quake" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Wind, new[] { "phong", "gio", "loc", "wind", "gale", "air", "gust", "tornado" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Shadow, new[] { "am", "hac", "bong", "toi", "vuc", "quy", "shadow", "dark", "void", "abyss", "curse" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Water, new[] { "thuy", "nuoc", "mua", "song", "water", "rain", "wave", "tide", "aqua" }),
            new KeyValuePair<VfxElement, string[]>(VfxElement.Arcane, new[] { "phep", "arcane", "mana", "rune", "magic", "astral" }),
        };

        /// <summary>
        /// Motif priority is arrow, then shard, then spark, so a name with both "bow" and "blade"
        /// gives Arrow. "spark" also marks Lightning, so one word can set both.
        /// </summary>
        static readonly string[] ArrowWords = { "ten", "tien", "cung", "ban", "xa", "arrow", "shot", "bow", "dart", "volley" };
        static readonly string[] ShardWords = { "kiem", "giao", "dao", "mui", "gai", "shard", "spike", "lance", "blade", "spear", "needle" };
        static readonly string[] SparkWords = { "tia", "chop", "spark", "flash", "zap" };

        /// <summary>Hint only. <see cref="element"/> stays Arcane when the name says nothing.</summary>
        public static bool TryHintFromName(string name, out VfxElement element, out VfxMotif? motif)
        {
            // An Arcane word also yields Arcane, but with a true return; only the return value
            // tells a match from no match.
            element = VfxElement.Arcane;
            motif = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            HashSet<string> tokens = Tokens(name);
            bool found = false;
            // The first matching entry in list order wins: a name with "fire" and "ice" hints
            // Fire.
            foreach (KeyValuePair<VfxElement, string[]> pair in ElementWords)
            {
                if (!AnyWord(tokens, pair.Value)) continue;
                element = pair.Key;
                found = true;
                break;
            }
            if (AnyWord(tokens, ArrowWords)) motif = VfxMotif.Arrow;
            else if (AnyWord(tokens, ShardWords)) motif = VfxMotif.Shard;
            else if (AnyWord(tokens, SparkWords)) motif = VfxMotif.Spark;
            // True when either an element or a motif matched, even if only one did.
            return found || motif.HasValue;
        }

        /// <summary>Lowercased, diacritic-stripped, split on anything that is not a
        /// letter or digit - Vietnamese included ("lửa" -> "lua").</summary>
        public static HashSet<string> Tokens(string text)
        {
            // Matching is by whole token, so "fireball" does not match "fire". Repeated words
            // collapse. text must not be null.
            HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
            string folded = Fold(text);
            StringBuilder cur = new StringBuilder();
            foreach (char c in folded)
            {
                // Any other character, apostrophes and hyphens included, ends the current token.
                if (char.IsLetterOrDigit(c)) { cur.Append(c); continue; }
                if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); }
            }
            // Flushes a token that runs to the end of the string.
            if (cur.Length > 0) tokens.Add(cur.ToString());
            return tokens;
        }

        /// <summary>NFD with combining marks dropped, 'đ'/'Đ' -> 'd'. '-' '_' ' ' stay
        /// intact so hyphenated and snake-case Vietnamese names still tokenize.</summary>
        public static string Fold(string text)
        {
            // 'đ' has no decomposition, so it is replaced before NFD. Lowercasing first turns 'Đ'
            // into 'đ' so one replace covers both.
            string s = text.ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char c in s)
                if (char.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
            // Recomposes what remains so tokens compare ordinally against the plain word lists.
            return b.ToString().Normalize(NormalizationForm.FormC);
        }

        static bool AnyWord(HashSet<string> tokens, string[] words)
        {
            foreach (string w in words) if (tokens.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// The fallback is returned unclamped, so callers must pass one already inside min..max.
        /// </summary>
        static float Finite(float v, float fallback, float min, float max)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return fallback;
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>Palettes never carry alpha, and hostile JSON may smuggle >1
        /// channels - clamp them home.</summary>
        static Color Opaque(Color c)
        {
            // A NaN or infinite channel becomes 1, and alpha is always forced to 1.
            return new Color(Mathf.Clamp01(Finite(c.r, 1f, 0f, 1f)), Mathf.Clamp01(Finite(c.g, 1f, 0f, 1f)), Mathf.Clamp01(Finite(c.b, 1f, 0f, 1f)), 1f);
        }

        static Color[] Hex(params string[] hex)
        {
            return VfxPresets.P(hex);
        }
    }
}
