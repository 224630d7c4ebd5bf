/*
 * Drives the launch shell through its screens by clicking named buttons and pressing Escape. Each
 * test builds a fresh shell over an in-memory settings store with a profile present. Requests
 * leave the shell only as events (`OfflineWorldRequested`, `WorldDeletionRequested`,
 * `LaunchRequested`, `QuitRequested`). The host feeds results back, as with
 * `ShowWorldDeletionResult`, and each test checks the resulting `State`.
 */
using System.Collections.Generic;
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
    public sealed class LaunchShellTests
    {
        /// <summary>
        /// Keeps the settings string in a field. `Load` returns whatever was last saved, or null
        /// before any save.
        /// </summary>
        sealed class MemoryStore : IIxdeZaClientSettingsStore
        {
            public string Value;
            public string Load() => Value;
            public void Save(string value) => Value = value;
        }

        /// <summary>
        /// Both worlds use the built-in Isekai pack. `Ruins` is passed as the last-played slot when
        /// worlds are configured.
        /// </summary>
        static readonly IxdeZaWorldEntry Meadow = new("slot-meadow", "Meadow", IxdeZaBuiltInPack.BuiltInIsekai, true);
        static readonly IxdeZaWorldEntry Ruins = new("slot-ruins", "Ruins", IxdeZaBuiltInPack.BuiltInIsekai, true);

        /// <summary>
        /// Resets the engine loop so each test starts from a clean frame state. Passing
        /// `withWorlds: false` leaves the shell with no world catalog, which changes what Continue
        /// does.
        /// </summary>
        static IxdeZaLaunchShell Shell(bool withWorlds = true)
        {
            EngineLoop.Reset();
            var shell = IxdeZaLaunchShell.Create(UiTestKit.Isekai, IxdeZaClientSettings.Default,
                new IxdeZaClientSettingsRepository(new MemoryStore()), hasProfile: true);
            if (withWorlds) shell.ConfigureOfflineWorlds(new[] { Meadow, Ruins }, Ruins.WorldSlot);
            return shell;
        }

        [Fact]
        public void ContinueLoadsTheLastPlayedWorld()
        {
            IxdeZaLaunchShell shell = Shell();
            var requests = new List<IxdeZaOfflineWorldRequest>();
            shell.OfflineWorldRequested += requests.Add;

            // Menu button object names are "Button " followed by the localization key's value.
            UiTestKit.Click(shell, "Button " + BuiltInLocalizationKeys.MenuContinue.Value);

            // With a catalog configured, Continue raises a single `Load` request for the
            // last-played slot (`Ruins`) and moves the shell to `Loading`.
            Assert.Equal(IxdeZaOfflineWorldAction.Load, Assert.Single(requests).Action);
            Assert.Equal(Ruins.WorldSlot, requests[0].WorldSlot);
            Assert.Equal(IxdeZaLaunchShellState.Loading, shell.State);
        }

        [Fact]
        public void WorldsListsTheCatalogAndLoadsOrDeletesAnEntryWithEscapeBackingOut()
        {
            IxdeZaLaunchShell shell = Shell();
            var deleted = new List<string>();
            var loaded = new List<IxdeZaOfflineWorldRequest>();
            shell.WorldDeletionRequested += deleted.Add;
            shell.OfflineWorldRequested += loaded.Add;

            UiTestKit.Click(shell, "Button Open Worlds");
            Assert.Equal(IxdeZaLaunchShellState.WorldList, shell.State);
            Assert.Contains("Meadow", shell.GetVisibleText());
            // Entry buttons are indexed in the order the worlds were configured, so index 0 is
            // `Meadow`.
            UiTestKit.Click(shell, "World Delete Button 0");
            Assert.Equal(IxdeZaLaunchShellState.WorldDeletionConfirmation, shell.State);
            // Escape on the confirmation returns to the list without raising a deletion.
            UiTestKit.Press(Key.Escape);
            Assert.Equal(IxdeZaLaunchShellState.WorldList, shell.State);
            Assert.Empty(deleted);

            UiTestKit.Click(shell, "World Delete Button 0");
            UiTestKit.Click(shell, "Button Confirm Delete World");
            Assert.Equal(new[] { Meadow.WorldSlot }, deleted);
            // The shell does not drop the entry on its own. The host reports the remaining worlds,
            // after which `Ruins` becomes entry 0.
            shell.ShowWorldDeletionResult(new[] { Ruins });
            Assert.Equal(IxdeZaLaunchShellState.WorldList, shell.State);
            Assert.DoesNotContain("Meadow", shell.GetVisibleText());

            UiTestKit.Click(shell, "World Entry Button 0");
            Assert.Equal(Ruins.WorldSlot, Assert.Single(loaded).WorldSlot);
        }

        [Fact]
        public void CreateWorldSendsANewWorldRequestWithTheTypedName()
        {
            IxdeZaLaunchShell shell = Shell();
            var requests = new List<IxdeZaOfflineWorldRequest>();
            shell.OfflineWorldRequested += requests.Add;

            UiTestKit.Click(shell, "Button Create World");
            Assert.Equal(IxdeZaLaunchShellState.NewWorld, shell.State);
            // Confirm stays disabled while the name field is empty. Setting the text enables it.
            Assert.False(UiTestKit.Find(shell, "Button Confirm Create World").interactable);
            shell.GetComponentInChildren<InputField>().text = "Harvest Vale";
            UiTestKit.Click(shell, "Button Confirm Create World");

            IxdeZaOfflineWorldRequest request = Assert.Single(requests);
            Assert.Equal(IxdeZaOfflineWorldAction.New, request.Action);
            Assert.Equal("Harvest Vale", request.WorldName);
        }

        [Fact]
        public void SettingsAndHelpOpenAndEscapeReturnsToTheMenuAndQuitIsRaised()
        {
            IxdeZaLaunchShell shell = Shell();
            int quits = 0;
            shell.QuitRequested += () => quits++;

            UiTestKit.Click(shell, "Button " + BuiltInLocalizationKeys.MenuSettings.Value);
            Assert.Equal(IxdeZaLaunchShellState.Settings, shell.State);
            UiTestKit.Press(Key.Escape);
            Assert.Equal(IxdeZaLaunchShellState.MainMenu, shell.State);

            UiTestKit.Click(shell, "Button " + BuiltInLocalizationKeys.MenuHelp.Value);
            Assert.Equal(IxdeZaLaunchShellState.Help, shell.State);
            // `HandleEscape` returns true when it closed a sub-screen. On the main menu there is
            // nothing to close, so it returns false.
            Assert.True(shell.HandleEscape());
            Assert.Equal(IxdeZaLaunchShellState.MainMenu, shell.State);
            Assert.False(shell.HandleEscape());

            UiTestKit.Click(shell, "Button " + BuiltInLocalizationKeys.MenuQuit.Value);
            Assert.Equal(1, quits);
        }

        [Fact]
        public void WithoutACatalogContinueLaunchesOfflineAndAClientNeedsAValidPort()
        {
            IxdeZaLaunchShell shell = Shell(withWorlds: false);
            var launches = new List<IxdeZaLaunchRequest>();
            shell.LaunchRequested += launches.Add;

            // 70000 is above the largest TCP port, 65535. The request is refused and the shell
            // shows `ConnectionFailure` instead of raising a launch.
            Assert.False(shell.TryRequestClient("localhost", "70000"));
            Assert.Equal(IxdeZaLaunchShellState.ConnectionFailure, shell.State);
            shell.ShowMainMenu();
            // Without a world catalog, Continue raises `LaunchRequested` with the `Offline` kind
            // rather than an offline world request.
            UiTestKit.Click(shell, "Button " + BuiltInLocalizationKeys.MenuContinue.Value);

            Assert.Equal(IxdeZaLaunchKind.Offline, Assert.Single(launches).Kind);
        }
    }
}
