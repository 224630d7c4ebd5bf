/*
 * Runs several per-frame services of the composition root: Isekai glow lights, two container
 * actions and the hero trial quest. Glow lights are built once for the current world and
 * dimension, then torn down and rebuilt when either changes or the Isekai pack stops applying.
 * ContainerSort and ContainerWear work on the open container's snapshot through the workstation
 * store and, on failure, put back what they moved. The hero trial keeps its step as the anchor
 * index of one record in the village ground records, and events move it forward. Each step change
 * queues a dialogue beat that ServiceHeroTrial opens later; the appraisal box reveals its lines
 * over real time and then finishes.
 */
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.UI;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using System.Collections.Generic;

namespace IxdeZa.Bootstrap {
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView {
        /// <summary>
        /// Called repeatedly; it builds lights only when none exist, so rebuilding costs nothing
        /// until the world or dimension changes.
        /// </summary>
        private void ServiceGlowLights() {
            // Lights exist only for the Isekai pack, once the root is ready and both the
            // controller and the environment are present.
            bool wanted = _selectedPack == IxdeZaBuiltInPack.Isekai
                && IsReady && controller != null && environment != null;
            // Compares the world by reference and also the dimension, because a lookup against the
            // recorded pair is the only sign that the existing lights belong elsewhere.
            bool dimensionShifted = _glowLights != null
                && (!object.ReferenceEquals(_glowLightsWorld,
                    environment != null ? environment.world : null)
                    || _glowLightsDimension != ActiveDimension);

            // Tears down stale or unwanted lights first; a shift that is still wanted falls
            // through and rebuilds in the same call.
            if (!wanted || dimensionShifted) {
                if (_glowLights != null) {
                    UnityEngine.Object.Destroy(_glowLights.gameObject);
                    _glowLights = null;
                }
                if (!wanted) {
                    return;
                }
            }
            if (_glowLights != null) {
                return;
            }

            // Records the world and dimension these lights are built for, so the next call can
            // detect a shift.
            _glowLightsWorld = environment.world;
            _glowLightsDimension = ActiveDimension;

            var styles = new List<(VoxelDefinition voxel, IxdeZaGlowLights.Style style)>();
            foreach (IsekaiGlowLights.Glow glow in IsekaiGlowLights.All) {
                VoxelDefinition definition;
                // A glow whose voxel cannot be resolved is skipped, so one bad entry does not stop
                // the other glows from being built.
                try {
                    definition = ResolveSceneProbeVoxel(glow.Voxel);
                } catch (System.Exception) {
                    continue;
                }
                styles.Add((definition, new IxdeZaGlowLights.Style {
                    Color = new Color(glow.R, glow.G, glow.B),
                    Intensity = glow.Intensity,
                    Range = glow.Range,
                    Flicker = glow.Flicker,
                    Scattering = IsekaiGlowLights.ScatteringFor(glow.Range),
                    Fire = glow.Fire,
                }));
            }

            var streetSources = new List<(VoxelDefinition voxel, IxdeZaGlowLights.Style style)>();
            var streetPosts = new List<VoxelDefinition>();
            // If the lantern voxel itself fails to resolve, the exception comes before any post is
            // added, and the clear below leaves no street sources.
            try {
                IsekaiGlowLights.Glow street = IsekaiGlowLights.StreetLantern;
                streetSources.Add((ResolveSceneProbeVoxel(street.Voxel), new IxdeZaGlowLights.Style {
                    Color = new Color(street.R, street.G, street.B),
                    Intensity = street.Intensity,
                    Range = street.Range,
                    Flicker = street.Flicker,
                    Scattering = IsekaiGlowLights.ScatteringFor(street.Range),
                    RankShare = 0.5f,
                }));
                // One post per timber species; a post that fails to resolve is dropped and the
                // rest are kept.
                foreach (ContentKey post in IsekaiGlowLights.StreetLanternPosts(BuiltInTimberCatalog.Species)) {
                    try {
                        streetPosts.Add(ResolveSceneProbeVoxel(post));
                    } catch (System.Exception) {
                    }
                }
            } catch (System.Exception) {
                streetSources.Clear();
            }

            // The position lambda is read at each use, so it follows the controller and falls back
            // to the origin once the controller is gone; lights come within 44 units and number at
            // most 24, and fires come within 40 units and number at most 12.
            _glowLights = IxdeZaGlowLights.Create(
                transform, environment, () => controller != null
                    ? controller.transform.position : Vector3.zero,
                styles,
                radius: 44f, maxLights: 24,
                fireLimits: new IxdeZaFireDressing.Limits {
                    MaxFires = 12, FireRadius = 40f, MaxCrackles = 3, CrackleRadius = 14f
                },
                onPostGlows: streetSources,
                posts: streetPosts);
        }

        /// <summary>
        /// Null whenever ServiceGlowLights has not built lights or has just torn them down.
        /// </summary>
        public IxdeZaGlowLights GlowLights {
            get { return _glowLights; }
        }

        /// <summary>
        /// Merges every stack of the open container per item, orders items by display name and
        /// repacks them from slot 0 in stacks no larger than MostOf. Example with a limit of 64:
        /// slots [A×5, B×3, A×60] give totals A=65 and B=3; if A's name sorts first, the result is
        /// [A×64, A×1, B×3, empty…].
        /// </summary>
        public bool ContainerSort() {
            if (!IsReady || !TryGetOpenContainer(out WorkstationStore workstations, out WorkstationSnapshot snapshot)) {
                return false;
            }
            var totals = new Dictionary<ContentHandle, int>();
            var order = new List<ContentHandle>();
            for (int i = 0; i < snapshot.Slots.Count; i++) {
                ItemStack stack = snapshot.Slots[i];
                if (stack.IsEmpty) {
                    continue;
                }
                // order gets each item only once, on its first sighting, while totals keeps adding
                // quantities.
                if (!totals.ContainsKey(stack.Item)) {
                    totals.Add(stack.Item, 0);
                    order.Add(stack.Item);
                }
                totals[stack.Item] += stack.Quantity;
            }
            // Ordinal comparison of display names gives an order that does not depend on culture
            // settings.
            order.Sort((a, b) => string.CompareOrdinal(
                IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(a).Key, true),
                IxdeZaItemPalette.LoadDisplayName(_content, _content.GetDeclaration(b).Key, true)));
            // Slots not written below keep the ItemStack default, so the repacked layout is
            // followed by unset slots.
            var arranged = new ItemStack[snapshot.Slots.Count];
            int target = 0;
            foreach (ContentHandle item in order) {
                ushort stackLimit = MostOf(item);
                int remaining = totals[item];
                // Stops writing once every slot holds a stack, so the index cannot run past the
                // container size.
                while (remaining > 0 && target < arranged.Length) {
                    ushort take = (ushort)System.Math.Min(remaining, stackLimit);
                    arranged[target++] = new ItemStack(item, take);
                    remaining -= take;
                }
            }

            WorkstationSnapshot rearranged = default;
            WorkstationError error = default;
            // Hands the store the snapshot's origin and revision, the new layout and MostOf as the
            // per-item limit; a refusal is reported with the store's error.
            if (!workstations.TryRearrange(snapshot.Origin, snapshot.Revision, arranged, MostOf, out rearranged, out error)) {
                return Refuse("Không sắp xếp được: " + error + ".");
            }
            return CompleteAcceptedAction("Đã sắp xếp.");
        }

