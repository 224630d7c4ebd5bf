/*
 * Declares which items may be stamped onto voxel faces, along with the attachment range and
 * allowed faces for each. A frozen catalog checks every definition against the content registry
 * and keys them by item handle. The catalog can hash its policy for comparison. The placed
 * attachment is recorded as an object that validates its identity, face and debit. Every
 * constructor throws on bad input instead of correcting it.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Core.Simulation;

/// <summary>Content-owned surface stamp policy. It names capabilities and geometry;
/// it is not a component implying lifecycle, logic or mutation ownership.</summary>
public sealed class SurfaceAttachmentDefinition
{
    public SurfaceAttachmentDefinition(ContentKey itemKey, AttachmentFaces faces, double range)
    {
        if (string.IsNullOrEmpty(itemKey.Value))
            throw new ArgumentException("Item key required.", nameof(itemKey));
        // Rejects an empty face set and any value with either of the top two bits set.
        if (faces == AttachmentFaces.None || ((byte)faces & 0b1100_0000) != 0)
            throw new ArgumentOutOfRangeException(nameof(faces));
        // Squaring the range also rejects finite values whose square overflows a double, such as
        // 1e200.
        if (double.IsNaN(range) || double.IsInfinity(range * range) || range <= 0)
            throw new ArgumentOutOfRangeException(nameof(range));
        ItemKey = itemKey;
        Faces = faces;
        Range = range;
    }

    public ContentKey ItemKey { get; }
    public AttachmentFaces Faces { get; }
    public double Range { get; }
}

public sealed class FrozenSurfaceAttachmentCatalog
{
    public FrozenSurfaceAttachmentCatalog(
        Content.FrozenContentRegistry content, System.Collections.Generic.IEnumerable<SurfaceAttachmentDefinition> definitions)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (definitions is null) throw new ArgumentNullException(nameof(definitions));

        foreach (var definition in definitions)
        {
            // Every definition must be non-null and resolve to a declaration of kind Item;
            // otherwise the whole catalog fails to build.
            if (definition is null || !content.TryResolve(definition.ItemKey, out var item) ||
                content.GetDeclaration(item).Kind != ContentKind.Item)
                throw new ArgumentException("Attachment must resolve to a registered item.", nameof(definitions));
            // Dictionary.Add throws on a second definition for the same item handle.
            _items.Add(item, definition);
        }
    }

    private readonly System.Collections.Generic.Dictionary<ContentHandle, SurfaceAttachmentDefinition> _items = new();

    public bool TryGet(ContentHandle item, out SurfaceAttachmentDefinition definition) =>
        _items.TryGetValue(item, out definition!);

    /// <summary>
    /// Key lookups scan every entry linearly, because the dictionary is keyed by handle.
    /// </summary>
    internal bool TryResolve(ContentKey key, out ContentHandle item)
    {
        foreach (var pair in _items)
            if (pair.Value.ItemKey == key) { item = pair.Key; return true; }
        item = default;
        return false;
    }

    public bool TryGet(ContentKey key, out SurfaceAttachmentDefinition definition)
    {
        foreach (var pair in _items)
            if (pair.Value.ItemKey == key) { definition = pair.Value; return true; }
        definition = null!;
        return false;
    }

    /// <summary>
    /// Entries are sorted by ordinal item key before writing, so the hash does not depend on the
    /// order of the definitions; the leading string and the count are written first.
    /// </summary>
    public Hash256 ConfigurationHash()
    {
        using var bytes = new MemoryStream();
        using var writer = new BinaryWriter(bytes, Encoding.UTF8, leaveOpen: true);
        writer.Write("surface-attachment-policy.v1");
        writer.Write(_items.Count);
        var items = new SurfaceAttachmentDefinition[_items.Count];
        _items.Values.CopyTo(items, 0);
        Array.Sort(items, static (left, right) => StringComparer.Ordinal.Compare(left.ItemKey.Value, right.ItemKey.Value));
        foreach (var item in items)
        {
            writer.Write(item.ItemKey.Value);
            writer.Write((byte)item.Faces);
            writer.Write(item.Range);
        }
        writer.Flush();
        return Hash256.Compute(bytes.ToArray());
    }
}

/// <summary>Factual structure stamped into a face exposed by a removed support.</summary>
public sealed class SurfaceAttachmentObject
{
    /// <summary>
    /// Takes support, target and face from the plan and applies the same checks as the public
    /// constructor.
    /// </summary>
    internal SurfaceAttachmentObject(EntityId id, EntityId owner, ContentKey itemKey, SurfaceAttachmentPlan plan, SurfaceAttachmentDebit debit)
        : this(id, owner, itemKey, plan.Support, plan.Target, plan.Face, debit) { }

    public SurfaceAttachmentObject(
        EntityId id, EntityId owner, ContentKey itemKey, VoxelAddress support, VoxelAddress target,
        VoxelHitFace face, SurfaceAttachmentDebit debit = SurfaceAttachmentDebit.Unknown)
    {
        // The id and owner must both be valid and differ, and the face value must be 0 to 5.
        if (!id.IsValid || !owner.IsValid || id == owner || !itemKey.IsValid || (uint)face > 5u)
            throw new ArgumentException("Invalid attachment identity/face.");
        Id = id; Owner = owner; ItemKey = itemKey; Support = support; Target = target; Face = face;
        // Only debit byte values 0 to 2 are accepted.
        if ((byte)debit > 2) throw new ArgumentOutOfRangeException(nameof(debit));
        Debit = debit;
    }

    public EntityId Id { get; }
    public EntityId Owner { get; }
    public ContentKey ItemKey { get; }
    public VoxelAddress Support { get; }
    public VoxelAddress Target { get; }
    public VoxelHitFace Face { get; }
    public SurfaceAttachmentDebit Debit { get; }
}
