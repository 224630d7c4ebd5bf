using System;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Plain-job atomic CURRENT receiver over distinct qualified issuers.</summary>
    internal sealed class NativeCurrentValueTransfer : IDisposable
    {
        /// <summary>
        /// Compared by reference in posting and source-dependency checks, and set to null by
        /// CloseControls, so later reference checks against it fail.
        /// </summary>
        private NativeStorageBudget _budget;
        private NativeStorageBudget.PayloadTrackingMetadataLease _tracking;
        /// <summary>
        /// Controls reservation from EnrollCore; disposed last in CloseControls.
        /// </summary>
        private IDisposable _ticket;
        /// <summary>
        /// Issuer instances captured by Prepare*; MoveValues moves their values into the receivers
        /// below and then drops these references.
        /// </summary>
        private NativeTreeModelImage _oldModels;
        /// <summary>
        /// Receiver created from the old models image; the ring, current, group, writes and
        /// vegetation receivers are each built on top of the receivers created before them.
        /// </summary>
        private NativeTreeModelImage _models;
        private NativeTreeRingImage _oldRing;
        private NativeTreeRingImage _ring;
        private NativeCurrentChunkDataImage _oldCurrent;
        private NativeCurrentChunkDataImage _current;
        private NativeRequiredCurrentChunkDataGroupImage _oldGroup;
        private NativeRequiredCurrentChunkDataGroupImage _group;
        private readonly bool _requiredGroup;
        private readonly SourceDependencyMode _sourceReadDependencies;
        /// <summary>
        /// Holds null, a RootSourceReadDependencyPermit or a NativeSourceReadDependencyMembership,
        /// depending on the source-dependency stage reached.
        /// </summary>
        private object _sourceDependencies;
        /// <summary>
        /// Mode number 0 to 9 derived in the constructor; 0 means not combined, 8 ready-write and 9
        /// whole-tree, and every Requires* property reads it.
        /// </summary>
        private readonly int _combined;
        private readonly bool _explicitGrowth;
        /// <summary>
        /// 0 for no growth, 1 for explicit growth, 2 for native growth.
        /// </summary>
        private readonly int _growthProfile;
        private readonly int _graphProfile;
        private IDisposable _compositionTicket;
        private NativeDeferredVoxelWriteImage _oldWrites;
        private NativeDeferredVoxelWriteImage _writes;
        private NativeDeferredVegetationImage _oldVegetation;
        private NativeDeferredVegetationImage _vegetation;
        /// <summary>
        /// Allowance created by Prepare* with no limit; SetFinalExpiry later gives it a deadline.
        /// </summary>
        private NativeTreeModelAllowance _allowance;
        private bool _bound;
        /// <summary>
        /// Set by BindSource and cleared only by SourceReleased; while set, CloseControls leaves
        /// the tickets open.
        /// </summary>
        private bool _sourceDebt;
        /// <summary>
        /// Set by Dispose; together with a cleared source debt it lets CloseControls finish.
        /// </summary>
        private bool _receiverClosed;
        /// <summary>
        /// True between BeginMove and FinishPublication or Quarantine; Dispose and the posting
        /// checks throw while it is set.
        /// </summary>
        private bool _inUse;
        private bool _published;
        private bool _quarantined;
        private bool _closed;
        /// <summary>
        /// The field initializer runs inside the constructor, so this records the thread that
        /// called EnrollCore; ThreadOnly compares against it.
        /// </summary>
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Every factory reaches this constructor through EnrollCore, after the option and layout
        /// checks have passed.
        /// </summary>
        private NativeCurrentValueTransfer(NativeStorageBudget budget, NativeStorageBudget.PayloadTrackingMetadataLease tracking, IDisposable ticket, bool requiredGroup, bool combined = false, bool sourceWriterCut = false, bool conditionalWriteLookup = false, bool cachedNullWriteLookup = false, bool immediateVegetationRing = false, bool nextVegetationDestination = false, bool orientation = false, bool explicitGrowth = false, bool nativeGrowth = false, bool readyWrite = false, bool wholeTree = false, int graphProfile = 0, bool sourceReadDependencies = false, bool rootSourceReadDependencies = false)
        {
            // Root wins when both dependency flags are set; with neither set the mode is None and
            // every source-dependency method throws.
            _sourceReadDependencies = rootSourceReadDependencies ? SourceDependencyMode.Root
                : sourceReadDependencies ? SourceDependencyMode.Component : SourceDependencyMode.None;
            _graphProfile = graphProfile;
            // Native growth takes precedence: the native-growth factory passes both flags and gets
            // profile 2, while explicit growth alone gives 1.
            _growthProfile = nativeGrowth ? 2 : explicitGrowth ? 1 : 0;
            _explicitGrowth = explicitGrowth;
            _budget = budget;
            _tracking = tracking;
            _ticket = ticket;
            _requiredGroup = requiredGroup;
            // Flags are tested in fixed precedence, and the flags under combined count only when
            // combined is true. For example, combined plus sourceWriterCut plus
            // immediateVegetationRing yields 5, and adding orientation yields 7 whatever the lower
            // flags are.
            _combined = wholeTree ? 9 : readyWrite ? 8 : combined
                ? orientation ? 7 : nextVegetationDestination ? 6 : immediateVegetationRing ? 5
                : cachedNullWriteLookup ? 4 : conditionalWriteLookup ? 3 : sourceWriterCut ? 2 : 1 : 0;
        }

        /// <summary>
        /// Single current-chunk mode: no required group and mode number 0, so only Prepare and
        /// TryGetPublished apply.
        /// </summary>
        internal static NativeCurrentValueTransfer Enroll(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                false);
        }

        /// <summary>
        /// Required group with component source dependencies; mode number stays 0.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithSourceReadDependencies(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                sourceReadDependencies: true);
        }

        /// <summary>
        /// Required group with root source dependencies; EnrollCore also qualifies the root permit
        /// type in this mode.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithRootSourceReadDependencies(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                rootSourceReadDependencies: true);
        }

        internal bool RequiresRootSourceReadDependencies
        {
            get { return _sourceReadDependencies == SourceDependencyMode.Root; }
        }

        /// <summary>
        /// Valid only in Root mode before any permit or membership is held; it then applies the
        /// plain required-group posting check.
        /// </summary>
        internal void RequireRootSourceReadDependencyPosting(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            ThreadOnly();
            if (_sourceReadDependencies != SourceDependencyMode.Root || _sourceDependencies != null)
                throw new InvalidOperationException(
                    "Root source dependency enrollment is unavailable or unqualified.");
            RequirePostingMode(
                budget,
                tracking,
                true,
                false);
        }

        /// <summary>
        /// Runs after BindSource; the permit validates this transfer against the budget before it
        /// is stored, and a second binding throws because the slot is no longer null.
        /// </summary>
        internal void BindRootSourcePermit(
            IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit permit,
            NativeStorageBudget budget)
        {
            RequireSourceReadDependencyProfile(budget);
            if (_sourceReadDependencies != SourceDependencyMode.Root || !_bound
                || _sourceDependencies != null || permit == null)
                throw new InvalidOperationException("Root source dependency permit stage differs.");
            permit.RequireBoundTransfer(this, budget);
            _sourceDependencies = permit;
        }

        /// <summary>
        /// Clears the slot only when it still holds this exact permit, so once a membership has
        /// replaced the permit this call does nothing.
        /// </summary>
        internal void ReleaseRootSourcePermit(
            IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit permit)
        {
            ThreadOnly();
            if (ReferenceEquals(_sourceDependencies, permit)) _sourceDependencies = null;
        }

        /// <summary>
        /// In Component mode it only confirms no membership is bound yet. In Root mode it hands the
        /// capture check to the stored permit, and the cast gives null and throws if a membership
        /// has already replaced the permit.
        /// </summary>
        internal void RequireSourceDependencyCapture(
            VoxelPlay.VoxelPlayEnvironment source,
            NativeTemplatePotentialReadDirectory directory,
            NativeStorageBudget budget)
        {
            RequireSourceReadDependencyProfile(budget);
            if (_sourceReadDependencies == SourceDependencyMode.Component)
            {
                if (_sourceDependencies != null)
                    throw new InvalidOperationException("Component source dependency enrollment already consumed.");
                return;
            }
            var permit = _sourceDependencies as IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit;
            if (permit == null)
                throw new InvalidOperationException("Root source dependency permit is unavailable.");
            permit.RequireCapture(source, directory, this, budget);
        }

        /// <summary>
        /// Component mode stores the membership once. Root mode revalidates the held permit,
        /// replaces it with the membership and then calls MembershipCopied on it, so after this the
        /// transfer no longer references the permit.
        /// </summary>
        internal void RegisterSourceDependencies(
            NativeSourceReadDependencyMembership membership,
            NativeStorageBudget budget)
        {
            RequireSourceReadDependencyProfile(budget);
            if (membership == null) throw new ArgumentNullException("membership");
            if (_sourceReadDependencies == SourceDependencyMode.Component)
            {
                if (_sourceDependencies != null)
                    throw new InvalidOperationException("Source dependency enrollment already bound.");
                _sourceDependencies = membership;
                return;
            }
            var permit = _sourceDependencies as IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit;
            if (permit == null)
                throw new InvalidOperationException("Root source dependency permit stage differs.");
            permit.RequireBoundTransfer(this, budget);
            _sourceDependencies = membership;
            permit.MembershipCopied();
        }

        /// <summary>
        /// Identity comparison only; an equal but distinct membership object fails.
        /// </summary>
        internal void RequireExactSourceDependencies(
            NativeSourceReadDependencyMembership membership,
            NativeStorageBudget budget)
        {
            RequireSourceReadDependencyProfile(budget);
            if (!ReferenceEquals(_sourceDependencies, membership))
                throw new InvalidOperationException("Source dependency enrollment membership differs.");
        }

        /// <summary>
        /// Shared gate for every source-dependency method: owner thread, a dependency mode other
        /// than None, not closed or quarantined, the same budget instance, and active tracking.
        /// </summary>
        internal void RequireSourceReadDependencyProfile(NativeStorageBudget budget)
        {
            ThreadOnly();
            if (_sourceReadDependencies == SourceDependencyMode.None || _closed
                || _quarantined || !ReferenceEquals(budget, _budget))
                throw new InvalidOperationException("Source dependency enrollment/budget differs.");
            _tracking.RequireActive(budget);
        }

        /// <summary>
        /// Required group without deferred data; mode number 0, which pairs with
        /// PrepareRequiredGroup and TryGetPublishedRequiredGroup.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroup(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true);
        }

        /// <summary>
        /// Mode number 1: required group plus deferred writes and vegetation.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredData(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                true);
        }

        /// <summary>
        /// Mode number 2.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredDataAndSourceWriterCut(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                true,
                true);
        }

        /// <summary>
        /// Mode number 3.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredDataAndSourceWriterCutAndConditionalWriteLookup(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(budget, tracking, true, true, true, true);
        }

        /// <summary>
        /// Mode number 4; cachedNullWriteLookup outranks conditionalWriteLookup in the constructor.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredDataAndSourceWriterCutAndCachedNullWriteLookup(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(budget, tracking, true, true, true, true, true);
        }

        /// <summary>
        /// Arguments map to requiredGroup, combined, sourceWriterCut, two false lookup flags, then
        /// immediateVegetationRing, giving mode number 5.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredDataAndSourceWriterCutAndImmediateVegetationRing(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(budget, tracking, true, true, true, false, false, true);
        }

        /// <summary>
        /// Adds nextVegetationDestination, giving mode number 6.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithDeferredDataAndSourceWriterCutAndNextVegetationDestination(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(budget, tracking, true, true, true, false, false, true, true);
        }

        /// <summary>
        /// Adds orientation, giving mode number 7 with growth profile 0.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithVegetationOrientationReadClosure(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                true,
                true,
                false,
                false,
                true,
                true,
                true);
        }

        /// <summary>
        /// Mode number 7 with explicitGrowth set, giving growth profile 1.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithExplicitVegetationGrowthReadClosure(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                true,
                true,
                false,
                false,
                true,
                true,
                true,
                true);
        }

        /// <summary>
        /// Passes both explicitGrowth and nativeGrowth, so the mode number is 7, the growth profile
        /// is 2 and _explicitGrowth is still true.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithNativeVegetationGrowthReadClosure(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            return EnrollCore(
                budget,
                tracking,
                true,
                true,
                true,
                false,
                false,
                true,
                true,
                true,
                true,
                true);
        }

        /// <summary>
        /// Whole-tree mode must come with requiredGroup, combined and sourceWriterCut, and with
        /// every other capability flag off; when whole-tree is off this check passes.
        /// </summary>
        private static void RequireWholeOptions(
            bool wholeTree,
            bool requiredGroup,
            bool combined,
            bool sourceWriterCut,
            bool conditionalWriteLookup,
            bool cachedNullWriteLookup,
            bool immediateVegetationRing,
            bool nextVegetationDestination,
            bool orientation,
            bool explicitGrowth,
            bool nativeGrowth,
            bool readyWrite)
        {
            if (wholeTree && (!requiredGroup || !combined || !sourceWriterCut
                || conditionalWriteLookup || cachedNullWriteLookup
                || immediateVegetationRing || nextVegetationDestination
                || orientation || explicitGrowth || nativeGrowth || readyWrite))
                throw new InvalidOperationException("WholeTREE mixed capability mode mismatch.");
        }

        /// <summary>
        /// Validates options, checks the runtime and type layouts while holding scratch
        /// reservations, then swaps them for the control and composition reservations that the new
        /// transfer keeps.
        /// </summary>
        private static NativeCurrentValueTransfer EnrollCore(
            NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            bool requiredGroup,
            bool combined = false,
            bool sourceWriterCut = false,
            bool conditionalWriteLookup = false,
            bool cachedNullWriteLookup = false,
            bool immediateVegetationRing = false,
            bool nextVegetationDestination = false,
            bool orientation = false,
            bool explicitGrowth = false,
            bool nativeGrowth = false,
            bool readyWrite = false,
            bool wholeTree = false,
            int graphProfile = 0,
            bool sourceReadDependencies = false,
            bool rootSourceReadDependencies = false)
        {
            // The graph profile must be 0 to 2, and nonzero exactly when whole-tree is set; for
            // example, whole-tree with 0, or a non-whole-tree mode with 1, throws.
            if (graphProfile < 0 || graphProfile > 2
                || (wholeTree ? graphProfile == 0 : graphProfile != 0))
                throw new InvalidOperationException("CURRENT wholeTREE graph profile mode mismatch.");
            RequireWholeOptions(wholeTree, requiredGroup, combined, sourceWriterCut,
                conditionalWriteLookup, cachedNullWriteLookup, immediateVegetationRing,
                nextVegetationDestination, orientation, explicitGrowth, nativeGrowth, readyWrite);
            if (budget == null || tracking == null) throw new ArgumentNullException();
            tracking.RequireActive(budget);
            // Reserved outside the try, so if this reservation throws nothing else is held yet.
            var scratch = budget.ReserveAuthorityProof(8192);
            // Stays null if building the cleanup object fails, which makes the catch fall back to
            // disposing the scratch directly.
            EnrollmentCleanup cleanup = null;
            try
            {
                cleanup = new EnrollmentCleanup { Scratch = scratch };
                if (combined) cleanup.Extra = budget.ReserveAuthorityProof(8192);
                // Compares the runtime version, platform, pointer size and core-library module id
                // against fixed values; any mismatch throws and the catch releases the held
                // reservations.
                if (Application.unityVersion != "6000.6.4f1"
                    || Application.platform != RuntimePlatform.LinuxEditor
                    || IntPtr.Size != 8
                    || typeof(object).Assembly.ManifestModule.ModuleVersionId !=
                        new Guid("fe1d7a67-0f4f-4d07-8f96-3f4439913bcb"))
                    throw new NotSupportedException("CURRENT transfer runtime is not qualified.");
                if (rootSourceReadDependencies)
                    IxdeZaOfflineCompositionRoot.RootSourceReadDependencyPermit.Qualify();
                Qualify(typeof(NativeTreeModelImage));
                // The ring image must have exactly 29 instance fields in the immediate-ring,
                // ready-write and whole-tree modes; otherwise only the general limits in Qualify
                // apply.
                int ringFields = immediateVegetationRing || readyWrite || wholeTree ? 29 : 0;
                Qualify(typeof(NativeTreeRingImage), ringFields);
                Qualify(typeof(NativeCurrentChunkDataImage));
                // The class itself must have exactly 32 instance fields, which is the count
                // declared above, so adding or removing a field here makes every enrollment throw.
                Qualify(typeof(NativeCurrentValueTransfer), 32);
                if (requiredGroup)
                {
                    NativeRootCurrentChunkDataGroupInputFence.Qualify();
                    // The required group image must have exactly 18 instance fields.
                    Qualify(typeof(NativeRequiredCurrentChunkDataGroupImage), 18);
                }
                if (combined) { QualifyDeferredWrapper(typeof(NativeDeferredVoxelWriteImage)); QualifyDeferredWrapper(typeof(NativeDeferredVegetationImage)); }
                // The qualification reservations are released and nulled before the control
                // reservation, so a later failure cannot dispose them a second time through
                // cleanup.
                cleanup.Extra?.Dispose();
                cleanup.Extra = null;
                cleanup.Scratch.Dispose();
                cleanup.Scratch = null;
                // Base 8192 plus 512 for each growth, ready-write or whole-tree flag, plus 544.
                // For example, the native-growth factory sets both growth flags, giving 8192 +
                // 1024 + 544 = 9760, and the plain Enroll gives 8736.
                cleanup.Controls = budget.ReserveAuthorityProof(
                    8192 + (explicitGrowth ? 512 : 0) + (nativeGrowth ? 512 : 0)
                    + (readyWrite ? 512 : 0) + (wholeTree ? 512 : 0)
                    + 512 + 32);
                if (combined) cleanup.Composition = budget.ReserveAuthorityProof(8192);
                // The constructor receives the controls reservation as _ticket, and the
                // composition reservation is attached on the next lines.
                var result = new NativeCurrentValueTransfer(budget, tracking, cleanup.Controls, requiredGroup, combined, sourceWriterCut, conditionalWriteLookup, cachedNullWriteLookup, immediateVegetationRing, nextVegetationDestination, orientation, explicitGrowth, nativeGrowth, readyWrite, wholeTree, graphProfile, sourceReadDependencies, rootSourceReadDependencies);
                cleanup.Owner = result;
                result._compositionTicket = cleanup.Composition;
                // Nulling these hands ownership to the result, so the now-empty cleanup object
                // disposes nothing.
                cleanup.Controls = null;
                cleanup.Composition = null;
                cleanup.Owner = null;
                return result;
            }
            catch (Exception error)
            {
                // Disposes whatever reservations are still held. If that disposal also throws, it
                // raises EnrollmentFailure carrying the original error and the cleanup holder;
                // otherwise the original exception is rethrown with its stack intact.
                IDisposable owner = cleanup ?? (IDisposable)scratch;
                try { owner.Dispose(); } catch { throw new EnrollmentFailure(error, owner); }
                throw;
            }
        }

        /// <summary>
        /// Holds reservations that are still in flight during enrollment. Each is nulled after
        /// disposal so a repeated Dispose skips it; if one disposal throws, the later ones stay set
        /// on the object handed out through EnrollmentFailure.
        /// </summary>
        private sealed class EnrollmentCleanup : IDisposable
        {
            internal IDisposable Owner;
            internal IDisposable Scratch;
            internal IDisposable Extra;
            internal IDisposable Controls;
            internal IDisposable Composition;
            public void Dispose()
            {
                if (Owner != null) { Owner.Dispose(); Owner = null; }
                if (Controls != null) { Controls.Dispose(); Controls = null; }
                if (Composition != null) { Composition.Dispose(); Composition = null; }
                if (Extra != null) { Extra.Dispose(); Extra = null; }
                if (Scratch != null) { Scratch.Dispose(); Scratch = null; }
            }
        }

        /// <summary>
        /// CleanupOwner is the object whose Dispose threw, still holding any reservations it had
        /// not yet released.
        /// </summary>
        internal sealed class EnrollmentFailure : InvalidOperationException
        {
            internal readonly IDisposable CleanupOwner;
            internal EnrollmentFailure(Exception error, IDisposable owner)
                : base("CURRENT transfer enrollment cleanup remains owned.", error) { CleanupOwner = owner; }
        }

        /// <summary>
        /// The deferred wrapper types may have at most 9 instance fields, with names of at most 64
        /// characters, and their only value-type fields may be int or bool; reference-type fields
        /// are not restricted.
        /// </summary>
        private static void QualifyDeferredWrapper(Type type)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fields.Length > 9)
                throw new NotSupportedException("Combined wrapper exceeds qualified9-field metadata envelope.");
            foreach (var field in fields)
                if (field.Name.Length > 64 || (field.FieldType.IsValueType
                        && field.FieldType != typeof(int) && field.FieldType != typeof(bool)))
                    throw new NotSupportedException("Combined wrapper field layout changed.");
        }

        /// <summary>
        /// exactFields 0 turns off only the exact-count test. Because &amp;&amp; binds tighter than
        /// ||, the struct size limits and the 4-byte enum size are checked on every call. For
        /// example, the group image with 17 fields fails against the required 18.
        /// </summary>
        private static void Qualify(Type type, int exactFields = 0)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (UnsafeUtility.SizeOf<SourceDependencyMode>() != 4
                || fields.Length > 32
                || (exactFields != 0 && fields.Length != exactFields
                    || UnsafeUtility.SizeOf<NativeCurrentMetadata>() > 64
                    || UnsafeUtility.SizeOf<NativeConditionalWriteLookup>() > 64
                    || UnsafeUtility.SizeOf<NativeNextVegetationDestination>() > 32
                    || UnsafeUtility.SizeOf<NativeVegetationOrientationHeader>() > 32
                    || UnsafeUtility.SizeOf<NativeExplicitVegetationGrowthHeader>() > 48))
                throw new NotSupportedException("CURRENT transfer wrapper layout exceeds paid controls.");
            // Reference-type fields pass; a value-type field passes only if its type is one of
            // those listed.
            foreach (var field in fields)
                if (field.FieldType.IsValueType && field.FieldType != typeof(int)
                    && field.FieldType != typeof(bool)
                    && field.FieldType != typeof(SourceDependencyMode)
                    && field.FieldType != typeof(long)
                    && field.FieldType != typeof(NativeCurrentMetadata)
                    && field.FieldType != typeof(NativeConditionalWriteLookup)
                    && field.FieldType != typeof(NativeNextVegetationDestination)
                    && field.FieldType != typeof(NativeVegetationOrientationHeader)
                    && field.FieldType != typeof(NativeExplicitVegetationGrowthHeader))
                    throw new NotSupportedException("CURRENT transfer wrapper has an unpriced inline field.");
        }

        /// <summary>
        /// Guards every public step except MoveValues and FinishPublication.
        /// </summary>
        private void ThreadOnly()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId)
                throw new InvalidOperationException("CURRENT transfer belongs to its owner thread.");
        }

        /// <summary>
        /// Matches transfers enrolled with mode number 0; pass requiredGroup true for the
        /// required-group and component-dependency enrollments.
        /// </summary>
        internal void RequirePosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            bool requiredGroup = false)
        {
            RequirePostingMode(budget, tracking, requiredGroup, false);
        }

        /// <summary>
        /// Matches mode number 1 from EnrollRequiredGroupWithDeferredData.
        /// </summary>
        internal void RequireCombinedPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true);
        }

        /// <summary>
        /// Each Require*Posting below passes the same flag positions as its matching Enroll
        /// factory, so it yields the same mode number and profiles.
        /// </summary>
        internal void RequireSourceWriterCutPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true);
        }

        internal void RequireConditionalWriteLookupPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, true);
        }

        internal void RequireCachedNullWriteLookupPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, true, true);
        }

        internal void RequireImmediateVegetationRingPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, false, false, true);
        }

        internal void RequireNextVegetationDestinationPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, false, false, true, true);
        }

        internal void RequireVegetationOrientationPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, false, false, true,
                true, true);
        }

        internal void RequireExplicitVegetationGrowthPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, false, false, true,
                true, true, true);
        }

        internal void RequireNativeVegetationGrowthPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        {
            RequirePostingMode(budget, tracking, true, true, true, false, false, true,
                true, true, true, true);
        }

        /// <summary>
        /// Recomputes the mode number with the constructor's expression and demands exact equality
        /// of mode, graph profile, group flag and growth profile. It must run before BindSource,
        /// outside a move, and with the same budget and tracking instances.
        /// </summary>
        private void RequirePostingMode(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking,
            bool requiredGroup,
            bool combined,
            bool sourceWriterCut = false,
            bool conditionalWriteLookup = false,
            bool cachedNullWriteLookup = false,
            bool immediateVegetationRing = false,
            bool nextVegetationDestination = false,
            bool orientation = false,
            bool explicitGrowth = false,
            bool nativeGrowth = false,
            bool readyWrite = false,
            bool wholeTree = false,
            int graphProfile = 0)
        {
            if (graphProfile < 0 || graphProfile > 2
                || (wholeTree ? graphProfile == 0 : graphProfile != 0))
                throw new InvalidOperationException("CURRENT wholeTREE graph profile mode mismatch.");
            RequireWholeOptions(wholeTree, requiredGroup, combined, sourceWriterCut,
                conditionalWriteLookup, cachedNullWriteLookup, immediateVegetationRing,
                nextVegetationDestination, orientation, explicitGrowth, nativeGrowth, readyWrite);
            ThreadOnly();
            if (_combined != (wholeTree ? 9 : readyWrite ? 8 : combined
                    ? orientation ? 7 : nextVegetationDestination ? 6 : immediateVegetationRing ? 5
                    : cachedNullWriteLookup ? 4 : conditionalWriteLookup ? 3 : sourceWriterCut ? 2 : 1 : 0))
                throw new InvalidOperationException(
                    "CURRENT transfer combined capability mode mismatch.");
            if (_graphProfile != graphProfile)
                throw new InvalidOperationException("CURRENT wholeTREE graph profile mismatch.");
            if (_requiredGroup != requiredGroup)
                throw new InvalidOperationException("CURRENT transfer single/group capability mode mismatch.");
            if (_growthProfile != (nativeGrowth ? 2 : explicitGrowth ? 1 : 0))
                throw new InvalidOperationException("CURRENT growth profile version mode mismatch.");
            // Explicit growth is accepted only together with orientation, which mode number 7 also
            // requires.
            if (_explicitGrowth != explicitGrowth || (explicitGrowth && !orientation))
                throw new InvalidOperationException(
                    "CURRENT explicit growth capability mode/profile mismatch.");
            if (_closed || _bound || _inUse || !ReferenceEquals(_budget, budget) || !ReferenceEquals(_tracking, tracking))
                throw new InvalidOperationException(
                    "CURRENT transfer capability differs from unbound exact ledger.");
            tracking.RequireActive(budget);
        }


        /// <summary>
        /// The true in thirteenth position is readyWrite, giving mode number 8 with sourceWriterCut
        /// set.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithReadyWriteReadClosure(
            NativeStorageBudget budget, NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { return EnrollCore(budget, tracking, true, true, true,
            false, false, false, false, false, false, false, true); }

        internal void RequireReadyWritePosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { RequirePostingMode(budget, tracking, true, true, true,
            false, false, false, false, false, false, false, true); }

        /// <summary>
        /// The trailing true and 1 are wholeTree and graphProfile, giving mode number 9 with graph
        /// profile 1.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithWholeTreeReadClosure(
            NativeStorageBudget budget, NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { return EnrollCore(budget, tracking, true, true, true,
            false, false, false, false, false, false, false, false, true, 1); }

        internal void RequireWholeTreePosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { RequirePostingMode(budget, tracking, true, true, true,
            false, false, false, false, false, false, false, false, true, 1); }

        /// <summary>
        /// The same as the whole-tree enrollment above, but with graph profile 2.
        /// </summary>
        internal static NativeCurrentValueTransfer EnrollRequiredGroupWithWholeTreeReadClosureAndPhysicalGraphs(
            NativeStorageBudget budget, NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { return EnrollCore(budget, tracking, true, true, true, false, false, false, false, false,
            false, false, false, true, 2); }

        internal void RequireWholeTreePhysicalGraphsPosting(NativeStorageBudget budget,
            NativeStorageBudget.PayloadTrackingMetadataLease tracking)
        { RequirePostingMode(budget, tracking, true, true, true, false, false, false, false, false,
            false, false, false, true, 2); }

        internal int GraphProfile { get { return _graphProfile; } }
        internal bool RequiresWholeTree { get { return _combined == 9; } }
        internal bool RequiresReadyWrite { get { return _combined == 8; } }

        internal bool IsRequiredGroup { get { return _requiredGroup; } }
        internal bool IsCombined { get { return _combined != 0; } }
        /// <summary>
        /// True for every mode from 2 to 9, because each of those is enrolled with sourceWriterCut.
        /// </summary>
        internal bool RequiresSourceWriterCut
        { get { return _combined == 2 || _combined == 3 || _combined == 4
                || _combined == 5 || _combined == 6 || _combined == 7
                || _combined == 8 || _combined == 9; } }
        internal bool RequiresImmediateVegetationRing
        { get { return _combined == 5 || _combined == 6 || _combined == 7; } }
        internal bool RequiresNextVegetationDestination
        { get { return _combined == 6 || _combined == 7; } }
        internal bool RequiresVegetationOrientation
        { get { return _combined == 7; } }
        /// <summary>
        /// Native growth is reported only in mode number 7; other modes never carry a growth
        /// profile.
        /// </summary>
        internal bool RequiresNativeGrowth { get { return _combined == 7 && _growthProfile == 2; } }
        internal int GrowthProfile { get { return _growthProfile; } }
        internal bool RequiresExplicitGrowth { get { return _combined == 7 && _explicitGrowth; } }
        internal bool RequiresConditionalWriteLookup
        { get { return _combined == 3 || _combined == 4; } }
        internal bool RequiresCachedNullWriteLookup
        { get { return _combined == 4; } }

        /// <summary>
        /// One-shot step that also opens the source debt; after it, every posting check throws
        /// because _bound is set.
        /// </summary>
        internal void BindSource()
        {
            ThreadOnly();
            if (_bound || _closed) throw new InvalidOperationException("CURRENT transfer already bound.");
            _bound = true;
            _sourceDebt = true;
        }

        /// <summary>
        /// Single mode only. It checks that ring.Models is models and current.Ring is ring, and the
        /// _models null check stops a second Prepare. The receivers are created in a chain, each
        /// built from the one before, starting from an allowance with no limit.
        /// </summary>
        internal void Prepare(NativeTreeModelImage models,
            NativeTreeRingImage ring,
            NativeCurrentChunkDataImage current)
        {
            ThreadOnly();
            if (_requiredGroup)
                throw new InvalidOperationException(
                    "CURRENT transfer single/group capability mode mismatch.");
            if (!_bound || _closed || _quarantined || _receiverClosed || _models != null
                || !ReferenceEquals(models.Budget, _budget)
                || !ReferenceEquals(ring.Models, models)
                || !ReferenceEquals(current.Ring, ring)) throw new InvalidOperationException("CURRENT transfer issuer graph changed.");
            _oldModels = models; _oldRing = ring; _oldCurrent = current;
            _allowance = new NativeTreeModelAllowance(null, long.MaxValue);
            _models = models.NewTransferReceiver(this, _allowance);
            _ring = ring.NewTransferReceiver(this, _models);
            _current = current.NewTransferReceiver(this, _ring);
        }

        /// <summary>
        /// Only the non-combined required-group mode may use this; its issuer graph checks mirror
        /// those of Prepare.
        /// </summary>
        internal void PrepareRequiredGroup(NativeTreeModelImage models,
            NativeTreeRingImage ring,
            NativeRequiredCurrentChunkDataGroupImage group)
        {
            ThreadOnly();
            if (_combined != 0 || !_requiredGroup)
                throw new InvalidOperationException(
                    "CURRENT transfer single/group capability mode mismatch.");
            if (!_bound || _closed || _quarantined || _receiverClosed || _models != null
                || !ReferenceEquals(models.Budget, _budget)
                || !ReferenceEquals(ring.Models, models)
                || !ReferenceEquals(group.Ring, ring))
                throw new InvalidOperationException(
                    "Required CURRENT transfer issuer graph changed.");
            _oldModels = models; _oldRing = ring; _oldGroup = group;
            _allowance = new NativeTreeModelAllowance(null, long.MaxValue);
            _models = models.NewTransferReceiver(this, _allowance);
            _ring = ring.NewTransferReceiver(this, _models);
            _group = group.NewTransferReceiver(this, _ring);
        }

        /// <summary>
        /// For any combined mode. Besides the shared ring, it checks the ring's growth,
        /// orientation, whole-tree and ready-write parts against the enrolled profile before
        /// creating any receiver.
        /// </summary>
        internal void PrepareRequiredGroupWithDeferredData(NativeTreeModelImage models,
            NativeTreeRingImage ring,
            NativeRequiredCurrentChunkDataGroupImage group,
            NativeDeferredVoxelWriteImage writes,
            NativeDeferredVegetationImage vegetation)
        {
            ThreadOnly();
            if (_combined == 0 || !_bound || _closed || _quarantined || _receiverClosed
                || _models != null
                || !ReferenceEquals(models.Budget, _budget)
                || !ReferenceEquals(ring.Models, models)
                || !ReferenceEquals(group.Ring, ring)
                || !ReferenceEquals(writes.Ring, ring)
                || !ReferenceEquals(vegetation.Ring, ring))
                throw new InvalidOperationException(
                    "Combined required/deferred issuer graph changed.");
            // Native profile 2 needs ring.DerivedGrowth, and explicit growth needs an enabled
            // growth header. Explicit-only profile 1 forbids orientation data, and no growth reads
            // are allowed without explicit growth. For example, the native-growth enrollment needs
            // both the header enabled and DerivedGrowth present.
            if (_explicitGrowth != ring.GrowthHeader.Enabled
                || _growthProfile == 2 != (ring.DerivedGrowth != null)
                || (_growthProfile == 1 && (ring.OrientationHeader.Enabled
                    || ring.OrientationReads != null))
                || (!_explicitGrowth && ring.GrowthReads != null))
                throw new InvalidOperationException(
                    "Combined explicit growth/old orientation profile mismatch.");
            // Whole-tree mode needs ring.WholeTree and a default model binding; every other mode
            // needs ring.WholeTree to be null.
            if (RequiresWholeTree != (ring.WholeTree != null)
                || (RequiresWholeTree && models.DefaultBinding == null))
                throw new InvalidOperationException(
                    "WholeTREE transfer profile/default mismatch.");
            if (RequiresReadyWrite != (ring.ReadyWrite != null))
                throw new InvalidOperationException(
                    "READY transfer profile mismatch.");
            _oldModels = models; _oldRing = ring; _oldGroup = group; _oldWrites = writes;
            _oldVegetation = vegetation;
            _allowance = new NativeTreeModelAllowance(null, long.MaxValue);
            _models = models.NewTransferReceiver(this, _allowance);
            // The ring receiver uses the combined variant, and the group, writes and vegetation
            // receivers are all built on this new ring receiver.
            _ring = ring.NewCombinedTransferReceiver(this, _models);
            _group = group.NewTransferReceiver(this, _ring);
            _writes = writes.NewTransferReceiver(this, _ring);
            _vegetation = vegetation.NewTransferReceiver(this, _ring);
        }

        /// <summary>
        /// Needs a prepared receiver. It builds a deadline from the shared expiry end on the
        /// Stopwatch clock with a 120-second span, installs it on the allowance, and checks it at
        /// once.
        /// </summary>
        internal void SetFinalExpiry(long end)
        {
            ThreadOnly();
            if (_models == null || _closed || _quarantined) throw new InvalidOperationException("CURRENT transfer receiver preparation incomplete.");
            var deadline = NativeDeadline.FromSharedExpiry(Stopwatch.GetTimestamp,
                Stopwatch.Frequency, end, TimeSpan.FromSeconds(120));
            _allowance.SetPortableDeadline(deadline, end); _allowance.Check(false);
        }

        /// <summary>
        /// Needs a prepared current or group receiver; the _inUse flag it sets blocks Dispose until
        /// FinishPublication or Quarantine clears it.
        /// </summary>
        internal void BeginMove()
        {
            ThreadOnly();
            if (_inUse || _closed || _quarantined || (_current == null && _group == null)) throw new InvalidOperationException("CURRENT transfer is unavailable.");
            _inUse = true;
        }

        /// <summary>
        /// Has no thread or state checks of its own, and it dereferences the old issuer fields, so
        /// it must follow Prepare*. Writes, vegetation and current or group move before the ring,
        /// and the ring before models; the old references are then dropped.
        /// </summary>
        internal void MoveValues()
        {
            if (_combined != 0) { _oldWrites.MoveTo(_writes); _oldVegetation.MoveTo(_vegetation); }
            if (_requiredGroup) _oldGroup.MoveTo(_group);
            else _oldCurrent.MoveTo(_current);
            _oldRing.MoveTo(_ring); _oldModels.MoveTo(_models);
            _oldModels = null; _oldRing = null; _oldCurrent = null;
            _oldGroup = null;
            _oldWrites = null; _oldVegetation = null;
        }

        /// <summary>
        /// Success publishes the receivers and failure quarantines them; both end the move.
        /// </summary>
        internal void FinishPublication(bool success)
        {
            _published = success; _quarantined = !success; _inUse = false;
        }

        /// <summary>
        /// Clearing _inUse lets Dispose proceed, and the quarantine makes every TryGetPublished*
        /// return false.
        /// </summary>
        internal void Quarantine()
        {
            ThreadOnly();
            _quarantined = true; _published = false; _inUse = false;
        }

        internal void RequirePublished()
        {
            ThreadOnly();
            if (!_published || _inUse || _quarantined || _receiverClosed || _closed) throw new InvalidOperationException("CURRENT transfer receiver is pending/quarantined.");
        }

        /// <summary>
        /// Wrong mode throws instead of returning false. The outputs are set to null first, so a
        /// false result always leaves all three null.
        /// </summary>
        internal bool TryGetPublished(out NativeTreeModelImage models,
            out NativeTreeRingImage ring,
            out NativeCurrentChunkDataImage current)
        {
            ThreadOnly();
            if (_requiredGroup)
                throw new InvalidOperationException(
                    "CURRENT transfer single/group capability mode mismatch.");
            models = null; ring = null; current = null;
            if (!_published || _inUse || _quarantined || _receiverClosed || _closed) return false;
            models = _models; ring = _ring; current = _current;
            return true;
        }

        /// <summary>
        /// Only the non-combined required-group mode may call this.
        /// </summary>
        internal bool TryGetPublishedRequiredGroup(
            out NativeTreeModelImage models,
            out NativeTreeRingImage ring,
            out NativeRequiredCurrentChunkDataGroupImage group)
        {
            ThreadOnly();
            if (_combined != 0 || !_requiredGroup)
                throw new InvalidOperationException(
                    "CURRENT transfer single/group capability mode mismatch.");
            models = null; ring = null; group = null;
            if (!_published || _inUse || _quarantined || _receiverClosed || _closed)
                return false;
            models = _models; ring = _ring; group = _group;
            return true;
        }

        /// <summary>
        /// Accepts every combined mode, 1 to 9.
        /// </summary>
        internal bool TryGetPublishedRequiredGroupWithDeferredData(out NativeTreeModelImage models,
            out NativeTreeRingImage ring,
            out NativeRequiredCurrentChunkDataGroupImage group,
            out NativeDeferredVoxelWriteImage writes,
            out NativeDeferredVegetationImage vegetation)
        {
            ThreadOnly();
            if (_combined == 0) throw new InvalidOperationException("CURRENT transfer combined capability mode mismatch.");
            models = null; ring = null; group = null; writes = null; vegetation = null;
            if (!_published || _inUse || _quarantined || _receiverClosed || _closed) return false;
            models = _models; ring = _ring; group = _group; writes = _writes; vegetation = _vegetation;
            return true;
        }

        /// <summary>
        /// Ends the source debt. If Dispose has already run, CloseControls now releases the
        /// tickets; otherwise the later Dispose does.
        /// </summary>
        internal void SourceReleased()
        {
            ThreadOnly();
            _sourceDebt = false; _oldModels = null; _oldRing = null; _oldCurrent = null;
            _oldGroup = null;
            _oldWrites = null; _oldVegetation = null;
            CloseControls();
        }

        /// <summary>
        /// Runs to completion only after both SourceReleased and Dispose. It clears every image,
        /// budget and tracking reference, disposes the composition ticket before the control
        /// ticket, and sets _closed so later Dispose calls return at once.
        /// </summary>
        private void CloseControls()
        {
            if (_sourceDebt || !_receiverClosed) return;
            _sourceDependencies = null;
            _oldModels = null; _oldRing = null; _oldCurrent = null;
            _oldGroup = null;
            _oldWrites = null; _oldVegetation = null;
            _models = null; _ring = null; _current = null;
            _group = null;
            _writes = null; _vegetation = null; _allowance = null; _tracking = null; _budget = null;
            if (_compositionTicket != null) { _compositionTicket.Dispose(); _compositionTicket = null; }
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            _closed = true;
        }

        /// <summary>
        /// Throws while a move is in progress. The receivers are disposed in the reverse order of
        /// their creation, and the quarantine flag makes later TryGetPublished* calls return false.
        /// </summary>
        public void Dispose()
        {
            ThreadOnly();
            if (_inUse) throw new InvalidOperationException("CURRENT transfer publication is busy.");
            if (_closed) return;
            _published = false; _quarantined = true;
            if (_vegetation != null) { _vegetation.Dispose(); _vegetation = null; }
            if (_writes != null) { _writes.Dispose(); _writes = null; }
            if (_current != null) { _current.Dispose(); _current = null; }
            if (_group != null) { _group.Dispose(); _group = null; }
            if (_ring != null) { _ring.Dispose(); _ring = null; }
            if (_models != null) { _models.Dispose(); _models = null; }
            _receiverClosed = true; CloseControls();
        }

        /// <summary>
        /// Qualify requires this enum to be 4 bytes.
        /// </summary>
        private enum SourceDependencyMode : int
        {
            None = 0,
            Component = 1,
            Root = 2
        }
    }
}
