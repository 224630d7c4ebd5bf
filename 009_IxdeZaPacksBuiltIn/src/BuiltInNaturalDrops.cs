/*
 * Attaches explicit voxel-break item yields to voxel declarations. NaturalVoxelDrop rows come from
 * BuiltInGameplayDataTables through Rows. Apply finds the single row for a voxel key and checks
 * that its pack matches the key's prefix. It then rebuilds the declaration with the dropped item
 * added to its references and a new hash chained from the previous source hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn
{
    /// <summary>Explicit natural voxel-break yield.</summary>
    public readonly struct NaturalVoxelDrop
    {
        /// <summary>
        /// A null pack becomes empty, so such a row fails Apply's ownership check for any key with
        /// a non-empty pack prefix.
        /// </summary>
        public NaturalVoxelDrop(string pack, ContentKey voxelKey, ContentKey itemKey, ushort quantity) { Pack = pack ?? string.Empty; VoxelKey = voxelKey; ItemKey = itemKey; Quantity = quantity; }
        public string Pack { get; }
        public ContentKey VoxelKey { get; }
        public ContentKey ItemKey { get; }
        public ushort Quantity { get; }
    }

    public static class BuiltInNaturalDrops
    {
        // Data-driven explicit player material yields.
        public static IReadOnlyList<NaturalVoxelDrop> Rows { get { return BuiltInGameplayDataTables.VoxelDropRows; } }
        public static ContentDeclaration Apply(ContentDeclaration declaration)
        {
            if (declaration == null) throw new ArgumentNullException("declaration"); if (declaration.Kind != ContentKind.Voxel) return declaration;
            bool found = false; NaturalVoxelDrop row = default(NaturalVoxelDrop);
            // Scans every row rather than stopping at the first match, so two rows for one voxel
            // throw instead of one silently winning; a voxel with no row is returned unchanged.
            for (int index = 0; index < Rows.Count; index++)
            { NaturalVoxelDrop candidate = Rows[index]; if (candidate.VoxelKey != declaration.Key) continue; if (found) throw new InvalidOperationException("Duplicate natural drop mapping: " + declaration.Key); row = candidate; found = true; }
            if (!found) return declaration;
            // The pack is the text before the first ':', e.g. "ixdeza:..." gives "ixdeza".
            // A key without ':' makes Substring throw.
            string pack = declaration.Key.Value.Substring(0, declaration.Key.Value.IndexOf(':'));
            // Rejects a row whose pack differs from the voxel's own prefix, an invalid item key,
            // or a quantity of 0.
            if (row.Pack != pack || !row.ItemKey.IsValid || row.Quantity == 0) throw new InvalidOperationException("Invalid natural drop ownership/item/quantity: " + declaration.Key);
            // Unlike the native item hashes, this one folds in the incoming declaration's source
            // hash text, so the drop hash changes whenever the voxel's own hash changes.
            Hash256 hash; using (MemoryStream stream = new MemoryStream()) { using (BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true)) { w.Write("ixdeza.natural-voxel-drop.v1"); w.Write(declaration.SourceHash.ToString()); w.Write(row.Pack); w.Write(row.VoxelKey.Value); w.Write(row.ItemKey.Value); w.Write(row.Quantity); } hash = Hash256.Compute(stream.ToArray()); }
            var references = new HashSet<ContentKey>(declaration.References); references.Add(row.ItemKey); var sorted = new ContentKey[references.Count]; references.CopyTo(sorted); Array.Sort(sorted, delegate(ContentKey a, ContentKey b) { return StringComparer.Ordinal.Compare(a.Value, b.Value); });
            return new ContentDeclaration(declaration.Key, declaration.Kind, declaration.SchemaVersion, hash, sorted);
        }
    }
}
