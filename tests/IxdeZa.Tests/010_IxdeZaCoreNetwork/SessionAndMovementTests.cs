/*
 * Tests the checks a session passes before and while it runs. SessionHandshakeValidator compares a
 * server's SessionCompatibility with a client hello field by field and reports a single rejection
 * code. SessionResumeStore lets a disconnected actor's token reattach within a grace interval.
 * ServerMovementAuthority commits a move only if the distance fits a per-tick allowance scaled by
 * elapsed ticks, and NetworkIdempotencyGuard applies a repeated transaction id once. Each test
 * builds its own instances, so no state is shared.
 */
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using Xunit;

namespace IxdeZa.Tests.Network;

public class SessionHandshakeTests
{
    /// <summary>
    /// Hashing distinct strings gives each field a distinct value, so changing one argument changes
    /// exactly one hash.
    /// </summary>
    static Hash256 Hash(string value) => Hash256.Compute(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// With defaults both sides are identical; each optional argument lets a test change one field
    /// alone.
    /// </summary>
    static SessionCompatibility Compatibility(
        ushort major = 1, string pack = "ixdeza:foundation", string version = "1.0.0",
        string packs = "packs", string mapping = "mapping", string content = "content") =>
        new(new NetworkProtocolVersion(major, 0), ContentKey.Parse(pack), SemanticVersion.Parse(version),
            Hash(packs), Hash(mapping), Hash(content));

    [Fact]
    public void AMatchingClientIsAccepted()
    {
        var decision = SessionHandshakeValidator.Validate(Compatibility(), new SessionHello(Compatibility()));
        Assert.True(decision.Accepted);
        Assert.Equal(HandshakeRejectionCode.None, decision.Rejection);
    }

    /// <summary>
    /// Pairs each field that the switch below alters with the rejection code expected for it.
    /// </summary>
    public static TheoryData<string, HandshakeRejectionCode> Mismatches => new()
    {
        { "protocol", HandshakeRejectionCode.ProtocolMismatch },
        { "pack", HandshakeRejectionCode.GamePackMismatch },
        { "version", HandshakeRejectionCode.GamePackVersionMismatch },
        { "packs", HandshakeRejectionCode.PackSetHashMismatch },
        { "mapping", HandshakeRejectionCode.MappingHashMismatch },
        { "content", HandshakeRejectionCode.ContentHashMismatch },
    };

    [Theory]
    [MemberData(nameof(Mismatches))]
    public void EachDifferenceIsRefusedWithItsOwnCode(string field, HandshakeRejectionCode expected)
    {
        // The default arm covers "content", the last row of Mismatches.
        var received = field switch
        {
            "protocol" => Compatibility(major: 2),
            "pack" => Compatibility(pack: "ixdeza:other"),
            "version" => Compatibility(version: "1.1.0"),
            "packs" => Compatibility(packs: "other"),
            "mapping" => Compatibility(mapping: "other"),
            _ => Compatibility(content: "other"),
        };
        var decision = SessionHandshakeValidator.Validate(Compatibility(), new SessionHello(received));
        Assert.False(decision.Accepted);
        Assert.Equal(expected, decision.Rejection);
    }

    [Fact]
    public void OnlyTheFirstDifferenceIsReportedAndMissingDataIsMalformed()
    {
        // Protocol and content both differ, yet only ProtocolMismatch is reported, so the protocol
        // is checked ahead of the content hash.
        var both = Compatibility(major: 2, content: "other");
        Assert.Equal(HandshakeRejectionCode.ProtocolMismatch,
            SessionHandshakeValidator.Validate(Compatibility(), new SessionHello(both)).Rejection);
        // A null server compatibility is reported as Malformed rather than as a mismatch or an
        // exception.
        Assert.Equal(HandshakeRejectionCode.Malformed,
            SessionHandshakeValidator.Validate(null!, new SessionHello(Compatibility())).Rejection);
    }

    [Fact]
    public void ADisconnectedActorResumesOnlyWithinTheGraceInterval()
    {
        // Actor 7 is registered under the token and counts as connected until Disconnect.
        var store = new SessionResumeStore();
        store.Register(7, "token");
        // A connected actor cannot be resumed.
        Assert.False(store.TryResume("token", 100, 20, out _));

        store.Disconnect("token", 100);
        Assert.False(store.TryResume("unknown", 110, 20, out _));
        // Disconnected at 100 with a grace of 20: 121 is past the window and refused, 120 is
        // accepted, so the last moment of grace still counts.
        Assert.False(store.TryResume("token", 121, 20, out _));
        Assert.True(store.TryResume("token", 120, 20, out var actor));
        Assert.Equal(7UL, actor);
        // Resuming reconnects the actor, so the token cannot be used twice.
        Assert.False(store.TryResume("token", 120, 20, out _));
        // The token stays registered after a resume, so registering it again for another actor
        // throws.
        Assert.Throws<InvalidOperationException>(() => store.Register(8, "token"));
    }
}

public class ServerMovementAuthorityTests
{
    // 10 units a second at 20 ticks a second: 0.5 units a tick, plus 0.05 tolerance.
    static ServerMovementAuthority Authority()
    {
        var authority = new ServerMovementAuthority(10, 20);
        // Actor 1 starts at (0, 64, 0) at tick 100; elapsed ticks for its first move are counted
        // from here.
        authority.RegisterActor(1, new WorldPosition3D(0, 64, 0), 100);
        return authority;
    }

