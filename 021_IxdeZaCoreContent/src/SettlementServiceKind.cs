/*
 * Settlement services, one bit each in a ushort mask using bits 0 to 8. Trade and Refine reuse the
 * Marketplace and CraftingStation bits.
 */
using System;

namespace IxdeZa.Core.Content;

[Flags]
public enum SettlementServiceKind : ushort
{
    None = 0,
    GuildHall = 1,
    Marketplace = 2,
    Farmland = 4,
    CaravanStation = 8,
    CraftingStation = 16,
    Shrine = 32,
    Watchtower = 64,
    Tavern = 128,
    SiegeStatus = 256,
    Trade = Marketplace,
    Refine = CraftingStation,
}
