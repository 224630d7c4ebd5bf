using System.IO;
using System.Text.Json;
using Xunit;

namespace IxdeZa.Tests.Start;

/// <summary>
/// The attachment OS input probe's focus guard, fed as its ready file asks: a right button held as
/// the window loses the focus places nothing, even as it is let go while away; once the focus is
/// back, a right click places the torch on the support and a left click takes it back.
/// </summary>
public sealed class WindowFocusTests
{
    [Fact]
    public void AHeldRightButtonPlacesNothingAcrossTheWindowsFocusAndAClickAfterwardPlaces()
    {
        using var player = new PlayerProcess();
        string report = Path.Combine(player.Home, "os.json"), ready = Path.Combine(player.Home, "ready.txt");
        using var process = player.Start("--ixdeza-pack=built_in", "--ixdeza-identity-offline=new",
            "--ixdeza-attachment-os-report=" + report, "--ixdeza-attachment-os-ready=" + ready,
            "--ixdeza-attachment-os-focus-guard=true");
        (string Stage, string Input)[] steps =
        {
            ("stage=focus-start\nfocused=true", "mousedown right\nwait 3\nfocus off\n"),
            ("stage=focus-away\nfocused=true", "mouseup right\nwait 30\nfocus on\n"),
            ("stage=place\nfocused=true", "mouse right\n"),
            ("stage=recover\nfocused=true", "mouse left\n"),
        };
        int step = 0;
        // The probe writes its report as it ends, and the player quits with it.
        for (int frames = 0; frames < 60_000 && !File.Exists(report); frames += 10)
        {
            if (step < steps.Length && File.Exists(ready) && File.ReadAllText(ready).StartsWith(steps[step].Stage)) PlayerProcess.Send(process, steps[step++].Input);
            PlayerProcess.Screen(process, "wait 10\n");
        }
        var (exitCode, output) = PlayerProcess.Finish(process, "");

        Assert.True(File.Exists(report), output);
        using var verdict = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(verdict.RootElement.GetProperty("success").GetBoolean(), verdict.RootElement.GetProperty("failure").GetString());
        Assert.True(verdict.RootElement.GetProperty("focusBlocked").GetBoolean());
        Assert.Equal(0, exitCode);
    }
}
