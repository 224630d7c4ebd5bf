/*
 * Objective update outcomes numbered from 1, so zero is no member.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum ObjectiveUpdateStatus : byte
{
    Accepted = 1, Duplicate, NotFound, Rejected
}
