/*
 * Builds a scrollable regional map window as a tree of Unity UI objects, filled from a snapshot
 * with a title, cards for exploration, settlements, fronts, escort and boss, and a close button.
 * Bind checks its four inputs, stores them and runs Rebuild. Rebuild runs five steps in a fixed
 * order: a fresh root, the surface sized from the panel's rect, a vertical scroll view, the
 * content rows, and a height fit. Each rebuild destroys the previous generated root first, so
 * repeated binds never stack copies. The only signal back to the caller is CloseRequested, raised
 * by the close button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using IxdeZa.Core.Simulation;
using IxdeZa.Core.Content;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace IxdeZa.UI
{
    /// <summary>
    /// Needs a RectTransform on its own object. All visible UI lives under one generated child root
    /// that each Bind replaces.
    /// </summary>
    public sealed class IxdeZaRegionalMapPanel : MonoBehaviour
    {
        /// <summary>
        /// Upper clamp for the surface width. The width is the panel width times SurfaceWidthRatio,
        /// clamped to between MinimumPreferredSurfaceWidth and this value.
        /// </summary>
        private const float MaximumSurfaceWidth = 560f;
        private const float MinimumPreferredSurfaceWidth = 420f;
        private const float HorizontalScreenMargin = 16f;
        private const float VerticalScreenMargin = 16f;
        private const float SurfaceWidthRatio = 0.34f;

        /// <summary>
        /// Padding on all four sides of the scroll content. It is cast to int for RectOffset, so
        /// any fractional part is dropped.
        /// </summary>
        private const float ContentPadding = 14f;
        private const float RowSpacing = 6f;
        private const float HeadingHeight = 36f;
        private const float SectionHeadingHeight = 26f;
        /// <summary>
        /// Fixed row height for body text lines. AddTextToTransform sets it as both minimum and
        /// preferred height.
        /// </summary>
        private const float ItemHeight = 20f;

        /// <summary>
        /// Parent of everything this panel generates. Destroying it removes the surface, scroll
        /// view and all rows in one step.
        /// </summary>
        private RectTransform _generatedRoot;
        private RectTransform _surface;
        private RectTransform _content;

        /// <summary>
        /// Set only by Bind. Every Build*Section method reads from it, so none of them may run
        /// before the first Bind.
        /// </summary>
        private IxdeZaRegionalMapSnapshot _snapshot;
        private IIxdeZaRegionalMapUiSession _session;
        /// <summary>
        /// Maps a content key to display text. Resolve applies it to region, settlement, front and
        /// boss names.
        /// </summary>
        private Func<ContentKey, string> _contentNameResolver;
        private IxdeZaRegionalMapLabels _labels;

        public IxdeZaRegionalMapSnapshot CurrentSnapshot => _snapshot;

        public event Action CloseRequested;

        /// <summary>
        /// Replaces the bound data and rebuilds the whole window at once. There is no partial
        /// update, so calling it again redraws everything from the new snapshot.
        /// </summary>
        public void Bind(
            IxdeZaRegionalMapSnapshot snapshot,
            IIxdeZaRegionalMapUiSession session,
            Func<ContentKey, string> contentNameResolver,
            IxdeZaRegionalMapLabels labels)
        {
            // All four arguments are checked before any field is written, so a failed call leaves
            // the previous binding and UI in place.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (contentNameResolver == null) throw new ArgumentNullException(nameof(contentNameResolver));
            if (labels == null) throw new ArgumentNullException(nameof(labels));

            // Fails early because the surface size and the height fit both read this object's
            // rect.
            if (!(transform is RectTransform))
            {
                throw new InvalidOperationException("The regional map panel requires a RectTransform.");
            }

            _snapshot = snapshot;
            _session = session;
            _contentNameResolver = contentNameResolver;
            _labels = labels;

            Rebuild();
        }

        /// <summary>
        /// Order matters. Each step parents its objects under the one before (root, surface, scroll
        /// view, content), and FitToContent needs _surface and _content to exist.
        /// </summary>
        private void Rebuild()
        {
            ReplaceGeneratedRoot();
            CreateSurface();
            CreateScrollView();
            BuildContent();
            FitToContent();
        }

        /// <summary>
        /// Public so a caller can refit after the panel's rect changes. It uses a maximum of the
        /// panel height minus 32, floored at 0.
        /// </summary>
        public void FitToContent()
        {
            // Before the first Bind there is no surface, so the call does nothing.
            if (_surface == null)
            {
                return;
            }

            var panelRc = (RectTransform)transform;
            IxdeZaUiSystemWindow.FitHeight(
                _surface, 
                _content,
                0f,
                Mathf.Max(0f, panelRc.rect.height - 32f));
        }

        private void ReplaceGeneratedRoot()
        {
            if (_generatedRoot != null)
            {
                // Destroys immediately rather than at end of frame, so the old root is not still a
                // sibling while the new tree is built and laid out.
                DestroyImmediate(_generatedRoot.gameObject);
                _generatedRoot = null;
            }

            // The root is stretched over the whole panel, which gives the centred surface the
            // panel's full rect to sit in.
            var root = CreateObject("RegionalMapGeneratedRoot", (RectTransform)transform,
                typeof(CanvasRenderer));
            _generatedRoot = root.GetComponent<RectTransform>();
            Stretch(_generatedRoot);
        }

        private void CreateSurface()
        {
            var surface = CreateObject("RegionalMapSurface", _generatedRoot,
                typeof(CanvasRenderer), typeof(Image));
            _surface = surface.GetComponent<RectTransform>();
            // Centre anchors and pivot place the surface in the middle of the panel, with
            // sizeDelta giving its absolute size.
            _surface.anchorMin = new Vector2(0.5f, 0.5f);
            _surface.anchorMax = new Vector2(0.5f, 0.5f);
            _surface.pivot = new Vector2(0.5f, 0.5f);
            
            var panelRc = (RectTransform)transform;
            // Example: a 1920-wide panel gives 652.8, clamped down to 560. A 1000-wide panel gives
            // 340, raised to 420.
            float preferredWidth = Mathf.Clamp(
                panelRc.rect.width * SurfaceWidthRatio,
                MinimumPreferredSurfaceWidth,
                MaximumSurfaceWidth);
            // Example: a 1080-high panel gives 1048. A panel shorter than 32 gives 0 rather than a
            // negative height.
            float maxHeight = Mathf.Max(0f, panelRc.rect.height - 32f);
            _surface.sizeDelta = new Vector2(preferredWidth, maxHeight);
            surface.GetComponent<Image>().color = IxdeZaUiTheme.Surface;
            // The ownsHeight flag is passed as true here, alongside the later FitHeight call on
            // the same surface.
            IxdeZaUiSystemWindow.Apply(_surface, null, 50f, ownsHeight: true);
        }

        private void CreateScrollView()
        {
            var scrollGo = CreateObject("RegionalMapScrollView", _surface,
                typeof(CanvasRenderer), typeof(ScrollRect));
            var scrollRect = scrollGo.GetComponent<RectTransform>();
            Stretch(scrollRect);

            // Vertical-only scrolling, clamped so the content cannot be dragged past its top or
            // bottom edges.
            var scroll = scrollGo.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;

            // The Mask clips rows to the viewport. It needs a Graphic to clip by, which is why an
            // Image is added and then hidden instead of left out.
            var viewport = CreateObject("Viewport", scrollRect,
                typeof(CanvasRenderer), typeof(Image), typeof(Mask));
            var viewportRt = viewport.GetComponent<RectTransform>();
            Stretch(viewportRt);
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            // The content is the only object the scroll rect moves, and every title, card and
            // button is parented to it.
            var contentGo = CreateObject("Content", viewportRt,
                typeof(CanvasRenderer), typeof(VerticalLayoutGroup),
                typeof(ContentSizeFitter));
            _content = contentGo.GetComponent<RectTransform>();
            // Anchored across the top with a top pivot, so growing height extends the content
            // downward from the viewport's top edge.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;

            var layout = contentGo.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset((int)ContentPadding, (int)ContentPadding, (int)ContentPadding, (int)ContentPadding);
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            // With child control on, the LayoutElement heights set on each row decide the rows'
            // sizes. Without it those heights would be ignored.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Vertical PreferredSize sets the content's height to the layout group's total. The
            // scroll rect compares that height against the viewport to decide how far it can
            // scroll.
            var fitter = contentGo.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Wires the scroll rect to the viewport and content after both exist.
            scroll.viewport = viewportRt;
            scroll.content = _content;
        }

        /// <summary>
        /// Appends rows to _content in display order: title, the five cards in fixed order, and the
        /// close button last.
        /// </summary>
        private void BuildContent()
        {
            // With a valid region key the title becomes the panel title plus " - " plus the
            // resolved name. Otherwise the default region name label is used.
            string regionName = _snapshot.RegionNameKey.IsValid
                ? _labels.PanelTitle + " - " + Resolve(_snapshot.RegionNameKey)
                : _labels.PanelTitle + " - " + _labels.DefaultRegionName;

            AddText("PanelTitle", regionName, 24, FontStyle.Bold, HeadingHeight,
                IxdeZaUiTheme.Primary);

            BuildExplorationSection();
            BuildSettlementsSection();
            BuildFrontsSection();
            BuildEscortSection();
            BuildBossSection();

            var closeBtn = CreateButton(_content, "CloseButton", _labels.CloseButton, true);
            // A fixed 40 for both minimum and preferred height keeps the button from collapsing
            // under the content's layout group.
            var closeLayout = closeBtn.gameObject.AddComponent<LayoutElement>();
            closeLayout.preferredHeight = 40f;
            closeLayout.minHeight = 40f;
            // The lambda reads CloseRequested at click time, so listeners added after the build
            // still receive the click.
            closeBtn.onClick.AddListener(() => CloseRequested?.Invoke());
        }

        private void BuildExplorationSection()
        {
            var card = CreateCard("ExplorationCard");
            AddTextToCard(card, "ExplorationHeading", _labels.ExplorationHeading, 18, FontStyle.Bold, SectionHeadingHeight,
                IxdeZaUiTheme.Primary);

            // Example: with 3 of 12 landmarks found this reads "<label>: 3 / 12".
            string landmarksLine = string.Format("{0}: {1} / {2}",
                _labels.LandmarksDiscoveredLabel,
                _snapshot.DiscoveredLandmarks,
                _snapshot.TotalLandmarks);
            AddTextToCard(card, "ExplorationSummary", landmarksLine, 14, FontStyle.Normal, ItemHeight,
                IxdeZaUiTheme.TextPrimary);
        }

        /// <summary>
        /// One sub-row per settlement in snapshot order, each holding a title, a services line and
        /// a details line. With no settlements the card shows only its heading.
        /// </summary>
        private void BuildSettlementsSection()
        {
            var card = CreateCard("SettlementsSection");
            AddTextToCard(card, "SettlementsHeading", _labels.SettlementsHeading, 18, FontStyle.Bold, SectionHeadingHeight,
                IxdeZaUiTheme.Primary);

            for (int i = 0; i < _snapshot.Settlements.Count; i++)
            {
                var s = _snapshot.Settlements[i];
                // Falls back to the raw settlement key value when the settlement has no valid name
                // key.
                string name = s.NameKey.IsValid ? Resolve(s.NameKey) : s.SettlementKey.Value;
                // Example: a tier 2 settlement named by its key gives "<name> (<tier label>: 2)".
                string tier = string.Format("{0} ({1}: {2})", name, _labels.TierLabel, s.Tier);
                string services = _labels.ServicesLabel + ": " + FormatServices(s.Services);
                string commodities = string.Format("{0}: {1} | {2}: {3}",
                    _labels.CommoditiesLabel, s.CommodityCount,
                    _labels.PopulationLabel, s.Population);

                // The index suffix gives each row and its text lines distinct object names.
                var row = CreateObject("SettlementRow_" + i, card.transform,
                    typeof(VerticalLayoutGroup), typeof(LayoutElement));
                var rowLayout = row.GetComponent<VerticalLayoutGroup>();
                rowLayout.padding = new RectOffset(8, 8, 6, 6);
                rowLayout.spacing = 4f;
                rowLayout.childForceExpandWidth = true;
                rowLayout.childForceExpandHeight = false;

                AddTextToTransform(row.transform, "SettlementTitle_" + i, tier, 14, FontStyle.Bold, ItemHeight,
                    IxdeZaUiTheme.PrimaryHighlighted);
                AddTextToTransform(row.transform, "SettlementServices_" + i, services, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.TextSecondary);
                AddTextToTransform(row.transform, "SettlementDetails_" + i, commodities, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.TextSecondary);
            }
        }

        /// <summary>
        /// One two-line row per front. The title is coloured by the front's state, and the details
        /// line shows route threat and pressure.
        /// </summary>
        private void BuildFrontsSection()
        {
            var card = CreateCard("FrontsSection");
            AddTextToCard(card, "FrontsHeading", _labels.FrontsHeading, 18, FontStyle.Bold, SectionHeadingHeight,
                IxdeZaUiTheme.Primary);

            for (int i = 0; i < _snapshot.Fronts.Count; i++)
            {
                var f = _snapshot.Fronts[i];
                string stateText = FormatFrontState(f.State);
                Color stateColor = GetFrontStateColor(f.State);

                // A front without a valid front key is named by its settlement key value instead.
                string name = f.FrontKey.IsValid ? Resolve(f.FrontKey) : f.SettlementKey.Value;
                string title = name + " [" + stateText + "]";
                // Converts per-mille to percent with float division. Example: 375 becomes 37.5,
                // printed as "37.5" with invariant culture, so the decimal separator is always a
                // dot.
                float threatPercent = f.RouteThreatPermille / 10f;
                string details = string.Format("{0}: {1}% | {2}: {3}/{4}",
                    _labels.RouteThreatLabel, threatPercent.ToString("F1", CultureInfo.InvariantCulture),
                    _labels.PressureLabel, f.Pressure,
                    f.MaxPressure);

                var row = CreateObject("FrontRow_" + i, card.transform,
                    typeof(VerticalLayoutGroup), typeof(LayoutElement));
                var rowLayout = row.GetComponent<VerticalLayoutGroup>();
                rowLayout.padding = new RectOffset(8, 8, 6, 6);
                rowLayout.spacing = 4f;
                rowLayout.childForceExpandWidth = true;
                rowLayout.childForceExpandHeight = false;

                AddTextToTransform(row.transform, "FrontTitle_" + i, title, 14, FontStyle.Bold, ItemHeight, stateColor);
                AddTextToTransform(row.transform, "FrontDetails_" + i, details, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.TextSecondary);
            }
        }

        /// <summary>
        /// A null escort shows one inactive status line. Otherwise three lines follow: status,
        /// progress and health.
        /// </summary>
        private void BuildEscortSection()
        {
            var card = CreateCard("EscortCard");
            AddTextToCard(card, "EscortHeading", _labels.EscortHeading, 18, FontStyle.Bold, SectionHeadingHeight,
                IxdeZaUiTheme.Primary);

            if (_snapshot.Escort == null)
            {
                AddTextToCard(card, "EscortStatus", _labels.EscortInactive, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.TextSecondary);
                return;
            }

            string stateText = FormatEscortState(_snapshot.Escort.State);
            // UnderAttack uses the danger colour and InProgress the highlight colour. Every other
            // state uses the primary text colour.
            Color stateColor = _snapshot.Escort.State == EscortState.UnderAttack
                ? IxdeZaUiTheme.Danger
                : _snapshot.Escort.State == EscortState.InProgress
                    ? IxdeZaUiTheme.PrimaryHighlighted
                    : IxdeZaUiTheme.TextPrimary;

            AddTextToCard(card, "EscortStatus", _labels.StatusLabel + ": " + stateText, 14, FontStyle.Bold, ItemHeight,
                stateColor);

            // Example: a ratio of 0.426 gives 42.6, which "F0" rounds and prints as "43".
            float progressPercent = _snapshot.Escort.ProgressRatio * 100f;
            string progress = string.Format("{0}: {1}% (Waypoint {2}/{3})",
                _labels.EscortProgressLabel,
                progressPercent.ToString("F0", CultureInfo.InvariantCulture),
                _snapshot.Escort.CurrentWaypointIndex,
                _snapshot.Escort.TotalWaypoints);
            AddTextToCard(card, "EscortProgress", progress, 14, FontStyle.Normal, ItemHeight,
                IxdeZaUiTheme.TextSecondary);

            string health = string.Format("{0}: {1} / {2}",
                _labels.EscortHealthLabel,
                _snapshot.Escort.CurrentHealth,
                _snapshot.Escort.MaxHealth);
            AddTextToCard(card, "EscortHealth", health, 14, FontStyle.Normal, ItemHeight,
                IxdeZaUiTheme.TextSecondary);
        }

        /// <summary>
        /// A null boss shows the dormant label alone. Otherwise the card adds a name and state
        /// line, a health line, an optional respawn line and a reservation line.
        /// </summary>
        private void BuildBossSection()
        {
            var card = CreateCard("BossCard");
            AddTextToCard(card, "BossHeading", _labels.BossHeading, 18, FontStyle.Bold, SectionHeadingHeight,
                IxdeZaUiTheme.Primary);

            if (_snapshot.Boss == null)
            {
                AddTextToCard(card, "BossStatus", _labels.BossDormant, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.TextSecondary);
                return;
            }

            // Uses the resolved boss name when its name key is valid, otherwise the raw boss key
            // value.
            string bossName = _snapshot.Boss.NameKey.IsValid
                ? Resolve(_snapshot.Boss.NameKey)
                : _snapshot.Boss.BossKey.Value;
            string stateText = FormatBossState(_snapshot.Boss.State);
            // Active uses the highlight colour and Respawning the danger colour. Dormant, Defeated
            // and any other state use secondary text.
            Color stateColor = _snapshot.Boss.State == EliteBossLifecycleState.Active
                ? IxdeZaUiTheme.PrimaryHighlighted
                : _snapshot.Boss.State == EliteBossLifecycleState.Respawning
                    ? IxdeZaUiTheme.Danger
                    : IxdeZaUiTheme.TextSecondary;

            AddTextToCard(card, "BossTitle", bossName + " [" + stateText + "]", 14, FontStyle.Bold, ItemHeight,
                stateColor);

            string health = string.Format("{0}: {1} / {2}",
                _labels.BossHealthLabel,
                _snapshot.Boss.CurrentHealth,
                _snapshot.Boss.MaxHealth);
            AddTextToCard(card, "BossHealth", health, 14, FontStyle.Normal, ItemHeight,
                IxdeZaUiTheme.TextSecondary);

            // The countdown line appears only while respawning with a positive number of seconds
            // left. At zero it is left out.
            if (_snapshot.Boss.State == EliteBossLifecycleState.Respawning && _snapshot.Boss.RespawnSecondsRemaining > 0)
            {
                string respawn = string.Format("{0}: {1}s",
                    _labels.BossRespawnLabel,
                    _snapshot.Boss.RespawnSecondsRemaining);
                AddTextToCard(card, "BossRespawn", respawn, 14, FontStyle.Normal, ItemHeight,
                    IxdeZaUiTheme.Danger);
            }

            // A party id above zero shows the prefix followed by the id, so id 7 shows the prefix
            // followed by "7". Zero or a negative id shows the unreserved label.
            string claim = _snapshot.Boss.ReservedPartyId > 0
                ? string.Format("{0}{1}", _labels.ReservedPartyPrefix, _snapshot.Boss.ReservedPartyId)
                : _labels.UnreservedLabel;
            AddTextToCard(card, "BossClaim", _labels.ReservationLabel + ": " + claim, 14, FontStyle.Normal, ItemHeight,
                IxdeZaUiTheme.TextSecondary);
        }

        /// <summary>
        /// Lists the set flags in a fixed order, joined with ", ". Example: Marketplace plus Tavern
        /// gives "Marketplace, Tavern".
        /// </summary>
        private string FormatServices(SettlementServiceKind services)
        {
            // An exact None value returns "None". A value whose bits are all outside these eight
            // flags falls through and returns an empty string.
            if (services == SettlementServiceKind.None) return "None";

            List<string> list = new List<string>(4);
            if ((services & SettlementServiceKind.Marketplace) != 0) list.Add("Marketplace");
            if ((services & SettlementServiceKind.GuildHall) != 0) list.Add("GuildHall");
            if ((services & SettlementServiceKind.Farmland) != 0) list.Add("Farmland");
            if ((services & SettlementServiceKind.CaravanStation) != 0) list.Add("CaravanStation");
            if ((services & SettlementServiceKind.CraftingStation) != 0) list.Add("CraftingStation");
            if ((services & SettlementServiceKind.Shrine) != 0) list.Add("Shrine");
            if ((services & SettlementServiceKind.Watchtower) != 0) list.Add("Watchtower");
            if ((services & SettlementServiceKind.Tavern) != 0) list.Add("Tavern");

            return string.Join(", ", list);
        }

        /// <summary>
        /// Maps the four known states to labels. Any other value shows its enum name.
        /// </summary>
        private string FormatFrontState(FrontState state)
        {
            switch (state)
            {
                case FrontState.Peaceful: return _labels.StatePeaceful;
                case FrontState.Tension: return _labels.StateTension;
                case FrontState.Contested: return _labels.StateContested;
                case FrontState.Fortified: return _labels.StateFortified;
                default: return state.ToString();
            }
        }

        /// <summary>
        /// Colour of a front's title row, keyed by state. Unknown states use the primary text
        /// colour.
        /// </summary>
        private Color GetFrontStateColor(FrontState state)
        {
            switch (state)
            {
                case FrontState.Peaceful: return IxdeZaUiTheme.Primary;
                case FrontState.Tension: return new Color32(230, 180, 50, 255); // Yellow/Warning
                case FrontState.Contested: return IxdeZaUiTheme.Danger;
                case FrontState.Fortified: return IxdeZaUiTheme.PrimaryHighlighted;
                default: return IxdeZaUiTheme.TextPrimary;
            }
        }

        /// <summary>
        /// States without their own label, and the default, show the same inactive label used when
        /// there is no escort.
        /// </summary>
        private string FormatEscortState(EscortState state)
        {
            switch (state)
            {
                case EscortState.Waiting: return _labels.EscortWaiting;
                case EscortState.InProgress: return _labels.EscortMoving;
                case EscortState.UnderAttack: return _labels.EscortThreatened;
                case EscortState.Recovering: return _labels.EscortRecovering;
                case EscortState.Arrived: return _labels.EscortArrived;
                case EscortState.Failed: return _labels.EscortFailed;
                default: return _labels.EscortInactive;
            }
        }

        /// <summary>
        /// Maps boss lifecycle states to labels. Unknown values show their enum name.
        /// </summary>
        private string FormatBossState(EliteBossLifecycleState state)
        {
            switch (state)
            {
                case EliteBossLifecycleState.Dormant: return _labels.BossDormant;
                case EliteBossLifecycleState.Active: return _labels.BossActive;
                case EliteBossLifecycleState.Defeated: return _labels.BossDefeated;
                case EliteBossLifecycleState.Respawning: return _labels.BossRespawning;
                default: return state.ToString();
            }
        }

        /// <summary>
        /// Cards are direct children of _content and stack their own children vertically over a
        /// raised background.
        /// </summary>
        private GameObject CreateCard(string name)
        {
            var card = CreateObject(name, _content,
                typeof(VerticalLayoutGroup), typeof(Image), typeof(LayoutElement));
            card.GetComponent<Image>().color = IxdeZaUiTheme.SurfaceRaised;

            var layout = card.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 8, 8);
            layout.spacing = 6f;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            return card;
        }

        private void AddTextToCard(GameObject card, string name, string text, int fontSize, FontStyle style, float height,
            Color color)
        {
            AddTextToTransform(card.transform, name, text, fontSize, style, height, color);
        }

        /// <summary>
        /// Every text row goes through here. It sets the font, colour and alignment and pins the
        /// row's height.
        /// </summary>
        private void AddTextToTransform(Transform parent, string name, string text, int fontSize, FontStyle style,
            float height, Color color)
        {
            var textElement = CreateText(parent, name, text);
            textElement.fontSize = fontSize;
            textElement.fontStyle = style;
            textElement.color = color;
            // Middle-left alignment centres a single line vertically within its fixed row height.
            textElement.alignment = TextAnchor.MiddleLeft;

            // Minimum and preferred height are both set, so the parent layout gives the row
            // exactly this height. Wrapped text taller than that overflows instead of growing the
            // row.
            var layoutElement = textElement.gameObject.AddComponent<LayoutElement>();
            layoutElement.preferredHeight = height;
            layoutElement.minHeight = height;
        }

        private void AddText(string name, string text, int fontSize, FontStyle style, float height, Color color)
        {
            AddTextToTransform(_content, name, text, fontSize, style, height, color);
        }

        /// <summary>
        /// Returns an empty string for an invalid key, the raw key value when no resolver is set,
        /// and the resolver's result otherwise.
        /// </summary>
        private string Resolve(ContentKey key)
        {
            if (!key.IsValid) return string.Empty;
            if (_contentNameResolver == null) return key.Value;
            return _contentNameResolver(key);
        }

        #region UGUI Factory Helpers

        /// <summary>
        /// Prepends RectTransform to the requested components, so every generated object can be
        /// placed by UI layout.
        /// </summary>
        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            Array.Copy(components, 0, types, 1, components.Length);

            // Copies the parent's layer, so new objects are drawn by the same cameras and canvas
            // setup as their parent.
            var gameObject = new GameObject(name, types) { layer = parent.gameObject.layer };
            // Passing false keeps the object's local values as set, instead of adjusting them to
            // preserve its world position.
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        /// <summary>
        /// Full anchors with zero offsets make the rect fill its parent exactly and follow it when
        /// the parent resizes.
        /// </summary>
        private static void Stretch(RectTransform rectTransform)
        {
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Callers override size, style and colour afterward. Horizontal wrapping with vertical
        /// overflow means long text wraps to the width and may extend past the rect.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string content)
        {
            var textGo = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Text));
            var text = textGo.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.text = content;
            text.fontSize = 18;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// A primary button gets a primary fill with background-coloured text. Otherwise it uses
        /// the surface fill with primary text.
        /// </summary>
        private static Button CreateButton(Transform parent, string name, string label, bool primary)
        {
            var go = CreateObject(name, parent, typeof(CanvasRenderer), typeof(Image), typeof(Button));
            var image = go.GetComponent<Image>();
            image.color = primary ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.Surface;

            var button = go.GetComponent<Button>();
            // ColorBlock is a struct, so it is read, changed and written back. Changing
            // button.colors' fields in place would not take effect.
            var colors = button.colors;
            colors.normalColor = image.color;
            colors.highlightedColor = primary ? IxdeZaUiTheme.PrimaryHighlighted : IxdeZaUiTheme.SurfaceRaised;
            colors.pressedColor = primary ? IxdeZaUiTheme.Primary : IxdeZaUiTheme.Background;
            colors.disabledColor = new Color(0.3f, 0.3f, 0.3f, 0.5f);
            button.colors = colors;

            var textElement = CreateText(go.transform, "Text", label);
            textElement.alignment = TextAnchor.MiddleCenter;
            textElement.fontSize = 14;
            textElement.fontStyle = FontStyle.Bold;
            textElement.color = primary ? IxdeZaUiTheme.Background : IxdeZaUiTheme.TextPrimary;
            // The label fills the button, so MiddleCenter centres it on the whole button face.
            Stretch(textElement.rectTransform);

            return button;
        }

        #endregion
    }
}
