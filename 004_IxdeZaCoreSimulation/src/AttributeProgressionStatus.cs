/*
 * Status codes for attribute progression requests, with Accepted at zero so the default value
 * reads as success. Each later name is an alias equal to an earlier member, such as Committed to
 * Accepted.
 */
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum AttributeProgressionStatus
{
    Accepted = 0,
    OwnerNotFound, UnknownAttribute, InvalidAmount, RevisionMismatch,
    InsufficientPoints, AttributeCapExceeded, PointOverflow, NoAllocations,
    ActiveRetrainRestriction,
    Succeeded = Accepted,
    Committed = Accepted,
    UnknownActor = OwnerNotFound,
    InvalidRoute = UnknownAttribute,
    StaleExpectation = RevisionMismatch,
    MaximumRankReached = AttributeCapExceeded,
    RetrainNotAllowed = NoAllocations
}
