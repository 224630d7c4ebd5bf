// Part of the FishNet stand-in (the raw-broadcast members the project calls on ClientManager):
// one receiver's claim on a broadcast type, with the buffer that each delivery is copied into.
using FishNet.Connection;

namespace FishNet.Managing.Client
{
    public sealed partial class RawBroadcastRegistration
    {
        public RawBroadcastRegistration(ClientManager manager, IRawBroadcastReceiver receiver, byte[] snapshot, int capacity)
        {
            if (manager == null) throw new System.ArgumentNullException(nameof(manager));
            if (receiver == null) throw new System.ArgumentNullException(nameof(receiver));
            if (snapshot == null) throw new System.ArgumentNullException(nameof(snapshot));
            if (capacity < 0 || capacity > snapshot.Length) throw new System.ArgumentOutOfRangeException(nameof(capacity));
            Manager = manager;
            Receiver = receiver;
            Snapshot = snapshot;
            Capacity = capacity;
        }

        internal ClientManager Manager { get; }

        internal IRawBroadcastReceiver Receiver { get; }

        internal byte[] Snapshot { get; private set; }

        internal int Capacity { get; }

        internal uint Key { get; set; }

        internal bool Selected { get; set; }

        /// <summary>The connection deliveries are for; null until activated.</summary>
        internal NetworkConnection Connection { get; set; }

        internal bool Delivering { get; set; }

        internal bool UnregisterRequested { get; set; }

        /// <summary>Neither selected for a type nor in the middle of a delivery.</summary>
        public bool IsQuiescent => !Selected && !Delivering;

        /// <summary>Lets go of the buffer once quiescent, so no later delivery can touch it.</summary>
        public bool TryDetachSnapshot()
        {
            if (!IsQuiescent) return false;
            Snapshot = null;
            return true;
        }
    }
}
