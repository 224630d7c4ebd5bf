/*
 * Holds a validated depth policy as content keys: stone key, soil depth and ore depth bands. It
 * also builds a ConfigHash from a canonical text of those settings, so equal settings give the
 * same hash whatever the dictionary order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4;

/// <summary>Immutable, canonical geological depth policy.</summary>
public sealed class VoxelPlay4StrataProfile
{
    public VoxelPlay4StrataProfile(ContentKey stoneKey, int soilDepth, IReadOnlyDictionary<ContentKey, (int Minimum, int Maximum)>? oreBands = null)
    {
        if (!stoneKey.IsValid) throw new ArgumentException("Stone key must be valid.", nameof(stoneKey));
        if (soilDepth < 0) throw new ArgumentOutOfRangeException(nameof(soilDepth));
        var bands = new Dictionary<ContentKey, (int Minimum, int Maximum)>();
        // Each ore key must be valid and differ from the stone key, and each band must be
        // non-negative with Minimum <= Maximum.
        if (oreBands != null) foreach (var pair in oreBands) { if (!pair.Key.IsValid || pair.Key == stoneKey) throw new ArgumentException("Ore key must be valid and distinct from substrate.", nameof(oreBands)); if (pair.Value.Minimum < 0 || pair.Value.Maximum < pair.Value.Minimum) throw new ArgumentException("Ore depth bands must be non-negative and ordered.", nameof(oreBands)); bands.Add(pair.Key, pair.Value); }
        StoneKey = stoneKey; SoilDepth = soilDepth; OreBands = new ReadOnlyDictionary<ContentKey, (int, int)>(bands);
        var transcript = new StringBuilder("vp4.strata.v1|stone=").Append(stoneKey.Value).Append("|soil=").Append(soilDepth.ToString(CultureInfo.InvariantCulture));
        // Ores are sorted by ordinal key, and numbers use the invariant culture. For stone "a",
        // soil 4 and ore "b" at 10–20, this gives "vp4.strata.v1|stone=a|soil=4|ore=b:10:20".
        foreach (var pair in bands.OrderBy(static pair => pair.Key.Value, StringComparer.Ordinal)) transcript.Append("|ore=").Append(pair.Key.Value).Append(':').Append(pair.Value.Minimum.ToString(CultureInfo.InvariantCulture)).Append(':').Append(pair.Value.Maximum.ToString(CultureInfo.InvariantCulture));
        ConfigHash = Hash256.Compute(Encoding.UTF8.GetBytes(transcript.ToString()));
    }
    public ContentKey StoneKey { get; }
    public int SoilDepth { get; }
    public IReadOnlyDictionary<ContentKey, (int Minimum, int Maximum)> OreBands { get; }
    public Hash256 ConfigHash { get; }
}
