/*
 * Activates the Basic built-in pack against a sample voxel hash and asks the world selection for a
 * multi-dimension archive of a new world. The archive must hold exactly two dimensions, and each
 * must carry valid generation provenance and a header whose schema version is generation-aware.
 */
using System;
using System.Text;
using IxdeZa.Bootstrap;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Packs.BuiltIn;
using Xunit;

namespace IxdeZa.Tests.BuiltIn;

public sealed class NewWorldArchiveTests
{
    [Fact]
    public void ANewBasicWorldArchivesBothDimensionsWithTheirProvenance()
    {
        // The sample voxel's source hash as the world selection computes it from its data file.
        var hash = Hash256.Compute(Encoding.UTF8.GetBytes("Worlds/DefaultWorld/Voxels/SampleVoxel|SampleVoxel"));
        var active = BuiltInWorldPackFactory.Activate(IxdeZaBuiltInPack.Basic, hash);

        Assert.True(IxdeZaWorldSelection.TryCreateMultiDimensionArchive(
            new WorldId(Guid.NewGuid()), new EntityId(1), active, out WorldDimensionSaveImage archive));

        // A third dimension, or a lost one, fails here before any per-dimension check runs.
        Assert.Equal(2, archive.Dimensions.Count);
        foreach (WorldDimensionSnapshot dimension in archive.Dimensions)
            Assert.True(dimension.GenerationProvenance.IsValid && WorldSaveHeader.IsGenerationAwareSchema(dimension.Header.SchemaVersion));
    }
}
