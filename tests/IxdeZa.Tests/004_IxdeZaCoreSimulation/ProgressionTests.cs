/*
 * Drives the progression systems end to end against one shared test pack. Quests begin and resolve
 * through a ProgressionStore, objectives count domain events, unlocks and attribute points are
 * spent against the store, deliveries move cargo through an InventoryStore, escorts advance by
 * ticks, and landmarks credit mastery experience. Each test builds a fresh pack with Pack() and a
 * fresh store with Progression(), so no state carries between tests. Store mutations quote a
 * snapshot revision, and each test threads the revision from the last returned snapshot into the
 * next call; quoting a stale one is how a mismatch is provoked.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class ProgressionTests
{
    /// <summary>
    /// Every progression, inventory, escort and discovery record in these tests is keyed by this
    /// one id.
    /// </summary>
    static readonly EntityId Hero = new(1);

    /// <summary>
    /// Declares every content key the tests resolve, then attaches the gameplay definitions that
    /// use them. The quest references its outcome, technique and faction, and the objective
    /// references the rat creature, so each of those keys is declared too. The 10 and 2 on the
    /// quest match the reputation and unspent attribute points the first test expects after
    /// resolving. The objective needs 3 rats, which the first test reaches as 2 plus 1. Might has a
    /// cap of 3, which the second test fills exactly.
    /// </summary>
    static ActiveWorldPackSet Pack() => TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
        new[]
        {
            TestPack.Declare("quest/rats", ContentKind.Quest, TestPack.Key("outcome/cleared"), TestPack.Key("technique/sweep"), TestPack.Key("faction/town")),
            TestPack.Declare("outcome/cleared", ContentKind.QuestOutcome), TestPack.Declare("technique/sweep", ContentKind.Technique),
            TestPack.Declare("faction/town", ContentKind.Faction), TestPack.Declare("creature/rat", ContentKind.Entity),
            TestPack.Declare("objective/rats", ContentKind.QuestObjective, TestPack.Key("creature/rat")),
            TestPack.Declare("title/ratcatcher", ContentKind.Title), TestPack.Declare("attribute/might", ContentKind.Attribute),
            TestPack.Declare("mastery/explore", ContentKind.Mastery), TestPack.Declare("landmark/tower", ContentKind.Entity),
            TestPack.Declare("item/letter", ContentKind.Item),
        },
        quests: new[] { new WorldQuestDefinition(TestPack.Key("quest/rats"), new[] { TestPack.Key("outcome/cleared") }, TestPack.Key("technique/sweep"), TestPack.Key("faction/town"), 10, 2) },
        questObjectives: new[] { new QuestObjectiveDefinition(TestPack.Key("objective/rats"), QuestObjectiveKind.DefeatCreatureGroup, TestPack.Key("creature/rat"), 3) },
        unlocks: new[] { new PermanentUnlockDefinition(TestPack.Key("title/ratcatcher"), PermanentUnlockKind.Title) },
        attributes: new[] { new WorldAttributeDefinition(TestPack.Key("attribute/might"), 3) },
        masteries: new[] { new MasteryDefinition(TestPack.Key("mastery/explore"), new long[] { 100, 1000 }, 10, 50) }));

    /// <summary>
    /// Creates the hero's record and reads back its first snapshot, because every later mutation
    /// must quote the revision the store currently holds. The snapshot is expected to exist right
    /// after Create, hence the null-forgiving operator.
    /// </summary>
    static (ProgressionStore Store, uint Revision) Progression()
    {
        var store = new ProgressionStore();
        store.Create(Hero, 0);
        store.TryGetSnapshot(Hero, out var snapshot);
        return (store, snapshot!.Revision);
    }

    [Fact]
    public void QuestBeginsTracksItsObjectiveAndResolvesWithItsRewards()
    {
        var pack = Pack();
        var (store, revision) = Progression();
        var quests = new QuestProgressionRuntime(pack, store);
        // The second Begin quotes the new revision, so it is refused as QuestAlreadyStarted by the
        // duplicate check rather than by a revision check.
        var begun = quests.Begin(Hero, revision, TestPack.Key("quest/rats"));
        Assert.Equal(QuestProgressionStatus.Accepted, begun.Status);
        Assert.Equal(QuestProgressionStatus.QuestAlreadyStarted, quests.Begin(Hero, begun.Snapshot!.Revision, TestPack.Key("quest/rats")).Status);

        var objectives = new QuestObjectiveRuntime(pack);
        var objective = objectives.CreateObjective(new QuestObjectiveId(1), pack.Handle("objective/rats"), Hero, 0);
        var rat = pack.Handle("creature/rat");
        // Event 1 reports two rats. Sending the same event again is reported as Duplicate and must
        // not count twice. Event 2 adds one rat, for 2 + 1 = 3, which completes the objective.
        objectives.ApplyDomainEvent(new QuestDomainEvent(1, Hero, QuestObjectiveKind.DefeatCreatureGroup, rat, 2, default, 5));
        Assert.Equal(ObjectiveUpdateStatus.Duplicate, objectives.ApplyDomainEvent(new QuestDomainEvent(1, Hero, QuestObjectiveKind.DefeatCreatureGroup, rat, 2, default, 5)).Status);
        var done = objectives.ApplyDomainEvent(new QuestDomainEvent(2, Hero, QuestObjectiveKind.DefeatCreatureGroup, rat, 1, default, 6));
        Assert.True(done.UpdatedObjectives.Single().IsCompleted);

        // Resolve quotes the revision from Begin's snapshot, so the refused second Begin must not
        // have advanced the revision, or this call would fail.
        var resolved = quests.Resolve(Hero, begun.Snapshot.Revision, TestPack.Key("quest/rats"), TestPack.Key("outcome/cleared"));
        Assert.Equal(QuestProgressionStatus.Accepted, resolved.Status);
        Assert.Equal(2, resolved.Snapshot!.UnspentAttributePoints);
        Assert.True(store.TryGetReputation(Hero, pack.Handle("faction/town"), out int reputation));
        Assert.Equal(10, reputation);
        // A key that was never declared in the pack is reported as UnknownQuest, not as a revision
        // or state error.
        Assert.Equal(QuestProgressionStatus.UnknownQuest, quests.Begin(Hero, resolved.Snapshot.Revision, TestPack.Key("quest/none")).Status);
    }

    [Fact]
    public void UnlocksAndAttributesSpendProgressionOnce()
    {
        var pack = Pack();
        var (store, revision) = Progression();
        var unlocks = new PermanentUnlockAuthority(pack, store);
        // The first grant uses the freshly created revision and succeeds.
        var granted = unlocks.TryGrant(Hero, pack.Handle("title/ratcatcher"), revision);
        Assert.Equal(PermanentUnlockResultStatus.Granted, granted.Status);
        // Repeating the grant with the same, now stale, revision is refused as RevisionMismatch,
        // so the title is granted only once.
        Assert.Equal(PermanentUnlockResultStatus.RevisionMismatch, unlocks.TryGrant(Hero, pack.Handle("title/ratcatcher"), revision).Status);

        var attributes = new AttributeProgressionRuntime(pack, store);
        var points = attributes.GrantPoints(Hero, granted.Snapshot.Revision, 4);
        Assert.Equal(AttributeProgressionStatus.Accepted, points.Status);
        // Spending 3 of the 4 points reaches might's cap of 3 from Pack(), leaving 1 unspent.
        var might = attributes.Allocate(Hero, points.Snapshot.Revision, TestPack.Key("attribute/might"), 3);
        Assert.Equal(AttributeProgressionStatus.Accepted, might.Status);
        // Both refused allocations quote the same revision and Retrain then succeeds with it,
        // which shows that rejected calls leave the revision unchanged.
        Assert.Equal(AttributeProgressionStatus.AttributeCapExceeded, attributes.Allocate(Hero, might.Snapshot.Revision, TestPack.Key("attribute/might"), 1).Status);
        Assert.Equal(AttributeProgressionStatus.UnknownAttribute, attributes.Allocate(Hero, might.Snapshot.Revision, TestPack.Key("attribute/none"), 1).Status);
        var retrained = attributes.Retrain(Hero, might.Snapshot.Revision);
        Assert.Equal(AttributeProgressionStatus.Accepted, retrained.Status);
        // Retrain returns the 3 allocated points to the 1 left unspent, giving 4.
        Assert.Equal(4, retrained.Snapshot.UnspentAttributePoints);
    }

    [Fact]
    public void DeliveryCarriesCargoToItsDestinationForItsReward()
    {
        var pack = Pack();
        var letter = pack.Handle("item/letter");
        var inventories = new InventoryStore();
        inventories.Create(Hero, 9, 9);
        // Carries one letter from town/a to town/b for 25 currency, the amount asserted on
        // completion. The town keys are plain keys and are not declared in the pack.
        var deliveries = new DeliveryAuthority(new[]
        {
            new DeliveryDefinition(TestPack.Key("delivery/letter"), TestPack.Key("town/a"), TestPack.Key("town/b"), letter, 1, 100, 25, pack.Handle("faction/town"), 5),
        });
        var key = TestPack.Key("delivery/letter");

        // Accepting puts the letter into the hero's inventory, in slot 0 as checked below. A
        // second accept of the same delivery by the same hero fails.
        Assert.True(deliveries.TryAcceptDelivery(key, Hero, inventories, 0, out var error), error);
        Assert.False(deliveries.TryAcceptDelivery(key, Hero, inventories, 0, out _));
        inventories.TryGetSnapshot(Hero, out var carrying);
        Assert.Equal(letter, carrying.GetSlot(0).Item);
        // Completing at the origin town fails, and the result reports no success.
        Assert.False(deliveries.TryCompleteDelivery(key, Hero, TestPack.Key("town/a"), inventories, 10, out var early));
        Assert.False(early.IsSuccess);
        // Completing at the destination pays the reward and takes the letter back out of slot 0.
        Assert.True(deliveries.TryCompleteDelivery(key, Hero, TestPack.Key("town/b"), inventories, 20, out var delivered));
        Assert.Equal(25, delivered.RewardCurrency);
        inventories.TryGetSnapshot(Hero, out var after);
        Assert.True(after.GetSlot(0).IsEmpty);
    }

    [Fact]
    public void EscortWalksItsRouteAndDiscoveryCreditsTheFirstVisit()
    {
        var escorts = new EscortAuthority(new[]
        {
            new EscortDefinition(TestPack.Key("escort/merchant"), new EntityId(90),
                new[] { new EscortPosition(0, 0, 0), new EscortPosition(3, 0, 0) }, movementSpeed: 1),
        });
        var key = TestPack.Key("escort/merchant");
        // The route runs from x = 0 to x = 3 at speed 1, so about three one-second ticks reach the
        // end. The cap of 10 iterations stops the loop if arrival never comes, and the assert
        // after it then fails.
        Assert.True(escorts.TryStartEscort(key, Hero));
        EscortStatus status = default;
        for (int i = 0; i < 10 && status.State != EscortState.Arrived; i++)
            Assert.True(escorts.UpdateTick(key, 1f, status.CurrentPosition, 0, out status));
        Assert.Equal(EscortState.Arrived, status.State);
        // An escort that has already arrived cannot be started again.
        Assert.False(escorts.TryStartEscort(key, Hero));

        var pack = Pack();
        // The revision is discarded because TryDiscoverLandmark takes none and writes mastery
        // straight into the store.
        var (store, _) = Progression();
        // The tower stands at (100, 0, 100) with a discovery radius of 10, and a first visit is
        // worth 120 explore mastery experience.
        var discovery = new DiscoveryAuthority(new[]
        {
            new LandmarkDiscoveryDefinition(TestPack.Key("landmark/tower"), pack.Handle("landmark/tower"), pack.Handle("mastery/explore"), default,
                new EscortPosition(100, 0, 100), discoveryRadius: 10, firstDiscoveryMasteryXp: 120),
        });
        var tower = TestPack.Key("landmark/tower");
        // The origin is far outside the radius, so nothing is discovered.
        Assert.False(discovery.TryDiscoverLandmark(Hero, new EscortPosition(0, 0, 0), tower, store, null, out _));
        // (95, 0, 100) is 5 units from the tower, inside the radius of 10, so this first visit
        // counts and credits the full 120 experience checked below.
        Assert.True(discovery.TryDiscoverLandmark(Hero, new EscortPosition(95, 0, 100), tower, store, null, out var found));
        Assert.True(found.IsFirstDiscovery);
        Assert.True(store.TryGetMastery(Hero, pack.Handle("mastery/explore"), out var explore));
        Assert.Equal(120, explore.Experience);
        Assert.True(discovery.HasDiscovered(Hero, tower));
    }
}
