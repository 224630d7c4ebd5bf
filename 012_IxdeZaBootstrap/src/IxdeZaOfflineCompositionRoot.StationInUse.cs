using System;
using System.Collections.Generic;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private void ReleaseWorkstation(
            WorkstationStore store,
            WorkstationSnapshot station,
            string droppedMessage = null)
        {
            // Stop first, and carry the stopped record forward so the loop below reads what it now holds.
            if (station.IsWorking && store.TryStop(station.Origin, station.Revision, out WorkstationSnapshot stopped, out _))
            {
                station = stopped;
            }

            Vector3 dropAt = WorkstationWorldCentre(station.Origin);
            int released = 0;
            int kept = 0;
            for (int slot = 0; slot < station.Slots.Count; slot++)
            {
                ItemStack held = station.Slots[slot];
                if (held.IsEmpty)
                {
                    continue;
                }

                if (!store.TryTake(station.Origin, station.Revision, slot, held.Quantity, out ItemStack taken, out WorkstationSnapshot afterTake, out _))
                {
                    // Could not be taken out, so it stays in the record.
                    kept++;
                    continue;
                }

                // Every store call takes the revision from the result of the call before it, so
                // the record is carried forward after each take and each put.
                station = afterTake;

                // Put on the ground rather than destroyed. A workstation is a building with contents;
                // breaking one must never take what was left on it.
                bool onGround = false;
                EntityId item = default;
                try
                {
                    // onGround is set only once both allocation and spawn have returned. A failure
                    // in either goes to the catch, and that stack is not counted as released.
                    item = _entityIds.Allocate();
                    _drops.Spawn(item, taken, station.Origin);
                    onGround = true;
                }
                catch (InvalidOperationException)
                {
                    // No drop could be made: hand it to the bag, or failing that put it back into the record.
                    if (_inventory != null
                        && _itemCatalog.TryGet(taken.Item, out ItemCatalogEntry free)
                        && _inventories.TryAdd(_actor, _inventory.Revision, taken, free.MaximumStack, out InventorySnapshot received, out _))
                    {
                        ApplyInventory(received);
                    }
                    else
                    {
                        // Counted as kept whether or not the put back below succeeds, so any
                        // failure here keeps the record from being removed.
                        kept++;
                        // The stack's maximum, or its own size when the item is not in the catalog.
                        ushort stackMax = _itemCatalog.TryGet(taken.Item, out ItemCatalogEntry one)
                            ? one.MaximumStack
                            : taken.Quantity;
                        if (store.TryPut(station.Origin, station.Revision, slot, taken,
                                stackMax, out WorkstationSnapshot back, out WorkstationError backError))
                        {
                            station = back;
                        }
                        else
                        {
                            Debug.LogError("IXDEZA_WORKSTATION could not keep a thing it could not release: "
                                           + backError);
                        }
                    }
                }

                if (onGround)
                {
                    try
                    {
                        // A failed view does not undo the drop. The stack is already on the ground
                        // and still counts as released.
                        SpawnDropView(item, dropAt);
                    }
                    catch (InvalidOperationException error)
                    {
                        Debug.LogWarning("IXDEZA_WORKSTATION drop view failed: " + error.Message);
                    }

                    released++;
                }
            }

            // Only forget the record once every thing on it found a place. Removing it while things
            // remain in it would lose them silently; a kept-in station is at least recoverable.
            if (kept == 0
                && store.TryRemove(station.Origin, station.Revision, out _, out _)
                && _hasUsedStation
                && _usedStationAddress.Equals(station.Origin))
            {
                // The remembered station is forgotten only when the removal succeeded and the
                // removed record is the remembered one.
                _hasUsedStation = false;
            }

            Debug.Log("IXDEZA_WORKSTATION released stacks=" + released + " kept=" + kept);
            if (released > 0)
            {
                // Says what actually happened.
                _statusMessage = droppedMessage
                    ?? "Bàn đã bị dỡ, những thứ để trong đó rơi ra tại chỗ.";
            }
        }

        /// <summary>World position for an address: its block's centre, the same convention the drops use.</summary>
        private static Vector3 WorkstationWorldCentre(VoxelAddress origin)
        {
            // Chunks are 16 blocks on a side.
            int local = origin.LocalIndex;
            // LocalIndex runs x fastest, then z, then y, 16 of each. For index 300 in chunk (1, 0,
            // 2): x = 16 + 12 = 28, z = 32 + 2 = 34, y = 0 + 1 = 1, so the centre is (28.5, 1.5,
            // 34.5).
            int x = origin.Chunk.X * 16 + local % 16;
            int z = origin.Chunk.Z * 16 + (local / 16) % 16;
            int y = origin.Chunk.Y * 16 + local / (16 * 16);
            return new Vector3(x + 0.5f, y + 0.5f, z + 0.5f);
        }

        private bool TryResolveStationInUse(ContentHandle station, out VoxelAddress origin)
        {
            origin = default;

            // The station already in use is remembered, not searched for, while it is still there
            // and within reach.
            if (_hasUsedStation
                && _usedStationContent == station
                && VoxelCallers.TryRead(_usedStationAddress, out VoxelValue remembered)
                && !remembered.IsEmpty
                && remembered.Content == station
                && controller != null
                && (controller.transform.position - WorkstationWorldCentre(_usedStationAddress)).sqrMagnitude <= 6 * 6)
            {
                // The shortcut needs the same content still at the remembered address and the
                // player within 6 blocks, compared squared against 36. It does not need
                // environment.
                origin = _usedStationAddress;
                return true;
            }

            // Otherwise the nearest one wins, searched in a box around the player.
            if (controller == null || environment == null)
            {
                return false;
            }

            Vector3 position = controller.transform.position;
            int cx = Mathf.FloorToInt(position.x);
            int cy = Mathf.FloorToInt(position.y);
            int cz = Mathf.FloorToInt(position.z);
            const int horizontal = 5;
            const int vertical = 3;
            float best = float.MaxValue;
            // The box is 11 × 7 × 11 blocks, 847 reads. Because the comparison is strict, a tie
            // keeps the first candidate found, with the lowest y, then z, then x.
            for (int y = cy - vertical; y <= cy + vertical; y++)
            {
                for (int z = cz - horizontal; z <= cz + horizontal; z++)
                {
                    for (int x = cx - horizontal; x <= cx + horizontal; x++)
                    {
                        VoxelAddress candidate = StructureWorldAddress(x, y, z);
                        if (!VoxelCallers.TryRead(candidate, out VoxelValue value) || value.IsEmpty || value.Content != station)
                        {
                            continue;
                        }

                        float distance = (position
                            - new Vector3(x + 0.5f, y + 0.5f, z + 0.5f)).sqrMagnitude;
                        if (distance < best)
                        {
                            best = distance;
                            origin = candidate;
                        }
                    }
                }
            }

            // best stays at MaxValue only when no matching block was found. In that case origin is
            // still default.
            return best < float.MaxValue;
        }

        private void NoteStationUsed(VoxelAddress address, ContentHandle content)
        {
            // Moving on to a different bench ends the series of the one before it.
            if (!_hasUsedStation || !_usedStationAddress.Equals(address))
            {
                // Runs on the first use, and whenever the address changes. It does not run when
                // the same bench is used again.
                EndBenchSeries();
            }

            _benchHomeBlocked = false;
            ForgetBenchSurface(address);

            _usedStationAddress = address;
            _usedStationContent = content;

            // Remember the dimension with the station.
            _usedStationDimension = ActiveDimension;
            _hasUsedStation = true;
        }

        /// <summary>
        /// The largest stack of <paramref name="item"/> the item catalog allows, or 0 when the item
        /// is not registered.
        /// </summary>
        ushort WorkstationMaximumStack(ContentHandle item)
        {
            // This is also 0 when there is no catalog. Callers treat 0 as "not allowed".
            return _itemCatalog != null && _itemCatalog.TryGet(item, out ItemCatalogEntry entry)
                ? entry.MaximumStack
                : (ushort)0;
        }

        private bool TryLoadHoldingStation(ContentHandle recipeHandle, ResolvedCraftingRecipeDefinition recipe, int batches)
        {
            // Out-of-range counts are clamped rather than refused: 0 becomes 1 and 150 becomes 99.
            batches = Mathf.Clamp(batches, 1, 99);

            // The bench works on its own over the batch's length, and the player collects what it
            // produced. A creative world does not use it.
            if (_selectedGameplayMode == WorldGameplayMode.Creative)
            {
                SetRejectedStatus("Chế độ Sáng tạo không dùng bàn giữ đồ.");
                return false;
            }

            // The station the recipe asks for must be one the player stands at.
            if (!TryResolveStationInUse(recipe.RequiredStation, out VoxelAddress address)
                || !TryFindNearStation(recipe.RequiredStation, out float distance))
            {
                SetRejectedStatus(
                    "Không thể bỏ nguyên liệu vào: hãy đứng gần bàn và mở nó ra (chuột phải).");
                return false;
            }

            CraftingTransactionResult ready = _craftingAuthority.CheckRequirements(
                recipeHandle,
                default,
                0,
                recipe.RequiredStation,
                1,
                distance,
                null);
            if (!ready.IsAccepted)
            {
                SetRejectedStatus("Không thể chế tạo: " + ready.Message);
                return false;
            }

            WorkstationStore store = ActiveWorkstations(true);
            if (store == null)
            {
                SetRejectedStatus("Thế giới này chưa hỗ trợ bàn giữ đồ.");
                return false;
            }

            // A bench with no record yet is registered on first use, while there is room for another.
            bool madeNow = false;
            // A record registered here must be removed again on every refusal below, so a failed
            // load leaves the store as it found it. madeNow tracks this.
            if (!store.TryGet(address, out WorkstationSnapshot station))
            {
                WorkstationError msg = default;
                if (!HasRoomForWorkstation
                    || !store.TryRegister(address, recipe.RequiredStation,
                        6, out station, out msg))
                {
                    SetRejectedStatus($"Không thể dùng bàn này: {msg}.");
                    return false;
                }

                madeNow = true;
            }

            if (station.IsWorking)
            {
                if (madeNow)
                {
                    store.TryRemove(address, station.Revision, out _, out _);
                }

                SetRejectedStatus(
                    station.Recipe == recipeHandle
                        ? "Bàn đang làm món này. Chờ xong hoặc bấm dừng rồi hãy bỏ thêm."
                        : "Bàn đang làm một món khác. Chờ xong hoặc bấm dừng trước.");
                return false;
            }

            // What the batches are made of, gathered before anything is moved: the totals the bag
            // gives up, and the same split into stacks no larger than the item's maximum.
            List<ItemStack> required = new List<ItemStack>(recipe.Ingredients.Count);
            List<ItemStack> chargeStacks = new List<ItemStack>(recipe.Ingredients.Count);
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                ResolvedCraftingIngredient ingredient = recipe.Ingredients[i];
                int wanted = ingredient.Quantity * batches;
                ushort stackMaximum = WorkstationMaximumStack(ingredient.Item);
                // At most 99 batches, but a stack quantity is a ushort, so a total past 65535 is
                // refused. A maximum of 0 is refused as well, because the split below subtracts it
                // and would never finish.
                if (wanted > 65535 || stackMaximum == 0)
                {
                    if (madeNow)
                    {
                        store.TryRemove(address, station.Revision, out _, out _);
                    }
                    SetRejectedStatus("Số mẻ quá lớn cho bàn này.");
                    return false;
                }

                required.Add(new ItemStack(ingredient.Item, (ushort)wanted));
                int left = wanted;
                // For example, 250 wanted at a maximum of 64 splits into 64, 64, 64 and 58.
                while (left > 0)
                {
                    chargeStacks.Add(new ItemStack(ingredient.Item, (ushort)Math.Min(left, stackMaximum)));
                    left -= stackMaximum;
                }
            }

            // Asked first without moving anything, so a bench that cannot take it all costs the bag nothing.
            if (!store.TryDeposit(address, station.Revision, chargeStacks, WorkstationMaximumStack, true, out _, out _))
            {
                if (madeNow)
                {
                    store.TryRemove(address, station.Revision, out _, out _);
                }
                SetRejectedStatus("Bàn không đủ chỗ cho " + batches + " mẻ. Hãy lấy bớt đồ trong bàn ra hoặc giảm số mẻ.");
                return false;
            }

            // Taken from the bag first. If the deposit then refuses, the materials go back; taking
            // them away without depositing them destroys them for something that was not done.
            if (!_inventories.TryExchange(
                    _actor,
                    _inventory.Revision,
                    required,
                    ItemStack.Empty,
                    0,
                    out InventorySnapshot held,
                    out InventoryMutationError takeError))
            {
                if (madeNow)
                {
                    store.TryRemove(address, station.Revision, out _, out _);
                }
                SetRejectedStatus(takeError == InventoryMutationError.InsufficientItems
                    ? "Trong túi không đủ nguyên liệu cho " + batches + " mẻ."
                    : $"Không lấy được nguyên liệu khỏi túi: {takeError}.");
                return false;
            }
            ApplyInventory(held);

            // The real deposit uses the revision from the first lookup or registration. The dry
            // run did not change it.
            if (!store.TryDeposit(address, station.Revision, chargeStacks, WorkstationMaximumStack, false,
                    out station, out WorkstationError depositError))
            {
                // Each total is handed back as one stack under its item's own maximum.
                for (int i = 0; i < required.Count; i++)
                {
                    if (_inventories.TryAdd(_actor, _inventory.Revision, required[i],
                            WorkstationMaximumStack(required[i].Item), out InventorySnapshot back, out _))
                    {
                        ApplyInventory(back);
                    }
                }
                SetRejectedStatus($"Không bỏ được nguyên liệu vào bàn: {depositError}.");
                return false;
            }

            // How long one batch takes, from the recipe's difficulty, capped.
            double batchSeconds = Math.Min(
                HoldingBatchMaxSeconds,
                8 + 2 * Math.Max(0, recipe.Difficulty));
            // At 20 ticks a second, difficulty 3 gives 8 + 6 = 14 seconds, which is 280 ticks,
            // unless the cap is lower. A negative difficulty counts as 0, and the result is never
            // below one tick.
            uint batchTicks = (uint)Math.Max(1, Math.Round(batchSeconds * 20.0));

            // The new record is discarded. If starting fails, the materials stay deposited and a
            // record made just now is not removed, which matches the message.
            if (!store.TryStart(address, station.Revision, recipeHandle, batchTicks, (ushort)batches, out WorkstationSnapshot _, out WorkstationError error))
            {
                SetRejectedStatus($"Nguyên liệu đã ở trong bàn nhưng chưa bắt đầu được: {error}.");
                return false;
            }

            // Remember the bench, so the next look-up finds this one.
            NoteStationUsed(address, recipe.RequiredStation);

            // And the player senses it.
            StartStationMotion(recipe.RequiredStation);

            Debug.Log(
                "IXDEZA_WORKSTATION loaded recipe="
                + _content.GetDeclaration(recipeHandle).Key
                + " batches=" + batches
                + " batchTicks=" + batchTicks);
            // F0 rounds the seconds for display only. batchTicks is already fixed.
            return CompleteAcceptedAction("Đã bỏ nguyên liệu cho " + batches + " mẻ vào bàn, mỗi mẻ "
                + batchSeconds.ToString("F0")
                + " giây. Bàn tự làm, bạn có thể đi làm việc khác rồi quay lại lấy.");
        }

        private bool TryGetStationInUse(out WorkstationStore store, out WorkstationSnapshot station)
        {
            station = null;
            // Nothing remembered means no store is asked for at all.
            store = _hasUsedStation ? ActiveWorkstations(false) : null;
            return store != null && store.TryGet(_usedStationAddress, out station);
        }

        /// <summary>
        /// Move what the bench in use holds into the bag, leaving the ingredients of a running recipe
        /// where they are.
        /// </summary>
        public bool CollectFromStationInUse()
        {
            if (!IsReady || _inventory == null || !TryGetStationInUse(out WorkstationStore store, out WorkstationSnapshot station))
            {
                SetRejectedStatus("Bàn này không giữ gì để lấy.");
                return false;
            }

            // While the bench works, the ingredients of its recipe stay in it.
            HashSet<ContentHandle> consumed = null;
            // If the recipe cannot be found, nothing is held back and every slot may be collected.
            if (station.IsWorking && _activePack.TryGetCraftingRecipe(station.Recipe, out ResolvedCraftingRecipeDefinition recipe))
            {
                consumed = new HashSet<ContentHandle>();
                for (int i = 0; i < recipe.Ingredients.Count; i++)
                {
                    consumed.Add(recipe.Ingredients[i].Item);
                }
            }

            // Collect slot by slot into the bag: an item joins its existing stack there, or
            // takes an empty slot.
            int collected = 0;
            bool blocked = false;
            for (int slot = 0; slot < station.Slots.Count && !blocked; slot++)
            {
                ItemStack slotted = station.Slots[slot];
                if (slotted.IsEmpty)
                {
                    continue;
                }

                // Held back by item, so an item that is both an ingredient and produced by the
                // running recipe stays in the bench too.
                if (consumed != null && consumed.Contains(slotted.Item))
                {
                    continue;
                }

                // The out parameter replaces station, so later takes and puts use the current
                // revision.
                if (!store.TryTake(station.Origin, station.Revision, slot, slotted.Quantity, out ItemStack taken, out station, out _))
                {
                    break;
                }

                if (_inventories.TryAdd(_actor, _inventory.Revision, taken, WorkstationMaximumStack(taken.Item),
                        out InventorySnapshot received, out _))
                {
                    ApplyInventory(received);
                    collected += taken.Quantity;
                }
                else
                {
                    // The refused stack goes back into the slot it came from, and collection stops
                    // there. Slots after it are not tried.
                    store.TryPut(station.Origin, station.Revision, slot, taken,
                        WorkstationMaximumStack(taken.Item), out station, out _);
                    blocked = true;
                }
            }

            // collected counts items, not stacks. Zero means either a full bag at the first slot
            // or nothing collectable.
            if (collected == 0)
            {
                SetRejectedStatus(blocked ? "Túi đã đầy, không lấy thêm được." : "Chưa có gì làm xong để lấy.");
                return false;
            }

            return CompleteAcceptedAction("Đã lấy " + collected + " món từ bàn." + ((blocked)
                ? " Túi đầy nên còn lại vẫn nằm trong bàn."
                : string.Empty));
        }

        /// <summary>
        /// Stop the bench in use. What it holds stays in it, to be collected.
        /// </summary>
        private bool TryStopStationInUse()
        {
            if (!TryGetStationInUse(out WorkstationStore store, out WorkstationSnapshot station) || !station.IsWorking)
            {
                return false;
            }

            // Motion stops only after the store has agreed to stop.
            if (!store.TryStop(station.Origin, station.Revision, out _, out _))
            {
                return false;
            }

            StopStationMotion();
            SetRejectedStatus("Đã dừng bàn. Nguyên liệu chưa dùng vẫn nằm trong bàn, bấm Lấy để lấy lại.");
            return true;
        }

        /// <summary>
        /// The state of the bench in use, for the holding panel. True only while the bench in use is
        /// the station named by <paramref name="stationKey"/>.
        /// </summary>
        public bool TryDescribeStationInUse(
            ContentKey stationKey,
            out bool working,
            out float progress,
            out int batchesLeft,
            out int secondsLeft,
            out string held,
            out int collectable)
        {
            // Every out value is set before any check, so a false return still leaves them
            // defined.
            working = false;
            progress = 0f;
            batchesLeft = 0;
            secondsLeft = 0;
            held = string.Empty;
            collectable = 0;

            if (!IsHoldingStation(stationKey)
                || !TryGetStationInUse(out WorkstationStore store, out WorkstationSnapshot station)
                || _content.GetDeclaration(station.Station).Key != stationKey)
            {
                return false;
            }

            HashSet<ContentHandle> consumed = null;

            if (station.IsWorking)
            {
                working = true;
                // This is the fraction of the current batch only, and it is 0 when BatchTicks is
                // 0.
                progress = station.BatchTicks == 0
                    ? 0f
                    : (float)station.ProgressTicks / station.BatchTicks;
                batchesLeft = station.BatchesQueued;

                // The rest of this batch plus every batch still queued, at 20 ticks a second.
                long remaining = station.BatchTicks * (long)station.BatchesQueued - station.ProgressTicks;
                // The long factor keeps the product from wrapping. Ceiling makes any partial
                // second show as one: 280 ticks × 3 queued − 100 done = 740 ticks, which is 37
                // seconds.
                secondsLeft = (int)Math.Ceiling(remaining / 20.0);


                if (_activePack.TryGetCraftingRecipe(station.Recipe, out ResolvedCraftingRecipeDefinition recipe))
                {
                    consumed = new HashSet<ContentHandle>();
                    for (int i = 0; i < recipe.Ingredients.Count; i++)
                    {
                        consumed.Add(recipe.Ingredients[i].Item);
                    }
                }
            }

            System.Text.StringBuilder notes = new System.Text.StringBuilder();
            for (int i = 0; i < station.Slots.Count; i++)
            {
                ItemStack slotted = station.Slots[i];
                if (slotted.IsEmpty)
                {
                    continue;
                }

                // collectable leaves out held-back ingredients, but held still lists every
                // non-empty slot.
                bool keep = consumed != null && consumed.Contains(slotted.Item);
                if (!keep)
                {
                    collectable += slotted.Quantity;
                }

                if (notes.Length > 0)
                {
                    notes.Append(", ");
                }

                notes.Append(slotted.Quantity)
                    .Append(" × ")
                    .Append(IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(slotted.Item).Key, true));
            }

            held = notes.ToString();
            return true;
        }

        /// <summary>
        /// A short line on whether anything is worked on without the player: how many crafters, and how
        /// long until the soonest one finishes. Empty when nothing is.
        /// </summary>
        public string HoldingStationsSummary()
        {
            int crafting = 0;
            long soonest = long.MaxValue;

            foreach (WorkstationStore store in _workstations.Values)
            {
                // Empty stores are skipped before CaptureAll is called.
                if (store.Count == 0)
                {
                    continue;
                }

                IReadOnlyList<WorkstationSnapshot> all = store.CaptureAll();
                for (int i = 0; i < all.Count; i++)
                {
                    WorkstationSnapshot station = all[i];
                    if (!station.IsWorking || !HoldingStations.Contains(station.Station))
                    {
                        continue;
                    }

                    crafting++;
                    // This is the time until the whole queue of a bench finishes, not its current
                    // batch. soonest is the smallest of these across all working holding benches.
                    long remaining = station.BatchTicks * (long)station.BatchesQueued - station.ProgressTicks;
                    if (remaining < soonest)
                    {
                        soonest = remaining;
                    }
                }
            }

            if (crafting == 0)
            {
                return string.Empty;
            }

            // soonest is set whenever crafting is above zero, so MaxValue never reaches this line.
            int seconds = (int)Math.Ceiling(soonest / 20.0);
            string path = crafting == 1
                ? "Bàn đang tự làm · còn " + seconds + " giây"
                : crafting + " bàn đang tự làm · bàn xong sớm nhất còn " + seconds + " giây";
            return path;
        }

        /// <summary>
        /// The Vietnamese name of a dimension of the built-in pack. Any other is shown as the pack
        /// named it.
        /// </summary>
        private string WorldPlaceName(ContentKey dimension, string declaredName)
        {
            // Only the built-in Yggdrasil pack gets these names. Every other pack shows its
            // declared name unchanged.
            if (_selectedPack != IxdeZaBuiltInPack.Yggdrasil)
            {
                return declaredName;
            }

            if (dimension == BuiltInWorldPackIds.GroundDimension)
            {
                return "Thung lũng Bến Giới";
            }

            return dimension == BuiltInWorldPackIds.FloatingIslandsDimension
                ? "Vương quốc Thượng Khung"
                : declaredName;
        }

        private string DescribeNextStep(bool vietnamese)
        {
            // The hero's trial comes first.
            string trial = DescribeHeroTrialStep();
            if (trial != null)
            {
                return trial;
            }

            // The boss and demon routes are described only in Vietnamese.
            string boss = vietnamese ? DescribeBossStep() : null;
            if (boss != null)
            {
                return boss;
            }

            string demons = vietnamese ? DescribeDemonRouteStep() : null;
            if (demons != null)
            {
                return demons;
            }



            // On the floating islands, point the way home.
            if (ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                return vietnamese
                    ? "Khối pha lê kết giới đưa bạn về quê nhà: chuột phải vào nó."
                    : "The ward crystal takes you home: right-click it.";
            }

            string opening = DescribeOpeningStep();
            if (opening != null)
            {
                return opening;
            }

            // The order matters. An offered summoning without an outcome asks for an answer, and
            // once there is an outcome the hint turns to the crystal by the gate.
            if (_summoningOffered && !HasSummoningOutcome())
            {
                return vietnamese
                    ? "Vòng sáng đang mở dưới chân bạn. Hãy trả lời lời khẩn cầu."
                    : "The circle is open under your feet. Answer the call.";
            }

            if (HasSummoningOutcome())
            {
                return vietnamese
                    ? "Pha lê bên đường ngoài cổng làng đưa bạn trở lại vương quốc: chuột phải vào nó."
                    : "The crystal by the road outside the village gate leads back to the kingdom: right-click it.";
            }

            // A world saved by an older version has no village field to point at.
            if (!_villageGroundRecords.ContainsKey(VillageGroundTrackedKey))
            {
                return vietnamese
                    ? "Thế giới lưu từ bản cũ không có ruộng làng. Tạo thế giới mới để chơi từ vụ thu hoạch đầu."
                    : "A world saved by an older version has no village field. Create a new world to play from the first harvest.";
            }

            // Say which way the field is, relative to where the camera looks.
            string direction = DescribeWayToVillageField();
            return vietnamese
                ? "Ruộng làng ngoài cổng" + direction + ". Chờ cây lớn rồi chuột phải vào cây để thu hoạch vụ đầu."
                : "The village field outside the gate" + direction + ". Wait for the crop, then right-click it for the first harvest.";
        }

        /// <summary>Compass and distance to the field, for the next-step hint. Empty when unknown.</summary>
        private string DescribeWayToVillageField()
        {
            if (controller == null)
            {
                return string.Empty;
            }

            // If a crop is growing, lead to it.
            Vector3 target = default;
            bool found = false;
            // Only the first plant the dictionary yields is used. Which one that is, when there
            // are several, is not fixed by this code.
            foreach (VoxelAddress planted in _villageFieldPlants.Values)
            {
                target = new Vector3(
                    planted.Chunk.X * 16 + planted.LocalIndex % 16 + 0.5f,
                    0f,
                    planted.Chunk.Z * 16 + planted.LocalIndex / 16 % 16 + 0.5f);
                found = true;
                break;
            }

            if (!found)
            {
                if (!TryGetHomeVillageApproach(out target))
                {
                    return string.Empty;
                }

                // Just outside the gate, on the village side.
                target.x += -8f;
            }

            Vector3 toward = target - controller.transform.position;
            toward.y = 0f;

            // Relative to where the CAMERA is looking, which is what the player can actually see.
            Vector3 look = environment != null && environment.cameraMain != null
                ? environment.cameraMain.transform.forward
                : controller.transform.forward;
            look.y = 0f;
            // A camera looking straight down or up has almost no horizontal forward. The player's
            // own forward is used instead.
            if (look.sqrMagnitude < 0.0001f)
            {
                look = controller.transform.forward;
            }

            int meters = Mathf.CeilToInt(toward.magnitude);
            // Within 3 m, no arrow or distance is shown.
            if (meters <= 3)
            {
                return string.Empty;
            }

            float angle = Vector3.SignedAngle(look.normalized, toward.normalized, Vector3.up);
            string[] arrows = { "↑", "↗", "→", "↘", "↓", "↙", "←", "↖" };
            // SignedAngle around up runs from −180 to 180, positive to the right, and the arrows
            // go round clockwise. For example, 100° rounds to sector 2, "→", and −90° gives −2 + 8
            // = 6, "←". Adding the length keeps negative sectors in range.
            int sector = (Mathf.RoundToInt(angle / 45f) + arrows.Length) % arrows.Length;
            return "  " + arrows[sector] + " " + meters + " m";
        }

        private bool WorldSettleUsesForcedCriterion()
        {
            // The override strings decide first. Any other value falls back to whether the chunk
            // pipeline is active.
            if (WorldSettleCriterionOverride == "forced")
            {
                return true;
            }

            if (WorldSettleCriterionOverride == "stock")
            {
                return false;
            }

            return VoxelPlay4WaterAwareTerrain3DGenerator.IsChunkPipelineActive(environment);
        }

        // The near ring applies only while the generated-write overlay is on.
        private static bool WorldSettleNear =>
            WorldSettleNearRing && VoxelGeneratedWriteOverlay.Enabled;

        // Batch runs skip the settle unless it is asked for.
        private static bool WorldSettleEnabled =>
            !UnityEngine.Application.isBatchMode
            || System.Environment.GetEnvironmentVariable("IXDEZA_WORLD_SETTLE") == "1";

        /// <summary>
        /// Starts waiting for the world around <paramref name="at"/>: the columns to watch lie in a
        /// circle of chunks around it, every chunk in the near ring, every other one otherwise.
        /// </summary>
        private WorldViewSettle BeginWorldViewSettle(Vector3 at, bool? near = null)
        {
            // The frustum setting is stored before it is switched off, so the value it had is not
            // lost.
            WorldViewSettle settle = new WorldViewSettle
            {
                Started = Time.realtimeSinceStartup,
                Deadline = Time.realtimeSinceStartup + WorldSettleTimeoutSeconds,
                FrustumOnlyWas = environment.onlyRenderInFrustum,
                CreatedAtStart = environment.chunksCreated,
            };
            settle.Near = near ?? WorldSettleNear;

            environment.onlyRenderInFrustum = false;
            environment.NotifyCameraMove();

            // One ring inside the visible distance, and never less than 1.
            int window = Mathf.Max(1, environment.visibleChunksDistance - 1);
            int radius = settle.Near ? Mathf.Min(window, WorldSettleNearChunks) : window;
            // Outside the near ring only every other chunk is watched. Radius 4 with step 2 gives
            // 13 columns, and radius 2 with step 1 also gives 13.
            int step = settle.Near ? 1 : 2;
            // FloorToInt keeps negative positions in the right chunk: x = −1 is in chunk −1, not
            // chunk 0.
            int chunkX = Mathf.FloorToInt(at.x / 16f);
            int chunkZ = Mathf.FloorToInt(at.z / 16f);
            for (int dz = -radius; dz <= radius; dz += step)
            {
                for (int dx = -radius; dx <= radius; dx += step)
                {
                    if (dx * dx + dz * dz <= radius * radius)
                    {
                        // Each column is a chunk's centre: (chunkX + dx) × 16 + 8.
                        settle.Columns.Add(new Vector2((chunkX + dx) * 16 + 8f, (chunkZ + dz) * 16 + 8f));
                    }
                }
            }

            return settle;
        }
    }
}
