/*
 * Tears down the offline root's runtime state and supplies lookup helpers over save and content
 * data. TeardownRuntimeCore releases scene objects, subscriptions and authorities, then requires
 * every borrower to have drained before it shuts down the native voxel world and releases
 * ownership; it keeps the first failure, logs later ones and rethrows the first at the end.
 * CheckGenerationHealth and HasGenerationWorkInProgress inspect the world's detail generators, and
 * after a fault RecoverFailedGeneration tears down and reloads the active scene. The static
 * helpers scan lists by hand, applying single-match or first-match rules.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private void TeardownRuntimeCore()
        {
            // Holds the first exception from any stage; later ones go to Debug.LogException so the
            // first one is the one rethrown at the end.
            ExceptionDispatchInfo pendingFailure = null;
            // Set just after ClearIdentityTemplateRuntime returns; if any earlier step throws, the
            // finally block still clears timed projectile persistence, but once set, a throw from
            // that clear itself is not retried.
            bool renewalDispatched = false;
            try
            {
                DisposeDesignExtraction();
                DisposeOfflineAgents();
                ClearMeleeRuntime();
                if (_abilityLocomotion != null) _abilityLocomotion.Restore();
                if (_creatureScene != null)
                {
                    // Unsubscribed before deactivation and Destroy so the handler cannot fire on a
                    // scene that is going away.
                    _creatureScene.InteractionCompleted -= HandleCreatureInteractionCompleted;
                    // Destroy is deferred to the end of the frame in Unity, so deactivating first
                    // stops the object for the rest of this frame.
                    _creatureScene.gameObject.SetActive(false);
                    Destroy(_creatureScene.gameObject);
                    _creatureScene = null;
                }

                _creatureAuthority = null;
                _surfaceAttachmentAuthority = null;
                _surfaceAttachmentCatalog = null;
                _attachmentInputFrame = -1;
                _surfaceAttachmentPresentation?.Dispose();
                _surfaceAttachmentPresentation = null;
                DisposePortals();
                _surfaceAttachmentOccupancy = null;
                ClearIdentityTemplateRuntime();
                renewalDispatched = true;
                ClearTimedProjectilePersistenceRuntime();
                _preparedCreatureSpawns.Clear();
                _forestSpriteEntity = EntityId.Invalid;
                _roadMimicEntity = EntityId.Invalid;
                // The flag is cleared even when environment is null, so a later setup subscribes
                // afresh.
                if (_subscribed && environment != null) environment.OnVoxelClick -= HandleVoxelClick;
                _subscribed = false;
                // Each drop view's GameObject is destroyed before the dictionary is cleared;
                // entries whose view is already gone are skipped.
                foreach (DropViewState view in _dropViews.Values)
                    if (view.View != null) Destroy(view.View);
                _dropViews.Clear();
                IxdeZaDropVisual.ClearCache();
                RestoreController();
                DestroyAvatar();
                CloseIdentityRuntimeOwners();
                _identityWorldId = default;
                _identityGenerationSeed = null;
                _selectedGenerationPresetKey = null;
                _gatheringAuthority = null;
                _craftingAuthority = null;
                _settlementMarketAuthority = null;
                _commissionBoardRuntime = null;
            }
            catch (Exception error)
            {
                // Capture keeps the original stack trace for the rethrow below.
                pendingFailure = ExceptionDispatchInfo.Capture(error);
            }
            finally
            {
                try
                {
                    if (!renewalDispatched)
                    {
                        try { ClearTimedProjectilePersistenceRuntime(); }
                        catch (Exception error)
                        {
                            // First failure wins; a second failure is only logged against this
                            // component.
                            if (pendingFailure == null) pendingFailure = ExceptionDispatchInfo.Capture(error);
                            else Debug.LogException(error, this);
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Drain checks run when a world is owned, or when nothing has failed yet;
                        // they run in this order and the first to throw skips native shutdown and
                        // Release, leaving _ownedPreparedWorld set.
                        if (_ownedPreparedWorld != null || pendingFailure == null)
                        {
                            RequireMeleeBorrowerDrainedBeforeNativeShutdown();
                            RequireAgentBorrowersDrainedBeforeNativeShutdown();
                            RequireProjectileBorrowerDrainedBeforeNativeShutdown();
                            RequireIdentityOwnersDrainedBeforeNativeShutdown();
                        }
                        if (_ownedPreparedWorld != null)
                        {
                            // With a source retirement present, shutdown is routed through it for
                            // this root; otherwise the scene lifecycle is shut down directly.
                            if (_sourceRetirement != null)
                            {
                                _sourceRetirement.ShutdownForRoot(this);
                            }
                            else
                            {
                                VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(environment, controller);
                            }
                            // Release comes after shutdown, and the field is nulled only if
                            // Release returns, so a throw leaves the world still recorded as
                            // owned.
                            VoxelPlay4RuntimeWorldOwnership.Release(_ownedPreparedWorld);
                            _ownedPreparedWorld = null;
                        }
                    }
                    catch (Exception error)
                    {
                        if (pendingFailure == null) pendingFailure = ExceptionDispatchInfo.Capture(error);
                        else Debug.LogException(error, this);
                    }
                }
            }

            // Rethrows the first captured failure with its original stack, after every stage above
            // has had its chance to run.
            pendingFailure?.Throw();
        }

        /// <summary>
        /// Any agent still registered fails the teardown instead of letting native shutdown run
        /// under it.
        /// </summary>
        private void RequireAgentBorrowersDrainedBeforeNativeShutdown()
        {
            if (_offlineAgents.Count != 0)
                throw new InvalidOperationException("Registered agent borrowers must drain before native shutdown and world release.");
        }

        /// <summary>
        /// Disposes the melee authority first, then throws if it still reports not retired; a null
        /// authority passes, and the field is not cleared here.
        /// </summary>
        private void RequireMeleeBorrowerDrainedBeforeNativeShutdown()
        {
            _meleeAuthority?.Dispose();
            if (_meleeAuthority != null && !_meleeAuthority.IsRetired)
                throw new InvalidOperationException("Melee borrower must drain before native shutdown and world release.");
        }

        /// <summary>
        /// Returns true while generation is healthy. The recovery flag is sticky: once set, the
        /// scan is skipped and every call disables the environment and controller and returns
        /// false; the epoch rises only on the call that first finds the fault.
        /// </summary>
        private bool CheckGenerationHealth()
        {
            if (!_generationRecoveryRequired && environment != null && environment.world != null)
            {
                foreach (VoxelPlayDetailGenerator generator in environment.world.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>())
                {
                    // An authored-design generator counts as faulted only when it has tree inputs
                    // and either reports a fault or the environment has no authored tree runtime.
                    if ((generator is IsekaiLandmarkGenerator isekai && isekai.HasGenerationFault) ||
                        (generator is VoxelAuthoredDesignGenerator authored &&
                            authored.TreeInputs != null &&
                            (authored.HasGenerationFault ||
                                !VoxelAuthoredTreeRuntime.TryGet(environment, out _))))
                    {
                        _generationRecoveryRequired = true;
                        _runtimeAttemptEpoch++;
                        break;
                    }
                }
                // The tree runtime signals ill health by throwing InvalidOperationException; any
                // other exception type propagates to the caller.
                if (!_generationRecoveryRequired && VoxelAuthoredTreeRuntime.TryGet(environment, out VoxelAuthoredTreeRuntime tree))
                {
                    try { tree.RequireHealthy(); }
                    catch (InvalidOperationException)
                    {
                        _generationRecoveryRequired = true;
                        _runtimeAttemptEpoch++;
                    }
                }
            }
            if (!_generationRecoveryRequired) return true;
            // Marks the root not ready and shows the recovery message before disabling voxel
            // rendering and player control.
            IsReady = false; _statusMessage = GenerationRecoveryMessage;
            if (environment != null) environment.enabled = false;
            if (controller != null) controller.enabled = false;
            return false;
        }

        internal bool HasPendingCreativePublication => _identitySession != null && _identitySession.HasPendingCreativePublication;

        /// <summary>
        /// Returns true when the action must be refused because a creative save is still pending,
        /// setting both the rejected status and a warning notification; returns false and changes
        /// nothing otherwise.
        /// </summary>
        private bool RejectPendingCreativePublication()
        {
            if (!HasPendingCreativePublication) return false;
            SetRejectedStatus("Đang lưu thao tác sáng tạo; hãy chờ hoàn tất.");
            _playerNotification = new IxdeZaUiMessage(BuiltInLocalizationKeys.SubmissionNotReady, IxdeZaUiMessageSeverity.Warning);
            return true;
        }


        private bool HasGenerationWorkInProgress()
        {
            // The entry's structure warmup and view settle are generation work too: the world is
            // entered, and the player UI built, once they end.
            if (_structureEntryWarmup || _structureEntryViewWait) return true;
            // With no environment or world there are no generators to wait on.
            if (environment == null || environment.world == null) return false;
            VoxelPlayDetailGenerator[] generators = environment.world.detailGenerators;
            if (generators == null) return false;
            for (int i = 0; i < generators.Length; i++)
                if (generators[i] is IsekaiLandmarkGenerator generator && generator.IsGenerationInProgress) return true;
            return false;
        }

        /// <summary>
        /// Coroutine: waits one frame, then tears the runtime down and reloads the active scene as
        /// an interactive recovery.
        /// </summary>
        private System.Collections.IEnumerator RecoverFailedGeneration()
        {
            yield return null;
            // Read before TeardownRuntime runs, so the value comes from the still-running state.
            string catalogRoot = ResolveWorldCatalogRoot();
            _runtimeAttemptEpoch++;
            // The persistence lease is released even if teardown throws, though the throw then
            // ends the coroutine before the reload.
            try { TeardownRuntime(); }
            finally { ReleasePersistenceLease(); }
            // The recovery request carries the catalog root and the recovery message.
            _pendingInteractiveRecovery = new InteractiveWorldRecovery(catalogRoot, GenerationRecoveryMessage);
            DismissInteractiveShell();
            VoxelPlay4SceneLifecycle.ShutdownBeforeSceneUnload(environment, controller);
            // Single mode unloads every loaded scene and loads the active one again by name.
            UnityEngine.SceneManagement.SceneManager.LoadScene(
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                UnityEngine.SceneManagement.LoadSceneMode.Single);
        }

        /// <summary>
        /// Behaves like LINQ Single over bindings whose Content equals the handle: throws on a null
        /// list, on no match and on a second match.
        /// </summary>
        private static VoxelPlay4Binding FindSingleVoxelBinding(IReadOnlyList<VoxelPlay4Binding> bindings, ContentHandle handle)
        {
            if (bindings == null) throw new ArgumentNullException(nameof(bindings));
            bool found = false;
            VoxelPlay4Binding selected = default;
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].Content != handle) continue;
                if (found) throw new InvalidOperationException("Sequence contains more than one matching element.");
                found = true;
                selected = bindings[i];
            }
            if (!found) throw new InvalidOperationException("Sequence contains no matching element.");
            return selected;
        }

        /// <summary>
        /// Insertion sort by Id.Value; the strict greater-than keeps equal ids in their original
        /// order. For ids [3, 1, 3] the result is [1, 3, 3], with the first 3 still ahead of the
        /// second.
        /// </summary>
        private static void StableSortFormulaDraftsById(
            List<(AbilityFormulaId Id, uint ExpectedRevision, EntityId Owner, AbilityFormulaBlueprint Blueprint)> drafts)
        {
            for (int index = 1; index < drafts.Count; index++)
            {
                var draft = drafts[index];
                int cursor = index - 1;
                while (cursor >= 0 && drafts[cursor].Id.Value > draft.Id.Value)
                {
                    drafts[cursor + 1] = drafts[cursor];
                    cursor--;
                }
                drafts[cursor + 1] = draft;
            }
        }

        /// <summary>
        /// Returns the blueprint of the owner's draft with the lowest id, or null when the owner
        /// has none; the list need not be sorted, and on equal ids the earlier draft wins because
        /// the test is strict.
        /// </summary>
        private static AbilityFormulaBlueprint FindFirstOwnedFormulaBlueprint(
            IReadOnlyList<(AbilityFormulaId Id, uint ExpectedRevision, EntityId Owner, AbilityFormulaBlueprint Blueprint)> drafts,
            EntityId owner)
        {
            AbilityFormulaBlueprint selected = null;
            ulong lowestId = 0;
            bool found = false;
            for (int i = 0; i < drafts.Count; i++)
            {
                var draft = drafts[i];
                if (draft.Owner != owner) continue;
                if (!found || draft.Id.Value < lowestId)
                {
                    found = true;
                    lowestId = draft.Id.Value;
                    selected = draft.Blueprint;
                }
            }
            return selected;
        }

        /// <summary>
        /// An empty palette yields the shared empty array; otherwise each entry is converted in
        /// order.
        /// </summary>
        private static AbilityFormulaPieceCatalogEntry[] BuildFormulaPieceCatalog(AbilityFormulaPiecePalette palette)
        {
            IReadOnlyList<AbilityFormulaPieceProjection> entries = palette.Entries;
            if (entries.Count == 0) return Array.Empty<AbilityFormulaPieceCatalogEntry>();
            var catalog = new AbilityFormulaPieceCatalogEntry[entries.Count];
            for (int i = 0; i < entries.Count; i++)
                catalog[i] = entries[i].ToCatalogEntry();
            return catalog;
        }

        /// <summary>
        /// SingleOrDefault semantics: null when no template has the key, an exception when two do.
        /// </summary>
        private static IsekaiFormulaTemplateDefinition FindSingleFormulaTemplateOrDefault(
            IReadOnlyList<IsekaiFormulaTemplateDefinition> templates,
            ContentKey templateKey)
        {
            IsekaiFormulaTemplateDefinition match = null;
            for (int i = 0; i < templates.Count; i++)
            {
                if (templates[i].TemplateKey != templateKey) continue;
                if (match != null) throw new InvalidOperationException("Sequence contains more than one matching element.");
                match = templates[i];
            }
            return match;
        }

        private static bool ContainsFormulaTemplate(IReadOnlyList<IsekaiFormulaTemplateDefinition> templates, ContentKey templateKey)
        {
            for (int i = 0; i < templates.Count; i++)
                if (templates[i].TemplateKey == templateKey) return true;
            return false;
        }

        /// <summary>
        /// Single semantics over save actors: a null list, no match or a duplicate actor id all
        /// throw.
        /// </summary>
        private static AbilityActorSaveState FindSingleActor(
            IReadOnlyList<AbilityActorSaveState> actors,
            EntityId targetActor)
        {
            if (actors == null) throw new ArgumentNullException(nameof(actors));

            AbilityActorSaveState match = null;
            for (int i = 0; i < actors.Count; i++)
            {
                if (actors[i].Actor != targetActor) continue;
                if (match != null) throw new InvalidOperationException("Sequence contains more than one matching element.");
                match = actors[i];
            }

            if (match == null) throw new InvalidOperationException("Sequence contains no matching element.");

            return match;
        }

        /// <summary>
        /// Returns the first actor with the id, or null; duplicates are not checked here.
        /// </summary>
        private static AbilityActorSaveState FindFirstActorOrDefault(
            IReadOnlyList<AbilityActorSaveState> actors,
            EntityId targetActor)
        {
            if (actors == null) throw new ArgumentNullException(nameof(actors));
            for (int i = 0; i < actors.Count; i++)
                if (actors[i].Actor == targetActor) return actors[i];
            return null;
        }

        /// <summary>
        /// A landmark generator is still pending when it has no gathering node positions yet, is
        /// generating, or has a native publication waiting. A null array counts as nothing pending.
        /// </summary>
        private static bool HasPendingLandmarkGeneration(VoxelPlayDetailGenerator[] detailGenerators)
        {
            if (detailGenerators == null) return false;

            for (int i = 0; i < detailGenerators.Length; i++)
            {
                if (detailGenerators[i] is IsekaiLandmarkGenerator landmarkGenerator &&
                    (!landmarkGenerator.HasGatheringNodePositions ||
                        landmarkGenerator.IsGenerationInProgress ||
                        landmarkGenerator.IsNativePublicationPending))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Two passes: the first counts actors with an agent position so the result array is sized
        /// exactly. For five actors with two positioned, the second pass fills a two-element array
        /// in list order.
        /// </summary>
        private static EntityId[] CollectAdmittedAgentIds(IReadOnlyList<AbilityActorSaveState> actors)
        {
            int count = 0;
            for (int i = 0; i < actors.Count; i++)
                if (actors[i].AgentPosition.HasValue) count++;
            if (count == 0) return Array.Empty<EntityId>();

            var result = new EntityId[count];
            int next = 0;
            for (int i = 0; i < actors.Count; i++)
                if (actors[i].AgentPosition.HasValue) result[next++] = actors[i].Actor;
            return result;
        }

        /// <summary>
        /// True as soon as one actor has a creature record or an agent position.
        /// </summary>
        private static bool HasAnyCreatureOrAgent(IReadOnlyList<AbilityActorSaveState> actors)
        {
            for (int i = 0; i < actors.Count; i++)
                if (actors[i].Creature != null || actors[i].AgentPosition.HasValue) return true;
            return false;
        }

        /// <summary>
        /// True only when exactly two actors carry creatures and they are the forest sprite at its
        /// expected entity and the road mimic at its expected entity. A third creature, or a right
        /// key under the wrong id, gives false.
        /// </summary>
        private static bool HasExpectedLegacyCreatures(
            IReadOnlyList<AbilityActorSaveState> actors,
            EntityId forestSpriteEntity,
            EntityId roadMimicEntity)
        {
            int creatureCount = 0;
            bool sawForest = false;
            bool sawRoad = false;
            for (int i = 0; i < actors.Count; i++)
            {
                AbilityActorSaveState actor = actors[i];
                if (actor.Creature == null) continue;
                creatureCount++;
                if (actor.Actor == forestSpriteEntity &&
                    actor.Creature.CreatureKey == BuiltInWorldPackIds.ForestSpriteCreature)
                {
                    sawForest = true;
                }

                if (actor.Actor == roadMimicEntity &&
                    actor.Creature.CreatureKey == BuiltInWorldPackIds.RoadMimicCreature)
                {
                    sawRoad = true;
                }
            }

            return creatureCount == 2 && sawForest && sawRoad;
        }

        /// <summary>
        /// First snapshot for the dimension key, or null.
        /// </summary>
        private static WorldDimensionSnapshot FindDimensionSnapshotOrDefault(
            IReadOnlyList<WorldDimensionSnapshot> dimensions,
            ContentKey dimensionKey)
        {
            for (int i = 0; i < dimensions.Count; i++)
                if (dimensions[i].Dimension == dimensionKey) return dimensions[i];
            return null;
        }

        /// <summary>
        /// Returns the first market from the sequence, or null when it is empty; only the first
        /// element is read.
        /// </summary>
        private static ResolvedMarketDefinition FindFirstMarketOrDefault(IEnumerable<ResolvedMarketDefinition> markets)
        {
            foreach (ResolvedMarketDefinition market in markets) return market;
            return null;
        }

        /// <summary>
        /// First active commission with the key, or null.
        /// </summary>
        private static ActiveCommission FindActiveCommissionByKey(
            IReadOnlyList<ActiveCommission> activeCommissions,
            ContentKey commissionKey)
        {
            for (int i = 0; i < activeCommissions.Count; i++)
                if (activeCommissions[i].CommissionKey == commissionKey) return activeCommissions[i];
            return null;
        }

        /// <summary>
        /// Succeeds only for an enabled character controller, found on the controller's field or
        /// else by GetComponent; on false, bounds is left at default.
        /// </summary>
        private bool TryGetPlacementPlayerBounds(out Bounds bounds)
        {
            bounds = default;
            if (controller == null) return false;
            CharacterController character = controller.characterController ?? controller.GetComponent<CharacterController>();
            if (character == null || !character.enabled) return false;
            bounds = character.bounds;
            return true;
        }
    }
}
