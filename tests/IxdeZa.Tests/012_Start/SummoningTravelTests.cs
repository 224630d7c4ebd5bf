using Xunit;
using static IxdeZa.Tests.Start.PlayerProcess;

namespace IxdeZa.Tests.Start;

public sealed class SummoningTravelTests
{
    [Fact]
    public void AnsweringTheSummoningTakesThePlayerToTheKingdomWhereEmberBoltCasts()
    {
        PackStartTests.Play(new[] { "--ixdeza-pack=isekai", "--ixdeza-identity-offline=new", "--ixdeza-capture" }, game =>
        {
            // The capture kit's F7 opens the summoning card in the home village, far from the
            // summoning portals' nominal source; the answer takes the player over all the same.
            Assert.Contains("Gặt lúa chín", WaitFor(game, "Gặt lúa chín"));
            Assert.Contains("Đáp lời triệu hồi", Screen(game, "key F7\nwait 5\n"));
            // The kingdom's hall stands on the islands: the player lands on ground, before the king.
            string arrived = Screen(game, "click Đáp lời triệu hồi\nwait 5\n") + WaitFor(game, "summon_accepted_arrival");
            Assert.Contains("IXDEZA_TRAVEL_VEIL end reason=arrived", arrived);
            Assert.Contains("Vương quốc Thượng Khung", arrived);
            Assert.Contains("Pháp lực  100 / 100", arrived);

            // Mana flows there: X casts Ember Bolt, spends its mana and starts its cooldown.
            string cast = Screen(game, "click » Bỏ qua\nwait 30\nclick » Bỏ qua\nwait 30\nkey X\nwait 10\n");
            Assert.Contains("Pháp lực  90 / 100", cast);
            Assert.Contains("Đã phát Hỏa tinh Tiễn", cast);

            // The appraisal (P) awakens Magic Eye (V) and Earth Rend (N). V marks those around; the
            // royal citadel round the hall is warded, so N breaks nothing of the hall's floor.
            string trial = cast + (cast.Contains("hero_trial_request lines") ? "" : WaitFor(game, "hero_trial_request lines"));
            if (!trial.Contains("closed sequence=isekai:dialogue/hero_trial_request")) Screen(game, "click » Bỏ qua\nwait 30\n");
            string appraised = Screen(game, "key P\nwait 150\nkey Escape\nwait 10\n");
            Assert.Contains("Địa phá (N)", appraised.Contains("Địa phá (N)") ? appraised : WaitFor(game, "Địa phá (N)"));
            string spells = Screen(game, "click » Bỏ qua\nwait 30\nlook 0 -200\nkey N\nwait 5\nkey V\nwait 5\n");
            Assert.Contains("IXDEZA_MAGIC_EYE", spells);
            Assert.DoesNotContain("IXDEZA_EARTH_REND", spells);
        });
    }
}
