/*
 * Describes the voxels, biomes, generators and per-biome ore and vegetation overrides that one
 * generation key contributes to a VoxelPlay world. The constructor copies each sequence through a
 * type-specific CopyUnique overload. Each overload turns null into an empty list, keeps the input
 * order and throws on the first null, invalid or duplicate entry. The results are exposed only as
 * read-only lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VoxelPlay;
using IxdeZa.Core.Content;
using Object = UnityEngine.Object;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Immutable set of engine identities and VoxelPlay components that a
    /// neutral world generation profile wants a VoxelPlay 16 world to expose.
    /// The Unity components must already be prefabs/runtime objects stored by
    /// the VoxelPlay environment; binding only activates and maps that component.
    /// </summary>
    public sealed class VoxelPlay4WorldContentContribution
    {
        /// <summary>
        /// These read-only wrappers sit over private copies, so changes the caller makes to its
        /// sequences afterwards are not seen here.
        /// </summary>
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContentKey> _voxelKeys;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<ContentKey> _biomeKeys;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelPlayDetailGenerator> _detailGenerators;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelPlay4BiomeOreOverride> _biomeOreOverrides;
        private readonly System.Collections.ObjectModel.ReadOnlyCollection<VoxelPlay4BiomeVegetationOverride> _biomeVegetationOverrides;

        public VoxelPlay4WorldContentContribution(
            ContentKey generationKey,
            IEnumerable<ContentKey> voxelKeys,
            IEnumerable<ContentKey> biomeKeys,
            ContentKey defaultBiomeKey = default,
            VoxelPlayTerrainGenerator terrainGenerator = null,
            IEnumerable<VoxelPlayDetailGenerator> detailGenerators = null,
            IEnumerable<VoxelPlay4BiomeOreOverride> biomeOreOverrides = null,
            IEnumerable<VoxelPlay4BiomeVegetationOverride> biomeVegetationOverrides = null)
        {
            // The generation key is the only single value that is checked. The default biome key
            // and the terrain generator are stored as given, and the default biome is not required
            // to appear in BiomeKeys.
            if (!generationKey.IsValid)
                throw new ArgumentException("World-generation key must be valid.", nameof(generationKey));
            GenerationKey = generationKey;
            _voxelKeys = Array.AsReadOnly(CopyUnique(voxelKeys, nameof(voxelKeys)));
            _biomeKeys = Array.AsReadOnly(CopyUnique(biomeKeys, nameof(biomeKeys)));
            DefaultBiomeKey = defaultBiomeKey;
            TerrainGenerator = terrainGenerator;
            _detailGenerators = Array.AsReadOnly(CopyUnique(detailGenerators, nameof(detailGenerators)));
            _biomeOreOverrides = Array.AsReadOnly(CopyUnique(biomeOreOverrides, nameof(biomeOreOverrides)));
            _biomeVegetationOverrides = Array.AsReadOnly(CopyUnique(biomeVegetationOverrides, nameof(biomeVegetationOverrides)));
        }

        public ContentKey GenerationKey { get; }
        public IReadOnlyList<ContentKey> VoxelKeys => _voxelKeys;
        public IReadOnlyList<ContentKey> BiomeKeys => _biomeKeys;
        public ContentKey DefaultBiomeKey { get; }
        public VoxelPlayTerrainGenerator TerrainGenerator { get; }
        public IReadOnlyList<VoxelPlayDetailGenerator> DetailGenerators => _detailGenerators;
        public IReadOnlyList<VoxelPlay4BiomeOreOverride> BiomeOreOverrides => _biomeOreOverrides;
        public IReadOnlyList<VoxelPlay4BiomeVegetationOverride> BiomeVegetationOverrides => _biomeVegetationOverrides;

        /// <summary>
        /// Both the voxel and the biome key lists pass through this overload, so they share the
        /// same error messages.
        /// </summary>
        private static ContentKey[] CopyUnique(IEnumerable<ContentKey> values, string parameterName)
        {
            if (values == null) return Array.Empty<ContentKey>();
            var copy = values.ToArray();
            var unique = new HashSet<ContentKey>();
            for (var i = 0; i < copy.Length; i++)
            {
                if (!copy[i].IsValid)
                    throw new ArgumentException("World content keys must be valid.", parameterName);
                if (!unique.Add(copy[i]))
                    throw new ArgumentException(
                        "World content keys must be unique: " + copy[i], parameterName);
            }
            return copy;
        }

        /// <summary>
        /// Duplicates are found by the generator's own equality, and the error message reports the
        /// generator's name.
        /// </summary>
        private static VoxelPlayDetailGenerator[] CopyUnique(
            IEnumerable<VoxelPlayDetailGenerator> values, string parameterName)
        {
            if (values == null) return Array.Empty<VoxelPlayDetailGenerator>();
            var copy = values.ToArray();
            var unique = new HashSet<VoxelPlayDetailGenerator>();
            for (var i = 0; i < copy.Length; i++)
            {
                if (copy[i] == null)
                    throw new ArgumentException("World detail generators must not contain null.", parameterName);
                if (!unique.Add(copy[i]))
                    throw new ArgumentException(
                        "World detail generators must be unique: " + copy[i].name, parameterName);
            }
            return copy;
        }

        /// <summary>
        /// An override's identity is the biome value and the ore value joined by "|". The same pair
        /// given twice throws even if the ranges differ, while the same ore in two different biomes
        /// is accepted.
        /// </summary>
        private static VoxelPlay4BiomeOreOverride[] CopyUnique(
            IEnumerable<VoxelPlay4BiomeOreOverride> values, string parameterName)
        {
            if (values == null) return Array.Empty<VoxelPlay4BiomeOreOverride>();
            var copy = values.ToArray();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < copy.Length; i++)
            {
                var value = copy[i];
                if (value == null)
                    throw new ArgumentException("Biome ore overrides must not contain null.", parameterName);
                var identity = value.BiomeKey.Value + "|" + value.OreVoxelKey.Value;
                if (!identities.Add(identity))
                    throw new ArgumentException(
                        "Biome ore override identities must be unique: " + identity, parameterName);
            }
            return copy;
        }

        /// <summary>
        /// Besides checking that each biome and plant pair appears only once, this overload keeps a
        /// running total of Share for each biome. That total must stay below 1: for biome A, shares
        /// of 0.4 and 0.5 sum to 0.9 and pass, but a further 0.2 raises it to 1.1 and throws.
        /// </summary>
        private static VoxelPlay4BiomeVegetationOverride[] CopyUnique(
            IEnumerable<VoxelPlay4BiomeVegetationOverride> values, string parameterName)
        {
            if (values == null) return Array.Empty<VoxelPlay4BiomeVegetationOverride>();
            var copy = values.ToArray();
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var shares = new Dictionary<ContentKey, float>();
            for (var i = 0; i < copy.Length; i++)
            {
                var value = copy[i];
                if (value == null)
                    throw new ArgumentException("Biome vegetation overrides must not contain null.", parameterName);
                var identity = value.BiomeKey.Value + "|" + value.VegetationVoxelKey.Value;
                if (!identities.Add(identity))
                    throw new ArgumentException(
                        "Biome vegetation override identities must be unique: " + identity, parameterName);
                // When a biome is seen for the first time, TryGetValue fails and leaves existing
                // at 0, so the total starts from this override's own share.
                shares.TryGetValue(value.BiomeKey, out var existing);
                existing += value.Share;
                if (existing >= 1f)
                    throw new ArgumentException(
                        "Biome vegetation overrides of " + value.BiomeKey +
                        " must leave the biome a share of its own plants.", parameterName);
                shares[value.BiomeKey] = existing;
            }
            return copy;
        }
    }
}
