/*
 * Covers the authorities for dungeon runs and the world regions around them. One run goes through
 * its lifecycle, with DungeonEncounterAuthority handling boss damage and rewards, and
 * DungeonAuthority handling the lifecycle, extraction and cleanup. Other tests check collapse
 * event timing, a regional elite boss with a reservation lease, creatures in population zones
 * whose kills become mastery evidence, pressure on faction fronts, and market quotes that go stale
 * once a trade changes the stock. The tick values passed in are plain increasing numbers chosen by
 * each test.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class DungeonAndRegionTests
{
    /// <summary>
    /// Participant ids. Rival is never a run member; it is used to test claims and reservations.
    /// </summary>
    static readonly EntityId Tank = new(1), Healer = new(2), Rival = new(3);

    [Fact]
    public void DungeonRunGoesFromBossThroughCollapseToExtractionAndCompletes()
    {
        var dungeons = new DungeonAuthority();
        var encounters = new DungeonEncounterAuthority();
        // Tank and Healer are the run's members. The run is created at tick 0, and later calls
        // pass rising ticks.
        Assert.True(dungeons.TryCreateInstance(new ContentHandle(1), 42, new[] { Tank, Healer }, 0, 100, 50, 100, out var run));
        Assert.True(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.Exploring, 1, out _));
        Assert.True(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.Boss, 2, out _));
        // Moving to CollapseWarning is refused while the boss is still alive, and the reason text
        // says so.
        Assert.False(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.CollapseWarning, 3, out var early));
        Assert.Contains("boss", early, StringComparison.OrdinalIgnoreCase);

        // Gives the run's boss 100 health, which the damage numbers below rely on.
        encounters.InitializeEncounters(run, null, 100, new ContentHandle(9));
        // 70 damage leaves 30 health, so the boss is not yet defeated.
        Assert.True(encounters.TryRecordBossDamage(run, Tank, 70, out _, out _, out var defeated));
        Assert.False(defeated);
        // The reward cannot be committed before the boss is defeated.
        Assert.False(encounters.TryCommitBossReward(run, 3, dungeons, null, default, 100, out _, out _));
        // 40 damage is more than the 30 health left. Remaining health stops at 0 instead of
        // wrapping around, and the boss is defeated.
        Assert.True(encounters.TryRecordBossDamage(run, Healer, 40, out uint remaining, out _, out defeated));
        Assert.True(defeated);
        Assert.Equal(0u, remaining);
        Assert.True(encounters.TryCommitBossReward(run, 4, dungeons, null, default, 100, out var shares, out var why), why);
        // Tank dealt 70 of the boss's 100 health, so its share is 70 / 100 × 1000 = 700 permille.
        Assert.Equal(700, shares.Single(s => s.Participant == Tank).ContributionPermille);

        // With the boss defeated and its reward committed, the transition refused earlier is now
        // allowed.
        Assert.True(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.CollapseWarning, 5, out why), why);
        Assert.True(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.Collapsing, 6, out _));
        Assert.True(dungeons.TryExtractParticipant(run, Tank, 7));
        Assert.True(dungeons.TryExtractParticipant(run, Healer, 8));
        // Cleanup at tick 10 of a run created at tick 0 reports 10 elapsed ticks, with both
        // members extracted.
        Assert.True(dungeons.TryCleanupInstance(run, 10, out var completion, out _));
        Assert.True(completion!.BossDefeated && completion.RewardCommitted && completion.ExtractedSuccessfully);
        Assert.Equal(2, completion.ExtractedParticipants.Count);
        Assert.Equal(10u, completion.ElapsedTimeTicks);
        // Once cleaned up, the run refuses any further lifecycle change.
        Assert.False(dungeons.TryAdvanceLifecycle(run, DungeonLifecycle.Exploring, 11, out _));
    }

    [Fact]
    public void CollapseTelegraphsEachEventBeforeItsImpact()
    {
        var collapse = new DungeonCollapseRuntime();
        // A single debris event with a 5-tick warning window and 8 impact damage.
        var profile = new ResolvedCollapseProfileDefinition(new ContentHandle(5), 10, 100,
            new[] { new CollapseEventDefinition(20, CollapseEventKind.DebrisImpact, 1, warningDurationTicks: 5, impactDamage: 8) });
        collapse.Initialize(new DungeonInstanceId(1), 7, null!, profile, 0);

        // At tick 26 the event is in its warning window: a warning is raised but nothing has hit
        // yet.
        collapse.ProcessTick(26, out var warnings, out var impacts);
        Assert.Single(warnings);
        Assert.Empty(impacts);
        // By tick 30 the impact has fired, carrying the damage from its definition.
        collapse.ProcessTick(30, out _, out impacts);
        Assert.Equal(8u, impacts.Single().Definition.ImpactDamage);
    }

    [Fact]
    public void EliteBossHonoursItsReservationAndSharesItsReward()
    {
        // From the assertions, the boss has 100 health (60 + 40 defeats it) and pays out 10 tokens
        // in total.
        var boss = new RegionalEliteBossAuthority(new RegionalEliteBossDefinition(TestPack.Key("boss/ogre"), TestPack.Key("creature/ogre"),
            TestPack.Key("landmark/cave"), default, 100, 50, 500, TestPack.Key("item/token"), 10));
        // Damage is refused before Spawn, because the boss is not yet Active.
        Assert.False(boss.TryRecordDamage(Tank, 10, 0, out _, out _, out _));
        boss.Spawn(0);
        Assert.Equal(EliteBossLifecycleState.Active, boss.State);
        Assert.True(boss.TryClaimReservation(Tank, 0));
        // While Tank's reservation from tick 0 is still held at tick 5, another fighter's damage
        // is refused with a "reserved" reason.
        Assert.False(boss.TryRecordDamage(Rival, 10, 5, out _, out _, out var reason));
        Assert.Contains("reserved", reason);
        Assert.True(boss.TryRecordDamage(Tank, 60, 5, out _, out _, out _));
        // Once the lease lapses anyone may fight.
        Assert.True(boss.TryRecordDamage(Rival, 80, 60, out uint actual, out bool defeated, out _));
        Assert.Equal(40u, actual);
        Assert.True(defeated);
        Assert.Equal(EliteBossLifecycleState.Defeated, boss.State);
        var rewards = boss.CalculateRewardDistribution();
        // Tokens are split by damage dealt: 60 of 100 gives 6 tokens and 40 of 100 gives 4.
        Assert.Equal(6u, rewards.Single(r => r.Participant == Tank).TokensAwarded);
        Assert.Equal(4u, rewards.Single(r => r.Participant == Rival).TokensAwarded);
    }

    [Fact]
    public void RegionalCreatureGoesToItsFirstTaggerAndItsDefeatIsMasteryEvidence()
    {
        var pack = TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[] { TestPack.Declare("creature/boar", ContentKind.Entity), TestPack.Declare("mastery/hunt", ContentKind.Mastery) },
            masteries: new[] { new MasteryDefinition(TestPack.Key("mastery/hunt"), new long[] { 10, 100 }, 20, 40) }));
        // Creature entity ids come from this allocator, kept apart from the ids of the actors
        // declared above.
        var population = new RegionalPopulationAuthority(pack, new EntityIdAllocator(500), new MasteryEvidenceIdAllocator());
        var zone = TestPack.Key("zone/woods");
        // Gives each boar 30 base health. The test expects 2 creatures after InitializeZone and a
        // refill back to 2 later.
        population.RegisterZone(new RegionalPopulationZoneDefinition(zone, TestPack.Key("creature/boar"), 2, 3, 100, 50, 9, default,
            associatedMasteryKey: TestPack.Key("mastery/hunt"), baseHealth: 30));
        population.InitializeZone(zone, 0);
        var boar = population.GetActiveCreatures(zone).First().EntityId;
        Assert.Equal(2, population.GetActiveCreatures(zone).Count);

        // Tagging gives Tank the claim on this boar.
        Assert.True(population.TryTagCreature(Tank, boar, 1, out _));
        // Rival's attempt to finish the boar is refused because Tank engaged it first.
        Assert.False(population.TryDefeatCreature(Rival, boar, 2, out _, out var stolen));
        Assert.Contains("first engaged", stolen);
        Assert.True(population.TryDefeatCreature(Tank, boar, 3, out var evidence, out _));
        Assert.Equal(MasteryEvidenceKind.CombatDamage, evidence.Kind);
        // The kill is recorded as CombatDamage evidence whose magnitude equals the boar's 30 base
        // health. The boar also leaves the active list.
        Assert.Equal(30u, evidence.OutcomeMagnitude);
        Assert.Single(population.GetActiveCreatures(zone));

        // The kill is practice for the hunter's mastery.
        var progressions = new ProgressionStore();
        progressions.Create(Tank, 0);
        progressions.TryGetSnapshot(Tank, out var before);
        // Population evidence goes through the same MasteryAuthority.TryCommit path as crafting
        // evidence.
        Assert.Equal(MasteryAwardStatus.Accepted, new MasteryAuthority(pack, progressions).TryCommit(evidence, before!.Revision).Status);

        // After 200 ticks the zone has refilled back to its 2 creatures.
        population.AdvanceTime(200);
        Assert.Equal(2, population.GetActiveCreatures(zone).Count);
    }

    [Fact]
    public void FrontPressureMovesItsStateAndUnknownFrontsAreRefused()
    {
        var fronts = new FactionFrontAuthority(new[] { new RegionalFrontDefinition(TestPack.Key("front/ridge"), TestPack.Key("settlement/pine"), TestPack.Key("faction/bandits")) });
        Assert.True(fronts.TryGetFront(TestPack.Key("front/ridge"), out var calm));
        Assert.Equal(FrontState.Peaceful, calm.State);
        Assert.True(fronts.TryAdvancePressure(TestPack.Key("front/ridge"), 900, out var pressed));
        // Pressure of 900 moves the front past Peaceful. Only the ordering of the state enum is
        // checked here.
        Assert.True(pressed.State > calm.State);
        Assert.Equal(900, pressed.Pressure);
        Assert.True(fronts.TryAdvancePressure(TestPack.Key("front/ridge"), 5000, out var capped));
        // Pressure is capped at 1000, however large the amount passed in.
        Assert.Equal(1000, capped.Pressure);
        // An undeclared front key is refused instead of being created.
        Assert.False(fronts.TryAdvancePressure(TestPack.Key("front/none"), 1, out _));
    }

    [Fact]
    public void MarketTradeMovesGoodsAndCoinAndRefusesAStaleQuote()
    {
        var pack = TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[] { TestPack.Declare("item/bread", ContentKind.Item), TestPack.Declare("market/square", ContentKind.Market, TestPack.Key("item/bread")) },
            markets: new[] { new MarketDefinition(TestPack.Key("market/square"), 1000, 1000, 5000, 5,
                new[] { new MarketCommodityDefinition(TestPack.Key("item/bread"), 10, 20, 20, 50) }) }));
        var market = new SettlementMarketAuthority(pack);
        var inventories = new InventoryStore();
        inventories.Create(Tank, 9, 9);
        var square = TestPack.Key("market/square");
        var bread = TestPack.Key("item/bread");

        // Both quotes are taken before any trade, so both are priced against the same starting
        // stock.
        Assert.True(market.TryCreateQuote(square, MarketTradeType.Buy, bread, 2, 0, out var quote, out _));
        Assert.True(market.TryCreateQuote(square, MarketTradeType.Buy, bread, 1, 0, out var older, out _));
        long coins = 100;
        // The price is taken from coins through the ref parameter, and the bought bread goes into
        // Tank's inventory.
        Assert.True(market.TryExecuteTrade(Tank, quote, 1, ref coins, inventories, out var bought));
        Assert.Equal(MarketTradeStatus.Success, bought.Status);
        Assert.Equal(100 - quote.TotalPrice, coins);
        // 18 left after buying 2 means the bread started with 20 in stock.
        Assert.Equal(18, market.GetMarketStock(square, bread));
        inventories.TryGetSnapshot(Tank, out var inventory);
        Assert.Equal(2, inventory.GetSlot(0).Quantity);

        // The first trade changed the stock, so the other quote no longer matches and is refused.
        // The coins and stock stay as they were.
        Assert.False(market.TryExecuteTrade(Tank, older, 1, ref coins, inventories, out var stale));
        Assert.Equal(MarketTradeStatus.StaleQuote, stale.Status);
        Assert.Equal(100 - quote.TotalPrice, coins);
        // A commodity the market does not list fails at the quote stage with CommodityNotFound.
        Assert.False(market.TryCreateQuote(square, MarketTradeType.Buy, TestPack.Key("item/none"), 1, 0, out _, out var unknown));
        Assert.Equal(MarketTradeStatus.CommodityNotFound, unknown);
    }
}
