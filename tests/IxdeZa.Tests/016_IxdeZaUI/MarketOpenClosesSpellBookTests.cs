/*
 * Checks that opening a market while the spell book window is open closes the book and makes the
 * market the active panel, with no exception logged during frames. The fake session returns a
 * fixed player snapshot with one ready Ember Bolt ability and a market snapshot with one
 * commodity. It accepts every player action.
 */
using System;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class MarketOpenClosesSpellBookTests
    {
        /// <summary>
        /// Serves both the player HUD and the market panel from fixed values. Trading is never
        /// reached in this test, so `ExecuteMarketTrade` throws.
        /// </summary>
        sealed class Session : IIxdeZaPlayerUiSession, IIxdeZaMarketUiSession
        {
            public IxdeZaPlayerUiSnapshot CaptureSnapshot() => new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(45, 120), new IxdeZaResourceUiSnapshot(30, 50), default, default, 0, 0,
                IxdeZaTargetUiSnapshot.None, Array.Empty<IxdeZaStatusUiSnapshot>(),
                new[] { IxdeZaAbilityUiSnapshot.Authored(0, IxdeZaPlayerUiLocalizationMap.AbilityName(BuiltInWorldPackIds.EmberBoltAbility), 8, IxdeZaAbilityAvailability.Ready, 0) },
                Array.Empty<IxdeZaItemSlotUiSnapshot>(), IxdeZaUiMessage.None, null, false, 3,
                new[] { BuiltInWorldPackIds.EmberBoltAbility });

            public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action) => IxdeZaPlayerUiSubmissionStatus.Accepted;

            public IxdeZaMarketSnapshot CaptureMarketSnapshot(ContentKey marketKey) => new IxdeZaMarketSnapshot(
                marketKey, default, 4, 500, 90,
                new[] { new IxdeZaMarketCommodityUiSnapshot(BuiltInWorldPackIds.BambooPlankItem, default, 7, 15, 6, 2) });

            public IxdeZaUiSubmission<Core.Simulation.MarketTradeResult> ExecuteMarketTrade(IxdeZaMarketTradeAction action) =>
                throw new NotSupportedException();
        }

        [Fact]
        public void OpeningAMarketOverTheSpellBookClosesTheBook()
        {
            EngineLoop.Reset();
            // Fault collection starts before the HUD exists, so exceptions logged in any later
            // frame are caught by the final assertion.
            UiTestKit.WatchFaults();
            IxdeZaGameplayHud hud = IxdeZaGameplayHud.Create(new Session(), UiTestKit.Isekai, IxdeZaClientSettings.Default);
            // One frame lets the HUD take its first snapshot before the spell book is toggled.
            EngineLoop.RunFrame();
            // The window mode is set before K is pressed, so K opens the spell book window.
            hud.UseSpellBookWindow = true;
            UiTestKit.Press(Key.K);
            Assert.True(hud.IsSpellBookOpen);

            // Uses the first market the built-in pack defines, with a display name for the vendor.
            hud.OpenMarket(UiTestKit.Isekai.Markets.First().Key, "Old Mai");
            Assert.Equal(IxdeZaGameplayPanel.Market, hud.ActivePanel);
            Assert.False(hud.IsSpellBookOpen);
            UiTestKit.AssertNoFaults();
        }
    }
}
