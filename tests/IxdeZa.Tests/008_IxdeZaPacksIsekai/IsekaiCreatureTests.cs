/*
 * Tests the isekai creature scene, melee targeting and the commission agent against a fresh
 * IsekaiWorld. The scene controller spawns actors for the forest sprite and the road mimic and
 * routes actions to the world's creature authority. The melee query filters targets by hostility,
 * creature state and a world field. The agent works commission stages in a fixed order, takes each
 * stage's behaviour node from a composer callback, and fails when a node reports success but the
 * world has not moved on.
 */
using System.Collections.Generic;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.PacksIsekai;

[Collection("UnityEngine")]
public class IsekaiCreatureTests
{
    /// <summary>
    /// Blocked decides target legality, and line of sight is always clear.
    /// </summary>
    sealed class OpenField : IMeleeWorldQuery
    {
        public bool Blocked;
        public bool IsLegalTarget(EntityId actor, EntityId target) => !Blocked;
        public bool HasLineOfSight(EntityId actor, AbilityVector origin, EntityId target, AbilityVector position) => true;
    }

    /// <summary>
    /// Resets the engine loop before adding the controller, so each test works on a fresh scene;
    /// the last two Initialize arguments are null.
    /// </summary>
    static IsekaiCreatureSceneController Scene(IsekaiWorld world)
    {
        EngineLoop.Reset();
        var scene = new GameObject("creatures").AddComponent<IsekaiCreatureSceneController>();
        scene.Initialize(world.Creatures, world.Actor, world.ForestSprite, world.RoadMimic, null, null);
        return scene;
    }

    [Fact]
    public void TheSceneSpawnsBothCreaturesAndSubmitsAnActionToTheAuthority()
    {
        var world = new IsekaiWorld();
        var scene = Scene(world);
        // Only the sprite and the mimic become scene actors; the player actor is not counted.
        Assert.Equal(2, scene.Actors.Count);
        var completed = new List<CreatureInteractionExecutionResult>();
        scene.InteractionCompleted += completed.Add;

        // A successful submit has taken effect once it returns. The sprite's scene snapshot
        // matches the world, one completion was raised and feedback exists.
        Assert.True(scene.TrySubmit(world.ForestSprite, BuiltInWorldPackIds.WeakenMonster));
        Assert.True(scene.TryGetActor(world.ForestSprite, out var sprite));
        Assert.Equal(world.Snapshot(world.ForestSprite), sprite.Snapshot);
        Assert.Single(completed);
        Assert.NotEmpty(scene.Feedback);
    }

    [Fact]
    public void TheSceneReportsARefusedActionAndIgnoresAnUnknownTarget()
    {
        var world = new IsekaiWorld();
        var scene = Scene(world);
        // Defeat on the mimic is refused as TargetResistant and leaves it Active, so a refusal
        // changes no creature state.
        Assert.False(scene.TryExecute(world.RoadMimic, BuiltInWorldPackIds.DefeatMonster, out var resisted));
        Assert.Equal(CreatureInteractionExecutionStatus.TargetResistant, resisted.Status);
        Assert.Equal(CreatureInteractionResolution.Active, world.Snapshot(world.RoadMimic).Resolution);
        // An entity the scene never spawned is refused without an exception.
        Assert.False(scene.TrySubmit(new EntityId(99UL), BuiltInWorldPackIds.WeakenMonster));
    }

    [Fact]
    public void MeleeTargetsOnlyHostileMonstersTheFieldAllows()
    {
        var world = new IsekaiWorld();
        var field = new OpenField();
        var melee = new IsekaiMeleeWorldQuery(world.Pack, world.Creatures, field);
        // Only the hostile mimic is legal; the friendly sprite and an unknown id are not.
        Assert.True(melee.IsLegalTarget(world.Actor, world.RoadMimic));
        Assert.False(melee.IsLegalTarget(world.Actor, world.ForestSprite));
        Assert.False(melee.IsLegalTarget(world.Actor, new EntityId(99UL)));
        field.Blocked = true;
        Assert.False(melee.IsLegalTarget(world.Actor, world.RoadMimic));
        field.Blocked = false;
        // Once the mimic is weakened it is no longer a legal target, even with the field open.
        world.Weaken(world.RoadMimic);
        Assert.False(melee.IsLegalTarget(world.Actor, world.RoadMimic));
    }

