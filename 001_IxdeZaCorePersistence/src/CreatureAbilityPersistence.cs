/*
 * Checks and assembles the actor section of an ability save so that one owner actor, an explicit
 * set of agent actors and any creature actors keep separate roles, and stages restores that
 * rebuild an ability authority together with a creature interaction authority. Each agent list
 * first passes AgentAdmission, then one of three owner-scope checks, which apply the same role
 * rules to a full image, to a decoded structure summary, or to live actor snapshots plus captured
 * creature mappings. The capture methods copy an image, overwrite owner or agent poses from the
 * live AbilityAuthority when the revisions match, and validate what they produce. Capture and
 * restore staging hand the main work to AbilityPersistenceService. StageRestore accepts only actor
 * state and refuses an image that carries any world section.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

/// <summary>Coordinated rollback and one-swap activation for ability plus creature authorities.</summary>
public static class CreatureAbilityPersistence
{
    /// <summary>
    /// Proves standalone ability images retain one independent owner root plus an
    /// explicitly admitted agent root only; creature records require the coordinated API.
    /// </summary>
    public static void ValidateOwnerScope(
        AbilitySaveImage image,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents = null)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
        // AgentAdmission returns a fresh set, and this loop consumes it: each agent pose removes
        // its actor, so a second pose for the same actor, or a pose for an actor that was never
        // admitted, fails.
        var admitted = AgentAdmission(owner, admittedAgents);
        var ownerFound = false;
        foreach (var actorState in image.Actors)
        {
            if (actorState.Actor == owner)
            {
                // The owner may carry only an owner pose; a creature mapping or an agent pose on
                // it would give one actor two roles.
                if (actorState.Creature is not null || actorState.AgentPosition.HasValue) throw new InvalidOperationException("Owner cannot also be a creature or agent.");
                ownerFound = true;
            }
            else if (actorState.OwnerPosition.HasValue)
            {
                // An owner pose on any actor other than the owner is refused, so at most the
                // owner's record holds one.
                throw new InvalidOperationException("Persisted owner pose belongs to another actor.");
            }
            else if (actorState.AgentPosition.HasValue)
            {
                if (!admitted.Remove(actorState.Actor)) throw new InvalidOperationException("A persisted agent was not explicitly admitted.");
            }
            else if (actorState.Creature is null || admitted.Contains(actorState.Actor))
            {
                // Reached only by a non-owner with neither an owner nor an agent pose: it must be
                // a creature mapping, and an admitted agent that lacks its pose is rejected here
                // rather than treated as a creature.
                throw new InvalidOperationException("A non-owner actor requires an admitted agent pose or a creature mapping.");
            }
        }
        if (!ownerFound) throw new InvalidOperationException("The owner ability actor is missing.");
        // Any agent still in the set was admitted but never appeared with a pose; for example,
        // admitting A and B when only A has a pose leaves B, and the call fails.
        if (admitted.Count != 0) throw new InvalidOperationException("An admitted agent has no persisted agent pose.");
    }

    /// <summary>
    /// Null or empty input yields an empty set, which means no agent pose is allowed. An invalid
    /// id, the owner itself or a repeated id throws. Each call returns a new set, so callers may
    /// remove entries from it.
    /// </summary>
    internal static HashSet<EntityId> AgentAdmission(EntityId owner, IReadOnlyCollection<EntityId>? admittedAgents)
    {
        var admitted = new HashSet<EntityId>();
        if (admittedAgents is not null) foreach (var agent in admittedAgents)
        {
            if (!agent.IsValid || agent == owner || !admitted.Add(agent)) throw new InvalidOperationException("Agent admission contains an invalid, owner or duplicate identity.");
        }
        return admitted;
    }

    /// <summary>
    /// Applies the same role rules as the image overload, read from per-actor flags of a decoded
    /// summary. The admitted set is copied before removal, so the caller's set, which
    /// ValidateAgentJoinsFromOwnerSets iterates afterwards, stays whole. An empty set is treated as
    /// null, and then any agent pose fails.
    /// </summary>
    internal static void ValidateOwnerScope(in AbilitySaveCodec.AbilitySaveStructureSummary summary, EntityId owner, HashSet<EntityId>? admittedSet)
    {
        if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
        var admitted = admittedSet is not null && admittedSet.Count > 0 ? new HashSet<EntityId>(admittedSet) : null;
        var ownerFound = false;
        foreach (var actor in summary.Actors)
        {
            if (actor.Actor == owner)
            {
                if (actor.HasCreature || actor.HasAgentPosition) throw new InvalidOperationException("Owner cannot also be a creature or agent.");
                ownerFound = true;
            }
            else if (actor.HasOwnerPosition)
            {
                throw new InvalidOperationException("Persisted owner pose belongs to another actor.");
            }
            else if (actor.HasAgentPosition)
            {
                // With no admitted agents there is nothing to remove from, so any persisted agent
                // pose is refused.
                if (admitted is null || !admitted.Remove(actor.Actor)) throw new InvalidOperationException("A persisted agent was not explicitly admitted.");
            }
            else if (!actor.HasCreature || (admitted is not null && admitted.Contains(actor.Actor)))
            {
                throw new InvalidOperationException("A non-owner actor requires an admitted agent pose or a creature mapping.");
            }
        }
        if (!ownerFound) throw new InvalidOperationException("The owner ability actor is missing.");
        if (admitted is not null && admitted.Count != 0) throw new InvalidOperationException("An admitted agent has no persisted agent pose.");
    }

    /// <summary>
    /// Applies owner-scope rules from live authoritative actors and an already captured
    /// creature mapping snapshot. Streaming capture uses this form so ownership cannot
    /// be inferred from optional presentation fields in a candidate image.
    /// </summary>
    internal static void ValidateOwnerScopeFromAuthorities(
        IReadOnlyList<AbilityActorRuntimeSnapshot> actors,
        Dictionary<EntityId, CreatureInteractionSnapshot>? creatureMappings,
        EntityId owner,
        HashSet<EntityId>? admittedSet)
    {
        if (actors is null) throw new ArgumentNullException(nameof(actors));
        if (!owner.IsValid) throw new ArgumentException("Owner must be valid.", nameof(owner));
        // The copy is consumed to find leftovers, while the caller's set is only read for
        // membership below.
        var admitted = admittedSet is not null && admittedSet.Count > 0 ? new HashSet<EntityId>(admittedSet) : null;
        var ownerFound = false;
        for (var index = 0; index < actors.Count; index++)
        {
            var actor = actors[index].AbilityState.Actor;
            var isCreature = creatureMappings is not null && creatureMappings.ContainsKey(actor);
            // Live actors carry no saved pose flag, so admission itself stands for having an agent
            // pose in this form.
            var hasAgentPose = admittedSet is not null && admittedSet.Contains(actor);
            if (actor == owner)
            {
                if (isCreature || hasAgentPose) throw new InvalidOperationException("Owner cannot also be a creature or agent.");
                ownerFound = true;
            }
            else if (hasAgentPose)
            {
                // An admitted actor that also has a creature mapping is refused, which keeps the
                // agent and creature roles apart.
                if (isCreature) throw new InvalidOperationException("Agent capture requires a distinct live authoritative actor.");
                // Remove fails if the same actor appears twice in the live list, so each agent is
                // counted once.
                if (admitted is null || !admitted.Remove(actor)) throw new InvalidOperationException("A persisted agent was not explicitly admitted.");
            }
            else if (!isCreature)
            {
                // Every remaining non-owner, non-agent actor must have a captured creature
                // mapping.
                throw new InvalidOperationException("A non-owner actor requires an admitted agent pose or a creature mapping.");
            }
        }
        if (!ownerFound) throw new InvalidOperationException("The owner ability actor is missing.");
        if (admitted is not null && admitted.Count != 0) throw new InvalidOperationException("An admitted agent has no persisted agent pose.");
    }

    /// <summary>
    /// Returns null when no creature authority is given. Otherwise it snapshots every creature
    /// mapping, checks each one against the ability authority and the pack's creature interaction
    /// definitions, and keys the result by entity for ValidateOwnerScopeFromAuthorities.
    /// </summary>
    internal static Dictionary<EntityId, CreatureInteractionSnapshot>? CaptureAndValidateCreatureMappings(
        ActiveWorldPackSet pack,
        AbilityAuthority abilities,
        CreatureInteractionAuthority? creatures,
        IReadOnlyList<AbilityActorRuntimeSnapshot> actors)
    {
        if (creatures is null)
            return null;
        // The creature authority must be bound to this exact pack and ability authority, so its
        // snapshots describe the same actors being captured.
        if (!creatures.IsBoundTo(pack, abilities))
            throw new InvalidOperationException("Capture requires creature and ability authorities bound to the same frozen pack and resource store.");
        var snapshots = creatures.CaptureSnapshots();
        var result = new Dictionary<EntityId, CreatureInteractionSnapshot>(snapshots.Count);
        for (var index = 0; index < snapshots.Count; index++)
        {
            var snapshot = snapshots[index];
            if (!abilities.TryGetActor(snapshot.EntityId, out var actor)) throw new InvalidOperationException("Creature has no authoritative ability actor.");
            // A missing interaction definition, or a saved bond eligibility that differs from the
            // pack definition's, refuses the whole capture.
            if (!pack.TryGetCreatureInteraction(snapshot.CreatureKey, out var interaction) || snapshot.BondEligible != interaction.BondEligible)
                throw new InvalidOperationException("Creature mapping disagrees with active definitions.");
            // Dictionary.Add throws on a repeated entity id, so two mappings for one actor fail
            // here.
            result.Add(snapshot.EntityId, snapshot);
        }

        // Counts the supplied actors that have a mapping. For example, three mappings with only
        // two of those actors in the list gives 2 != 3 and throws, so each mapping must belong to
        // an actor being captured.
        var matching = 0;
        for (var index = 0; index < actors.Count; index++)
            if (result.ContainsKey(actors[index].AbilityState.Actor))
                matching++;
        if (matching != result.Count)
            throw new InvalidOperationException("Creature mapping has no matching ability actor.");
        return result;
    }

    /// <summary>
    /// Preflight-only membership form for callers that have already decoded every
    /// inventory and progression owner without materializing their records.
    /// </summary>
    public static void ValidateAgentJoins(
        AbilitySaveImage image,
        InventorySaveImage inventory,
        ProgressionSaveImage progression,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents)
    {
        // The ability image is null-checked inside ValidateOwnerScope.
        if (inventory is null) throw new ArgumentNullException(nameof(inventory));
        if (progression is null) throw new ArgumentNullException(nameof(progression));
        var admitted = AgentAdmission(owner, admittedAgents);
        // The public overload builds its own set from this one before removing entries, so
        // admitted is still complete for the join loop below.
        ValidateOwnerScope(image, owner, admitted);
        // Only owner ids are gathered. The owner's own records are not required here; only each
        // admitted agent's are.
        var inventories = new HashSet<EntityId>(inventory.Inventories.Count);
        for (var index = 0; index < inventory.Inventories.Count; index++)
            inventories.Add(inventory.Inventories[index].Owner);
        var progressions = new HashSet<EntityId>(progression.Progressions.Count);
        for (var index = 0; index < progression.Progressions.Count; index++)
            progressions.Add(progression.Progressions[index].Owner);
        // Each agent must own both an inventory record and a progression record; an empty
        // admission passes without any lookup.
        foreach (var agent in admitted)
            if (!inventories.Contains(agent) || !progressions.Contains(agent))
                throw new InvalidOperationException("Every admitted agent requires its own inventory and progression records.");
    }

    internal static void ValidateAgentJoinsFromStores(
        AbilitySaveImage image,
        InventoryStore inventories,
        ProgressionStore progressions,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents)
    {
        if (inventories is null) throw new ArgumentNullException(nameof(inventories));
        if (progressions is null) throw new ArgumentNullException(nameof(progressions));
        var admitted = AgentAdmission(owner, admittedAgents);
        ValidateOwnerScope(image, owner, admitted);
        // Applies the same join rule, answered by the live stores instead of decoded images.
        foreach (var agent in admitted)
            if (!inventories.ContainsOwner(agent) || !progressions.ContainsOwner(agent))
                throw new InvalidOperationException("Every admitted agent requires its own inventory and progression records.");
    }

    internal static void ValidateAgentJoinsFromOwnerSets(
        in AbilitySaveCodec.AbilitySaveStructureSummary summary,
        HashSet<EntityId>? inventoryOwners,
        HashSet<EntityId>? progressionOwners,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents)
    {
        var admitted = AgentAdmission(owner, admittedAgents);
        ValidateOwnerScope(in summary, owner, admitted);
        // A null owner set counts as having no owners, so any admitted agent then fails; with no
        // admitted agents the loop does nothing.
        foreach (var agent in admitted)
            if (inventoryOwners is null || !inventoryOwners.Contains(agent) || progressionOwners is null || !progressionOwners.Contains(agent))
                throw new InvalidOperationException("Every admitted agent requires its own inventory and progression records.");
    }

    /// <summary>
    /// Captures the bounded current truth of already-admitted agent actors, including
    /// the coupled mount pose, without invoking creature interaction authority.
    /// </summary>
    public static AbilitySaveImage CaptureAgentPositions(
        AbilitySaveImage image,
        AbilityAuthority abilities,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        if (abilities is null) throw new ArgumentNullException(nameof(abilities));
        var admitted = AgentAdmission(owner, admittedAgents);
        // With no agents there is no pose to refresh, so the input image is only validated and is
        // returned as the same instance.
        if (admitted.Count == 0)
        {
            ValidateOwnerScope(image, owner, null);
            return image;
        }
        var actors = new List<AbilityActorSaveState>(image.Actors.Count);
        foreach (var actorState in image.Actors)
        {
            // Non-agent actors keep whatever agent pose they were saved with.
            var mountPosition = actorState.AgentPosition;
            if (admitted.Contains(actorState.Actor))
            {
                // The agent must have no creature mapping, must exist live in the authority, and
                // must have the same ability revision as the saved record, so the live pose is
                // never paired with saved state from another revision.
                if (actorState.Creature is not null || !abilities.TryGetActor(actorState.Actor, out var actor) || actor.AbilityState.Revision != actorState.Revision)
                    throw new InvalidOperationException("Agent capture requires a distinct live authoritative actor.");
                // Replaces the agent pose from the live actor; an admitted agent saved without a
                // pose gains one here.
                mountPosition = actor.Position;
            }
            actors.Add(new AbilityActorSaveState(
                actorState.Actor,
                actorState.Revision,
                actorState.Resources,
                actorState.UnlockedAbilities,
                actorState.Cooldowns,
                actorState.Statuses,
                actorState.Formulas,
                actorState.Loadouts,
                actorState.FormulaCooldowns,
                actorState.Creature,
                mountPosition,
                actorState.OwnerPosition));
        }
        // Every other section is passed through unchanged into the rebuilt image.
        var result = new AbilitySaveImage(image.Header, actors, image.Projectiles, image.Attachments, image.Drops, image.Templates, image.Workstations, image.Structures, image.Parked, image.Household, image.Appearance);
        // Validation runs on the rebuilt image, so an admitted agent missing from the actor list
        // is caught here as lacking a pose.
        ValidateOwnerScope(result, owner, admittedAgents);
        return result;
    }

    /// <summary>
    /// Captures reconstructable owner x/y/z truth into an ascending-complete actor set.
    /// The owner actor must already be live with the same revision being captured.
    /// Agent poses are deliberately excluded from this path.
    /// </summary>
    public static AbilitySaveImage CaptureOwnerPosition(
        AbilitySaveImage image,
        AbilityAuthority abilities,
        EntityId owner,
        IReadOnlyCollection<EntityId>? admittedAgents = null)
    {
        if (abilities is null) throw new ArgumentNullException(nameof(abilities));
        // Also rejects a null image, and confirms the owner has no creature mapping or agent pose;
        // that is why the rebuilt owner record can set both to null.
        ValidateOwnerScope(image, owner, admittedAgents);
        var actors = new List<AbilityActorSaveState>(image.Actors.Count);
        foreach (var actorState in image.Actors)
        {
            // Records of non-owner actors are copied as they are, agent poses included.
            if (actorState.Actor != owner)
            {
                actors.Add(actorState);
                continue;
            }
            // The owner must be live with the revision being saved, so the stored position matches
            // the stored ability state.
            if (!abilities.TryGetActor(owner, out var actor) || actor.AbilityState.Revision != actorState.Revision)
                throw new InvalidOperationException("Owner capture requires a matching live authoritative revision.");
            actors.Add(new AbilityActorSaveState(
                actorState.Actor,
                actorState.Revision,
                actorState.Resources,
                actorState.UnlockedAbilities,
                actorState.Cooldowns,
                actorState.Statuses,
                actorState.Formulas,
                actorState.Loadouts,
                actorState.FormulaCooldowns,
                null,
                null,
                actor.Position));
        }
        return new AbilitySaveImage(image.Header, actors, image.Projectiles, image.Attachments, image.Drops, image.Templates, image.Workstations, image.Structures, image.Parked, image.Household, image.Appearance);
    }

    /// <summary>
    /// Requires a creature authority, unlike the internal mapping capture. It passes the pack's
    /// root manifest id, version, pack-set hash and content to AbilityPersistenceService under the
    /// Save scope, along with the optional authorities and the agent admission.
    /// </summary>
    public static AbilitySaveImage Capture(
        ActiveWorldPackSet pack,
        EntityId owner,
        AbilityAuthority abilities,
        CreatureInteractionAuthority creatures,
        ulong tick,
        AbilityFormulaAuthority? formulas = null,
        AbilityLoadoutStore? loadouts = null,
        TimedProjectileItemAuthority? projectiles = null,
        SurfaceAttachmentAuthority? attachments = null,
        DroppedItemCheckpoint? drops = null,
        IReadOnlyCollection<EntityId>? admittedAgents = null,
        VoxelTemplateAuthority? templates = null)
    {
        if (pack is null) throw new ArgumentNullException(nameof(pack));
        if (abilities is null) throw new ArgumentNullException(nameof(abilities));
        if (creatures is null) throw new ArgumentNullException(nameof(creatures));
        return new AbilityPersistenceService().CaptureCore(
            pack.RootManifest.Id,
            pack.RootManifest.Version,
            pack.PackSetHash,
            pack.Content,
            pack,
            abilities,
            tick,
            AbilityPersistenceScope.Save,
            formulas,
            loadouts,
            projectiles,
            attachments,
            drops,
            templates,
            creatures,
            owner,
            admittedAgents);
    }

    public static CreatureAbilityRestoreStage StageRestore(
        AbilitySaveImage image,
        ActiveWorldPackSet pack,
        EntityId owner,
        ulong tick,
        IAbilityWorldQuery? worldQuery = null,
        Func<EntityId, AbilityVector>? ownerPosition = null,
        Func<EntityId, FormulaCompileContext>? formulaContext = null,
        IReadOnlyCollection<EntityId>? admittedAgents = null,
        CoreMemoryAccount? constructionAccount = null)
    {
        // Any non-actor section makes this actor-only path refuse the image. A null image passes
        // this test because every conditional access yields null, and ValidateOwnerScope then
        // rejects it.
        if (image?.Projectiles is not null || image?.Attachments is not null || image?.Drops is not null ||
            image?.Templates is not null || image?.Workstations is not null || image?.Structures is not null ||
            image?.Parked is not null || image?.Household is not null || image?.Appearance is not null)
            throw new InvalidOperationException("Use coordinated gameplay restore for projectile or attachment state.");
        // This public entry point uses a default construction escrow and ordinal zero.
        return StageRestoreActors(image!, pack!, owner, tick, worldQuery, ownerPosition, formulaContext,
            admittedAgents, constructionAccount, default, 0);
    }

    internal static CreatureAbilityRestoreStage StageRestoreActors(
        AbilitySaveImage image,
        ActiveWorldPackSet pack,
        EntityId owner,
        ulong tick,
        IAbilityWorldQuery? worldQuery = null,
        Func<EntityId, AbilityVector>? ownerPosition = null,
        Func<EntityId, FormulaCompileContext>? formulaContext = null,
        IReadOnlyCollection<EntityId>? admittedAgents = null,
        CoreMemoryAccount? constructionAccount = null,
        AbilityAuthority.ConstructionEscrow constructionEscrow = default,
        int constructionOrdinal = 0)
    {
        if (pack is null) throw new ArgumentNullException(nameof(pack));
        var admitted = AgentAdmission(owner, admittedAgents);
        // Role rules are checked before any restore work, so a bad owner or agent set fails before
        // anything is staged.
        ValidateOwnerScope(image, owner, admitted);
        var persistence = new AbilityPersistenceService();
        // Prepares the package against the pack's identity with the current recovery source, then
        // stages new ability actors from it.
        var package = persistence.PrepareRestore(image, pack.RootManifest.Id, pack.RootManifest.Version, pack.PackSetHash, pack.Content, pack, WorldSaveRecoverySource.Current);
        var abilityStage = persistence.StageRestoreActors(package, pack, tick, worldQuery, ownerPosition, formulaContext,
            constructionAccount, constructionEscrow, constructionOrdinal);
        // A new creature authority is built over the staged ability authority with no regional
        // population, rather than being attached to an existing one.
        var creatures = new CreatureInteractionAuthority(pack, abilityStage.AbilityAuthority, (RegionalPopulationAuthority?)null);
        var snapshots = new List<CreatureInteractionSnapshot>();
        // Creature snapshots come from the saved actor records, but bond eligibility is read from
        // the active pack definition, not from the save.
        for (var index = 0; index < image.Actors.Count; index++)
        {
            var state = image.Actors[index];
            if (state.Creature is not null)
                snapshots.Add(new CreatureInteractionSnapshot(
                    state.Actor,
                    state.Creature.CreatureKey,
                    state.Creature.Corruption,
                    state.Creature.InteractionRevision,
                    state.Creature.Resolution,
                    pack.GetCreatureInteraction(state.Creature.CreatureKey).BondEligible));
        }
        // Creature mappings are restored before the owner and agents are registered as actors.
        creatures.RestoreSnapshots(snapshots);
        // The owner's registration result is not checked, while each admitted agent must bind or
        // the whole stage fails.
        creatures.RegisterActor(owner);
        foreach (var agent in admitted)
            if (!creatures.RegisterActor(agent)) throw new InvalidOperationException("Could not bind restored agent to creature authority.");
        return new CreatureAbilityRestoreStage(abilityStage, creatures);
    }
}
