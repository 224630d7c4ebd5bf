/*
 * Read-only copy of one delivery session's key, state, courier and ticks, as built by
 * DeliveryAuthority.BuildStatus. No input is checked, and TryGetStatus returns the default value
 * when the key is invalid or unknown.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation
{
    /// <summary>
    /// Snapshot of a Delivery's current authoritative state.
    /// </summary>
    public readonly struct DeliveryStatus
    {
        public DeliveryStatus(
            ContentKey key,
            DeliveryState state,
            EntityId assignedPlayer,
            long acceptedTick,
            long deliveredTick)
        {
            Key = key;
            State = state;
            AssignedPlayer = assignedPlayer;
            AcceptedTick = acceptedTick;
            DeliveredTick = deliveredTick;
        }

        public ContentKey Key { get; }
        public DeliveryState State { get; }
        public EntityId AssignedPlayer { get; }
        public long AcceptedTick { get; }
        public long DeliveredTick { get; }
    }
}
