/*
 * Drives an agent to a standing cell within range of a target as a behavior node ticked with
 * elapsed seconds. On its first tick it builds the sorted candidate list. It then requests a full
 * native path to each candidate in turn and waits for the callback. A candidate without an
 * acceptable full path is skipped. The first candidate that has one is handed to a MoveToBehavior,
 * whose status is returned on every later tick. Fail and Reset release any outstanding request and
 * stop the motor.
 */
using System;
using System.Linq;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Native runtime approach: tries full native paths to candidate stand cells near the target
    /// and moves to the first one that is reachable.
    /// </summary>
    public sealed partial class VoxelPlay4ApproachBehavior : BehaviorNode
    {
        private readonly VoxelPlayEnvironment _environment;
        private readonly VoxelPlay4AgentMotor _motor;
        private readonly AbilityVector _target;
        private readonly double _range;
        private readonly double _timeout;
        private readonly bool _avoidTargetColumn;
        private readonly Func<AbilityVector, bool> _eligible;
        /// <summary>
        /// Holds the sorted stand cells and, in _candidate, the index of the one being tried; Reset
        /// clears both.
        /// </summary>
        private AbilityVector[] _candidates;
        private int _candidate;
        /// <summary>
        /// Bumped for each new request and each release; a path callback sets _delivered only while
        /// its captured generation is still current.
        /// </summary>
        private int _generation;
        private VoxelPathRequest _request;
        private bool _delivered;
        private double _elapsed;
        private double _requestStarted;
        private MoveToBehavior _move;

        public string FailureReason { get; private set; }

        public VoxelPlay4ApproachBehavior(
            VoxelPlayEnvironment environment,
            VoxelPlay4AgentMotor motor,
            AbilityVector target,
            double range,
            bool avoidTargetColumn = false,
            Func<AbilityVector, bool> eligible = null,
            double timeout = 120)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            _environment = environment;
            if (motor == null) throw new ArgumentNullException("motor");
            _motor = motor;
            // Each coordinate must stay under 32750 in magnitude. Range is limited to 0.2–8 cells
            // and timeout to more than 0 and at most 300 seconds.
            if (!target.IsFinite ||
                Math.Abs(target.X) >= 32750 || Math.Abs(target.Y) >= 32750 || Math.Abs(target.Z) >= 32750)
                throw new ArgumentException("A finite supported target is required.", "target");
            if (double.IsNaN(range) || double.IsInfinity(range) || range < 0.2 || range > 8)
                throw new ArgumentOutOfRangeException("range");
            if (double.IsNaN(timeout) || double.IsInfinity(timeout) || timeout <= 0 || timeout > 300)
                throw new ArgumentOutOfRangeException("timeout");
            _target = target; _range = range; _avoidTargetColumn = avoidTargetColumn; _eligible = eligible; _timeout = timeout;
        }

        protected override BehaviorStatus Execute(double seconds)
        {
            _elapsed += seconds;
            // _elapsed accumulates across path search and movement alike, so the timeout caps both
            // together.
            if (_environment == null || _motor == null || _elapsed >= _timeout)
                return Fail("Native approach unavailable or timed out.");
            if (_move != null)
            {
                BehaviorStatus status = _move.Tick(seconds);
                if (status == BehaviorStatus.Failed)
                {
                    AbilityVector posCur=_motor.FootPosition;string moveP=posCur.X+","+posCur.Y+","+posCur.Z;AbilityVector candCur=_candidates[_candidate];string moveG=candCur.X+","+candCur.Y+","+candCur.Z;
                    return Fail("Native approach movement failed at "+moveP+" goal="+moveG);
                }
                return status;
            }
            // Candidates are computed once, on the first tick that has no move running, and kept
            // until Reset.
            if (_candidates == null) _candidates = StandCells();
            if (_candidate >= _candidates.Length) return Fail("No full native path to loaded stand cells.");
            if (_request == null)
            {
                AbilityVector position = _motor.FootPosition;
                if (!position.IsFinite) return Fail("Native approach motor pose unavailable.");
                AbilityVector from = _candidates[_candidate];
                // 0.09 is 0.3 squared: if the feet are already within 0.3 of the candidate, no
                // path is requested.
                if (DistanceSquared(position, from) <= .09) return BehaviorStatus.Succeeded;
                // The callback captures this generation; once the request is released, _generation
                // moves on, so a late callback cannot mark a newer request delivered.
                int generation = ++_generation;
                _delivered = false; _requestStarted = _elapsed;
                _request = _environment.FindPath(
                    new Vector3d(position.X, position.Y, position.Z),
                    new Vector3d(from.X, from.Y, from.Z),
                    new VoxelPathOptions { agentHeight = _motor.agentHeight, noPartialPaths = true },
                    delegate { if (generation == _generation) _delivered = true; });
                if (_request == null) return Fail("Native approach path request unavailable.");
            }
            // Waits up to 5 seconds of accumulated time per request; after that the undelivered
            // request falls through, is released, and the next candidate is tried.
            if (!_delivered && _elapsed - _requestStarted < 5) return BehaviorStatus.Running;
            AbilityVector nowPos = _motor.FootPosition;
            AbilityVector targeted = _candidates[_candidate];
            // Accepts only a delivered, complete, non-partial path that has at least one step, or
            // an empty one when the agent already stands within 0.3 of the candidate.
            if (!(_delivered && _request.status == VoxelPathStatus.CompleteFull && !_request.isPartial &&
                (_request.path.Count > 0 || DistanceSquared(nowPos, targeted) <= .09)))
            { ReleaseRequest(); _candidate++; return BehaviorStatus.Running; }
            ReleaseRequest();
            if (DistanceSquared(nowPos, targeted) <= .09) return BehaviorStatus.Succeeded;
            _move = new MoveToBehavior(_motor, _candidates[_candidate], .2, _timeout - _elapsed);
            return BehaviorStatus.Running;
        }

        private bool IsSupportSolid(double x, double y, double z)
        {
            VoxelChunk chunk;int i;
            if (!_environment.GetVoxelIndex(new Vector3d(x, y, z), out chunk, out i, false) ||
                chunk == null || !chunk.isPopulated || chunk.voxels == null) return false;
            Voxel voxel = chunk.voxels[i];
            // Support also needs a positive pathfind cost; a cell in an unloaded or unpopulated
            // chunk counts as no support.
            return voxel.hasContent && voxel.isSolid && voxel.type != null && voxel.type.pathfindCost > 0;
        }

        private bool IsBodyBlocked(double x, double y, double z)
        {
            VoxelChunk chunk;int i;
            if (!_environment.GetVoxelIndex(new Vector3d(x, y, z), out chunk, out i, false) ||
                chunk == null || !chunk.isPopulated || chunk.voxels == null) return false;
            Voxel voxel = chunk.voxels[i];
            return voxel.hasContent && voxel.isSolid;
        }

        private static double DistanceSquared(AbilityVector a, AbilityVector b)
        {
            return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z);
        }

        private void ReleaseRequest()
        {
            VoxelPathRequest request = _request;
            _request = null;
            _generation++;
            if (request == null) return;
            // A delivered request is handed back to the environment; one still pending is
            // cancelled instead.
            if (_delivered && _environment != null) _environment.ReleasePathRequest(request);
            else request.Cancel();
            _delivered = false;
        }

        private BehaviorStatus Fail(string reason)
        {
            FailureReason = reason; ReleaseRequest();
            if (_move != null) _move.Reset(); _move = null;
            if (_motor != null) _motor.Stop();
            return BehaviorStatus.Failed;
        }

        public override void Reset()
        {
            ReleaseRequest();
            if (_move != null) _move.Reset(); _move = null;
            if (_motor != null) _motor.Stop();
            // Clearing _candidates makes the next tick rebuild the list against the current world.
            _candidates = null; _candidate = 0; _elapsed = 0; FailureReason = null;
            base.Reset();
        }
    }
}
