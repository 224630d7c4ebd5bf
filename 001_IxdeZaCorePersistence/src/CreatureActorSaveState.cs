/*
 * Holds one creature actor's saved key, position, corruption, interaction revision and resolution,
 * refusing out-of-range values at construction, and checks whether saved creature state fits the
 * active pack. The compatibility overloads form a chain: the resource-list form reduces the
 * resources to a count and a health-resource flag, and the last form makes the decision, so a
 * caller that knows only those two facts can use it directly.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

/// <summary>One creature actor's exact coordinated context; progression remains in its ability actor.</summary>
public sealed class CreatureActorSaveState
{
    public CreatureActorSaveState(ContentKey creatureKey, AbilityVector position, int corruption, int interactionRevision, CreatureInteractionResolution resolution)
    {
        // Corruption and revision may be zero but not negative, and Enum.IsDefined rejects a
        // resolution cast from an undeclared number.
        if (!creatureKey.IsValid) throw new ArgumentException("Creature key is required.", nameof(creatureKey));
        if (!position.IsFinite) throw new ArgumentException("Creature position must be finite.", nameof(position));
        if (corruption < 0) throw new ArgumentOutOfRangeException(nameof(corruption));
        if (interactionRevision < 0) throw new ArgumentOutOfRangeException(nameof(interactionRevision));
        if (!Enum.IsDefined(typeof(CreatureInteractionResolution), resolution)) throw new ArgumentOutOfRangeException(nameof(resolution));
        CreatureKey = creatureKey;
        Position = position;
        Corruption = corruption;
        InteractionRevision = interactionRevision;
        Resolution = resolution;
    }

    public ContentKey CreatureKey { get; }
    public AbilityVector Position { get; }
    public int Corruption { get; }
    public int InteractionRevision { get; }
    public CreatureInteractionResolution Resolution { get; }

    /// <summary>
    /// Checks against the paired ability actor's resources, since the creature record holds no stat
    /// data of its own.
    /// </summary>
    internal bool IsCompatible(ActiveWorldPackSet pack, AbilityActorSaveState actor)
    {
        return IsCompatible(pack, CreatureKey, Corruption, InteractionRevision, Resolution, actor.Resources);
    }

    internal static bool IsCompatible(
        ActiveWorldPackSet pack,
        ContentKey creatureKey,
        int corruption,
        int interactionRevision,
        CreatureInteractionResolution resolution,
        IReadOnlyList<AbilityResourceRuntimeState> resources)
    {
        // With no combat profile the handle stays default and invalid, the scan is skipped, and
        // the flag stays false, so the final check fails.
        ContentHandle health = pack.CombatProfile?.Health ?? default;
        var hasCombatHealthResource = false;
        if (health.IsValid)
            for (var index = 0; index < resources.Count; index++)
                if (resources[index].Resource == health) { hasCombatHealthResource = true; break; }
        return IsCompatible(pack, creatureKey, corruption, interactionRevision, resolution, resources.Count, hasCombatHealthResource);
    }

    internal static bool IsCompatible(
        ActiveWorldPackSet pack,
        ContentKey creatureKey,
        int corruption,
        int interactionRevision,
        CreatureInteractionResolution resolution,
        int resourceCount,
        bool hasCombatHealthResource)
    {
        // Every condition must hold: the key resolves to a Creature declaration that has an
        // interaction definition, a combat profile exists, the actor has exactly pack.StatCount
        // resources including health (five stats means five resources), and the saved values pass
        // the authority's saved-state rule.
        return pack.Content.TryResolve(creatureKey, out var creature) &&
            pack.Content.GetDeclaration(creature).Kind == ContentKind.Creature &&
            pack.TryGetCreatureInteraction(creatureKey, out var interaction) &&
            pack.CombatProfile is not null &&
            resourceCount == pack.StatCount &&
            hasCombatHealthResource &&
            CreatureInteractionAuthority.IsValidSavedState(interaction, corruption, interactionRevision, resolution);
    }
}
