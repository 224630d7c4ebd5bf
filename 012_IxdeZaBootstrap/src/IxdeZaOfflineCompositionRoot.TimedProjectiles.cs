/*
 * Runs timed projectiles for the offline root: it turns built-in ranged item rows into projectile
 * definitions, builds a projectile authority along one of three capture paths, advances scheduled
 * projectiles each tick, catches them up before a save, tears the runtime down and shows
 * detonations. The advance and save paths share the active authority, the world query, chunk
 * readiness, a schedule cursor and either the owned detonation output or the
 * `_committedProjectileDetonations` list. Detonations produced while a geometry batch is open are
 * shown only after the batch is disposed. `PrepareTimedProjectileQueryContext` must run before an
 * authority is created, because every creation path reads `_timedProjectileWorldQuery`.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using UnityEngine;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Upper bound on projectile advances across all passes of one save catch-up. Rows that are
        /// already current do not count against it.
        /// </summary>
        private const int TimedProjectileSaveCatchUpBudget = 256;

        /// <summary>
        /// Read-only view of the `_homeAmbience` field; it has no setter.
        /// </summary>
        public IxdeZaHomeAmbience HomeAmbience
        {
            get { return _homeAmbience; }
        }

        /// <summary>
        /// Returns false only when the pack's combat profile or the content is missing; otherwise
        /// it returns true, even if the list is empty. Rows of another kind, or whose item key does
        /// not resolve, are skipped.
        /// </summary>
        private bool TryCollectTimedProjectileDefinitionsForAdoption(out List<TimedProjectileItemDefinition> definitions)
        {
            definitions = null;
            if (_activePack?.CombatProfile == null || _content == null)
                return false;

            var collected = new List<TimedProjectileItemDefinition>();
            // Declared outside the loop so that it can serve as the out target of each
            // `TryResolve` call.
            var item = default(ContentHandle);
            foreach (var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                if (row.Kind != BuiltInNativeItemDefinitions.RangedKind.TimedProjectile
                    || !_content.TryResolve(row.ItemKey, out item))
                    continue;

                // Cooldown and fuse seconds become whole ticks by rounding up, with a floor of
                // one. At 20 ticks per second, 0.5 s gives 10 ticks, 0.01 s gives ceil(0.2) = 1
                // tick, and 0 s gives max(1, 0) = 1 tick.
                collected.Add(new TimedProjectileItemDefinition(
                    item,
                    row.Damage,
                    row.Radius,
                    row.LaunchSpeed,
                    row.Gravity,
                    row.CollisionRadius,
                    (uint)Math.Max(1d, Math.Ceiling(row.CooldownSeconds * (double)AbilityTicksPerSecond)),
                    (uint)Math.Max(1d, Math.Ceiling(row.FuseSeconds * (double)AbilityTicksPerSecond))));
            }
            // The out value stays null on the false path, so callers must check the return value
            // before using it.
            definitions = collected;
            return true;
        }

        /// <summary>
        /// Returns null when definitions can't be collected. Otherwise it prepares owned output
        /// when capture is requested, builds the world query, creates the authority and stages it.
        /// If anything throws before `published` is set, the finally block undoes the output, the
        /// query and the pending custody.
        /// </summary>
        private TimedProjectileItemAuthority CreateTimedProjectileAuthority(InventoryStore inventories, AbilityAuthority abilities)
        {
            if (!TryCollectTimedProjectileDefinitions(inventories, abilities, out var definitions))
                return null;

            var releasePendingCustody = EnsureOwnedStagedProjectileCustody();
            var published = false;
            // The cleanup acknowledgement is cleared at the start, so an acknowledgement from an
            // earlier teardown can't be mistaken for this one.
            _projectileCleanupAck = default(RootProjectileCleanupAck);
            try
            {
                if (_ownedProjectileCaptureRequested)
                {
                    // Closes any previous output before the out parameter below overwrites
                    // `_ownedDetonationOutput`. The close is a no-op when nothing is assigned.
                    CloseOwnedDetonationOutput();
                    CoreMemoryStatus outputStatus;
                    // The EngineDomainV2 profile prepares output through the capture context.
                    // Every other profile prepares it from the content alone.
                    if (EffectiveCaptureProfile == CoreCaptureProfile.EngineDomainV2)
                        outputStatus = IxdeZaCoreCaptureHost.TryPrepareProfileDetonationOutput(
                            EffectiveCaptureProfile, in _coreCaptureContext, _content,
                            TimedProjectileOutputCapacity, out _ownedDetonationOutput);
                    else
                        outputStatus = IxdeZaCoreCaptureHost.TryPrepareDetonationOutput(
                            _content, TimedProjectileOutputCapacity, out _ownedDetonationOutput);
                    // Throwing here leaves `published` false, so the finally block releases what
                    // was prepared.
                    if (outputStatus != CoreMemoryStatus.Success)
                        throw new InvalidOperationException("Owned projectile output capacity is unavailable.");
                }

                // Must come before authority creation: all three branches pass
                // `_timedProjectileWorldQuery`, which this call replaces.
                PrepareTimedProjectileQueryContext();

                TimedProjectileItemAuthority authority;
                // There are three creation paths: the V2 profile helper, the host-built owned
                // capture authority, and direct construction with the same arguments.
                if (EffectiveCaptureProfile == CoreCaptureProfile.EngineDomainV2)
                {
                    authority = CreateV2TimedProjectileAuthority(inventories, abilities, definitions);
                }
                else if (_ownedProjectileCaptureRequested)
                {
                    var status = IxdeZaCoreCaptureHost.TryCreateTimedProjectileAuthority(
                        _activePack, inventories, abilities, _activePack.CombatProfile.Health, definitions,
                        _timedProjectileWorldQuery, out authority, TimedProjectileOutputCapacity,
                        AbilityTicksPerSecond, 256);
                    if (status != CoreMemoryStatus.Success)
                        throw new InvalidOperationException("Owned projectile raw metadata is unavailable: " + status);
                }
                else
                {
                    authority = new TimedProjectileItemAuthority(
                        _activePack, inventories, abilities, _activePack.CombatProfile.Health, definitions,
                        _timedProjectileWorldQuery, TimedProjectileOutputCapacity, AbilityTicksPerSecond, 256);
                }

                // Only the staged field is set. `_timedProjectileAuthority`, which the advance and
                // save paths read, is not assigned here.
                _stagedTimedProjectileAuthority = authority;
                // Set before producer binding, so a binding failure below throws without running
                // the prefix cleanup in the finally block.
                published = true;
                if (_ownedProjectileCaptureRequested
                    && _ownedDetonationOutput.TryBindProducer(authority) != CoreMemoryStatus.Success)
                    throw new InvalidOperationException("Owned projectile output producer binding failed.");
                return authority;
            }
            finally
            {
                if (!published)
                    CleanupUnpublishedStagedProjectilePrefix(releasePendingCustody);
            }
        }

        /// <summary>
        /// Rebuilds the query context. The world query resolves bodies with
        /// `ResolveTimedProjectileBody` and filters targets with `IsTimedProjectileLegalTarget`,
        /// and the readiness tracker wraps that query together with the chunk revisions.
        /// </summary>
        private void PrepareTimedProjectileQueryContext()
        {
            _timedProjectileWorldQuery = new IxdeZaTimedProjectileWorldQuery(
                environment, ResolveTimedProjectileBody, IsTimedProjectileLegalTarget);
            _timedProjectileReadiness = new IxdeZaProjectileChunkReadiness(_timedProjectileWorldQuery, 2, _chunkRevisions);
            // Resetting to 1 makes the first advance begin at the lowest scheduled instance id.
            _timedProjectileScheduleCursor = 1ul;
        }

        /// <summary>
        /// Undoes `PrepareTimedProjectileQueryContext` and output preparation after a failed
        /// creation. It logs instead of rethrowing, so an exception already unwinding through the
        /// caller's finally block is not replaced.
        /// </summary>
        private void CleanupUnpublishedStagedProjectilePrefix(bool releasePendingCustody)
        {
            try
            {
                CloseOwnedDetonationOutput();
                _timedProjectileWorldQuery?.Dispose();
                _timedProjectileWorldQuery = null;
                _timedProjectileReadiness = null;
                _timedProjectileScheduleCursor = 1ul;
                if (releasePendingCustody)
                    ReleaseOwnedStagedProjectileCustody();
            }
            catch (Exception ex)
            {
                // Even a failure while logging is swallowed, so nothing escapes the cleanup.
                try { Debug.LogException(ex, this); }
                catch { }
            }
        }

        /// <summary>
        /// Per-tick advance. It resumes at the cursor, advances up to
        /// `_timedProjectileAdvanceBudget` rows in wrapping order, shows any detonations once the
        /// batch closes, and then commits the new cursor. It returns silently when the runtime is
        /// incomplete or the budget is zero or negative.
        /// </summary>
        private void AdvanceTimedProjectileRuntime(ulong tick)
        {
            // Owned mode first finishes any output teardown, then drains output that is ready,
            // before looking at the schedule.
            if (_ownedProjectileCaptureRequested)
            {
                CompletePendingDetonationOutputCleanup();
                if (_timedProjectileWorldQuery?.CanRequestChunks ?? false)
                    PresentCommittedProjectileDetonations();
            }
            if (_timedProjectileAuthority == null || _timedProjectileWorldQuery == null
                || _timedProjectileReadiness == null || _timedProjectileAdvanceBudget <= 0)
                return;

            var authority = _timedProjectileAuthority;
            // If the session can't begin, this tick does nothing and the cursor stays put.
            if (IxdeZaProjectileCaptureSession.TryBegin(EffectiveCaptureProfile, in _coreCaptureContext,
                    in _ownedProjectileIO, authority, out var session, false) != CoreMemoryStatus.Success)
                return;

            using (session)
            {
                if ((_ownedProjectileCaptureRequested && !session.IsFor(authority, _content))
                    || session.TryGetCount(out var count) != CoreMemoryStatus.Success || count == 0)
                    return;

                // Finds the first row, in read order, whose id is at or past the cursor. With ids
                // 3, 5, 9 and cursor 6, start becomes 2 (id 9). With cursor 10 no row matches, so
                // start wraps to 0.
                var start = 0;
                for (; start < count; start++)
                {
                    if (session.TryRead(start, out var scheduled) != CoreMemoryStatus.Success)
                        return;
                    if (scheduled.InstanceId >= _timedProjectileScheduleCursor)
                        break;
                }
                if (start >= count)
                    start = 0;

                // Advances at most one full lap. With count 3, start 2 and budget 5, steps is 3
                // and the rows visited are indices 2, 0, 1.
                var steps = Math.Min(_timedProjectileAdvanceBudget, count);
                var nextCursor = _timedProjectileScheduleCursor;
                // Without a geometry batch nothing is advanced, and the cursor is unchanged.
                if (!_timedProjectileWorldQuery.TryBeginBatch(out var batch))
                    return;

                var faulted = false;
                try
                {
                    for (var step = 0; step < steps; step++)
                    {
                        // In owned mode, each step first checks that the authority was not swapped
                        // or cleared mid-batch. Returning leaves the cursor unchanged, but the
                        // finally block still runs.
                        if (_ownedProjectileCaptureRequested
                            && (authority != _timedProjectileAuthority || !session.IsFor(authority, _content)))
                            return;

                        if (session.TryRead((start + step) % count, out var row) != CoreMemoryStatus.Success)
                            return;

                        var writer = default(ProjectileDetonationWriter);
                        // When no output slot is available the loop stops early. Rows already
                        // advanced still move the cursor.
                        if (_ownedProjectileCaptureRequested
                            && session.TryBeginDetonationWrite(in _ownedDetonationOutput, authority, _content, out writer) != CoreMemoryStatus.Success)
                            break;

                        using (writer)
                        {
                            // Owned mode advances the authority captured before the loop; the
                            // other mode reads the field, which holds the same value at this
                            // point.
                            var decision = session.Advance(
                                _ownedProjectileCaptureRequested ? authority : _timedProjectileAuthority,
                                row.InstanceId, tick, _timedProjectileWorldQuery);
                            // Owned mode publishes the detonation to the shared output and throws
                            // if publishing fails. The other mode queues it in the list, which is
                            // shown after the batch.
                            if (decision.Detonation != null)
                            {
                                var projection = TimedProjectileDetonationProjection.FromCommitted(decision.Detonation);
                                if (_ownedProjectileCaptureRequested)
                                {
                                    if (writer.TryPublish(ref projection) != CoreMemoryStatus.Success)
                                        throw new InvalidOperationException("Committed projectile output remains pending.");
                                }
                                else
                                {
                                    _committedProjectileDetonations.Add(projection);
                                }
                            }

                            if (_ownedProjectileCaptureRequested
                                && (authority != _timedProjectileAuthority || !session.IsFor(authority, _content)))
                                return;

                            // A row whose world is not ready still moves the cursor past it. The
                            // missing chunk is recorded and requested after the batch closes.
                            if (decision.Status == TimedProjectileItemStatus.WorldNotReady)
                                _timedProjectileReadiness.CaptureMissingChunk();

                            // The next tick resumes after this row. An id of `ulong.MaxValue`
                            // wraps to 1, so the cursor never becomes 0.
                            nextCursor = row.InstanceId == ulong.MaxValue ? 1ul : row.InstanceId + 1ul;
                        }
                    }
                }
                catch
                {
                    // Marks the failure so the finally block can keep cleanup errors from hiding
                    // the original exception.
                    faulted = true;
                    throw;
                }
                finally
                {
                    // The batch is disposed before presentation. In owned mode after a fault,
                    // cleanup and presentation errors are only logged; on every other path they
                    // propagate.
                    batch.Dispose();
                    if (_ownedProjectileCaptureRequested && faulted)
                    {
                        try
                        {
                            CompletePendingDetonationOutputCleanup();
                            PresentCommittedProjectileDetonations();
                        }
                        catch (Exception ex)
                        {
                            try { Debug.LogException(ex, this); }
                            catch { }
                        }
                    }
                    else
                    {
                        CompletePendingDetonationOutputCleanup();
                        PresentCommittedProjectileDetonations();
                    }
                }

                // Presentation can run the full teardown, which nulls `_timedProjectileAuthority`.
                // In that case the cursor must not be written back.
                if (_ownedProjectileCaptureRequested
                    && (authority != _timedProjectileAuthority || !session.IsFor(authority, _content)))
                    return;

                // The cursor is committed only after a full pass; chunk requests go out once the
                // batch is gone.
                _timedProjectileScheduleCursor = nextCursor;
                _timedProjectileReadiness.RequestCapturedChunks();
            }
        }

        /// <summary>
        /// A target policy exists only for the Isekai pack, and only when it has a combat profile
        /// and a creature authority. Otherwise the policy stays null and every target check fails.
        /// </summary>
        private void RefreshTimedProjectileTargetPolicy()
        {
            _timedProjectileTargetPolicy = null;
            if (_selectedPack != IxdeZaBuiltInPack.Isekai
                || _activePack?.CombatProfile == null || _creatureAuthority == null)
                return;

            _timedProjectileTargetPolicy = new IsekaiMeleeWorldQuery(
                _activePack,
                _creatureAuthority,
                new IxdeZaMeleeWorldCollisionQuery(environment, controller, ResolveMeleeTargetCollider));
        }

        /// <summary>
        /// The local actor collides through the controller's character controller; every other
        /// actor uses the melee collider resolver.
        /// </summary>
        private Collider ResolveTimedProjectileBody(EntityId actor)
        {
            if (actor == _actor)
                return controller == null ? null : controller.characterController;
            return ResolveMeleeTargetCollider(actor);
        }

        /// <summary>
        /// A target is legal only under the Isekai pack with a policy present, and only when that
        /// policy accepts the pair.
        /// </summary>
        private bool IsTimedProjectileLegalTarget(EntityId actor, EntityId target)
        {
            return _selectedPack == IxdeZaBuiltInPack.Isekai
                && _timedProjectileTargetPolicy != null
                && _timedProjectileTargetPolicy.IsLegalTarget(actor, target);
        }

        /// <summary>
        /// Brings every scheduled projectile up to a single save tick. The tick is the later of
        /// `CurrentAbilityTick` and the ability authority's tick. The method returns true when
        /// there is nothing to advance or all rows are current. It returns false with a message
        /// when it must retry later, and throws on hard failures.
        /// </summary>
        private bool TryPrepareTimedProjectileCaptureTick(out ulong tick, out string notReadyMessage)
        {
            tick = CurrentAbilityTick;
            notReadyMessage = string.Empty;
            if (_ownedProjectileCaptureRequested)
            {
                CompletePendingDetonationOutputCleanup();
                if (_timedProjectileWorldQuery?.CanRequestChunks ?? false)
                    PresentCommittedProjectileDetonations();
            }
            if (_timedProjectileAuthority == null || _abilityAuthority == null)
                return true;

            // The tick never moves backward. If abilities are behind, they advance first and their
            // decisions are shown, so projectile advances see ability state at the same tick.
            if (_abilityAuthority.CurrentTick > tick)
                tick = _abilityAuthority.CurrentTick;
            if (_abilityAuthority.CurrentTick < tick)
            {
                var decisions = _abilityAuthority.AdvanceTo(tick);
                for (var i = 0; i < decisions.Count; i++)
                    PresentAbilityDecision(decisions[i]);
            }

            var authority = _timedProjectileAuthority;
            // A probe session checks for pending rows and is closed before any geometry batch
            // opens. With zero pending, the save proceeds without a batch.
            if (IxdeZaProjectileCaptureSession.TryBegin(EffectiveCaptureProfile, in _coreCaptureContext,
                    in _ownedProjectileIO, authority, out var probe, false) != CoreMemoryStatus.Success)
            {
                notReadyMessage = "Projectile capture is not ready for save.";
                return false;
            }
            using (probe)
            {
                if ((_ownedProjectileCaptureRequested && !probe.IsFor(authority, _content))
                    || probe.TryGetCount(out var pending) != CoreMemoryStatus.Success)
                {
                    notReadyMessage = "Projectile capture became stale.";
                    return false;
                }
                if (pending == 0)
                    return true;
            }

            // Rows are pending but there is no query to advance them with, which is treated as a
            // hard error rather than a retry.
            if (_timedProjectileWorldQuery == null)
                throw new InvalidOperationException("Projectile persistence requires the active world query.");
            if (!_timedProjectileWorldQuery.TryBeginBatch(out var batch))
            {
                notReadyMessage = "Projectile geometry snapshot is not ready for save.";
                return false;
            }

            var requestChunks = false;
            var advanced = 0;
            var faulted = false;
            try
            {
                // Each pass opens a fresh session and advances every row whose `AdvancedThrough`
                // is behind the tick. Passes repeat until no row is behind, the budget runs out, a
                // message is set, or a pass makes no progress.
                while (advanced < TimedProjectileSaveCatchUpBudget)
                {
                    if (_ownedProjectileCaptureRequested && authority != _timedProjectileAuthority)
                    {
                        notReadyMessage = "Projectile source changed during save preparation.";
                        return false;
                    }
                    if (IxdeZaProjectileCaptureSession.TryBegin(EffectiveCaptureProfile, in _coreCaptureContext,
                            in _ownedProjectileIO, _ownedProjectileCaptureRequested ? authority : _timedProjectileAuthority,
                            out var session, false) != CoreMemoryStatus.Success)
                    {
                        notReadyMessage = "Projectile capture is not ready for save.";
                        return false;
                    }
                    using (session)
                    {
                        if ((_ownedProjectileCaptureRequested && !session.IsFor(authority, _content))
                            || session.TryGetCount(out var count) != CoreMemoryStatus.Success)
                        {
                            notReadyMessage = "Projectile capture became stale.";
                            return false;
                        }

                        var behind = false;
                        var progressed = false;
                        for (var index = 0; index < count; index++)
                        {
                            if (session.TryRead(index, out var row) != CoreMemoryStatus.Success)
                            {
                                notReadyMessage = "Projectile capture became stale.";
                                return false;
                            }
                            // Rows already at or past the tick are skipped and don't use the
                            // budget.
                            if (row.AdvancedThrough >= tick)
                                continue;

                            behind = true;
                            // The row is marked as behind before the budget check, so an exhausted
                            // budget is still noticed by the final verification.
                            if (advanced >= TimedProjectileSaveCatchUpBudget)
                                break;

                            var writer = default(ProjectileDetonationWriter);
                            if (_ownedProjectileCaptureRequested
                                && session.TryBeginDetonationWrite(in _ownedDetonationOutput, authority, _content, out writer) != CoreMemoryStatus.Success)
                            {
                                // Setting the message also ends the outer loop, via the check
                                // after this pass.
                                notReadyMessage = "Projectile output capacity is not ready; retry save.";
                                break;
                            }

                            using (writer)
                            {
                                // Counted before advancing, so a call that throws still counts;
                                // the exception then ends the whole method.
                                advanced++;
                                var decision = session.Advance(
                                    _ownedProjectileCaptureRequested ? authority : _timedProjectileAuthority,
                                    row.InstanceId, tick, _timedProjectileWorldQuery);
                                if (decision.Detonation != null)
                                {
                                    var projection = TimedProjectileDetonationProjection.FromCommitted(decision.Detonation);
                                    if (_ownedProjectileCaptureRequested)
                                    {
                                        if (writer.TryPublish(ref projection) != CoreMemoryStatus.Success)
                                            throw new InvalidOperationException("Committed projectile output remains pending.");
                                    }
                                    else
                                    {
                                        _committedProjectileDetonations.Add(projection);
                                    }
                                }

                                if (_ownedProjectileCaptureRequested
                                    && (authority != _timedProjectileAuthority || !session.IsFor(authority, _content)))
                                {
                                    notReadyMessage = "Projectile source changed during save preparation.";
                                    return false;
                                }

                                // The chunk is recorded for a request after the batch closes. The
                                // authority's own message is preferred when it gives one.
                                if (decision.Status == TimedProjectileItemStatus.WorldNotReady)
                                {
                                    requestChunks = _timedProjectileReadiness != null && _timedProjectileReadiness.CaptureMissingChunk();
                                    notReadyMessage = string.IsNullOrEmpty(decision.Message)
                                        ? "Projectile world data is not ready for save."
                                        : decision.Message;
                                    break;
                                }
                                // Any status other than Accepted or WorldNotReady aborts the save
                                // preparation with an exception.
                                if (decision.Status != TimedProjectileItemStatus.Accepted)
                                    throw new InvalidOperationException("Could not advance projectile for save: " + decision.Message);

                                progressed = true;
                            }
                        }

                        if (!string.IsNullOrEmpty(notReadyMessage))
                            break;
                        // No row was behind, so everything is current. Returning here still runs
                        // the finally block, which shows detonations.
                        if (!behind)
                            return true;
                        // A pass that was behind but advanced nothing, such as when the budget
                        // stopped it at its first row, ends the loop.
                        if (!progressed)
                            break;
                    }
                }

                // A final session verifies the result. With 300 rows behind, one pass advances 256
                // and stops; the loop condition then fails, this check finds a row still behind,
                // and the method returns false with the budget message.
                if (IxdeZaProjectileCaptureSession.TryBegin(EffectiveCaptureProfile, in _coreCaptureContext,
                        in _ownedProjectileIO, _ownedProjectileCaptureRequested ? authority : _timedProjectileAuthority,
                        out var remainingSession, false) != CoreMemoryStatus.Success)
                {
                    notReadyMessage = "Projectile capture is not ready for save.";
                    return false;
                }
                using (remainingSession)
                {
                    if ((_ownedProjectileCaptureRequested && !remainingSession.IsFor(authority, _content))
                        || remainingSession.TryGetCount(out var remaining) != CoreMemoryStatus.Success)
                    {
                        notReadyMessage = "Projectile capture became stale.";
                        return false;
                    }
                    for (var index = 0; index < remaining; index++)
                    {
                        if (remainingSession.TryRead(index, out var row) != CoreMemoryStatus.Success)
                        {
                            notReadyMessage = "Projectile capture became stale.";
                            return false;
                        }
                        if (row.AdvancedThrough < tick)
                        {
                            // An earlier, more specific message is kept.
                            if (string.IsNullOrEmpty(notReadyMessage))
                                notReadyMessage = "Projectile catch-up budget was exhausted; retry save on a later frame.";
                            break;
                        }
                    }
                }
            }
            catch
            {
                faulted = true;
                throw;
            }
            finally
            {
                // Same ordering as the per-tick path: dispose the batch, then finish cleanup and
                // show detonations. Errors are only logged after an owned-mode fault.
                batch.Dispose();
                if (_ownedProjectileCaptureRequested && faulted)
                {
                    try
                    {
                        CompletePendingDetonationOutputCleanup();
                        PresentCommittedProjectileDetonations();
                    }
                    catch (Exception ex)
                    {
                        try { Debug.LogException(ex, this); }
                        catch { }
                    }
                }
                else
                {
                    CompletePendingDetonationOutputCleanup();
                    PresentCommittedProjectileDetonations();
                }
            }

            // Chunks are requested only when a missing chunk was actually captured, and only after
            // the batch is disposed.
            if (requestChunks && _timedProjectileReadiness != null)
                _timedProjectileReadiness.RequestCapturedChunks();
            // Success means no message was set along any path.
            return string.IsNullOrEmpty(notReadyMessage);
        }

        /// <summary>
        /// Tears down the projectile runtime in order: custody, use history, owned I/O, output,
        /// producer invalidation, presentation, then fields. A wrong-thread custody retirement
        /// throws at once. Other custody failures are held until after I/O, output and producer
        /// retirement. The cleanup acknowledgement is built only if nothing failed.
        /// </summary>
        private void ClearTimedProjectilePersistenceRuntime()
        {
            RequireOwnedStagedCustodyOwnerThread("cleanup");
            var custody = RetainedTimedProjectileCustody();
            // Missing custody counts as retired.
            var retireStatus = custody?.TryRetire() ?? CoreMemoryStatus.Success;
            if (retireStatus == CoreMemoryStatus.WrongOwnerThread)
                throw new InvalidOperationException("Raw projectile retirement belongs to its owner thread.");

            if (_ownedProjectileUseHistoryRootOwned && custody != null)
            {
                var historyStatus = custody.TryRetireOwnedUseHistory();
                // AlreadyRetired counts as done. Custody retirement is then retried, since the use
                // history may have blocked the first attempt.
                if (historyStatus == CoreMemoryStatus.Success || historyStatus == CoreMemoryStatus.AlreadyRetired)
                {
                    _ownedProjectileUseHistoryRootOwned = false;
                    retireStatus = custody.TryRetire();
                }
                else
                {
                    throw new InvalidOperationException("Owned projectile use-history retirement remains pending.");
                }
            }

            if (_ownedProjectileIO.IsValid)
            {
                var ioStatus = _ownedProjectileIO.TryRetire();
                if (ioStatus != CoreMemoryStatus.Success)
                    throw new InvalidOperationException("Owned projectile I/O retirement remains pending: " + ioStatus);
                _ownedProjectileIO = default(TimedProjectileOwnedIO);
            }

            CloseOwnedDetonationOutput();

            if (_ownedProjectileCaptureRequested)
            {
                // Both invalidation and credit retirement must succeed, or teardown stops with an
                // exception.
                var creditStatus = IxdeZaCoreCaptureHost.InvalidateProfileProducer(
                    EffectiveCaptureProfile, in _coreCaptureContext, custody, out var invalidated);
                if (!invalidated)
                    throw new InvalidOperationException("Owned projectile capture invalidation must complete before teardown.");
                if (creditStatus != CoreMemoryStatus.Success)
                    throw new InvalidOperationException("Owned projectile capture credit retirement remains pending.");
            }

            // The deferred custody result is enforced here, before any fields are reset.
            if (retireStatus != CoreMemoryStatus.Success)
                throw new InvalidOperationException("Raw projectile borrower retirement remains pending.");

            // Keeps the first failure from presentation or field reset. Later failures are logged.
            ExceptionDispatchInfo failure = null;
            var presentationRetired = true;
            try
            {
                _committedProjectileDetonations.Clear();
                if (_timedProjectilePresentation != null)
                {
                    _timedProjectilePresentation.Dispose();
                    // Read after `Dispose`, so the acknowledgement reports whether the
                    // presentation actually retired.
                    presentationRetired = _timedProjectilePresentation.IsRetired;
                    _timedProjectilePresentation = null;
                }
            }
            catch (Exception ex)
            {
                presentationRetired = false;
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // Runs even when presentation disposal throws, so the runtime always returns to
                // its starting cursor and sequence of 1.
                _nextTimedProjectileSequence = 1ul;
                _timedProjectileAuthority = null;
                _timedProjectileReadiness = null;
                _timedProjectileScheduleCursor = 1ul;
                _timedProjectileTargetPolicy = null;
                try
                {
                    _timedProjectileWorldQuery?.Dispose();
                    _timedProjectileWorldQuery = null;
                    _stagedTimedProjectileAuthority = null;
                    // Staged custody is kept when the load pre-reserved it; otherwise it is
                    // released.
                    if (!_stagedCustodyLoadPreReserved)
                        ReleaseOwnedStagedProjectileCustody();
                }
                catch (Exception ex)
                {
                    if (failure == null)
                        failure = ExceptionDispatchInfo.Capture(ex);
                    else
                        Debug.LogException(ex, this);
                }
            }

            // Rethrows with the original stack. The acknowledgement is built only when no failure
            // was captured.
            failure?.Throw();
            // Owned I/O counts as retired when it is either invalid or retired.
            _projectileCleanupAck = IxdeZaCoreCaptureHost.BuildProjectileCleanupAck(
                EffectiveCaptureProfile,
                in _coreCaptureContext,
                !_ownedProjectileIO.IsValid || _ownedProjectileIO.IsRetired,
                _ownedProjectileUseHistoryRootOwned,
                presentationRetired,
                true);
        }

        /// <summary>
        /// Owned mode drains the shared output. The other mode shows each queued projection and
        /// clears the list; per-item failures are caught inside, so the clear always runs.
        /// </summary>
        private void PresentCommittedProjectileDetonations()
        {
            if (_ownedProjectileCaptureRequested)
            {
                PresentOwnedProjectileDetonations();
                return;
            }
            foreach (var detonation in _committedProjectileDetonations)
                PresentTimedProjectileDetonation(detonation);
            _committedProjectileDetonations.Clear();
        }

        /// <summary>
        /// Creates the presentation on first use and converts the double-precision position to a
        /// float `Vector3`. Failures only log a warning, because the detonation is already
        /// committed.
        /// </summary>
        private void PresentTimedProjectileDetonation(TimedProjectileDetonationProjection detonation)
        {
            try
            {
                if (_timedProjectilePresentation == null)
                    _timedProjectilePresentation = new IxdeZaTimedProjectilePresentation(transform, _content);
                var position = detonation.Position;
                _timedProjectilePresentation.PresentDetonation(
                    _content.GetDeclaration(detonation.Item).Key,
                    new Vector3((float)position.X, (float)position.Y, (float)position.Z));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Projectile presentation failed after commit: " + ex.Message, this);
            }
        }

        /// <summary>
        /// Can be called repeatedly. With nothing assigned it returns. Success or AlreadyRetired
        /// clears the handle. Any other status throws and keeps the handle, so a later call can try
        /// again.
        /// </summary>
        private void CloseOwnedDetonationOutput()
        {
            if (!_ownedDetonationOutput.IsAssigned)
                return;

            var status = _ownedDetonationOutput.TryClose();
            if (status == CoreMemoryStatus.Success || status == CoreMemoryStatus.AlreadyRetired)
            {
                _ownedDetonationOutput = default(ProjectileDetonationOutput);
                return;
            }
            throw new InvalidOperationException("Owned projectile output retirement remains pending.");
        }

        /// <summary>
        /// Runs the full teardown when the output reports pending cleanup or is already retired.
        /// That teardown closes the output, so later calls return at the first check.
        /// </summary>
        private void CompletePendingDetonationOutputCleanup()
        {
            if (!_ownedDetonationOutput.IsAssigned)
                return;

            // A clean state with no pending cleanup needs no action. Any status other than Success
            // or AlreadyRetired throws.
            var status = _ownedDetonationOutput.TryGetState(out _, out var cleanupPending);
            if (status == CoreMemoryStatus.Success && !cleanupPending)
                return;

            if (status == CoreMemoryStatus.Success || status == CoreMemoryStatus.AlreadyRetired)
            {
                ClearTimedProjectilePersistenceRuntime();
                return;
            }
            throw new InvalidOperationException("Owned projectile output owner is unavailable.");
        }

        /// <summary>
        /// Drains published detonations only when output is assigned, chunks can be requested and
        /// something is pending. Taking stops at the first failed or empty take.
        /// </summary>
        private void PresentOwnedProjectileDetonations()
        {
            CompletePendingDetonationOutputCleanup();
            if (!_ownedDetonationOutput.IsAssigned || _timedProjectileWorldQuery?.CanRequestChunks != true)
                return;

            if (_ownedDetonationOutput.TryGetState(out var pending, out _) != CoreMemoryStatus.Success || pending == 0)
                return;

            var reader = default(ProjectileDetonationReader);
            if (_ownedDetonationOutput.TryBeginRead(_content, out reader) != CoreMemoryStatus.Success)
                return;

            var faulted = false;
            var taken = false;
            var detonation = default(TimedProjectileDetonationProjection);
            try
            {
                while (reader.TryTake(out taken, out detonation) == CoreMemoryStatus.Success && taken)
                    PresentTimedProjectileDetonation(detonation);
            }
            catch
            {
                faulted = true;
                throw;
            }
            finally
            {
                // The reader is disposed before cleanup is checked again. After a fault, cleanup
                // errors are only logged so they don't hide the original exception.
                reader.Dispose();
                if (!faulted)
                {
                    CompletePendingDetonationOutputCleanup();
                }
                else
                {
                    try
                    {
                        CompletePendingDetonationOutputCleanup();
                    }
                    catch (Exception ex)
                    {
                        try { Debug.LogException(ex, this); }
                        catch { }
                    }
                }
            }
        }
    }
}
