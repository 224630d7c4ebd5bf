/*
 * Checks falling-block simulation in one 16-cell chunk. Two sand blocks are allowed to slide
 * diagonally, and both can reach the same one-cell hole in a single simulation pass. The authority
 * returns writes instead of changing the backend, so the test commits them one at a time and then
 * counts the sand left in the area around the hole.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class FallingBlockSlideCollisionTests
{
    static readonly ChunkCoord Chunk = new(0, 0, 0);
    static readonly VoxelGridLayout Layout = new(16);
    /// <summary>
    /// Turns local x, y, z coordinates in the one test chunk into a voxel address.
    /// </summary>
    static VoxelAddress At(int x, int y, int z) => Layout.FromCoordinates(Chunk, x, y, z);

    [Fact]
    public void TwoSandBlocksSlidingIntoOneHoleBothSurvive()
    {
        var pack = TestPack.Enable(TestPack.Declare("voxel/stone", ContentKind.Voxel), TestPack.Declare("voxel/sand", ContentKind.Voxel));
        var stone = new VoxelValue(pack.Handle("voxel/stone"));
        var sand = pack.Handle("voxel/sand");
        var backend = new InMemoryVoxelBackend();
        // A one-cell hole at (4, 1, 4) between two sand blocks resting on stone.
        backend.Commit(Chunk, new[] { new VoxelWrite(At(3, 1, 4), stone), new VoxelWrite(At(5, 1, 4), stone), new VoxelWrite(At(6, 1, 4), stone),
            new VoxelWrite(At(4, 0, 4), stone), new VoxelWrite(At(3, 2, 4), new VoxelValue(sand)), new VoxelWrite(At(5, 2, 4), new VoxelValue(sand)) });
        // Only sand falls, and diagonal sliding lets each block reach the hole beside it.
        var dynamics = new VoxelDynamicSimulationAuthority(Layout, backend, fallingRules: new[] { new FallingBlockRule(sand, allowDiagonalSlide: true) });

        // Both sand blocks are simulated in one call. Their writes can target the same hole, so
        // both must come out of the same pass.
        dynamics.SimulateCandidates(new[] { At(3, 2, 4), At(5, 2, 4) }, out var writes);
        foreach (var write in writes) backend.Commit(Chunk, new[] { write });
        int sandLeft = 0;
        for (int x = 3; x <= 5; x++)
            for (int y = 1; y <= 2; y++)
                if (backend.TryRead(At(x, y, 4), out var value) && value.Content == sand) sandLeft++;
        // Two sand blocks are expected: neither write may overwrite the other and destroy one
        // block.
        Assert.Equal(2, sandLeft);
    }
}
