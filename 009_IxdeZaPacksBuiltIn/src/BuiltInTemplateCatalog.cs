/*
 * Defines built-in voxel templates. Cells check their own state, and a row validates limits and
 * positions, sorts the cells into a fixed order and derives footprint and source hashes from them.
 * Declaration produces the registered content, and Resolve later demands a frozen declaration with
 * the same kind, source hash and sorted references before turning stored keys into registry
 * handles. As a result, any change to the cells, range or blueprint consumption makes previously
 * frozen content fail to resolve.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Packs.BuiltIn;

public readonly struct BuiltInTemplateCell
{
    /// <summary>
    /// Yaw is checked through a uint cast, so negative values fail too. A cell is either solid,
    /// with valid voxel and material keys, or empty, with neither key, yaw 0, rgba uint.MaxValue
    /// and no foundation.
    /// </summary>
    public BuiltInTemplateCell(int x, int y, int z, ContentKey voxel, ContentKey material, int yaw, uint rgba, bool foundation)
    {
        if ((uint)yaw > 3u) throw new ArgumentOutOfRangeException(nameof(yaw));
        if (voxel.IsValid != material.IsValid || (!voxel.IsValid && (yaw != 0 || rgba != uint.MaxValue || foundation)))
            throw new ArgumentException("Template cells require explicit material for solids and canonical empty state.");
        X = x; Y = y; Z = z; Voxel = voxel; Material = material; Yaw = (byte)yaw; Rgba = rgba; Foundation = foundation;
    }
    public int X { get; }
    public int Y { get; }
    public int Z { get; }
    public ContentKey Voxel { get; }
    public ContentKey Material { get; }
    public byte Yaw { get; }
    public uint Rgba { get; }
    public bool Foundation { get; }
}

public sealed class BuiltInTemplateRow
{
    private readonly Hash256 _sourceHash;
    public BuiltInTemplateRow(ContentKey key, ContentKey item, Hash256 modelHash, int sizeX,
        int sizeY, int sizeZ, int offsetX, int offsetY, int offsetZ, bool fitToTerrain,
        bool replaceTerrain, int foundationDepth, int maxCells, double range, double buildDuration,
        IEnumerable<BuiltInTemplateCell> cells)
    {
        if (!key.IsValid || !item.IsValid || key == item || modelHash.IsZero) throw new ArgumentException("Stable template/item and source identities required.");
        // An out-of-range size on any axis is reported under sizeX.
        if (sizeX is < 1 or > 256 || sizeY is < 1 or > 256 || sizeZ is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(sizeX));
        // Templates that do not fit terrain must pass a foundation depth of 0.
        if (foundationDepth is < 0 or > 128 || (!fitToTerrain && foundationDepth != 0)) throw new ArgumentOutOfRangeException(nameof(foundationDepth));
        if (maxCells is < 1 or > 65_536) throw new ArgumentOutOfRangeException(nameof(maxCells));
        if (double.IsNaN(range) || double.IsInfinity(range) || range <= 0.0d || range > 128.0d) throw new ArgumentOutOfRangeException(nameof(range));
        if (double.IsNaN(buildDuration) || double.IsInfinity(buildDuration) || buildDuration < 0.0d || buildDuration > 300.0d) throw new ArgumentOutOfRangeException(nameof(buildDuration));
        if (cells is null) throw new ArgumentNullException(nameof(cells));
        List<BuiltInTemplateCell> copy = new();
        HashSet<(int X, int Y, int Z)> positions = new();
        Dictionary<(int X, int Z), int> baseY = new();
        foreach (BuiltInTemplateCell cell in cells)
        {
            // Checked before adding, so exactly maxCells cells are accepted and one more throws.
            if (copy.Count == maxCells || !positions.Add((cell.X, cell.Y, cell.Z)))
                throw new ArgumentException("Template is oversized or contains duplicate positions.");
            // X and Z are centred by half the size, rounded down, and Y is measured from offsetY;
            // long arithmetic keeps extreme ints from overflowing. Example: sizeX 5 with offsetX 0
            // accepts X from -2 to 2, and sizeY 4 with offsetY 1 accepts Y from 1 to 4.
            long mappedX = (long)cell.X + sizeX / 2 - offsetX, mappedY = (long)cell.Y - offsetY, mappedZ = (long)cell.Z + sizeZ / 2 - offsetZ;
            if (mappedX < 0 || mappedX >= sizeX || mappedY < 0 || mappedY >= sizeY || mappedZ < 0 || mappedZ >= sizeZ)
                throw new ArgumentException("Cell lies outside its authored model dimensions/offset.");
            // A default(BuiltInTemplateCell) skips the cell constructor, so the cell state rules
            // are checked again here.
            if (cell.Voxel.IsValid != cell.Material.IsValid ||
                (!cell.Voxel.IsValid && (cell.Yaw != 0 || cell.Rgba != uint.MaxValue || cell.Foundation)))
                throw new ArgumentException("Invalid template cell state.");
            // Foundation cells must sit on the base layer, Y equal to offsetY, of a
            // terrain-fitting template.
            if (cell.Foundation && (!fitToTerrain || cell.Y != offsetY)) throw new ArgumentException("Only authored base cells may extend foundations.");
            (int X, int Z) column = (cell.X, cell.Z);
            // baseY keeps the lowest Y per (X, Z) column for the foundation check after the loop.
            if (!baseY.TryGetValue(column, out int lowestY) || cell.Y < lowestY) baseY[column] = cell.Y;
            copy.Add(cell);
        }
        if (copy.Count == 0) throw new ArgumentException("Template has no explicit cells.");
        foreach (BuiltInTemplateCell cell in copy)
            if (cell.Foundation && cell.Y != baseY[(cell.X, cell.Z)]) throw new ArgumentException("Foundation would intersect the explicit mask.");
        Key = key; Item = item; ModelHash = modelHash; SizeX = sizeX; SizeY = sizeY; SizeZ = sizeZ;
        OffsetX = offsetX; OffsetY = offsetY; OffsetZ = offsetZ; FitToTerrain = fitToTerrain;
        ReplaceTerrain = replaceTerrain; FoundationDepth = foundationDepth;
        MaxCells = maxCells; Range = range; BuildDuration = buildDuration;
        BuiltInTemplateCell[] sorted = copy.ToArray();
        // Cells are sorted by Y, then Z, then X, so the stored order, the encoded footprint and
        // its hash do not depend on input order.
        Array.Sort(sorted, (a, b) => { int cmp = a.Y.CompareTo(b.Y); if (cmp != 0) return cmp; cmp = a.Z.CompareTo(b.Z); return cmp != 0 ? cmp : a.X.CompareTo(b.X); });
        Cells = Array.AsReadOnly(sorted);
        // Encode receives this, so every property is assigned before it runs. The source hash then
        // combines the footprint hash with Range and ConsumeBlueprint.
        FootprintSourceHash = Hash256.Compute(BuiltInTemplateCodec.Encode(this));
        _sourceHash = VoxelTemplateUseDefinition.ComputeSourceHash(FootprintSourceHash, Range, ConsumeBlueprint);
    }

    public ContentKey Key { get; }
    public ContentKey Item { get; }
    public Hash256 ModelHash { get; }
    public int SizeX { get; }
    public int SizeY { get; }
    public int SizeZ { get; }
    public int OffsetX { get; }
    public int OffsetY { get; }
    public int OffsetZ { get; }
    public bool FitToTerrain { get; }
    public bool ReplaceTerrain { get; }
    public int FoundationDepth { get; }
    public int MaxCells { get; }
    public double Range { get; }
    public double BuildDuration { get; }
    public IReadOnlyList<BuiltInTemplateCell> Cells { get; }
    public Hash256 SourceHash => _sourceHash;
    public Hash256 FootprintSourceHash { get; }
    public bool ConsumeBlueprint => true;

    public VoxelTemplateUseDefinition ResolveUse(FrozenContentRegistry content) =>
        new(Key, Item, FootprintSourceHash, Range, ConsumeBlueprint, Resolve(content));

    /// <summary>
    /// Builds a new array on each access from the distinct voxel and material keys of solid cells
    /// plus Item. It is sorted ordinally by key text, so Declaration and the ordered comparison in
    /// Resolve see a stable order.
    /// </summary>
    public ContentKey[] References
    {
        get
        {
            HashSet<ContentKey> references = new();
            for (int i = 0; i < Cells.Count; i++)
            {
                BuiltInTemplateCell cell = Cells[i];
                if (!cell.Voxel.IsValid) continue;
                references.Add(cell.Voxel); references.Add(cell.Material);
            }
            references.Add(Item);
            ContentKey[] values = new ContentKey[references.Count];
            references.CopyTo(values);
            Array.Sort(values, (a, b) => StringComparer.Ordinal.Compare(a.Value, b.Value));
            return values;
        }
    }
    public ContentDeclaration Declaration() => new(Key, ContentKind.CustomAdapter, 1, SourceHash, References);

    /// <summary>
    /// Hashes a versioned text of the native hash and this template's SourceHash, so the item's
    /// hash changes whenever the template's hash does.
    /// </summary>
    public Hash256 ItemSourceHash(Hash256 nativeHash) =>
        Hash256.Compute(System.Text.Encoding.UTF8.GetBytes("ixdeza.template.item.v1|" + nativeHash.ToString() + "|" + SourceHash.ToString()));

    /// <summary>
    /// Throws unless the frozen declaration for Key is a CustomAdapter with this SourceHash and
    /// identical references in identical order, and unless Item resolves to item content. Cells
    /// keep their sorted order. Empty cells become VoxelValue.Empty with yaw 0, rgba uint.MaxValue
    /// and a default material handle.
    /// </summary>
    public FrozenVoxelTemplateDefinition Resolve(FrozenContentRegistry content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        ContentDeclaration declaration = content.GetDeclaration(content.Resolve(Key));
        ContentKey[] expectedReferences = References;
        if (declaration.Kind != ContentKind.CustomAdapter || declaration.SourceHash != SourceHash ||
            !ContentKeysEqual(declaration.References, expectedReferences))
            throw new InvalidOperationException("Frozen template provenance does not match the baked profile.");
        if (content.GetDeclaration(content.Resolve(Item)).Kind != ContentKind.Item)
            throw new InvalidOperationException("Template blueprint is not item content.");
        VoxelTemplateCell[] resolved = new VoxelTemplateCell[Cells.Count];
        for (int i = 0; i < Cells.Count; i++)
        {
            BuiltInTemplateCell cell = Cells[i];
            VoxelTemplateState state = cell.Voxel.IsValid
                ? new VoxelTemplateState(new VoxelValue(content.Resolve(cell.Voxel)), cell.Yaw, cell.Rgba)
                : new VoxelTemplateState(VoxelValue.Empty, 0, uint.MaxValue);
            resolved[i] = new VoxelTemplateCell(cell.X, cell.Y, cell.Z, state,
                cell.Material.IsValid ? content.Resolve(cell.Material) : default, cell.Foundation);
        }
        return new FrozenVoxelTemplateDefinition(content, resolved, FoundationDepth, ReplaceTerrain, MaxCells);
    }

    /// <summary>
    /// The comparison is order-sensitive, so equal sets in a different order compare unequal; this
    /// relies on References being sorted.
    /// </summary>
    private static bool ContentKeysEqual(IReadOnlyList<ContentKey> left, ContentKey[] right)
    {
        if (left.Count != right.Length) return false;
        for (int i = 0; i < right.Length; i++) if (left[i] != right[i]) return false;
        return true;
    }
}
