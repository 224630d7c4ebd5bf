/*
 * Declares the owner action command and its result, which returns inventory and progression
 * snapshots. Also declares the progression snapshot wire with its quest, reputation, bond,
 * attribute and mastery entries.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public enum IxdeZaOwnerActionKind : byte
{
    Craft = 1,
    TurnIn = 2,
    /// <summary>
    /// No member has value 3, so a Kind byte of 3 casts to an unnamed value.
    /// </summary>
    FormBond = 4,
    Meditate = 5,
    // The names the network composition root uses for the guild ward craft, the commission
    // turn-in and the forest sprite bond.
    CraftGuildWard = Craft,
    /// <summary>
    /// Aliases share their values, so TurnInGuildCommission equals TurnIn, and ToString on either
    /// may print either name.
    /// </summary>
    TurnInGuildCommission = TurnIn,
    FormForestSpriteBond = FormBond,
    // Kinds the root's player UI submits; the replication carries only the four above and refuses these.
    ClaimDailyCheckIn = 6,
    PrepareSpawn = 7,
    OpenGuildCommissionPreview = 8
}

public struct IxdeZaOwnerActionCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    /// <summary>
    /// Kind is a raw byte read as IxdeZaOwnerActionKind. The values 0 and 3 name no member.
    /// </summary>
    public byte Kind;
    public uint ExpectedInventoryRevision;
    public uint ExpectedProgressionRevision;
    public ulong TargetId;
}

public struct IxdeZaOwnerActionResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte Status;
    /// <summary>
    /// A full inventory snapshot broadcast is nested here as a field and sent together with the
    /// progression.
    /// </summary>
    public IxdeZaInventorySnapshotBroadcast Inventory;
    public IxdeZaProgressionSnapshotWire Progression;
    public int TrackedStatValue;
}

public struct IxdeZaProgressionSnapshotBroadcast : IBroadcast
{
    public IxdeZaProgressionSnapshotWire Progression;
    public int TrackedStatValue;
}

public struct IxdeZaProgressionSnapshotWire
{
    public ulong OwnerId;
    public uint Revision;
    public IxdeZaQuestProgressWire[] Quests;
    public uint[] TechniqueHandles;
    public IxdeZaReputationWire[] Reputations;
    public IxdeZaBondWire[] Bonds;
    public int UnspentAttributePoints;
    public IxdeZaAttributeAllocationWire[] Attributes;
    public IxdeZaMasteryWire[] Masteries;
    public uint[] Knowledge;
    public uint[] Titles;
}

public struct IxdeZaQuestProgressWire
{
    public uint QuestHandle;
    public byte Status;
    public uint OutcomeHandle;
}

public struct IxdeZaReputationWire
{
    public uint FactionHandle;
    public int Value;
}

public struct IxdeZaBondWire
{
    public uint CreatureHandle;
    public int Affinity;
}

public struct IxdeZaMasteryWire
{
    public uint Handle;
    /// <summary>
    /// Experience is long, while Level is a ushort with a maximum of 65535.
    /// </summary>
    public long Experience;
    public ushort Level;
}
