/*
 * Holds validated creature spawn rows from the gameplay data tables and derives spawn candidate
 * offsets from a seed. ForWorld filters rows to one pack and world and sorts them by key.
 * SourceHash hashes a fixed policy descriptor, then each of those sorted rows, so the same rows
 * always give the same hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;
public sealed class BuiltInCreatureSpawnRow
{
    public BuiltInCreatureSpawnRow(ContentKey key, ContentKey pack, ContentKey world, ContentKey creature, int count, int attempts, int minRadius, int maxRadius)
    {
        // The namespace is the text before the first ':'. Key, world and creature must all share
        // the pack's namespace. For example, an isekai creature under a built_in pack is rejected.
        if (!key.IsValid || !pack.IsValid || !world.IsValid || !creature.IsValid || key.Value.Split(':')[0] != pack.Value.Split(':')[0]
            || world.Value.Split(':')[0] != pack.Value.Split(':')[0] || creature.Value.Split(':')[0] != pack.Value.Split(':')[0])
            throw new ArgumentException("Spawn rows require stable pack-owned keys.");
        // Allowed ranges: count 1–8, attempts from count to 64, minRadius at least 24, and
        // maxRadius from minRadius to 96. Every failure is reported under the name count.
        if (count is < 1 or > 8 || attempts < count || attempts > 64 || minRadius < 24 || maxRadius < minRadius || maxRadius > 96)
            throw new ArgumentOutOfRangeException(nameof(count), "Spawn count, attempts or radius is outside the bounded startup policy.");
        Key = key; Pack = pack; World = world; Creature = creature; Count = count; Attempts = attempts; MinRadius = minRadius; MaxRadius = maxRadius;
    }
    public ContentKey Key { get; } public ContentKey Pack { get; } public ContentKey World { get; } public ContentKey Creature { get; }
    public int Count { get; } public int Attempts { get; } public int MinRadius { get; } public int MaxRadius { get; }
    public void Candidate(uint seed, int attempt, out int x, out int z)
    {
        // Only attempts from 0 to Attempts − 1 are accepted.
        if (attempt is < 0 || attempt >= Attempts) throw new ArgumentOutOfRangeException(nameof(attempt));
        // Invariant-culture formatting makes the same key, seed and attempt hash to the same bytes
        // on every machine.
        var bytes = Hash256.Compute(Encoding.UTF8.GetBytes("creature-spawn-v1|" + Key.Value + "|" + seed.ToString(CultureInfo.InvariantCulture) + "|" + attempt.ToString(CultureInfo.InvariantCulture))).ToByteArray();
        // The first two bytes form a value from 0 to 65535, reduced into the radius span. For
        // example, with radii 24–32 the span is 9, and a value of 1000 gives 24 + 1 = 25.
        var radius = MinRadius + (((int)bytes[0] << 8) | bytes[1]) % (MaxRadius - MinRadius + 1);
        // The offset falls in −radius to +radius. With radius 25, the value mod 51, minus 25,
        // gives −25 to 25.
        var offset = (((bytes[2] << 8) | bytes[3]) % (radius * 2 + 1)) - radius;
        // The fifth byte picks one of four sides, so the point lies on the border of a square with
        // half-width radius.
        switch (bytes[4] % 4) { case 0: x = radius; z = offset; break; case 1: x = -radius; z = offset; break; case 2: x = offset; z = radius; break; default: x = offset; z = -radius; break; }
    }
}

public static class BuiltInCreatureSpawns
{
    public static IReadOnlyList<BuiltInCreatureSpawnRow> ForWorld(ContentKey pack, ContentKey world)
    {
        var rows = new List<BuiltInCreatureSpawnRow>();
        foreach (var row in BuiltInGameplayDataTables.CreatureSpawnRows)
        {
            if (row.Pack == pack && row.World == world) rows.Add(row);
        }
        // Sorting by ordinal key makes the result independent of table order.
        rows.Sort(static (a, b) => StringComparer.Ordinal.Compare(a.Key.Value, b.Key.Value));
        return Array.AsReadOnly(rows.ToArray());
    }
    public static Hash256 SourceHash(ContentKey pack, ContentKey world)
    {
        // The inner writer leaves the stream open, and the outer using disposes the stream.
        using var stream = new MemoryStream(); using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // The descriptor is hashed first, so editing it changes the hash for every world, even
            // one with no rows.
            writer.Write("ixdeza.creature-startup-population.v1|square-ring|bounded-footprint|dry-3x3|clearance4|offset0.15|spacing4|skip-exhausted");
            foreach (var row in ForWorld(pack, world)) { writer.Write(row.Key.Value); writer.Write(row.Pack.Value); writer.Write(row.World.Value); writer.Write(row.Creature.Value); writer.Write(row.Count); writer.Write(row.Attempts); writer.Write(row.MinRadius); writer.Write(row.MaxRadius); }
            writer.Flush(); return Hash256.Compute(stream.ToArray());
        }
    }
}
