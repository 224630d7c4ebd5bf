/*
 * Mines the block under the player on the built_in pack, then presses Space and right-clicks. The
 * two screens the script requests are read as screens[^3] and screens[^2].
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace IxdeZa.Tests.Start;

public sealed class PlayTests
{
    [Fact]
    public void ThePlayerMinesTheBlockUnderfootPicksItUpAndPlacesItBack()
    {
        using var player = new PlayerProcess();
        string mine = string.Concat(Enumerable.Repeat("mouse left\nwait 30\n", 4));

        var (exit, output) = player.Run("wait 300\nlook 0 -2000\nwait 2\n" + mine + "wait 60\nscreen\nkey Space\nwait 20\nmouse right\nwait 30\nscreen\n",
            "--ixdeza-pack=built_in", "--ixdeza-identity-offline=new");

        string[] screens = output.Split("\n--\n");
        Assert.Equal(0, exit);
        // A line starting "[1 " followed by a non-space character means slot 1 holds an item.
        // Afterwards no such line may remain, and the empty "[1]" must show instead.
        Assert.Matches(new Regex(@"^\[1 \S", RegexOptions.Multiline), screens[^3]);
        Assert.DoesNotMatch(new Regex(@"^\[1 \S", RegexOptions.Multiline), screens[^2]);
        Assert.Contains("[1]", screens[^2]);
    }
}
