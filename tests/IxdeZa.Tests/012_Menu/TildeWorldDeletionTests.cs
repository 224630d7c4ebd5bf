/*
 * Runs the same delete script as MenuTests on a slot whose name contains a tilde, so the folder
 * name holds "~". The confirmation text must show, and that folder must still be gone from disk
 * afterwards.
 */
using System.IO;
using IxdeZa.Tests.Start;
using Xunit;

namespace IxdeZa.Tests.Menu;

public sealed class TildeWorldDeletionTests
{
    [Fact]
    public void AWorldNamedWithATildeIsDeletedFromTheWorldsList()
    {
        using var player = new PlayerProcess();
        string folder = WorldCatalogMenuTests.WriteWorld(player, "Old~Home");

        var (exit, output) = player.Run("wait 5\nclick Thế giới\nwait 3\nclick Xóa\nwait 3\nclick Xóa vĩnh viễn\nwait 5\nscreen\n");

        Assert.Equal(0, exit);
        Assert.Contains("Đã xóa thế giới.", output);
        Assert.False(Directory.Exists(folder));
    }
}
