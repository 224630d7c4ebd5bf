/*
 * Turns a melee item request against a target entity into a world command result and keeps the
 * authority's full decision alongside it. The handler rejects a non-authoritative or zero-actor
 * context before calling MeleeItemAuthority, then maps the authority status onto
 * WorldCommandStatus.
 */
using System;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Application;

public sealed class MeleeItemCommand : IWorldCommand
{
    public MeleeItemCommand(EntityId target, uint expectedTargetRevision, uint expectedInventoryRevision, int selectedSlot, ulong sequence)
    {
        Request = new MeleeItemRequest(target, expectedTargetRevision, expectedInventoryRevision, selectedSlot, sequence);
    }

    public MeleeItemRequest Request { get; }
}

/// <summary>
/// Target and ActualDamage read through the melee decision, so after an early rejection they return
/// null and 0.
/// </summary>
public sealed class MeleeCommandDecision
{
    internal MeleeCommandDecision(WorldCommandResult command, MeleeItemDecision? melee = null)
    {
        Command = command;
        Melee = melee;
    }

    public WorldCommandResult Command { get; }
    public MeleeItemDecision? Melee { get; }

    public AbilityActorRuntimeSnapshot? Target => Melee?.Target;

    public int ActualDamage => Melee?.ActualDamage ?? 0;
}

public sealed class MeleeItemCommandHandler
{
    private readonly MeleeItemAuthority _authority;

    public MeleeItemCommandHandler(MeleeItemAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    public MeleeCommandDecision Execute(ulong ticket, WorldCommandContext context, MeleeItemCommand command, ulong serverTick)
    {
        if (command is null) { throw new ArgumentNullException(nameof(command)); }
        if (!context.IsAuthoritative || context.ActorId == 0)
        {
            return new MeleeCommandDecision(WorldCommandResult.Reject(ticket, WorldCommandStatus.Unauthorized, "Authoritative actor context is required."));
        }
        var decision = _authority.Execute(new EntityId(context.ActorId), command.Request, serverTick);
        // NotReady and IdentityConflict map directly; any other rejection becomes Invalid.
        WorldCommandStatus status = decision.Status == MeleeItemStatus.NotReady ? WorldCommandStatus.NotReady
            : decision.Status == MeleeItemStatus.IdentityConflict ? WorldCommandStatus.Conflict
            : WorldCommandStatus.Invalid;
        // The accepted result names the target from the command's request, not an entity taken
        // from the decision, and carries no inventory snapshot.
        return new MeleeCommandDecision(decision.Status == MeleeItemStatus.Accepted ? WorldCommandResult.Accept(ticket, entity: command.Request.Target) : WorldCommandResult.Reject(ticket, status, decision.Message), decision);
    }
}
