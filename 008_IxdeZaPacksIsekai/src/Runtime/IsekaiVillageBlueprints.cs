using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>The pack's village buildings, one blueprint for each style and building, and the
    /// home village laid out from them: its sites, its lanes and its lamp posts. The style follows
    /// the biome, so a settlement is built in its own region's timber and roofing.</summary>
    public static class IsekaiVillageBlueprints
    {
        public const string TimberPrefix = "built_in:voxel/timber/";
        public const string TimberFamilyPrefix = "built_in:voxel/timber/forest/";
        public const string DoorAnchor = "door";
        public const string HomeAnchor = "home";
        public const string BedAnchor = "bed";
        public const string WorkAnchor = "work";
        public const float BedReach = 1.5f;
        public const float BedTop = 0.5f;
        public const string DefaultStyle = "plains";
        public const double VillageLevelFraction = 0.3;
        public const int HomeVillageCenterX = 0;
        public const int HomeVillageCenterZ = 0;
        public const int GateApproachOffsetZ = -76;
        public const int LayoutWest = 80;
        public const int LayoutEast = 80;
        public const int LayoutSouth = 80;
        public const int LayoutNorth = 48;
        public const string StoreAnchor = "store";
        public const string DrawAnchor = "draw";
        /// <summary>
        /// This is the number of columns between lamps along a housing lane.
        /// </summary>
        const int LampSpacing = 12;

        /// <summary>The site key of the village hall.</summary>
        public static readonly ContentKey HallSite = ContentKey.Parse("isekai:site/village_hall");

        /// <summary>The stock pack's ripe crop voxel.</summary>
        public static readonly ContentKey RipeCropVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/vegetation/colorfulbush");

        static readonly Dictionary<string, WorldStructureBlueprint> Cache = new Dictionary<string, WorldStructureBlueprint>(StringComparer.Ordinal);

        /// <summary>The home village's buildings: blueprint, anchor, offset from the centre and short name.</summary>
        static readonly (string, string, int, int, string)[] Layout = new (string, string, int, int, string)[]
        {
            ("well", "draw", 0, -2, "well"),
            ("hall", "door", 0, 14, "hall"),
            ("market_stall", "door", -11, -13, "market_west"),
            ("market_stall", "door", 11, -13, "market_east"),
            ("house_long", "door", -26, 32, "house_north_1"),
            ("house_small", "door", 26, 32, "house_north_2"),
            ("house_small", "door", -48, 32, "house_north_3"),
            ("barn", "door", 50, 30, "barn_north"),
            ("house_long", "door", -24, 6, "house_square_1"),
            ("herbalist", "door", 24, 6, "herbalist"),
            ("house_small", "door", -46, 6, "house_square_2"),
            ("house_tall", "door", 44, 6, "house_square_3"),
            ("house_long", "door", 68, 6, "house_square_4"),
            ("player_plot", "door", -24, -22, "player_plot"),
            ("workshop", "door", 24, -22, "workshop"),
            ("house_tall", "door", -46, -22, "house_craft_1"),
            ("house_small", "door", 46, -22, "house_craft_2"),
            ("house_small", "door", -68, -22, "house_craft_3"),
            ("house_small", "door", -22, -46, "house_gate_1"),
            ("house_long", "door", 22, -46, "house_gate_2"),
            ("barn", "door", -46, -46, "barn_gate"),
            ("granary", "door", 46, -46, "granary"),
            ("gate", "gate", 0, -70, "gate"),
        };

        /// <summary>The lanes along the housing rows: row Z, and the first and last X.</summary>
        static readonly (int, int, int)[] Lanes = new (int, int, int)[]
        {
            (30, -52, 54),
            (4, -50, 73),
            (-24, -72, 50),
            (-48, -50, 50),
        };

        public static IReadOnlyList<string> Styles { get { return IsekaiVillageBlueprintData.Styles; } }
        public static IReadOnlyList<string> Buildings { get { return IsekaiVillageBlueprintData.Buildings; } }

        public static WorldStructureBlueprint Get(string style, string building)
        {
            int styleIndex = Array.IndexOf(IsekaiVillageBlueprintData.Styles, style);
            int buildingIndex = Array.IndexOf(IsekaiVillageBlueprintData.Buildings, building);
            // Both names are checked before the cache key is built, so an unknown name never
            // reaches the cache.
            if (styleIndex < 0) { throw new ArgumentException("Unknown village style '" + style + "'.", "style"); }
            if (buildingIndex < 0) { throw new ArgumentException("Unknown village building '" + building + "'.", "building"); }
            string key = style + "/" + building;
            // Dictionary is not thread-safe, so both lookup and parse happen under the lock. Each
            // style and building pair is therefore parsed at most once, and every caller gets the
            // same blueprint instance.
            lock (Cache)
            {
                WorldStructureBlueprint blueprint;
                if (!Cache.TryGetValue(key, out blueprint))
                {
                    // Texts is indexed [style][building], parallel to Styles and Buildings.
                    blueprint = WorldStructureBlueprint.Parse(IsekaiVillageBlueprintData.Texts[styleIndex][buildingIndex]);
                    Cache.Add(key, blueprint);
                }
                return blueprint;
            }
        }

        /// <summary>
        /// This parses every style and building pair that is not already cached. It returns a new
        /// list ordered style by style.
        /// </summary>
        public static IReadOnlyList<WorldStructureBlueprint> All()
        {
            var blueprints = new List<WorldStructureBlueprint>();
            foreach (string style in IsekaiVillageBlueprintData.Styles)
            {
                foreach (string building in IsekaiVillageBlueprintData.Buildings)
                {
                    blueprints.Add(Get(style, building));
                }
            }
            return blueprints;
        }

        /// <summary>The style for the biome a site sits in, so a settlement is built in its own
        /// region's timber and roofing. Matched on keywords in the biome's name, in priority order;
        /// anything else falls to the default style.</summary>
        public static string StyleForBiome(string biomeName)
        {
            if (string.IsNullOrEmpty(biomeName)) { return DefaultStyle; }
            string name = biomeName.ToLowerInvariant();
            // Matching is by substring and the first rule that matches wins. A name holding both
            // "desert" and "snow" therefore gets desert.
            if (name.Contains("desert") || name.Contains("beach") || name.Contains("dune")) { return "desert"; }
            if (name.Contains("savannah") || name.Contains("savanna") || name.Contains("shrub")) { return "savannah"; }
            if (name.Contains("snow") || name.Contains("tundra") || name.Contains("ice")) { return "snow"; }
            if (name.Contains("taiga") || name.Contains("pine") || name.Contains("alpine")) { return "taiga"; }
            if (name.Contains("swamp") || name.Contains("marsh") || name.Contains("rainforest") || name.Contains("bamboo")) { return "swamp"; }
            return DefaultStyle;
        }

        /// <summary>The bed of the village home whose door stands at the given place: the site it
        /// belongs to, the sleeping point relative to that site's door, and the bed's yaw.</summary>
        /// <param name="style">The village's blueprint style, so the sleeping point is measured in
        /// the frame the builder actually built.</param>
        public static bool TryGetHomeBed(float placeX, float placeZ, string style, out ContentKey site, out (float X, float Y, float Z) fromDoor, out float yawDegrees)
        {
            site = default(ContentKey);
            fromDoor = default((float X, float Y, float Z));
            yawDegrees = 0f;
            int homeColumnX = (int)Math.Floor(placeX);
            // The place must be given relative to the village centre, because it is matched
            // directly against layout offsets. Shifting by BedReach before flooring means a place
            // Z in [Z-1.5, Z-0.5) matches a layout row at Z. For example, 30.5 up to just under
            // 31.5 maps to the north row at 32.
            int homeColumnZ = (int)Math.Floor(placeZ + BedReach);
            foreach (var layoutEntry in Layout)
            {
                if (layoutEntry.Item2 != DoorAnchor) { continue; }
                if (layoutEntry.Item3 != homeColumnX || layoutEntry.Item4 != homeColumnZ) { continue; }
                // An unknown or null style falls back to DefaultStyle rather than throwing as Get
                // does.
                WorldStructureBlueprint blueprint = Get(Array.IndexOf(IsekaiVillageBlueprintData.Styles, style) >= 0 ? style : DefaultStyle, layoutEntry.Item1);
                WorldStructureAnchor door = default(WorldStructureAnchor);
                WorldStructureAnchor bed = default(WorldStructureAnchor);
                // No two door entries share an offset, so the first matching entry is the only
                // one. A blueprint missing either anchor ends the search with false.
                if (!blueprint.TryGetAnchor(DoorAnchor, ref door) || !blueprint.TryGetAnchor(BedAnchor, ref bed)) { return false; }
                site = ContentKey.Parse("isekai:site/village_" + layoutEntry.Item5);
                yawDegrees = (float)bed.YawDegrees;
                // Quarter turns map to directions as 0 → +Z, 1 → +X, 2 → -Z, 3 → -X. Any other
                // value leaves both direction components at zero.
                int directionX = bed.YawQuarterTurns == 1 ? 1 : bed.YawQuarterTurns == 3 ? -1 : 0;
                int directionZ = bed.YawQuarterTurns == 0 ? 1 : bed.YawQuarterTurns == 2 ? -1 : 0;
                // The sleeping point is pushed BedReach along the bed's direction and raised
                // BedTop, measured from the door anchor. For a bed at (3,1,5), a door at (3,0,0)
                // and quarter turns 0, this gives (0, 1.5, 6.5).
                fromDoor = (bed.X - door.X + directionX * BedReach, bed.Y - door.Y + BedTop, bed.Z - door.Z + directionZ * BedReach);
                return true;
            }
            return false;
        }

        /// <summary>The open cells beside the door of the village home whose door stands at the
        /// given place, relative to that door, with the site it belongs to.</summary>
        public static bool TryGetHomeDoorway(float placeX, float placeZ, string style, out ContentKey site, out List<(int, int, int)> passage)
        {
            site = default(ContentKey);
            passage = null;
            int homeColumnX = (int)Math.Floor(placeX);
            int homeColumnZ = (int)Math.Floor(placeZ + BedReach);
            foreach (var layoutEntry in Layout)
            {
                if (layoutEntry.Item2 != DoorAnchor) { continue; }
                if (layoutEntry.Item3 != homeColumnX || layoutEntry.Item4 != homeColumnZ) { continue; }
                WorldStructureBlueprint blueprint = Get(Array.IndexOf(IsekaiVillageBlueprintData.Styles, style) >= 0 ? style : DefaultStyle, layoutEntry.Item1);
                WorldStructureAnchor door = default(WorldStructureAnchor);
                if (!blueprint.TryGetAnchor(DoorAnchor, ref door) || !TryFindDoorway(blueprint, out passage)) { return false; }
                // The passage is rewritten in place so that each cell is relative to the door
                // anchor.
                for (int step = 0; step < passage.Count; step++) { passage[step] = (passage[step].Item1 - door.X, passage[step].Item2 - door.Y, passage[step].Item3 - door.Z); }
                site = ContentKey.Parse("isekai:site/village_" + layoutEntry.Item5);
                return true;
            }
            return false;
        }

        /// <summary>The open cells on either side of the first door leaf that has open space on
        /// both of its faces, at the leaf's height and the one above it.</summary>
        internal static bool TryFindDoorway(WorldStructureBlueprint blueprint, out List<(int X, int Y, int Z)> passage)
        {
            passage = null;
            Func<int, int, int, bool> open = (cx, cy, cz) =>
            {
                ContentKey voxel = default(ContentKey);
                // Cells outside the blueprint's X and Z range, or at or above its top, count as
                // open. This lets a leaf in an outer wall see open ground outside.
                return cx < 0 || cz < 0 || cx >= blueprint.SizeX || cz >= blueprint.SizeZ || cy >= blueprint.SizeY || !blueprint.TryGetVoxel(cx, cy, cz, ref voxel);
            };

            for (int y = 0; y < blueprint.SizeY; y++)
            {
                for (int z = 0; z < blueprint.SizeZ; z++)
                {
                    for (int x = 0; x < blueprint.SizeX; x++)
                    {
                        ContentKey leaf = default(ContentKey);
                        // A door leaf is any voxel whose key contains "/door". The scan runs by y,
                        // then z, then x, so the lowest leaf is found first, and among those the
                        // lowest Z.
                        if (!blueprint.TryGetVoxel(x, y, z, ref leaf) || leaf.Value.IndexOf("/door", StringComparison.Ordinal) < 0) { continue; }
                        bool southNorth = open(x, y, z - 1) && open(x, y, z + 1);
                        bool westEast = open(x - 1, y, z) && open(x + 1, y, z);
                        if (!(southNorth || westEast)) { continue; }
                        // When both axes are open, the passage runs along Z.
                        int alongX = southNorth ? 0 : 1;
                        int alongZ = southNorth ? 1 : 0;
                        passage = new List<(int, int, int)>(4);
                        foreach (int side in new[] { -1, 1 })
                        {
                            foreach (int height in new[] { 0, 1 })
                            {
                                int cx = x + side * alongX, cz = z + side * alongZ;
                                // Cells outside the blueprint are left out, even though open
                                // treats them as open. The result therefore holds at most four
                                // cells inside the blueprint: both sides, at the leaf's height and
                                // one above.
                                if (!open(cx, y + height, cz) || cx < 0 || cz < 0 || cx >= blueprint.SizeX || cz >= blueprint.SizeZ || y + height >= blueprint.SizeY) { continue; }
                                passage.Add((cx, y + height, cz));
                            }
                        }
                        // The search stops at the first leaf that qualifies. If none of its side
                        // cells lie inside the blueprint, the result is false and later leaves are
                        // never tried.
                        return passage.Count > 0;
                    }
                }
            }
            return false;
        }

        /// <summary>A standing place at a building's work, for one named by the layout: beside the
        /// station the building holds where there is one, else at the building's work anchor,
        /// measured from the building's layout anchor, with the yaw to stand at.</summary>
        /// <param name="layoutName">The building's short name in the layout, for example
        /// <c>workshop</c> or <c>well</c>.</param>
        public static bool TryGetWorkSpot(string layoutName, string style, ContentKey station, out ContentKey site, out (int X, int Y, int Z) fromAnchor, out float yawDegrees)
        {
            site = default(ContentKey);
            fromAnchor = default((int X, int Y, int Z));
            yawDegrees = 0f;
            foreach (var layoutEntry in Layout)
            {
                // Short names are unique in the layout, so at most one entry matches.
                if (!string.Equals(layoutEntry.Item5, layoutName, StringComparison.Ordinal)) { continue; }
                WorldStructureBlueprint blueprint = Get(Array.IndexOf(IsekaiVillageBlueprintData.Styles, style) >= 0 ? style : DefaultStyle, layoutEntry.Item1);
                WorldStructureAnchor spot = default(WorldStructureAnchor);
                if (!blueprint.TryGetAnchor(layoutEntry.Item2, ref spot)) { return false; }
                WorldStructureAnchor work = default(WorldStructureAnchor);
                // A work anchor is looked up as work first, then store, then draw.
                bool hasWork = blueprint.TryGetAnchor(WorkAnchor, ref work) || blueprint.TryGetAnchor(StoreAnchor, ref work) || blueprint.TryGetAnchor(DrawAnchor, ref work);
                // Beside the station where the blueprint holds one, nearest the work anchor;
                // otherwise at the work anchor itself, and without one there is no spot.
                (int X, int Y, int Z) standAnchor;
                float standYaw;
                // The search is measured from the work anchor when there is one, else from the
                // layout anchor. An invalid station skips the search entirely.
                if (!station.IsValid || !TryFindStationSide(blueprint, station, hasWork ? work : spot, out standAnchor, out standYaw))
                {
                    // With no station side and no work anchor, the building has no spot.
                    if (!hasWork) { return false; }
                    standAnchor = (work.X, work.Y, work.Z);
                    standYaw = (float)work.YawDegrees;
                }
                site = ContentKey.Parse("isekai:site/village_" + layoutEntry.Item5);
                // The result is relative to the layout anchor the site is placed by, not to the
                // work anchor.
                fromAnchor = (standAnchor.X - spot.X, standAnchor.Y - spot.Y, standAnchor.Z - spot.Z);
                yawDegrees = standYaw;
                return true;
            }
            return false;
        }

        /// <summary>The cell beside the station's boxes nearest the given anchor that is clear at
        /// foot and head height and has footing below, with the yaw of the side it lies on.</summary>
        static bool TryFindStationSide(WorldStructureBlueprint blueprint, ContentKey station, WorldStructureAnchor near, out (int X, int Y, int Z) stand, out float yawDegrees)
        {
            stand = default((int X, int Y, int Z));
            yawDegrees = 0f;
            float best = float.MaxValue;
            // Each side carries the yaw for a stander on that side of the box cell: south 0, west
            // 90, north 180, east 270.
            var sides = new[] { new { DX = 0, DZ = -1, Yaw = 0f }, new { DX = -1, DZ = 0, Yaw = 90f }, new { DX = 0, DZ = 1, Yaw = 180f }, new { DX = 1, DZ = 0, Yaw = 270f } };
            foreach (WorldStructureBox box in blueprint.Boxes)
            {
                if (box.Voxel != station) { continue; }
                for (int y = box.MinY; y <= box.MaxY; y++)
                {
                    for (int z = box.MinZ; z <= box.MaxZ; z++)
                    {
                        for (int x = box.MinX; x <= box.MaxX; x++)
                        {
                            foreach (var side in sides)
                            {
                                int cx = x + side.DX, cz = z + side.DZ;
                                // A cell qualifies when it is clear, or a rug, at foot and head
                                // height. It also needs footing below, or must be at the
                                // blueprint's bottom layer.
                                if (!floors(blueprint, cx, y, cz) || !floors(blueprint, cx, y + 1, cz) || !standsOn(blueprint, cx, y, cz)) { continue; }
                                // This is the squared distance to the near anchor. The strict
                                // comparison below keeps the first cell found on ties, in box, y,
                                // z, x and side order.
                                float distance = (cx - near.X) * (cx - near.X) + (y - near.Y) * (y - near.Y) + (cz - near.Z) * (cz - near.Z);
                                if (distance >= best) { continue; }
                                best = distance;
                                stand = (cx, y, cz);
                                yawDegrees = side.Yaw;
                            }
                        }
                    }
                }
            }
            return best < float.MaxValue;
        }

        static bool floors(WorldStructureBlueprint blueprint, int x, int y, int z)
        {
            ContentKey voxel = default(ContentKey);
            // A rug counts as clear, so a stand cell may lie on one.
            return !blueprint.TryGetVoxel(x, y, z, ref voxel) || voxel.Value.IndexOf("rug", StringComparison.Ordinal) >= 0;
        }

        static bool standsOn(WorldStructureBlueprint blueprint, int x, int y, int z)
        {
            ContentKey below = default(ContentKey);
            // At y 0 or below there is no blueprint layer underneath, so the cell is taken to
            // stand on the ground.
            return y <= 0 || blueprint.TryGetVoxel(x, y - 1, z, ref below);
        }

        /// <summary>The site keys of the settlement's copies of a building.</summary>
        public static IEnumerable<ContentKey> HomeVillageSiteKeys(string building)
        {
            foreach (var entry in Layout)
            {
                if (entry.Item1 != building) { continue; }
                yield return ContentKey.Parse("isekai:site/village_" + entry.Item5);
            }
        }

        /// <summary>The placement names and offsets from the village centre of a building's copies.</summary>
        public static IEnumerable<(string Name, int X, int Z)> HomeVillagePlacements(string building)
        {
            foreach (var entry in Layout)
            {
                if (entry.Item1 != building) { continue; }
                yield return ("village_" + entry.Item5, entry.Item3, entry.Item4);
            }
        }

        /// <summary>How many sites the home village is made of: the count of <see cref="Layout"/>
        /// entries.</summary>
        public static int HomeVillageSiteCount => Layout.Length;

        /// <summary>The home village as structure sites around the given centre: each layout
        /// building in the given style, keyed by its short name
        /// (<c>isekai:site/village_hall</c>), with the gate marked as the way station.</summary>
        public static IReadOnlyList<IsekaiStructureSite> HomeVillageSites(ContentKey dimension, string style = DefaultStyle, int centerX = 0, int centerZ = 0)
        {
            if (!dimension.IsValid) { throw new ArgumentException("The home village needs its dimension.", "dimension"); }
            // Sites come one per layout entry, in layout order.
            var sites = new IsekaiStructureSite[Layout.Length];
            for (int index = 0; index < Layout.Length; index++)
            {
                var layoutEntry = Layout[index];
                // An unknown style throws here, whereas the lookup methods above fall back to
                // DefaultStyle.
                var blueprint = Get(style, layoutEntry.Item1);
                var options = new IsekaiStructureSiteOptions(dimension, layoutEntry.Item2, false, 0, false, false, VillageLevelFraction, layoutEntry.Item1 == "gate", default(ContentKey), false, 0d);
                WorldStructureAnchor anchor = default(WorldStructureAnchor);
                // The return value is ignored. If the anchor is missing, it stays default and the
                // site's Y is taken from that default.
                blueprint.TryGetAnchor(layoutEntry.Item2, ref anchor);
                // Only the gate gets target mode 1.
                int targetToward = layoutEntry.Item1 == "gate" ? 1 : 0;
                sites[index] = new IsekaiStructureSite(ContentKey.Parse("isekai:site/village_" + layoutEntry.Item5), blueprint, centerX + layoutEntry.Item3, anchor.Y, centerZ + layoutEntry.Item4, targetToward, options);
            }
            return sites;
        }

        /// <summary>The voxel the village's lanes are laid in, by style.</summary>
        public static ContentKey LaneVoxelFor(string style)
        {
            switch (style)
            {
                case "desert": return ContentKey.Parse("built_in:voxel/sandstone/block");
                case "savannah": return ContentKey.Parse("built_in:voxel/brick/block");
                default: return ContentKey.Parse("built_in:voxel/stone/block");
            }
        }

        /// <summary>The columns of the home village's streets and squares, relative to its centre:
        /// the road from the gate to the green, the green, the open strip south of it and the lanes
        /// along the housing rows.</summary>
        public static IEnumerable<(int X, int Z)> HomeVillageLaneColumns()
        {
            // The road from the gate up through the centre.
            for (int z = -72; z <= 12; z++)
            {
                // The road is three columns wide, x -1 to 1, from z -72 to 12.
                for (int x = -1; x <= 1; x++) { yield return (x, z); }
            }
            // The round green about the centre.
            for (int z = -9; z <= 9; z++)
            {
                for (int x = -9; x <= 9; x++)
                {
                    // This covers the disc of radius 9 about the centre.
                    if (x * x + z * z <= 81) { yield return (x, z); }
                }
            }
            // A strip of open ground south of the green.
            for (int z = -17; z <= -10; z++)
            {
                for (int x = -15; x <= 15; x++) { yield return (x, z); }
            }
            // The lanes along the housing rows, two columns wide.
            foreach (var lane in Lanes)
            {
                // Each lane covers its row Z and the row just south of it.
                for (int x = lane.Item2; x <= lane.Item3; x++) { yield return (x, lane.Item1); yield return (x, lane.Item1 - 1); }
            }
        }

        /// <summary>The columns of the home village's lamp posts: along each housing lane, and on
        /// alternate sides of the road from the gate to the green, never on a lane, on the green or
        /// on the open strip south of it.</summary>
        public static IEnumerable<(int X, int Z)> HomeVillageLampColumns()
        {
            var lanes = new HashSet<(int, int)>(HomeVillageLaneColumns());
            var placed = new HashSet<(int, int)>();
            // A lamp column must be off every lane column and outside radius 11, which is two
            // beyond the green's radius 9. It must also be outside x -17..17 by z -19..-8, which
            // is two beyond the open strip on each side.
            Func<int, int, bool> free = (cx, cz) => !lanes.Contains((cx, cz)) && cx * cx + cz * cz > 121 && (cz < -19 || cz > -8 || cx < -17 || cx > 17);
            // Along each housing lane, clear of the road through the centre.
            foreach (var lane in Lanes)
            {
                // Lamps start 4 in from a lane's first X and step by LampSpacing up to 2 short of
                // its last X. For the lane (30, -52, 54) this gives -48, -36, -24, -12, 0, 12, 24,
                // 36 and 48, with 0 then skipped.
                for (int x = lane.Item2 + 4; x <= lane.Item3 - 2; x += LampSpacing)
                {
                    if (x >= -4 && x <= 4) { continue; }
                    // Row Z - 2 is the first column south of the two-wide lane, which covers Z and
                    // Z - 1.
                    int z = lane.Item1 - 2;
                    // placed keeps a column from being yielded twice.
                    if (free(x, z) && placed.Add((x, z))) { yield return (x, z); }
                }
            }
            // Along the road from the gate, on alternate sides.
            bool plusSide = true;
            // Road lamps sit at x ±2, just outside the three-wide road, every 6 from z -64. Those
            // at -16 and above fall inside the green's or the strip's margin, so the last lamp
            // placed is at z -22.
            for (int z = -64; z <= 12; z += 6)
            {
                int x = plusSide ? 2 : -2;
                plusSide = !plusSide;
                if (free(x, z) && placed.Add((x, z))) { yield return (x, z); }
            }
        }

        /// <summary>The voxels a lamp post is built of, from the bottom up: two fence posts in the
        /// style's timber and a paper lantern.</summary>
        public static IReadOnlyList<ContentKey> LampPostVoxels(string style)
        {
            string wood;
            switch (style)
            {
                // Desert shares savannah timber, and taiga shares snow timber.
                case "desert": case "savannah": wood = "savannah"; break;
                case "taiga": case "snow": wood = "snow"; break;
                case "swamp": wood = "moss"; break;
                default: wood = "forest"; break;
            }
            // For the default style this gives "built_in:voxel/timber/forest/fence".
            var fence = ContentKey.Parse(TimberPrefix + wood + "/fence");
            return new[] { fence, fence, ContentKey.Parse("isekai:voxel/paper_lantern") };
        }

        /// <summary>Whether a voxel key is vegetation, a tree part or one of the pack's growing
        /// plants.</summary>
        public static bool IsGrowthVoxel(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }
            return key.Contains("/vegetation") || key.Contains("/trees/") || key.Contains("/tree") || key.EndsWith("_leaf", StringComparison.Ordinal) || key.Contains("leaves") || key == "isekai:voxel/bamboo_culm" || key == "isekai:voxel/bamboo_culm_tip" || key == "isekai:voxel/bamboo_shoot" || key == "isekai:voxel/maple_log" || key.StartsWith("isekai:voxel/maple_tree", StringComparison.Ordinal) || key == "isekai:voxel/spirit_herb";
        }

        /// <summary>The timber family a biome calls for, or null where none matches.</summary>
        public static string TimberFamilyForBiome(string biomeName)
        {
            if (string.IsNullOrEmpty(biomeName)) { return null; }
            var name = biomeName.ToLowerInvariant();
            // This mapping differs from StyleForBiome. Taiga maps to snow timber, desert to
            // savannah timber, and grassland names to grassforest, which has no style of its own.
            if (name.Contains("snow") || name.Contains("tundra") || name.Contains("taiga")) { return "snow"; }
            if (name.Contains("savannah") || name.Contains("desert")) { return "savannah"; }
            if (name.Contains("swamp") || name.Contains("moss") || name.Contains("rainforest")) { return "moss"; }
            if (name.Contains("grass") || name.Contains("meadow") || name.Contains("plain")) { return "grassforest"; }
            return null;
        }
    }
}
