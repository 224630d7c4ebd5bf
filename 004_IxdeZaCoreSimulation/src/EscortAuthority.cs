/*
 * Runs escort missions in which an escorted entity walks a fixed waypoint path while an assigned
 * player stays near it. EscortAuthority builds one private mutable session per definition, keyed
 * by content key. Callers drive each session with start, damage, revive and reconnect calls plus a
 * per-frame UpdateTick that moves the escort, runs the leash and recovery timers, and settles it
 * as Arrived or Failed. Status queries and several mutations return an EscortStatus value built
 * from the session. CaptureAll and RestoreAll turn sessions into EscortSaveSnapshot records and
 * back, matched by key.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    public readonly struct EscortPosition : IEquatable<EscortPosition>
    {
        public EscortPosition(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// A position is finite only when none of its three coordinates is NaN or an infinity.
        /// </summary>
        public bool IsFinite =>
            !double.IsNaN(X) && !double.IsInfinity(X) &&
            !double.IsNaN(Y) && !double.IsInfinity(Y) &&
            !double.IsNaN(Z) && !double.IsInfinity(Z);

        public bool Equals(EscortPosition other)
        {
            // Uses double.Equals, so two NaN coordinates count as equal here, unlike the ==
            // operator on doubles.
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object? obj)
        {
            return obj is EscortPosition other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplies the Y and Z hashes by different constants before XOR-ing, so swapping
            // coordinates usually yields a different hash.
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public static bool operator ==(EscortPosition left, EscortPosition right) => left.Equals(right);
        public static bool operator !=(EscortPosition left, EscortPosition right) => !left.Equals(right);

        public static double Distance(EscortPosition a, EscortPosition b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            // Euclidean distance in 3D. For example, (0,0,0) to (3,4,0) gives sqrt(9+16+0) = 5.
            return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
        }
    }

    /// <summary>
    /// Immutable configuration for one escort: its path, its speed, its leash, recovery and health
    /// limits.
    /// </summary>
    public sealed class EscortDefinition
    {
        public EscortDefinition(
            ContentKey key,
            EntityId targetEntityId,
            IReadOnlyList<EscortPosition> waypoints,
            double movementSpeed = 3.0,
            double leashDistance = 25.0,
            double threatRadius = 15.0,
            float recoveryDurationSeconds = 30.0f,
            float leashTimeoutSeconds = 45.0f,
            int maxHealth = 100)
        {
            // Every argument is validated up front, so a constructed definition always has a valid
            // key and target, at least two waypoints, and strictly positive numeric limits.
            if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));
            if (!targetEntityId.IsValid) throw new ArgumentException("Target entity must be valid.", nameof(targetEntityId));
            // Two points are the minimum because a session starts at waypoint 0 and needs at least
            // one further waypoint to move toward.
            if (waypoints == null || waypoints.Count < 2) throw new ArgumentException("Waypoints must have at least 2 points.", nameof(waypoints));
            if (movementSpeed <= 0) throw new ArgumentOutOfRangeException(nameof(movementSpeed));
            if (leashDistance <= 0) throw new ArgumentOutOfRangeException(nameof(leashDistance));
            if (threatRadius <= 0) throw new ArgumentOutOfRangeException(nameof(threatRadius));
            if (recoveryDurationSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(recoveryDurationSeconds));
            if (leashTimeoutSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(leashTimeoutSeconds));
            if (maxHealth <= 0) throw new ArgumentOutOfRangeException(nameof(maxHealth));

            Key = key;
            TargetEntityId = targetEntityId;
            Waypoints = AbilityRuntimeState.CopyToArray(waypoints);
            MovementSpeed = movementSpeed;
            LeashDistance = leashDistance;
            ThreatRadius = threatRadius;
            RecoveryDurationSeconds = recoveryDurationSeconds;
            LeashTimeoutSeconds = leashTimeoutSeconds;
            MaxHealth = maxHealth;
        }

        public ContentKey Key { get; }
        public EntityId TargetEntityId { get; }
        public IReadOnlyList<EscortPosition> Waypoints { get; }
        public double MovementSpeed { get; }
        public double LeashDistance { get; }
        public double ThreatRadius { get; }
        public float RecoveryDurationSeconds { get; }
        public float LeashTimeoutSeconds { get; }
        public int MaxHealth { get; }
    }

    /// <summary>
    /// Read-only view of one session's state at the moment it was built. Later changes to the
    /// session do not alter it.
    /// </summary>
    public readonly struct EscortStatus
    {
        public EscortStatus(
            ContentKey key,
            EscortState state,
            EntityId assignedPlayer,
            int currentWaypointIndex,
            EscortPosition currentPosition,
            int currentHealth,
            int maxHealth,
            float recoveryTimeRemaining,
            float leashTimer)
        {
            Key = key;
            State = state;
            AssignedPlayer = assignedPlayer;
            CurrentWaypointIndex = currentWaypointIndex;
            CurrentPosition = currentPosition;
            CurrentHealth = currentHealth;
            MaxHealth = maxHealth;
            RecoveryTimeRemaining = recoveryTimeRemaining;
            LeashTimer = leashTimer;
        }

        public ContentKey Key { get; }
        public EscortState State { get; }
        public EntityId AssignedPlayer { get; }
        public int CurrentWaypointIndex { get; }
        public EscortPosition CurrentPosition { get; }
        public int CurrentHealth { get; }
        public int MaxHealth { get; }
        public float RecoveryTimeRemaining { get; }
        public float LeashTimer { get; }
    }

    /// <summary>
    /// Flat save record for one session's mutable state. The position is split into three doubles,
    /// and MaxHealth and the definition itself are not stored because they come from the definition
    /// on restore.
    /// </summary>
    public sealed class EscortSaveSnapshot
    {
        public EscortSaveSnapshot(
            ContentKey key,
            EscortState state,
            EntityId assignedPlayer,
            int currentWaypointIndex,
            double posX,
            double posY,
            double posZ,
            int currentHealth,
            float recoveryTimeRemaining,
            float leashTimer)
        {
            // Only the key is validated. The other fields are stored as given and are not checked
            // again by RestoreAll.
            if (!key.IsValid) throw new ArgumentException("Key must be valid.", nameof(key));

            Key = key;
            State = state;
            AssignedPlayer = assignedPlayer;
            CurrentWaypointIndex = currentWaypointIndex;
            PosX = posX;
            PosY = posY;
            PosZ = posZ;
            CurrentHealth = currentHealth;
            RecoveryTimeRemaining = recoveryTimeRemaining;
            LeashTimer = leashTimer;
        }

        public ContentKey Key { get; }
        public EscortState State { get; }
        public EntityId AssignedPlayer { get; }
        public int CurrentWaypointIndex { get; }
        public double PosX { get; }
        public double PosY { get; }
        public double PosZ { get; }
        public int CurrentHealth { get; }
        public float RecoveryTimeRemaining { get; }
        public float LeashTimer { get; }
    }

    public sealed class EscortAuthority
    {
        /// <summary>
        /// One session per definition key, created in the constructor. No session is ever added or
        /// removed afterwards.
        /// </summary>
        private readonly Dictionary<ContentKey, EscortSession> _sessions;

        public EscortAuthority(IEnumerable<EscortDefinition> definitions)
        {
            if (definitions is null) throw new ArgumentNullException(nameof(definitions));

            _sessions = new Dictionary<ContentKey, EscortSession>();
            foreach (EscortDefinition definition in definitions)
            {
                // Null definitions are skipped, while a repeated key throws before any later
                // definitions are read.
                if (definition is null) continue;
                if (_sessions.ContainsKey(definition.Key))
                    throw new ArgumentException($"Duplicate escort key: {definition.Key}", nameof(definitions));

                _sessions[definition.Key] = new EscortSession(definition);
            }
        }

        public int SessionCount => _sessions.Count;

        public bool TryGetStatus(ContentKey key, out EscortStatus status)
        {
            // An invalid or unknown key gives false and a default status.
            if (!key.IsValid || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                status = default;
                return false;
            }

            status = BuildStatus(session);
            return true;
        }

        public bool TryStartEscort(ContentKey key, EntityId player)
        {
            if (!key.IsValid || !player.IsValid || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                return false;
            }

            // A start is only accepted from Waiting. It assigns the player, begins moving, and
            // clears any leash time already counted.
            if (session.State != EscortState.Waiting)
            {
                return false;
            }

            session.AssignedPlayer = player;
            session.State = EscortState.Moving;
            session.LeashTimer = 0f;
            return true;
        }

        public bool TryReconnectPlayer(ContentKey key, EntityId newPlayer)
        {
            if (!key.IsValid || !newPlayer.IsValid || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                return false;
            }

            // A reconnect is allowed in any non-terminal state, including Recovering and
            // Threatened. It swaps the player and resets the leash timer without changing the
            // state.
            if (session.State == EscortState.Arrived || session.State == EscortState.Failed)
            {
                return false;
            }

            session.AssignedPlayer = newPlayer;
            session.LeashTimer = 0f;
            return true;
        }

        public bool TryApplyDamage(ContentKey key, int damage, out EscortStatus updatedStatus)
        {
            // Zero or negative damage is rejected outright, so this method can never heal.
            if (!key.IsValid || damage <= 0 || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                updatedStatus = default;
                return false;
            }

            // Terminal sessions still fill updatedStatus, but they return false and take no
            // damage.
            if (session.State == EscortState.Arrived || session.State == EscortState.Failed)
            {
                updatedStatus = BuildStatus(session);
                return false;
            }

            // Health is clamped at 0. For example, 30 health taking 50 damage ends at 0 rather
            // than -20.
            session.CurrentHealth = Math.Max(0, session.CurrentHealth - damage);
            // The Recovering check keeps further hits on a downed escort from restarting the
            // recovery countdown. Such hits still return true with health held at 0.
            if (session.CurrentHealth == 0 && session.State != EscortState.Recovering)
            {
                session.State = EscortState.Recovering;
                session.RecoveryTimeRemaining = session.Definition.RecoveryDurationSeconds;
            }

            updatedStatus = BuildStatus(session);
            return true;
        }

        public bool TryRevive(ContentKey key, EntityId player, EscortPosition playerPosition, double maxRescueDistance = 5.0)
        {
            if (!key.IsValid || !player.IsValid || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                return false;
            }

            if (session.State != EscortState.Recovering)
            {
                return false;
            }

            double distance = EscortPosition.Distance(session.CurrentPosition, playerPosition);
            // The range check is inclusive. A player exactly maxRescueDistance away can still
            // revive.
            if (distance > maxRescueDistance)
            {
                return false;
            }

            // Revives to half of max health using integer division, with a floor of 1. MaxHealth
            // 100 gives 50, MaxHealth 1 gives 0 and is raised to 1.
            session.CurrentHealth = Math.Max(1, session.Definition.MaxHealth / 2);
            // Returns to Moving only if a player is assigned; otherwise the escort goes back to
            // Waiting for TryStartEscort.
            session.State = session.AssignedPlayer.IsValid ? EscortState.Moving : EscortState.Waiting;
            session.RecoveryTimeRemaining = 0f;
            session.LeashTimer = 0f;
            return true;
        }

        public bool UpdateTick(
            ContentKey key,
            float deltaTime,
            EscortPosition playerPosition,
            int nearbyHostileCount,
            out EscortStatus status)
        {
            if (!key.IsValid || !_sessions.TryGetValue(key, out EscortSession? session))
            {
                status = default;
                return false;
            }

            // Terminal sessions return true with their final status, so callers can keep ticking
            // without special handling. Only an unknown key yields false.
            if (session.State == EscortState.Arrived || session.State == EscortState.Failed)
            {
                status = BuildStatus(session);
                return true;
            }

            switch (session.State)
            {
                case EscortState.Waiting:
                    double distToPlayer = EscortPosition.Distance(session.CurrentPosition, playerPosition);
                    // With no assigned player, the Waiting branch does nothing and no leash time
                    // accumulates. The escort waits indefinitely.
                    if (session.AssignedPlayer.IsValid && distToPlayer <= session.Definition.LeashDistance)
                    {
                        session.State = EscortState.Moving;
                        session.LeashTimer = 0f;
                    }
                    else if (session.AssignedPlayer.IsValid)
                    {
                        session.LeashTimer += deltaTime;
                        if (session.LeashTimer >= session.Definition.LeashTimeoutSeconds)
                        {
                            session.State = EscortState.Failed;
                        }
                    }
                    break;

                case EscortState.Moving:
                    double distToPlayerMoving = EscortPosition.Distance(session.CurrentPosition, playerPosition);
                    // While the player is beyond the leash distance, the escort does not move that
                    // tick; it only accumulates leash time toward failure.
                    if (distToPlayerMoving > session.Definition.LeashDistance)
                    {
                        session.LeashTimer += deltaTime;
                        if (session.LeashTimer >= session.Definition.LeashTimeoutSeconds)
                        {
                            session.State = EscortState.Failed;
                        }
                    }
                    else
                    {
                        // Coming back within range clears the leash timer completely, so leash
                        // time must be continuous to cause failure.
                        session.LeashTimer = 0f;
                        if (nearbyHostileCount > 0)
                        {
                            // The switch to Threatened happens before any movement, so a tick that
                            // spots hostiles leaves the position unchanged.
                            session.State = EscortState.Threatened;
                        }
                        else
                        {
                            int nextWaypointIndex = session.CurrentWaypointIndex + 1;
                            // Covers a session already sitting on the last waypoint, for example
                            // one restored from a snapshot, which arrives without moving.
                            if (nextWaypointIndex >= session.Definition.Waypoints.Count)
                            {
                                session.State = EscortState.Arrived;
                            }
                            else
                            {
                                EscortPosition target = session.Definition.Waypoints[nextWaypointIndex];
                                double dist = EscortPosition.Distance(session.CurrentPosition, target);
                                // Distance covered this tick. For example, speed 3.0 and deltaTime
                                // 0.5 give a step of 1.5.
                                double step = session.Definition.MovementSpeed * deltaTime;

                                // The escort snaps onto the waypoint when the step reaches it or
                                // it is already within 0.001. Any unused part of the step is
                                // dropped, so at most one waypoint is reached per tick.
                                if (dist <= step || dist < 0.001)
                                {
                                    session.CurrentPosition = target;
                                    session.CurrentWaypointIndex = nextWaypointIndex;
                                    // Reaching the final waypoint ends the escort as Arrived in
                                    // the same tick.
                                    if (session.CurrentWaypointIndex >= session.Definition.Waypoints.Count - 1)
                                    {
                                        session.State = EscortState.Arrived;
                                    }
                                }
                                else
                                {
                                    // Linear interpolation toward the target. For example, a step
                                    // of 1.5 against a distance of 4 gives a ratio of 0.375, so
                                    // each coordinate moves 37.5% of the way.
                                    double ratio = step / dist;
                                    double nextX = session.CurrentPosition.X + ((target.X - session.CurrentPosition.X) * ratio);
                                    double nextY = session.CurrentPosition.Y + ((target.Y - session.CurrentPosition.Y) * ratio);
                                    double nextZ = session.CurrentPosition.Z + ((target.Z - session.CurrentPosition.Z) * ratio);
                                    session.CurrentPosition = new EscortPosition(nextX, nextY, nextZ);
                                }
                            }
                        }
                    }
                    break;

                case EscortState.Threatened:
                    // While Threatened, neither the leash timer nor player distance is checked.
                    // The escort resumes Moving only once no hostiles are reported.
                    if (nearbyHostileCount == 0)
                    {
                        session.State = EscortState.Moving;
                    }
                    break;

                case EscortState.Recovering:
                    // The escort stays at 0 health while the countdown runs. Only TryRevive can
                    // leave Recovering before the countdown reaches 0 and fails the escort.
                    session.RecoveryTimeRemaining -= deltaTime;
                    if (session.RecoveryTimeRemaining <= 0f)
                    {
                        session.State = EscortState.Failed;
                    }
                    break;
            }

            status = BuildStatus(session);
            return true;
        }

        public IReadOnlyList<EscortSaveSnapshot> CaptureAll()
        {
            var snapshots = new EscortSaveSnapshot[_sessions.Count];
            var index = 0;

            foreach (EscortSession session in _sessions.Values)
            {
                snapshots[index++] = new EscortSaveSnapshot(
                    session.Definition.Key,
                    session.State,
                    session.AssignedPlayer,
                    session.CurrentWaypointIndex,
                    session.CurrentPosition.X,
                    session.CurrentPosition.Y,
                    session.CurrentPosition.Z,
                    session.CurrentHealth,
                    session.RecoveryTimeRemaining,
                    session.LeashTimer);
            }

            if (snapshots.Length > 1)
            {
                // Dictionary enumeration order is not specified, so snapshots are sorted by
                // ordinal key string to give a stable order between runs.
                Array.Sort(snapshots, static (left, right) => StringComparer.Ordinal.Compare(left.Key.Value, right.Key.Value));
            }

            return snapshots;
        }

        public void RestoreAll(IEnumerable<EscortSaveSnapshot> snapshots)
        {
            if (snapshots is null) throw new ArgumentNullException(nameof(snapshots));

            foreach (EscortSaveSnapshot snapshot in snapshots)
            {
                // Null snapshots and keys with no matching session are skipped. Sessions with no
                // snapshot keep their current state, and a later snapshot for the same key
                // overwrites an earlier one.
                if (snapshot is null) continue;
                if (!_sessions.TryGetValue(snapshot.Key, out EscortSession? session))
                {
                    continue;
                }

                session.State = snapshot.State;
                session.AssignedPlayer = snapshot.AssignedPlayer;
                session.CurrentWaypointIndex = snapshot.CurrentWaypointIndex;
                session.CurrentPosition = new EscortPosition(snapshot.PosX, snapshot.PosY, snapshot.PosZ);
                session.CurrentHealth = snapshot.CurrentHealth;
                session.RecoveryTimeRemaining = snapshot.RecoveryTimeRemaining;
                session.LeashTimer = snapshot.LeashTimer;
            }
        }

        private static EscortStatus BuildStatus(EscortSession session)
        {
            return new EscortStatus(
                session.Definition.Key,
                session.State,
                session.AssignedPlayer,
                session.CurrentWaypointIndex,
                session.CurrentPosition,
                session.CurrentHealth,
                session.Definition.MaxHealth,
                session.RecoveryTimeRemaining,
                session.LeashTimer);
        }

        /// <summary>
        /// Mutable runtime state for one escort, reachable only through EscortAuthority. It starts
        /// Waiting at the first waypoint, with no player and full health.
        /// </summary>
        private sealed class EscortSession
        {
            public EscortSession(EscortDefinition definition)
            {
                Definition = definition;
                State = EscortState.Waiting;
                AssignedPlayer = EntityId.Invalid;
                CurrentWaypointIndex = 0;
                CurrentPosition = definition.Waypoints[0];
                CurrentHealth = definition.MaxHealth;
                RecoveryTimeRemaining = 0f;
                LeashTimer = 0f;
            }

            public EscortDefinition Definition { get; }
            public EscortState State { get; set; }
            public EntityId AssignedPlayer { get; set; }
            public int CurrentWaypointIndex { get; set; }
            public EscortPosition CurrentPosition { get; set; }
            public int CurrentHealth { get; set; }
            public float RecoveryTimeRemaining { get; set; }
            public float LeashTimer { get; set; }
        }
    }
}
