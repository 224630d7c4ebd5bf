using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// The wildlife of the Isekai world.
    ///
    /// <para>A kind of animal lives in the kind of ground the world already speaks about:
    /// rabbits in grass/shrub/savann, deer in forest/taiga, boars in forest/rainforest/bamboo,
    /// junglefowl in bamboo/forest, a sand monitor in desert, mountain goats in snow/tundra/mountain,
    /// frogs in swamp, fish in water.</para>
    /// </summary>
    public static class IsekaiWildlife
    {
        /// <summary>
        /// The carp's habitat, though LivingIn takes fish on open water by body alone and never
        /// checks it.
        /// </summary>
        public const string Water = "water";
        public const string ResourceRoot = "IsekaiCreatures";
        public const string PrefabName = "Character";
        public const int MaxMonstersAround = 6;
        public const float MonsterSpawnMin = 20f;
        public const float SettlementQuiet = 24f;
        /// <summary>
        /// The same strings are written out in AmbienceModels, MonsterModels and
        /// CreatureActorModels; change both places together.
        /// </summary>
        public const string SwallowModel = "Swallow";
        public const string ButterflyModel = "Butterfly";
        public const string ForestSpriteModel = "ForestSprite";
        public const string RoadMimicModel = "RoadMimic";
        public const string HenModel = "Hen";
        public const int MaxAround = 9;
        public const float SpawnMin = 14f;
        public const float SpawnMax = 34f;
        public const float DespawnBeyond = 60f;
        public const float VillageQuiet = 70f;
        public const float StrikeReach = 3.8f;

        /// <summary>
        /// Min and Max are stored as given, with no check that Min ≤ Max or that either is
        /// positive.
        /// </summary>
        public readonly struct Drop
        {
            public Drop(ContentKey item, int min, int max)
            {
                Item = item;
                Min = min;
                Max = max;
            }

            public ContentKey Item { get; }
            public int Min { get; }
            public int Max { get; }
        }

        /// <summary>How an animal locomotes and presents — chosen from the animal's body, not the biome.</summary>
        public enum Body
        {
            /// <summary>Small land animal that hops along the ground.</summary>
            Hopper,

            /// <summary>Walks slowly and crops the ground, torso held low.</summary>
            Grazer,

            /// <summary>Squat, heavy, fast over open ground — reads as a boar.</summary>
            Boar,

            /// <summary>Walks but barely lifts off it, like a junglefowl.</summary>
            Fowl,

            /// <summary>Low and long, moving with a sideways sway — a monitor.</summary>
            Lizard,

            /// <summary>Low-slung hopper for a frog.</summary>
            Frog,

            /// <summary>Holds a point in open water and sways in place — a fish.</summary>
            Fish,

            /// <summary>Low, wobbling mass that creeps rather than walks — a slime.</summary>
            Slime,

            /// <summary>Upright, hunched, small — a goblin.</summary>
            Goblin,

            /// <summary>Long, low, loping gait — a wolf.</summary>
            Wolf,

            /// <summary>Wide-bodied on too many legs — a spider.</summary>
            Spider,

            /// <summary>Heavy and tall — a brute.</summary>
            Brute,

            // Bodies the wildlife presenter gives its own gait and herd size; no kind in this
            // roster has them yet.
            Bovine, Ram, StagDeer, SeaPredator, CloudHorse, Goat, Bomb, Chimera,

            // The presenter's names for bodies above.
            Canine = Wolf, Biped = Goblin, Titan = Brute, FatFish = Fish, WildBoar = Boar,
        }

        /// <summary>What decides whether a creature comes toward its maker.</summary>
        public enum Temper
        {
            /// <summary>The default: keeps to its own and clears out when approached.</summary>
            Shy,

            /// <summary>Watches its own ground and answers a blow. Reach and giving up are deliberately short.</summary>
            Defensive,

            /// <summary>Hunts on sight. The only kind that bites first.</summary>
            Aggressive,

            /// <summary>The presenter's name for the aggressive kind: it never calms down.</summary>
            Monster = Aggressive,
        }

        /// <summary>
        /// A kind is built with its constructor, then shaped by the chained setters below. Each
        /// setter returns the same instance, so the chain ends on the configured kind.
        /// </summary>
        public sealed class Species
        {
            public Species(string key, string name, string model, Body body,
                           float scale, int hits, float speed, bool skittish,
                           string[] habitats, int weight, params Drop[] drops)
            {
                // A bare key goes under wildlife/ and a key with a slash is kept: "hare" becomes
                // "isekai:wildlife/hare", "monster/grey_wolf" becomes "isekai:monster/grey_wolf".
                // IsMonster relies on that ":monster/" segment.
                Key = ContentKey.Parse("isekai:" +
                      (key.IndexOf('/') >= 0 ? key : "wildlife/" + key));
                Name = name;
                Model = model;
                Body = body;
                Scale = scale;
                Hits = hits;
                Speed = speed;
                Skittish = skittish;
                // Matched against a lowercased biome id with case-sensitive Contains, so habitat
                // words must be lowercase. An empty array means the kind lives nowhere.
                Habitats = habitats;
                Weight = weight;
                Drops = Array.AsReadOnly(drops);
            }

            public ContentKey Key { get; }
            public string Name { get; }
            public string Model { get; }
            public Body Body { get; }
            public float Scale { get; }
            public int Hits { get; }
            public float Speed { get; }
            public bool Skittish { get; }

            /// <summary>
            /// The biome words this kind lives in. Biome ids carry a kind suffix
            /// (<c>forest_winter_a1b2c3</c>), so habitat is matched by containment.
            /// </summary>
            public IReadOnlyList<string> Habitats { get; }

            /// <summary>
            /// Pick counts a weight below 1 as 1.
            /// </summary>
            public int Weight { get; }
            public IReadOnlyList<Drop> Drops { get; }

            /// <summary>The creature whose drop table this kind rolls; unset for kinds that keep <see cref="Drops"/>.</summary>
            public ContentKey DropTable { get; private set; }

            /// <summary>
            /// Points this kind at another creature's drop table. A kind that never calls DropsAs
            /// or DropsOwnTable leaves DropTable at its default.
            /// </summary>
            internal Species DropsAs(ContentKey creature)
            {
                DropTable = creature;
                return this;
            }

            /// <summary>A kind drops under its own key, and so can differ from the kind it is made of.</summary>
            internal Species DropsOwnTable()
            {
                DropTable = Key;
                return this;
            }

            /// <summary>Seconds of wind-up before a strike lands; casters take longest.</summary>
            public float Windup => Caster ? 0.95f : Body switch
            {
                Body.Goblin => 0.38f,
                Body.Spider => 0.45f,
                _ => 0.32f,
            };

            /// <summary>
            /// Bite is raised to at least 1, so a menacing kind always Fights. A negative tell
            /// becomes 0. Sight is used as given.
            /// </summary>
            internal Species Menacing(int bite, float sight, float every, float reach, float tell = 0f)
            {
                Bite = Math.Max(1, bite);
                Sight = sight;
                BiteEvery = every;
                Reach = reach;
                Temper = Temper.Aggressive;
                Tell = Math.Max(0f, tell);
                return this;
            }

            /// <summary>A defensive creature's only attack; its sight is half the distance at which it gives up.</summary>
            internal Species Defends(int bite, float every, float reach, float giveUp = 14f, float calm = 12f)
            {
                // Sight is half of giveUp, so giveUp 10 gives sight 5. Tell is not set here and
                // stays 0.
                Bite = Math.Max(1, bite);
                Sight = giveUp * 0.5f;
                BiteEvery = every;
                Reach = reach;
                Temper = Temper.Defensive;
                CalmAfter = calm;
                return this;
            }

            /// <summary>How long a defending creature stays roused before it calms down.</summary>
            public float CalmAfter { get; private set; } = 12f;

            /// <summary>True for any species that defends itself at all, provoked or not.</summary>
            public bool Fights => Bite > 0;

            /// <summary>
            /// Zero until Menacing or Defends runs, which keeps Fights and IsMonster false for
            /// plain wildlife.
            /// </summary>
            public int Bite { get; private set; }
            public float Sight { get; private set; }
            public float BiteEvery { get; private set; }
            public float Reach { get; private set; }

            /// <summary>A fighting kind whose key lies under <c>monster/</c>.</summary>
            public bool IsMonster =>
                Bite > 0 && Key.Value.IndexOf(":monster/", StringComparison.Ordinal) >= 0;

            /// <summary>
            /// Defaults to Shy until Menacing or Defends sets it.
            /// </summary>
            public Temper Temper { get; private set; }

            /// <summary>Seconds standing under a forming strike, shown and measured from the same number so what is seen is what is felt.</summary>
            public float Tell { get; private set; }

            /// <summary>Ranged caster — throws instead of striking in melee.</summary>
            internal Species Casting()
            {
                Caster = true;
                return this;
            }
            public bool Lays { get; private set; }
            public bool Caster { get; private set; }

            /// <summary>The kind that keeps this one company; null for kinds that have none.</summary>
            public Species Mate { get; private set; }

            internal Species FollowedBy(Species mate)
            {
                Mate = mate;
                return this;
            }

            internal Species Laying()
            {
                Lays = true;
                return this;
            }

            /// <summary>True when any of this kind's <see cref="Habitats"/> occurs in the given biome id.</summary>
            public bool LivesIn(string biome)
            {
                // A null or empty biome matches nothing.
                if (string.IsNullOrEmpty(biome)) return false;
                string id = biome.ToLowerInvariant();
                foreach (string habitat in Habitats)
                    if (id.Contains(habitat)) return true;
                return false;
            }
        }

        /// <summary>The monsters that live in the given biome, or all of them where none does; none on open water.</summary>
        public static List<Species> MonstersLivingIn(string biome, bool openWater)
        {
            var kinds = new List<Species>();
            // Monsters never come on open water, not even through the fallback below.
            if (openWater) return kinds;

            foreach (Species kind in KingdomMonsters)
                if (kind.LivesIn(biome)) kinds.Add(kind);

            // Land with no matching monster gets every monster, so the list is empty only if
            // KingdomMonsters is.
            if (kinds.Count == 0)
                kinds.AddRange(KingdomMonsters);

            return kinds;
        }

        public static Species Find(ContentKey key)
        {
            // Searches All, then KingdomMonsters, then the three kinds kept outside both lists,
            // which are reachable only here or through Mate.
            if (!key.IsValid) return null;

            foreach (Species kind in All)
                if (kind.Key == key) return kind;

            foreach (Species kind in KingdomMonsters)
                if (kind.Key == key) return kind;

            if (VillageRooster.Key == key) return VillageRooster;

            if (JunglefowlHen.Key == key) return JunglefowlHen;

            if (VillageHen.Key == key) return VillageHen;

            return null;
        }

        /// <summary>
        /// The wildlife of the given biome: fish on open water, land kinds elsewhere. Land with no
        /// matching kind falls back to the meadow animals.
        /// </summary>
        public static List<Species> LivingIn(string biome, bool openWater)
        {
            var kinds = new List<Species>();
            foreach (Species kind in All)
            {
                bool fish = kind.Body == Body.Fish;
                // Fish are taken only on open water and land kinds only on land. A fish skips the
                // habitat test.
                if (openWater != fish) continue;
                if (fish || kind.LivesIn(biome)) kinds.Add(kind);
            }

            // The fallback takes land kinds whose first habitat is a Meadow word. With the kinds
            // listed here, that is only the hare.
            if (kinds.Count == 0 && !openWater)
            {
                foreach (Species kind in All)
                    if (kind.Body != Body.Fish && kind.Habitats.Count > 0 &&
                        Array.IndexOf(Meadow, kind.Habitats[0]) >= 0)
                        kinds.Add(kind);
            }

            return kinds;
        }

        /// <summary>Picks one kind by weight; <paramref name="roll"/> is a number in [0, 1).</summary>
        public static Species Pick(List<Species> kinds, double roll)
        {
            // A null or empty list gives null, not an exception.
            if (kinds == null || kinds.Count == 0) return null;

            int total = 0;
            foreach (Species kind in kinds)
                total += Math.Max(1, kind.Weight);

            // Weights 5 and 3 give a total of 8. A roll of 0.7 gives 5.6, which is 0.6 after the
            // first kind and -2.4 after the second, so the second is picked. A negative roll picks
            // the first kind.
            double left = roll * total;
            foreach (Species kind in kinds)
            {
                left -= Math.Max(1, kind.Weight);
                if (left < 0d) return kind;
            }

            // Reached when roll is 1 or more, or when rounding leaves the remainder at exactly 0
            // after the last kind.
            return kinds[kinds.Count - 1];
        }

        /// <summary>
        /// Compared with Array.IndexOf, so the whole habitat word must equal one of these, not
        /// merely contain it.
        /// </summary>
        private static readonly string[] Meadow = { "grass", "shrub", "savann", "plain", "meadow" };

        /// <summary>
        /// Must stay above All: static property initializers run in text order, and junglefowl's
        /// FollowedBy reads this property. Moved below, Mate would be null. With no habitats and
        /// weight 0 it is never chosen by LivingIn.
        /// </summary>
        public static Species JunglefowlHen { get; } = new Species("junglefowl_hen", "Gà rừng mái", "Hen",
            Body.Fowl, 0.64f, 2, 4.5f, true,
            System.Array.Empty<string>(), 0,
            new Drop(IsekaiProvisionContent.RawFowl, 1, 1));

        /// <summary>
        /// Every land kind here is picked only through habitat words. The fish entry is picked for
        /// open water whatever its habitats.
        /// </summary>
        public static IReadOnlyList<Species> All { get; } = Array.AsReadOnly(new[]
        {
            new Species("hare", "Thỏ rừng", "Hare", Body.Hopper, 0.75f, 2, 5.5f, true,
                new[] { "grass", "shrub", "savann", "plain", "meadow", "forest" }, 5,
                new Drop(IsekaiProvisionContent.RawMeat, 1, 1)),
            new Species("snow_hare", "Thỏ tuyết", "SnowHare", Body.Hopper, 0.75f, 2, 5.5f, true,
                new[] { "snow", "tundra", "taiga", "ice" }, 5,
                new Drop(IsekaiProvisionContent.RawMeat, 1, 1)),
            new Species("sika_deer", "Hươu sao", "SikaDeer", Body.Grazer, 0.90f, 4, 6.0f, true,
                new[] { "forest", "grass", "shrub", "taiga", "rainforest", "meadow" }, 3,
                new Drop(IsekaiProvisionContent.RawMeat, 2, 3)),
            new Species("wild_boar", "Lợn rừng", "WildBoar", Body.Boar, 0.95f, 5, 4.5f, false,
                new[] { "forest", "rainforest", "bamboo", "swamp", "jungle" }, 3,
                new Drop(IsekaiProvisionContent.RawMeat, 2, 4))
                .Menacing(4, sight: 9f, every: 1.5f, reach: 1.6f, tell: 1f),
            new Species("junglefowl", "Gà rừng", "Junglefowl", Body.Fowl, 0.70f, 2, 4.5f, true,
                new[] { "bamboo", "rainforest", "forest", "savann", "shrub", "jungle" }, 4,
                new Drop(IsekaiProvisionContent.RawFowl, 1, 1))
                .Defends(1, every: 1.1f, reach: 1.1f, giveUp: 10f, calm: 8f)
                .FollowedBy(JunglefowlHen),
            new Species("sand_monitor", "Kỳ đà cát", "SandMonitor", Body.Lizard, 0.85f, 3, 4.0f, true,
                new[] { "desert", "savann", "bare", "mesa", "dune" }, 5,
                new Drop(IsekaiProvisionContent.RawMeat, 1, 2))
                .Defends(3, every: 1.4f, reach: 1.4f, giveUp: 14f, calm: 12f),
            new Species("mountain_goat", "Dê núi", "MountainGoat", Body.Grazer, 0.95f, 4, 5.0f, true,
                new[] { "snow", "tundra", "taiga", "mountain", "bare", "ice" }, 4,
                new Drop(IsekaiProvisionContent.RawMeat, 2, 3))
                .Defends(3, every: 1.6f, reach: 1.7f, giveUp: 14f, calm: 12f),
            new Species("marsh_frog", "Ếch đầm", "MarshFrog", Body.Frog, 0.60f, 1, 3.5f, true,
                new[] { "swamp", "marsh", "rainforest", "bamboo" }, 5,
                new Drop(IsekaiProvisionContent.RawMeat, 1, 1)),
            new Species("carp", "Cá chép", "Carp", Body.Fish, 0.90f, 1, 3.0f, true,
                new[] { IsekaiWildlife.Water }, 1,
                new Drop(IsekaiProvisionContent.RawFish, 1, 1)),
        });

        /// <summary>The beasts the open land sends.</summary>
        public static IReadOnlyList<Species> KingdomMonsters { get; } = Array.AsReadOnly(new[]
        {
            // Drops the same as the built-in meadow slime.
            new Species("monster/meadow_slime", "Slime đồng cỏ", "MeadowSlime", Body.Slime, 0.90f, 3, 3.6f, false,
                new[] { "grass", "shrub", "savann", "plain", "meadow", "forest", "swamp", "marsh" }, 5)
                .DropsAs(BuiltInWorldPackIds.MeadowSlimeCreature)
                .Menacing(3, sight: 10f, every: 1.6f, reach: 1.5f),

            new Species("monster/goblin_scout", "Goblin trinh sát", "GoblinScout",
                Body.Goblin, 0.95f, 6, 4.6f, skittish: false,
                new[] { "forest", "taiga", "mountain", "hill", "bare", "rock", "savann", "shrub", "jungle", "bamboo" }, 3)
                .DropsAs(BuiltInWorldPackIds.GoblinScoutCreature)
                .Menacing(6, sight: 14f, every: 1.4f, reach: 1.8f),

            // A goblin's casting cousin — the scout's body, throwing instead of clubbing.
            new Species("monster/goblin_shaman", "Goblin pháp sư", "GoblinScout",
                Body.Goblin, 0.82f, 4, 3.8f, skittish: false,
                new[] { "forest", "taiga", "mountain", "hill", "bare", "rock", "jungle", "grass", "plain", "meadow", "savann", "shrub" }, 2)
                .DropsOwnTable()
                .Menacing(5, sight: 18f, every: 2.8f, reach: 9f, tell: 0f)
                .Casting(),

            new Species("monster/grey_wolf", "Sói xám", "GreyWolf", Body.Wolf, 0.95f, 5, 5.6f, false,
                new[] { "forest", "taiga", "snow", "tundra", "ice", "mountain", "hill" }, 3)
                .DropsOwnTable()
                .Menacing(4, sight: 16f, every: 1.2f, reach: 1.6f, tell: 0.9f),

            new Species("monster/forest_spider", "Nhện rừng", "ForestSpider", Body.Spider, 0.90f, 4, 4.2f, false,
                new[] { "jungle", "rainforest", "bamboo", "swamp", "marsh", "forest" }, 3)
                .DropsOwnTable()
                .Menacing(4, sight: 11f, every: 1.7f, reach: 1.6f),

            // Slime that lives in swamp and marsh: tougher and slower than the meadow slime.
            new Species("monster/marsh_slime", "Slime độc", "MarshSlime", Body.Slime, 0.95f, 4, 3.2f, false,
                new[] { "swamp", "marsh", "bog", "mangrove", "rainforest" }, 4)
                .DropsOwnTable()
                .Menacing(3, sight: 9f, every: 1.8f, reach: 1.5f),
        });

        /// <summary>The village's own chicken, distinct from the wild <see cref="JunglefowlHen"/>.</summary>
        public static Species VillageHen { get; } = new Species("village_hen", "Gà mái nhà", "Hen",
            Body.Fowl, 0.60f, 2, 3.5f, true,
            System.Array.Empty<string>(), 0,
            new Drop(IsekaiProvisionContent.RawFowl, 1, 1))
            .Laying();

        /// <summary>
        /// Kept out of All, like the hens, so it never spawns as wildlife. A giveUp of 6 gives it a
        /// sight of 3.
        /// </summary>
        public static Species VillageRooster { get; } = new Species("village_rooster", "Gà trống nhà", "Junglefowl",
            Body.Fowl, 0.64f, 2, 3.5f, true,
            System.Array.Empty<string>(), 0,
            new Drop(IsekaiProvisionContent.RawFowl, 1, 1))
            .Defends(1, every: 1.1f, reach: 1.1f, giveUp: 6f, calm: 6f);

        /// <summary>Ambient life with no species of its own — birds and butterflies.</summary>
        public static IReadOnlyList<string> AmbienceModels { get; } = Array.AsReadOnly(new[]
        {
            "Swallow", "Butterfly",
        });

        /// <summary>
        /// The goblin shaman reuses the "GoblinScout" model, so that model is listed once for both
        /// goblins.
        /// </summary>
        public static IReadOnlyList<string> MonsterModels { get; } = Array.AsReadOnly(new[]
        {
            "MeadowSlime", "GoblinScout", "GreyWolf", "ForestSpider", "MarshSlime",
        });

        /// <summary>The non-predatory folk the wilderness keeps, kept apart from <see cref="All"/>.</summary>
        public static IReadOnlyList<string> CreatureActorModels { get; } = Array.AsReadOnly(new[]
        {
            "ForestSprite",
            "RoadMimic",
        });
    }
}
