/*
 * Builds the built-in pack's hidden shape content for a fixed material list: stone, brick,
 * sandstone, then one "timber/" entry per BuiltInTimberCatalog species. Family descriptors derive
 * every key of a material from string patterns. HiddenStates turns the generated keys into state
 * descriptors, and CreateHiddenDeclarations hashes each one into a voxel declaration together with
 * its source voxel's asset hash. A behavior signature lists every family key, its item mapping and
 * every fence connection, and its hash goes into every declaration, so changing the material list
 * or any key layout changes them all. A separate catalog folds an attachment policy into the
 * source hashes of two torch items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Packs.BuiltIn;

/// <summary>Built-in hidden shape representations. These are never item definitions.</summary>
public readonly struct BuiltInShapeStateDescriptor
{
    /// <summary>
    /// Only material is null-checked; yaw, mask and stair shape are stored as given, and
    /// HiddenStates only passes yaw 0 to 3 and mask 0 to 15.
    /// </summary>
    public BuiltInShapeStateDescriptor(ContentKey key, ContentKey sourceVoxelKey, string material,
        BuiltInShapeStateKind kind, bool inverted, byte yawQuarterTurns, byte fenceMask,
        BuiltInStairShapeKind stairShape = BuiltInStairShapeKind.Straight)
    {
        Key = key; SourceVoxelKey = sourceVoxelKey;
        Material = material ?? throw new ArgumentNullException(nameof(material));
        Kind = kind; Inverted = inverted; YawQuarterTurns = yawQuarterTurns; FenceMask = fenceMask;
        StairShape = stairShape;
    }
    public ContentKey Key { get; }
    public ContentKey SourceVoxelKey { get; }
    public string Material { get; }
    public BuiltInShapeStateKind Kind { get; }
    public bool Inverted { get; }
    public byte YawQuarterTurns { get; }
    public byte FenceMask { get; }
    public BuiltInStairShapeKind StairShape { get; }
}

/// <summary>
/// Every key comes from string building and ContentKey.Parse alone, so the struct holds nothing but
/// the material and the keys derived from it.
/// </summary>
public readonly struct BuiltInShapeFamilyDescriptor
{
    public BuiltInShapeFamilyDescriptor(string material)
    {
        Material = material ?? throw new ArgumentNullException(nameof(material));
        Block = Key(material, "block"); Slab = Key(material, "slab");
        SlabTop = Key(material, "slab_top");
        // Unlike the other fields, SlabMerged skips Key and ShapeToken and sits under the same
        // "state/" segment as the generated state keys.
        SlabMerged = ContentKey.Parse("built_in:voxel/" + material + "/state/slab_merged");
        Stairs = Key(material, "stairs");
        StairsTop = Key(material, "stairs_top");
        Fence = Key(material, "fence"); Wall = Key(material, "wall");
        SlabItem = ItemKey(material, "slab"); StairsItem = ItemKey(material, "stairs");
        FenceItem = ItemKey(material, "fence"); WallItem = ItemKey(material, "wall");
    }
    public string Material { get; }
    public ContentKey Block { get; }
    public ContentKey Slab { get; }
    public ContentKey SlabTop { get; }
    public ContentKey SlabMerged { get; }
    public ContentKey Stairs { get; }
    public ContentKey StairsTop { get; }
    public ContentKey Fence { get; }
    public ContentKey Wall { get; }
    public ContentKey SlabItem { get; }
    public ContentKey StairsItem { get; }
    public ContentKey FenceItem { get; }
    public ContentKey WallItem { get; }

    public ContentKey StairState(bool inverted, int yawQuarterTurns) =>
        StairState(BuiltInStairShapeKind.Straight, inverted, yawQuarterTurns);
    /// <summary>
    /// Straight stairs at yaw 0 return the authored Stairs or StairsTop key, so only other yaws and
    /// the non-straight shapes get a generated key. Example: material "stone", InnerLeft, inverted,
    /// yaw 2 gives built_in:voxel/stone/state/stairs_inner_left_top_yaw_2; Straight, not inverted,
    /// yaw 1 gives built_in:voxel/stone/state/stairs_bottom_yaw_1.
    /// </summary>
    public ContentKey StairState(BuiltInStairShapeKind shape, bool inverted, int yawQuarterTurns)
    {
        if (yawQuarterTurns is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(yawQuarterTurns));
        if (shape is < BuiltInStairShapeKind.Straight or > BuiltInStairShapeKind.OuterRight) throw new ArgumentOutOfRangeException(nameof(shape));
        if (shape == BuiltInStairShapeKind.Straight)
        {
            if (yawQuarterTurns == 0) return inverted ? StairsTop : Stairs;
            return ContentKey.Parse("built_in:voxel/" + Material + "/state/stairs_" + (inverted ? "top" : "bottom") + "_yaw_" + yawQuarterTurns.ToString());
        }
        return ContentKey.Parse("built_in:voxel/" + Material + "/state/stairs_" + StairShapeToken(shape) + "_" +
            (inverted ? "top" : "bottom") + "_yaw_" + yawQuarterTurns.ToString());
    }
    /// <summary>
    /// Mask 0 returns the base Fence key; other masks are zero-padded to two digits, so mask 5
    /// gives .../state/fence_mask_05 and mask 12 gives .../state/fence_mask_12. WallState follows
    /// the same scheme with wall_mask_.
    /// </summary>
    public ContentKey FenceState(int mask)
    {
        if (mask is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(mask));
        return mask == 0 ? Fence : ContentKey.Parse("built_in:voxel/" + Material + "/state/fence_mask_" + mask.ToString("D2"));
    }
    public ContentKey WallState(int mask)
    {
        if (mask is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(mask));
        return mask == 0 ? Wall : ContentKey.Parse("built_in:voxel/" + Material + "/state/wall_mask_" + mask.ToString("D2"));
    }
    /// <summary>
    /// The shape segment comes from BuiltInTimberCatalog.ShapeToken, which also receives the
    /// material; ItemKey uses the same token under built_in:item/ instead of built_in:voxel/.
    /// </summary>
    public static ContentKey Key(string material, string shape) => ContentKey.Parse("built_in:voxel/" + material + "/" + BuiltInTimberCatalog.ShapeToken(material, shape));
    public static ContentKey ItemKey(string material, string shape) => ContentKey.Parse("built_in:item/" + material + "/" + BuiltInTimberCatalog.ShapeToken(material, shape));

    /// <summary>
    /// Straight has no token and falls to the throwing arm, so StairState must handle Straight
    /// before calling this.
    /// </summary>
    private static string StairShapeToken(BuiltInStairShapeKind shape) => shape switch
    {
        BuiltInStairShapeKind.InnerLeft => "inner_left",
        BuiltInStairShapeKind.InnerRight => "inner_right",
        BuiltInStairShapeKind.OuterLeft => "outer_left",
        BuiltInStairShapeKind.OuterRight => "outer_right",
        _ => throw new ArgumentOutOfRangeException(nameof(shape))
    };
}

public static class BuiltInShapeContentCatalog
{
    public const string Schema = "built_in.shape-state.v6";
    private static readonly string[] MaterialNames = CreateMaterialNames();
    public static IReadOnlyList<string> Materials { get; } = Array.AsReadOnly(MaterialNames);

    /// <summary>
    /// Fixed materials come first and timber species follow in catalog order; Families,
    /// FenceConnections and the behavior signature all walk this order, so reordering changes the
    /// behavior hash.
    /// </summary>
    private static string[] CreateMaterialNames()
    {
        IReadOnlyList<string> species = BuiltInTimberCatalog.Species;
        string[] values = new string[3 + species.Count];
        values[0] = "stone"; values[1] = "brick"; values[2] = "sandstone";
        for (int i = 0; i < species.Count; i++) values[3 + i] = "timber/" + species[i];
        return values;
    }

    public static IEnumerable<BuiltInShapeFamilyDescriptor> Families()
    {
        for (int i = 0; i < MaterialNames.Length; i++) yield return new BuiltInShapeFamilyDescriptor(MaterialNames[i]);
    }

    /// <summary>
    /// For each family, yields one merged slab sourced from Block, then straight stairs at yaw 1 to
    /// 3 for both inversions, then every non-straight shape at yaw 0 to 3 for both inversions, then
    /// fence and wall masks 1 to 15. Stair states are sourced from Stairs or StairsTop. Straight
    /// yaw 0 and mask 0 are skipped because they resolve to the authored base keys.
    /// </summary>
    public static IEnumerable<BuiltInShapeStateDescriptor> HiddenStates()
    {
        foreach (BuiltInShapeFamilyDescriptor family in Families())
        {
            yield return new BuiltInShapeStateDescriptor(family.SlabMerged, family.Block, family.Material,
                BuiltInShapeStateKind.SlabMerged, false, 0, 0);
            for (int inverted = 0; inverted <= 1; inverted++)
                for (int yaw = 1; yaw <= 3; yaw++)
                {
                    yield return new BuiltInShapeStateDescriptor(family.StairState(inverted != 0, yaw), inverted != 0 ? family.StairsTop : family.Stairs,
                        family.Material, BuiltInShapeStateKind.Stair, inverted != 0, (byte)yaw, 0);
                }
            for (int shape = (int)BuiltInStairShapeKind.InnerLeft; shape <= (int)BuiltInStairShapeKind.OuterRight; shape++)
                for (int inverted = 0; inverted <= 1; inverted++)
                    for (int yaw = 0; yaw <= 3; yaw++)
                    {
                        BuiltInStairShapeKind stairShape = (BuiltInStairShapeKind)(byte)shape;
                        yield return new BuiltInShapeStateDescriptor(family.StairState(stairShape, inverted != 0, yaw),
                            inverted != 0 ? family.StairsTop : family.Stairs, family.Material, BuiltInShapeStateKind.Stair,
                            inverted != 0, (byte)yaw, 0, stairShape);
                    }
            for (int mask = 1; mask <= 15; mask++)
                yield return new BuiltInShapeStateDescriptor(family.FenceState(mask), family.Fence, family.Material,
                    BuiltInShapeStateKind.Fence, false, 0, (byte)mask);
            for (int mask = 1; mask <= 15; mask++)
                yield return new BuiltInShapeStateDescriptor(family.WallState(mask), family.Wall, family.Material,
                    BuiltInShapeStateKind.Wall, false, 0, (byte)mask);
        }
    }

    /// <summary>
    /// As an iterator, the null check, the asset index and the behavior hash run only when
    /// enumeration starts. Duplicate asset keys make Dictionary.Add throw, and a state whose source
    /// voxel has no asset throws InvalidOperationException.
    /// </summary>
    public static IEnumerable<ContentDeclaration> CreateHiddenDeclarations(IReadOnlyList<BuiltInAssetEntry> assets)
    {
        if (assets is null) throw new ArgumentNullException(nameof(assets));
        Dictionary<ContentKey, BuiltInAssetEntry> byKey = new(assets.Count);
        for (int i = 0; i < assets.Count; i++) byKey.Add(assets[i].Key, assets[i]);
        Hash256 behaviorHash = Hash256.Compute(Encoding.UTF8.GetBytes(CreateBehaviorSignature()));
        foreach (BuiltInShapeStateDescriptor state in HiddenStates())
        {
            if (!byKey.TryGetValue(state.SourceVoxelKey, out BuiltInAssetEntry source))
                throw new InvalidOperationException("Shape state source voxel is missing: " + state.SourceVoxelKey);
            // Fields are joined with '|'. The bool prints as True or False, and the kind and stair
            // shape print as byte values. A change to the source asset's hash changes only the
            // states built on that voxel.
            string signature = "built_in.shape-state.v6|" + behaviorHash + "|" + state.Key.Value + "|" +
                source.SourceHash + "|" + (byte)state.Kind + "|" + state.Inverted + "|" +
                state.YawQuarterTurns + "|" + state.FenceMask + "|" + (byte)state.StairShape;
            // No references are declared; the link to the source voxel exists only through the
            // hashed signature.
            yield return new ContentDeclaration(state.Key, ContentKind.Voxel, (ushort)1,
                Hash256.Compute(Encoding.UTF8.GetBytes(signature)), Array.Empty<ContentKey>());
        }
    }

    /// <summary>
    /// For n materials, yields n(n+1)/2 block pairs, with each unordered pair once and each block
    /// paired with itself. It also yields n*n pairs joining every block to every family's merged
    /// slab, its own included. With 3 materials that is 6 + 9 = 15 pairs.
    /// </summary>
    public static IEnumerable<KeyValuePair<ContentKey, ContentKey>> FenceConnections()
    {
        BuiltInShapeFamilyDescriptor[] families = new BuiltInShapeFamilyDescriptor[MaterialNames.Length];
        for (int i = 0; i < MaterialNames.Length; i++) families[i] = new(MaterialNames[i]);
        for (int i = 0; i < families.Length; i++)
        {
            for (int compatible = i; compatible < families.Length; compatible++)
                yield return new KeyValuePair<ContentKey, ContentKey>(families[i].Block, families[compatible].Block);
            foreach (BuiltInShapeFamilyDescriptor target in families)
                yield return new KeyValuePair<ContentKey, ContentKey>(families[i].Block, target.SlabMerged);
        }
    }

    /// <summary>
    /// After the fixed convention text, each family contributes its block key alone and then each
    /// slab, stair, fence and wall key with its item key and a count. The count is 2 for the merged
    /// slab and 1 for the rest. Unlike HiddenStates, this covers yaw 0 stairs and mask 0, so the
    /// base keys are listed too, and every fence connection follows at the end.
    /// </summary>
    private static string CreateBehaviorSignature()
    {
        StringBuilder builder = new(Schema);
        builder.Append("|native-grid=16;half-midpoint=8;top=lower;bottom=upper;yaw=+z,+x,-z,-x;")
            .Append("stair-shapes=straight,inner-left,inner-right,outer-left,outer-right;")
            .Append("fence-mask=-x,+x,-z,+z;wall-mask=-x,+x,-z,+z;wall-height=16;wall-thickness=4");
        foreach (BuiltInShapeFamilyDescriptor family in Families())
        {
            builder.Append('|').Append(family.Block.Value);
            builder.Append('|').Append(family.Slab.Value).Append('>').Append(family.SlabItem.Value).Append(":1");
            builder.Append('|').Append(family.SlabTop.Value).Append('>').Append(family.SlabItem.Value).Append(":1");
            builder.Append('|').Append(family.SlabMerged.Value).Append('>').Append(family.SlabItem.Value).Append(":2");
            for (int shape = 0; shape <= (int)BuiltInStairShapeKind.OuterRight; shape++)
                for (int inverted = 0; inverted <= 1; inverted++)
                    for (int yaw = 0; yaw <= 3; yaw++)
                        builder.Append('|').Append(family.StairState((BuiltInStairShapeKind)(byte)shape, inverted != 0, yaw).Value)
                            .Append('>').Append(family.StairsItem.Value).Append(":1");
            for (int mask = 0; mask <= 15; mask++) builder.Append('|').Append(family.FenceState(mask).Value).Append('>').Append(family.FenceItem.Value).Append(":1");
            for (int mask = 0; mask <= 15; mask++) builder.Append('|').Append(family.WallState(mask).Value).Append('>').Append(family.WallItem.Value).Append(":1");
        }
        foreach (KeyValuePair<ContentKey, ContentKey> connection in FenceConnections())
            builder.Append('|').Append(connection.Key.Value).Append("<->").Append(connection.Value.Value);
        return builder.ToString();
    }

    /// <summary>
    /// True only for the exact text built_in:voxel/&lt;material&gt;/slab_top or
    /// built_in:voxel/&lt;material&gt;/stairs_top for a listed material, compared ordinally and
    /// without ShapeToken. Example: built_in:voxel/brick/slab_top is true, while
    /// built_in:voxel/brick/state/slab_merged and any key outside built_in:voxel/ are false.
    /// </summary>
    public static bool IsInternalAuthoredVoxel(ContentKey key)
    {
        string value = key.Value;
        if (!value.StartsWith("built_in:voxel/", StringComparison.Ordinal)) return false;
        for (int i = 0; i < MaterialNames.Length; i++)
        {
            string prefix = "built_in:voxel/" + MaterialNames[i] + "/";
            if (value == prefix + "slab_top" || value == prefix + "stairs_top") return true;
        }
        return false;
    }
}

/// <summary>
/// These policy values are constants, but they enter the source hash of each listed item, so
/// editing any of them changes those hashes.
/// </summary>
public static class BuiltInSurfaceAttachmentCatalog
{
    public const double Range = 5.0d;
    public static bool AllowFloor => true;
    public static bool AllowWalls => true;
    public static bool AllowCeiling => false;

    public static IReadOnlyList<ContentKey> Items { get; } = Array.AsReadOnly(new[]
    {
        ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/torch/torch"),
        ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/torch/torch_red")
    });

    /// <summary>
    /// Keys not in Items get the asset hash back unchanged. For a listed key, the writer serializes
    /// a version tag as a length-prefixed string, then the asset hash bytes, the key, Range as a
    /// double and the three flags; the hash of those bytes becomes the source hash.
    /// </summary>
    public static Hash256 ComputeSourceHash(ContentKey key, Hash256 assetHash)
    {
        bool hasAttachmentPolicy = false;
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i] == key) { hasAttachmentPolicy = true; break; }
        }
        if (!hasAttachmentPolicy) return assetHash;
        using MemoryStream stream = new();
        // leaveOpen keeps the stream usable once the writer is disposed, and Flush runs before
        // ToArray so no buffered bytes are lost.
        using (BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write("built-in-attachment-policy.v1"); writer.Write(assetHash.ToByteArray());
            writer.Write(key.Value); writer.Write(Range); writer.Write(AllowFloor);
            writer.Write(AllowWalls); writer.Write(AllowCeiling); writer.Flush();
            return Hash256.Compute(stream.ToArray());
        }
    }
}
