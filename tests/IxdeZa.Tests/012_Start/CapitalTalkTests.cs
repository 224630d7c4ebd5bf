using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

/// <summary>
/// Talking to the people of the capital's market, before the summoning hall's door: the market's
/// overseer trades, and the guild's receptionist registers the player and hands out commissions.
/// </summary>
public sealed class CapitalTalkTests
{
    [Fact]
    public void TheMarketsOverseerSellsForCoins()
    {
        InTheCapital(game =>
        {
            // Out of the door, a few steps west along the hall's front: the overseer stands there.
            Assert.True(Face(game, "hold W 50\nlook 900 0\nhold W 21\n", "Quan coi chợ · Thương nhân"));
            Assert.Contains("$ Mua bán 2", Screen(game, "mouse right\nwait 60\n"));
            string market = Screen(game, "click $ Mua bán 2\nwait 30\n");
            string bought = Screen(game, "click Mua Hạt nguyệt mọng (3)\nwait 30\n");

            Assert.Contains("Giao dịch thành công.", bought);
            Assert.Equal(Number(market, @"Tiền túi: (\d+)") - 3, Number(bought, @"Tiền túi: (\d+)"));
            Assert.Equal(Number(market, @"Hạt nguyệt mọng .*Trong túi: (\d+)") + 1, Number(bought, @"Hạt nguyệt mọng .*Trong túi: (\d+)"));
        });
    }

    [Fact]
    public void TheGuildsReceptionistRegistersGivesAndTakesBackACommission()
    {
        InTheCapital(game =>
        {
            // Out of the door to the ward crystal, then east to the guild's stall.
            Assert.True(Face(game, "hold W 119\nlook -900 0\nhold W 70\nlook -900 0\n", "Lễ tân Hội Mạo Hiểm Giả · "));
            string unregistered = Screen(game, "mouse right\nwait 60\n");
            Assert.Contains("! Đăng ký vào hội 1", unregistered);
            Assert.DoesNotContain("Xem bảng ủy thác", unregistered);

            // Registering changes what she offers next: the board.
            string registered = Screen(game, "click ! Đăng ký vào hội 1\nwait 60\n");
            Assert.Contains("Hạng F", registered);
            Assert.Contains("! Xem bảng ủy thác 1", registered);
            Assert.Contains("[F] Dọn slime đồng cỏ ★ · 20 xu", Screen(game, "key 1\nwait 60\n"));
            string taken = Screen(game, "key 1\nwait 60\n");
            Assert.Contains("Báo cáo ủy thác \"Dọn slime đồng cỏ\"", taken);
            Assert.Contains("Hủy ủy thác đang nhận", taken);

            // A report before the slimes are down tells what is left; abandoning puts the board back.
            Assert.Contains("Mới hạ 0/3. Còn 3 nữa.", Screen(game, "key 1\nwait 60\n"));
            string abandoned = Screen(game, "key 2\nwait 60\n");
            Assert.Contains("gỡ ủy thác đó về lại bảng", abandoned);
            Assert.Contains("! Xem bảng ủy thác 1", abandoned);
        });
    }

    /// <summary>
    /// A new Isekai world whose summoning is answered (the capture kit's F7), played past the king's
    /// scenes and the hero's judgement, with the player turned to the hall's door.
    /// </summary>
    static void InTheCapital(System.Action<Process> play) =>
        PackStartTests.Play(new[] { "--ixdeza-pack=isekai", "--ixdeza-identity-offline=new", "--ixdeza-capture" }, game =>
        {
            WaitFor(game, "Gặt lúa chín");
            // A scene that opened while the last keys were read is not waited for again.
            string shown = Screen(game, "key F7\nwait 5\nclick Đáp lời triệu hồi\nwait 5\n");
            if (!shown.Contains("summon_accepted_arrival")) WaitFor(game, "summon_accepted_arrival");
            shown = Screen(game, "click » Bỏ qua\nwait 30\nclick » Bỏ qua\nwait 30\n");
            if (!shown.Contains("hero_trial_request")) WaitFor(game, "hero_trial_request");
            shown = Screen(game, "click » Bỏ qua\nwait 30\nkey P\nwait 30\nkey Escape\nwait 10\n");
            if (!shown.Contains("hero_trial_verdict")) WaitFor(game, "hero_trial_verdict");
            Screen(game, "click » Bỏ qua\nwait 30\nlook 1800 0\nwait 5\n");
            play(game);
        });

    /// <summary>Walks as <paramref name="walk"/> says, then turns in small steps until the HUD names <paramref name="whom"/>.</summary>
    static bool Face(Process game, string walk, string whom)
    {
        string shown = Screen(game, walk + "wait 2\n");
        if (!shown.Contains(whom)) shown = Screen(game, "look -600 0\nwait 2\n");
        for (int turns = 0; turns < 24 && !shown.Contains(whom); turns++) shown = Screen(game, "look 50 0\nwait 2\n");
        return shown.Contains(whom);
    }

    static int Number(string screen, string pattern) => int.Parse(Regex.Match(screen, pattern).Groups[1].Value);
}
