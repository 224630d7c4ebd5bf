/*
 * An immutable record of eight counters, with message counts and payload byte counts for sending
 * and receiving on both the client and the server, all set once in the constructor. Nothing in it
 * computes or updates a count, so a changed count needs a new value.
 */
using UnityEngine;

namespace IxdeZa.Integrations.FishNet
{
    public readonly struct IxdeZaReplicationMetrics
    {
        /// <summary>
        /// Arguments are assigned in declaration order: the four message counts first, then the
        /// four byte counts, so swapping positions silently mislabels the figures.
        /// </summary>
        public IxdeZaReplicationMetrics(
            ulong clientSentMessages,
            ulong clientReceivedMessages,
            ulong serverSentMessages,
            ulong serverReceivedMessages,
            ulong clientSentPayloadBytes,
            ulong clientReceivedPayloadBytes,
            ulong serverSentPayloadBytes,
            ulong serverReceivedPayloadBytes)
        {
            ClientSentMessages = clientSentMessages;
            ClientReceivedMessages = clientReceivedMessages;
            ServerSentMessages = serverSentMessages;
            ServerReceivedMessages = serverReceivedMessages;
            ClientSentPayloadBytes = clientSentPayloadBytes;
            ClientReceivedPayloadBytes = clientReceivedPayloadBytes;
            ServerSentPayloadBytes = serverSentPayloadBytes;
            ServerReceivedPayloadBytes = serverReceivedPayloadBytes;
        }

        public ulong ClientSentMessages { get; }

        public ulong ClientReceivedMessages { get; }

        public ulong ServerSentMessages { get; }

        public ulong ServerReceivedMessages { get; }

        public ulong ClientSentPayloadBytes { get; }

        public ulong ClientReceivedPayloadBytes { get; }

        public ulong ServerSentPayloadBytes { get; }

        public ulong ServerReceivedPayloadBytes { get; }
    }
}
