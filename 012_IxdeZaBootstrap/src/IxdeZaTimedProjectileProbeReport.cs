/*
 * Holds the fields that the timed projectile probe writes as its JSON report: lifecycle, visual,
 * reconnect and input flags, identifiers, counters, and per-step status, quantity and revision
 * lists.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Bootstrap
{
    /// <summary>JSON report of the timed projectile lifecycle probe.</summary>
    [Serializable]
    public sealed class IxdeZaTimedProjectileProbeReport
    {
        public bool complete, success, lifecycleRetired, activeSeen, retiredSeen;
        public bool reconnectSnapshotSeen, resumeActorPreserved;
        public bool activeVisualSeen, retiredVisualCleared, reconnectVisualCleared;
        public bool attachmentReservationUnknownActive, attachmentReservationClearRetired;
        public string role, pack, failure;
        public string itemKey;
        public ulong actor, instanceId;
        public int detonationEvents, presentedDetonations;
        public bool interactiveInput, inputReady, mouseObserved, focusedAtInput, throwMotionSeen;
        /// <summary>
        /// Starting at -1 keeps an unrecorded observer quantity distinct from a real zero.
        /// </summary>
        public int mousePresses, observerInventoryQuantity = -1;
        public List<int> status = new List<int>(), quantity = new List<int>();
        public List<uint> inventoryRevision = new List<uint>();
    }
}
