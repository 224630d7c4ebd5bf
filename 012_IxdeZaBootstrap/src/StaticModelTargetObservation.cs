/*
 * Defines immutable, validated value types for one static-model gather and publication pass:
 * gather targets and the plan that lists them, per-cell samples, per-target observations, phase
 * receipts, and the final publication result. Each constructor copies its input sequences into
 * read-only arrays and throws on any rule break, so an object that exists has already passed every
 * check. Targets and observations carry transform components as hex bit strings, each checked by
 * StaticModelReplayContracts before being stored. A publication result ties these together: its
 * receipt must be for the publication phase, and the receipt's target count must equal the number
 * of observations it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One target to gather: its id, its transform as hex bit strings, and a fixed set of 27 cells
    /// in strict y/z/x order.
    /// </summary>
    public sealed class StaticModelGatherTarget
    {
        public StaticModelGatherTarget(
            StaticModelTargetId id,
            IEnumerable<string> positionBits,
            IEnumerable<string> rotationBits,
            IEnumerable<string> scaleBits,
            IEnumerable<StaticModelGatherCell> orderedCells)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (positionBits == null || rotationBits == null || scaleBits == null || orderedCells == null)
                throw new ArgumentNullException("Gather target vectors and ordered cells are required.");
            Id = id;
            PositionBits = Array.AsReadOnly(positionBits.ToArray());
            RotationBits = Array.AsReadOnly(rotationBits.ToArray());
            ScaleBits = Array.AsReadOnly(scaleBits.ToArray());
            OrderedCells = Array.AsReadOnly(orderedCells.ToArray());
            // The counts are checked on the copied arrays, so a lazy source sequence is enumerated
            // only once.
            if (PositionBits.Count != 3 || RotationBits.Count != 4 || ScaleBits.Count != 3 || OrderedCells.Count != 27)
                throw new ArgumentException("Gather target requires 3 position bits, 4 rotation bits, 3 scale bits and exactly 27 ordered cells.");
            // Every transform component passes RequireFiniteBits before the position components
            // below are parsed as numbers.
            foreach (var bits in PositionBits.Concat(RotationBits).Concat(ScaleBits))
                StaticModelReplayContracts.RequireFiniteBits(bits, "$gatherTarget.transform", 32);
            foreach (var bits in PositionBits)
            {
                // The hex text is parsed as a 32-bit pattern and reread as a float. For example,
                // "3F800000" becomes 1.0f.
                var value = BitConverter.ToSingle(BitConverter.GetBytes(Convert.ToUInt32(bits, 16)), 0);
                // A position component whose absolute value exceeds 1048576 is rejected. Rotation
                // and scale components are not range-checked here.
                if (Math.Abs((double)value) > 1048576.0)
                    throw new ArgumentOutOfRangeException(nameof(positionBits), "World coordinate exceeds the M1 absolute bound.");
            }
            if (OrderedCells.Any(cell => cell == null)) throw new ArgumentException("Gather cells cannot contain null values.");
            // Cells are ordered by y, then z, then x, without duplicates.
            for (var index = 1; index < OrderedCells.Count; index++)
            {
                var prior = OrderedCells[index - 1]; var current = OrderedCells[index];
                // This is a strict lexicographic check on (Y, Z, X). A repeated cell fails because
                // X >= X, and (1,0,0) followed by (0,1,0) fails on Y alone.
                if (prior.Y > current.Y ||
                    (prior.Y == current.Y && prior.Z > current.Z) ||
                    (prior.Y == current.Y && prior.Z == current.Z && prior.X >= current.X))
                    throw new ArgumentException("Gather cells must be unique and ordered y/z/x.", nameof(orderedCells));
            }
        }
        public StaticModelTargetId Id { get; }
        public IReadOnlyList<string> PositionBits { get; }
        public IReadOnlyList<string> RotationBits { get; }
        public IReadOnlyList<string> ScaleBits { get; }
        public IReadOnlyList<StaticModelGatherCell> OrderedCells { get; }
    }

    /// <summary>
    /// An ordered list of gather targets together with a digest of the read set they came from.
    /// </summary>
    public sealed class StaticModelGatherPlan
    {
        public StaticModelGatherPlan(IEnumerable<StaticModelGatherTarget> orderedTargets, string readSetDigest)
        {
            if (orderedTargets == null) throw new ArgumentNullException(nameof(orderedTargets));
            // The digest must be exactly 64 characters, each in 0-9 or a-f. Uppercase hex is
            // rejected. IsNullOrWhiteSpace runs first, so a null digest throws ArgumentException
            // rather than a null dereference.
            if (string.IsNullOrWhiteSpace(readSetDigest) || readSetDigest.Length != 64 || readSetDigest.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
                throw new ArgumentException("Read-set digest must be lowercase SHA-256.", nameof(readSetDigest));
            OrderedTargets = Array.AsReadOnly(orderedTargets.ToArray());
            // An empty target list is allowed. More than 4096 targets is not, and this bound
            // matches the limits on receipts and results.
            if (OrderedTargets.Count > 4096) throw new ArgumentOutOfRangeException(nameof(orderedTargets));
            ReadSetDigest = readSetDigest;
        }
        public IReadOnlyList<StaticModelGatherTarget> OrderedTargets { get; }
        public string ReadSetDigest { get; }
    }

    /// <summary>
    /// One sampled cell: integer coordinates with no bounds, light and torch values from 0 to 255,
    /// and a four-byte RGBA tint.
    /// </summary>
    public sealed class StaticModelCellSample
    {
        public StaticModelCellSample(int x, int y, int z, int light, int torch, IEnumerable<byte> tint)
        {
            if (light < 0 || light > 255) throw new ArgumentOutOfRangeException(nameof(light));
            if (torch < 0 || torch > 255) throw new ArgumentOutOfRangeException(nameof(torch));
            if (tint == null) throw new ArgumentNullException(nameof(tint));
            // The tint is copied before its length is checked, so later changes to the caller's
            // sequence cannot reach the stored Tint.
            var capturedTint = tint.ToArray();
            if (capturedTint.Length != 4)
                throw new ArgumentException("Cell tint must contain exactly four RGBA8 channels.", nameof(tint));
            X = x; Y = y; Z = z; Light = light; Torch = torch; Tint = Array.AsReadOnly(capturedTint);
        }
        public int X { get; }
        public int Y { get; }
        public int Z { get; }
        public int Light { get; }
        public int Torch { get; }
        public IReadOnlyList<byte> Tint { get; }
    }

    /// <summary>
    /// What was observed for one target: its transforms, its gather center, 27 cell samples, the
    /// mesh, materials, components and whether it was active.
    /// </summary>
    public sealed class StaticModelTargetObservation
    {
        public StaticModelTargetObservation(
            StaticModelTargetId target,
            IEnumerable<string> positionBits,
            IEnumerable<string> rotationBits,
            IEnumerable<string> nativeBakeRotationBits,
            IEnumerable<string> scaleBits,
            IEnumerable<string> gatherCenter,
            IEnumerable<StaticModelCellSample> samples,
            StaticModelMeshContent mesh,
            IEnumerable<string> materialIdentities,
            IEnumerable<string> componentTypes,
            bool active)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Target = target;
            // Each vector goes through CopyBits, which checks the component count and finiteness
            // and passes along the parameter name for error messages.
            PositionBits = CopyBits(positionBits, 3, nameof(positionBits));
            RotationBits = CopyBits(rotationBits, 4, nameof(rotationBits));
            NativeBakeRotationBits = CopyBits(nativeBakeRotationBits, 4, nameof(nativeBakeRotationBits));
            ScaleBits = CopyBits(scaleBits, 3, nameof(scaleBits));
            GatherCenter = CopyBits(gatherCenter, 3, nameof(gatherCenter));
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            var capturedSamples = samples.ToArray();
            // Samples must meet the same count and y/z/x ordering rules as a gather target's
            // cells. These are checked before the list is stored.
            if (capturedSamples.Length != 27 || capturedSamples.Any(sample => sample == null))
                throw new ArgumentException("Target observation requires exactly 27 cell samples.", nameof(samples));
            for (var index = 1; index < capturedSamples.Length; index++)
            {
                var prior = capturedSamples[index - 1]; var current = capturedSamples[index];
                if (prior.Y > current.Y ||
                    (prior.Y == current.Y && prior.Z > current.Z) ||
                    (prior.Y == current.Y && prior.Z == current.Z && prior.X >= current.X))
                    throw new ArgumentException("Cell samples must be unique and ordered y/z/x.", nameof(samples));
            }
            Samples = Array.AsReadOnly(capturedSamples);
            Mesh = mesh;
            if (materialIdentities == null) throw new ArgumentNullException(nameof(materialIdentities));
            // Material identities and component types get only a null check on the sequence
            // itself. Their length and their elements are not validated.
            MaterialIdentities = Array.AsReadOnly(materialIdentities.ToArray());
            if (componentTypes == null) throw new ArgumentNullException(nameof(componentTypes));
            ComponentTypes = Array.AsReadOnly(componentTypes.ToArray());
            Active = active;
        }
        public StaticModelTargetId Target { get; }
        public IReadOnlyList<string> PositionBits { get; }
        public IReadOnlyList<string> RotationBits { get; }
        public IReadOnlyList<string> NativeBakeRotationBits { get; }
        public IReadOnlyList<string> ScaleBits { get; }
        public IReadOnlyList<string> GatherCenter { get; }
        public IReadOnlyList<StaticModelCellSample> Samples { get; }
        public StaticModelMeshContent Mesh { get; }
        public IReadOnlyList<string> MaterialIdentities { get; }
        public IReadOnlyList<string> ComponentTypes { get; }
        public bool Active { get; }
        /// <summary>
        /// Copies a vector, requires exactly count components, and checks each one with a label
        /// built from the parameter name, such as "$targetObservation.scaleBits".
        /// </summary>
        private static IReadOnlyList<string> CopyBits(IEnumerable<string> source, int count, string parameter)
        {
            if (source == null) throw new ArgumentNullException(parameter);
            var copy = source.ToArray();
            if (copy.Length != count) throw new ArgumentException("Vector has the wrong component count.", parameter);
            foreach (var bits in copy) StaticModelReplayContracts.RequireFiniteBits(bits, "$targetObservation." + parameter, 32);
            return Array.AsReadOnly(copy);
        }
    }

    /// <summary>
    /// Records the outcome of either the preflight or the publication phase: read-set digests
    /// before and after, the target count, the artifact size and any failure reason.
    /// </summary>
    public sealed class StaticModelPhaseReceipt
    {
        public StaticModelPhaseReceipt(string phase, bool complete, string readSetBefore, string readSetAfter, int targetCount, long artifactBytes, string failure)
        {
            if (phase != "preflight" && phase != "publication") throw new ArgumentException("Unknown static-model phase.", nameof(phase));
            StaticModelReplayContracts.RequireSha256Value(readSetBefore, "$phaseReceipt.readSetBefore");
            StaticModelReplayContracts.RequireSha256Value(readSetAfter, "$phaseReceipt.readSetAfter");
            if (targetCount < 0 || targetCount > 4096) throw new ArgumentOutOfRangeException(nameof(targetCount));
            // Artifact size must be between 0 and 33554432 bytes, inclusive.
            if (artifactBytes < 0 || artifactBytes > 33554432L) throw new ArgumentOutOfRangeException(nameof(artifactBytes));
            // && binds tighter than ||, so there are two cases. A complete receipt needs a null or
            // empty failure, and even a single space is rejected. An incomplete receipt needs a
            // failure that contains non-whitespace text.
            if (complete && !string.IsNullOrEmpty(failure) || !complete && string.IsNullOrWhiteSpace(failure))
                throw new ArgumentException("Complete receipts require an empty failure; incomplete receipts require a reason.", nameof(failure));
            Phase = phase; Complete = complete; ReadSetBefore = readSetBefore; ReadSetAfter = readSetAfter;
            // A null failure is stored as an empty string, so readers never see null.
            TargetCount = targetCount; ArtifactBytes = artifactBytes; Failure = failure ?? string.Empty;
        }
        public string Phase { get; }
        public bool Complete { get; }
        public string ReadSetBefore { get; }
        public string ReadSetAfter { get; }
        public int TargetCount { get; }
        public long ArtifactBytes { get; }
        public string Failure { get; }
    }

    /// <summary>
    /// The final result of publication. Both public constructors pass through one private
    /// constructor, which holds all the checks.
    /// </summary>
    public sealed class StaticModelPublicationResult
    {
        public StaticModelPublicationResult(bool success, string failure, StaticModelPhaseReceipt completionReceipt, IEnumerable<StaticModelTargetObservation> targetObservations)
            : this(success, failure, completionReceipt, targetObservations, null, string.Empty, 0, false) { }
        public StaticModelPublicationResult(
            bool success,
            string failure,
            StaticModelPhaseReceipt completionReceipt,
            IEnumerable<StaticModelTargetObservation> targetObservations,
            IxdeZaNativeLightingDrain.PublicationReport nativePublication,
            string hookSnapshotSha256,
            int pendingTreeCount)
            : this(success, failure, completionReceipt, targetObservations, nativePublication, hookSnapshotSha256, pendingTreeCount, true) { }
        private StaticModelPublicationResult(
            bool success,
            string failure,
            StaticModelPhaseReceipt completionReceipt,
            IEnumerable<StaticModelTargetObservation> targetObservations,
            IxdeZaNativeLightingDrain.PublicationReport nativePublication,
            string hookSnapshotSha256,
            int pendingTreeCount,
            bool requireNativeEvidence)
        {
            if (completionReceipt == null) throw new ArgumentNullException(nameof(completionReceipt));
            if (targetObservations == null) throw new ArgumentNullException(nameof(targetObservations));
            if (pendingTreeCount < 0) throw new ArgumentOutOfRangeException(nameof(pendingTreeCount));
            // A preflight receipt cannot complete a result, even when it is marked complete.
            if (completionReceipt.Phase != "publication") throw new ArgumentException("Completion receipt must describe publication.", nameof(completionReceipt));
            if (success)
            {
                if (!completionReceipt.Complete || !string.IsNullOrEmpty(failure))
                    throw new ArgumentException("A successful result requires a complete receipt and no failure.");
            }
            if (!success && string.IsNullOrWhiteSpace(failure)) throw new ArgumentException("A failed result requires a reason.", nameof(failure));
            // The native evidence check runs only for successes built through the seven-argument
            // overload. The report must say completed, no tree work may remain pending, and the
            // hook digest must be 64 lowercase hex characters.
            if (requireNativeEvidence && success &&
                (nativePublication == null || !nativePublication.completed || pendingTreeCount != 0 || !IsLowerSha256(hookSnapshotSha256)))
                throw new ArgumentException("A successful result requires completed native publication, a hook snapshot digest and no pending tree work.");
            Success = success; Failure = failure ?? string.Empty; CompletionReceipt = completionReceipt;
            TargetObservations = Array.AsReadOnly(targetObservations.ToArray());
            NativePublication = nativePublication;
            HookSnapshotSha256 = hookSnapshotSha256 ?? string.Empty;
            PendingTreeCount = pendingTreeCount;
            // The observation table is checked after the fields are assigned. A failure here still
            // throws, so no partly built object is returned.
            if (TargetObservations.Count > 4096 || TargetObservations.Any(target => target == null))
                throw new ArgumentException("Result observation table is invalid.", nameof(targetObservations));
            // The counts must match exactly. For example, a receipt with TargetCount 2 and three
            // observations throws. Because the receipt caps its count at 4096, this also bounds
            // the table.
            if (completionReceipt.TargetCount != TargetObservations.Count) throw new ArgumentException("Receipt target count must match final observations.", nameof(completionReceipt));
        }
        public bool Success { get; }
        public string Failure { get; }
        public StaticModelPhaseReceipt CompletionReceipt { get; }
        public IReadOnlyList<StaticModelTargetObservation> TargetObservations { get; }
        public IxdeZaNativeLightingDrain.PublicationReport NativePublication { get; }
        public string HookSnapshotSha256 { get; }
        public int PendingTreeCount { get; }
        /// <summary>
        /// Uses the same lowercase-hex, 64-character rule as the plan's read-set digest. Null
        /// returns false.
        /// </summary>
        private static bool IsLowerSha256(string value) => value != null && value.Length == 64 && value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
    }
}
