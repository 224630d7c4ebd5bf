/*
 * Immutable request and reply bodies for the native process protocol's apply, seal, disposition
 * and finalization steps, plus error replies. Each constructor checks its arguments and rejects
 * bad input with an exception, passes collections through NativeProcessCanonical helpers with a
 * limit of 256 and stores coordinate-sorted copies behind read-only wrappers. The seal receipt
 * recomputes its own digest with ComputeSealDigest and refuses a mismatch. The finalization
 * receipt ties disposition, outcome, fault code, diagnostic and per-coordinate notification
 * attempts together. NativeProcessBodies checks that a message kind tag agrees with the body
 * object it carries.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using IxdeZa.Core.Kernel;
namespace IxdeZa.Integrations.VoxelPlay4 {
    public sealed class NativeAppliedReplyBody:NativeReplyBody{
        /// <summary>
        /// The null check must come before OrderBy, because the key selector reads x.Coordinate and
        /// would fail on a null row. Rows are sorted by coordinate, so callers get the same Images
        /// order whatever order they supplied. After sorting, the set must be non-empty, free of
        /// duplicate coordinates and pass the image-byte check.
        /// </summary>
        public NativeAppliedReplyBody(IEnumerable<NativeChunkImage> images,NativeOwnerStamp ownerStamp){ NativeChunkImage[] rows=NativeProcessCanonical.CopyBounded(images,256,nameof(images)); if(rows.Any(x=>x==null)) throw new System.ArgumentException("Applied image rows cannot be null.",nameof(images)); rows=rows.OrderBy(x=>x.Coordinate).ToArray(); if(rows.Length==0) throw new System.ArgumentException("Applied image set cannot be empty.",nameof(images)); NativeProcessCanonical.EnsureUnique(rows.Select(x=>x.Coordinate),nameof(images)); NativeProcessCanonical.RequireImageBytes(rows,nameof(images)); Images=new ReadOnlyCollection<NativeChunkImage>(rows); OwnerStamp=ownerStamp??throw new System.ArgumentNullException(nameof(ownerStamp)); }
        /// <summary>
        /// Images is the sorted, validated copy made in the constructor. Later changes to the
        /// caller's sequence do not reach it.
        /// </summary>
        public IReadOnlyList<NativeChunkImage> Images { get; } public NativeOwnerStamp OwnerStamp { get; } }
    public sealed class NativeSealBody:NativeRequestBody {
        /// <summary>
        /// Both payload-set digests must be non-zero. A zero in either one is rejected with a
        /// single exception that names no parameter. The notification coordinates are sorted by
        /// SortedCoordinates, which is passed the limit 256 and true.
        /// </summary>
        public NativeSealBody(Hash256 expectedBeforePayloadSetDigest,Hash256 expectedAfterPayloadSetDigest,IEnumerable<ChunkCoord> expectedNotificationCoordinates,NativeOwnerStamp expectedOwnerStamp){ if(expectedBeforePayloadSetDigest.IsZero || expectedAfterPayloadSetDigest.IsZero) throw new System.ArgumentException("Expected payload-set digests are required."); ExpectedNotificationCoordinates=NativeProcessCanonical.SortedCoordinates(expectedNotificationCoordinates,256,nameof(expectedNotificationCoordinates),true); ExpectedOwnerStamp=expectedOwnerStamp??throw new System.ArgumentNullException(nameof(expectedOwnerStamp)); ExpectedBeforePayloadSetDigest=expectedBeforePayloadSetDigest; ExpectedAfterPayloadSetDigest=expectedAfterPayloadSetDigest; }
        public Hash256 ExpectedBeforePayloadSetDigest{get;}
        public Hash256 ExpectedAfterPayloadSetDigest{get;}
        public IReadOnlyList<ChunkCoord> ExpectedNotificationCoordinates{get;}
        public NativeOwnerStamp ExpectedOwnerStamp{get;}
    }
    public sealed class NativeSealedReplyBody:NativeReplyBody{
        public NativeSealedReplyBody(NativeMutationSealReceipt receipt){ Receipt=receipt??throw new System.ArgumentNullException(nameof(receipt)); }
        public NativeMutationSealReceipt Receipt{get;}
    }
    /// <summary>
    /// Seal record of one mutation transaction. It carries matching before and after images, the
    /// owner stamp, the notified coordinates and a digest over all of these. The constructor only
    /// succeeds when the supplied digest equals the digest recomputed from the other fields.
    /// </summary>
    public sealed class NativeMutationSealReceipt {
        public NativeMutationSealReceipt(
            Hash256 sessionDigest,ulong transactionSequence,IEnumerable<NativeChunkImage> beforeImages,IEnumerable<NativeChunkImage> afterImages,NativeOwnerStamp ownerStamp,IEnumerable<ChunkCoord> notificationCoordinates,Hash256 sealDigest){
            // A zero session digest and a transaction sequence of 0 are both refused. Sequence
            // numbering therefore starts at 1.
            if(sessionDigest.IsZero) throw new System.ArgumentException("Session digest is required.",nameof(sessionDigest)); if(transactionSequence==0) throw new System.ArgumentOutOfRangeException(nameof(transactionSequence));
            OwnerStamp=ownerStamp??throw new System.ArgumentNullException(nameof(ownerStamp));
            NativeChunkImage[] before=NativeProcessCanonical.CopyBounded(beforeImages,256,nameof(beforeImages)), after=NativeProcessCanonical.CopyBounded(afterImages,256,nameof(afterImages));
            // Both image lists are sorted by coordinate and must cover the same coordinates in the
            // same count. For example, before at (1,0),(0,0) and after at (0,0),(1,0) both sort to
            // (0,0),(1,0) and pass, but after at only (0,0) fails. The image-byte check runs over
            // both lists, and its error names beforeImages.
            if(before.Any(x=>x==null)||after.Any(x=>x==null)) throw new System.ArgumentException("Seal image rows cannot be null."); before=before.OrderBy(x=>x.Coordinate).ToArray(); after=after.OrderBy(x=>x.Coordinate).ToArray(); if(before.Length==0||after.Length!=before.Length||!before.Select(x=>x.Coordinate).SequenceEqual(after.Select(x=>x.Coordinate))) throw new System.ArgumentException("Seal before/after images must have the same non-empty coordinate set."); NativeProcessCanonical.RequireImageBytes(before.Concat(after),nameof(beforeImages));
            // The sorted notification coordinates must equal the image coordinates element by
            // element. Every imaged chunk is notified, and nothing else is.
            ChunkCoord[] notifications=NativeProcessCanonical.SortedCoordinates(notificationCoordinates,256,nameof(notificationCoordinates),true); if(!before.Select(x=>x.Coordinate).SequenceEqual(notifications)) throw new System.ArgumentException("Seal notification inventory must equal the explicit prepared target inventory.",nameof(notificationCoordinates));
            // The expected digest is computed from the already sorted arrays. A zero sealDigest is
            // refused even before the comparison.
            Hash256 expected=ComputeSealDigest(sessionDigest,transactionSequence,before,after,OwnerStamp,notifications); if(sealDigest.IsZero || expected!=sealDigest) throw new System.ArgumentException("Seal digest does not match its complete receipt.",nameof(sealDigest));
            // Fields are assigned only after every check passes, so a thrown exception never
            // leaves a partly filled receipt.
            SessionDigest=sessionDigest;TransactionSequence=transactionSequence;BeforeImages=new ReadOnlyCollection<NativeChunkImage>(before);AfterImages=new ReadOnlyCollection<NativeChunkImage>(after);NotificationCoordinates=new ReadOnlyCollection<ChunkCoord>(notifications);SealDigest=sealDigest; }
        public Hash256 SessionDigest{get;} public ulong TransactionSequence{get;} public IReadOnlyList<NativeChunkImage> BeforeImages{get;} public IReadOnlyList<NativeChunkImage> AfterImages{get;} public NativeOwnerStamp OwnerStamp{get;} public IReadOnlyList<ChunkCoord> NotificationCoordinates{get;} public Hash256 SealDigest{get;}
        /// <summary>
        /// Repeats the constructor's validation so it can be called on its own, for example by a
        /// producer building the sealDigest to pass in. It sorts its inputs itself, so the caller's
        /// row order does not affect the hash. On input with several problems, the exception that
        /// surfaces first can differ from the constructor's, because the image-byte check runs
        /// after the notification check here.
        /// </summary>
        public static Hash256 ComputeSealDigest(
            Hash256 sessionDigest,ulong transactionSequence,IEnumerable<NativeChunkImage> beforeImages,IEnumerable<NativeChunkImage> afterImages,NativeOwnerStamp ownerStamp,IEnumerable<ChunkCoord> notificationCoordinates){ if(sessionDigest.IsZero) throw new System.ArgumentException("Session digest is required.",nameof(sessionDigest)); if(transactionSequence==0) throw new System.ArgumentOutOfRangeException(nameof(transactionSequence)); if(ownerStamp==null) throw new System.ArgumentNullException(nameof(ownerStamp));
            NativeChunkImage[] before=NativeProcessCanonical.CopyBounded(beforeImages,256,nameof(beforeImages)),after=NativeProcessCanonical.CopyBounded(afterImages,256,nameof(afterImages));
            if(before.Any(x=>x==null)||after.Any(x=>x==null)) throw new System.ArgumentException("Seal image rows cannot be null."); before=before.OrderBy(x=>x.Coordinate).ToArray();after=after.OrderBy(x=>x.Coordinate).ToArray(); if(before.Length==0||after.Length!=before.Length||!before.Select(x=>x.Coordinate).SequenceEqual(after.Select(x=>x.Coordinate))) throw new System.ArgumentException("Seal image coordinate sets must match.");
            ChunkCoord[] notifications=NativeProcessCanonical.SortedCoordinates(notificationCoordinates,256,nameof(notificationCoordinates),true); if(!before.Select(x=>x.Coordinate).SequenceEqual(notifications)) throw new System.ArgumentException("Seal notification inventory must match images.",nameof(notificationCoordinates)); NativeProcessCanonical.RequireImageBytes(before.Concat(after),nameof(beforeImages));
            // The digest input is a fixed sequence: tag string, session digest, sequence, before
            // count and images, after count and images, owner thread id and frame, notification
            // count and coordinates. Each list is preceded by its length, so list boundaries are
            // unambiguous. Reordering or adding any write changes every digest and breaks
            // comparison with receipts sealed earlier.
            return Hash256.Compute(NativeProcessCanonical.Build(w=>{ w.String("ixdeza.native-seal.v1"); w.Hash(sessionDigest); w.UInt64(transactionSequence); w.Int32(before.Length); foreach(NativeChunkImage image in before) NativeProcessCanonical.WriteImage(w,image); w.Int32(after.Length); foreach(NativeChunkImage image in after) NativeProcessCanonical.WriteImage(w,image); w.Int32(ownerStamp.ThreadId); w.Int32(ownerStamp.Frame); w.Int32(notifications.Length); foreach(ChunkCoord coordinate in notifications) w.Coord(coordinate);})); }
    }
    public sealed class NativeDispositionBody:NativeRequestBody {
        /// <summary>
        /// The disposition must be a defined enum value, so a cast integer outside the enum is
        /// rejected. The seal digest must be non-zero. Expected notification coordinates are sorted
        /// the same way as in NativeSealBody.
        /// </summary>
        public NativeDispositionBody(NativeDisposition disposition,Hash256 sealDigest,IEnumerable<ChunkCoord> expectedNotificationCoordinates,NativeOwnerStamp expectedOwnerStamp){ if(!System.Enum.IsDefined(typeof(NativeDisposition),disposition)) throw new System.ArgumentOutOfRangeException(nameof(disposition)); if(sealDigest.IsZero) throw new System.ArgumentException("Seal digest is required.",nameof(sealDigest)); Disposition=disposition;SealDigest=sealDigest;ExpectedNotificationCoordinates=NativeProcessCanonical.SortedCoordinates(expectedNotificationCoordinates,256,nameof(expectedNotificationCoordinates),true);ExpectedOwnerStamp=expectedOwnerStamp??throw new System.ArgumentNullException(nameof(expectedOwnerStamp)); }
        public NativeDisposition Disposition{get;} public Hash256 SealDigest{get;} public IReadOnlyList<ChunkCoord> ExpectedNotificationCoordinates{get;} public NativeOwnerStamp ExpectedOwnerStamp{get;}
    }
    /// <summary>
    /// Coordinate bounds are checked at construction, so every attempt in a receipt already has an
    /// in-range coordinate.
    /// </summary>
    public sealed class NativeNotificationAttempt { public NativeNotificationAttempt(ChunkCoord coordinate,bool attempted){ NativeChunkTopology.ValidateCoordinateBounds(coordinate); Coordinate=coordinate;Attempted=attempted; } public ChunkCoord Coordinate{get;} public bool Attempted{get;} }
    public sealed class NativeFinalizationReceipt {
        public NativeFinalizationReceipt(Hash256 sealDigest,NativeDisposition disposition,NativeFinalizationOutcome outcome,IEnumerable<ChunkCoord> changedCoordinates,IEnumerable<NativeNotificationAttempt> notifications,NativeOwnerStamp ownerStamp,NativeFinalizationFaultCode faultCode,string diagnostic){
            if(sealDigest.IsZero) throw new System.ArgumentException("Seal digest is required.",nameof(sealDigest)); if(!System.Enum.IsDefined(typeof(NativeDisposition),disposition)) throw new System.ArgumentOutOfRangeException(nameof(disposition)); if(!System.Enum.IsDefined(typeof(NativeFinalizationOutcome),outcome)) throw new System.ArgumentOutOfRangeException(nameof(outcome)); if(!System.Enum.IsDefined(typeof(NativeFinalizationFaultCode),faultCode)) throw new System.ArgumentOutOfRangeException(nameof(faultCode));
            // Changed coordinates and notification attempts are each sorted by coordinate. The
            // changed list must be non-empty and distinct and must line up one-to-one with the
            // attempts. For example, changed (2,0),(1,0) with attempts for (1,0),(2,0) passes.
            // Changed (1,0),(1,0) fails the Distinct count, and an attempt for a coordinate that
            // was not changed fails SequenceEqual.
            OwnerStamp=ownerStamp??throw new System.ArgumentNullException(nameof(ownerStamp));ChunkCoord[] rows=NativeProcessCanonical.CopyBounded(changedCoordinates,256,nameof(changedCoordinates)).OrderBy(x=>x).ToArray();NativeNotificationAttempt[] notes=NativeProcessCanonical.CopyBounded(notifications,256,nameof(notifications));if(notes.Any(x=>x==null)) throw new System.ArgumentException("Notification rows cannot be null.",nameof(notifications));notes=notes.OrderBy(x=>x.Coordinate).ToArray(); if(rows.Length==0||rows.Distinct().Count()!=rows.Length||notes.Any(x=>x==null)||!rows.SequenceEqual(notes.Select(x=>x.Coordinate))) throw new System.ArgumentException("Finalization notifications must bind each changed coordinate exactly once.");
            // anyAttempted feeds the rollback and quarantine branch, which requires the outcome to
            // match the disposition exactly. Those outcomes may carry no attempted notification at
            // all.
            foreach(ChunkCoord coordinate in rows) NativeChunkTopology.ValidateCoordinateBounds(coordinate);bool anyAttempted=notes.Any(x=>x.Attempted);
            // Under Accept, AcceptedPublished requires no fault code and every notification
            // attempted. AcceptedPublicationFault requires a fault code other than None. Any other
            // outcome is refused.
            if(disposition==NativeDisposition.Accept){ if(outcome==NativeFinalizationOutcome.AcceptedPublished){ if(faultCode!=NativeFinalizationFaultCode.None || !notes.All(x=>x.Attempted)) throw new System.ArgumentException("Published acceptance requires all notifications attempted and no fault.");} if(outcome==NativeFinalizationOutcome.AcceptedPublicationFault && faultCode==NativeFinalizationFaultCode.None) throw new System.ArgumentException("Faulted acceptance requires a closed fault code.");if(outcome!=NativeFinalizationOutcome.AcceptedPublished && outcome!=NativeFinalizationOutcome.AcceptedPublicationFault) throw new System.ArgumentException("Accept cannot report rollback or quarantine.");}
            else if((disposition==NativeDisposition.Rollback && outcome!=NativeFinalizationOutcome.RolledBack) || (disposition==NativeDisposition.Quarantine && !(outcome is NativeFinalizationOutcome.Quarantined)) || anyAttempted) throw new System.ArgumentException("Rollback and quarantine outcomes must match and cannot notify changed coordinates.");
            // The diagnostic is checked last, so disposition and coordinate errors are reported
            // before diagnostic errors.
            ValidateDiagnostic(faultCode,diagnostic);SealDigest=sealDigest;Disposition=disposition;Outcome=outcome;ChangedCoordinates=new ReadOnlyCollection<ChunkCoord>(rows);Notifications=new ReadOnlyCollection<NativeNotificationAttempt>(notes);FaultCode=faultCode;Diagnostic=diagnostic;
        }
        /// <summary>
        /// ChangedCoordinates and Notifications are the sorted copies. Index i of one refers to the
        /// same coordinate as index i of the other.
        /// </summary>
        public Hash256 SealDigest{get;} public NativeDisposition Disposition{get;} public NativeFinalizationOutcome Outcome{get;} public NativeOwnerStamp OwnerStamp{get;} public IReadOnlyList<ChunkCoord> ChangedCoordinates{get;} public IReadOnlyList<NativeNotificationAttempt> Notifications{get;} public NativeFinalizationFaultCode FaultCode{get;} public string Diagnostic{get;}
        /// <summary>
        /// The UTF8Encoding with throwOnInvalidBytes true makes GetByteCount throw on text that
        /// cannot be encoded, such as a lone surrogate. The length limit is 512 encoded bytes, not
        /// characters. The diagnostic must be empty exactly when the fault code is None: fault None
        /// with "x" is refused, and a real fault with "" is refused.
        /// </summary>
        private static void ValidateDiagnostic(NativeFinalizationFaultCode fault,string text){if(text==null) throw new System.ArgumentNullException(nameof(text));int bytes=new UTF8Encoding(false,true).GetByteCount(text);if(bytes>512) throw new System.ArgumentException("Diagnostic exceeds 512 UTF-8 bytes.",nameof(text));if((fault==NativeFinalizationFaultCode.None)!=(bytes==0)) throw new System.ArgumentException("Diagnostic presence must match the finalization fault code.",nameof(text));}
    }
    public sealed class NativeFinalizedReplyBody:NativeReplyBody{
        public NativeFinalizedReplyBody(NativeFinalizationReceipt receipt){Receipt=receipt??throw new System.ArgumentNullException(nameof(receipt));}
        public NativeFinalizationReceipt Receipt{get;}
    }
    public sealed class NativeErrorReplyBody:NativeReplyBody {
        /// <summary>
        /// Strict encoder shared by both constructors. Invalid UTF-16 in a diagnostic throws
        /// instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false,true);
        /// <summary>
        /// Rejection form. UnavailableCode stays at its default and IsUnavailable stays false.
        /// </summary>
        public NativeErrorReplyBody(NativeRejectionCode code,string diagnostic){ if(!System.Enum.IsDefined(typeof(NativeRejectionCode),code)) throw new System.ArgumentOutOfRangeException(nameof(code)); ValidateDiagnostic(diagnostic); Code=code;Diagnostic=diagnostic; }
        /// <summary>
        /// Unavailable form. Code stays at its default, so readers must check IsUnavailable before
        /// choosing which code to read.
        /// </summary>
        public NativeErrorReplyBody(NativeUnavailableCode code,string diagnostic){ if(!System.Enum.IsDefined(typeof(NativeUnavailableCode),code)) throw new System.ArgumentOutOfRangeException(nameof(code)); ValidateDiagnostic(diagnostic); UnavailableCode=code;Diagnostic=diagnostic;IsUnavailable=true; }
        public NativeRejectionCode Code{get;} public NativeUnavailableCode UnavailableCode{get;} public string Diagnostic{get;} public bool IsUnavailable{get;}
        /// <summary>
        /// Unlike the finalization receipt, an empty diagnostic is allowed here with any code. Only
        /// null and more than 512 encoded bytes are refused.
        /// </summary>
        private static void ValidateDiagnostic(string diagnostic){ if(diagnostic==null) throw new System.ArgumentNullException(nameof(diagnostic)); if(StrictUtf8.GetByteCount(diagnostic)>512) throw new System.ArgumentException("Diagnostic exceeds 512 UTF-8 bytes.",nameof(diagnostic)); }
    }
    internal static class NativeProcessBodies {
        /// <summary>
        /// Accept, Rollback and Quarantine all use NativeDispositionBody, so the body's Disposition
        /// must also match the kind. A kind with no branch reaches the final Shutdown test and
        /// yields false.
        /// </summary>
        internal static bool MatchesRequest(NativeRequestKind kind,NativeRequestBody body)=>
            kind==NativeRequestKind.Hello?body is NativeHelloBody:kind==NativeRequestKind.Prepare?body is NativePrepareRequest:kind==NativeRequestKind.Capture?body is NativeCaptureBody:kind==NativeRequestKind.BeginMutation?body is NativeBeginMutationBody:kind==NativeRequestKind.BeginPreparedMutation?body is NativeBeginPreparedMutationBody:kind==NativeRequestKind.Apply?body is NativeApplyBody:kind==NativeRequestKind.ApplyWrites?body is NativeApplyWritesBody:kind==NativeRequestKind.Seal?body is NativeSealBody:kind==NativeRequestKind.Accept?body is NativeDispositionBody accept&&accept.Disposition==NativeDisposition.Accept:kind==NativeRequestKind.Rollback?body is NativeDispositionBody rollback&&rollback.Disposition==NativeDisposition.Rollback:kind==NativeRequestKind.Quarantine?body is NativeDispositionBody quarantine&&quarantine.Disposition==NativeDisposition.Quarantine:kind==NativeRequestKind.Shutdown&&body is NativeShutdownBody;
        /// <summary>
        /// Accepted, RolledBack and Quarantined share NativeFinalizedReplyBody and are told apart
        /// by the receipt's disposition and outcome. Accepted admits either accepted outcome.
        /// Rejected and Unavailable share NativeErrorReplyBody and are told apart by IsUnavailable.
        /// Any unlisted kind yields false.
        /// </summary>
        internal static bool MatchesReply(NativeReplyKind kind,NativeReplyBody body)=>
            kind==NativeReplyKind.Hello?body is NativeHelloReplyBody:kind==NativeReplyKind.Prepared?body is NativePreparedReplyBody:kind==NativeReplyKind.Captured?body is NativeCapturedReplyBody:kind==NativeReplyKind.MutationReady?body is NativeMutationReadyReplyBody:kind==NativeReplyKind.PreflightReady?body is NativeMutationPreflightReplyBody:kind==NativeReplyKind.Applied?body is NativeAppliedReplyBody:kind==NativeReplyKind.Sealed?body is NativeSealedReplyBody:kind==NativeReplyKind.Accepted?body is NativeFinalizedReplyBody accepted&&accepted.Receipt.Disposition==NativeDisposition.Accept&&(accepted.Receipt.Outcome==NativeFinalizationOutcome.AcceptedPublished||accepted.Receipt.Outcome==NativeFinalizationOutcome.AcceptedPublicationFault):kind==NativeReplyKind.RolledBack?body is NativeFinalizedReplyBody rolled&&rolled.Receipt.Disposition==NativeDisposition.Rollback&&rolled.Receipt.Outcome==NativeFinalizationOutcome.RolledBack:kind==NativeReplyKind.Quarantined?body is NativeFinalizedReplyBody quarantined&&quarantined.Receipt.Disposition==NativeDisposition.Quarantine&&quarantined.Receipt.Outcome==NativeFinalizationOutcome.Quarantined:(kind==NativeReplyKind.Rejected||kind==NativeReplyKind.Unavailable)?body is NativeErrorReplyBody e&&e.IsUnavailable==(kind==NativeReplyKind.Unavailable):kind==NativeReplyKind.Shutdown&&body is NativeStatusReplyBody;
    }
}
