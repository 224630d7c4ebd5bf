/*
 * Checks that combat commands and their answers keep their fields across a loopback trip between a
 * server and a client, and that decoding refuses messages the rules forbid. Each test sends a wire
 * object made by a codec's ToWire through Loopback.ToServer or Loopback.ToClient, decodes it with
 * FromWire and compares the fields it gets back. The test then changes the received wire object
 * and decodes it again to show a refusal. EngineLoop.Reset runs at the start and the end of each
 * test, so state does not carry over between tests in the shared "UnityEngine" collection.
 */
using IxdeZa.Core.Application;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.FishNet;
using UnityEngine;
using Xunit;

namespace IxdeZa.Tests.IntegrationsFishNet;

/// <summary>
/// Combat commands go from client to server and their answers come back through the part's wire
/// codecs and generated serializers, over loopback.
/// </summary>
[Collection("UnityEngine")]
public sealed class AuthorityBroadcastTests
{
    /// <summary>
    /// Resets the engine loop and registers the serializers before the pair is built, so the first
    /// message can be serialized. Returns the server and client managers that the loopback helpers
    /// need.
    /// </summary>
    static (FishNet.Managing.NetworkManager Server, FishNet.Managing.NetworkManager Client) Start()
    {
        EngineLoop.Reset();
        Loopback.RegisterSerializers();
        return Loopback.Pair();
    }

    [Fact]
    public void AnAbilityCastCrossesAsTheAuthenticatedActorsAndAForgedFormulaIsRefused()
    {
        var pair = Start();
        var caster = new EntityId(7);
        // The command names entity 99 as its actor, which differs from the caster, entity 7,
        // passed to FromWire. That gap is what lets the actor assertion tell the two apart. The
        // trailing 3 and 4 are the expected actor ability revision and target revision checked
        // below.
        var command = new AbilityCommand(AbilityCommand.CurrentSchemaVersion, new EntityId(99), new ContentHandle(12),
            AbilityTarget.ForEntity(new EntityId(8)), 3, 4);

        var wire = Loopback.ToServer(pair, IxdeZaAbilityWireCodec.ToWire(5, command));
        // The actor comes from the second argument, the connection's caster, so FromWire needs it
        // alongside the wire.
        var received = IxdeZaAbilityWireCodec.FromWire(wire, caster);

        // The actor is the connection's, never the one the client named.
        Assert.Equal(caster, received.Actor);
        Assert.Equal(new ContentHandle(12), received.Invocation.AuthoredAbility);
        Assert.Equal(new EntityId(8), received.Target.Entity);
        Assert.Equal((3u, 4u), (received.ExpectedActorAbilityRevision, received.ExpectedTargetRevision));
        // Switching the wire from an authored ability to a formula id and revision turns it into a
        // cast the server must refuse. The changed wire crosses loopback again, so the refusal
        // comes from decoding after serialization.
        wire.IsAuthored = false;
        wire.FormulaId = 3;
        wire.FormulaRevision = 1;
        Assert.Throws<InvalidOperationException>(() => IxdeZaAbilityWireCodec.FromWire(Loopback.ToServer(pair, wire), caster));
        EngineLoop.Reset();
    }