    [Fact]
    public void TheCommissionAgentWorksEachStageInTurnUntilTheCommissionIsDone()
    {
        var world = new IsekaiWorld();
        var stages = new List<IsekaiCommissionAgentStage>();
        var ingredients = world.Guild.GetWardIngredients();
        // Logs each stage the agent asks for and returns an action that performs that stage's work
        // on the world and always reports success.
        BehaviorNode Compose(IsekaiCommissionAgentStage stage)
        {
            stages.Add(stage);
            return new BehaviorAction(_ =>
            {
                switch (stage)
                {
                    case IsekaiCommissionAgentStage.Begin: world.Handoff.EnsureActor(world.Actor); break;
                    case IsekaiCommissionAgentStage.AcquireWardIngredients:
                        // Ingredient costs hold content handles, so each is mapped back to its key
                        // before the quantity is given.
                        foreach (var cost in ingredients) world.Give(world.Pack.Content.GetDeclaration(cost.Item).Key, cost.Quantity);
                        break;
                    case IsekaiCommissionAgentStage.CraftWard: world.Guild.CraftGuildWard(world.Actor, world.Inventory.Revision); break;
                    // The handoff applies the result of weakening the sprite for the actor.
                    case IsekaiCommissionAgentStage.ResolveObjectives: world.Handoff.Apply(world.Actor, world.Weaken(world.ForestSprite)); break;
                    case IsekaiCommissionAgentStage.TurnIn: world.Guild.TurnInGuildCommission(world.Actor, world.Inventory.Revision, world.Progression.Revision); break;
                }
                return BehaviorStatus.Success;
            });
        }

        // The tuple callback supplies the current inventory and progression each time the agent
        // checks them.
        var agent = new IsekaiCommissionAgentBehavior(world.Actor, world.Pack.Content, ingredients, () => (world.Inventory, world.Progression), Compose);
        var status = BehaviorStatus.Running;
        // The loop allows at most ten ticks of 0.1 and stops as soon as the agent leaves Running.
        // All five stages must finish within that limit.
        for (var tick = 0; tick < 10 && status == BehaviorStatus.Running; tick++) status = agent.Tick(0.1);

        Assert.Equal(BehaviorStatus.Success, status);
        Assert.Equal(new[]
        {
            IsekaiCommissionAgentStage.Begin, IsekaiCommissionAgentStage.AcquireWardIngredients, IsekaiCommissionAgentStage.CraftWard,
            IsekaiCommissionAgentStage.ResolveObjectives, IsekaiCommissionAgentStage.TurnIn,
        }, stages);
    }

    [Fact]
    public void TheCommissionAgentFailsWhenAStageSucceedsWithoutProgress()
    {
        var world = new IsekaiWorld();
        var agent = new IsekaiCommissionAgentBehavior(world.Actor, world.Pack.Content, world.Guild.GetWardIngredients(),
            () => (world.Inventory, world.Progression), _ => new BehaviorAction(_ => BehaviorStatus.Success));
        // A node that reports success without changing inventory or progression fails the agent on
        // the first tick.
        Assert.Equal(BehaviorStatus.Failure, agent.Tick(0.1));

        var stranger = new IsekaiCommissionAgentBehavior(new EntityId(5UL), world.Pack.Content, world.Guild.GetWardIngredients(),
            () => (world.Inventory, world.Progression), _ => new BehaviorAction(_ => BehaviorStatus.Success));
        // An agent for an actor the world does not know also fails on the first tick.
        Assert.Equal(BehaviorStatus.Failure, stranger.Tick(0.1));
    }
}
