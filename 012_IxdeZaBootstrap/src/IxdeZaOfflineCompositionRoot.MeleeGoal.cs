/*
 * Runs a melee agent goal that is ticked with elapsed seconds. Each tick picks the nearest
 * initialized creature of the asked key and approaches it with a voxel approach behavior. Once in
 * reach, it strikes through the session on a fixed cooldown. Success is measured against the
 * session's accepted-strike counter at the goal's start, and the accepted damage is added to the
 * session as well.
 */
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.Isekai;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        public sealed partial class OfflineAgentSession
        {
            private sealed partial class MeleeGoal
            {
                /// <summary>
                /// Seconds between strikes, and how long the goal may take before it fails.
                /// </summary>
                private const double StrikeInterval = 0.6d;
                /// <summary>
                /// Past 120 s of accumulated ticks, the goal fails.
                /// </summary>
                private const double GoalTimeout = 120d;

                /// <summary>
                /// Holds the required weapon, walks to the nearest creature of the asked kind and
                /// strikes it until the required number of strikes has been accepted since the
                /// goal began.
                /// </summary>
                protected override BehaviorStatus Execute(double seconds)
                {
                    _elapsed += seconds;
                    // Success is checked before the timeout. For example, with 5 strikes accepted
                    // at the start and 3 required, the goal succeeds once the counter reaches 8.
                    if (_session.MeleeStrikesAccepted - _strikesAtStart >= _requiredStrikes) return BehaviorStatus.Success;
                    if (_elapsed > GoalTimeout) return _session.FailAction("Melee goal timed out against " + _creatureKey + ".");
                    if (_weaponHandle.IsValid && !EnsureHotbarItem(_weaponHandle))
                        return _session.FailAction("Required weapon is not in the hotbar: " + _requiredWeaponKey);
                    IsekaiCreatureActorView target = NearestTarget();
                    // In one-shot mode a missing target fails the goal; otherwise the goal keeps
                    // waiting for a creature to appear.
                    if (target == null)
                        return _once ? _session.FailAction("No living " + _creatureKey + " is in the scene.") : BehaviorStatus.Running;
                    Vector3 at = target.transform.position;
                    // The approach targets the creature's position at the time it is created,
                    // within a range of 2. It keeps that target until a refused strike cancels it.
                    if (_approach == null)
                        _approach = new VoxelPlay4ApproachBehavior(_session._root.environment, _motor,
                            new AbilityVector(at.x, at.y, at.z), 2, avoidTargetColumn: true, null, 120);
                    BehaviorStatus approach = _approach.Tick(seconds);
                    if (approach == BehaviorStatus.Failure) return _session.FailAction("No stand within reach of " + _creatureKey + ".");
                    // A strike happens only after the approach succeeds and the cooldown has
                    // passed.
                    if (approach == BehaviorStatus.Running || _elapsed < _nextHit) return BehaviorStatus.Running;
                    // The cooldown restarts even when the strike is refused.
                    _nextHit = _elapsed + StrikeInterval;
                    if (_session.TryMelee(target.EntityId, out var decision))
                    {
                        _session.MeleeStrikesAccepted++;
                        _session.MeleeDamageDealt += decision.ActualDamage;
                    }
                    else
                    {
                        // The creature moved off or the strike was refused: a fresh approach next tick.
                        Cancel();
                    }
                    // Success is checked again here, so the goal finishes on the same tick as its
                    // last strike.
                    return _session.MeleeStrikesAccepted - _strikesAtStart >= _requiredStrikes ? BehaviorStatus.Success : BehaviorStatus.Running;
                }

                private IsekaiCreatureActorView NearestTarget()
                {
                    IsekaiCreatureSceneController scene = _session._root._creatureScene;
                    // No scene or no agent origin gives no target.
                    if (scene == null || !_session.TryGetOrigin(out AbilityVector origin)) return null;
                    IsekaiCreatureActorView best = null;
                    double bestDistance = double.MaxValue;
                    foreach (IsekaiCreatureActorView actor in scene.Actors)
                    {
                        if (actor == null || !actor.IsInitialized || actor.CreatureKey != _creatureKey) continue;
                        Vector3 p = actor.transform.position;
                        double dx = p.x - origin.X, dy = p.y - origin.Y, dz = p.z - origin.Z;
                        // Squared distance is enough for ranking; on a tie, the creature found
                        // first is kept.
                        double distance = dx * dx + dy * dy + dz * dz;
                        if (distance < bestDistance) { bestDistance = distance; best = actor; }
                    }
                    return best;
                }
            }
        }
    }
}
