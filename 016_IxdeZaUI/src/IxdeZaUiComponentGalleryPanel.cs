/*
 * Builds a scrollable gallery window in code that shows sample buttons, tabs, item slots, stat
 * bars, progress bars, toasts, banners, a framed window, tooltips, modals and font samples, and
 * reports clicks on the samples through SampleActionInvoked as short string keys. Create only
 * attaches the component under a parent. The window tree is built lazily by EnsureBuilt the first
 * time Open, a navigation call, a tooltip or modal call or ApplyResponsiveLayout needs it.
 * UpdateResponsiveLayout scales the surface from its 1040x680 design size to a canvas size. That
 * size comes from an override set by ApplyResponsiveLayout or from measuring the parent canvas and
 * panel, and OnRectTransformDimensionsChange reruns the layout when the measured size changes.
 * OnDestroy disposes the handles it created and destroys the tooltip and the generated texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Trung tâm trưng bày thành phần giao diện hệ thống.
    ///
    /// Đây là một panel runtime thuần túy: tự dựng cây giao diện bằng code; không phụ thuộc Editor,
    /// không cần ghi tài nguyên ảnh hay asset dự án.
    /// Các mẫu gồm nút theo trạng thái, thanh tab, ô vật phẩm, thanh chỉ số, tiến trình,
    /// toast, biểu ngữ trạng thái, cửa sổ hệ thống, tooltip, hộp thoại và phông chữ.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IxdeZaUiComponentGalleryPanel : MonoBehaviour
    {
        /// <summary>
        /// Unscaled surface width; the scale is capped at 1, so the surface is never wider than
        /// this.
        /// </summary>
        public const float DesignWidth = 1040f;
        /// <summary>
        /// Unscaled surface height; the scale is the smaller of the width and height ratios, so the
        /// 1040x680 aspect ratio is kept until the usable-size clamps cut in.
        /// </summary>
        public const float DesignHeight = 680f;
        /// <summary>
        /// Shared spacing unit: it is subtracted from the canvas size before scaling, used as the
        /// content list spacing, added to the header height and used as the inset of the tooltip
        /// view in ShowTooltipAt.
        /// </summary>
        public const float Margin = 16f;

        /// <summary>
        /// Framed window created by EnsureBuilt; it stays null until then, which is why Open, Close
        /// and UpdateResponsiveLayout check it before use.
        /// </summary>
        private RectTransform _surface;
        private RectTransform _headerRect;
        private Text _titleLabel;
        private IxdeZaUiButtonHandle _closeButton;
        private ScrollRect _scrollRect;
        private RectTransform _scrollRectTransform;
        private RectTransform _contentRect;
        private IxdeZaUiTabBar _tabBar;
        private IxdeZaUiProgressHandle _progress;
        private IxdeZaUiToastHandle _toast;
        private IxdeZaUiStateBannerHandle _emptyBanner;
        private IxdeZaUiStateBannerHandle _errorBanner;
        private IxdeZaUiTooltipHandle _tooltip;
        /// <summary>
        /// Parent of the live tooltip: the nearest Canvas if there is one, otherwise this panel.
        /// Because it usually sits outside this object's hierarchy, OnDestroy destroys it
        /// explicitly.
        /// </summary>
        private RectTransform _tooltipCanvasRoot;
        private IxdeZaUiModalHandle _modal;
        private IxdeZaUiModalHandle _modalPreview;
        private IxdeZaUiButtonHandle _openModalButton;
        private IxdeZaUiButtonHandle _showTooltipButton;
        /// <summary>
        /// Generated icon texture owned by this panel and destroyed in OnDestroy, since no asset
        /// holds it.
        /// </summary>
        private Texture2D _sampleIconTexture;
        /// <summary>
        /// Confirm callback for the live modal, replaced on every OpenModal call (set to null when
        /// none is passed) and read by HandleModalConfirm.
        /// </summary>
        private Action _modalConfirmOverride;
        /// <summary>
        /// Set at the start of EnsureBuilt; it also makes OnRectTransformDimensionsChange ignore
        /// size changes before the tree exists.
        /// </summary>
        private bool _built;
        /// <summary>
        /// True only while UpdateResponsiveLayout runs, so dimension-change callbacks raised during
        /// that time are skipped.
        /// </summary>
        private bool _updatingLayout;
        /// <summary>
        /// Canvas size forced by ApplyResponsiveLayout; Vector2.zero means no override and the
        /// measured size is used.
        /// </summary>
        private Vector2 _overrideCanvasSize;
        /// <summary>
        /// Size most recently passed to UpdateResponsiveLayout, compared in
        /// OnRectTransformDimensionsChange so repeated callbacks with the same size do no work.
        /// </summary>
        private Vector2 _lastAppliedCanvasSize;

        /// <summary>
        /// Raised by HandleEscape and HandleCloseClicked after they close the panel; calling Close
        /// directly does not raise it.
        /// </summary>
        public event Action CloseRequested;

        /// <summary>
        /// Receives keys such as "button:Normal", "tab:2", "slot:0", "retry", "modal:confirm" and
        /// "modal:cancel".
        /// </summary>
        public event Action<string> SampleActionInvoked;

        /// <summary>
        /// Set by Open and Close; it controls whether the surface is shown when EnsureBuilt
        /// finishes.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Mirrors IsOpen, so the panel claims gameplay input exactly while it is open.
        /// </summary>
        public bool CapturesGameplayInput
        {
            get { return IsOpen; }
        }

        public bool WantsVisibleCursor
        {
            get { return IsOpen; }
        }

        public RectTransform Surface
        {
            get { return _surface; }
        }

        public IxdeZaUiButtonHandle CloseButton
        {
            get { return _closeButton; }
        }

        public ScrollRect ScrollView
        {
            get { return _scrollRect; }
        }

        public IxdeZaUiTabBar TabBar
        {
            get { return _tabBar; }
        }

        public IxdeZaUiModalHandle Modal
        {
            get { return _modal; }
        }

        public IxdeZaUiTooltipHandle Tooltip
        {
            get { return _tooltip; }
        }

        public IxdeZaUiStateBannerHandle EmptyBanner
        {
            get { return _emptyBanner; }
        }

        public IxdeZaUiStateBannerHandle ErrorBanner
        {
            get { return _errorBanner; }
        }

        public IxdeZaUiProgressHandle Progress
        {
            get { return _progress; }
        }

        public IxdeZaUiToastHandle Toast
        {
            get { return _toast; }
        }

        /// <summary>
        /// Filled by BuildShowcaseSections, so it is empty until the panel has been built.
        /// </summary>
        public IReadOnlyList<IxdeZaUiButtonHandle> StateButtons
        {
            get { return _stateButtons; }
        }

        public IReadOnlyList<IxdeZaUiSlotHandle> SampleSlots
        {
            get { return _sampleSlots; }
        }

        /// <summary>
        /// Tạo bằng code một container bao phủ toàn bộ parent. Panel neo toàn màn hình; surface của nó
        /// được dựng khi mở lần đầu.
        /// </summary>
        public static IxdeZaUiComponentGalleryPanel Create(RectTransform parent, string name = "UiComponentGalleryPanel")
        {
            // Fails fast, before any GameObject is created for the panel.
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            // The new object takes the parent's layer so cameras and raycasters that filter by
            // layer treat it like its parent; a null or empty name falls back to the default name.
            var go = new GameObject(
                string.IsNullOrEmpty(name) ? "UiComponentGalleryPanel" : name,
                typeof(RectTransform),
                typeof(IxdeZaUiComponentGalleryPanel))
            {
                layer = parent.gameObject.layer
            };

            RectTransform rect = go.GetComponent<RectTransform>();
            // SetParent with worldPositionStays false keeps local values, so the zero offsets set
            // below make the panel cover the parent exactly.
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return go.GetComponent<IxdeZaUiComponentGalleryPanel>();
        }

        /// <summary>
        /// Builds first so _surface exists, sets IsOpen, shows the surface, then lays it out for
        /// the current effective size.
        /// </summary>
        public void Open()
        {
            EnsureBuilt();
            IsOpen = true;
            if (_surface != null)
            {
                _surface.gameObject.SetActive(true);
            }
            UpdateResponsiveLayout(GetEffectiveCanvasSize());
        }

        /// <summary>
        /// Closes the live modal and hides the tooltip as well, because the tooltip lives under the
        /// canvas and would stay visible after the surface is hidden.
        /// </summary>
        public void Close()
        {
            IsOpen = false;
            if (_modal != null && _modal.IsOpen)
            {
                _modal.Close();
            }
            if (_tooltip != null)
            {
                _tooltip.Hide();
            }
            if (_surface != null)
            {
                _surface.gameObject.SetActive(false);
            }
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// The modal gets the first chance: if it consumes Escape, the panel stays open. Otherwise
        /// a closed panel returns false so the caller can handle Escape elsewhere.
        /// </summary>
        public bool HandleEscape()
        {
            if (_modal != null && _modal.HandleEscape())
            {
                return true;
            }

            if (!IsOpen)
            {
                return false;
            }

            // Closes before raising CloseRequested, so handlers see IsOpen already false.
            Close();
            var handler = CloseRequested;
            if (handler != null)
            {
                handler();
            }
            return true;
        }

        /// <summary>
        /// Returns -1 when there is no tab bar; otherwise it passes on whatever MoveFocus returns.
        /// </summary>
        public int NavigateTabs(int delta)
        {
            EnsureBuilt();
            return _tabBar != null ? _tabBar.MoveFocus(delta) : -1;
        }

        public bool ActivateFocusedTab()
        {
            EnsureBuilt();
            return _tabBar != null && _tabBar.ActivateFocused();
        }

        /// <summary>
        /// Null or empty title and body fall back to the built-in Vietnamese sample text before
        /// Show is called.
        /// </summary>
        public void ShowTooltipAt(Vector2 anchoredPositionInCanvas, string title = null, string body = null)
        {
            EnsureBuilt();
            if (_tooltip == null)
            {
                return;
            }
            string nextTitle = string.IsNullOrEmpty(title) ? "Gợi ý thành phần" : title;
            string nextBody = string.IsNullOrEmpty(body) ? "Tooltip luôn tự căn chỉnh trong khung hiển thị ở mọi độ phân giải." : body;
            _tooltip.Show(nextTitle, nextBody, anchoredPositionInCanvas);

            // Bảo đảm tooltip luôn nằm trong khung hiển thị mong muốn (áp dụng cho cả xem trước ngoài canvas).
            if (_overrideCanvasSize.x > 0f && _overrideCanvasSize.y > 0f && _tooltip.Root != null)
            {
                // The view is centred on the origin; for an 800x600 override it is the rect from
                // (-400,-300) with size 800x600.
                Rect view = new Rect(-_overrideCanvasSize.x * 0.5f, -_overrideCanvasSize.y * 0.5f,
                    _overrideCanvasSize.x, _overrideCanvasSize.y);
                Vector2 size = _tooltip.Root.sizeDelta;
                // The tooltip may not exceed the view minus Margin, with floors of 64x48; for an
                // 800x600 view the limits are 784x584.
                float maxWidth = Mathf.Max(64f, view.width - Margin);
                float maxHeight = Mathf.Max(48f, view.height - Margin);
                size.x = Mathf.Min(size.x, maxWidth);
                size.y = Mathf.Min(size.y, maxHeight);
                _tooltip.Root.sizeDelta = size;
                // After the size clamp, the requested position goes to ClampToCanvas with an
                // 8-unit inset inside the view. This step runs only when an override size is set.
                _tooltip.Root.anchoredPosition = IxdeZaUiTooltipHandle.ClampToCanvas(
                    anchoredPositionInCanvas, size, view, 8f);
            }
        }

        /// <summary>
        /// The override is stored before opening, so the confirm button of this opening uses it;
        /// calling with no argument restores the default confirm behaviour.
        /// </summary>
        public void OpenModal(Action onConfirm = null)
        {
            EnsureBuilt();
            _modalConfirmOverride = onConfirm;
            _modal?.Open();
        }

        /// <summary>
        /// Ghi đè kích thước canvas dùng cho bố cục (ví dụ bàn thử nghiệm). Giá trị không dương sẽ bỏ ghi đè
        /// và quay lại kích thước canvas thực.
        /// </summary>
        public void ApplyResponsiveLayout(float canvasWidth, float canvasHeight)
        {
            // Both sides must be positive to count as an override; any zero or negative value
            // clears it.
            if (canvasWidth > 0f && canvasHeight > 0f)
            {
                _overrideCanvasSize = new Vector2(canvasWidth, canvasHeight);
            }
            else
            {
                _overrideCanvasSize = Vector2.zero;
            }
            // Builds before the layout pass so the first call can run before Open.
            EnsureBuilt();
            UpdateResponsiveLayout(GetEffectiveCanvasSize());
        }

        /// <summary>
        /// Unity calls this when this object's RectTransform changes size, for example when the
        /// parent resizes.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!_built || _updatingLayout)
            {
                return;
            }

            // Nếu có kích thước ghi đè từ kịch bản (dùng trong bàn thử nghiệm), luôn ưu tiên giá trị đó.
            if (_overrideCanvasSize.x > 0f && _overrideCanvasSize.y > 0f)
            {
                // With an override set, measured size changes are ignored; only
                // ApplyResponsiveLayout changes the layout then.
                return;
            }

            // Uses the measured size directly, because no override is active at this point.
            Vector2 available = GetAvailableCanvasSize();
            if (!Mathf.Approximately(available.x, _lastAppliedCanvasSize.x) ||
                !Mathf.Approximately(available.y, _lastAppliedCanvasSize.y))
            {
                UpdateResponsiveLayout(available);
            }
        }

        /// <summary>
        /// The lists are readonly and created with the object, so these loops run even when the
        /// panel was never built.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _stateButtons.Count; i++)
            {
                _stateButtons[i]?.Dispose();
            }
            _stateButtons.Clear();

            for (int i = 0; i < _sampleSlots.Count; i++)
            {
                _sampleSlots[i]?.Dispose();
            }
            _sampleSlots.Clear();

            _closeButton?.Dispose();
            _tabBar?.Dispose();
            _modal?.Dispose();
            _modalPreview?.Dispose();
            _openModalButton?.Dispose();
            _showTooltipButton?.Dispose();
            _emptyBanner?.Dispose();
            _errorBanner?.Dispose();
            // The tooltip is parented to the canvas rather than this panel, so destroying the
            // panel would not remove it.
            if (_tooltip != null && _tooltip.Root != null)
            {
                DestroySafe(_tooltip.Root.gameObject);
            }
            _tooltip = null;

            if (_sampleIconTexture != null)
            {
                DestroySafe(_sampleIconTexture);
                _sampleIconTexture = null;
            }
        }

        /// <summary>
        /// Builds the whole tree once: surface and frame, close button, scroll view, showcase
        /// content, tooltip and modal, then the first layout pass.
        /// </summary>
        private void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }
            // Set before any building, so a call that arrives while building returns early, and a
            // build that throws partway is not retried.
            _built = true;

            GameObject surface = CreateUiObject("GallerySurface", transform, typeof(Image));
            _surface = surface.GetComponent<RectTransform>();
            _surface.anchorMin = new Vector2(0.5f, 0.5f);
            _surface.anchorMax = new Vector2(0.5f, 0.5f);
            _surface.pivot = new Vector2(0.5f, 0.5f);
            _surface.anchoredPosition = Vector2.zero;
            // Design size for now; the layout pass at the end of EnsureBuilt replaces it with the
            // scaled size.
            _surface.sizeDelta = new Vector2(DesignWidth, DesignHeight);
            // The title bar and label returned in the frame are kept because
            // UpdateResponsiveLayout resizes them.
            IxdeZaUiWindowFrame frame = IxdeZaUiSystemWindow.Apply(_surface, "Thư viện giao diện hệ thống", 50f, true);
            _headerRect = frame.TitleBar;
            _titleLabel = frame.TitleLabel;

            // Anchored to the right middle of the title bar and inset 12 units; its size is later
            // replaced by UpdateResponsiveLayout.
            _closeButton = IxdeZaUiComponents.CreateButton(_headerRect, "GalleryCloseButton", "Đóng", HandleCloseClicked);
            _closeButton.Root.anchorMin = new Vector2(1f, 0.5f);
            _closeButton.Root.anchorMax = new Vector2(1f, 0.5f);
            _closeButton.Root.pivot = new Vector2(1f, 0.5f);
            _closeButton.Root.anchoredPosition = new Vector2(-12f, 0f);
            _closeButton.Root.sizeDelta = new Vector2(128f, 36f);

            GameObject scrollObject = CreateUiObject("GalleryScroll", _surface, typeof(Image), typeof(ScrollRect));
            _scrollRectTransform = scrollObject.GetComponent<RectTransform>();
            _scrollRect = scrollObject.GetComponent<ScrollRect>();
            // The scroll image is fully transparent; it is there as a Graphic but draws nothing.
            scrollObject.GetComponent<Image>().color = Color.clear;

            GameObject viewportObject = CreateUiObject("Viewport", _scrollRectTransform, typeof(Image), typeof(RectMask2D));
            RectTransform viewport = viewportObject.GetComponent<RectTransform>();
            Stretch(viewport, 0f);
            Image viewportImage = viewportObject.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            // Transparent but still a raycast target, so drags on empty space inside the viewport
            // reach the ScrollRect; RectMask2D clips content to the viewport.
            viewportImage.raycastTarget = true;

            GameObject contentObject = CreateUiObject(
                "Content", viewport, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            // Anchored across the top with a top pivot, so the width follows the viewport and the
            // content grows downward from the top edge.
            _contentRect = contentObject.GetComponent<RectTransform>();
            _contentRect.anchorMin = new Vector2(0f, 1f);
            _contentRect.anchorMax = new Vector2(1f, 1f);
            _contentRect.pivot = new Vector2(0.5f, 1f);
            _contentRect.anchoredPosition = Vector2.zero;
            _contentRect.sizeDelta = Vector2.zero;

            VerticalLayoutGroup layout = contentObject.GetComponent<VerticalLayoutGroup>();
            layout.spacing = Margin;
            layout.padding = new RectOffset(14, 14, 14, 14);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = contentObject.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            // Height is driven by the children's preferred heights, so the scroll range grows as
            // sections are added; width stays driven by the anchors.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _scrollRect.viewport = viewport;
            _scrollRect.content = _contentRect;
            _scrollRect.horizontal = false;
            _scrollRect.vertical = true;
            // Vertical-only scrolling that stops at the content edges instead of overshooting.
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;

            // The content is built before the modal is created under _surface; as a later sibling,
            // the modal draws above the scroll view.
            BuildShowcaseSections(_contentRect);

            // Tooltip cần neo vào chính Canvas hiện có, không phải panel (vốn có thể gắn vào bất kỳ RectTransform nào).
            Canvas rootCanvas = GetComponentInParent<Canvas>();
            _tooltipCanvasRoot = rootCanvas != null
                ? rootCanvas.transform as RectTransform
                : transform as RectTransform;
            _tooltip = IxdeZaUiComponents.CreateTooltip(_tooltipCanvasRoot, "GalleryTooltip");

            // Modal bám theo surface (không phải canvas) để tự giam input gameplay bên trong panel.
            _modal = IxdeZaUiComponents.CreateModal(
                _surface,
                "GalleryModal",
                "Xác nhận thao tác",
                "Bạn có muốn thực thi hành động mẫu từ thư viện thành phần không?",
                "Xác nhận",
                "Hủy",
                HandleModalConfirm,
                () => SampleActionInvoked?.Invoke("modal:cancel"));

            // First layout pass; _surface exists now, so the guard in UpdateResponsiveLayout
            // passes.
            UpdateResponsiveLayout(GetEffectiveCanvasSize());
            // When Open triggered the build, IsOpen is still false here and Open shows the surface
            // right after; a build caused by another call leaves the panel hidden.
            _surface.gameObject.SetActive(IsOpen);
        }

        /// <summary>
        /// Adds sections in order to the vertical content list; each section label is followed by
        /// its samples, and handles that other code needs are kept in fields or lists.
        /// </summary>
        private void BuildShowcaseSections(RectTransform content)
        {
            // 1. Buttons ở năm trạng thái tách biệt.
            CreateSectionLabel(content, "ButtonsTitle", "1. Nút bấm theo trạng thái");
            RectTransform buttonRow = CreateRow(content, "ButtonsRow", 36f, true);
            IxdeZaUiVisualState[] states =
            {
                IxdeZaUiVisualState.Normal,
                IxdeZaUiVisualState.Selected,
                IxdeZaUiVisualState.Focused,
                IxdeZaUiVisualState.Disabled,
                IxdeZaUiVisualState.Pending
            };
            // Paired with the states array by index; both must keep the same length.
            string[] stateLabels = { "Bình thường", "Đang chọn", "Đang trỏ", "Vô hiệu", "Đang xử lý" };
            for (int i = 0; i < states.Length; i++)
            {
                IxdeZaUiVisualState state = states[i];
                // Declared inside the loop so each lambda captures its own key, for example
                // "button:Pending"; a variable shared across iterations would give every button
                // the last key.
                string actionKey = "button:" + state;
                IxdeZaUiButtonHandle button = IxdeZaUiComponents.CreateButton(
                    buttonRow,
                    "StateButton_" + state,
                    stateLabels[i],
                    () => SampleActionInvoked?.Invoke(actionKey));
                // Each button is forced into one state to show that look, rather than reacting to
                // the pointer.
                button.SetState(state);
                _stateButtons.Add(button);
            }

            // 2. Tab bar + điều hướng bàn phím (focus + nút bị disable).
            CreateSectionLabel(content, "TabBarTitle", "2. Thanh tab & điều hướng bàn phím");
            string[] tabLabels = { "Tổng quan", "Trạng thái", "Thông báo", "Khóa" };
            _tabBar = IxdeZaUiComponents.CreateTabBar(
                content,
                "GalleryTabBar",
                tabLabels,
                (idx) => SampleActionInvoked?.Invoke("tab:" + idx));
            // Index 3 is the fourth label, "Khóa", which is shown disabled.
            _tabBar.SetTabState(3, IxdeZaUiVisualState.Disabled);

            // 3. Slots: item có icon Texture2D, fallback không icon, selected, disabled, pending + nhãn tiếng Việt.
            CreateSectionLabel(content, "SlotsTitle", "3. Ô vật phẩm & nhãn dự phòng tiếng Việt");
            RectTransform slotRow = CreateRow(content, "SlotsRow", 84f, false);
            // Stored in a field so OnDestroy can free it; only the first slot uses it, and the
            // others pass null to show the no-icon look.
            _sampleIconTexture = CreateSampleTexture();

            IxdeZaUiSlotHandle texturedSlot = IxdeZaUiComponents.CreateSlot(slotRow, "Slot_Textured", () => SampleActionInvoked?.Invoke("slot:0"));
            texturedSlot.SetContent(_sampleIconTexture, "Bình máu", 3, "Mới");
            _sampleSlots.Add(texturedSlot);

            IxdeZaUiSlotHandle fallbackSlot = IxdeZaUiComponents.CreateSlot(slotRow, "Slot_Fallback", () => SampleActionInvoked?.Invoke("slot:1"));
            fallbackSlot.SetContent(null, "Kiếm gỗ", 1, null);
            _sampleSlots.Add(fallbackSlot);

            IxdeZaUiSlotHandle selectedSlot = IxdeZaUiComponents.CreateSlot(slotRow, "Slot_Selected", () => SampleActionInvoked?.Invoke("slot:2"));
            selectedSlot.SetContent(null, "Giáp sắt", 1, "Trang bị");
            selectedSlot.SetState(IxdeZaUiVisualState.Selected);
            _sampleSlots.Add(selectedSlot);

            IxdeZaUiSlotHandle disabledSlot = IxdeZaUiComponents.CreateSlot(slotRow, "Slot_Disabled", () => SampleActionInvoked?.Invoke("slot:3"));
            disabledSlot.SetContent(null, "Chìa khóa cổ", 0, "Khóa");
            disabledSlot.SetState(IxdeZaUiVisualState.Disabled);
            _sampleSlots.Add(disabledSlot);

            IxdeZaUiSlotHandle pendingSlot = IxdeZaUiComponents.CreateSlot(slotRow, "Slot_Pending", () => SampleActionInvoked?.Invoke("slot:4"));
            pendingSlot.SetContent(null, "Đang chế tạo", 2, "…");
            pendingSlot.SetState(IxdeZaUiVisualState.Pending);
            _sampleSlots.Add(pendingSlot);

            // 3.5 Thanh chỉ số Máu/Mana/Đói/Khát dùng màu theo theme.
            CreateSectionLabel(content, "StatBarsTitle", "4. Thanh chỉ số");
            RectTransform firstStatsRow = CreateRow(content, "StatsRowTop", 44f, true);
            RectTransform secondStatsRow = CreateRow(content, "StatsRowBottom", 44f, true);
            // Each call passes a current and maximum value, for example 120 of 160 for mana.
            CreateStatSample(firstStatsRow, "StatHealth", "Máu", 78f, 100f, IxdeZaUiTheme.StatHealth);
            CreateStatSample(firstStatsRow, "StatMana", "Mana", 120f, 160f, IxdeZaUiTheme.StatMana);
            CreateStatSample(secondStatsRow, "StatHunger", "Đói", 64f, 100f, IxdeZaUiTheme.StatHunger);
            CreateStatSample(secondStatsRow, "StatThirst", "Khát", 41f, 100f, IxdeZaUiTheme.StatThirst);

            // 4. Progress xác định và chờ, cùng toast cho bốn loại thông báo.
            CreateSectionLabel(content, "FeedbackTitle", "5. Tiến trình & thông báo hệ thống");
            _progress = IxdeZaUiComponents.CreateProgress(content, "GalleryProgress");
            // The 65% in the text is written by hand, so it must be changed together with the 0.65
            // value.
            _progress.SetProgress(0.65f, "Đang đồng bộ dữ liệu thế giới (65%)", pending: false);
            IxdeZaUiProgressHandle pendingProgress =
                IxdeZaUiComponents.CreateProgress(content, "GalleryProgressPending");
            pendingProgress.SetProgress(0.3f, "Đang chờ máy chủ xác nhận…", pending: true);

            _toast = IxdeZaUiComponents.CreateToast(content, "GalleryToast", "[ Hệ thống ]");
            // A toast stays until it is hidden, so every toast sample stays on screen.
            _toast.Show("Đã nhận danh hiệu Người được triệu hồi", IxdeZaUiTone.Success);
            IxdeZaUiToastHandle infoToast = IxdeZaUiComponents.CreateToast(content, "GalleryToastInfo", "[ Hệ thống ]");
            infoToast.Show("Đã mở khoá kỹ năng mới", IxdeZaUiTone.Info);
            IxdeZaUiToastHandle warningToast = IxdeZaUiComponents.CreateToast(content, "GalleryToastWarning", "[ Hệ thống ]");
            warningToast.Show("Cơn đói đang làm giảm thể lực", IxdeZaUiTone.Warning);
            IxdeZaUiToastHandle errorToast = IxdeZaUiComponents.CreateToast(content, "GalleryToastError", "[ Hệ thống ]");
            errorToast.Show("Không đủ nguyên liệu để chế tạo", IxdeZaUiTone.Error);

            // 5. Empty + error banner trạng thái, có một mẫu nút Thử lại cho thanh lỗi.
            CreateSectionLabel(content, "BannersTitle", "6. Biểu ngữ trạng thái rỗng & lỗi");
            _emptyBanner = IxdeZaUiComponents.CreateStateBanner(content, "GalleryEmptyBanner");
            _emptyBanner.SetEmpty("Chưa có vật phẩm mới", "Hãy mở rương hoặc chế tạo thêm vật phẩm để hiển thị tại đây.");

            _errorBanner = IxdeZaUiComponents.CreateStateBanner(content, "GalleryErrorBanner");
            _errorBanner.SetError(
                "Không thể tải danh sách",
                "Kết nối máy chủ bị gián đoạn. Vui lòng thử lại.",
                () => SampleActionInvoked?.Invoke("retry"),
                false);

            // 6. Cửa sổ hệ thống mẫu và tooltip mẫu đặt cạnh nhau.
            CreateSectionLabel(content, "WindowsTitle", "7. Cửa sổ hệ thống & gợi ý");
            RectTransform windowsRow = CreateRow(content, "WindowsRow", 148f, true);
            // Two hosts with flexible width 1 share the forced-expand row, placing the window and
            // tooltip samples side by side.
            RectTransform windowHost = CreateHost(windowsRow, "WindowSampleHost", 148f);
            RectTransform sampleWindow = CreateUiObject("WindowSample", windowHost).GetComponent<RectTransform>();
            Stretch(sampleWindow, 8f);
            IxdeZaUiSystemWindow.Apply(sampleWindow, "Trạng thái", 44f, true);
            Text windowBody = CreateSampleText(
                sampleWindow,
                "Body",
                "Nền xanh trong, viền sáng mảnh, hai góc gập và quầng sáng nhẹ.",
                IxdeZaUiTheme.LoadBodyFont(),
                17);
            Stretch(windowBody.rectTransform, Margin);
            // After the uniform 16-unit inset, the top inset is raised to 52, more than the 44
            // passed to IxdeZaUiSystemWindow.Apply above, so the text starts lower than on the
            // other sides.
            windowBody.rectTransform.offsetMax = new Vector2(-16f, -52f);

            RectTransform tooltipHost = CreateHost(windowsRow, "TooltipSampleHost", 148f);
            IxdeZaUiTooltipHandle sampleTooltip =
                IxdeZaUiComponents.CreateTooltip(tooltipHost, "TooltipSample");
            sampleTooltip.TitleLabel.text = "Kiếm sắt";
            sampleTooltip.BodyLabel.text = "Lưỡi kiếm rèn ở lò làng. Sát thương 12, độ bền 250.";
            // This static sample is activated directly, without Show, so it stays visible inside
            // its host.
            sampleTooltip.Root.gameObject.SetActive(true);

            // 7. Modal xem trước trong host riêng để không bị tooltip/modal toàn màn hình che khi trưng bày.
            CreateSectionLabel(content, "ModalTitle", "8. Hộp thoại");
            // A fixed 272-unit host keeps the preview's layout inside the scrolling list.
            RectTransform modalHost = CreateHost(content, "ModalSampleHost", 272f);
            _modalPreview = IxdeZaUiComponents.CreateModal(
                modalHost,
                "ModalSample",
                "Rời thế giới?",
                "Tiến trình chưa lưu từ lần lưu gần nhất sẽ bị mất.",
                "Rời đi",
                "Ở lại",
                null,
                null);
            // Opened once so it is always shown; its confirm and cancel handlers are then cleared,
            // so clicking the preview runs no handler.
            _modalPreview.Open();
            _modalPreview.ConfirmButton.SetOnClick(null);
            _modalPreview.CancelButton.SetOnClick(null);

            // 8. Nút điều khiển modal & tooltip trên Canvas tương tác thật.
            RectTransform liveRow = CreateRow(content, "LiveRow", 36f, true);
            // OpenModal is called with no argument, so the live modal uses the default confirm
            // path in HandleModalConfirm.
            _openModalButton = IxdeZaUiComponents.CreateButton(
                liveRow,
                "OpenModalButton",
                "Mở hộp thoại",
                () => OpenModal());

            // Shows the live tooltip at the origin of its parent's anchored space, with the
            // default title and body.
            _showTooltipButton = IxdeZaUiComponents.CreateButton(
                liveRow,
                "ShowTooltipButton",
                "Hiện gợi ý",
                () => ShowTooltipAt(Vector2.zero));

            // 9. Mẫu phông chữ thân, tiêu đề và số, gồm chữ thường, chữ hoa và dấu tiếng Việt.
            CreateSectionLabel(content, "FontsTitle", "9. Phông chữ");
            CreateFontSample(content, "BodyFontSample", "Be Vietnam Pro   ằ ẳ ẵ ặ ầ ẩ ẫ ậ ề ể ễ ệ ỉ ị ồ ổ ỗ ộ ờ ở ỡ ợ ừ ử ữ ự ỳ ỷ ỹ ỵ đ", IxdeZaUiTheme.LoadBodyFont());
            CreateFontSample(content, "BodyFontCapitals", "Be Vietnam Pro   Ằ Ẳ Ẵ Ặ Ầ Ẩ Ẫ Ậ Ề Ể Ễ Ệ Ỉ Ị Ồ Ổ Ỗ Ộ Ờ Ở Ỡ Ợ Ừ Ử Ữ Ự Ỳ Ỷ Ỹ Ỵ Đ", IxdeZaUiTheme.LoadBodyFont());
            CreateFontSample(content, "HeadingFontSample", "Chakra Petch   ằ ẳ ẵ ặ ầ ẩ ẫ ậ ề ể ễ ệ ỉ ị ồ ổ ỗ ộ ờ ở ỡ ợ ừ ử ữ ự ỳ ỷ ỹ ỵ đ", IxdeZaUiTheme.LoadHeadingFont());
            CreateFontSample(content, "HeadingFontCapitals", "Chakra Petch   Ằ Ẳ Ẵ Ặ Ầ Ẩ Ẫ Ậ Ề Ể Ễ Ệ Ỉ Ị Ồ Ổ Ỗ Ộ Ờ Ở Ỡ Ợ Ừ Ử Ữ Ự Ỳ Ỷ Ỹ Ỵ Đ", IxdeZaUiTheme.LoadHeadingFont());
            CreateFontSample(content, "NumberFontSample", "Noto Sans   0123456789   111 / 888", IxdeZaUiTheme.LoadNumberFont());
        }

        /// <summary>
        /// Creates one tinted progress bar per stat; it relies on the progress root carrying a
        /// LayoutElement.
        /// </summary>
        private static void CreateStatSample(RectTransform parent, string name, string label, float current, float maximum, Color color)
        {
            IxdeZaUiProgressHandle stat = IxdeZaUiComponents.CreateProgress(parent, name, color);
            LayoutElement layout = stat.Root.GetComponent<LayoutElement>();
            // Preferred width 0 with flexible width 1 makes the two stats in a row split its width
            // equally.
            layout.preferredWidth = 0f;
            layout.flexibleWidth = 1f;
            stat.SetValue(current, maximum, label);
        }

        /// <summary>
        /// Equal minimum and preferred heights fix the host's height in the layout group, while
        /// flexible width lets it share a row's width.
        /// </summary>
        private static RectTransform CreateHost(RectTransform parent, string name, float height)
        {
            GameObject go = CreateUiObject(name, parent, typeof(LayoutElement));
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            layout.flexibleWidth = 1f;
            return go.GetComponent<RectTransform>();
        }

        private static void CreateFontSample(RectTransform parent, string name, string value, Font font)
        {
            Text sample = CreateSampleText(parent, name, value, font, 20);
            // A minimum height of 34 keeps a line of accented text from being squeezed in the
            // vertical list.
            sample.gameObject.AddComponent<LayoutElement>().minHeight = 34f;
        }

        /// <summary>
        /// Rich text is off so characters are drawn literally, raycasts are off so labels do not
        /// block clicks, and text wraps horizontally while overflowing vertically.
        /// </summary>
        private static Text CreateSampleText(RectTransform parent, string name, string value, Font font, int fontSize)
        {
            Text label = CreateUiObject(name, parent, typeof(Text)).GetComponent<Text>();
            label.font = font;
            label.fontSize = fontSize;
            label.color = IxdeZaUiTheme.TextPrimary;
            label.alignment = TextAnchor.MiddleLeft;
            label.supportRichText = false;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.text = value;
            return label;
        }

        /// <summary>
        /// With 1920x1080 the usable size is 1904x1064, both ratios exceed 1, so the scale is 1 and
        /// the surface is 1040x680 with padding 16, header 52 and close button 132. With 800x600
        /// the usable size is 784x584 and the scale is 784/1040 ≈ 0.754, giving a surface of about
        /// 784x513, padding 15, header 39, close width 100 and title font 20.
        /// </summary>
        private void UpdateResponsiveLayout(Vector2 available)
        {
            if (_surface == null)
            {
                return;
            }

            // Size changes made below can raise OnRectTransformDimensionsChange; the flag makes
            // that callback return, and finally clears it even if a step throws.
            _updatingLayout = true;
            try
            {
                _lastAppliedCanvasSize = available;
                float usableW = Mathf.Max(280f, available.x - Margin);
                // Floors of 280x200 keep the scale positive and the surface usable on tiny or zero
                // sizes.
                float usableH = Mathf.Max(200f, available.y - Margin);

                float scaleX = usableW / DesignWidth;
                float scaleY = usableH / DesignHeight;
                // The scale is the tighter of the two ratios, never above 1 and never below 0.25.
                float scale = Mathf.Clamp(Mathf.Min(scaleX, scaleY, 1f), 0.25f, 1f);

                float targetW = Mathf.Min(DesignWidth * scale, usableW);
                float targetH = Mathf.Min(DesignHeight * scale, usableH);
                _surface.sizeDelta = new Vector2(targetW, targetH);

                // Padding shrinks from Margin at scale 1 to 75% of it at scale 0; at scale 0.754
                // it is round(16 × 0.9385) = 15.
                float padding = Mathf.Round(Margin * Mathf.Lerp(0.75f, 1f, scale));
                // The upper bound is never below 36, so the clamp range stays valid even when
                // three paddings exceed the surface height.
                float headerH = Mathf.Clamp(
                    Mathf.Round(52f * scale),
                    36f,
                    Mathf.Max(36f, targetH - padding * 3f));

                if (_headerRect != null)
                {
                    _headerRect.anchoredPosition = Vector2.zero;
                    // Zero width with the stretch anchors from the frame keeps the bar full width;
                    // the height includes an extra Margin beyond the button height.
                    _headerRect.sizeDelta = new Vector2(0f, headerH + Margin);
                }

                // The close button scales from 132 but stays at least 92 wide and at most 35% of
                // the surface width when that is larger than 92.
                float closeW = Mathf.Clamp(Mathf.Round(132f * scale), 92f, Mathf.Max(92f, targetW * 0.35f));
                if (_closeButton != null && _closeButton.Root != null)
                {
                    _closeButton.Root.sizeDelta = new Vector2(closeW, headerH);
                }

                if (_titleLabel != null)
                {
                    // The title font scales from 26 with a floor of 18, and the label's right edge
                    // stops 24 units short of the close button.
                    _titleLabel.fontSize = Mathf.Max(18, Mathf.RoundToInt(26f * scale));
                    _titleLabel.rectTransform.offsetMin = new Vector2(20f, 0f);
                    _titleLabel.rectTransform.offsetMax = new Vector2(-(closeW + 24f), 0f);
                }

                if (_scrollRectTransform != null)
                {
                    _scrollRectTransform.anchorMin = Vector2.zero;
                    _scrollRectTransform.anchorMax = Vector2.one;
                    _scrollRectTransform.offsetMin = new Vector2(padding, padding);
                    // The scroll view fills the surface inside the padding and starts below the
                    // header plus Margin plus 6; at scale 1 the top inset is 52 + 16 + 6 = 74.
                    _scrollRectTransform.offsetMax = new Vector2(-padding, -(headerH + Margin + 6f));
                }
            }
            finally
            {
                _updatingLayout = false;
            }
        }

        /// <summary>
        /// The override wins whenever both of its sides are positive; otherwise the canvas is
        /// measured.
        /// </summary>
        private Vector2 GetEffectiveCanvasSize()
        {
            if (_overrideCanvasSize.x > 0f && _overrideCanvasSize.y > 0f)
            {
                return _overrideCanvasSize;
            }
            return GetAvailableCanvasSize();
        }

        /// <summary>
        /// Lấy kích thước canvas hiện có. Khi không có canvas hoặc canvas/panel quá nhỏ để đo được,
        /// trả về kích thước "màn phổ thông" mặc định 1920x1080.
        /// </summary>
        private Vector2 GetAvailableCanvasSize()
        {
            // GetComponentInParent also checks this object itself, so a panel placed directly on a
            // Canvas measures that canvas.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return new Vector2(1920f, 1080f);
            }

            RectTransform canvasRect = canvas.transform as RectTransform;
            // A canvas that is missing its RectTransform or is smaller than 320x240 is treated as
            // not measured yet, and the 1920x1080 default is used.
            if (canvasRect == null || canvasRect.rect.width < 320f || canvasRect.rect.height < 240f)
            {
                return new Vector2(1920f, 1080f);
            }

            // Nếu panel nằm trong canvas và có rect đủ lớn nhưng nhỏ hơn canvas, dùng rect của panel làm giới hạn.
            float normalizedW = canvasRect.rect.width;
            float normalizedH = canvasRect.rect.height;
            RectTransform self = transform as RectTransform;
            // The panel's own rect narrows the size only when it is a different object and at
            // least 320x240; for a canvas of 1920x1080 and a panel of 1200x700 the result is
            // 1200x700.
            if (self != null && self != canvasRect && self.rect.width >= 320f && self.rect.height >= 240f)
            {
                normalizedW = Mathf.Min(normalizedW, self.rect.width);
                normalizedH = Mathf.Min(normalizedH, self.rect.height);
            }

            if (normalizedW < 320f || normalizedH < 240f)
            {
                return new Vector2(1920f, 1080f);
            }

            return new Vector2(normalizedW, normalizedH);
        }

        /// <summary>
        /// The IsOpen guard stops CloseRequested from being raised for a panel that is already
        /// closed.
        /// </summary>
        private void HandleCloseClicked()
        {
            if (!IsOpen)
            {
                return;
            }
            Close();
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// An override passed to OpenModal replaces both the "modal:confirm" event and the Close
        /// call below.
        /// </summary>
        private void HandleModalConfirm()
        {
            if (_modalConfirmOverride != null)
            {
                _modalConfirmOverride();
                return;
            }
            SampleActionInvoked?.Invoke("modal:confirm");
            _modal?.Close();
        }

        /// <summary>
        /// RectTransform is always put first so each object is a UI element; with a null parent it
        /// keeps the default layer and no parent, and SetParent with false keeps local values.
        /// </summary>
        private static GameObject CreateUiObject(string name, Transform parent, params Type[] components)
        {
            Type[] allComponents = new Type[components.Length + 1];
            allComponents[0] = typeof(RectTransform);
            Array.Copy(components, 0, allComponents, 1, components.Length);
            var go = new GameObject(name, allComponents);
            if (parent != null)
            {
                go.layer = parent.gameObject.layer;
                go.transform.SetParent(parent, false);
            }
            return go;
        }

        /// <summary>
        /// The fixed 28-unit height gives each section heading the same row in the vertical list.
        /// </summary>
        private static void CreateSectionLabel(RectTransform parent, string name, string value)
        {
            GameObject go = CreateUiObject(name, parent, typeof(Text), typeof(LayoutElement));
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = 28f;
            layout.preferredHeight = 28f;

            Text text = go.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadHeadingFont();
            text.fontSize = 18;
            text.color = IxdeZaUiTheme.HudGoldMuted;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = value;
        }

        /// <summary>
        /// Height is fixed through the LayoutElement; the group sizes its children, with 10-unit
        /// gaps, and stretches their widths only when forceExpandWidth is true.
        /// </summary>
        private static RectTransform CreateRow(
            RectTransform parent,
            string name,
            float height,
            bool forceExpandWidth = false)
        {
            GameObject go = CreateUiObject(name, parent, typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            HorizontalLayoutGroup group = go.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 10f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = forceExpandWidth;
            group.childForceExpandHeight = false;

            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = height;
            layout.preferredHeight = height;
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// A 4x4 RGBA32 texture without mipmaps filled with one theme colour; Apply uploads the
        /// pixels so the texture can be drawn.
        /// </summary>
        private static Texture2D CreateSampleTexture()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = IxdeZaUiTheme.AccentMintDark;
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Fills the parent inset by padding on all four sides; for example, padding 8 leaves an
        /// 8-unit border.
        /// </summary>
        private static void Stretch(RectTransform rect, float padding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// Unity's overloaded null check also catches objects already destroyed. Destroy is
        /// deferred and used in play mode, while DestroyImmediate is used outside play mode, where
        /// Destroy is not allowed.
        /// </summary>
        private static void DestroySafe(UnityEngine.Object target)
        {
            if (target == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                Destroy(target);
                return;
            }
            DestroyImmediate(target);
        }

        /// <summary>
        /// Created with the object, not in EnsureBuilt, so the read-only properties and OnDestroy
        /// never see null; the capacity of 5 matches the five state buttons and five sample slots.
        /// </summary>
        private readonly List<IxdeZaUiButtonHandle> _stateButtons = new List<IxdeZaUiButtonHandle>(5);
        private readonly List<IxdeZaUiSlotHandle> _sampleSlots = new List<IxdeZaUiSlotHandle>(5);
    }
}
