/*
 * Tests the dungeon layout generator and route validator. Generated layouts run from the entrance
 * through a junction to the boss arena and then extraction. Placement is seeded, so the same seed
 * repeats a layout. Missing essential modules are refused. The validator blocks a boss that needs
 * more capability than the actor has and lists nodes no path reaches.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using Xunit;

namespace IxdeZa.Tests.Generation;

public class DungeonLayoutTests
{
    /// <summary>
    /// Every module shares one 8×6×8 footprint and north/south connectors, so placement does not
    /// depend on module shape.
    /// </summary>
    static readonly DungeonModuleBounds Bounds = new(8, 6, 8);
    /// <summary>
    /// `capability` is the level an actor needs to pass the module. Only the boss arena is ever
    /// given a non-zero value.
    /// </summary>
    static ResolvedDungeonModuleDefinition Module(uint handle, DungeonModuleKind kind, int capability = 0) =>
        new(new ContentHandle(handle), kind, ModuleConnectorDirection.North | ModuleConnectorDirection.South, Bounds, capability);

    /// <summary>
    /// One module per kind, keyed by handles 10 to 15.
    /// </summary>
    static Dictionary<ContentHandle, ResolvedDungeonModuleDefinition> Modules(int bossCapability = 0)
    {
        var modules = new[]
        {
            Module(10, DungeonModuleKind.Entrance), Module(11, DungeonModuleKind.Corridor), Module(12, DungeonModuleKind.Room),
            Module(13, DungeonModuleKind.Junction), Module(14, DungeonModuleKind.BossArena, bossCapability), Module(15, DungeonModuleKind.ExtractionPoint),
        };
        return modules.ToDictionary(m => m.Handle);
    }

    /// <summary>
    /// 6 and 9 bound how many nodes a layout has, as the node-count check below expects.
    /// </summary>
    static ResolvedDungeonDefinition Dungeon(IEnumerable<ContentHandle> allowed) =>
        new(new ContentHandle(1), new ContentHandle(2), 6, 9, new ContentHandle(3), new ContentHandle(4), allowed.ToArray());

    [Fact]
    public void GeneratedLayoutRunsFromEntranceThroughBossToExtraction()
    {
        var modules = Modules();
        var dungeon = Dungeon(modules.Keys);
        var layout = new DungeonLayoutGenerator().Generate(42, dungeon, modules);

        Assert.Equal(DungeonModuleKind.Entrance, layout.Nodes[layout.EntranceNodeIndex].Kind);
        Assert.Equal(DungeonModuleKind.BossArena, layout.Nodes[layout.BossArenaNodeIndex].Kind);
        Assert.Equal(DungeonModuleKind.ExtractionPoint, layout.Nodes[layout.ExtractionNodeIndex].Kind);
        // The room before the boss is the junction, and no two modules share a cell.
        Assert.Equal(DungeonModuleKind.Junction, layout.Nodes[layout.BossArenaNodeIndex - 1].Kind);
        Assert.Equal(layout.Nodes.Count, layout.Nodes.Select(n => (n.GridX, n.GridY, n.GridZ)).Distinct().Count());
        Assert.InRange(layout.Nodes.Count, 6, 9);
        // The same seed gives the same layout.
        Assert.Equal(layout.LayoutHash, new DungeonLayoutGenerator().Generate(42, dungeon, modules).LayoutHash);

        var route = new DungeonRouteValidator().Validate(layout);
        Assert.True(route.IsValid, route.ErrorMessage);
        // The path length to the boss equals the boss's node index, so nodes form a chain from the
        // entrance at index 0. Extraction is one step past the boss.
        Assert.Equal(layout.BossArenaNodeIndex, route.PathLengthToBoss);
        Assert.Equal(1, route.PathLengthToExtraction);
        Assert.Empty(route.UnreachableNodeIndices);
    }

    [Fact]
    public void GeneratorRefusesDungeonsWithoutTheirEssentialModules()
    {
        var modules = Modules();
        // Removing the boss arena (handle 14) makes generation throw `InvalidOperationException`.
        // An empty module dictionary throws `ArgumentException` instead.
        modules.Remove(new ContentHandle(14));
        Assert.Throws<InvalidOperationException>(() => new DungeonLayoutGenerator().Generate(1, Dungeon(modules.Keys), modules));
        Assert.Throws<ArgumentException>(() => new DungeonLayoutGenerator().Generate(1, Dungeon(modules.Keys), new Dictionary<ContentHandle, ResolvedDungeonModuleDefinition>()));
    }

    [Fact]
    public void ValidatorRefusesGatedBossesAndReportsUnreachableNodes()
    {
        // The boss needs capability 3. An actor with 2 fails with a message naming the Boss Arena,
        // and an actor with 3 passes.
        var modules = Modules(bossCapability: 3);
        var layout = new DungeonLayoutGenerator().Generate(7, Dungeon(modules.Keys), modules);
        var weak = new DungeonRouteValidator().Validate(layout, actorCapability: 2);
        Assert.False(weak.IsValid);
        Assert.Contains("Boss Arena", weak.ErrorMessage);
        Assert.True(new DungeonRouteValidator().Validate(layout, actorCapability: 3).IsValid);

        // A hand-built layout with links only between nodes 0, 1 and 2, each added in both
        // directions. Node 3 sits apart with no connectors, so only node 3 is reported
        // unreachable.
        var entrance = new DungeonLayoutNode(0, new ContentHandle(10), DungeonModuleKind.Entrance, 0, 0, 0, 0, ModuleConnectorDirection.North);
        var boss = new DungeonLayoutNode(1, new ContentHandle(14), DungeonModuleKind.BossArena, 0, 0, 1, 0, ModuleConnectorDirection.South);
        var exit = new DungeonLayoutNode(2, new ContentHandle(15), DungeonModuleKind.ExtractionPoint, 0, 0, 2, 0, ModuleConnectorDirection.South);
        var island = new DungeonLayoutNode(3, new ContentHandle(12), DungeonModuleKind.Room, 5, 0, 5, 0, ModuleConnectorDirection.None);
        entrance.ConnectedNodeIndices.Add(1); boss.ConnectedNodeIndices.Add(0);
        boss.ConnectedNodeIndices.Add(2); exit.ConnectedNodeIndices.Add(1);
        var broken = new DungeonLayout(1, new ContentHandle(1), default, new[] { entrance, boss, exit, island }, 0, 1, 2);
        var result = new DungeonRouteValidator().Validate(broken);
        Assert.False(result.IsValid);
        Assert.Equal(new[] { 3 }, result.UnreachableNodeIndices);
    }
}
