/*
 * Keeps an immutable set of binding records that tie a verified principal to a player, world,
 * actor and reservation, with every lookup dictionary rebuilt from those records whenever an
 * instance is constructed. TryReserve, TryActivate and TryTombstone never change the current
 * instance: on success they hand back a new candidate directory at the next publication revision,
 * and on failure they hand back the current instance with an error code. Records are sorted by
 * reservation identifier, so the array order and CaptureSnapshot do not depend on insertion order.
 * TryFromSnapshot re-checks every uniqueness and revision rule before it builds a directory from
 * persisted records.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

/// <summary>
/// An immutable, durable mapping from authenticated principals to world-scoped players, session
/// reservations, concrete actors, and their publication lifecycle.
/// </summary>
/// <remarks>
/// The reservation identifier is globally unique. A verified principal is bound to exactly one
/// player identifier and a player identifier to exactly one principal; a world/player pair and a
/// world/actor pair can appear only once. Two bindings therefore cannot share an actor within a
/// world, and a reservation identifier cannot be reused for a different binding.
/// </remarks>
public sealed class PlayerIdentityDirectory
{
    /// <summary>
    /// Records sorted by reservation identifier; every int value in the dictionaries below is a
    /// position in this array, so the array must not be reordered once the indexes are built.
    /// </summary>
    private readonly PlayerBindingRecord[] _records;
    /// <summary>
    /// AddIndexes writes the principal and player maps with the indexer, because one principal may
    /// hold records in several worlds, always with the same player.
    /// </summary>
    private readonly Dictionary<VerifiedPrincipal, PlayerId> _playersByPrincipal;
    private readonly Dictionary<PlayerId, VerifiedPrincipal> _principalsByPlayer;
    /// <summary>
    /// AddIndexes writes the world/player, world/actor and reservation maps with Add, so a
    /// duplicate key in the records throws during construction; TryReserve and TryFromSnapshot
    /// check these keys beforehand.
    /// </summary>
    private readonly Dictionary<WorldPlayerKey, int> _recordsByWorldPlayer;
    private readonly Dictionary<WorldActorKey, int> _recordsByWorldActor;
    private readonly Dictionary<ReservationId, int> _recordsByReservation;

    /// <summary>
    /// Empty directory at publication revision 0; the first successful reservation publishes
    /// revision 1.
    /// </summary>
    public PlayerIdentityDirectory()
        : this(0, Array.Empty<PlayerBindingRecord>())
    {
    }

    /// <summary>
    /// Copies the array before sorting so the caller's array keeps its order, then indexes every
    /// record by its sorted position. Callers must pass records that already satisfy the uniqueness
    /// rules.
    /// </summary>
    private PlayerIdentityDirectory(ulong publicationRevision, PlayerBindingRecord[] records)
    {
        PublicationRevision = publicationRevision;
        _records = (PlayerBindingRecord[])records.Clone();
        // Sorting must come before AddIndexes, because the stored indexes are positions in the
        // sorted array.
        Array.Sort(_records, CompareRecords);
        _playersByPrincipal = new Dictionary<VerifiedPrincipal, PlayerId>();
        _principalsByPlayer = new Dictionary<PlayerId, VerifiedPrincipal>();
        _recordsByWorldPlayer = new Dictionary<WorldPlayerKey, int>();
        _recordsByWorldActor = new Dictionary<WorldActorKey, int>();
        _recordsByReservation = new Dictionary<ReservationId, int>();
        for (var index = 0; index < _records.Length; index++)
        {
            AddIndexes(_records[index], index);
        }
    }

    /// <summary>The committed directory publication revision. Mutations require one successor.</summary>
    public ulong PublicationRevision { get; }

    /// <summary>
    /// Counts tombstoned records too, since tombstoning replaces a record rather than removing it.
    /// </summary>
    public int Count => _records.Length;

    /// <summary>
    /// Each lookup resolves through an index into the sorted array and returns the record in any
    /// lifecycle, tombstoned included.
    /// </summary>
    public bool TryGet(ReservationId reservationId, out PlayerBindingRecord record)
    {
        if (_recordsByReservation.TryGetValue(reservationId, out var index))
        {
            record = _records[index];
            return true;
        }

        record = default;
        return false;
    }

    public bool TryGet(WorldId worldId, PlayerId playerId, out PlayerBindingRecord record)
    {
        if (_recordsByWorldPlayer.TryGetValue(new WorldPlayerKey(worldId, playerId), out var index))
        {
            record = _records[index];
            return true;
        }

        record = default;
        return false;
    }

    public bool TryGet(WorldId worldId, EntityId actorId, out PlayerBindingRecord record)
    {
        if (_recordsByWorldActor.TryGetValue(new WorldActorKey(worldId, actorId), out var index))
        {
            record = _records[index];
            return true;
        }

        record = default;
        return false;
    }

    public bool TryGetPlayer(VerifiedPrincipal principal, out PlayerId playerId) =>
        _playersByPrincipal.TryGetValue(principal, out playerId);

    /// <summary>
    /// Validates the request, then either reports the stored record for an identical reservation or
    /// builds a candidate with one new Reserved record whose creation revision equals the successor
    /// publication revision.
    /// </summary>
    public bool TryReserve(
        VerifiedPrincipal verifiedPrincipal,
        WorldId worldId,
        PlayerId playerId,
        EntityId reservedActorId,
        ReservationId reservationId,
        out PlayerIdentityDirectory candidate,
        out PlayerBindingRecord record,
        out PlayerIdentityDirectoryError error)
    {
        // Failures leave candidate as this directory and record as default, so a false return can
        // be handled by ignoring candidate.
        candidate = this;
        record = default;

        if (!verifiedPrincipal.IsValid || !worldId.IsValid || !playerId.IsValid ||
            !reservedActorId.IsValid || !reservationId.IsValid)
        {
            error = PlayerIdentityDirectoryError.InvalidIdentity;
            return false;
        }

        // A retry with the same principal, world, player and actor succeeds without a new revision
        // and candidate stays this instance; the same identifier with any other field differing is
        // a conflict. This check runs first so a retry is not reported as a world/player conflict.
        if (_recordsByReservation.TryGetValue(reservationId, out var existingIndex))
        {
            var existing = _records[existingIndex];
            var existingReference = existing.Reference;
            if (existing.Principal == verifiedPrincipal &&
                existingReference.WorldId == worldId &&
                existingReference.PlayerId == playerId &&
                existingReference.ActorId == reservedActorId)
            {
                record = existing;
                error = PlayerIdentityDirectoryError.None;
                return true;
            }

            error = PlayerIdentityDirectoryError.ReservationConflict;
            return false;
        }

        // A principal already bound to another player is rejected; the same principal and player
        // in a new world passes both this check and the next.
        if (_playersByPrincipal.TryGetValue(verifiedPrincipal, out var boundPlayer) &&
            boundPlayer != playerId)
        {
            error = PlayerIdentityDirectoryError.PrincipalConflict;
            return false;
        }

        if (_principalsByPlayer.TryGetValue(playerId, out var boundPrincipal) &&
            boundPrincipal != verifiedPrincipal)
        {
            error = PlayerIdentityDirectoryError.PlayerConflict;
            return false;
        }

        // Only one record per world/player and per world/actor is allowed whatever its lifecycle,
        // so a tombstoned record still blocks its player and actor in that world.
        if (_recordsByWorldPlayer.ContainsKey(new WorldPlayerKey(worldId, playerId)))
        {
            error = PlayerIdentityDirectoryError.WorldPlayerConflict;
            return false;
        }

        if (_recordsByWorldActor.ContainsKey(new WorldActorKey(worldId, reservedActorId)))
        {
            error = PlayerIdentityDirectoryError.WorldActorConflict;
            return false;
        }

        // The revision check comes last, so overflow is reported only for a request that would
        // otherwise be accepted.
        if (!TryNextRevision(out var successorRevision))
        {
            error = PlayerIdentityDirectoryError.RevisionOverflow;
            return false;
        }

        // Example: from revision 4 the new record gets creation revision 5 and the candidate is
        // published at revision 5.
        var reference = new ActorReservationReference(
            worldId, playerId, reservedActorId, reservationId, successorRevision);
        record = new PlayerBindingRecord(
            verifiedPrincipal, reference, PlayerBindingLifecycle.Reserved);
        // Appends to a copy; the constructor re-sorts, so the new record's final position is set
        // by its reservation identifier.
        var records = new PlayerBindingRecord[_records.Length + 1];
        Array.Copy(_records, records, _records.Length);
        records[records.Length - 1] = record;

        candidate = new PlayerIdentityDirectory(successorRevision, records);
        error = PlayerIdentityDirectoryError.None;
        return true;
    }

    /// <summary>
    /// Moves a Reserved record to Active only when both references equal the stored reference in
    /// full, creation revision included. The lookup runs before the generation comparison, so an
    /// unknown reservation reports ReservationNotFound or ReservationReferenceMismatch rather than
    /// GenerationReferenceMismatch.
    /// </summary>
    public bool TryActivate(
        ActorReservationReference reservation,
        ActorReservationReference publishedGenerationReference,
        out PlayerIdentityDirectory candidate,
        out PlayerBindingRecord record,
        out PlayerIdentityDirectoryError error)
    {
        candidate = this;
        record = default;
        if (!reservation.IsValid || !publishedGenerationReference.IsValid)
        {
            error = PlayerIdentityDirectoryError.InvalidIdentity;
            return false;
        }

        if (!TryFindExact(reservation, out var index, out error))
        {
            return false;
        }

        if (publishedGenerationReference != reservation)
        {
            error = PlayerIdentityDirectoryError.GenerationReferenceMismatch;
            return false;
        }

        var existing = _records[index];
        // Activating an Active or Tombstoned record fails; unlike TryReserve, a repeated
        // activation is not treated as success.
        if (existing.Lifecycle != PlayerBindingLifecycle.Reserved)
        {
            error = PlayerIdentityDirectoryError.InvalidLifecycleTransition;
            return false;
        }

        return TryReplaceLifecycle(index, PlayerBindingLifecycle.Active, out candidate, out record, out error);
    }

    /// <summary>
    /// Allowed from Reserved or Active; a second tombstone fails with InvalidLifecycleTransition.
    /// The record keeps its keys, so its reservation, world/player and world/actor stay occupied.
    /// </summary>
    public bool TryTombstone(
        ActorReservationReference reservation,
        out PlayerIdentityDirectory candidate,
        out PlayerBindingRecord record,
        out PlayerIdentityDirectoryError error)
    {
        candidate = this;
        record = default;
        if (!reservation.IsValid)
        {
            error = PlayerIdentityDirectoryError.InvalidIdentity;
            return false;
        }

        if (!TryFindExact(reservation, out var index, out error))
        {
            return false;
        }

        var lifecycle = _records[index].Lifecycle;
        if (lifecycle != PlayerBindingLifecycle.Reserved && lifecycle != PlayerBindingLifecycle.Active)
        {
            error = PlayerIdentityDirectoryError.InvalidLifecycleTransition;
            return false;
        }

        return TryReplaceLifecycle(index, PlayerBindingLifecycle.Tombstoned, out candidate, out record, out error);
    }

    /// <summary>
    /// The snapshot carries the current revision and the records in reservation-identifier order.
    /// </summary>
    public PlayerIdentityDirectorySnapshot CaptureSnapshot() =>
        new PlayerIdentityDirectorySnapshot(PublicationRevision, _records);

    /// <summary>
    /// Checks records in snapshot order; the first rule that fails decides the error, and directory
    /// stays null on any failure.
    /// </summary>
    public static bool TryFromSnapshot(
        PlayerIdentityDirectorySnapshot snapshot,
        out PlayerIdentityDirectory directory,
        out PlayerIdentityDirectoryError error)
    {
        directory = null;
        if (snapshot is null)
        {
            error = PlayerIdentityDirectoryError.InvalidSnapshot;
            return false;
        }

        var records = new PlayerBindingRecord[snapshot.Records.Count];
        var playersByPrincipal = new Dictionary<VerifiedPrincipal, PlayerId>();
        var principalsByPlayer = new Dictionary<PlayerId, VerifiedPrincipal>();
        var worldPlayers = new HashSet<WorldPlayerKey>();
        var worldActors = new HashSet<WorldActorKey>();
        var reservations = new HashSet<ReservationId>();
        var creationRevisions = new HashSet<ulong>();
        for (var index = 0; index < records.Length; index++)
        {
            var record = snapshot.Records[index];
            var reference = record.Reference;
            // A Reserved record may carry the publication revision as its creation revision, since
            // TryReserve publishes at the revision it stamps; Active or Tombstoned records needed
            // a later revision, so theirs must be strictly lower. Example: reserving from 0 gives
            // creation 1 at publication 1; activating publishes 2, and 1 < 2 passes.
            if (!record.Principal.IsValid || !reference.IsValid ||
                !PlayerBindingRecord.IsDefinedLifecycle(record.Lifecycle) ||
                (record.Lifecycle != PlayerBindingLifecycle.Reserved
                    ? reference.CreationRevision >= snapshot.PublicationRevision
                    : reference.CreationRevision > snapshot.PublicationRevision))
            {
                error = PlayerIdentityDirectoryError.InvalidSnapshot;
                return false;
            }

            if (playersByPrincipal.TryGetValue(record.Principal, out var existingPlayer) &&
                existingPlayer != reference.PlayerId)
            {
                error = PlayerIdentityDirectoryError.PrincipalConflict;
                return false;
            }
            if (principalsByPlayer.TryGetValue(reference.PlayerId, out var existingPrincipal) &&
                existingPrincipal != record.Principal)
            {
                error = PlayerIdentityDirectoryError.PlayerConflict;
                return false;
            }
            if (!worldPlayers.Add(new WorldPlayerKey(reference.WorldId, reference.PlayerId)))
            {
                error = PlayerIdentityDirectoryError.WorldPlayerConflict;
                return false;
            }
            if (!worldActors.Add(new WorldActorKey(reference.WorldId, reference.ActorId)))
            {
                error = PlayerIdentityDirectoryError.WorldActorConflict;
                return false;
            }
            if (!reservations.Add(reference.ReservationId))
            {
                error = PlayerIdentityDirectoryError.ReservationConflict;
                return false;
            }
            // Only TryReserve stamps a creation revision and each mutation publishes a new
            // revision, so two records cannot share one.
            if (!creationRevisions.Add(reference.CreationRevision))
            {
                error = PlayerIdentityDirectoryError.InvalidSnapshot;
                return false;
            }

            // The maps are written only after this record passes every check, so each record is
            // judged against earlier records only.
            playersByPrincipal[record.Principal] = reference.PlayerId;
            principalsByPlayer[reference.PlayerId] = record.Principal;
            records[index] = record;
        }

        // Every mutation adds or keeps a record, so an empty directory can only be the initial one
        // at revision 0.
        if (records.Length == 0 && snapshot.PublicationRevision != 0)
        {
            error = PlayerIdentityDirectoryError.InvalidSnapshot;
            return false;
        }

        // The constructor sorts the records, so snapshot order does not affect the result.
        directory = new PlayerIdentityDirectory(snapshot.PublicationRevision, records);
        error = PlayerIdentityDirectoryError.None;
        return true;
    }

    /// <summary>
    /// Requires the stored reference to equal the passed one in full; matching only the reservation
    /// identifier reports ReservationReferenceMismatch.
    /// </summary>
    private bool TryFindExact(
        ActorReservationReference reservation, out int index, out PlayerIdentityDirectoryError error)
    {
        if (!_recordsByReservation.TryGetValue(reservation.ReservationId, out index))
        {
            error = PlayerIdentityDirectoryError.ReservationNotFound;
            return false;
        }

        if (_records[index].Reference != reservation)
        {
            error = PlayerIdentityDirectoryError.ReservationReferenceMismatch;
            return false;
        }

        error = PlayerIdentityDirectoryError.None;
        return true;
    }

    /// <summary>
    /// Publishes a copy of the array with one record's lifecycle changed at the successor revision;
    /// principal and reference, including creation revision, are kept.
    /// </summary>
    private bool TryReplaceLifecycle(
        int index,
        PlayerBindingLifecycle lifecycle,
        out PlayerIdentityDirectory candidate,
        out PlayerBindingRecord record,
        out PlayerIdentityDirectoryError error)
    {
        candidate = this;
        record = default;
        if (!TryNextRevision(out var successorRevision))
        {
            error = PlayerIdentityDirectoryError.RevisionOverflow;
            return false;
        }

        var existing = _records[index];
        record = new PlayerBindingRecord(existing.Principal, existing.Reference, lifecycle);
        var records = (PlayerBindingRecord[])_records.Clone();
        records[index] = record;
        candidate = new PlayerIdentityDirectory(successorRevision, records);
        error = PlayerIdentityDirectoryError.None;
        return true;
    }

    /// <summary>
    /// Refuses to wrap: at ulong.MaxValue no further mutation can be published.
    /// </summary>
    private bool TryNextRevision(out ulong revision)
    {
        if (PublicationRevision == ulong.MaxValue)
        {
            revision = 0;
            return false;
        }

        revision = PublicationRevision + 1;
        return true;
    }

    private void AddIndexes(PlayerBindingRecord record, int index)
    {
        var reference = record.Reference;
        _playersByPrincipal[record.Principal] = reference.PlayerId;
        _principalsByPlayer[reference.PlayerId] = record.Principal;
        _recordsByWorldPlayer.Add(new WorldPlayerKey(reference.WorldId, reference.PlayerId), index);
        _recordsByWorldActor.Add(new WorldActorKey(reference.WorldId, reference.ActorId), index);
        _recordsByReservation.Add(reference.ReservationId, index);
    }

    /// <summary>
    /// Ordering by reservation identifier is the canonical record order used by snapshots and the
    /// codec.
    /// </summary>
    private static int CompareRecords(PlayerBindingRecord left, PlayerBindingRecord right) =>
        left.Reference.ReservationId.CompareTo(right.Reference.ReservationId);

    /// <summary>
    /// Composite key for the world/player index; its fields stay private because only equality and
    /// hashing are used.
    /// </summary>
    private readonly struct WorldPlayerKey : IEquatable<WorldPlayerKey>
    {
        public WorldPlayerKey(WorldId worldId, PlayerId playerId)
        {
            WorldId = worldId;
            PlayerId = playerId;
        }

        private WorldId WorldId { get; }
        private PlayerId PlayerId { get; }

        public bool Equals(WorldPlayerKey other) =>
            WorldId == other.WorldId && PlayerId == other.PlayerId;

        public override bool Equals(object obj) => obj is WorldPlayerKey key && Equals(key);

        /// <summary>
        /// Combines both hashes by multiplying by 397 and XOR-ing; unchecked lets the
        /// multiplication wrap.
        /// </summary>
        public override int GetHashCode() => unchecked(WorldId.GetHashCode() * 397 ^ PlayerId.GetHashCode());
    }

    /// <summary>
    /// Composite key for the world/actor index, hashed and compared the same way as WorldPlayerKey.
    /// </summary>
    private readonly struct WorldActorKey : IEquatable<WorldActorKey>
    {
        public WorldActorKey(WorldId worldId, EntityId actorId)
        {
            WorldId = worldId;
            ActorId = actorId;
        }

        private WorldId WorldId { get; }
        private EntityId ActorId { get; }

        public bool Equals(WorldActorKey other) =>
            WorldId == other.WorldId && ActorId == other.ActorId;

        public override bool Equals(object obj) => obj is WorldActorKey key && Equals(key);

        public override int GetHashCode() => unchecked(WorldId.GetHashCode() * 397 ^ ActorId.GetHashCode());
    }
}
