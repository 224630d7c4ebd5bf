using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The owner input observer, launched through the menu as its flags ask: a new world, walked and
/// saved, is continued with the player where it was saved; the observer reads that pose as the
/// one the controller published on restoring it.
/// </summary>
public sealed class OwnerInputObserverTests
{
    [Fact]
    public void AContinuedWorldPublishesTheOwnerPoseItWasSavedWith()
    {
        using var player = new PlayerProcess();
        string report = Path.Combine(player.Home, "owner.json"), catalog = "--ixdeza-owner-input-catalog=" + Path.Combine(player.Home, "catalog");

        using var make = player.Start("--ixdeza-owner-input-report=" + report, catalog);
        PlayerProcess.Screen(make, "wait 5\nclick Tạo thế giới\nwait 5\ntype Home\nwait 5\nclick Tạo và bắt đầu\n");
        PlayerProcess.WaitFor(make, "» Bỏ qua");
        PlayerProcess.Finish(make, "click » Bỏ qua\nwait 30\nhold W 60\nwait 10\nkey F4\nwait 120\nquit\n");
        using var made = JsonDocument.Parse(File.ReadAllText(report));
        JsonElement[] saves = made.RootElement.GetProperty("generations").EnumerateArray().ToArray();

        using var resume = player.Start("--ixdeza-owner-input-report=" + report, catalog);
        PlayerProcess.Screen(resume, "wait 5\nclick TIẾP TỤC\n");
        PlayerProcess.WaitFor(resume, "Máu  ");
        var (exitCode, output) = PlayerProcess.Finish(resume, "quit\n");
        using var continued = JsonDocument.Parse(File.ReadAllText(report));
        JsonElement first = continued.RootElement.GetProperty("firstReady"), published = first.GetProperty("published");

        Assert.Equal(0, exitCode);
        Assert.True(made.RootElement.GetProperty("w").GetInt32() > 0 && first.GetProperty("restored").GetBoolean(), output);
        // W moved the player between the last two saves; the last one's pose is published.
        Assert.NotEqual(Pose(saves[^2]), Pose(saves[^1]));
        Assert.Equal(Pose(saves[^1]), Pose(published));
    }

    static (float, float, float) Pose(JsonElement p) =>
        ((float)p.GetProperty("x").GetDouble(), (float)p.GetProperty("y").GetDouble(), (float)p.GetProperty("z").GetDouble());
}
