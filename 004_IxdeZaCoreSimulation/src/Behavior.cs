/*
 * A small behavior tree. Nodes are ticked with elapsed seconds and keep the first status other
 * than Running until Reset. BehaviorAction wraps a delegate, BehaviorSequence ticks its children
 * in order and resumes at the current child on later ticks, and MoveToBehavior drives an
 * IAgentMotor and checks that arrival is within tolerance. Reset passes down through sequences to
 * their children and runs each node's cancel or stop hook.
 */
using System;

namespace IxdeZa.Core.Simulation;

public abstract class BehaviorNode
{
    private BehaviorStatus? _terminal;
    protected abstract BehaviorStatus Execute(double seconds);
    /// <summary>Advance the node; terminal statuses are stable until <see cref="Reset"/> is called.</summary>
    public BehaviorStatus Tick(double seconds)
    {
        // Invalid time is rejected even when the node has already finished.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (_terminal is { } terminal) return terminal;
        var status = Execute(seconds);
        // The terminal status is stored, so later ticks return it without calling Execute again.
        if (status != BehaviorStatus.Running) _terminal = status;
        return status;
    }
    public virtual void Reset() => _terminal = null;
}

/// <summary>Leaf node implemented by a caller-supplied per-tick function.</summary>
public sealed class BehaviorAction : BehaviorNode
{
    private readonly Func<double, BehaviorStatus> _tick;
    private readonly Action? _cancel;

    public BehaviorAction(Func<double, BehaviorStatus> tick, Action? cancel = null)
    {
        _tick = tick ?? throw new ArgumentNullException(nameof(tick));
        _cancel = cancel;
    }

    protected override BehaviorStatus Execute(double seconds) => _tick(seconds);

    public override void Reset()
    {
        // The cancel hook runs on every Reset, even when the action never ran or has already
        // finished.
        _cancel?.Invoke();
        base.Reset();
    }
}

/// <summary>Runs children in order and fails as soon as one fails.</summary>
public sealed class BehaviorSequence : BehaviorNode
{
    private readonly BehaviorNode[] _children;
    private int _index;

    public BehaviorSequence(params BehaviorNode[] children)
    {
        if (children is null || children.Length == 0) throw new ArgumentException("Sequence needs children.", nameof(children));
        _children = (BehaviorNode[])children.Clone();
        foreach (var child in _children) if (child is null) throw new ArgumentException("Null child.", nameof(children));
    }

    protected override BehaviorStatus Execute(double seconds)
    {
        // Several children can complete within one call, each ticked with the same seconds. _index
        // keeps a Running child as the resume point for the next tick.
        while (_index < _children.Length)
        {
            var status = _children[_index].Tick(seconds);
            if (status != BehaviorStatus.Success) return status;
            _index++;
        }
        return BehaviorStatus.Success;
    }

    public override void Reset()
    {
        // Every child is reset, including ones never reached, so each action's cancel hook runs.
        foreach (var child in _children) child.Reset();
        _index = 0; base.Reset();
    }
}

/// <summary>
/// Moves a simulated body to a destination and decides whether it arrived.
/// </summary>
public sealed class MoveToBehavior : BehaviorNode
{
    private readonly IAgentMotor _motor;
    private readonly AbilityVector _destination;
    private readonly double _tolerance, _timeout;
    private bool _started;
    private double _elapsed;

    public MoveToBehavior(IAgentMotor motor, AbilityVector destination, double tolerance, double timeout)
    {
        _motor = motor ?? throw new ArgumentNullException(nameof(motor));
        if (!destination.IsFinite) throw new ArgumentException("Finite destination required.", nameof(destination));
        if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
        if (double.IsNaN(timeout) || double.IsInfinity(timeout) || timeout <= 0) throw new ArgumentOutOfRangeException(nameof(timeout));
        _destination = destination; _tolerance = tolerance; _timeout = timeout;
    }

    protected override BehaviorStatus Execute(double seconds)
    {
        if (!_started)
        {
            _started = true;
            // MoveTo is requested only once per run; if the motor refuses it, the node fails at
            // once.
            if (!_motor.MoveTo(_destination, _tolerance)) return BehaviorStatus.Failure;
        }
        var state = _motor.MoveState;
        if (state == AgentMoveState.Arrived)
        {
            var position = _motor.FootPosition;
            double dx = position.X - _destination.X;
            double dy = position.Y - _destination.Y;
            double dz = position.Z - _destination.Z;
            // Arrival reported by the motor is checked again using squared distance, which avoids
            // a square root. For example, with tolerance 0.5 an offset of (0.3, 0.4, 0) gives
            // 0.25, which is not above 0.25, so the node succeeds.
            if (!position.IsFinite || dx * dx + dy * dy + dz * dz > _tolerance * _tolerance)
            {
                _motor.Stop();
                return BehaviorStatus.Failure;
            }
            return BehaviorStatus.Success;
        }
        _elapsed += seconds;
        // Any state other than Moving or Arrived fails at once, and so does exceeding the timeout.
        // Elapsed time includes the first tick.
        if (state != AgentMoveState.Moving || _elapsed >= _timeout)
        {
            _motor.Stop();
            return BehaviorStatus.Failure;
        }
        return BehaviorStatus.Running;
    }

    public override void Reset()
    {
        // The motor is stopped only if a move was actually requested during this run.
        if (_started) _motor.Stop();
        _started = false; _elapsed = 0; base.Reset();
    }
}
