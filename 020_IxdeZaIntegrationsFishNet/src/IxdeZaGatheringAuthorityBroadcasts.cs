/*
 * Declares gathering messages: an interact command aimed at a node, its result with yield and
 * optional evidence, and node snapshot and delta messages built on a shared node wire. Nodes are
 * located by chunk coordinates plus a local index.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaGatheringInteractCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public ulong NodeId;
    public float ActorDistance;
    public uint EquippedToolHandle;
    public int ActorToolTier;
    public uint ExpectedInventoryRevision;
    public ushort MaximumStack;
    public ulong IntentTicket;
}

public struct IxdeZaGatheringInteractResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte Status;
    public string Message;
    public IxdeZaGatheringNodeWire Node;
    public uint YieldItemHandle;
    public ushort YieldQuantity;
    public byte Quality;
    /// <summary>
    /// The four Evidence fields are sent even when HasEvidence is false.
    /// </summary>
    public bool HasEvidence;
    public ulong EvidenceId;
    public ulong EvidenceActorId;
    public uint EvidenceMasteryHandle;
    public uint EvidenceOutcomeMagnitude;
}

public struct IxdeZaGatheringNodeDeltaBroadcast : IBroadcast
{
    public IxdeZaGatheringNodeWire Node;
}

public struct IxdeZaGatheringNodeSnapshotBroadcast : IBroadcast
{
    public IxdeZaGatheringNodeWire[] Nodes;
}

public struct IxdeZaGatheringNodeWire
{
    public ulong NodeId;
    public uint DefinitionHandle;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
    /// <summary>
    /// CurrentStock and MaxStock are signed ints, unlike YieldQuantity, which is a ushort.
    /// </summary>
    public int CurrentStock;
    public int MaxStock;
    public uint NextRespawnTick;
    public ulong ClaimedOwner;
    public uint ReservationExpiryTick;
}
