/*
 * Runs a one-shot agent goal as a phase machine ticked with elapsed seconds. It plans a stair
 * route and an ore cell once, walks to the entrance, and then carves and walks each step in turn.
 * It strikes the ore until a break is accepted and collects the drop, then walks the route
 * backwards. Timing comes from one running _elapsed counter. It drives a per-goal 600 s limit, a
 * reusable per-step deadline and a strike cooldown.
 */
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        public sealed partial class OfflineAgentSession
        {
            private sealed partial class ExcavationGoal
            {
                /// <summary>
                /// Seconds between pickaxe strikes, per step of the descent and for the whole goal.
                /// </summary>
                private const double StrikeInterval = 0.45d;
                /// <summary>
                /// StepTimeout also serves as the timeout of each walk and as the drop-pickup
                /// window after the ore breaks.
                /// </summary>
                private const double StepTimeout = 30d;
                private const double GoalTimeout = 600d;

                /// <summary>
                /// Digs down to the nearest reachable ore: walks to the top of the planned stair,
                /// carves the body room of each step and walks down it, mines the ore, picks the
                /// drops up and climbs back out the same way.
                /// </summary>
                protected override BehaviorStatus Execute(double seconds)
                {
                    // Every tick adds to _elapsed first, so the goal timeout covers all phases,
                    // walking included.
                    _elapsed += seconds;
                    if (_elapsed > GoalTimeout) return _session.FailAction("Excavation timed out in phase " + _phase + ".");
                    switch (_phase)
                    {
                        case Phase.Init:
                            if (_session._root.environment == null) return _session.FailAction("Excavation needs the voxel environment.");
                            // The excavation query is created once and reused across ticks.
                            _query ??= new VoxelPlay4ExcavationQuery(_session._root.environment);
                            if (_toolHandle.IsValid && !EnsureHotbarItem(_toolHandle))
                                return _session.FailAction("Required tool is not in the hotbar: " + _requiredToolKey);
                            // FindDescentRoute fills the route, the ore address and the ore
                            // position together. If no route is found, the goal fails before any
                            // digging starts.
                            if (!FindDescentRoute(out _route, out _oreAddress, out _orePosition))
                                return _session.FailAction("No readable descent reaches " + _oreVoxelKey + ".");
                            _stepIndex = 0;
                            _phase = Phase.MoveToEntrance;
                            return BehaviorStatus.Running;
                        case Phase.MoveToEntrance:
                            // Route point 0 is only walked to and never carved; after arriving,
                            // carving begins at index 1.
                            return Walk(seconds, _route[0], Phase.ClearStep, 1);
                        case Phase.ClearStep:
                            // Once the index passes the last route point, every step has been
                            // carved and walked.
                            if (_stepIndex >= _route.Length) { _phase = Phase.MineOre; return BehaviorStatus.Running; }
                            // A deadline of zero or less means "not started", so each step gets a
                            // fresh 30 s window on its first ClearStep tick. For example, a step
                            // first seen at _elapsed 40 must be clear by 70.
                            if (_stepDeadline <= 0d) _stepDeadline = _elapsed + StepTimeout;
                            if (_elapsed > _stepDeadline) return _session.FailAction("Could not carve descent step " + _stepIndex + ".");
                            if (!NextBlockingCell(_route[_stepIndex], out VoxelAddress block))
                            {
                                // The deadline is reset so the next step starts its own window.
                                _stepDeadline = 0d;
                                _phase = Phase.MoveStep;
                                return BehaviorStatus.Running;
                            }
                            // Strikes are paced by _nextHit. A refused break is not counted and is
                            // retried after the interval.
                            if (_elapsed < _nextHit) return BehaviorStatus.Running;
                            _nextHit = _elapsed + StrikeInterval;
                            if (_session.TryBreak(block).IsAccepted) _session.ExcavationCarvedCount++;
                            return BehaviorStatus.Running;
                        case Phase.MoveStep:
                            // After walking onto the carved step, the next index returns to
                            // ClearStep.
                            return Walk(seconds, _route[_stepIndex], Phase.ClearStep, _stepIndex + 1);
                        case Phase.MineOre:
                            // An unreadable cell, an empty cell or a different block at the ore
                            // address all count as the ore being gone, so the goal moves on to
                            // pickup without a drop handle.
                            if (!_session._root.VoxelCallers.TryRead(_oreAddress, out VoxelValue ore) || ore.IsEmpty || ore.Content != _oreHandle)
                            {
                                _phase = Phase.PickupDrop;
                                return BehaviorStatus.Running;
                            }
                            if (_elapsed < _nextHit) return BehaviorStatus.Running;
                            _nextHit = _elapsed + StrikeInterval;
                            var mined = _session.TryBreak(_oreAddress);
                            if (mined.IsAccepted)
                            {
                                _oreDrop = mined.DropEntity;
                                // A 30 s pickup window starts from the accepted break.
                                _stepDeadline = _elapsed + StepTimeout;
                                _phase = Phase.PickupDrop;
                            }
                            return BehaviorStatus.Running;
                        case Phase.PickupDrop:
                            PickupNearbyDrops("ore");
                            // Pickup ends when there is no drop handle, when the drop is no longer
                            // registered, or when the window runs out.
                            if (!_oreDrop.IsValid || !_session._root._drops.TryGet(_oreDrop, out _) || _elapsed > _stepDeadline)
                            {
                                _stepDeadline = 0d;
                                // The return walk starts from the deepest route point and counts
                                // down.
                                _stepIndex = _route.Length - 1;
                                _phase = Phase.ReturnToSurface;
                            }
                            return BehaviorStatus.Running;
                        case Phase.ReturnToSurface:
                            // An index of -1 means route point 0 has been reached again.
                            if (_stepIndex < 0) { _phase = Phase.Complete; return BehaviorStatus.Running; }
                            return Walk(seconds, _route[_stepIndex], Phase.ReturnToSurface, _stepIndex - 1);
                        default:
                            // Complete makes a final sweep for drops and then reports success.
                            PickupNearbyDrops("surface");
                            return BehaviorStatus.Success;
                    }
                }

                /// <summary>Walks to <paramref name="destination"/>; on arrival goes on to the next phase and step.</summary>
                private BehaviorStatus Walk(double seconds, AbilityVector destination, Phase next, int nextStep)
                {
                    // The mover is built lazily with this destination, 0.75 arrival distance and a
                    // 30 s timeout, and is reused while it runs.
                    _move ??= new MoveToBehavior(_motor, destination, 0.75d, StepTimeout);
                    BehaviorStatus status = _move.Tick(seconds);
                    if (status == BehaviorStatus.Running) return BehaviorStatus.Running;
                    // Cancel runs whenever the move ends, on success and on failure alike.
                    Cancel();
                    // The failure message reports the step and phase from before they change.
                    if (status == BehaviorStatus.Failure) return _session.FailAction("Agent could not reach descent step " + _stepIndex + " in phase " + _phase + ".");
                    _stepIndex = nextStep;
                    _phase = next;
                    return BehaviorStatus.Running;
                }

                /// <summary>The first solid cell in the agent's body room at a step, from the feet up.</summary>
                private bool NextBlockingCell(AbilityVector feet, out VoxelAddress block)
                {
                    block = default(VoxelAddress);
                    // Feet are floored to the containing cell. For example, (3.7, 10.2, -0.5)
                    // becomes (3, 10, -1).
                    int x = (int)System.Math.Floor(feet.X), y = (int)System.Math.Floor(feet.Y), z = (int)System.Math.Floor(feet.Z);
                    // At least one cell is checked even when agentHeight is zero or negative.
                    int height = System.Math.Max(1, _motor.agentHeight);
                    for (int h = 0; h < height; h++)
                    {
                        VoxelAddress cell = StructureWorldAddress(x, y + h, z);
                        // A cell that cannot be read is treated as clear, just like an empty one.
                        if (_session._root.VoxelCallers.TryRead(cell, out VoxelValue value) && !value.IsEmpty)
                        {
                            block = cell;
                            return true;
                        }
                    }
                    return false;
                }
            }
        }
    }
}
