/*
 * Trade direction as a byte, either Buy 1 or Sell 2. The value 0 has no name.
 */
namespace IxdeZa.Core.Content;

public enum MarketTradeType : byte
{
    Buy = 1,
    Sell = 2,
}
