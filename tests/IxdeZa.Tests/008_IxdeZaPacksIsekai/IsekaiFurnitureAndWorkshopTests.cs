using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;

namespace IxdeZa.Tests.PacksIsekai;

public class IsekaiFurnitureAndWorkshopTests
{
    [Fact]
    public void EachFurnitureItemReferencesItsPiecesNorthVoxel()
    {
        // A placeable item binds to the one voxel its declaration references; a furniture piece is
        // placed by its north voxel, which the placement turns to the player's facing.
        FrozenContentRegistry content = new IsekaiWorld().Pack.Content;
        foreach (IsekaiFurnitureContent.Piece piece in IsekaiFurnitureContent.Pieces)
        {
            var voxels = content.GetDeclaration(content.Resolve(piece.Item)).References
                .Where(key => content.TryResolve(key, out var handle) && content.GetDeclaration(handle).Kind == ContentKind.Voxel);
            Assert.Equal(new[] { piece.Voxel(0) }, voxels);
        }
    }

    [Fact]
    public void TheWorkshopSmithStandsBesideTheForge()
    {
        // Without a forge in the workshop the smith's post falls back to the work anchor by the bench.
        Assert.True(IsekaiVillageBlueprints.TryGetWorkSpot("workshop", IsekaiVillageBlueprints.DefaultStyle, BuiltInWorldPackIds.ForgeVoxel,
            out _, out var forge, out _));
        Assert.True(IsekaiVillageBlueprints.TryGetWorkSpot("workshop", IsekaiVillageBlueprints.DefaultStyle, default,
            out _, out var anchor, out _));
        Assert.NotEqual(anchor, forge);
    }
}
