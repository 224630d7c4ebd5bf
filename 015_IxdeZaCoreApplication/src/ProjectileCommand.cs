/*
 * Launches a timed projectile item through TimedProjectileItemAuthority and reports the outcome as
 * a world command result plus the raw launch decision. The command only packs its arguments into a
 * request. The handler checks the actor context, forwards the request with the server tick, and
 * maps the authority status.
 */
using System;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Application;

public sealed class TimedProjectileItemCommand : IWorldCommand
{
    public TimedProjectileItemCommand(AbilityVector direction, uint expectedInventoryRevision, int selectedSlot, ulong sequence)
    {
        Request = new TimedProjectileItemRequest(direction, expectedInventoryRevision, selectedSlot, sequence);
    }

    public TimedProjectileItemRequest Request { get; }
}

/// <summary>
/// Launch is null only when the handler rejects before the authority runs.
/// </summary>
public sealed class TimedProjectileCommandDecision
{
    internal TimedProjectileCommandDecision(WorldCommandResult command, TimedProjectileItemDecision? launch = null)
    {
        Command = command;
        Launch = launch;
    }

    public WorldCommandResult Command { get; }
    public TimedProjectileItemDecision? Launch { get; }
}

public sealed class TimedProjectileItemCommandHandler
{
    private readonly TimedProjectileItemAuthority _authority;

    public TimedProjectileItemCommandHandler(TimedProjectileItemAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    public TimedProjectileCommandDecision Execute(ulong ticket, WorldCommandContext context, TimedProjectileItemCommand command, ulong serverTick)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        if (!context.IsAuthoritative || context.ActorId == 0)
        {
            return new TimedProjectileCommandDecision(WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Authoritative actor context is required."));
        }
        var decision = _authority.Execute(new IxdeZa.Core.Kernel.EntityId(context.ActorId), command.Request, serverTick);
        // Only NotReady and IdentityConflict keep distinct meanings; all other failures are
        // reported as Invalid.
        WorldCommandStatus status = decision.Status == TimedProjectileItemStatus.NotReady ? WorldCommandStatus.NotReady
            : decision.Status == TimedProjectileItemStatus.IdentityConflict ? WorldCommandStatus.Conflict
            : WorldCommandStatus.Invalid;
        // An accepted launch reports only the inventory snapshot and no entity, unlike the hitscan
        // and melee handlers, which name a target.
        return new TimedProjectileCommandDecision(decision.Status == TimedProjectileItemStatus.Accepted ? WorldCommandResult.Accept(ticket, inventory: decision.Inventory) : WorldCommandResult.Reject(ticket, status, decision.Message), decision);
    }
}
