/*
 * Holds a report's results as public fields only (status flags, role and failure text, row and
 * byte counts, timings and ids), with no methods or checks, so whoever fills it sets each value.
 */
using System;

namespace IxdeZa.Bootstrap
{
    [Serializable]
    public sealed class IxdeZaAttachmentCapacityReport
    {
        /// <summary>
        /// Nothing initializes these fields, so a new report has every flag false, every number
        /// zero, and the strings and array null.
        /// </summary>
        public bool complete;
        public bool success;
        public bool authorityBacked;
        public bool mutationAccepted;
        public bool inventoryRefunded;
        public string role;
        public string pack;
        public string failure;

        public int sentRows;
        public int receivedRows;
        public int mutatedRows;
        public int reconnectReceivedRows;
        public int acceptedMutations;
        public int payloadBytes;
        public int checkpointBytes;
        public double mutationElapsedMilliseconds;
        public int soakSeconds;
        public int soakChecks;
        public int targetRecoveries;
        public double soakElapsedSeconds;
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public double[] mutationRoundTripMilliseconds;

        public ulong revision;
        public ulong actorId;
        public ulong reconnectActorId;
        public double sendMilliseconds;
        public double receiveMilliseconds;
        public double reconnectReceiveMilliseconds;
    }
}
