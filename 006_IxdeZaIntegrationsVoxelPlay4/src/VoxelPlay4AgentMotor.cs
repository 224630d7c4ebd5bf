/*
 * Drives a Voxel Play path agent as a simulation motor that moves only while a bound permission
 * predicate allows it, and lets one owner reserve it for template motion within a single frame on
 * one thread. While reserved, motion commands and Update are refused or skipped, and any lifecycle
 * or path-ready callback marks the reservation invalidated. _motionExecutionDepth is raised around
 * each command and callback, so a reservation cannot be taken from inside one. Placement through
 * TryInitializeFootPosition must precede BindSimulationPermission, which must precede MoveTo;
 * Update then reports Completed once the feet are within tolerance of the goal.
 */
using System;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public sealed class VoxelPlay4AgentMotor : VoxelPlayPathAgent, IAgentMotor
    {
        internal const int TemplateMotionMetadataBytes = 128;
        private object _templateMotionOwner;
        private int _templateMotionThread;
        private int _templateMotionFrame;
        private int _motionExecutionDepth;
        private bool _templateMotionInvalidated;
        private Func<bool> _maySimulate;
        private AgentMoveState _state;
        private Vector3 _goal;
        private float _tolerance;
        internal bool IsTemplateMotionReservedBy(object owner)
        {
            return owner != null && owner == _templateMotionOwner;
        }
        internal bool TryReserveTemplateMotion(object owner)
        {
            // Refused while any motor command or callback is running.
            if (owner == null || _motionExecutionDepth != 0) return false;
            if (_templateMotionOwner != null)
            {
                // An existing reservation is reconfirmed, without changing state, only for the
                // same owner, thread and frame and only if nothing invalidated it.
                return owner == _templateMotionOwner
                    && _templateMotionThread == System.Threading.Thread.CurrentThread.ManagedThreadId
                    && !_templateMotionInvalidated
                    && this != null
                    && _templateMotionFrame == Time.frameCount;
            }
            // A new reservation needs a live component with no path request in flight.
            if (this == null || activeRequest != null) return false;
            _templateMotionThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _templateMotionFrame = Time.frameCount;
            _templateMotionInvalidated = false;
            _templateMotionOwner = owner;
            return true;
        }
        internal void RequireTemplateMotion(object owner)
        {
            // Throws unless the reservation is exactly as taken: same owner, thread and frame, not
            // invalidated, not inside a motor call, and no path request started since.
            if (!IsTemplateMotionReservedBy(owner) || _templateMotionThread != System.Threading.Thread.CurrentThread.ManagedThreadId
                || _templateMotionInvalidated || _motionExecutionDepth != 0 || this == null || _templateMotionFrame != Time.frameCount || activeRequest != null)
                throw new InvalidOperationException("Template motor reservation is no longer current.");
        }
        internal bool ReleaseTemplateMotionIfOwned(object owner)
        {
            if (!IsTemplateMotionReservedBy(owner)) return false;
            // Only the reserving thread may release.
            if (_templateMotionThread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("Template motor reservation changed thread.");
            _templateMotionOwner = null;
            _templateMotionInvalidated = false;
            _templateMotionThread = _templateMotionFrame = 0;
            return true;
        }
        private void RequireMotionCommandAdmission()
        {
            if (_templateMotionOwner != null) throw new InvalidOperationException("Template motor reservation excludes this command.");
        }
        private void EnterMotionLifecycle()
        {
            // Lifecycle activity during a reservation invalidates it, so later
            // RequireTemplateMotion calls and re-reservations fail.
            if (_templateMotionOwner != null) _templateMotionInvalidated = true;
            _motionExecutionDepth++;
        }
        protected override void Start()
        {
            EnterMotionLifecycle();
            try { base.Start(); } finally { _motionExecutionDepth--; }
        }
        protected override void OnEnable()
        {
            EnterMotionLifecycle();
            try { base.OnEnable(); } finally { _motionExecutionDepth--; }
        }
        protected override void OnDisable()
        {
            EnterMotionLifecycle();
            try { base.OnDisable(); } finally { _motionExecutionDepth--; }
        }
        protected override void OnPathReady(VoxelPathRequest request)
        {
            EnterMotionLifecycle();
            try { base.OnPathReady(request); } finally { _motionExecutionDepth--; }
        }
        public AbilityVector FootPosition
        {
            get
            {
                return new AbilityVector(transform.position.x, transform.position.y - heightOffset, transform.position.z);
            }
        }
        public AgentMoveState MoveState
        {
            get
            {
                // If the component is disabled while a move is in progress, the move reports
                // Unavailable.
                if (_state == AgentMoveState.Moving && !enabled) return AgentMoveState.Unavailable;
                return _state;
            }
        }
        private void Awake()
        {
            // Template activation never establishes permission or initiates motion.
            enabled = false;
        }
        public bool TryInitializeFootPosition(AbilityVector feet)
        {
            if (_templateMotionOwner != null) return false;
            _motionExecutionDepth++;
            try
            {
                // Placement is allowed only before any permission is bound, while disabled and
                // stopped, and with each coordinate below 32768 in magnitude.
                if (this == null || enabled || _maySimulate != null || _state != AgentMoveState.Stopped || !feet.IsFinite ||
                    Math.Abs(feet.X) >= 32768 || Math.Abs(feet.Y) >= 32768 || Math.Abs(feet.Z) >= 32768) return false;
                // The transform sits heightOffset above the feet: feet y 10 with offset 1.5 gives
                // transform y 11.5.
                transform.position = new Vector3((float)feet.X, (float)feet.Y + heightOffset, (float)feet.Z);
                feetResolved = false;
                return true;
            }
            finally { _motionExecutionDepth--; }
        }
        public void BindSimulationPermission(Func<bool> maySimulate)
        {
            RequireMotionCommandAdmission();
            _motionExecutionDepth++;
            // Stop runs before the argument is checked, so a null predicate still leaves the motor
            // stopped.
            try { Stop(); _maySimulate = maySimulate ?? throw new ArgumentNullException(nameof(maySimulate)); }
            finally { _motionExecutionDepth--; }
        }
        public bool MoveTo(AbilityVector feetDestination, double tolerance)
        {
            if (_templateMotionOwner != null) return false;
            _motionExecutionDepth++;
            try
            {
                // Also requires a tolerance between 0.05 and 10 inclusive.
                if (_maySimulate == null || !_maySimulate() || !feetDestination.IsFinite ||
                    Math.Abs(feetDestination.X) >= 32768 || Math.Abs(feetDestination.Y) >= 32768 || Math.Abs(feetDestination.Z) >= 32768 ||
                    double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0.05 || tolerance > 10.0)
                {
                    // Stop records Stopped; it is overwritten with Unavailable so callers see the
                    // rejection.
                    Stop(); _state = AgentMoveState.Unavailable; return false;
                }
                _goal = new Vector3((float)feetDestination.X, (float)feetDestination.Y, (float)feetDestination.Z);
                _tolerance = (float)tolerance;
                target = null;
                // stoppingDistance uses the same tolerance as the completion test in Update.
                stoppingDistance = _tolerance;
                feetResolved = false;
                // Enabling runs OnEnable, which counts as lifecycle activity.
                enabled = true;
                SetDestination(_goal);
                _state = AgentMoveState.Moving;
                return true;
            }
            finally { _motionExecutionDepth--; }
        }
        public void Stop()
        {
            // A destroyed component only records Stopped and touches no base members.
            if (this == null) { _state = AgentMoveState.Stopped; return; }
            RequireMotionCommandAdmission();
            _motionExecutionDepth++;
            try
            {
                target = null;
                ClearDestination();
                enabled = false;
                _state = AgentMoveState.Stopped;
            }
            finally { _motionExecutionDepth--; }
        }
        protected override void Update()
        {
            // A reserved motor skips the frame entirely, including the permission check.
            if (_templateMotionOwner != null) return;
            _motionExecutionDepth++;
            try
            {
                // Losing permission stops the motor and reports Unavailable.
                if (_maySimulate == null || !_maySimulate()) { Stop(); _state = AgentMoveState.Unavailable; return; }
                base.Update();
                Vector3 feet = transform.position - Vector3.up * heightOffset;
                // Completion waits for feetResolved and compares squared distances: tolerance 0.5
                // completes at 0.3 away, since 0.09 <= 0.25.
                if (_state == AgentMoveState.Moving && feetResolved && (feet - _goal).sqrMagnitude <= _tolerance * _tolerance)
                {
                    Stop();
                    _state = AgentMoveState.Completed;
                }
            }
            finally { _motionExecutionDepth--; }
        }
    }
}
