/*
 * Maps content keys from a frozen content registry to baked VoxelPlay ItemDefinition assets loaded
 * through Resources, using BuiltInNativeItemAssets as the key-to-path table. Load gathers the
 * asset for every table entry whose key the registry resolves, and Build passes that array with
 * the voxel bindings to VoxelPlay4ItemCatalog. AppendDeclaredNativeItems binds each item a pack
 * declares and throws when one has no asset. The single-item lookups return null for an invalid,
 * unknown, non-item or unmapped key instead of throwing.
 */
using System;
using System.Collections.Generic;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using UnityEngine;

namespace IxdeZa.Bootstrap {
    public static class IxdeZaItemPalette {
        public static ItemDefinition[] Load(FrozenContentRegistry content) {
            if (content == null) throw new ArgumentNullException(nameof(content));
            var result = new List<ItemDefinition>();
            // Result order follows the asset table, not the registry. Entries whose keys the
            // registry cannot resolve are skipped silently, while a resolved key with no loadable
            // asset aborts the whole load.
            foreach (var entry in BuiltInNativeItemAssets.Assets) {
                if (!content.TryResolve(entry.Key, out _)) continue;
                var definition = Resources.Load<ItemDefinition>(entry.ResourcePath);
                if (definition == null) throw new InvalidOperationException("Native ItemDefinition is missing: " + entry.Key);
                result.Add(definition);
            }
            return result.ToArray();
        }
        public static VoxelPlay4ItemCatalog Build(FrozenContentRegistry content, IEnumerable<VoxelPlay4Binding> voxels) =>
            VoxelPlay4ItemCatalog.Build(content, Load(content), voxels);

        internal static void AppendDeclaredNativeItems(
            WorldPackDefinition definition,
            IxdeZaPackBindingBuilder bindings) {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            var declarations = new List<ContentDeclaration>();
            foreach (var declaration in definition.Content) {
                if (declaration.Kind == ContentKind.Item) declarations.Add(declaration);
            }
            // Sorting by the ordinal key string makes binding order independent of the order of
            // declarations in the pack, so keys "b.x" and "a.y" are added as "a.y" and then "b.x".
            declarations.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value));
            for (var index = 0; index < declarations.Count; index++) {
                var declaration = declarations[index];
                var asset = FindSingleNativeItemAsset(declaration.Key);
                if (asset == null) {
                    throw new InvalidOperationException(
                        "Built-in pack item has no baked native ItemDefinition: " + declaration.Key);
                }
                var native = Resources.Load<ItemDefinition>(asset.ResourcePath);
                if (native == null) {
                    throw new InvalidOperationException("Native ItemDefinition is missing: " + declaration.Key);
                }
                bindings.AddNativeItem(declaration.Key, native);
            }
        }

        /// <summary>
        /// Scans the whole table rather than stopping at the first hit, so a key listed twice
        /// throws; returns null when the key is absent.
        /// </summary>
        private static BuiltInAssetEntry FindSingleNativeItemAsset(ContentKey key) {
            IReadOnlyList<BuiltInAssetEntry> assets = BuiltInNativeItemAssets.Assets;
            BuiltInAssetEntry match = null;
            for (int index = 0; index < assets.Count; index++) {
                if (assets[index].Key != key) continue;
                if (match != null) throw new InvalidOperationException("Sequence contains more than one matching element");
                match = assets[index];
            }
            return match;
        }

        /// <summary>
        /// Yields null whenever LoadNativeItem does, so callers must allow for a missing icon.
        /// </summary>
        public static Texture2D LoadIcon(FrozenContentRegistry content, ContentKey itemKey) =>
            LoadNativeItem(content, itemKey)?.icon;

        public static string LoadDisplayName(
            FrozenContentRegistry content, ContentKey itemKey, bool vietnamese = true)
        {
            // A key with no loadable asset still gets a name from IxdeZaItemDisplayName, with a
            // null title.
            var definition = LoadNativeItem(content, itemKey);
            return IxdeZaItemDisplayName.Resolve(
                itemKey, default(ContentKey), definition == null ? null : (string)definition.title,
                null, vietnamese);
        }

        public static ItemDefinition LoadNativeItem(
            FrozenContentRegistry content, ContentKey itemKey) {
            if (content == null) throw new ArgumentNullException(nameof(content));
            // The registry must know the key and declare it as an Item. If the table lists a key
            // twice, the first entry wins here, whereas FindSingleNativeItemAsset throws.
            if (!itemKey.IsValid || !content.TryResolve(itemKey, out var handle)) return null;
            if (content.GetDeclaration(handle).Kind != ContentKind.Item) return null;
            IReadOnlyList<BuiltInAssetEntry> assets = BuiltInNativeItemAssets.Assets;
            for (int index = 0; index < assets.Count; index++) {
                var entry = assets[index];
                if (entry.Key != itemKey) continue;
                return Resources.Load<ItemDefinition>(entry.ResourcePath);
            }
            return null;
        }

        public static ItemDefinition FindRuntimeNativeItem(
            IEnumerable<ItemDefinition> definitions, ContentKey itemKey) {
            // Matches on the "ixdeza.contentKey" property carried by each definition rather than
            // on the asset table used by the other lookups.
            if (definitions == null || !itemKey.IsValid) return null;
            // Null definitions and unparsable or absent "ixdeza.contentKey" values are
            // skipped. The first match wins.
            foreach (var definition in definitions) {
                if (definition == null) continue;
                if (ContentKey.TryParse(
                        definition.GetPropertyValue<string>("ixdeza.contentKey", null),
                        out var key) && key == itemKey) return definition;
            }
            return null;
        }
    }
}
