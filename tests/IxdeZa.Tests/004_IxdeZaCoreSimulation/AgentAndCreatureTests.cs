/*
 * Tests agent behavior scheduling and creature interactions. WalkingMotor moves along x at a fixed
 * rate, so the scheduler, MoveToBehavior and AuthoritativeAgentBehavior can be stepped tick by
 * tick while the test decides when the motor moves. The creature tests use a pack where weakening
 * and defeating both spend mana. Every Execute must pass the creature's current revision.
 * Weakening lowers corruption until defeat is allowed; weakened further, the creature is purified
 * and can be bonded through ProgressionStore.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class AgentAndCreatureTests
{
    static readonly EntityId Agent = new(7), Player = new(1), Creature = new(50);

    /// <summary>Walks one metre a second along x toward the destination.</summary>
    sealed class WalkingMotor : IAgentMotor
    {
        AbilityVector _destination;
        public bool Refuse;
        public AbilityVector FootPosition { get; private set; }
        public AgentMoveState MoveState { get; private set; }
        public bool MoveTo(AbilityVector feetDestination, double tolerance)
        {
            // While Refuse is set, every move request fails and the motor's state is left as it
            // was.
            if (Refuse) return false;
            _destination = feetDestination; MoveState = AgentMoveState.Moving; return true;
        }
        public void Stop() => MoveState = AgentMoveState.Stopped;
        public void Step(double seconds)
        {
            if (MoveState != AgentMoveState.Moving) return;
            // Moves only along x, one unit per second, and is clamped so it never passes the
            // destination. The tolerance is ignored, so arrival means reaching x exactly. From 0
            // toward 3 with one-second steps, x reads 1, 2, then 3 and the state becomes Arrived.
            double x = Math.Min(_destination.X, FootPosition.X + seconds);
            FootPosition = new AbilityVector(x, 0, 0);
            if (x >= _destination.X) MoveState = AgentMoveState.Arrived;
        }
    }

    [Fact]
    public void SchedulerTicksAnAgentAlongItsRouteUntilItArrives()
    {
        var motor = new WalkingMotor();
        // The route is 3 along x with tolerance 0.1. The sequence can only succeed after the move
        // succeeds and the following action returns Success.
        var tree = new BehaviorSequence(new MoveToBehavior(motor, new AbilityVector(3, 0, 0), 0.1, 10),
            new BehaviorAction(_ => BehaviorStatus.Success));
        var scheduler = new AgentBehaviorScheduler();
        BehaviorStatus? finished = null;
        // The registered tick steps the motor before ticking the tree, so each tree tick sees the
        // position after that second of walking. The completion callback records the final status.
        scheduler.Register(Agent, seconds => { motor.Step(seconds); return tree.Tick(seconds); }, (status, _) => finished = status);

        // Each call ticks the single registered agent. At one second per tick it arrives after
        // three ticks, well within the loop's ten.
        for (int i = 0; i < 10 && finished is null; i++) Assert.Equal(1, scheduler.Tick(1.0, 4));
        Assert.Equal(BehaviorStatus.Success, finished);
        Assert.Equal(3, motor.FootPosition.X);
        // An agent that has finished is removed from the scheduler.
        Assert.False(scheduler.Contains(Agent));
    }

    [Fact]
    public void SchedulerFailsAnAgentWhoseMoveIsRefusedOrWhoseTreeThrows()
    {
        var motor = new WalkingMotor { Refuse = true };
        var move = new MoveToBehavior(motor, new AbilityVector(3, 0, 0), 0.1, 10);
        var scheduler = new AgentBehaviorScheduler();
        BehaviorStatus? refused = null, thrown = null;
        scheduler.Register(Agent, move.Tick, (status, _) => refused = status);
        // A tree that throws is caught by the scheduler and reported as a failure for that agent
        // instead of escaping Tick.
        scheduler.Register(new EntityId(8), _ => throw new InvalidOperationException("broken tree"), (status, _) => thrown = status);

        // Both agents are handled in the same tick, and both fail in it.
        Assert.Equal(2, scheduler.Tick(0.5, 4));
        Assert.Equal(BehaviorStatus.Failure, refused);
        Assert.Equal(BehaviorStatus.Failure, thrown);
        Assert.Equal(new EntityId(8), scheduler.LastFaultActor);
    }

    [Fact]
    public void AuthoritativeBehaviorMovesTheActorWithItsMotorAndFailsWhenSimulationStops()
    {
        var abilities = new AbilityAuthority(TestPack.Enable(TestPack.Declare("item/none", ContentKind.Item)));
        abilities.RegisterActor(Agent, new AbilityVector(0, 0, 0));
        var motor = new WalkingMotor();
        bool maySimulate = true;
        // The actor's ability position follows the motor's foot position plus the (0, 1, 0)
        // offset, and the behavior stops once the maySimulate callback returns false.
        using var behavior = new AuthoritativeAgentBehavior(abilities, Agent, motor,
            new MoveToBehavior(motor, new AbilityVector(2, 0, 0), 0.1, 10), () => maySimulate, new AbilityVector(0, 1, 0));

        // The first tick only issues the move, so the motor has not stepped yet.
        Assert.Equal(BehaviorStatus.Running, behavior.Tick(1));
        motor.Step(1);
        Assert.Equal(BehaviorStatus.Running, behavior.Tick(1));
        abilities.TryGetActor(Agent, out var moved);
        // After one motor step the foot is at x 1, and with the offset the actor sits at (1, 1,
        // 0).
        Assert.Equal(new AbilityVector(1, 1, 0), moved.Position);
        motor.Step(1);
        Assert.Equal(BehaviorStatus.Success, behavior.Tick(1));

        maySimulate = false;
        // Once simulation is disallowed, the behavior fails, records a reason and stops the motor.
        Assert.Equal(BehaviorStatus.Failure, behavior.Tick(1));
        Assert.NotNull(behavior.FailureReason);
        Assert.Equal(AgentMoveState.Stopped, motor.MoveState);
    }

    /// <summary>
    /// The player starts with the full 20 mana. The slime's interaction pairs the weaken action
    /// with the defeat action.
    /// </summary>
    static ActiveWorldPackSet CreaturePack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
        new[]
        {
            TestPack.Declare("stat/mana", ContentKind.Stat), TestPack.Declare("creature/slime", ContentKind.Creature, TestPack.Key("action/weaken"), TestPack.Key("action/defeat")),
            TestPack.Declare("action/weaken", ContentKind.Action, TestPack.Key("stat/mana")),
            TestPack.Declare("action/defeat", ContentKind.Action, TestPack.Key("stat/mana")),
        },
        stats: new[] { new WorldStatDefinition(TestPack.Key("stat/mana"), 0, 20, 20) },
        actions: new[]
        {
            new WorldActionDefinition(TestPack.Key("action/weaken"), TestPack.Key("stat/mana"), -5, 5),
            new WorldActionDefinition(TestPack.Key("action/defeat"), TestPack.Key("stat/mana"), -5, 5),
        },
        creatureInteractions: new[]
        {
            new WorldCreatureInteractionDefinition(TestPack.Key("creature/slime"), TestPack.Key("action/weaken"), TestPack.Key("action/defeat"), 10, 4, 2, true),
        }));

    [Fact]
    public void WeakeningWearsACreatureDownUntilItCanBeDefeated()
    {
        var pack = CreaturePack();
        var creatures = new CreatureInteractionAuthority(pack);
        Assert.True(creatures.RegisterActor(Player));
        Assert.True(creatures.Spawn(Creature, TestPack.Key("creature/slime")));
        var weaken = TestPack.Key("action/weaken");
        var defeat = TestPack.Key("action/defeat");

        creatures.TryGetSnapshot(Creature, out var slime);
        // At its starting corruption the slime resists defeat. The refused attempt leaves the
        // revision unchanged, so the weaken that follows is accepted with it.
        Assert.Equal(CreatureInteractionExecutionStatus.TargetResistant, creatures.Execute(Player, Creature, slime.Revision, defeat).Status);
        var weakened = creatures.Execute(Player, Creature, slime.Revision, weaken);
        Assert.Equal(CreatureInteractionExecutionStatus.Accepted, weakened.Status);
        // One weaken takes corruption to 6 and leaves the player 15 of 20 mana.
        Assert.Equal(6, weakened.Snapshot.Corruption);
        Assert.Equal(15, creatures.GetActorStat(Player, TestPack.Key("stat/mana")));
        // Reusing the revision from before the weaken is refused with StateChanged, because the
        // accepted weaken moved the creature on.
        Assert.Equal(CreatureInteractionExecutionStatus.StateChanged, creatures.Execute(Player, Creature, slime.Revision, weaken).Status);
        weakened = creatures.Execute(Player, Creature, weakened.Snapshot.Revision, weaken);
        // With the new revision, a second weaken takes corruption from 6 to 2.
        Assert.Equal(2, weakened.Snapshot.Corruption);

        // At corruption 2 defeat is accepted. After that, the resolved creature refuses any
        // further action.
        var defeated = creatures.Execute(Player, Creature, weakened.Snapshot.Revision, defeat);
        Assert.Equal(CreatureInteractionExecutionStatus.Accepted, defeated.Status);
        Assert.Equal(CreatureInteractionResolution.Defeated, defeated.Snapshot.Resolution);
        Assert.Equal(CreatureInteractionExecutionStatus.TargetResolved, creatures.Execute(Player, Creature, defeated.Snapshot.Revision, weaken).Status);
    }

    [Fact]
    public void APurifiedBondEligibleCreatureCanBeBonded()
    {
        var pack = CreaturePack();
        var creatures = new CreatureInteractionAuthority(pack);
        creatures.RegisterActor(Player);
        creatures.Spawn(Creature, TestPack.Key("creature/slime"));
        var weaken = TestPack.Key("action/weaken");
        CreatureInteractionExecutionResult result = default;
        int revision = 0;
        // Each result's revision is passed into the next call, starting at 0, which the fresh
        // creature accepts. Three weakens carry it past the point where defeat was allowed, on to
        // purification.
        for (int i = 0; i < 3; i++) { result = creatures.Execute(Player, Creature, revision, weaken); revision = result.Snapshot.Revision; }
        Assert.Equal(CreatureInteractionResolution.Purified, result.Snapshot.Resolution);
        Assert.True(result.Snapshot.BondEligible);
        // Each of the three weakens was paid for with 5 mana.
        Assert.Equal(5, creatures.GetActorStat(Player, TestPack.Key("stat/mana")));

        var progressions = new ProgressionStore();
        progressions.Create(Player, 0);
        progressions.TryGetSnapshot(Player, out var progression);
        // ProgressionStore checks the bond against the player's progression revision and the
        // slime's content handle. The interaction authority is not consulted.
        Assert.True(progressions.TryFormBond(Player, progression!.Revision, pack.Handle("creature/slime"), 1, out _, out _));
    }
}
