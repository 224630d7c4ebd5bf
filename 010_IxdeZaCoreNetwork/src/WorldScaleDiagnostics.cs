/*
 * Immutable result records for scale runs over mobs, ability effects, voxel edits, streaming,
 * persistence recovery and handshake mismatches, plus a helper that grades an observed figure
 * against a limit. Durations are stored as raw Stopwatch ticks and converted to milliseconds or
 * microseconds when read, using Stopwatch.Frequency. Derived values such as RepairRate,
 * AtomicityPreserved and MismatchScaleReport.Passed are recomputed from the stored counts or
 * decisions on every read.
 */
using System;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Network;

public readonly struct MobScaleReport
{
    internal MobScaleReport(int mobs, int ticks, long scheduledUpdates, long stateBytes, long allocatedBytes, long elapsedTicks, ulong checksum)
    {
        Mobs = mobs;
        Ticks = ticks;
        ScheduledUpdates = scheduledUpdates;
        StateBytes = stateBytes;
        AllocatedBytes = allocatedBytes;
        ElapsedTicks = elapsedTicks;
        Checksum = checksum;
    }

    public int Mobs { get; }
    public int Ticks { get; }
    public long ScheduledUpdates { get; }
    public long StateBytes { get; }
    public long AllocatedBytes { get; }
    public long ElapsedTicks { get; }
    public ulong Checksum { get; }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. At a frequency of 10,000,000 per second,
    /// 25,000,000 elapsed ticks give 2,500 ms.
    /// </summary>
    public double ElapsedMilliseconds => ElapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// ElapsedTicks are timer ticks, while Ticks counts simulation steps. At a frequency of
    /// 10,000,000, 2,000,000 elapsed ticks over 100 steps give 200,000 µs / 100 = 2,000 µs per
    /// step.
    /// </summary>
    public double AverageMicrosecondsPerTick => ElapsedTicks * 1000000.0 / System.Diagnostics.Stopwatch.Frequency / Ticks;
}

public readonly struct AbilityEffectScaleReport
{
    internal AbilityEffectScaleReport(int effects, int ticks, long updates, long stateBytes, long allocatedBytes, long elapsedTicks, ulong checksum)
    {
        Effects = effects;
        Ticks = ticks;
        Updates = updates;
        StateBytes = stateBytes;
        AllocatedBytes = allocatedBytes;
        ElapsedTicks = elapsedTicks;
        Checksum = checksum;
    }

    public int Effects { get; }
    public int Ticks { get; }
    public long Updates { get; }
    public long StateBytes { get; }
    public long AllocatedBytes { get; }
    public long ElapsedTicks { get; }
    public ulong Checksum { get; }
    /// <summary>
    /// Same conversion as the mob report, with Ticks as the number of simulated steps.
    /// </summary>
    public double AverageMicrosecondsPerTick => ElapsedTicks * 1000000.0 / System.Diagnostics.Stopwatch.Frequency / Ticks;
}

public readonly struct VoxelEditScaleReport
{
    internal VoxelEditScaleReport(
        int submitted,
        int accepted,
        int queueRejected,
        int commandRejected,
        int maximumQueueDepth,
        int snapshotRepairs,
        long deltaPayloadBytes,
        long allocatedBytes,
        long elapsedTicks,
        uint finalRevision)
    {
        Submitted = submitted;
        Accepted = accepted;
        QueueRejected = queueRejected;
        CommandRejected = commandRejected;
        MaximumQueueDepth = maximumQueueDepth;
        SnapshotRepairs = snapshotRepairs;
        DeltaPayloadBytes = deltaPayloadBytes;
        AllocatedBytes = allocatedBytes;
        ElapsedTicks = elapsedTicks;
        FinalRevision = finalRevision;
    }

    public int Submitted { get; }
    public int Accepted { get; }
    public int QueueRejected { get; }
    public int CommandRejected { get; }
    public int MaximumQueueDepth { get; }
    public int SnapshotRepairs { get; }
    public long DeltaPayloadBytes { get; }
    public long AllocatedBytes { get; }
    public long ElapsedTicks { get; }
    public uint FinalRevision { get; }
    public double ElapsedMilliseconds => ElapsedTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// Returns 0 when nothing was accepted instead of dividing by zero. For example, 5 repairs over
    /// 200 accepted edits give 0.025.
    /// </summary>
    public double RepairRate => Accepted == 0 ? 0 : (double)SnapshotRepairs / Accepted;
}

