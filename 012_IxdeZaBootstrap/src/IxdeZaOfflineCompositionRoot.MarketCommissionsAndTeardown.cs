/*
 * Connects the offline root to player-facing systems: it applies client settings to input, audio,
 * display, graphics, chunk and view-distance state, builds HUD and UI snapshots for the guild,
 * markets, commission boards and regional map, and runs market trades and commission requests.
 * Every mutating request takes the same path: it is refused as Pending while a creative
 * publication is pending, refused as NotReady when the root or runtime is missing, then run inside
 * the owning authority's mutation scope at the current ability tick. Currency and reputation are
 * shared fields written through ref parameters. OnDestroy clears readiness before the runtime is
 * torn down and releases the persistence lease in a finally block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// A null settings object changes nothing. When environment is null, the input and
        /// view-distance steps are skipped, while audio, display, graphics and chunk settings still
        /// apply. The controller checks come last, so a missing controller only skips footstep and
        /// mouse setup.
        /// </summary>
        private void ApplyPlayerClientSettings(IxdeZaClientSettings settings)
        {
            if (settings is null) return;
            // Locomotion bindings are rebuilt from the saved input bindings only when the
            // environment's input is the compatibility input type. Any other input type keeps its
            // own bindings.
            if (environment != null)
                if (environment.input is VoxelPlay4PlayerInput inputCompatibility) inputCompatibility.ConfigureLocomotion(IxdeZaNativeInputBindings.BuildLocomotionBindings(settings.InputBindings));
            IxdeZaAudioChannel.Apply(settings);
            IxdeZaDisplaySettings.Apply(settings);
            // Graphics quality targets the environment's main camera when there is one, and
            // otherwise falls back to Camera.main.
            IxdeZaGraphicsQuality.Apply(environment, environment != null && environment.cameraMain != null ? environment.cameraMain : Camera.main, settings);
            ConfigureSimulationChunks(settings);
            // View distance is reapplied only when the setting differs from the current visible
            // chunk distance, so an unchanged value triggers no extra call.
            if (environment != null && environment.visibleChunksDistance != settings.ViewDistanceChunks)
                IxdeZaViewDistance.Apply(environment, settings.ViewDistanceChunks);
            // The distant-terrain choice and its chosen flag are both set before
            // ApplyDistantTerrainChoice, which takes no arguments.
            _distantTerrainChoice = settings.DistantTerrain;
            _distantTerrainChosen = true;
            ApplyDistantTerrainChoice();
            // The footstep AudioSource joins the Interface audio group at its current volume. The
            // check for an existing channel component keeps repeated calls from binding it twice.
            if (controller != null && controller.TryGetComponent<AudioSource>(out var footsteps) && footsteps.GetComponent<IxdeZaAudioChannel>() == null)
                IxdeZaAudioChannel.Bind(footsteps, IxdeZaAudioGroup.Interface, footsteps.volume);
            if (controller != null)
                controller.footstepPitchVariation = 0.06f;
            // The same sensitivity goes to both axes. A controller without mouse look stops here
            // after the footstep settings are already applied.
            if (controller == null || controller.mouseLook == null) return;
            controller.mouseLook.XSensitivity = settings.MouseSensitivity;
            controller.mouseLook.YSensitivity = settings.MouseSensitivity;
        }

        /// <summary>
        /// The ward count adds up quantities across every non-empty slot holding the ward item. For
        /// example, stacks of 5 and 3 show as 8. The guild state keeps its default text unless the
        /// first-commission quest appears in progression, and if it appears more than once the last
        /// entry's status wins.
        /// </summary>
        private string BuildGuildHud(InventorySnapshot inventory, ProgressionSnapshot progression)
        {
            int wardAmount = 0;
            var wardHandle = _content.Resolve(BuiltInWorldPackIds.GuildWardItem);
            if (inventory != null)
                for (int index = 0; index < inventory.SlotCount; index++) { var stack = inventory.GetSlot(index); if (!stack.IsEmpty && stack.Item == wardHandle) wardAmount += stack.Quantity; }
            var guildState = "chưa nhận"; bool magicUnlocked = false; int bondCount = 0;
            if (progression != null)
            {
                var commissionHandle = _content.Resolve(BuiltInWorldPackIds.GuildFirstCommissionQuest);
                for (int index = 0; index < progression.Quests.Count; index++) if (progression.Quests[index].Quest == commissionHandle) guildState = progression.Quests[index].Status.ToString();
                magicUnlocked = ContainsHandle(progression.Techniques, _content.Resolve(BuiltInWorldPackIds.ArcaneWardTechnique));
                bondCount = progression.Bonds.Count;
            }
            // The result has two lines: a status line with commission, ward, magic and companion
            // counts, then a key-hint line with QuickSaveKeyLabel inserted before the save hint.
            return "Công hội Nguyệt Hạ: commission " + guildState + " | ấn " + wardAmount + " | ma thuật " + (magicUnlocked ? "đã mở" : "khóa") + " | bạn đồng hành " + bondCount + "\nR Chế tác | T Báo cáo | K Bảng kỹ năng | Z/X/C Kỹ năng | Ctrl+Tab Đổi bộ | P Nhân vật | B Kết bạn | "
                + QuickSaveKeyLabel + " Lưu | F6 Lưu+Thoát | Ctrl+F9 Chơi mới";
        }

        /// <summary>
        /// Does a linear equality search over the handles. A null list counts as not containing the
        /// target.
        /// </summary>
        private static bool ContainsHandle(IReadOnlyList<ContentHandle> handles, ContentHandle target)
        {
            if (handles is null) return false;
            for (int index = 0; index < handles.Count; index++)
                if (handles[index] == target) return true;
            return false;
        }

        /// <summary>
        /// Returns null when the root is not ready, the market authority or pack is missing, or the
        /// market cannot be found. An invalid key falls back to the pack's first market, if any.
        /// </summary>
        internal IxdeZaMarketSnapshot CaptureMarketSnapshot(ContentKey marketKey)
        {
            if (!IsReady || _settlementMarketAuthority is null || _activePack is null) return null;
            if (!marketKey.IsValid)
            {
                var firstMarket = FindFirstMarketOrDefault(_activePack.Markets);
                if (firstMarket is null) return null;
                marketKey = firstMarket.Key;
            }
            if (!_activePack.TryGetMarket(marketKey, out var market)) return null;
            var revision = _settlementMarketAuthority.GetMarketRevision(marketKey);
            var stock = _settlementMarketAuthority.GetMarketCurrency(marketKey);
            var currency = _playerCurrency;
            var commodities = new List<IxdeZaMarketCommodityUiSnapshot>();
            // For each commodity, stock is read once, and buy and sell unit prices are both
            // calculated at that same stock level.
            foreach (var commodityEntry in market.Commodities)
            {
                var itemKey = _activePack.Content.GetDeclaration(commodityEntry.Key).Key;
                var marketStock = _settlementMarketAuthority.GetMarketStock(marketKey, itemKey);
                var buyPrice = _settlementMarketAuthority.CalculateUnitPrice(marketKey, itemKey, MarketTradeType.Buy, marketStock);
                var sellPrice = _settlementMarketAuthority.CalculateUnitPrice(marketKey, itemKey, MarketTradeType.Sell, marketStock);
                var inventory = 0;
                // The held amount adds up the actor's slots whose item matches the commodity entry
                // key. It stays 0 when no inventory snapshot exists.
                if (_inventories != null && _inventories.TryGetSnapshot(_actor, out var inv))
                    foreach (var slot in inv.Slots)
                        if (slot.Item == commodityEntry.Key) inventory += slot.Quantity;
                commodities.Add(new IxdeZaMarketCommodityUiSnapshot(
                    itemKey,
                    itemKey,
                    marketStock,
                    buyPrice,
                    sellPrice,
                    inventory
                ));
            }
            // The pending-publication flag travels with the snapshot, so the view can reflect that
            // trades are currently refused.
            return new IxdeZaMarketSnapshot(marketKey, marketKey, revision, stock, currency, commodities, HasPendingCreativePublication);
        }

        /// <summary>
        /// The checks run in a fixed order. A pending publication returns Pending, a missing
        /// runtime returns NotReady, and a busy mutation scope returns Pending again. The scope is
        /// disposed when the using block exits. NoteOpeningTrade sees every trade result, failures
        /// included, and the submission is marked successful only for MarketTradeStatus.Success.
        /// </summary>
        internal IxdeZaUiSubmission<MarketTradeResult> ExecuteMarketTrade(IxdeZaMarketTradeAction action)
        {
            if (RejectPendingCreativePublication())
                return IxdeZaUiSubmission<MarketTradeResult>.Pending;
            if (!IsReady || _settlementMarketAuthority is null || _activePack is null || _inventories is null)
                return IxdeZaUiSubmission<MarketTradeResult>.NotReady;
            if (!_settlementMarketAuthority.TryBeginMutation(out var mutationScope))
                return IxdeZaUiSubmission<MarketTradeResult>.Pending;
            using (mutationScope)
            {
                var result = ExecuteMarketTradeCore(action);
                NoteOpeningTrade(action, result);
                return IxdeZaUiSubmission<MarketTradeResult>.Completed(result, result.Status == MarketTradeStatus.Success);
            }
        }

        /// <summary>
        /// The ability tick is cast to uint and used both for quoting and for executing, so both
        /// steps run at one tick.
        /// </summary>
        private MarketTradeResult ExecuteMarketTradeCore(IxdeZaMarketTradeAction action)
        {
            var tick = (uint)CurrentAbilityTick;
            // When no quote can be made, the result carries the quote status, zero prices and
            // amounts, the market's current revision and the unchanged player currency.
            if (!_settlementMarketAuthority.TryCreateQuote(action.MarketKey, action.TradeType, action.ItemKey, action.Quantity, tick,
                    out var quote, out var status))
                return new MarketTradeResult(status, action.MarketKey, action.TradeType, action.ItemKey, action.Quantity, 0L, 0L,
                    _settlementMarketAuthority.GetMarketRevision(action.MarketKey), 0L, 0, _playerCurrency);

            // A zero expected revision or price means the caller pinned nothing. Otherwise any
            // mismatch fails as StaleQuote before execution. For example, a UI showing revision 7
            // while the market is at 8 fails without trading.
            if (action.ExpectedRevision != 0 && quote.MarketRevision != action.ExpectedRevision)
                return MarketTradeResult.Fail(MarketTradeStatus.StaleQuote, quote, _playerCurrency);
            if (action.ExpectedUnitPrice != 0 && quote.UnitPrice != action.ExpectedUnitPrice)
                return MarketTradeResult.Fail(MarketTradeStatus.StaleQuote, quote, _playerCurrency);

            // TryExecuteTrade updates _playerCurrency through ref. The inventory view is refreshed
            // only when the trade succeeds.
            if (_settlementMarketAuthority.TryExecuteTrade(_actor, quote, tick, ref _playerCurrency, _inventories, out var result))
                RefreshInventory();
            return result;
        }

        /// <summary>
        /// Returns null when the root is not ready, the runtime or pack is missing, or the board
        /// yields no snapshot. An invalid key defaults to the Moonfall commissions board.
        /// </summary>
        internal IxdeZaCommissionBoardSnapshot CaptureCommissionBoardSnapshot(ContentKey boardKey)
        {
            if (!IsReady || _commissionBoardRuntime is null || _activePack is null) return null;
            if (!boardKey.IsValid) boardKey = IsekaiLivingVillageCatalog.MoonfallCommissionsBoard;
            var tick = (uint)CurrentAbilityTick;
            var reputation = _playerReputation;
            var activeCommissions = _commissionBoardRuntime.GetActiveCommissions(_actor);
            var publicationPending = HasPendingCreativePublication;
            // While a publication is pending, the board is captured without passing a tick.
            // Otherwise it is read at the current tick.
            var board = publicationPending
                ? _commissionBoardRuntime.CaptureBoardSnapshot(boardKey)
                : _commissionBoardRuntime.GetBoardSnapshot(boardKey, tick);
            if (board is null) return null;
            var slots = new List<IxdeZaCommissionSlotUiSnapshot>();
            for (int i = 0; i < board.Slots.Count; i++)
            {
                var slot = board.Slots[i];
                _commissionBoardRuntime.TryGetSlotDefinition(boardKey, slot.SlotIndex, out var definition);
                var objectives = new List<IxdeZaCommissionObjectiveUiSnapshot>();
                // Default objectives come from the slot definition with zero progress and not
                // completed. They are replaced below when this actor holds the commission.
                if (definition != null && definition.Objectives != null)
                {
                    foreach (var obj in definition.Objectives)
                    {
                        objectives.Add(new IxdeZaCommissionObjectiveUiSnapshot(obj.Key, 0, obj.TargetCount, false));
                    }
                }
                var instanceId = 0UL;
                // Accepting needs an available slot, enough reputation (skipped when no definition
                // exists) and room under the per-player cap. For example, with a cap of 3 and 3
                // active commissions, canAccept is false.
                var canAccept = slot.IsAvailable && (definition == null || reputation >= definition.RequiredReputation)
                                && activeCommissions.Count < _commissionBoardRuntime.MaxActiveCommissionsPerPlayer;
                var canComplete = false;
                var canAbandon = false;
                // Instance id, completion, abandonment and live objective progress are filled in
                // only for slots accepted by this actor with a matching active commission.
                if (slot.AcceptedBy == _actor)
                {
                    var active = FindActiveCommissionByKey(activeCommissions, slot.CommissionKey);
                    if (active != null)
                    {
                        instanceId = active.InstanceId;
                        canComplete = active.AreAllObjectivesComplete;
                        canAbandon = active.IsActive;
                        if (active.Objectives != null && active.Objectives.Count > 0)
                        {
                            objectives.Clear();
                            for (int j = 0; j < active.Objectives.Count; j++)
                            {
                                var op = active.Objectives[j];
                                // Each live objective takes its key from the definition objective
                                // at the same index. It falls back to the commission key when
                                // there is no definition or the index is beyond its objectives.
                                var defKey = (definition != null && j < definition.Objectives.Count)
                                    ? definition.Objectives[j].Key : slot.CommissionKey;
                                objectives.Add(new IxdeZaCommissionObjectiveUiSnapshot(defKey, op.CurrentProgress, op.TargetProgress, op.IsCompleted));
                            }
                        }
                    }
                }
                // A missing definition gives zero rewards and requirement, a null item reward
                // list, and name and description keys equal to the commission key. All three
                // action flags are forced off while a publication is pending.
                slots.Add(new IxdeZaCommissionSlotUiSnapshot(
                    slot.SlotIndex,
                    slot.CommissionKey,
                    definition != null ? definition.DisplayNameKey : slot.CommissionKey,
                    definition != null ? definition.DescriptionKey : slot.CommissionKey,
                    slot.Category,
                    slot.Status,
                    definition != null ? definition.Reward.CurrencyReward : 0,
                    definition != null ? definition.Reward.ReputationReward : 0,
                    definition != null ? definition.Reward.ReputationFactionKey : default(ContentKey),
                    definition != null ? definition.Reward.ItemRewards : null,
                    objectives,
                    definition != null ? definition.RequiredReputation : 0,
                    reputation,
                    instanceId,
                    canAccept && !publicationPending,
                    canComplete && !publicationPending,
                    canAbandon && !publicationPending
                ));
            }
            return new IxdeZaCommissionBoardSnapshot(boardKey, boardKey, board.CycleIndex, board.NextCycleTick,
                activeCommissions.Count, _commissionBoardRuntime.MaxActiveCommissionsPerPlayer, slots, publicationPending);
        }

        /// <summary>
        /// Uses the same gate order as ExecuteMarketTrade: pending publication, then readiness,
        /// then the mutation scope. Success comes from result.IsSuccess.
        /// </summary>
        internal IxdeZaUiSubmission<CommissionAcceptResult> AcceptCommission(IxdeZaCommissionAcceptAction action)
        {
            if (RejectPendingCreativePublication())
                return IxdeZaUiSubmission<CommissionAcceptResult>.Pending;
            if (!IsReady || _commissionBoardRuntime is null) return IxdeZaUiSubmission<CommissionAcceptResult>.NotReady;
            if (!_commissionBoardRuntime.TryBeginMutation(out var mutationScope))
                return IxdeZaUiSubmission<CommissionAcceptResult>.Pending;
            using (mutationScope)
            {
                var result = AcceptCommissionCore(action);
                return IxdeZaUiSubmission<CommissionAcceptResult>.Completed(result, result.IsSuccess);
            }
        }

        /// <summary>
        /// The reputation passed in is the current _playerReputation. The boolean return of
        /// TryAcceptCommission is not used, so the outcome is read only from result.
        /// </summary>
        private CommissionAcceptResult AcceptCommissionCore(IxdeZaCommissionAcceptAction action)
        {
            var tick = (uint)CurrentAbilityTick;
            var reputation = _playerReputation;
            _commissionBoardRuntime.TryAcceptCommission(_actor, action.BoardKey, action.SlotIndex, tick, reputation, out var result);
            return result;
        }

        /// <summary>
        /// Two statuses do not become completed results. StaleGeneration is reported as Pending and
        /// ShuttingDown as NotReady, so callers treat them like the gate refusals.
        /// </summary>
        internal IxdeZaUiSubmission<CommissionCompleteResult> CompleteCommission(IxdeZaCommissionCompleteAction action)
        {
            if (RejectPendingCreativePublication())
                return IxdeZaUiSubmission<CommissionCompleteResult>.Pending;
            if (!IsReady || _commissionBoardRuntime is null) return IxdeZaUiSubmission<CommissionCompleteResult>.NotReady;
            if (!_commissionBoardRuntime.TryBeginMutation(out var mutationScope))
                return IxdeZaUiSubmission<CommissionCompleteResult>.Pending;
            using (mutationScope)
            {
                var result = CompleteCommissionCore(action);
                if (result.Status == CommissionCompleteStatus.StaleGeneration)
                    return IxdeZaUiSubmission<CommissionCompleteResult>.Pending;
                if (result.Status == CommissionCompleteStatus.ShuttingDown)
                    return IxdeZaUiSubmission<CommissionCompleteResult>.NotReady;
                return IxdeZaUiSubmission<CommissionCompleteResult>.Completed(result, result.IsSuccess);
            }
        }

        private CommissionCompleteResult CompleteCommissionCore(IxdeZaCommissionCompleteAction action)
        {
            // Rewards go in through the pack, item catalog and inventories, and currency and
            // reputation are updated through ref. The inventory view is refreshed only when
            // completion succeeds.
            if (_commissionBoardRuntime.TryCompleteCommissionWithRewards(_actor, action.InstanceId, (uint)CurrentAbilityTick, _activePack, _itemCatalog, _inventories, ref _playerCurrency, ref _playerReputation, out var result))
            {
                RefreshInventory();
            }
            return result;
        }

        /// <summary>
        /// Uses the same gate order and success rule as AcceptCommission.
        /// </summary>
        internal IxdeZaUiSubmission<CommissionAbandonResult> AbandonCommission(IxdeZaCommissionAbandonAction action)
        {
            if (RejectPendingCreativePublication())
                return IxdeZaUiSubmission<CommissionAbandonResult>.Pending;
            if (!IsReady || _commissionBoardRuntime is null) return IxdeZaUiSubmission<CommissionAbandonResult>.NotReady;
            if (!_commissionBoardRuntime.TryBeginMutation(out var mutationScope))
                return IxdeZaUiSubmission<CommissionAbandonResult>.Pending;
            using (mutationScope)
            {
                var result = AbandonCommissionCore(action);
                return IxdeZaUiSubmission<CommissionAbandonResult>.Completed(result, result.IsSuccess);
            }
        }

        private CommissionAbandonResult AbandonCommissionCore(IxdeZaCommissionAbandonAction action)
        {
            var tick = (uint)CurrentAbilityTick;
            // The boolean return is not used. Success is taken from result.IsSuccess by the
            // caller.
            _commissionBoardRuntime.TryAbandonCommission(_actor, action.InstanceId, tick, out var result);
            return result;
        }

        /// <summary>
        /// Returns null when not ready or without a pack. The region key is fixed, and the market
        /// key is always the default value.
        /// </summary>
        internal IxdeZaRegionalMapSnapshot CaptureRegionalMapSnapshot()
        {
            if (!IsReady || _activePack is null) return null;
            var regionKey = ContentKey.Parse("isekai:region/moonfall_province");
            var marketKey = default(ContentKey);
            var settlements = new List<IxdeZaSettlementUiSnapshot>(3);
            if (_activePack.SettlementCount > 0)
            {
                foreach (var settlement in _activePack.AllSettlements)
                {
                    var commodityCount = 0;
                    // A settlement without a market handle, or whose market cannot be found,
                    // reports 0 commodities.
                    if (settlement.MarketHandle.HasValue)
                    {
                        if (_activePack.TryGetMarket(settlement.MarketHandle.Value, out var sMarket))
                            commodityCount = sMarket.Commodities.Count;
                    }
                    float mapX = 0f, mapZ = 0f;
                    int reward = 20;
                    // The name key is the settlement key itself: the map's name resolver adds the
                    // display form, "x:settlement/a" giving "x:ui/settlement/a.name".
                    var nameKey = settlement.Key;
                    // The three known settlements get fixed map positions and rewards. Any other
                    // settlement sits at the origin with a reward of 20.
                    if (settlement.Key == BuiltInWorldPackIds.SettlementMoonfall) { mapX = 0f; mapZ = 0f; reward = WorldSettleMeshStallFrames; }
                    else if (settlement.Key == BuiltInWorldPackIds.SettlementPineRidge) { mapX = 120f; mapZ = 60f; reward = 18; }
                    else if (settlement.Key == BuiltInWorldPackIds.SettlementRiverbend) { mapX = -100f; mapZ = MealCooldownSeconds; reward = 60; }
                    settlements.Add(new IxdeZaSettlementUiSnapshot(settlement.Key, nameKey, settlement.Tier, settlement.AvailableServices, commodityCount, reward, mapX, mapZ));
                }
            }
            // Fronts, the escort wagon and the boss are built from fixed values, not read from
            // runtime state.
            var frontiers = new List<IxdeZaFactionFrontUiSnapshot>(2);
            frontiers.Add(new IxdeZaFactionFrontUiSnapshot(ContentKey.Parse("isekai:front/pine_ridge_border"), BuiltInWorldPackIds.SettlementPineRidge, ContentKey.Parse("isekai:faction/frontier_guard"), FrontState.EnemyOwned, 450, 1000, 450));
            frontiers.Add(new IxdeZaFactionFrontUiSnapshot(ContentKey.Parse("isekai:front/moonfall_outskirts"), BuiltInWorldPackIds.SettlementMoonfall, ContentKey.Parse("isekai:faction/village_militia"), FrontState.Contested, 50, 1000, 50));
            var escort = new IxdeZaEscortWagonUiSnapshot(ContentKey.Parse("isekai:escort/regional_supply_caravan"), EscortState.OnRoute, 0.6f, 850, 1000, 3, 5);
            var boss = new IxdeZaEliteBossUiSnapshot(IsekaiRegionalAdventureCatalog.ShadowPantherBossKey,
                IsekaiRegionalAdventureCatalog.ShadowPantherBossKey, EliteBossLifecycleState.Spawned, 5000, 5000, 0, 0);
            return new IxdeZaRegionalMapSnapshot(regionKey, marketKey, settlements, frontiers, escort, boss, 3, 3);
        }

        /// <summary>
        /// Runtime subsystems are disposed first, then readiness is cleared. This order lets every
        /// UI entry point in this class see IsReady as false during the rest of teardown and return
        /// null or NotReady.
        /// </summary>
        private void OnDestroy()
        {
            DisposeAtmosphere();
            DisposeAbyss();
            ClearBenchVisuals();
            ReleaseSimulationChunks();
            OnDestroyStructureProfiling();
            DestroyStructureReview();
            CloseTemplateSourceRequests();
            IsReady = false;
            // When CloseCanonicalPaintWitness returns true, the method returns here, and shell
            // dismissal, runtime teardown and the persistence lease release are all skipped.
            if (CloseCanonicalPaintWitness())
                return;
            DismissInteractiveShell();
            // The finally block releases the persistence lease even when runtime teardown throws.
            try
            {
                TeardownRuntime();
            }
            finally
            {
                ReleasePersistenceLease();
            }
        }

        /// <summary>
        /// The field is cleared before unsubscribing, so a second call finds null and returns at
        /// once. Handlers are detached, then event system ownership is released, then the object is
        /// deactivated, and only then is Dismiss called.
        /// </summary>
        private void DismissInteractiveShell()
        {
            var shell = _launchShell;
            _launchShell = null;
            if (shell == null) return;
            shell.OfflineWorldRequested -= HandleOfflineWorldRequested;
            shell.WorldDeletionRequested -= HandleWorldDeletionRequested;
            shell.LaunchRequested -= HandleInteractiveLaunchRequested;
            shell.QuitRequested -= HandleInteractiveQuitRequested;
            shell.ReleaseEventSystemOwnership();
            shell.gameObject.SetActive(false);
            shell.Dismiss();
        }

        /// <summary>
        /// The travel veil ends first with a fixed reason. Readiness and prepared activation,
        /// bindings and background save are dropped, and only then does the scene-mutation scope
        /// open.
        /// </summary>
        private void TeardownRuntime()
        {
            EndTravelVeil("runtime-gone");
            IsReady = false;
            _backgroundSave = null;
            _preparedActivation = null;
            _preparedBindings = null;
            EnterInvalidatingTemplateRootSceneMutation();
            try
            {
                // Template scene writers are invalidated before core teardown runs. The finally
                // block always pairs ExitTemplateRootSceneMutation with the earlier enter call,
                // even when teardown throws.
                _templateAgentEnrollmentOwner?.InvalidateAndReleaseSceneWritersForTeardown();
                TeardownRuntimeCore();
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }
    }
}
