/*
 * Builds a table of royal citadel variants from the raw strings in IsekaiCitadelBlueprintData and
 * keeps one selected variant index that every selection-dependent member reads. Select or
 * SelectVariant sets that shared index, and until one of them runs, variant 0 is used. Each
 * variant's blueprint is composed lazily from a frame and its parts. Part blueprints are parsed
 * once per key into a lock-guarded cache, so variants that name the same key share one instance.
 * Around then places the selected citadel relative to a live summoning hall site, using the hall's
 * offset inside the variant and the variant's "arrival" anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.Isekai.Runtime;

/// <summary>
/// The royal citadel placed around the summoning hall. Each variant is a cross layout composed
/// from a frame blueprint and placed part blueprints, with its own named districts.
/// </summary>
public static class IsekaiCitadelBlueprints
{
    public const string GateAnchor = "gate";

    /// <summary>The fixed ground plane of the cross: the paving is flat at this level.</summary>
    public const int PavingY = 6;

    /// <summary>
    /// Key under which Of composes every variant's blueprint, whichever variant is selected;
    /// ForReview appends the variant id to its value.
    /// </summary>
    public static readonly ContentKey RoyalCitadelKey = ContentKey.Parse("isekai:structure/royal_citadel");
    /// <summary>
    /// Site key given to the placed citadel that Around returns.
    /// </summary>
    public static readonly ContentKey RoyalCitadelSite = ContentKey.Parse("isekai:site/royal_citadel");

    /// <summary>
    /// Static initializers run in textual order, so the variant table exists before the lazy arrays
    /// below are sized from the same data.
    /// </summary>
    private static readonly Variant[] VariantList = BuildVariantList();
    private static readonly Lazy<WorldStructureBlueprint>[] ComposedValues = BuildComposedValues();
    private static readonly Lazy<IReadOnlyList<Part>>[] PartValues = BuildPartValues();

    public readonly struct Variant
    {
        /// <summary>
        /// Index is always the variant's position in Variants, because BuildVariantList passes its
        /// loop counter.
        /// </summary>
        internal Variant(
            int index,
            string id,
            string title,
            string style,
            string plan,
            bool mirrored,
            int hallOriginX,
            int hallOriginZ,
            District[] districts)
        {
            Index = index;
            Id = id;
            Title = title;
            Style = style;
            Plan = plan;
            Mirrored = mirrored;
            HallOriginX = hallOriginX;
            HallOriginZ = hallOriginZ;
            Districts = districts;
        }

        public int Index { get; }
        public string Id { get; }
        public string Title { get; }
        public string Style { get; }
        public string Plan { get; }
        public bool Mirrored { get; }
        public int HallOriginX { get; }   // the hall box-origin's offset inside this variant
        public int HallOriginZ { get; }
        public IReadOnlyList<District> Districts { get; }
    }

    /// <summary>
    /// One placed part inside a variant's frame; X, Y and Z are the offsets Compose hands to
    /// WorldStructureBlueprint.Compose with the part's blueprint.
    /// </summary>
    public readonly struct Part
    {
        internal Part(
            string name,
            WorldStructureBlueprint blueprint,
            int x,
            int y,
            int z)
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

    public readonly struct District
    {
        public District(string name, string keeper, int minX, int minZ, int maxX, int maxZ)
        {
            Name = name;
            Keeper = keeper;
            MinX = minX;
            MinZ = minZ;
            MaxX = maxX;
            MaxZ = maxZ;
        }

        public string Name { get; }
        public string Keeper { get; }
        public int MinX { get; }
        public int MinZ { get; }
        public int MaxX { get; }
        public int MaxZ { get; }

        /// <summary>
        /// Both bounds are inclusive, so MinX 0 and MaxX 4 cover five columns, unlike the half-open
        /// test in IsInsideBox.
        /// </summary>
        public bool Contains(int localX, int localZ)
            => localX >= MinX && localX <= MaxX && localZ >= MinZ && localZ <= MaxZ;
    }

    private static Variant[] BuildVariantList()
    {
        var result = new Variant[IsekaiCitadelBlueprintData.Variants.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var raw = IsekaiCitadelBlueprintData.Variants[i];
            result[i] = new Variant(
                i, raw.Id, raw.Title, raw.Style, raw.Plan, raw.Mirrored, raw.Hx, raw.Hz,
                ParseDistricts(raw.Dis));
        }

        return result;
    }

    public static IReadOnlyList<Variant> Variants => VariantList;

    /// <summary>Hash selection of a variant from the seed: the seed is mixed through an avalanche
    /// so its low bits do not pick the variant directly. Without a seed, variant 0.</summary>
    public static int VariantFor(uint? seed)
    {
        // A null seed always yields variant 0, and so does Select when no override variable is
        // set.
        if (seed == null)
        {
            return 0;
        }

        // The xor constant and the two multiply-shift rounds spread every seed bit into the low
        // bits before the modulo, so nearby seeds do not land on nearby variants.
        var mixed = seed.Value ^ 0x9E3779B9u;
        mixed = (mixed ^ (mixed >> 16)) * 0x7FEB352Du;
        mixed = (mixed ^ (mixed >> 15)) * 0x846CA68Bu;
        mixed ^= mixed >> 16;
        // The remainder lies in [0, Length); an empty variant table would make this modulo throw
        // DivideByZeroException.
        return (int)(mixed % (uint)VariantList.Length);
    }

    /// <summary>Finds a variant by id (case-insensitive) or by its index in
    /// <see cref="Variants"/>; -1 when the text names nothing.</summary>
    public static int IndexOf(string idOrIndex)
    {
        // Null, empty or whitespace-only text, including an unset environment variable, yields -1.
        if (string.IsNullOrWhiteSpace(idOrIndex))
        {
            return -1;
        }

        var text = idOrIndex.Trim();
        // Numbers are tried before ids, so "2" always means index 2; an out-of-range number such
        // as "9" returns -1 rather than falling back to an id match.
        if (int.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var number))
        {
            return number >= 0 && number < VariantList.Length ? number : -1;
        }

        for (var i = 0; i < VariantList.Length; i++)
        {
            if (string.Equals(VariantList[i].Id, text, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Environment variable that forces the selection (id or index); unset when
    /// unused.</summary>
    public const string VariantOverrideVariable = "IXDEZA_CITADEL_VARIANT";

    /// <summary>
    /// Volatile so a selection written on one thread is seen by readers on another; its default 0
    /// stands for variant 0.
    /// </summary>
    private static volatile int _selected;
    public static int HallOriginX => VariantList[_selected].HallOriginX;
    public static int HallOriginZ => VariantList[_selected].HallOriginZ;
    public static int SelectedVariant => _selected;

    public static int Select(uint? seed)
    {
        // A valid override id or index wins over the seed; invalid or unset text gives -1, and the
        // seed hash decides instead.
        var forced = IndexOf(Environment.GetEnvironmentVariable(VariantOverrideVariable));
        var chosen = forced >= 0 ? forced : VariantFor(seed);
        _selected = chosen;
        return _selected;
    }

    /// <summary>
    /// Unlike Select, this ignores the override variable and rejects out-of-range indexes instead
    /// of hashing.
    /// </summary>
    public static void SelectVariant(int index)
    {
        if (index < 0 || index >= VariantList.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        _selected = index;
    }

    private static Lazy<WorldStructureBlueprint>[] BuildComposedValues()
    {
        var result = new Lazy<WorldStructureBlueprint>[IsekaiCitadelBlueprintData.Variants.Length];
        for (var i = 0; i < result.Length; i++)
        {
            // Copying the counter gives each lambda its own index; capturing the for variable
            // directly would leave every Lazy with the final value.
            var variant = i;
            result[i] = new Lazy<WorldStructureBlueprint>(() => Compose(variant));
        }

        return result;
    }

    private static Lazy<IReadOnlyList<Part>>[] BuildPartValues()
    {
        var result = new Lazy<IReadOnlyList<Part>>[IsekaiCitadelBlueprintData.Variants.Length];
        for (var i = 0; i < result.Length; i++)
        {
            var variant = i;
            result[i] = new Lazy<IReadOnlyList<Part>>(() => ReadParts(variant));
        }

        return result;
    }

    /// <summary>
    /// One lock guards both PartCache and the lazily built _partTexts index, so concurrent readers
    /// parse each part key at most once.
    /// </summary>
    private static readonly object PartCacheGate = new();
    private static readonly Dictionary<string, WorldStructureBlueprint> PartCache =
        new(StringComparer.Ordinal);

    /// <summary>Lazily deserializes and caches one part's own blueprint text, so reading a part
    /// never forces the whole citadel.</summary>
    private static WorldStructureBlueprint PartBlueprint(string key)
    {
        // The whole lookup and parse happen under the lock, so two threads asking for the same key
        // get the same instance.
        lock (PartCacheGate)
        {
            if (PartCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            if (_partTexts == null)
            {
                _partTexts = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var partText in IsekaiCitadelBlueprintData.Parts)
                {
                    // The key is the text after a "\nkey " marker up to the next newline, so the
                    // key line must not be a part text's first line; duplicate keys make Add
                    // throw.
                    var begin = partText.IndexOf("\nkey ", StringComparison.Ordinal) + 5;
                    var end = partText.IndexOf('\n', begin);
                    _partTexts.Add(partText.Substring(begin, end - begin), partText);
                }
            }

            if (!_partTexts.TryGetValue(key, out var text))
            {
                throw new FormatException("Citadel part '" + key + "' has no blueprint.");
            }

            var parsed = WorldStructureBlueprint.Parse(text);
            PartCache.Add(key, parsed);
            return parsed;
        }
    }

    private static Dictionary<string, string> _partTexts;

    /// <summary>
    /// Each line of the variant's Pt text reads "partKey name x y z", for example "k n 12 6 30"
    /// places part k named n at offset (12, 6, 30).
    /// </summary>
    private static IReadOnlyList<Part> ReadParts(int variant)
    {
        var result = new List<Part>();
        foreach (var line in IsekaiCitadelBlueprintData.Variants[variant].Pt.Split('\n'))
        {
            var fields = line.Split(' ');
            // A blank line, including one left by a trailing newline, splits into one field and is
            // rejected here.
            if (fields.Length != 5)
            {
                throw new FormatException("Malformed citadel part '" + line + "'.");
            }

            result.Add(new Part(
                fields[1],
                PartBlueprint(fields[0]),
                int.Parse(fields[2], CultureInfo.InvariantCulture),
                int.Parse(fields[3], CultureInfo.InvariantCulture),
                int.Parse(fields[4], CultureInfo.InvariantCulture)));
        }

        return result;
    }

    private static WorldStructureBlueprint Compose(int variant)
    {
        return Compose(variant, RoyalCitadelKey);
    }

    /// <summary>Composes the variant's frame and its placed parts under the given key.</summary>
    private static WorldStructureBlueprint Compose(
        int variant,
        ContentKey key)
    {
        // The frame is parsed afresh on every call; only the parts come from the PartsOf cache.
        var frame = WorldStructureBlueprint.Parse(
            IsekaiCitadelBlueprintData.Variants[variant].Cri);
        var placed = new List<(WorldStructureBlueprint, int, int, int)>();
        foreach (var part in PartsOf(variant))
        {
            placed.Add((part.Blueprint, part.X, part.Y, part.Z));
        }

        return WorldStructureBlueprint.Compose(key, frame, placed);
    }

    /// <summary>
    /// The Lazy caches each variant, so repeated calls return the same composed instance.
    /// </summary>
    public static WorldStructureBlueprint Of(int variant)
    {
        if (variant < 0 || variant >= ComposedValues.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(variant));
        }

        return ComposedValues[variant].Value;
    }

    /// <summary>A variant composed under a key of its own (the citadel key with the variant id),
    /// so each variant can stand in the register beside the citadel.</summary>
    public static WorldStructureBlueprint ForReview(int variant)
    {
        // This is not cached: every call parses the frame again and composes a new blueprint.
        if (variant < 0 || variant >= VariantList.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(variant));
        }

        return Compose(variant, ContentKey.Parse(RoyalCitadelKey.Value + "_" + VariantList[variant].Id));
    }

    public static IReadOnlyList<Part> PartsOf(int variant)
    {
        if (variant < 0 || variant >= PartValues.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(variant));
        }

        return PartValues[variant].Value;
    }

    /// <summary>The distinct part blueprints shared by all variants, keyed by content key.</summary>
    public static IReadOnlyDictionary<ContentKey, WorldStructureBlueprint> AllPartBlueprints()
    {
        // Forces the parts of every variant; a key met again keeps the first blueprint found,
        // which is the same cached instance when the key is shared.
        var distinct = new Dictionary<ContentKey, WorldStructureBlueprint>();
        for (var v = 0; v < VariantList.Length; v++)
        {
            foreach (var part in PartsOf(v))
            {
                if (!distinct.ContainsKey(part.Blueprint.Key))
                {
                    distinct.Add(part.Blueprint.Key, part.Blueprint);
                }
            }
        }

        return distinct;
    }

    /// <summary>
    /// Follows the current selection, so reading it before and after Select can return different
    /// blueprints.
    /// </summary>
    public static WorldStructureBlueprint RoyalCitadel => Of(_selected);

    /// <summary>The placed citadel around a summoning hall site: the hall's offset inside the
    /// selected variant and the variant's arrival anchor place the citadel.</summary>
    public static IsekaiStructureSite Around(IsekaiStructureSite hall)
    {
        // Only the hall's origin and ground are read, so any hall site works, not just the demo
        // one.
        if (hall == null) throw new ArgumentNullException(nameof(hall));

        var citadel = RoyalCitadel;
        citadel.TryGetAnchor("arrival", out var arrival);
        // The hall origin minus the hall's offset inside the variant gives the variant's origin:
        // hall OriginX 100 with HallOriginX 40 puts the citadel origin at X 60.
        var offsetX = hall.OriginX - HallOriginX;
        var offsetZ = hall.OriginZ - HallOriginZ;
        // The ground derives from the live hall rather than restating the paving level.
        var offsetY = hall.GroundY - 1 - PavingY;
        return new IsekaiStructureSite(
            RoyalCitadelSite,
            citadel,
            offsetX + arrival.X,
            offsetY + arrival.Y,
            offsetZ + arrival.Z,
            CitadelExpansionRadius,
            CitadelOptions);
    }

    /// <summary>The citadel around the summoning hall's demo site.</summary>
    public static IsekaiStructureSite NominalSite()
    {
        // Uses the first demo site whose key is the summoning hall site and throws when none
        // matches.
        foreach (var hall in IsekaiStructureBlueprints.DemoSites())
        {
            if (hall.Key == IsekaiStructureBlueprints.SummoningHallSite)
            {
                return Around(hall);
            }
        }

        throw new InvalidOperationException("The summoning hall has no demo site.");
    }

    /// <summary>
    /// Passed unchanged into every site that Around builds.
    /// </summary>
    private const int CitadelExpansionRadius = 7;

    /// <summary>
    /// The "arrival" name matches the anchor that Around reads, and the summoning hall site key
    /// ties the citadel to its hall.
    /// </summary>
    public static readonly IsekaiStructureSiteOptions CitadelOptions = new(
        default,
        "arrival",
        true,
        0,
        false,
        false,
        0.7,
        false,
        IsekaiStructureBlueprints.SummoningHallSite,
        false,
        0d);

    /// <summary>
    /// Each non-empty line reads "name|keeper|minX|minZ|maxX|maxZ", for example "A|B|0|0|10|20";
    /// fields past the sixth are ignored and fewer than six throw.
    /// </summary>
    private static District[] ParseDistricts(string text)
    {
        var lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new District[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var fields = lines[i].Split('|');
            result[i] = new District(
                fields[0],
                fields[1],
                int.Parse(fields[2], CultureInfo.InvariantCulture),
                int.Parse(fields[3], CultureInfo.InvariantCulture),
                int.Parse(fields[4], CultureInfo.InvariantCulture),
                int.Parse(fields[5], CultureInfo.InvariantCulture));
        }

        return result;
    }

    /// <summary>
    /// Follows the selected variant, so callers that cache this list must refresh it after Select.
    /// </summary>
    public static IReadOnlyList<District> Districts => VariantList[_selected].Districts;

    /// <summary>Which town gate serves the citadel threshold: for the un-mirrored cross a gate
    /// offset above 100, for the mirrored one a gate offset below -100.</summary>
    public static bool SideGateServes(int townGateOffsetX)
        => VariantList[_selected].Mirrored ? townGateOffsetX < -100 : townGateOffsetX > 100;

    /// <summary>
    /// Coordinates are local to the variant; where districts overlap, the first in list order wins,
    /// and a miss returns false with a default district.
    /// </summary>
    public static bool TryGetDistrict(int localX, int localZ, out District district)
    {
        foreach (var candidate in VariantList[_selected].Districts)
        {
            if (candidate.Contains(localX, localZ))
            {
                district = candidate;
                return true;
            }
        }

        district = default;
        return false;
    }

    /// <summary>True when the world position lies inside the site's blueprint box.</summary>
    public static bool IsInsideBox(
        IsekaiStructureSite site,
        int worldX,
        int worldY,
        int worldZ)
    {
        // A null site yields false; the box is half-open, so OriginX 10 with SizeX 5 admits X 10
        // through 14.
        return site != null
            && worldX >= site.OriginX
            && worldX < site.OriginX + site.Blueprint.SizeX
            && worldY >= site.OriginY
            && worldY < site.OriginY + site.Blueprint.SizeY
            && worldZ >= site.OriginZ
            && worldZ < site.OriginZ + site.Blueprint.SizeZ;
    }
}
