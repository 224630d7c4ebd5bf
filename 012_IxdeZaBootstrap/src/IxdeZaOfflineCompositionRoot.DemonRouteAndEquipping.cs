/*
 * Drives a story route in the floating-islands dimension and moves worn equipment between the bag
 * and equipment slots. Absorbing abyss crystals advances the recorded route step through
 * SetDemonRouteStep. ServiceDemonRoute and ServiceAbyssVision then open dialogues, start visions
 * and return a whiteout strength based on that step and on the _vision* fields they share. The
 * equipment half takes one item out of the bag, swaps it into a slot and puts any displaced item
 * back, undoing earlier steps when a later store call fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using VoxelPlay;
using IxdeZa.Bootstrap.Vfx;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Resolves a pack content key to the VoxelPlay definition bound to it by a linear search
        /// of the voxel bindings. Returns null when no pack or bindings are loaded, when the key
        /// does not resolve to a valid handle, or when no binding matches.
        /// </summary>
        private VoxelDefinition AbyssVoxel(ContentKey key)
        {
            if (_activePack == null || _packBindings == null || _packBindings.VoxelBindings == null) return null;
            ContentHandle content;
            if (!_activePack.Content.TryResolve(key, out content) || !content.IsValid) return null;
            foreach (VoxelPlay4Binding binding in _packBindings.VoxelBindings)
                if (binding.Content == content) return binding.Definition;
            return null;
        }

        private int PaintMadeAbyssChunks()
        {
            if (environment == null || !environment.initialized || _abyssGround == null) return 0;
            // The search box is centred at (0,0,320) with a second vector of 380 by 2048 by 380,
            // which is twice the 190 radius on each horizontal axis.
            double radius = 95 * 2;
            Boundsd bounds = new Boundsd(new Vector3d(0, 0, 320), new Vector3d(radius * 2, 2048, radius * 2));
            // The shared list is cleared before and after use so it holds no chunk references
            // between calls.
            _abyssChunks.Clear();
            environment.GetChunks(bounds, _abyssChunks, ChunkModifiedFilter.NonModified);
            int painted = 0;
            foreach (VoxelChunk chunk in _abyssChunks)
            {
                // Chunks that are not yet populated, already edited or cloud chunks are skipped,
                // so only untouched terrain gets the abyss ground.
                if (chunk == null || !chunk.isPopulated || chunk.modified || chunk.isCloud) continue;
                if (_abyssGround.Paint(chunk))
                {
                    // Only chunks that Paint reports as changed are redrawn and counted; the
                    // return value is that count.
                    environment.ChunkRedraw(chunk, false, true, true, false);
                    painted++;
                }
            }
            _abyssChunks.Clear();
            return painted;
        }

        /// <summary>
        /// Returning true means the hit was consumed, including the cases that only show a refusal
        /// message. Returning false lets normal voxel handling continue. Only the crystal voxel
        /// type in the floating-islands pack and dimension is ever consumed.
        /// </summary>
        private bool TryAbsorbAbyssCrystal(VoxelChunk chunk, int voxelIndex)
        {
            if (_selectedPack != IxdeZaBuiltInPack.FloatingIslands || ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) return false;
            if (chunk == null || chunk.voxels == null || voxelIndex < 0 || voxelIndex >= chunk.voxels.Length) return false;
            VoxelDefinition crystal = AbyssVoxel(IsekaiAbyss.CrystalVoxel);
            if (crystal == null || chunk.voxels[voxelIndex].typeIndex != crystal.index) return false;
            VoxelAddress address;
            if (!TryGetAddress(chunk, voxelIndex, out address)) return false;
            // The local index is read as x + z*16 + y*256 inside a 16-cube chunk. For example,
            // index 300 in chunk (1,0,2) gives x=16+12=28, z=32+(18%16)=34 and y=0+300/256=1.
            int worldX = address.Chunk.X * 16 + address.LocalIndex % 16;
            int worldZ = address.Chunk.Z * 16 + (address.LocalIndex / 16) % 16;
            int worldY = address.Chunk.Y * 16 + address.LocalIndex / (16 * 16);
            // Guardian pylons are checked first, so they break whatever the route progress is.
            if (TryBreakGuardianPylon(worldX, worldY, worldZ)) return true;
            // Abyss weight is sampled at the voxel's centre. Where it is zero or less, the crystal
            // is treated as an ordinary voxel.
            if (IsekaiAbyss.Weight(worldX + 0.5, worldZ + 0.5) <= 0)
                return false;
            if (_abyssGround == null || !_abyssGround.IsCrystalColumn(worldX, worldZ)) return false;
            IsekaiDemonRoute.Step route = DemonRouteStep;
            // Before NeedsCrystals is reached, the crystal stays in place but the hit is still
            // consumed after the warning.
            if (!HasDemonRouteRecord || route < IsekaiDemonRoute.Step.NeedsCrystals)
            {
                AnnounceSystem("Vực tinh: ma tố quá đặc. Cơ thể bạn chưa chịu nổi.", true);
                return true;
            }
            // The removal is one ward-exempt write. If that commit fails, nothing else changes and
            // the hit is not consumed.
            if (!VoxelCallers.CommitWardExempt(
                address.Chunk,
                new[] { new VoxelWrite(address, VoxelValue.Empty) }).IsSuccess)
                return false;
            _abyssGround?.ForgetCrystal(worldX, worldZ);
            PlayTeleportBurst();
            // Past NeedsCrystals the crystal is still removed and shown, but the route count does
            // not change.
            if (route != IsekaiDemonRoute.Step.NeedsCrystals) { AnnounceSystem("Hấp thụ Vực tinh. Ma tố trong người cuộn lên rồi lắng xuống.", false); return true; }
            // With 2 crystals recorded, taken becomes 3: the message shows 3/3, the step moves to
            // Enthroned and the completion dialogue opens. Mathf.Min keeps the displayed count at
            // no more than 3.
            int taken = DemonRouteCrystals + 1;
            AnnounceSystem("Hấp thụ Vực tinh (" + Mathf.Min(taken, 3) + "/" + 3 + "). Ma tố tăng.", false);
            if (taken >= 3)
            {
                SetDemonRouteStep(IsekaiDemonRoute.Step.Enthroned, taken);
                AnnounceSystem("Ma tố đã đủ. Ngai Thống Khổ đang gọi.", true);
                OpenDemonDialogue(IsekaiDemonRoute.CreateCrystalsDone());
            }
            else SetDemonRouteStep(IsekaiDemonRoute.Step.NeedsCrystals, taken);
            return true;
        }
        private bool TryBeginDemonArrival(ContentKey outfit)
        {
            // The arrival only starts when no route record exists or the step is None. It resets
            // the record to None with zero crystals and keeps the outfit until the first vision
            // ends.
            if (HasDemonRouteRecord && DemonRouteStep != IsekaiDemonRoute.Step.None) return false;
            SetDemonRouteStep(IsekaiDemonRoute.Step.None, 0);
            StartAbyssVision(1);
            _visionOutfit = outfit;
            return true;
        }
        private void StartAbyssVision(int kind)
        {
            // Kind 1 is the first awakening and kind 2 the throne awakening; 0 means no vision is
            // running. A _visionBrokenAt of -1 marks that the break has not happened yet.
            _visionKind = kind;
            _visionStartedAt = Time.unscaledTime;
            _visionBrokenAt = -1;
            _visionGaugeShown = 0;
            _visionDialogueOpened = false;
            _visionDialogueRead = false;
            AnnounceSystemNow(kind == 1
                ? "Phát hiện: Ngai Thống Khổ đang dung hợp với ký chủ."
                : "Ngai Thống Khổ tiếp nhận ma tố. Dung hợp lần hai.", true);
            Debug.Log("IXDEZA_DEMON_ROUTE vision=" + kind);
        }
        /// <summary>
        /// Returns an overlay strength from 0 to 1. The phases run in order: the gauge percentages,
        /// the vision dialogue, a break frame that returns 1, a 2.6-second flickering fade, and
        /// then FinishAbyssVision.
        /// </summary>
        private float ServiceAbyssVision()
        {
            if (_visionKind == 0) return 0;
            float now = Time.unscaledTime;
            if (_visionBrokenAt >= 0)
            {
                float fade = now - _visionBrokenAt;
                // For example, 1.3 seconds into the fade the strength is 0.5 times (0.75 +
                // 0.25·sin 26).
                if (fade < 2.6f)
                    return Mathf.Lerp(1, 0, fade / 2.6f) * (0.75f + 0.25f * Mathf.Sin(fade * 20));
                FinishAbyssVision();
                return 0;
            }
            int[] script = _visionKind == 1 ? IsekaiDemonRoute.FirstAwakening : IsekaiDemonRoute.SecondAwakening;
            float elapsed = now - _visionStartedAt;
            int shown = Mathf.Min(script.Length, Mathf.FloorToInt(elapsed / AbyssGaugeInterval));
            // The loop catches up when one frame gap covers several AbyssGaugeInterval steps, so
            // no percentage line is skipped.
            while (_visionGaugeShown < shown)
            {
                AnnounceSystemNow("Thức tỉnh Ma Vương: " + script[_visionGaugeShown] + "%", false);
                _visionGaugeShown++;
            }
            // t rises from 0 to 1 across the whole script, raising the flicker frequency from 5 to
            // 11 and the whiteout base towards CrouchEyeShare.
            float t = Mathf.Clamp01(elapsed / (script.Length * AbyssGaugeInterval));
            float flicker = 0.5f + 0.5f * Mathf.Sin(elapsed * Mathf.Lerp(5f, 11f, t));
            float whiteout = Mathf.Lerp(0.25f, CrouchEyeShare, t) * (StockCameraRise + 0.2f * flicker);
            // The vision dialogue waits until any other dialogue has closed, and
            // _visionDialogueOpened keeps it from opening twice.
            if (_visionGaugeShown >= script.Length && !_visionDialogueOpened && !IsDialogueOpen)
            {
                _visionDialogueOpened = true;
                WorldDialogueSequence line = _visionKind == 1 ? IsekaiDemonRoute.CreateVision() : IsekaiDemonRoute.CreateSecondVision();
                OpenDemonDialogue(line, () => _visionDialogueRead = true);
            }
            // The break fires as soon as the vision dialogue closes, whether or not its read
            // callback set _visionDialogueRead.
            if (_visionDialogueOpened && !IsDialogueOpen)
            {
                _visionBrokenAt = now;
                AnnounceSystemNow(_visionKind == 1
                    ? "Lỗi: linh hồn ký chủ vẫn còn buộc vào thế giới gốc. Thức tỉnh bị gián đoạn."
                    : "Thức tỉnh Ma Vương: 99,9% — gián đoạn bởi: Ký ức.", true);
                PlayTeleportBurst();
                return 1;
            }
            return whiteout;
        }
        private void FinishAbyssVision()
        {
            // _visionKind is cleared first so that ServiceDemonRoute, which skips while a vision
            // runs, can act again.
            int broken = _visionKind;
            _visionKind = 0;
            IsekaiDemonFolk.Folk folk = AbyssFolk;
            if (broken == 1)
            {
                AnnounceSystemNow("Danh hiệu: Ma vương kế vị (chưa thức tỉnh).", false);
                ContentKey outfit = _visionOutfit;
                _visionOutfit = default(ContentKey);
                // MetSteward is recorded before the dialogue. If it closes without its callback,
                // ServiceDemonRoute reopens the steward dialogue. The outfit is copied to a local
                // and the field cleared, so only this callback can wear it.
                SetDemonRouteStep(IsekaiDemonRoute.Step.MetSteward, 0);
                OpenDemonDialogue(IsekaiDemonRoute.CreateStewardDialogue(folk), () =>
                {
                    if (outfit.IsValid) WearOutfit(outfit);
                    SetDemonRouteStep(IsekaiDemonRoute.Step.SeeFolk, 0);
                });
                return;
            }
            // The second vision ends the route at PrototypeEnd and keeps the recorded crystal
            // count.
            OpenDemonDialogue(IsekaiDemonRoute.CreateEpilogue(folk), () => { SetDemonRouteStep(IsekaiDemonRoute.Step.PrototypeEnd, DemonRouteCrystals); AnnounceSystemNow("Nhánh Ma Vương (bản demo) đã hết. Còn tiếp...", false); });
        }
        private void ServiceDemonRoute()
        {
            // Nothing happens while a vision, travel arrival or veil is active, while the
            // controller is missing, or while any dialogue, summoning window or input-capturing UI
            // is open.
            if (!HasDemonRouteRecord || _visionKind != 0 || IsTravelArrivalHeld || _travelVeilActive || controller == null) return;
            if (IsDialogueOpen || _summoningDialog != null || _summoningCard != null || _playerUi != null && _playerUi.InputCaptured) return;
            switch (DemonRouteStep)
            {
                case IsekaiDemonRoute.Step.MetSteward:
                    // Reaching MetSteward here means the steward dialogue closed before its
                    // callback. It is reopened until it completes.
                    OpenDemonDialogue(IsekaiDemonRoute.CreateStewardDialogue(AbyssFolk), () => SetDemonRouteStep(IsekaiDemonRoute.Step.SeeFolk, 0));
                    return;
                case IsekaiDemonRoute.Step.SeeFolk:
                {
                    if (IsTalkOpen) return;
                    float distance;
                    // The folk scene opens once the player is within 4.5 units of the folk speaker
                    // figure.
                    if (TryFindOpeningFigure(IsekaiDemonRoute.FolkSpeaker, out distance) && distance <= 4.5f)
                        OpenFolkScene();
                    return;
                }
                case IsekaiDemonRoute.Step.Enthroned:
                    Vector3 seat;
                    // The second vision needs the throne seat, a Flat offset of 3.2 or less and
                    // the guardian's permission.
                    if (TryGetThroneSeat(out seat) && Flat(seat - controller.transform.position) <= 3.2f && GuardianLetsThroneBe())
                        StartAbyssVision(2);
                    return;
            }
        }
        private bool TryGetThroneSeat(out Vector3 seat)
        {
            seat = default(Vector3);
            WorldStructureBlueprint blueprint = IsekaiStructureBlueprints.DemonThrone;
            Vector3 site;
            WorldStructureAnchor arrival = default(WorldStructureAnchor), throne = default(WorldStructureAnchor);
            // The recorded site is treated as the position of the blueprint's arrival anchor. The
            // seat is that position plus the throne anchor's offset from it.
            if (!TryGetRecordedSiteAnchor(BuiltInWorldPackIds.FloatingIslandsDimension, IsekaiStructureBlueprints.DemonThroneSite, out site) || !blueprint.TryGetAnchor("arrival", ref arrival) || !blueprint.TryGetAnchor("throne", ref throne)) return false;
            // For example, arrival (5,1,5) and throne (5,3,12) give seat = site + (0,2,7).
            seat = site + new Vector3(throne.X - arrival.X, throne.Y - arrival.Y, throne.Z - arrival.Z);
            return true;
        }
        private string DescribeDemonRouteStep()
        {
            // Returns null outside the floating-islands dimension, without a route record, or when
            // the step has no guidance text. At SeeFolk and Enthroned the way to the target is
            // appended.
            if (!HasDemonRouteRecord || ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) return null;
            IsekaiDemonRoute.Step step = DemonRouteStep;
            string guidance = IsekaiDemonRoute.Guidance(step, AbyssFolk, DemonRouteCrystals);
            if (guidance == null) return null;
            Vector3 place;
            if (step == IsekaiDemonRoute.Step.SeeFolk && TryFindOpeningFigurePosition(IsekaiDemonRoute.FolkSpeaker, out place))
                return guidance + DescribeWayTo(place);
            if (step == IsekaiDemonRoute.Step.Enthroned && TryGetThroneSeat(out place)) return guidance + DescribeWayTo(place);
            return guidance;
        }
        private void DisposeAbyss()
        {
            // The overlay's painter link is cleared before the reference is dropped. Zeroing
            // _visionKind ends any running vision without FinishAbyssVision, so the route step
            // stays as it is.
            if (_abyssOverlay != null) _abyssOverlay.GroundPainter = null;
            _abyssOverlay = null;
            _abyssGround = null;
            if (_abyssAmbience != null) Destroy(_abyssAmbience.gameObject);
            _abyssAmbience = null;
            IxdeZaPostProcessing.AbyssGrade = 0;
            IxdeZaPostProcessing.AbyssPulse = 0;
            _visionKind = 0;
        }
        private void HookDemonRouteUi()
        {
            // The flag ensures the quest source and talk topics are registered only once.
            if (_demonRouteUiHooked) return;
            _demonRouteUiHooked = true;
            AddQuestSource(DemonRouteQuests);
            AddTalkTopics(DemonFolkTopics);
        }
        private string DemonRouteSpeakerRole(ContentKey speaker)
        {
            return IsekaiDemonRoute.SpeakerRole(speaker, AbyssFolk);
        }
        private void OpenDemonDialogue(WorldDialogueSequence sequence, Action read = null)
        {
            // Every route dialogue goes through one story scene with the route's own speaker name
            // and role resolvers.
            OpenStoryScene(sequence, DemonRouteSpeakerName, read, DemonRouteSpeakerRole);
        }
        private IEnumerable<IxdeZaQuestUiEntry> DemonRouteQuests()
        {
            // Yields at most one quest entry. It is marked complete once the step reaches
            // PrototypeEnd, and the location text is filled only inside the floating-islands
            // dimension.
            if (!StoryQuestsApply || !HasDemonRouteRecord) yield break;
            IsekaiDemonRoute.Step step = DemonRouteStep;
            IsekaiDemonFolk.Folk folk = AbyssFolk;
            (string, bool)[] learned = IsekaiDemonRoute.QuestSteps(step, folk, DemonRouteCrystals);
            IxdeZaQuestStepUi[] steps = new IxdeZaQuestStepUi[learned.Length];
            for (int i = 0; i < learned.Length; i++) steps[i] = new IxdeZaQuestStepUi(learned[i].Item1, learned[i].Item2);
            string where = string.Empty;
            if (ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension)
            {
                Vector3 place;
                if (step == IsekaiDemonRoute.Step.SeeFolk && TryFindOpeningFigurePosition(IsekaiDemonRoute.FolkSpeaker, out place)) where = DescribeWayTo(place).Trim();
                else if (step == IsekaiDemonRoute.Step.Enthroned && TryGetThroneSeat(out place)) where = DescribeWayTo(place).Trim();
            }
            yield return new IxdeZaQuestUiEntry("isekai_demon_route", IxdeZaQuestKind.Story, "Kẻ suýt thức tỉnh", IsekaiDemonRoute.QuestSummary(step), steps, "Nhánh Ma Vương · Ngai Thống Khổ", where, null, step >= IsekaiDemonRoute.Step.PrototypeEnd, null, null, true);
        }
        private IEnumerable<IxdeZaTalkTopic> DemonFolkTopics(IxdeZaFigure figure)
        {
            // Topics appear only for the folk speaker figure, and only for steps that have a folk
            // question.
            if (figure == null || !figure.Speaker.IsValid || figure.Speaker != IsekaiDemonRoute.FolkSpeaker || !HasDemonRouteRecord) yield break;
            IsekaiDemonRoute.Step step = DemonRouteStep;
            string question = IsekaiDemonRoute.FolkTopic(step);
            if (question == null) yield break;
            if (step == IsekaiDemonRoute.Step.SeeFolk)
            {
                // At SeeFolk the topic closes the talk window and opens the full folk scene, which
                // then advances the route.
                yield return new IxdeZaTalkTopic(question, delegate(IxdeZaFigure active) { CloseTalk(); OpenFolkScene(); }, IxdeZaDialogueChoiceKind.Primary);
                yield break;
            }
            // The answer reads DemonRouteStep and the crystal count when chosen, not the values
            // from when the topic was built.
            yield return new IxdeZaTalkTopic(question, delegate(IxdeZaFigure active) { SayInTalk(IsekaiDemonRoute.FolkAnswer(DemonRouteStep, AbyssFolk, DemonRouteCrystals)); }, IxdeZaDialogueChoiceKind.Primary);
        }
        private void OpenFolkScene()
        {
            // This guard covers both openers, the proximity check in ServiceDemonRoute and the
            // talk topic, so the scene cannot start twice or at the wrong step.
            if (DemonRouteStep != IsekaiDemonRoute.Step.SeeFolk || IsDialogueOpen) return;
            OpenDemonDialogue(IsekaiDemonRoute.CreateFolkDialogue(AbyssFolk), delegate
            {
                SetDemonRouteStep(IsekaiDemonRoute.Step.NeedsCrystals, 0);
                AnnounceSystem("Nhiệm vụ mới: hấp thụ " + 3 + " Vực tinh quanh Ngai Thống Khổ.", false);
            });
        }

        public bool SupportsWornEquipment
        {
            get
            {
                // Every member that the worn-equipment operations dereference must be present.
                return IsReady && _equipmentStore != null && _inventory != null
                    && _inventories != null && _actor.IsValid && _content != null;
            }
        }

        public EquipmentWearKind WearKindOf(ContentKey item)
        {
            return IsekaiAccessoryContent.WearKindOf(item);
        }

        public void DescribeWorn(ContentKey[] into)
        {
            // Fills the array in the order of EquipmentWornSlots.All. An entry past that list, an
            // empty slot, or a store that cannot be read leaves default(ContentKey).
            if (into == null) return;
            EquipmentSnapshot snapshot = null;
            bool known = SupportsWornEquipment && _equipmentStore.TryGet(_actor, out snapshot);
            IReadOnlyList<EquipmentSlot> slots = EquipmentWornSlots.All;
            for (int i = 0; i < into.Length; i++)
            {
                into[i] = default(ContentKey);
                EquippedItem slot;
                if (known && i < slots.Count && snapshot.TryGetEquipped(slots[i], out slot))
                    into[i] = _content.GetDeclaration(slot.ItemType).Key;
            }
        }

        public bool EquipFromBag(int bagSlot, EquipmentSlot target)
        {
            // The steps run in order: validate, remove one item from the bag, take off the current
            // item, wear the new one, then return the old one. Each failure undoes the steps
            // already done.
            if (RejectPendingCreativePublication()) return false;
            if (!SupportsWornEquipment)
                return false;
            if (bagSlot < 0 || bagSlot >= _inventory.SlotCount)
                return false;
            ItemStack stack = _inventory.GetSlot(bagSlot);
            if (stack.IsEmpty)
                return false;
            ContentKey key = _content.GetDeclaration(stack.Item).Key;
            EquipmentWearKind kind = IsekaiAccessoryContent.WearKindOf(key);
            if (kind == EquipmentWearKind.Unspecified)
                return Refuse("Món này không đeo hay mặc được.");
            EquipmentSnapshot snapshot;
            if (!_equipmentStore.TryGet(_actor, out snapshot))
                return false;
            if (target == EquipmentSlot.Unspecified)
                target = EquipmentWornSlots.SlotFor(kind, snapshot);
            if (!EquipmentWornSlots.Accepts(target, kind))
                return Refuse("Ô này không đeo được " + ItemName(key)
                    + ": hãy đặt vào ô "
                    + IsekaiAccessoryContent.SlotName(kind, true).ToLowerInvariant() + ".");
            EquippedItem previous;
            bool occupied = snapshot.TryGetEquipped(target, out previous);
            if (occupied && previous.ItemType == stack.Item)
                return Refuse("Bạn đang đeo món này ở ô đó rồi.");
            // The room check is only needed with more than one item. Taking the last item empties
            // its bag slot, which then has room for the displaced one. With a stack of 2, the slot
            // stays filled.
            if (occupied && stack.Quantity > 1
                && !BagHasRoomFor(new ItemStack(previous.ItemType, 1)))
                return Refuse("Túi đã đầy, không còn chỗ cho món đang đeo.");
            InventorySnapshot snapAfter;
            InventoryMutationError error;
            // Passing the bag revision makes the removal fail if the bag changed since it was
            // read.
            if (!_inventories.TryRemoveFromSlot(_actor, _inventory.Revision, bagSlot,
                stack.Item, 1, out snapAfter, out error))
                return Refuse("Không lấy được món trong túi: " + error + ".");
            ApplyInventory(snapAfter);
            // afterTake starts as the original snapshot, so an empty slot is equipped against the
            // revision that was read.
            EquipmentSnapshot afterTake = snapshot;
            if (occupied && !_equipmentStore.TryUnequip(_actor, snapshot.Revision,
                target, out afterTake))
            {
                PutBackInBag(stack.Item, bagSlot);
                return false;
            }
            EquipmentSnapshot resulting;
            if (!_equipmentStore.TryEquip(_actor, afterTake.Revision, target,
                FreeItemInstance(), stack.Item, out resulting))
            {
                // The store is re-read to put the previous item back under the current revision.
                // That result is not checked before the new item returns to the bag.
                if (occupied && _equipmentStore.TryGet(_actor, out afterTake))
                    _equipmentStore.TryEquip(_actor, afterTake.Revision, target,
                        previous.ItemInstanceId, previous.ItemType, out resulting);
                PutBackInBag(stack.Item, bagSlot);
                return Refuse("Không đeo được " + ItemName(key) + ".");
            }
            // The displaced item returns to the bag, with the slot the new item came from
            // preferred.
            if (occupied) PutBackInBag(previous.ItemType, bagSlot);
            WornChanged();
            Debug.Log("IXDEZA_EQUIP wore=" + key + " slot=" + target
                + (occupied ? " took_off=" + _content.GetDeclaration(previous.ItemType).Key : string.Empty));
            return CompleteAcceptedAction((kind == EquipmentWearKind.Clothing ? "Bạn đã mặc " : "Bạn đã đeo ") + ItemName(key) + "."
                + (occupied ? " " + ItemName(_content.GetDeclaration(previous.ItemType).Key) + " được cất vào túi." : string.Empty));
        }

        public bool UnequipToBag(EquipmentSlot slot, int bagSlot)
        {
            if (RejectPendingCreativePublication()) return false;
            if (!SupportsWornEquipment || !EquipmentWornSlots.IsWorn(slot))
                return false;
            EquipmentSnapshot snapshot;
            EquippedItem item;
            if (!_equipmentStore.TryGet(_actor, out snapshot)
                || !snapshot.TryGetEquipped(slot, out item))
                return false;
            // Prefer the chosen bag slot when it is free or holds something
            // the same slot could wear instead; otherwise any room will do,
            // and if there is none the worn item is left exactly as it is.
            if (bagSlot >= 0 && bagSlot < _inventory.SlotCount)
            {
                ItemStack candidate = _inventory.GetSlot(bagSlot);
                if (!candidate.IsEmpty)
                {
                    ContentKey candidateKey = _content.GetDeclaration(candidate.Item).Key;
                    if (EquipmentWornSlots.Accepts(slot,
                        IsekaiAccessoryContent.WearKindOf(candidateKey)))
                        return EquipFromBag(bagSlot, slot);
                    // -1 tells PutBackInBag to accept whichever slot the add chooses.
                    bagSlot = -1;
                }
            }
            ItemStack needed = new ItemStack(item.ItemType, 1);
            // This pre-check means nothing is taken off when the bag is already full.
            if (!BagHasRoomFor(needed))
                return Refuse("Túi đã đầy, không còn chỗ cho món đang đeo.");
            EquipmentSnapshot after;
            if (!_equipmentStore.TryUnequip(_actor, snapshot.Revision, slot, out after))
                return false;
            if (!PutBackInBag(item.ItemType, bagSlot))
            {
                EquipmentSnapshot resulting;
                // The rollback re-equips the same item instance on the revision returned by the
                // take-off.
                if (!_equipmentStore.TryEquip(_actor, after.Revision, slot,
                    item.ItemInstanceId, item.ItemType, out resulting))
                    Debug.LogWarning("IXDEZA_EQUIP could not be put back on after a refused take-off");
                return Refuse("Túi đã đầy, không còn chỗ cho món đang đeo.");
            }
            WornChanged();
            ContentKey tookOff = _content.GetDeclaration(item.ItemType).Key;
            Debug.Log("IXDEZA_EQUIP took_off=" + tookOff + " slot=" + slot);
            return CompleteAcceptedAction("Đã tháo " + ItemName(tookOff) + ", cất vào túi đồ.");
        }

        private bool PutBackInBag(ContentHandle item, int wanted)
        {
            // Adds one item, passing MostOf(item) to the add. It returns false only when the add
            // fails, and a preferred slot that cannot be used does not count as a failure.
            ItemStack stack = new ItemStack(item, 1);
            InventorySnapshot result;
            InventoryMutationError error;
            if (!_inventories.TryAdd(_actor, _inventory.Revision, stack, MostOf(item),
                out result, out error))
            {
                Debug.LogWarning("IXDEZA_EQUIP no room in the bag for " + _content.GetDeclaration(item).Key);
                return false;
            }
            ApplyInventory(result);
            // Adding may have put the item into another slot and left the
            // wanted one free; a single loose item is then moved there.
            if (wanted < 0 || wanted >= result.SlotCount || !result.GetSlot(wanted).IsEmpty)
                return true;
            // Only a loose single item of this type is moved, and a stack it merged into is not
            // split. If the move fails, the item stays where it was added and true is still
            // returned.
            for (int i = 0; i < result.SlotCount; i++)
            {
                ItemStack held = result.GetSlot(i);
                if (held.IsEmpty || held.Item != item || held.Quantity != 1) continue;
                InventorySnapshot moved;
                if (!_inventories.TryMoveStack(_actor, result.Revision, i, wanted,
                    1, MostOf(item), out moved, out error)) break;
                ApplyInventory(moved);
                break;
            }
            return true;
        }
    }
}