        /// <summary>
        /// Swaps one garment from a wearable display with the garment the player has on. It takes
        /// the chosen piece out, stores the old one, then dresses the player, and undoes the
        /// container moves if a later step fails.
        /// </summary>
        public bool ContainerWear(int slot) {
            if (!IsReady || _equipmentStore == null || !TryGetOpenContainer(out WorkstationStore workstations, out WorkstationSnapshot snapshot)
                || _openContainerPiece.PieceKind != IsekaiFurnitureContent.Kind.WearableDisplay) {
                return false;
            }
            // Rejects an out-of-range or empty slot before anything is read from it.
            if (slot < 0 || slot >= snapshot.Slots.Count || snapshot.Slots[slot].IsEmpty) {
                return false;
            }
            ContentHandle garment = snapshot.Slots[slot].Item;
            ContentKey garmentKey = _content.GetDeclaration(garment).Key;
            if (!IsekaiFurnitureContent.IsWearable(garmentKey)) {
                return Refuse("Món này không mặc được.");
            }
            if (!_equipmentStore.TryGet(_actor, out EquipmentSnapshot player)) {
                return false;
            }
            EquippedItem current = default;
            bool wearing = player.TryGetEquipped(IxdeZa.Core.Entities.EquipmentSlot.Garment, ref current);
            // Choosing the item already worn is refused, which keeps the swap from being a no-op
            // that still moves items.
            if (wearing && current.ItemType == garment) {
                return Refuse("Bạn đang mặc bộ này rồi.");
            }

            ItemStack chosen = default;
            WorkstationSnapshot workstation = default;
            WorkstationSnapshot restored = default;
            WorkstationError error = default;
            // Removes one unit; the returned workstation snapshot carries the new revision used by
            // every later call.
            if (!workstations.TryTake(snapshot.Origin, snapshot.Revision, slot, 1, out chosen, out workstation, out error)) {
                return false;
            }

            // Short-circuit order: the old garment goes back into the emptied slot first, any free
            // space comes second, and the rollback runs only when both fail.
            if (wearing
                && !workstations.TryPut(workstation.Origin, workstation.Revision, slot,
                    new ItemStack(current.ItemType, 1), 1, out workstation, out error)
                && !workstations.TryDeposit(workstation.Origin, workstation.Revision, new[] { new ItemStack(current.ItemType, 1) },
                    MostOf, false, out workstation, out error)) {
                // Puts the chosen garment back into its slot; the result is not checked, and the
                // refusal follows either way.
                workstations.TryPut(workstation.Origin, workstation.Revision, slot, chosen, MostOf(chosen.Item), out restored, out error);
                return Refuse("Tủ không còn chỗ cho bộ đang mặc.");
            }

            // If dressing fails, the container is restored: the stored old garment is taken out
            // again, then the chosen one goes back into its slot.
            if (!WearOutfit(garmentKey)) {
                // Reads a fresh snapshot because the put or deposit above changed the revision.
                if (wearing && workstations.TryGet(snapshot.Origin, out WorkstationSnapshot restoration)) {
                    for (int i = 0; i < restoration.Slots.Count; i++) {
                        ItemStack stack = restoration.Slots[i];
                        // Takes one unit from the first slot holding the old garment's type, which
                        // may be a different stack if the container already held that type.
                        if (!stack.IsEmpty && stack.Item == current.ItemType
                            && workstations.TryTake(restoration.Origin, restoration.Revision, i, 1, out stack, out restoration, out error)) {
                            break;
                        }
                    }
                }
                // Reads once more because the take above changed the revision again.
                if (workstations.TryGet(snapshot.Origin, out WorkstationSnapshot mutable)) {
                    workstations.TryPut(mutable.Origin, mutable.Revision, slot, chosen, MostOf(chosen.Item), out restored, out error);
                }
                return Refuse("Không mặc được bộ này.");
            }

            Debug.Log("IXDEZA_CONTAINER wore outfit=" + garmentKey
                + " stored=" + (wearing ? _content.GetDeclaration(current.ItemType).Key.Value : "none"));
            return CompleteAcceptedAction("Bạn đã thay sang " + IxdeZaItemPalette.LoadDisplayName(_content, garmentKey, true) + "." + (wearing ? " Bộ cũ được cất vào tủ." : string.Empty));
        }

