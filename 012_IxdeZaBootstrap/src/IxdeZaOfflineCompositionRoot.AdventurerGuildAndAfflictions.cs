/*
 * Wires the adventurer guild and the affliction system into the offline composition root for the
 * isekai village pack. Worn equipment is read from the equipment store into a cached list of piece
 * keys, tied to the store's revision. That list drives a walk-speed multiplier on ability
 * locomotion and halves the chance of warded afflictions. Guild progress is one value encoded into
 * the anchor of a single village ground placement record, so each guild action reads GuildState,
 * computes a new state through IsekaiAdventurerGuild, writes it back with SetGuildState and
 * refreshes the talk choices. Each frame ServiceAfflictions either clears everything when
 * afflictions do not apply, or updates hunger, hazards and timers, turns pulses into damage and
 * pushes the HUD.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        // Picks an item instance id no live equipment stack already carries. Only
        // equipment ids are considered.
        private ItemInstanceId FreeItemInstance()
        {
            // Collects every item instance id held in any entity's equipment snapshot, so the
            // search below can skip them.
            var live = new HashSet<ItemInstanceId>();
            var equipped = _equipmentStore.CaptureAll();
            for (var entityIndex = 0; entityIndex < equipped.Count; entityIndex++)
            {
                for (var itemIndex = 0; itemIndex < equipped[entityIndex].Items.Count; itemIndex++)
                {
                    live.Add(equipped[entityIndex].Items[itemIndex].ItemInstanceId);
                }
            }

            // Searches upward from 1, so id 0 is never handed out; with ids 1, 2 and 4 live,
            // candidate 3 is returned. The loop has no upper bound and ends at the first gap,
            // which a finite live set always leaves.
            for (ulong candidate = 1; ; candidate++)
            {
                var id = new ItemInstanceId(candidate);
                if (!live.Contains(id))
                {
                    return id;
                }
            }
        }

        /// <summary>
        /// The forced refresh rebuilds the worn-piece cache even when the store revision looks
        /// unchanged, so speed and wards follow the change at once.
        /// </summary>
        private void WornChanged()
        {
            RefreshStatusTitle();
            RefreshWornEffects(force: true);
        }

        // Whether any worn piece has the given effect. Only re-reads the equipment store
        // when its revision has moved.
        private bool WornDoes(IsekaiAccessoryContent.Effect effect)
        {
            RefreshWornEffects(force: false);
            for (var i = 0; i < _wornPieces.Count; i++)
            {
                // Keys with no accessory entry are skipped, so ordinary worn gear never counts
                // toward an effect.
                if (IsekaiAccessoryContent.TryGetPiece(_wornPieces[i], out var piece) && piece.Does == effect)
                {
                    return true;
                }
            }
            return false;
        }

        private void RefreshWornEffects(bool force)
        {
            // With no store, no content, no valid actor or no snapshot for the actor, the cache is
            // emptied; speed is reapplied only if something had been cached, so this path does not
            // touch locomotion every frame.
            if (_equipmentStore == null || _content == null || !_actor.IsValid
                || !_equipmentStore.TryGet(_actor, out var snapshot))
            {
                if (_wornPieces.Count > 0)
                {
                    _wornPieces.Clear();
                    ApplyWornSpeed();
                }

                // Marks the cache as never read, so the next unforced call is not skipped by the
                // revision check unless a snapshot reports this same revision.
                _wornPiecesRevision = uint.MaxValue;
                return;
            }

            // Unforced calls return here while the store revision matches the cached one, which
            // keeps repeated WornDoes checks cheap.
            if (!force && snapshot.Revision == _wornPiecesRevision)
            {
                return;
            }

            _wornPiecesRevision = snapshot.Revision;
            _wornPieces.Clear();
            for (var i = 0; i < snapshot.Items.Count; i++)
            {
                var item = snapshot.Items[i];
                // Only items in worn slots count; items in other slots are ignored.
                if (!EquipmentWornSlots.IsWorn(item.Slot))
                {
                    continue;
                }

                // Stores the declaration's content key rather than the runtime item type, because
                // accessory lookups go by key.
                _wornPieces.Add(_content.GetDeclaration(item.ItemType).Key);
            }

            // Runs after every rebuild, including one that leaves the list empty, which restores
            // the base speed.
            ApplyWornSpeed();
        }

        private void ApplyWornSpeed()
        {
            if (_abilityLocomotion == null)
            {
                return;
            }

            // Stops at the first walk-speed piece, so several such pieces do not stack.
            var swift = false;
            for (var i = 0; i < _wornPieces.Count && !swift; i++)
            {
                swift = IsekaiAccessoryContent.TryGetPiece(_wornPieces[i], out var piece)
                    && piece.Does == IsekaiAccessoryContent.Effect.WalkSpeed;
            }

            // Permille scale: 1080 gives 108% of base walk speed, 1000 leaves it unchanged.
            var permille = (ushort)(swift ? 1080 : 1000);
            // Only pushed when it differs from the current value, avoiding a setter call on every
            // refresh.
            if (_abilityLocomotion.WornSpeedPermille != permille)
            {
                _abilityLocomotion.SetWornSpeedPermille(permille);
            }
        }

        // A worn ward halves the chance of the afflictions it covers; every other
        // affliction rolls at the strike's chance unchanged.
        private double WornWardedChance(ContentKey affliction, double chance)
        {
            // Poison and nausea share the poison ward; a chance of 0.3 becomes 0.15. Each branch
            // returns, so the halving applies at most once.
            if (affliction == IsekaiAfflictions.Poison || affliction == IsekaiAfflictions.Nausea)
            {
                if (WornDoes(IsekaiAccessoryContent.Effect.WardPoison))
                {
                    return chance * 0.5;
                }
            }

            // Bleeding is halved only by the bleed ward.
            if (affliction == IsekaiAfflictions.Bleeding
                && WornDoes(IsekaiAccessoryContent.Effect.WardBleed))
            {
                return chance * 0.5;
            }

            // Stun is halved by the stun ward, which also gives the shake-off roll in
            // WornShakesOffStun.
            if (affliction == IsekaiAfflictions.Stun && WornDoes(IsekaiAccessoryContent.Effect.WardStun))
            {
                return chance * 0.5;
            }

            // Afflictions with no matching ward, or with no ward worn, keep the strike's chance.
            return chance;
        }

        private bool WornShakesOffStun()
        {
            // A worn stun ward shakes off a stun half the time; because && short-circuits, the
            // random draw is only taken when the ward is worn.
            return WornDoes(IsekaiAccessoryContent.Effect.WardStun) && _wornRandom.NextDouble() < 0.5;
        }

        public IsekaiAdventurerGuild.State GuildState
        {
            get
            {
                // The guild state is stored in the placement address of its record.
                if (!_villageGroundRecords.TryGetValue(AdventurerGuildRecordKey, out var record))
                {
                    // With no guild record saved, the default State is returned.
                    return default;
                }

                // Unpacks the anchor's chunk coordinates and local index back into guild fields;
                // Decode must mirror the Encode used in SetGuildState.
                return IsekaiAdventurerGuild.State.Decode(
                    record.Anchor.Chunk.X, record.Anchor.Chunk.Y, record.Anchor.Chunk.Z,
                    record.Anchor.LocalIndex);
            }
        }

        private void SetGuildState(IsekaiAdventurerGuild.State state)
        {
            // Encode packs the state into three chunk coordinates and a local voxel index, which
            // become the anchor of the record rather than a real placement position.
            var (chunkX, chunkY, chunkZ, local) = state.Encode();
            // Overwrites any earlier record under the same key, so only one guild state is saved.
            _villageGroundRecords[AdventurerGuildRecordKey] = new StructurePlacementSaveState(
                AdventurerGuildRecordKey,
                new VoxelAddress(new ChunkCoord(chunkX, chunkY, chunkZ), local),
                false);
            // Logs every write with all fields, giving a trace of each guild change.
            Debug.Log("IXDEZA_GUILD rank=" + state.Rank + " points=" + state.Points
                + " active=" + state.Active + " progress=" + state.Progress
                + " handed=" + state.HandedOver + " cleared=" + state.ClearedMask);
        }

        // Hooks the guild's quest source and talk topics once, when the isekai village pack
        // is selected.
        private void ServiceAdventurerGuild()
        {
            // Clears the board flag once the talk window has closed, so the next conversation
            // opens on the receptionist's main menu instead of the board.
            if (_guildBoardOpen && !IsTalkOpen)
            {
                _guildBoardOpen = false;
            }

            // If another pack is selected, nothing is hooked and the flag stays false, so hooking
            // can still happen later; once hooked, the source and topics are never added again.
            if (_guildUiHooked || _selectedPack != IxdeZaBuiltInPack.IsekaiVillage)
            {
                return;
            }

            _guildUiHooked = true;
            AddQuestSource(AdventurerGuildQuests);
            AddTalkTopics(AdventurerGuildTopics);
        }

        // Only kills within 28 units of the player count toward an active hunt.
        private void NoteGuildKill(IsekaiWildlife.Species species, Vector3 at)
        {
            // Without a species, with story quests off or with no controller, kills are ignored.
            if (species == null || !StoryQuestsApply || controller == null)
            {
                return;
            }

            var state = GuildState;
            // Only an active hunt quest counts kills.
            if (state.ActiveQuest == null || state.ActiveQuest.Kind != IsekaiAdventurerGuild.QuestKind.Hunt)
            {
                return;
            }

            // Compares squared distances to avoid a square root: 28 squared is 784, so a kill 30
            // units away (900) is ignored.
            if ((controller.transform.position - at).sqrMagnitude > 28f * 28f)
            {
                return;
            }

            // NoteKill decides whether the species counts; an unchanged state means the kill did
            // not count, so nothing is saved or announced.
            var next = IsekaiAdventurerGuild.NoteKill(state, species.Key, species.IsMonster);
            if (next.Equals(state))
            {
                return;
            }

            SetGuildState(next);
            var quest = next.ActiveQuest;
            // Announces completion once progress reaches the quest count, otherwise progress as
            // progress/count.
            AnnounceSystem(next.Progress >= quest.Count
                ? "Ủy thác \"" + quest.Title + "\": đã đủ " + quest.Count + ". Về báo với Lễ tân Hội Mạo Hiểm Giả."
                : "Ủy thác \"" + quest.Title + "\": " + next.Progress + "/" + quest.Count + ".",
                false);
        }

        // What the adventurer's bag holds of one thing, by its id in the live registry.
        private int GuildItemsInBag(ContentKey item)
        {
            // An invalid key, no inventory, or a key that does not resolve in the live registry
            // all read as zero carried.
            if (!item.IsValid || _inventory == null
                || !TryResolveFarm(item, out var handle))
            {
                return 0;
            }

            var total = 0;
            var slots = _inventory.Slots;
            for (var i = 0; i < slots.Count; i++)
            {
                // Sums every matching stack, so 40 in one slot and 25 in another give 65.
                if (!slots[i].IsEmpty && slots[i].Item == handle)
                {
                    total += slots[i].Quantity;
                }
            }
            return total;
        }

        // Takes items out of the bag through an inventory exchange; false when the bag no
        // longer holds them.
        private bool TakeGuildItems(ContentKey item, int count)
        {
            // Non-positive counts, no inventory or an unresolved key take nothing.
            if (_inventory == null || count <= 0 || !TryResolveFarm(item, out var handle))
            {
                return false;
            }

            InventorySnapshot snapshot = default;
            InventoryMutationError failure = default;
            // The exchange is checked against the inventory revision just read; if the bag changed
            // meanwhile or lacks the items, it fails and nothing is taken. The count is narrowed
            // to ushort for the stack.
            if (!_inventories.TryExchange(
                    _actor,
                    _inventory.Revision,
                    new[] { new ItemStack(handle, (ushort)count) },
                    ItemStack.Empty,
                    0,
                    out snapshot,
                    out failure))
            {
                return false;
            }

            // Applies the returned snapshot so the local inventory view matches the store after
            // the removal.
            ApplyInventory(snapshot);
            return true;
        }

        // Paid into the bag; when the bag cannot take them, the coins are dropped at the
        // player's feet.
        private void GiveGuildCoins(int coins)
        {
            // Zero or negative payouts, or an unresolved copper coin item, pay nothing.
            if (coins <= 0 || !TryResolveFarm(
                    BuiltInWorldPackIds.CopperCoinItem, out var coinsHandle))
            {
                return;
            }

            // Maximum stack comes from the item catalog entry, falling back to 64 when there is no
            // catalog or no entry.
            var maxStack = (ushort)(_itemCatalog != null
                && _itemCatalog.TryGet(coinsHandle, out var entry) ? entry.MaximumStack : 64);
            var stack = new ItemStack(coinsHandle, (ushort)coins);
            InventorySnapshot updated = default;
            InventoryMutationError reason = default;
            // The add is checked against the current inventory revision; on success the snapshot
            // is applied and no drop follows.
            if (_inventory != null && _inventories.TryAdd(
                _actor, _inventory.Revision, stack, maxStack, out updated, out reason))
            {
                ApplyInventory(updated);
                return;
            }

            // The fallback drops the whole amount 0.4 units above the player's position; it needs
            // both the drop system and a controller.
            if (_drops != null && controller != null)
            {
                DropItemsAtCore(
                    new List<ValueTuple<ContentKey, int>>
                    {
                        new ValueTuple<ContentKey, int>(BuiltInWorldPackIds.CopperCoinItem, coins)
                    },
                    controller.transform.position + Vector3.up * 0.4f);
            }
        }

        private IEnumerable<IxdeZaTalkTopic> AdventurerGuildTopics(IxdeZaFigure figure)
        {
            // With no figure or story quests off, no guild topics are offered.
            if (figure == null || !StoryQuestsApply)
            {
                yield break;
            }

            var state = GuildState;
            // The receptionist branch always ends with a yield break, so the recipient check below
            // only applies to other figures.
            if (figure.Speaker.IsValid && figure.Speaker == IsekaiAdventurerGuild.ReceptionistSpeaker)
            {
                // While the board is open, the receptionist offers only board entries and the way
                // back.
                if (_guildBoardOpen)
                {
                    foreach (var topic in GuildBoardTopics(state))
                    {
                        yield return topic;
                    }
                    yield break;
                }

                // An unregistered player gets the registration choice alone.
                if (!state.Registered)
                {
                    yield return new IxdeZaTalkTopic(
                        "Đăng ký vào hội",
                        _ => RegisterWithGuild(),
                        IxdeZaDialogueChoiceKind.Commit);
                    yield break;
                }

                // The label names the next rank by casting Rank plus one back to the enum.
                if (state.CanPromote)
                {
                    yield return new IxdeZaTalkTopic(
                        "Thăng hạng lên " + IsekaiAdventurerGuild.RankName(
                            (IsekaiAdventurerGuild.Rank)((int)state.Rank + 1)),
                        _ => PromoteInGuild(),
                        IxdeZaDialogueChoiceKind.Commit);
                }

                var quest = state.ActiveQuest;
                // With a quest active, only report and abandon are offered; the board appears only
                // when no quest is held, so one quest is held at a time.
                if (quest != null)
                {
                    yield return new IxdeZaTalkTopic(
                        "Báo cáo ủy thác \"" + quest.Title + "\"",
                        _ => ReportGuildQuest(),
                        IxdeZaDialogueChoiceKind.Commit);
                    yield return new IxdeZaTalkTopic(
                        "Hủy ủy thác đang nhận",
                        _ => AbandonGuildQuest(),
                        IxdeZaDialogueChoiceKind.Decline);
                }
                else
                {
                    yield return new IxdeZaTalkTopic(
                        "Xem bảng ủy thác",
                        _ => OpenGuildBoard(),
                        IxdeZaDialogueChoiceKind.Commit);
                }

                // The card summary is read from the state captured when topics were built.
                yield return new IxdeZaTalkTopic(
                    "Hỏi về thẻ hội",
                    _ => SayInTalk(IsekaiAdventurerGuild.CardSummary(state)),
                    IxdeZaDialogueChoiceKind.Decline);
                yield break;
            }

            // Only the active quest's recipient takes a delivery: anyone else gets the
            // normal talk.
            if (IsekaiAdventurerGuild.IsRecipient(state, figure.Placement?.Name))
            {
                var quest = state.ActiveQuest;
                // The label shows the quest's required count and item name.
                yield return new IxdeZaTalkTopic(
                    "Giao " + quest.Count + " " + quest.ItemName + " của hội",
                    _ => HandOverGuildDelivery(),
                    IxdeZaDialogueChoiceKind.Commit);
            }
        }

        private IEnumerable<IxdeZaTalkTopic> GuildBoardTopics(IsekaiAdventurerGuild.State state)
        {
            // Offered yields indices into Quests, one topic each.
            foreach (var index in IsekaiAdventurerGuild.Offered(state))
            {
                var quest = IsekaiAdventurerGuild.Quests[index];
                // Each choice's action takes the index it was listed with.
                var take = index;
                // A star marks quests never cleared.
                var star = state.HasCleared(index) ? "" : " ★";
                yield return new IxdeZaTalkTopic(
                    "[" + quest.Rank + "] " + quest.Title + star + " · " + quest.Coins + " xu",
                    _ => TakeGuildQuest(take),
                    IxdeZaDialogueChoiceKind.Commit);
            }

            // The way out closes the board, greets again with a fresh state and rebuilds the
            // choices to the main menu.
            yield return new IxdeZaTalkTopic(
                "Thôi, để sau",
                _ =>
                {
                    _guildBoardOpen = false;
                    SayInTalk(IsekaiAdventurerGuild.Greeting(GuildState));
                    RefreshTalkChoices();
                },
                IxdeZaDialogueChoiceKind.Decline);
        }

        private void RegisterWithGuild()
        {
            // Registering twice is ignored, so an existing membership is never reset.
            if (GuildState.Registered)
            {
                return;
            }

            // NewMember replaces the whole state.
            SetGuildState(IsekaiAdventurerGuild.NewMember);
            SayInTalk(IsekaiAdventurerGuild.RegisteredLine);
            AnnounceSystem(
                "Đã đăng ký Hội Mạo Hiểm Giả: "
                + IsekaiAdventurerGuild.RankName(IsekaiAdventurerGuild.Rank.NgoNgap)
                + ". Thẻ hội ở sổ nhiệm vụ (J).",
                false);
            RefreshTalkChoices();
        }

        private void OpenGuildBoard()
        {
            // The flag makes the next refresh build board entries instead of the main menu.
            _guildBoardOpen = true;
            // The 10 in this line is only text shown to the player; the payout itself comes from
            // Report.
            SayInTalk(
                "Đây là các ủy thác hợp với "
                + IsekaiAdventurerGuild.RankName(GuildState.Rank)
                + " của người. Dấu ★ là việc người chưa làm lần nào, xong lần đầu có thêm "
                + 10 + " xu.");
            RefreshTalkChoices();
        }

        private void TakeGuildQuest(int index)
        {
            // The board closes whether or not the take succeeds.
            _guildBoardOpen = false;
            var state = GuildState;
            // CanTake rechecks against the current state, since it may have changed after the
            // board was listed.
            if (!IsekaiAdventurerGuild.CanTake(state, index))
            {
                RefreshTalkChoices();
                return;
            }

            SetGuildState(IsekaiAdventurerGuild.Take(state, index));
            var quest = IsekaiAdventurerGuild.Quests[index];
            SayInTalk(IsekaiAdventurerGuild.TakenLine(quest));
            AnnounceSystem("Ủy thác mới: " + quest.Title + " (" + quest.Task + ").", false);
            // Asks the player UI to track the guild quest entry.
            _playerUi?.TrackQuest("isekai_adventurer_guild");
            RefreshTalkChoices();
        }

        private void AbandonGuildQuest()
        {
            var state = GuildState;
            // Abandoning with no quest active does nothing.
            if (state.ActiveQuest == null)
            {
                return;
            }

            SetGuildState(IsekaiAdventurerGuild.Abandon(state));
            SayInTalk("Được, tôi gỡ ủy thác đó về lại bảng. Lần sau cố gắng nhé.");
            RefreshTalkChoices();
        }

        private void ReportGuildQuest()
        {
            var state = GuildState;
            var quest = state.ActiveQuest;
            if (quest == null)
            {
                return;
            }

            // Carried items are counted for every quest kind; ReadyToReport decides whether they
            // matter.
            var carried = GuildItemsInBag(quest.Item);
            if (!IsekaiAdventurerGuild.ReadyToReport(state, carried))
            {
                SayInTalk(IsekaiAdventurerGuild.NotReadyLine(state, carried));
                return;
            }

            // Gather quests give up their items at report; if the exchange fails, the report stops
            // with the state unchanged.
            if (quest.Kind == IsekaiAdventurerGuild.QuestKind.Gather
                && !TakeGuildItems(quest.Item, quest.Count))
            {
                SayInTalk("Túi của người đang bận, thử lại một chút nữa nhé.");
                return;
            }

            // Report produces the new state and the payout; the state is saved before the coins
            // are paid.
            var next = IsekaiAdventurerGuild.Report(state, out var payout);
            SetGuildState(next);
            GiveGuildCoins(payout.Coins);
            SayInTalk(IsekaiAdventurerGuild.ReportedLine(quest, payout));
            AnnounceSystem("Hoàn thành ủy thác: " + quest.Title
                + ". +" + payout.Coins + " Đồng xu đồng, +" + payout.Points + " điểm hội.", false);
            // Checked on the new state, so a report that reaches the next rank's points announces
            // promotion at once.
            if (next.CanPromote)
            {
                AnnounceSystem("Đủ điểm lên "
                    + IsekaiAdventurerGuild.RankName((IsekaiAdventurerGuild.Rank)((int)next.Rank + 1))
                    + ". Gặp lễ tân để thăng hạng.",
                    false);
            }
            RefreshTalkChoices();
        }

        private void PromoteInGuild()
        {
            var state = GuildState;
            // Without enough points, promotion does nothing.
            if (!state.CanPromote)
            {
                return;
            }

            var next = IsekaiAdventurerGuild.Promote(state);
            SetGuildState(next);
            SayInTalk(IsekaiAdventurerGuild.PromotedLine(next.Rank));
            AnnounceSystem("Thăng hạng hội: " + IsekaiAdventurerGuild.RankName(next.Rank) + ".", false);
            RefreshTalkChoices();
        }

        private void HandOverGuildDelivery()
        {
            var state = GuildState;
            var quest = state.ActiveQuest;
            // Only deliver quests not yet handed over accept a delivery, so the items cannot be
            // taken twice.
            if (quest == null || quest.Kind != IsekaiAdventurerGuild.QuestKind.Deliver
                || state.HandedOver)
            {
                return;
            }

            var carried = GuildItemsInBag(quest.Item);
            // Short counts are reported as carried/count and nothing is taken.
            if (carried < quest.Count)
            {
                SayInTalk("Hình như người chưa mang đủ " + quest.ItemName + ": mới có "
                    + carried + "/" + quest.Count + ".");
                return;
            }

            // If the exchange fails, the state is left unchanged so the delivery can be tried
            // again.
            if (!TakeGuildItems(quest.Item, quest.Count))
            {
                return;
            }

            // HandOver marks the delivery done; the quest is still finished by reporting to the
            // receptionist.
            SetGuildState(IsekaiAdventurerGuild.HandOver(state));
            SayInTalk(IsekaiAdventurerGuild.HandOverLine(quest));
            AnnounceSystem("Đã giao hàng. Về báo với Lễ tân Hội Mạo Hiểm Giả.", false);
            RefreshTalkChoices();
        }

        // Directions from the player to the figure with the given speaker; only in the
        // floating islands dimension.
        private string GuildWayDetail(ContentKey speaker)
        {
            // Outside the floating islands dimension, or with no figure for the speaker, the
            // detail is empty.
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension
                || !TryFindOpeningFigurePosition(speaker, out var deskPosition))
            {
                return string.Empty;
            }

            return DescribeWayTo(deskPosition).Trim();
        }

        /// <summary>
        /// Directions from the player to the figure whose placement carries the given name;
        /// only in the floating islands dimension.
        /// </summary>
        private string GuildWayDetailByName(string name)
        {
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension
                || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // The first live figure whose placement carries the name wins; null figures and
            // placements are skipped.
            foreach (var figure in _figures)
            {
                if (figure != null && figure.Placement != null && figure.Placement.Name == name)
                {
                    return DescribeWayTo(figure.transform.position).Trim();
                }
            }
            return string.Empty;
        }
        public IxdeZa.Core.Simulation.AfflictionAuthority Afflictions => _afflictions;

        /// <summary>
        /// The actor's remaining breath as a share of its full 12.
        /// </summary>
        public float BreathShare => Mathf.Clamp01(_breath / 12f);

        /// <summary>
        /// Whether the player is currently stunned by an affliction.
        /// </summary>
        public bool IsPlayerStunned => _afflictions != null && _actor.IsValid
            && _afflictions.IsStunned(_actor);

        /// <summary>
        /// Afflictions run only in the isekai village pack outside creative mode, once ready, with
        /// a valid actor, a controller, a combat profile and an ability authority.
        /// </summary>
        private bool AfflictionsApply => _selectedPack == IxdeZaBuiltInPack.IsekaiVillage
            && IsReady && _actor.IsValid && controller != null
            && _selectedGameplayMode != WorldGameplayMode.Creative
            && _activePack?.CombatProfile != null
            && _abilityAuthority != null;

        private void ServiceAfflictions()
        {
            // Runs before the gate, so it happens whether or not afflictions apply.
            KeepStepClimbOnTheGround();

            if (!AfflictionsApply)
            {
                // When afflictions do not apply, the actor's effects and hazards are cleared, and
                // -1 hides the breath and poise readouts.
                if (_afflictions != null && _actor.IsValid)
                {
                    _afflictions.ClearAll(_actor);
                }
                ResetHazards();

                RefreshAbilityLocomotion();
                _playerUi?.ShowAfflictions(null, -1f);
                // While the bow is drawn the bow owns the swing charge; otherwise it shows full.
                if (!IsDrawingBow)
                {
                    _playerUi?.ShowSwingCharge(1f);
                }

                _playerUi?.ShowTargetPoise(-1f, false);
                return;
            }

            // Created lazily and registered once, on the first frame afflictions apply.
            if (_afflictions == null)
            {
                _afflictions = new AfflictionAuthority();
                IsekaiAfflictions.RegisterAll(_afflictions);
            }

            // Installed once, detected by RegenerationBlocked being null; the closures read
            // _afflictions when called, so they still answer if it is later absent.
            if (_survivalNeedsAuthority != null
                && _survivalNeedsAuthority.RegenerationBlocked == null)
            {
                _survivalNeedsAuthority.RegenerationBlocked =
                    actor => _afflictions != null && _afflictions.BlocksRegeneration(actor);
                // Nausea quadruples hunger decay.
                _survivalNeedsAuthority.HungerDecayScale =
                    actor => _afflictions != null && _afflictions.Has(actor, IsekaiAfflictions.Nausea) ? 4f : 1f;
            }

            var health = _activePack.CombatProfile.Health;
            // A dead or respawning player carries no afflictions.
            if (!_abilityAuthority.TryGetResourceValue(_actor, health, out var healthValue)
                || healthValue <= 0 || IsRespawnPending)
            {
                _afflictions.ClearAll(_actor);
                ResetHazards();
            }
            else
            {
                // Hunger counts as a condition at or below 20: a value of 20 sets it, 21 clears
                // it. An unresolvable hunger resource reads as not hungry.
                var hungry = _content.TryResolve(BuiltInWorldPackIds.Hunger, out var hungerHandle)
                             && _abilityAuthority.TryGetResourceValue(
                                 _actor, hungerHandle, out var hungerValue)
                             && hungerValue <= 20;
                _afflictions.SetCondition(_actor, IsekaiAfflictions.Hunger, hungry);

                ServiceHazards();

                // Advances every affliction timer by the frame time and applies each pulse
                // returned to health.
                var pulses = _afflictions.Advance(Time.deltaTime);
                for (var i = 0; i < pulses.Count; i++)
                {
                    ApplyAfflictionPulse(pulses[i], health);
                }
            }

            // Runs on both the live and the cleared path, so locomotion always reflects the
            // current afflictions.
            RefreshAbilityLocomotion();
            PresentAfflictions();
        }

        // Applies one pulse's damage to the local actor, as far as the affliction authority
        // allows it.
        private void ApplyAfflictionPulse(AfflictionPulse pulse, ContentHandle health)
        {
            // Pulses for other actors, or any pulse while a creative publication is pending, are
            // ignored.
            if (pulse.Actor != _actor || HasPendingCreativePublication)
            {
                return;
            }

            if (!_abilityAuthority.TryGetResourceValue(_actor, health, out var current))
            {
                return;
            }

            // DamageAllowed limits the pulse's damage given current health; zero or less means no
            // damage.
            var allowed = AfflictionAuthority.DamageAllowed(pulse, current, 0);
            if (allowed <= 0 || !_abilityAuthority.TryGetActor(_actor, out var runtime))
            {
                return;
            }

            // Damage is checked against the actor's current ability-state revision; both results
            // are discarded.
            _abilityAuthority.TryApplyDirectDamage(
                _actor,
                runtime.AbilityState.Revision,
                health,
                allowed,
                out _,
                out _);
        }

        private void PresentAfflictions()
        {
            if (_playerUi == null)
            {
                return;
            }

            // Fills a reused scratch list and HUD list, so no list is allocated per frame.
            _afflictions.GetEffects(_actor, _afflictionScratch);
            _afflictionHud.Clear();
            foreach (var active in _afflictionScratch)
            {
                // Effects with no registered affliction entry are not shown.
                if (!IsekaiAfflictions.TryGet(active.Key, out var entry))
                {
                    continue;
                }

                // The bar share is remaining over total: 3 of 10 seconds gives 0.3. Conditions,
                // infinite effects and zero-length effects show full.
                var share = active.IsCondition || float.IsInfinity(active.TotalSeconds) || active.TotalSeconds <= 0f
                    ? 1f
                    : active.RemainingSeconds / active.TotalSeconds;
                // Conditions report infinite remaining time, since they last until their condition
                // clears.
                _afflictionHud.Add(new IxdeZaAfflictionHudEntry(
                    HudLook(entry.Shown),
                    entry.Name,
                    active.IsCondition ? float.PositiveInfinity : active.RemainingSeconds,
                    share,
                    active.Stacks));
            }
            // Breath is shown only underwater; -1 hides it otherwise.
            _playerUi.ShowAfflictions(
                _afflictionHud,
                controller != null && controller.isUnderwater ? BreathShare : -1f);

            // While the bow is drawn, the bow owns the swing charge overlay.
            if (!IsDrawingBow)
            {
                _playerUi.ShowSwingCharge(SwingCharge);
            }

            // Shows the poise of the struck target and whether it is hostile.
            var poise = StruckPoise(out var hostile);
            _playerUi.ShowTargetPoise(poise, hostile);
        }
    }
}
