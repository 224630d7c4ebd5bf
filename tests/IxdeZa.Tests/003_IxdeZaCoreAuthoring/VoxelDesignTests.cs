/*
 * Checks voxel design documents from start to finish. A builder takes cells in local order, and
 * Complete turns them into a document with a palette and per-cell include and empty flags.
 * VoxelDesignCodec encodes that document to bytes and decodes it back with the same digest. The
 * second test covers what is refused: a bad yaw, an unfinished builder, corrupted or zero-filled
 * bytes, and a document whose cell sits on a slot marked empty.
 */
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using Xunit;

namespace IxdeZa.Tests.Authoring;

public class VoxelDesignTests
{
    static readonly ContentKey Stone = ContentKey.Parse("t:stone"), Brick = ContentKey.Parse("t:brick");
    static readonly ContentKey[] Packs = { ContentKey.Parse("t:pack") };

    /// <summary>
    /// Every test starts from a fresh builder with the same name, category, points and packs, and
    /// appends four cells before completing it.
    /// </summary>
    static VoxelDesignDocumentBuilder Builder() =>
        new("hut", "houses", new VoxelDesignPoint(10, 0, 10), new VoxelDesignPoint(2, 1, 2), new VoxelDesignPoint(10, 0, 10), Packs);

    [Fact]
    public void ABuiltDesignEncodesAndDecodesToTheSameDocument()
    {
        var builder = Builder();
        // Cells go in local order: x first, then y, then z.
        builder.AppendCell(Brick, 200, 10, 10, 255, 1);
        // Empty and excluded slots differ. The empty slot stays included and is flagged empty,
        // while the excluded slot is neither, as the IncludedCells and EmptyCells asserts show.
        builder.AppendEmpty();
        builder.AppendExcluded();
        builder.AppendCell(Stone, 90, 90, 90, 255, 0);
        var design = builder.Complete();
        // Each voxel appears once in the palette, in the order it was first appended.
        Assert.Equal(new[] { Brick, Stone }, design.Palette);
        Assert.Equal(new[] { true, true, false, true }, design.IncludedCells);

        var decoded = VoxelDesignCodec.Decode(VoxelDesignCodec.Encode(design));
        Assert.Equal(design.Digest, decoded.Digest);
        Assert.Equal("hut", decoded.Name);
        Assert.Equal(new[] { false, true, false, false }, decoded.EmptyCells);
        Assert.Equal(new[] { Brick, Stone }, decoded.Cells.Select(cell => cell.Voxel));
        // Decoded cells skip empty and excluded slots, so Cells[1] is the stone appended fourth.
        // With x varying first over two values, index 3 lands at x 1, z 1.
        Assert.Equal(1, decoded.Cells[1].Local.Z);
        Assert.Equal(1, decoded.Cells[0].Yaw);
        Assert.Equal(design.IncludedCells, decoded.IncludedCells);
        // Renaming keeps the cells and changes the digest.
        Assert.NotEqual(design.Digest, design.WithMetadata("shed", "houses").Digest);
    }

    [Fact]
    public void MalformedDesignsAreRefused()
    {
        var builder = Builder();
        builder.AppendCell(Stone, 1, 2, 3, 255, 0);
        // A yaw of 4 is refused. That leaves the builder with one accepted cell out of four, so
        // Complete throws.
        Assert.Throws<VoxelDesignValidationException>(() => builder.AppendCell(Stone, 1, 2, 3, 255, 4));
        Assert.Throws<InvalidOperationException>(() => builder.Complete());

        var full = Builder();
        for (var index = 0; index < 4; index++) full.AppendCell(Stone, 1, 2, 3, 255, 0);
        var encoded = VoxelDesignCodec.Encode(full.Complete());
        // Flipping one bit of the encoded bytes must make decoding fail on the digest check
        // instead of producing a changed design.
        encoded[20] ^= 1;
        Assert.Contains("digest", Assert.Throws<VoxelDesignValidationException>(() => VoxelDesignCodec.Decode(encoded)).Message);
        // A zero-filled 50-byte buffer is refused as well.
        Assert.Throws<VoxelDesignValidationException>(() => VoxelDesignCodec.Decode(new byte[50]));

        // A cell must not sit on a cell marked empty.
        var cell = new VoxelDesignCell(new VoxelDesignPoint(0, 0, 0), Stone, 1, 2, 3, 255, 0);
        Assert.Throws<VoxelDesignValidationException>(() => new VoxelDesignDocument("hut", "houses",
            new VoxelDesignPoint(0, 0, 0), new VoxelDesignPoint(1, 1, 1), new VoxelDesignPoint(0, 0, 0),
            Packs, new[] { Stone }, new[] { cell }, new[] { true }));
    }
}
