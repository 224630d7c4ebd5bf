/*
 * Round-trip tests that build server-side state for dungeons, escort wagons, faction fronts,
 * markets, gathering nodes, commission boards, attribute intents and surface attachments, encode
 * it with the wire codecs, pass it through a pair of loopback network managers and check what the
 * client-side caches or decoders end up holding. Most tests start from Start, which clears the
 * per-process engine state and registers serializers before pairing. The market test builds its
 * own server and client so that a live replication component, not a hand-made broadcast, drives
 * the update. Each test resets the engine again at its end.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.FishNet;
using IxdeZa.Tests.Simulation;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

/// <summary>
/// The server's view of dungeons, regions, the living village and attachments goes out through the
/// part's codecs, crosses loopback and is taken in by the client's own caches and decoders.
/// </summary>
[Collection("UnityEngine")]
public sealed class ReplicatedStateTests
{
    /// <summary>
    /// The one player identity shared by every test, used as participant, escort assignee, node
    /// claimant, attribute owner and torch owner.
    /// </summary>
    static readonly EntityId Player = new(21);

    /// <summary>
    /// Reset has to come first because the engine state is kept once per process. Serializers are
    /// registered before the pair exists so the broadcasts below can be encoded on the way across.
    /// </summary>
    static (FishNet.Managing.NetworkManager Server, FishNet.Managing.NetworkManager Client) Start()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        return Loopback.Pair();
    }

    [Fact]
    public void ADungeonSnapshotCarriesItsCollapseCountdownAndParty()
    {
        var pair = Start();
        var summary = new DungeonInstanceSummary(new DungeonInstanceId(4), new ContentHandle(9), 77, DungeonLifecycle.Collapsing,
            10, 100, 60, 200, 0, true, false, new[] { new DungeonParticipant(Player, DungeonParticipantStatus.Downed, 120) });
        // The client cache reports lifecycle and collapse-warning changes through events.
        // Collecting them in lists lets the test check that exactly one of each fired for a single
        // snapshot.
        var cache = new IxdeZaDungeonClientCache();
        var lifecycles = new List<DungeonLifecycle>();
        var warnings = new List<float>();
        cache.LifecycleChanged += lifecycles.Add;
        cache.CollapseWarningTicked += warnings.Add;

        // The tick passed to ToWire is also the snapshot's ServerTick, so the countdown is
        // measured from the same moment the client records.
        cache.ApplySnapshot(Loopback.ToClient(pair, new IxdeZaDungeonSnapshotBroadcast
        {
            Instance = IxdeZaDungeonWireCodec.ToWire(summary, null, 150),
            ServerTick = 150
        }));

        Assert.True(cache.HasInstance);
        Assert.Equal(new[] { DungeonLifecycle.Collapsing }, lifecycles);
        // 100 + 200 - 150 ticks at 20 a second.
        Assert.Equal(new[] { 7.5f }, warnings);
        Assert.Equal(new[] { Player.Value }, cache.CurrentInstance.ParticipantIds);
        Assert.Equal(new[] { (byte)DungeonParticipantStatus.Downed }, cache.CurrentInstance.ParticipantStatuses);
        Assert.Equal(150u, cache.LastServerTick);
        // Clearing the engine state here keeps this test's managers from running into the next
        // test.
        EngineLoop.Reset();
    }

    [Fact]
    public void AnEscortWagonAndAFactionFrontReachTheRegionalCache()
    {
        var pair = Start();
        var escort = new EscortStatus(ContentKey.Parse("t:escort/grain"), EscortState.Moving, Player, 2,
            new EscortPosition(4, 5, 6), 30, 40, 0f, 1.5f);
        var front = new RegionalFrontStatus(ContentKey.Parse("t:front/north"), ContentKey.Parse("t:settlement/mill"),
            ContentKey.Parse("t:faction/wolves"), FrontState.Contested, 70, 100, 250, 100, 600);
        var cache = new IxdeZaRegionalClientCache();

        // Both snapshots go into the same cache, so they show how the two kinds of update share
        // it.
        cache.ApplyEscortWagonSnapshot(Loopback.ToClient(pair, new IxdeZaEscortWagonSnapshotBroadcast
        {
            Wagon = IxdeZaRegionalWireCodec.ToWire(escort, 5),
            ServerTick = 31
        }));
        cache.ApplyFactionFrontSnapshot(Loopback.ToClient(pair, new IxdeZaFactionFrontSnapshotBroadcast
        {
            Fronts = new[] { IxdeZaRegionalWireCodec.ToWire(front) },
            ServerTick = 32
        }));

        Assert.True(cache.HasEscortWagon);
        Assert.Equal("t:escort/grain", cache.EscortWagon.MissionKey);
        // Waypoint 2 of 5 is half way along.
        Assert.Equal(0.5f, cache.EscortWagon.ProgressRatio);
        Assert.Equal((30, 40, Player.Value), (cache.EscortWagon.CurrentHealth, cache.EscortWagon.MaxHealth, cache.EscortWagon.AssignedPlayerId));
        var received = cache.Fronts["t:front/north"];
        Assert.Equal(("t:faction/wolves", (byte)FrontState.Contested, 70, (ushort)600),
            (received.FactionKey, received.State, received.Pressure, received.RouteThreatPermille));
        // The last server tick is shared across both snapshot kinds and holds the newer value, 32
        // from the front broadcast rather than 31 from the wagon.
        Assert.Equal(32u, cache.LastServerTick);
        EngineLoop.Reset();
    }

    [Fact]
    public void AMarketTradeOnTheServerReachesTheRegionalCacheBeforeTheNextBundle()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        // The pack declares one market selling one commodity, bread. The bundle check below shows
        // its stock starts at 20.
        var pack = TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[] { TestPack.Declare("item/bread", ContentKind.Item), TestPack.Declare("market/square", ContentKind.Market, TestPack.Key("item/bread")) },
            markets: new[] { new MarketDefinition(TestPack.Key("market/square"), 1000, 1000, 5000, 5,
                new[] { new MarketCommodityDefinition(TestPack.Key("item/bread"), 10, 20, 20, 50) }) }));
        var square = TestPack.Key("market/square");
        var market = new SettlementMarketAuthority(pack);
        var inventories = new InventoryStore();
        inventories.Create(Player, 9, 9);
        // Server and client are built by hand on a free port so that a real
        // IxdeZaRegionalReplication pair runs, not the shared Start helper.
        ushort port = Loopback.FreePort();
        IxdeZaRegionalReplication serverRegional = null!, clientRegional = null!;
        var server = Loopback.Server(port, Loopback.Compatibility(), root => serverRegional = root.AddComponent<IxdeZaRegionalReplication>());
        // The server side is given the market authority, the pack and the authenticator, with a
        // tick source that always returns 1.
        serverRegional.InitializeServer(null, null, null, market, pack, server.GetComponent<IxdeZaFishNetAuthenticator>(), () => 1u);
        // The client is created after the server so it has a listener on the port to connect to.
        Loopback.Client(port, Loopback.Compatibility(), root =>
        {
            clientRegional = root.AddComponent<IxdeZaRegionalReplication>();
            clientRegional.InitializeClient(root.GetComponent<IxdeZaFishNetAuthenticator>());
        });
        // The accepted session's bundle brings the market as it stands.
        Assert.True(Loopback.Pump(() => clientRegional.ClientCache.Markets.ContainsKey(square.Value)));
        Assert.Equal(20, clientRegional.ClientCache.Markets[square.Value].Commodities[0].CurrentStock);

        // A quote to buy 2 bread must succeed before the trade can run against it.
        Assert.True(market.TryCreateQuote(square, MarketTradeType.Buy, TestPack.Key("item/bread"), 2, 1, out var quote, out _));
        long coins = 100;
        // Executing the trade takes 2 from stock, so the client should later see 20 - 2 = 18.
        Assert.True(market.TryExecuteTrade(Player, quote, 2, ref coins, inventories, out _));
        // Publishing the authority step is what pushes the changed market out. The client then
        // waits until its cached revision matches the server's, which shows the change travels as
        // its own update and not with the next bundle.
        serverRegional.PublishServerAuthorityStep(2);

        Assert.True(Loopback.Pump(() => clientRegional.ClientCache.Markets[square.Value].Revision == market.GetMarketRevision(square)));
        Assert.Equal(18, clientRegional.ClientCache.Markets[square.Value].Commodities[0].CurrentStock);
        EngineLoop.Reset();
    }

    [Fact]
    public void GatheringNodesAndACommissionBoardReachTheVillageCache()
    {
        var pair = Start();
        // A node with stock 2 of 6, claimed by the player, with a respawn tick and a reservation
        // expiry, so that every field can be compared after the trip.
        var node = new GatheringNodeState(new GatheringNodeId(3), new ContentHandle(5), new VoxelAddress(new ChunkCoord(1, 0, -1), 17),
            2, 6, 400, Player, 90);
        // Slot 0 is accepted by the player and slot 1 is unclaimed with EntityId.None. This covers
        // both the filled and the empty owner cases.
        var board = new CommissionBoardSnapshot(ContentKey.Parse("t:board/guild"), 4, 1000, 2000, new[]
        {
            new CommissionSlot(0, ContentKey.Parse("t:commission/wolves"), CommissionCategory.Combat, 4, CommissionSlotStatus.Accepted, Player, 1100, 1900),
            new CommissionSlot(1, ContentKey.Parse("t:commission/herbs"), CommissionCategory.Gathering, 4, CommissionSlotStatus.Available, EntityId.None, 0, 0)
        });
        var cache = new IxdeZaLivingVillageClientCache();

        cache.ApplyGatheringSnapshot(Loopback.ToClient(pair, IxdeZaLivingVillageWireCodec.ToWire(new[] { node })));
        cache.ApplyBoardSnapshot(Loopback.ToClient(pair, IxdeZaLivingVillageWireCodec.ToWire(board)));

        Assert.True(cache.TryGetGatheringNode(node.Id, out var gathered));
        Assert.Equal((node.Definition, node.Address, 2, 6, 400u, Player, 90u),
            (gathered.Definition, gathered.Address, gathered.CurrentStock, gathered.MaxStock, gathered.NextRespawnTick, gathered.ClaimedOwner, gathered.ReservationExpiryTick));
        Assert.True(cache.TryGetBoard(board.BoardKey, out var received));
        Assert.Equal((4ul, 1000u, 2000u), (received.CycleIndex, received.CycleStartTick, received.NextCycleTick));
        Assert.Equal(2, received.Slots.Count);
        Assert.Equal((ContentKey.Parse("t:commission/wolves"), CommissionSlotStatus.Accepted, Player, 1900u),
            (received.Slots[0].CommissionKey, received.Slots[0].Status, received.Slots[0].AcceptedBy, received.Slots[0].ExpiryTick));
        // An unclaimed slot must come back with an invalid owner, not with a default id that looks
        // like a real player.
        Assert.False(received.Slots[1].AcceptedBy.IsValid);
        EngineLoop.Reset();
    }

    [Fact]
    public void AnAttributeIntentIsAnsweredWithTheOwnersSnapshotAndAForeignOwnerIsRefused()
    {
        var pair = Start();
        var strength = new ContentHandle(14);
        // The intent is sent with owner 0 and expects revision 5.
        var intent = Loopback.ToServer(pair, new IxdeZaAttributeIntentWire
        {
            RequestId = 2, OwnerId = 0, ExpectedRevision = 5, AttributeHandle = strength.Value, Amount = 1, Kind = (byte)IxdeZaAttributeActionKind.Allocate
        });
        // Decoding it for the sending player succeeds with owner 0.
        Assert.True(IxdeZaAttributeWireCodec.TryDecodeIntent(intent, Player, out var decoded, out _));
        // A copy naming owner 99 is refused with OwnerMismatch instead of being decoded for
        // someone else.
        Assert.False(IxdeZaAttributeWireCodec.TryDecodeIntent(intent with { OwnerId = 99 }, Player, out _, out var foreign));
        Assert.Equal(ProgressionMutationError.OwnerMismatch, foreign);
        // The post-allocation snapshot is at revision 6, one past the intent's expected 5, with 2
        // unspent points and rank 1 in strength.
        var after = new ProgressionSnapshot(Player, 6, Array.Empty<QuestProgressEntry>(), Array.Empty<ContentHandle>(), Array.Empty<ReputationEntry>(),
            Array.Empty<BondEntry>(), 2, new[] { new AttributeAllocationEntry(strength, 1) });
        var cache = new IxdeZaAttributeClientCache(Player);
        var completed = new List<IxdeZaAttributeResultWire>();
        cache.Completed += (result, _) => completed.Add(result);

        // The result is built from the decoded intent as a success with no error. Applying it
        // raises Completed once and replaces the cache's snapshot.
        Assert.True(cache.TryApplyResult(Loopback.ToClient(pair, IxdeZaAttributeResultFactory.Create(decoded, true, default, after))));

        Assert.Equal(2ul, Assert.Single(completed).RequestId);
        Assert.Equal(6u, cache.Snapshot.Revision);
        Assert.Equal(2, cache.Snapshot.UnspentAttributePoints);
        var allocation = Assert.Single(cache.Snapshot.Attributes);
        Assert.Equal((strength, 1), (allocation.Attribute, allocation.Rank));
        EngineLoop.Reset();
    }

    [Fact]
    public void SurfaceAttachmentRowsComeBackAsTheyWereSentAndRevisionZeroIsRefused()
    {
        var pair = Start();
        var torch = new SurfaceAttachmentObject(new EntityId(40), Player, ContentKey.Parse("t:item/torch"),
            new VoxelAddress(new ChunkCoord(0, 1, 0), 5), new VoxelAddress(new ChunkCoord(0, 1, 0), 6), VoxelHitFace.Top);

        // The rows are sent at revision 3, a non-zero revision that FromWire accepts.
        var wire = Loopback.ToClient(pair, IxdeZaSurfaceAttachmentObserverCodec.ToWire(3, new[] { torch }));
        var row = Assert.Single(IxdeZaSurfaceAttachmentObserverCodec.FromWire(wire));

        Assert.Equal((torch.Id, torch.Owner, torch.ItemKey, torch.Support, torch.Target, torch.Face, torch.Debit),
            (row.Id, row.Owner, row.ItemKey, row.Support, row.Target, row.Face, row.Debit));
        // The received wire is changed in place to revision 0, which FromWire rejects with an
        // ArgumentException or a subtype of it.
        wire.Revision = 0;
        Assert.ThrowsAny<ArgumentException>(() => IxdeZaSurfaceAttachmentObserverCodec.FromWire(wire));
        EngineLoop.Reset();
    }
}
