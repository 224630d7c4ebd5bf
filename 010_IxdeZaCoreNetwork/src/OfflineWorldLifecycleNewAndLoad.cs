/*
 * Opens offline worlds owned by a local profile. It either creates a new world family or loads an
 * existing one, and returns an uncommitted preparation object that holds the opened family session
 * and an entity allocator. Creation allocates the owner's avatar entity, publishes a Reserved
 * owner binding and confirms it by reading it back. Loading checks that the profile's principal,
 * player and Active binding match the saved manifest, then chooses which saved manifest (CURRENT,
 * its .bak copy, or an advance from one to the other) agrees with the commit fence. Both paths
 * close the allocator and dispose the family session if any step throws, so the preparation takes
 * ownership of them only on success. Helpers build generation candidates from save images, rewrite
 * the CURRENT manifest from an accepted candidate with readback checks, and supply shared argument
 * checks, byte comparison and identifier generation.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Network
{
    /// <summary>Coordinates the locally owned directory, generation, and runtime boundaries.</summary>
    public static class OfflineWorldLifecycle
    {
        /// <summary>Prepares one fresh owner-bound offline world generation.</summary>
        /// <param name="basePath">Local world family base path.</param>
        /// <param name="mode">Gameplay mode selected before opening.</param>
        /// <param name="packs">Active pack custody.</param>
        /// <returns>Uncommitted offline preparation.</returns>
        public static OfflineWorldNewPreparation BeginNew(string basePath, WorldGameplayMode mode, ActiveWorldPackSet packs,
        OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            // Arguments are checked before a profile is provisioned, so a bad path, mode or pack
            // set fails without touching the profile. The internal overload checks them again
            // because it can be called directly.
            ValidateOpenArguments(basePath, mode, packs);
            // Creation provisions a profile for new use, while loading requires one that already
            // exists.
            TrustedOfflineProfileContext profile = TrustedOfflineProfile.ProvisionForNewUse();
            // A random, non-empty world ID is made here; the overload below accepts a
            // caller-supplied one instead.
            return BeginNew(basePath, mode, packs, profile, new WorldId(NewGuid()), templatePolicy: templatePolicy);
        }

        /// <summary>Prepares one fresh offline generation with an explicit opaque world identity.</summary>
        /// <param name="basePath">Local world family base path.</param>
        /// <param name="mode">Gameplay mode selected before opening.</param>
        /// <param name="packs">Active pack custody.</param>
        /// <param name="worldId">Immutable host-local world identity.</param>
        /// <returns>Uncommitted offline preparation.</returns>
        public static OfflineWorldNewPreparation BeginNew(string basePath, WorldGameplayMode mode, ActiveWorldPackSet packs,
        WorldId worldId, OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            ValidateOpenArguments(basePath, mode, packs);
            // An invalid world ID is rejected before any profile work happens.
            if (!worldId.IsValid) throw new ArgumentException("A valid world ID is required.", "worldId");
            TrustedOfflineProfileContext profile = TrustedOfflineProfile.ProvisionForNewUse();
            return BeginNew(basePath, mode, packs, profile, worldId, templatePolicy: templatePolicy);
        }

        /// <summary>Prepares one existing offline generation after exact profile/owner validation.</summary>
        /// <param name="basePath">Local world family base path.</param>
        /// <param name="selectedMode">Gameplay mode chosen by the user.</param>
        /// <param name="packs">Active pack custody.</param>
        /// <returns>Uncommitted offline preparation.</returns>
        public static OfflineWorldLoadPreparation BeginLoad(string basePath, WorldGameplayMode selectedMode, ActiveWorldPackSet packs,
        OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            ValidateOpenArguments(basePath, selectedMode, packs);
            // Loading never provisions a profile; it fails when no existing profile is available.
            TrustedOfflineProfileContext profile = TrustedOfflineProfile.RequireExistingProfile();
            return BeginLoad(basePath, selectedMode, packs, profile, templatePolicy: templatePolicy);
        }

        /// <summary>
        /// Internal overload for callers that already hold a profile. It makes a fresh world ID and
        /// forwards the optional checkpoint callback unchanged.
        /// </summary>
        internal static OfflineWorldNewPreparation BeginNew(string basePath, WorldGameplayMode mode, ActiveWorldPackSet packs,
            TrustedOfflineProfileContext profile, Action<OfflineWorldLifecycleCheckpoint> checkpoint = null,
            OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            return BeginNew(basePath, mode, packs, profile, new WorldId(NewGuid()), checkpoint, templatePolicy);
        }

        /// <summary>
        /// Core creation path. In order, it opens a new family directory, initializes the allocator
        /// store, allocates the avatar, publishes a Reserved owner binding and verifies the stored
        /// binding. Only then does it hand everything to the preparation.
        /// </summary>
        internal static OfflineWorldNewPreparation BeginNew(string basePath, WorldGameplayMode mode, ActiveWorldPackSet packs,
            TrustedOfflineProfileContext profile, WorldId worldId, Action<OfflineWorldLifecycleCheckpoint> checkpoint = null,
            OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            ValidateOpenArguments(basePath, mode, packs);
            if (profile == null) throw new ArgumentNullException("profile");
            if (!worldId.IsValid) throw new ArgumentException("A valid world ID is required.", "worldId");
            // A template policy is checked against the active packs before anything is created on
            // disk.
            if (templatePolicy != null) templatePolicy.ValidateActivation(packs);
            // The durable security lineage is never zero, because NewNonZeroUInt64 maps a zero
            // draw to 1.
            ulong lineage = NewNonZeroUInt64();
            // Each call gets its own boot-session epoch from a new non-empty GUID.
            BootSessionEpoch session = new BootSessionEpoch(NewGuid());
            OfflineWorldFamilyIntentSession family = null;
            OfflineWorldLifecycleEntityAllocator publicationEntities = null;
            // Both resources are declared outside the try, so the catch can release whichever of
            // them was created before a failure.
            try
            {
                family = OfflineWorldFamilyIntentSession.OpenNew(basePath, worldId, lineage);
                // The allocator store is initialized before it is wrapped, so the first allocation
                // below draws from a freshly initialized state.
                family.AllocatorStore.InitializeNew();
                publicationEntities = new OfflineWorldLifecycleEntityAllocator(
                    new DurableWorldEntityIdAllocator(family.AllocatorStore));
                // The avatar is the first entity allocated in the new world, and its ID becomes
                // part of the owner reservation.
                EntityId avatarId = publicationEntities.Allocate();
                PlayerIdentityDirectory baseline = family.IdentityDirectoryStore.InitializeNew();
                ReservationId reservation = new ReservationId(NewGuid());
                PlayerIdentityDirectory candidate;
                PlayerBindingRecord record;
                PlayerIdentityDirectoryError error;
                // The reservation is proposed against the empty baseline directory. On failure,
                // the directory's error value is included in the IdentityMismatch message.
                if (!baseline.TryReserve(profile.Principal, worldId, profile.Profile.PlayerId, avatarId, reservation,
                    out candidate, out record, out error))
                {
                    throw Failure(OfflineWorldLifecycleError.IdentityMismatch,
                        "The offline owner reservation could not be prepared: " + error + ".", null);
                }
                // Publish is given both the baseline and the candidate, and returns the directory
                // recorded as committed.
                PlayerIdentityDirectory committed = family.IdentityDirectoryStore.Publish(baseline, candidate);
                // The directory is reloaded from the store rather than taken from the returned
                // value, so the check covers what was actually stored. The owner must be present
                // with Reserved lifecycle.
                EnsureOwnerRecord(family.IdentityDirectoryStore.Load(), profile, record.Reference,
                    PlayerBindingLifecycle.Reserved);
                // After this return, the catch no longer runs. The family session and allocator
                // now belong to the preparation.
                return new OfflineWorldNewPreparation(family, profile, mode, packs, lineage, session, committed,
                    record.Reference, publicationEntities, checkpoint, templatePolicy);
            }
            catch
            {
                // The allocator is closed before the family is disposed. Dispose errors are
                // swallowed so that the bare throw rethrows the original failure.
                if (publicationEntities != null) publicationEntities.CloseAndDrain();
                DisposeIgnoringFailure(family);
                throw;
            }
        }

        /// <summary>
        /// Core load path. It checks the mode and ownership against the existing family, reads the
        /// CURRENT and .bak manifests, and accepts one generation relative to the commit fence
        /// before building the preparation.
        /// </summary>
        internal static OfflineWorldLoadPreparation BeginLoad(string basePath, WorldGameplayMode selectedMode, ActiveWorldPackSet packs,
            TrustedOfflineProfileContext profile, Action<OfflineWorldLifecycleCheckpoint> checkpoint = null,
            OfflineVoxelTemplatePolicy templatePolicy = null)
        {
            ValidateOpenArguments(basePath, selectedMode, packs);
            if (profile == null) throw new ArgumentNullException("profile");
            if (templatePolicy != null) templatePolicy.ValidateActivation(packs);
            OfflineWorldFamilyIntentSession family = null;
            OfflineWorldLifecycleEntityAllocator publicationEntities = null;
            try
            {
                family = OfflineWorldFamilyIntentSession.OpenExisting(basePath);
                IdentityAwareGenerationManifest durableManifest = family.ExistingManifestHint;
                // The mode stored in the existing manifest must equal the mode the user chose;
                // there is no conversion between modes.
                if (durableManifest.Mode != selectedMode)
                    throw Failure(OfflineWorldLifecycleError.IdentityMismatch, "The selected gameplay mode does not match the existing world.", null);
                PlayerIdentityDirectory directory = family.IdentityDirectoryStore.Load();
                PlayerId principalPlayer;
                PlayerBindingRecord liveRecord;
                // Ownership needs four things to agree. The principal maps to a player, that
                // player is the profile's player, a binding exists for this world and player, and
                // that binding's principal is the profile's principal.
                if (!directory.TryGetPlayer(profile.Principal, out principalPlayer)
                    || principalPlayer != profile.Profile.PlayerId
                    || !directory.TryGet(durableManifest.WorldId, profile.Profile.PlayerId, out liveRecord)
                    || liveRecord.Principal != profile.Principal)
                {
                    throw Failure(OfflineWorldLifecycleError.IdentityMismatch, "The trusted local profile is not the owner of this world.", null);
                }
                // A binding still in Reserved state means creation never completed. It gets its
                // own error so that repair can be told apart from a plain mismatch.
                if (liveRecord.Lifecycle == PlayerBindingLifecycle.Reserved)
                    throw Failure(OfflineWorldLifecycleError.PendingRecoveryRequired, "The world owner is Pending and requires explicit initialization repair before load.", null);
                // Any lifecycle other than Active, or an Active binding whose reference differs
                // from the manifest owner, is treated as a mismatch.
                if (liveRecord.Lifecycle != PlayerBindingLifecycle.Active || liveRecord.Reference != durableManifest.Owner)
                    throw Failure(OfflineWorldLifecycleError.IdentityMismatch, "The active owner does not match the immutable world manifest identity.", null);
                // The allocator and fence states are loaded once. The same snapshots feed both the
                // requirements and the returned preparation.
                WorldEntityAllocatorState allocatorState = family.AllocatorStore.Load();
                WorldCommitFence fenceState = family.CommitFenceStore.Load();
                // The world ID and lineage come from the existing manifest, not from the caller.
                // No travel authorization is supplied on load.
                OfflineGenerationPreflightRequirements requirements = Requirements(directory, profile, selectedMode,
                    packs, durableManifest.WorldId, durableManifest.DurableSecurityLineage,
                    liveRecord.Reference, allocatorState, templatePolicy);
                IdentityAwareGenerationCandidateReader reader =
                    new IdentityAwareGenerationCandidateReader(new SystemBoundedAtomicFileSystem());
                // A missing CURRENT or .bak manifest, or most read errors, yield null here instead
                // of an exception, so the selection below can fall through to the other file.
                IdentityAwareGenerationCandidate generationCandidate =
                    TryReadCandidate(reader, family.BasePath, IdentityAwareManifestSource.Current, requirements);
                IdentityAwareGenerationCandidate checkpointPredecessorCandidate =
                    TryReadCandidate(reader, family.BasePath, IdentityAwareManifestSource.Backup, requirements);
                IdentityAwareGenerationCandidate acceptedFenceCandidate = null;
                IdentityAwareGenerationCandidate acceptedCandidate = null;
                bool recoveredGenerationAdvance = false;
                bool recoveredSingleCheckpoint = false;
                OfflineGenerationPreflightException validationFailure = null;
                // First choice: CURRENT is accepted if its generation and manifest hash equal the
                // fence and it passes fence validation.
                if (TryValidateAtFence(generationCandidate, fenceState, requirements, ref validationFailure))
                {
                    acceptedCandidate = generationCandidate;
                }
                else if (generationCandidate != null && checkpointPredecessorCandidate != null
                    && IsExactFenceCandidate(checkpointPredecessorCandidate, fenceState) && IsNextFenceCandidate(generationCandidate, fenceState))
                {
                    // Second choice: an interrupted publish. For example, with the fence at
                    // generation 7, a .bak manifest that exactly matches generation 7 plus a
                    // CURRENT manifest at generation 8 is accepted if the advancement from 7 to 8
                    // validates.
                    try
                    {
                        OfflineGenerationPreflight.ValidateAdvancement(checkpointPredecessorCandidate, generationCandidate, fenceState, requirements);
                        acceptedFenceCandidate = checkpointPredecessorCandidate;
                        acceptedCandidate = generationCandidate;
                        recoveredGenerationAdvance = true;
                    }
                    catch (OfflineGenerationPreflightException advancementFailure)
                    {
                        // Only the most recent validation failure is kept, and it is reported if
                        // nothing is accepted.
                        validationFailure = advancementFailure;
                        acceptedCandidate = null;
                    }
                }
                // Third choice: the .bak manifest alone matches the fence. The flags are reset so
                // the preparation sees a single-checkpoint recovery with no fence predecessor.
                if (acceptedCandidate == null && TryValidateAtFence(checkpointPredecessorCandidate, fenceState, requirements, ref validationFailure))
                {
                    acceptedFenceCandidate = null;
                    acceptedCandidate = checkpointPredecessorCandidate;
                    recoveredGenerationAdvance = false;
                    recoveredSingleCheckpoint = true;
                }
                // The message depends on the recorded failure. With none recorded, no candidate
                // matched the fence at all. A content error points to the pack version. Any other
                // error passes on the preflight message, and the failure is attached as the inner
                // exception.
                if (acceptedCandidate == null)
                    throw Failure(OfflineWorldLifecycleError.NoRecoverableGeneration,
                        validationFailure == null
                            ? "No candidate exactly matches CURRENT fence, and no valid CURRENT fence+1 advancement exists."
                            : validationFailure.Error == OfflineGenerationPreflightError.Content
                                ? "The saved world is incompatible with the active WorldPack content. Open it with the matching content version or migrate it before loading."
                                : "The saved generation failed validation: " + validationFailure.Message,
                        validationFailure);
                // The allocator is created only after a generation has been accepted, so rejected
                // loads never open one.
                publicationEntities = new OfflineWorldLifecycleEntityAllocator(
                    new DurableWorldEntityIdAllocator(family.AllocatorStore));
                // Each load gets a new boot-session epoch. The accepted candidate, the optional
                // fence predecessor and both recovery flags are passed on for publication.
                return new OfflineWorldLoadPreparation(family, profile, selectedMode, packs,
                    durableManifest.DurableSecurityLineage, new BootSessionEpoch(NewGuid()), directory, liveRecord.Reference,
                    publicationEntities, allocatorState, fenceState, acceptedFenceCandidate, acceptedCandidate,
                    recoveredGenerationAdvance, recoveredSingleCheckpoint, checkpoint, templatePolicy);
            }
            catch
            {
                if (publicationEntities != null) publicationEntities.CloseAndDrain();
                DisposeIgnoringFailure(family);
                throw;
            }
        }

        internal static OfflineGenerationPreflightRequirements Requirements(PlayerIdentityDirectory directory,
            TrustedOfflineProfileContext profile, WorldGameplayMode mode, ActiveWorldPackSet packs, WorldId worldId,
            ulong lineage, ActorReservationReference owner, WorldEntityAllocatorState allocator,
            OfflineVoxelTemplatePolicy templatePolicy = null, DimensionTravelAuthorization travelAuthorization = null)
        {
            // Pack identity is pinned by content, root manifest ID and version, and pack-set hash.
            // The template catalog and layout are null when no template policy is given.
            return new OfflineGenerationPreflightRequirements(directory, profile.Principal, worldId,
                mode, owner, lineage, allocator, packs.Content, packs, packs.RootManifest.Id,
                packs.RootManifest.Version, packs.PackSetHash, templatePolicy == null ? null : templatePolicy.Catalog,
                templatePolicy == null ? null : templatePolicy.Layout, travelAuthorization);
        }

        /// <summary>
        /// Builds an in-memory generation candidate. It encodes each save image, hashes each
        /// payload into a descriptor and records the descriptors in a manifest. Dimension data
        /// comes from explicit dimensions, the predecessor's archive, or the initial dimensions, in
        /// that order of precedence.
        /// </summary>
        internal static IdentityAwareGenerationCandidate CreateCandidate(ulong generation, byte slot, WorldId worldId, WorldGameplayMode mode,
            ActorReservationReference owner, ulong lineage, WorldSaveImage world, InventorySaveImage inventory,
            ProgressionSaveImage progression, AbilitySaveImage ability, CreativeWorldReceiptBundle receipts,
            IdentityAwareGenerationCandidate predecessor = null, WorldDimensionSaveImage initialDimensions = null,
            WorldDimensionSaveImage explicitDimensions = null)
        {
            if (world == null) throw new ArgumentNullException("world");
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (progression == null) throw new ArgumentNullException("progression");
            if (ability == null) throw new ArgumentNullException("ability");
            if (receipts == null) throw new ArgumentNullException("receipts");
            // Initial dimensions only seed a first generation. Combining them with a predecessor
            // or with explicit dimensions is rejected, while explicit dimensions alongside a
            // predecessor are allowed and win.
            if (predecessor != null && initialDimensions != null)
                throw new ArgumentException("Initial dimensions cannot replace a predecessor archive.");
            if (explicitDimensions != null && initialDimensions != null)
                throw new ArgumentException("Explicit dimensions cannot be used with initial dimensions.");
            WorldDimensionSaveImage dimensions = explicitDimensions ?? (predecessor == null
                ? initialDimensions : IdentityAwareWorldBundle.DecodeDimensions(predecessor));
            // The plain world image must encode byte-for-byte the same as the active world inside
            // the initial archive.
            if (initialDimensions != null && !BytesEqual(
                WorldSaveCodec.Encode(world), WorldSaveCodec.Encode(IdentityAwareWorldBundle.ActiveWorld(initialDimensions))))
                throw new ArgumentException("Initial active world must match the dimension archive.");
            // The archive's actor must appear among the ability actors with an owner position
            // equal to the archive's active position.
            if (initialDimensions != null && !HasMatchingInitialDimensionPose(
                ability.Actors, initialDimensions.Actor, initialDimensions.ActivePoint.Position))
                throw new ArgumentException("Initial dimension pose must match the shared owner pose.");
            // Explicit dimensions are encoded as given. With no dimensions at all, only the plain
            // world is encoded. Otherwise the current world and ability state are captured into
            // the dimension archive first.
            byte[] worldBytes = explicitDimensions != null
                ? WorldDimensionSaveCodec.Encode(explicitDimensions)
                : dimensions == null ? WorldSaveCodec.Encode(world)
                : WorldDimensionSaveCodec.Encode(IdentityAwareWorldBundle.CaptureActiveWorld(dimensions, world, ability));
            byte[] inventoryBytes = InventorySaveCodec.Encode(inventory);
            byte[] progressionBytes = ProgressionSaveCodec.Encode(progression);
            // This step is skipped when explicit dimensions are given, so the caller's ability
            // image is then written unchanged.
            if (predecessor != null && explicitDimensions == null)
            {
                // Preserve the predecessor's parked ability payload.
                ability = ability.WithParked(AbilitySaveCodec.Decode(predecessor.CopyBundle(
                    IdentityAwareBundleKind.Ability)).Parked);
            }
            byte[] abilityBytes = AbilitySaveCodec.Encode(ability);
            // The bindings record always lists exactly one actor reference, the owner, tagged with
            // this world and generation.
            byte[] bindings = WorldActorBindingsCodec.Encode(new WorldActorBindings((ushort)1, worldId, generation, new[] { owner }));
            byte[] receiptBytes = CreativeWorldReceiptCodec.Encode(receipts);
            // The manifest layout number is 1 for a plain world payload and 2 when a dimension
            // archive is stored.
            IdentityAwareGenerationManifest manifest = new IdentityAwareGenerationManifest(
                dimensions == null ? (ushort)1 : (ushort)2,
                worldId, mode, generation, slot, owner, lineage, Descriptor(worldBytes), Descriptor(inventoryBytes),
                Descriptor(progressionBytes), Descriptor(abilityBytes), Descriptor(bindings), Descriptor(receiptBytes));
            // Payloads are passed in the same order as their descriptors appear in the manifest.
            return IdentityAwareGenerationCandidateFactory.Create(IdentityAwareGenerationCodec.Encode(manifest),
                worldBytes, inventoryBytes, progressionBytes, abilityBytes, bindings, receiptBytes);
        }

        /// <summary>
        /// A descriptor pairs a payload's length with its Hash256 digest.
        /// </summary>
        private static IdentityAwareBundleDescriptor Descriptor(byte[] bytes)
        {
            return new IdentityAwareBundleDescriptor(checked((uint)bytes.Length), Hash256.Compute(bytes));
        }

        /// <summary>
        /// Returns true only for an entry whose actor ID matches and whose owner position is
        /// present and equal to the expected position. An actor with no owner position never
        /// matches.
        /// </summary>
        private static bool HasMatchingInitialDimensionPose(System.Collections.Generic.IReadOnlyList<AbilityActorSaveState> actors,
            EntityId actorId, AbilityVector expectedPosition)
        {
            for (int i = 0; i < actors.Count; i++)
            {
                AbilityActorSaveState actor = actors[i];
                if (actor.Actor == actorId && actor.OwnerPosition.HasValue && actor.OwnerPosition.Value.Equals(expectedPosition)) return true;
            }
            return false;
        }

        private static IdentityAwareGenerationCandidate TryReadCandidate(IdentityAwareGenerationCandidateReader reader, string basePath,
            IdentityAwareManifestSource source, OfflineGenerationPreflightRequirements requirements)
        {
            // The backup manifest path is the CURRENT path with ".bak" appended.
            string path = source == IdentityAwareManifestSource.Current ? WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                : WorldSaveGenerationCoordinator.GetManifestPath(basePath)
                + ".bak";
            // Checking for the file first makes an absent manifest a normal null result rather
            // than a read failure.
            if (!new SystemBoundedAtomicFileSystem().Exists(path)) return null;
            try
            {
                return reader.Read(basePath, source, requirements.ExpectedWorld, requirements.ExpectedMode, requirements.ExpectedOwner, requirements.ExpectedDurableLineage);
            }
            catch (IdentityAwareGenerationCandidateReadException exception)
            {
                // Every read error except AccessDenied yields null. AccessDenied also yields null
                // when it wraps a file-not-found or directory-not-found cause; any other
                // AccessDenied is rethrown.
                if (exception.Error != IdentityAwareGenerationCandidateReadError.AccessDenied || exception.InnerException is FileNotFoundException || exception.InnerException is DirectoryNotFoundException)
                    return null;
                throw;
            }
        }

        /// <summary>
        /// The failure slot is passed by ref and written only when validation throws. A candidate
        /// that does not match the fence returns false and leaves an earlier failure in place.
        /// </summary>
        private static bool TryValidateAtFence(IdentityAwareGenerationCandidate candidate,
            WorldCommitFence fence, OfflineGenerationPreflightRequirements requirements,
            ref OfflineGenerationPreflightException validationFailure)
        {
            if (!IsExactFenceCandidate(candidate, fence)) return false;
            try
            {
                OfflineGenerationPreflight.ValidateAtFence(candidate, fence, requirements);
                return true;
            }
            catch (OfflineGenerationPreflightException exception) { validationFailure = exception; return false; }
        }

        /// <summary>
        /// Exact means both the generation number and the manifest hash equal the fence, so a
        /// same-generation manifest with different bytes does not match.
        /// </summary>
        private static bool IsExactFenceCandidate(IdentityAwareGenerationCandidate candidate, WorldCommitFence fence)
        {
            return candidate != null && candidate.Manifest.Generation == fence.CommittedGeneration
                && candidate.ManifestHash == fence.ManifestHash;
        }

        private static bool IsNextFenceCandidate(IdentityAwareGenerationCandidate candidate, WorldCommitFence fence)
        {
            // The MaxValue guard keeps fence+1 from wrapping to zero; at that generation no next
            // candidate exists.
            return candidate != null && fence.CommittedGeneration != ulong.MaxValue
                && candidate.Manifest.Generation == fence.CommittedGeneration + 1UL;
        }
        internal static void EnsureOwnerRecord(PlayerIdentityDirectory directory, TrustedOfflineProfileContext profile,
            ActorReservationReference owner, PlayerBindingLifecycle lifecycle)
        {
            PlayerBindingRecord record;
            // The record is looked up by reservation ID. Its full reference, principal and
            // lifecycle must all equal the expected values.
            if (!directory.TryGet(owner.ReservationId, out record) || record.Reference != owner || record.Principal != profile.Principal
                || record.Lifecycle != lifecycle)
                throw Failure(OfflineWorldLifecycleError.IdentityMismatch, "The durable owner directory readback does not contain the expected lifecycle record.", null);
        }
        /// <summary>
        /// Rewrites the CURRENT manifest so its bytes equal an accepted candidate's manifest. Both
        /// the temporary copy and the final file are read back and checked.
        /// </summary>
        internal static void NormalizeCurrentManifest(string basePath, IdentityAwareGenerationCandidate candidate)
        {
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", "basePath");
            if (candidate == null) throw new ArgumentNullException("candidate");
            IBoundedAtomicFileSystem fileSystem = new SystemBoundedAtomicFileSystem();
            byte[] manifestBytes = candidate.CopyManifest();
            string currentPath = WorldSaveGenerationCoordinator.GetManifestPath(basePath);
            string temporaryPath = currentPath + ".tmp";
            string backupPath = currentPath + ".bak";
            fileSystem.WriteDurable(temporaryPath, manifestBytes);
            // The temporary copy is read back through the bounded reader and decoded, so a
            // malformed image throws before any byte or hash comparison.
            byte[] temporaryReadback = fileSystem.ReadBounded(temporaryPath, 337, 337);
            IdentityAwareGenerationCodec.Decode(temporaryReadback);
            // The readback must equal the candidate's bytes, and its hash must equal the
            // candidate's manifest hash; otherwise publication fails.
            if (!BytesEqual(temporaryReadback, manifestBytes) || Hash256.Compute(temporaryReadback) != candidate.ManifestHash)
                throw Failure(OfflineWorldLifecycleError.PublicationFailed, "The normalized manifest temporary readback differs from the accepted fenced candidate.", null);
            // Only a verified temporary copy is committed over CURRENT, with the .bak path given
            // to the commit.
            fileSystem.CommitTemp(temporaryPath, currentPath, backupPath);
            // CURRENT itself is read back and checked the same way after the commit.
            byte[] currentReadback = fileSystem.ReadBounded(currentPath, 337, 337);
            IdentityAwareGenerationCodec.Decode(currentReadback);
            if (!BytesEqual(currentReadback, manifestBytes) || Hash256.Compute(currentReadback) != candidate.ManifestHash)
                throw Failure(OfflineWorldLifecycleError.PublicationFailed, "The normalized CURRENT manifest differs from the accepted fenced candidate.", null);
        }

        internal static bool BytesEqual(byte[] left, byte[] right)
        {
            // The same reference counts as equal, including both being null.
            if (left == right) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            int difference = 0;
            // Every byte is visited and differences are OR-ed together, so the loop never stops
            // early. For example, [1,2] against [1,3] gives 0|1 = 1, which means not equal.
            for (int i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }

        private static void ValidateOpenArguments(string basePath, WorldGameplayMode mode, ActiveWorldPackSet packs)
        {
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", "basePath");
            // Only Survival and Creative are accepted; any other enum value throws.
            if (mode != WorldGameplayMode.Survival && mode != WorldGameplayMode.Creative) throw new ArgumentOutOfRangeException("mode");
            if (packs == null) throw new ArgumentNullException("packs");
            // A pack set counts as complete only when it has content, a valid root manifest ID and
            // a non-zero pack-set hash.
            if (packs.Content == null || !packs.RootManifest.Id.IsValid || packs.PackSetHash.IsZero)
                throw new ArgumentException("A complete frozen ActiveWorldPackSet is required.", "packs");
        }

        private static Guid NewGuid()
        {
            Guid candidate;
            // Guid.Empty is redrawn, so callers never receive an all-zero identity.
            do { candidate = Guid.NewGuid(); } while (candidate == Guid.Empty);
            return candidate;
        }

        private static ulong NewNonZeroUInt64()
        {
            // The value is the first eight bytes of a fresh GUID, read with the platform's byte
            // order.
            ulong candidate = BitConverter.ToUInt64(NewGuid().ToByteArray(), 0);
            return candidate == 0UL ? 1UL : candidate;
        }

        /// <summary>
        /// Disposes the object and discards any exception, so cleanup in a catch block cannot
        /// replace the original error.
        /// </summary>
        internal static void DisposeIgnoringFailure(IDisposable disposable)
        {
            if (disposable == null) return;
            try { disposable.Dispose(); } catch { }
        }

        /// <summary>
        /// Disposes the captured session and clears the owner slot if it still refers to that same
        /// session. If the slot holds a different session, the captured one is still disposed, but
        /// the method throws InvalidState and leaves that other session in place.
        /// </summary>
        internal static void ReleaseRetainedFamily(ref OfflineWorldFamilyIntentSession owner,
            OfflineWorldFamilyIntentSession captured)
        {
            if (captured != null) captured.Dispose();
            if (object.ReferenceEquals(owner, captured)) owner = null;
            if (owner != null)
                throw Failure(OfflineWorldLifecycleError.InvalidState,
                    "World-family custody changed during release and remains pending.");
        }

        /// <summary>
        /// Builds the exception without throwing it; callers write "throw Failure(...)".
        /// </summary>
        internal static OfflineWorldLifecycleException Failure(OfflineWorldLifecycleError error, string message, Exception innerException = null)
        {
            return new OfflineWorldLifecycleException(error, message, innerException);
        }
    }
}
