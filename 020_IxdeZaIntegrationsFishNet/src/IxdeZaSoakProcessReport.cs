/*
 * A serializable record of one soak-test process's outcome: role, success and completion flags,
 * failure text, and configured load. It also holds command and replication counters, process
 * resource and GC allocation figures, tick rates, and protocol message and byte totals. It holds
 * public fields only and has no behavior, so every value is filled in by whatever writes the
 * report.
 */
namespace IxdeZa.Integrations.FishNet
{
    using System;

    [Serializable]
    public sealed class IxdeZaSoakProcessReport
    {
        public bool success;
        public bool complete;
        public string role;
        public string failure;
        /// <summary>
        /// Stored as a string rather than a DateTime, so its format is whatever the writer chooses.
        /// </summary>
        public string timestampUtc;
        public int processId;
        public int port;

        public int configuredClients;
        public double configuredDurationSeconds;
        public double soakDurationSeconds;
        public double processDurationSeconds;

        public int acceptedCommands;
        public int rejectedCommands;
        public int appliedDeltas;
        public int revisionGaps;
        public int snapshotRepairs;
        public int reconnects;
        public int mismatchRejections;
        public uint finalRevision;
        public uint finalContentHandle;

        public long peakWorkingSetBytes;
        public long peakManagedHeapBytes;
        public double cpuSeconds;
        public double averageCpuPercent;
        public uint networkTicks;
        public ushort configuredTickRate;
        public double networkTicksPerSecond;
        public long allocationSamples;
        public long gcAllocatedBytes;
        public long peakGcAllocatedBytesPerFrame;
        public double gcAllocatedBytesPerSecond;

        public ulong protocolSentMessages;
        public ulong protocolReceivedMessages;
        public ulong protocolSentPayloadBytes;
        public ulong protocolReceivedPayloadBytes;
        public double protocolPayloadBytesPerSecond;
    }
}
