using System;
using System.Collections.Generic;
using System.Globalization;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime;

/// <summary>
/// The kingdom's authored towns, parsed from blueprint data and placed relative to the
/// summoning hall.
/// </summary>
public static class IsekaiKingdomTowns
{
    /// <summary>A town part and the offset it is stamped at.</summary>
    public sealed class Part
    {
        /// <summary>
        /// Only the town parser builds parts. X, Y and Z are the offset passed to Compose within
        /// the town's grounds blueprint, not world coordinates.
        /// </summary>
        internal Part(string name, WorldStructureBlueprint blueprint, int x, int y, int z)
        {
            Name = name;
            Blueprint = blueprint;
            X = x;
            Y = y;
            Z = z;
        }

        public string Name { get; }

        public WorldStructureBlueprint Blueprint { get; }

        public int X { get; }

        public int Y { get; }

        public int Z { get; }
    }

    /// <summary>One town, parsed.</summary>
    public sealed class Town
    {
        /// <summary>
        /// This is the raw offset from the summoning hall, kept apart from GateX because the
        /// side-gate check in CitadelGate works on the offset, not the world position.
        /// </summary>
        private readonly int _gateOffsetX;

        internal Town(
            string title,
            ContentKey site,
            WorldStructureBlueprint blueprint,
            int gateX,
            int gateZ,
            int gateOffsetX,
            bool carvesBelowGround,
            IReadOnlyList<Part> parts)
        {
            Title = title;
            Site = site;
            Blueprint = blueprint;
            GateX = gateX;
            GateZ = gateZ;
            _gateOffsetX = gateOffsetX;
            CarvesBelowGround = carvesBelowGround;
            // A null list becomes empty, so callers can loop over Parts without a check.
            Parts = parts ?? Array.Empty<Part>();
        }

        /// <summary>The parts a composed town draws on; empty for one authored whole.</summary>
        public IReadOnlyList<Part> Parts { get; }

        /// <summary>Whether this town is carved below the ground.</summary>
        public bool CarvesBelowGround { get; }

        public string Title { get; }

        public ContentKey Site { get; }

        public WorldStructureBlueprint Blueprint { get; }

        public int GateX { get; }

        public int GateZ { get; }

        /// <summary>
        /// The road into the citadel this town opens onto: the east gate's road where the side
        /// gate serves the town's offset, the main gate's road otherwise.
        /// </summary>
        public string CitadelGate
            => IsekaiCitadelBlueprints.SideGateServes(_gateOffsetX)
                ? EastGateRoad
                : MainGateRoad;
    }

    /// <summary>Roads leaving the citadel.</summary>
    public const string MainGateRoad = "road_main";

    public const string EastGateRoad = "road_east";

    public const int RoadSearchMargin = 56;

    public const int RoadSideMargin = 48;

    /// <summary>
    /// The corners of the road joining a gate and its far end: straight out, round the corner,
    /// and – when the far end would otherwise sit inside the gate's clearance – out past the
    /// town's side and back into it.
    /// </summary>
    public static IReadOnlyList<(int X, int Z)> RoadCorners(
        int fromX, int fromZ, int toX, int toZ, int townHalfWidth)
    {
        // The list always starts at the gate and ends at the far end: four corners on the direct
        // route, six on the detour.
        List<(int X, int Z)> corners = [(fromX, fromZ)];
        // The road first runs 12 blocks toward lower Z before it can turn.
        int turnZ = fromZ - 12;
        corners.Add((fromX, turnZ));

        // The direct route is taken when the approach point, 8 short of the far end in Z, is not
        // past the turn line. From (0, 0) to (30, 10): the turn is at Z -12 and the approach at Z
        // 2, giving (0, 0), (0, -12), (30, -12), (30, 10).
        if (toZ - 8 >= turnZ)
        {
            corners.Add((toX, turnZ));
        }
        else
        {
            // The far end sits inside this gate's own clearance, so the road goes over to the
            // corner past it and back into it rather than through the wall.
            int side = toX + (fromX > toX ? 1 : -1) * (townHalfWidth + 6);
            // With a half width of 10, from (0, 0) to (30, -40): side X is 30 - 16 = 14, on the
            // gate's side, giving (0, 0), (0, -12), (14, -12), (14, -48), (30, -48), (30, -40).
            corners.Add((side, turnZ));
            corners.Add((side, toZ - 8));
            corners.Add((toX, toZ - 8));
        }

        corners.Add((toX, toZ));
        return corners;
    }

    /// <summary>The world position of each town's site, in order.</summary>
    public static IEnumerable<IsekaiStructureSite> Sites()
    {
        foreach (Town town in Towns)
        {
            town.Blueprint.TryGetAnchor("arrival", out WorldStructureAnchor arrival);
            yield return new IsekaiStructureSite(
                town.Site,
                town.Blueprint,
                town.GateX,
                220,
                town.GateZ,
                arrival.Y,
                town.CarvesBelowGround ? MineOptions : TownOptions);
        }
    }

