/*
 * Builds frozen item and item-to-block catalogs by checking native VoxelPlay item definitions
 * against a frozen content registry. Build first indexes the voxel bindings by native voxel
 * definition. It then validates each item definition's property names, content key and stack limit
 * before declaring it, and voxel-category items also get a block binding. A final pass over the
 * registry requires every item-kind declaration to have an entry, so the mapping is checked in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>Strictly reads IxdeZa identities from immutable VoxelPlay ItemDefinitions.</summary>
    public sealed class VoxelPlay4ItemCatalog
    {
        /// <summary>Stable content key property on a native ItemDefinition.</summary>
        public const string ContentKeyProperty = "ixdeza.contentKey";
        /// <summary>Unsigned 16-bit stack-limit property.</summary>
        public const string MaximumStackProperty = "maximumStack";

        private VoxelPlay4ItemCatalog(FrozenItemCatalog items, FrozenItemBlockCatalog blocks) { Items = items; Blocks = blocks; }

        public FrozenItemCatalog Items { get; }
        public FrozenItemBlockCatalog Blocks { get; }

        public static VoxelPlay4ItemCatalog Build(FrozenContentRegistry content, IEnumerable<ItemDefinition> definitions, IEnumerable<VoxelPlay4Binding> voxelBindings)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            if (voxelBindings == null) throw new ArgumentNullException(nameof(voxelBindings));
            var voxelsByDefinition = new Dictionary<VoxelDefinition, ContentHandle>();
            var boundContent = new HashSet<ContentHandle>();
            foreach (var binding in voxelBindings)
            {
                // Checks run in order: the content must be a voxel, the content must not be bound
                // twice, and the native definition must not already map to another content.
                if (content.GetDeclaration(binding.Content).Kind != ContentKind.Voxel || !boundContent.Add(binding.Content) || !voxelsByDefinition.TryAdd(binding.Definition, binding.Content))
                    throw new InvalidOperationException("Native voxel binding is invalid or ambiguous.");
            }
            var itemCatalog = new ItemCatalogBuilder();
            var blockCatalog = new ItemBlockCatalogBuilder();
            foreach (var definition in definitions)
            {
                if (definition == null) throw new InvalidOperationException("Native item definition is missing.");
                ValidateProperties(definition);
                // The content key must parse, resolve in the registry and resolve to an item
                // declaration; a voxel or other kind with the same key is rejected.
                var rawKey = definition.GetPropertyValue<string>(ContentKeyProperty, null);
                if (!ContentKey.TryParse(rawKey, out var key) || !content.TryResolve(key, out var item) || content.GetDeclaration(item).Kind != ContentKind.Item)
                    throw new InvalidOperationException("Native item has an unknown item identity: " + rawKey);
                // NumberStyles.None accepts only plain digits, so "64" parses but " 64" or "+64"
                // fails; zero is rejected explicitly, leaving 1 to 65535.
                if (!ushort.TryParse(definition.GetPropertyValue<string>(MaximumStackProperty, null), NumberStyles.None, CultureInfo.InvariantCulture, out var maximumStack) || maximumStack == 0)
                    throw new InvalidOperationException("Native item requires a maximumStack from 1 to 65535: " + key);
                itemCatalog.Declare(new ItemCatalogEntry(item, maximumStack));
                // Only voxel-category items become placeable blocks, and each one needs its
                // voxelType registered through the bindings above.
                if (definition.category == ItemCategory.Voxel)
                {
                    if (definition.voxelType == null || !voxelsByDefinition.TryGetValue(definition.voxelType, out var voxel))
                        throw new InvalidOperationException("Placeable native item references an unbound voxel: " + key);
                    // The block binding carries the same stack limit as the item entry.
                    blockCatalog.Declare(new ItemBlockBinding(item, voxel, maximumStack));
                }
            }
            var frozenItems = itemCatalog.BuildAndFreeze(content);
            // Visits handle values 1 through content.Count; for a registry of 3 declarations it
            // checks handles 1, 2 and 3.
            for (uint i = 1U; i <= content.Count; i++)
            {
                var handle = new ContentHandle(i);
                var declaration = content.GetDeclaration(handle);
                if (declaration.Kind == ContentKind.Item && !frozenItems.TryGet(handle, out _))
                    throw new InvalidOperationException("Content item has no native ItemDefinition: " + declaration.Key);
            }
            return new VoxelPlay4ItemCatalog(frozenItems, blockCatalog.BuildAndFreeze(content));
        }

        private static void ValidateProperties(ItemDefinition definition)
        {
            // Names compare case-insensitively, so "maximumStack" and "MaximumStack" count as
            // duplicates; a null properties array is treated as empty.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in definition.properties ?? Array.Empty<ItemProperty>())
                if (string.IsNullOrWhiteSpace(property.name) || !names.Add(property.name))
                    throw new InvalidOperationException("Native item contains an empty or duplicate property name: " + definition.name);
        }
    }
}
