/*
 * Moves items between the player's bag and an open crafting bench, matches what lies on the bench
 * against the active pack's recipes, drives timed crafting series, and works out where each bench
 * slot's item sits on the table model. Every store and inventory call passes the revision of the
 * latest snapshot, so each method replaces its local snapshot after every successful change before
 * making the next call. Bag-to-bench moves always remove from one side before adding to the other,
 * and put the stack back when the second step fails. ServiceBenchTable runs the series: it stops
 * work when the player walks off, collects finished pieces, starts the next piece, and returns
 * leftovers. When the bag is full, _benchHomeBlocked and _benchHomeBlockedRevision pause that
 * return until the inventory revision changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Presentation;
using IxdeZa.UI;
using IxdeZa.Vfx;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Moves the whole stack in the output slot into the bag. Returns true when the slot is
        /// empty or the move succeeded, and false when the store refused the take or the bag had no
        /// room. The ref snapshot comes back updated either way.
        /// </summary>
        private bool TryTakeBenchProduct(WorkstationStore store, ref WorkstationSnapshot bench, out ItemStack product)
        {
            // A snapshot whose slot list does not reach the output slot counts as having nothing
            // to collect.
            product = bench.Slots.Count > BenchOutputSlot ? bench.Slots[BenchOutputSlot] : ItemStack.Empty;
            if (product.IsEmpty)
            {
                // Nothing to collect counts as success, so callers treat an empty output like a
                // returned product.
                return true;
            }
            if (!store.TryTake(bench.Origin, bench.Revision, BenchOutputSlot, product.Quantity,
                out ItemStack moved, out WorkstationSnapshot updated, out _))
            {
                return false;
            }
            // The take changed the bench revision; later store calls must use this snapshot.
            bench = updated;
            ushort maximumStack = WorkstationMaximumStack(moved.Item);
            // The stack cap comes from WorkstationMaximumStack, so the bag add and any later
            // put-back use the same limit.
            if (_inventories.TryAdd(_actor, _inventory.Revision, moved, maximumStack, out InventorySnapshot snapshot,
                out _))
            {
                ApplyInventory(snapshot);
                _benchVisualsAt = -10f;
                return true;
            }
            // Put the item back rather than lose it; the player can free the bags
            // and come back.
            if (store.TryPut(bench.Origin, bench.Revision, BenchOutputSlot, moved, maximumStack,
                out WorkstationSnapshot refreshed, out _))
            {
                // The put-back is only best effort; if it fails, the local snapshot keeps the
                // post-take state. Either way the method reports failure.
                bench = refreshed;
            }
            return false;
        }

        /// <summary>
        /// Empties the output slot and the ingredient grid back into the bag. If anything stays
        /// behind, it marks the bench as blocked and shows the full-bag notice.
        /// </summary>
        private void BringBenchHome(WorkstationStore store, ref WorkstationSnapshot bench)
        {
            bool productReturned = TryTakeBenchProduct(store, ref bench, out ItemStack product);
            ClearBenchGrid(store, ref bench);
            _benchVisualsAt = -10f;
            // Blocked when the product could not go home or any slot, output included, still holds
            // items after the grid was cleared.
            _benchHomeBlocked = !productReturned || !bench.IsEmpty;
            if (!_benchHomeBlocked)
            {
                return;
            }
            // Records the bag revision at the moment of blocking. ServiceBenchTable skips further
            // attempts until this revision changes.
            _benchHomeBlockedRevision = _inventory.Revision;
            SetRejectedStatus("Túi đã đầy: phần còn lại vẫn nằm trên bàn, dọn túi rồi lấy.");
        }

        // ----- the player's own bench interactions -----

        public bool BenchPut(int bagSlot, int benchSlot, int quantity)
        {
            // Moves up to quantity items from one bag slot into one grid slot of the open bench; a
            // quantity of zero or less means the whole bag stack. Only grid slots are accepted, so
            // the output slot can never be filled by hand.
            if (_inventory is null || bagSlot < 0 || bagSlot >= _inventory.SlotCount
                || benchSlot < 0 || benchSlot >= BenchGridSlots
                || !TryGetBenchInUse(true, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                SetRejectedStatus("Không đặt được lên bàn. Hãy mở bàn (chuột phải) rồi thử lại.");
                return false;
            }
            // The grid is locked while a piece is in progress.
            if (bench.IsWorking)
            {
                SetRejectedStatus("Bàn đang làm dở, chờ xong hoặc dừng rồi hãy xếp lại.");
                return false;
            }

            ItemStack in_hand = _inventory.GetSlot(bagSlot);
            if (in_hand.IsEmpty)
            {
                SetRejectedStatus("Ô túi này trống.");
                return false;
            }
            ushort maximumStack = WorkstationMaximumStack(in_hand.Item);
            ItemStack occupant = bench.Slots[benchSlot];
            // A grid slot holds one item type only; adding the same item tops up the existing
            // stack.
            if (!occupant.IsEmpty && occupant.Item != in_hand.Item)
            {
                SetRejectedStatus("Chỗ này trên bàn đang có món khác.");
                return false;
            }
            // Room left under the cap. Example: cap 64, slot already holds 60, bag holds 10,
            // quantity 0, so amount = min(min(10, 10), 4) = 4.
            int room = maximumStack - (occupant.IsEmpty ? 0 : occupant.Quantity);
            int amount = Math.Min(Math.Min(quantity <= 0 ? in_hand.Quantity : quantity, in_hand.Quantity), room);
            if (amount <= 0)
            {
                SetRejectedStatus("Chỗ này trên bàn đã đầy.");
                return false;
            }

            // Bag first, then the bench: a failure must not drop the item.
            if (!_inventories.TryRemoveFromSlot(_actor, _inventory.Revision, bagSlot, in_hand.Item,
                (ushort)amount, out InventorySnapshot removed, out InventoryMutationError inventoryError))
            {
                SetRejectedStatus("Không lấy được khỏi túi: " + inventoryError + ".");
                return false;
            }
            // The bag is committed first, so the revision used to restore the stack below is the
            // post-removal one.
            ApplyInventory(removed);

            // A new stack of exactly the amount removed, not the whole bag stack.
            ItemStack moved = new ItemStack(in_hand.Item, (ushort)amount);
            if (!store.TryPut(bench.Origin, bench.Revision, benchSlot, moved, maximumStack,
                out WorkstationSnapshot updated, out WorkstationError error))
            {
                // Take it straight back so the item is never lost in transit.
                if (_inventories.TryAdd(_actor, _inventory.Revision, moved, maximumStack,
                    out InventorySnapshot restored, out _))
                {
                    ApplyInventory(restored);
                }
                SetRejectedStatus("Không đặt được lên bàn: " + error + ".");
                return false;
            }
            _statusMessage = "Đã đặt lên bàn.";
            return true;
        }

        /// <summary>
        /// Takes a whole bench slot back into the bag. Unlike BenchPut, the range is all
        /// BenchSlots, so the output slot can be emptied by hand.
        /// </summary>
        public bool BenchTake(int benchSlot)
        {
            if (_inventory is null || benchSlot < 0 || benchSlot >= BenchSlots
                || !TryGetBenchInUse(false, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                SetRejectedStatus("Trên bàn không có gì để lấy.");
                return false;
            }
            // While working, only the output slot may be taken; the grid ingredients stay locked.
            if (bench.IsWorking && benchSlot != BenchOutputSlot)
            {
                SetRejectedStatus("Bàn đang làm dở, chờ xong hoặc dừng rồi hãy lấy lại.");
                return false;
            }
            ItemStack on_bench = bench.Slots[benchSlot];
            if (on_bench.IsEmpty)
            {
                return false;
            }
            ushort maximumStack = WorkstationMaximumStack(on_bench.Item);
            // The out parameter overwrites bench, so the put-back below uses the post-take
            // revision.
            if (!store.TryTake(bench.Origin, bench.Revision, benchSlot, on_bench.Quantity,
                out ItemStack taken, out bench, out WorkstationError error))
            {
                return false;
            }
            if (!_inventories.TryAdd(_actor, _inventory.Revision, taken, maximumStack,
                out InventorySnapshot snapshot, out _))
            {
                // The put-back result is not checked; the method reports the full bag whatever it
                // returns.
                store.TryPut(bench.Origin, bench.Revision, benchSlot, taken, maximumStack,
                    out WorkstationSnapshot restored, out _);
                SetRejectedStatus("Túi đã đầy, không lấy lại được.");
                return false;
            }
            ApplyInventory(snapshot);
            _statusMessage = "Đã lấy về túi.";
            return true;
        }

        /// <summary>
        /// Returns every grid slot's stack to the bag, slot by slot. The output slot is not
        /// touched. A stack that does not fit in the bag is put back on its own slot, so the grid
        /// may stay partly filled.
        /// </summary>
        private void ClearBenchGrid(WorkstationStore store, ref WorkstationSnapshot bench)
        {
            for (int slot = 0; slot < BenchGridSlots; slot++)
            {
                ItemStack leftover = bench.Slots[slot];
                if (leftover.IsEmpty)
                {
                    continue;
                }
                ushort maximumStack = WorkstationMaximumStack(leftover.Item);
                // The bench is refreshed after every successful store call so the next take or
                // put-back passes a current revision.
                if (store.TryTake(bench.Origin, bench.Revision, slot, leftover.Quantity,
                    out ItemStack taken, out WorkstationSnapshot refreshed, out _))
                {
                    bench = refreshed;
                    if (_inventories.TryAdd(_actor, _inventory.Revision, taken, maximumStack,
                        out InventorySnapshot snapshot, out _))
                    {
                        ApplyInventory(snapshot);
                    }
                    else if (store.TryPut(bench.Origin, bench.Revision, slot, taken, maximumStack,
                        out WorkstationSnapshot restored, out _))
                    {
                        // The bags are full: put the leftover back on the board.
                        bench = restored;
                    }
                }
            }
        }

        /// <summary>
        /// Clear the bench and arrange every ingredient the selected recipe
        /// needs. Ingredients are pulled from the player's bag automatically,
        /// so choosing a recipe and hitting <c>Sắp nguyên liệu</c> is a single
        /// action - the player never has to place items one by one first.
        /// Existing leftovers go back to the bag first.
        /// </summary>
        public bool BenchArrange(ContentKey recipeKey)
        {
            // Rejects a missing bag, an unknown or non-crafting recipe, no open bench, and a
            // recipe meant for another station, all with the same message.
            if (_inventory is null
                || !recipeKey.IsValid
                || !_content.TryResolve(recipeKey, out ContentHandle recipeHandle)
                || !_activePack.TryGetCraftingRecipe(recipeHandle, out ResolvedCraftingRecipeDefinition recipe)
                || !TryGetBenchInUse(true, out WorkstationStore store, out WorkstationSnapshot bench)
                || recipe.RequiredStation != bench.Station)
            {
                SetRejectedStatus("Công thức này không làm ở bàn đang mở.");
                return false;
            }
            if (bench.IsWorking)
            {
                SetRejectedStatus("Bàn đang làm dở, chờ xong hoặc dừng rồi hãy xếp lại.");
                return false;
            }
            return ArrangeBench(store, bench, recipe);
        }

        /// <summary>
        /// Clears the grid, then pulls each ingredient's total from the bag. Returns false when the
        /// bag could not cover every ingredient, but keeps whatever it placed.
        /// </summary>
        private bool ArrangeBench(WorkstationStore store, WorkstationSnapshot bench,
            ResolvedCraftingRecipeDefinition recipe)
        {
            // Clearing first lets the recipe start from a clean board; any stack that could not go
            // home is still counted below.
            ClearBenchGrid(store, ref bench);
            bool complete = true;
            foreach (KeyValuePair<ContentHandle, int> ingredient in IngredientTotals(recipe))
            {
                // Only the shortfall is pulled. Example: the recipe needs 5 of an item and 2
                // stayed on the grid because the bag was full, so 3 are requested.
                int needed = ingredient.Value - CountOnBench(bench, ingredient.Key);
                if (needed > 0 && PullFromBag(store, ref bench, ingredient.Key, needed) < needed)
                {
                    complete = false;
                }
            }
            _benchVisualsAt = -10f;
            _statusMessage = complete ? "Đã xếp đủ nguyên liệu lên bàn."
                : "Trong túi chưa đủ nguyên liệu cho món này; đã xếp những gì có.";
            return complete;
        }

        /// <summary>
        /// Pull a chosen ingredient - or the whole haul of it - out of the
        /// bag onto the board.
        /// </summary>
        public bool BenchPull(ContentKey itemKey, int quantity)
        {
            // Unlike BenchPut, a non-positive quantity is rejected here rather than meaning the
            // whole stack.
            if (_inventory is null || quantity <= 0 || !itemKey.IsValid
                || !_content.TryResolve(itemKey, out ContentHandle handle)
                || !TryGetBenchInUse(true, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                SetRejectedStatus("Không đặt được lên bàn này.");
                return false;
            }
            if (bench.IsWorking)
            {
                SetRejectedStatus("Bàn đang làm dở, chờ xong hoặc dừng rồi hãy xếp lại.");
                return false;
            }
            // PullFromBag returns how many items actually moved, which may be fewer than
            // requested.
            int moved = PullFromBag(store, ref bench, handle, quantity);
            if (moved == 0)
            {
                // With nothing moved, the bag count tells the two causes apart: the item is
                // missing from the bag, or the grid has no room.
                SetRejectedStatus(CountInBag(handle) == 0 ? "Trong túi không có món này."
                    : "Mặt bàn đã kín chỗ.");
                return false;
            }
            _statusMessage = "Đã lấy từ túi ra bàn.";
            return true;
        }

        /// <summary>
        /// The craftable recipe at this bench that the board's ingredients make,
        /// or false when the ingredients don't form a whole recipe.
        /// </summary>
        private bool TryMatchBench(WorkstationSnapshot bench, out ResolvedCraftingRecipeDefinition matched)
        {
            // Adds up the quantities per item across all grid slots, so the same item split over
            // several slots counts as one ingredient.
            matched = null;
            Dictionary<ContentHandle, int> held = new();
            // The output slot is excluded, and a short slot list is read only as far as it goes.
            for (int slot = 0; slot < BenchGridSlots && slot < bench.Slots.Count; slot++)
            {
                ItemStack ingredient = bench.Slots[slot];
                if (!ingredient.IsEmpty)
                {
                    held.TryGetValue(ingredient.Item, out int so_far);
                    held[ingredient.Item] = so_far + ingredient.Quantity;
                }
            }
            // An empty grid matches nothing, even a recipe with no ingredients.
            if (held.Count == 0)
            {
                return false;
            }
            foreach (ResolvedCraftingRecipeDefinition candidate in _activePack.CraftingRecipes)
            {
                // Candidates must match the bench's station and list exactly as many ingredient
                // entries as there are distinct items on the grid. Recipes whose result is hidden
                // from players, or that IsekaiMaterialContent reports as superseded, are skipped.
                if (candidate.RequiredStation != bench.Station
                    || candidate.Ingredients.Count != held.Count
                    || BuiltInPlayerHiddenContent.IsHidden(_content.GetDeclaration(candidate.ResultItem).Key)
                    || IsekaiMaterialContent.IsSupersededIn(_content, _content.GetDeclaration(candidate.Recipe).Key))
                {
                    continue;
                }
                bool match = true;
                for (int i = 0; i < candidate.Ingredients.Count && match; i++)
                {
                    // Having more than required still matches. Example: grid holds 3 of A and 2 of
                    // B, and a recipe needing 2 A and 1 B matches.
                    match = held.TryGetValue(candidate.Ingredients[i].Item, out int have)
                        && have >= candidate.Ingredients[i].Quantity;
                }
                // Among matches, the candidate with more ingredient entries wins; on a tie the
                // first one in CraftingRecipes is kept.
                if (match && (matched is null || candidate.Ingredients.Count > matched.Ingredients.Count))
                {
                    matched = candidate;
                }
            }
            return matched is not null;
        }

        /// <summary>
        /// Make the chosen recipe from what the board holds. The player's button
        /// decides how far it goes: <paramref name="quantity"/> pieces and
        /// stop, or until the ingredients run out, which is the
        /// <paramref name="continuous"/> button.
        /// </summary>
        public bool BenchCraft(ContentKey recipeKey, int quantity, bool continuous)
        {
            // A pending creative publication blocks crafting before any other check, and that
            // helper is relied on to set the rejection.
            if (RejectPendingCreativePublication())
            {
                return false;
            }
            if (_inventory is null
                || !recipeKey.IsValid
                || !_content.TryResolve(recipeKey, out ContentHandle recipeHandle)
                || !_activePack.TryGetCraftingRecipe(recipeHandle, out ResolvedCraftingRecipeDefinition recipe)
                || !TryGetBenchInUse(true, out WorkstationStore store, out WorkstationSnapshot bench)
                || recipe.RequiredStation != bench.Station)
            {
                SetRejectedStatus("Công thức này không làm ở bàn đang mở.");
                return false;
            }
            // Both the bench snapshot and the separate _stationWork state must be idle.
            if (bench.IsWorking || _stationWork.IsWorking)
            {
                SetRejectedStatus("Bàn đang làm dở.");
                return false;
            }
            if (!StartBenchPiece(store, ref bench, recipe))
            {
                return false;
            }
            _benchContinuous = continuous;
            // The first piece has already started, so the remaining count excludes it. Example:
            // quantity 3 gives 2; each later piece started by ServiceBenchTable decrements it,
            // ending after the third. Continuous mode ignores the count.
            _benchRemaining = continuous ? 0 : Mathf.Clamp(quantity, 1, 99) - 1;
            // The series state is stored only after the first piece started, so a failed start
            // leaves the previous values untouched.
            _benchContinuousRecipe = recipe.Recipe;
            return true;
        }

        /// <summary>
        /// Seconds one piece of the recipe takes, for display. Returns 0 for an unknown recipe or
        /// one with no valid station.
        /// </summary>
        public float StationSecondsPerPiece(ContentKey recipeKey)
        {
            if (_content is null || _activePack is null || !recipeKey.IsValid
                || !_content.TryResolve(recipeKey, out ContentHandle handle)
                || !_activePack.TryGetCraftingRecipe(handle, out ResolvedCraftingRecipeDefinition recipe)
                || !recipe.RequiredStation.IsValid)
            {
                return 0f;
            }
            // Negative difficulty is treated as zero.
            int difficulty = Math.Max(0, recipe.Difficulty);
            // Holding stations take 8 seconds plus 2 per difficulty point, capped at
            // HoldingBatchMaxSeconds; other stations take 2 plus 1 per point, capped at
            // StationWorkMaxSeconds. Example: difficulty 4 gives 16 or 6 seconds before the caps.
            return HoldingStations.Contains(recipe.RequiredStation)
                ? (float)Math.Min(HoldingBatchMaxSeconds, 8.0 + 2.0 * difficulty)
                : (float)Math.Min(StationWorkMaxSeconds, 2.0 + 1.0 * difficulty);
        }

        /// <summary>
        /// Station work: two seconds plus one per point of difficulty, capped
        /// at the station maximum.
        /// </summary>
        private bool StartBenchWork(WorkstationStore store, WorkstationSnapshot bench,
            ResolvedCraftingRecipeDefinition recipe, bool check = true)
        {
            if (check && !BenchRequirementsMet(recipe))
            {
                return false;
            }
            double seconds = Math.Min(StationWorkMaxSeconds, 2.0 + 1.0 * Math.Max(0, recipe.Difficulty));
            // The store counts in ticks at 20 per second, with at least one tick. Example: 5
            // seconds becomes 100 ticks.
            uint ticks = (uint)Math.Max(1, Math.Round(seconds * 20.0));
            if (!store.TryStart(bench.Origin, bench.Revision, recipe.Recipe, ticks, 1,
                out WorkstationSnapshot started, out WorkstationError error))
            {
                SetRejectedStatus("Chưa bắt đầu được: " + error + ".");
                return false;
            }
            StartStationMotion(recipe.RequiredStation);
            Debug.Log("IXDEZA_BENCH work started recipe=" + _content.GetDeclaration(recipe.Recipe).Key
                + " seconds=" + seconds.ToString("F1"));
            _statusMessage = "Đang làm, mất " + seconds.ToString("F0") + " giây. Rời bàn thì dừng.";
            return true;
        }

        /// <summary>
        /// Carry a bench that was set down still working: stop it when the player
        /// walks away, take its piece when it is done and, while the series goes
        /// on, start the next one. A full bag just ends the series - the product
        /// waits on the bench, and the ingredients go home afterwards.
        /// </summary>
        private void ServiceBenchTable()
        {
            // Only the table bench in use is serviced here; holding stations are skipped.
            if (!_hasUsedStation || HoldingStations.Contains(_usedStationContent))
            {
                return;
            }
            // When the store or the bench is gone, or there is no bag, the series is dropped.
            WorkstationStore store = ActiveWorkstations(false);
            if (store is null || !store.TryGet(_usedStationAddress, out WorkstationSnapshot bench)
                || _inventory is null)
            {
                EndBenchSeries();
                return;
            }

            // Farther than 5.5 units from the bench centre counts as walking away (30.25 is 5.5
            // squared). With no controller, the player never counts as having walked away.
            bool walked_away = controller != null
                && (controller.transform.position - WorkstationWorldCentre(bench.Origin)).sqrMagnitude
                    > 30.25f;
            if (bench.IsWorking)
            {
                // A working bench is left alone unless the player walked off and the stop
                // succeeded.
                if (!walked_away || !store.TryStop(bench.Origin, bench.Revision,
                    out WorkstationSnapshot stopped, out _))
                {
                    return;
                }
                bench = stopped;
                EndBenchSeries();
                StopStationMotion();
                BringBenchHome(store, ref bench);
                if (!_benchHomeBlocked)
                {
                    SetRejectedStatus("Đã dừng làm vì bạn rời bàn. Nguyên liệu đã trở về túi.");
                }
                Debug.Log("IXDEZA_BENCH work cancelled reason=left");
                return;
            }
            // The bench is idle, so any running station motion ends.
            if (_stationWorkMotion != null)
            {
                StopStationMotion();
            }

            // A blocked bench is only re-tried once the bag changes: the full-bag
            // notice stays readable instead of the whole board bouncing off it
            // every frame, and a freed place brings it straight back.
            if (_benchHomeBlocked && _benchHomeBlockedRevision == _inventory.Revision)
            {
                return;
            }
            _benchHomeBlocked = false;
            // A filled output slot means a piece has finished.
            if (!bench.Slots[BenchOutputSlot].IsEmpty)
            {
                // Read before the product is taken, while the series counters still describe this
                // series.
                bool make_again = _benchContinuous || _benchRemaining > 0;
                if (!TryTakeBenchProduct(store, ref bench, out ItemStack made))
                {
                    EndBenchSeries();
                    _benchHomeBlocked = true;
                    _benchHomeBlockedRevision = _inventory.Revision;
                    SetRejectedStatus("Túi đã đầy: món vừa làm còn nằm trên bàn, dọn túi rồi làm tiếp để lấy.");
                    return;
                }
                string made_notice = "Đã làm xong " + made.Quantity + " × "
                    + IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(made.Item).Key, true)
                    + "." + AwardTableMastery(_benchContinuousRecipe, made.Quantity);
                _statusMessage = made_notice;
                // The next piece is resolved from the stored recipe handle, not from what the grid
                // matches.
                if (make_again && _activePack.TryGetCraftingRecipe(_benchContinuousRecipe,
                    out ResolvedCraftingRecipeDefinition recipe))
                {
                    if (StartBenchPiece(store, ref bench, recipe))
                    {
                        if (!_benchContinuous)
                        {
                            // Counts down only in fixed-quantity mode; at zero, the next finished
                            // piece ends the series.
                            _benchRemaining--;
                        }
                        _statusMessage = made_notice;
                        return;
                    }
                    // Keep the reason the series stopped after the made-piece
                    // notice, and clear the red notification.
                    _playerNotification = IxdeZaUiMessage.None;
                    _statusMessage = made_notice + " Dừng: " + _statusMessage;
                }
            }
            // Ingredients left on a board that nothing is cooking - a series that
            // cut short, a combination that never matched - go back to the bag.
            EndBenchSeries();
            // Leftovers stay on the board while BenchBoardInUse is true.
            if (!bench.IsEmpty && !BenchBoardInUse)
            {
                // BringBenchHome may overwrite the status. The earlier message is restored only
                // when everything went home; otherwise the full-bag notice stays.
                string carried = _statusMessage;
                BringBenchHome(store, ref bench);
                if (!_benchHomeBlocked)
                {
                    _statusMessage = carried;
                }
            }
        }

        /// <summary>
        /// Resets the series so no further piece starts; it does not stop work already running.
        /// </summary>
        private void EndBenchSeries()
        {
            _benchContinuous = false;
            _benchRemaining = 0;
        }

        /// <summary>
        /// Stops the player's working bench and sends its contents home. Returns false when no
        /// bench is open, it is idle, or the store refused the stop.
        /// </summary>
        private bool TryStopBenchInUse()
        {
            if (!TryGetBenchInUse(false, out WorkstationStore store, out WorkstationSnapshot bench)
                || !bench.IsWorking
                || !store.TryStop(bench.Origin, bench.Revision, out WorkstationSnapshot stopped, out _))
            {
                return false;
            }
            bench = stopped;
            EndBenchSeries();
            StopStationMotion();
            BringBenchHome(store, ref bench);
            if (!_benchHomeBlocked)
            {
                // Only when nothing stayed behind; otherwise BringBenchHome's full-bag notice
                // stays.
                SetRejectedStatus("Đã dừng làm. Nguyên liệu đã trở về túi.");
            }
            return true;
        }

        /// <summary>
        /// What the table in front of the player should show when the bench menu opens: the items on its
        /// ten places, their recipe when they match one, and whether it is still working. Returns false
        /// when the place the menu was opened from is not a craft table.
        /// </summary>
        public bool TryDescribeBenchTable(
            ContentKey stationKey,
            ContentKey[] slotItems,
            int[] slotQuantities,
            out ContentKey matchedRecipe,
            out bool working,
            out float progress,
            out bool continuous)
        {
            matchedRecipe = default;
            working = false;
            progress = 0f;
            continuous = false;
            // The caller supplies the arrays, and both must have at least BenchSlots entries.
            if (slotItems is null || slotQuantities is null || slotItems.Length < BenchSlots
                || slotQuantities.Length < BenchSlots)
            {
                throw new ArgumentException("The bench table has ten places.");
            }
            // Every entry is cleared first, so empty slots and early returns leave blank output.
            for (int i = 0; i < BenchSlots; i++)
            {
                slotItems[i] = default;
                slotQuantities[i] = 0;
            }
            // Spell casting has no crafting UI.
            if (_selectedGameplayMode == WorldGameplayMode.SpellCasting || !IsBenchTableStation(stationKey)
                || !_hasUsedStation || _content.GetDeclaration(_usedStationContent).Key != stationKey)
            {
                return false;
            }
            // The matching table with no bench in the store still counts as a table, described as
            // empty and idle.
            if (!TryGetBenchInUse(false, out WorkstationStore store, out WorkstationSnapshot bench))
            {
                return true;
            }
            for (int slot = 0; slot < BenchSlots && slot < bench.Slots.Count; slot++)
            {
                ItemStack item = bench.Slots[slot];
                if (item.IsEmpty)
                {
                    continue;
                }
                slotItems[slot] = _content.GetDeclaration(item.Item).Key;
                slotQuantities[slot] = item.Quantity;
            }
            working = bench.IsWorking;
            // Fraction of the current piece done. Example: 40 of 100 ticks gives 0.4. It stays 0
            // when the batch length is zero.
            progress = bench.IsWorking && bench.BatchTicks > 0
                ? (float)bench.ProgressTicks / bench.BatchTicks
                : 0f;
            continuous = _benchContinuous;
            // While working, the running recipe is reported; when idle, whatever the grid
            // currently matches.
            if (bench.IsWorking)
            {
                matchedRecipe = _content.GetDeclaration(bench.Recipe).Key;
            }
            else if (TryMatchBench(bench, out ResolvedCraftingRecipeDefinition recipe))
            {
                matchedRecipe = _content.GetDeclaration(recipe.Recipe).Key;
            }
            return true;
        }

        /// <summary>
        /// The heights of the table top under a grid of places, measured once from the bench model.
        /// The most common height is the board. A table without a readable model is a flat block top.
        /// </summary>
        private BenchSurface SurfaceOfBench(VoxelAddress origin)
        {
            // Only measured surfaces are cached, so a table whose model was unreadable is measured
            // again on the next call.
            if (_benchSurfaces.TryGetValue(origin, out BenchSurface known))
            {
                return known;
            }
            BenchSurface surface = new BenchSurface();
            Vector3 centre = WorkstationWorldCentre(origin);
            GameObject model = environment != null
                ? environment.GetVoxelGameObject(new Vector3d(centre.x, centre.y, centre.z))
                : null;
            // MinValue marks samples that no triangle has reached yet.
            for (int i = 0; i < surface.Heights.Length; i++)
            {
                surface.Heights[i] = float.MinValue;
            }
            bool covered = false;
            if (model != null)
            {
                foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>())
                {
                    Mesh mesh = filter.sharedMesh;
                    // Meshes without readable data and the selection highlight mesh are left out
                    // of the measurement.
                    if (mesh == null || !mesh.isReadable || filter.TryGetComponent<VoxelHighlight>(out _))
                    {
                        continue;
                    }
                    Vector3[] vertices = mesh.vertices;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        // Vertices are moved to world space and then made relative to the bench
                        // centre, the space the grid samples use.
                        vertices[v] = filter.transform.TransformPoint(vertices[v]) - centre;
                    }
                    int[] triangles = mesh.triangles;
                    // Each group of three indices is one triangle; a trailing partial group is
                    // ignored.
                    for (int t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        covered |= RaiseSurface(surface.Heights, vertices[triangles[t]],
                            vertices[triangles[t + 1]], vertices[triangles[t + 2]]);
                    }
                }
            }
            // When no triangle covered any sample, the whole grid gets a flat height of 0.5 and
            // Measured stays false.
            if (!covered)
            {
                for (int i = 0; i < surface.Heights.Length; i++)
                {
                    surface.Heights[i] = 0.5f;
                }
                return surface;
            }
            // Finds the most common height, bucketed by rounding height times SpellAimReach, and
            // takes it as the board height.
            Dictionary<int, int> levels = new();
            int most = 0;
            for (int i = 0; i < surface.Heights.Length; i++)
            {
                if (surface.Heights[i] == float.MinValue)
                {
                    surface.Heights[i] = -0.5f;
                    continue;
                }
                // Samples that lie within one bucket count as the same level.
                int level = Mathf.RoundToInt(surface.Heights[i] * SpellAimReach);
                levels.TryGetValue(level, out int count);
                levels[level] = ++count;
                // The first sample to raise the top count sets Board, so on a tie the earlier
                // level keeps it.
                if (count > most)
                {
                    most = count;
                    surface.Board = surface.Heights[i];
                }
            }
            // Uncovered samples were set to -0.5 above, before the surface is cached.
            surface.Measured = true;
            _benchSurfaces.Add(origin, surface);
            return surface;
        }

        /// <summary>
        /// Raises every grid sample under a triangle, seen from above, to the triangle's height
        /// there, and reports whether any sample was inside.
        /// </summary>
        private static bool RaiseSurface(float[] heights, Vector3 a, Vector3 b, Vector3 c)
        {
            // Twice the signed area of the triangle projected onto the xz plane. Triangles with
            // almost no area there, such as vertical walls, are skipped.
            float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                return false;
            }
            // Converts the triangle's bounds to sample indices with (coord + 0.5) * 32, clamped to
            // 0..32. Example: x from -0.1 to 0.2 gives 13..22.
            int x0 = Mathf.Max(0, Mathf.CeilToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) + 0.5f) * 32f));
            int x1 = Mathf.Min(32, Mathf.FloorToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) + 0.5f) * 32f));
            int z0 = Mathf.Max(0, Mathf.CeilToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) + 0.5f) * 32f));
            int z1 = Mathf.Min(32, Mathf.FloorToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) + 0.5f) * 32f));
            bool covered = false;
            for (int gz = z0; gz <= z1; gz++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    float x = BenchSurface.Position(gx);
                    float z = BenchSurface.Position(gz);
                    float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / denominator;
                    float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / denominator;
                    float wc = 1f - wa - wb;
                    // Barycentric weights; a small negative tolerance keeps samples lying exactly
                    // on an edge.
                    if (wa < -0.0001f || wb < -0.0001f || wc < -0.0001f)
                    {
                        continue;
                    }
                    // Row-major index with BenchSurfaceSamples samples per row.
                    int index = gz * BenchSurfaceSamples + gx;
                    float height = wa * a.y + wb * b.y + wc * c.y;
                    // The highest triangle wins, so a table top beats its underside and legs.
                    if (height > heights[index])
                    {
                        heights[index] = height;
                    }
                    covered = true;
                }
            }
            return covered;
        }

        /// <summary>
        /// A spot is taken when any other occupied slot has a remembered position within about 0.17
        /// units in the xz plane; height is ignored.
        /// </summary>
        private bool IsBenchSpotClear(WorkstationSnapshot bench, int slot, Vector3 spot)
        {
            for (int other = 0; other < bench.Slots.Count; other++)
            {
                if (other == slot || bench.Slots[other].IsEmpty
                    || !_benchSpots.TryGetValue((bench.Origin, other), out Vector3 placed))
                {
                    continue;
                }
                float dx = placed.x - spot.x;
                float dz = placed.z - spot.z;
                // 0.028900001 is 0.17 squared, compared against the squared distance.
                if (dx * dx + dz * dz < 0.028900001f)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The spot on the table nearest the one wanted that is still open, staying on the table when
        /// one exists at all - falling off the edge is the last resort, not the answer to a full slice.
        /// </summary>
        private Vector3 NearestFreeBenchSpot(WorkstationSnapshot bench, int slot, Vector3 wanted)
        {
            BenchSurface surface = SurfaceOfBench(bench.Origin);
            // The wanted spot is first pulled inside ±0.425 on both axes.
            wanted.x = Mathf.Clamp(wanted.x, -0.425f, 0.425f);
            wanted.z = Mathf.Clamp(wanted.z, -0.425f, 0.425f);
            // The wanted spot is used as is only when it lies on the table and is clear.
            if (surface.Footprint(wanted.x, wanted.z, out float wanted_height, out bool on_table)
                && on_table && IsBenchSpotClear(bench, slot, wanted))
            {
                return new Vector3(wanted.x, wanted_height, wanted.z);
            }
            // Two searches run together: the nearest clear sample on the table, and the nearest
            // clear sample anywhere Footprint accepts.
            Vector3 on = default, anywhere = default;
            float best_on = float.MaxValue, best_any = float.MaxValue;
            for (int gz = 0; gz < BenchSurfaceSamples; gz++)
            {
                for (int gx = 0; gx < BenchSurfaceSamples; gx++)
                {
                    float x = BenchSurface.Position(gx), z = BenchSurface.Position(gz);
                    if (!surface.Footprint(x, z, out float height, out bool table))
                    {
                        continue;
                    }
                    float distance = (x - wanted.x) * (x - wanted.x) + (z - wanted.z) * (z - wanted.z);
                    // A sample that cannot beat either best distance is skipped before the more
                    // costly clearance check.
                    if ((!table || distance >= best_on) && (table || distance >= best_any))
                    {
                        continue;
                    }
                    Vector3 spot = new Vector3(x, height, z);
                    if (!IsBenchSpotClear(bench, slot, spot))
                    {
                        continue;
                    }
                    if (table && distance < best_on)
                    {
                        best_on = distance;
                        on = spot;
                    }
                    if (distance < best_any)
                    {
                        best_any = distance;
                        anywhere = spot;
                    }
                }
            }
            // Prefers an on-table spot, then any footprint spot. If every sample was taken, it
            // falls back to the wanted point at board height.
            return best_on < float.MaxValue ? on
                : best_any < float.MaxValue ? anywhere
                : new Vector3(wanted.x, surface.Board, wanted.z);
        }

        /// <summary>
        /// Each slot's position is remembered per bench, so items do not move between frames once
        /// placed.
        /// </summary>
        private Vector3 BenchSpot(WorkstationSnapshot bench, int slot)
        {
            if (_benchSpots.TryGetValue((bench.Origin, slot), out Vector3 spot))
            {
                return spot;
            }
            Vector3 wanted = Vector3.zero;
            // Grid slots start on the side facing the player, at BenchDefaultSpotDistance from the
            // centre. The output slot, or a player standing right on the centre, starts at the
            // middle.
            if (slot < BenchGridSlots && controller != null)
            {
                Vector3 toward = controller.transform.position - WorkstationWorldCentre(bench.Origin);
                toward.y = 0f;
                if (toward.sqrMagnitude > 1e-4f)
                {
                    wanted = toward.normalized * BenchDefaultSpotDistance;
                }
            }
            spot = NearestFreeBenchSpot(bench, slot, wanted);
            // Spots on an unmeasured surface are not remembered, so they are worked out again once
            // the model can be read.
            if (SurfaceOfBench(bench.Origin).Measured)
            {
                _benchSpots[(bench.Origin, slot)] = spot;
            }
            return spot;
        }
    }
}