    [Fact]
    public void AMeleeHitCrossesAndAnUnavailableServersAnswerComesBackWithoutAuthorityState()
    {
        var pair = Start();
        // The assertion below compares all five request fields: target, both expected revisions,
        // selected slot and sequence.
        var sent = new MeleeItemCommand(new EntityId(8), 2, 3, 1, 9);

        var received = IxdeZaMeleeWireCodec.FromWire(Loopback.ToServer(pair, IxdeZaMeleeWireCodec.ToWire(4, sent)));
        // The reply carries ServerUnavailable, no authority result and a message, so the decoded
        // answer must keep the status and text without claiming a result.
        var answer = IxdeZaMeleeWireCodec.FromWire(Loopback.ToClient(pair,
            IxdeZaMeleeWireCodec.ToWire(4, IxdeZaMeleeTransportStatus.ServerUnavailable, null, "No melee authority.")));

        Assert.Equal((sent.Request.Target, sent.Request.ExpectedTargetRevision, sent.Request.ExpectedInventoryRevision, sent.Request.SelectedSlot, sent.Request.Sequence),
            (received.Request.Target, received.Request.ExpectedTargetRevision, received.Request.ExpectedInventoryRevision, received.Request.SelectedSlot, received.Request.Sequence));
        Assert.Equal(IxdeZaMeleeTransportStatus.ServerUnavailable, answer.TransportStatus);
        Assert.False(answer.HasAuthorityResult);
        Assert.Equal("No melee authority.", answer.Message);
        EngineLoop.Reset();
    }

    [Fact]
    public void AHitscanCrossesWithItsAimAndATransportFailureCannotCarryAShot()
    {
        var pair = Start();
        // The aim is (0.5, -0.25, 1), and 6, 2 and 11 come back as the inventory revision, the
        // selected slot and the sequence.
        var sent = new HitscanItemCommand(new AbilityVector(0.5, -0.25, 1), 6, 2, 11);

        var received = IxdeZaHitscanWireCodec.FromWire(Loopback.ToServer(pair, IxdeZaHitscanWireCodec.ToWire(3, sent)));
        // The answer stays in wire form so it can be changed and decoded a second time further
        // down.
        var answer = Loopback.ToClient(pair, IxdeZaHitscanWireCodec.ToWire(3, IxdeZaHitscanTransportStatus.Unauthenticated, null));

        Assert.Equal(sent.Request.Direction, received.Request.Direction);
        Assert.Equal((6u, 2, 11ul), (received.Request.ExpectedInventoryRevision, received.Request.SelectedSlot, received.Request.Sequence));
        // The decoded transport status is compared to the enum cast to byte.
        Assert.Equal((byte)IxdeZaHitscanTransportStatus.Unauthenticated, IxdeZaHitscanWireCodec.FromWire(answer).TransportStatus);
        // A failure status that claims to carry an authority result breaks the rule that a
        // transport failure has no shot, so FromWire throws ArgumentException.
        answer.HasAuthorityResult = true;
        Assert.Throws<ArgumentException>(() => IxdeZaHitscanWireCodec.FromWire(answer));
        EngineLoop.Reset();
    }

    [Fact]
    public void ATimedProjectileCrossesWithItsAimAndAZeroSequenceIsRefused()
    {
        var pair = Start();
        // The aim is straight up. 5, 3 and 2 come back as the inventory revision, the selected
        // slot and the sequence.
        var sent = new TimedProjectileItemCommand(new AbilityVector(0, 1, 0), 5, 3, 2);

        var wire = Loopback.ToServer(pair, IxdeZaTimedProjectileWireCodec.ToWire(8, sent));
        var received = IxdeZaTimedProjectileWireCodec.FromWire(wire);
        var answer = IxdeZaTimedProjectileWireCodec.FromWire(Loopback.ToClient(pair,
            IxdeZaTimedProjectileWireCodec.ToWire(8, IxdeZaTimedProjectileTransportStatus.ServerUnavailable, null, "No projectile authority.")));

        Assert.Equal(sent.Request.Direction, received.Request.Direction);
        Assert.Equal((5u, 3, 2ul), (received.Request.ExpectedInventoryRevision, received.Request.SelectedSlot, received.Request.Sequence));
        Assert.Equal("No projectile authority.", answer.Message);
        // The same wire decoded without error above, so the sequence set to zero is the only thing
        // that makes this decode throw.
        wire.Sequence = 0;
        Assert.Throws<ArgumentException>(() => IxdeZaTimedProjectileWireCodec.FromWire(wire));
        EngineLoop.Reset();
    }
}
