using System;
using System.Collections.Generic;
using VoxelPlay;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>Clears leftover over-cuts, floating growth and growth resting on structures around a placed structure.</summary>
        void RunStructureTidy(StructurePlacementJob job)
        {
            var tidyStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            var cells = new StructureTidyCells(this, job);
            var lowCells = new List<EarthworksVoxel>();
            // A job without tidy columns skips the over-cut search, and its list stays empty.
            if (job.TidyColumns != null && job.TidyColumns.Count > 0)
                EarthworksTidy.FindLeftoverOverCuts(job.TidyColumns, cells.At, lowCells);
            for (var index = 0; index < lowCells.Count; index++)
                cells.Cleared.Add(lowCells[index]);

            // The sweep scans every voxel of each chunk the job writes plus its whole 3D ring of neighbours.
            var scanChunks = new HashSet<ChunkCoord>();
            // Rings of adjacent written chunks overlap. The set keeps each chunk to one scan, up
            // to 27 per written chunk.
            foreach (var chunk in job.Writes.Keys)
                for (var dy = -1; dy <= 1; dy++)
                for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                    scanChunks.Add(new ChunkCoord(chunk.X + dx, chunk.Y + dy, chunk.Z + dz));
            var grown = new List<EarthworksVoxel>();
            var onFinishedBuilding = new List<EarthworksVoxel>();
            foreach (var scanChunk in scanChunks)
            {
                var loaded = cells.Chunk(scanChunk);
                // Neighbour chunks that are not loaded, or have no voxel array, are skipped rather
                // than waited for.
                if (loaded == null || loaded.voxels == null) continue;
                var loadedVoxels = loaded.voxels;
                var baseX = scanChunk.X * 16;
                var baseY = scanChunk.Y * 16;
                var baseZ = scanChunk.Z * 16;
                for (var localIndex = 0; localIndex < loadedVoxels.Length; localIndex++)
                {
                    ref var voxel = ref loadedVoxels[localIndex];
                    if (!voxel.hasContent || !cells.IsGrowthType(voxel,
                            new VoxelAddress(scanChunk, localIndex))) continue;
                    // Local indices run x fastest, then z, then y, in 16-voxel chunks. For
                    // example, index 300 gives x 12, z 2 and y 1, because 1*256 + 2*16 + 12 = 300.
                    var x = baseX + localIndex % 16;
                    var z = baseZ + localIndex / 16 % 16;
                    var y = baseY + localIndex / 256;
                    // Only cells the tidy view reports as solid count as growth; other
                    // growth-typed voxels are ignored.
                    if (cells.At(x, y, z) != EarthworksCell.Solid) continue;
                    grown.Add(new EarthworksVoxel(x, y, z));
                    var grownType = voxel.type;
                    // Every growth cell goes to the floating search, but only vegetation or
                    // cross-rendered types are checked for resting on a structure.
                    if (grownType == null || (!grownType.isVegetation && grownType.renderType != RenderType.CutoutCross)) continue;
                    // Vegetation or cross-rendered growth resting on a structure cell is cleared too.
                    if (cells.IsStructureCell(x, y - 1, z))
                        onFinishedBuilding.Add(new EarthworksVoxel(x, y, z));
                }
            }
            var floating = new List<EarthworksVoxel>();
            EarthworksTidy.FindFloatingGrowth(grown, cells.At, StructureTidyLargestFloatingGroup, floating);

            var writes = new Dictionary<ChunkCoord, List<VoxelWrite>>();
            var taken = new HashSet<VoxelAddress>();
            void Take(EarthworksVoxel cell)
            {
                var address = StructureWorldAddress(cell.X, cell.Y, cell.Z);
                // A cell found by more than one pass is written only once. The order of the three
                // passes below only decides which list claims it first.
                if (!taken.Add(address)) return;
                if (!writes.TryGetValue(address.Chunk, out var chunkWrites))
                    writes.Add(address.Chunk, chunkWrites = new List<VoxelWrite>());
                chunkWrites.Add(new VoxelWrite(address, VoxelValue.Empty));
            }
            for (var index = 0; index < lowCells.Count; index++) Take(lowCells[index]);
            for (var index = 0; index < floating.Count; index++) Take(floating[index]);
            for (var index = 0; index < onFinishedBuilding.Count; index++) Take(onFinishedBuilding[index]);

            // The clears commit through the ward-exempt caller; each accepted chunk takes a revision.
            int tidyChunks = 0, tidyRefused = 0;
            foreach (var chunkWrites in writes)
            {
                var tidyResult = VoxelCallers.CommitWardExempt(chunkWrites.Key, chunkWrites.Value);
                if (tidyResult.IsSuccess)
                {
                    // Only accepted chunks take a revision; refused ones are logged and the rest
                    // still commit.
                    _chunkRevisions.CommitAccepted(chunkWrites.Key);
                    tidyChunks++;
                }
                else
                {
                    tidyRefused++;
                    Debug.LogWarning("IXDEZA_STRUCTURE_TIDY_REJECTED site=" + job.Site.Key + " chunk=" +
                        chunkWrites.Key + " code=" + tidyResult.Code + " message=" + tidyResult.Message);
                }
            }
            Debug.Log("IXDEZA_STRUCTURE_TIDY site=" + job.Site.Key + " cutColumns=" + (job.TidyColumns?.Count ?? 0) +
                " leftover=" + lowCells.Count + " growth=" + grown.Count + " floating=" + floating.Count +
                " onBuilding=" + onFinishedBuilding.Count + " chunks=" + tidyChunks +
                (tidyRefused > 0 ? " refused=" + tidyRefused : string.Empty) +
                " waitFrames=" + job.TidyWaitFrames + " ms=" + StructureElapsedMs(tidyStarted).ToString("F0"));
        }

        /// <summary>True while the summoning choice card is on screen (test and gate observability).</summary>
        public bool IsSummoningDialogOpen { get { return _summoningDialog != null; } }

        /// <summary>True while a summoning offer is scheduled but not yet opened.</summary>
        public bool IsSummoningOfferPending { get { return _summoningOfferAt >= 0f; } }

        /// <summary>Whether the summoning choice's outcome card is on screen (observability).</summary>
        public bool IsSummoningOutcomeCardVisible { get { return _summoningCard != null; } }

        // The summoning offer is a content-defined choice event, created on first use.
        WorldChoiceEventDefinition SummoningEvent { get { return _summoningEvent ??= IsekaiSummoningContent.CreateChoiceEvent(); } }

        void ServiceSummoningDialog()
        {
            // All story services below run only for the Isekai pack once the root is ready.
            if (_selectedPack != IxdeZaBuiltInPack.IsekaiRegionSlice || !IsReady || _activePack == null) return;
            // A restored save gets its chosen outfit back before the other services run.
            RestoreArrivalOutfit();
            ServiceSummoningOutcomeCard();
            ServiceDialogue();
            ServiceStoryScene();
            ServiceOpening();
            ServiceSummoningCircle();
            ServiceSystemVoice();
            ServiceHeroTrial();
            ServiceStoneRing();
            ServiceMagicEye();
            ServiceEarthRend();
            ServiceGuideStone();
            ServiceFigures();
            ServiceFigureCombat();
            ServiceFigureTalk();
            ServiceHomeAmbience();
            ServiceWildlife();
            ServiceBosses();
            ServiceArchery();
            ServiceCombatAudio();
            ServiceAfflictions();
            ServiceGlowLights();
            ServiceAbyss();
            ServiceAdventurerGuild();
            var keyboard = Keyboard.current;
            // Escape closes the card only when it was opened as closable.
            if (_summoningDialog != null && _summoningDialogClosable &&
                keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                CloseSummoningDialog();
            }

            if (_summoningOfferAt >= 0f && Time.realtimeSinceStartup >= _summoningOfferAt && _summoningDialog == null)
            {
                // While the player UI captures input, the offer stays scheduled and is retried on
                // later frames.
                if (_playerUi == null || !_playerUi.InputCaptured)
                {
                    // The schedule is cleared before the dimension and outcome checks. An offer
                    // that comes due off the ground dimension, or after an outcome exists, is
                    // dropped rather than retried.
                    _summoningOfferAt = -1f;
                    // A save that already holds an outcome is never offered the summoning again.
                    if (ActiveDimension == BuiltInWorldPackIds.GroundDimension && !HasSummoningOutcome())
                        OpenSummoningDialog(false, false);
                }
            }

            // The F7 toggle exists only while the capture kit is enabled. It opens the card in its
            // first mode even when an outcome is already kept.
            if (!IxdeZaCaptureKit.Enabled)
                return;

            var captureKeyboard = Keyboard.current;
            if (captureKeyboard == null || !captureKeyboard.f7Key.wasPressedThisFrame)
                return;
            if (_summoningDialog != null) CloseSummoningDialog(); else OpenSummoningDialog(true, false);
        }

        /// <summary>Once per session: a restored save with a kept outcome but no worn outfit puts that outcome's
        /// arrival outfit back on.</summary>
        void RestoreArrivalOutfit()
        {
            if (_arrivalOutfitChecked) return;
            // The flag is set before any condition is tested, so this runs at most once per
            // session even if progression was not ready on the first call.
            _arrivalOutfitChecked = true;
            if (!HasRestoredSave || _summoningCardOutcome.IsValid || WornOutfit.IsValid) return;
            var replayed = SavedSummoningOutcome();
            var outfit = IsekaiSummoningContent.ArrivalOutfit(replayed);
            // An outfit the player already possesses is not equipped again.
            if (replayed.IsValid && !PossessesOutfit(outfit)) WearOutfit(outfit);
        }

        /// <summary>The D2 summoning choice's kept outcome, or an invalid key before the player chooses.</summary>
        public ContentKey SummoningOutcome { get { return SavedSummoningOutcome(); } }

        /// <summary>Whether any summoning outcome is recorded in the progression's story flags.</summary>
        bool HasSummoningOutcome()
        {
            if (Progression == null) return false;
            var flags = WorldStoryFlags.FromProgression(Progression, _activePack.Content);
            return flags.Contains(IsekaiSummoningContent.AcceptedOutcome) ||
                   flags.Contains(IsekaiSummoningContent.DemonLordOutcome) ||
                   flags.Contains(IsekaiSummoningContent.LostOutcome);
        }

        /// <summary>The kept outcome: the replay outcome if set, otherwise the one recorded in the progression's
        /// story flags, or an invalid key.</summary>
        ContentKey SavedSummoningOutcome()
        {
            // A replay outcome takes precedence over anything recorded in the progression.
            if (_summoningReplayOutcome.IsValid) return _summoningReplayOutcome;
            if (Progression == null) return default;
            var flags = WorldStoryFlags.FromProgression(Progression, _activePack.Content);
            // If several outcome flags are set, Accepted wins, then DemonLord, then Lost.
            if (flags.Contains(IsekaiSummoningContent.AcceptedOutcome)) return IsekaiSummoningContent.AcceptedOutcome;
            if (flags.Contains(IsekaiSummoningContent.DemonLordOutcome)) return IsekaiSummoningContent.DemonLordOutcome;
            if (flags.Contains(IsekaiSummoningContent.LostOutcome)) return IsekaiSummoningContent.LostOutcome;
            return default;
        }

        /// <summary>Whether the guide stone stands in the home village.</summary>
        public bool IsGuideStonePlaced { get { return _guideStonePlaced; } }

        void ServiceGuideStone()
        {
            // Leaving the ground dimension forgets the placement. On return the stone is found
            // again at the surface check below, or placed anew.
            if (ActiveDimension != BuiltInWorldPackIds.GroundDimension)
            {
                _guideStonePlaced = false;
                return;
            }
            if (_guideStonePlaced || IsTravelArrivalHeld || _villageLaneVoxel.IsEmpty || _trailCells == null || !HasSummoningOutcome())
                return;
            if (!TryGetHomeVillageApproach(out var doorstep)) return;
            if (!_activePack.Content.TryResolve(IsekaiStructureBlueprints.WardCrystalVoxel, out var stoneHandle) ||
                !stoneHandle.IsValid) return;
            var stone = new VoxelValue(stoneHandle);

            // Five columns along from the approach, shifted past trail and road columns.
            var cell = new Vector2Int(Mathf.FloorToInt(doorstep.x) + 5, Mathf.FloorToInt(doorstep.z));
            // At most four shifts, so the stone lands between doorstep x + 5 and x + 9. After four
            // shifts it may still sit on a trail or road column.
            for (var shift = 0; shift < 4 && (_trailCells.Contains(cell) || _villageRoadColumns.Contains(cell)); shift++) cell.x++;
            if (!TryFindVillageSurface(cell, out var surfaceY, out _)) return;
            var base2 = StructureWorldAddress(cell.x, surfaceY, cell.y);
            // A stone already standing at the surface counts as placed.
            if (VoxelCallers.TryRead(base2, out var existing) && existing == stone)
            {
                _guideStone = base2;
                _guideStonePlaced = true;
                return;
            }
            // Unloaded cells wait; the lane voxel and the stone commit as one batch.
            if (!IsVillageCellLoaded(cell.x, surfaceY + 2, cell.y)) return;
            var layer = StructureWorldAddress(cell.x, surfaceY + 1, cell.y);
            var top = StructureWorldAddress(cell.x, surfaceY + 2, cell.y);
            // The lane voxel and the stone are gathered into the village ground batch that the
            // loop below commits.
            BeginVillageGroundWrites();
            AddVillageGroundWrite(new VoxelWrite(layer, _villageLaneVoxel));
            AddVillageGroundWrite(new VoxelWrite(top, stone));
            var committed = true;
            // Each chunk commits on its own. A refused chunk leaves the accepted ones written and
            // revisioned, and the unset placed flag makes a later call try again.
            foreach (var chunkWrites in _villageGroundWrites)
            {
                if (VoxelCallers.CommitWardExempt(chunkWrites.Key, chunkWrites.Value).IsSuccess)
                    _chunkRevisions.CommitAccepted(chunkWrites.Key);
                else committed = false;
            }
            if (!committed) return;
            _guideStone = top;
            _guideStonePlaced = true;
            Debug.Log("IXDEZA_GUIDE_STONE placed=(" + cell.x + "," + (surfaceY + 2) + "," + cell.y + ")");
        }

        /// <summary>The content key of the outfit worn in the chest slot, or invalid for none.</summary>
        public ContentKey WornOutfit
        {
            get
            {
                if (_equipmentStore == null || _activePack == null || !_actor.IsValid ||
                    !_equipmentStore.TryGet(_actor, out var snapshot) ||
                    !snapshot.TryGetEquipped(EquipmentSlot.Chest, out var worn)) return default;
                return _activePack.Content.GetDeclaration(worn.ItemType).Key;
            }
        }

        /// <summary>Arrival provisions given with the outfit: four polished rice and four moonberries, granted through
        /// the inventory's ordinary admission check. True if any were added.</summary>
        bool GiveArrivalProvisions()
        {
            // The combat preview mode never receives provisions.
            if (_inventories == null || _inventory == null || !_actor.IsValid || _selectedGameplayMode == WorldGameplayMode.CombatPreview) return false;
            var anyAdded = false;
            foreach (var (itemKey, quantity) in new[]
                     {
                         (BuiltInWorldPackIds.PolishedRiceItem, (ushort)4),
                         (BuiltInWorldPackIds.MoonberryItem, (ushort)4)
                     })
            {
                if (!_content.TryResolve(itemKey, out var handle)) continue;
                // Each add is checked against the current inventory revision. ApplyInventory must
                // run before the next item so the second add sees the revision the first one
                // produced.
                if (!_inventories.TryAdd(_actor, _inventory.Revision, new ItemStack(handle, quantity),
                        64, out var nextInventory, out _)) continue;
                ApplyInventory(nextInventory);
                anyAdded = true;
            }
            return anyAdded;
        }

        /// <summary>The title the kept outfit earns, for the seal's swatch and the arrival system notice.</summary>
        public string ReceivedSeal { get { return IsekaiSummoningContent.ArrivalSeal(SummoningGarb()); } }

        /// <summary>Equips the outfit in the chest slot under a free item instance id. On success it reports the
        /// outfit, its seal and any arrival provisions; any refusal leaves the equipment as it was and returns false.</summary>
        bool WearOutfit(ContentKey outfit)
        {
            if (!outfit.IsValid || _equipmentStore == null || _activePack == null || !_actor.IsValid) return false;
            if (!_activePack.Content.TryResolve(outfit, out var outfitHandle) || !outfitHandle.IsValid) return false;
            if (!_equipmentStore.TryGet(_actor, out var snapshot)) return false;
            // An outfit already worn counts as success, with no new instance id, message or
            // provisions.
            if (snapshot.TryGetEquipped(EquipmentSlot.Chest, out var worn) && worn.ItemType == outfitHandle) return true;

            // The first positive instance id not already in use.
            var lineReservations = new HashSet<ItemInstanceId>();
            // The new id is the smallest positive id not held by any owner. For example, ids 1, 2
            // and 4 in use give 3.
            var existing = _equipmentStore.CaptureAll();
            for (var owner = 0; owner < existing.Count; owner++)
                for (var slot = 0; slot < existing[owner].Items.Count; slot++)
                    lineReservations.Add(existing[owner].Items[slot].ItemInstanceId);
            var freeId = 1UL;
            while (lineReservations.Contains(new ItemInstanceId(freeId))) freeId++;

            var accepted = _equipmentStore.TryEquip(_actor, snapshot.Revision, EquipmentSlot.Chest,
                new ItemInstanceId(freeId), outfitHandle, out _);
            Debug.Log("IXDEZA_OUTFIT worn=" + outfit + " accepted=" + accepted);
            if (!accepted) return false;
            var emblemName = BuiltInItemPresentationNames.TryGet(outfit, true, out var humanName)
                ? humanName : outfit.Value;
            var garbSeal = IsekaiSummoningContent.ArrivalSeal(outfit);
            // Provisions are granted only here, after the equip was accepted. The note about rice
            // and moonberries appears only if at least one stack was added.
            _statusMessage = (garbSeal != null ? "Bạn nhận " + garbSeal + " và khoác lên " : "Bạn khoác lên ") +
                emblemName + ". Xem trong bảng Nhân vật." + (GiveArrivalProvisions() ? " Kèm theo ít gạo và quả nguyệt." : string.Empty);
            RefreshStatusTitle();
            if (garbSeal != null)
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Logic);
            if (garbSeal != null)
                AnnounceSystem("Đã nhận " + garbSeal + ". Danh hiệu mới được ghi vào bảng Nhân vật.", false);
            return true;
        }

        /// <summary>The hud button: opens the summoning choice at a placed guide stone in the ground dimension.</summary>
        public bool UseGuideStone()
        {
            if (!_guideStonePlaced || _summoningDialog != null || ActiveDimension != BuiltInWorldPackIds.GroundDimension)
                return false;
            OpenSummoningDialog(false, true);
            // Reports whether the dialog actually opened, not just that it was requested.
            return _summoningDialog != null;
        }

        /// <summary>From the choice card: runs the arrival with the kept outcome, skipping the arrival dialogue.
        /// Refuses without an open card or a kept outcome.</summary>
        public bool AcceptGuideStone()
        {
            var outcome = SavedSummoningOutcome();
            // Without an open card or a kept outcome, nothing changes.
            if (_summoningDialog == null || !outcome.IsValid) return false;
            // The skip flag must be set before Summon reads it. It is reset when the summon fails
            // so a later arrival plays its dialogue.
            _arrivalDialogueSkipped = true;
            if (Summon(outcome)) return true;
            _arrivalDialogueSkipped = false;
            return false;
        }

        /// <summary>The proven cook reports its yield here. The first harvest in the ground dimension starts the
        /// nightfall and the summoning circle, and schedules the choice shortly afterwards.</summary>
        public void NoteHarvestForSummoning()
        {
            if (_summoningOffered || _selectedPack != IxdeZaBuiltInPack.IsekaiRegionSlice || _activePack == null) return;
            if (ActiveDimension != BuiltInWorldPackIds.GroundDimension || HasSummoningOutcome()) return;
            // Marked before scheduling, so later harvests in this session never reschedule the
            // offer.
            _summoningOffered = true;
            // The card opens three seconds after the nightfall completes.
            _summoningOfferAt = Time.realtimeSinceStartup + BeginNightfall() + 3f;
            _statusMessage = "Mặt đất khẽ rung. Một vòng sáng đang hiện ra dưới chân bạn...";
            StartSummoningCircle();
            NoteOpeningHarvest();
            AnnounceSystem("Phát hiện ma pháp trận triệu hồi quy mô lớn dưới chân cá thể.", true);
            Debug.Log("IXDEZA_SUMMONING offer scheduled");
        }

        ulong SummoningRollSeed
        {
            // The seed is cast to uint before widening, so a negative world seed maps to its
            // 32-bit unsigned value. The multiply wraps in 64 bits. A given world seed always
            // yields the same roll, and a seed of 0 rolls the same as having no world.
            get { return environment != null && environment.world != null ? (uint) environment.world.seed * 0x9E3779B97F4A7C15UL : 0UL; }
        }

        /// <summary>Resolves an answer through the content event with the world-seeded roll and summons the
        /// resulting outcome.</summary>
        public bool AnswerSummoning(ContentKey option, out ContentKey outcome, out string failureReason)
        {
            // An option the event does not know fails without summoning.
            if (!SummoningEvent.TryResolve(option, SummoningRollSeed, out outcome))
            {
                failureReason = "Unknown summoning answer.";
                return false;
            }
            Debug.Log("IXDEZA_SUMMONING answer=" + option + " outcome=" + outcome);
            return TrySummon(outcome, out failureReason);
        }
    }
}
