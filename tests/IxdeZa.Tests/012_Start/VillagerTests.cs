using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class VillagerTests
{
    [Fact]
    public void ANewIsekaiWorldBuildsItsVillagersAndThePlayersBodyAndF5SwitchesTheView()
    {
        using var player = new PlayerProcess();
        using var process = player.Start("--ixdeza-pack=isekai", "--ixdeza-identity-offline=new");
        try
        {
            // The cast, the generated people and the player's body are built from their prefabs.
            string shown = "";
            foreach (string built in new[] { "IXDEZA_FIGURES spawned", "IXDEZA_AVATAR dressed" })
                if (!shown.Contains(built)) shown += PlayerProcess.WaitFor(process, built, 20_000);
            Assert.Matches(new Regex(@"IXDEZA_FIGURES spawned dimension=built_in:dimension/ground count=1\d"), shown);
            Assert.DoesNotContain("IXDEZA_FIGURES missing", shown.Replace("IXDEZA_FIGURES missing hand item", ""));
            Assert.DoesNotContain("IXDEZA_AVATAR missing body", shown);

            // F5 turns the view to the third person and back, as the key hint tells.
            Assert.Contains("Về góc nhìn thứ nhất", PlayerProcess.Screen(process, "key F5\nwait 2\n"));
            string back = PlayerProcess.Screen(process, "key F5\nwait 2\n");
            Assert.DoesNotContain("Về góc nhìn thứ nhất", back);
            Assert.Contains("Nhìn nhân vật từ phía sau", back);
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }
    }
}