public readonly struct StreamingScaleReport
{
    internal StreamingScaleReport(int snapshots, int reconnects, long payloadBytes, long p95ApplyTicks, long maximumApplyTicks, ulong checksum)
    {
        Snapshots = snapshots;
        Reconnects = reconnects;
        PayloadBytes = payloadBytes;
        P95ApplyTicks = p95ApplyTicks;
        MaximumApplyTicks = maximumApplyTicks;
        Checksum = checksum;
    }

    public int Snapshots { get; }
    public int Reconnects { get; }
    public long PayloadBytes { get; }
    public long P95ApplyTicks { get; }
    public long MaximumApplyTicks { get; }
    public ulong Checksum { get; }
    /// <summary>
    /// Both stream figures share one conversion. At a frequency of 10,000,000 per second, 50,000
    /// ticks read as 5 ms.
    /// </summary>
    public double P95ApplyMilliseconds => P95ApplyTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    public double MaximumApplyMilliseconds => MaximumApplyTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
}

public readonly struct PersistenceScaleReport
{
    internal PersistenceScaleReport(
        int interruptions,
        int atomicRecoveries,
        long p95RecoveryTicks,
        long maximumRecoveryTicks)
    {
        Interruptions = interruptions;
        AtomicRecoveries = atomicRecoveries;
        P95RecoveryTicks = p95RecoveryTicks;
        MaximumRecoveryTicks = maximumRecoveryTicks;
    }

    public int Interruptions { get; }
    public int AtomicRecoveries { get; }
    public long P95RecoveryTicks { get; }
    public long MaximumRecoveryTicks { get; }
    public double P95RecoveryMilliseconds => P95RecoveryTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    public double MaximumRecoveryMilliseconds => MaximumRecoveryTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    /// <summary>
    /// True whenever the two counts match, including a run with no interruptions at all.
    /// </summary>
    public bool AtomicityPreserved => Interruptions == AtomicRecoveries;
}

public sealed class MismatchScaleReport
{
    internal MismatchScaleReport(HandshakeDecision protocol, HandshakeDecision packSet, HandshakeDecision content)
    {
        Protocol = protocol;
        PackSet = packSet;
        Content = content;
    }

    public HandshakeDecision Protocol { get; }
    public HandshakeDecision PackSet { get; }
    public HandshakeDecision Content { get; }

    /// <summary>
    /// Passes only when each probe was rejected with its own mismatch code. An accepted probe
    /// carries None and fails, and so does a probe rejected for the wrong reason.
    /// </summary>
    public bool Passed =>
        Protocol.Rejection == HandshakeRejectionCode.ProtocolMismatch &&
        PackSet.Rejection == HandshakeRejectionCode.PackSetHashMismatch &&
        Content.Rejection == HandshakeRejectionCode.ContentHashMismatch;
}

public readonly struct ScaleBudgetResult
{
    internal ScaleBudgetResult(string name, double observed, double limit, bool passed, string comparison)
    {
        Name = name;
        Observed = observed;
        Limit = limit;
        Passed = passed;
        Comparison = comparison;
    }

    public string Name { get; }
    public double Observed { get; }
    public double Limit { get; }
    public bool Passed { get; }
    public string Comparison { get; }
}

public static class ScaleBudget
{
    public static ScaleBudgetResult AtMost(string name, double observed, double limit)
    {
        Validate(name, observed, limit);
        // Inclusive at the boundary: 16.0 observed against a limit of 16.0 passes.
        return new ScaleBudgetResult(name, observed, limit, observed <= limit, "at-most");
    }

    public static ScaleBudgetResult AtLeast(string name, double observed, double limit)
    {
        Validate(name, observed, limit);
        // Also inclusive: an observed value equal to the limit passes.
        return new ScaleBudgetResult(name, observed, limit, observed >= limit, "at-least");
    }

    /// <summary>
    /// Both AtMost and AtLeast call this first, so a blank name or a NaN or infinite value throws
    /// instead of producing a pass or fail.
    /// </summary>
    private static void Validate(string name, double observed, double limit)
    {
        if (string.IsNullOrWhiteSpace(name)) {
            throw new ArgumentException("Budget name is required.", nameof(name));
        }
        if (double.IsNaN(observed) || double.IsInfinity(observed)) {
            throw new ArgumentOutOfRangeException(nameof(observed));
        }
        if (double.IsNaN(limit) || double.IsInfinity(limit)) {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
    }
}
