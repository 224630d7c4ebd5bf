/*
 * Collects voxel design registrations from biome catalog assets, either passed in or loaded from
 * Resources, and snapshots each for one pack and generation key. Every design key must carry the
 * owner pack's namespace, and the combined list becomes a single profile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public static class IxdeZaAuthoredDesignProfiles
    {
        /// <summary>
        /// Resources-relative folder, read only when the caller passes no catalogs.
        /// </summary>
        public const string ResourcePath = "IxdeZa/BiomeDesigns";

        /// <summary>Loads catalogs owned by presets without naming product blocks in code.</summary>
        public static VoxelAuthoredDesignProfile Load(ContentKey ownerPack, ContentKey generationKey, IEnumerable<VoxelAuthoredDesignBiomeCatalogAsset> catalogs = null)
        {
            if (!ownerPack.IsValid || !generationKey.IsValid) throw new ArgumentException("Authored profile requires stable pack and generation identities.");
            var registrations = new List<VoxelAuthoredDesignRegistration>();
            // Namespace is the text before the first colon, so "abc:forest" gives "abc:"; a value
            // without a colon uses the whole value.
            var ownerPrefix = ownerPack.Value.Split(':')[0] + ":";
            // Only a null argument triggers loading; an empty collection passed in is used as-is.
            foreach (var catalog in catalogs ?? Resources.LoadAll<VoxelAuthoredDesignBiomeCatalogAsset>(ResourcePath))
            {
                if (catalog == null) throw new InvalidOperationException("Authored design catalog is missing.");
                foreach (var registration in catalog.CreateSnapshot(ownerPack, generationKey).Registrations)
                {
                    // Ordinal, so the prefix match is case-sensitive.
                    if (!registration.DesignKey.Value.StartsWith(ownerPrefix, StringComparison.Ordinal))
                        throw new InvalidOperationException("Authored design key must use its owning pack namespace: " + registration.DesignKey);
                    registrations.Add(registration);
                }
            }
            // Returns null, not an empty profile, when nothing registered.
            return registrations.Count == 0 ? null : new VoxelAuthoredDesignProfile(registrations);
        }
    }
}
