/*
 * Supplies the binding providers for three built-in world packs: foundation, basic and isekai.
 * Each provider passes its pack id to the base class and overrides hooks that feed a shared
 * IxdeZaPackBindingBuilder with voxel bindings, native items, natural drops and harvest
 * requirements. The basic and isekai providers also register world content with the VoxelPlay4
 * registry through their own palettes. They carry an authored-design loader delegate, which they
 * hand to that registration. Natural drops for the basic and isekai packs come from one shared
 * table, split by a pack string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    internal sealed class IxdeZaFoundationPackBindingProvider : IxdeZaPackBindingProvider
    {
        /// <summary>
        /// Path under a Resources folder, given without extension as Resources.Load expects.
        /// </summary>
        private const string SampleVoxelResourcePath = "Worlds/DefaultWorld/Voxels/SampleVoxel";
        public IxdeZaFoundationPackBindingProvider()
            : base(IxdeZa.Packs.BuiltIn.BuiltInWorldPackIds.Foundation)
        {
        }

        public override void AppendVoxelBindings(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            var sampleVoxelDefinition = Resources.Load<VoxelDefinition>(SampleVoxelResourcePath);
            // A missing sample voxel is fatal here: the method throws rather than leaving the
            // foundation pack with no voxel binding.
            if (sampleVoxelDefinition == null)
            {
                throw new System.InvalidOperationException("Sample voxel is missing at Resources/Worlds/DefaultWorld/Voxels/SampleVoxel.");
            }

            // Pairs the content key resolved for the sample voxel with the loaded VoxelPlay
            // definition, so the builder can map one to the other.
            builder.AddVoxel(new VoxelPlay4Binding(builder.Content.Resolve(BuiltInWorldPackIds.SampleVoxel), sampleVoxelDefinition));
        }

        public override void AppendNativeItems(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            IxdeZaItemPalette.AppendDeclaredNativeItems(definition, builder);
        }
    }

    internal sealed class IxdeZaBasicPackBindingProvider : IxdeZaPackBindingProvider
    {
        private readonly Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> _loadAuthoredDesigns;

        /// <summary>
        /// The default loader calls IxdeZaAuthoredDesignProfiles.Load with a null third argument;
        /// the lambda is static, so it captures no state.
        /// </summary>
        public IxdeZaBasicPackBindingProvider()
            : this(static (owner, generation) => IxdeZaAuthoredDesignProfiles.Load(owner, generation, null))
        {
        }

        /// <summary>
        /// Lets a different loader be supplied; a null loader is rejected at once, so
        /// RegisterWorldContent never has to check it.
        /// </summary>
        internal IxdeZaBasicPackBindingProvider(Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> loadAuthoredDesigns)
            : base(BuiltInWorldPackIds.Basic)
        {
            _loadAuthoredDesigns = loadAuthoredDesigns ?? throw new System.ArgumentNullException(nameof(loadAuthoredDesigns));
        }

        public override void RegisterWorldContent(VoxelPlay4WorldContentRegistry registry)
        {
            IxdeZaBuiltInPalette.RegisterWorldContent(registry, _loadAuthoredDesigns);
        }

        public override void AppendVoxelBindings(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            // The palette appends into a plain list, so the bindings are gathered first and then
            // handed to the builder one by one in the palette's order.
            var bindings = new List<VoxelPlay4Binding>();
            IxdeZaBuiltInPalette.AppendVoxelBindings(builder.Content, bindings);
            for (var i = 0; i < bindings.Count; i++)
            {
                builder.AddVoxel(bindings[i]);
            }
        }

        public override void AppendNativeItems(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            IxdeZaItemPalette.AppendDeclaredNativeItems(definition, builder);
        }

        public override void AppendNaturalDrops(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            foreach (var drop in IxdeZa.Packs.BuiltIn.BuiltInNaturalDrops.Rows)
            {
                // The shared drop table holds rows for more than one pack; only rows tagged
                // "built_in" belong to this provider, and the isekai provider takes its own.
                if (drop.Pack != "built_in")
                {
                    continue;
                }

                builder.AddNaturalDrop(drop.VoxelKey, drop.ItemKey, drop.Quantity);
            }

            foreach (var door in IxdeZa.Packs.BuiltIn.BuiltInDoorContentCatalog.Doors)
            {
                // An open door drops the item of its closed state.
                var frame = FindFirstAsset(door.ClosedKey);
                // The open door voxel drops one of the closed asset's item. If a door's closed key
                // is missing from the asset catalog, FindFirstAsset throws and the rest of the
                // doors are not added.
                builder.AddNaturalDrop(door.OpenKey, frame.ItemKey, 1);
            }
        }

        public override void AppendHarvestRequirements(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            // Every tool in the catalog other than the pickaxe is listed
            // beneath it for gems.
            var rows = IxdeZa.Packs.BuiltIn.BuiltInToolUseCatalog.Rows;
            // Capacity is the full row count. For example, with five tool rows of which one is the
            // pickaxe, four keys land here; a pickaxe key listed twice is skipped both times.
            var beneath = new List<ContentKey>(rows.Count);
            for (var i = 0; i < rows.Count; i++)
            {
                var key = rows[i].ItemKey;
                if (key != IxdeZa.Packs.BuiltIn.BuiltInCraftingContent.PickaxeItemKey)
                {
                    beneath.Add(key);
                }
            }

            // One requirement is added for the gems voxel. It names the pickaxe and passes the
            // other tool keys as an array, which is empty if the catalog has only the pickaxe or
            // no rows.
            builder.AddHarvestRequirement(
                GemsVoxel,
                IxdeZa.Packs.BuiltIn.BuiltInCraftingContent.PickaxeItemKey,
                beneath.ToArray());
        }

        /// <summary>
        /// Linear scan in catalog order that returns the first asset with an equal key; with no
        /// match it throws, using the same message as LINQ's First.
        /// </summary>
        private static IxdeZa.Packs.BuiltIn.BuiltInAssetEntry FindFirstAsset(ContentKey key)
        {
            foreach (var asset in IxdeZa.Packs.BuiltIn.BuiltInContentCatalog.Assets)
            {
                if (asset.Key == key)
                {
                    return asset;
                }
            }

            throw new System.InvalidOperationException("Sequence contains no matching element");
        }

        /// <summary>
        /// Static readonly, so each key is parsed once when the type is initialized.
        /// </summary>
        private static readonly ContentKey ForestBarkVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/foresttree/voxelforestbark");
        private static readonly ContentKey GrasslandBarkVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/trees/grassforesttree/voxeltree1bark");
        private static readonly ContentKey SolidRockVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock");
        private static readonly ContentKey GemsVoxel = ContentKey.Parse("built_in:voxel/vp/worlds/earth/voxels/ores/voxeloregems");
    }

    /// <summary>
    /// Mirrors the basic provider with the isekai palette and the "isekai" drop rows. It adds no
    /// door drops and no harvest requirements.
    /// </summary>
    internal sealed class IxdeZaIsekaiPackBindingProvider : IxdeZaPackBindingProvider
    {
        private readonly Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> _loadAuthoredDesigns;

        public IxdeZaIsekaiPackBindingProvider()
            : this(static (owner, generation) => IxdeZaAuthoredDesignProfiles.Load(owner, generation, null))
        {
        }

        internal IxdeZaIsekaiPackBindingProvider(Func<ContentKey, ContentKey, VoxelAuthoredDesignProfile> loadAuthoredDesigns)
            : base(BuiltInWorldPackIds.Isekai)
        {
            // Same null check as the basic provider, for the same reason.
            _loadAuthoredDesigns = loadAuthoredDesigns ?? throw new System.ArgumentNullException(nameof(loadAuthoredDesigns));
        }

        public override void RegisterWorldContent(VoxelPlay4WorldContentRegistry registry)
        {
            IxdeZaIsekaiPalette.RegisterWorldContent(registry, _loadAuthoredDesigns);
        }

        public override void AppendVoxelBindings(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            var bindings = new List<VoxelPlay4Binding>();
            IxdeZaIsekaiPalette.AppendVoxelBindings(builder.Content, bindings);
            for (var i = 0; i < bindings.Count; i++)
            {
                builder.AddVoxel(bindings[i]);
            }
        }

        public override void AppendNativeItems(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            IxdeZaItemPalette.AppendDeclaredNativeItems(definition, builder);
        }

        public override void AppendNaturalDrops(IxdeZa.Core.Content.WorldPackDefinition definition, IxdeZaPackBindingBuilder builder)
        {
            foreach (var drop in IxdeZa.Packs.BuiltIn.BuiltInNaturalDrops.Rows)
            {
                // Only rows tagged "isekai" are taken; rows for other packs are left to their own
                // providers.
                if (drop.Pack != "isekai")
                {
                    continue;
                }

                builder.AddNaturalDrop(drop.VoxelKey, drop.ItemKey, drop.Quantity);
            }
        }
    }
}
