/*
 * Decides whether an offline world generation candidate may be accepted. It throws
 * OfflineGenerationPreflightException with a Data, Content, Identity or Fence category on the
 * first rule broken; otherwise it returns the manifest, its hash and the validated creative
 * receipt bundle. Three entry points cover a first generation, a generation that matches the
 * current commit fence, and an advancement from a fenced predecessor to a new candidate. Each
 * checks arguments and the trusted requirements, then runs ValidateCandidate, which copies,
 * hash-binds, decodes and cross-checks every bundle. Advancement validates both generations under
 * the same requirements and compares them, so state may grow but not be lost or rewritten. A
 * generation's receipt bytes are checked only after its own data has passed.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Network
{
    /// <summary>
    /// Has no fields. Each method reads only its arguments and reports failure by throwing, so a
    /// method that returns normally means every rule it covers held for the data it was given.
    /// </summary>
    public static class OfflineGenerationPreflight
    {
        /// <summary>
        /// Accepts the first generation of a world, whose owner reservation is still pending.
        /// Returns the decoded manifest, its hash and the receipt bundle the receipt validator
        /// accepts as the initial stream.
        /// </summary>
        public static OfflineGenerationPreflightResult ValidateInitial(
            IdentityAwareGenerationCandidate candidate,
            OfflineGenerationPreflightRequirements requirements)
        {
            ValidateArguments(candidate, requirements);
            // Travel authorization is rejected before anything else is read, because only
            // ValidateAdvancement has a predecessor to compare dimensions against.
            if (requirements.TravelAuthorization is not null)
            {
                throw new ArgumentException(
                    "Dimension travel authorization is permitted only during generation advancement.",
                    nameof(requirements));
            }
            ValidateRequirements(requirements);
            // Passing true requires the owner reservation to be in PendingOwnerState, forbids
            // accepted template placements and forbids parked dimensions, since an initial world
            // cannot have travelled.
            var validated = ValidateCandidate(candidate, requirements, allowInitialPendingOwner: true);
            var receipts = ValidateInitialReceipts(validated);
            // Checked after the receipt stream is accepted, so content lookups only run on
            // receipts the receipt validator has already parsed and bound to this manifest.
            ValidateReceiptContent(receipts, requirements.Content);
            return new OfflineGenerationPreflightResult(validated.Manifest, validated.ManifestHash, receipts);
        }
        /// <summary>
        /// Accepts a generation that must be exactly the one the current commit fence points at,
        /// with an Active owner reservation.
        /// </summary>
        public static OfflineGenerationPreflightResult ValidateAtFence(
            IdentityAwareGenerationCandidate candidate,
            WorldCommitFence currentFence,
            OfflineGenerationPreflightRequirements requirements)
        {
            ValidateArguments(candidate, requirements);
            if (requirements.TravelAuthorization is not null)
            {
                throw new ArgumentException(
                    "Dimension travel authorization is permitted only during generation advancement.",
                    nameof(requirements));
            }
            // The fence is checked for validity, world and lineage before any candidate bytes are
            // copied, so a wrong fence fails with the Fence category instead of a data error.
            ValidateFenceShape(currentFence, requirements);
            ValidateRequirements(requirements);
            var validated = ValidateCandidate(candidate, requirements, allowInitialPendingOwner: false);
            // Runs after ValidateCandidate because it compares against the hash and decoded
            // manifest that only a fully validated candidate provides.
            ValidateFenceAnchor(currentFence, validated);
            var receipts = ValidateAtFenceReceipts(currentFence, validated);
            ValidateReceiptContent(receipts, requirements.Content);
            return new OfflineGenerationPreflightResult(validated.Manifest, validated.ManifestHash, receipts);
        }
        /// <summary>
        /// Accepts a new generation that follows a predecessor anchored at the current fence. The
        /// predecessor is fully revalidated first. The two are then compared: dimensions, parked
        /// state and templates by the rules for ordinary advancement or for authorized travel,
        /// checkpoints and agents for retention. Last, the receipt validator checks that the
        /// candidate's receipt stream continues the predecessor's.
        /// </summary>
        public static OfflineGenerationPreflightResult ValidateAdvancement(
            IdentityAwareGenerationCandidate predecessor,
            IdentityAwareGenerationCandidate candidate,
            WorldCommitFence currentFence,
            OfflineGenerationPreflightRequirements requirements)
        {
            // Checked here because ValidateArguments only covers the candidate and requirements.
            if (predecessor is null)
            {
                throw new ArgumentNullException(nameof(predecessor));
            }
            ValidateArguments(candidate, requirements);
            ValidateFenceShape(currentFence, requirements);
            ValidateRequirements(requirements);

            // The predecessor is held to the current requirements with an Active owner, not to the
            // rules that held when it was written, so a predecessor that no longer fits current
            // content or identity state blocks advancement.
            var previous = ValidateCandidate(
                predecessor,
                requirements,
                allowInitialPendingOwner: false);
            ValidateFenceAnchor(currentFence, previous);
            // Proves the predecessor's receipts match the fence and reference registered voxel
            // content. The bundle is discarded; only the candidate's bundles are returned.
            ValidateReceiptContent(ValidateAtFenceReceipts(currentFence, previous), requirements.Content);

            var next = ValidateCandidate(candidate, requirements, allowInitialPendingOwner: false);
            // With authorization, the active dimension may change, but only through the named
            // portal. Without it, the active dimension, return point and every inactive payload
            // must stay as they were.
            if (requirements.TravelAuthorization is not null)
            {
                ValidateAuthorizedDimensionTravel(
                    previous.Dimensions,
                    next.Dimensions,
                    requirements.TravelAuthorization,
                    requirements);
            }
            else
            {
                ValidateDimensionAdvancement(previous.Dimensions, next.Dimensions);
            }
            // Each checkpoint test below allows a checkpoint to appear for the first time but not
            // to vanish once present. Projectiles must be kept even when their state is empty.
            if (previous.HasProjectileCheckpoint && !next.HasProjectileCheckpoint)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its projectile checkpoint; capture the current authority, including empty state.");
            }
            if (previous.HasWorkstationCheckpoint && !next.HasWorkstationCheckpoint)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its workstation checkpoint.");
            }
            // Ordinary advancement requires parked state to be byte-identical. Travel instead
            // requires exactly the left dimension to be added, and the entered dimension's parked
            // state to move back into the active checkpoints.
            if (requirements.TravelAuthorization is null)
            {
                ValidateParkedAdvancement(previous.Ability.Parked, next.Ability.Parked);
            }
            else
            {
                ValidateParkedTravel(previous.Ability, next.Ability, requirements.TravelAuthorization);
            }
            if (previous.HasStructureCheckpoint && !next.HasStructureCheckpoint)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its structure placement checkpoint.");
            }
            if (previous.Ability?.Household is not null && next.Ability?.Household is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its household checkpoint.");
            }
            if (previous.Ability?.Appearance is not null && next.Ability?.Appearance is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its appearance checkpoint.");
            }
            if (previous.HasDropCheckpoint && !next.HasDropCheckpoint)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its drop checkpoint.");
            }
            if (previous.HasAttachmentCheckpoint && !next.HasAttachmentCheckpoint)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its attachment checkpoint.");
            }
            // Skipped during travel because the active templates then belong to the entered
            // dimension; ValidateParkedTravel compares the predecessor's templates with the newly
            // parked entry instead.
            if (requirements.TravelAuthorization is null)
            {
                ValidateTemplateAdvancement(previous.Templates, next.Templates);
            }
            // The owner pose counts as present if any ability actor row carries an owner position.
            if (previous.HasOwnerPosition && !next.HasOwnerPosition)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its persisted owner pose.");
            }

            // Agents may be admitted freely, but every agent admitted in the predecessor must
            // still be admitted. For example, predecessor agents {7, 9} and candidate agents {9,
            // 12} fail on 7.
            if (previous.AdmittedAgents.Count > 0)
            {
                var admittedAgents = new HashSet<EntityId>(next.AdmittedAgents);
                foreach (var actorId in previous.AdmittedAgents)
                {
                    if (!admittedAgents.Contains(actorId))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Identity,
                            "A generation cannot discard a persisted agent.");
                    }
                }
            }

            // The candidate's receipt bytes are first bound to its own manifest and
            // content-checked on their own, before the continuity check reads both generations'
            // bytes together.
            var receipts = ValidateReceiptBinding(next);
            ValidateReceiptContent(receipts, requirements.Content);
            CreativeWorldReceiptBundle advancementReceipts;
            try
            {
                // Given the fence and both generations' manifest and receipt bytes, the receipt
                // validator decides whether the candidate's stream extends the predecessor's. Its
                // bundle, not the one from the binding check, is returned.
                advancementReceipts = CreativeWorldReceiptValidator.ValidateAdvancement(
                    currentFence,
                    previous.ManifestBytes,
                    previous.ReceiptBytes,
                    next.ManifestBytes,
                    next.ReceiptBytes);
            }
            catch (CreativeOperationReceiptException exception)
            {
                // Every receipt failure during continuity maps to Fence, unlike the binding
                // helpers, which choose between Content and Data by schema support.
                throw Failure(
                    OfflineGenerationPreflightError.Fence,
                    "The candidate does not form an exact receipt-continuous advancement from the fenced predecessor.",
                    exception);
            }
            ValidateReceiptContent(advancementReceipts, requirements.Content);
            return new OfflineGenerationPreflightResult(next.Manifest, next.ManifestHash, advancementReceipts);
        }
        /// <summary>
        /// Copies the manifest and each bundle out of the candidate, proves each copy matches its
        /// manifest descriptor, decodes everything and runs every single-generation rule. The order
        /// matters: identity and owner checks run on the decoded manifest before any bundle is
        /// copied, compatibility runs before content lookups, and the returned flags and
        /// checkpoints come only from the decoded ability image.
        /// </summary>
        private static ValidatedCandidate ValidateCandidate(
            IdentityAwareGenerationCandidate candidate,
            OfflineGenerationPreflightRequirements requirements,
            bool allowInitialPendingOwner)
        {
            // Works on a copy, so the bytes that were hashed and decoded are the bytes later
            // passed to the receipt validator.
            var manifestBytes = candidate.CopyManifest();
            var manifest = DecodeAndBindManifest(candidate, manifestBytes);
            ValidateExpectedIdentity(manifest, requirements);
            // Looks up the owner by reservation id in the identity directory; the lifecycle it
            // requires depends on the flag.
            ValidateOwnerDirectory(requirements, allowInitialPendingOwner);

            // Each bundle's length and hash must equal its manifest descriptor; a single mismatch
            // fails the whole candidate with Data.
            var worldBytes = CopyAndValidateBundle(candidate, manifest.World, IdentityAwareBundleKind.World);
            var inventoryBytes = CopyAndValidateBundle(candidate, manifest.Inventory, IdentityAwareBundleKind.Inventory);
            var progressionBytes = CopyAndValidateBundle(candidate, manifest.Progression, IdentityAwareBundleKind.Progression);
            var abilityBytes = CopyAndValidateBundle(candidate, manifest.Ability, IdentityAwareBundleKind.Ability);
            var bindingBytes = CopyAndValidateBundle(candidate, manifest.Bindings, IdentityAwareBundleKind.ActorBindings);
            var receiptBytes = CopyAndValidateBundle(candidate, manifest.Receipts, IdentityAwareBundleKind.CreativeOperationReceipts);
            // Bindings are decoded before the world because actor reference checks need the bound
            // player reservations.
            var bindings = DecodeAndBindActorBindings(candidate, manifest, bindingBytes);

            WorldDimensionSaveImage? dimensions;
            try
            {
                // Returns null for a world bundle without dimension state; the decoder's own error
                // becomes a Data failure.
                dimensions = IdentityAwareWorldBundle.DecodeDimensions(manifest, worldBytes);
            }
            catch (WorldSaveException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Invalid dimension world bundle.",
                    exception);
            }
            // A dimension-aware bundle supplies its active dimension's world as the world image
            // for all later checks; a plain bundle is decoded directly.
            var world = dimensions is null ? DecodeWorld(worldBytes) : IdentityAwareWorldBundle.ActiveWorld(dimensions);
            var inventory = DecodeInventory(inventoryBytes);
            var progression = DecodeProgression(progressionBytes);
            var ability = DecodeAbility(abilityBytes);
            // Header and pack compatibility is settled before any content handle is resolved.
            ValidateCompatibility(world, inventory, progression, ability, requirements);
            if (dimensions is not null)
            {
                try
                {
                    // Checks the archive against the expected world, owner actor, game pack and
                    // content. Its failure is reported as Content, not Data.
                    dimensions.ValidateRestoreContract(
                        requirements.ExpectedWorld,
                        requirements.ExpectedOwner.ActorId,
                        requirements.ExpectedGamePackId,
                        requirements.ExpectedGamePackVersion,
                        requirements.ExpectedPackSetHash,
                        requirements.Content);
                }
                catch (WorldSaveException exception)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Content,
                        "Dimension archive content is incompatible.",
                        exception);
                }
                // The owner's ability row supplies the shared pose. The helper returns null when
                // no row matches and throws InvalidOperationException when two rows share the
                // owner id.
                var ownerPose = FindSingleActorOrDefault(
                    ability.Actors,
                    manifest.Owner.ActorId)?.OwnerPosition;
                // Only the position is compared. An owner row without OwnerPosition fails here, so
                // a dimension-aware generation always carries an owner pose.
                if (!ownerPose.HasValue || !ownerPose.Value.Equals(dimensions.ActivePoint.Position))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Dimension active pose does not match the shared owner pose.");
                }
                // Each dimension snapshot's world image is checked against the one shared
                // progression, ability and inventory, so crops and actor references in every
                // dimension must resolve in the shared bundles.
                foreach (var placeholder in dimensions.Dimensions)
                {
                    var dimensionWorld = placeholder.CopyWorldImage();
                    ValidateSupplementalContent(
                        dimensionWorld,
                        progression,
                        ability,
                        requirements);
                    ValidateActorReferences(
                        manifest,
                        bindings,
                        dimensionWorld,
                        inventory,
                        progression,
                        ability,
                        requirements,
                        allowInitialPendingOwner);
                }
            }
            // These checks run once more for the active world even when it was already covered by
            // the dimension loop.
            ValidateInventoryContent(inventory, requirements.Content);
            ValidateSupplementalContent(world, progression, ability, requirements);
            // Formula drafts, statuses and cooldowns must agree across the whole ability graph.
            ValidateAbilityFormulaReferences(ability);
            // The flag doubles as "initial": an initial generation may hold a template checkpoint
            // but no accepted placements.
            ValidateTemplates(world, inventory, progression, ability, bindings, requirements, allowInitialPendingOwner);
            // Agents are ability rows with an AgentPosition, taken in row order.
            var admittedAgents = ExtractAdmittedAgents(ability.Actors);
            // Only rows with creature, agent or owner-position data trigger the owner-scope and
            // join checks; the two persistence checks throw InvalidOperationException, which is
            // mapped to Identity and Data failures.
            if (HasExtendedActorMetadata(ability.Actors))
            {
                try { CreatureAbilityPersistence.ValidateOwnerScope(
                    ability,
                    manifest.Owner.ActorId,
                    admittedAgents); }
                catch (InvalidOperationException) { throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "Creature mappings do not match the admitted owner scope."); }
                // An actor known to the identity directory for this world is a player, and a
                // player may be neither a creature nor an agent.
                foreach (var actor in ability.Actors)
                {
                    if (actor.Creature is not null &&
                        requirements.IdentityDirectory.TryGet(
                            requirements.ExpectedWorld,
                            actor.Actor,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Identity,
                            "A player identity cannot be restored as a creature.");
                    }
                    if (actor.AgentPosition.HasValue &&
                        requirements.IdentityDirectory.TryGet(
                            requirements.ExpectedWorld,
                            actor.Actor,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Identity,
                            "A player identity cannot be an offline agent.");
                    }
                }
                try { CreatureAbilityPersistence.ValidateAgentJoins(
                    ability,
                    inventory,
                    progression,
                    manifest.Owner.ActorId,
                    admittedAgents); }
                catch (InvalidOperationException) { throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Admitted agents do not satisfy inventory and progression joins."); }
            }
            // Covers the active world's crop owners; the dimension loop covered the rest.
            ValidateActorReferences(
                manifest,
                bindings,
                world,
                inventory,
                progression,
                ability,
                requirements,
                allowInitialPendingOwner);
            // Fails when parked state exists in an initial generation or in one without dimension
            // state.
            ValidateParked(dimensions, inventory, progression, ability, bindings, requirements, allowInitialPendingOwner);
            // The has-checkpoint flags record only whether each optional ability checkpoint is
            // non-null, which is all that the retention checks in ValidateAdvancement compare.
            return new ValidatedCandidate(
                manifest,
                candidate.ManifestHash,
                manifestBytes,
                receiptBytes,
                ability.Projectiles is not null,
                ability.Attachments is not null,
                ability.Drops is not null,
                admittedAgents,
                ability.Templates,
                HasAnyOwnerPosition(ability.Actors),
                dimensions,
                ability,
                hasWorkstationCheckpoint: ability.Workstations is not null,
                hasStructureCheckpoint: ability.Structures is not null);
        }
        /// <summary>
        /// Ordinary advancement may change only the active dimension's payload. Both generations
        /// must agree on being dimension-aware, on the active dimension, on the return point, and
        /// on the count, order, identity and provenance of dimensions.
        /// </summary>
        private static void ValidateDimensionAdvancement(
            WorldDimensionSaveImage? previous,
            WorldDimensionSaveImage? next)
        {
            // Catches a generation gaining or losing dimension state: one side null and the other
            // not.
            if ((previous is null) != (next is null))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Ordinary advancement cannot convert or discard dimension state.");
            }
            // Both null means plain worlds, with nothing further to compare.
            if (previous is null)
            {
                return;
            }
            // Equals on ReturnPoint treats two absent return points as equal and compares present
            // ones by value.
            if (previous.ActivePoint.Dimension != next!.ActivePoint.Dimension ||
                !Equals(previous.ReturnPoint, next.ReturnPoint) ||
                previous.Dimensions.Count != next.Dimensions.Count)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Dimension travel requires a separate authorized transaction.");
            }
            // Dimensions are paired by index, so reordering the same dimensions fails as
            // replacement.
            for (var index = 0; index < previous.Dimensions.Count; index++)
            {
                var before = previous.Dimensions[index];
                var after = next.Dimensions[index];
                if (before.Dimension != after.Dimension)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Ordinary advancement cannot replace dimension identities.");
                }
                // The active dimension is exempt from the payload test; for example, with active
                // dimension A, a changed hash for A passes but a changed hash for B fails.
                if (before.Dimension != previous.ActivePoint.Dimension &&
                    before.PayloadHash != after.PayloadHash)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Ordinary advancement cannot mutate inactive dimension state.");
                }
                // Provenance must match for every dimension, the active one included, and a
                // mismatch is classed as Content.
                if (before.GenerationProvenance != after.GenerationProvenance)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Content,
                        "Ordinary advancement cannot change dimension provenance.");
                }
            }
        }
        /// <summary>
        /// Accepts a move from the source to the destination dimension named in the authorization.
        /// The portal must be declared in content and in the active packs with matching endpoints,
        /// the actor must stand within its activation radius, and the candidate's active pose must
        /// equal the portal's spawn pose. Dimension identities and provenance are fixed, and only
        /// the source dimension's payload may change.
        /// </summary>
        private static void ValidateAuthorizedDimensionTravel(
            WorldDimensionSaveImage? previous,
            WorldDimensionSaveImage? next,
            DimensionTravelAuthorization travel,
            OfflineGenerationPreflightRequirements requirements)
        {
            // Travel needs dimension state on both sides; a plain world cannot travel.
            if (previous is null || next is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Authorized travel requires dimension-aware generations.");
            }
            if (previous.Dimensions.Count != next.Dimensions.Count)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Dimension travel cannot add or remove dimensions.");
            }
            // The handle is filled by TryResolve; the declaration is only read after a successful
            // resolve, because of the short-circuit.
            var handle = default(ContentHandle);
            if (!requirements.Content.TryResolve(travel.PortalKey, ref handle) ||
                requirements.Content.GetDeclaration(handle).Kind != ContentKind.WorldPortal)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    $"Portal '{travel.PortalKey}' is not registered as a portal declaration.");
            }
            // The portal's geometry is taken from the active packs, not from the authorization;
            // the authorization is then checked against it.
            if (!requirements.ActiveWorldPacks.TryGetPortal(travel.PortalKey, out var portal))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    $"Portal '{travel.PortalKey}' is not registered in active packs.");
            }
            if (portal.SourceDimension != travel.SourceDimension ||
                portal.DestinationDimension != travel.DestinationDimension)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    "Portal source and destination dimensions do not match authorization.");
            }
            // Ties the authorization to the real generations: the predecessor must be in the
            // source dimension and the candidate in the destination.
            if (previous.ActivePoint.Dimension != travel.SourceDimension)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Predecessor active dimension does not match travel source dimension.");
            }
            if (next.ActivePoint.Dimension != travel.DestinationDimension)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Candidate active dimension does not match travel destination dimension.");
            }
            var dx = travel.ActorSourcePosition.X - portal.SourcePosition.X;
            var dy = travel.ActorSourcePosition.Y - portal.SourcePosition.Y;
            var dz = travel.ActorSourcePosition.Z - portal.SourcePosition.Z;
            // Tolerate tiny floating-point drift at the exact activation boundary.
            const double travelBoundaryTolerance = 1e-4;
            // Squared distances are compared, so the tolerance is added to the squared radius. For
            // radius 2 the limit is 4.0001; an actor offset (2, 0.005, 0) gives 4.000025 and
            // passes, while (2, 0.02, 0) gives 4.0004 and fails.
            if (dx * dx + dy * dy + dz * dz >
                portal.ActivationRadius * portal.ActivationRadius + travelBoundaryTolerance)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Actor source position is outside portal activation radius.");
            }
            // Positions must be exactly equal; only yaw gets the tolerance, applied as an absolute
            // difference.
            if (!portal.TargetSpawnPosition.Equals(travel.TargetSpawnPosition) ||
                Math.Abs(portal.TargetSpawnYaw - travel.TargetSpawnYaw) > travelBoundaryTolerance)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Authorized target pose does not match portal destination pose.");
            }
            // Only the position is compared against the dimension's active point, and the yaw is
            // compared by the same absolute tolerance.
            if (!next.ActivePoint.Position.Equals(travel.TargetSpawnPosition) ||
                Math.Abs(next.ActivePoint.Yaw - travel.TargetSpawnYaw) > travelBoundaryTolerance)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Candidate active pose does not match authorized target pose.");
            }
            // The destination must already exist in both archives; travel cannot create a
            // dimension.
            if (!ContainsDimension(previous.Dimensions, travel.DestinationDimension) ||
                !ContainsDimension(next.Dimensions, travel.DestinationDimension))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Destination dimension does not exist in the archive.");
            }
            // A return point is optional; when present it must name a dimension in the candidate.
            if (next.ReturnPoint.HasValue &&
                !ContainsDimension(next.Dimensions, next.ReturnPoint.Value.Dimension))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Return point references an absent dimension.");
            }
            for (var index = 0; index < previous.Dimensions.Count; index++)
            {
                var before = previous.Dimensions[index];
                var after = next.Dimensions[index];
                if (before.Dimension != after.Dimension)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Dimension travel cannot replace dimension identities.");
                }
                if (before.GenerationProvenance != after.GenerationProvenance)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Content,
                        "Dimension travel cannot change dimension provenance.");
                }
                // Only the source dimension may change its payload, as it is left behind; the
                // destination's payload must match too, like every other dimension's. Payload
                // hashes are compared, not contents.
                if (before.Dimension != travel.SourceDimension &&
                    before.PayloadHash != after.PayloadHash)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Dimension travel cannot mutate unrelated inactive dimension state.");
                }
            }
        }

        /// <summary>
        /// Checks the active template checkpoint of one generation. It requires the catalog and
        /// layout, checks policy and cross-bundle joins, forbids accepted placements when initial,
        /// keeps every cursor actor and placement id within allocator coverage, keeps placement ids
        /// off player reservations, and requires each receipt's creative flag to match the expected
        /// world mode.
        /// </summary>
        private static void ValidateTemplates(
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            WorldActorBindings bindings,
            OfflineGenerationPreflightRequirements requirements,
            bool initial)
        {
            var templates = ability.Templates;
            // A generation without templates needs no catalog at all.
            if (templates is null)
            {
                return;
            }
            if (requirements.TemplateCatalog is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    "Template checkpoint requires a trusted frozen policy catalog and grid.");
            }
            try
            {
                templates.ValidatePolicy(requirements.TemplateCatalog, requirements.TemplateLayout);
            }
            catch (ArgumentException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    "Template checkpoint violates frozen content/policy/grid.",
                    exception);
            }
            // A cursor-only checkpoint is allowed in an initial generation, but any receipt fails
            // it.
            if (initial && templates.Receipts.Count != 0)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Initial pending-owner generation cannot contain accepted template placements.");
            }
            try
            {
                // The joins test reads all four images, so templates are checked against the same
                // world image used elsewhere.
                VoxelTemplatePersistence.ValidateJoins(ability, inventory, progression, world);
            }
            catch (InvalidOperationException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "Template checkpoint violates coordinated entity joins.",
                    exception);
            }
            foreach (var actor in templates.Sequences.Keys)
            {
                ValidateAllocatorCoverage(actor, requirements);
            }
            // Players are gathered from the bindings and also checked through the directory, so an
            // id bound in the generation or reserved in the directory both count as player ids.
            var players = new HashSet<EntityId>(bindings.Bindings.Count);
            for (var index = 0; index < bindings.Bindings.Count; index++)
            {
                players.Add(bindings.Bindings[index].ActorId);
            }
            foreach (var receipt in templates.Receipts)
            {
                ValidateAllocatorCoverage(receipt.Id, requirements);
                if (players.Contains(receipt.Id) ||
                    requirements.IdentityDirectory.TryGet(
                        requirements.ExpectedWorld,
                        receipt.Id,
                        out _))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Identity,
                        "Template instance aliases a player reservation.");
                }
                // With the world in Creative mode, every receipt must be Creative; in any other
                // mode none may be.
                if (receipt.Creative != (requirements.ExpectedMode == WorldGameplayMode.Creative))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Template receipt mode differs from its world.");
                }
            }
        }
        /// <summary>
        /// Checks the parked checkpoint, which holds state for dimensions other than the active
        /// one. Parked entity ids must stay within allocator coverage and must not collide with
        /// inventory, equipment, progression or binding owners, or with directory players. Each
        /// parked dimension must be an inactive dimension of this archive, and its templates must
        /// pass policy, mode and crop-owner checks.
        /// </summary>
        private static void ValidateParked(
            WorldDimensionSaveImage? dimensions,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            WorldActorBindings bindings,
            OfflineGenerationPreflightRequirements requirements,
            bool initial)
        {
            var parked = ability.Parked;
            if (parked is null)
            {
                return;
            }
            // Parked state exists only after travel, so it is rejected for initial and plain-world
            // generations.
            if (initial || dimensions is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Parked dimensions require a world that has travelled.");
            }
            // Only inventory, equipment, progression and binding owners are collected here;
            // ability actors, crop owners and attachments are not part of this set.
            var worldIds = new HashSet<EntityId>();
            foreach (var row in inventory.Inventories)
            {
                worldIds.Add(row.Owner);
            }
            foreach (var row in inventory.Equipments)
            {
                worldIds.Add(row.Owner);
            }
            foreach (var row in progression.Progressions)
            {
                worldIds.Add(row.Owner);
            }
            foreach (var row in bindings.Bindings)
            {
                worldIds.Add(row.ActorId);
            }
            foreach (var entityId in parked.EntityIds)
            {
                ValidateAllocatorCoverage(entityId, requirements);
                if (worldIds.Contains(entityId) ||
                    requirements.IdentityDirectory.TryGet(
                        requirements.ExpectedWorld,
                        entityId,
                        out _))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Identity,
                        "A parked entity collides with a world entity.");
                }
            }
            // Each parked dimension must be present in the archive and must not be the active one.
            foreach (var state in parked.Dimensions)
            {
                if (state.Dimension == dimensions.ActivePoint.Dimension ||
                    !ContainsDimension(dimensions.Dimensions, state.Dimension))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A parked dimension must be another dimension of this world.");
                }
                // Parked templates get the policy and mode checks but not the joins or allocator
                // checks used for the active checkpoint.
                if (state.Templates is not null)
                {
                    if (requirements.TemplateCatalog is null)
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A parked template checkpoint requires a trusted frozen policy catalog and grid.");
                    }
                    try
                    {
                        state.Templates.ValidatePolicy(
                            requirements.TemplateCatalog,
                            requirements.TemplateLayout);
                    }
                    catch (ArgumentException exception)
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "Parked templates violate frozen content/policy/grid.",
                            exception);
                    }
                    foreach (var receipt in state.Templates.Receipts)
                    {
                        if (receipt.Creative != (requirements.ExpectedMode == WorldGameplayMode.Creative))
                        {
                            throw Failure(
                                OfflineGenerationPreflightError.Data,
                                "A parked template receipt's mode differs from its world.");
                        }
                    }
                    // Finds the snapshot for this parked dimension and decodes its world image to
                    // collect crop owners.
                    foreach (var placeholder in dimensions.Dimensions)
                    {
                        if (placeholder.Dimension != state.Dimension)
                        {
                            continue;
                        }
                        // A parked placement id equal to a crop owner in the same dimension is
                        // rejected; other dimensions' crops are not consulted.
                        var parkedCrops = new HashSet<EntityId>();
                        foreach (var crop in placeholder.CopyWorldImage().Crops)
                        {
                            parkedCrops.Add(crop.Owner);
                        }
                        foreach (var receipt in state.Templates.Receipts)
                        {
                            if (parkedCrops.Contains(receipt.Id))
                            {
                                throw Failure(
                                    OfflineGenerationPreflightError.Identity,
                                    "A parked template aliases a crop owner of its dimension.");
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For ordinary advancement the parked checkpoint is compared by its encoding: both absent
        /// passes, one absent fails, and two present ones must encode to identical bytes.
        /// </summary>
        private static void ValidateParkedAdvancement(
            WorldParkedDimensionCheckpoint? before,
            WorldParkedDimensionCheckpoint? after)
        {
            if (before is null && after is null)
            {
                return;
            }
            if (before is null || after is null
                || !SameBytes(WorldParkedDimensionCheckpointCodec.Encode(before), WorldParkedDimensionCheckpointCodec.Encode(after)))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Ordinary advancement cannot change or discard parked dimensions.");
            }
        }

        /// <summary>
        /// Checks parked state across authorized travel. The candidate must park the dimension it
        /// leaves, keeping its attachments, drops and templates. Whatever was parked for the
        /// destination must come back into the active checkpoints byte-for-byte, with no parked
        /// projectile lost by count. Every other parked dimension must be unchanged, and nothing
        /// else may be added.
        /// </summary>
        private static void ValidateParkedTravel(
            AbilitySaveImage before,
            AbilitySaveImage after,
            DimensionTravelAuthorization travel)
        {
            // After this check after.Parked is non-null, and left is the newly parked entry for
            // the source dimension.
            if (after.Parked is null
                || !after.Parked.TryGet(travel.SourceDimension, out var left))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Travel must park the dimension it leaves.");
            }
            // Attachments and drops that were active before travel must appear in the parked
            // entry; && binds tighter than ||, so each checkpoint is tested on its own.
            if (before.Attachments is not null && left.Attachments is null
                || before.Drops is not null && left.Drops is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Travel cannot discard what stays in the dimension it leaves.");
            }
            // Templates leaving with the source dimension obey the same no-rewrite and no-rewind
            // rules as ordinary advancement.
            ValidateTemplateAdvancement(before.Templates, left.Templates);
            // Counts predecessor parked entries other than the destination; each must survive
            // unchanged, and the total is checked after the loop.
            var unchanged = 0;
            if (before.Parked is not null)
            {
                foreach (var state in before.Parked.Dimensions)
                {
                    // The destination's parked entry is consumed by travel: it is compared against
                    // the candidate's active checkpoints and not counted.
                    if (state.Dimension == travel.DestinationDimension)
                    {
                        // Each parked checkpoint that exists must equal the corresponding active
                        // checkpoint after encoding; a parked checkpoint that is absent imposes
                        // nothing.
                        if (state.Drops is not null && (after.Drops is null
                            || !SameBytes(
                                DroppedItemCheckpointCodec.Encode(state.Drops),
                                DroppedItemCheckpointCodec.Encode(after.Drops)))
                            || state.Attachments is not null && (after.Attachments is null
                                || !SameBytes(
                                    SurfaceAttachmentCheckpointCodec.Encode(state.Attachments),
                                    SurfaceAttachmentCheckpointCodec.Encode(after.Attachments)))
                            || state.Templates is not null && (after.Templates is null
                                || !SameBytes(
                                    VoxelTemplateCheckpointCodec.Encode(state.Templates),
                                    VoxelTemplateCheckpointCodec.Encode(after.Templates))))
                        {
                            throw Failure(
                                OfflineGenerationPreflightError.Data,
                                "Travel must bring back what was parked in the dimension it enters.");
                        }
                        // Projectiles are compared by count only, and only when the parked entry
                        // had at least one.
                        if (state.Projectiles is not null
                            && state.Projectiles.Projectiles.Count > 0
                            && (after.Projectiles is null
                                || after.Projectiles.Projectiles.Count
                                    != state.Projectiles.Projectiles.Count))
                        {
                            throw Failure(
                                OfflineGenerationPreflightError.Data,
                                "Travel cannot discard parked projectiles.");
                        }
                        continue;
                    }
                    unchanged++;
                    // Each entry is wrapped in a one-entry checkpoint so the same encoder compares
                    // a single dimension's parked state.
                    if (!after.Parked.TryGet(state.Dimension, out var right)
                        || !SameBytes(
                            WorldParkedDimensionCheckpointCodec.Encode(
                                new WorldParkedDimensionCheckpoint([state])),
                            WorldParkedDimensionCheckpointCodec.Encode(
                                new WorldParkedDimensionCheckpoint([right]))))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "Travel cannot change other parked dimensions.");
                    }
                }
            }
            // Example: predecessor parks B and C, travel goes A to B. B is consumed, C is
            // unchanged, so the candidate must park exactly two dimensions, A and C. Keeping B
            // parked gives three and fails.
            if (after.Parked.Dimensions.Count != unchanged + 1)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "Travel parks only the dimension it leaves.");
            }
        }

        /// <summary>
        /// Compares lengths, then every byte in order; two empty arrays are equal.
        /// </summary>
        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            for (var index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Template history may only grow. Every predecessor receipt must survive with identical
        /// fields and costs, no cursor may move back, and a new receipt for an actor with an
        /// existing cursor must have a sequence above it. If there was no predecessor checkpoint,
        /// any candidate passes.
        /// </summary>
        private static void ValidateTemplateAdvancement(
            VoxelTemplateCheckpoint? before,
            VoxelTemplateCheckpoint? after)
        {
            if (before is null)
            {
                return;
            }
            if (after is null)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A generation cannot discard its template checkpoint.");
            }
            // Dictionary.Add throws ArgumentException if two candidate receipts share an id.
            var candidateReceipts = new Dictionary<EntityId, TemplatePlacementReceipt>(after.Receipts.Count);
            for (var index = 0; index < after.Receipts.Count; index++)
            {
                var receipt = after.Receipts[index];
                candidateReceipts.Add(receipt.Id, receipt);
            }
            // New receipts in the candidate are allowed here; this loop only proves the old ones
            // were kept exactly.
            for (var index = 0; index < before.Receipts.Count; index++)
            {
                var predecessor = before.Receipts[index];
                if (!candidateReceipts.TryGetValue(predecessor.Id, out var replacement) ||
                    replacement.Actor != predecessor.Actor ||
                    replacement.Sequence != predecessor.Sequence ||
                    replacement.Profile != predecessor.Profile ||
                    replacement.Item != predecessor.Item ||
                    replacement.Anchor != predecessor.Anchor ||
                    replacement.QuarterTurns != predecessor.QuarterTurns ||
                    replacement.Creative != predecessor.Creative ||
                    HasDifferentCosts(predecessor.Costs, replacement.Costs))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A generation cannot remove or rewrite a template receipt.");
                }
            }
            // A missing cursor counts as rewinding; an equal or higher value passes.
            foreach (var predecessor in before.Sequences)
            {
                if (!after.Sequences.TryGetValue(predecessor.Key, out var candidate) ||
                    candidate < predecessor.Value)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A generation cannot rewind a template cursor.");
                }
            }
            var predecessorInstances = new HashSet<EntityId>(before.Receipts.Count);
            for (var index = 0; index < before.Receipts.Count; index++)
            {
                predecessorInstances.Add(before.Receipts[index].Id);
            }
            for (var index = 0; index < after.Receipts.Count; index++)
            {
                var candidateReceipt = after.Receipts[index];
                if (predecessorInstances.Contains(candidateReceipt.Id))
                {
                    continue;
                }
                // Example: the predecessor cursor for an actor is 3. A new receipt with sequence 3
                // fails, 4 passes. An actor with no predecessor cursor may use any sequence.
                if (before.Sequences.TryGetValue(candidateReceipt.Actor, out var previous) &&
                    candidateReceipt.Sequence <= previous)
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A generation cannot insert historical template receipts.");
                }
            }
        }
        /// <summary>
        /// Only null checks; every entry point calls this first.
        /// </summary>
        private static void ValidateArguments(
            IdentityAwareGenerationCandidate? candidate,
            OfflineGenerationPreflightRequirements? requirements)
        {
            if (candidate is null)
            {
                throw new ArgumentNullException(nameof(candidate));
            }
            if (requirements is null)
            {
                throw new ArgumentNullException(nameof(requirements));
            }
        }
        /// <summary>
        /// Checks the trusted inputs against each other before any candidate data is read. The
        /// allocator must belong to the expected world and lineage, the active packs must match the
        /// expected frozen activation, and an authorized portal must be registered.
        /// </summary>
        private static void ValidateRequirements(OfflineGenerationPreflightRequirements requirements)
        {
            var allocator = requirements.CurrentAllocator;
            if (allocator.WorldId != requirements.ExpectedWorld
                || allocator.DurableLineage != requirements.ExpectedDurableLineage)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "The CURRENT allocator does not match the trusted world and durable lineage.");
            }
            var active = requirements.ActiveWorldPacks;
            // ReferenceEquals requires the packs to hold the very registry instance passed as
            // Content, not merely an equal one.
            if (!ReferenceEquals(active.Content, requirements.Content)
                || active.RootManifest.Id != requirements.ExpectedGamePackId
                || active.RootManifest.Version != requirements.ExpectedGamePackVersion
                || active.PackSetHash != requirements.ExpectedPackSetHash)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    "The supplied content registry and active WorldPack set are not the expected frozen activation.");
            }
            if (requirements.TravelAuthorization is not null &&
                !requirements.ActiveWorldPacks.TryGetPortal(
                    requirements.TravelAuthorization.PortalKey,
                    out _))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    $"Authorized portal '{requirements.TravelAuthorization.PortalKey}' is not registered.");
            }
        }
        /// <summary>
        /// The fence must be valid and belong to the expected world and lineage; anchoring to a
        /// specific manifest is checked later by ValidateFenceAnchor.
        /// </summary>
        private static void ValidateFenceShape(
            WorldCommitFence fence,
            OfflineGenerationPreflightRequirements requirements)
        {
            if (!fence.IsValid
                || fence.WorldId != requirements.ExpectedWorld
                || fence.DurableLineage != requirements.ExpectedDurableLineage)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Fence,
                    "A valid CURRENT fence for the trusted world and durable lineage is required.");
            }
        }
        /// <summary>
        /// Binds the retained manifest bytes to the candidate: exact length, then hash, then
        /// decode, then field-by-field agreement with the candidate's own manifest object.
        /// </summary>
        private static IdentityAwareGenerationManifest DecodeAndBindManifest(
            IdentityAwareGenerationCandidate candidate,
            byte[]? manifestBytes)
        {
            // The manifest encoding has a fixed size, so any other length, or null, fails before
            // hashing.
            if (manifestBytes is null || manifestBytes.Length != 337)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The candidate does not retain an exact identity-aware manifest snapshot.");
            }
            // Hashing before decoding means the decoder only sees bytes matching the hash the
            // fence and receipts are keyed on.
            if (Hash256.Compute(manifestBytes) != candidate.ManifestHash)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The retained manifest bytes do not match the candidate manifest hash.");
            }
            IdentityAwareGenerationManifest manifest;
            try
            {
                manifest = IdentityAwareGenerationCodec.Decode(manifestBytes);
            }
            catch (IdentityAwareGenerationException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The retained identity-aware manifest is invalid.",
                    exception);
            }
            // The candidate's separate manifest object must agree with what the bytes decode to,
            // so later code may use either.
            if (!ManifestEquals(manifest, candidate.Manifest))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The retained manifest bytes do not decode to the candidate manifest metadata.");
            }
            return manifest;
        }
        /// <summary>
        /// The owner is compared as a whole reference, not by actor id alone.
        /// </summary>
        private static void ValidateExpectedIdentity(
            IdentityAwareGenerationManifest manifest,
            OfflineGenerationPreflightRequirements requirements)
        {
            if (manifest.WorldId != requirements.ExpectedWorld
                || manifest.Mode != requirements.ExpectedMode
                || manifest.Owner != requirements.ExpectedOwner
                || manifest.DurableSecurityLineage != requirements.ExpectedDurableLineage)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "The candidate does not match the trusted world, mode, complete owner, or durable lineage.");
            }
        }
        /// <summary>
        /// The owner reservation must exist in the directory, refer to the expected owner and
        /// principal, and be PendingOwnerState for an initial generation or Active otherwise; no
        /// other lifecycle passes.
        /// </summary>
        private static void ValidateOwnerDirectory(
            OfflineGenerationPreflightRequirements requirements,
            bool allowInitialPendingOwner)
        {
            if (!requirements.IdentityDirectory.TryGet(
                    requirements.ExpectedOwner.ReservationId,
                    out var owner)
                || owner.Reference != requirements.ExpectedOwner
                || owner.Principal != requirements.VerifiedPrincipal
                || owner.Lifecycle != (allowInitialPendingOwner
                    ? PlayerBindingLifecycle.PendingOwnerState
                    : PlayerBindingLifecycle.Active))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "The trusted owner reservation, lifecycle, and verified principal do not match CURRENT identity state.");
            }
        }
        private static byte[] CopyAndValidateBundle(
            IdentityAwareGenerationCandidate candidate,
            IdentityAwareBundleDescriptor descriptor,
            IdentityAwareBundleKind kind)
        {
            var bytes = candidate.CopyBundle(kind);
            // The descriptor length is unsigned, so the array's long length is cast before the
            // comparison.
            if (bytes is null || (ulong)bytes.LongLength != descriptor.EncodedLength
                || Hash256.Compute(bytes) != descriptor.Hash)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A copied candidate bundle does not match its manifest descriptor.");
            }
            return bytes;
        }
        /// <summary>
        /// Verifies the binding bytes against the manifest, then checks they decode to the same
        /// metadata the candidate carries.
        /// </summary>
        private static WorldActorBindings DecodeAndBindActorBindings(
            IdentityAwareGenerationCandidate candidate,
            IdentityAwareGenerationManifest manifest,
            byte[] bytes)
        {
            WorldActorBindings bindings;
            try
            {
                bindings = IdentityAwareGenerationVerifier.VerifyOfflineBindings(manifest, bytes);
            }
            catch (IdentityAwareGenerationException exception)
            {
                // An unsupported schema is classed as Content; every other verifier error is Data.
                throw Failure(
                    exception.Error == IdentityAwareGenerationError.UnsupportedSchema
                        ? OfflineGenerationPreflightError.Content
                        : OfflineGenerationPreflightError.Data,
                    "The offline actor bindings are invalid or do not match the manifest.",
                    exception);
            }
            // Comparison is order-sensitive, so the same bindings in another order fail.
            if (!BindingsEqual(bindings, candidate.Bindings))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The copied binding bytes do not decode to the candidate binding metadata.");
            }
            return bindings;
        }
        /// <summary>
        /// Each decode wrapper maps only its codec's own exception type to a Data failure; any
        /// other exception passes through.
        /// </summary>
        private static WorldSaveImage DecodeWorld(byte[] bytes)
        {
            try { return WorldSaveCodec.Decode(bytes); }
            catch (WorldSaveException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The world bundle is invalid.",
                    exception);
            }
        }
        private static InventorySaveImage DecodeInventory(byte[] bytes)
        {
            try { return InventorySaveCodec.Decode(bytes); }
            catch (InventorySaveException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The inventory bundle is invalid.",
                    exception);
            }
        }
        private static ProgressionSaveImage DecodeProgression(byte[] bytes)
        {
            try { return ProgressionSaveCodec.Decode(bytes); }
            catch (ProgressionSaveException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The progression bundle is invalid.",
                    exception);
            }
        }
        private static AbilitySaveImage DecodeAbility(byte[] bytes)
        {
            try { return AbilitySaveCodec.Decode(bytes); }
            catch (AbilitySaveException exception)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "The ability bundle is invalid.",
                    exception);
            }
        }
        /// <summary>
        /// Requires Save scope for the ability bundle, then checks all four bundle headers against
        /// the expected pack, version, pack set hash and content; any result other than None fails
        /// with Content.
        /// </summary>
        private static void ValidateCompatibility(
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            OfflineGenerationPreflightRequirements requirements)
        {
            if (ability.Header.Scope != AbilityPersistenceScope.Save)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Data,
                    "A world generation requires an ability bundle with Save persistence scope.");
            }
            // World headers at schema version 7 take the generation-aware check, which also gets
            // the expected world id; any other version is checked from its header alone.
            var worldCompatibility = world.Header.SchemaVersion == 7
                ? WorldSaveCompatibility.ValidateGenerationAware(
                    world,
                    requirements.ExpectedWorld,
                    requirements.ExpectedGamePackId,
                    requirements.ExpectedGamePackVersion,
                    requirements.ExpectedPackSetHash,
                    requirements.Content)
                : WorldSaveCompatibility.Validate(
                    world.Header,
                    requirements.ExpectedGamePackId,
                    requirements.ExpectedGamePackVersion,
                    requirements.ExpectedPackSetHash,
                    requirements.Content);
            // The tests short-circuit in order, so a failing world check stops the inventory,
            // progression and ability checks.
            if (worldCompatibility != WorldSaveCompatibilityError.None
                || InventorySaveCompatibility.Validate(
                    inventory.Header,
                    requirements.ExpectedGamePackId,
                    requirements.ExpectedGamePackVersion,
                    requirements.ExpectedPackSetHash,
                    requirements.Content) != InventorySaveCompatibilityError.None
                || ProgressionSaveCompatibility.Validate(
                    progression,
                    requirements.ExpectedGamePackId,
                    requirements.ExpectedGamePackVersion,
                    requirements.ExpectedPackSetHash,
                    requirements.Content) != ProgressionSaveCompatibilityError.None
                || AbilitySaveCompatibility.Validate(
                    ability,
                    requirements.ExpectedGamePackId,
                    requirements.ExpectedGamePackVersion,
                    requirements.ExpectedPackSetHash,
                    requirements.Content,
                    requirements.ActiveWorldPacks) != AbilitySaveCompatibilityError.None)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Content,
                    "One or more gameplay bundle headers or content references do not match the expected frozen activation.");
            }
        }
        /// <summary>
        /// Every non-empty inventory slot must hold an item-kind handle; equipment needs an
        /// item-kind type and, when it has a valid capability, a registered capability of any kind.
        /// </summary>
        private static void ValidateInventoryContent(
            InventorySaveImage inventory,
            FrozenContentRegistry content)
        {
            for (var rowIndex = 0; rowIndex < inventory.Inventories.Count; rowIndex++)
            {
                var row = inventory.Inventories[rowIndex];
                for (var slot = 0; slot < row.SlotCount; slot++)
                {
                    var stack = row.GetSlot(slot);
                    // Empty stacks are skipped, so their item handle is never resolved.
                    if (!stack.IsEmpty && !IsKind(content, stack.Item, ContentKind.Item))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "An inventory item handle is not registered as item content in the frozen activation.");
                    }
                }
            }
            for (var rowIndex = 0; rowIndex < inventory.Equipments.Count; rowIndex++)
            {
                var row = inventory.Equipments[rowIndex];
                for (var itemIndex = 0; itemIndex < row.Items.Count; itemIndex++)
                {
                    var item = row.Items[itemIndex];
                    if (!IsKind(content, item.ItemType, ContentKind.Item)
                        || item.Capability.IsValid && !IsRegistered(content, item.Capability))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "An equipment content handle is not registered with the required frozen content shape.");
                    }
                }
            }
        }
        /// <summary>
        /// Checks progression, ability and crop handles in one world image against both the
        /// registry and the active packs: each must be registered with the right kind and, where a
        /// pack lookup exists, active. Called once per dimension snapshot and once for the active
        /// world.
        /// </summary>
        private static void ValidateSupplementalContent(
            WorldSaveImage world,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            OfflineGenerationPreflightRequirements requirements)
        {
            var content = requirements.Content;
            var activeContent = requirements.ActiveWorldPacks;
            for (var rowIndex = 0; rowIndex < progression.Progressions.Count; rowIndex++)
            {
                var row = progression.Progressions[rowIndex];
                for (var entryIndex = 0; entryIndex < row.Masteries.Count; entryIndex++)
                {
                    var mastery = row.Masteries[entryIndex].Mastery;
                    // Being registered as a mastery is not enough; the active packs must also
                    // define it.
                    if (!IsKind(content, mastery, ContentKind.Mastery)
                        || !activeContent.TryGetMastery(
                            mastery,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A persisted mastery handle is not an active mastery in the frozen activation.");
                    }
                }
                for (var index = 0; index < row.Knowledge.Count; index++)
                {
                    var unlock = row.Knowledge[index];
                    if (!IsKind(content, unlock, ContentKind.KnowledgeUnlock)
                        || !activeContent.TryGetUnlock(
                            unlock,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A persisted knowledge handle is not an active knowledge unlock in the frozen activation.");
                    }
                }
                for (var index = 0; index < row.Titles.Count; index++)
                {
                    var unlock = row.Titles[index];
                    if (!IsKind(content, unlock, ContentKind.TitleUnlock)
                        || !activeContent.TryGetUnlock(
                            unlock,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A persisted title handle is not an active title unlock in the frozen activation.");
                    }
                }
            }
            for (var actorIndex = 0; actorIndex < ability.Actors.Count; actorIndex++)
            {
                var actor = ability.Actors[actorIndex];
                for (var formulaIndex = 0; formulaIndex < actor.Formulas.Count; formulaIndex++)
                {
                    var formula = actor.Formulas[formulaIndex];
                    for (var cellIndex = 0; cellIndex < formula.Cells.Count; cellIndex++)
                    {
                        var cell = formula.Cells[cellIndex];
                        if (!IsKind(content, cell.Piece, ContentKind.AbilityFormulaPiece)
                            || !activeContent.TryGetFormulaPiece(
                                cell.Piece,
                                out _))
                        {
                            throw Failure(
                                OfflineGenerationPreflightError.Content,
                                "A persisted formula cell does not reference an active formula piece in the frozen activation.");
                        }
                    }
                }
                for (var loadoutIndex = 0; loadoutIndex < actor.Loadouts.Count; loadoutIndex++)
                {
                    var loadout = actor.Loadouts[loadoutIndex];
                    // Only authored loadouts are checked, and only through the active packs; no
                    // kind test is made on the ability handle.
                    if (loadout.IsAuthored
                        && !activeContent.TryGetAbility(
                            loadout.AuthoredAbility,
                            out _))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A persisted authored loadout does not reference an active ability in the frozen activation.");
                    }
                }
            }
            for (var cropIndex = 0; cropIndex < world.Crops.Count; cropIndex++)
            {
                var crop = world.Crops[cropIndex];
                // Undefined enum values are data errors and are rejected before the handle rules
                // are applied.
                if (!Enum.IsDefined(typeof(CropStage), crop.Stage))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A persisted crop stage is invalid.");
                }
                if (!Enum.IsDefined(typeof(CropQuality), crop.Quality))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "A persisted crop quality is invalid.");
                }
                var hasCrop = crop.Crop.IsValid;
                // Stage and handle must agree: Empty with a valid handle fails, any other stage
                // without one fails, and a present handle must be an active crop.
                if (crop.Stage == CropStage.Empty && hasCrop ||
                    !hasCrop && crop.Stage != CropStage.Empty ||
                    hasCrop && (!IsKind(content, crop.Crop, ContentKind.Crop)
                        || !activeContent.TryGetCrop(crop.Crop, out _)))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Content,
                        "A persisted crop handle does not match its stage or an active crop definition in the frozen activation.");
                }
                // Care actions only need to be registered as Action kind; they are not looked up
                // in the active packs.
                foreach (var action in crop.AcceptedCareInStage)
                {
                    if (!IsKind(content, action, ContentKind.Action))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A persisted crop care handle is not registered as action content in the frozen activation.");
                    }
                }
            }
        }
        /// <summary>
        /// Makes formula state consistent across actors in three passes. Every draft id is
        /// registered once with its owner and revision. Every formula-sourced status must name that
        /// owner and revision. Every cooldown must name a draft owned by the actor holding it. The
        /// map is complete before the later passes run, so references may point to actors later in
        /// the list.
        /// </summary>
        private static void ValidateAbilityFormulaReferences(AbilitySaveImage ability)
        {
            // Keys are formula ids across all actors, so two actors with the same draft id fail.
            var drafts = new Dictionary<AbilityFormulaId, FormulaDraftReference>();
            for (var actorIndex = 0; actorIndex < ability.Actors.Count; actorIndex++)
            {
                var actor = ability.Actors[actorIndex];
                for (var formulaIndex = 0; formulaIndex < actor.Formulas.Count; formulaIndex++)
                {
                    var formula = actor.Formulas[formulaIndex];
                    if (!drafts.TryAdd(
                        formula.Id,
                        new FormulaDraftReference(actor.Actor, formula.Revision)))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "A formula draft identity is persisted more than once in the ability graph.");
                    }
                }
            }
            for (var actorIndex = 0; actorIndex < ability.Actors.Count; actorIndex++)
            {
                var actor = ability.Actors[actorIndex];
                for (var statusIndex = 0; statusIndex < actor.Statuses.Count; statusIndex++)
                {
                    var status = actor.Statuses[statusIndex];
                    // Authored invocations are skipped. A status may come from another actor's
                    // draft, as long as SourceActor is that draft's owner and the revision matches
                    // exactly.
                    if (!status.SourceInvocation.IsAuthored
                        && (!drafts.TryGetValue(
                                status.SourceInvocation.FormulaId,
                                out var reference)
                            || reference.Owner != status.SourceActor
                            || reference.Revision
                                != status.SourceInvocation.FormulaRevision))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "A formula-sourced status does not match a persisted draft owner and exact revision.");
                    }
                }
            }
            // Unlike statuses, cooldowns may only name drafts owned by the same actor.
            for (var actorIndex = 0; actorIndex < ability.Actors.Count; actorIndex++)
            {
                var actor = ability.Actors[actorIndex];
                for (var cooldownIndex = 0;
                     cooldownIndex < actor.FormulaCooldowns.Count;
                     cooldownIndex++)
                {
                    var formulaId = actor.FormulaCooldowns[cooldownIndex].FormulaId;
                    if (!drafts.TryGetValue(formulaId, out var reference)
                        || reference.Owner != actor.Actor)
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "A formula cooldown does not resolve to a draft owned by the containing ability actor.");
                    }
                }
            }
        }
        /// <summary>
        /// Only block-placement receipts with a block-change result are checked; their resulting
        /// voxel key must resolve to VoxelMaterial content. Other receipts pass untouched.
        /// </summary>
        private static void ValidateReceiptContent(
            CreativeWorldReceiptBundle receipts,
            FrozenContentRegistry content)
        {
            // One handle is reused by reference for every lookup; it is overwritten on each
            // resolve.
            var handle = default(ContentHandle);
            for (var index = 0; index < receipts.Receipts.Count; index++)
            {
                var receipt = receipts.Receipts[index];
                if (receipt.ResultKind == CreativeReceiptResultKind.BlockChange
                    && receipt.Operation == CreativeOperation.PlaceBlock)
                {
                    var facts = receipt.BlockResult;
                    if (!content.TryResolve(
                            facts.ResultingVoxelKey,
                            ref handle)
                        || content.GetDeclaration(handle).Kind != ContentKind.VoxelMaterial)
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Content,
                            "A retained block-placement receipt does not reference registered voxel content in the frozen activation.");
                    }
                }
            }
        }
        /// <summary>
        /// Checks every actor id in one world image. Each one must be within allocator coverage,
        /// and player actors must be bound and in an allowed lifecycle. Equipment, attachment and
        /// projectile owners need inventory rows, drop and attachment ids must not collide with
        /// actors, and the owner must have inventory, progression and ability rows.
        /// </summary>
        private static void ValidateActorReferences(
            IdentityAwareGenerationManifest manifest,
            WorldActorBindings bindings,
            WorldSaveImage world,
            InventorySaveImage inventory,
            ProgressionSaveImage progression,
            AbilitySaveImage ability,
            OfflineGenerationPreflightRequirements requirements,
            bool allowInitialPendingOwner)
        {
            var inventoryActors = new HashSet<EntityId>();
            var progressionActors = new HashSet<EntityId>();
            var abilityActors = new HashSet<EntityId>();
            var owner = manifest.Owner.ActorId;
            // The owner is validated even if it appears in no row; the final check then requires
            // the rows.
            ValidateOwnedActor(owner, bindings, requirements, allowInitialPendingOwner);
            for (var index = 0; index < inventory.Inventories.Count; index++)
            {
                var actor = inventory.Inventories[index].Owner;
                inventoryActors.Add(actor);
                ValidateOwnedActor(actor, bindings, requirements, allowInitialPendingOwner);
            }
            // Inventories are gathered first, so this test sees every inventory owner whatever the
            // row order.
            for (var index = 0; index < inventory.Equipments.Count; index++)
            {
                var actor = inventory.Equipments[index].Owner;
                if (!inventoryActors.Contains(actor))
                {
                    throw Failure(
                        OfflineGenerationPreflightError.Data,
                        "Every equipment owner must have an inventory row in the same generation.");
                }
                ValidateOwnedActor(actor, bindings, requirements, allowInitialPendingOwner);
            }
            for (var index = 0; index < progression.Progressions.Count; index++)
            {
                var actor = progression.Progressions[index].Owner;
                progressionActors.Add(actor);
                ValidateOwnedActor(actor, bindings, requirements, allowInitialPendingOwner);
            }
            for (var index = 0; index < ability.Actors.Count; index++)
            {
                var actor = ability.Actors[index].Actor;
                abilityActors.Add(actor);
                ValidateOwnedActor(actor, bindings, requirements, allowInitialPendingOwner);
                // Status sources only need allocator coverage; they are not required to be bound
                // or to have rows.
                for (var status = 0; status < ability.Actors[index].Statuses.Count; status++)
                {
                    var persisted = ability.Actors[index].Statuses[status];
                    ValidateAllocatorCoverage(persisted.SourceActor, requirements);
                }
            }
            // Drop ids are tested against every other id in the image. Add also returns false for
            // a repeated drop id, so two drops sharing an id fail too.
            if (ability.Drops is not null)
            {
                var worldIds = new HashSet<EntityId>(inventoryActors);
                worldIds.UnionWith(progressionActors);
                worldIds.UnionWith(abilityActors);
                foreach (var reservation in bindings.Bindings)
                {
                    worldIds.Add(reservation.ActorId);
                }
                foreach (var crop in world.Crops)
                {
                    worldIds.Add(crop.Owner);
                }
                if (ability.Attachments is not null)
                {
                    foreach (var attachment in ability.Attachments.Objects)
                    {
                        worldIds.Add(attachment.Id);
                    }
                }
                foreach (var item in ability.Drops.Items)
                {
                    ValidateAllocatorCoverage(item.Entity, requirements);
                    if (!worldIds.Add(item.Entity))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Identity,
                            "Drop ID collides with a world entity.");
                    }
                }
            }
            // Attachment cursor owners need inventory rows; attachment ids must not equal any
            // inventory, progression or ability actor, though unlike drops they are not tested
            // against bindings or crops.
            if (ability.Attachments is not null)
            {
                foreach (var actor in ability.Attachments.Sequences.Keys)
                {
                    if (!inventoryActors.Contains(actor))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "Attachment owners require inventory in the same generation.");
                    }
                }
                foreach (var attachment in ability.Attachments.Objects)
                {
                    ValidateAllocatorCoverage(attachment.Id, requirements);
                    if (inventoryActors.Contains(attachment.Id)
                        || progressionActors.Contains(attachment.Id)
                        || abilityActors.Contains(attachment.Id))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Identity,
                            "Attachment ID collides with a persisted actor.");
                    }
                }
            }
            if (ability.Projectiles is not null)
            {
                foreach (var use in ability.Projectiles.Uses)
                {
                    if (!inventoryActors.Contains(use.Owner))
                    {
                        throw Failure(
                            OfflineGenerationPreflightError.Data,
                            "Every projectile owner must have an inventory row in the same generation.");
                    }
                }
            }
            // Crop owners go through the same player checks as row owners.
            for (var index = 0; index < world.Crops.Count; index++)
            {
                ValidateOwnedActor(world.Crops[index].Owner, bindings, requirements, allowInitialPendingOwner);
            }
            var ownerReference = manifest.Owner;
            var ownerId = ownerReference.ActorId;
            if (!inventoryActors.Contains(ownerId)
                || !progressionActors.Contains(ownerId)
                || !abilityActors.Contains(ownerId))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "The offline owner must have explicit inventory, progression, and ability rows.");
            }
        }
        /// <summary>
        /// Every actor must be within allocator coverage. Actors the directory does not know for
        /// this world are non-player and need nothing else. A known player must be bound in the
        /// candidate and must be Active, or, when the pending owner is allowed, be the expected
        /// owner in PendingOwnerState.
        /// </summary>
        private static void ValidateOwnedActor(
            EntityId actor,
            WorldActorBindings bindings,
            OfflineGenerationPreflightRequirements requirements,
            bool allowInitialPendingOwner)
        {
            ValidateAllocatorCoverage(actor, requirements);
            if (!requirements.IdentityDirectory.TryGet(
                    requirements.ExpectedWorld,
                    actor,
                    out var owner))
            {
                return;
            }
            // The grouping is (not an allowed pending owner and not Active) or not bound. Example:
            // the expected owner pending during an initial check passes if bound; the same record
            // in a later generation fails; any unbound player fails.
            if ((!allowInitialPendingOwner
                    || owner.Reference != requirements.ExpectedOwner
                    || owner.Lifecycle != PlayerBindingLifecycle.PendingOwnerState)
                && owner.Lifecycle != PlayerBindingLifecycle.Active
                || !ContainsBinding(bindings, owner.Reference))
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "A player-owned actor reference is not Active and exactly bound in the candidate generation.");
            }
        }

        private static void ValidateAllocatorCoverage(
            EntityId actor,
            OfflineGenerationPreflightRequirements requirements)
        {
            // The high-water value itself is covered: with HighWater 100, id 100 passes and 101
            // fails; invalid ids always fail.
            if (!actor.IsValid || actor.Value > requirements.CurrentAllocator.HighWater)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Identity,
                    "A persisted entity reference is outside the CURRENT allocator high-water coverage.");
            }
        }
        /// <summary>
        /// The initial stream must be the generation-one stream the receipt validator accepts; its
        /// failures map to Content or Data by schema support.
        /// </summary>
        private static CreativeWorldReceiptBundle ValidateInitialReceipts(
            ValidatedCandidate candidate)
        {
            try
            {
                return CreativeWorldReceiptValidator.ValidateInitial(
                    candidate.ManifestBytes,
                    candidate.ReceiptBytes);
            }
            catch (CreativeOperationReceiptException exception)
            {
                throw MapReceiptBindingFailure(
                    "The initial generation does not contain a valid generation-one empty receipt stream.",
                    exception);
            }
        }
        /// <summary>
        /// Checks the candidate's receipt bytes against the fence and its manifest bytes.
        /// </summary>
        private static CreativeWorldReceiptBundle ValidateAtFenceReceipts(
            WorldCommitFence fence,
            ValidatedCandidate candidate)
        {
            try
            {
                return CreativeWorldReceiptValidator.ValidateAtFence(
                    fence,
                    candidate.ManifestBytes,
                    candidate.ReceiptBytes);
            }
            catch (CreativeOperationReceiptException exception)
            {
                throw MapReceiptBindingFailure(
                    "The fenced generation contains invalid or inconsistently bound receipt bytes.",
                    exception);
            }
        }
        /// <summary>
        /// Binds receipt bytes to the manifest only, without a fence; advancement uses this before
        /// the continuity check.
        /// </summary>
        private static CreativeWorldReceiptBundle ValidateReceiptBinding(
            ValidatedCandidate candidate)
        {
            try
            {
                return CreativeWorldReceiptValidator.ValidateManifestBinding(
                    candidate.ManifestBytes,
                    candidate.ReceiptBytes);
            }
            catch (CreativeOperationReceiptException exception)
            {
                throw MapReceiptBindingFailure(
                    "The candidate receipt bytes are invalid or do not match the candidate identity.",
                    exception);
            }
        }
        /// <summary>
        /// Shared by the three receipt helpers; unsupported schema becomes Content, anything else
        /// Data, and the receipt exception is kept as the inner exception.
        /// </summary>
        private static OfflineGenerationPreflightException MapReceiptBindingFailure(
            string message,
            CreativeOperationReceiptException exception)
        {
            return Failure(
                exception.Error == CreativeOperationReceiptError.UnsupportedSchema
                    ? OfflineGenerationPreflightError.Content
                    : OfflineGenerationPreflightError.Data,
                message,
                exception);
        }
        /// <summary>
        /// Anchors a validated generation to the fence: its manifest hash and generation must be
        /// the committed ones, and world and lineage are compared against the decoded manifest too.
        /// </summary>
        private static void ValidateFenceAnchor(
            WorldCommitFence fence,
            ValidatedCandidate candidate)
        {
            if (fence.ManifestHash != candidate.ManifestHash
                || fence.CommittedGeneration != candidate.Manifest.Generation
                || fence.WorldId != candidate.Manifest.WorldId
                || fence.DurableLineage != candidate.Manifest.DurableSecurityLineage)
            {
                throw Failure(
                    OfflineGenerationPreflightError.Fence,
                    "The exact candidate manifest bytes do not match the CURRENT commit fence.");
            }
        }
        /// <summary>
        /// Linear search by full reservation equality, so a matching actor id with a different
        /// reservation does not count.
        /// </summary>
        private static bool ContainsBinding(
            WorldActorBindings bindings,
            ActorReservationReference reference)
        {
            for (var index = 0; index < bindings.Bindings.Count; index++)
            {
                if (bindings.Bindings[index] == reference)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// A valid handle is registered when its value does not exceed the registry count; with
        /// Count 40, handle 40 passes and 41 fails.
        /// </summary>
        private static bool IsRegistered(
            FrozenContentRegistry content,
            ContentHandle handle)
        {
            return handle.IsValid && (long)handle.Value <= content.Count;
        }
        /// <summary>
        /// The range test runs first, so GetDeclaration is only called for handles within the
        /// registry.
        /// </summary>
        private static bool IsKind(
            FrozenContentRegistry content,
            ContentHandle handle,
            ContentKind kind)
        {
            return IsRegistered(content, handle)
                && content.GetDeclaration(handle).Kind == kind;
        }
        /// <summary>
        /// Either side null is unequal, including both null; bindings must match element by element
        /// in order.
        /// </summary>
        private static bool BindingsEqual(WorldActorBindings? left, WorldActorBindings? right)
        {
            if (left is null || right is null
                || left.SchemaVersion != right.SchemaVersion
                || left.WorldId != right.WorldId
                || left.Generation != right.Generation
                || left.Bindings.Count != right.Bindings.Count)
            {
                return false;
            }
            for (var index = 0; index < left.Bindings.Count; index++)
            {
                if (left.Bindings[index] != right.Bindings[index])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Compares every manifest field, including each bundle descriptor, so any descriptor
        /// change makes the manifests unequal.
        /// </summary>
        private static bool ManifestEquals(
            IdentityAwareGenerationManifest left,
            IdentityAwareGenerationManifest right)
        {
            return left.SchemaVersion == right.SchemaVersion
                && left.WorldId == right.WorldId
                && left.Mode == right.Mode
                && left.Generation == right.Generation
                && left.Slot == right.Slot
                && left.Owner == right.Owner
                && left.DurableSecurityLineage == right.DurableSecurityLineage
                && left.World == right.World
                && left.Inventory == right.Inventory
                && left.Progression == right.Progression
                && left.Ability == right.Ability
                && left.Bindings == right.Bindings
                && left.Receipts == right.Receipts;
        }
        /// <summary>
        /// Returns the only row for the actor, null if none, and throws InvalidOperationException
        /// when a second match is found.
        /// </summary>
        internal static AbilityActorSaveState? FindSingleActorOrDefault(
            IReadOnlyList<AbilityActorSaveState> actors,
            EntityId actorId)
        {
            AbilityActorSaveState? match = null;
            for (var index = 0; index < actors.Count; index++)
            {
                var actor = actors[index];
                if (actor.Actor != actorId)
                {
                    continue;
                }
                if (match is not null)
                {
                    throw new InvalidOperationException(
                        "Sequence contains more than one matching element");
                }
                match = actor;
            }
            return match;
        }
        /// <summary>
        /// Counts first to size the array exactly, then fills it in row order; both passes use the
        /// same AgentPosition test.
        /// </summary>
        internal static EntityId[] ExtractAdmittedAgents(
            IReadOnlyList<AbilityActorSaveState> actors)
        {
            var count = 0;
            for (var index = 0; index < actors.Count; index++)
            {
                if (actors[index].AgentPosition.HasValue)
                {
                    count++;
                }
            }
            // No agents returns an empty array rather than null.
            if (count == 0)
            {
                return [];
            }
            var result = new EntityId[count];
            var next = 0;
            for (var index = 0; index < actors.Count; index++)
            {
                if (actors[index].AgentPosition.HasValue)
                {
                    result[next++] = actors[index].Actor;
                }
            }
            return result;
        }
        /// <summary>
        /// True as soon as any row has creature, agent or owner-position data; this gates the
        /// owner-scope and agent-join checks.
        /// </summary>
        private static bool HasExtendedActorMetadata(
            IReadOnlyList<AbilityActorSaveState> actors)
        {
            for (var index = 0; index < actors.Count; index++)
            {
                var actor = actors[index];
                if (actor.Creature is not null ||
                    actor.AgentPosition is not null ||
                    actor.OwnerPosition is not null)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike HasExtendedActorMetadata, only owner positions count here; the result feeds the
        /// owner pose retention check.
        /// </summary>
        private static bool HasAnyOwnerPosition(
            IReadOnlyList<AbilityActorSaveState> actors)
        {
            for (var index = 0; index < actors.Count; index++)
            {
                if (actors[index].OwnerPosition.HasValue)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Linear search by dimension key; shared by travel, parked and return-point checks.
        /// </summary>
        internal static bool ContainsDimension(
            IReadOnlyList<WorldDimensionSnapshot> dimensions,
            ContentKey dimension)
        {
            for (var index = 0; index < dimensions.Count; index++)
            {
                if (dimensions[index].Dimension == dimension)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Costs differ if counts differ or any expected key is missing or has another quantity.
        /// Example: {stone: 4} against {stone: 5} differs; equal counts with every key matching
        /// means the maps are equal.
        /// </summary>
        private static bool HasDifferentCosts(
            IReadOnlyDictionary<ContentKey, int> expected,
            IReadOnlyDictionary<ContentKey, int> actual)
        {
            if (expected.Count != actual.Count)
            {
                return true;
            }
            foreach (var cost in expected)
            {
                if (!actual.TryGetValue(cost.Key, out var quantity)
                    || quantity != cost.Value)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Builds the exception without throwing it; callers write throw Failure(...) so control
        /// flow stays visible at each check.
        /// </summary>
        private static OfflineGenerationPreflightException Failure(
            OfflineGenerationPreflightError error,
            string message,
            Exception? innerException = null)
        {
            return new OfflineGenerationPreflightException(error, message, innerException);
        }
        /// <summary>
        /// Carries what ValidateAdvancement compares after a generation passes ValidateCandidate:
        /// the manifest and its bytes, receipt bytes, checkpoint presence flags, admitted agents,
        /// templates, dimensions and the decoded ability image.
        /// </summary>
        private readonly struct ValidatedCandidate
        {
            public ValidatedCandidate(
                IdentityAwareGenerationManifest manifest,
                Hash256 manifestHash,
                byte[] manifestBytes,
                byte[] receiptBytes,
                bool hasProjectileCheckpoint,
                bool hasAttachmentCheckpoint,
                bool hasDropCheckpoint,
                IReadOnlyList<EntityId> admittedAgents,
                VoxelTemplateCheckpoint? templates,
                bool hasOwnerPosition,
                WorldDimensionSaveImage? dimensions,
                AbilitySaveImage ability,
                bool hasWorkstationCheckpoint = false,
                bool hasStructureCheckpoint = false)
            {
                Ability = ability;
                HasWorkstationCheckpoint = hasWorkstationCheckpoint;
                HasStructureCheckpoint = hasStructureCheckpoint;
                Manifest = manifest;
                ManifestHash = manifestHash;
                ManifestBytes = manifestBytes;
                ReceiptBytes = receiptBytes;
                HasProjectileCheckpoint = hasProjectileCheckpoint;
                HasAttachmentCheckpoint = hasAttachmentCheckpoint;
                HasDropCheckpoint = hasDropCheckpoint;
                // A null agent list becomes empty, so retention checks can read Count without a
                // null test.
                AdmittedAgents = admittedAgents ?? [];
                Templates = templates;
                HasOwnerPosition = hasOwnerPosition;
                Dimensions = dimensions;
            }
            public IdentityAwareGenerationManifest Manifest { get; }
            public Hash256 ManifestHash { get; }
            public byte[] ManifestBytes { get; }
            public byte[] ReceiptBytes { get; }
            public bool HasProjectileCheckpoint { get; }
            public bool HasAttachmentCheckpoint { get; }
            public bool HasDropCheckpoint { get; }
            public bool HasWorkstationCheckpoint { get; }
            public bool HasStructureCheckpoint { get; }
            public IReadOnlyList<EntityId> AdmittedAgents { get; }
            public VoxelTemplateCheckpoint? Templates { get; }
            public bool HasOwnerPosition { get; }
            public WorldDimensionSaveImage? Dimensions { get; }
            public AbilitySaveImage Ability { get; }
        }
        /// <summary>
        /// Records which actor owns a formula draft and its revision, so statuses and cooldowns can
        /// be matched to both.
        /// </summary>
        private readonly struct FormulaDraftReference
        {
            public FormulaDraftReference(EntityId owner, uint revision)
            {
                Owner = owner;
                Revision = revision;
            }
            public EntityId Owner { get; }
            public uint Revision { get; }
        }
    }
}
