/*
 * Defines a design-marker item that IsHidden reports as hidden, with its content key, asset path
 * and stack size of one, plus the hashing used for its declaration and source.
 */
using System;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInAuthoringItemCatalog
    {
        public const string AssetPath =
            "Assets/WorldPacks/BuiltIn/Resources/WorldItems/ixdeza_item_design_marker.asset";

        public static readonly ContentKey MarkerKey =
            ContentKey.Parse("ixdeza:item/design_marker");

        /// <summary>The marker is a single tool: a stack holds one.</summary>
        public const int MarkerMaximumStackSize = 1;

        /// <summary>
        /// Returns true only for the marker key.
        /// </summary>
        public static bool IsHidden(ContentKey key) => key == MarkerKey;

        /// <summary>
        /// Hashes the text form of the given native hash joined to a fixed suffix, so different
        /// native hashes give different hash inputs.
        /// </summary>
        public static Hash256 ComputeSourceHash(Hash256 native) =>
            Hash256.Compute(Encoding.UTF8.GetBytes(
                native.ToString() + "|design-marker-v1|local-creative|read-only-region|hidden"));

        public static ContentDeclaration CreateDeclaration()
        {
            return BuiltInNativeItemDefinitions.Apply(new ContentDeclaration(
                MarkerKey, ContentKind.Item, (ushort)1,
                Hash256.Compute(Encoding.UTF8.GetBytes("design-marker-v1|local-creative|read-only-region|hidden")),
                Array.Empty<ContentKey>()));
        }
    }
}
