using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Simulation;
using UnityEngine;

namespace IxdeZa.UI
{
    /// <summary>
    /// UI-owned namespace for the market COMMAND surface. The UI owns only station and offer
    /// SELECTION and quantity input, then hands the game session a safe ContentKey; every
    /// step stays validated by Simulation.
    /// </summary>
    public interface IIxdeZaMarketUiSession : IIxdeZaPlayerUiSession
    {
        IxdeZaMarketSnapshot CaptureMarketSnapshot(ContentKey marketKey);

        /// <summary>
        /// The trade result comes inside a submission. Call CaptureMarketSnapshot again with the
        /// same market key to redraw.
        /// </summary>
        IxdeZaUiSubmission<MarketTradeResult> ExecuteMarketTrade(IxdeZaMarketTradeAction action);
    }
}
