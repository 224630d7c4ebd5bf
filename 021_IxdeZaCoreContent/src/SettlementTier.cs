/*
 * Byte settlement tiers 1 to 5, with Hamlet lowest by value and City highest.
 */
namespace IxdeZa.Core.Content;

public enum SettlementTier : byte
{
    Hamlet = 1,
    Village = 2,
    FrontierOutpost = 3,
    Town = 4,
    City = 5,
}
