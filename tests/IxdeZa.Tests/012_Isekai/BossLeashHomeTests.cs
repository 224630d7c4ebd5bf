using System.Linq;
using IxdeZa.Bootstrap;
using IxdeZa.Packs.Isekai.Runtime;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IsekaiStart;

[Collection("UnityEngine")]
public sealed class BossLeashHomeTests
{
    // Without a voxel world the boss body has no walker. Once a leap has carried it off its lair,
    // a player who runs past the leash sends it home, and it must fall asleep there so that a
    // player coming back can wake it again.
    [Fact]
    public void ABossWithoutAWalkerLeapedOffItsLairSleepsAgainAfterTheLeash()
    {
        EngineLoop.Reset();
        var boarKing = new IsekaiBosses.Boss("test_boar_king", "Boar King", "", IsekaiWildlife.All.First(s => s.Model == "WildBoar"),
            14f, 32f, 11f, 6, 8f,
            new[] { new IsekaiBosses.Phase(1.0f, "", 1f, 1f, false, false) },
            new[]
            {
                new IsekaiBosses.Move(IsekaiBosses.MoveKind.Leap, "leap", "slam", windup: 1.25f, recover: 1.0f, damage: 13,
                    reach: 13f, radius: 3.2f, cooldown: 4.5f, minRange: 3f, maxRange: 14f, minPhase: 0, weight: 5),
            });
        Vector3 lair = new Vector3(0f, 10f, 0f);
        Vector3 player = lair + new Vector3(10f, 0f, 0f);
        var wild = IxdeZaWildlife.Create(null, () => player, null, null, null, null, null, 1);
        var fight = IxdeZaBossFight.Create(null, wild, boarKing, lair, 1, () => player, null);
        Assert.NotNull(fight);
        Assert.Null(fight.Animal.Walker);

        Assert.True(EngineLoop.RunFramesUntil(() => (fight.Animal.Root.position - lair).magnitude > 3f, 1200));
        player = lair + new Vector3(60f, 0f, 0f);
        Assert.True(EngineLoop.RunFramesUntil(() => fight.Now == IxdeZaBossFight.State.Returning, 1200));

        Assert.True(EngineLoop.RunFramesUntil(() => fight.Now == IxdeZaBossFight.State.Asleep, 1200));
    }
}
