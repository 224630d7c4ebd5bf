/*
 * Movement states and the motor interface that moves an agent's feet to a destination within a
 * tolerance; three states are aliases.
 */
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum AgentMoveState
{
    Idle,
    Moving,
    Arrived,
    Failed,
    Completed = Arrived,
    Stopped = Idle,
    Unavailable = Failed
}

public interface IAgentMotor
{
    AbilityVector FootPosition { get; }
    AgentMoveState MoveState { get; }

    bool MoveTo(AbilityVector feetDestination, double tolerance);

    void Stop();
}
