/*
 * Collects per-pack binding providers and, as each one registers, lets it add its world content to
 * one shared VoxelPlay4 content registry. Later it assembles runtime bindings for an active pack
 * set. All registration must happen before the first Build or LoadNativeItems call, because Build
 * freezes the registry for the session. Build walks the active packs in their given order. It asks
 * each pack's provider to append to one shared group of lists, catalog builders and sets, so
 * output from every pack gathers into a single IxdeZaPackRuntimeBindings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using VP = VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaPackBindingRegistry
    {
        /// <summary>
        /// Keyed by the provider's PackId, which Build matches against each active definition's
        /// manifest id; Register allows at most one provider per pack.
        /// </summary>
        private readonly Dictionary<ContentKey, IxdeZaPackBindingProvider> _providers =
            new Dictionary<ContentKey, IxdeZaPackBindingProvider>();

        private readonly VoxelPlay4WorldContentRegistry _worldContentRegistry =
            new VoxelPlay4WorldContentRegistry();

        /// <summary>
        /// Set by the first Build and never cleared, so any later Register call throws.
        /// </summary>
        private bool _frozen;

        public int Count => _providers.Count;

        /// <summary>
        /// Also reports frozen when the world content registry says so, even if Build has not yet
        /// run here.
        /// </summary>
        public bool IsFrozen => _frozen || _worldContentRegistry.IsFrozen;

        public VoxelPlay4WorldContentRegistry WorldContentRegistry => _worldContentRegistry;
        public NativeExecutionContractV1 NativeExecution => _worldContentRegistry.NativeExecution;

        public bool ContainsProvider(ContentKey packId)
        {
            return _providers.ContainsKey(packId);
        }

        public void Register(IxdeZaPackBindingProvider provider)
        {
            // The frozen check runs before the null check, so a null provider on a frozen registry
            // gets InvalidOperationException rather than ArgumentNullException.
            EnsureMutable();
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            if (_providers.ContainsKey(provider.PackId))
                throw new InvalidOperationException($"WorldPack binding provider '{provider.PackId}' is already registered.");

            // Content goes into the shared registry before the provider is stored, so if
            // RegisterWorldContent throws, the provider is not added.
            provider.RegisterWorldContent(_worldContentRegistry);
            _providers.Add(provider.PackId, provider);
        }

        public IxdeZaPackRuntimeBindings Build(ActiveWorldPackSet active)
        {
            if (active == null) throw new ArgumentNullException(nameof(active));
            // The flag is set before validation, so even a Build that throws in
            // EnsureActiveProviders blocks further registration.
            _frozen = true;
            EnsureActiveProviders(active);

            // Fresh collections are made on each call, so repeated Build calls do not add to
            // earlier results.
            var bindings = new List<VoxelPlay4Binding>();
            var nativeItems = new List<VP.ItemDefinition>();
            var drops = new NaturalVoxelDropCatalogBuilder();
            var harvests = new VoxelHarvestRequirementCatalogBuilder();
            var properties = new List<VoxelPlay4PropertyBinding>();
            var voxelHandles = new HashSet<ContentHandle>();
            var voxelDefinitions = new HashSet<VP.VoxelDefinition>();
            var itemHandles = new HashSet<ContentHandle>();
            var itemDefinitions = new HashSet<VP.ItemDefinition>();
            var materialSlots = new HashSet<ContentKey>();
            var propertyValues = new HashSet<int>();

            foreach (WorldPackDefinition definition in active.Definitions)
            {
                // Packs without a provider are skipped; EnsureActiveProviders has already rejected
                // any such pack that declares voxel, item or palette cascade content.
                if (!_providers.TryGetValue(definition.Manifest.Id, out IxdeZaPackBindingProvider provider))
                    continue;
                var builder = new IxdeZaPackBindingBuilder(
                    active.Content, definition, bindings, nativeItems, drops, harvests, properties,
                    voxelHandles, voxelDefinitions, itemHandles, itemDefinitions,
                    materialSlots, propertyValues);
                // The five append steps run in this fixed order for each pack, all writing through
                // the same builder.
                provider.AppendVoxelBindings(definition, builder);
                provider.AppendNativeItems(definition, builder);
                provider.AppendNaturalDrops(definition, builder);
                provider.AppendHarvestRequirements(definition, builder);
                provider.AppendPropertyBindings(definition, builder);
            }
            return new IxdeZaPackRuntimeBindings(
                bindings.ToArray(), nativeItems.ToArray(), drops.BuildAndFreeze(active.Content),
                harvests.BuildAndFreeze(active.Content), properties.ToArray());
        }

        public VP.ItemDefinition[] LoadNativeItems(ActiveWorldPackSet active)
        {
            if (active == null) throw new ArgumentNullException(nameof(active));
            // Runs a full Build, which also freezes the registry, and keeps only the native items
            // while the rest is discarded.
            var definitions = Build(active).NativeItems;
            // With no items, the shared empty array is returned; otherwise the items are copied
            // into a new array.
            if (definitions.Count == 0) return Array.Empty<VP.ItemDefinition>();
            var result = new VP.ItemDefinition[definitions.Count];
            for (int index = 0; index < definitions.Count; index++) result[index] = definitions[index];
            return result;
        }

        private void EnsureActiveProviders(ActiveWorldPackSet active)
        {
            foreach (WorldPackDefinition definition in active.Definitions)
            {
                // For example, a pack with no provider and only other content kinds passes, while
                // one with a single Item entry throws.
                if (!_providers.ContainsKey(definition.Manifest.Id) && RequiresVoxelPlayProvider(definition))
                    throw new InvalidOperationException(
                        $"Active WorldPack '{definition.Manifest.Id}' declares VP4-backed content but has no registered pack binding provider.");
            }
        }

        private void EnsureMutable()
        {
            if (IsFrozen) throw new InvalidOperationException("WorldPack binding registry is frozen for the active runtime session.");
        }

        private static bool RequiresVoxelPlayProvider(WorldPackDefinition definition)
        {
            // Returns on the first matching entry, so a pack with no content entries needs no
            // provider.
            for (int index = 0; index < definition.Content.Count; index++)
            {
                ContentKind kind = definition.Content[index].Kind;
                if (kind == ContentKind.Voxel || kind == ContentKind.Item || kind == ContentKind.VoxelPaletteCascade || kind == ContentKind.ItemPaletteCascade) return true;
            }
            return false;
        }
    }
}
