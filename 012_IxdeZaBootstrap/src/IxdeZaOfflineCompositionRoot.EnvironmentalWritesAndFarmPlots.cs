using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using DominaVoxelAddress = IxdeZa.Core.Kernel.VoxelAddress;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        private void PresentEarthRend(UnityEngine.Vector3 point)
        {
      Vector3 anchor;
      Quaternion anchorRotation;
      PlaySpellAudio(IxdeZaSpellSound.Element.Stone, IxdeZaSpellSound.Phase.Cast,
                controller != null ? controller.transform.position : (Vector3?)null);
      PlaySpellAudio(IxdeZaSpellSound.Element.Stone, IxdeZaSpellSound.Phase.Impact, point);
      FlashSpellLight(IxdeZaSpellSound.Element.Stone, point, DropMergeRadius);
      // Audio and light still play in batch mode or with VFX disabled. Only particle effects are
      // skipped.
      if (UnityEngine.Application.isBatchMode || !IxdeZa.Vfx.VfxSystem.Enabled)
        return;
      VfxSystem.Shared.Play("explosion", point, Quaternion.identity, TrailMaxDrift);
      VfxSystem.Shared.Play("stone_skin", point, Quaternion.identity,
                OpeningWalkSeconds);
      // The rune is played only when a feet anchor is found and the stone sigil preset exists.
      if (TryGetAbilityVfxFeet(_actor, out anchor, out anchorRotation)
                && VfxPresets.TryGet(VfxPresets.SigilFor("Stone"), out var rune))
        VfxSystem.Shared.Play(rune, anchor, anchorRotation, 1.0f);
    }

        /// <summary>Commit environment-owned cells so breaking keeps their real drops.</summary>
        /// <remarks>
        /// Cross-chunk writes use the same atomic native prepare/apply/complete contract as direct
        /// actions. The entire environment pass is rejected on validation or storage failure, so
        /// fence/strength/durability/pressure mutations never half-apply.
        /// </remarks>
        private bool ApplyEnvironmentalWrites(IReadOnlyList<VoxelWrite> writes, ISet<DominaVoxelAddress> noDrops = null)
        {
            // Template-root only: acquire the shared mutation seat BEFORE the try, so
            // the finally exits only a seat we own (§10.2 scope semantics). Root
            // (-2000) outranks VoxelPlay so Brush.Tick sees the seat first; any
            // competing seat is refused fail-closed with no partial step (VP-06).
            if (!TryEnterTemplateRootSceneMutation()) return false;
            // The seat is entered before the try, so the finally only ever exits a seat this call
            // owns.
            try
            {
                return ApplyEnvironmentalWritesCore(writes, noDrops);
            }
            finally
            {
                ExitTemplateRootSceneMutation();
            }
        }

        private bool ApplyEnvironmentalWritesCore(IReadOnlyList<VoxelWrite> writes, ISet<DominaVoxelAddress> noDrops = null)
        {
      if (!IsReady)
        return false;
      // A null or empty list counts as success because there is nothing to commit.
      if (writes == null || writes.Count == 0)
        return true;
      // Any failure inside the commit is routed to FailRuntimeStartup and reported as false. No
      // retry is made.
      try { CommitEnvironmentalWrites(writes, noDrops); return true; }
      catch (Exception failure) { FailRuntimeStartup("Không thể commit cập nhật môi trường; hãy tải lại bản lưu gần nhất. Thao tác Creative đã lưu trước đó vẫn được giữ. " + failure.GetType().Name + ": " + failure.Message, -1); return false; }
    }

        private void CommitEnvironmentalWrites(IReadOnlyList<VoxelWrite> writes, ISet<DominaVoxelAddress> noDrops = null)
        {
            // Template-root only: the caller seat covers the rest of this call (§10.2).
            if (_backend == null || _chunkRevisions == null)
                throw new InvalidOperationException("Environmental voxel authority is unavailable.");

            // A second guard on the chunk-revision scope. If it is already held, the throw is
            // turned into a startup failure by the caller.
            using var mutation = _chunkRevisions.EnterMutation();
            if (!mutation.IsEntered)
                throw new InvalidOperationException("Chunk mutations are reserved.");
            // Keyed by address, so among duplicate writes to one cell only the last one counts.
            // Warded cells are dropped here, before any read or drop decision.
            var targets = new Dictionary<DominaVoxelAddress, VoxelWrite>();
            // Built-structure clearance cells hold while the same edit is still in flight.
            foreach (var write in writes)
                if (!IsStructureWarded(write.Address)) targets[write.Address] = write;
            var changed = new List<VoxelWrite>(targets.Count);
            var committed = new List<(DominaVoxelAddress Address, VoxelValue Previous, VoxelValue Current)>(targets.Count);
            var drops = new List<(DominaVoxelAddress Address, ContentHandle Item)>();
            // Each dirty chunk's revision is captured so a failed commit can restore it.
            var originals = new SortedDictionary<ChunkCoord, (uint Revision, bool Dirty)>();
            foreach (var write in targets.Values)
            {
                if (!VoxelCallers.TryRead(write.Address, out var previous))
                    throw new InvalidOperationException("Environmental target is unavailable: " + write.Address);
                // Writes equal to the current value are skipped entirely. They bump no revision,
                // spawn no drop and feed no VFX.
                if (previous == write.Value)
                    continue;
                changed.Add(write);
                committed.Add((write.Address, previous, write.Value));
                if (!originals.ContainsKey(write.Address.Chunk))
                {
                    var revision = _chunkRevisions.GetRevision(write.Address.Chunk);
                    // A chunk already at uint.MaxValue is refused while still validating, so the
                    // pass fails whole instead of partway through the commit.
                    if (revision == uint.MaxValue)
                        throw new OverflowException("Environmental chunk revision space is exhausted.");
                    originals.Add(write.Address.Chunk, (revision, _chunkRevisions.IsDirty(write.Address.Chunk)));
                }
                // Only a non-empty cell becoming empty drops an item. Addresses in noDrops and
                // voxels with no catalog binding drop nothing.
                if (write.Value.IsEmpty && !previous.IsEmpty && _drops != null && _itemBlockCatalog != null)
                {
                    if (noDrops == null || !noDrops.Contains(write.Address))
                    {
                        ItemBlockBinding binding = default;
                        if (_itemBlockCatalog.TryGetByVoxel(previous.Content, out binding))
                            drops.Add((write.Address, binding.Item));
                    }
                }
            }

            // When nothing changed, the method returns before preparing, so no revision moves.
            if (changed.Count == 0) return;
            // A drop batch is refused when another spawn batch is still prepared, or when adding
            // one revision per drop would overflow the ulong drop revision. For example, Revision
            // = ulong.MaxValue - 2 with 3 drops is refused. Both checks run before native
            // preparation, so a refusal leaves the world untouched.
            if (drops.Count != 0 && (_drops.HasPreparedSpawn || (ulong)drops.Count > ulong.MaxValue - _drops.Revision))
                throw new InvalidOperationException("Environmental drop revision or admission is unavailable.");
            var prepared = VoxelCallers.TryPrepare(changed, out var mutation_);
            if (!prepared.IsSuccess) throw new InvalidOperationException(prepared.Code + ": " + prepared.Message);
            if (mutation_ is null) throw new InvalidOperationException("Native preparation returned no mutation.");
            var snapshots = new List<DroppedItemSnapshot>(drops.Count);
            using (mutation_)
            {
                DroppedItemStore.PreparedDropSpawnBatch prepared_ = null;

                try
                {
                    foreach (var drop in drops)
                        snapshots.Add(new DroppedItemSnapshot(_entityIds.Allocate(), 0, new ItemStack(drop.Item, 1), drop.Address));
                    if (snapshots.Count != 0 && !_drops.TryPrepareSpawnBatch(snapshots, out prepared_))
                        throw new InvalidOperationException("Environmental drop batch could not be prepared.");

                    using (prepared_)
                    {
                        var native = mutation_.Apply();
                        if (!native.IsSuccess) throw new InvalidOperationException(native.Code + ": " + native.Message);
                        // Apply order is native cells, then drop spawns, then chunk revisions,
                        // then Complete. Until Complete returns, any throw restores every captured
                        // chunk revision and dirty flag. A throw from the drop batch's own
                        // Complete comes after that point and restores nothing.
                        var applied = false;
                        try
                        {
                            prepared_?.Apply();
                            foreach (var chunk in originals.Keys)
                                _chunkRevisions.CommitAccepted(chunk);
                            mutation_.Complete();
                            applied = true;
                            prepared_?.Complete();
                        }
                        catch
                        {
                            if (!applied)
                                foreach (var entry in originals)
                                    _chunkRevisions.RestoreRevision(entry.Key, entry.Value.Revision, entry.Value.Dirty);
                            throw;
                        }
                    }
                }
                finally
                {
                    // Disposes the drop batch on every exit path, including a throw after
                    // TryPrepareSpawnBatch handed out a batch but before the using block took it
                    // over.
                    prepared_?.Dispose();
                }
            }

            // Views and VFX run only after the commit has completed. Their failures are logged and
            // never undo the committed cells or drops.
            foreach (var snapshot in snapshots)
            {
                try { if (TryGetVoxelCenter(snapshot.Origin, out var center)) SpawnDropView(snapshot.Entity, center); }
                catch (Exception failure) { Debug.LogWarning("Environmental drop view could not be created for " + snapshot.Entity + ": " + failure.Message, this); }
            }

            try { _voxelVfx?.ApplyCommitted(committed); }
            catch (Exception failure) { Debug.LogWarning("Voxel VFX skipped an environment batch: " + failure.Message, this); }
        }

        // ---- Farming: dig, retarget, sow, tend, harvest ----

        /// <summary>Resolve one Isekai farming voxel; simple-life and source-only packs have none.</summary>
        private bool TryResolveFarm(ContentKey key, out ContentHandle handle)
        {
            handle = default;
            // Always false outside the Isekai village pack.
            return _selectedPack == IxdeZaBuiltInPack.IsekaiVillage && _content != null
                && _content.TryResolve(key, out handle) && handle.IsValid;
        }

        /// <summary>
        /// A voxel the farm put there that the next pass should retarget: ANY crop look (a stage look is
        /// also a plant's look, so this covers them), the spirit herb or the ripe crop. Anything else is
        /// something else's voxel and is left strictly alone.
        /// </summary>
        private bool IsCropLook(VoxelValue value)
        {
            // An empty cell is never a crop look, so an emptied cell is not refilled.
            if (value.IsEmpty) return false;
            var key = _content.GetDeclaration(value.Content).Key;
            return IsekaiFarmContent.IsFarmPlant(key)
                || key == BuiltInWorldPackIds.SpiritHerbVoxel
                || key == IsekaiVillageBlueprints.RipeCropVoxel;
        }

        private IxdeZa.Core.World.VoxelGridLayout FarmLayout
            => _environmentCoordinator?.DynamicSimulation?.Layout;

        /// <summary>Commit one farm cell through the same seam every player break takes.</summary>
        private bool CommitFarmWrite(DominaVoxelAddress address, VoxelValue value)
        {
            // Ward-exempt caller: no mutation scope is held across this bridge. CommitWardExempt
            // still reaches the same single seam and the same native prepare-apply-complete.
            var write = VoxelCallers.CommitWardExempt(address.Chunk, new[] { new VoxelWrite(address, value) });
            // On a refused write nothing is touched. On success the revision is committed before
            // the environment reacts.
            if (!write.IsSuccess) return false;
            _chunkRevisions.CommitAccepted(address.Chunk);
            if (_environmentCoordinator != null && _environmentCoordinator.OnVoxelChanged(address, out var companions, (uint)CurrentAbilityTick))
                ApplyEnvironmentalWrites(companions);
            return true;
        }

        private void ServiceFarmPlots()
        {
            // Countryside only; once a second is far more often than growth needs, and arrival hold waits out first.
            if (_farmingAuthority == null || _selectedPack != IxdeZaBuiltInPack.IsekaiVillage || IsTravelArrivalHeld || FarmLayout == null || Time.realtimeSinceStartup < _nextFarmServiceAt)
                return;
            // Throttled to once a second of real time, so the rate does not depend on
            // Time.timeScale.
            _nextFarmServiceAt = Time.realtimeSinceStartup + 1.0f;
            ShowCropStages();
            ReturnIdleSoilToEarth();
        }

        /// <summary>
        /// Show every growing crop at the look its CURRENT stage takes. Retargeting only the cells that are
        /// actually wrong keeps an idle farm silent on the wire.
        /// </summary>
        private void ShowCropStages()
        {
            if (!TryResolveFarm(IsekaiFarmContent.TilledSoilVoxel, out var tilled)
                || !TryResolveFarm(BuiltInWorldPackIds.MossyEarthVoxel, out var mossy))
                return;
            // Gather the changed cells FIRST, then commit: retargeting mutates this list if a commit fires
            // an environmental pass while we are still reading it.
            _farmScratch.Clear();
            foreach (var crop in _farmingAuthority.ActiveCrops)
                if (crop.Crop.IsValid && crop.Stage != CropStage.Tilled && crop.Stage != CropStage.Harvestable) _farmScratch.Add(crop);
            var shown = 0;
            foreach (var crop in _farmScratch)
            {
                // Only cells actually retargeted count toward CropLooksPerPass. The crops left
                // over are handled on later passes, one second apart.
                if (shown >= CropLooksPerPass) break;
                if (!IsekaiFarmContent.TryGetStageLook(_content.GetDeclaration(crop.Crop).Key, (byte)crop.Stage, out var look)
                    || !TryResolveFarm(look, out var handle))
                    continue;
                var value = new VoxelValue(handle);
                // Skipped when the cell is unreadable, already shows this look, or holds a voxel
                // the farm did not place.
                if (!VoxelCallers.TryRead(crop.Address, out var current) || current == value || !IsCropLook(current))
                    continue;
                // Where the cell still shows a look that is not a farm plant, mossy earth under it becomes
                // tilled soil, so the new look stands in sown ground.
                if (!IsekaiFarmContent.IsFarmPlant(_content.GetDeclaration(current.Content).Key)
                    && FarmLayout.TryStepBelow(crop.Address, out var farmling)
                    && VoxelCallers.TryRead(farmling, out var ground) && ground == new VoxelValue(mossy))
                    AddFarmBatchWrite(farmling, new VoxelValue(tilled));
                AddFarmBatchWrite(crop.Address, value);
                shown++;
            }
            _farmScratch.Clear();
            // All retargets are committed once, after the loop, as per-chunk batches.
            CommitFarmBatch();
        }

        private void AddFarmBatchWrite(DominaVoxelAddress address, VoxelValue value)
        {
            if (!_farmBatch.TryGetValue(address.Chunk, out var bin))
            {
                bin = new List<VoxelWrite>();
                _farmBatch.Add(address.Chunk, bin);
            }
            bin.Add(new VoxelWrite(address, value));
        }

        /// <summary>
        /// Commit every batched farm write as ONE prepare-apply-complete per chunk, then hand the whole batch
        /// to the environment in a single pass. A refused chunk only forgoes its own writes, never another's.
        /// </summary>
        private void CommitFarmBatch()
        {
            if (_farmBatch.Count == 0) return;
            _farmBatchAddresses.Clear();
            foreach (var chunk in _farmBatch)
            {
                // Ward-exempt caller (§9.X): the farm is its own populator outranking ON
                // the seam (MASTER_PLAN line 138); CommitWardExempt reaches the SAME
                // single native prepare-apply-complete (EditRestriction) with no
                // mutation scope held, so no write path is added (VW-04/VW-11).
                if (!VoxelCallers.CommitWardExempt(chunk.Key, chunk.Value).IsSuccess)
                    continue;
                _chunkRevisions.CommitAccepted(chunk.Key);
                // Only chunks that were accepted have their addresses handed to the environment.
                foreach (var write in chunk.Value) _farmBatchAddresses.Add(write.Address);
            }
            // Writes from refused chunks are discarded with the rest. The next pass re-derives
            // them from live crop state.
            _farmBatch.Clear();
            if (_environmentCoordinator == null) return;
            // A farm write changed the WORLD, not the crops, so these carry no authority result: which crops
            // died here is re-derived in ServiceFarming on the next pass, and never from a stale pre-change read.
            foreach (var address in _farmBatchAddresses)
                if (_environmentCoordinator.OnVoxelChanged(address, out var companions, (uint)CurrentAbilityTick))
                    ApplyEnvironmentalWrites(companions);
            _farmBatchAddresses.Clear();
        }

        /// <summary>
        /// Plain tilled soil that nothing has committed to within the window returns to grass or earth.
        /// </summary>
        private void ReturnIdleSoilToEarth()
        {
            if (!TryResolveFarm(IsekaiFarmContent.TilledSoilVoxel, out var tilled))
                return;
            var tilledValue = new VoxelValue(tilled);
            var layout = FarmLayout;
            // A tilled record whose floor is no longer tilled soil must not survive as a ghost record.
            _farmScratch.Clear();
            foreach (var crop in _farmingAuthority.ActiveCrops)
                if (crop.Stage == CropStage.Tilled) _farmScratch.Add(crop);
            foreach (var crop in _farmScratch)
            {
                // A Tilled record is removed only when its floor reads as something other than
                // tilled soil. An unreadable floor keeps the record.
                if (layout.TryStepBelow(crop.Address, out var farmling) && VoxelCallers.TryRead(farmling, out var floor) && floor != tilledValue)
                    _farmingAuthority.TryRemoveCrop(crop.Address);
            }
            _farmScratch.Clear();
            var tick = (uint)CurrentAbilityTick;
            // The idle window is converted to ticks at 20 per second, with a minimum of 1. For
            // example, 300 seconds gives 6000 ticks.
            var idle = (uint)Mathf.Max(1, TilledSoilIdleSeconds * 20);
            _farmExpired.Clear();
            if (_farmingAuthority.CollectIdlePreparedSoil(tick, idle, _farmExpired) == 0) return;
            // Either lookup may fail and leave a default handle. IsValid is checked before any
            // write.
            TryResolveFarm(ContentKey.Parse(PlainEarthVoxel), out var earth);
            TryResolveFarm(ContentKey.Parse(PlainGrassVoxel), out var grass);
            foreach (var crop in _farmExpired)
            {
                // An unreadable floor keeps its soil prepared; tilled soil beside turf goes back to grass,
                // other tilled soil goes back to earth.
                if (!layout.TryStepBelow(crop.Address, out var farmling)) continue;
                if (!VoxelCallers.TryRead(farmling, out var floor))
                    _farmingAuthority.TryPrepareSoil(crop.Owner, crop.Address, tick, default, tilled);
                else if (floor == tilledValue)
                {
                    // Grass is chosen only when it resolves and turf is beside the floor.
                    // Otherwise earth is used, and if earth does not resolve either, nothing is
                    // written.
                    var restored = grass.IsValid && HasGrassBeside(farmling) ? grass : earth;
                    if (restored.IsValid && CommitFarmWrite(farmling, new VoxelValue(restored)))
                        Debug.Log("IXDEZA_FARM tilled soil went back to " + (restored == grass ? "grass" : "earth") + " at=" + farmling);
                }
            }
            _farmExpired.Clear();
        }

        /// <summary>True when a side neighbour of the ground is tillable turf or bamboo root turf.</summary>
        private bool HasGrassBeside(DominaVoxelAddress ground)
        {
            var layout = FarmLayout;
            // Checks the four horizontal neighbours at the same height: +x, -x, +z and -z.
            for (var d = 0; d < 4; d++)
            {
                var dx = d == 0 ? 1 : d == 1 ? -1 : 0;
                var dz = d == 2 ? 1 : d == 3 ? -1 : 0;
                if (layout.TryStep(ground, dx, 0, dz, out var neighbour) && VoxelCallers.TryRead(neighbour, out var value) && !value.IsEmpty)
                {
                    var key = _content.GetDeclaration(value.Content).Key.Value;
                    // Turf counts only when its key ends in "top" and is tillable. Bamboo root
                    // turf counts without either check.
                    if (key.EndsWith("top", StringComparison.Ordinal) && IsekaiFarmContent.IsTillable(ContentKey.Parse(key)))
                        return true;
                    if (value.Content == _content.Resolve(BuiltInWorldPackIds.BambooRootTurfVoxel)) return true;
                }
            }
            return false;
        }

        private bool HoldsTillingTool(ItemStack selected)
        {
            return (TryResolveFarm(IsekaiFarmContent.HoeItem, out var hoe) && selected.Item == hoe)
                || (TryResolveFarm(IsekaiFarmContent.ShovelItem, out var shovel) && selected.Item == shovel);
        }

        private bool TryTillWithShovel(DominaVoxelAddress hitAddress, ItemStack selected)
        {
      if (selected.IsEmpty || !HoldsTillingTool(selected)) return false; // hoe OR shovel: SAME soil seam
      if (!TryResolveFarm(IsekaiFarmContent.TilledSoilVoxel, out var tilled) || FarmLayout == null)
        return false;
      if (!VoxelCallers.TryRead(hitAddress, out var ground) || ground.IsEmpty)
        return false;
      if (!FarmLayout.TryStepAbove(hitAddress, out var cell))
        return false;
      // Already tilled soil returns true with a sowing hint and writes nothing.
      if (ground.Content == tilled)
      {
                // Already tilled: point the player at sowing instead.
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Info);
                _statusMessage = "Luống này đã xới. Cầm hạt lúa hoặc hạt nguyệt mọng, nhấp phải vào luống để gieo.";
        return true;
      }
      // Ground that is not tillable returns false, so other handling for this click can still run.
      if (!IsekaiFarmContent.IsTillable(_content.GetDeclaration(ground.Content).Key))
        return false;
      // A crop already growing above keeps its soil.
      if (_farmingAuthority.TryGetCrop(cell, out var _))
      {
        SetRejectedStatus("Có cây đang mọc trên ô đất này.");
        _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Info);
        return true;
      }
      var empty = false;
      // An unreadable cell above is treated as needing a clear. A readable empty cell needs no
      // write.
      if (VoxelCallers.TryRead(cell, out var occupant))
      {
        if (!occupant.IsEmpty)
        {
          // Only village growth or vegetation above the soil is cleared. Any other block rejects
          // tilling.
          if (!IsVillageGrowth(occupant) && !_content.GetDeclaration(occupant.Content).Key.Value.Contains("/vegetation"))
          {
            SetRejectedStatus("Có vật cản phía trên ô đất, không xới được.");
            _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Info);
            return true;
          }
          empty = true;
        }
      }
      else empty = true;
      // Despite its name, `empty` means the cell above was cleared. If clearing fails, tilling
      // still goes ahead, but that chunk's revision is not committed.
      if (empty && !VoxelCallers.Commit(cell.Chunk, new[] { new VoxelWrite(cell, VoxelValue.Empty) }).IsSuccess)
            empty = false;
      var result = VoxelCallers.Commit(hitAddress.Chunk, new[] { new VoxelWrite(hitAddress, new VoxelValue(tilled)) });
      if (!result.IsSuccess)
      {
        SetRejectedStatus("Không xới được ô đất này.");
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Info);
        return true;
      }
      _chunkRevisions.CommitAccepted(hitAddress.Chunk);
      if (empty) _chunkRevisions.CommitAccepted(cell.Chunk);
      if (_environmentCoordinator.OnVoxelChanged(hitAddress, out var companions, (uint)CurrentAbilityTick))
          ApplyEnvironmentalWrites(companions);
      // Records prepared soil at the cell above, and the current tick starts its idle window.
      _farmingAuthority.TryPrepareSoil(_actor, cell, (uint)CurrentAbilityTick, default, tilled);
      _playerUi?.GetComponent<IxdeZaHeldItemPresentation>()?.PlayToolUseAttempt();
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Info);
      // Shown with at most one decimal. For example, 90 seconds reads as "1.5" and 300 seconds as
      // "5".
      var holdMinutes = TilledSoilIdleSeconds / 60f;
      return CompleteAcceptedAction("Đã xới đất. Gieo hạt lúa hoặc hạt nguyệt mọng lên luống: đất xới làm cây lớn nhanh hơn. Để trống khoảng "
        + string.Format(CultureInfo.InvariantCulture, "{0:0.#}", holdMinutes) + " phút thì đất sẽ chai lại thành đất thường.");
    }

        /// <summary>Put one Straw in the harvester's hands (inventory, else a drop). Empty text when no straw is given.</summary>
        private string GiveHarvestStraw(ContentKey crop, DominaVoxelAddress at)
        {
            if (!IsekaiFarmContent.GivesStraw(crop) || !TryResolveFarm(IsekaiFarmContent.StrawItem, out var item))
                return string.Empty;
            var stack = new ItemStack(item, 1);
            var ceiling = _itemCatalog.TryGet(item, out var entry) ? entry.MaximumStack : (ushort)StructureClearanceMaxRise;
            // Straw goes to the inventory first, and becomes a drop only when the inventory is
            // missing or refuses it.
            if (_inventory is not null && _inventories.TryAdd(_actor, _inventory.Revision, stack, ceiling, out var added, out _))
                ApplyInventory(added);
            else if (_drops is not null)
            {
                var drop = _entityIds.Allocate();
                _drops.Spawn(drop, stack, at);
                // Without an environment, the drop exists but has no view.
                if (environment != null)
                    SpawnDropView(drop, StructureCellCentre(at));
            }
            else return string.Empty;
            return " Thêm " + (ushort)1 + " Rơm.";
        }

        /// <summary>Centre of an absolute cell, for placing a thing inside it (cell coordinates are the corner).</summary>
        private static Vector3 StructureCellCentre(DominaVoxelAddress address)
        {
            var local = address.LocalIndex;
            // Local index layout is x + z*16 + y*256 inside a 16³ chunk. For example, local 291 in
            // chunk (1,0,0) gives x=3, z=2, y=1, so the centre is (19.5, 1.5, 2.5).
            return new Vector3(address.Chunk.X * 16 + local % 16 + 0.5f, address.Chunk.Y * 16 + local / 256 + 0.5f, address.Chunk.Z * 16 + ((local / 16) % 16) + 0.5f);
        }

        /// <summary>Record a cell with no crop above tilled soil as prepared soil.</summary>
        private void KeepSoilPrepared(DominaVoxelAddress plantCell)
        {
            // Does nothing when a crop is already recorded at the cell or the floor below is not
            // tilled soil.
            if (_farmingAuthority == null || FarmLayout == null || _farmingAuthority.TryGetCrop(plantCell, out _)
                || !TryResolveFarm(IsekaiFarmContent.TilledSoilVoxel, out var tilled)
                || !FarmLayout.TryStepBelow(plantCell, out var farmling)
                || !VoxelCallers.TryRead(farmling, out var floor) || floor.Content != tilled)
                return;
            _farmingAuthority.TryPrepareSoil(_actor, plantCell, (uint)CurrentAbilityTick, default, tilled);
        }
    }
}