    [Fact]
    public void ALegalMoveIsCommittedAndATooFastOneRefused()
    {
        var authority = Authority();
        // At tick 102 two ticks have passed, so the allowance is 2 × 0.55 = 1.1 units and the
        // 1-unit move is committed.
        var moved = authority.ValidateAndCommit(new MovementCommand(1, 1, 0, new WorldPosition3D(1, 64, 0)), 102);
        Assert.True(moved.Accepted);
        Assert.Equal(new WorldPosition3D(1, 64, 0), moved.Position);

        // Two units in one tick is past the 0.55 allowance; the body stays where it was.
        var tooFast = authority.ValidateAndCommit(new MovementCommand(1, 2, 0, new WorldPosition3D(3, 64, 0)), 103);
        Assert.False(tooFast.Accepted);
        Assert.Equal(MovementRejectionCode.SpeedExceeded, tooFast.Rejection);
        // A refused move reports the last committed position, so the caller can snap the body
        // back.
        Assert.Equal(new WorldPosition3D(1, 64, 0), tooFast.Position);
    }

    [Fact]
    public void RepeatedUnknownAndNonFiniteMovesAreRefusedBeforeTheSpeedCheck()
    {
        var authority = Authority();
        // Sequence 1 is committed here, so sending sequence 1 again is stale.
        Assert.True(authority.ValidateAndCommit(new MovementCommand(1, 1, 0, new WorldPosition3D(0.5, 64, 0)), 101).Accepted);
        // A redelivered packet never moves the body twice.
        Assert.Equal(MovementRejectionCode.StaleSequence,
            authority.ValidateAndCommit(new MovementCommand(1, 1, 0, new WorldPosition3D(0.5, 64, 0)), 102).Rejection);
        // Actor 2 was never registered.
        Assert.Equal(MovementRejectionCode.UnknownActor,
            authority.ValidateAndCommit(new MovementCommand(2, 1, 0, new WorldPosition3D(0, 64, 0)), 102).Rejection);
        // Sequence 2 is new, so only the NaN coordinate causes the refusal.
        Assert.Equal(MovementRejectionCode.InvalidPosition,
            authority.ValidateAndCommit(new MovementCommand(1, 2, 0, new WorldPosition3D(double.NaN, 64, 0)), 102).Rejection);
    }

    [Fact]
    public void ASlowerActorIsAllowedLessDistance()
    {
        // At 500 permille the one-tick allowance is (0.5 + 0.05) * 0.5 = 0.275 units.
        Assert.False(Authority().ValidateAndCommit(new MovementCommand(1, 1, 0, new WorldPosition3D(0.3, 64, 0)), 101, 500).Accepted);
        Assert.True(Authority().ValidateAndCommit(new MovementCommand(1, 1, 0, new WorldPosition3D(0.25, 64, 0)), 101, 500).Accepted);
    }
}

public class NetworkIdempotencyGuardTests
{
    [Fact]
    public void ARepeatedRequestIsAppliedOnceAndAnsweredFromTheLedger()
    {
        // Tracks transactions for an interval of 100; the second test shows an entry begun at 0
        // expiring by 101.
        var guard = new NetworkIdempotencyGuard(100);
        var applied = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Transaction 42 is offered at ticks 10, 11 and 12; only the first returns true, later
            // ones within the interval report DuplicateRejected.
            if (guard.TryBeginTransaction(42, new EntityId(1), 10 + attempt, out var status))
            {
                Assert.Equal(IdempotencyStatus.FirstSeen, status);
                applied++;
                // The recorded response stays cached under the transaction id, so a retry can be
                // answered without reapplying.
                guard.RecordResponse(42, 0xABCDUL);
            }
            else
            {
                Assert.Equal(IdempotencyStatus.DuplicateRejected, status);
            }
        }
        Assert.Equal(1, applied);
        Assert.True(guard.TryGetCachedResponse(42, out var response));
        Assert.Equal(0xABCDUL, response);
    }

    [Fact]
    public void AnExpiredRequestStaysRefusedUntilPruned()
    {
        var guard = new NetworkIdempotencyGuard(100);
        Assert.True(guard.TryBeginTransaction(1, new EntityId(1), 0, out _));
        // 101 ticks after its start the id is Expired and is still refused, not treated as new.
        Assert.False(guard.TryBeginTransaction(1, new EntityId(1), 101, out var status));
        Assert.Equal(IdempotencyStatus.Expired, status);
        // Pruning at 101 drops the expired entry, after which the same id begins again as first
        // seen.
        guard.PruneExpired(101);
        Assert.Equal(0, guard.TrackedTransactionCount);
        Assert.True(guard.TryBeginTransaction(1, new EntityId(1), 101, out _));
    }
}
