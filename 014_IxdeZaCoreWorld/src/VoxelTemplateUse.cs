/*
 * Binds items to voxel template footprints and checks those bindings against a frozen content
 * registry. Each use definition derives a source hash from its footprint hash, range and blueprint
 * flag. The catalog accepts a definition only when the item's right-click profile declaration
 * carries that hash and exactly the sorted set of content keys the footprint uses. Accepted
 * definitions are indexed by item handle, and one configuration hash for the whole catalog is
 * computed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.World
{
    public sealed class VoxelTemplateUseDefinition
    {
        /// <summary>
        /// The range is validated inside ComputeSourceHash, which runs before the footprint null
        /// check. A bad range therefore throws ArgumentException even when footprint is also null.
        /// </summary>
        public VoxelTemplateUseDefinition(ContentKey profile, ContentKey item,
            Hash256 footprintSourceHash, double range, bool consumeBlueprint,
            FrozenVoxelTemplateDefinition footprint)
        {
            if (!profile.IsValid || !item.IsValid || footprintSourceHash.IsZero)
                throw new ArgumentException("Stable template provenance required.");
            SourceHash = ComputeSourceHash(footprintSourceHash, range, consumeBlueprint);
            Profile = profile; Item = item; Range = range;
            ConsumeBlueprint = consumeBlueprint;
            Footprint = footprint ?? throw new ArgumentNullException(nameof(footprint));
        }
        public ContentKey Profile { get; }
        public ContentKey Item { get; }
        public Hash256 SourceHash { get; }
        public double Range { get; }
        public bool ConsumeBlueprint { get; }
        public FrozenVoxelTemplateDefinition Footprint { get; }

        /// <summary>
        /// The range must be finite and in (0, 128]. The hashed bytes are a fixed tag, the
        /// footprint hash text, the range and the flag, with length-prefixed strings. Changing any
        /// field or its order changes every hash the catalog compares against profile declarations.
        /// </summary>
        public static Hash256 ComputeSourceHash(Hash256 footprintSourceHash,
            double range, bool consumeBlueprint)
        {
            if (footprintSourceHash.IsZero || double.IsNaN(range) || double.IsInfinity(range) ||
                range <= 0d || range > 128d)
                throw new ArgumentException("Invalid template provenance/range.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write("voxel-template-use.v1");
                writer.Write(footprintSourceHash.ToString());
                writer.Write(range);
                writer.Write(consumeBlueprint);
                // Flushing before ToArray makes the hashed bytes include everything written.
                writer.Flush();
                return Hash256.Compute(stream.ToArray());
            }
        }
    }

    /// <summary>Immutable item binding set for one frozen registry.</summary>
    public sealed class FrozenVoxelTemplateUseCatalog
    {
        private readonly Hash256 _configurationHash;
        private readonly Dictionary<ContentHandle, VoxelTemplateUseDefinition> _items =
            new Dictionary<ContentHandle, VoxelTemplateUseDefinition>();

        public FrozenVoxelTemplateUseCatalog(Content.FrozenContentRegistry content,
            IEnumerable<VoxelTemplateUseDefinition> definitions)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            if (definitions == null) throw new ArgumentNullException(nameof(definitions));
            // Any mismatch throws, so either every definition is accepted or the catalog is not
            // built.
            foreach (var definition in definitions)
            {
                if (definition == null || !ReferenceEquals(content, definition.Footprint.Content))
                    throw new ArgumentException("Template footprint must use this frozen registry.");
                var profile = content.GetDeclaration(content.Resolve(definition.Profile));
                var itemHandle = content.Resolve(definition.Item);
                // The expected set is the item key plus the voxel and material keys of each
                // non-empty cell, with duplicates removed. Example: cells that all use one voxel
                // and one other material give three keys, whatever the cell count.
                var referenced = new HashSet<ContentKey> { definition.Item };
                var cells = definition.Footprint.Cells;
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    if (cell.State.Value.IsEmpty) continue;
                    referenced.Add(content.GetDeclaration(cell.State.Value.Content).Key);
                    referenced.Add(content.GetDeclaration(cell.Material).Key);
                }
                var expectedReferences = new ContentKey[referenced.Count];
                referenced.CopyTo(expectedReferences);
                // The keys are sorted in ordinal order because ReferencesEqual compares position
                // by position, so the profile's list must use that same order.
                if (expectedReferences.Length > 1)
                    Array.Sort(expectedReferences,
                        (a, b) => string.CompareOrdinal(a.Value, b.Value));
                if (profile.Kind != ContentKind.RightClickProfile ||
                    profile.SourceHash != definition.SourceHash ||
                    !ReferencesEqual(profile.References, expectedReferences) ||
                    content.GetDeclaration(itemHandle).Kind != ContentKind.Item)
                    throw new ArgumentException(
                        "Template use policy does not match its frozen declaration.");
                // Dictionary.Add throws on a second definition for the same item handle.
                _items.Add(itemHandle, definition);
            }
            _configurationHash = ComputeConfigurationHash();
        }
        public Content.FrozenContentRegistry Content { get; }
        public bool TryGet(ContentHandle item, out VoxelTemplateUseDefinition definition) =>
            _items.TryGetValue(item, out definition);
        /// <summary>
        /// A key the registry cannot resolve returns false with a null definition.
        /// </summary>
        public bool TryGet(ContentKey item, out VoxelTemplateUseDefinition definition)
        {
            definition = null;
            return Content.TryResolve(item, out var handle) && _items.TryGetValue(handle, out definition);
        }
        public Hash256 ConfigurationHash() => _configurationHash;

        private static bool ReferencesEqual(IReadOnlyList<ContentKey> expected,
            ContentKey[] actual)
        {
            if (expected.Count != actual.Length) return false;
            for (int i = 0; i < actual.Length; i++)
                if (expected[i] != actual[i]) return false;
            return true;
        }

        /// <summary>
        /// Entries are sorted by item key so the hash does not depend on input or dictionary order.
        /// After the registry hash and the count, each entry writes its profile key, its item key
        /// and its source hash, which carries the range and the blueprint flag.
        /// </summary>
        private Hash256 ComputeConfigurationHash()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write("voxel-template-catalog.v1");
                writer.Write(Content.ContentHash.ToString());
                writer.Write(_items.Count);
                if (_items.Count > 0)
                {
                    var entries = new VoxelTemplateUseDefinition[_items.Count];
                    int index = 0;
                    foreach (var value in _items.Values) entries[index++] = value;
                    if (entries.Length > 1)
                        Array.Sort(entries, (a, b) =>
                            string.CompareOrdinal(a.Item.Value, b.Item.Value));
                    for (int i = 0; i < entries.Length; i++)
                    {
                        var d = entries[i];
                        writer.Write(d.Profile.Value); writer.Write(d.Item.Value);
                        writer.Write(d.SourceHash.ToString());
                    }
                }
                writer.Flush();
                return Hash256.Compute(stream.ToArray());
            }
        }
    }
}
