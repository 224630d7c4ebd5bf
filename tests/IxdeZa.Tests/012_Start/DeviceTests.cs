/*
 * Drives input through PlayerProcess scripts and reads the printed screens. The output is split on
 * "\n--\n" and indexed from the end, so a script with four screen commands reads them, in order,
 * as screens[^5] to screens[^2].
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>The player's devices as the input system and the UI's event system see them: chords, held keys and buttons, drags, right clicks and sliders.</summary>
public sealed class DeviceTests
{
    [Fact]
    public void AStackIsDraggedSplitWithARightClickAndQuickMovedWithShiftClick()
    {
        using var player = new PlayerProcess();
        string mine = string.Concat(Enumerable.Repeat("mouse left\nwait 30\n", 10));

        using var process = player.Start("--ixdeza-pack=built_in");
        PlayerProcess.WaitFor(process, "IxdeZa offline runtime ready with pack built_in:base.");
        var (exit, output) = PlayerProcess.Finish(process, "look 0 -2000\nwait 2\n" + mine + "wait 60\nkey E\nwait 5\nscreen\n" +
            "point InventorySlot_0\nmousedown left\npoint InventorySlot_12\nmouseup left\nwait 2\nscreen\n" +
            "click InventorySlot_12 right\nwait 2\nscreen\npress LeftShift\nclick InventorySlot_12\nrelease LeftShift\nwait 2\nscreen\n");

        string[] screens = output.Split("\n--\n");
        Assert.Equal(0, exit);
        // The first screen must hold a line shaped "[name 1 count]". The item name and the count
        // are taken from it for every later check.
        Match mined = Regex.Match(screens[^5], @"^\[(.+) 1 (\d+)\]$", RegexOptions.Multiline);
        Assert.True(mined.Success, screens[^5]);
        string item = mined.Groups[1].Value;
        // Integer division rounds the split down: for a count of 7, half is 3 and 4 stay behind.
        int count = int.Parse(mined.Groups[2].Value), half = count / 2;
        // A quantity of 1 is left out of the label, so Slot("x", 1) gives "[x]" and Slot("x", 4)
        // gives "[x 4]".
        static string Slot(string name, int quantity) => "[" + name + (quantity == 1 ? "" : " " + quantity) + "]";
        // Dragged from the first hotbar slot onto a bag slot.
        Assert.Contains("[1]", screens[^4]);
        Assert.Contains(Slot(item, count), screens[^4]);
        // Split: half goes to the bag's first empty slot, the rest stays.
        Assert.Contains(Slot(item, half), screens[^3]);
        Assert.Contains(Slot(item, count - half), screens[^3]);
        // Shift+click moves what stayed back into the hotbar's first slot.
        Assert.Matches(new Regex(@"^\[" + Regex.Escape(item) + " 1" + (count - half == 1 ? "" : " " + (count - half)) + @"\]$", RegexOptions.Multiline), screens[^2]);
    }

    [Fact]
    public void ASettingsSliderDraggedAndAppliedHoldsAfterARestart()
    {
        using var player = new PlayerProcess();

        var (first, _) = player.Run("wait 5\nclick Cài đặt\nwait 5\nclick Âm thanh\nwait 3\nslider Nhạc 0.25\nwait 3\nclick Áp dụng\nwait 5\n");
        // The second run uses the same PlayerProcess and so shares its Home. The applied value
        // must therefore have been stored where the next start reads it.
        var (second, output) = player.Run("wait 5\nclick Cài đặt\nwait 5\nclick Âm thanh\nwait 3\nscreen\n");

        Assert.Equal(0, first);
        Assert.Equal(0, second);
        // The value 0.25 must show both as 25% and as the raw slider reading.
        Assert.Contains("Nhạc\n25%\nslider: 0.25\n", output);
    }

    [Fact]
    public void CtrlTabSwitchesTheAbilityPage()
    {
        int port = PlayerProcess.FreePort();
        using var host = new PlayerProcess();
        using var guest = new PlayerProcess();
        // The server also runs isekai, so the client's pack matches and the session is not refused
        // as it is in NetworkRefusalTests.
        using var server = host.StartServer(port, "isekai", 120);

        var (exit, output) = guest.Run("run 30\nscreen\nkey Ctrl+Tab\nwait 3\nscreen\n", PlayerProcess.Client(port, "isekai"));
        server.Kill(true);

        string[] screens = output.Split("\n--\n");
        Assert.Equal(0, exit);
        Assert.Contains("Kỹ năng I / II", screens[^3]);
        Assert.Contains("Kỹ năng II / II", screens[^2]);
    }

    [Fact]
    public void CtrlShiftF8StartsTheDesignExtractionAndADraggedBoxIsSelected()
    {
        using var player = new PlayerProcess();
        using var process = WorldCloseTests.NewWorldFromTheMenu(player, "Sáng tạo");
        // The marker is granted once the creative world's authority is ready, which takes frames as the machine allows.
        string marked = PlayerProcess.Screen(process, "click » Bỏ qua\nwait 30\nkey Ctrl+Shift+F8\nwait 5\n");
        // Up to 20 more tries, each waiting 30 and pressing the chord again, until the marker
        // appears in the first hotbar slot. If it never appears, the assert below fails with the
        // last screen.
        for (int i = 0; i < 20 && !marked.Contains("[1 Đánh dấu thiết kế]"); i++) marked = PlayerProcess.Screen(process, "wait 30\nkey Ctrl+Shift+F8\nwait 5\n");
        // A right-button drag followed by Enter must produce both the extraction text and the
        // added-box text in the final screen.
        var (exit, output) = PlayerProcess.Finish(process, "mousedown right\nwait 20\nmouseup right\nwait 3\nkey Enter\nwait 5\nscreen\n");

        Assert.Equal(0, exit);
        Assert.Contains("[1 Đánh dấu thiết kế]", marked);
        Assert.Contains("Trích xuất thiết kế", output);
        Assert.Contains("Đã thêm vùng kéo", output);
    }
}
