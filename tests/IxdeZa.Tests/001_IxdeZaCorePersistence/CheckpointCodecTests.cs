/*
 * Round-trips household and character appearance checkpoints through their codecs, and checks that
 * damaged bytes and duplicate actors are refused.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class HouseholdAndAppearanceCodecTests
{
    [Fact]
    public void AHouseholdRespawnAnchorRoundTrips()
    {
        var anchor = new RespawnAnchorSaveState(ContentKey.Parse("test:overworld"),
            new VoxelAddress(new ChunkCoord(-3, 1, 4), 77), ContentKey.Parse("test:bed"));
        // The first argument is the chunk edge, and null containers decode as null rather than as
        // an empty set.
        byte[] bytes = HouseholdCheckpointCodec.Encode(new HouseholdCheckpoint(16, null, anchor));

        HouseholdCheckpoint decoded = HouseholdCheckpointCodec.Decode(bytes);
        Assert.Equal(16, decoded.ChunkEdge);
        Assert.Null(decoded.Containers);
        Assert.Equal(anchor.Dimension, decoded.Respawn.Dimension);
        Assert.Equal(anchor.Anchor, decoded.Respawn.Anchor);
        Assert.Equal(anchor.AnchorVoxel, decoded.Respawn.AnchorVoxel);
        // A default anchor survives encoding as a respawn that is not valid.
        Assert.False(HouseholdCheckpointCodec.Decode(HouseholdCheckpointCodec.Encode(new HouseholdCheckpoint(16, null, default))).Respawn.IsValid);

        // Flipping a single bit of the encoding must make Decode throw, so damage is detected.
        bytes[12] ^= 1;
        Assert.Throws<InvalidDataException>(() => HouseholdCheckpointCodec.Decode(bytes));
    }

    [Fact]
    public void AppearancesRoundTripSortedAndRefuseDamage()
    {
        var dna = new CharacterDna(0xABCDEF, CharacterSex.Female, CharacterAge.Adult, 3, 1650, 2, 4, 1, 5, 6, 70);
        // other differs from dna only in height, so the two entries can be told apart after
        // decoding.
        var other = dna.With(heightMillimeters: 1800);
        var checkpoint = new CharacterAppearanceCheckpoint(new[]
        {
            new CharacterAppearanceSaveState(new EntityId(9), dna),
            new CharacterAppearanceSaveState(new EntityId(2), other),
        });
        byte[] bytes = CharacterAppearanceCheckpointCodec.Encode(checkpoint);
        CharacterAppearanceCheckpoint decoded = CharacterAppearanceCheckpointCodec.Decode(bytes);
        // Actors given as 9 then 2 come back sorted with 2 first, and lookup by id either finds an
        // entry or returns false.
        Assert.Equal(new EntityId(2), decoded.Actors[0].Actor);
        Assert.True(decoded.TryGet(new EntityId(9), out CharacterDna back));
        Assert.Equal(dna, back);
        Assert.False(decoded.TryGet(new EntityId(3), out _));

        // Dropping the last byte must make decoding fail, and two entries for one actor are
        // refused when the checkpoint is built.
        Assert.Throws<InvalidDataException>(() => CharacterAppearanceCheckpointCodec.Decode(bytes[..^1]));
        Assert.Throws<ArgumentException>(() => new CharacterAppearanceCheckpoint(new[]
        {
            new CharacterAppearanceSaveState(new EntityId(2), dna),
            new CharacterAppearanceSaveState(new EntityId(2), other),
        }));
    }
}
