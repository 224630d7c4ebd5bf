/*
 * Runs several gameplay services for the offline root: the summoning-circle and teleport effects
 * at the actor's feet, taking the worn body outfit off into the bag or an open container, finding
 * which outfits the player owns, standing the player back up after health hits zero, night
 * detection with a smooth nightfall, the quest journal list, and the learned-station check for
 * crafting. Each call of the Service methods moves forward state held in fields: _summoningCircle
 * holds an effect handle, and _respawnAt and _nightfallStartedAt use -1 to mean idle. Both undress
 * paths check for room, unequip, store the outfit, and re-equip it if storing fails. The quest
 * list is rebuilt on each request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>
        /// Skips batch mode, disabled effects, or a circle whose handle is still valid, so repeated
        /// calls never stack circles; the handle stays in _summoningCircle for
        /// ServiceSummoningCircle to track.
        /// </summary>
        private void StartSummoningCircle()
        {
            if (UnityEngine.Application.isBatchMode || !VfxSystem.Enabled || _summoningCircle.IsValid) return;
            // Without a feet position nothing plays and the handle stays invalid, so a later call
            // can try again.
            if (!TryGetAbilityVfxFeet(_actor, out Vector3 spot, out _)) return;
            _summoningCircle = VfxSystem.Shared.Play("summon_circle", spot, Quaternion.identity);
            Debug.Log("IXDEZA_SUMMONING circle opened valid=" + _summoningCircle.IsValid);
        }

        /// <summary>
        /// Keeps the circle only while on the ground dimension with no saved outcome and an offer,
        /// summoning dialog or dialogue open.
        /// </summary>
        private void ServiceSummoningCircle()
        {
            if (!_summoningCircle.IsValid) return;
            var fx = VfxSystem.Shared;
            bool attending = ActiveDimension == BuiltInWorldPackIds.GroundDimension
                && !HasSummoningOutcome() && (IsSummoningOfferPending || IsSummoningDialogOpen || IsDialogueOpen);
            // The same branch also handles an effect that ended by itself. Resetting the handle to
            // default lets StartSummoningCircle open a fresh circle later.
            if (!attending || !fx.IsAlive(_summoningCircle))
            {
                if (fx.IsAlive(_summoningCircle)) fx.Stop(_summoningCircle);
                _summoningCircle = default;
                return;
            }
            // Moves the circle to the actor's feet on every call so it follows the player; if the
            // feet can't be found it stays where it was.
            if (TryGetAbilityVfxFeet(_actor, out Vector3 spot, out _)) fx.SetPose(_summoningCircle, spot, Quaternion.identity);
        }

        private void PlayTeleportBurst()
        {
            if (UnityEngine.Application.isBatchMode || !VfxSystem.Enabled) return;
            // Fire and forget: the handle is not kept, so the burst can't be moved or stopped
            // afterwards.
            if (TryGetAbilityVfxFeet(_actor, out Vector3 spot, out _)) VfxSystem.Shared.Play("teleport_burst", spot, Quaternion.identity);
        }

        /// <summary>
        /// _inventories is checked only in UndressToBag, because ContainerUndress never uses it.
        /// </summary>
        public bool CanUndress => IsReady && _equipmentStore != null && _inventory != null && WornOutfit.IsValid;

        public bool UndressToBag()
        {
            // The equipment snapshot's Revision is what TryUnequip must match.
            if (!CanUndress || _inventories == null
                || !_equipmentStore.TryGet(_actor, out EquipmentSnapshot equipment)
                || !equipment.TryGetEquipped(EquipmentSlot.Body, out EquippedItem worn)) return false;

            // The stack records only the item type and a count of 1; the worn instance id is used
            // only when putting the outfit back.
            var folded = new ItemStack(worn.ItemType, 1);
            // This check runs before anything changes, so a full bag refuses the action with the
            // outfit still worn.
            if (!BagHasRoomFor(folded)) return Refuse("Túi đã đầy, không còn chỗ cho bộ đang mặc.");
            // Take the outfit off only once the bag has room; if the bag still
            // refuses it, put it back on instead of losing it.
            if (!_equipmentStore.TryUnequip(_actor, equipment.Revision, EquipmentSlot.Body, out EquipmentSnapshot after)) return false;
            // MostOf(folded.Item) supplies the stack cap, and _inventory.Revision must match for
            // the add to go through.
            if (!_inventories.TryAdd(_actor, _inventory.Revision, folded, MostOf(folded.Item), out InventorySnapshot bag, out _))
            {
                PutOutfitBack(worn, after);
                return Refuse("Túi đã đầy, không còn chỗ cho bộ đang mặc.");
            }
            // Installs the returned snapshot so _inventory already holds the outfit before the
            // success message is built.
            ApplyInventory(bag);
            return Undressed(worn.ItemType, "túi đồ");
        }

        /// <summary>"Cởi vào tủ" while a tủ is open, folds into it instead of
        /// the bag.</summary>
        public bool ContainerUndress()
        {
            // Only a piece of the Container kind qualifies; other open workstations are refused.
            if (!CanUndress || !TryGetOpenContainer(out WorkstationStore containers, out WorkstationSnapshot container)
                || _openContainerPiece.PieceKind != IsekaiFurnitureContent.Kind.Container) return false;
            if (!_equipmentStore.TryGet(_actor, out EquipmentSnapshot equipment)
                || !equipment.TryGetEquipped(EquipmentSlot.Body, out EquippedItem worn)) return false;

            var folded = new[] { new ItemStack(worn.ItemType, 1) };
            // A dry run with onlyCheck true tests whether the outfit fits without changing the
            // container. The second call below repeats it with onlyCheck false, using the same
            // captured Revision.
            if (!containers.TryDeposit(container.Origin, container.Revision, folded, MostOf, onlyCheck: true, out WorkstationSnapshot _, out _))
                return Refuse("Tủ đã đầy, không còn chỗ cho bộ đang mặc.");
            if (!_equipmentStore.TryUnequip(_actor, equipment.Revision, EquipmentSlot.Body, out EquipmentSnapshot after)) return false;
            if (!containers.TryDeposit(container.Origin, container.Revision, folded, MostOf, onlyCheck: false, out WorkstationSnapshot _, out _))
            {
                PutOutfitBack(worn, after);
                return Refuse("Tủ đã đầy, không còn chỗ cho bộ đang mặc.");
            }
            // The container's display name is lowercased so it reads naturally inside the message.
            return Undressed(worn.ItemType, _openContainerPiece.VietnameseName.ToLowerInvariant());
        }

        /// <summary>
        /// Returns true at the first empty slot, or at a slot of the same item where the sum stays
        /// within the cap. For example, with a cap of 1, a slot already holding one of that outfit
        /// gives 1 + 1 = 2, which is over, so only an empty slot works.
        /// </summary>
        private bool BagHasRoomFor(ItemStack stack)
        {
            ushort most = MostOf(stack.Item);
            for (int index = 0; index < _inventory.SlotCount; index++)
            {
                ItemStack slot = _inventory.GetSlot(index);
                if (slot.IsEmpty || (slot.Item == stack.Item && slot.Quantity + stack.Quantity <= most)) return true;
            }
            return false;
        }

        private void PutOutfitBack(EquippedItem worn, EquipmentSnapshot after)
        {
            // Re-equips against after.Revision, the snapshot left by the unequip. If there is no
            // snapshot or the equip fails, only a warning is logged, and the caller still refuses.
            if (after == null || !_equipmentStore.TryEquip(_actor, after.Revision, EquipmentSlot.Body, worn.ItemInstanceId, worn.ItemType, out _))
                Debug.LogWarning("IXDEZA_OUTFIT could not be put back on after a refused undress");
        }

        /// <summary>
        /// Resolves the handle to its key for the log line and the display name, and refreshes the
        /// status title because the worn outfit changed. The result is whatever
        /// CompleteAcceptedAction returns.
        /// </summary>
        private bool Undressed(ContentHandle item, string where)
        {
            ContentKey outfit = _content.GetDeclaration(item).Key;
            Debug.Log("IXDEZA_OUTFIT taken off=" + outfit + " into=" + where);
            RefreshStatusTitle();
            return CompleteAcceptedAction("Đã cởi " + IxdeZaItemPalette.LoadDisplayName(_content, outfit, true) + ", cất vào " + where + ".");
        }

        /// <summary>True when the outfit is worn or somewhere the player
        /// inventory can reach — the bag or any tủ/chum.</summary>
        private bool PossessesOutfit(ContentKey outfit)
        {
            // Slots store handles, so the key is resolved first; a key that can't be resolved
            // counts as not owned.
            if (!outfit.IsValid || _content == null || !_content.TryResolve(outfit, out ContentHandle item)) return false;
            // The worn outfit is compared by key, so this check needs no slot scan.
            if (WornOutfit == outfit) return true;
            if (_inventory != null)
            {
                for (int index = 0; index < _inventory.SlotCount; index++)
                {
                    ItemStack slot = _inventory.GetSlot(index);
                    if (!slot.IsEmpty && slot.Item == item) return true;
                }
            }
            // Scans every slot of every snapshot in every container store and returns at the first
            // match, so the cost grows with the total number of container slots.
            foreach (WorkstationStore containers in _containers.Values)
            {
                IReadOnlyList<WorkstationSnapshot> captured = containers.CaptureAll();
                for (int shown = 0; shown < captured.Count; shown++)
                    for (int index = 0; index < captured[shown].Slots.Count; index++)
                    {
                        ItemStack slot = captured[shown].Slots[index];
                        if (!slot.IsEmpty && slot.Item == item) return true;
                    }
            }
            return false;
        }

        /// <summary>The worn outfit when it carries an arrival seal; otherwise
        /// the arrival outfit of the saved summoning answer if the player owns it.</summary>
        private ContentKey SummoningGarb()
        {
            ContentKey worn = WornOutfit;
            // A worn outfit with an arrival seal always wins, even over the saved answer's outfit.
            if (IsekaiSummoningContent.ArrivalSeal(worn) != null) return worn;
            ContentKey chosen = IsekaiSummoningContent.ArrivalOutfit(SavedSummoningOutcome());
            // Falls back to the worn outfit, seal or not, when the saved answer has no valid
            // outfit or the player doesn't own it.
            return chosen.IsValid && PossessesOutfit(chosen) ? chosen : worn;
        }

        /// <summary>Test-only: fixes the catalog root and the world id; must be
        /// called before the world activates.</summary>
        internal void ConfigureDeterministicCatalogForProbe(string catalogRoot, Guid worldId)
        {
            // An empty Guid is rejected so the fixture always has a real id.
            if (worldId == Guid.Empty) throw new ArgumentException("A valid fixture world ID is required.", nameof(worldId));
            // Also refused while an interactive launch is running, not only once the world is
            // ready.
            if (IsReady || _interactiveOfflineLaunchInFlight)
                throw new InvalidOperationException("Configure the fixture before world activation.");
            // The catalog is built on _offlineWorldCatalogRoot after this call, with an id factory
            // that always returns worldId.
            ConfigureInteractiveWorldCatalogForTests(catalogRoot);
            _offlineWorldCatalog = new IxdeZaOfflineWorldCatalog(
                _offlineWorldCatalogRoot, () => worldId);
        }

        /// <summary>True between falling and standing back up.</summary>
        public bool IsRespawnPending => _respawnAt >= 0f;

        /// <summary>Death is a brief trance, not a lesson: stand back up at bed
        /// or village (no bed), with every pocket and every house kept.</summary>
        private void ServiceRespawn()
        {
            // Respawn runs only in the isekai pack's Free mode, once everything it uses exists.
            if (!_identityLaunchKind.HasValue || _selectedPack != IxdeZaBuiltInPack.Isekai
                || _selectedGameplayMode != WorldGameplayMode.Free || !IsReady || _abilityAuthority == null
                || _activePack == null || controller == null) return;
            // With no health resource in the combat profile, respawn never triggers.
            ContentHandle health = _activePack.CombatProfile?.Health ?? default;
            if (!health.IsValid || !_abilityAuthority.TryGetResourceValue(_actor, health, out int value)) return;
            // Any positive health cancels a pending respawn, so recovering during the trance
            // clears the timer.
            if (value > 0) { _respawnAt = -1f; return; }
            // While arrival is held or the summoning dialog is open, the timer doesn't start or
            // advance to standing up.
            if (IsTravelArrivalHeld || IsSummoningDialogOpen) return;
            // Real time since startup is not scaled, so the two-second trance lasts the same
            // whatever Time.timeScale is.
            float now = Time.realtimeSinceStartup;
            if (_respawnAt < 0f)
            {
                // Faded for a moment, then put back on your feet, missing nothing.
                _respawnAt = now + 2f;
                SetRejectedStatus("Bạn kiệt sức ngã xuống...");
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionRejected, IxdeZaUiMessageSeverity.Warning);
                return;
            }
            if (now < _respawnAt) return;
            // _respawnAt is left set, so every later call retries until a point is found.
            if (!TryGetRespawnPoint(out Vector3 point, out bool onGround)) return; // wait until there is ground
            _respawnAt = -1f;
            // A share of 1 restores full health. Hunger goes up to half only where hunger applies,
            // and neither is ever lowered.
            RaiseResourceTo(health, 1f);
            if (HungerAppliesHere && _content.TryResolve(BuiltInWorldPackIds.Hunger, out ContentHandle hunger))
                RaiseResourceTo(hunger, 0.5f);
            // The actor is pinned before the arrival hold begins. For ground points, the hold
            // point is then set to the point and the actor pinned again.
            PinActorForTravelArrival(point);
            BeginTravelArrivalHold(point);
            if (onGround) { _travelArrivalHoldPoint = point; PinActorForTravelArrival(point); }
            // Tells the voxel environment the camera moved and fetches the chunk under the point,
            // so terrain there is requested right away.
            if (environment != null && environment.initialized)
            {
                environment.NotifyCameraMove();
                environment.GetChunk(point, true);
            }
            // Moves the ability authority's copy of the position too, so distance-based checks use
            // the new spot.
            _abilityAuthority.TrySynchronizePosition(_actor, new AbilityVector(point.x, point.y, point.z), out _);
            CompleteAcceptedAction("Bạn tỉnh lại, đồ đạc vẫn còn nguyên.");
            _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted, IxdeZaUiMessageSeverity.Success);
            Debug.Log("IXDEZA_RESPAWN dimension=" + ActiveDimension + " position=" + point);
        }

        /// <summary>
        /// Raises a resource to at least a share of its maximum and never lowers it.
        /// </summary>
        private void RaiseResourceTo(ContentHandle resource, float share)
        {
            if (!_abilityAuthority.TryGetResourceValue(_actor, resource, out int value)
                || !_abilityAuthority.TryGetResourceDefinition(resource, out WorldStatDefinition stat)) return;
            // The target rounds up. For example, Maximum 15 with share 0.5 gives 7.5, rounded to
            // 8; a current value of 3 then gets a delta of +5.
            int target = Mathf.CeilToInt(stat.Maximum * share);
            if (target > value) _abilityAuthority.TryApplyResourceDelta(_actor, resource, target - value, out _, out _);
        }

        /// <summary>Where the fallen stand up: a bed first; on the ground the
        /// home village approach; on the floating islands the nearest recorded
        /// site, or the sky-to-ground portal as a last resort.</summary>
        private bool TryGetRespawnPoint(out Vector3 point, out bool onGround)
        {
            // Both outs are set before any early return, because a failed lookup can leave point
            // unset.
            point = default;
            onGround = false;
            // A bed point counts as ground, which turns on the extra pinning in ServiceRespawn.
            if (TryGetBedRespawnPoint(out point))
            {
                onGround = true;
                return true;
            }
            Vector3 from = controller.transform.position;
            if (ActiveDimension == BuiltInWorldPackIds.GroundDimension)
            {
                // The village approach leaves onGround false; with no approach found, this returns
                // false and respawn waits.
                if (!TryGetHomeVillageApproach(out point)) return false;
                point.y = from.y; // stand where you fell; no dig, no hillside climb
                return true;
            }
            // Any dimension other than ground and floating islands has no respawn point, so
            // respawn keeps waiting.
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) return false;
            // The site the summoning answer led to, else the lost waystones;
            // the portal's spot when none is recorded.
            ContentKey outcome = SummoningOutcome;
            // best holds the squared distance of the nearest site found so far; MaxValue means
            // none has been found yet.
            float best = float.MaxValue;
            if (outcome == IsekaiSummoningContent.AcceptedOutcome)
                TakeNearerAnchor(IsekaiStructureBlueprints.SummoningHallSite, from, ref best, ref point);
            else if (outcome == IsekaiSummoningContent.DemonLordOutcome)
                TakeNearerAnchor(IsekaiStructureBlueprints.DemonThroneSite, from, ref best, ref point);
            else foreach (ContentKey site in IsekaiStructureBlueprints.LostWaystoneSites) TakeNearerAnchor(site, from, ref best, ref point);
            // A recorded site counts as ground. The portal fallback below leaves onGround false.
            if (best < float.MaxValue) { onGround = true; return true; }
            WorldPosition3D gate = BuiltInContentCatalog.SkyToGroundPortal.SourcePosition;
            point = new Vector3((float)gate.X, (float)gate.Y, (float)gate.Z);
            return true;
        }

        /// <summary>
        /// Keeps whichever candidate is nearest. It compares squared distances, which keeps the
        /// same order as real distances without a square root.
        /// </summary>
        private void TakeNearerAnchor(ContentKey site, Vector3 from, ref float best, ref Vector3 point)
        {
            if (!TryGetRecordedSiteAnchor(ActiveDimension, site, out Vector3 spot)) return;
            // The spot is raised one block so the player stands on top of the anchor block, not
            // inside it.
            spot.y += 1f;
            float gap = (spot - from).sqrMagnitude;
            if (gap < best) { best = gap; point = spot; }
        }

        private bool TryGetRecordedSiteAnchor(ContentKey dimension, ContentKey site, out Vector3 anchor)
        {
            anchor = default;
            // Needs a record for both the dimension and the site; an unsaved site gives false.
            if (!dimension.IsValid || !_structureRecords.TryGetValue(dimension, out Dictionary<ContentKey, StructurePlacementSaveState> shown)
                || !shown.TryGetValue(site, out StructurePlacementSaveState planted)) return false;
            ChunkCoord chunk = planted.Anchor.Chunk;
            int local = planted.Anchor.LocalIndex;
            // Reads the local index as x + z*16 + y*256 within a 16-block chunk. For example, 531
            // gives x = 3, z = 1, y = 2; with chunk X = 2, world x is 32 + 3 + 0.5 = 35.5. X and z
            // are centred in the block, while y is the block's bottom.
            anchor = new Vector3(chunk.X * 16 + local % 16 + 0.5f,
                chunk.Y * 16 + local / 256,
                chunk.Z * 16 + local / 16 % 16 + 0.5f);
            return true;
        }

        public bool IsAtVillageHall
        {
            get
            {
                // Only the ground dimension of the isekai pack, with a recorded hall site, can
                // count as at the hall.
                if (!_identityLaunchKind.HasValue || _selectedPack != IxdeZaBuiltInPack.Isekai || controller == null
                    || ActiveDimension != BuiltInWorldPackIds.GroundDimension
                    || !TryGetRecordedSiteAnchor(ActiveDimension, IsekaiVillageBlueprints.HallSite, out Vector3 hall)) return false;
                Vector3 offset = controller.transform.position - hall;
                // Height must be within 8 blocks. The horizontal test compares the squared x/z
                // distance with SpellAimReach as it is, with no square root.
                return Mathf.Abs(offset.y) <= 8f && offset.x * offset.x + offset.z * offset.z <= SpellAimReach;
            }
        }

        /// <summary>Near the guild commission board or the village hall.</summary>
        private bool IsAtPreparationPlace => IsNearGuildCommissionBoard || IsAtVillageHall;

        /// <summary>True once the environment, its sun and its world are set up.</summary>
        private bool HasDayClock => environment != null && environment.initialized
                                    && environment.sun != null && environment.world != null;

        /// <summary>
        /// The night range wraps past midnight: 23 and 4.9 are night, while 5 and 18.9 are day.
        /// </summary>
        private static bool IsNightHour(float hour) { return hour >= 19f || hour < 5f; }

        /// <summary>True when the day clock reads night.</summary>
        public bool IsNight => HasDayClock && IsNightHour(environment.GetTimeOfDay());

        /// <summary>The sky turns dark on screen over a few seconds, never all
        /// at once. Returns how long the fade takes, or 0 when it is already night.</summary>
        private float BeginNightfall()
        {
            // Without a clock there is nothing to fade, so the caller gets a zero duration.
            if (!HasDayClock) return 0f;
            float now = environment.GetTimeOfDay();
            if (IsNightHour(now)) return 0f;
            // ServiceNightfall blends from this hour over six real seconds; the 6 here must match
            // the 6 used there.
            _nightfallFrom = now;
            _nightfallStartedAt = Time.realtimeSinceStartup;
            return 6f;
        }

        private void ServiceNightfall()
        {
            if (_nightfallStartedAt < 0f) return;
            // Leaving the ground dimension or losing the clock cancels the fade and leaves the
            // clock where it is.
            if (!HasDayClock || ActiveDimension != BuiltInWorldPackIds.GroundDimension) { _nightfallStartedAt = -1f; return; }
            float progress = Mathf.Clamp01((Time.realtimeSinceStartup - _nightfallStartedAt) / 6f);
            // Counts the hours forward from the start to NightHour, wrapped into 0 to 24. For
            // example, starting at 14 with a target of 20 gives a span of 6; at progress 0.5,
            // SmoothStep returns 0.5, so the clock reads 17.
            float span = Mathf.Repeat(NightHour - _nightfallFrom, 24f);
            environment.SetTimeOfDay(Mathf.Repeat(_nightfallFrom + span * Mathf.SmoothStep(0f, 1f, progress), 24f));
            // Once the full six seconds have passed, the fade goes idle with the clock at
            // NightHour.
            if (progress >= 1f) _nightfallStartedAt = -1f;
        }

        /// <summary>Coming home must look like morning again: any nightfall is
        /// stopped and a night clock turns to morning.</summary>
        private void BeginHomecomingMorning()
        {
            // The fade is stopped first so it can't keep pushing the clock back toward night after
            // the morning is set.
            _nightfallStartedAt = -1f;
            // IsNight already requires the day clock, so environment is set up when SetTimeOfDay
            // runs.
            if (IsNight) environment.SetTimeOfDay(8f);
        }

        /// <summary>Adds a provider of extra quest entries. Adding the same
        /// source twice is a no-op.</summary>
        public void AddQuestSource(Func<IEnumerable<IxdeZaQuestUiEntry>> source)
        {
            // Delegates compare by target and method, so the same method group from the same
            // instance counts as a duplicate; null is ignored.
            if (source != null && !_questSources.Contains(source)) _questSources.Add(source);
        }

        public void RemoveQuestSource(Func<IEnumerable<IxdeZaQuestUiEntry>> source) { _questSources.Remove(source); }

        /// <summary>The panel's state, nothing cached: the first chapter, every
        /// source's entries, then the road between the worlds.</summary>
        public IReadOnlyList<IxdeZaQuestUiEntry> CurrentQuests()
        {
            // The same list is cleared and refilled on every call, so a list returned earlier
            // changes on the next call.
            _questList.Clear();
            IxdeZaQuestUiEntry first = FirstChapterQuest();
            if (first != null) _questList.Add(first);
            foreach (var source in _questSources)
            {
                IEnumerable<IxdeZaQuestUiEntry> entries = null;
                // A failing source is logged and skipped, and the other sources still run.
                try { entries = source(); } catch (Exception ex) { Debug.LogWarning("IxdeZa quest source failed: " + ex.Message, this); }
                // Null entries are dropped so the panel never receives one.
                if (entries != null) foreach (var entry in entries) if (entry != null) _questList.Add(entry);
            }
            IxdeZaQuestUiEntry road = WorldsRoadQuest();
            if (road != null) _questList.Add(road);
            return _questList;
        }

        /// <summary>Mounts the quest book as the character panel's second
        /// window; a no-op without a player UI or outside the isekai pack.</summary>
        private void ConfigureQuestJournal()
        {
            if (_playerUi == null || _selectedPack != IxdeZaBuiltInPack.Isekai) return;
            // Passing the method itself lets the journal pull fresh state every time it asks.
            _playerUi.ConfigureQuestJournal(CurrentQuests);
            _playerUi.UseSpellBookWindow = true;
        }

        /// <summary>Story quests apply in the isekai pack, outside relaxed mode.</summary>
        private bool StoryQuestsApply => _selectedPack == IxdeZaBuiltInPack.Isekai
                                          && _activePack != null && _selectedGameplayMode != WorldGameplayMode.Relaxed;

        private IxdeZaQuestUiEntry FirstChapterQuest()
        {
            // Outside the story conditions the chapter is left out of the list entirely.
            if (!StoryQuestsApply) return null;
            IsekaiOpeningContent.Step step = OpeningStep;
            bool answered = HasSummoningOutcome();
            // The offer counts once it has been made, even before it is answered.
            bool offeredAnswer = answered || _summoningOffered;
            bool onTheFarm = ActiveDimension == BuiltInWorldPackIds.GroundDimension;
            string detailHint = string.Empty;
            // Hints appear only on the ground before the offer. The route to the next objective's
            // target comes first, unless the target is the friend speaker or can't be located;
            // otherwise the three farm steps point to the village field.
            if (onTheFarm && !offeredAnswer)
            {
                IsekaiOpeningContent.Objective objective = OpeningObjective;
                if (objective != null && objective.TryGetNext(out IsekaiOpeningContent.ObjectiveEntry entry)
                    && entry.Toward.IsValid && entry.Toward != IsekaiOpeningContent.FriendSpeaker && TryFindOpeningFigurePosition(entry.Toward, out Vector3 towards))
                    detailHint = DescribeWayTo(towards).Trim();
                else if (step == IsekaiOpeningContent.Step.FarmAssignment || step == IsekaiOpeningContent.Step.FarmHarvest || step == IsekaiOpeningContent.Step.VoiceTransmission)
                    detailHint = DescribeWayToVillageField().Trim();
            }
            // A step counts as done only when the current step comes strictly later in the opening
            // order.
            bool doneBefore(IsekaiOpeningContent.Step past) { return IsekaiOpeningContent.OrderOf(step) > IsekaiOpeningContent.OrderOf(past); }

            // Counts set bits by clearing the lowest one on each pass. For example, 0b101 takes
            // two passes, giving 2; the count appears only at the chores-done step.
            int chores = 0; for (int bit = (int)OpeningChores; bit != 0; bit &= bit - 1) chores++;
            string choreLine = "Làm việc mẹ dặn: hạt giống, thang thuốc, chào Cụ Trưởng làng" + (step == IsekaiOpeningContent.Step.OpeningChoresDone ? " (" + chores + "/3)" : string.Empty);
            // The last two steps follow the offer and answer flags rather than the step order.
            var steps = new[]
            {
                new IxdeZaQuestStepUi("Tỉnh dậy sau cơn sốt", doneBefore(IsekaiOpeningContent.Step.Beginning)),
                new IxdeZaQuestStepUi("Đồng bộ vận động: nhìn quanh, đi, nhảy, chạy", doneBefore(IsekaiOpeningContent.Step.SensoryTraining)),
                new IxdeZaQuestStepUi("Ra gặp Bé Na ngoài cửa", doneBefore(IsekaiOpeningContent.Step.ChildhoodFriend)),
                new IxdeZaQuestStepUi("Mở bảng trạng thái: nhấn " + OpeningKeys().Status + ", xem xong thì đóng lại", doneBefore(IsekaiOpeningContent.Step.StatusSheet)),
                new IxdeZaQuestStepUi(choreLine, doneBefore(IsekaiOpeningContent.Step.OpeningChoresDone)),
                new IxdeZaQuestStepUi("Ra ruộng nhà ngoài cổng làng, Mai đang đợi", doneBefore(IsekaiOpeningContent.Step.FarmAssignment)),
                new IxdeZaQuestStepUi("Gặt lúa chín ở ruộng nhà (chuột phải vào bụi lúa)", offeredAnswer),
                new IxdeZaQuestStepUi("Trả lời lời khẩn cầu của vòng sáng", answered),
            };
            return new IxdeZaQuestUiEntry(FirstChapterQuestId, IxdeZaQuestKind.Chapter, "Mùa gặt cuối cùng",
                "Cơn sốt kéo dài mấy ngày vừa dứt. Bé Na đứng gọi ngoài cửa, còn Mai đã ra ruộng từ sớm. Một vụ gặt như mọi năm ở Thung lũng Bến Giới... nếu không có giọng nói cứ vang lên trong đầu bạn.",
                steps, "Chương 1", detailHint, new[] { "Lối sang Vương quốc Thượng Khung" }, answered, null, null, true);
        }

        private IxdeZaQuestUiEntry WorldsRoadQuest()
        {
            // The road task appears only after a summoning outcome is saved.
            if (!StoryQuestsApply || !HasSummoningOutcome()) return null;
            bool away = ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension;
            // The wording depends on which world the player is in, and the step is never marked
            // done.
            var step = new IxdeZaQuestStepUi(away
                ? "Khối pha lê kết giới đưa bạn về quê nhà"
                : "Pha lê bên đường ngoài cổng làng đưa bạn tới vương quốc", false);
            return new IxdeZaQuestUiEntry(WorldsRoadQuestId, IxdeZaQuestKind.Task, "Con đường giữa hai thế giới",
                "Pha lê kết giới nối Thung lũng Bến Giới với Vương quốc Thượng Khung. Chuột phải vào pha lê để đi về.", new[] { step },
                null, null, null, false, null, null, true);
        }

        /// <summary>Whether the player may use this station's work yet: in the
        /// isekai pack outside relaxed mode, a station with a study needs its
        /// knowledge learned first.</summary>
        public bool IsStationWorkLearned(ContentKey station)
        {
            // Outside the isekai pack, or in relaxed mode, every station counts as learned.
            if (_selectedPack != IxdeZaBuiltInPack.Isekai || _selectedGameplayMode == WorldGameplayMode.Relaxed) return true;
            // A station with no study is always usable.
            if (!IsekaiResearchContent.TryGetStudy(station, out IsekaiResearchContent.Study study)) return true;
            // Missing progression or content services, or a knowledge key that can't be resolved,
            // count as not learned.
            return _progressions != null && _content != null
                   && _content.TryResolve(study.Knowledge, out ContentHandle fact) && _progressions.HasKnowledge(_actor, fact);
        }

        /// <summary>A recipe that needs an unlearned work is refused in words
        /// the player can act on, not a bare missing-station number.</summary>
        private bool RejectUnlearnedStationRecipe(ResolvedCraftingRecipeDefinition recipe)
        {
            // Recipes with no required station are never rejected here.
            if (recipe == null || !recipe.RequiredStation.IsValid) return false;
            // Studies are looked up by key, so the station handle is turned back into its key.
            ContentKey worked = _content.GetDeclaration(recipe.RequiredStation).Key;
            // Returns true only when it has set the rejection message; otherwise the caller
            // carries on as normal.
            if (IsStationWorkLearned(worked) || !IsekaiResearchContent.TryGetStudy(worked, out IsekaiResearchContent.Study study)) return false;
            SetRejectedStatus("Chưa học " + study.VietnameseName + ": hãy dùng chuột phải vào bàn với "
                + study.Quantity + " " + ItemName(study.Material) + " trong túi để nghiên cứu.");
            return true;
        }
    }
}
