/*
 * Checks that an authored invocation naming content that is not an ability is refused. The pack
 * declares only a health stat, and casting that stat's handle yields UnknownAbility.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class UnknownAuthoredAbilityTests
{
    static readonly EntityId Caster = new(1);

    [Fact]
    public void AnAbilityNotActiveInThePackIsRejectedAsUnknown()
    {
        var pack = TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[] { TestPack.Declare("stat/health", ContentKind.Stat) },
            stats: new[] { new WorldStatDefinition(TestPack.Key("stat/health"), 0, 100, 100) }));
        var abilities = new AbilityAuthority(pack);
        abilities.RegisterActor(Caster, new AbilityVector(0, 0, 0));
        abilities.TryGetActor(Caster, out var caster);

        // Both revision arguments are the caster's current ability-state revision, which leaves
        // the unknown ability as the only cause of rejection.
        var cast = abilities.Execute(new AbilityCommand(AbilityCommand.CurrentSchemaVersion, Caster,
            AbilityInvocation.Authored(pack.Handle("stat/health")), AbilityTarget.Self(),
            caster.AbilityState.Revision, caster.AbilityState.Revision), 1);
        Assert.Equal(AbilityResultStatus.UnknownAbility, cast.Request.Result.Status);
    }
}
