/*
 * Enums for a worker transaction's phase and the publication state of an accepted result. The
 * publication state also carries the journal's alias names.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using UnityEngine;

namespace IxdeZa.Integrations.VoxelPlay4
{
    public enum NativeWorkerTransactionPhase
    {
        /// <summary>
        /// With no explicit values, the phases run 0 to 7 in order, so Prepared is also the
        /// default.
        /// </summary>
        Prepared,
        Applied,
        Sealed,
        Accepted,
        RolledBack,
        Quarantined,
        AcceptedPublicationFault,
        Faulted
    }

    public enum NativeAcceptedPublicationState
    {
        Pending,
        Published,
        Fault,
        Quarantined,
        // The names the worker's acceptance journal uses.
        Staged = Pending,
        Visible = Published,
        Uncertain = Fault
    }
}
