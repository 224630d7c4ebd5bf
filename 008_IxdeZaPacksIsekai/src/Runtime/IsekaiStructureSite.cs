using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    // One copy of a placed structure: its identity, where it stands and where
    // the arrival lands.
    public sealed class IsekaiStructureSite
    {
        public IsekaiStructureSite(ContentKey key,
                                   WorldStructureBlueprint blueprint,
                                   int arrivalX, int arrivalY, int arrivalZ,
                                   int groundLocalY = 0,
                                   IsekaiStructureSiteOptions options = null)
        {
            // An invalid key is rejected before anything else is checked.
            if (!key.IsValid)
            {
                throw new ArgumentException("A structure site requires a key.", nameof(key));
            }
            Blueprint = blueprint ?? throw new ArgumentNullException(nameof(blueprint));
            // Without options the site takes the kingdom defaults, which are warded and anchored
            // at "arrival".
            Options = options ?? IsekaiStructureSiteOptions.Kingdom;

            // The arrival anchor is what the origin is measured from.
            if (!blueprint.TryGetAnchor(Options.ArrivalAnchor, out WorldStructureAnchor arrival))
            {
                throw new ArgumentException("A placed blueprint requires its arrival anchor.", nameof(blueprint));
            }
            WorldStructureAnchor wardAnchor = default;
            // A ward anchor is demanded only when the options are warded; otherwise it stays
            // default and unused.
            if (Options.Warded && !blueprint.TryGetAnchor("ward", out wardAnchor))
            {
                throw new ArgumentException("A warded blueprint requires a ward anchor.", nameof(blueprint));
            }
            // The ground level has to lie within the blueprint, at or below the arrival anchor.
            // Zero puts it on the blueprint's bottom layer.
            if (groundLocalY < 0 || groundLocalY > arrival.Y)
            {
                throw new ArgumentOutOfRangeException(nameof(groundLocalY));
            }

            Key = key;
            ArrivalX = arrivalX;
            ArrivalY = arrivalY;
            ArrivalZ = arrivalZ;
            GroundLocalY = groundLocalY;
            // The origin is the arrival minus the anchor's offset in the blueprint. Arrival (100,
            // 64, 200) with anchor (5, 3, 7) gives origin (95, 61, 193).
            OriginX = arrivalX - arrival.X;
            OriginY = arrivalY - arrival.Y;
            OriginZ = arrivalZ - arrival.Z;

            if (Options.Warded)
            {
                WardCoreX = OriginX + wardAnchor.X;
                // The ward core is the block one below the ward anchor. With OriginY 61 and ward
                // anchor Y 4 it sits at Y 64.
                WardCoreY = OriginY + wardAnchor.Y - 1;
                WardCoreZ = OriginZ + wardAnchor.Z;
            }
            else
            {
                // Matches nothing, and these values are never compared: the
                // ward checks are gated on Warded being set.
                WardCoreX = WardCoreY = WardCoreZ = int.MinValue;
            }
        }

        public IsekaiStructureSiteOptions Options { get; }
        public ContentKey Key { get; }
        public WorldStructureBlueprint Blueprint { get; }
        public int ArrivalX { get; }
        public int ArrivalY { get; }
        public int ArrivalZ { get; }
        public int OriginX { get; }
        public int OriginY { get; }
        public int OriginZ { get; }
        public int GroundLocalY { get; }
        public int GroundY => OriginY + GroundLocalY;

        // The same site with its arrival moved: the origin follows the arrival
        // and everything derived from it follows the origin.
        public IsekaiStructureSite WithArrival(int arrivalX, int arrivalY, int arrivalZ)
        {
            // Ground level and options carry over unchanged, and the new site goes through the
            // same checks.
            return new IsekaiStructureSite(Key, Blueprint, arrivalX, arrivalY, arrivalZ, GroundLocalY, Options);
        }

        // The same site re-arrived so that its ground level sits at groundY.
        public IsekaiStructureSite OnGround(int arrivalX, int groundY, int arrivalZ)
        {
            // ArrivalY - OriginY is the arrival anchor's Y, so the new origin lands at groundY -
            // GroundLocalY and GroundY comes out equal to groundY. With anchor Y 3, GroundLocalY 1
            // and groundY 70, the arrival goes to 72, the origin to 69 and the ground to 70.
            return WithArrival(arrivalX, groundY - GroundLocalY + (ArrivalY - OriginY), arrivalZ);
        }

        // The world block of the ward core; only meaningful on a warded site.
        public int WardCoreX { get; }
        public int WardCoreY { get; }
        public int WardCoreZ { get; }

        public bool IsWardCore(int worldX, int worldY, int worldZ)
        {
            return Options.Warded && worldX == WardCoreX && worldY == WardCoreY && worldZ == WardCoreZ;
        }

        // The footprint and a two block margin, on warded sites only.
        public bool IsInsideWard(int worldX, int worldY, int worldZ)
        {
            if (!Options.Warded)
            {
                return false;
            }
            // The footprint is widened by two blocks on every side, with exclusive upper bounds.
            // OriginX 95 with SizeX 10 covers X 93 through 106.
            return worldX >= OriginX - 2 && worldX < OriginX + Blueprint.SizeX + 2
                   && worldY >= OriginY - 2 && worldY < OriginY + Blueprint.SizeY + 2
                   && worldZ >= OriginZ - 2 && worldZ < OriginZ + Blueprint.SizeZ + 2;
        }
    }

    // How a blueprint is placed: its dimension, arrival anchor, ward and the
    // rules it settles on.
    public sealed class IsekaiStructureSiteOptions
    {
        public IsekaiStructureSiteOptions(ContentKey dimension, string arrivalAnchor, bool warded,
                                          int searchRadius, bool snapsArrival, bool localTimber,
                                          double levelFraction = 0.70, bool levelAtAnchor = false,
                                          ContentKey host = default, bool carvesBelowGround = false,
                                          double gapTolerance = 0.0)
        {
            // Zero disables gap tolerance, and values up to just under one are accepted.
            if (gapTolerance < 0.0 || gapTolerance >= 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(gapTolerance));
            }
            GapTolerance = gapTolerance;
            LevelAtAnchor = levelAtAnchor;
            Host = host;
            CarvesBelowGround = carvesBelowGround;
            // Both ends are allowed: 0.0 asks for no level ground and 1.0 asks for the whole plot.
            if (levelFraction < 0.0 || levelFraction > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(levelFraction));
            }
            LevelFraction = levelFraction;
            if (string.IsNullOrEmpty(arrivalAnchor))
            {
                throw new ArgumentException("An arrival anchor name is required.", nameof(arrivalAnchor));
            }
            // Zero is allowed, and so are 8, 16 and so on; 12 or a negative radius is rejected.
            if (searchRadius < 0 || searchRadius % 8 != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(searchRadius), "Search radius is a multiple of 8.");
            }
            Dimension = dimension;
            ArrivalAnchor = arrivalAnchor;
            Warded = warded;
            SearchRadius = searchRadius;
            SnapsArrival = snapsArrival;
            LocalTimber = localTimber;
        }

        // The dimension the site stands in; empty means the default island.
        public ContentKey Dimension { get; }

        // The blueprint's own anchor the arrival measures from.
        public string ArrivalAnchor { get; }
        // Whether the structure has a ward.
        public bool Warded { get; }
        // How far a reveal looks for a place to stand; a multiple of 8.
        public int SearchRadius { get; }
        // Whether the reveal snaps the site to what it found.
        public bool SnapsArrival { get; }
        // Whether foliage felled for the plot is kept local.
        public bool LocalTimber { get; }
        // How much of the plot has to be level before the reveal settles it.
        public double LevelFraction { get; }
        // Whether the lowest anchored column is set on the ground instead of
        // the lowest column of all.
        public bool LevelAtAnchor { get; }
        // Another placed structure this one stands on; empty when it stands on
        // its dimension's ground.
        public ContentKey Host { get; }
        // Whether the reveal carves down to whatever the ground then is.
        public bool CarvesBelowGround { get; }
        // How far a spot may fall short of the level it is asked for and still
        // be kept: zero by default, and always less than one.
        public double GapTolerance { get; }

        /// <summary>
        /// A default dimension here is mapped to the floating islands when the site becomes a
        /// placement.
        /// </summary>
        public static readonly IsekaiStructureSiteOptions Kingdom = new IsekaiStructureSiteOptions(
            default, "arrival", warded: true, searchRadius: 40, snapsArrival: true, localTimber: false,
            levelFraction: 0.70, levelAtAnchor: false);
    }

    // The placed structures themselves: which blueprint each one places, where,
    // and the rules they settle on.
    public static class IsekaiStructurePlacements
    {
        // Lost waystones are scattered on a grid through the heartland: one
        // slot per twenty chunks, kept with the given frequency.
        public const int ScatteredWaystoneSpacingChunks = 20;
        public const int ScatteredWaystoneSeparationChunks = 8;
        public const double ScatteredWaystoneFrequency = 0.60;
        // Clearance kept around a placed kingdom.
        public const int ScatteredWaystoneKeepClear = 48;
        public static readonly ContentKey ScatteredWaystones = ContentKey.Parse("isekai:site/scattered_waystone");

        private static WorldStructureRegistry _registry;
        private static WorldStructureRegistry BuildRegistry()
        {
            var blueprints = new List<WorldStructureBlueprint>();
            IReadOnlyList<WorldStructurePlacement> placements = Placements();
            foreach (IsekaiStructureSite site in HandPlacedSites())
            {
                // A blueprint shared by several sites is registered only once.
                if (!blueprints.Contains(site.Blueprint))
                {
                    blueprints.Add(site.Blueprint);
                }
            }
            // The lost waystone is placed by its grid rather than by a site, so
            // its blueprint is added separately.
            if (!blueprints.Contains(IsekaiStructureBlueprints.LostWaystone))
            {
                blueprints.Add(IsekaiStructureBlueprints.LostWaystone);
            }
            return new WorldStructureRegistry(blueprints, placements);
        }

        // Rebuilt whenever the selected citadel variant changes.
        public static WorldStructureRegistry Registry
        {
            get
            {
                // Reading the variant and rebuilding both happen under one lock, so concurrent
                // readers never see a registry paired with the wrong variant.
                lock (RegistryGate)
                {
                    int variant = IsekaiCitadelBlueprints.SelectedVariant;
                    // The registry is built on first use and again whenever the variant read
                    // differs from the one it was built for. The starting value of -1 only matters
                    // together with the null check.
                    if (_registry == null || _registryVariant != variant)
                    {
                        _registry = BuildRegistry();
                        _registryVariant = variant;
                    }
                    return _registry;
                }
            }
        }
        private static readonly object RegistryGate = new object();
        private static int _registryVariant = -1;

        // The hand-placed sites: the demo sites, the citadel and the kingdom's
        // towns.
        public static IReadOnlyList<IsekaiStructureSite> HandPlacedSites()
        {
            var sites = new List<IsekaiStructureSite>(IsekaiStructureBlueprints.DemoSites())
            {
                IsekaiCitadelBlueprints.NominalSite(),
            };
            sites.AddRange(IsekaiKingdomTowns.Sites());
            return sites;
        }

        // The same inventory as plain placement data, plus the waystone grid.
        public static IReadOnlyList<WorldStructurePlacement> Placements()
        {
            IReadOnlyList<IsekaiStructureSite> handPlaced = HandPlacedSites();
            // The extra slot is for the waystone grid entry.
            var placements = new List<WorldStructurePlacement>(handPlaced.Count + 1);
            for (int i = 0; i < handPlaced.Count; i++)
            {
                // The whole list is passed so that a hosted site can find its host among the
                // others.
                placements.Add(ToPlacement(handPlaced[i], handPlaced));
            }
            // Waystones are scattered through the heartland, away from the
            // kingdom.
            placements.Add(WorldStructurePlacement.SeedGrid(
                ScatteredWaystones, IsekaiStructureBlueprints.LostWaystoneKey,
                Packs.BuiltIn.BuiltInWorldPackIds.FloatingIslandsDimension,
                ScatteredWaystoneSpacingChunks, ScatteredWaystoneSeparationChunks,
                salt: 0,
                frequency: ScatteredWaystoneFrequency,
                new WorldStructureGroundFit(searchRadius: 32, levelFraction: 0.70),
                conditions: new WorldStructureConditions(keepClear: ScatteredWaystoneKeepClear,
                                                         avoid: KingdomHeartland())));
            return placements;
        }

        // Where the kingdom is: the stretch from the citadel's gate to each
        // town, and a margin round every town.
        public static IReadOnlyList<WorldStructureArea> KingdomHeartland()
        {
            IsekaiStructureSite citadel = IsekaiCitadelBlueprints.NominalSite();
            int radius = 0;
            // This is the reach of the demo site the citadel is hosted on. If no demo site
            // matches, the reach stays 0; if several match, the last one wins.
            foreach (IsekaiStructureSite site in IsekaiStructureBlueprints.DemoSites())
            {
                if (site.Key == citadel.Options.Host)
                {
                    radius = SettleReach(site);
                }
            }
            var areas = new List<WorldStructureArea>();
            foreach (IsekaiStructureSite site in IsekaiKingdomTowns.Sites())
            {
                IsekaiKingdomTowns.Town town =
                    IsekaiKingdomTowns.ForSite(site.Key);
                int townRadius = SettleReach(site);
                // A town whose gate anchor the citadel lacks gets no corridor, only its own
                // margin.
                if (citadel.Blueprint.TryGetAnchor(town.CitadelGate, out WorldStructureAnchor gate))
                {
                    int gx = citadel.OriginX + gate.X;
                    int gz = citadel.OriginZ + gate.Z;
                    // This box covers the stretch from the citadel gate to the town arrival,
                    // widened by both reaches and by 104 more. With the gate at X 0, reach 40,
                    // town arrival X 300 and town reach 40, it spans -144 to 444.
                    areas.Add(new WorldStructureArea(Math.Min(gx - radius, site.ArrivalX - townRadius) - 104,
                                                     Math.Min(gz - radius, site.ArrivalZ - townRadius) - 104,
                                                     Math.Max(gx + radius, site.ArrivalX + townRadius) + 104,
                                                     Math.Max(gz + radius, site.ArrivalZ + townRadius) + 104));
                }
                int reserve = townRadius + IsekaiStructurePlacements.ScatteredWaystoneKeepClear;
                // The upper bounds are inclusive, hence the - 1. With OriginX 500, SizeX 30 and
                // town reach 40, the reserve is 88 and X runs from 412 to 617.
                areas.Add(new WorldStructureArea(site.OriginX - reserve, site.OriginZ - reserve,
                                                 site.OriginX + site.Blueprint.SizeX - 1 + reserve,
                                                 site.OriginZ + site.Blueprint.SizeZ - 1 + reserve));
            }
            return areas;
        }
        // How far a site's settling reaches: its search radius, doubled when
        // it tolerates gaps.
        private static int SettleReach(IsekaiStructureSite site)
        {
            // A search radius of 40 reaches 80 once any gap tolerance is allowed.
            return site.Options.GapTolerance > 0.0
                ? site.Options.SearchRadius * 2
                : site.Options.SearchRadius;
        }


        // The hand-placed sites as the registry resolves them; sites the
        // registry does not know are left out.
        public static IReadOnlyList<IsekaiStructureSite> HandPlacedSitesFromRegistry(WorldStructureRegistry registry)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            // Results keep the hand-placed order, and sites the registry lacks are skipped rather
            // than reported.
            IReadOnlyList<IsekaiStructureSite> auth = HandPlacedSites();
            var sites = new List<IsekaiStructureSite>(auth.Count);
            for (int i = 0; i < auth.Count; i++)
            {
                if (registry.TryGetSite(auth[i].Key, out WorldStructureSite site))
                {
                    sites.Add(ToSite(site));
                }
            }
            return sites;
        }

        // A site as a placement: where it stands, how it lands and the rules it
        // settles on. A hosted site is placed relative to its host, which has
        // to be among the others.
        public static WorldStructurePlacement ToPlacement(IsekaiStructureSite site,
                                                          IReadOnlyList<IsekaiStructureSite> others)
        {
            if (site == null)
            {
                throw new ArgumentNullException(nameof(site));
            }
            IsekaiStructureSiteOptions o = site.Options;
            // The constructor already required this anchor, so the result is not checked here.
            site.Blueprint.TryGetAnchor(o.ArrivalAnchor, out WorldStructureAnchor arrival);
            bool hosted = o.Host.IsValid;
            // The height offset is the arrival's height above the site's ground. With arrival
            // anchor Y 3 and GroundLocalY 1 it is 2. Only an unhosted site on the default
            // dimension samples that dimension for its fallback.
            var ground = new WorldStructureGroundFit(o.SearchRadius, o.LevelFraction,
                                                     o.LevelAtAnchor, o.GapTolerance, o.CarvesBelowGround,
                                                     groundBelowArrival: arrival.Y - site.GroundLocalY,
                                                     fallbackAltitude: site.ArrivalY,
                                                     standsInAir:
                                                         !hosted && !o.Dimension.IsValid);

            if (hosted)
            {
                IsekaiStructureSite host = null;
                if (others != null)
                {
                    // There is no break, so if several sites share the host key the last one is
                    // used.
                    for (int i = 0; i < others.Count; i++)
                    {
                        if (others[i].Key == o.Host)
                        {
                            host = others[i];
                        }
                    }
                }
                if (host == null)
                {
                    throw new ArgumentException($"The host of site '{site.Key}' is not among the sites.", nameof(others));
                }
                // The offsets run from this site's origin to the host's. A host origin X of 100
                // and a site origin X of 120 give -20.
                return WorldStructurePlacement.Hosted(site.Key, site.Blueprint.Key, o.Host,
                                                      hostOriginX: host.OriginX - site.OriginX,
                                                      hostOriginZ: host.OriginZ - site.OriginZ,
                                                      ground, warded: o.Warded, snapsArrival: o.SnapsArrival,
                                                      localTimber: o.LocalTimber,
                                                      arrivalAnchor: o.ArrivalAnchor);
            }
            // An empty dimension places the site on the floating islands.
            return WorldStructurePlacement.Fixed(site.Key, site.Blueprint.Key,
                                                 o.Dimension.IsValid ? o.Dimension : Packs.BuiltIn.BuiltInWorldPackIds.FloatingIslandsDimension,
                                                 site.ArrivalX, site.ArrivalZ, ground, warded: o.Warded,
                                                 snapsArrival: o.SnapsArrival, localTimber: o.LocalTimber,
                                                 arrivalAnchor: o.ArrivalAnchor);
        }

        // A resolved site as the island's own structure site. Host-attached
        // and airborne placements take no dimension of their own.
        public static IsekaiStructureSite ToSite(WorldStructureSite site)
        {
            if (!site.IsValid)
            {
                throw new ArgumentException("A site is required.", nameof(site));
            }
            WorldStructurePlacement placement = site.Placement;
            WorldStructureGroundFit fit = placement.Ground;
            // Host-attached and airborne placements get an empty dimension here. ToPlacement turns
            // an empty dimension back into the floating islands, so the round trip keeps the
            // dimension for fixed sites.
            var options = new IsekaiStructureSiteOptions(
                placement.Kind == WorldStructurePlacementKind.HostAttached || fit.StandsInAir ? default : placement.Dimension,
                placement.ArrivalAnchor,
                placement.Warded,
                fit.SearchRadius,
                placement.SnapsArrival,
                placement.LocalTimber,
                fit.LevelFraction,
                fit.LevelAtAnchor,
                placement.Host,
                fit.CarvesBelowGround,
                fit.GapTolerance);
            // The placement's fallback altitude comes back as the arrival Y. ToPlacement stores
            // site.ArrivalY there, so the arrival height survives a round trip.
            return new IsekaiStructureSite(site.Key, site.Blueprint,
                                           site.ArrivalX, fit.FallbackAltitude, site.ArrivalZ,
                                           site.GroundLocalY, options);
        }
    }
}
