using System;
using System.Collections.Generic;
using System.Text;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The game's named people and the assembly that turns DNA into one: how a DNA,
    /// an outfit and a dye combine into a body.
    /// </summary>
    public static class IsekaiPeople
    {
        public static readonly ContentKey BenGioiPerson = ContentKey.Parse(
            "isekai:person/ben_gioi");

        public static readonly ContentKey ThuongKhungPerson = ContentKey.Parse(
            "isekai:person/thuong_khung");

        public static readonly ContentKey FestivalOutfit = ContentKey.Parse(
            "isekai:outfit/festival");

        public static bool IsPerson(ContentKey character) => KindOf(character) is not null;

        /// <summary>The kind a person's DNA and look come from, or null.</summary>
        public static IsekaiPersonKind? KindOf(ContentKey person)
        {
            if (!person.IsValid)
            {
                return null;
            }

            // This is a linear scan over the kinds, and the first kind with a matching key wins.
            foreach (IsekaiPersonKind kind in IsekaiGenePools.Kinds)
            {
                if (kind.Key == person)
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>
        /// The kind a script can name in the spelling the pack uses -- <c>place/role</c>.
        /// </summary>
        public static IsekaiPersonKind? KindOf(string place, string role)
        {
            // The match is an exact, case-sensitive compare. Place "a" and role "b" look up the
            // name "a/b".
            string name = place + "/" + role;
            foreach (IsekaiPersonKind kind in IsekaiGenePools.Kinds)
            {
                if (kind.Name == name)
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>A person's gene pool, or null.</summary>
        public static CharacterGenePool? PoolOf(ContentKey person) => KindOf(person)?.Pool;

        /// <summary>
        /// The figure a person's role names, or the person himself when his kind has
        /// no role the game names.
        /// </summary>
        public static ContentKey RoleOf(ContentKey character)
        {
            IsekaiPersonKind? kind = KindOf(character);
            // A null role is stored as empty, so both cases fall back to the person himself. Roles
            // not listed below do the same.
            if (kind is null || kind.Role.Length == 0)
            {
                return character;
            }

            return kind.Role switch
            {
                "farmer" => IsekaiFigures.Farmer,
                "smith" => IsekaiFigures.Smith,
                "merchant" => IsekaiFigures.Merchant,
                "herbalist" => IsekaiFigures.Herbalist,
                "guard" => IsekaiFigures.Watchman,
                "elder" => IsekaiFigures.Elder,
                "maiden" => IsekaiFigures.Maiden,
                "child" => IsekaiFigures.Child,
                _ => character
            };
        }

        /// <summary>
        /// Rolls one of the pack's people. The same person and seed are the same DNA
        /// on every run.
        /// </summary>
        public static CharacterDna Roll(ContentKey person, ulong seed)
        {
            // A key that is not one of the pack's kinds throws instead of rolling.
            CharacterGenePool? pool = PoolOf(person);
            if (pool is null)
            {
                throw new ArgumentException(
                    "Not a person of the pack: " + person.ToString(),
                    nameof(person));
            }

            return pool.Roll(seed);
        }

        /// <summary>
        /// The named person a figure is: the same name finds the same DNA on every
        /// run. The traits asked for narrow the search the way they narrow a gene roll.
        /// </summary>
        public static CharacterDna Find(IsekaiPersonKind kind, string name,
            CharacterSex? sex = null, bool? elder = null)
            => Find(kind, name, sex, elder, null);

        /// <summary>
        /// Finds the named person a role block names.
        ///
        /// <para>
        /// When <c>wornHere</c> is given, a hair style already worn there is passed over,
        /// searching on from the name until a hair style is free and falling back to the
        /// first match only when the search is spent.
        /// </para>
        /// </summary>
        public static CharacterDna Find(IsekaiPersonKind kind, string name,
            CharacterSex? sex, bool? elder, ISet<int>? wornHere)
        {
            if (kind is null)
            {
                throw new ArgumentNullException(nameof(kind));
            }

            const int TrySeeds = 4096;
            const int WearyOfSearching = 512;
            // The rolls use seeds NameSeed(name), NameSeed(name)+1 and so on. The same name, kind
            // and filters therefore always walk the same sequence.
            ulong seed = NameSeed(name);
            // notWorn holds the first roll that passes the sex and elder filters, even if its hair
            // style is already taken.
            CharacterDna? notWorn = null;
            for (ulong attempt = 0; attempt < TrySeeds; attempt++)
            {
                CharacterDna dna = kind.Pool.Roll(seed + attempt);
                // Rolls that fail the trait filters are skipped and do not count toward the
                // weariness cut-off.
                if (sex is not null && dna.Sex != sex) { continue; }
                if (elder is not null && (dna.Age == CharacterAge.Elder) != elder) { continue; }
                if (wornHere is null)
                {
                    return dna;
                }

                notWorn ??= dna;
                // Add both tests the hair style and claims it in the caller's set. Later calls
                // sharing that set pass over it.
                if (wornHere.Add(dna.HairStyle))
                {
                    return dna;
                }

                // This is checked only after a matching roll finds its hair taken. The search ends
                // early only once such a clash happens at attempt 512 or later.
                if (attempt >= WearyOfSearching)
                {
                    break;
                }
            }

            // The fallback's hair style is already in the set and is not added again.
            if (notWorn is not null)
            {
                return notWorn.Value;
            }

            // This is reached only when none of the 4096 rolls pass the sex and elder filters.
            throw new InvalidOperationException(
                "Nobody of " + kind.Name + " fits " + name + ".");
        }

        /// <summary>FNV-1a of the figure's name -- a person has a name, and it is the same DNA on every run.</summary>
        public static ulong NameSeed(string name)
        {
            // These are the 64-bit FNV-1a offset basis and prime. The prefix is hashed too, so
            // changing it changes every named person's DNA. A null name hashes like an empty one.
            const ulong Offset = 14695981039346656037;
            const ulong Prime = 1099511628211;
            ulong hash = Offset;
            foreach (byte b in Encoding.UTF8.GetBytes("isekai:figure/" + (name ?? string.Empty)))
            {
                hash = (hash ^ b) * Prime;
            }

            return hash;
        }

        /// <summary>
        /// The look a kind of person is drawn in: an outfit and a dye pair, rolled from
        /// their own seed -- byte-stable across runs -- within what that person can
        /// be.
        /// </summary>
        public static Look LookFor(ContentKey person, CharacterDna dna, bool festival)
        {
            IsekaiPersonKind kind = KindOf(person)
                ?? throw new ArgumentException(
                    "Not a person of the pack: " + person.ToString(), nameof(person));
            // The draws below come in a fixed order: outfit, main dye, alt offset, hat roll, then
            // shoe. Reordering or adding a draw changes every existing look.
            var random = new CharacterGeneRandom(dna.Seed, "isekai:look/" + kind.Name);
            string[] outfits = dna.Sex == CharacterSex.Female
                ? kind.FemaleOutfits : kind.MaleOutfits;
            int outfit = Array.IndexOf(IsekaiGenePools.Outfits, outfits[random.Below(outfits.Length)]);
            string[] dyes = kind.Dyes;
            int mainIx = random.Below(dyes.Length);
            // The offset lies in 0..n-2, so with two or more dyes alt never equals main. For
            // example, with n = 5, main 3 and offset 2, alt = (3+1+2) % 5 = 1.
            int altIx = (mainIx + 1 + random.Below(dyes.Length - 1)) % dyes.Length;
            // The hat roll is always drawn, even when no hat can apply, so the shoe draw stays at
            // the same place in the sequence.
            int hatRoll = random.Below(1000);
            int shoe = kind.AnyShoe ? random.Below(IsekaiGenePools.Shoes.Length) : 0;
            int hat = 0;
            string female = kind.FemaleHat;
            string male = kind.MaleHat;
            string someHat = dna.Sex == CharacterSex.Female ? female : male;
            // Hat index 0 means no hat. For example, a HatPermille of 250 gives a hat on rolls
            // 0..249, which is a quarter of eligible people.
            if (hatRoll < kind.HatPermille && SitsUnderAHat(dna.HairStyle)
                && someHat != "none")
            {
                hat = Array.IndexOf(IsekaiGenePools.Hats, someHat);
            }

            int main = Array.IndexOf(IsekaiGenePools.Dyes, dyes[mainIx]);
            int alt = Array.IndexOf(IsekaiGenePools.Dyes, dyes[altIx]);
            // Only kinds marked Festival can dress for it. Otherwise the flag is dropped and the
            // Look records false.
            festival = festival && kind.Festival;
            if (festival)
            {
                // the festival dyes replace the kind's own and nobody keeps a cap --
                // the hat roll above stands but is discarded, which leaves the rest
                // of the sequence untouched
                var festive = new CharacterGeneRandom(dna.Seed, "isekai:look/festival");
                string[] sashes = IsekaiGenePools.FestivalDyes;
                int sash = festive.Below(sashes.Length);
                int other = (sash + 1 + festive.Below(sashes.Length - 1)) % sashes.Length;
                main = Array.IndexOf(IsekaiGenePools.Dyes, sashes[sash]);
                alt = Array.IndexOf(IsekaiGenePools.Dyes, sashes[other]);
                hat = 0;
            }

            return new Look(outfit, festival, main, alt, hat, shoe);
        }

        /// <summary>
        /// Whether a style of hair sits under a hat's crown. Judged from the DNA's
        /// table.
        /// </summary>
        public static bool SitsUnderAHat(int hairStyle)
        {
            // A style outside the hair table counts as not fitting under a hat rather than
            // throwing.
            return hairStyle >= 0
                   && hairStyle < IsekaiGenePools.HairStyles.Length
                   && Array.IndexOf(
                       IsekaiGenePools.HatSafeHairStyles,
                       IsekaiGenePools.HairStyles[hairStyle])
                   >= 0;
        }

        /// <summary>An entry of one of the pack's tables, when it is in the table.</summary>
        internal static T At<T>(T[] table, int index, string what)
        {
            // The thrown exception names the table through the what argument, so the failing trait
            // is identifiable.
            if (index < 0 || index >= table.Length)
            {
                throw new ArgumentOutOfRangeException(
                    what, index, "Not in the pack's table.");
            }

            return table[index];
        }

        /// <summary>
        /// Does this outfit's block fit this person's sex? Judged by its name.
        /// </summary>
        public static bool OutfitFits(int outfit, CharacterDna dna)
        {
            // The check is by ordinal prefix. A "female_" outfit does not start with "male_", so
            // the two sexes never match each other's blocks.
            string wanted = dna.Sex == CharacterSex.Female ? "female_" : "male_";
            return At(IsekaiGenePools.Outfits, outfit, "outfit")
                .StartsWith(wanted, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether this outfit is one of the pack's festival cuts.
        /// </summary>
        public static bool HasFestivalCut(int outfit)
        {
            string name = At(IsekaiGenePools.Outfits, outfit, "outfit");
            return Array.IndexOf(IsekaiGenePools.FestivalCuts, name) >= 0;
        }

        /// <summary>The outfit that sets the build and the proportions, for this person's body.</summary>
        public static int ModelKit(CharacterDna dna, Look look)
        {
            // This validates the look's outfit even for children, whose build comes from the child
            // outfit of their sex instead.
            At(IsekaiGenePools.Outfits, look.Outfit, nameof(look.Outfit));
            return At(IsekaiGenePools.Archetypes, dna.Archetype, nameof(dna.Archetype)) == "CHILD"
                ? Array.IndexOf(IsekaiGenePools.Outfits,
                    dna.Sex == CharacterSex.Female ? "female_child" : "male_child")
                : look.Outfit;
        }

        /// <summary>
        /// Turns DNA and a look into the art the renderer draws and the colours it
        /// tints. Deterministic in its inputs: the same DNA and look are the same
        /// body every time.
        /// </summary>
        public static Assembly Resolve(CharacterDna dna, Look look)
        {
            if (!dna.IsValid)
            {
                throw new ArgumentException("Nobody: the DNA is empty.", nameof(dna));
            }

            // The build comes from the outfit, the proportions from the DNA.
            int kit = ModelKit(dna, look);
            // The model choice uses its own stream, so it is independent of the look draws.
            var random = new CharacterGeneRandom(dna.Seed, "isekai:look/model");
            string[] models = IsekaiBlocky.PeopleModels[kit];
            string body = models[random.Below(models.Length)];
            // Scale is the DNA height over the model's height. For example, 1.5 m on a 1.8 m model
            // gives about 0.83.
            var assembler = new Assembly
            {
                Body = "People/" + body,
                Scale = dna.HeightMeters / IsekaiBlocky.PeopleHeights[kit]
            };

            // The hat is dropped silently unless the hair fits under it and the chosen body lists
            // that hat node.
            if (look.Hat > 0 && SitsUnderAHat(dna.HairStyle))
            {
                string name = At(IsekaiBlocky.HatNodes, look.Hat, nameof(look.Hat));
                if (Array.IndexOf(IsekaiBlocky.HatsOf(body), name) >= 0)
                {
                    assembler.Hat = name;
                }
            }

            uint[] main = At(IsekaiGenePools.DyeRamps, look.Dye, nameof(look.Dye));
            // Straps come from slate, or from brown when the main dye is slate, so they always
            // contrast with the main dye. The trousers use that ramp without its first entry, one
            // colour shorter.
            string other = IsekaiGenePools.Dyes[look.Dye] == "slate" ? "brown" : "slate";
            uint[] straps = IsekaiGenePools.DyeRamps[Array.IndexOf(IsekaiGenePools.Dyes, other)];
            var trousers = new uint[straps.Length - 1];
            Array.Copy(straps, 1, trousers, 0, trousers.Length);

            // The renderer tints by these exact keys, which are compared ordinally.
            assembler.Ramps["skin"] = At(IsekaiGenePools.SkinRamps, dna.Skin, nameof(dna.Skin));
            assembler.Ramps["hair"] = At(IsekaiGenePools.HairRamps, dna.HairColour, nameof(dna.HairColour));
            assembler.Ramps["iris"] = At(IsekaiGenePools.IrisRamps, dna.Iris, nameof(dna.Iris));
            assembler.Ramps["dye"] = main;
            assembler.Ramps["alt"] = At(IsekaiGenePools.DyeRamps, look.Alt, nameof(look.Alt));
            assembler.Ramps["trouser"] = trousers;
            assembler.Ramps["shoe"] = At(IsekaiGenePools.ShoeRamps, look.Shoe, nameof(look.Shoe));
            return assembler;
        }

        /// <summary>
        /// What a look is: an outfit, whether it is dressed for the festival, a dye,
        /// the alt dye, a hat and a shoe.
        /// </summary>
        public readonly struct Look : IEquatable<Look>
        {
            public Look(int outfit, bool festival, int dye, int alt, int hat, int shoe)
            {
                Outfit = outfit;
                Festival = festival;
                Dye = dye;
                Alt = alt;
                Hat = hat;
                Shoe = shoe;
            }

            public int Outfit { get; }
            public bool Festival { get; }
            public int Dye { get; }
            public int Alt { get; }
            public int Hat { get; }
            public int Shoe { get; }

            public override string ToString()
            {
                // The format is "L1-" followed by outfit, festival as 0 or 1, dye, alt, hat and
                // shoe. For example, Look(3, true, 2, 5, 0, 1) gives "L1-3-1-2-5-0-1".
                return "L1-" + Outfit + "-" + (Festival ? 1 : 0) + "-" + Dye + "-" + Alt
                       + "-" + Hat + "-" + Shoe;
            }

            /// <summary>
            /// Equality and the hash cover all six fields, so two looks are equal only when every
            /// part matches.
            /// </summary>
            public bool Equals(Look other)
            {
                return Outfit == other.Outfit
                       && Festival == other.Festival
                       && Dye == other.Dye
                       && Alt == other.Alt
                       && Hat == other.Hat
                       && Shoe == other.Shoe;
            }

            public override bool Equals(object? obj) => obj is Look other && Equals(other);

            public override int GetHashCode() =>
                HashCode.Combine(Outfit, Festival, Dye, Alt, Hat, Shoe);
        }

        /// <summary>
        /// What a person's DNA and look assemble into: the body the renderer draws,
        /// scaled to how tall they are, tinted by their genes and their dye.
        /// </summary>
        public sealed class Assembly
        {
            public string Body;
            public string? Hat;
            /// <summary>
            /// The field is readonly, but the dictionary itself stays mutable and is filled after
            /// construction.
            /// </summary>
            public readonly Dictionary<string, uint[]> Ramps =
                new(StringComparer.Ordinal);
            public float Scale = 1f;
        }
    }
}
