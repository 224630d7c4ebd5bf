/*
 * Checks that columnar flora, such as cane, depends on the block it grows from. Breaking the sand
 * under a registered stalk goes through OnVoxelBroken, and the resulting writes are committed to
 * the backend. After that, a growth tick must grow nothing.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class FloraStalkSubstrateMinedTests
{
    [Fact]
    public void AStalkWhoseSoilIsMinedStopsGrowing()
    {
        var pack = TestPack.Enable(TestPack.Declare("voxel/sand", ContentKind.Voxel), TestPack.Declare("voxel/cane", ContentKind.Voxel));
        var layout = new VoxelGridLayout(16);
        var chunk = new ChunkCoord(0, 0, 0);
        // Every address in this test lies in the single column x = 3, z = 3. Only the height
        // changes.
        VoxelAddress At(int y) => layout.FromCoordinates(chunk, 3, y, 3);
        var backend = new InMemoryVoxelBackend();
        var cane = pack.Handle("voxel/cane");
        backend.Commit(chunk, new[] { new VoxelWrite(At(0), new VoxelValue(pack.Handle("voxel/sand"))), new VoxelWrite(At(1), new VoxelValue(cane)) });
        var flora = new FloraEcosystemAuthority(layout, backend,
            columnarRules: new[] { new ColumnarFloraRule(cane, new[] { pack.Handle("voxel/sand") }, maxHeight: 3, growthDurationTicks: 10) });
        // Registering the stalk at y = 1, on sand at y = 0, tells the authority which stalk to
        // check when its soil changes.
        Assert.True(flora.TryRegisterFloraInstance(At(1), cane, 0));

        // OnVoxelBroken only returns the resulting writes. The break itself and each cascade write
        // are committed separately below.
        Assert.True(flora.OnVoxelBroken(At(0), out var cascade));
        backend.Commit(chunk, new[] { new VoxelWrite(At(0), VoxelValue.Empty) });
        foreach (var write in cascade) backend.Commit(chunk, new[] { write });
        // Ten ticks covers one full growth period, yet nothing grows because the stalk has lost
        // its soil.
        Assert.Equal(0, flora.AdvanceTick(10, 10, out _));
    }
}