        /// <summary>
        /// The step is the record's anchor LocalIndex, clamped to 0…Complete. With no record it
        /// reads Complete, so a world with no trial looks finished.
        /// </summary>
        public IsekaiHeroTrialContent.Step HeroTrialStep {
            get {
                return _villageGroundRecords.TryGetValue(HeroTrialRecordKey, out StructurePlacementSaveState record)
                    ? (IsekaiHeroTrialContent.Step)Mathf.Clamp(record.Anchor.LocalIndex, 0, (int)IsekaiHeroTrialContent.Step.Complete)
                    : IsekaiHeroTrialContent.Step.Complete;
            }
        }

        /// <summary>
        /// Needs the record as well, since a missing record also reads as Complete.
        /// </summary>
        public bool IsHeroTrialActive {
            get { return _villageGroundRecords.ContainsKey(HeroTrialRecordKey) && (int)HeroTrialStep < (int)IsekaiHeroTrialContent.Step.Complete; }
        }

        /// <summary>
        /// True for any step past RequestAssigned, but only while the record exists.
        /// </summary>
        public bool IsJudgedHero {
            get { return _villageGroundRecords.ContainsKey(HeroTrialRecordKey) && HeroTrialStep > IsekaiHeroTrialContent.Step.RequestAssigned; }
        }

