/*
 * Catalog tests on slots written by WorldCatalogMenuTests.WriteWorld. Deleting the only world
 * empties both the list and the folder. A world whose folder disappears while the program runs
 * shows an open failure with a way back to the list.
 */
using System.IO;
using IxdeZa.Tests.Menu;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class MenuTests
{
    [Fact]
    public void AWorldIsDeletedFromTheWorldsList()
    {
        using var player = new PlayerProcess();
        string folder = WorldCatalogMenuTests.WriteWorld(player, "Old");

        var (exit, output) = player.Run("wait 5\nclick Thế giới\nwait 3\nclick Xóa\nwait 3\nclick Xóa vĩnh viễn\nwait 5\nscreen\n");

        Assert.Equal(0, exit);
        Assert.Contains("Đã xóa thế giới.", output);
        Assert.Contains("Chưa có thế giới đã lưu.", output);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void AWorldWhoseFolderIsGoneIsReportedAndTheListComesBack()
    {
        using var player = new PlayerProcess();
        string folder = WorldCatalogMenuTests.WriteWorld(player, "Lost");
        using var process = player.Start();

        Assert.Contains("[Lost ", PlayerProcess.Screen(process, "wait 5\nclick Thế giới\nwait 3\n"));
        // The list was read while the folder still existed, so the entry stays on screen and
        // opening it meets the missing files.
        Directory.Delete(folder, true);
        string failure = PlayerProcess.Screen(process, "click Lost\nwait 30\n");
        string back = PlayerProcess.Screen(process, "click Quay lại danh sách\nwait 5\n");
        // No Finish is used here. Closing standard input sends no more commands, and WaitForExit
        // gives the process up to 60 seconds without asserting the result.
        process.StandardInput.Close();
        process.WaitForExit(60_000);

        Assert.Contains("Không thể mở thế giới", failure);
        Assert.Contains("Không thể đọc dữ liệu thế giới này.", failure);
        Assert.Contains("[Quay lại]", back);
    }
}