    /// <summary>A site's town, or null when no town stands at the site.</summary>
    public static Town ForSite(ContentKey site)
    {
        foreach (Town town in Towns)
        {
            // The scan goes in list order, so if two towns shared a site key the first would be
            // returned.
            if (town.Site == site)
            {
                return town;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a site's town follows the land: true for a known town that does not carve
    /// below the ground.
    /// </summary>
    public static bool FollowsLand(ContentKey site)
    {
        Town town = ForSite(site);
        // An unknown site gives false, the same as a carved town.
        return town != null && !town.CarvesBelowGround;
    }

    /// <summary>The towns, parsed once from <see cref="IsekaiKingdomTownBlueprintData"/>.</summary>
    public static IReadOnlyList<Town> Towns => TownsValue.Value;

    /// <summary>Every town part's blueprint by key, so a composition's parts can be reused.</summary>
    public static IReadOnlyDictionary<ContentKey, WorldStructureBlueprint> PartBlueprints => PartBlueprintsValue.Value;

    /// <summary>Every placement of a shared blueprint across the towns.</summary>
    public static IEnumerable<(Town Town, Part Part)> PlacementsOf(ContentKey partKey)
    {
        foreach (Town town in Towns)
        {
            foreach (Part part in town.Parts)
            {
                if (part.Blueprint.Key == partKey)
                {
                    yield return (town, part);
                }
            }
        }
    }

    /// <summary>
    /// The factory runs on first access to Towns, so it can read PartBlueprintsValue even though
    /// that field is declared later. Lazy's default mode caches an exception from the factory, so
    /// one malformed blueprint makes every later access rethrow.
    /// </summary>
    private static readonly Lazy<Town[]> TownsValue = new(() =>
    {
        Town[] towns = new Town[IsekaiKingdomTownBlueprintData.Towns.Length];

        // Towns are placed relative to the summoning hall's arrival point.
        int hallX = 0;
        int hallZ = 0;
        foreach (IsekaiStructureSite demoSite in IsekaiStructureBlueprints.DemoSites())
        {
            if (demoSite.Key == IsekaiStructureBlueprints.SummoningHallSite)
            {
                hallX = demoSite.ArrivalX;
                hallZ = demoSite.ArrivalZ;
            }
        }

        IReadOnlyDictionary<ContentKey, WorldStructureBlueprint> partBlueprints = PartBlueprintsValue.Value;
        for (int index = 0; index < towns.Length; index++)
        {
            var (title, offsetX, offsetZ, carvesBelowGround, blueprintText, partsText) =
                IsekaiKingdomTownBlueprintData.Towns[index];
            WorldStructureBlueprint blueprint = WorldStructureBlueprint.Parse(blueprintText);
            List<Part> parts = new();

            // Null parts text means the town is one authored blueprint; otherwise the parsed
            // blueprint is the grounds the parts are composed onto.
            if (partsText != null)
            {
                string groundsKey = blueprint.Key.Value;
                // The composed town drops the "_grounds" suffix, so "x_grounds" becomes "x"; a key
                // without the suffix is kept as it is.
                string composedKey = groundsKey.EndsWith("_grounds", StringComparison.Ordinal)
                    ? groundsKey.Substring(0, groundsKey.Length - "_grounds".Length)
                    : groundsKey;
                List<(WorldStructureBlueprint, int, int, int)> placements = new();

                // Every line must hold exactly five fields separated by single spaces: part key,
                // name, x, y, z. A blank or trailing empty line fails the count and throws.
                foreach (string line in partsText.Split('\n'))
                {
                    string[] fields = line.Split(' ');
                    if (fields.Length != 5)
                    {
                        throw new FormatException($"Malformed town part '{line}'.");
                    }

                    // Parts must be declared in the parts data; an unknown key fails the whole
                    // town list.
                    if (!partBlueprints.TryGetValue(ContentKey.Parse(fields[0]), out WorldStructureBlueprint partBlueprint))
                    {
                        throw new FormatException($"Town part '{fields[0]}' has no blueprint.");
                    }

                    // The invariant culture keeps offsets parsing the same on every locale.
                    int x = int.Parse(fields[2], CultureInfo.InvariantCulture);
                    int y = int.Parse(fields[3], CultureInfo.InvariantCulture);
                    int z = int.Parse(fields[4], CultureInfo.InvariantCulture);
                    parts.Add(new Part(fields[1], partBlueprint, x, y, z));
                    placements.Add((partBlueprint, x, y, z));
                }

                blueprint = WorldStructureBlueprint.Compose(ContentKey.Parse(composedKey), blueprint, placements);
            }

            // The site name is the key's text after its last '/', so a key ending in "/harbor"
            // gives the site "isekai:site/harbor".
            string siteName = blueprint.Key.Value.Substring(blueprint.Key.Value.LastIndexOf('/') + 1);
            // Gate positions are the town's offset added to the hall's arrival point.
            towns[index] = new Town(
                title,
                ContentKey.Parse("isekai:site/" + siteName),
                blueprint,
                hallX + offsetX,
                hallZ + offsetZ,
                offsetX,
                carvesBelowGround,
                parts);
        }

        return towns;
    });

    private static readonly Lazy<IReadOnlyDictionary<ContentKey, WorldStructureBlueprint>> PartBlueprintsValue = new(() =>
    {
        Dictionary<ContentKey, WorldStructureBlueprint> blueprints = new();
        foreach (string text in IsekaiKingdomTownBlueprintData.Parts)
        {
            WorldStructureBlueprint blueprint = WorldStructureBlueprint.Parse(text);
            // Add throws on a repeated key, so every part blueprint key must be unique.
            blueprints.Add(blueprint.Key, blueprint);
        }

        return blueprints;
    });

    /// <summary>Site options for a town standing on the ground.</summary>
    public static readonly IsekaiStructureSiteOptions TownOptions = new(
        BuiltInWorldPackIds.FloatingIslandsDimension,
        "arrival",
        false,
        96,
        false,
        false,
        0.5,
        false,
        default(ContentKey),
        false,
        0.55);

    /// <summary>Site options for a town carved below the ground.</summary>
    public static readonly IsekaiStructureSiteOptions MineOptions = new(
        BuiltInWorldPackIds.FloatingIslandsDimension,
        "arrival",
        false,
        96,
        false,
        false,
        0.5,
        false,
        default(ContentKey),
        true,
        0.2);
}
