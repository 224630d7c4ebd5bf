/*
 * Checks the Isekai pack's townsfolk: placements from IsekaiFigures become talk profiles through
 * IsekaiFigureTalk, and combat stances with a Vitality tracker through IsekaiFigureCombat.
 * Talk.For picks a title and service, and Opening, Chat, CraftLine and the combat line helpers
 * return fixed text chosen by an index. Vitality moves a figure through hurt, fainted and awake as
 * blows land and time ticks. The tests pin exact strings and numbers, so a changed line or health
 * value in the pack must be changed here too.
 */
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;
using Combat = IxdeZa.Packs.Isekai.Runtime.IsekaiFigureCombat;
using Talk = IxdeZa.Packs.Isekai.Runtime.IsekaiFigureTalk;

namespace IxdeZa.Tests.PacksIsekai;

public class IsekaiFigureTests
{
    /// <summary>
    /// First throws when no placement has the name, so a renamed figure fails at this lookup rather
    /// than at a later assertion.
    /// </summary>
    static WorldFigurePlacement Named(System.Collections.Generic.IEnumerable<WorldFigurePlacement> people, string name)
        => people.First(p => p.Name == name);

    [Fact]
    public void FiguresSpeakTheirLinesAsWritten()
    {
        var mother = Named(IsekaiFigures.HomeVillage(false), "Mẹ");
        var profile = Talk.For(mother);
        Assert.Equal("Con dậy rồi à? Ra đồng với Mai đi, lúa chín cả rồi.", Talk.Opening(mother, profile, 0));
        Assert.Equal("Nhớ ăn gì rồi hẵng làm nghe con.", Talk.Chat(mother, profile, 1));

        var hall = IsekaiFigures.SummoningHall();
        // Hall entries are found by anchor, and the placement itself is read through People, the
        // same as the town entries on the next lookup.
        var king = hall.First(p => p.Anchor == "king").People;
        var royal = Talk.For(king);
        Assert.Equal(("Quốc vương", IsekaiFigureService.Lore, "Nghe chuyện xưa"), (royal.Title, royal.Service, royal.ServiceLabel));
        Assert.Equal("Điện này luôn mở cửa cho người.", Talk.Opening(king, royal, 0));

        var smith = Named(IsekaiFigures.KingdomTown(ContentKey.Parse("isekai:site/town_thanh_van"), false).Select(p => p.People), "Thợ rèn trấn");
        var craft = Talk.For(smith);
        Assert.Equal(("Thợ rèn", IsekaiFigureService.Craft), (craft.Title, craft.Service));
        Assert.False(string.IsNullOrEmpty(Talk.CraftLine(craft, 0)));
    }

    [Theory]
    [InlineData("Chủ quán trọ", "Chủ quán trọ", IsekaiFigureService.Lodging)]
    [InlineData("Bà lang", "Thầy thuốc", IsekaiFigureService.Healing)]
    [InlineData("Đốc công mỏ", "Đốc công mỏ", IsekaiFigureService.Craft)]
    [InlineData("Người giữ mộ", "Người giữ mộ", IsekaiFigureService.Lore)]
    public void ANamedTradeDecidesTheProfileBeforeTheKind(string name, string title, IsekaiFigureService service)
    {
        // The character kind is always Farmer, yet the expected title and service come from the
        // name, so the name rule must be checked before the kind rule; for example, "Bà lang"
        // yields the title "Thầy thuốc" and Healing.
        var placement = new WorldFigurePlacement(IsekaiFigures.Farmer, WorldFigureConduct.Stand, new[] { (0f, 0f) }, name: name);
        var profile = Talk.For(placement);
        Assert.Equal((title, service), (profile.Title, profile.Service));
    }

    [Theory]
    [InlineData(0f, 1f, "bắc")]
    [InlineData(1f, 0f, "đông")]
    [InlineData(-1f, -1f, "tây nam")]
    public void DirectionsNameTheBearing(float dx, float dz, string bearing)
    {
        // Bearing maps a positive dz to bắc and a positive dx to đông; a diagonal such as (-1, -1)
        // joins two names into tây nam.
        Assert.Equal(bearing, Talk.Bearing(dx, dz));
    }

    [Fact]
    public void TownsfolkFaintAndWakeWhileRoyalsAreUntouchableAndGuardsEndure()
    {
        var guard = IsekaiFigures.KingdomTown(ContentKey.Parse("isekai:site/town_thanh_van"), false).First(p => p.Anchor == "arrival").People;
        Assert.Equal(Combat.Stance.Guard, Combat.StanceOf(guard.Character, guard.Name, false));
        Assert.Equal(90, Combat.HealthOf(Combat.Stance.Guard, guard.Character));
        // The third StanceOf argument is true only for this royal figure, and that stance ignores
        // every blow, even 99 damage against 50 health.
        var king = new Combat.Vitality(Combat.StanceOf(IsekaiFigures.King, "Vua Thượng Khung", true), 50);
        Assert.Equal(Combat.Outcome.Ignored, king.Take(99));

        var stance = Combat.StanceOf(IsekaiFigures.Child, "Bé Na", false);
        var child = new Combat.Vitality(stance, Combat.HealthOf(stance, IsekaiFigures.Child));
        // The child's health from HealthOf survives exactly one PlayerBlowOnPerson(4) hit: the
        // first returns Hurt, the second Fainted, and blows while fainted are Ignored.
        Assert.Equal(Combat.Outcome.Hurt, child.Take(Combat.PlayerBlowOnPerson(4)));
        Assert.Equal(Combat.Outcome.Fainted, child.Take(Combat.PlayerBlowOnPerson(4)));
        Assert.Equal(Combat.Outcome.Ignored, child.Take(Combat.PlayerBlowOnPerson(4)));
        // Tick returns true only when the faint time reaches FaintSeconds; one second short stays
        // fainted, and the last second wakes the figure with health back at Maximum.
        Assert.False(child.Tick(Combat.FaintSeconds - 1f));
        Assert.True(child.Tick(1f));
        Assert.Equal(child.Maximum, child.Health);

        Assert.Equal("Á! Sao lại đánh tôi?", Combat.HurtLine(0));
        // A negative index is still accepted and gives a line of its own instead of throwing.
        Assert.Equal("Ối! Tôi làm gì sai chứ?", Combat.HurtLine(-1));
        Assert.Equal("Bắt lấy hắn!", Combat.GuardLine(2));
        Assert.Equal("Ngươi dám vô lễ?", Combat.UntouchableLine(3));
    }
}