        public bool IsAppraisalVisible {
            get { return _appraisalBox != null; }
        }

        /// <summary>
        /// Only RequestAssigned may create the record; any other step is ignored until the trial
        /// has begun.
        /// </summary>
        private void SetHeroTrialStep(IsekaiHeroTrialContent.Step step) {
            if (!_villageGroundRecords.ContainsKey(HeroTrialRecordKey)
                && step != IsekaiHeroTrialContent.Step.RequestAssigned) {
                return;
            }
            // Stored as a placement at chunk (0,0,0) with the step cast to its index, which the
            // HeroTrialStep getter reads back.
            _villageGroundRecords[HeroTrialRecordKey] = new StructurePlacementSaveState(HeroTrialRecordKey,
                new VoxelAddress(new ChunkCoord(0, 0, 0), (int)step), false);
            Debug.Log("IXDEZA_HERO_TRIAL step=" + step);
            RefreshStatusTitle();
        }

        /// <summary>
        /// Builds the key hints from the player's current bindings, or from the default profile
        /// when there is no player UI. The three cast labels are joined, e.g. labels 1, 2 and 3
        /// become "1 / 2 / 3".
        /// </summary>
        private IsekaiHeroTrialContent.Keys HeroTrialKeys() {
            IxdeZaGameplayInputBindingProfile b = _playerUi?.InputBindings ?? IxdeZaGameplayInputBindingProfile.Default;
            return new IsekaiHeroTrialContent.Keys(
                b.GetDisplayLabel(IxdeZaGameplayInputAction.OpenCharacter),
                b.GetDisplayLabel(IxdeZaGameplayInputAction.Spells),
                b.GetDisplayLabel(IxdeZaGameplayInputAction.CastPrimarySpell) + " / " + b.GetDisplayLabel(IxdeZaGameplayInputAction.CastSecondarySpell) + " / " + b.GetDisplayLabel(IxdeZaGameplayInputAction.CastTertiarySpell),
                b.GetDisplayLabel(IxdeZaGameplayInputAction.CycleAbilityPage));
        }

        /// <summary>
        /// Starts the trial only for the accepted summoning outcome, outside Laboratory mode,
        /// outside batch mode and only once per world, since an existing record blocks it.
        /// </summary>
        private void BeginHeroTrial(ContentKey outcome) {
            if (outcome != IsekaiSummoningContent.AcceptedOutcome
                || _selectedGameplayMode == WorldGameplayMode.Laboratory
                || _villageGroundRecords.ContainsKey(HeroTrialRecordKey) || Application.isBatchMode) {
                return;
            }
            // The step is set first so the record exists before the request beat is queued.
            SetHeroTrialStep(IsekaiHeroTrialContent.Step.RequestAssigned);
            QueueHeroTrialDialogue(IsekaiHeroTrialContent.CreateRequestDialogue(HeroTrialKeys()), null);
            AnnounceSystem("Nhiệm vụ mới: Phán định Anh hùng.");
        }

        // BeginHeroTrial marks the step and stores the beat; ServiceHeroTrial opens it
        // once the journey has landed and no other scene or panel holds the cursor.
        private void QueueHeroTrialDialogue(WorldDialogueSequence sequence, System.Action read = null) {
            // Only one beat is held, so queuing again overwrites a beat that has not opened yet,
            // together with its callback.
            _heroTrialPendingDialogue = sequence;
            _heroTrialPendingRead = read;
        }

