/*
 * Builds a settings screen from Unity UI objects under a host RectTransform: a column of tabs on
 * the left, the selected tab's rows in a scrolling column on the right, and a bar of Defaults,
 * Cancel and Apply buttons below. Each row reads its starting value from the shared draft and
 * writes changes back into it through a callback, so the page holds no setting values of its own.
 * Almost every click rebuilds the whole tree: Build destroys the old root and recreates everything
 * from the draft and the static CurrentTab. Callers construct the page, call Build to create the
 * objects, and receive finished settings through the apply callback.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Presentation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    public sealed class IxdeZaSettingsPage
    {
        /// <summary>
        /// Static, so every page instance shares the selected tab, and it survives a rebuild or a
        /// new page. BuildNavigation and BuildCategory both read it, and a tab click sets it before
        /// rebuilding.
        /// </summary>
        public static IxdeZaSettingsTab CurrentTab { get; set; } = IxdeZaSettingsTab.Video;

        /// <summary>
        /// Object names for the page root, the Video tab button and the view-distance row's card.
        /// Each Build recreates these objects under the same names.
        /// </summary>
        public const string RootName = "Settings Page";
        public const string VideoTabName = "Button settings.video";
        public const string ViewDistanceName = "Slider settings.view-distance";
        /// <summary>
        /// Preferred width of the tab column. The column can shrink to 150 but never grows, because
        /// BuildNavigation gives it zero flexible width.
        /// </summary>
        public const float NavigationWidth = 208f;
        /// <summary>
        /// Shared gap: between scroll rows, between a header's label and value, and between the
        /// action buttons.
        /// </summary>
        public const float RowSpacing = 10f;
        /// <summary>
        /// Order of the tab buttons from top to bottom. BuildCategory, TabLabel, TabSummary and
        /// TabObjectName send any tab other than Video, Audio and Controls to their Interface
        /// branch.
        /// </summary>
        private static readonly IxdeZaSettingsTab[] Tabs =
        {
            IxdeZaSettingsTab.Video,
            IxdeZaSettingsTab.Audio,
            IxdeZaSettingsTab.Controls,
            IxdeZaSettingsTab.Interface
        };
        /// <summary>
        /// Parent of the page root. Its GameObject is also passed to IxdeZaUiAudio.Click on every
        /// button press.
        /// </summary>
        private readonly RectTransform _host;
        private readonly LocalizationService _localization;
        /// <summary>
        /// Chooses the Vietnamese or English strings in T for the whole life of the page. Changing
        /// the draft's locale on the Interface tab does not switch it.
        /// </summary>
        private readonly bool _vietnamese;
        private readonly Font _font;
        /// <summary>
        /// Callbacks from the owner. Apply receives a snapshot built by Draft.ToSettings, and the
        /// others take no arguments. Any of the four may be null, because each call site either
        /// uses ?. or checks for null first.
        /// </summary>
        private readonly Action<IxdeZaClientSettings> _apply;
        private readonly Action _cancel;
        private readonly Action _openKeyBindings;
        private readonly Action _changed;
        /// <summary>
        /// The current page tree. It is null until the first Build, and each Build replaces it.
        /// </summary>
        private GameObject _root;

        public IxdeZaSettingsPage(
            RectTransform host,
            LocalizationService localization,
            bool vietnamese,
            IxdeZaClientSettingsDraft draft,
            Action<IxdeZaClientSettings> apply,
            Action cancel,
            Action openKeyBindings = null,
            Action changed = null)
        {
            // Host, localization and draft are required, and the four callbacks are optional. The
            // constructor creates no objects, so the host stays empty until Build is called.
            if (host == null) throw new ArgumentNullException(nameof(host));
            _host = host;
            _localization = localization ?? throw new ArgumentNullException(nameof(localization));
            Draft = draft ?? throw new ArgumentNullException(nameof(draft));
            _vietnamese = vietnamese;
            _apply = apply;
            _cancel = cancel;
            _openKeyBindings = openKeyBindings;
            _changed = changed;
            // The body font is loaded once and reused for every text and button label. AddText can
            // override it for a single text.
            _font = IxdeZaUiTheme.LoadBodyFont();
        }

        /// <summary>
        /// Every row reads from and writes to this draft and never keeps its own copy of a value.
        /// That is why a full rebuild always shows current values.
        /// </summary>
        public IxdeZaClientSettingsDraft Draft { get; }
        /// <summary>
        /// Points at the Apply button from the latest Build. Earlier Apply buttons are destroyed
        /// along with their root.
        /// </summary>
        public Button ApplyButton { get; private set; }
        public GameObject Root => _root;

        public void Build()
        {
            // The old tree is hidden first because in play mode Object.Destroy only removes it at
            // the end of the frame. Until then an active leftover would still be drawn and laid
            // out beside the new root in the host. The deferred destroy also lets Build run from
            // inside a click handler on a button of the old tree.
            if (_root != null)
            {
                _root.SetActive(false);
                Destroy(_root);
            }

            // The root fills the host through flexible size and stacks the body above the action
            // bar. Child heights are not force-expanded, so only children with flexible height,
            // such as the body, take the spare space.
            _root = CreateObject(RootName, _host, typeof(VerticalLayoutGroup), typeof(LayoutElement));
            var layout = _root.GetComponent<LayoutElement>();
            layout.flexibleHeight = 1f;
            layout.flexibleWidth = 1f;
            var stack = _root.GetComponent<VerticalLayoutGroup>();
            stack.spacing = 14f;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;

            // The body holds the tab column and the category side by side. It takes the page's
            // spare height and keeps at least 160 units.
            var body = CreateObject("Settings Body", _root.transform, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            body.GetComponent<LayoutElement>().flexibleHeight = 1f;
            body.GetComponent<LayoutElement>().minHeight = 160f;
            var columns = body.GetComponent<HorizontalLayoutGroup>();
            columns.spacing = 18f;
            columns.childControlWidth = columns.childControlHeight = true;
            columns.childForceExpandWidth = false;
            columns.childForceExpandHeight = true;

            // Navigation is added to the body before the category, so it sits on the left. The
            // action bar is added to the root after the body, so it sits below.
            BuildNavigation(body.transform);
            BuildCategory(body.transform);
            BuildActions(_root.transform);
        }

        private void BuildNavigation(Transform parent)
        {
            var bar = CreateObject("Settings Categories", parent, typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            // The category column belongs to the page's own body, so it uses
            // the page tones, not the system window's edge strip.
            bar.GetComponent<Image>().color = IxdeZaUiTheme.NavBackground;
            // The column background takes no pointer hits, so clicks in the gaps between tab
            // buttons pass through it.
            bar.GetComponent<Image>().raycastTarget = false;
            var barLayout = bar.GetComponent<LayoutElement>();
            barLayout.preferredWidth = NavigationWidth;
            barLayout.minWidth = 150f;
            barLayout.flexibleWidth = 0f;
            var stack = bar.GetComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(8, 8, 10, 10);
            stack.spacing = 6f;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;

            // One button per tab. The tab variable is declared inside the loop, so each click
            // closure keeps its own tab. A click stores that tab in the static CurrentTab and
            // rebuilds the whole page.
            for (var index = 0; index < Tabs.Length; index++)
            {
                var tab = Tabs[index];
                var selected = tab == CurrentTab;
                var button = CreateButton(bar.transform, TabObjectName(tab), TabLabel(tab), () =>
                {
                    CurrentTab = tab;
                    Build();
                }, selected, 46f, TextAnchor.MiddleLeft, 22f);
                // Only the selected tab gets the gold marker. It is a 4-unit bar on the button's
                // left edge, spanning 15% to 85% of the button's height, placed by its anchors
                // rather than by layout.
                if (!selected) continue;

                var marker = CreateObject("Selected Marker", button.transform, typeof(Image), typeof(LayoutElement));
                marker.GetComponent<LayoutElement>().ignoreLayout = true;
                var rect = marker.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 0.15f);
                rect.anchorMax = new Vector2(0f, 0.85f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.sizeDelta = new Vector2(4f, 0f);
                rect.anchoredPosition = Vector2.zero;
                marker.GetComponent<Image>().color = IxdeZaUiTheme.Gold;
                marker.GetComponent<Image>().raycastTarget = false;
            }
        }

        private void BuildCategory(Transform parent)
        {
            // Takes all the width the tab column leaves. From top to bottom it holds the heading,
            // the tab summary, a 2-unit divider and the scroll area.
            var category = CreateObject("Settings Category", parent, typeof(VerticalLayoutGroup), typeof(LayoutElement));
            category.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var stack = category.GetComponent<VerticalLayoutGroup>();
            stack.spacing = 6f;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            // The category heading gets the same treatment as every window's
            // section heading (spaced, in the heading face).
            var heading = AddText(category.transform, IxdeZaUiSystemWindow.FormatTitle(TabLabel(CurrentTab)), 22, IxdeZaUiTheme.Gold, FontStyle.Normal, IxdeZaUiTheme.LoadHeadingFont());
            heading.gameObject.AddComponent<IxdeZaUiLetterSpacing>();
            heading.GetComponent<LayoutElement>().preferredHeight = 32f;
            AddText(category.transform, TabSummary(CurrentTab), 14, IxdeZaUiTheme.TextSecondary);
            var divider = CreateObject("Divider", category.transform, typeof(Image), typeof(LayoutElement));
            divider.GetComponent<LayoutElement>().preferredHeight = 2f;
            divider.GetComponent<Image>().color = IxdeZaUiTheme.SystemDivider;
            divider.GetComponent<Image>().raycastTarget = false;

            // The scroll area takes the category's remaining height, at least 100 units. The
            // heading, summary and divider keep their own preferred heights.
            var scroll = CreateObject("Settings Scroll", category.transform, typeof(ScrollRect), typeof(LayoutElement));
            scroll.GetComponent<LayoutElement>().flexibleHeight = 1f;
            scroll.GetComponent<LayoutElement>().minHeight = 100f;
            var viewport = CreateObject("Viewport", scroll.transform, typeof(Image), typeof(Mask));
            Stretch(viewport.GetComponent<RectTransform>());
            // A viewport Image would paint over the screen behind the
            // settings; only the mask is wanted.
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            // The content is anchored to the viewport's top edge with a top pivot and zero size
            // delta, so it always matches the viewport's width and grows downward. The size fitter
            // sets its height to the rows' preferred total, and that height is what the ScrollRect
            // scrolls over.
            var content = CreateObject("Settings Content", viewport.transform, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            var rect = content.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = Vector2.zero;
            var rows = content.GetComponent<VerticalLayoutGroup>();
            rows.spacing = RowSpacing;
            // A right padding of 6 keeps the cards just off the viewport's right edge. The other
            // sides get 0 on the left and 6 at the top and bottom.
            rows.padding = new RectOffset(0, 6, 6, 6);
            rows.childControlWidth = rows.childControlHeight = true;
            rows.childForceExpandWidth = true;
            rows.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scrollableRows = scroll.GetComponent<ScrollRect>();
            scrollableRows.viewport = viewport.GetComponent<RectTransform>();
            scrollableRows.content = rect;
            scrollableRows.horizontal = false;
            // Scrolling is vertical only and clamped, so the list cannot be dragged past its first
            // or last row. The value 30 sets how far one mouse-wheel step moves.
            scrollableRows.movementType = ScrollRect.MovementType.Clamped;
            scrollableRows.scrollSensitivity = 30f;

            // Each branch fills the same content rect. Any tab value other than the first three
            // lands on Interface, just as in the default branches of TabLabel and TabSummary.
            switch (CurrentTab)
            {
                case IxdeZaSettingsTab.Video:
                    BuildVideo(rect);
                    break;
                case IxdeZaSettingsTab.Audio:
                    BuildAudio(rect);
                    break;
                case IxdeZaSettingsTab.Controls:
                    BuildControls(rect);
                    break;
                default:
                    BuildInterface(rect);
                    break;
            }
        }

        private void BuildVideo(RectTransform rows)
        {
            // View distance is a whole number of chunks from 4 to 16. The readout shows both
            // chunks and metres, so 8 reads "8 chunks · 128 m", and the draft stores the slider
            // value rounded to an int.
            AddSliderRow(rows, ViewDistanceName, T("Tầm nhìn xa", "View distance"),
                T("Số vùng đất 16 m được tải quanh bạn về mỗi phía. Xa hơn thì thấy được núi, làng và thành trì ở xa, nhưng tốn bộ nhớ và nặng máy hơn. Máy yếu nên để 6 đến 8.",
                  "How many 16 m chunks are loaded around you on each side. Further shows distant mountains, villages and castles, but costs memory and frame rate. Weaker machines should keep 6 to 8."),
                4f,
                16f,
                Draft.ViewDistanceChunks,
                true,
                FormatViewDistance,
                value => Draft.ViewDistanceChunks = Mathf.RoundToInt(value)).wholeNumbers = true;
            // Stepped choices store the clicked button's index directly in the draft: here 0, 1
            // and 2 stand for Off, Medium and Far.
            AddChoiceRow(rows, "Choice settings.distant-terrain", T("Cảnh xa", "Distant land"),
                T("Vẽ thêm núi đồi, rừng và mặt nước ở rất xa, phía sau vùng đã tải, bằng hình khối đơn giản như các mod mở rộng tầm nhìn. Cảnh xa chỉ để ngắm: không đào, không đi vào được, nhà cửa và làng chỉ hiện khi bạn đến gần. Vừa thêm khoảng 380 m, Xa thêm khoảng 1 km. Nặng máy: có thể giảm khung hình gần một nửa.",
                  "Draws far-off hills, forests and water beyond the loaded land with simple shapes, like view-extension mods. It is only scenery: you cannot dig or walk into it, and buildings appear once you come closer. Medium adds about 380 m, Far about 1 km. Heavy: it can nearly halve the frame rate."),
                new[] { T("Tắt", "Off"), T("Vừa", "Medium"), T("Xa", "Far") },
                new[] { "Button settings.distant-terrain.off", "Button settings.distant-terrain.medium", "Button settings.distant-terrain.far" },
                Draft.DistantTerrain,
                index => Draft.DistantTerrain = index);
            // Graphics quality sets nearly every choice below it in one click.
            AddChoiceRow(rows, "Choice settings.graphics", T("Chất lượng đồ họa", "Graphics quality"),
                T("Chọn nhanh cả bộ bóng đổ, khử răng cưa, ánh sáng, phát sáng, hiệu ứng, tầm bóng, shader và tầm vẽ vật nhỏ bên dưới. Đổi riêng một mục thì thành Tùy chỉnh. Máy yếu nên chọn Thấp, máy có card rời chọn Cao.",
                  "Sets shadows, anti-aliasing, lighting, glow, effects, shadow distance, shaders and small detail distance below in one go. Changing one of them makes it Custom. Weaker machines should pick Low; a dedicated graphics card can take High."),
                new[] { T("Thấp", "Low"), T("Vừa", "Medium"), T("Cao", "High") },
                new[] { "Button settings.graphics.low", "Button settings.graphics.medium", "Button settings.graphics.high" },
                Draft.GraphicsPreset,
                index => Draft.ApplyGraphicsPreset(index));
            // A quality preset click goes through ApplyGraphicsPreset and then, like every choice,
            // rebuilds the page, so these rows show whatever values it wrote. If GraphicsPreset is
            // negative, the preset row shows Custom and marks no button, as AddChoiceRow handles.
            AddChoiceRow(rows, "Choice settings.shadows", T("Bóng đổ", "Shadows"),
                T("Bóng của cây, nhà và nhân vật dưới nắng. Mềm thì viền bóng mịn, tự nhiên hơn. Tắt bóng giúp tăng khung hình nhiều nhất.",
                  "Shadows of trees, houses and people in the sun. Soft gives smooth, natural edges. Turning shadows off gains the most frame rate."),
                new[] { T("Tắt", "Off"), T("Cứng", "Hard"), T("Mềm", "Soft") },
                new[] { "Button settings.shadows.off", "Button settings.shadows.hard", "Button settings.shadows.soft" },
                Draft.ShadowQuality,
                index => Draft.ShadowQuality = index);
            AddChoiceRow(rows, "Choice settings.antialiasing", T("Khử răng cưa", "Anti-aliasing"),
                T("Làm mượt các cạnh khối bị răng cưa. SMAA giữ được nét điểm ảnh của khối; FXAA nhẹ hơn nhưng hơi nhòe.",
                  "Smooths jagged block edges. SMAA keeps the blocks' pixel detail; FXAA is lighter but slightly blurry."),
                new[] { T("Tắt", "Off"), "FXAA", "SMAA" },
                new[] { "Button settings.aa.off", "Button settings.aa.fxaa", "Button settings.aa.smaa" },
                Draft.AntiAliasing,
                index => Draft.AntiAliasing = index);
            // On/off rows turn the flag into index 1 for on and 0 for off, and write back index ==
            // 1.
            AddChoiceRow(rows, "Choice settings.smooth-lighting", T("Ánh sáng mịn", "Smooth lighting"),
                T("Ánh sáng chuyển dần giữa các khối và góc tường tối nhẹ, làm hang động và trong nhà có chiều sâu. Đổi mục này thế giới sẽ vẽ lại một lần.",
                  "Light blends between blocks and corners darken a little, giving caves and rooms depth. Changing it redraws the world once."),
                new[] { T("Tắt", "Off"), T("Bật", "On") },
                new[] { "Button settings.smooth-lighting.off", "Button settings.smooth-lighting.on" },
                Draft.SmoothLighting == true ? 1 : 0,
                index => Draft.SmoothLighting = index == 1);
            AddChoiceRow(rows, "Choice settings.bloom", T("Phát sáng (Bloom)", "Glow (bloom)"),
                T("Quầng sáng quanh mặt trời, đèn, pha lê và phép thuật. Tắt thì hình gọn hơn và nhẹ máy hơn.",
                  "A halo around the sun, lamps, crystals and magic. Off is crisper and lighter on the machine."),
                new[] { T("Tắt", "Off"), T("Bật", "On") },
                new[] { "Button settings.bloom.off", "Button settings.bloom.on" },
                Draft.Bloom == true ? 1 : 0,
                index => Draft.Bloom = index == 1);
            // Effects detail is stored one lower than its button index. A draft value of -1 shows
            // button 0 (Off), and a click on High (index 3) stores 2.
            AddChoiceRow(rows, "Choice settings.effects", T("Mức hiệu ứng", "Effects detail"),
                T("Số hạt trong hiệu ứng phép, bụi khi phá khối, khói và tia lửa. Thấp vẫn giữ đủ hình dạng của hiệu ứng nhưng ít hạt hơn. Tắt thì không còn bụi, mảnh vỡ và khối rơi; phép chỉ còn phần lõi để vẫn thấy được nó bay đi đâu.",
                  "How many particles spells, block dust, smoke and sparks use. Low keeps each effect's shape with fewer particles. Off drops dust, debris and falling blocks; spells keep only their core so you still see where they go."),
                new[] { T("Tắt", "Off"), T("Thấp", "Low"), T("Vừa", "Medium"), T("Cao", "High") },
                new[] { "Button settings.effects.off", "Button settings.effects.low", "Button settings.effects.medium", "Button settings.effects.high" },
                Draft.EffectsDetail + 1,
                index => Draft.EffectsDetail = index - 1);
            AddChoiceRow(rows, "Choice settings.shadow-distance", T("Tầm bóng đổ", "Shadow distance"),
                T("Bóng nắng được vẽ xa đến đâu quanh bạn. Gần khoảng 30 m, Vừa 50 m, Xa 90 m. Gần nhẹ máy nhất nhưng bóng hiện ra khi bạn đến gần.",
                  "How far from you the sun's shadows are drawn. Near is about 30 m, Medium 50 m, Far 90 m. Near is lightest, but shadows appear as you come closer."),
                new[] { T("Gần", "Near"), T("Vừa", "Medium"), T("Xa", "Far") },
                new[] { "Button settings.shadow-distance.near", "Button settings.shadow-distance.medium", "Button settings.shadow-distance.far" },
                Draft.ShadowDistance,
                index => Draft.ShadowDistance = index);
            AddChoiceRow(rows, "Choice settings.shaders", T("Chi tiết shader", "Shader detail"),
                T("Độ tinh của cách vẽ mặt khối. Cao: đèn chiếu sáng từng điểm ảnh, kính lấp lánh, lọc vân mịn. Vừa: đèn chiếu theo góc khối và kính trơn. Thấp: bỏ thêm lọc vân mịn, nhẹ card đồ họa nhất.",
                  "How finely block faces are shaded. High: per-pixel lamp light, glass shine, smooth texture filtering. Medium: lamp light per vertex and plain glass. Low: also no smooth filtering, lightest on the graphics card."),
                new[] { T("Thấp", "Low"), T("Vừa", "Medium"), T("Cao", "High") },
                new[] { "Button settings.shaders.low", "Button settings.shaders.medium", "Button settings.shaders.high" },
                Draft.ShaderDetail,
                index => Draft.ShaderDetail = index);
            AddChoiceRow(rows, "Choice settings.detail-distance", T("Tầm vẽ vật nhỏ", "Small detail distance"),
                T("Người, thú và côn trùng xa hơn mức này thì không vẽ. Gần khoảng 64 m, Vừa 96 m, Xa 160 m. Đất, cây và nhà vẫn vẽ theo tầm nhìn xa.",
                  "People, animals and critters further than this are not drawn. Near is about 64 m, Medium 96 m, Far 160 m. Land, trees and houses still follow the view distance."),
                new[] { T("Gần", "Near"), T("Vừa", "Medium"), T("Xa", "Far") },
                new[] { "Button settings.detail-distance.near", "Button settings.detail-distance.medium", "Button settings.detail-distance.far" },
                Draft.DetailDistance,
                index => Draft.DetailDistance = index);
            AddChoiceRow(rows, "Choice settings.simulation-distance", T("Tầm mô phỏng", "Simulation distance"),
                T("Quanh bạn trong tầm này, cùng mọi chỗ bạn đang nhìn thấy hay có bóng đổ vào khung hình, người và thú luôn chạy đủ nhịp. Xa hơn và khuất mắt thì chạy thưa hơn để nhẹ máy. Gần khoảng 32 m, Vừa 48 m, Xa 80 m. Cây trồng, khối và đồ đạc luôn chạy đủ, không bị chậm lại.",
                  "Within this range of you, and wherever you can see or a shadow falls into view, people and animals always run at the full rate. Further and out of sight they update less often to save the machine. Near is about 32 m, Medium 48 m, Far 80 m. Crops, blocks and belongings always run in full and never slow down."),
                new[] { T("Gần", "Near"), T("Vừa", "Medium"), T("Xa", "Far") },
                new[] { "Button settings.simulation-distance.near", "Button settings.simulation-distance.medium", "Button settings.simulation-distance.far" },
                Draft.SimulationDistance,
                index => Draft.SimulationDistance = index);
            AddChoiceRow(rows, "Choice settings.cave-culling", T("Ẩn vùng bị đá che", "Hide land behind rock"),
                T("Không vẽ những vùng đất bị đá che kín khỏi tầm mắt, như hang động và đường hầm. Giúp nhanh hơn rõ khi ở dưới lòng đất, ít tác dụng ngoài trời.",
                  "Skips drawing land that solid rock hides from view, like caves and tunnels. Clearly faster underground, little effect in the open."),
                new[] { T("Tắt", "Off"), T("Bật", "On") },
                new[] { "Button settings.cave-culling.off", "Button settings.cave-culling.on" },
                Draft.CaveCulling == true ? 1 : 0,
                index => Draft.CaveCulling = index == 1);
            AddChoiceRow(rows, "Choice settings.window", T("Chế độ hiển thị", "Display mode"),
                T("Chơi trong một cửa sổ, hay phủ kín cả màn hình.", "Play in a window, or fill the whole screen."),
                new[] { T("Cửa sổ", "Windowed"), T("Toàn màn hình", "Fullscreen") },
                new[] { "Button settings.window.windowed", "Button settings.window.fullscreen" },
                Draft.Fullscreen == true ? 1 : 0,
                index => Draft.Fullscreen = index == 1);
            AddChoiceRow(rows, "Choice settings.vsync", T("Đồng bộ dọc (VSync)", "Vertical sync (VSync)"),
                T("Khớp khung hình với tần số quét của màn hình để hình không bị xé ngang khi quay nhanh. Tắt đi thì mục giới hạn khung hình bên dưới mới có tác dụng.",
                  "Matches frames to the monitor's refresh rate so the picture does not tear when you turn quickly. Turn it off for the frame cap below to take effect."),
                new[] { T("Tắt", "Off"), T("Bật", "On") },
                new[] { "Button settings.vsync.off", "Button settings.vsync.on" },
                Draft.VerticalSync == true ? 1 : 0,
                index => Draft.VerticalSync = index == 1);

            // The frame-rate options come from FrameRateLimits. A value above zero is shown as the
            // number itself, and zero or less is labelled Unlimited. Object names always carry the
            // raw number: a limit of 60 gets the label "60" and the object name "Button
            // settings.fps.60".
            var limits = IxdeZaClientSettings.FrameRateLimits;
            var names = new string[limits.Length];
            var objects = new string[limits.Length];
            var selected = 0;
            for (var index = 0; index < limits.Length; index++)
            {
                names[index] = limits[index] > 0
                    ? limits[index].ToString(CultureInfo.InvariantCulture)
                    : T("Không giới hạn", "Unlimited");
                objects[index] = "Button settings.fps." + limits[index].ToString(CultureInfo.InvariantCulture);
                // The draft's limit decides which button is marked. With no exact match the first
                // option stays marked, and with duplicate values the last match wins.
                if (limits[index] == Draft.FrameRateLimit) selected = index;
            }
            // The description changes with the VSync flag. A click stores the actual limit value,
            // not the button index.
            var framerate = AddChoiceRow(rows, "Choice settings.fps", T("Giới hạn khung hình", "Frame rate cap"),
                Draft.VerticalSync
                    ? T("Đang theo đồng bộ dọc. Tắt đồng bộ dọc để chọn số khung hình tối đa mỗi giây.", "Following vertical sync. Turn vertical sync off to choose the most frames per second.")
                    : T("Số khung hình tối đa mỗi giây. Để thấp giúp máy mát hơn và đỡ tốn pin trên laptop.", "The most frames per second. A lower cap keeps the machine cooler and saves laptop battery."),
                names, objects, selected,
                index => Draft.FrameRateLimit = limits[index]);
            // With VSync on, the cap row stays visible but locked. Its buttons stop taking clicks,
            // their labels take the disabled colour, and child images such as the selected border
            // are hidden, while each button's own background image stays. Because every choice
            // rebuilds the page, switching VSync re-runs this block and locks or unlocks the row.
            if (Draft.VerticalSync)
            {
                foreach (var button in framerate.GetComponentsInChildren<Button>(true))
                {
                    button.interactable = false;
                    foreach (var text in button.GetComponentsInChildren<Text>(true))
                        text.color = IxdeZaUiTheme.TextDisabled;
                    foreach (var image in button.GetComponentsInChildren<Image>(true))
                    {
                        if (image.gameObject == button.gameObject) continue;
                        image.enabled = false;
                    }
                }
            }
        }

        private void BuildAudio(RectTransform rows)
        {
            // Each volume is a fader from 0 to 1. Moving it updates the draft and at once pushes
            // the whole draft to IxdeZaAudioChannel, so the change is heard before Apply.
            AddVolume(rows, BuiltInLocalizationKeys.SettingsMasterVolume, Draft.MasterVolume,
                value => Draft.MasterVolume = value,
                T("Âm lượng chung của cả trò chơi, nhân với từng kênh bên dưới.", "The volume of the whole game, multiplied into every channel below."));
            AddVolume(rows, BuiltInLocalizationKeys.SettingsEffectsVolume, Draft.EffectsVolume,
                value => Draft.EffectsVolume = value,
                T("Tiếng đập và đặt khối, bước chân, đòn đánh và phép thuật.", "Breaking and placing blocks, footsteps, hits and spells."));
            AddVolume(rows, BuiltInLocalizationKeys.SettingsEnvironmentVolume, Draft.EnvironmentVolume,
                value => Draft.EnvironmentVolume = value,
                T("Gió, nước, chim chóc và tiếng sinh hoạt quanh làng.", "Wind, water, birds and the sounds of village life around you."));
            AddVolume(rows, BuiltInLocalizationKeys.SettingsMusicVolume, Draft.MusicVolume,
                value => Draft.MusicVolume = value,
                T("Nhạc nền của từng thế giới.", "The background music of each world."));
            AddVolume(rows, BuiltInLocalizationKeys.SettingsUiVolume, Draft.UiVolume,
                value => Draft.UiVolume = value,
                T("Tiếng bấm nút, mở cửa sổ và thông báo của hệ thống.", "Button clicks, opening windows and system notices."));
        }

        private void BuildControls(RectTransform rows)
        {
            // Sensitivity is a free float from 0.1 to 5, shown with one decimal and an x suffix,
            // so 1.23 reads "1.2x". The card is named "Slider " plus the key's value.
            AddSliderRow(rows, "Slider " + BuiltInLocalizationKeys.SettingsMouseSensitivity.Value,
                _localization.Resolve(BuiltInLocalizationKeys.SettingsMouseSensitivity),
                T("Tốc độ xoay góc nhìn theo chuột. Tăng lên nếu phải kéo chuột quá xa mới quay được người.", "How fast the view turns with the mouse. Raise it if you have to drag the mouse far to turn around."),
                0.1f,
                5f,
                Draft.MouseSensitivity,
                false,
                value => value.ToString("0.0", CultureInfo.InvariantCulture) + "x",
                value => Draft.MouseSensitivity = value);
            // The key-bindings card has no control of its own. CreateHeader gets no value, so the
            // header holds only the label and, when a callback was supplied, the Change keys
            // button.
            var card = CreateCard(rows, "Row settings.keys");
            var top = CreateHeader(card, T("Phím điều khiển", "Key bindings"), null);
            // Interactive header content never squeezes the label, which
            // flexes to fill the row.
            if (_openKeyBindings != null)
            {
                // A click here goes straight to the owner's callback after the click sound. Unlike
                // the choice buttons, it does not rebuild the page.
                var open = CreateButton(top, "Button settings.keys", T("Đổi phím", "Change keys"), _openKeyBindings, false, 34f, TextAnchor.MiddleCenter, 16f);
                open.GetComponent<LayoutElement>().preferredWidth = 150f;
                open.GetComponent<LayoutElement>().flexibleWidth = 0f;
            }
            AddDescription(card, _openKeyBindings != null
                ? T("Gán lại phím cho từng hành động. Esc và Alt luôn cố định để bạn lúc nào cũng thoát được giao diện.", "Assign a new key to each action. Esc and Alt stay fixed so you can always leave a window.")
                : T("Đổi phím trong lúc chơi: Esc, Cài đặt, Điều khiển. Esc và Alt luôn cố định để bạn lúc nào cũng thoát được giao diện.", "Change keys while playing: Esc, Settings, Controls. Esc and Alt stay fixed so you can always leave a window."));
        }

        private void BuildInterface(RectTransform rows)
        {
            // Only an exact vi-VN locale marks Vietnamese, and every other locale marks English. A
            // click writes vi-VN or en-US, but the page's own T strings keep following the
            // constructor flag.
            var vietnamese = Draft.Locale == LocaleId.Parse("vi-VN");
            AddChoiceRow(rows, "Choice settings.language", T("Ngôn ngữ", "Language"),
                T("Ngôn ngữ của chữ trong trò chơi: tên vật phẩm, lời thoại và các cửa sổ.", "The language of the game's text: item names, dialogue and windows."),
                new[] { _localization.Resolve(BuiltInLocalizationKeys.LanguageVietnamese), _localization.Resolve(BuiltInLocalizationKeys.LanguageEnglish) },
                new[] { "Button " + BuiltInLocalizationKeys.LanguageVietnamese.Value, "Button " + BuiltInLocalizationKeys.LanguageEnglish.Value },
                vietnamese ? 0 : 1,
                index => Draft.Locale = LocaleId.Parse(index == 0 ? "vi-VN" : "en-US"));
            // UI scale ranges from 0.75 to 1.5 and reads with two decimals, so 1.1 shows as
            // "1.10x". Like the other sliders, it writes the draft on every move without
            // rebuilding.
            AddSliderRow(rows, "Slider " + BuiltInLocalizationKeys.SettingsUiScale.Value,
                _localization.Resolve(BuiltInLocalizationKeys.SettingsUiScale),
                T("Phóng to hay thu nhỏ mọi cửa sổ, chữ và thanh trạng thái. Tăng lên nếu chữ khó đọc trên màn hình nhỏ hoặc khi ngồi xa.", "Makes every window, text and status bar larger or smaller. Raise it if text is hard to read on a small screen or from a distance."),
                0.75f,
                1.5f,
                Draft.UiScale,
                false,
                value => value.ToString("0.00", CultureInfo.InvariantCulture) + "x",
                value => Draft.UiScale = value);
            AddChoiceRow(rows, "Choice settings.onboarding", _localization.Resolve(BuiltInLocalizationKeys.SettingsOnboarding),
                T("Hiện các gợi ý ngắn cho người mới chơi trong vài phút đầu.", "Shows short tips for new players during the first minutes."),
                new[] { T("Tắt", "Off"), T("Bật", "On") },
                new[] { "Button settings.onboarding.off", "Button settings.onboarding.on" },
                Draft.OnboardingEnabled == true ? 1 : 0,
                index => Draft.OnboardingEnabled = index == 1);
        }

        private void BuildActions(Transform parent)
        {
            // The action bar has a fixed height of 44. A flexible spacer keeps Defaults on the
            // left and pushes Cancel and Apply to the right. The buttons themselves never stretch
            // and take the widths FitWidth gives them.
            var actions = CreateObject("Settings Actions", parent, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            actions.GetComponent<LayoutElement>().preferredHeight = 44f;
            actions.GetComponent<LayoutElement>().flexibleHeight = 0f;
            var horizontal = actions.GetComponent<HorizontalLayoutGroup>();
            horizontal.spacing = RowSpacing;
            horizontal.childControlWidth = horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = false;
            horizontal.childForceExpandHeight = true;
            // Defaults resets the draft, notifies the owner, and then rebuilds so every row shows
            // the reset values.
            FitWidth(CreateButton(actions.transform, "Button " + BuiltInLocalizationKeys.SettingsDefaults.Value,
                _localization.Resolve(BuiltInLocalizationKeys.SettingsDefaults), () =>
                {
                    Draft.ResetToDefaults();
                    // Defaults can change the display mode and the canvas
                    // scale, not just rows on this page, so the window
                    // refreshes what it shows behind the page.
                    _changed?.Invoke();
                    Build();
                }, false, 44f, TextAnchor.MiddleCenter, 20f));
            var spacer = CreateObject("Spacer", actions.transform, typeof(LayoutElement));
            spacer.GetComponent<LayoutElement>().flexibleWidth = 1f;
            FitWidth(CreateButton(actions.transform, "Button " + BuiltInLocalizationKeys.CommonCancel.Value,
                _localization.Resolve(BuiltInLocalizationKeys.CommonCancel), () => _cancel?.Invoke(), false, 44f, TextAnchor.MiddleCenter, 20f));
            // Apply is drawn in the selected style and hands the owner a fresh snapshot from
            // Draft.ToSettings. Cancel only invokes the cancel callback and does not touch the
            // draft itself.
            ApplyButton = CreateButton(actions.transform, "Button " + BuiltInLocalizationKeys.SettingsApply.Value,
                _localization.Resolve(BuiltInLocalizationKeys.SettingsApply), () => _apply?.Invoke(Draft.ToSettings()),
                true, 44f, TextAnchor.MiddleCenter, 20f);
            FitWidth(ApplyButton);
        }

        /// <summary>
        /// The key sets both the card name ("Slider " plus the key's value) and the resolved label.
        /// The readout is the level times 100, rounded, so 0.753 shows "75%".
        /// </summary>
        private void AddVolume(RectTransform rows, IxdeZa.Core.Content.ContentKey key, float value, Action<float> set, string description)
        {
            AddSliderRow(rows, "Slider " + key.Value, _localization.Resolve(key), description,
                0f, 1f, value, false,
                level => Mathf.RoundToInt(level * 100f).ToString(CultureInfo.InvariantCulture) + "%",
                level =>
                {
                    set(level);
                    // Everything that plays right now follows the fader, so
                    // the whole draft is applied on every move.
                    IxdeZaAudioChannel.Apply(Draft.ToSettings());
                });
        }

        /// <summary>
        /// Builds a card holding a header with label and formatted value, then the slider, then a
        /// description, and returns the slider. The readout Text is captured from CreateHeader
        /// through a callback, so the value listener can rewrite it on every move. Slider rows
        /// never rebuild the page: only the readout and the changed action run.
        /// </summary>
        private Slider AddSliderRow(RectTransform rows, string name, string label, string description, float minimum, float maximum, float value, bool wholeNumbers, Func<float, string> format, Action<float> changed)
        {
            var card = CreateCard(rows, name);
            Text readout = null;
            CreateHeader(card, label, format(value), text => readout = text);
            var gameObject = CreateObject("Control", card, typeof(Slider), typeof(LayoutElement));
            gameObject.GetComponent<LayoutElement>().preferredHeight = 26f;
            var slider = gameObject.GetComponent<Slider>();
            slider.wholeNumbers = wholeNumbers;
            slider.minValue = minimum;
            slider.maxValue = maximum;
            // The range is set before the value because the slider clamps its value to the current
            // range: under the default 0 to 1 range, a view distance of 8 would drop to 1. No
            // listener exists yet, so this first value neither calls changed nor writes the draft.
            slider.value = value;

            // The track and the fill area are inset 8 units at each end (a size delta of -16), are
            // 6 units tall and are centred vertically. The handle area below uses the same 8-unit
            // insets, so the handle lines up with the track's ends.
            var track = CreateObject("Background", gameObject.transform, typeof(Image));
            var trackRect = track.GetComponent<RectTransform>();
            trackRect.anchorMin = new Vector2(0f, 0.5f);
            trackRect.anchorMax = new Vector2(1f, 0.5f);
            trackRect.sizeDelta = new Vector2(-16f, 6f);
            track.GetComponent<Image>().color = IxdeZaUiTheme.StatTrack;

            var area = CreateObject("Fill Area", gameObject.transform);
            var areaRect = area.GetComponent<RectTransform>();
            areaRect.anchorMin = new Vector2(0f, 0.5f);
            areaRect.anchorMax = new Vector2(1f, 0.5f);
            areaRect.sizeDelta = new Vector2(-16f, 6f);
            // The fill starts stretched across its area; the slider then moves the fill's right
            // anchor to match the current value.
            var fill = CreateObject("Fill", area.transform, typeof(Image));
            Stretch(fill.GetComponent<RectTransform>());
            fill.GetComponent<Image>().color = IxdeZaUiTheme.SystemBorder;
            slider.fillRect = fill.GetComponent<RectTransform>();

            // The handle moves along this area, which is inset 8 units on each side. Its size
            // delta makes it 14 units wide and 4 units shorter than the area.
            var handleArea = CreateObject("Handle Slide Area", gameObject.transform);
            var handleAreaRect = handleArea.GetComponent<RectTransform>();
            handleAreaRect.anchorMin = Vector2.zero;
            handleAreaRect.anchorMax = Vector2.one;
            handleAreaRect.offsetMin = new Vector2(8f, 0f);
            handleAreaRect.offsetMax = new Vector2(-8f, 0f);
            var handle = CreateObject("Handle", handleArea.transform, typeof(Image));
            handle.GetComponent<RectTransform>().sizeDelta = new Vector2(14f, -4f);
            handle.GetComponent<Image>().color = IxdeZaUiTheme.TextBright;
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.targetGraphic = handle.GetComponent<Image>();
            var colors = slider.colors;
            // The handle takes the gold hover and pressed states.
            colors.highlightedColor = IxdeZaUiTheme.Gold;
            colors.pressedColor = IxdeZaUiTheme.Gold;
            colors.selectedColor = IxdeZaUiTheme.PrimaryHighlighted;
            slider.colors = colors;
            // Each move first rewrites the readout with the same format used at build time, then
            // calls the caller's change action.
            slider.onValueChanged.AddListener(level =>
            {
                if (readout != null) readout.text = format(level);
                changed(level);
            });

            AddDescription(card, description);
            return slider;
        }

        /// <summary>
        /// Builds one card with a header, a row of equal-width buttons and a description, and
        /// returns the card. The button at the selected index gets the selected style, and every
        /// click writes the choice, notifies the owner and rebuilds.
        /// </summary>
        private RectTransform AddChoiceRow(RectTransform rows, string name, string label, string description, string[] options, string[] objectNames, int selected, Action<int> choose)
        {
            var card = CreateCard(rows, name);
            // A negative index shows Custom in the header and marks no button. A too-high index is
            // clamped for the header text only: with three options, 5 shows the third option's
            // name, yet no button is marked, because none has index 5.
            CreateHeader(card, label, selected >= 0 ? options[Mathf.Min(selected, options.Length - 1)] : T("Tùy chỉnh", "Custom"));
            var choices = CreateObject("Choices", card, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            choices.GetComponent<LayoutElement>().preferredHeight = 36f;
            var group = choices.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 6f;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = true;
            for (var index = 0; index < options.Length; index++)
            {
                // Copied on each pass because a for loop's variable is shared by every closure and
                // would read options.Length once the loop ends.
                var option = index;
                CreateButton(choices.transform, objectNames[index], options[index], () =>
                {
                    choose(option);
                    // A stepped choice changes what the screen behind should
                    // show (display mode, canvas scale) without applying the
                    // page, so the window refreshes right away and the rows
                    // rebuild to show the new selection.
                    _changed?.Invoke();
                    Build();
                }, index == selected, 36f, TextAnchor.MiddleCenter, 8f);
            }
            AddDescription(card, description);
            return card;
        }

        /// <summary>
        /// Each row is a card with a sliced plate background that takes no pointer hits. Its parts
        /// stack vertically at full width and their preferred heights, with 16 units of side
        /// padding and 9 at the top and bottom.
        /// </summary>
        private RectTransform CreateCard(RectTransform rows, string name)
        {
            var gameObject = CreateObject(name, rows, typeof(Image), typeof(VerticalLayoutGroup));
            var image = gameObject.GetComponent<Image>();
            image.sprite = IxdeZaUiSprites.Plate;
            image.type = Image.Type.Sliced;
            image.color = IxdeZaUiTheme.CardBackground;
            image.raycastTarget = false;
            var layout = gameObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 9, 9);
            layout.spacing = 6f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return gameObject.GetComponent<RectTransform>();
        }

        /// <summary>
        /// The label on the left takes any spare width. An optional value on the right, in the
        /// number font, keeps at least 90 units and never wraps. A null value leaves the value text
        /// out and never calls readout.
        /// </summary>
        private RectTransform CreateHeader(RectTransform card, string label, string value, Action<Text> readout = null)
        {
            var header = CreateObject("Header", card, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            header.GetComponent<LayoutElement>().preferredHeight = 30f;
            var layout = header.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            var labelText = AddText(header.transform, label, 18, IxdeZaUiTheme.TextBright, FontStyle.Bold);
            labelText.GetComponent<LayoutElement>().flexibleWidth = 1f;
            if (value != null)
            {
                var valueText = AddText(header.transform, value, 18, IxdeZaUiTheme.Gold, FontStyle.Bold, IxdeZaUiTheme.LoadNumberFont());
                valueText.alignment = TextAnchor.MiddleRight;
                valueText.horizontalOverflow = HorizontalWrapMode.Overflow;
                valueText.GetComponent<LayoutElement>().minWidth = 90f;
                // Hands the new value text to the caller. AddSliderRow keeps it so it can update
                // the text later.
                readout?.Invoke(valueText);
            }
            return header.GetComponent<RectTransform>();
        }

        private void AddDescription(RectTransform card, string description)
        {
            var text = AddText(card, description, 14, IxdeZaUiTheme.TextSecondary);
            text.name = "Description";
            text.alignment = TextAnchor.UpperLeft;
            text.lineSpacing = 1.1f;
        }

        /// <summary>
        /// All page text goes through here: it wraps horizontally, may overflow vertically, has no
        /// rich text and takes no pointer hits. A null value becomes an empty string, and the
        /// attached LayoutElement lets callers set sizes for each text.
        /// </summary>
        private Text AddText(Transform parent, string value, int size, Color color, FontStyle style = FontStyle.Normal, Font font = null)
        {
            var label = CreateObject("Text", parent, typeof(Text), typeof(LayoutElement)).GetComponent<Text>();
            // Unity objects override ==, so this explicit comparison, rather than ??, also treats
            // a destroyed font as missing.
            label.font = font != null ? font : _font;
            label.fontSize = size;
            label.fontStyle = style;
            label.color = color;
            label.alignment = TextAnchor.MiddleLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = false;
            label.raycastTarget = false;
            label.text = value ?? string.Empty;
            return label;
        }

        /// <summary>
        /// Builds a sliced plate button with a stretched label child and returns the Button.
        /// Selected buttons get their own normal colour, a border overlay and a bold gold label.
        /// Every click plays the click sound on the host before running the action, and a null
        /// action still plays the sound.
        /// </summary>
        private Button CreateButton(Transform parent, string objectName, string label, Action action, bool selected, float height, TextAnchor alignment, float padding)
        {
            var button = CreateObject(objectName, parent, typeof(Image), typeof(Button), typeof(LayoutElement));
            var image = button.GetComponent<Image>();
            image.sprite = IxdeZaUiSprites.Plate;
            image.type = Image.Type.Sliced;
            image.color = Color.white;
            var control = button.GetComponent<Button>();
            var colors = control.colors;
            colors.normalColor = selected ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.SurfaceRaised;
            colors.highlightedColor = IxdeZaUiTheme.CardBackgroundHover;
            // In Unity, the selected state is the focused control. A marked button keeps its
            // marked colour when focused, while an unmarked one shows the hover colour.
            colors.selectedColor = selected ? IxdeZaUiTheme.HudSelectedSurface : IxdeZaUiTheme.CardBackgroundHover;
            colors.pressedColor = IxdeZaUiTheme.AccentMintDark;
            colors.disabledColor = IxdeZaUiTheme.SurfaceDisabled;
            control.colors = colors;
            control.onClick.AddListener(() =>
            {
                IxdeZaUiAudio.Click(_host.gameObject);
                action?.Invoke();
            });
            // The height is both preferred and minimum, so a parent layout cannot squeeze the
            // button shorter.
            button.GetComponent<LayoutElement>().preferredHeight = height;
            button.GetComponent<LayoutElement>().minHeight = height;
            if (selected)
            {
                // The border ignores layout and is stretched over the whole button. With
                // fillCenter off, only the frame of the sprite is drawn.
                var outline = CreateObject("Selected Border", button.transform, typeof(Image), typeof(LayoutElement));
                outline.GetComponent<LayoutElement>().ignoreLayout = true;
                Stretch(outline.GetComponent<RectTransform>());
                var border = outline.GetComponent<Image>();
                border.sprite = IxdeZaUiSprites.Border;
                border.type = Image.Type.Sliced;
                border.fillCenter = false;
                border.color = IxdeZaUiTheme.SystemBorder;
                border.raycastTarget = false;
            }
            var text = CreateObject("Label", button.transform, typeof(Text));
            var textRect = text.GetComponent<RectTransform>();
            Stretch(textRect);
            // The padding insets the label horizontally (22 for tab buttons, 8 for choice buttons,
            // 16 for Change keys, 20 for the action bar), plus 2 units at the top and bottom.
            textRect.offsetMin = new Vector2(padding, 2f);
            textRect.offsetMax = new Vector2(-padding, -2f);
            var component = text.GetComponent<Text>();
            component.font = _font;
            component.fontSize = 16;
            component.fontStyle = selected ? FontStyle.Bold : FontStyle.Normal;
            component.color = selected ? IxdeZaUiTheme.Gold : IxdeZaUiTheme.TextPrimary;
            component.alignment = alignment;
            component.supportRichText = false;
            component.raycastTarget = false;
            component.horizontalOverflow = HorizontalWrapMode.Wrap;
            component.verticalOverflow = VerticalWrapMode.Overflow;
            component.text = label ?? string.Empty;
            return control;
        }

        /// <summary>
        /// Sizes a button from its label: the text's preferred width rounded up, plus 40, with a
        /// floor of 120. A label 57.3 wide gets 120, and one 130.2 wide gets 131 + 40 = 171.
        /// </summary>
        private static void FitWidth(Button button)
        {
            var text = button.GetComponentInChildren<Text>();
            var width = Mathf.Max(120f, Mathf.Ceil(text.preferredWidth) + 40f);
            button.GetComponent<LayoutElement>().preferredWidth = width;
        }

        /// <summary>
        /// Rounds first, so the chunk count and the metres agree. 12 reads "12 chunks · 192 m", at
        /// 16 m per chunk.
        /// </summary>
        private string FormatViewDistance(float chunks)
        {
            var value = Mathf.RoundToInt(chunks);
            return value.ToString(CultureInfo.InvariantCulture) + " " + T("vùng · ", "chunks · ") + (value * 16).ToString(CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// The Video label comes from T, while the other tabs resolve localization keys. This text
        /// feeds both the tab button and the category heading.
        /// </summary>
        private string TabLabel(IxdeZaSettingsTab tab)
        {
            switch (tab)
            {
                case IxdeZaSettingsTab.Video:
                    return T("Hình ảnh", "Video");
                case IxdeZaSettingsTab.Audio:
                    return _localization.Resolve(BuiltInLocalizationKeys.SettingsAudio);
                case IxdeZaSettingsTab.Controls:
                    return _localization.Resolve(BuiltInLocalizationKeys.SettingsControls);
                default:
                    return _localization.Resolve(BuiltInLocalizationKeys.SettingsInterface);
            }
        }

        private string TabSummary(IxdeZaSettingsTab tab)
        {
            switch (tab)
            {
                case IxdeZaSettingsTab.Video:
                    return T("Chất lượng đồ họa, tầm nhìn, cửa sổ và tốc độ khung hình.", "Graphics quality, view distance, window and frame rate.");
                case IxdeZaSettingsTab.Audio:
                    return T("Kéo thanh trượt để nghe thử ngay, bấm Áp dụng để giữ.", "Drag a slider to hear it at once; Apply keeps it.");
                case IxdeZaSettingsTab.Controls:
                    return T("Chuột và bàn phím.", "Mouse and keyboard.");
                default:
                    return T("Ngôn ngữ, cỡ chữ và gợi ý.", "Language, size and tips.");
            }
        }

        /// <summary>
        /// Video uses the public constant name; the other tabs use "Button " plus their
        /// localization key's value.
        /// </summary>
        private static string TabObjectName(IxdeZaSettingsTab tab)
        {
            switch (tab)
            {
                case IxdeZaSettingsTab.Video:
                    return VideoTabName;
                case IxdeZaSettingsTab.Audio:
                    return "Button " + BuiltInLocalizationKeys.SettingsAudio.Value;
                case IxdeZaSettingsTab.Controls:
                    return "Button " + BuiltInLocalizationKeys.SettingsControls.Value;
                default:
                    return "Button " + BuiltInLocalizationKeys.SettingsInterface.Value;
            }
        }

        /// <summary>
        /// Picks a string by the constructor flag only, not by the draft or the localization
        /// service.
        /// </summary>
        private string T(string vietnamese, string english) => _vietnamese ? vietnamese : english;

        /// <summary>
        /// Every object gets a RectTransform first, followed by the requested components, so
        /// callers never have to list it.
        /// </summary>
        private static GameObject CreateObject(string name, Transform parent, params Type[] components)
        {
            var all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            Array.Copy(components, 0, all, 1, components.Length);
            // The new object takes its parent's layer. SetParent with false keeps its local
            // position, rotation and scale instead of preserving its world position.
            var value = new GameObject(name, all) { layer = parent.gameObject.layer };
            value.transform.SetParent(parent, false);
            return value;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Object.Destroy is meant for play mode, so outside play mode DestroyImmediate removes the
        /// object at once. A null or already destroyed target is ignored.
        /// </summary>
        private static void Destroy(UnityEngine.Object target)
        {
            if (target == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(target);
            else UnityEngine.Object.DestroyImmediate(target);
        }
    }
}
