/*
 * Runs one native voxel mutation transaction per Run call as a strict request and reply exchange
 * with a worker endpoint. A begin request reserves target chunks, an optional Apply or ApplyWrites
 * phase installs the change, an optional Seal phase fixes it, and a final disposition rolls it
 * back, quarantines it or accepts it. Every request must carry the session digest and epoch, the
 * expected transaction number and a consecutive request sequence. Every step is pinned to the
 * thread and Unity frame where Run began, under the caller deadline, a watchdog and each message's
 * own deadline. Chunk images are captured around each phase and compared with reserved hashes,
 * projected images and phase commitments, while the mutation's lifetime belongs to a
 * NativeWorkerTransactionState that the finally block disposes. Any exception, a quarantine or an
 * unverified publication faults the loop, and later Run calls are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Worker-side process executor. It owns one transactional native seam for
    /// exactly one bootstrap-verified session, processes requests serially and
    /// never publishes an error state after an uncertain committed phase.
    /// </summary>
    public sealed class NativeWorkerTransactionLoop
    {
        private readonly NativeSessionIdentity _identity;
        private readonly Func<ChunkCoord, NativeChunkImage> _captureImage;
        private readonly FrozenContentRegistry _content;
        /// <summary>
        /// Captured when the loop is constructed, and Run and every guard require this same managed
        /// thread, so the loop must be built on the thread that will drive it.
        /// </summary>
        private readonly Int32 _ownerThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Transaction number the next begin request must carry. It advances as soon as a begin is
        /// admitted, even if that transaction later fails, so the loop never admits the same number
        /// twice.
        /// </summary>
        private UInt64 _nextTransaction = 1UL;
        /// <summary>
        /// Set for the whole of Run so that a reentrant call is refused, and cleared in the
        /// innermost finally whatever the outcome.
        /// </summary>
        private Boolean _busy;
        /// <summary>
        /// Nothing ever resets this to false, so once set, Run refuses to start again. It is set by
        /// any failure, by a quarantine and by an acceptance whose publication could not be
        /// verified.
        /// </summary>
        public Boolean IsFaulted { get; private set; }
        public Exception LastFailure { get; private set; }

        /// <summary>
        /// A loop built without a registry can still serve snapshot Apply requests, but it rejects
        /// ApplyWrites, because resolving stable keys needs the registry.
        /// </summary>
        public NativeWorkerTransactionLoop(
            NativeSessionIdentity identity,
            Func<ChunkCoord, NativeChunkImage> captureImage)
            : this(identity, captureImage, null)
        {
        }

        public NativeWorkerTransactionLoop(
            NativeSessionIdentity identity,
            Func<ChunkCoord, NativeChunkImage> captureImage,
            FrozenContentRegistry content)
        {
            _identity = identity ?? throw new ArgumentNullException(nameof(identity));
            _captureImage = captureImage ?? throw new ArgumentNullException(nameof(captureImage));
            // The registry is optional, but if one is given its mapping and content hashes must
            // equal the session identity's, so stable keys resolve against exactly the session's
            // frozen content.
            if (content != null &&
                (content.MappingHash != identity.MappingHash ||
                 content.ContentHash != identity.ContentHash))
            {
                throw new ArgumentException(
                    "The worker write resolver requires its exact frozen session content.",
                    nameof(content));
            }

            _content = content;
        }

        public NativeTransactionReceipt Run(
            INativeWorkerEndpoint endpoint,
            ITransactionalVoxelBackend backend,
            NativeDeadline deadline)
        {
            // This check runs before _busy is touched, so a call from another thread throws
            // without changing the state of an active run.
            if (Thread.CurrentThread.ManagedThreadId != _ownerThread)
            {
                throw new InvalidOperationException("Native service requires its authority thread.");
            }

            if (_busy || IsFaulted)
            {
                throw new InvalidOperationException("Native transaction service is closed or already active.");
            }

            // The endpoint must also be deadline-aware. The pattern variable bounded is the view
            // that Reply uses to send and Receive uses to read each message's pending deadline.
            if (!(endpoint is INativeWorkerDeadlineEndpoint bounded) ||
                backend == null ||
                deadline == null)
            {
                throw new ArgumentException(
                    "A deadline-aware endpoint, backend and inherited deadline are required.");
            }

            // Snapshot restore is needed for snapshot Apply preparation, and also to read the
            // backend's content hashes for the check inside the try block.
            if (!(backend is IChunkSnapshotRestoreBackend restore))
            {
                throw new NotSupportedException(
                    "Native transaction requires full snapshot preparation.");
            }

            // One owner stamp covers the whole transaction, and every guard, phase body and
            // receipt must match it. The exchange must therefore finish within the single frame in
            // which Run began.
            NativeOwnerStamp owner = new NativeOwnerStamp(_ownerThread, Time.frameCount);
            // The watchdog starts from the caller deadline's remaining time at entry. It also
            // becomes the deadline inside the transaction state, so the state runs out together
            // with the loop.
            NativeDeadline watchdog = new NativeDeadline(
                System.Diagnostics.Stopwatch.GetTimestamp,
                System.Diagnostics.Stopwatch.Frequency,
                deadline.Remaining,
                TimeSpan.FromSeconds(2.0));
            // Deadline of the request currently being answered. It is set after each receive and
            // cleared after each reply, so it only limits the work in between.
            NativeDeadline messageDeadline = null;

            // Runs between almost every step. It throws if the thread or Unity frame differs from
            // the owner stamp, or if the caller deadline, the watchdog or the current message
            // deadline has expired. It is also passed into captures, projection and write
            // resolution, so long loops stop as soon as any limit passes.
            void Guard()
            {
                if (Thread.CurrentThread.ManagedThreadId != owner.ThreadId)
                {
                    throw new InvalidOperationException("Native service changed thread.");
                }

                if (Time.frameCount != owner.Frame)
                {
                    throw new InvalidOperationException(
                        "Native service changed frame.");
                }

                if (deadline.IsExpired ||
                    watchdog.IsExpired ||
                    (messageDeadline?.IsExpired ?? false))
                {
                    throw new TimeoutException(
                        "Native transaction service deadline expired.");
                }
            }

            // Builds a fresh deadline from the smallest remaining time among the three limits and
            // hands it to endpoint calls. Example: caller 800 ms, watchdog 1200 ms and message 300
            // ms give 300 ms; with no pending message the result is 800 ms.
            NativeDeadline AccountRemaining()
            {
                Guard();
                TimeSpan remaining = deadline.Remaining < watchdog.Remaining
                    ? deadline.Remaining
                    : watchdog.Remaining;
                if (messageDeadline != null && messageDeadline.Remaining < remaining)
                {
                    remaining = messageDeadline.Remaining;
                }

                return new NativeDeadline(
                    System.Diagnostics.Stopwatch.GetTimestamp,
                    System.Diagnostics.Stopwatch.Frequency,
                    remaining,
                    TimeSpan.FromSeconds(2.0));
            }

            // Replies actually sent, in order, which become the returned receipt's phase list. A
            // transaction sends at most four: reservation, applied, sealed and finalized.
            List<NativeReply> phases = new List<NativeReply>(4);
            // Assigned by Receive from the begin request; it stays 0 until then.
            UInt64 transaction = 0;
            // Request sequence the next non-begin request must carry, updated by Receive.
            UInt64 nextSequence = 0;
            // Created only by Prepare. While it is null no mutation exists, and a rollback has
            // nothing to undo.
            NativeWorkerTransactionState state = null;
            INativeMutationPublicationEvidence publication = null;
            _busy = true;
            try
            {
                Guard();
                if (!backend.IsReady)
                {
                    throw new InvalidOperationException(
                        "Native backend is not ready for a transaction.");
                }

                // The backend must hold the same frozen content as the session identity, and this
                // is checked before any request is read.
                if (restore.ContentMappingHash != _identity.MappingHash ||
                    restore.ContentHash != _identity.ContentHash)
                {
                    throw new InvalidDataException(
                        "Native transaction backend differs from its frozen session content.");
                }

                // The first request fixes the transaction number and the sequence base. A prepared
                // begin carries a full intent while a plain begin carries only its targets; a body
                // of any other type fails the cast.
                NativeRequest begin = Receive(first: true);
                NativeMutationIntent declaration = (begin.Body as NativeBeginPreparedMutationBody)?.Intent;
                IReadOnlyList<NativeChunkHash> targets = declaration?.Targets ??
                    ((NativeBeginMutationBody)begin.Body).Targets;
                // This target order becomes the order that every later target list, image array
                // and notification list must follow exactly.
                ChunkCoord[] coordinates = targets
                    .Select(target => target.Coordinate)
                    .ToArray();
                // Each captured before payload hash must equal the hash the client declared for
                // that target, so the reservation refers to the current resident state.
                NativeChunkImage[] before = Capture(coordinates);
                if (before.Where((image, index) =>
                        image.PayloadHash != targets[index].PayloadHash).Any())
                {
                    throw new InvalidDataException(
                        "Native reservation before images are stale.");
                }

                NativeChunkImage[] projected = null;
                Hash256 reservationDigest;
                // Plain begin: nothing is prepared yet. The reply commits to the before images
                // through a digest over the identity, transaction, owner and images.
                if (declaration == null)
                {
                    reservationDigest = NativeMutationDigest.ComputeReservationDigest(
                        _identity,
                        transaction,
                        owner,
                        before);
                    Reply(begin, NativeReplyKind.MutationReady,
                        new NativeMutationReadyReplyBody(
                            before,
                            owner,
                            reservationDigest));
                }
                else
                {
                    // Prepared begin: the intent is turned into an apply body and prepared right
                    // away, so the projected after images can be returned before anything is
                    // applied.
                    NativeRequestBody body = declaration.CreateApplyBody(owner);
                    IPreparedVoxelMutation prepared = Prepare(
                        body as NativeApplyBody,
                        body as NativeApplyWritesBody);
                    Guard();
                    // Projection uses the prepared mutation's payload evidence and the before
                    // images. The before and projected images are then passed, with the owner, to
                    // the intent's RequireProposed check.
                    projected = NativeWorkerPreflightImages.Project(
                        prepared as INativePreparedMutationPayloadEvidence,
                        before,
                        Guard);
                    declaration.RequireProposed(before, projected, owner);
                    Guard();
                    // Unlike the plain reservation digest, this one also binds the begin request's
                    // sequence, the intent and the projected images.
                    reservationDigest = NativePreflightDigest.ComputeReservationDigest(
                        _identity,
                        transaction,
                        begin.RequestSequence,
                        declaration,
                        owner,
                        before,
                        projected);
                    Reply(begin, NativeReplyKind.PreflightReady,
                        new NativeMutationPreflightReplyBody(
                            before,
                            projected,
                            owner,
                            reservationDigest));
                }
                // Second request. Apply or ApplyWrites continues the mutation; any other kind
                // falls through to the disposition check, where only Rollback is admitted because
                // no seal exists.
                NativeRequest decision = Receive(first: false);
                NativeChunkImage[] after = before;
                NativeMutationSealReceipt sealReceipt = null;
                if (decision.Kind == NativeRequestKind.Apply ||
                    decision.Kind == NativeRequestKind.ApplyWrites)
                {
                    // The owner stamp is read from whichever of these two casts succeeded.
                    NativeApplyBody apply = decision.Body as NativeApplyBody;
                    NativeApplyWritesBody applyWrites = decision.Body as NativeApplyWritesBody;
                    RequireOwner(apply != null
                        ? apply.ExpectedOwnerStamp
                        : applyWrites.ExpectedOwnerStamp);

                    if (apply != null)
                    {
                        // A snapshot Apply must list the reserved coordinates in the same order,
                        // and each target's expected before hash must match the reserved before
                        // image at that index.
                        if (!apply.Targets.Select(target => target.Coordinate)
                                .SequenceEqual(coordinates) ||
                            apply.Targets.Where((target, index) =>
                                target.ExpectedBeforePayloadHash !=
                                before[index].PayloadHash).Any())
                        {
                            throw new InvalidDataException(
                                "Native Apply changed its reserved targets.");
                        }
                    }
                    if (applyWrites != null && !applyWrites.Coordinates.SequenceEqual(coordinates))
                    {
                        throw new InvalidDataException(
                            "Native writes changed their reserved targets.");
                    }
                    // The chunks are captured again right before applying. Prepared intents must
                    // match the before images exactly, and in every case the payload bytes must be
                    // unchanged since reservation.
                    NativeChunkImage[] current = Capture(coordinates);
                    if (declaration != null)
                    {
                        NativeWorkerPreflightImages.RequireExact(before, current);
                    }
                    if (current.Where((image, index) =>
                            !image.PayloadOwned.SequenceEqual(
                                before[index].PayloadOwned)).Any())
                    {
                        throw new InvalidDataException(
                            "Native reservation changed before Apply.");
                    }

                    // A plain begin prepares here from the decision body and ignores the returned
                    // mutation. A prepared begin was already prepared, so its intent checks this
                    // decision instead.
                    if (declaration == null)
                    {
                        Prepare(apply, applyWrites);
                    }
                    else
                    {
                        declaration.RequireApply(decision, owner);
                    }

                    // A failed result becomes an exception here. In that case the state has
                    // already disposed the mutation, which rolls it back.
                    Guard();
                    VoxelBackendResult result = state.Apply();
                    if (!result.IsSuccess)
                    {
                        throw new InvalidDataException(
                            "Native Apply rejected: " + result.Message);
                    }
                    // After images must equal the projection for prepared intents and the desired
                    // payloads for a snapshot Apply, and they must pass the written-contents check
                    // for ApplyWrites.
                    after = Capture(coordinates);
                    if (declaration != null)
                    {
                        NativeWorkerPreflightImages.RequireExact(projected, after);
                    }
                    if (apply != null &&
                        after.Where((image, index) =>
                            !image.PayloadOwned.SequenceEqual(
                                apply.Targets[index].DesiredPayloadOwned)).Any())
                    {
                        throw new InvalidDataException(
                            "Native Apply did not install the exact desired stable images.");
                    }
                    applyWrites?.RequireAppliedContents(after);
                    Reply(decision, NativeReplyKind.Applied,
                        new NativeAppliedReplyBody(after, owner));
                    // Third request: a Seal, or directly a disposition, which can then only be
                    // Rollback.
                    decision = Receive(first: false);

                    if (decision.Kind == NativeRequestKind.Seal)
                    {
                        NativeSealBody seal = (NativeSealBody)decision.Body;
                        RequireOwner(seal.ExpectedOwnerStamp);
                        // The Seal must commit to the payload-set digests of exactly these before
                        // and after images, and to the reserved notification coordinate order.
                        if (seal.ExpectedBeforePayloadSetDigest !=
                                NativeMutationDigest.ComputeImagePayloadSetDigest(before) ||
                            seal.ExpectedAfterPayloadSetDigest !=
                                NativeMutationDigest.ComputeImagePayloadSetDigest(after) ||
                            !seal.ExpectedNotificationCoordinates.SequenceEqual(coordinates))
                        {
                            throw new InvalidDataException(
                                "Native Seal changed its image or notification commitments.");
                        }

                        // Images are checked against the projection both before and after sealing,
                        // and the sealed images must be byte-identical to the applied ones, so
                        // sealing never alters resident content.
                        if (declaration != null)
                        {
                            NativeWorkerPreflightImages.RequireExact(
                                projected,
                                Capture(coordinates));
                        }
                        state.Seal();
                        Guard();
                        NativeChunkImage[] sealedImages = Capture(coordinates);
                        if (declaration != null)
                        {
                            NativeWorkerPreflightImages.RequireExact(
                                projected,
                                sealedImages);
                        }
                        if (sealedImages.Where((image, index) =>
                                !image.PayloadOwned.SequenceEqual(
                                    after[index].PayloadOwned)).Any())
                        {
                            throw new InvalidDataException(
                                "Native images changed while sealing.");
                        }
                        // From here on, the seal digest replaces the reservation digest as the
                        // commitment the disposition must echo.
                        Hash256 sealDigest = NativeMutationSealReceipt.ComputeSealDigest(
                            _identity.SessionDigest,
                            transaction,
                            before,
                            after,
                            owner,
                            coordinates);
                        sealReceipt = new NativeMutationSealReceipt(
                            _identity.SessionDigest,
                            transaction,
                            before,
                            after,
                            owner,
                            coordinates,
                            sealDigest);
                        Reply(decision, NativeReplyKind.Sealed,
                            new NativeSealedReplyBody(sealReceipt));
                        decision = Receive(first: false);
                    }
                }

                // The last request must carry a disposition body. Its kind, Rollback, Quarantine
                // or Accept, picks the outcome below.
                if (!(decision.Body is NativeDispositionBody disposition))
                {
                    throw new InvalidDataException(
                        "Native transaction expected a disposition.");
                }

                RequireOwner(disposition.ExpectedOwnerStamp);
                // Example: with no Seal phase the disposition must repeat the reservation or
                // preflight digest; after a Seal it must repeat the seal digest.
                Hash256 phaseDigest = sealReceipt?.SealDigest ?? reservationDigest;
                if (disposition.SealDigest != phaseDigest ||
                    !disposition.ExpectedNotificationCoordinates.SequenceEqual(coordinates))
                {
                    throw new InvalidDataException(
                        "Native disposition changed its phase commitment.");
                }

                // One false entry per coordinate in reserved order, reported by outcomes that
                // attempted no notification.
                NativeNotificationAttempt[] unattempted =
                    coordinates.Select(coordinate =>
                        new NativeNotificationAttempt(coordinate, false)).ToArray();
                NativeFinalizationFaultCode faultCode = NativeFinalizationFaultCode.None;
                String faultMessage = String.Empty;
                Guard();
                // Rollback is allowed at any stage, and with no prepared state there is nothing to
                // undo. In either case the chunks must read back exactly as the before images.
                if (decision.Kind == NativeRequestKind.Rollback)
                {
                    state?.Rollback();
                    NativeChunkImage[] restored = Capture(coordinates);
                    NativeWorkerPreflightImages.RequireExact(before, restored);
                    Reply(decision, NativeReplyKind.RolledBack,
                        new NativeFinalizedReplyBody(
                            new NativeFinalizationReceipt(
                                phaseDigest,
                                disposition.Disposition,
                                NativeFinalizationOutcome.RolledBack,
                                coordinates,
                                unattempted,
                                owner,
                                faultCode,
                                faultMessage)));
                }
                else if (sealReceipt != null && decision.Kind == NativeRequestKind.Quarantine)
                {
                    // Quarantine leaves the sealed mutation neither committed nor rolled back, and
                    // it closes the loop permanently.
                    state.Quarantine();
                    IsFaulted = true;
                    Reply(decision, NativeReplyKind.Quarantined,
                        new NativeFinalizedReplyBody(
                            new NativeFinalizationReceipt(
                                phaseDigest,
                                disposition.Disposition,
                                NativeFinalizationOutcome.Quarantined,
                                coordinates,
                                unattempted,
                                owner,
                                faultCode,
                                faultMessage)));
                }
                else if (sealReceipt != null && decision.Kind == NativeRequestKind.Accept)
                {
                    // Accept returns false instead of throwing, so a reply is still sent when
                    // publication fails. publication is non-null here because a seal implies
                    // Prepare ran.
                    Boolean accepted = state.Accept();
                    NativeNotificationAttempt[] attempted = publication.NativePublicationAttempts.ToArray();
                    // Counts as published only if acceptance succeeded, publication completed
                    // without fault, and every reserved coordinate was attempted in order.
                    Boolean published = accepted &&
                        publication.NativePublicationCompleted &&
                        !publication.NativePublicationFaulted &&
                        attempted.Select(attempt => attempt.Coordinate).SequenceEqual(coordinates) &&
                        attempted.All(attempt => attempt.Attempted);
                    // A changed coordinate inventory is treated as inconsistent evidence rather
                    // than a publication fault, so it throws instead of replying.
                    if (!attempted.Select(attempt => attempt.Coordinate).SequenceEqual(coordinates))
                    {
                        throw new InvalidDataException(
                            "Native publication evidence changed its target inventory.");
                    }

                    NativeFinalizationOutcome outcome = published
                        ? NativeFinalizationOutcome.AcceptedPublished
                        : NativeFinalizationOutcome.AcceptedPublicationFault;
                    NativeReplyKind acceptKind = NativeReplyKind.Accepted;
                    // The acceptance stands even when publication is unverified, but the loop
                    // faults. The fault code is Deadline when the state recorded a timeout and
                    // NotificationFailed otherwise.
                    if (!published)
                    {
                        IsFaulted = true;
                        faultCode = state.LastFailure is TimeoutException
                            ? NativeFinalizationFaultCode.Deadline
                            : NativeFinalizationFaultCode.NotificationFailed;
                        faultMessage = "Native acceptance retained; publication could not be verified.";
                    }
                    Reply(decision, acceptKind,
                        new NativeFinalizedReplyBody(
                            new NativeFinalizationReceipt(
                                phaseDigest,
                                disposition.Disposition,
                                outcome,
                                coordinates,
                                attempted,
                                owner,
                                faultCode,
                                faultMessage)));
                }
                else
                {
                    throw new InvalidDataException(
                        "Only Rollback is admitted before a native seal.");
                }

                return new NativeTransactionReceipt(_identity, transaction, owner, phases);
            }
            catch (Exception exception)
            {
                // Every failure closes the loop, since IsFaulted is never reset.
                IsFaulted = true;
                LastFailure = exception;
                throw;
            }
            finally
            {
                // Disposal rolls back a mutation still Prepared or Applied, quarantines one left
                // Sealed, and does nothing after a completed disposition. If it throws, the loop
                // faults and that exception replaces any exception already in flight.
                try
                {
                    state?.Dispose();
                }
                catch (Exception exception)
                {
                    IsFaulted = true;
                    LastFailure = exception;
                    throw;
                }
                finally
                {
                    _busy = false;
                }
            }

            // Reads the next request under the tightest remaining time, then adopts that message's
            // pending deadline so later guards enforce it as well.
            NativeRequest Receive(Boolean first)
            {
                NativeRequest request = endpoint.Receive(AccountRemaining());
                messageDeadline = bounded.PendingDeadline;
                Guard();
                // Every request, including the first, must belong to this session digest and
                // epoch, and a null request fails the same way.
                if (request == null ||
                    request.SessionDigest != _identity.SessionDigest ||
                    request.Epoch != _identity.Epoch)
                {
                    throw new InvalidDataException(
                        "Native transaction session identity changed.");
                }

                if (first)
                {
                    // Example: with _nextTransaction at 7, the begin must carry transaction 7, and
                    // the loop then expects 8. The sequence bound leaves room for the four
                    // requests of one transaction: a begin at MaxValue - 4 lets the disposition
                    // reach MaxValue - 1 without the checked increment overflowing.
                    if ((request.Kind != NativeRequestKind.BeginMutation &&
                         request.Kind != NativeRequestKind.BeginPreparedMutation) ||
                        request.TransactionSequence != _nextTransaction ||
                        request.RequestSequence > UInt64.MaxValue - 4UL)
                    {
                        throw new InvalidDataException(
                            "Native transaction must begin with its next unique reservation.");
                    }

                    transaction = request.TransactionSequence;
                    _nextTransaction = checked(_nextTransaction + 1UL);
                }
                else if (request.RequestSequence != nextSequence ||
                         request.TransactionSequence != transaction)
                {
                    throw new InvalidDataException(
                        "Native transaction phase sequence changed.");
                }

                // Both branches advance the expected sequence. A begin at sequence 10 requires the
                // Apply at 11, a Seal at 12 and the disposition at 13, all with the same
                // transaction number; a gap, repeat or reorder fails the check above.
                nextSequence = checked(request.RequestSequence + 1UL);
                return request;
            }

            // Each reply echoes the request's sequence and the transaction number. It counts as a
            // phase only after the send returns and the guard still passes, and the message
            // deadline is then cleared.
            void Reply(
                NativeRequest request,
                NativeReplyKind kind,
                NativeReplyBody body)
            {
                Guard();
                NativeReply reply = new NativeReply(
                    kind,
                    _identity.SessionDigest,
                    _identity.Epoch,
                    request.RequestSequence,
                    transaction,
                    body);
                bounded.Send(reply, AccountRemaining());
                Guard();
                phases.Add(reply);
                messageDeadline = null;
            }

            // Reads each coordinate twice, through the image delegate and through the backend's
            // CaptureChunk. Both reads must agree on coordinate and bytes, so the returned images
            // reflect the resident payload.
            NativeChunkImage[] Capture(IReadOnlyList<ChunkCoord> coordinates)
            {
                NativeChunkImage[] images =
                    new NativeChunkImage[coordinates.Count];
                for (Int32 i = 0; i < images.Length; i++)
                {
                    Guard();
                    NativeChunkImage image = _captureImage(coordinates[i]);
                    VoxelBackendResult result = ((IVoxelBackend)backend).CaptureChunk(
                        coordinates[i],
                        out Byte[] payload);
                    if (!result.IsSuccess ||
                        image == null ||
                        image.Coordinate != coordinates[i] ||
                        payload == null ||
                        !payload.SequenceEqual(image.PayloadOwned))
                    {
                        throw new InvalidDataException(
                            "Native image capture differs from its actual resident backend payload.");
                    }
                    images[i] = image;
                }
                // The whole array then goes through the canonical image-bytes check before it is
                // returned.
                NativeProcessCanonical.RequireImageBytes(images, "images");
                Guard();
                return images;
            }

            // Every phase body must echo the owner stamp made when Run began.
            void RequireOwner(NativeOwnerStamp expected)
            {
                if (!owner.Equals(expected))
                {
                    throw new InvalidDataException(
                        "Native phase changed its reserved owner stamp.");
                }
            }

            // Builds the backend mutation at most once per Run and wraps it in a transaction state
            // that shares the watchdog deadline. A snapshot Apply restores the desired payloads
            // directly, while ApplyWrites first resolves stable keys through the frozen registry.
            IPreparedVoxelMutation Prepare(
                NativeApplyBody apply,
                NativeApplyWritesBody applyWrites)
            {
                if (state != null)
                {
                    throw new InvalidOperationException(
                        "Native mutation preparation cannot repeat.");
                }

                IPreparedVoxelMutation mutation = null;
                try
                {
                    VoxelBackendResult result;
                    if (apply != null)
                    {
                        result = restore.TryPrepareSnapshotRestore(
                            apply.Targets.Select(target =>
                                new ChunkSnapshotRestoreData(
                                    target.Coordinate,
                                    target.DesiredPayloadOwned)).ToArray(),
                            out mutation);
                    }
                    else
                    {
                        if (_content == null)
                        {
                            throw new InvalidDataException(
                                "Native writes require the worker-owned frozen registry.");
                        }

                        VoxelWrite[] resolved = new VoxelWrite[applyWrites.Writes.Count];
                        for (Int32 i = 0; i < resolved.Length; i++)
                        {
                            Guard();
                            NativeStableVoxelWrite stable = applyWrites.Writes[i];
                            // A write whose content key is not valid installs the empty voxel
                            // value. A valid key must resolve in the frozen registry to a
                            // declaration of kind Voxel.
                            VoxelValue value = VoxelValue.Empty;
                            if (stable.ContentKey.IsValid)
                            {
                                ContentHandle handle = default;
                                if (!_content.TryResolve(stable.ContentKey, ref handle) ||
                                    _content.GetDeclaration(handle).Kind != ContentKind.Voxel)
                                {
                                    throw new InvalidDataException(
                                        "Native stable voxel key is not registered as an own frozen voxel.");
                                }

                                value = new VoxelValue(handle);
                            }

                            resolved[i] = new VoxelWrite(stable.Address, value);
                        }

                        result = backend.TryPrepare(resolved, out mutation);
                    }
                    // The mutation must support both sealing and publication evidence, because the
                    // Seal and Accept phases rely on each.
                    if (!result.IsSuccess ||
                        !(mutation is ISealableVoxelMutation sealable) ||
                        !(mutation is INativeMutationPublicationEvidence publisher))
                    {
                        throw new InvalidDataException(
                            "Native mutation lacks seal or publication evidence.");
                    }

                    // State and publication are assigned together, and once state is set, a second
                    // Prepare throws.
                    state = new NativeWorkerTransactionState(sealable, watchdog);
                    publication = publisher;
                }
                catch
                {
                    // No state owns the mutation yet at this point, so it is disposed here before
                    // the exception propagates.
                    mutation?.Dispose();
                    throw;
                }

                return mutation;
            }
        }
    }
}
