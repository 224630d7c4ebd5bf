using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// Jobs of an Isekai world from the start whose branches its callers name by other names of the
/// Isekai pack (the village ground, the structure review, wildlife, the bow) or of a worn slot.
/// </summary>
public sealed class IsekaiHomeJobsTests
{
    const string Ready = "IxdeZa offline runtime ready with pack isekai:main.";
    static readonly string[] DirectStart = { "--ixdeza-pack=isekai", "--ixdeza-identity-offline=new" };

    [Fact]
    public void ANewIsekaiWorldLaysTheHomeFieldWithoutFault()
    {
        var (exit, output) = PlayUntil("IXDEZA_VILLAGE_FIELD plot laid", "", DirectStart);

        Assert.Equal(0, exit);
        Assert.Contains("IXDEZA_VILLAGE_FIELD plot laid", output);
        Assert.DoesNotContain("ArgumentOutOfRangeException", output);
    }

    [Fact]
    public void WildlifeSpawnsInANewIsekaiWorld()
    {
        Assert.Contains("IXDEZA_WILDLIFE spawned isekai:wildlife/", PlayUntil("IXDEZA_WILDLIFE spawned isekai:wildlife/", "", DirectStart).Output);
    }

    [Fact]
    public void F8ReviewsAStructureInAnIsekaiWorld()
    {
        var (exit, output) = PlayUntil("IXDEZA_STRUCTURE_PLACED site=isekai:site/village_hall", "key F8\nwait 5\nscreen\n",
            "--ixdeza-pack=isekai", "--ixdeza-identity-offline=new", "--ixdeza-content-review");

        Assert.Equal(0, exit);
        Assert.Contains("Đánh giá công trình", output);
        Assert.Contains("isekai:structure/", output);
    }

    [Fact]
    public void AReloadedIsekaiWorldRestoresItsStructureRecords()
    {
        using var player = new PlayerProcess();
        using var make = player.Start("-batchmode", "--ixdeza-pack=isekai", "--ixdeza-identity-offline=new");
        PlayerProcess.WaitFor(make, "IXDEZA_STRUCTURE_RECORDED");
        PlayerProcess.Finish(make, "");
        using var load = player.Start("-batchmode", "--ixdeza-pack=isekai", "--ixdeza-identity-offline=load");
        string second = PlayerProcess.WaitFor(load, Ready);
        PlayerProcess.Finish(load, "");

        Assert.Matches(new Regex(@"IXDEZA_STRUCTURE_RECORDS restored=[1-9]"), second);
    }

    [Fact]
    public void TheBowDrawsAndShootsInAnIsekaiWorld()
    {
        using var player = new PlayerProcess();
        using var game = CreativeWorldWith(player, "Cung gỗ");
        var (exit, output) = PlayerProcess.Finish(game, "key E\nwait 5\nkey 1\nwait 5\nmousedown left\nwait 60\nmouseup left\nwait 10\n");

        Assert.Equal(0, exit);
        Assert.Contains("IXDEZA_BOW_LOOSE draw=1.00", output);
    }

    // Needs the player's `press` and `release` (a key held across a click).
    [Fact]
    public void ShiftClickWearsARingFromTheBag()
    {
        using var player = new PlayerProcess();
        using var game = CreativeWorldWith(player, "Nhẫn ngọc thủy");
        var (exit, output) = PlayerProcess.Finish(game, "press LeftShift\nclick Nhẫn Ngọc Thủy\nrelease LeftShift\nwait 5\n");

        Assert.Equal(0, exit);
        Assert.Contains("IXDEZA_EQUIP wore=isekai:item/water_jade_ring slot=Ring1", output);
    }

    /// <summary>A new world started with <paramref name="args"/>, played until the output shows
    /// <paramref name="seen"/>, then fed <paramref name="then"/> to its end.</summary>
    static (int Exit, string Output) PlayUntil(string seen, string then, params string[] args)
    {
        using var player = new PlayerProcess();
        using var game = player.Start(args);
        string output = PlayerProcess.WaitFor(game, seen);
        var (exit, rest) = PlayerProcess.Finish(game, then);
        return (exit, output + rest);
    }

    /// <summary>A creative Isekai world from the menu, with one <paramref name="item"/> granted
    /// from the item catalog; the bag is left open.</summary>
    internal static Process CreativeWorldWith(PlayerProcess player, string item)
    {
        var game = player.Start();
        PlayerProcess.Screen(game, "wait 5\nclick Tạo thế giới\nwait 5\ntype Thu\nwait 5\nclick Sáng tạo\nwait 5\nclick Tạo và bắt đầu\n");
        PlayerProcess.WaitFor(game, Ready);
        PlayerProcess.WaitFor(game, "» Bỏ qua");
        PlayerProcess.Screen(game, "click » Bỏ qua\nwait 30\nkey E\nwait 5\nclick Danh mục\nwait 5\nclick Tìm tên\nwait 2\ntype " + item +
            "\nwait 5\nclick " + item + "\nwait 3\nclick +1\nwait 5\nclick Về túi đồ\nwait 5\n");
        return game;
    }
}
