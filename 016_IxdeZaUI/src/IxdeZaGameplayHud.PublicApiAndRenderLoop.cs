/*
 * Builds and drives a Unity gameplay HUD from immutable player snapshots. Create makes the
 * GameObject and calls Initialize, which builds the canvas and widgets and then renders the first
 * snapshot. After that, Update polls the session on a throttled interval and passes each snapshot
 * to Render, which updates each HUD section inside its own profiler marker. The latest snapshot is
 * kept so that ability input, page cycling and waypoint changes can act on it between polls.
 * Public methods also let gameplay code set placement hints, the simulation tier line and
 * conversation mode, and let callers read back what is currently shown.
 */
using System;
using System.Text;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using UnityEngine;
using UnityEngine.UI;
using Unity.Profiling;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Core.Simulation;

namespace IxdeZa.UI
{
    public sealed partial class IxdeZaGameplayHud : MonoBehaviour
    {
        /// <summary>
        /// Fixed at six because abilities come in two pages of three visible slots.
        /// ActiveAbilityPageStart is page times 3, and CycleAbilityPage alternates between pages 0
        /// and 1.
        /// </summary>
        public int AbilitySlotCount => 6;

        public int VisibleAbilityCount => _abilityTexts.Length;

        public int ActiveAbilityPage => _activeAbilityPage;

        public int ItemSlotCount => _itemTexts.Length;

        /// <summary>
        /// This read-back accessor and the ones below it return false or an empty string when the
        /// widget was never built, so callers need no null checks.
        /// </summary>
        public bool GuildWaypointVisible => _guildWaypointPanel != null && _guildWaypointPanel.activeSelf;

        public string GuildWaypointText => _guildWaypointText == null ? string.Empty : _guildWaypointText.text;

        public bool CommissionTrackerVisible => _commissionTrackerPanel != null && _commissionTrackerPanel.activeSelf;

        public string CommissionTrackerText => _commissionTrackerContentText == null ? string.Empty : _commissionTrackerContentText.text;
        public bool DungeonPanelVisible => _dungeonPanel != null && _dungeonPanel.activeSelf;

        public string DungeonTitleText => _dungeonTitleText == null ? string.Empty : _dungeonTitleText.text;

        public string DungeonCountdownText => _dungeonCountdownText == null ? string.Empty : _dungeonCountdownText.text;

        public string DungeonCompassText => _dungeonCompassText == null ? string.Empty : _dungeonCompassText.text;

        public bool SimulationTierVisible => _simulationTierPanel != null && _simulationTierPanel.activeSelf;

        public string SimulationTierText => _simulationTierText == null ? string.Empty : _simulationTierText.text;

        /// <summary>
        /// Mirrors the three layouts used by RenderSurvivalNeeds: icon strip, separate hunger and
        /// thirst tracks, or a single text line. The text line counts only when no hunger track
        /// exists.
        /// </summary>
        public bool SurvivalNeedsVisible
        {
            get
            {
                return HungerIconVisible
                    || ThirstIconVisible
                    || (_hungerTrack != null && _hungerTrack.activeSelf)
                    || (_thirstTrack != null && _thirstTrack.activeSelf)
                    || (_hungerTrack == null && _needsText != null && _needsText.gameObject.activeSelf);
            }
        }

        public string SurvivalNeedsText => _needsText == null ? string.Empty : _needsText.text;
        public bool IsPlacementHintVisible => _placementHintPanel != null && _placementHintPanel.activeSelf;
        public string PlacementHintText => _placementHintText == null ? string.Empty : _placementHintText.text;

        /// <summary>
        /// Does nothing if the hint widgets are missing. Blank text, or input captured by a UI
        /// surface or suppressed for gameplay, clears the hint instead of showing it, so a hint
        /// never appears over a menu.
        /// </summary>
        public void SetPlacementHint(string text, bool isValid)
        {
            if (_placementHintPanel == null || _placementHintText == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(text) || InputCaptured || GameplayInputSuppressed)
            {
                ClearPlacementHint();
                return;
            }

            _placementHintText.text = text;
            // A valid placement uses the normal HUD text colour, and an invalid one uses the
            // warning colours for both the text and the outline border.
            _placementHintText.color = isValid ? IxdeZaUiTheme.HudText : (Color)PlacementHintInvalidTextColor;
            if (_placementHintBackground != null)
            {
                _placementHintBackground.color = PlacementHintBackgroundColor;
            }

            if (_placementHintOutline != null)
            {
                _placementHintOutline.effectColor = isValid ? (Color)PlacementHintValidBorderColor : (Color)PlacementHintInvalidBorderColor;
            }

            _placementHintPanel.SetActive(true);
        }

