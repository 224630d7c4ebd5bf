/*
 * Converts market snapshots to one byte array and back. Encode writes a fixed header (magic,
 * schema version, market count), then one record per market, each followed by its commodity
 * records. Decode reads the same fields in the same order, bounds every count and string length,
 * and rebuilds the snapshots. Strings go through WriteString and ReadString in both directions,
 * using a four-byte length prefix followed by UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Simulation;

namespace IxdeZa.Core.Persistence
{
    /// <summary>
    /// Market inventory and revision codec.
    /// </summary>
    public static class SettlementMarketSaveCodec
    {
        /// <summary>
        /// Written first and compared first on decode; any other leading value is rejected as
        /// InvalidFormat.
        /// </summary>
        public const uint Magic = 0x4B4D4E57u;
        /// <summary>
        /// Decode accepts only this exact version, so any change to the record layout needs a new
        /// value and a matching reader.
        /// </summary>
        public const ushort CurrentSchemaVersion = 1;

        public static byte[] Encode(IEnumerable<MarketSaveSnapshot> markets)
        {
            if (markets is null) throw new ArgumentNullException(nameof(markets));

            // The market count written below is the length of this array, so it always agrees with
            // the number of records the loop writes.
            var snapshots = AbilityActorSaveState.CopyToArray(markets);
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(Magic);
                writer.Write(CurrentSchemaVersion);
                writer.Write(snapshots.Length);
                for (int i = 0; i < snapshots.Length; i++)
                {
                    var snapshot = snapshots[i];
                    // Each market is a key string, a uint revision, a long currency, a long
                    // last-updated tick and an int commodity count. With one commodity and two
                    // 5-byte keys, that is 33 bytes for the market plus 21 for the commodity, and
                    // the 10-byte header makes the payload 64 bytes.
                    WriteString(writer, snapshot.MarketKey.Value);
                    writer.Write(snapshot.Revision);
                    writer.Write(snapshot.Currency);
                    writer.Write(snapshot.LastUpdatedTick);
                    writer.Write(snapshot.Commodities.Count);
                    for (int j = 0; j < snapshot.Commodities.Count; j++)
                    {
                        var commodity = snapshot.Commodities[j];
                        WriteString(writer, commodity.ItemKey.Value);
                        writer.Write(commodity.CurrentStock);
                        writer.Write(commodity.LastReplenishTick);
                    }
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        public static IReadOnlyList<MarketSaveSnapshot> Decode(byte[] bytes)
        {
            if (bytes is null) throw new ArgumentNullException(nameof(bytes));
            // Ten bytes is the header alone: four for the magic, two for the schema and four for
            // the market count. An empty market list encodes to exactly this.
            if (bytes.Length < sizeof(uint) + sizeof(ushort) + sizeof(int))
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Market save payload is too short.");

            using var stream = new MemoryStream(bytes, writable: false);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            uint magic = reader.ReadUInt32();
            if (magic != Magic)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Invalid market save magic: 0x{magic:X8}.");

            ushort schema = reader.ReadUInt16();
            if (schema != CurrentSchemaVersion)
                throw new WorldSaveException(WorldSaveError.UnsupportedSchema, $"Unsupported market save schema version: {schema}.");

            int marketCount = reader.ReadInt32();
            // The bound keeps a corrupt count from sizing the list capacity below; commodity
            // counts are bounded the same way.
            if (marketCount < 0 || marketCount > 100_000)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Invalid market count: {marketCount}.");

            var markets = new List<MarketSaveSnapshot>(marketCount);
            for (int i = 0; i < marketCount; i++)
            {
                var marketKey = ContentKey.Parse(ReadString(reader));
                uint revision = reader.ReadUInt32();
                long currency = reader.ReadInt64();
                long lastUpdatedTick = reader.ReadInt64();
                int commodityCount = reader.ReadInt32();
                if (commodityCount < 0 || commodityCount > 100_000)
                    throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Invalid commodity count: {commodityCount}.");

                var commodities = new List<CommodityStockSnapshot>(commodityCount);
                for (int j = 0; j < commodityCount; j++)
                {
                    var itemKey = ContentKey.Parse(ReadString(reader));
                    int stock = reader.ReadInt32();
                    long lastReplenishTick = reader.ReadInt64();
                    commodities.Add(new CommodityStockSnapshot(itemKey, stock, lastReplenishTick));
                }

                markets.Add(new MarketSaveSnapshot(marketKey, revision, currency, lastUpdatedTick, commodities));
            }

            return markets;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null string is written as length zero. The prefix is a plain four-byte int, not
            // BinaryWriter's variable-length string prefix, so ReadString must read it with
            // ReadInt32.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > 16_384)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, $"Invalid string length: {length}.");
            // ReadBytes returns fewer bytes than asked at the end of the stream instead of
            // throwing, and the comparison below turns that case into InvalidFormat.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new WorldSaveException(WorldSaveError.InvalidFormat, "Unexpected end of stream while reading string.");
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
