/*
 * Quest progression outcomes with Accepted at zero. Applied and Success alias it, and
 * QuestNotReady equals QuestNotActive.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum QuestProgressionStatus
{
    Accepted = 0,
    UnknownQuest,
    InvalidOutcome,
    OwnerNotFound,
    RevisionMismatch,
    QuestAlreadyStarted,
    QuestNotActive,
    ReputationOverflow,
    AttributePointOverflow,
    Applied = Accepted,
    Success = Accepted,
    QuestNotReady = QuestNotActive
}
