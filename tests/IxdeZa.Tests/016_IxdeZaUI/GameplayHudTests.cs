/*
 * Integration tests for the gameplay HUD. A stub Session hands the HUD a fixed snapshot and
 * records every action it executes. Subclasses add optional session interfaces, such as market,
 * progression, map, container, formula editor with skill VFX, commission board, equipment and
 * bench table, and the tests rely on these to reach the matching panels. Hud resets the engine
 * loop, starts fault watching, creates the HUD over the built-in pack with default settings, and
 * runs one frame before any assertion. Tests then press keys or click objects by name or label
 * through UiTestKit, and check the active panel, input capture and what reached the session. Each
 * test ends by checking that no faults were logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Vfx;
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
        class Session : IIxdeZaPlayerUiSession
        {
            /// <summary>
            /// The field is public so a test can replace the snapshot before Hud runs its first
            /// frame.
            /// </summary>
            public IxdeZaPlayerUiSnapshot Snapshot = Ready();
            public readonly List<IxdeZaPlayerUiAction> Actions = new List<IxdeZaPlayerUiAction>();
            public IxdeZaPlayerUiSnapshot CaptureSnapshot() => Snapshot;
            /// <summary>
            /// Every action is recorded and accepted, so the HUD never sees a refusal in these
            /// tests.
            /// </summary>
            public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaPlayerUiAction action)
            {
                Actions.Add(action);
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }
        }

        /// <summary>
        /// Health is shown as health out of 120, with a second resource at 30 of 50. The two hotbar
        /// slots are slot 0 with 12 bamboo planks and an empty slot 1, and selectedSlot marks which
        /// of them is flagged as selected. All other parts are left at default or empty.
        /// </summary>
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

        /// <summary>
        /// The settings text is kept in memory, so a second repository over the same store can load
        /// what the first one saved.
        /// </summary>
        sealed class MemoryStore : IIxdeZaClientSettingsStore
        {
            public string Value;
            public string Load() => Value;
            public void Save(string value) => Value = value;
        }

        static IxdeZaGameplayHud Hud(Session session, IxdeZaClientSettingsRepository repository = null, IxdeZaItemCatalogProjection catalog = null)
        {
            EngineLoop.Reset();
            UiTestKit.WatchFaults();
            // The HUD is created with the session, the built-in pack, default settings and the
            // optional repository and catalog. The remaining arguments are passed as null.
            var hud = IxdeZaGameplayHud.Create(session, UiTestKit.Isekai, IxdeZaClientSettings.Default, null, repository, null, catalog);
            // One frame runs before the HUD is returned, so the tests see it after its first
            // update.
            EngineLoop.RunFrame();
            return hud;
        }

        [Fact]
        public void StatusBarAndHotbarShowTheSnapshot()
        {
            var session = new Session();
            IxdeZaGameplayHud hud = Hud(session);

            string shown = UiTestKit.Shown(hud);
            // The values come from Ready: 45 health, a maximum of 120, and a stack of 12 in slot
            // 0.
            Assert.Contains("45", shown);
            Assert.Contains("120", shown);
            Assert.Contains("12", shown);
            UiTestKit.AssertNoFaults();
        }

        /// <summary>
        /// Each row pairs a key with its panel. The first press opens the panel and captures input,
        /// and a second press of the same key closes it and releases input.
        /// </summary>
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
            UiTestKit.AssertNoFaults();
        }

        sealed class MarketSession : Session, IIxdeZaMarketUiSession
        {
            public readonly List<IxdeZaMarketTradeAction> Trades = new List<IxdeZaMarketTradeAction>();
            /// <summary>
            /// Revision starts at 4 and rises by one on each trade. This lets the test tell the
            /// revision shown before the buy from the one after it.
            /// </summary>
            public uint Revision = 4;

            /// <summary>
            /// The single commodity row is bamboo plank. The test later clicks the "(15)" label and
            /// expects a buy at unit price 15.
            /// </summary>
            public IxdeZaMarketSnapshot CaptureMarketSnapshot(ContentKey marketKey) => new IxdeZaMarketSnapshot(
                marketKey, default, Revision, 500, 90,
                new[] { new IxdeZaMarketCommodityUiSnapshot(BuiltInWorldPackIds.BambooPlankItem, default, 7, 15, 6, 2) });

            public IxdeZaUiSubmission<Core.Simulation.MarketTradeResult> ExecuteMarketTrade(IxdeZaMarketTradeAction action)
            {
                Trades.Add(action);
                Revision++;
                // The completed result echoes the action's market, type, item, quantity and
                // expected price, and reports Success, which makes the HUD show its success
                // message.
                return IxdeZaUiSubmission<Core.Simulation.MarketTradeResult>.Completed(new Core.Simulation.MarketTradeResult(
                    MarketTradeStatus.Success, action.MarketKey, action.TradeType, action.ItemKey, action.Quantity,
                    action.ExpectedUnitPrice, action.ExpectedUnitPrice, Revision, 515, 6, 75), true);
            }
        }

        [Fact]
        public void AMarketNodeOpensTheMarketWhereABuyGoesThroughTheSessionAndTheKeyClosesIt()
        {
            var session = new MarketSession();
            IxdeZaGameplayHud hud = Hud(session);
            // Any market key from the built-in pack works, because the stub session answers every
            // key with the same snapshot.
            ContentKey market = UiTestKit.Isekai.Markets.First().Key;

            hud.OpenMarket(market, "Old Mai");
            Assert.Equal(IxdeZaGameplayPanel.Market, hud.ActivePanel);
            Assert.Contains("Old Mai", UiTestKit.Shown(hud));
            // Clicking the plate labelled with the price 15 is what sends the buy.
            UiTestKit.ClickLabel(hud, "(15)");

            Assert.Contains(IxdeZaMarketLabels.DefaultVietnamese.TradeSuccessMessage, UiTestKit.Shown(hud));
            IxdeZaMarketTradeAction trade = Assert.Single(session.Trades);
            Assert.Equal(MarketTradeType.Buy, trade.TradeType);
            // The request carries revision 4, the one in the snapshot shown when the market
            // opened, not the 5 set after the trade.
            Assert.Equal(4u, trade.ExpectedRevision);
            Assert.Equal(15, trade.ExpectedUnitPrice);
            // M closes the open market, and a second press of M brings the market back rather than
            // leaving no panel open.
            UiTestKit.Press(Key.M);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.Press(Key.M);
            Assert.Equal(IxdeZaGameplayPanel.Market, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class ProgressionSession : Session, IIxdeZaCharacterProgressionUiSession
        {
            // Every authored mastery at no experience, below its first threshold (100): level 0.
            static readonly IxdeZaMasteryUiSnapshot[] Masteries = new[]
            {
                BuiltInWorldPackIds.MasterySword, BuiltInWorldPackIds.MasteryBow, BuiltInWorldPackIds.MasteryArcaneFormula,
                BuiltInWorldPackIds.MasteryGathering, BuiltInWorldPackIds.MasteryFarming, BuiltInWorldPackIds.MasteryCrafting,
                BuiltInWorldPackIds.MasteryExploration,
            }.Select(key => new IxdeZaMasteryUiSnapshot(key, 0L, 0)).ToArray();

            public readonly List<IxdeZaCharacterProgressionAction> Requests = new List<IxdeZaCharacterProgressionAction>();

            /// <summary>
            /// The progression snapshot has revision 7. Its attributes are vitality at 3 of 10,
            /// technique at 0 of 10 and focus at 10 of 10.
            /// </summary>
            public IxdeZaCharacterProgressionSnapshot CaptureProgressionSnapshot() => new IxdeZaCharacterProgressionSnapshot(
                7, 2, false, Masteries, Array.Empty<ContentKey>(), Array.Empty<ContentKey>(),
                new[]
                {
                    new IxdeZaAttributeUiSnapshot(BuiltInWorldPackIds.VitalityAttribute, 3, 10),
                    new IxdeZaAttributeUiSnapshot(BuiltInWorldPackIds.TechniqueAttribute, 0, 10),
                    new IxdeZaAttributeUiSnapshot(BuiltInWorldPackIds.FocusAttribute, 10, 10),
                });

            /// <summary>
            /// This overload receives progression requests separately from the base session's
            /// Execute.
            /// </summary>
            public IxdeZaPlayerUiSubmissionStatus Execute(IxdeZaCharacterProgressionAction action)
            {
                Requests.Add(action);
                return IxdeZaPlayerUiSubmissionStatus.Accepted;
            }
        }

        [Fact]
        public void TheCharacterKeyOpensProgressionWhereAllocatingAPointIsRequestedAtTheShownRevision()
        {
            var session = new ProgressionSession();
            IxdeZaGameplayHud hud = Hud(session);

            // P toggles the character progression panel.
            UiTestKit.Press(Key.P);
            Assert.Equal(IxdeZaGameplayPanel.Character, hud.ActivePanel);
            // The allocate buttons are indexed in the panel's own order. The test expects index 0
            // to be disabled and index 2 to be vitality.
            Assert.False(UiTestKit.Find(hud, "AttributeAllocate_0").interactable);
            UiTestKit.Click(hud, "AttributeAllocate_2");

            IxdeZaCharacterProgressionAction request = Assert.Single(session.Requests);
            Assert.Equal(IxdeZaProgressionActionKind.Allocate, request.Kind);
            // The allocation request is stamped with the revision from the snapshot the panel
            // showed.
            Assert.Equal(7u, request.ExpectedRevision);
            Assert.Equal(BuiltInWorldPackIds.VitalityAttribute, request.AttributeKey);
            UiTestKit.Press(Key.P);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void ThePauseMenuSavesAndItsSettingsPageAppliesAndStoresAChange()
        {
            var session = new Session();
            var store = new MemoryStore();
            // The repository wraps the memory store, so a saved change can be read back below.
            IxdeZaGameplayHud hud = Hud(session, new IxdeZaClientSettingsRepository(store));
            var changed = new List<IxdeZaClientSettings>();
            hud.ClientSettingsChanged += changed.Add;

            UiTestKit.Press(Key.Escape);
            Assert.Equal(IxdeZaGameplayPanel.Pause, hud.ActivePanel);
            // Buttons are found by object name, and the pause save button sends one Save action to
            // the session.
            UiTestKit.Click(hud, "Pause Save");
            Assert.Equal(IxdeZaPlayerUiActionKind.Save, Assert.Single(session.Actions).Kind);

            UiTestKit.Click(hud, "Pause Settings");
            Assert.Equal(IxdeZaGameplayPanel.Settings, hud.ActivePanel);
            // Choosing vsync off changes nothing until Apply is clicked.
            UiTestKit.Click(hud, "Button settings.vsync.off");
            UiTestKit.Click(hud, "Button " + BuiltInLocalizationKeys.SettingsApply.Value);

            // Apply raises ClientSettingsChanged once with vertical sync off.
            Assert.False(Assert.Single(changed).VerticalSync);
            // A fresh repository over the same store loads vertical sync as off, which shows that
            // Apply also saved the change.
            Assert.False(new IxdeZaClientSettingsRepository(store).Load().VerticalSync);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void TheSpellBookListsLearnedSpellsAndEquipsOneIntoTheSelectedSlot()
        {
            var session = new Session();
            // Slot 0 holds ember bolt, the loadout revision is 3, and the learned list holds ember
            // bolt and frost bind.
            session.Snapshot = new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(45, 120), new IxdeZaResourceUiSnapshot(30, 50), default, default, 0, 0,
                IxdeZaTargetUiSnapshot.None, Array.Empty<IxdeZaStatusUiSnapshot>(),
                new[] { IxdeZaAbilityUiSnapshot.Authored(0, IxdeZaPlayerUiLocalizationMap.AbilityName(BuiltInWorldPackIds.EmberBoltAbility), 8, IxdeZaAbilityAvailability.Ready, 0) },
                Array.Empty<IxdeZaItemSlotUiSnapshot>(), IxdeZaUiMessage.None, null, false, 3,
                new[] { BuiltInWorldPackIds.EmberBoltAbility, BuiltInWorldPackIds.FrostBindAbility });
            IxdeZaGameplayHud hud = Hud(session);
            // The flag is set after creation and before K is pressed, so the key opens the spell
            // book window.
            hud.UseSpellBookWindow = true;

            UiTestKit.Press(Key.K);
            Assert.True(hud.IsSpellBookOpen);
            // The spell book lists both learned spells, not just the equipped one.
            Assert.Equal(2, hud.SpellBookPanel.Entries.Count);
            string frost = hud.SpellBookPanel.Entries.Single(e => e.Key == BuiltInWorldPackIds.FrostBindAbility).Name;
            // The entry is clicked by its label, which is the spell name after a ": " prefix.
            UiTestKit.ClickLabel(hud, ": " + frost);

            IxdeZaPlayerUiAction equip = Assert.Single(session.Actions);
            Assert.Equal(IxdeZaPlayerUiActionKind.EquipAuthoredAbility, equip.Kind);
            Assert.Equal(BuiltInWorldPackIds.FrostBindAbility, equip.AbilityKey);
            // The spell goes into slot 0, the selected slot, and carries the loadout revision 3
            // from the snapshot.
            Assert.Equal(0, equip.Slot);
            Assert.Equal(3u, equip.ExpectedLoadoutRevision);
            UiTestKit.Press(Key.K);
            Assert.False(hud.IsSpellBookOpen);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void TheQuestNotebookTracksTheOpenStoryQuestUntilAnotherIsChosen()
        {
            IxdeZaGameplayHud hud = Hud(new Session());
            // The journal reads its entries from this callback. The story quest is listed second
            // and the task first.
            hud.ConfigureQuestJournal(() => new[]
            {
                new IxdeZaQuestUiEntry("errand", IxdeZaQuestKind.Task, "Fetch water", steps: new[] { new IxdeZaQuestStepUi("Fill the jar", false) }),
                new IxdeZaQuestUiEntry("harvest", IxdeZaQuestKind.Story, "The last harvest", steps: new[] { new IxdeZaQuestStepUi("Meet the elder", false) }),
            });

            UiTestKit.Press(Key.J);
            Assert.True(hud.IsQuestJournalOpen);
            // Opening the journal tracks the story quest even though it is not first in the list.
            Assert.Equal("harvest", hud.TrackedQuestId);
            Assert.Contains("Fill the jar", UiTestKit.Shown(hud));
            // Clicking a quest's title moves tracking to that quest.
            UiTestKit.ClickLabel(hud, "Fetch water");
            Assert.Equal("errand", hud.TrackedQuestId);
            UiTestKit.Press(Key.J);
            // J closes the journal and leaves no panel active.
            Assert.False(hud.IsQuestJournalOpen);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class MapSession : Session, IIxdeZaRegionalMapUiSession
        {
            /// <summary>
            /// The map snapshot has one settlement and otherwise default or empty content, which is
            /// enough for the panel to open.
            /// </summary>
            public IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot() => new IxdeZaRegionalMapSnapshot(
                BuiltInWorldPackIds.Isekai, default,
                new[] { new IxdeZaSettlementUiSnapshot(BuiltInWorldPackIds.Isekai, default, default, default, 3, 40, 10f, -5f) },
                Array.Empty<IxdeZaFactionFrontUiSnapshot>(), default, default, 2, 5);
        }

        [Fact]
        public void AwayFromAMarketTheMapKeyOpensTheRegionalMap()
        {
            IxdeZaGameplayHud hud = Hud(new MapSession());

            // Without an open market, M opens the regional map and a second press closes it.
            UiTestKit.Press(Key.M);
            Assert.Equal(IxdeZaGameplayPanel.RegionalMap, hud.ActivePanel);
            UiTestKit.Press(Key.M);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class ChestSession : Session, IIxdeZaContainerUiSession
        {
            public readonly List<string> Calls = new List<string>();

            public bool TryDescribeContainer(out IxdeZaContainerUiSnapshot snapshot)
            {
                // The container holds one slot with four bamboo planks, which the test expects to
                // see shown.
                snapshot = new IxdeZaContainerUiSnapshot("Chest", false,
                    new[] { new IxdeZaBenchBagSlotView(0, BuiltInWorldPackIds.BambooPlankItem, "Bamboo plank", 4) },
                    new[] { false }, default, null);
                return true;
            }

            /// <summary>
            /// Each container operation is logged as a short string, so the test can check which
            /// buttons reached the session and in what order.
            /// </summary>
            public void ContainerTransfer(bool fromContainer, int slot, bool toContainer, int targetSlot, bool wholeStack) =>
                Calls.Add("transfer " + slot + ">" + targetSlot);
            public void ContainerStoreAll() => Calls.Add("store");
            public void ContainerTakeAll() => Calls.Add("take");
            public void ContainerSort() => Calls.Add("sort");
            public void ContainerWear(int slot) => Calls.Add("wear " + slot);
            public void ContainerUndress() => Calls.Add("undress");
        }

        [Fact]
        public void AnOpenedContainerHandsItsButtonsToTheSessionAndTheInventoryKeyClosesIt()
        {
            var session = new ChestSession();
            IxdeZaGameplayHud hud = Hud(session);

            hud.OpenContainer();
            Assert.True(hud.IsContainerShown);
            Assert.Contains("Bamboo plank", UiTestKit.Shown(hud));
            UiTestKit.Click(hud, "StoreAll");
            UiTestKit.Click(hud, "TakeAll");
            UiTestKit.Click(hud, "Sort");
            // The store-all, take-all and sort buttons each called their session method once, in
            // the order they were clicked.
            Assert.Equal(new[] { "store", "take", "sort" }, session.Calls);
            // The inventory key closes the container and leaves no panel active.
            UiTestKit.Press(Key.E);
            Assert.False(hud.IsContainerShown);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class WorkshopSession : Session, IIxdeZaFormulaEditorUiSession, IIxdeZaSkillVfxUiSession
        {
            /// <summary>
            /// The count tracks how often the HUD asks for a skill style, which is once per style
            /// preview refresh in the test below.
            /// </summary>
            public int StyleCaptures;

            public IReadOnlyList<IxdeZaFormulaDraftUiSnapshot> CaptureFormulaDraftLibrary() => Array.Empty<IxdeZaFormulaDraftUiSnapshot>();

            public AbilityFormulaEditorModel CaptureFormulaEditor()
            {
                ActiveWorldPackSet pack = UiTestKit.Isekai;
                // The editor model lists every formula piece in the built-in pack as unlocked. It
                // uses the Create overload with no compile callback or draft name.
                return AbilityFormulaEditorModel.Create(new Core.Kernel.EntityId(1),
                    pack.FormulaPieces.Select(piece => new AbilityFormulaPieceCatalogEntry(
                        pack.Content.Resolve(piece.Key), piece.Key, piece.Category, true)),
                    new Core.Simulation.FormulaBudget(24, 9, 9, 1000, 100_000));
            }

            public Core.Simulation.FormulaPreparationContext CaptureFormulaPreparationContext() => Core.Simulation.FormulaPreparationContext.Campfire;
            public AbilityFormulaEditorModel SelectFormulaDraft(Core.Simulation.AbilityFormulaId formulaId) => CaptureFormulaEditor();
            public AbilityFormulaEditorModel CreateFormulaDraft() => CaptureFormulaEditor();
            public IxdeZaPlayerUiSubmissionStatus Execute(AbilityFormulaEditorCommand command) => IxdeZaPlayerUiSubmissionStatus.Accepted;

            /// <summary>
            /// The style is always fire and never marked custom.
            /// </summary>
            public VfxSkillStyle CaptureSkillVfxStyle(Core.Simulation.AbilityFormulaBlueprint draft, out bool custom)
            {
                StyleCaptures++;
                custom = false;
                return new VfxSkillStyle { element = VfxElement.Fire };
            }

            public void SaveSkillVfxStyle(Core.Simulation.AbilityFormulaBlueprint draft, VfxSkillStyle style) { }
        }

        [Fact]
        public void TheSpellPanelOpensTheFormulaWorkshopWithItsStylePreviewAndClosingTellsTheSession()
        {
            var session = new WorkshopSession();
            IxdeZaGameplayHud hud = Hud(session);

            UiTestKit.Press(Key.K);
            // The workshop is entered from the spell panel by its label. This sends one
            // OpenFormulaEditor action and keeps input captured.
            UiTestKit.ClickLabel(hud, "Xưởng phép");
            Assert.Equal(IxdeZaPlayerUiActionKind.OpenFormulaEditor, Assert.Single(session.Actions).Kind);
            Assert.True(hud.InputCaptured);
            // Opening the skill look asks the session for a style once, and the fire element's
            // label appears in the shown text.
            UiTestKit.Click(hud, "Formula Editor Skill Look");
            Assert.Equal(1, session.StyleCaptures);
            Assert.Contains("Lửa", UiTestKit.Shown(hud));
            // Choosing the automatic option asks the session for the style again.
            UiTestKit.ClickLabel(hud, "Tự động");
            Assert.Equal(2, session.StyleCaptures);

            // A draft never saved counts as unsaved work: the first close only asks again.
            UiTestKit.Click(hud, "Formula Editor Close");
            Assert.True(hud.InputCaptured);
            Assert.Single(session.Actions);
            // The second close goes through, sends CloseFormulaEditor and releases input.
            UiTestKit.Click(hud, "Formula Editor Close");
            Assert.Equal(IxdeZaPlayerUiActionKind.CloseFormulaEditor, session.Actions.Last().Kind);
            Assert.False(hud.InputCaptured);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void TheItemCatalogOpensAsThePickerAndListsTheItems()
        {
            // The HUD gets the item catalog projection built by the item catalog tests.
            IxdeZaGameplayHud hud = Hud(new Session(), catalog: ItemCatalogTests.Catalog());

            // Toggling the picker while a catalog is present ends on the catalog panel after one
            // frame.
            hud.TogglePanel(IxdeZaGameplayPanel.ItemPicker);
            EngineLoop.RunFrame();

            Assert.Equal(IxdeZaGameplayPanel.ItemCatalog, hud.ActivePanel);
            Assert.Contains("Short bow", UiTestKit.Shown(hud));
            hud.ClosePanel();
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class BoardSession : Session, IIxdeZaCommissionBoardUiSession
        {
            public readonly List<IxdeZaCommissionAcceptAction> Accepted = new List<IxdeZaCommissionAcceptAction>();

            /// <summary>
            /// The board snapshot holds one available combat slot at index 0, so the board's accept
            /// button refers to that slot.
            /// </summary>
            public IxdeZaCommissionBoardSnapshot CaptureCommissionBoardSnapshot(ContentKey boardKey) => new IxdeZaCommissionBoardSnapshot(
                boardKey, default, 1, 600, 0, 2, new[]
                {
                    new IxdeZaCommissionSlotUiSnapshot(0, BuiltInWorldPackIds.GuildFirstCommissionQuest, default, default,
                        Core.Entities.CommissionCategory.Combat, Core.Entities.CommissionSlotStatus.Available, 50, 5, default,
                        Array.Empty<Core.Entities.CommissionItemReward>(), Array.Empty<IxdeZaCommissionObjectiveUiSnapshot>(),
                        0, 0, 0, true, false, false),
                });

            public IxdeZaUiSubmission<Core.Entities.CommissionAcceptResult> AcceptCommission(IxdeZaCommissionAcceptAction action)
            {
                Accepted.Add(action);
                // The accept returns Pending, and the test checks only that the action reached the
                // session.
                return IxdeZaUiSubmission<Core.Entities.CommissionAcceptResult>.Pending;
            }

            public IxdeZaUiSubmission<Core.Entities.CommissionCompleteResult> CompleteCommission(IxdeZaCommissionCompleteAction action) =>
                IxdeZaUiSubmission<Core.Entities.CommissionCompleteResult>.NotReady;

            public IxdeZaUiSubmission<Core.Entities.CommissionAbandonResult> AbandonCommission(IxdeZaCommissionAbandonAction action) =>
                IxdeZaUiSubmission<Core.Entities.CommissionAbandonResult>.NotReady;
        }

        [Fact]
        public void TheCommissionBoardAcceptsASlotThroughItsSessionAndClosesFromItsButton()
        {
            var session = new BoardSession();
            IxdeZaGameplayHud hud = Hud(session);
            // Any key serves as the board key, because the stub snapshot echoes back whatever key
            // it is given.
            ContentKey board = BuiltInWorldPackIds.Isekai;

            hud.OpenCommissionBoard(board);
            Assert.Equal(IxdeZaGameplayPanel.CommissionBoard, hud.ActivePanel);
            UiTestKit.Click(hud, "AcceptButton");
            IxdeZaCommissionAcceptAction accept = Assert.Single(session.Accepted);
            // The accept action carries the board key given to OpenCommissionBoard and the slot
            // index from the snapshot.
            Assert.Equal(board, accept.BoardKey);
            Assert.Equal(0, accept.SlotIndex);

            UiTestKit.Click(hud, "CloseButton");
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        [Fact]
        public void AtTheCraftStepTheCraftingPanelCraftsTheGuildWardAndEscapeClosesIt()
        {
            var session = new Session();
            // The snapshot names the guild first commission title and its craft step. At that
            // step, the first crafting panel button crafts the guild ward.
            session.Snapshot = new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(45, 120), new IxdeZaResourceUiSnapshot(30, 50),
                BuiltInLocalizationKeys.GuildFirstCommissionTitle, BuiltInLocalizationKeys.GuildFirstCommissionCraft, 0, 0,
                IxdeZaTargetUiSnapshot.None, Array.Empty<IxdeZaStatusUiSnapshot>(), Array.Empty<IxdeZaAbilityUiSnapshot>(),
                Array.Empty<IxdeZaItemSlotUiSnapshot>(), IxdeZaUiMessage.None);
            IxdeZaGameplayHud hud = Hud(session);

            hud.TogglePanel(IxdeZaGameplayPanel.Crafting);
            Assert.Equal(IxdeZaGameplayPanel.Crafting, hud.ActivePanel);
            // Button 0 is invoked directly, without a click.
            hud.InvokePanelButton(0);
            Assert.Equal(IxdeZaPlayerUiActionKind.CraftGuildWard, Assert.Single(session.Actions).Kind);

            UiTestKit.Press(Key.Escape);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            UiTestKit.AssertNoFaults();
        }

        sealed class WardrobeSession : Session, IIxdeZaEquipmentUiSession
        {
            /// <summary>
            /// Each equip request is recorded as a pair of bag slot and target slot.
            /// </summary>
            public readonly List<(int Bag, Core.Entities.EquipmentSlot Slot)> Equipped = new List<(int, Core.Entities.EquipmentSlot)>();
            public bool SupportsWornEquipment => true;
            public void DescribeWorn(ContentKey[] into) { }
            /// <summary>
            /// Only the paper wall item counts as wearable, as an Outfit.
            /// </summary>
            public Core.Entities.EquipmentWearKind WearKindOf(ContentKey item) =>
                item == BuiltInWorldPackIds.PaperWallItem ? Core.Entities.EquipmentWearKind.Outfit : Core.Entities.EquipmentWearKind.None;

            public bool EquipFromBag(int bagSlot, Core.Entities.EquipmentSlot target)
            {
                Equipped.Add((bagSlot, target));
                return true;
            }

            public bool UnequipToBag(Core.Entities.EquipmentSlot slot, int bagSlot) => false;
        }

        [Fact]
        public void TheInventoryShowsWornSlotsAndEquipsAnOutfitFromTheBagThroughTheSession()
        {
            var session = new WardrobeSession();
            // The inventory has 36 slots, all empty except slot 10, which holds one paper wall
            // item labelled as a robe.
            var slots = Enumerable.Range(0, 36).Select(slot => slot == 10
                ? new IxdeZaInventorySlotUiSnapshot(slot, BuiltInWorldPackIds.PaperWallItem, default, 1, false, "Paper robe")
                : new IxdeZaInventorySlotUiSnapshot(slot, default, default, 0, false)).ToArray();
            // The snapshot's trailing arguments pass the inventory slots and the number 5 as
            // written.
            session.Snapshot = new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(45, 120), new IxdeZaResourceUiSnapshot(30, 50), default, default, 0, 0,
                IxdeZaTargetUiSnapshot.None, Array.Empty<IxdeZaStatusUiSnapshot>(), Array.Empty<IxdeZaAbilityUiSnapshot>(),
                Array.Empty<IxdeZaItemSlotUiSnapshot>(), IxdeZaUiMessage.None, null, false, 0, null, slots, 5);
            IxdeZaGameplayHud hud = Hud(session);

            UiTestKit.Press(Key.E);
            IxdeZaInventoryPanel inventory = hud.GetComponentInChildren<IxdeZaInventoryPanel>();
            // The inventory shows worn slots because this session reports that it supports worn
            // equipment.
            Assert.True(inventory.WornSlotsShown);
            // Equipping from bag slot 10 into the outfit slot is handed to the session unchanged.
            inventory.EquipFromBag(10, Core.Entities.EquipmentSlot.Outfit);

            Assert.Equal((10, Core.Entities.EquipmentSlot.Outfit), Assert.Single(session.Equipped));
            UiTestKit.AssertNoFaults();
        }

        sealed class BenchSession : Session, IIxdeZaBenchTableUiSession
        {
            public readonly List<ContentKey> Described = new List<ContentKey>();
            public ContentKey Station;
            public bool IsBenchTableStation(ContentKey station) => station == Station;

            public bool TryDescribeBenchTable(ContentKey station, out IxdeZaBenchTableUiSnapshot snapshot)
            {
                Described.Add(station);
                // The bench description is an empty 10-cell grid with default values.
                snapshot = new IxdeZaBenchTableUiSnapshot(new ContentKey[10], new int[10], default, false, 0f, false);
                return true;
            }

            public void BenchPutAt(int bagSlot, Vector2 screen, int quantity) { }
            public void BenchTakeAt(Vector2 screen) { }
            public void BenchArrange(ContentKey recipe) { }
            public void BenchPull(ContentKey item, int quantity) { }
            public void BenchCraft(ContentKey recipe, int quantity, bool continuous) { }
            public bool BenchAccepts(Vector2 screen) => false;
        }

        [Fact]
        public void CraftingAtABenchStationShowsTheBenchTableBesideTheStationPanel()
        {
            var session = new BenchSession();
            // The player's own (offline) session builds the station recipe views the bench filter needs.
            session.Snapshot = new IxdeZaPlayerUiSnapshot(IxdeZaPlayerUiMode.Offline, IxdeZaPlayerUiConnectionState.Online,
                new IxdeZaResourceUiSnapshot(45, 120), new IxdeZaResourceUiSnapshot(30, 50), default, default, 0, 0,
                IxdeZaTargetUiSnapshot.None, Array.Empty<IxdeZaStatusUiSnapshot>(), Array.Empty<IxdeZaAbilityUiSnapshot>(),
                Array.Empty<IxdeZaItemSlotUiSnapshot>(), IxdeZaUiMessage.None);
            // The station is taken from the first crafting recipe in the built-in pack that
            // requires a valid station, and its handle is turned into a content key.
            ContentHandle stationHandle = UiTestKit.Isekai.CraftingRecipes.First(r => r.RequiredStation.IsValid).RequiredStation;
            session.Station = UiTestKit.Isekai.Content.GetDeclaration(stationHandle).Key;
            IxdeZaGameplayHud hud = Hud(session);

            // Opening crafting at a bench station shows the bench table beside the crafting panel
            // and asks the session to describe that station.
            hud.OpenCraftingAt(session.Station);
            Assert.Equal(IxdeZaGameplayPanel.Crafting, hud.ActivePanel);
            Assert.True(hud.IsBenchTableShown);
            Assert.Contains(session.Station, session.Described);
            // Escape closes the crafting panel and hides the bench table with it.
            UiTestKit.Press(Key.Escape);
            Assert.Equal(IxdeZaGameplayPanel.None, hud.ActivePanel);
            Assert.False(hud.IsBenchTableShown);
            UiTestKit.AssertNoFaults();
        }
    }
}
