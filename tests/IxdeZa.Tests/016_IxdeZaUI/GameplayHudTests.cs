using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace IxdeZa.Tests.UI
{
    [Collection("UnityEngine")]
    public sealed class GameplayHudTests
    {
        /// <summary>A session that hands the HUD a fixed snapshot and records the actions it receives.</summary>
        sealed class Session : IIxdeZaPlayerUiSession
        {
            public IxdeZaPlayerUiSnapshot Snapshot = Ready();
            public readonly List<IxdeZaPlayerUiAction> Actions = new List<IxdeZaPlayerUiAction>();
            public IxdeZaPlayerUiSnapshot CaptureSnapshot() => Snapshot;
            public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action)
            {
                Actions.Add(action);
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }
        }

        static IxdeZaPlayerUiSnapshot Ready(int health = 45, int selectedSlot = 0)
        {
            var items = new[]
            {
                new IxdeZaItemSlotUiSnapshot(0, BuiltInWorldPackIds.BambooPlankItem, 12, selectedSlot == 0, "Bamboo plank"),
                new IxdeZaItemSlotUiSnapshot(1, default, 0, selectedSlot == 1),
            };
            return new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(health, 120), new IxdeZaResourceUiSnapshot(30, 50),
                default, default, 0, 0, IxdeZaTargetUiSnapshot.None,
                Array.Empty<IxdeZaStatusUiSnapshot>(), Array.Empty<IxdeZaAbilityUiSnapshot>(), items, IxdeZaUiMessage.None);
        }

        static string Shown(Component root) =>
            string.Join("\n", root.GetComponentsInChildren<Text>(false).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));

        static IxdeZaGameplayHud Hud(Session session)
        {
            EngineLoop.Reset();
            var hud = IxdeZaGameplayHud.Create(session, UiTestKit.Isekai, IxdeZaClientSettings.Default);
            EngineLoop.RunFrame();
            return hud;
        }

        [Fact]
        public void StatusBarAndHotbarShowTheSnapshot()
        {
            var session = new Session();
            IxdeZaGameplayHud hud = Hud(session);

            string shown = Shown(hud);
            Assert.Contains("45", shown);
            Assert.Contains("120", shown);
            Assert.Contains("12", shown);
        }

        [Theory]
        [InlineData(Key.E, IxdeZaGameplayPanel.Inventory)]
        [InlineData(Key.J, IxdeZaGameplayPanel.Quests)]
        [InlineData(Key.K, IxdeZaGameplayPanel.Spells)]
        [InlineData(Key.F1, IxdeZaGameplayPanel.Help)]
        [InlineData(Key.Escape, IxdeZaGameplayPanel.Pause)]
        public void APanelKeyOpensItsPanelAndClosesItAgain(Key key, IxdeZaGameplayPanel panel)
        {
            IxdeZaGameplayHud hud = Hud(new Session());

            UiTestKit.Press(key);
            Assert.Equal(panel, hud.ActivePanel);
            Assert.True(hud.InputCaptured);

            UiTestKit.Press(key);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            Assert.False(hud.InputCaptured);
        }
    }
}
