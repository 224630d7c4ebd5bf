/*
 * Drives one generation from candidate to committed state. PublishAndCommit checks that the
 * on-disk commit fence still matches the expected one, publishes the candidate files, and reads
 * CURRENT back to match its manifest hash. It then checks the fence again, publishes a new fence
 * and reads it back. Failures inside it are wrapped with the stage reached and whether CURRENT may
 * already hold the candidate. Reconcile can afterwards decide from CURRENT and the fence whether
 * the previous or the submitted generation is committed.
 */
using System;
using System.IO;
using System.Security;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Stage names the step that failed; MayHavePublishedCurrent tells the caller whether CURRENT
    /// could already hold the candidate.
    /// </summary>
    public sealed class IdentityAwareGenerationPublicationWorkException : IOException
    {
        internal IdentityAwareGenerationPublicationWorkException(IdentityAwareGenerationPublicationStage stage, bool mayHavePublishedCurrent, Exception innerException)
            : base($"Identity-aware generation storage failed during {stage}.", innerException) { Stage = stage; MayHavePublishedCurrent = mayHavePublishedCurrent; }
        public IdentityAwareGenerationPublicationStage Stage { get; }
        public bool MayHavePublishedCurrent { get; }
    }

    public sealed class IdentityAwareGenerationPublicationWork
    {
        public IdentityAwareGenerationPublicationWork(IdentityAwareGenerationCandidate candidate, WorldCommitFence expectedFence)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            // The candidate must belong to the fence's world and lineage and be exactly one
            // generation past it: a fence at committed generation 7 accepts only generation 8, and
            // a fence at ulong.MaxValue is refused because adding one would wrap to 0.
            if (!expectedFence.IsValid || expectedFence.CommittedGeneration == ulong.MaxValue || candidate.Manifest.WorldId != expectedFence.WorldId || candidate.Manifest.DurableSecurityLineage != expectedFence.DurableLineage || candidate.Manifest.Generation != expectedFence.CommittedGeneration + 1UL)
                throw new ArgumentException("Publication must advance the expected world fence exactly once.", nameof(expectedFence));
            Candidate = candidate;
            ExpectedFence = expectedFence;
        }
        public IdentityAwareGenerationCandidate Candidate { get; }
        public WorldCommitFence ExpectedFence { get; }
        public IdentityAwareGenerationReconciliation Reconcile(IBoundedAtomicFileSystem fileSystem, string basePath)
        {
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", nameof(basePath));
            try
            {
                var fenceStore = new WorldCommitFenceStore(fileSystem, IdentityAwareWorldStoragePaths.GetCommitFencePath(basePath), ExpectedFence.WorldId, ExpectedFence.DurableLineage);
                // Loading the fence before and after reading CURRENT detects a fence write made
                // during the read; such a change is reported as unresolved.
                var before = fenceStore.Load();
                var definition = Candidate.Manifest;
                var published = new IdentityAwareGenerationCandidateReader(fileSystem).Read(basePath, IdentityAwareManifestSource.Current, definition.WorldId, definition.Mode, definition.Owner, definition.DurableSecurityLineage);
                var after = fenceStore.Load();
                if (before != after) throw new InvalidDataException("The commit fence changed during reconciliation.");
                // The previous generation is still committed only if the fence is unchanged and
                // CURRENT still holds that fence's generation and manifest hash.
                if (after == ExpectedFence && published.Manifest.Generation == ExpectedFence.CommittedGeneration && published.ManifestHash == ExpectedFence.ManifestHash)
                    return new IdentityAwareGenerationReconciliation(IdentityAwareGenerationReconciliationStatus.PreviousCommitted, null, null);
                // The submission counts as committed only when CURRENT and the fence both carry
                // the candidate's generation and manifest hash; CURRENT holding the candidate
                // while the fence still names the old generation falls through to the throw.
                if (published.Manifest.Generation == Candidate.Manifest.Generation && published.ManifestHash == Candidate.ManifestHash && after.CommittedGeneration == Candidate.Manifest.Generation && after.ManifestHash == Candidate.ManifestHash)
                    return new IdentityAwareGenerationReconciliation(IdentityAwareGenerationReconciliationStatus.SubmittedCommitted, new IdentityAwareGenerationCommitResult(published, ExpectedFence, after), null);
                throw new InvalidDataException("CURRENT and the fence do not agree on the previous or submitted generation.");
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or SecurityException)
            {
                // Only I/O, data, access and security failures reach here and become Unresolved;
                // any other exception propagates to the caller.
                return new IdentityAwareGenerationReconciliation(IdentityAwareGenerationReconciliationStatus.Unresolved, null, exception);
            }
        }
        public IdentityAwareGenerationCommitResult PublishAndCommit(IBoundedAtomicFileSystem fileSystem, string basePath)
        {
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", nameof(basePath));
            var fenceStore = new WorldCommitFenceStore(fileSystem, IdentityAwareWorldStoragePaths.GetCommitFencePath(basePath), ExpectedFence.WorldId, ExpectedFence.DurableLineage);
            var stage = IdentityAwareGenerationPublicationStage.InitialFenceValidation;
            var mayHavePublished = false;
            try
            {
                // The fence must still equal the one this work was built for; otherwise another
                // commit has happened and nothing is written.
                if (fenceStore.Load() != ExpectedFence) throw new InvalidOperationException("The commit fence changed before generation publication.");
                stage = IdentityAwareGenerationPublicationStage.CandidatePublication;
                // Set before writing starts, since a failure partway through publishing may
                // already have replaced the live manifest.
                mayHavePublished = true;
                // A fresh publisher is used each time, so a fault left by an earlier call does not
                // block this one.
                Publish(new IdentityAwareGenerationPublisher(fileSystem, basePath));
                stage = IdentityAwareGenerationPublicationStage.CurrentReadback;
                var publication = ReadCurrent(fileSystem, basePath);
                stage = IdentityAwareGenerationPublicationStage.FencePublication;
                // The fence is checked again just before it is advanced, so a commit made while
                // the files were being written stops this one.
                publication.ValidateFenceBeforeCommit(fenceStore.Load());
                var expected = fenceStore.Publish(ExpectedFence, publication.Candidate.CopyManifest());
                stage = IdentityAwareGenerationPublicationStage.FenceReadback;
                var actual = fenceStore.Load();
                // The fence read back must match what Publish returned and must carry the
                // candidate's generation and manifest hash.
                if (actual != expected || actual.CommittedGeneration != Candidate.Manifest.Generation || actual.ManifestHash != Candidate.ManifestHash)
                    throw new InvalidDataException("The durable commit fence differs from the submitted generation.");
                return new IdentityAwareGenerationCommitResult(publication.Candidate, ExpectedFence, actual);
            }
            catch (IdentityAwareGenerationPublicationWorkException) { throw; }
            catch (Exception exception)
            {
                // Work exceptions thrown by Publish and ReadCurrent skip this wrap and keep their
                // own stage and flag; everything else is tagged with the last stage reached.
                throw new IdentityAwareGenerationPublicationWorkException(stage, mayHavePublished, exception);
            }
        }
        public void Publish(IdentityAwareGenerationPublisher publisher)
        {
            if (publisher == null) throw new ArgumentNullException(nameof(publisher));
            // Only IoFailure marks CURRENT as possibly published; an invalid candidate fails
            // before any write, so the flag is false even though PublishAndCommit had already set
            // its own flag to true.
            try { publisher.Publish(Candidate); }
            catch (IdentityAwareGenerationPublishException exception)
            { throw new IdentityAwareGenerationPublicationWorkException(IdentityAwareGenerationPublicationStage.CandidatePublication, exception.Error == IdentityAwareGenerationPublishError.IoFailure, exception); }
        }
        public IdentityAwareGenerationPublicationResult ReadCurrent(IBoundedAtomicFileSystem fileSystem, string basePath)
        {
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("A save base path is required.", nameof(basePath));
            try
            {
                var definition = Candidate.Manifest;
                var readback = new IdentityAwareGenerationCandidateReader(fileSystem).Read(basePath, IdentityAwareManifestSource.Current, definition.WorldId, definition.Mode, definition.Owner, definition.DurableSecurityLineage);
                // Only I/O and access failures are wrapped below; an InvalidDataException from
                // VerifyReadback is not, and under PublishAndCommit the general catch wraps it at
                // the CurrentReadback stage.
                return VerifyReadback(readback);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { throw new IdentityAwareGenerationPublicationWorkException(IdentityAwareGenerationPublicationStage.CurrentReadback, true, exception); }
        }
        public IdentityAwareGenerationPublicationResult VerifyReadback(IdentityAwareGenerationCandidate readback)
        {
            if (readback == null) throw new ArgumentNullException(nameof(readback));
            // A CURRENT holding any other manifest, including the previous generation's, fails
            // here.
            if (readback.ManifestHash != Candidate.ManifestHash) throw new InvalidDataException("Published CURRENT differs from the submitted generation.");
            return new IdentityAwareGenerationPublicationResult(readback, ExpectedFence);
        }
    }

    public sealed class IdentityAwareGenerationReconciliation
    {
        /// <summary>
        /// Commit is set only for SubmittedCommitted and Failure only for Unresolved;
        /// PreviousCommitted carries neither.
        /// </summary>
        internal IdentityAwareGenerationReconciliation(IdentityAwareGenerationReconciliationStatus status, IdentityAwareGenerationCommitResult commit, Exception failure)
        { Status = status; Commit = commit; Failure = failure; }
        public IdentityAwareGenerationReconciliationStatus Status { get; }
        public IdentityAwareGenerationCommitResult Commit { get; }
        public Exception Failure { get; }
    }

    public sealed class IdentityAwareGenerationCommitResult
    {
        /// <summary>
        /// Keeps both the fence expected before publication and the fence read back after it.
        /// </summary>
        internal IdentityAwareGenerationCommitResult(IdentityAwareGenerationCandidate candidate, WorldCommitFence expectedFence, WorldCommitFence fence)
        { Candidate = candidate; ExpectedFence = expectedFence; Fence = fence; }
        public IdentityAwareGenerationCandidate Candidate { get; }
        public WorldCommitFence ExpectedFence { get; }
        public WorldCommitFence Fence { get; }
    }

    public sealed class IdentityAwareGenerationPublicationResult
    {
        internal IdentityAwareGenerationPublicationResult(IdentityAwareGenerationCandidate candidate, WorldCommitFence expectedFence)
        { Candidate = candidate; ExpectedFence = expectedFence; }
        public IdentityAwareGenerationCandidate Candidate { get; }
        public WorldCommitFence ExpectedFence { get; }
        public void ValidateFenceBeforeCommit(WorldCommitFence current) { if (current != ExpectedFence) throw new InvalidOperationException("The commit fence changed after generation readback."); }
    }
}
