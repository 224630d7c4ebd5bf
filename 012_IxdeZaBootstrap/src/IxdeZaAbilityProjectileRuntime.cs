/*
 * Moves direction-aimed and entity-aimed projectiles along straight lines in fixed server ticks
 * and reports which ones strike a target first. Spawning and advancing only proceed inside a
 * mutation scope from the bound authority, and spawning is refused while an advance is running.
 * AdvanceTo moves each active projectile to the requested tick, capped at its expiry. It asks the
 * optional collision query for a world hit and tests the path against target spheres. Each outcome
 * goes into scratch lists that are applied only after the whole pass. Finished projectiles become
 * poses in two bounded lists that callers empty with the drain methods, while CopyActivePoses
 * snapshots the ones still flying.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Bootstrap
{
    /// <summary>Advances projectiles per server tick, resolving target and world hits and retaining recent ended poses.</summary>
    public sealed class IxdeZaAbilityProjectileRuntime
    {
        /// <summary>
        /// Appends one Flying pose per active projectile, in the current _active order, without
        /// clearing the list first; a null list is ignored. Positions reflect the last completed
        /// AdvanceTo, not an interpolated tick.
        /// </summary>
        public void CopyActivePoses(List<IxdeZaAbilityProjectilePose> into)
        {
            if (into is null) return;
            foreach (var p in _active)
                into.Add(new IxdeZaAbilityProjectilePose(
                    p.Effect, p.Position, p.Direction,
                    p.SpeedMetersPerSecond,
                    IxdeZaAbilityProjectileEnd.Flying));
        }

        public void DrainEndedPoses(List<IxdeZaAbilityProjectilePose> into)
        {
            // Hands over every ended pose (target hits, world hits and expiries, at most
            // MaxEndedPoses) and empties the buffer even when into is null, so a null argument
            // discards them.
            into?.AddRange(_ended);
            _ended.Clear();
        }

        /// <summary>Drains only poses that ended against the world.</summary>
        public void DrainWorldHits(List<IxdeZaAbilityProjectilePose> into)
        {
            into?.AddRange(_worldHits);
            // Clearing here leaves _ended alone, so a world hit is reported once by each of the
            // two drain methods.
            _worldHits.Clear();
        }
        /// <summary>
        /// Targets are treated as spheres of radius TargetRadius centred TargetCenterHeight metres
        /// above the reported target position.
        /// </summary>
        private const float TargetCenterHeight = 0.9f;
        private const float TargetRadius = 0.65f;
        /// <summary>
        /// Tolerance for comparing path fractions: a tie within it favours the target over the
        /// world, and between targets favours the lower actor id.
        /// </summary>
        private const float FractionEpsilon = 0.00001f;

        private readonly uint _ticksPerSecond;
        private readonly AbilityAuthority _authority;
        private readonly List<ActiveProjectile> _active = new();
        /// <summary>
        /// Scratch lists filled during one advance and cleared in AdvanceTo's finally block.
        /// Position updates and removals wait here, so a throw midway leaves _active untouched.
        /// </summary>
        private readonly List<TrajectoryUpdate> _updates = new();
        private readonly List<int> _retirements = new();
        private readonly List<IxdeZaAbilityProjectileTarget> _targets = new();
        /// <summary>
        /// Per-projectile sequence starting at 1, used to order impacts; once it wraps to 0, every
        /// later spawn fails.
        /// </summary>
        private ulong _nextSequence = 1;
        /// <summary>
        /// True for the duration of AdvanceTo; spawns return false and nested advances throw while
        /// it is set.
        /// </summary>
        private bool _advancing;
        private readonly List<IxdeZaAbilityProjectilePose> _pendingEnds = new();
        private readonly List<IxdeZaAbilityProjectilePose> _ended = new();
        private readonly List<IxdeZaAbilityProjectilePose> _worldHits = new();
        /// <summary>
        /// Cap shared by _ended and _worldHits; the oldest entries are dropped first.
        /// </summary>
        private const int MaxEndedPoses = 64;

        public IxdeZaAbilityProjectileRuntime(
            uint ticksPerSecond,
            AbilityAuthority authority)
        {
            // Zero would make every tick-to-second conversion divide by zero.
            if (ticksPerSecond == 0)
                throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
            _ticksPerSecond = ticksPerSecond;
            _authority = authority
                ?? throw new ArgumentNullException(nameof(authority));
        }

        public int ActiveCount => _active.Count;

        public bool IsBoundTo(AbilityAuthority authority)
            => ReferenceEquals(_authority, authority);

        public bool TrySpawn(
            AbilityEffectRuntimeEvent effect,
            Vector3 origin)
        {
            // Spawning fails when the authority does not grant the mutation scope or while
            // AdvanceTo is iterating _active.
            using var scope = _authority.EnterMutation();
            if (!scope.IsEntered || _advancing)
                return false;
            // The last check rejects effects whose ServerTick + DurationTicks would overflow a
            // ulong, because ExpiresAtTick is computed as that sum.
            if (effect is null
                || effect.Family
                    != AbilityEffectFamily.PlanarProjectileApplyCondition
                || effect.Target.Mode != AbilityTargetMode.Direction
                || effect.Magnitude <= 0
                || effect.DurationTicks == 0
                || !IsFinite(origin)
                || _nextSequence == 0
                || ulong.MaxValue - effect.ServerTick < effect.DurationTicks)
                return false;

            AbilityVector direction = effect.Target.Vector;
            var directionValue = new Vector3(
                (float)direction.X,
                (float)direction.Y,
                (float)direction.Z);
            // A non-finite or near-zero aim vector cannot be normalized into a usable direction.
            if (!IsFinite(directionValue)
                || directionValue.sqrMagnitude <= Mathf.Epsilon)
                return false;

            // Authored invocations read Magnitude as a speed in thousandths of a metre per second;
            // otherwise Magnitude is a range in thousandths of a metre spread over the duration.
            float speed = effect.Invocation.IsAuthored
                ? effect.Magnitude / 1000.0f
                : FormulaRangeToSpeedMetersPerSecond(effect);
            return TryAdd(effect, origin, directionValue, speed);
        }

        /// <summary>
        /// Spawns a projectile aimed at the current entity center. Speed is the
        /// formula range divided by its duration.
        /// </summary>
        public bool TrySpawnTowards(
            AbilityEffectRuntimeEvent effect,
            Vector3 origin,
            Vector3 targetCenter)
        {
            using var scope = _authority.EnterMutation();
            if (!scope.IsEntered || _advancing)
                return false;
            if (effect is null
                || effect.Family
                    != AbilityEffectFamily.PlanarProjectileApplyCondition
                || effect.Target.Mode != AbilityTargetMode.Entity
                || !effect.Target.Entity.IsValid
                || effect.Invocation.IsAuthored
                || effect.Magnitude <= 0
                || effect.DurationTicks == 0
                || !IsFinite(origin)
                || !IsFinite(targetCenter)
                || _nextSequence == 0
                || ulong.MaxValue - effect.ServerTick < effect.DurationTicks)
                return false;

            // The direction is fixed at spawn, so later movement of the target entity does not
            // steer the projectile.
            var direction = targetCenter - origin;
            if (direction.sqrMagnitude <= Mathf.Epsilon)
                return false;
            float speed = FormulaRangeToSpeedMetersPerSecond(effect);
            return TryAdd(effect, origin, direction, speed);
        }

        /// <summary>
        /// Example: Magnitude 12000 and DurationTicks 30 at 60 ticks per second give 12 m over 0.5
        /// s, so 24 m/s, and the projectile covers its full range exactly at expiry.
        /// </summary>
        private float FormulaRangeToSpeedMetersPerSecond(
            AbilityEffectRuntimeEvent effect)
        {
            float range = effect.Magnitude / 1000.0f;
            float durationSeconds = effect.DurationTicks
                / (float)_ticksPerSecond;
            return range / durationSeconds;
        }

        private bool TryAdd(
            AbilityEffectRuntimeEvent effect,
            Vector3 origin,
            Vector3 direction,
            float speedMetersPerSecond)
        {
            // Rejects speeds that came out non-finite or non-positive from the conversion before
            // anything is stored.
            if (!float.IsFinite(speedMetersPerSecond)
                || speedMetersPerSecond <= 0)
                return false;

            // Direction is normalized here, so distance travelled later is just speed times
            // elapsed seconds. LastTick starts at the spawn tick, so advancing to that same tick
            // moves nothing.
            _active.Add(new ActiveProjectile
            {
                Sequence = _nextSequence++,
                Effect = effect,
                Position = origin,
                Direction = direction.normalized,
                SpeedMetersPerSecond = speedMetersPerSecond,
                LastTick = effect.ServerTick,
                ExpiresAtTick = effect.ServerTick + effect.DurationTicks
            });
            return true;
        }

        public IReadOnlyList<IxdeZaAbilityProjectileImpact> AdvanceTo(
            ulong serverTick,
            IEnumerable<IxdeZaAbilityProjectileTarget> targets,
            IIxdeZaAbilityProjectileCollisionQuery collisionQuery = null)
        {
            // Without the mutation scope nothing moves and no impacts are returned.
            using var scope = _authority.EnterMutation();
            if (!scope.IsEntered)
                return Array.Empty<IxdeZaAbilityProjectileImpact>();
            if (_advancing)
                throw new InvalidOperationException(
                    "Reentrant projectile advancement.");

            _advancing = true;
            // The finally block resets the scratch lists and the reentrancy flag even when
            // AdvanceCore throws for a backwards tick.
            try
            {
                return AdvanceCore(serverTick, targets, collisionQuery);
            }
            finally
            {
                _updates.Clear();
                _retirements.Clear();
                _targets.Clear();
                _pendingEnds.Clear();
                _advancing = false;
            }
        }

        private IReadOnlyList<IxdeZaAbilityProjectileImpact>
            AdvanceCore(
                ulong serverTick,
                IEnumerable<IxdeZaAbilityProjectileTarget> targets,
                IIxdeZaAbilityProjectileCollisionQuery collisionQuery)
        {
            // Targets are copied and sorted by actor so the outcome does not depend on the
            // caller's enumeration order.
            _targets.Clear();
            if (targets is not null)
                foreach (var target in targets)
                    _targets.Add(target);
            SortTargetsStable(_targets);

            var impacts = new List<IxdeZaAbilityProjectileImpact>();
            // Iterating backwards fills _retirements with indices in descending order, so they can
            // later be removed one by one without shifting the ones still pending.
            for (int index = _active.Count - 1; index >= 0; index--)
            {
                var projectile = _active[index];
                // Checked per projectile because each keeps its own LastTick. Throwing here leaves
                // every projectile unchanged, since updates are applied only after the loop.
                if (serverTick < projectile.LastTick)
                    throw new ArgumentOutOfRangeException(
                        nameof(serverTick),
                        "Projectile ticks cannot move backwards.");

                // Movement stops at expiry. Example: LastTick 100, ExpiresAtTick 130 and
                // serverTick 140 give 30 elapsed ticks; the projectile moves for those ticks and
                // then retires as Expired.
                ulong integratedTick = Math.Min(
                    serverTick,
                    projectile.ExpiresAtTick);
                ulong elapsedTicks = integratedTick - projectile.LastTick;
                // With no ticks to move, the projectile keeps its pose and is retired only if
                // serverTick has reached its expiry.
                if (elapsedTicks == 0)
                {
                    if (serverTick >= projectile.ExpiresAtTick)
                    {
                        _retirements.Add(index);
                        _pendingEnds.Add(new IxdeZaAbilityProjectilePose(
                            projectile.Effect,
                            projectile.Position,
                            projectile.Direction,
                            projectile.SpeedMetersPerSecond,
                            IxdeZaAbilityProjectileEnd.Expired));
                    }
                    continue;
                }

                float distanceMeters = projectile.SpeedMetersPerSecond
                    * (elapsedTicks / (float)_ticksPerSecond);
                var start = projectile.Position;
                var travelled = start + projectile.Direction * distanceMeters;
                float worldFraction = float.PositiveInfinity;
                // Without a collision query, or when it reports no hit, the world fraction is
                // infinite, so any target on the path counts; reported fractions are clamped into
                // 0..1.
                bool hasWorldHit = collisionQuery is not null
                    && collisionQuery.TryGetWorldHitFraction(
                        start,
                        travelled,
                        out worldFraction);
                if (!hasWorldHit)
                    worldFraction = float.PositiveInfinity;
                else
                    worldFraction = Mathf.Clamp01(worldFraction);

                bool hasTarget = TryFindTarget(
                    projectile.Effect.SourceActor,
                    start,
                    travelled,
                    _targets,
                    out var target,
                    out float targetFraction);

                // The world is a hard blocker, so a target reported after it
                // never counts.
                if (hasTarget
                    && targetFraction <= worldFraction + FractionEpsilon)
                {
                    // The position is interpolated at the sphere entry point, but the tick is the
                    // end of the step just moved, not an interpolated tick.
                    impacts.Add(new IxdeZaAbilityProjectileImpact(
                        projectile.Sequence,
                        projectile.Effect,
                        target,
                        Vector3.Lerp(start, travelled, targetFraction),
                        integratedTick));
                    _retirements.Add(index);
                    _pendingEnds.Add(new IxdeZaAbilityProjectilePose(
                        projectile.Effect,
                        Vector3.Lerp(start, travelled, targetFraction),
                        projectile.Direction,
                        projectile.SpeedMetersPerSecond,
                        IxdeZaAbilityProjectileEnd.HitTarget));
                }
                else if (hasWorldHit)
                {
                    // The end pose sits at the clamped world fraction; the stored position is not
                    // updated because the projectile is being removed.
                    _retirements.Add(index);
                    _pendingEnds.Add(new IxdeZaAbilityProjectilePose(
                        projectile.Effect,
                        Vector3.Lerp(start, travelled, worldFraction),
                        projectile.Direction,
                        projectile.SpeedMetersPerSecond,
                        IxdeZaAbilityProjectileEnd.HitWorld));
                }
                else
                {
                    // Free flight: the new position and tick are queued and written back after the
                    // loop. The projectile can still expire in the same step, ending at the
                    // travelled point.
                    _updates.Add(new TrajectoryUpdate(
                        projectile,
                        travelled,
                        integratedTick));
                    if (serverTick >= projectile.ExpiresAtTick)
                    {
                        _retirements.Add(index);
                        _pendingEnds.Add(new IxdeZaAbilityProjectilePose(
                            projectile.Effect,
                            travelled,
                            projectile.Direction,
                            projectile.SpeedMetersPerSecond,
                            IxdeZaAbilityProjectileEnd.Expired));
                    }
                }
            }

            // The loop produces impacts in descending index order; sorting by Sequence returns
            // them in spawn order.
            impacts.Sort((left, right)
                => left.Sequence.CompareTo(right.Sequence));
            foreach (var update in _updates)
            {
                // ActiveProjectile is a class, so this writes through to the instance still held
                // in _active.
                update.Projectile.Position = update.Position;
                update.Projectile.LastTick = update.Tick;
            }
            // The indices are in descending order, so each removal leaves the remaining ones
            // valid.
            foreach (int index in _retirements)
                _active.RemoveAt(index);
            // Walking _pendingEnds backwards appends ended poses in ascending index order,
            // matching the order the projectiles held in _active.
            for (int i = _pendingEnds.Count - 1; i >= 0; i--)
            {
                _ended.Add(_pendingEnds[i]);
                if (_pendingEnds[i].End
                    == IxdeZaAbilityProjectileEnd.HitWorld)
                    _worldHits.Add(_pendingEnds[i]);
            }
            // Keeps only the newest MaxEndedPoses entries; for example, 70 entries lose the first
            // 6.
            if (_ended.Count > MaxEndedPoses)
                _ended.RemoveRange(0, _ended.Count - MaxEndedPoses);
            if (_worldHits.Count > MaxEndedPoses)
                _worldHits.RemoveRange(
                    0, _worldHits.Count - MaxEndedPoses);
            return impacts;
        }

        /// <summary>
        /// Returns the nearest target whose sphere the path enters, skipping the projectile's own
        /// source actor.
        /// </summary>
        private static bool TryFindTarget(
            EntityId source,
            Vector3 start,
            Vector3 end,
            IReadOnlyList<IxdeZaAbilityProjectileTarget> targets,
            out IxdeZaAbilityProjectileTarget selected,
            out float selectedFraction)
        {
            selected = default;
            selectedFraction = float.PositiveInfinity;
            bool hasSelection = false;
            for (int index = 0; index < targets.Count; index++)
            {
                var candidate = targets[index];
                if (candidate.Actor == source)
                    continue;

                var targetCenter = candidate.Position
                    + Vector3.up * TargetCenterHeight;
                if (!TryLineSphereFraction(
                        start,
                        end,
                        targetCenter,
                        TargetRadius,
                        out float candidateFraction))
                    continue;
                // A candidate replaces the current pick if it is nearer by more than
                // FractionEpsilon, or if it ties within that tolerance and has a lower actor id,
                // so the lowest actor wins a tie whatever the list order.
                if (hasSelection
                    && candidateFraction
                        >= selectedFraction - FractionEpsilon)
                {
                    bool tiesSelection = Mathf.Abs(
                        candidateFraction - selectedFraction)
                        <= FractionEpsilon;
                    if (!tiesSelection
                        || candidate.Actor.CompareTo(selected.Actor) >= 0)
                        continue;
                }

                hasSelection = true;
                selected = candidate;
                selectedFraction = candidateFraction;
            }

            return hasSelection;
        }

        /// <summary>
        /// Solves |start + t·delta − center|² = radius² for the smaller root t, which is where the
        /// path enters the sphere.
        /// </summary>
        private static bool TryLineSphereFraction(
            Vector3 start,
            Vector3 end,
            Vector3 center,
            float radius,
            out float fraction)
        {
            var delta = end - start;
            float a = delta.sqrMagnitude;
            var offset = start - center;
            // A start already inside the sphere counts as an immediate hit at fraction 0.
            if (offset.sqrMagnitude <= radius * radius)
            {
                fraction = 0.0f;
                return true;
            }
            // A zero-length path that starts outside the sphere cannot reach it.
            if (a <= Mathf.Epsilon)
            {
                fraction = 0.0f;
                return false;
            }

            float halfB = Vector3.Dot(offset, delta);
            float c = offset.sqrMagnitude - radius * radius;
            float discriminant = halfB * halfB - a * c;
            if (discriminant < 0.0f)
            {
                fraction = 0.0f;
                return false;
            }

            // Example: start (0,0,0), end (10,0,0), center (5,0,0) and radius 1 give a=100,
            // halfB=−50, c=24 and discriminant 100, so t=(50−10)/100=0.4, an entry point at x=4.
            float candidate = (-halfB - Mathf.Sqrt(discriminant)) / a;
            // An entry behind the start or beyond the end counts as a miss for this step.
            if (candidate < 0.0f || candidate > 1.0f)
            {
                fraction = 0.0f;
                return false;
            }

            fraction = candidate;
            return true;
        }

        /// <summary>
        /// Insertion sort by actor id; it is stable, so entries with equal ids keep their input
        /// order.
        /// </summary>
        private static void SortTargetsStable(
            List<IxdeZaAbilityProjectileTarget> targets)
        {
            for (int left = 1; left < targets.Count; left++)
            {
                var value = targets[left];
                int right = left - 1;
                while (right >= 0
                    && targets[right].Actor.CompareTo(value.Actor) > 0)
                {
                    targets[right + 1] = targets[right];
                    right--;
                }
                targets[right + 1] = value;
            }
        }

        private static bool IsFinite(Vector3 value)
            => float.IsFinite(value.x)
                && float.IsFinite(value.y)
                && float.IsFinite(value.z);

        /// <summary>
        /// Mutable reference type, so deferred TrajectoryUpdate entries can write back into the
        /// instance held in _active.
        /// </summary>
        private sealed class ActiveProjectile
        {
            public ulong Sequence;
            public AbilityEffectRuntimeEvent Effect;
            public Vector3 Position;
            public Vector3 Direction;
            public float SpeedMetersPerSecond;
            public ulong LastTick;
            public ulong ExpiresAtTick;
        }

        private readonly struct TrajectoryUpdate
        {
            internal TrajectoryUpdate(
                ActiveProjectile projectile,
                Vector3 position,
                ulong tick)
            {
                Projectile = projectile;
                Position = position;
                Tick = tick;
            }

            internal ActiveProjectile Projectile { get; }
            internal Vector3 Position { get; }
            internal ulong Tick { get; }
        }
    }
}
