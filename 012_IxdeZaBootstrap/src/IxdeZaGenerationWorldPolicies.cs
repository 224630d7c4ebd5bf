/*
 * Turns a prepared VoxelPlay world definition into a JSON snapshot of its biome cover densities,
 * biome zone ranges and detail generator settings, and checks such snapshots. CaptureJson copies
 * the biome array, the default biome and the non-null detail generators into the serializable
 * Snapshot classes. Each float is stored as its raw 32-bit pattern, so the text round-trips
 * exactly, and NaN or infinity is rejected as it is read. The finished JSON goes through
 * ValidateJson before it is returned, so every shape CaptureJson can emit has to pass those checks
 * or capture throws.
 */
using System;
using System.IO;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaGenerationWorldPolicies
    {
        public static string CaptureJson(WorldDefinition world)
        {
            // A null world is an error rather than an empty snapshot. The 1024 caps match the
            // bounds ValidateJson enforces, so an oversized world fails here with its own message.
            if (world == null) throw new InvalidDataException("Prepared world required.");
            if ((world.biomes != null && world.biomes.Length > 1024) || (world.detailGenerators != null && world.detailGenerators.Length > 1024))
                throw new InvalidDataException("World policy collection exceeds diagnostic bound.");
            var snapshot = new Snapshot
            {
                biomes = CaptureBiomes(world.biomes),
                defaultBiome = CaptureBiome(world.defaultBiome),
                details = CaptureDetails(world.detailGenerators)
            };
            string json = UnityEngine.JsonUtility.ToJson(snapshot);
            // Validating the text just produced, including its exact re-serialization, turns any
            // rule the snapshot breaks into an exception here rather than a bad snapshot handed
            // on.
            if (!ValidateJson(json)) throw new InvalidDataException("Unsupported world policy snapshot.");
            return json;
        }

        private static Biome[] CaptureBiomes(BiomeDefinition[] biomes)
        {
            // A null biome array stays null, unlike the detail list, which becomes empty.
            if (biomes == null) return null;
            var result = new Biome[biomes.Length];
            // Null entries are kept in place as absent biomes, so snapshot indices line up with
            // world.biomes.
            for (int i = 0; i < biomes.Length; i++) result[i] = CaptureBiome(biomes[i]);
            return result;
        }

        private static Detail[] CaptureDetails(VoxelPlayDetailGenerator[] detailGenerators)
        {
            // A null or empty generator list becomes an empty array, because ValidateJson requires
            // details to be non-null.
            if (detailGenerators == null || detailGenerators.Length == 0) return Array.Empty<Detail>();
            int present = 0;
            // The first pass counts non-null generators so the result has no holes;
            // AllValidDetails rejects null entries. For example, [A, null, B] gives present 2 and
            // result [A, B].
            for (int i = 0; i < detailGenerators.Length; i++) if (detailGenerators[i] != null) present++;
            if (present == 0) return Array.Empty<Detail>();
            var result = new Detail[present];
            int target = 0;
            for (int i = 0; i < detailGenerators.Length; i++)
            {
                VoxelPlayDetailGenerator detail = detailGenerators[i];
                if (detail == null) continue;
                // The runtime type's full name is recorded, so subclasses of the generator are
                // told apart.
                result[target++] = new Detail
                {
                    type = detail.GetType().FullName,
                    enabled = detail.enabled,
                    allowNestedExecutions = detail.allowNestedExecutions
                };
            }
            return result;
        }

        /// <summary>Biome cover densities and zone boundaries as raw float bits.</summary>
        private static Biome CaptureBiome(BiomeDefinition b)
        {
            // An absent biome uses empty arrays rather than null ones, which is the only shape
            // ValidBiome accepts for present = false.
            if (b == null) return new Biome { present = false, densityBits = Array.Empty<int>(), zones = Array.Empty<Zone>() };
            // The 4096 zone cap matches the one ValidBiome checks.
            if (b.zones != null && b.zones.Length > 4096) throw new InvalidDataException("Biome zone bound exceeded.");
            Zone[] zones = null;
            if (b.zones != null)
            {
                zones = new Zone[b.zones.Length];
                for (int i = 0; i < b.zones.Length; i++)
                {
                    BiomeZone z = b.zones[i];
                    // The six range values are always altitude, moisture and temperature, each as
                    // min then max; ValidBiome requires exactly six.
                    zones[i] = new Zone { underground = z.underground, rangeBits = new[] { Bits(z.altitudeMin), Bits(z.altitudeMax), Bits(z.moistureMin), Bits(z.moistureMax), Bits(z.temperatureMin), Bits(z.temperatureMax) } };
                }
            }
            // The five densities are tree, vegetation, underwater, underground and underground
            // ceiling, in that order; ValidBiome requires exactly five.
            return new Biome
            {
                present = true,
                densityBits = new[] { Bits(b.treeDensity), Bits(b.vegetationDensity), Bits(b.underwaterVegetationDensity), Bits(b.undergroundVegDensity), Bits(b.undergroundCeilingVegDensity) },
                zones = zones
            };
        }

        private static int Bits(float value)
        {
            // Rejecting non-finite values here means every stored bit pattern is finite, which the
            // Finite check on the validation side relies on.
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Nonfinite biome policy.");
            // The bits are reinterpreted, not converted; for example, 1.0f is stored as 1065353216
            // (0x3F800000).
            return BitConverter.SingleToInt32Bits(value);
        }

        /// <summary>
        /// A float is NaN or infinite exactly when all eight exponent bits are set. So 0x7F800000
        /// (positive infinity) fails, and 0x3F800000 (1.0) passes.
        /// </summary>
        private static bool Finite(int bits) => (bits & 0x7F800000) != 0x7F800000;

        private static bool AllFinite(int[] bits)
        {
            for (int i = 0; i < bits.Length; i++) if (!Finite(bits[i])) return false;
            return true;
        }

        private static bool ValidBiome(Biome b)
        {
            if (b == null || b.densityBits == null) return false;
            // An absent biome must carry empty density and zone arrays, not null ones.
            if (!b.present) return b.densityBits.Length == 0 && b.zones != null && b.zones.Length == 0;
            if (b.densityBits.Length != 5 || !AllFinite(b.densityBits)) return false;
            // A present biome with no zone array is accepted, mirroring CaptureBiome leaving zones
            // null.
            if (b.zones == null) return true;
            if (b.zones.Length > 4096) return false;
            for (int i = 0; i < b.zones.Length; i++)
            {
                Zone z = b.zones[i];
                if (z == null || z.rangeBits == null || z.rangeBits.Length != 6 || !AllFinite(z.rangeBits)) return false;
            }
            return true;
        }

        private static bool AllValidBiomes(Biome[] biomes)
        {
            for (int i = 0; i < biomes.Length; i++) if (!ValidBiome(biomes[i])) return false;
            return true;
        }

        private static bool AllValidDetails(Detail[] details)
        {
            for (int i = 0; i < details.Length; i++)
                if (details[i] == null || string.IsNullOrEmpty(details[i].type)) return false;
            return true;
        }

        public static bool ValidateJson(string json)
        {
            try
            {
                Snapshot s = UnityEngine.JsonUtility.FromJson<Snapshot>(json);
                // Besides the fixed schema version, the scope text and complete being false, the
                // parsed snapshot must re-serialize to exactly the input. That rejects extra
                // fields and any other formatting. A parse exception yields false.
                return s != null && s.schemaVersion == 2 && s.scope == "biome-density-zone-and-detail-base-policy" && !s.complete
                    && (s.biomes == null || s.biomes.Length <= 1024 && AllValidBiomes(s.biomes))
                    && ValidBiome(s.defaultBiome) && s.details != null && s.details.Length <= 1024 && AllValidDetails(s.details)
                    && UnityEngine.JsonUtility.ToJson(s) == json;
            }
            catch (Exception) { return false; }
        }

        [Serializable] public sealed class Zone { public bool underground; public int[] rangeBits; }
        [Serializable] public sealed class Biome { public bool present; public int[] densityBits; public Zone[] zones; }
        [Serializable] public sealed class Detail { public string type; public bool enabled; public bool allowNestedExecutions; }
        [Serializable] public sealed class Snapshot
        {
            /// <summary>
            /// These defaults are never assigned by CaptureJson; ValidateJson requires exactly
            /// these values.
            /// </summary>
            public int schemaVersion = 2;
            public string scope = "biome-density-zone-and-detail-base-policy";
            public bool complete;
            public Biome[] biomes;
            public Biome defaultBiome;
            public Detail[] details;
        }
    }
}
