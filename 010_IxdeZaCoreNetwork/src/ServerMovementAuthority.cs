/*
 * Holds the server's per-actor movement state and checks each client movement proposal against it,
 * together with the types used for the session handshake and a reconnect store. ValidateAndCommit
 * accepts a move only when its sequence is newer than the last accepted one, its position is
 * finite and its distance from the committed position fits the speed budget for the ticks elapsed.
 * Only accepted moves and trusted relocations replace the stored state. SessionHandshakeValidator
 * compares client compatibility data field by field against expected values, and
 * SessionResumeStore maps resume tokens to actors so a disconnected actor can be restored within a
 * tick window.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

public readonly struct WorldPosition : IEquatable<WorldPosition>
{
    public WorldPosition(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public bool IsFinite => !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) &&
                            !double.IsInfinity(X) && !double.IsInfinity(Y) && !double.IsInfinity(Z);

    public bool Equals(WorldPosition other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);

    public override bool Equals(object? obj) => obj is WorldPosition other && Equals(other);

    /// <summary>
    /// Multiplication binds tighter than XOR, so the Y and Z hashes are scaled before they are
    /// XORed with X.
    /// </summary>
    public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 397 ^ Z.GetHashCode() * 7919;
}

public readonly struct MovementCommand
{
    public MovementCommand(ulong actorId, uint sequence, uint clientTick, WorldPosition3D requestedPosition)
    {
        ActorId = actorId;
        Sequence = sequence;
        ClientTick = clientTick;
        RequestedPosition = requestedPosition;
    }

    public ulong ActorId { get; }
    public uint Sequence { get; }
    public uint ClientTick { get; }
    public WorldPosition3D RequestedPosition { get; }
}

public readonly struct MovementDecision
{
    private MovementDecision(
        bool accepted,
        MovementRejectionCode rejection,
        WorldPosition3D position,
        uint sequence,
        uint serverTick)
    {
        Accepted = accepted;
        Rejection = rejection;
        Position = position;
        Sequence = sequence;
        ServerTick = serverTick;
    }

    public bool Accepted { get; }
    public MovementRejectionCode Rejection { get; }
    public WorldPosition3D Position { get; }
    public uint Sequence { get; }
    public uint ServerTick { get; }

    internal static MovementDecision Accept(WorldPosition3D position, uint sequence, uint tick) =>
        new(true, MovementRejectionCode.None, position, sequence, tick);

    /// <summary>
    /// Rejections still carry a position: the committed one for a known actor, or default for an
    /// unknown actor.
    /// </summary>
    internal static MovementDecision Reject(
        MovementRejectionCode code,
        WorldPosition3D position,
        uint sequence,
        uint tick) =>
        new(false, code, position, sequence, tick);
}

/// <summary>
/// Authority rule for deterministic actor movement. Equal sequence numbers are
/// duplicates and must never move a body twice when a packet is redelivered.
/// </summary>
public sealed class ServerMovementAuthority
{
    /// <summary>
    /// Per-tick distance budget. For example, 10 units per second at 20 ticks per second gives 0.5.
    /// </summary>
    private readonly double _maximumUnitsPerTick;
    private readonly double _positionTolerance;
    /// <summary>
    /// Keyed by actor ID. An actor has to be registered before any move for it can be accepted.
    /// </summary>
    private readonly Dictionary<ulong, MovementState> _states = new();

    public ServerMovementAuthority(
        double maximumUnitsPerSecond,
        uint ticksPerSecond,
        double positionTolerance = 0.05)
    {
        // Zero ticks per second would make the division below meaningless, and a tolerance of 0 is
        // allowed.
        if (maximumUnitsPerSecond <= 0 || ticksPerSecond == 0 || positionTolerance < 0) {
            throw new ArgumentOutOfRangeException(nameof(maximumUnitsPerSecond));
        }
        _maximumUnitsPerTick = maximumUnitsPerSecond / ticksPerSecond;
        _positionTolerance = positionTolerance;
    }

    public void RegisterActor(ulong actorId, WorldPosition3D position, uint serverTick)
    {
        if (actorId == 0 || !position.IsFinite) {
            throw new ArgumentException("Actor and position must be valid.");
        }
        // Registering again overwrites the state and resets the sequence to 0. Because equal
        // sequences are stale, the first accepted move must carry sequence 1 or higher.
        _states[actorId] = new MovementState(position, 0, serverTick);
    }

    public MovementDecision ValidateAndCommit(
        MovementCommand command,
        uint serverTick,
        ushort movementSpeedPermille = 1000)
    {
        // Values above 1000 throw instead of being rejected, so a caller can only slow an actor,
        // never speed it up.
        if (movementSpeedPermille > 1000) {
            throw new ArgumentOutOfRangeException(nameof(movementSpeedPermille));
        }
        if (!_states.TryGetValue(command.ActorId, out var state)) {
            return MovementDecision.Reject(
                MovementRejectionCode.UnknownActor,
                default,
                command.Sequence,
                serverTick);
        }
        // Equal or lower sequences are rejected before any other check, so a redelivered packet
        // never moves the body. The reply echoes the committed position.
        if (command.Sequence <= state.Sequence) {
            return MovementDecision.Reject(
                MovementRejectionCode.StaleSequence,
                state.Position,
                command.Sequence,
                serverTick);
        }
        // NaN or infinite coordinates are rejected, but the stored state is kept.
        if (!command.RequestedPosition.IsFinite) {
            return MovementDecision.Reject(
                MovementRejectionCode.InvalidPosition,
                state.Position,
                command.Sequence,
                serverTick);
        }

        // When serverTick is not later than the stored tick, for example two moves in the same
        // tick, one tick of travel is still allowed instead of zero.
        var ticks = serverTick > state.ServerTick ? serverTick - state.ServerTick : 1;
        var speedMultiplier = movementSpeedPermille / 1000.0;
        // Tolerance is scaled along with the speed. At 0.5 per tick, 4 ticks, tolerance 0.05 and
        // permille 500, the limit is (2 + 0.05) × 0.5 = 1.025. At permille 0 the limit is 0 and
        // only a zero-length move passes.
        var allowed = (_maximumUnitsPerTick * ticks + _positionTolerance) * speedMultiplier;
        var dx = command.RequestedPosition.X - state.Position.X;
        var dy = command.RequestedPosition.Y - state.Position.Y;
        var dz = command.RequestedPosition.Z - state.Position.Z;
        // Squared distance is compared with the squared limit, which gives the same result without
        // a square root.
        if ((dx * dx) + (dy * dy) + (dz * dz) > allowed * allowed) {
            return MovementDecision.Reject(
                MovementRejectionCode.SpeedExceeded,
                state.Position,
                command.Sequence,
                serverTick);
        }

        // The sequence and tick are committed together, so the next move's tick budget is measured
        // from this move.
        _states[command.ActorId] = new MovementState(command.RequestedPosition, command.Sequence, serverTick);
        return MovementDecision.Accept(command.RequestedPosition, command.Sequence, serverTick);
    }

    /// <summary>
    /// Reconciles the authoritative body with a later trusted surface result.
    /// The actor keeps its last accepted movement sequence; future client
    /// proposals continue from the committed terrain-resolved position.
    /// </summary>
    public bool TryRelocateActor(ulong actorId, WorldPosition3D position, uint serverTick)
    {
        // A non-finite position throws here, whereas ValidateAndCommit only rejects it, because
        // this position comes from the server.
        if (!position.IsFinite) {
            throw new ArgumentException("Trusted relocation position must be finite.", nameof(position));
        }
        // Unregistered actors are not created here. The caller gets false.
        if (!_states.TryGetValue(actorId, out var state)) {
            return false;
        }
        // The sequence is kept so earlier client packets stay stale, and the tick resets so the
        // next speed check is measured from the relocation.
        _states[actorId] = new MovementState(position, state.Sequence, serverTick);
        return true;
    }

    private readonly struct MovementState
    {
        public MovementState(WorldPosition3D position, uint sequence, uint serverTick)
        {
            Position = position;
            Sequence = sequence;
            ServerTick = serverTick;
        }

        public WorldPosition3D Position { get; }
        public uint Sequence { get; }
        public uint ServerTick { get; }
    }
}

public readonly struct NetworkProtocolVersion : IEquatable<NetworkProtocolVersion>
{
    public NetworkProtocolVersion(ushort major, ushort minor)
    {
        // Major 0 is refused by the constructor, but default(NetworkProtocolVersion) still has
        // Major 0 because struct defaults skip constructors.
        if (major == 0) {
            throw new ArgumentOutOfRangeException(nameof(major));
        }
        Major = major;
        Minor = minor;
    }

    public ushort Major { get; }
    public ushort Minor { get; }
    public bool Equals(NetworkProtocolVersion other) => Major == other.Major && Minor == other.Minor;
    public override bool Equals(object? obj) => obj is NetworkProtocolVersion other && Equals(other);
    /// <summary>
    /// Major fills the high 16 bits and minor the low 16. Version 1.2 hashes to 65536 + 2 = 65538.
    /// </summary>
    public override int GetHashCode() => (Major << 16) | Minor;
    public override string ToString() => $"{Major}.{Minor}";
    public static bool operator ==(NetworkProtocolVersion left, NetworkProtocolVersion right) => left.Equals(right);
    public static bool operator !=(NetworkProtocolVersion left, NetworkProtocolVersion right) => !left.Equals(right);
}

public sealed class SessionCompatibility
{
    public SessionCompatibility(
        NetworkProtocolVersion protocol,
        Content.ContentKey gamePackId,
        Kernel.SemanticVersion gamePackVersion,
        Kernel.Hash256 packSetHash,
        Kernel.Hash256 mappingHash,
        Kernel.Hash256 contentHash)
    {
        if (!gamePackId.IsValid) {
            throw new ArgumentException("Game-pack ID must be valid.", nameof(gamePackId));
        }
        // Any hash whose IsZero is true is refused, so a compatibility record always carries three
        // populated hashes.
        if (packSetHash.IsZero || mappingHash.IsZero || contentHash.IsZero) {
            throw new ArgumentException("Handshake hashes must be non-zero.");
        }
        Protocol = protocol;
        GamePackId = gamePackId;
        GamePackVersion = gamePackVersion;
        PackSetHash = packSetHash;
        MappingHash = mappingHash;
        ContentHash = contentHash;
    }

    public NetworkProtocolVersion Protocol { get; }
    public Content.ContentKey GamePackId { get; }
    public Kernel.SemanticVersion GamePackVersion { get; }
    public Kernel.Hash256 PackSetHash { get; }
    public Kernel.Hash256 MappingHash { get; }
    public Kernel.Hash256 ContentHash { get; }
}

public sealed class SessionHello
{
    public SessionHello(SessionCompatibility compatibility, string? resumeToken = null)
    {
        Compatibility = compatibility ?? throw new ArgumentNullException(nameof(compatibility));
        // A missing token becomes an empty string, so ResumeToken is never null.
        ResumeToken = resumeToken ?? string.Empty;
    }

    public SessionCompatibility Compatibility { get; }
    public string ResumeToken { get; }
}

public readonly struct HandshakeDecision
{
    private HandshakeDecision(bool accepted, HandshakeRejectionCode rejection, string message)
    {
        Accepted = accepted;
        Rejection = rejection;
        Message = message ?? string.Empty;
    }

    public bool Accepted { get; }
    public HandshakeRejectionCode Rejection { get; }
    public string Message { get; }
    public static HandshakeDecision Accept() => new(true, HandshakeRejectionCode.None, string.Empty);
    public static HandshakeDecision Reject(HandshakeRejectionCode code, string message) => new(false, code, message);
}

public static class SessionHandshakeValidator
{
    public static HandshakeDecision Validate(SessionCompatibility expected, SessionHello hello)
    {
        // A missing side is reported as Malformed instead of throwing.
        if (expected is null || hello?.Compatibility is null) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.Malformed,
                "Handshake is missing compatibility data.");
        }

        var received = hello.Compatibility;
        // Checks run in a fixed order and the first mismatch wins. If both the protocol and the
        // content hash differ, only ProtocolMismatch is reported.
        if (received.Protocol != expected.Protocol) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.ProtocolMismatch,
                $"Expected protocol {expected.Protocol}; received {received.Protocol}.");
        }
        if (received.GamePackId != expected.GamePackId) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.GamePackMismatch,
                $"Expected game pack '{expected.GamePackId}'; received '{received.GamePackId}'.");
        }
        if (received.GamePackVersion != expected.GamePackVersion) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.GamePackVersionMismatch,
                $"Expected game pack version {expected.GamePackVersion}; received {received.GamePackVersion}.");
        }
        if (received.PackSetHash != expected.PackSetHash) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.PackSetHashMismatch,
                "WorldPack set hash differs.");
        }
        if (received.MappingHash != expected.MappingHash) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.MappingHashMismatch,
                "Frozen registry mapping hash differs.");
        }
        if (received.ContentHash != expected.ContentHash) {
            return HandshakeDecision.Reject(
                HandshakeRejectionCode.ContentHashMismatch,
                "Content hash differs.");
        }
        return HandshakeDecision.Accept();
    }
}

/// <summary>
/// Reconnect registrations for an already authenticated actor. A reconnect may
/// restore the actor only inside a server-owned grace interval.
/// </summary>
public sealed class SessionResumeStore
{
    /// <summary>
    /// Ordinal comparison, so tokens differing only in case are distinct keys.
    /// </summary>
    private readonly Dictionary<string, ResumeEntry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Reverse index that limits each actor to one token, while _entries limits each token to one
    /// actor.
    /// </summary>
    private readonly Dictionary<ulong, string> _tokenByActor = new();

    public void Register(ulong actorId, string token)
    {
        if (actorId == 0) {
            throw new ArgumentOutOfRangeException(nameof(actorId));
        }
        if (string.IsNullOrWhiteSpace(token)) {
            throw new ArgumentException("Resume token is required.", nameof(token));
        }
        // Both duplicate checks run before either Add, so a failed registration leaves both
        // dictionaries unchanged.
        if (_entries.ContainsKey(token)) {
            throw new InvalidOperationException("Resume token is already registered.");
        }
        if (_tokenByActor.ContainsKey(actorId)) {
            throw new InvalidOperationException("Actor already has a resume token.");
        }
        // A new registration starts as connected, so it cannot be resumed until Disconnect is
        // called.
        _entries.Add(token, new ResumeEntry(actorId, 0, false));
        _tokenByActor.Add(actorId, token);
    }

    public void Disconnect(string token, uint serverTick)
    {
        // Unknown tokens are ignored. A second Disconnect moves the disconnect tick to the later
        // call.
        if (_entries.TryGetValue(token, out var entry)) {
            _entries[token] = new ResumeEntry(entry.ActorId, serverTick, true);
        }
    }

    public bool TryResume(string token, uint serverTick, uint graceTicks, out ulong actorId)
    {
        actorId = 0;
        // Elapsed ticks are inclusive of the grace limit. With a disconnect at 100 and grace 20,
        // tick 120 succeeds, while 121 fails and 99 (before the disconnect) fails.
        if (!_entries.TryGetValue(token, out var entry) ||
            !entry.Disconnected ||
            serverTick < entry.DisconnectedTick ||
            serverTick - entry.DisconnectedTick > graceTicks) {
            return false;
        }
        actorId = entry.ActorId;
        // Success marks the entry connected again, so the same token cannot resume twice without
        // another Disconnect. The token stays registered.
        _entries[token] = new ResumeEntry(entry.ActorId, 0, false);
        return true;
    }

    private readonly struct ResumeEntry
    {
        public ResumeEntry(ulong actorId, uint disconnectedTick, bool disconnected)
        {
            ActorId = actorId;
            DisconnectedTick = disconnectedTick;
            Disconnected = disconnected;
        }

        public ulong ActorId { get; }
        public uint DisconnectedTick { get; }
        public bool Disconnected { get; }
    }
}
