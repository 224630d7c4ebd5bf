/*
 * Exercises spell casting and ability presentation in the isekai pack. Each cast passes the
 * progression revision, the ability-state revision of the caster and, for targeted spells, of the
 * target, plus a tick. The returned status says whether the cast was accepted or which check
 * refused it. Most tests start from a trained world so the actor knows the techniques. The
 * presentation test checks which events the controller accepts and what the static VFX table
 * holds.
 */
using System;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.PacksIsekai;

[Collection("UnityEngine")]
public class IsekaiAbilityTests
{
    /// <summary>A world whose actor has learned the ward and holds the guild's spells, with the road mimic as a target.</summary>
    static IsekaiWorld Trained()
    {
        var world = new IsekaiWorld();
        world.CompleteGuildCommission();
        world.Spells.SynchronizeActor(world.Actor, default, out _);
        world.Abilities.RegisterActor(world.RoadMimic, new AbilityVector(0, 0, 5), Array.Empty<ContentHandle>());
        return world;
    }

    /// <summary>
    /// The ability-state revision of an actor, passed with each cast as the state the caller
    /// expects.
    /// </summary>
    static uint Revision(IsekaiWorld world, EntityId actor) => world.ActorState(actor).AbilityState.Revision;

    [Fact]
    public void FrostBindLandsOnItsTargetAndItsCooldownHolds()
    {
        var world = Trained();
        var mana = world.Creatures.GetActorStat(world.Actor, BuiltInWorldPackIds.Mana);
        var cast = world.Spells.CastFrostBind(world.Actor, world.RoadMimic, world.Progression.Revision,
            Revision(world, world.Actor), Revision(world, world.RoadMimic), 1);
        Assert.Equal(IsekaiAbilityCastStatus.Accepted, cast.Status);
        // An accepted frost bind takes 12 mana, so the reported mana is the earlier value minus
        // 12.
        Assert.Equal(mana - 12, cast.Mana);

        // Advancing to tick 20 resolves the cast made at tick 1 into exactly one effect, a frost
        // bind status on the mimic.
        var decisions = world.Spells.AdvanceTo(20);
        var effect = Assert.Single(decisions.SelectMany(d => d.Effects));
        Assert.Equal(BuiltInWorldPackIds.ApplyFrostBindEffect, world.Pack.Content.GetDeclaration(effect.Effect).Key);
        Assert.Equal(world.RoadMimic, effect.AffectedEntity);
        Assert.Single(world.ActorState(world.RoadMimic).AbilityState.Statuses);

        // A recast at tick 30 is still refused with CooldownActive, so the cooldown outlasts the
        // 29 ticks since the first cast.
        var again = world.Spells.CastFrostBind(world.Actor, world.RoadMimic, world.Progression.Revision,
            Revision(world, world.Actor), Revision(world, world.RoadMimic), 30);
        Assert.Equal(IsekaiAbilityCastStatus.CooldownActive, again.Status);
    }

    [Fact]
    public void EmberBoltAndWindStepAreCastAlongADirection()
    {
        var world = Trained();
        // Ember bolt and wind step take a direction vector instead of a target entity, so only the
        // caster's revision is passed.
        Assert.Equal(IsekaiAbilityCastStatus.Accepted, world.Spells.CastEmberBolt(world.Actor, new AbilityVector(0, 0, 1),
            world.Progression.Revision, Revision(world, world.Actor), 1).Status);
        world.Spells.AdvanceTo(20);
        Assert.Equal(IsekaiAbilityCastStatus.Accepted, world.Spells.CastWindStep(world.Actor, new AbilityVector(1, 0, 0),
            world.Progression.Revision, Revision(world, world.Actor), 21).Status);
    }

