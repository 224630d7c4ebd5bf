/*
 * Decides how a town figure reacts to being hit and tracks its health. StanceOf classifies a
 * figure and HealthOf gives its starting health. A Vitality built from both takes blows through
 * Take and counts down faint and grudge timers through Tick. The line methods return a seed-chosen
 * bark for each kind of reaction. Untouchable figures ignore every blow, and a fainted figure
 * ignores blows until Tick revives it at full health.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    public static class IsekaiFigureCombat
    {
        public enum Stance
        {
            Townsfolk = 0,
            Guard = 1,
            Untouchable = 2,
            /// <summary>
            /// Guest shares its value with Untouchable, as Unhurt does with Ignored, so the paired
            /// names compare equal.
            /// </summary>
            Guest = Untouchable
        }

        public enum Outcome
        {
            Ignored = 0,
            Hurt = 1,
            Fainted = 2,
            Unhurt = Ignored
        }

        public const float FaintSeconds = 40f;
        public const float GuardGrudgeSeconds = 25f;
        public const float GuardWatch = 16f;
        public const int GuardBlow = 8;
        public const float GuardReach = 2.1f;
        public const float GuardBlowEvery = 1.3f;
        public const float GuardWindup = 0.35f;
        public const int GuardBlowOnMonster = 6;
        public const string FaintLine = "...";
        public const string WakeLine = "Ư... đầu tôi...";

        private static readonly string[] GuardWords =
        {
            "Lính", "lính", "Thống lĩnh", "cấm quân", "Vệ binh", "vệ binh", "Hiệp sĩ", "hiệp sĩ"
        };

        /// <summary>
        /// Checks run in priority order. A story speaker or one of the four listed figures is
        /// Untouchable even if its name holds a guard word. Only after that do the Watchman key or
        /// a guard word make a figure a Guard.
        /// </summary>
        public static Stance StanceOf(ContentKey character, string name, bool storySpeaker)
        {
            if (storySpeaker || character == IsekaiFigures.King || character == IsekaiFigures.Princess
                || character == IsekaiFigures.Herald || character == IsekaiFigures.AbyssSteward)
            {
                return Stance.Untouchable;
            }

            if (character == IsekaiFigures.Watchman || IsGuardName(name))
            {
                return Stance.Guard;
            }

            return Stance.Townsfolk;
        }

        /// <summary>
        /// An ordinal, case-sensitive substring test, which is why both capitalised and lowercase
        /// forms are listed. Ordinal matching also means the name's Unicode normalization form must
        /// match the list's.
        /// </summary>
        public static bool IsGuardName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            foreach (var word in GuardWords)
            {
                if (name.IndexOf(word, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Guard stance overrides character, so a guard child still gets 90. Otherwise Child gets
        /// 24, Elder 36 and everyone else 50, untouchables included.
        /// </summary>
        public static int HealthOf(Stance stance, ContentKey character)
        {
            if (stance == Stance.Guard)
            {
                return 90;
            }

            if (character == IsekaiFigures.Child)
            {
                return 24;
            }

            if (character == IsekaiFigures.Elder)
            {
                return 36;
            }

            return 50;
        }

        /// <summary>
        /// Damage is three per wild point with a floor of one point, so 0 or 1 gives 3 and 4 gives
        /// 12.
        /// </summary>
        public static int PlayerBlowOnPerson(int wildPoints)
        {
            return Math.Max(1, wildPoints) * 3;
        }

        /// <summary>
        /// Per-figure health and timer state. The owner must call Take and Tick, since nothing here
        /// advances on its own.
        /// </summary>
        public sealed class Vitality
        {
            public Vitality(Stance stance, int health)
            {
                Stance = stance;
                // A health of zero or less still yields a maximum of 1, so every figure can be
                // knocked down.
                Maximum = Math.Max(1, health);
                Health = Maximum;
            }

            public Stance Stance { get; }

            public int Maximum { get; }

            public int Health { get; private set; }

            public float FaintLeft { get; private set; }

            /// <summary>
            /// Derived from FaintLeft, so it becomes false only when Tick drains the timer to zero.
            /// </summary>
            public bool Fainted
            {
                get { return FaintLeft > 0f; }
            }

            /// <summary>
            /// Callers set Grudge. It is cleared here on fainting, and Tick drains it toward zero.
            /// </summary>
            public float Grudge { get; set; }

            public Outcome Take(int points)
            {
                // Blows are ignored for Untouchable stance, while fainted, and for zero or
                // negative points.
                if (Stance == Stance.Untouchable || Fainted || points <= 0)
                {
                    return Outcome.Ignored;
                }

                // Clamped at 0. With 50 health, taking 30 gives 20 and Hurt, and a second 30 gives
                // 0 and Fainted.
                Health = Math.Max(0, Health - points);
                if (Health > 0)
                {
                    return Outcome.Hurt;
                }

                // Fainting starts the 40-second timer and drops any grudge.
                FaintLeft = FaintSeconds;
                Grudge = 0f;
                return Outcome.Fainted;
            }

            /// <summary>
            /// Advances both timers and returns true only on the call that ends a faint.
            /// </summary>
            public bool Tick(float seconds)
            {
                if (Grudge > 0f)
                {
                    // The grudge drains on every call, whether or not the figure is fainted.
                    Grudge = Math.Max(0f, Grudge - seconds);
                }

                if (!Fainted)
                {
                    return false;
                }

                FaintLeft = Math.Max(0f, FaintLeft - seconds);
                if (FaintLeft > 0f)
                {
                    return false;
                }

                // Waking restores full health, replacing the 0 left by the faint.
                Health = Maximum;
                return true;
            }
        }

        private static readonly string[] HurtLines =
        {
            "Á! Sao lại đánh tôi?", "Đau quá! Dừng lại đi!", "Người đâu, cứu với!", "Ối! Tôi làm gì sai chứ?"
        };

        private static readonly string[] GuardLines =
        {
            "Dừng tay! Kẻ gây rối phải chịu phạt!", "Dám gây sự trước mặt lính gác à?", "Bắt lấy hắn!"
        };

        private static readonly string[] UntouchableLines =
        {
            "Ngươi dám vô lễ?", "Lính đâu!", "Đừng làm thế."
        };

        private static readonly string[] GuardMonsterLines =
        {
            "Quái vật! Lùi lại sau ta!", "Để ta xử nó!"
        };

        public static string HurtLine(int seed)
        {
            return Pick(HurtLines, seed);
        }

        public static string GuardLine(int seed)
        {
            return Pick(GuardLines, seed);
        }

        public static string UntouchableLine(int seed)
        {
            return Pick(UntouchableLines, seed);
        }

        public static string GuardMonsterLine(int seed)
        {
            return Pick(GuardMonsterLines, seed);
        }

        /// <summary>
        /// The seed is read as unsigned so negative seeds still index in range. For example, -1
        /// becomes 4294967295, and 4294967295 % 4 = 3 picks HurtLines[3].
        /// </summary>
        private static string Pick(IReadOnlyList<string> lines, int seed)
        {
            return lines[(int)((uint)seed % (uint)lines.Count)];
        }
    }
}