        public void ClearPlacementHint()
        {
            if (_placementHintText != null)
            {
                _placementHintText.text = string.Empty;
            }

            if (_placementHintPanel != null)
            {
                _placementHintPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the panel and writes the enum name of the tier, for example "Tier: X (Active
        /// Regions: 1)" with the default region count.
        /// </summary>
        public void SetSimulationTier(SimulationTier tier, int activeRegions = 1)
        {
            if (_simulationTierPanel == null || _simulationTierText == null)
            {
                return;
            }

            _simulationTierPanel.SetActive(true);
            _simulationTierText.text = string.Format("Tier: {0} (Active Regions: {1})", tier, activeRegions);
        }

        public void HideSimulationTier()
        {
            if (_simulationTierPanel != null)
            {
                _simulationTierPanel.SetActive(false);
            }
        }

        public bool InConversation { get; private set; }

        /// <summary>
        /// The flag is stored even when there is no UiRoot yet. Hiding uses a CanvasGroup rather
        /// than deactivating objects: alpha 0 hides the whole HUD, and turning off raycasts and
        /// interaction stops the hidden widgets from taking clicks during dialogue.
        /// </summary>
        public void SetConversationMode(bool on)
        {
            InConversation = on;
            if (UiRoot == null) return;
            var cg = UiRoot.GetComponent<CanvasGroup>();
            // A CanvasGroup is added on first use and reused afterwards.
            if (cg == null) cg = UiRoot.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = on ? 0f : 1f;
            cg.blocksRaycasts = !on;
            cg.interactable = !on;
        }

        public IxdeZaUiRoot UiRoot { get; private set; }

        /// <summary>
        /// Checks the three required dependencies before anything is created, so a bad call leaves
        /// no orphan GameObject behind. Passing false to SetParent keeps the local layout instead
        /// of the world position.
        /// </summary>
        public static IxdeZaGameplayHud Create(
            IIxdeZaPlayerUiSession session,
            ActiveWorldPackSet activePack,
            IxdeZaClientSettings settings,
            Transform parent = null,
            IxdeZaClientSettingsRepository settingsRepository = null,
            Func<ContentKey, Texture2D> itemIconResolver = null,
            IxdeZaItemCatalogProjection itemCatalog = null)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (activePack == null) throw new ArgumentNullException(nameof(activePack));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var gameObject = new GameObject("IxdeZa Gameplay HUD", typeof(IxdeZaGameplayHud));
            if (parent != null) gameObject.transform.SetParent(parent, false);
            IxdeZaGameplayHud hud = gameObject.GetComponent<IxdeZaGameplayHud>();
            hud.Initialize(session, activePack, settings, settingsRepository, itemIconResolver, itemCatalog);
            return hud;
        }

        public void Render(IxdeZaPlayerUiSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // The snapshot is stored before any drawing so that InvokeAbility, CycleAbilityPage
            // and ConfigureGuildWaypoint can use it between polls.
            _latestSnapshot = snapshot;
            UpdateResponsiveLayout();

            // Clears a hint on every render as well as in Update, for the case where input becomes
            // captured between frames.
            if (InputCaptured || GameplayInputSuppressed)
            {
                if (IsPlacementHintVisible)
                {
                    ClearPlacementHint();
                }
            }

            using (VitalsMarker.Auto())
            {
                bool health = snapshot.Health.Maximum > 0;
                bool mana = snapshot.Mana.Maximum > 0;
                // Hunger and thirst count toward keeping the vitals panel visible only when there
                // is no separate need icon strip to show them.
                bool needIcons = (snapshot.HasHunger || snapshot.HasThirst) && _needStripRect == null;
                if (_vitalsPanel != null)
                {
                    // The panel is shown if any of its parts has content. A maximum of 0 means
                    // that resource does not exist for this player.
                    _vitalsPanel.SetActive(health || mana || needIcons || snapshot.Statuses.Count > 0);
                }

                if (_healthTrack != null)
                {
                    _healthTrack.SetActive(health);
                }

                if (_manaTrack != null)
                {
                    _manaTrack.SetActive(mana);
                }

                if (_objectivePanel != null)
                {
                    _objectivePanel.SetActive(snapshot.ObjectiveTitleKey.IsValid);
                }
                // The health label picks Vietnamese or English directly, while the mana label
                // comes from the localization service. The two text fields are written without
                // null checks, so BuildHierarchy must have run first.
                string healthPurpose = HudVietnamese ? "Máu" : "Health";
                string manaPurpose = _localization.Resolve(BuiltInLocalizationKeys.HudMana);
                _healthText.text = $"{healthPurpose}  {snapshot.Health.Current.ToString()} / {snapshot.Health.Maximum.ToString()}";
                _manaText.text = $"{manaPurpose}  {snapshot.Mana.Current.ToString()} / {snapshot.Mana.Maximum.ToString()}";

                SetBarFill(_healthFill, snapshot.Health.Normalized);
                SetBarFill(_manaFill, snapshot.Mana.Normalized);
                RenderSurvivalNeeds(snapshot);
                LayoutVitals();
            }
            using (StatusesMarker.Auto())
            {
                RenderStatuses(snapshot.Statuses);
            }
            using (ObjectiveMarker.Auto())
            {
                RenderObjective(snapshot);
            }
            using (WaypointMarker.Auto())
            {
                RenderGuildWaypoint(snapshot);
            }
            using (CommissionMarker.Auto())
            {
                RenderCommissionTracker(snapshot);
            }
            using (TargetMarker.Auto())
            {
                RenderTarget(snapshot.Target);
            }
            using (AbilitiesMarker.Auto())
            {
                RenderAbilities(snapshot.Abilities);
            }
            using (ItemsMarker.Auto())
            {
                RenderItems(snapshot.Items);
            }
            using (NotificationMarker.Auto())
            {
                RenderNotification(snapshot.Notification);
            }
            using (SurfacesMarker.Auto())
            {
                RenderPlayerSurfaces(snapshot);
            }
            // Key hints are refreshed last, after every section has been updated.
            RefreshKeyHints();
        }

        /// <summary>
        /// Counts as Vietnamese when there are no player settings, or when the locale equals the
        /// parsed vi-VN id.
        /// </summary>
        private bool HudVietnamese { get { return _playerUiSettings == null || _playerUiSettings.Locale == LocaleId.Parse("vi-VN"); } }

        /// <summary>
        /// The combined text is built first in every case, so SurvivalNeedsText always reflects the
        /// current values. After that, exactly one presentation is chosen: the icon strip when it
        /// exists, otherwise the text line alone when there are no tracks, otherwise the hunger and
        /// thirst tracks with bars.
        /// </summary>
        private void RenderSurvivalNeeds(IxdeZaPlayerUiSnapshot snapshot)
        {
            if (_needsText == null) return;
            bool vi = HudVietnamese;
            string hunger = snapshot.HasHunger ? NeedText(vi ? "Đói" : "Hunger", snapshot.Hunger, vi ? "đói lả" : "starving", vi ? "đang đói" : "hungry") : string.Empty;
            string thirst = snapshot.HasThirst ? NeedText(vi ? "Khát" : "Thirst", snapshot.Thirst, vi ? "khát khô" : "dehydrated", vi ? "đang khát" : "thirsty") : string.Empty;
            // Joins the two lines with a newline only when both exist, so a single need has no
            // trailing blank line.
            _needsText.text = hunger.Length > 0 && thirst.Length > 0 ? hunger + "\n" + thirst : hunger + thirst;
            if (_needStripRect != null)
            {
                if (_hungerTrack != null) { _hungerTrack.SetActive(false); }
                if (_thirstTrack != null) { _thirstTrack.SetActive(false); }
                RenderNeedIcons(snapshot);
                return;
            }
            // With no tracks, the text object is the only display, and it is shown while either
            // need exists.
            if (_hungerTrack == null) { _needsText.gameObject.SetActive(snapshot.HasHunger || snapshot.HasThirst); return; }
            _hungerTrack.SetActive(snapshot.HasHunger);
            _thirstTrack.SetActive(snapshot.HasThirst);
            _hungerText.text = hunger;
            _thirstText.text = thirst;
            // A value at or below NeedLowThreshold turns that track's label to the warning colour.
            // A need the player does not have keeps the normal colour.
            _hungerText.color = snapshot.HasHunger && snapshot.Hunger.Current <= NeedLowThreshold ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.HudText;
            _thirstText.color = snapshot.HasThirst && snapshot.Thirst.Current <= NeedLowThreshold ? IxdeZaUiTheme.Warning : IxdeZaUiTheme.HudText;
            if (snapshot.HasHunger) { SetBarFill(_hungerFill, snapshot.Hunger.Normalized); }
            if (snapshot.HasThirst) { SetBarFill(_thirstFill, snapshot.Thirst.Normalized); }
        }

        /// <summary>
        /// Produces text such as "Hunger  40 / 100". A current value of 0 or less appends the empty
        /// wording, such as "starving". A value at or below NeedLowThreshold appends the low
        /// wording instead. A value above the threshold gets no suffix.
        /// </summary>
        private static string NeedText(string name, IxdeZaResourceUiSnapshot need, string empty, string low)
        {
            string text = name + "  " + need.Current + " / " + need.Maximum;
            if (need.Current <= 0) { return text + "  ·  " + empty; }
            return need.Current <= NeedLowThreshold ? text + "  ·  " + low : text;
        }

        // ------------------------------------------------------ abilities

        public void InvokeAbility(int slot)
        {
            // Only slots on the active page are accepted. For example, on page 1 the valid slots
            // are 3, 4 and 5, and slot 2 is ignored.
            if (_latestSnapshot == null ||
                slot < ActiveAbilityPageStart ||
                slot >= ActiveAbilityPageStart + 3)
            {
                return;
            }

            // If no snapshot entry has this slot, the default value remains, and the presentation
            // check below rejects it.
            IxdeZaAbilityUiSnapshot ability = default;
            for (var index = 0; index < _latestSnapshot.Abilities.Count; index++)
            {
                if (_latestSnapshot.Abilities[index].Slot == slot)
                {
                    ability = _latestSnapshot.Abilities[index];
                    break;
                }
            }

            if (!HasAbilityPresentation(ability) || ability.Availability == IxdeZaAbilityAvailability.Unavailable)
            {
                return;
            }

            // The cast action carries the absolute slot, not the visible position.
            SubmitPlayerAction(IxdeZaPlayerUiAction.CastAbility(slot));
        }

        /// <summary>
        /// Turns a visible position from 0 to 2 into an absolute slot. For example, page 1 with
        /// visible slot 2 gives slot 5.
        /// </summary>
        public void InvokeVisibleAbility(int visibleSlot)
        {
            if (visibleSlot < 0 || visibleSlot >= 3) { return; }
            InvokeAbility(ActiveAbilityPageStart + visibleSlot);
        }

        public void CycleAbilityPage()
        {
            if (_latestSnapshot == null || _latestSnapshot.Abilities.Count == 0) { return; }
            // Alternates between pages 0 and 1, then redraws at once from the stored snapshot
            // instead of waiting for the next poll.
            _activeAbilityPage = (_activeAbilityPage + 1) % 2;
            RenderAbilities(_latestSnapshot.Abilities);
        }

        private int ActiveAbilityPageStart => _activeAbilityPage * 3;

        private float MasteryFill(IxdeZaAbilityUiSnapshot ability)
        {
            // Returns 0 for unavailable abilities and when the session has no mastery support or
            // no data for this ability.
            if (ability.Availability == IxdeZaAbilityAvailability.Unavailable || !(_session is IIxdeZaSkillMasteryUiSession masterySession) || !masterySession.TryDescribeSkillMastery(ability, out IxdeZaSkillMasteryUiSnapshot mastery)) { return 0f; }
            // A needed amount of 0 or less counts as full. Otherwise the result is the ratio of
            // gained to needed, for example 30 gained of 120 gives 0.25.
            return mastery.Needed <= 0L ? 1f : (float)mastery.Gained / mastery.Needed;
        }

        /// <summary>
        /// Places a 40 by 40 ring at the top centre of the slot, 36 units down. It does not take
        /// raycasts, so clicks reach the slot underneath.
        /// </summary>
        private void BuildAbilityOrb(RectTransform slotRoot, int slot)
        {
            Image orb = CreateObject("Spell Orb", slotRoot, typeof(Image)).GetComponent<Image>();
            RectTransform rt = orb.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(40f, 40f);
            rt.anchoredPosition = new Vector2(0f, -36f);
            orb.sprite = IxdeZaSpellBookPanel.RingSprite;
            orb.color = IxdeZaUiTheme.HudTextMuted;
            orb.raycastTarget = false;
            _abilityOrbs[slot] = orb;
        }

        /// <summary>
        /// Must run after BuildAbilityOrb for the same slot, because it copies the orb's rect.
        /// Without an orb it does nothing. The sweep is a later sibling of the orb, so Unity UI
        /// draws it on top.
        /// </summary>
        private void BuildAbilityCooldown(int slot)
        {
            Image orb = _abilityOrbs[slot];
            if (orb == null) { return; }
            Image sweep = CreateObject("Cooldown Sweep", orb.transform.parent, typeof(Image)).GetComponent<Image>();
            RectTransform srt = sweep.rectTransform;
            srt.anchorMin = orb.rectTransform.anchorMin;
            srt.anchorMax = orb.rectTransform.anchorMax;
            srt.pivot = orb.rectTransform.pivot;
            srt.sizeDelta = orb.rectTransform.sizeDelta;
            srt.anchoredPosition = orb.rectTransform.anchoredPosition;
            sweep.sprite = IxdeZaSpellBookPanel.CircleSprite;
            // A radial fill that starts at the top and runs counter-clockwise. It starts empty,
            // and PresentAbilityOrb sets how much is filled.
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = (int)Image.Origin360.Top;
            sweep.fillClockwise = false;
            sweep.fillAmount = 0f;
            sweep.color = new Color(0f, 0.02f, 0.06f, 0.68f);
            sweep.raycastTarget = false;
            _abilityCooldownSweeps[slot] = sweep;

            // The seconds label is a child of the sweep and stretches over it, so it stays centred
            // on the orb.
            Text cooldown = CreateObject("Cooldown Seconds", srt, typeof(Text)).GetComponent<Text>();
            RectTransform cdt = cooldown.rectTransform;
            cdt.anchorMin = Vector2.zero;
            cdt.anchorMax = Vector2.one;
            cdt.offsetMin = cdt.offsetMax = Vector2.zero;
            cooldown.font = IxdeZaUiTheme.LoadHeadingFont();
            cooldown.fontSize = 17;
            cooldown.fontStyle = FontStyle.Bold;
            cooldown.alignment = TextAnchor.MiddleCenter;
            cooldown.color = Color.white;
            cooldown.raycastTarget = false;
            cooldown.horizontalOverflow = HorizontalWrapMode.Overflow;
            cooldown.verticalOverflow = VerticalWrapMode.Overflow;
            cooldown.text = string.Empty;
            _abilityCooldownTexts[slot] = cooldown;
        }

        private void PresentAbilityOrb(int visibleSlot, IxdeZaAbilityUiSnapshot ability, bool present)
        {
            Image orb = _abilityOrbs[visibleSlot];
            if (orb == null) { return; }
            Image sweep = _abilityCooldownSweeps[visibleSlot];
            Text cooldownText = _abilityCooldownTexts[visibleSlot];
            Text glyph = _abilityIconTexts[visibleSlot];
            // Empty slots show a muted ring with "+". Unavailable abilities show a muted ring with
            // "▣". Both clear any cooldown display and reset the peak, so the next cooldown starts
            // a new sweep.
            if (!present || ability.Availability == IxdeZaAbilityAvailability.Unavailable)
            {
                orb.sprite = IxdeZaSpellBookPanel.RingSprite;
                orb.color = IxdeZaUiTheme.HudTextMuted;
                if (glyph != null)
                {
                    glyph.text = present ? "▣" : "+";
                    glyph.color = IxdeZaUiTheme.HudTextMuted;
                }

                if (sweep != null) { sweep.fillAmount = 0f; }
                if (cooldownText != null) { cooldownText.text = string.Empty; }
                _abilityCooldownPeaks[visibleSlot] = 0f;
                return;
            }
            // The orb is filled with the element's glyph + color — its identity.
            bool formula = ability.PresentationKind == IxdeZaAbilityPresentationKind.Formula;
            string element = formula ? null : SkillElementName(ability.NameKey);
            Color orbColor = IxdeZaSpellBookPanel.ElementColor(element, formula);
            bool locked = ability.Availability == IxdeZaAbilityAvailability.Locked;
            // A locked ability keeps its element colour but is shifted 65% toward a dark
            // blue-gray, and its glyph is replaced by "▣".
            if (locked)
            {
                orbColor = Color.Lerp(orbColor, new Color32(40, 52, 70, 255), 0.65f);
            }
            orb.sprite = IxdeZaSpellBookPanel.CircleSprite;
            orb.color = orbColor;
            if (glyph != null)
            {
                glyph.text = locked ? "▣" : IxdeZaSpellBookPanel.ElementGlyph(element, formula);
                glyph.color = new Color32(7, 19, 34, 255);
            }

            // The peak is the largest remaining time seen during this cooldown, and the sweep
            // shows remaining time divided by that peak. For example, a cooldown first seen at 10
            // seconds that now shows 4 gives a fill of 0.4. The Max with 1 keeps the divisor from
            // ever being zero.
            if (ability.Availability == IxdeZaAbilityAvailability.Cooldown && ability.CooldownSeconds > 0u)
            {
                float seconds = ability.CooldownSeconds;
                if (seconds > _abilityCooldownPeaks[visibleSlot])
                {
                    _abilityCooldownPeaks[visibleSlot] = seconds;
                }

                if (sweep != null)
                {
                    sweep.fillAmount = Mathf.Clamp01(seconds / Mathf.Max(1f, _abilityCooldownPeaks[visibleSlot]));
                }

                if (cooldownText != null)
                {
                    cooldownText.text = ability.CooldownSeconds.ToString();
                }
            }
            else
            {
                // Outside a cooldown the peak is reset, so a later, shorter cooldown starts its
                // sweep full.
                _abilityCooldownPeaks[visibleSlot] = 0f;
                if (sweep != null) { sweep.fillAmount = 0f; }
                if (cooldownText != null) { cooldownText.text = string.Empty; }
            }
        }

        public void InvokeHotbar(int slot)
        {
            SubmitPlayerAction(IxdeZaPlayerUiAction.SelectHotbar(slot));
        }
        /// <summary>
        /// Uses the waypoint target as the turn-in target as well.
        /// </summary>
        public void ConfigureGuildWaypoint(Transform player, Transform view, Vector3 target)
        {
            ConfigureGuildWaypoint(player, view, target, target);
        }

        public void ConfigureGuildWaypoint(Transform player, Transform view, Vector3 target, Vector3 turnInTarget)
        {
            _guildWaypointPlayer = player;
            _guildWaypointView = view;
            _guildWaypointTarget = target;
            _guildTurnInTarget = turnInTarget;
            // Redraws the waypoint right away when a snapshot is already available.
            if (_latestSnapshot != null) { RenderGuildWaypoint(_latestSnapshot); }
        }

        /// <summary>
        /// Ignores height and compares squared horizontal distance with 20.25, which is a radius of
        /// 4.5 units. For example, a player 3 units east and 3 units north is at 18 and counts as
        /// in range.
        /// </summary>
        public static bool IsWithinGuildTurnInRange(Transform player, Vector3 turnInTarget)
        {
            if (player == null) { return false; }
            Vector3 delta = turnInTarget - player.position;
            delta.y = 0f;
            return delta.sqrMagnitude <= 20.25f;
        }

        /// <summary>
        /// Checks what is actually on screen: the panel must be active in the hierarchy, which
        /// includes its parents, and the prompt text must equal the localized string for that key.
        /// </summary>
        public bool IsTargetPromptVisible(ContentKey promptKey)
        {
            return promptKey.IsValid
                && _targetPanel != null
                && _targetPanel.activeInHierarchy
                && _targetPromptText != null
                && _targetPromptText.text == _localization.Resolve(promptKey);
        }

        /// <summary>Returns all text rendered by the HUD.</summary>
        public string GetVisibleText()
        {
            // Passing false leaves out inactive objects, so only visible text is collected. Empty
            // strings are skipped, and the rest are joined with newlines.
            Text[] texts = GetComponentsInChildren<Text>(false);
            var builder = new StringBuilder();
            for (var index = 0; index < texts.Length; index++)
            {
                if (!string.IsNullOrEmpty(texts[index].text))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append('\n');
                    }

                    builder.Append(texts[index].text);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The order of steps matters here. The localization service and the root canvas must exist
        /// before the widgets are built, and the widgets must exist before the first Render writes
        /// to them.
        /// </summary>
        private void Initialize(IIxdeZaPlayerUiSession session, ActiveWorldPackSet activePack, IxdeZaClientSettings settings, IxdeZaClientSettingsRepository settingsRepository, Func<ContentKey, Texture2D> itemIconResolver, IxdeZaItemCatalogProjection itemCatalog)
        {
            _session = session;
            _localization = new LocalizationService(activePack, settings.Locale, null);
            UiRoot = IxdeZaUiRoot.Create(transform, settings.UiScale);
            UiRoot.Canvas.overrideSorting = true;
            // Override sorting with a high order draws this canvas above canvases with lower
            // sorting orders.
            UiRoot.Canvas.sortingOrder = 20000;
            InitializePlayerSurfaces(activePack, settings, settingsRepository, itemIconResolver, itemCatalog);
            // Removing the handler before adding it keeps it from being subscribed twice if this
            // runs again.
            InputCaptureChanged -= HandlePlacementHintInputCaptureChanged;
            InputCaptureChanged += HandlePlacementHintInputCaptureChanged;
            BuildHierarchy();
            Render(session.CaptureSnapshot());
            InitializeDeveloperPreview();
        }

        /// <summary>
        /// Unity calls this when the rect's size changes, for example on a screen resize, so the
        /// layout adapts without waiting for a render.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            UpdateResponsiveLayout();
        }

        /// <summary>
        /// Clears the hint as soon as input is captured, rather than waiting for the next Update or
        /// Render.
        /// </summary>
        private void HandlePlacementHintInputCaptureChanged(bool captured)
        {
            if (captured)
            {
                ClearPlacementHint();
            }
        }

        /// <summary>
        /// Input, animations and cursor handling run every frame. Snapshot polling runs only once
        /// per RefreshInterval.
        /// </summary>
        private void Update()
        {
            HandlePlayerSurfaceInput();
            if (InputCaptured || GameplayInputSuppressed)
            {
                if (IsPlacementHintVisible)
                {
                    ClearPlacementHint();
                }
            }
            PulseNeedIcons();
            AnimateAfflictions();
            if (InputCaptured)
            {
                // While a UI surface holds input, the cursor is unlocked and shown every frame, in
                // case other code locks it again.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // Uses unscaled time, so polling continues even when Time.timeScale is 0.
            if (Time.unscaledTime < _nextRefreshAt)
            {
                return;
            }

            // The next refresh time is set before the try block, so a failing snapshot is retried
            // only after the interval, not every frame.
            _nextRefreshAt = Time.unscaledTime + RefreshInterval;
            RefreshStationsLine();
            try
            {
                IxdeZaPlayerUiSnapshot snapshot;
                using (CaptureMarker.Auto())
                {
                    snapshot = _session.CaptureSnapshot();
                }

                Render(snapshot);
            }
            catch (Exception fault)
            {
                Debug.LogWarning("IxdeZa HUD snapshot failed: " + fault.Message, this);
            }
        }
    }
}
