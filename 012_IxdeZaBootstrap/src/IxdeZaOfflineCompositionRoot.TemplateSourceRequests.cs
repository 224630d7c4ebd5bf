/*
 * Advances one pending template source capture request, held in _templateSourceRequest, each time
 * ServiceTemplateSourceRequest is called, possibly over several frames. The request moves through
 * readiness stages: it captures source reads, waits a frame, may run one root pool preload, then
 * rebinds. It then leases a phase, borrows the placement plan, captures model, seed, column,
 * producer and material inputs, and builds a proof from which the outbound bundle is taken.
 * FinishTemplateSourceRequest, or FinishTransferredSourceRequest for transfer requests, releases
 * every owned resource in a fixed order and completes the request's Completion with a result, an
 * exception or cancellation. The Active and Cleaning flags block re-entry.
 * _templateRootSceneMutationDepth and _templateAgentEnrollmentOwner make a service pass wait while
 * another scene mutation or enrollment is in progress.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IxdeZa.Core.Presentation.IHotbarView
    {
        /// <summary>
        /// Runs one service pass. Any exception is stored in request.Failure rather than rethrown.
        /// When the pass leaves waiting false, the request becomes Terminal and is finished in the
        /// same call. When waiting is true, the request stays in _templateSourceRequest and the
        /// next call resumes from its ReadinessStage.
        /// </summary>
        private void ServiceTemplateSourceRequest()
        {
            // Filled only by TryBindPresentSourcesWithFirstCurrentMissing when it reports false.
            // It is then handed to the preload's TouchReadyHeight and to the bounded empty attempt
            // and completion.
            ChunkCoord sourceReadsOnly = default;
            TemplateSourceCaptureRequest request = _templateSourceRequest;
            // Active is true only while a pass is running, so a nested call returns without
            // touching the request.
            if (request == null || request.Active)
            {
                return;
            }
            // A canceled request is never processed further: it is marked Terminal and goes
            // straight to cleanup and completion.
            if (request.Canceled || request.IsCancellationRequested)
            {
                request.Cancel();
                request.Terminal = true;
                FinishTemplateSourceRequest(request);
                return;
            }
            // Terminal is also set when FinishTemplateSourceRequest itself threw. Each later call
            // therefore retries the cleanup, skipping owners it already nulled.
            if (request.Terminal)
            {
                FinishTemplateSourceRequest(request);
                return;
            }
            // Cleared in the outer finally on every exit path, including the early waiting returns
            // inside the try.
            request.Active = true;
            // True means "come back next call". Every return that sets it leaves the request
            // unfinished and its owners alive.
            bool waiting = false;
            try
            {
                request.RequireCurrent();
                if (request.ReadinessStage == SourceReadinessStage.AwaitingGenerationAdmission)
                {
                    request.RequireSourceIntentCurrent();
                    request.RequireReadinessCurrent();
                    // ReadinessFrame records the frame in which readiness was captured or a
                    // preload finished. For example, with ReadinessFrame 100, a pass in frame 100
                    // waits and a pass in frame 101 continues, so at least one frame boundary
                    // separates the steps.
                    if (request.ReadinessFrame == Time.frameCount)
                    {
                        waiting = true;
                        return;
                    }
                    // Admission is deferred, not failed, while an agent enrollment owner exists or
                    // a root scene mutation is open.
                    if (_templateAgentEnrollmentOwner != null || _templateRootSceneMutationDepth != 0)
                    {
                        waiting = true;
                        return;
                    }
                    request.RequireMissingSourceHistoryAbsent();
                    // Once admitted, the request continues in the same pass as a rebinding of
                    // sources that already exist.
                    request.ReadinessStage = SourceReadinessStage.RebindingExistingSources;
                }
                // Repeated for every stage, not only after admission, so no source reads are taken
                // while a scene mutation or enrollment is active.
                if (_templateAgentEnrollmentOwner != null || _templateRootSceneMutationDepth != 0)
                {
                    waiting = true;
                    return;
                }
                // Requests without ReadInputIntent skip all source-read capture and go straight to
                // the phase lease. ReadOnlyReservationBinding then stays null, which is why later
                // calls use ?.Invalidate().
                if (request.ReadInputIntent)
                {
                    // The source intent is described once and kept across waiting passes. Later
                    // passes only revalidate it.
                    if (request.SourceIntent == null)
                    {
                        try
                        {
                            SourceIntentStatus status = request.Authority.TryDescribeSourceIntent(
                                request.Actor, request.Sequence, request.InventoryRevision, request.SelectedSlot,
                                request.Anchor, request.Turns, request.Budget, out request.SourceIntent);
                            if (status != SourceIntentStatus.Ready)
                            {
                                throw new InvalidOperationException("Root source intent description rejected: " + status);
                            }
                        }
                        catch (VoxelTemplateAuthority.SourceIntentCleanupFailure failure)
                        {
                            request.SourceIntent = failure.CleanupOwner;
                            throw;
                        }
                    }
                    request.RequireCurrent();
                    request.RequireSourceIntentCurrent();
                    try
                    {
                        // A fresh geometry catalogue is captured on every pass, because the
                        // previous pass's catalogue was either detached into a certificate or
                        // disposed.
                        request.GeometryCatalogue = NativePhysicalGeometryCatalogue.CaptureStrictOwned(environment, request.Budget);
                        // Two references to one object: GeometryCatalogue is the working reference
                        // and can be dropped early, while GeometryCatalogueCleanup is the one that
                        // gets disposed.
                        request.GeometryCatalogueCleanup = request.GeometryCatalogue;
                    }
                    catch (NativePhysicalGeometryCatalogue.CaptureCleanupFailure failure)
                    {
                        request.GeometryCatalogueCleanup = failure.CleanupOwner;
                        throw;
                    }
                    // The catalogue scope must be installed on the same occupancy instance the
                    // composition root owns. Any other binding aborts the request.
                    if (request.SourceOccupancy == null || !ReferenceEquals(request.SourceOccupancy, _templateOccupancy))
                    {
                        throw new InvalidOperationException("Root strict catalogue occupancy binding changed.");
                    }
                    // The scope is disposed before the catalogue cleanup, both here in the
                    // readiness path and in CloseSourceReadInputOwners.
                    request.GeometryCatalogueScope = request.SourceOccupancy.UseStrictGeometryCatalogue(
                        request.GeometryCatalogue, request.Budget);

                    if (request.ReadDirectoryStage)
                    {
                        try
                        {
                            request.ReadDirectory = NativeTemplatePotentialReadDirectory.Capture(_templatePolicy.Layout,
                                request.SourceIntent.Footprint, request.Anchor, request.Turns,
                                request.GeometryCatalogue, request.Budget);
                        }
                        catch (NativeTemplatePotentialReadDirectory.CaptureCleanupFailure failure)
                        {
                            request.ReadDirectory = failure.CleanupOwner;
                            throw;
                        }
                        // First pass for a request that needs source readiness: capture a
                        // readiness inventory, tear down this pass's directory and scope, and turn
                        // the catalogue into a certificate held by the inventory. Then wait for
                        // generation admission in a later frame.
                        if (request.SourceReadiness && request.ReadinessStage == SourceReadinessStage.NotYetGenerated)
                        {
                            try
                            {
                                request.ReadinessOwner = ((NativeTemplatePotentialReadDirectory)request.ReadDirectory).CaptureReadiness(environment, request.Budget);
                            }
                            catch (NativeTemplatePotentialReadDirectory.CaptureCleanupFailure failure)
                            {
                                request.ReadinessOwner = (NativeTemplateSourceReadinessInventory)failure.CleanupOwner;
                                throw;
                            }
                            // The directory and scope go first because both were built over the
                            // catalogue that DetachForReadinessCertificate takes apart next.
                            request.ReadDirectory.Dispose();
                            request.ReadDirectory = null;
                            request.GeometryCatalogueScope.Dispose();
                            request.GeometryCatalogueScope = null;
                            NativePhysicalGeometryCatalogue.ReadinessCertificate certificate =
                                request.GeometryCatalogue.DetachForReadinessCertificate(environment, request.Budget);
                            request.ReadinessOwner.InstallCertificate(certificate);
                            // Both catalogue references are cleared without Dispose. What remains
                            // of the catalogue travels inside the certificate installed on
                            // ReadinessOwner.
                            request.GeometryCatalogue = null;
                            request.GeometryCatalogueCleanup = null;
                            request.ReadinessFrame = Time.frameCount;
                            request.ReadinessStage = SourceReadinessStage.AwaitingGenerationAdmission;
                            waiting = true;
                            return;
                        }
                        // Rebinding after admission: the new directory must see the same read
                        // inventory that was captured before. Binding then either covers every
                        // source or reports a missing chunk.
                        if (request.ReadinessStage == SourceReadinessStage.RebindingExistingSources)
                        {
                            NativeTemplatePotentialReadDirectory directory = (NativeTemplatePotentialReadDirectory)request.ReadDirectory;
                            directory.RequireSameReadInventory(request.ReadinessOwner, request.Budget);
                            request.RequireCurrent();
                            if (!directory.TryBindPresentSourcesWithFirstCurrentMissing(environment, out sourceReadsOnly))
                            {
                                request.ReadDirectory.Dispose();
                                request.ReadDirectory = null;
                                request.GeometryCatalogueScope.Dispose();
                                request.GeometryCatalogueScope = null;
                                request.GeometryCatalogue = null;
                                request.GeometryCatalogueCleanup.Dispose();
                                request.GeometryCatalogueCleanup = null;
                                // The stage is reset before anything below can throw or return, so
                                // a waiting or failed pass never resumes in the rebinding stage.
                                request.ReadinessStage = SourceReadinessStage.AwaitingGenerationAdmission;
                                // When a pool preload already exists on the world, the request
                                // throws NotSupportedException instead of starting another
                                // missing-source operation.
                                if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment.world))
                                {
                                    throw new NotSupportedException(
                                        "UnsupportedGenerationAdmission: this request cannot perform another missing-source operation.");
                                }
                                // When the scene cannot be entered, the pass waits. The read state
                                // is already released and the stage already reset, so the retry
                                // starts from admission.
                                if (!TryEnterTemplateRootSceneMutation())
                                {
                                    waiting = true;
                                    return;
                                }
                                // Pairs TryEnterTemplateRootSceneMutation with
                                // ExitTemplateRootSceneMutation so the depth counter returns to
                                // its prior value on every path.
                                try
                                {
                                    // The chunk revision mutation scope is disposed by the using
                                    // block on every exit, including the waiting return.
                                    using (ChunkRevisionStore.MutationScope mutation = _chunkRevisions.EnterMutation())
                                    {
                                        if (!mutation.IsEntered)
                                        {
                                            throw new InvalidOperationException("Chunk mutations are reserved.");
                                        }
                                        // Everything is revalidated after clock admission, before
                                        // the preload is begun and again before it executes.
                                        // Changes to intent, readiness or missing-source history
                                        // abort the preload.
                                        request.RequireCurrentAfterClockAdmission();
                                        request.RequireSourceIntentCurrent();
                                        request.RequireReadinessCurrent();
                                        request.RequireMissingSourceHistoryAbsent();
                                        NativeRootPoolPreload preload = NativeRootPoolPreload.BeginAfterClockAdmission(environment, request.Budget);
                                        try
                                        {
                                            request.RequireCurrentAfterClockAdmission();
                                            request.RequireSourceIntentCurrent();
                                            request.RequireReadinessCurrent();
                                            request.RequireMissingSourceHistoryAbsent();
                                            if (request.IsCancellationRequested)
                                            {
                                                throw new OperationCanceledException();
                                            }
                                            preload.ExecuteNative();
                                        }
                                        finally
                                        {
                                            preload.Reconcile();
                                        }
                                        preload.TouchReadyHeight(sourceReadsOnly, request.Budget);
                                        request.RequireCurrentAfterClockAdmission();
                                        request.RequireSourceIntentCurrent();
                                        request.RequireReadinessCurrent();
                                        request.RequireMissingSourceHistoryAbsent();
                                        if (request.IsCancellationRequested)
                                        {
                                            throw new OperationCanceledException();
                                        }
                                        // The attempt's observation is passed straight into the
                                        // completion, within the same admission and mutation
                                        // scope.
                                        BoundedEmptyAttempt observation = AttemptBoundedSuccessfulEmptyWithinCurrentAdmission(request, sourceReadsOnly, request.Budget, preload);
                                        CompleteBoundedSuccessfulEmptyWithinCurrentAdmission(request, sourceReadsOnly, request.Budget, preload, observation);
                                        // Resetting ReadinessFrame makes the next admission wait
                                        // at least one more frame after the preload.
                                        request.ReadinessFrame = Time.frameCount;
                                        request.ReadinessStage = SourceReadinessStage.AwaitingGenerationAdmission;
                                        waiting = true;
                                        return;
                                    }
                                }
                                finally
                                {
                                    ExitTemplateRootSceneMutation();
                                }
                            }
                            // Reached only when every source was present, so the directory must
                            // now be bound to the current environment.
                            directory.RequirePresentSourcesBoundTo(environment, request.Budget);
                        }
                        else
                        {
                            ((NativeTemplatePotentialReadDirectory)request.ReadDirectory).BindPresentSources(environment);
                        }
                        // A root source read dependency permit is created only for transfer
                        // requests that ask for one. It is released in CloseSourceReadInputOwners.
                        if (request.Transfer != null && request.Transfer.RequiresRootSourceReadDependencies)
                        {
                            CreateRootSourceReadDependencyPermit(request);
                        }
                    }
                    request.RequireCurrent();
                    request.RequireGeometryCatalogueCurrent();
                    // The rebinding stage repeats the bound-sources check after the catalogue
                    // check, before the reservation binding is built on top of them.
                    if (request.ReadinessStage == SourceReadinessStage.RebindingExistingSources)
                    {
                        ((NativeTemplatePotentialReadDirectory)request.ReadDirectory).RequirePresentSourcesBoundTo(environment, request.Budget);
                    }
                    // One binding instance is installed both on the occupancy and on the template
                    // callers. ValidateReadOnlyReservationBatch later checks that exact instance
                    // by reference.
                    request.ReadOnlyReservationBinding = CreateReadOnlyReservationBinding(request);
                    request.SourceOccupancy.BindBootstrapReadOnlyReservation(request.ReadOnlyReservationBinding);
                    _templateCallers.BindReadOnlyReservation(request.ReadOnlyReservationBinding);
                    request.RequireCurrent();
                    // After a successful rebind the readiness inventory is no longer needed. The
                    // stage becomes ResumedExistingSources, so the rebinding branches are skipped
                    // from here on.
                    if (request.ReadinessStage == SourceReadinessStage.RebindingExistingSources)
                    {
                        request.RequireMissingSourceHistoryAbsent();
                        request.RequireGeometryCatalogueCurrent();
                        request.ReadinessOwner.Dispose();
                        request.ReadinessOwner = null;
                        request.ReadinessStage = SourceReadinessStage.ResumedExistingSources;
                    }
                }

                // Failure to lease the phase is a terminal failure, not a wait.
                if (!TemplateManagedOccupancyLease.TryAcquire(this, out request.Phase, request.Budget))
                {
                    throw new InvalidOperationException("Root source phase admission is unavailable.");
                }
                request.RequireCurrent();
                request.Phase.RequireCurrent(false);
                // Invalidate is called on the binding before each capture step here and inside the
                // plan callback. Requests without a binding skip it through the null-conditional.
                request.ReadOnlyReservationBinding?.Invalidate();
                // TryPrepareCapture produces Core, which owns the plan. Any status other than
                // Ready fails the request.
                TemplatePlacementStatus capture = request.Authority.TryPrepareCapture(
                    request.Actor, request.Sequence, request.InventoryRevision, request.SelectedSlot,
                    request.Anchor, request.Turns, request.Budget, out request.Core, out request.CaptureDiagnostic);
                if (capture != TemplatePlacementStatus.Ready)
                {
                    throw new InvalidOperationException("Root source intent preparation rejected: " + capture);
                }
                request.ReadOnlyReservationBinding?.Invalidate();
                // The plan is reachable only inside this callback, so every step that needs it, up
                // to taking the bundle, runs here.
                request.Core.BorrowPlan(delegate(VoxelTemplatePlan plan)
                {
                    try
                    {
                        request.RequireCurrent();
                        request.Phase.RequireCurrent(false);
                        request.RequireBorrowedSourceIntentCurrent(plan);
                        request.ReadOnlyReservationBinding?.Invalidate();
                        // A null fence means the admitted world is not a plain native model or no
                        // provenance is admitted. Capture then continues without seed, column,
                        // producer and material inputs.
                        request.ModelFence = CapturePlainNativeModelInputs(request.Budget, out request.ModelProvenance,
                            request.Retirement, request.Deadline);
                        // Height-cache capture depends on the model provenance, so it cannot
                        // proceed without a fence.
                        if (request.CaptureHeightCache && request.ModelFence == null)
                        {
                            throw new InvalidOperationException("Root height-cache source requires admitted plain native model inputs.");
                        }
                        if (request.ModelFence != null)
                        {
                            request.ReadOnlyReservationBinding?.Invalidate();
                            // The cast keeps the value, because CapturePlainNativeModelInputs has
                            // already checked that the admitted seed is no greater than
                            // uint.MaxValue.
                            request.SeedInputs = NativeRootSeedInputs.Capture(environment,
                                (uint)request.ModelProvenance.Seed, request.Budget);
                            if (request.CaptureHeightCache)
                            {
                                // Kept on the request until cleanup sets it back to null.
                                request.HeightRegistry = IxdeZaWorldSelection.WorldContentRegistry;
                                if (!request.HeightRegistry.TryGetPreset(request.ModelProvenance.TemplateKey,
                                    out VoxelPlay4WorldGenerationPreset heightPreset))
                                {
                                    throw new InvalidOperationException("Admitted column preset is unavailable.");
                                }
                                try
                                {
                                    request.ReadOnlyReservationBinding?.Invalidate();
                                    request.ColumnInputs = NativeRootColumnInputs.CaptureWithHeightCache(environment, heightPreset,
                                        request.HeightRegistry, _content, request.Budget, request.Deadline);
                                }
                                catch (NativeRootColumnInputs.ConstructionFailure failure)
                                {
                                    request.ColumnInputs = failure.CleanupOwner;
                                    throw;
                                }
                            }
                            else
                            {
                                if (!IxdeZaWorldSelection.WorldContentRegistry.TryGetPreset(request.ModelProvenance.TemplateKey,
                                    out VoxelPlay4WorldGenerationPreset columnPreset))
                                {
                                    throw new InvalidOperationException("Admitted column preset is unavailable.");
                                }
                                request.ReadOnlyReservationBinding?.Invalidate();
                                request.ColumnInputs = NativeRootColumnInputs.Capture(environment, columnPreset,
                                    IxdeZaWorldSelection.WorldContentRegistry, _content, request.Budget);
                            }
                            request.ReadOnlyReservationBinding?.Invalidate();
                            request.ProducerInputs = NativeRootProducerInputs.Capture(environment, request.Budget);
                            request.ReadOnlyReservationBinding?.Invalidate();
                            request.MaterialInputs = NativeRootBiomeMaterialInputs.Capture(environment, _packBindings,
                                _content, request.Budget);
                        }
                        request.RequireCurrent();
                        request.RequireBorrowedSourceIntentCurrent(plan);
                        request.ReadOnlyReservationBinding?.Invalidate();
                        // When a read manifest is required, the retirement capture variant is
                        // chosen by the transfer flags, and WholeTree takes precedence over
                        // NativeGrowth. The borrowed plan is rechecked before and after the
                        // capture.
                        if (request.Retirement != null && request.Retirement.RequiresReadManifest)
                        {
                            request.ReadOnlyReservationBinding?.Invalidate();
                            request.Core.RequireBorrowedPlanCurrent(request.Authority, plan);
                            if (request.Transfer != null && request.Transfer.RequiresWholeTree)
                            {
                                request.Retirement.CaptureCurrentWithWholeTree(request.Budget, request.Deadline, plan, request.SeedInputs);
                            }
                            else if (request.Transfer != null && request.Transfer.RequiresNativeGrowth)
                            {
                                request.Retirement.CaptureCurrentWithNativeGrowth(request.Budget, request.Deadline, plan, request.SeedInputs);
                            }
                            else
                            {
                                request.Retirement.CaptureCurrent(request.Budget, request.Deadline, plan);
                            }
                            request.ReadOnlyReservationBinding?.Invalidate();
                            request.Core.RequireBorrowedPlanCurrent(request.Authority, plan);
                        }
                        else
                        {
                            // Without a manifest, retirement still captures, but without a plan.
                            request.Retirement?.CaptureCurrent(request.Budget, request.Deadline, null);
                        }
                        request.RequireCurrent();
                        request.RequireBorrowedSourceIntentCurrent(plan);
                        request.ReadOnlyReservationBinding?.Invalidate();
                        request.Input = NativeTemplateRootInputV2.Create(plan, request.Backend, request.Budget);
                        request.RequireCurrent();
                        request.RequireBorrowedSourceIntentCurrent(plan);
                        request.ReadOnlyReservationBinding?.Invalidate();
                        // The proof receives Phase and Input, and the request stops holding both.
                        // Cleanup therefore does not dispose them separately once the proof
                        // exists.
                        request.Proof = new PreApplyTemplateProofV2(this, request.Core, plan, request.Phase, request.Input,
                            request.Budget, request.ModelFence, request.SeedInputs, request.ColumnInputs,
                            request.ProducerInputs, request.MaterialInputs);
                        request.Input = null;
                        request.Phase = null;
                        request.ReadOnlyReservationBinding?.Invalidate();
                        request.Proof.RequireCurrent();
                        request.RequireCurrent();
                        request.RequireBorrowedSourceIntentCurrent(plan);
                        request.ReadOnlyReservationBinding?.Invalidate();
                        // The bundle is the request's eventual result. It outlives the proof and
                        // is checked once more after capture.
                        request.Bundle = request.Proof.CaptureMesherFencedOutboundSourceBundleV2(request.Deadline);
                        request.RequireCurrent();
                        request.ReadOnlyReservationBinding?.Invalidate();
                        request.Proof.RequireCurrent();
                        request.RequireBorrowedSourceIntentCurrent(plan);
                    }
                    finally
                    {
                        request.ReadOnlyReservationBinding?.Invalidate();
                        if (request.Proof != null)
                        {
                            request.Proof.Dispose();
                            request.Proof = null;
                        }
                        if (request.Input != null)
                        {
                            request.Input.Dispose();
                            request.Input = null;
                        }
                    }
                });
            }
            catch (Exception exception)
            {
                request.Failure = exception;
            }
            finally
            {
                request.Active = false;
                if (!waiting)
                {
                    request.Terminal = true;
                }
            }
            // Finishing runs after the finally so that Active is already false;
            // FinishTemplateSourceRequest returns immediately while Active is set.
            if (!waiting)
            {
                FinishTemplateSourceRequest(request);
            }
        }

        /// <summary>
        /// Releases everything the request owns and completes it exactly once. Cancellation takes
        /// precedence over Failure, and Failure takes precedence over a result. Cleaning blocks
        /// re-entry. When cleanup throws, the request keeps its slot and is marked Terminal, so the
        /// next service pass retries.
        /// </summary>
        private void FinishTemplateSourceRequest(TemplateSourceCaptureRequest request)
        {
            if (request.Active || request.Cleaning)
            {
                return;
            }
            request.Cleaning = true;
            try
            {
                // Owners are released from the most derived to the least: proof, input, core, then
                // phase.
                request.ReadOnlyReservationBinding?.Invalidate();
                if (request.Proof != null)
                {
                    request.Proof.Dispose();
                    request.Proof = null;
                }
                if (request.Input != null)
                {
                    request.Input.Dispose();
                    request.Input = null;
                }
                if (request.Core != null)
                {
                    request.Core.Dispose();
                    request.Core = null;
                }
                if (request.Phase != null)
                {
                    request.Phase.Dispose();
                    request.Phase = null;
                }
                // Transfer requests have their own publication protocol and return here. The
                // generic cleanup below is not run for them.
                if (request.Transfer != null)
                {
                    FinishTransferredSourceRequest(request);
                    return;
                }

                // A request that appears to have succeeded is revalidated once more. Any mismatch
                // turns it into a failure before the result is published.
                if (request.Failure == null && !request.Canceled)
                {
                    try
                    {
                        request.RequireCurrent();
                        if (request.Retirement != null)
                        {
                            request.Retirement.ValidateCurrent();
                        }
                        request.RequireSourceIntentCurrent();
                    }
                    catch (Exception exception)
                    {
                        request.Failure = exception;
                    }
                }
                request.ClosePassiveValidation();
                request.HeightRegistry = null;
                // With a retirement, the model fence came from retirement.CaptureModels and ends
                // with EndCapture, so the fence reference is dropped without Dispose.
                if (request.Retirement != null)
                {
                    request.Retirement.EndCapture();
                    request.ModelFence = null;
                }
                if (request.ModelFence != null)
                {
                    request.ModelFence.Dispose();
                    request.ModelFence = null;
                }
                if (request.SeedInputs != null)
                {
                    request.SeedInputs.Dispose();
                    request.SeedInputs = null;
                }
                if (request.ColumnInputs != null)
                {
                    request.ColumnInputs.Dispose();
                    request.ColumnInputs = null;
                }
                if (request.ProducerInputs != null)
                {
                    request.ProducerInputs.Dispose();
                    request.ProducerInputs = null;
                }
                if (request.MaterialInputs != null)
                {
                    request.MaterialInputs.Dispose();
                    request.MaterialInputs = null;
                }
                CloseSourceReadInputOwners(request);
                // The result is claimed only when no failure is recorded.
                if (request.Failure == null)
                {
                    request.TryClaimResult();
                }
                // A failed or canceled request never publishes its bundle, so the bundle is
                // disposed here.
                if (request.Failure != null || request.Canceled)
                {
                    if (request.Bundle != null)
                    {
                        request.Bundle.Dispose();
                        request.Bundle = null;
                    }
                }

                if (request.Retirement != null)
                {
                    request.Retirement.Pump();
                }
                request.Registration.Dispose();
                if (request.Metadata != null)
                {
                    request.Metadata.Dispose();
                    request.Metadata = null;
                }
                // A Canceled request completes as canceled even when a Failure is also recorded.
                if (request.Canceled || request.Failure != null)
                {
                    if (request.Bundle != null)
                    {
                        request.Bundle.Dispose();
                        request.Bundle = null;
                    }
                    if (request.Canceled)
                    {
                        request.Completion.TrySetCanceled();
                    }
                    else
                    {
                        request.Completion.TrySetException(request.Failure);
                    }
                }
                else if (request.Completion.TrySetResult(request.Bundle))
                {
                    request.Bundle = null;
                }
                else if (request.Bundle != null)
                {
                    request.Bundle.Dispose();
                    request.Bundle = null;
                }
                // The slot is cleared only if it still holds this request, so a newer request
                // stored in it is not dropped.
                if (ReferenceEquals(_templateSourceRequest, request))
                {
                    _templateSourceRequest = null;
                }
            }
            catch (Exception exception)
            {
                request.Failure = exception;
                request.Terminal = true;
            }
            finally
            {
                request.Cleaning = false;
            }
        }

        /// <summary>
        /// Releases the source-read owners in dependency order: reservation binding, permit,
        /// directory, catalogue scope, catalogue cleanup, readiness inventory, then source intent.
        /// On an apparent success the catalogue is checked first, and a failed check throws to the
        /// caller before anything is released.
        /// </summary>
        private void CloseSourceReadInputOwners(TemplateSourceCaptureRequest request)
        {
            if (request.Failure == null && !request.Canceled)
            {
                request.RequireGeometryCatalogueCurrent();
            }
            request.CloseReadOnlyReservationBinding();
            if (request.RootSourcePermit != null)
            {
                request.RootSourcePermit.Dispose();
                request.RootSourcePermit = null;
            }
            if (request.ReadDirectory != null)
            {
                request.ReadDirectory.Dispose();
                request.ReadDirectory = null;
            }
            if (request.GeometryCatalogueScope != null)
            {
                request.GeometryCatalogueScope.Dispose();
                request.GeometryCatalogueScope = null;
            }
            // These two are references only. The catalogue itself is disposed through
            // GeometryCatalogueCleanup.
            request.SourceOccupancy = null;
            request.GeometryCatalogue = null;
            if (request.GeometryCatalogueCleanup != null)
            {
                request.GeometryCatalogueCleanup.Dispose();
                request.GeometryCatalogueCleanup = null;
            }
            if (request.ReadinessOwner != null)
            {
                request.ReadinessOwner.Dispose();
                request.ReadinessOwner = null;
            }
            if (request.SourceIntent != null)
            {
                request.SourceIntent.Dispose();
                request.SourceIntent = null;
            }
        }

        /// <summary>
        /// Builds the bootstrap read-only reservation binding from the callers' original
        /// reservation reader and batch factory. The request's catalogue and scope, the runtime
        /// attempt epoch, the source lifetime and SaveGeneration are passed along with them.
        /// </summary>
        private NativeRootReadOnlyReservationBinding CreateReadOnlyReservationBinding(TemplateSourceCaptureRequest request)
        {
            return NativeRootReadOnlyReservationBinding.RegisterBootstrapComposition(this, _identitySession, _templateCallers,
                request.SourceOccupancy, _templateCallers.OriginalReservationReader, _templateCallers.OriginalBatchFactory,
                request.GeometryCatalogueScope, request.GeometryCatalogue, request.Budget, _runtimeAttemptEpoch,
                _templateSourceLifetime, SaveGeneration);
        }

        /// <summary>
        /// Throws unless it runs on the template source thread with a binding that is the current
        /// request's binding, passed together with this root's own caller binding. The request must
        /// also still be current.
        /// </summary>
        internal void ValidateReadOnlyReservationBatch(NativeRootReadOnlyReservationBinding binding, RootTemplateCallerBinding caller)
        {
            RequireTemplateSourceThread();
            TemplateSourceCaptureRequest request = _templateSourceRequest;
            if (request == null || !ReferenceEquals(request.ReadOnlyReservationBinding, binding)
                || !ReferenceEquals(caller, _templateCallers))
            {
                throw new InvalidOperationException("Root reservation request changed during batch admission.");
            }
            request.RequireCurrent();
        }

        /// <summary>
        /// Completes a transfer request. On failure or cancellation the transfer is quarantined and
        /// everything is released. On success the transfer is staged under the passive validation
        /// and, if required, the writer cut, then the bundle is published. A publication that does
        /// not happen is turned into a failure that quarantines the transfer.
        /// </summary>
        private void FinishTransferredSourceRequest(TemplateSourceCaptureRequest request)
        {
            NativeCurrentValueTransfer transfer = request.Transfer;
            try
            {
                // Unlike the generic path, a pending cancellation request alone also counts as
                // cancellation here.
                if (request.Failure != null || request.Canceled || request.IsCancellationRequested)
                {
                    // Quarantine comes first, before the retirement capture ends and before any
                    // owner is released.
                    transfer.Quarantine();
                    request.Retirement.EndCapture();
                    request.ModelFence = null;
                    request.ClosePassiveValidation();
                    if (request.SeedInputs != null)
                    {
                        request.SeedInputs.Dispose();
                        request.SeedInputs = null;
                    }
                    if (request.ColumnInputs != null)
                    {
                        request.ColumnInputs.Dispose();
                        request.ColumnInputs = null;
                    }
                    if (request.ProducerInputs != null)
                    {
                        request.ProducerInputs.Dispose();
                        request.ProducerInputs = null;
                    }
                    if (request.MaterialInputs != null)
                    {
                        request.MaterialInputs.Dispose();
                        request.MaterialInputs = null;
                    }
                    CloseSourceReadInputOwners(request);
                    request.Registration.Dispose();
                    if (request.Bundle != null)
                    {
                        request.Bundle.Dispose();
                        request.Bundle = null;
                    }
                    if (request.Metadata != null)
                    {
                        request.Metadata.Dispose();
                        request.Metadata = null;
                    }
                    request.Retirement.Pump();
                    if (request.Canceled || request.IsCancellationRequested)
                    {
                        request.Completion.TrySetCanceled();
                    }
                    else
                    {
                        request.Completion.TrySetException(request.Failure);
                    }
                    if (ReferenceEquals(_templateSourceRequest, request))
                    {
                        _templateSourceRequest = null;
                    }
                    return;
                }
                // Passive validation is prepared once and reused if an earlier attempt already
                // prepared it.
                if (request._preparedValidation == null)
                {
                    request.PreparePassiveValidation();
                }
                TemplateSourceCaptureRequest.PreparedPassiveValidation validation = request._preparedValidation;
                TemplateSourceCaptureRequest.SourceWriterCutProfile writerCut =
                    request.Transfer.RequiresSourceWriterCut ? request.PrepareSourceWriterCutProfile() : null;
                validation.PrepareTransferCleanup(request.Retirement.TransferModels, request.Retirement.TransferRing,
                    request.Retirement.TransferCurrent, request.Retirement.TransferGroup);
                if (request.ReadInputIntent)
                {
                    request.RequireCurrent();
                }
                // Registration is disposed before the final clock transfer. Intent and catalogue
                // are then rechecked after the clock.
                request.Registration.Dispose();
                request.Retirement.TransferFinalClock();
                request.RequireSourceIntentCurrent();
                request.RequireGeometryCatalogueCurrent();
                try
                {
                    if (writerCut != null)
                    {
                        // The writer-cut profile must be the same instance prepared before the
                        // final clock. On failure, TryEnter supplies the message that is thrown.
                        if (!ReferenceEquals(request._sourceWriterCutProfile, writerCut))
                        {
                            throw new InvalidOperationException("SOURCE writer-cut owner changed after final clock.");
                        }
                        if (!writerCut.TryEnter(out string reason))
                        {
                            throw new InvalidOperationException(reason);
                        }
                    }
                    validation.RequireCurrent();
                    request.Retirement.ValidateCurrent();
                    request.RequireGroupRevisions();
                    validation.ValidateTransferCleanup();
                    writerCut?.RequireCurrent();
                    // Staging happens only after all validations pass, with the writer cut checked
                    // on both sides. The finally always exits the cut.
                    request.Retirement.StageTransfer();
                    writerCut?.RequireCurrent();
                }
                finally
                {
                    writerCut?.Exit();
                }
                request.ClosePassiveValidation();
                request.HeightRegistry = null;
                request.ModelFence = null;
                if (request.SeedInputs != null)
                {
                    request.SeedInputs.Dispose();
                    request.SeedInputs = null;
                }
                if (request.ColumnInputs != null)
                {
                    request.ColumnInputs.Dispose();
                    request.ColumnInputs = null;
                }
                if (request.ProducerInputs != null)
                {
                    request.ProducerInputs.Dispose();
                    request.ProducerInputs = null;
                }
                if (request.MaterialInputs != null)
                {
                    request.MaterialInputs.Dispose();
                    request.MaterialInputs = null;
                }
                CloseSourceReadInputOwners(request);
                if (request.Metadata != null)
                {
                    request.Metadata.Dispose();
                    request.Metadata = null;
                }
                // Cancellation arriving after staging becomes an exception. The catch quarantines
                // the transfer, and the next pass completes the request as canceled.
                if (request.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
                request.TryClaimResult();
                // Publication requires both that the request was not canceled and that the
                // Completion accepted the bundle. The outcome is reported to the transfer either
                // way.
                bool published = !request.Canceled && request.Completion.TrySetResult(request.Bundle);
                if (published)
                {
                    request.Bundle = null;
                }
                transfer.FinishPublication(published);
                if (!published)
                {
                    throw new InvalidOperationException("CURRENT transfer lost result publication.");
                }
                if (ReferenceEquals(_templateSourceRequest, request))
                {
                    _templateSourceRequest = null;
                }
            }
            catch (Exception exception)
            {
                transfer.Quarantine();
                request.Failure = exception;
                request.Terminal = true;
            }
        }

        /// <summary>
        /// Returns a model input fence only for a plain native preset: native execution present,
        /// with no authored designs and no tree inputs. It returns null when no provenance is
        /// admitted or the preset is not plain, and throws when the admitted preset is missing.
        /// provenance is set only when a fence is returned.
        /// </summary>
        private NativeRootModelInputFence CapturePlainNativeModelInputs(NativeStorageBudget budget,
            out WorldGenerationProvenance provenance, NativeRootSourceRetirementHandle retirement = null,
            NativeDeadline deadline = null)
        {
            provenance = default;
            DrainBackgroundSave();
            if (_identitySession == null
                || !_identitySession.TryGetAdmittedGenerationProvenance(out WorldGenerationProvenance admitted))
            {
                return null;
            }
            if (!IxdeZaWorldSelection.WorldContentRegistry.TryGetPreset(admitted.TemplateKey,
                out VoxelPlay4WorldGenerationPreset preset))
            {
                throw new InvalidOperationException("Admitted native model preset is unavailable.");
            }
            if (preset.NativeExecution == null || preset.AuthoredDesigns != null || preset.TreeInputs != null)
            {
                return null;
            }
            RequirePlainNativeModelContext(admitted);
            // Without a retirement the fence is captured directly. With one, the retirement
            // captures and owns it.
            NativeRootModelInputFence fence = retirement == null
                ? NativeRootModelInputFence.Capture(environment.world, _packBindings, _content, budget)
                : retirement.CaptureModels(environment.world, _packBindings, _content, budget, deadline);
            try
            {
                // The context is checked again after capture. If it changed, only a directly
                // captured fence is disposed, because a retirement-owned fence is ended by the
                // retirement.
                RequirePlainNativeModelContext(admitted);
                provenance = admitted;
                return fence;
            }
            catch
            {
                if (retirement == null)
                {
                    fence.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Throws one generic error if anything has changed. It checks the admitted provenance, the
        /// environment and world identity, the seed, the plain native preset and its execution
        /// digest, the config hash, the selected generation key, and that provenance recreated from
        /// the content equals the admitted one.
        /// </summary>
        private void RequirePlainNativeModelContext(WorldGenerationProvenance expected)
        {
            DrainBackgroundSave();
            if (_identitySession == null
                || !_identitySession.TryGetAdmittedGenerationProvenance(out WorldGenerationProvenance admitted)
                || admitted != expected
                || environment == null
                || !environment.initialized
                || environment.world == null
                || _ownedPreparedWorld == null
                || !ReferenceEquals(environment.world, _ownedPreparedWorld)
                || admitted.Seed > uint.MaxValue
                || environment.world.seed != (int)(uint)admitted.Seed
                || !IxdeZaWorldSelection.WorldContentRegistry.TryGetPreset(admitted.TemplateKey,
                    out VoxelPlay4WorldGenerationPreset preset)
                || preset.NativeExecution == null
                || preset.NativeExecution.Digest != NativeExecutionContractV1.Instance.Digest
                || preset.AuthoredDesigns != null
                || preset.TreeInputs != null
                || preset.ConfigHash != admitted.ConfigHash
                || !IxdeZaWorldSelection.TryGetSelectedGenerationKey(_selectedPack, _selectedGenerationPresetKey,
                    out ContentKey selectedKey)
                || selectedKey != admitted.TemplateKey
                || !IxdeZaWorldSelection.TryCreateGenerationProvenanceFor(admitted.TemplateKey, admitted.WorldId,
                    _content, admitted.Seed, out WorldGenerationProvenance recreated, IxdeZaWorldSelection.PackBindingRegistry)
                || recreated != admitted)
            {
                throw new InvalidOperationException("Admitted plain native model provenance or frozen context changed.");
            }
        }

        /// <summary>
        /// Refuses entry while a pool preload exists on the world, while canonical paint owns scene
        /// admission, or while the enrollment owner holds a scene reservation. Otherwise it raises
        /// the depth, and a non-zero depth makes service passes wait.
        /// </summary>
        private bool TryEnterTemplateRootSceneMutation()
        {
            if (VoxelPlay4RuntimeWorldOwnership.HasPoolPreload(environment == null ? null : environment.world)
                || CanonicalPaintOwnsSceneAdmission
                || (_templateAgentEnrollmentOwner?.HoldsSceneReservation ?? false))
            {
                return false;
            }
            _templateRootSceneMutationDepth++;
            return true;
        }

        /// <summary>
        /// Unlike TryEnterTemplateRootSceneMutation, this either enters or throws, and ignores any
        /// existing pool preload. Entering invalidates any scene reservation held by the enrollment
        /// owner.
        /// </summary>
        private void EnterInvalidatingTemplateRootSceneMutation()
        {
            if (CanonicalPaintOwnsSceneAdmission)
            {
                throw new InvalidOperationException("Canonical generation owns the current root scene window.");
            }
            _templateRootSceneMutationDepth++;
            _templateAgentEnrollmentOwner?.InvalidateSceneReservation();
        }

        /// <summary>
        /// Must be called once for each successful enter. Service passes keep waiting until the
        /// depth returns to zero.
        /// </summary>
        private void ExitTemplateRootSceneMutation()
        {
            _templateRootSceneMutationDepth--;
        }
    }
}
