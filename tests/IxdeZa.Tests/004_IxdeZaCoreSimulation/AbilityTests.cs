/*
 * Exercises the ability simulation against one small pack. A mana-costed bolt lands after its cast
 * time and then cools down. A heal formula built from grid pieces must compile and be equipped at
 * a campfire outside combat. Afflictions pulse damage until they expire. AbilityAuthority holds
 * the actors, their resources and their revisions, and each command carries both actors' current
 * revisions, read just before the cast. The formula path runs Blueprint and Context through
 * AbilityFormulaCompiler, then AbilityFormulaAuthority and AbilityLoadoutStore, and the equipped
 * slot's invocation is what gets cast.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class AbilityTests
{
    static readonly EntityId Caster = new(1), Target = new(2);
    const byte Slot = 0;

    /// <summary>
    /// Health runs 0 to 100 and mana 0 to 50, and both start full. The bolt costs 10 mana, has a
    /// cast definition of 2 and a cooldown definition of 10, and its effect deals 15 damage to
    /// health. The caster piece outputs an entity eastward and the heal piece takes one from the
    /// west, so they connect when placed side by side.
    /// </summary>
    static ActiveWorldPackSet Pack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
        new[]
        {
            TestPack.Declare("stat/health", ContentKind.Stat), TestPack.Declare("stat/mana", ContentKind.Stat),
            TestPack.Declare("ability/bolt", ContentKind.Ability, TestPack.Key("stat/mana"), TestPack.Key("effect/bolt")),
            TestPack.Declare("effect/bolt", ContentKind.AbilityEffect, TestPack.Key("stat/health")),
            TestPack.Declare("piece/caster", ContentKind.AbilityFormulaPiece), TestPack.Declare("piece/heal", ContentKind.AbilityFormulaPiece, TestPack.Key("stat/health")),
        },
        stats: new[] { new WorldStatDefinition(TestPack.Key("stat/health"), 0, 100, 100), new WorldStatDefinition(TestPack.Key("stat/mana"), 0, 50, 50) },
        abilities: new[]
        {
            new AbilityDefinition(TestPack.Key("ability/bolt"), new[] { new AbilityCostDefinition(TestPack.Key("stat/mana"), 10) },
                new AbilityTargetingDefinition(AbilityTargetMode.Entity, 20_000, false), new AbilityCastDefinition(2, true),
                new AbilityCooldownDefinition(10, AbilityStatePersistence.Serialized), new[] { TestPack.Key("effect/bolt") }),
        },
        abilityEffects: new[] { new AbilityEffectDefinition(TestPack.Key("effect/bolt"), AbilityEffectFamily.Damage, 15, TestPack.Key("stat/health")) },
        formulaPieces: new[]
        {
            new AbilityFormulaPieceDefinition(TestPack.Key("piece/caster"), FormulaPieceCategory.Selector, FormulaOpcode.SelectCaster,
                new[] { new FormulaPortDefinition(FormulaDirection.East, FormulaValueType.Entity, false, false) }, 0, 0, Array.Empty<ContentKey>()),
            new AbilityFormulaPieceDefinition(TestPack.Key("piece/heal"), FormulaPieceCategory.Action, FormulaOpcode.ApplyHeal,
                new[] { new FormulaPortDefinition(FormulaDirection.West, FormulaValueType.Entity, true, true) }, 1, 20, Array.Empty<ContentKey>(),
                TestPack.Key("stat/health")),
        }));

    /// <summary>
    /// Reads a stat through the authority and fails the test if the read fails, so callers get the
    /// plain value.
    /// </summary>
    static int Resource(AbilityAuthority abilities, EntityId actor, ActiveWorldPackSet pack, string stat)
    {
        Assert.True(abilities.TryGetResourceValue(actor, pack.Handle(stat), out int value));
        return value;
    }

    /// <summary>
    /// Commands are checked against both actors' current revisions, so this reads them afresh for
    /// every command. For a self cast, the caster is also the aimed actor.
    /// </summary>
    static AbilityCommand Command(AbilityAuthority abilities, AbilityInvocation invocation, AbilityTarget target, EntityId aimedAt)
    {
        abilities.TryGetActor(Caster, out var caster);
        abilities.TryGetActor(aimedAt, out var aimed);
        return new AbilityCommand(AbilityCommand.CurrentSchemaVersion, Caster, invocation, target,
            caster.AbilityState.Revision, aimed.AbilityState.Revision);
    }

    [Fact]
    public void CastChargesItsCostDamagesTheTargetAndCoolsDown()
    {
        var pack = Pack();
        var abilities = new AbilityAuthority(pack);
        var bolt = pack.Handle("ability/bolt");
        abilities.RegisterActor(Caster, new AbilityVector(0, 0, 0), new[] { bolt });
        abilities.RegisterActor(Target, new AbilityVector(3, 0, 0));

        var cast = abilities.Execute(Command(abilities, AbilityInvocation.Authored(bolt), AbilityTarget.ForEntity(Target), Target), 1);
        Assert.Equal(AbilityResultStatus.Accepted, cast.Request.Result.Status);
        // The bolt takes two ticks to cast; it lands when the authority advances past them.
        Assert.Equal(100, Resource(abilities, Target, pack, "stat/health"));
        // Cast at tick 1 with a two-tick cast time, the bolt completes by tick 3. Health goes 100
        // − 15 = 85 and mana goes 50 − 10 = 40.
        var completed = abilities.AdvanceTo(3);
        Assert.Contains(completed, decision => decision.Result.IsAccepted);
        Assert.Equal(85, Resource(abilities, Target, pack, "stat/health"));
        Assert.Equal(40, Resource(abilities, Caster, pack, "stat/mana"));

        var again = abilities.Execute(Command(abilities, AbilityInvocation.Authored(bolt), AbilityTarget.ForEntity(Target), Target), 5);
        // At tick 5 the cooldown started by the first cast still blocks the bolt.
        Assert.Equal(AbilityResultStatus.CooldownActive, again.Request.Result.Status);
        abilities.AdvanceTo(20);
        // By tick 20 the bolt is accepted again. It lands at 20 + 2 = 22 and takes health from 85
        // to 70.
        var ready = abilities.Execute(Command(abilities, AbilityInvocation.Authored(bolt), AbilityTarget.ForEntity(Target), Target), 20);
        Assert.Equal(AbilityResultStatus.Accepted, ready.Request.Result.Status);
        abilities.AdvanceTo(22);
        Assert.Equal(70, Resource(abilities, Target, pack, "stat/health"));
    }

    [Fact]
    public void FormulaCompilesEquipsAndHealsItsCaster()
    {
        var pack = Pack();
        var formulas = new AbilityFormulaAuthority();
        var abilities = new AbilityAuthority(pack, null, formulas);
        abilities.RegisterActor(Caster, new AbilityVector(0, 0, 0));
        Assert.True(abilities.TryGetActor(Caster, out var caster));
        // Damaging the caster by 30 first, down to 70 health, leaves room for the heal to show.
        Assert.True(abilities.TryApplyDirectDamage(Caster, caster.AbilityState.Revision, pack.Handle("stat/health"), 30, out _, out _));

        var blueprint = Blueprint(pack, withCaster: true);
        var context = Context(pack);
        // The compile result is asserted directly. After that, the draft names the blueprint by id
        // and revision, which both the equip call and the slot's invocation use.
        Assert.True(AbilityFormulaCompiler.Compile(blueprint, context).IsValid);
        Assert.True(formulas.TryCreateDraft(Caster, blueprint, out var id, out var revision));
        var loadouts = new AbilityLoadoutStore();
        loadouts.Create(Caster);
        loadouts.TryGet(Caster, out var loadout);
        // Equipping needs the campfire context, the not-in-combat flag and the loadout's current
        // revision. If it fails, the error is put into the assert message.
        Assert.True(formulas.TryCompileAndEquip(Caster, id, revision, FormulaPreparationContext.Campfire, false, context,
            Slot, loadouts, loadout.Revision, out var compiled, out loadout, out var error), error.ToString());
        Assert.True(loadout!.TryGetEntry(Slot, out var entry));
        Assert.Equal(AbilityInvocation.Formula(id, revision), entry.Invocation);

        var cast = abilities.Execute(Command(abilities, entry.Invocation, AbilityTarget.Self(), Caster), 1);
        Assert.Equal(AbilityResultStatus.Accepted, cast.Request.Result.Status);
        // The self-cast heal lifts health from 70 to 80, a gain of 10.
        Assert.Equal(80, Resource(abilities, Caster, pack, "stat/health"));
    }

    [Fact]
    public void MalformedFormulasAndCombatEquipsAreRefused()
    {
        var pack = Pack();
        // Without the caster cell, nothing feeds the heal's entity input, and the compiler reports
        // MissingInput.
        var broken = AbilityFormulaCompiler.Compile(Blueprint(pack, withCaster: false), Context(pack));
        Assert.False(broken.IsValid);
        Assert.Contains(broken.Diagnostics, d => d.Code == FormulaDiagnosticCode.MissingInput);
        // The same blueprint that compiles under the default budget in Context exceeds the
        // KernelOnly budget.
        var tooBig = AbilityFormulaCompiler.Compile(Blueprint(pack, withCaster: true), Context(pack, FormulaBudget.KernelOnly));
        Assert.Contains(tooBig.Diagnostics, d => d.Code == FormulaDiagnosticCode.ComplexityExceeded);

        var formulas = new AbilityFormulaAuthority();
        Assert.True(formulas.TryCreateDraft(Caster, Blueprint(pack, withCaster: true), out var id, out var revision));
        var loadouts = new AbilityLoadoutStore();
        loadouts.Create(Caster);
        loadouts.TryGet(Caster, out var loadout);
        // Passing true for being in combat refuses the equip with InCombat, even at a campfire.
        Assert.False(formulas.TryCompileAndEquip(Caster, id, revision, FormulaPreparationContext.Campfire, true, Context(pack),
            Slot, loadouts, loadout.Revision, out _, out _, out var error));
        Assert.Equal(FormulaAuthorityError.InCombat, error);
        // Outside combat but with no preparation context, the equip is refused with
        // InvalidContext.
        Assert.False(formulas.TryCompileAndEquip(Caster, id, revision, FormulaPreparationContext.None, false, Context(pack),
            Slot, loadouts, loadout.Revision, out _, out _, out error));
        Assert.Equal(FormulaAuthorityError.InvalidContext, error);
    }

    [Fact]
    public void AfflictionsPulseStackAndExpire()
    {
        var afflictions = new AfflictionAuthority();
        var poison = TestPack.Key("affliction/poison");
        afflictions.Register(new AfflictionDefinition(poison, damagePerPulse: 4, pulseSeconds: 1));
        // Applying a key that was never registered returns Unknown.
        Assert.Equal(AfflictionApplyResult.Unknown, afflictions.Apply(Target, TestPack.Key("affliction/unknown"), 3));
        Assert.Equal(AfflictionApplyResult.Added, afflictions.Apply(Target, poison, 3));

        // Advancing one second matches the one-second pulse, giving one pulse of 4 damage on the
        // target.
        var pulses = afflictions.Advance(1.0f);
        Assert.Contains(pulses, p => p.Actor == Target && p.Damage == 4);
        afflictions.Advance(2.5f);
        // After 3.5 seconds in total, past the 3 passed to Apply, the poison is gone.
        Assert.False(afflictions.Has(Target, poison));
    }

    static AbilityFormulaBlueprint Blueprint(ActiveWorldPackSet pack, bool withCaster)
    {
        // The heal sits at (1, 0). With withCaster, the selector goes at (0, 0), directly west,
        // the side the heal's input port faces.
        var cells = new List<AbilityFormulaCell> { new(new FormulaCoordinate(1, 0), pack.Handle("piece/heal"), 0, 10) };
        if (withCaster) cells.Insert(0, new AbilityFormulaCell(new FormulaCoordinate(0, 0), pack.Handle("piece/caster"), 0, 0));
        return new AbilityFormulaBlueprint(default, Caster, 0, "mend", cells);
    }

    static FormulaCompileContext Context(ActiveWorldPackSet pack, FormulaBudget? budget = null)
    {
        var progressions = new ProgressionStore();
        progressions.Create(Caster, 0);
        progressions.TryGetSnapshot(Caster, out var progression);
        // Gives the caster a fresh progression and, unless a budget is passed, a budget the
        // two-piece blueprint fits. The policy allows every domain.
        return new FormulaCompileContext(pack, progression!, budget ?? new FormulaBudget(24, 9, 9, 1000, 100_000), AllowAllFormulaDomainPolicy.Instance);
    }
}
