using System;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// What a player of this pack looks like, and how the outfit they wear changes
    /// what their body is drawn in.
    /// </summary>
    public static class IsekaiPlayerLooks
    {
        /// <summary>
        /// The player's home clothes. The index is into the pack's own outfit table.
        /// </summary>
        public const int HomeClothes = 0;

        /// <summary>
        /// The player's DNA: rolled from the world's seed and the actor's identity --
        /// the same body for the same player every time. A roll that is not an adult
        /// rolls again, within a few tries.
        /// </summary>
        public static CharacterDna Roll(ulong worldSeed, ulong actor)
        {
            // The world seed and the actor are each mixed by a multiplier, so different actors in
            // one world, or one actor in different worlds, get different seeds.
            ulong seed = worldSeed * 0x9E3779B97F4A7C15
                         ^ (actor + 0x632BE59BD9B4E019) * 0xC2B2AE3D27D4EB4F;
            // There are at most 16 rolls, attempts 0 to 15. If none is an adult, the last roll is
            // returned whatever its age.
            for (int attempt = 0; ; attempt++)
            {
                // Every player is rolled from the BenGioi pool.
                CharacterDna dna = IsekaiGenePools.BenGioi.Roll(seed + (ulong)attempt);
                if (dna.Age == CharacterAge.Adult || attempt >= 15)
                {
                    return dna;
                }
            }
        }

        /// <summary>
        /// The pack's outfit block for a worn item, or 0.
        /// </summary>
        public static int OutfitOf(ContentKey wornItem)
        {
            foreach ((ContentKey item, string block) in Worn)
            {
                if (item == wornItem)
                {
                    // A block missing from the player outfit table gives -1, which Math.Max turns
                    // into HomeClothes. An unlisted item also gives 0.
                    return Math.Max(0, Array.IndexOf(IsekaiBlocky.PlayerOutfits, block));
                }
            }

            return 0;
        }

        /// <summary>
        /// Whether a player fits the art's tables at all -- the draw reads the
        /// indices, so DNA whose traits lie past the pack's arrays does not fit.
        /// </summary>
        public static bool Fits(CharacterDna dna)
        {
            // Only upper bounds against the pack's tables are tested here. Resolve relies on this
            // before indexing the ramps.
            return dna.IsValid
                   && dna.Archetype < IsekaiGenePools.Archetypes.Length
                   && dna.Face < IsekaiGenePools.Faces.Length
                   && dna.HairStyle < IsekaiGenePools.HairStyles.Length
                   && dna.Skin < IsekaiGenePools.SkinRamps.Length
                   && dna.HairColour < IsekaiGenePools.HairRamps.Length
                   && dna.Iris < IsekaiGenePools.IrisRamps.Length;
        }

        /// <summary>
        /// Turns a player's DNA and outfit into their body.
        /// </summary>
        public static IsekaiPeople.Assembly Resolve(CharacterDna dna, int outfit)
        {
            if (!Fits(dna))
            {
                throw new ArgumentException(
                    "The DNA names traits the pack does not have.", nameof(dna));
            }

            if (outfit < 0 || outfit >= IsekaiBlocky.PlayerOutfits.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(outfit));
            }

            // Kit 0 is female. Any other sex uses kit 1.
            int kit = dna.Sex == CharacterSex.Female ? 0 : 1;

            // A player body carries only skin, hair and iris ramps; it has no dye, hat or shoe
            // ramps.
            return new IsekaiPeople.Assembly
            {
                Body = "Player/" + IsekaiBlocky.PlayerModels[kit][outfit],
                Scale = dna.HeightMeters / IsekaiBlocky.PlayerHeights[kit],
                Ramps =
                {
                    ["skin"] = IsekaiGenePools.SkinRamps[(int)dna.Skin],
                    ["hair"] = IsekaiGenePools.HairRamps[(int)dna.HairColour],
                    ["iris"] = IsekaiGenePools.IrisRamps[(int)dna.Iris]
                }
            };
        }

        /// <summary>
        /// The pack's item for each player outfit; the outfit follows from which one
        /// is worn.
        /// </summary>
        private static readonly (ContentKey item, string block)[] Worn =
        {
            (BuiltInWorldPackIds.HeroMantleItem, "hero_mantle"),
            (BuiltInWorldPackIds.AbyssRegaliaItem, "abyss_regalia"),
            (BuiltInWorldPackIds.WandererCloakItem, "wanderer_cloak")
        };
    }
}
