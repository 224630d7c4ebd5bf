/*
 * Checks whether a decoded ability save image can be restored against the loaded content registry
 * and world pack definitions, and returns the first problem found as an
 * AbilitySaveCompatibilityError instead of throwing. Validate runs three stages in a fixed order:
 * header and definitions identity, then content handles inside world checkpoints, then each
 * actor's resources, abilities, cooldowns and statuses against their authored limits.
 * ValidateCheckpointContent calls itself for household containers and parked dimensions. The
 * IsKind, Allowed and ContainsReference helpers are shared across the stages.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence;

public static class AbilitySaveCompatibility
{
    /// <summary>
    /// Returns None only when every stage passes. A header or identity mismatch is reported before
    /// any content handle is looked at, so a save from another pack set yields a mismatch code
    /// rather than InvalidContentHandle. A null image or content throws instead of returning a
    /// code.
    /// </summary>
    public static AbilitySaveCompatibilityError Validate(AbilitySaveImage image,
        ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash, FrozenContentRegistry content, ActiveWorldPackSet? definitions = null)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        if (content is null) throw new ArgumentNullException(nameof(content));
        var header = image.Header;
        // Any actor, or any checkpoint that is present (appearance included), makes definitions
        // mandatory in the header stage. An image with neither can validate while definitions is
        // null.
        bool hasRealCheckpoints = image.Actors.Count > 0 || image.Projectiles is not null ||
            image.Attachments is not null || image.Drops is not null || image.Templates is not null || image.Workstations is not null || image.Structures is not null || image.Parked is not null || image.Household is not null || image.Appearance is not null;
        var compatibility = ValidateHeaderAndDefinitions(header, hasRealCheckpoints,
            expectedGamePackId, expectedGamePackVersion, expectedPackSetHash, content, definitions);
        if (compatibility != AbilitySaveCompatibilityError.None) return compatibility;
        compatibility = ValidateCheckpointContent(content, image.Projectiles, image.Attachments, image.Drops, image.Templates, image.Workstations, image.Structures, image.Parked, image.Household);
        if (compatibility != AbilitySaveCompatibilityError.None) return compatibility;
        // An image with any actor has hasRealCheckpoints true, and the header stage has already
        // returned None. So definitions is non-null throughout this loop, which the null-forgiving
        // uses below rely on.
        for (int i = 0; i < image.Actors.Count; i++)
        {
            var actor = image.Actors[i];
            // A failed creature compatibility check is reported as a bounds violation.
            if (actor.Creature is not null && !actor.Creature.IsCompatible(definitions, actor))
                return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
            for (int r = 0; r < actor.Resources.Count; r++)
            {
                var resource = actor.Resources[r];
                // Each resource handle must name a Stat declaration. Its key then selects the stat
                // definition, and the saved value must lie in that definition's inclusive
                // Minimum..Maximum range: with minimum 1, a saved value of 0 fails.
                if (!IsKind(content, resource.Resource, ContentKind.Stat))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                var declaration = definitions!.GetStat(content.GetDeclaration(resource.Resource).Key);
                if (resource.Value < declaration.Minimum || resource.Value > declaration.Maximum)
                    return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
            }
            for (int u = 0; u < actor.UnlockedAbilities.Count; u++)
                if (!definitions!.TryGetAbility(actor.UnlockedAbilities[u],
                        out _)) return AbilitySaveCompatibilityError.InvalidContentHandle;
            for (int c = 0; c < actor.Cooldowns.Count; c++)
            {
                var cooldown = actor.Cooldowns[c];
                if (!definitions!.TryGetAbility(cooldown.Ability,
                        out var ability)) return AbilitySaveCompatibilityError.InvalidContentHandle;
                // A cooldown is restored only when its ability's cooldown persistence is permitted
                // for the save's scope.
                if (!Allowed(header.Scope, ability.Cooldown.Persistence)) return AbilitySaveCompatibilityError.PersistencePolicyMismatch;
                // The cap is cast time plus cooldown time, widened to ulong before adding. With a
                // 20-tick cast and a 100-tick cooldown, RemainingTicks of 120 passes and 121 is
                // rejected.
                ulong maximum = (ulong)ability.Cast.DurationTicks + ability.Cooldown.DurationTicks;
                if (cooldown.RemainingTicks > maximum) return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
            }
            for (int s = 0; s < actor.Statuses.Count; s++)
            {
                var status = actor.Statuses[s];
                if (!definitions!.TryGetStatusEffect(status.Status, out var effect))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                // An authored status must point at a known source ability. A formula-sourced
                // status needs a valid formula id and a nonzero revision instead.
                if (status.SourceInvocation.IsAuthored)
                {
                    if (!definitions.TryGetAbility(status.SourceAbility, out _))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                }
                else if (!status.SourceInvocation.FormulaId.IsValid ||
                    status.SourceInvocation.FormulaRevision == 0)
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                // The saved persistence must equal the effect's current persistence, not just be
                // allowed for the scope, so an effect whose persistence changed after saving is
                // rejected.
                if (status.Persistence != effect.Persistence || !Allowed(header.Scope, effect.Persistence))
                    return AbilitySaveCompatibilityError.PersistencePolicyMismatch;
                // Both upper bounds are inclusive.
                if (status.Stacks > effect.MaximumStacks || status.RemainingTicks > effect.DurationTicks)
                    return AbilitySaveCompatibilityError.RuntimeBoundsViolation;
            }
        }
        return AbilitySaveCompatibilityError.None;
    }
    /// <summary>
    /// Checks that each content key stored in world checkpoints resolves in the registry to the
    /// expected kind. Null checkpoints are skipped, the optional parameters let recursive calls
    /// pass only what exists at their level, and the first failure returns InvalidContentHandle.
    /// </summary>
    internal static AbilitySaveCompatibilityError ValidateCheckpointContent(FrozenContentRegistry content,
        TimedProjectileCheckpoint? projectiles, SurfaceAttachmentCheckpoint? attachments,
        DroppedItemCheckpoint? drops, VoxelTemplateCheckpoint? templates,
        WorkstationCheckpoint? workstations = null, StructurePlacementCheckpoint? structures = null,
        WorldParkedDimensionCheckpoint? parked = null, HouseholdCheckpoint? household = null)
    {
        if (household is not null)
        {
            // The respawn point is checked only when IsValid. Its dimension must resolve to a
            // Dimension and its anchor voxel to a Voxel.
            if (household.Respawn.IsValid)
            {
                if (!content.TryResolve(household.Respawn.Dimension, out var respawnDimension) || !IsKind(content,
                        respawnDimension, ContentKind.Dimension) ||
                    !content.TryResolve(household.Respawn.AnchorVoxel, out var respawnVoxel) || !IsKind(content, respawnVoxel, ContentKind.Voxel))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
            }
            if (household.Containers is not null)
            {
                // Household containers are passed in the workstations position, so they get the
                // workstation rules.
                var containerError = ValidateCheckpointContent(content, null, null, null, null,
                    household.Containers);
                if (containerError != AbilitySaveCompatibilityError.None) return containerError;
            }
        }
        if (parked is not null)
        {
            for (int i = 0; i < parked.Dimensions.Count; i++)
            {
                var state = parked.Dimensions[i];
                if (!content.TryResolve(state.Dimension, out var id) || !IsKind(content, id, ContentKind.Dimension))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                // Each parked dimension's own projectile, attachment, drop and template
                // checkpoints go through the same rules by recursion.
                var nested = ValidateCheckpointContent(content, state.Projectiles, state.Attachments,
                    state.Drops, state.Templates);
                if (nested != AbilitySaveCompatibilityError.None) return nested;
            }
        }
        if (structures is not null)
        {
            for (int i = 0; i < structures.Dimensions.Count; i++)
                if (!content.TryResolve(structures.Dimensions[i].Dimension, out var id) || !IsKind(content, id, ContentKind.Dimension))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
        }
        if (workstations is not null)
        {
            for (int d = 0; d < workstations.Dimensions.Count; d++)
            {
                var owner = workstations.Dimensions[d];
                if (!content.TryResolve(owner.Dimension, out var ownerId) || !IsKind(content, ownerId, ContentKind.Dimension))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                for (int i = 0; i < owner.Items.Count; i++)
                {
                    var item = owner.Items[i];
                    if (!content.TryResolve(item.StationKey, out var station) || !IsKind(content, station, ContentKind.Voxel))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    // The recipe key is required only while the station is working.
                    if (item.IsWorking && (!content.TryResolve(item.RecipeKey, out var recipe) || !IsKind(content, recipe, ContentKind.Recipe)))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                    for (int s = 0; s < item.Slots.Count; s++)
                    {
                        var slot = item.Slots[s];
                        if (slot.IsEmpty) continue;
                        if (!content.TryResolve(slot.ItemKey, out var outputItem) || !IsKind(content, outputItem, ContentKind.Item))
                            return AbilitySaveCompatibilityError.InvalidContentHandle;
                    }
                }
            }
        }
        if (templates is not null)
            for (int i = 0; i < templates.Receipts.Count; i++)
            {
                var receipt = templates.Receipts[i];
                // A template receipt needs a TemplateProfile and an Item, and the profile's
                // declared references must list that item.
                if (!content.TryResolve(receipt.Profile, out var profile) || !IsKind(content, profile, ContentKind.TemplateProfile) ||
                    !content.TryResolve(receipt.Item, out var item) || !IsKind(content, item, ContentKind.Item))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                var profileDeclaration = content.GetDeclaration(profile);
                if (!ContainsReference(profileDeclaration.References, receipt.Item))
                    return AbilitySaveCompatibilityError.InvalidContentHandle;
                // Each cost key must also be an Item referenced by the same profile, so a receipt
                // cannot charge for items the profile never names.
                foreach (var cost in receipt.Costs.Keys)
                {
                    if (!content.TryResolve(cost, out var costItem) || !IsKind(content, costItem, ContentKind.Item) ||
                        !ContainsReference(profileDeclaration.References, cost))
                        return AbilitySaveCompatibilityError.InvalidContentHandle;
                }
            }
        // Drops, attachments and projectiles store one item key per entry, and each key must
        // resolve to an Item.
        if (drops is not null)
            for (int i = 0; i < drops.Items.Count; i++)
                if (!content.TryResolve(drops.Items[i].ItemKey, out var item) || !IsKind(
                        content, item, ContentKind.Item)) return AbilitySaveCompatibilityError.InvalidContentHandle;
        if (attachments is not null)
            for (int i = 0; i < attachments.Objects.Count; i++)
                if (!content.TryResolve(attachments.Objects[i].ItemKey, out var item) || !IsKind(
                        content, item, ContentKind.Item)) return AbilitySaveCompatibilityError.InvalidContentHandle;
        if (projectiles is not null)
            for (int i = 0; i < projectiles.Projectiles.Count; i++)
                if (!content.TryResolve(projectiles.Projectiles[i].ItemKey,
                        out var item) || !IsKind(content, item, ContentKind.Item)) return AbilitySaveCompatibilityError.InvalidContentHandle;
        return AbilitySaveCompatibilityError.None;
    }
    /// <summary>
    /// Compares the header against the expected pack identity and the registry's hashes. When
    /// definitions are supplied, it then checks that they describe the same pack, pack set and
    /// content. The first mismatch wins, so a wrong pack id reports GamePackMismatch even if the
    /// hashes also differ.
    /// </summary>
    internal static AbilitySaveCompatibilityError ValidateHeaderAndDefinitions(AbilitySaveHeader header,
        bool hasActorsOrCheckpoints, ContentKey expectedGamePackId, SemanticVersion expectedGamePackVersion,
        Hash256 expectedPackSetHash, FrozenContentRegistry content, ActiveWorldPackSet? definitions = null)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        // Only schema 15 is accepted. Any other value returns UnsupportedSchema.
        if (header.SchemaVersion != 15)
            return AbilitySaveCompatibilityError.UnsupportedSchema;
        // Rejects numeric scope values that match no declared enum member, which a cast from raw
        // data can produce.
        if (!Enum.IsDefined(typeof(AbilityPersistenceScope), header.Scope))
            return AbilitySaveCompatibilityError.InvalidScope;
        if (header.GamePackId != expectedGamePackId) return AbilitySaveCompatibilityError.GamePackMismatch;
        if (header.GamePackVersion != expectedGamePackVersion)
            return AbilitySaveCompatibilityError.GamePackVersionMismatch;
        if (header.PackSetHash != expectedPackSetHash) return AbilitySaveCompatibilityError.PackSetMismatch;
        if (header.MappingHash != content.MappingHash) return AbilitySaveCompatibilityError.MappingMismatch;
        if (header.ContentHash != content.ContentHash) return AbilitySaveCompatibilityError.ContentMismatch;
        if (hasActorsOrCheckpoints && definitions is null)
            return AbilitySaveCompatibilityError.MissingDefinitions;
        if (definitions is not null && definitions.RootManifest.Id != expectedGamePackId)
            return AbilitySaveCompatibilityError.GamePackMismatch;
        if (definitions is not null && definitions.RootManifest.Version != expectedGamePackVersion)
            return AbilitySaveCompatibilityError.GamePackVersionMismatch;
        if (definitions is not null && definitions.PackSetHash != expectedPackSetHash)
            return AbilitySaveCompatibilityError.PackSetMismatch;
        // The definitions' own registry must carry the same mapping and content hashes as the
        // registry passed in. Either difference reports ContentMismatch.
        if (definitions is not null && (definitions.Content.MappingHash != content.MappingHash || definitions.Content.ContentHash != content.ContentHash))
            return AbilitySaveCompatibilityError.ContentMismatch;
        return AbilitySaveCompatibilityError.None;
    }
    /// <summary>
    /// Save scope accepts only WorldSave state, and any other scope accepts everything except None.
    /// So WorldSave passes in both, and another non-None value passes only outside Save scope.
    /// </summary>
    internal static bool Allowed(AbilityPersistenceScope scope, AbilityStatePersistence persistence) => scope == AbilityPersistenceScope.Save ? persistence == AbilityStatePersistence.WorldSave : persistence != AbilityStatePersistence.None;
    /// <summary>
    /// The handle must be valid and no greater than the registry count before its declaration is
    /// read. Casting to uint keeps a negative value from passing the bound.
    /// </summary>
    internal static bool IsKind(FrozenContentRegistry content, ContentHandle handle, ContentKind kind) => handle.IsValid && (uint)handle.Value <= content.Count && content.GetDeclaration(handle).Kind == kind;
    /// <summary>
    /// Linear search by key equality. An empty list returns false.
    /// </summary>
    internal static bool ContainsReference(IReadOnlyList<ContentKey> references, ContentKey target)
    {
        for (int i = 0; i < references.Count; i++)
            if (references[i] == target) return true;
        return false;
    }
}