        /// <summary>
        /// Per-frame driver of the trial: it keeps the quest source and appraisal running, opens
        /// pending beats and advances the steps that depend on the open panel.
        /// </summary>
        private void ServiceHeroTrial() {
            // These two run before the record check, so an appraisal box keeps animating whatever
            // the trial state.
            EnsureHeroTrialQuestSource();
            ServiceAppraisal();
            if (!_villageGroundRecords.ContainsKey(HeroTrialRecordKey)) {
                return;
            }
            // The story advances only in the floating islands dimension; elsewhere pending beats
            // wait.
            if (ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) {
                return;
            }
            // Travel arrival, the travel veil and any summoning card or dialog all postpone the
            // story.
            if (IsTravelArrivalHeld || _travelVeilActive || _summoningCard != null || _summoningDialog != null) {
                return;
            }
            bool canStory = !IsDialogueOpen && _appraisalBox == null;
            // A pending beat waits while a dialogue or appraisal is open or the player UI has
            // captured input.
            bool focusedWait = _heroTrialPendingDialogue != null
                && (!canStory || (_playerUi != null && _playerUi.InputCaptured));
            if (_heroTrialPendingDialogue != null) {
                if (focusedWait) {
                    return;
                }
                WorldDialogueSequence sequence = _heroTrialPendingDialogue;
                System.Action read = _heroTrialPendingRead;
                // Cleared before opening so the beat opens only once and anything queued
                // afterwards is not overwritten by it.
                _heroTrialPendingDialogue = null;
                _heroTrialPendingRead = null;
                OpenStoryScene(sequence, IsekaiSummoningContent.SpeakerName, read, null);
                return;
            }
            IxdeZaGameplayPanel panel = _playerUi != null ? _playerUi.ActivePanel : IxdeZaGameplayPanel.None;
            // Steps not listed here only advance through NoteHeroTrialCast and
            // NoteHeroTrialSpellWritten.
            switch (HeroTrialStep) {
                case IsekaiHeroTrialContent.Step.RequestAssigned:
                    // Opening the guidebook during RequestAssigned triggers the appraisal.
                    if (canStory && panel == IxdeZaGameplayPanel.Guidebook) {
                        ShowAppraisal();
                    }
                    break;
                case IsekaiHeroTrialContent.Step.Judged:
                    // Opening the inventory once judged moves on to the spell lesson.
                    if (panel == IxdeZaGameplayPanel.Inventory) {
                        SetHeroTrialStep(IsekaiHeroTrialContent.Step.FirstSpellSet);
                        QueueHeroTrialDialogue(IsekaiHeroTrialContent.CreateSpellLessonDialogue(HeroTrialKeys()), null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Advances only from FirstSpellSet, so casts at any other step are ignored.
        /// </summary>
        private void NoteHeroTrialCast() {
            if (!IsHeroTrialActive || HeroTrialStep != IsekaiHeroTrialContent.Step.FirstSpellSet) {
                return;
            }
            SetHeroTrialStep(IsekaiHeroTrialContent.Step.SpellDelivered);
            AnnounceSystem("Lần thi triển đầu tiên: thành công. Đã ghi nhận vào bảng Nhân vật.");
            QueueHeroTrialDialogue(IsekaiHeroTrialContent.CreateWorkshopDialogue(HeroTrialKeys()), null);
        }

        /// <summary>
        /// Accepts any step from FirstSpellSet on, so writing a spell can complete the trial even
        /// before the first cast is recorded.
        /// </summary>
        private void NoteHeroTrialSpellWritten() {
            if (!IsHeroTrialActive || HeroTrialStep < IsekaiHeroTrialContent.Step.FirstSpellSet) {
                return;
            }
            SetHeroTrialStep(IsekaiHeroTrialContent.Step.Complete);
            AnnounceSystem("Nhiệm vụ hoàn thành: Phán định Anh hùng.");
            AnnounceSystem("Danh hiệu cập nhật: Anh hùng của Thượng Khung.");
            QueueHeroTrialDialogue(IsekaiHeroTrialContent.CreateEndDialogue(), null);
        }

        /// <summary>
        /// Null means no guidance: the trial is inactive or the player is outside the floating
        /// islands.
        /// </summary>
        private string DescribeHeroTrialStep() {
            if (!IsHeroTrialActive || ActiveDimension != BuiltInWorldPackIds.FloatingIslandsDimension) {
                return null;
            }
            return IsekaiHeroTrialContent.Guidance(HeroTrialStep, HeroTrialKeys());
        }

        private IsekaiHeroTrialContent.AppraisalFacts CaptureAppraisalFacts() {
            ContentKey outcome = SavedSummoningOutcome();
            // Mana is the pack's maximum for the Mana stat, or 0 when there is no active pack or
            // no such stat.
            int mana = _activePack != null && _activePack.TryGetStat(BuiltInWorldPackIds.Mana, out WorldStatDefinition manaDefn)
                ? manaDefn.Maximum : 0;
            return new IsekaiHeroTrialContent.AppraisalFacts(
                outcome, ReceivedSeal, mana, IsekaiSummoningContent.OutcomeSpells(outcome));
        }

        /// <summary>
        /// Returns whether an appraisal box is open afterwards. In batch mode ShowAppraisal
        /// finishes at once and leaves no box, so the result is false.
        /// </summary>
        public bool RequestHeroAppraisal() {
            if (!IsHeroTrialActive || HeroTrialStep != IsekaiHeroTrialContent.Step.RequestAssigned
                || _appraisalBox != null) {
                return false;
            }
            ShowAppraisal();
            return _appraisalBox != null;
        }

        /// <summary>
        /// Computes the lines, verdict and hero flag once from current facts, resets the reveal
        /// counters, then builds a display-only overlay.
        /// </summary>
        private void ShowAppraisal() {
            if (_appraisalBox != null) {
                return;
            }
            IsekaiHeroTrialContent.AppraisalFacts facts = CaptureAppraisalFacts();
            _appraisal = IsekaiHeroTrialContent.Appraise(facts);
            _appraisalVerdictText = IsekaiHeroTrialContent.Verdict(facts);
            _appraisalHero = IsekaiHeroTrialContent.IsHero(facts);
            _appraisalLinesShown = 0;
            _appraisalAnnounced = false;
            Debug.Log("IXDEZA_HERO_TRIAL appraisal hero=" + _appraisalHero);
            // Batch mode skips all UI and applies the result immediately.
            if (Application.isBatchMode) {
                FinishAppraisal();
                return;
            }
            GameObject root = new GameObject("IxdeZa Hero Appraisal",
                typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20000 + 14;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.matchWidthOrHeight = 0.5f;
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            // Not interactive and not blocking raycasts, so the box never takes clicks from the
            // game underneath.
            group.interactable = false;
            group.blocksRaycasts = false;

            GameObject panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(Outline),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            panel.transform.SetParent(root.transform, false);
            RectTransform box = (RectTransform)panel.transform;
            box.pivot = new Vector2(0.5f, 0.5f);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = new Vector2(0f, 40f);
            // The box sits 40 units above the screen centre at a 600×300 starting size; the size
            // fitter then sets its height from the content.
            box.sizeDelta = new Vector2(600f, 300f);
            IxdeZaUiSystemWindow.Apply(box, null, 50);
            panel.GetComponent<Image>().raycastTarget = false;
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(26, 26, 16, 18);
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            panel.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            AddSummoningLabel(panel.transform, "Head", "《Phán định》", 22, SystemVoiceNotice, 30f);
            AddSummoningLabel(panel.transform, "Sub", "Bảng trạng thái đang thẩm định cá thể...",
                StructureFarOverlayCheckFrames, IxdeZaUiTheme.TextSecondary, 22f);

            GameObject linesObject = new GameObject("Lines", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            linesObject.transform.SetParent(panel.transform, false);
            VerticalLayoutGroup linesLayout = linesObject.GetComponent<VerticalLayoutGroup>();
            linesLayout.spacing = 2f;
            linesLayout.childControlWidth = true;
            linesLayout.childControlHeight = true;
            linesLayout.childForceExpandWidth = true;
            linesLayout.childForceExpandHeight = false;
            // Reserves room for every line up front so the box does not grow as lines appear, e.g.
            // 5 lines reserve 130 units.
            linesObject.GetComponent<LayoutElement>().minHeight = 26f * _appraisal.Count;

            // The verdict label starts empty and is filled in by ServiceAppraisal when it is
            // announced.
            AddSummoningLabel(panel.transform, "Verdict", string.Empty, 26, IxdeZaUiTheme.HudGold, 40f);

            // Centres the labels that exist now; line labels added later are switched to left
            // alignment one by one.
            foreach (Text caption in panel.GetComponentsInChildren<Text>()) {
                caption.alignment = TextAnchor.MiddleCenter;
            }

            _appraisalBox = root;
            _appraisalLines = (RectTransform)linesObject.transform;
            // Found by the child name "Verdict" given to AddSummoningLabel above.
            _appraisalVerdict = panel.transform.Find("Verdict").GetComponent<Text>();
            // Real time is used so the reveal pace ignores the game's time scale.
            _appraisalShownAt = Time.realtimeSinceStartup;
            PlaySpellAudio(IxdeZaSpellSound.Element.Arcane, IxdeZaSpellSound.Phase.Draw);
        }

        /// <summary>
        /// Shows one line every 0.6 s, the verdict one gap after the last line, and closes 3.2 s
        /// later. With 5 lines: lines at 0.6…3.0 s, verdict at 3.6 s, finish at 6.8 s.
        /// </summary>
        private void ServiceAppraisal() {
            if (_appraisalBox == null) {
                return;
            }
            float elapsed = Time.realtimeSinceStartup - _appraisalShownAt;
            // E.g. 1.3 s elapsed gives floor(2.16)=2 visible lines, capped at the line count.
            int visible = Mathf.Min(_appraisal.Count, Mathf.FloorToInt(elapsed / 0.6f));
            // A loop rather than a single step, so after a stalled frame all overdue lines appear
            // together.
            while (_appraisalLinesShown < visible) {
                IsekaiHeroTrialContent.AppraisalLine line = _appraisal[_appraisalLinesShown++];
                // Win, loss and mystery marks each get their own colour; any other mark uses
                // bright text.
                Color colour = line.Mark == IsekaiHeroTrialContent.AppraisalMark.Win ? IxdeZaUiTheme.Success
                    : line.Mark == IsekaiHeroTrialContent.AppraisalMark.Loss ? IxdeZaUiTheme.Danger
                    : line.Mark == IsekaiHeroTrialContent.AppraisalMark.Mystery
                        ? (Color)new Color32(200, 160, 255, 255) : IxdeZaUiTheme.TextBright;
                string stamp = line.Mark == IsekaiHeroTrialContent.AppraisalMark.Win ? "  ✓"
                    : line.Mark == IsekaiHeroTrialContent.AppraisalMark.Loss ? "  ✗"
                    : line.Mark == IsekaiHeroTrialContent.AppraisalMark.Mystery ? "  ?" : string.Empty;
                AddSummoningLabel(_appraisalLines, "Line " + _appraisalLinesShown,
                    line.Label + ":  " + line.Value + stamp, 17, colour, 24f);
                // The label just added is the last child, and only it is set to left alignment.
                _appraisalLines.GetChild(_appraisalLines.childCount - 1).GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
                PlaySpellAudio(line.Mark == IsekaiHeroTrialContent.AppraisalMark.Mystery
                    ? IxdeZaSpellSound.Element.Frost : IxdeZaSpellSound.Element.Arcane,
                    IxdeZaSpellSound.Phase.Travel);
            }

            float verdictAt = (_appraisal.Count + 1) * 0.6f;
            // The flag makes the verdict text, sound and effect happen only once, even though this
            // runs every frame.
            if (elapsed >= verdictAt && !_appraisalAnnounced) {
                _appraisalAnnounced = true;
                _appraisalVerdict.text = _appraisalVerdictText;
                _appraisalVerdict.color = _appraisalHero ? IxdeZaUiTheme.HudGold : IxdeZaUiTheme.Danger;
                PlaySpellAudio(IxdeZaSpellSound.Element.Radiant, IxdeZaSpellSound.Phase.Release);
                if (_appraisalHero) {
                    PlayHeroVerdictVfx();
                }
            }

            if (elapsed >= verdictAt + 3.2f) {
                FinishAppraisal();
            }
        }
    }
}
