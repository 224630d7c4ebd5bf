/*
 * Declares inventory, world and market messages. These cover chunk snapshots and their requests,
 * dropped item snapshots, deltas and requests, and one command type covering every
 * IxdeZaInventoryCommandKind. They also cover the owner's inventory snapshot and market snapshots
 * with trade commands and results. Snapshot requests send the revision the client knows, and
 * deltas send a base revision and a new one.
 */
using FishNet.Broadcast;

namespace IxdeZa.Integrations.FishNet;

public struct IxdeZaChunkSnapshotBroadcast : IBroadcast
{
    public ushort SchemaVersion;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint Revision;
    public string PackSetHash;
    public string MappingHash;
    public string ContentHash;
    public ushort Flags;
    public int DeclaredPayloadLength;
    public string DeclaredPayloadHash;
    public byte[] Payload;
}

public struct IxdeZaChunkSnapshotRequestBroadcast : IBroadcast
{
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public uint KnownRevision;
}

public struct IxdeZaDroppedItemDeltaBroadcast : IBroadcast
{
    /// <summary>
    /// Collection revisions here are ulong, while each IxdeZaDroppedItemWire keeps its own uint
    /// Revision.
    /// </summary>
    public ulong BaseRevision;
    public ulong Revision;
    public byte Kind;
    public IxdeZaDroppedItemWire Item;
}

public struct IxdeZaDroppedItemSnapshotBroadcast : IBroadcast
{
    public ulong Revision;
    public IxdeZaDroppedItemWire[] Items;
}

public struct IxdeZaDroppedItemSnapshotRequestBroadcast : IBroadcast
{
    public ulong KnownRevision;
}

public struct IxdeZaDroppedItemWire
{
    public ulong EntityId;
    public uint Revision;
    public uint ItemHandle;
    public ushort Quantity;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
}

public struct IxdeZaInventoryCommandBroadcast : IBroadcast
{
    /// <summary>
    /// One struct serves every command kind. Kind is a raw byte, and every field is sent whatever
    /// the kind.
    /// </summary>
    public ulong RequestId;
    public byte Kind;
    public int ChunkX;
    public int ChunkY;
    public int ChunkZ;
    public int LocalIndex;
    public uint ExpectedChunkRevision;
    public ulong DropEntityId;
    public uint ExpectedDropRevision;
    public uint ExpectedInventoryRevision;
    public int HotbarSlot;
    public byte PlacementHitFace;
    public byte PlacementLocalHeight;
    public byte PlacementYawQuarterTurns;
}

public enum IxdeZaInventoryCommandKind : byte
{
    /// <summary>
    /// Values start at 1, so a Kind of 0 from a default command names no kind. Casting a byte to
    /// this enum does not check the range.
    /// </summary>
    BreakVoxel = 1,
    PickupDrop = 2,
    SelectHotbar = 3,
    PlaceVoxel = 4,
    BreakSelectedVoxel = 5
}

public struct IxdeZaInventoryCommandResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public bool Accepted;
    public int Status;
    public int MiningProgressPercent;
    public string Message;
}

public struct IxdeZaInventorySnapshotBroadcast : IBroadcast
{
    public ulong OwnerId;
    public uint Revision;
    /// <summary>
    /// HotbarSlotCount is sent separately from the length of Slots.
    /// </summary>
    public int HotbarSlotCount;
    public int SelectedHotbarSlot;
    public IxdeZaItemStackWire[] Slots;
}

public struct IxdeZaItemStackWire
{
    public uint ItemHandle;
    /// <summary>
    /// Quantity is a ushort, so one stack holds at most 65535.
    /// </summary>
    public ushort Quantity;
}

public struct IxdeZaMarketCommodityWire
{
    public string ItemKey;
    public int CurrentStock;
    /// <summary>
    /// Prices and currency are long, unlike the int stock.
    /// </summary>
    public long UnitBuyPrice;
    public long UnitSellPrice;
}

public struct IxdeZaMarketSnapshotBroadcast : IBroadcast
{
    public string MarketKey;
    public uint Revision;
    public long Currency;
    public IxdeZaMarketCommodityWire[] Commodities;
}

public struct IxdeZaMarketTradeCommandBroadcast : IBroadcast
{
    public ulong RequestId;
    public string MarketKey;
    public byte TradeType;
    public string ItemKey;
    /// <summary>
    /// Quantity is a ushort, so a single trade carries at most 65535 units.
    /// </summary>
    public ushort Quantity;
    public uint ExpectedRevision;
}

public struct IxdeZaMarketTradeResultBroadcast : IBroadcast
{
    public ulong RequestId;
    public byte Status;
    public string MarketKey;
    public byte TradeType;
    public string ItemKey;
    public ushort Quantity;
    public long UnitPrice;
    public long TotalPrice;
    /// <summary>
    /// The PostTrade fields report the market and player state after the trade, alongside the new
    /// revision.
    /// </summary>
    public uint PostTradeRevision;
    public long PostTradeMarketCurrency;
    public int PostTradeMarketStock;
    public long PostTradePlayerCurrency;
}