    [Fact]
    public void SelfSpellsWardTheCasterAndAreRefusedWithoutManaOrTechnique()
    {
        var world = Trained();
        Assert.Equal(IsekaiAbilityCastStatus.Accepted,
            world.Spells.CastArcaneWard(world.Actor, world.Progression.Revision, Revision(world, world.Actor), 1).Status);
        Assert.Equal(IsekaiAbilityCastStatus.Accepted,
            world.Spells.CastStoneSkin(world.Actor, world.Progression.Revision, Revision(world, world.Actor), 2).Status);
        // Arcane ward and stone skin each leave one status on the caster, two in all.
        Assert.Equal(2, world.ActorState(world.Actor).AbilityState.Statuses.Count);

        // At 0 mana a technique the actor already knows is refused with InsufficientMana.
        world.Creatures.SetActorStat(world.Actor, BuiltInWorldPackIds.Mana, 0);
        var broke = world.Spells.CastFrostBind(world.Actor, world.RoadMimic, world.Progression.Revision,
            Revision(world, world.Actor), Revision(world, world.RoadMimic), 3);
        Assert.Equal(IsekaiAbilityCastStatus.InsufficientMana, broke.Status);
        // A progression revision one past the current one is refused with a mismatch, even for a
        // spell the actor knows.
        Assert.Equal(IsekaiAbilityCastStatus.ProgressionRevisionMismatch,
            world.Spells.CastStoneSkin(world.Actor, world.Progression.Revision + 1, Revision(world, world.Actor), 4).Status);

        // A world without the guild commission has not learned frost bind. An entity id that no
        // actor has yields OwnerNotFound as caster.
        var novice = new IsekaiWorld();
        Assert.Equal(IsekaiAbilityCastStatus.TechniqueLocked,
            novice.Spells.CastFrostBind(novice.Actor, novice.RoadMimic, novice.Progression.Revision, 0, 0, 1).Status);
        Assert.Equal(IsekaiAbilityCastStatus.OwnerNotFound,
            novice.Spells.CastArcaneWard(new EntityId(42UL), 0, 0, 1).Status);
    }

    [Fact]
    public void AHealingEffectIsPresentedFromItsRecipeAndStatusesHaveTheirVfx()
    {
        EngineLoop.Reset();
        var world = new IsekaiWorld();
        var presentation = new GameObject("presentation").AddComponent<IsekaiAbilityPresentationController>();
        // The position lookup knows only the actor and returns null for every other entity.
        presentation.Initialize(world.Pack.Content, IsekaiAbilityPresentationRecipe.LoadAll(), 20,
            actor => actor == world.Actor ? new Vector3(1f, 2f, 3f) : null);

        var heal = world.Pack.Content.Resolve(BuiltInWorldPackIds.HealingLightEffect);
        // The heal targets the actor, whose position is known, and one visual becomes active.
        Assert.True(presentation.TryPresent(new IsekaiAbilityPresentationEvent(heal, AbilityEffectFamily.Heal,
            world.Actor, AbilityTarget.ForEntity(world.Actor), 15, 0, 1, world.Actor)));
        Assert.Equal(1, presentation.ActiveVisualCount);
        // The same heal aimed at the road mimic, whose position the lookup lacks, is rejected. So
        // is the ApplyStatus frost event below, which brings the rejected count to 2.
        Assert.False(presentation.TryPresent(new IsekaiAbilityPresentationEvent(heal, AbilityEffectFamily.Heal,
            world.RoadMimic, AbilityTarget.ForEntity(world.RoadMimic), 15, 0, 1)));
        var frost = world.Pack.Content.Resolve(BuiltInWorldPackIds.ApplyFrostBindEffect);
        Assert.False(presentation.TryPresent(new IsekaiAbilityPresentationEvent(frost, AbilityEffectFamily.ApplyStatus,
            world.Actor, AbilityTarget.ForEntity(world.Actor), 1, 100, 1)));
        Assert.Equal(2UL, presentation.RejectedEventCount);

        // The VFX table is a static lookup by effect key, independent of the presentation
        // controller above.
        Assert.True(IsekaiAbilityVfxTable.TryGet(BuiltInWorldPackIds.ApplyFrostBindEffect, out var frostVfx));
        Assert.Equal("frost_bind", frostVfx.Pulse);
        Assert.True(IsekaiAbilityVfxTable.TryGet(BuiltInWorldPackIds.EmberProjectileEffect, out var ember));
        Assert.Equal("fireball", ember.Travel);
    }
}
