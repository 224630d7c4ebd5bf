/*
 * Builds Unity uGUI widgets in code (buttons, tab bars, inventory-style slots, tooltips, modals,
 * toasts, progress bars and state banners) and returns each as a handle object holding the parts a
 * caller needs afterwards. Every factory calls CreateUiObject to make a GameObject that already
 * carries a RectTransform, then sets sizes, anchors and theme colors and fonts taken from
 * IxdeZaUiTheme. The private helpers CreateText, CreateImage, Stretch, CreateAccent and
 * CreateCorner keep the shared layout rules in one place. Callbacks such as onClick, onSelected,
 * onConfirm and onCancel are not attached here; they are passed into the handle constructors.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Stateless factory class: every method builds a fresh object tree under the given parent and
    /// keeps no reference to it after returning, so ownership of the created objects passes to the
    /// caller through the returned handle.
    /// </summary>
    public static class IxdeZaUiComponents
    {
        /// <summary>
        /// A null or empty name falls back to a default object name, and a null label becomes empty
        /// text. The root gets a 120x36 size for free placement, while the LayoutElement minimums
        /// (88 wide, 36 high) apply when a layout group sizes it instead.
        /// </summary>
        public static IxdeZaUiButtonHandle CreateButton(Transform parent, string name, string label, Action onClick = null)
        {
            GameObject rootObject = CreateUiObject(
                string.IsNullOrEmpty(name) ? "Button" : name,
                parent,
                typeof(Image), typeof(Outline), typeof(Button), typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(120f, 36f);
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            layout.minHeight = 36f;
            layout.preferredHeight = 36f;
            layout.minWidth = 88f;

            Image background = rootObject.GetComponent<Image>();
            UsePlate(background);
            background.color = IxdeZaUiTheme.GetStateBackground(IxdeZaUiVisualState.Normal);
            Outline border = rootObject.GetComponent<Outline>();
            border.effectColor = IxdeZaUiTheme.GetStateBorder(IxdeZaUiVisualState.Normal);
            // An effect distance of (1.5, -1.5) draws the outline copy shifted right and down,
            // which gives a thin border biased toward the lower right.
            border.effectDistance = new Vector2(1.5f, -1.5f);
            Button button = rootObject.GetComponent<Button>();
            // Pointing targetGraphic at the plate image makes the Button's own state transitions
            // tint that image.
            button.targetGraphic = background;
            Text text = CreateText(root, "Label", label ?? string.Empty, 14, TextAnchor.MiddleCenter,
                IxdeZaUiTheme.TextPrimary, false);
            text.font = IxdeZaUiTheme.LoadHeadingFont();
            // With padding 6 the label fills the button minus 6 on every side, so the default
            // 120x36 root leaves a 108x24 text area.
            Stretch(text.rectTransform, 6f);
            return new IxdeZaUiButtonHandle(root, button, background, border, text, label, onClick);
        }

        /// <summary>
        /// A null labels array yields a bar with zero tabs rather than an exception, and a null
        /// entry becomes an empty label. The tab buttons are built without their own click action;
        /// the selection callback goes to the tab bar handle with the parallel buttons and
        /// indicators arrays.
        /// </summary>
        public static IxdeZaUiTabBar CreateTabBar(Transform parent, string name, string[] labels,
            Action<int> onSelected = null)
        {
            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "TabBar" : name, parent,
                typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(480f, 36f);
            HorizontalLayoutGroup horizontal = rootObject.GetComponent<HorizontalLayoutGroup>();
            horizontal.spacing = 6f;
            horizontal.childAlignment = TextAnchor.MiddleLeft;
            // Controlling child size with force-expand width on makes the layout group stretch the
            // tab buttons across the bar's 480 width, with 6 units between them, while each
            // child's height comes from its own layout values.
            horizontal.childControlWidth = true;
            horizontal.childControlHeight = true;
            horizontal.childForceExpandWidth = true;
            horizontal.childForceExpandHeight = false;
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            layout.minHeight = 36f;
            layout.preferredHeight = 36f;

            int count = labels != null ? labels.Length : 0;
            IxdeZaUiButtonHandle[] buttons = new IxdeZaUiButtonHandle[count];
            Image[] indicators = new Image[count];
            for (int index = 0; index < count; index++)
            {
                string label = labels[index] ?? string.Empty;
                // Each tab is a full CreateButton, so it gets the same plate, outline and
                // LayoutElement minimums as a standalone button.
                buttons[index] = CreateButton(root, "Tab_" + index, label);
                // The indicator is parented to the tab button itself, so it moves and resizes with
                // that tab.
                Image indicator = CreateImage(buttons[index].Root, "SelectedIndicator",
                    IxdeZaUiTheme.SystemBracket);
                RectTransform rect = indicator.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(1f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.anchoredPosition = Vector2.zero;
                // Anchors span the bottom edge and the pivot sits at bottom center, so a sizeDelta
                // of (-12, 3) gives a 3-high bar that is 12 narrower than the tab and centered; a
                // 120-wide tab gets a 108-wide bar starting 6 in from each side.
                rect.sizeDelta = new Vector2(-12f, 3f);
                indicators[index] = indicator;
            }
            return new IxdeZaUiTabBar(root, buttons, indicators, onSelected);
        }

        /// <summary>
        /// Builds a square clickable cell with layered children: icon, fallback text, badge,
        /// quantity and a hidden selection mark. Child order matters for drawing, since later
        /// siblings render over earlier ones.
        /// </summary>
        public static IxdeZaUiSlotHandle CreateSlot(Transform parent, string name, Action onClick = null)
        {
            GameObject rootObject = CreateUiObject(
                string.IsNullOrEmpty(name) ? "Slot" : name,
                parent,
                typeof(Image), typeof(Outline), typeof(Button), typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(56f, 56f);
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            // Min and preferred sizes are both 56, so a layout group has no range to resize the
            // slot and keeps it square.
            layout.minWidth = 56f;
            layout.minHeight = 56f;
            layout.preferredWidth = 56f;
            layout.preferredHeight = 56f;

            Image background = rootObject.GetComponent<Image>();
            UsePlate(background);
            background.color = IxdeZaUiTheme.GetStateBackground(IxdeZaUiVisualState.Normal);
            Outline border = rootObject.GetComponent<Outline>();
            border.effectColor = IxdeZaUiTheme.GetStateBorder(IxdeZaUiVisualState.Normal);
            border.effectDistance = new Vector2(1.5f, -1.5f);
            Button button = rootObject.GetComponent<Button>();
            button.targetGraphic = background;

            GameObject iconObject = CreateUiObject("Icon", root, typeof(RawImage));
            Stretch(iconObject.GetComponent<RectTransform>(), 6f);
            RawImage icon = iconObject.GetComponent<RawImage>();
            // The icon and all text children turn off raycastTarget, so clicks pass through them
            // to the Button on the root.
            icon.raycastTarget = false;
            Text fallback = CreateText(root, "FallbackLabel", string.Empty, 12, TextAnchor.MiddleCenter,
                IxdeZaUiTheme.TextPrimary, true);
            Stretch(fallback.rectTransform, 6f);
            Text badge = CreateText(root, "BadgeLabel", string.Empty, 13, TextAnchor.UpperLeft,
                IxdeZaUiTheme.HudGold, false);
            // Top-edge anchors with a top-left pivot place the badge in a 20-high strip starting 4
            // in from the left and 3 down, and the -8 width leaves 4 spare on each side.
            badge.rectTransform.anchorMin = new Vector2(0f, 1f);
            badge.rectTransform.anchorMax = new Vector2(1f, 1f);
            badge.rectTransform.pivot = new Vector2(0f, 1f);
            badge.rectTransform.anchoredPosition = new Vector2(4f, -3f);
            badge.rectTransform.sizeDelta = new Vector2(-8f, 20f);
            Text quantity = CreateText(root, "QuantityLabel", string.Empty, 15, TextAnchor.LowerRight,
                IxdeZaUiTheme.TextBright, false);
            // Mirrors the badge at the bottom edge: the pivot at the lower right and
            // anchoredPosition (-4, 3) keep the 22-high quantity strip inset 4 from the right and
            // 3 from the bottom.
            quantity.rectTransform.anchorMin = new Vector2(0f, 0f);
            quantity.rectTransform.anchorMax = new Vector2(1f, 0f);
            quantity.rectTransform.pivot = new Vector2(1f, 0f);
            quantity.rectTransform.anchoredPosition = new Vector2(-4f, 3f);
            quantity.rectTransform.sizeDelta = new Vector2(-8f, 22f);
            quantity.font = IxdeZaUiTheme.LoadNumberFont();

            GameObject markObject = CreateUiObject("SelectedMark", root);
            // Negative padding pushes the mark outward, so on a 56x56 slot the mark is 62x62 and
            // its corners sit 3 beyond the slot's edges.
            Stretch(markObject.GetComponent<RectTransform>(), -3f);
            CreateCorner(markObject.transform, "TopLeft", new Vector2(0f, 1f), 0f);
            CreateCorner(markObject.transform, "BottomRight", new Vector2(1f, 0f), 180f);
            // The mark starts inactive, so a new slot shows no selection until something activates
            // it.
            markObject.SetActive(false);
            return new IxdeZaUiSlotHandle(root, button, background, border, icon, fallback, badge,
                quantity, markObject, onClick);
        }

        /// <summary>
        /// Unlike the other factories, this one needs a non-null canvas root and throws
        /// ArgumentNullException before creating anything, because the handle is given that root as
        /// well.
        /// </summary>
        public static IxdeZaUiTooltipHandle CreateTooltip(RectTransform canvasRoot, string name = "Tooltip")
        {
            if (canvasRoot == null)
            {
                throw new ArgumentNullException("canvasRoot");
            }

            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "Tooltip" : name, canvasRoot,
                typeof(Image));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            // Anchors and pivot all at the center place the 280x112 tooltip by its center relative
            // to the canvas center.
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(280f, 112f);
            Image background = rootObject.GetComponent<Image>();
            background.color = IxdeZaUiTheme.TooltipBackground;
            background.raycastTarget = false;
            // Apply receives a null title and false for its last argument, which differs from the
            // modal call; its returned frame supplies the Border whose color is set next.
            IxdeZaUiWindowFrame frame = IxdeZaUiSystemWindow.Apply(root, null, 50f, false);
            frame.Border.color = IxdeZaUiTheme.TooltipBorder;
            // The background color is assigned again after Apply, so this assignment is the final
            // one on that Image no matter what Apply left there.
            background.color = IxdeZaUiTheme.TooltipBackground;
            Text title = CreateText(root, "Title", string.Empty, 18, TextAnchor.UpperLeft,
                IxdeZaUiTheme.HudGold, false);
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            // The title is pinned to the top edge, 10 down, 28 high and 10 in from each side, so
            // it covers roughly the top 38 units of the tooltip.
            title.rectTransform.anchoredPosition = new Vector2(0f, -10f);
            title.rectTransform.sizeDelta = new Vector2(-20f, 28f);
            Text body = CreateText(root, "Body", string.Empty, 14, TextAnchor.UpperLeft,
                IxdeZaUiTheme.TextPrimary, true);
            body.rectTransform.anchorMin = Vector2.zero;
            body.rectTransform.anchorMax = Vector2.one;
            // The body fills the rest with 10 padding on the sides and bottom and 42 at the top,
            // starting just below the title strip.
            body.rectTransform.offsetMin = new Vector2(10f, 10f);
            body.rectTransform.offsetMax = new Vector2(-10f, -42f);
            return new IxdeZaUiTooltipHandle(canvasRoot, root, title, body);
        }

        /// <summary>
        /// Builds a full-area blocking layer with a centered 420x200 card. The confirm and cancel
        /// labels have default strings, and a null passed in for either falls back to the same
        /// default.
        /// </summary>
        public static IxdeZaUiModalHandle CreateModal(Transform parent, string name, string title,
            string message, string confirmLabel = "Xác nhận", string cancelLabel = "Hủy",
            Action onConfirm = null, Action onCancel = null)
        {
            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "Modal" : name, parent,
                typeof(Image));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            // Stretch with zero padding makes the backdrop cover its entire parent.
            Stretch(root, 0f);
            Image backdrop = rootObject.GetComponent<Image>();
            backdrop.color = IxdeZaUiTheme.ModalBackdrop;
            // Raycast target is left on so the backdrop absorbs pointer input aimed at whatever
            // lies beneath the modal.
            backdrop.raycastTarget = true;

            GameObject cardObject = CreateUiObject("Card", root, typeof(Image));
            RectTransform card = cardObject.GetComponent<RectTransform>();
            card.anchorMin = new Vector2(0.5f, 0.5f);
            card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0.5f, 0.5f);
            card.sizeDelta = new Vector2(420f, 200f);
            // Apply is given the title, with null turned into empty, and true for its last
            // argument; the title Text object comes back from the frame rather than being created
            // here.
            IxdeZaUiWindowFrame frame = IxdeZaUiSystemWindow.Apply(card, title ?? string.Empty, 50f,
                true);
            frame.Background.color = IxdeZaUiTheme.ModalSurface;
            Text titleLabel = frame.TitleLabel;
            Text messageLabel = CreateText(card, "Message", message ?? string.Empty, 18, TextAnchor.UpperLeft,
                IxdeZaUiTheme.TextPrimary, true);
            messageLabel.rectTransform.anchorMin = Vector2.zero;
            messageLabel.rectTransform.anchorMax = Vector2.one;
            // The message spans the card between 72 above the bottom and 64 below the top, inset
            // 16 on the sides. On the 200-high card that leaves a 64-high, 388-wide text area
            // sitting above the actions row, whose top is at 16 + 36 = 52.
            messageLabel.rectTransform.offsetMin = new Vector2(16f, 72f);
            messageLabel.rectTransform.offsetMax = new Vector2(-16f, -64f);

            GameObject actionsObject = CreateUiObject("Actions", card, typeof(HorizontalLayoutGroup));
            RectTransform actions = actionsObject.GetComponent<RectTransform>();
            actions.anchorMin = new Vector2(0f, 0f);
            actions.anchorMax = new Vector2(1f, 0f);
            actions.pivot = new Vector2(0.5f, 0f);
            actions.anchoredPosition = new Vector2(0f, 16f);
            // A bottom-anchored row 36 high, lifted 16 from the bottom edge and 16 in from each
            // side.
            actions.sizeDelta = new Vector2(-32f, 36f);
            HorizontalLayoutGroup horizontal = actionsObject.GetComponent<HorizontalLayoutGroup>();
            horizontal.spacing = 10f;
            horizontal.childAlignment = TextAnchor.MiddleRight;
            horizontal.childControlWidth = true;
            horizontal.childControlHeight = true;
            // With force-expand off and right alignment, the buttons keep their own widths and
            // gather at the right end of the row.
            horizontal.childForceExpandWidth = false;
            horizontal.childForceExpandHeight = false;

            // Cancel is created before confirm, so in the horizontal layout cancel sits to the
            // left and confirm ends up rightmost.
            IxdeZaUiButtonHandle cancel = CreateButton(actions, "CancelButton", cancelLabel ?? "Hủy");
            IxdeZaUiButtonHandle confirm = CreateButton(actions, "ConfirmButton", confirmLabel ?? "Xác nhận");

            return new IxdeZaUiModalHandle(root, titleLabel, messageLabel, confirm, cancel,
                onConfirm, onCancel);
        }

        /// <summary>
        /// The tag text is optional: when it is null or empty no tag label is made and the handle
        /// receives null for it.
        /// </summary>
        public static IxdeZaUiToastHandle CreateToast(Transform parent, string name = "Toast", string tag = null)
        {
            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "Toast" : name, parent,
                typeof(Image), typeof(Outline), typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(420f, 48f);
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            layout.minHeight = 44f;
            layout.preferredHeight = 48f;

            Image background = rootObject.GetComponent<Image>();
            background.color = IxdeZaUiTheme.ToastInfoBackground;
            // The toast does not catch pointer input, so clicks reach whatever lies beneath it.
            background.raycastTarget = false;
            Outline border = rootObject.GetComponent<Outline>();
            border.effectColor = IxdeZaUiTheme.HudBorderBright;
            border.effectDistance = new Vector2(1.5f, -1.5f);
            Text message = CreateText(root, "Message", string.Empty, 18, TextAnchor.MiddleLeft,
                IxdeZaUiTheme.TextPrimary, true);
            // Stretch sets full anchors here, but the offsets it writes are replaced once the tag
            // width is known.
            Stretch(message.rectTransform, 10f);

            Image accent = CreateAccent(root);
            // textStart begins at 14, which leaves room beyond the 5-wide accent strip on the left
            // edge.
            float textStart = 14f;
            Text tagLabel = null;
            if (!string.IsNullOrEmpty(tag))
            {
                tagLabel = CreateText(root, "Tag", tag, 17, TextAnchor.MiddleLeft,
                    IxdeZaUiTheme.Gold, false);
                tagLabel.font = IxdeZaUiTheme.LoadHeadingFont();
                // The tag width is its preferred text width rounded up. With a preferred width of
                // 37.2 the tag gets 38, sits at x = 14, and textStart becomes 14 + 38 + 10 = 62.
                float tagWidth = Mathf.Ceil(tagLabel.preferredWidth);
                RectTransform tagRect = tagLabel.rectTransform;
                tagRect.anchorMin = Vector2.zero;
                // Anchors on the left edge at full height with sizeDelta height 0 make the tag as
                // tall as the toast and exactly tagWidth wide.
                tagRect.anchorMax = new Vector2(0f, 1f);
                tagRect.pivot = new Vector2(0f, 0.5f);
                tagRect.anchoredPosition = new Vector2(textStart, 0f);
                tagRect.sizeDelta = new Vector2(tagWidth, 0f);
                textStart += tagWidth + 10f;
            }
            // The message starts at textStart (14 with no tag, or past the tag plus a 10 gap) and
            // keeps 10 on the right and 4 on the top and bottom.
            message.rectTransform.offsetMin = new Vector2(textStart, 4f);
            message.rectTransform.offsetMax = new Vector2(-10f, -4f);
            return new IxdeZaUiToastHandle(root, background, border, accent, tagLabel, message);
        }

        /// <summary>
        /// A null fillColor falls back to the theme fill color, and the resolved color also goes to
        /// the handle.
        /// </summary>
        public static IxdeZaUiProgressHandle CreateProgress(Transform parent, string name = "Progress",
            Color? fillColor = null)
        {
            Color fill = fillColor ?? IxdeZaUiTheme.ProgressFill;
            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "Progress" : name, parent,
                typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(420f, 44f);
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            layout.minHeight = 44f;
            layout.preferredHeight = 44f;

            Text detail = CreateText(root, "Detail", string.Empty, 16, TextAnchor.MiddleLeft,
                IxdeZaUiTheme.TextSecondary, false);
            // Detail and Value share the same 22-high strip along the top edge and differ only in
            // alignment, with detail on the left and the value on the right.
            detail.rectTransform.anchorMin = new Vector2(0f, 1f);
            detail.rectTransform.anchorMax = new Vector2(1f, 1f);
            detail.rectTransform.pivot = new Vector2(0.5f, 1f);
            detail.rectTransform.anchoredPosition = Vector2.zero;
            detail.rectTransform.sizeDelta = new Vector2(0f, 22f);
            Text value = CreateText(root, "Value", string.Empty, 17, TextAnchor.MiddleRight,
                IxdeZaUiTheme.TextPrimary, false);
            value.font = IxdeZaUiTheme.LoadNumberFont();
            value.rectTransform.anchorMin = new Vector2(0f, 1f);
            value.rectTransform.anchorMax = new Vector2(1f, 1f);
            value.rectTransform.pivot = new Vector2(0.5f, 1f);
            value.rectTransform.anchoredPosition = Vector2.zero;
            value.rectTransform.sizeDelta = new Vector2(0f, 22f);

            GameObject trackObject = CreateUiObject("Track", root, typeof(Image), typeof(Outline));
            RectTransform track = trackObject.GetComponent<RectTransform>();
            // The track is a 14-high bar along the bottom edge, which leaves 8 free between it and
            // the 22-high text strip in the 44-high root.
            track.anchorMin = new Vector2(0f, 0f);
            track.anchorMax = new Vector2(1f, 0f);
            track.pivot = new Vector2(0.5f, 0f);
            track.anchoredPosition = Vector2.zero;
            track.sizeDelta = new Vector2(0f, 14f);
            Image trackImage = trackObject.GetComponent<Image>();
            trackImage.color = IxdeZaUiTheme.ProgressTrack;
            trackImage.raycastTarget = false;
            Outline trackBorder = trackObject.GetComponent<Outline>();
            trackBorder.effectColor = IxdeZaUiTheme.StatTrackBorder;
            trackBorder.effectDistance = new Vector2(1.5f, -1.5f);

            GameObject fillObject = CreateUiObject("Fill", track, typeof(Image));
            RectTransform fillRect = fillObject.GetComponent<RectTransform>();
            // Both horizontal anchors are at 0 and all offsets are zero, so as created the fill
            // has zero width and only its height follows the track.
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            Image fillImage = fillObject.GetComponent<Image>();
            fillImage.color = fill;
            fillImage.raycastTarget = false;
            return new IxdeZaUiProgressHandle(root, fillRect, fillImage, detail, value, fill);
        }

        /// <summary>
        /// Lays out a fixed banner with a title row, wrapped detail text, a retry button on the
        /// right and an accent strip on the left edge; the retry button carries no click action
        /// here.
        /// </summary>
        public static IxdeZaUiStateBannerHandle CreateStateBanner(Transform parent, string name = "StateBanner")
        {
            GameObject rootObject = CreateUiObject(string.IsNullOrEmpty(name) ? "StateBanner" : name, parent,
                typeof(Image), typeof(Outline), typeof(LayoutElement));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.sizeDelta = new Vector2(520f, 92f);
            LayoutElement layout = rootObject.GetComponent<LayoutElement>();
            layout.minHeight = 88f;
            layout.preferredHeight = 92f;
            Image background = rootObject.GetComponent<Image>();
            background.color = IxdeZaUiTheme.SurfaceRaised;
            Outline border = rootObject.GetComponent<Outline>();
            border.effectColor = IxdeZaUiTheme.HudBorder;
            border.effectDistance = new Vector2(1.5f, -1.5f);
            Text title = CreateText(root, "Title", string.Empty, 20, TextAnchor.MiddleLeft,
                IxdeZaUiTheme.TextPrimary, false);
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0f, 1f);
            title.rectTransform.anchoredPosition = new Vector2(12f, -8f);
            // Starting at x = 12 with width parent minus 172, the title stops 160 short of the
            // right edge, clear of the retry area.
            title.rectTransform.sizeDelta = new Vector2(-172f, 28f);
            Text detail = CreateText(root, "Detail", string.Empty, 16, TextAnchor.UpperLeft,
                IxdeZaUiTheme.TextSecondary, true);
            detail.rectTransform.anchorMin = Vector2.zero;
            detail.rectTransform.anchorMax = Vector2.one;
            detail.rectTransform.offsetMin = new Vector2(12f, 8f);
            // The detail area begins 38 below the top, just under the title strip that ends at 8 +
            // 28 = 36, and stops 164 from the right.
            detail.rectTransform.offsetMax = new Vector2(-164f, -38f);
            IxdeZaUiButtonHandle retry = CreateButton(root, "RetryButton", "Thử lại");
            retry.Root.anchorMin = new Vector2(1f, 0.5f);
            retry.Root.anchorMax = new Vector2(1f, 0.5f);
            retry.Root.pivot = new Vector2(1f, 0.5f);
            // The button is pinned to the right-center, 12 in from the edge, and its 136 width
            // means it takes the rightmost 148 units, inside the 160 and 164 margins left by the
            // title and detail.
            retry.Root.anchoredPosition = new Vector2(-12f, 0f);
            retry.Root.sizeDelta = new Vector2(136f, 36f);
            title.font = IxdeZaUiTheme.LoadHeadingFont();
            // The accent is created last, so as the last sibling it draws over the other children
            // along the left edge.
            Image accent = CreateAccent(root);
            return new IxdeZaUiStateBannerHandle(root, background, border, accent, title, detail, retry);
        }

        /// <summary>
        /// Sliced mode keeps the plate sprite's borders unscaled when the widget is resized.
        /// </summary>
        private static void UsePlate(Image image)
        {
            image.sprite = IxdeZaUiSprites.Plate;
            image.type = Image.Type.Sliced;
        }

        /// <summary>
        /// Shared by the tab indicators, accents and corners; the image is made non-raycasting so
        /// decorations never take clicks from the controls they sit on.
        /// </summary>
        private static Image CreateImage(Transform parent, string name, Color color)
        {
            GameObject gameObject = CreateUiObject(name, parent, typeof(Image));
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static Image CreateAccent(Transform parent)
        {
            Image accent = CreateImage(parent, "Accent", IxdeZaUiTheme.SystemBorder);
            RectTransform rect = accent.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            // A 5-wide strip anchored to the full height of the left edge.
            rect.sizeDelta = new Vector2(5f, 0f);
            return accent;
        }

        /// <summary>
        /// Places a 16x16 bracket in the corner named by anchor, rotated by angle degrees about its
        /// center.
        /// </summary>
        private static void CreateCorner(Transform parent, string name, Vector2 anchor, float angle)
        {
            Image corner = CreateImage(parent, name, IxdeZaUiTheme.SystemBracket);
            corner.sprite = IxdeZaUiSprites.Bracket;
            RectTransform rect = corner.rectTransform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // Pushing the centered pivot 8 inward from the anchor on each axis lays the 16x16
            // image exactly inside the corner: anchor (0, 1) gives (8, -8), anchor (1, 0) gives
            // (-8, 8).
            rect.anchoredPosition = new Vector2(anchor.x < 0.5f ? 8f : -8f, anchor.y < 0.5f ? 8f : -8f);
            rect.sizeDelta = new Vector2(16f, 16f);
            rect.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        /// <summary>
        /// RectTransform is put in front of the requested component types so the object is a UI
        /// object from construction, and the other components are added in the order they were
        /// passed.
        /// </summary>
        private static GameObject CreateUiObject(string name, Transform parent, params Type[] components)
        {
            Type[] all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            Array.Copy(components, 0, all, 1, components.Length);
            GameObject gameObject = new GameObject(name, all);
            // With no parent the object stays at the scene root on the default layer. Otherwise it
            // takes the parent's layer, and SetParent with false keeps local values, so the
            // anchors and sizes set afterward are relative to the parent.
            if (parent != null)
            {
                gameObject.layer = parent.gameObject.layer;
                gameObject.transform.SetParent(parent, false);
            }
            return gameObject;
        }

        /// <summary>
        /// Every label gets the body font; callers that need the heading or number font replace it
        /// after this returns.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string value, int fontSize,
            TextAnchor alignment, Color color, bool wrapHorizontal)
        {
            GameObject gameObject = CreateUiObject(name, parent, typeof(Text));
            Text text = gameObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = alignment;
            // Rich text is off, so any markup in the value is shown as literal characters.
            text.supportRichText = false;
            text.raycastTarget = false;
            // When wrapHorizontal is false, long text runs past the rect instead of wrapping;
            // vertical overflow is always allowed, so text is never cut off at the bottom.
            text.horizontalOverflow = wrapHorizontal ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = value ?? string.Empty;
            return text;
        }

        /// <summary>
        /// Fills the parent with an equal inset on all four sides: padding 6 on a 120x36 parent
        /// gives 108x24, and a negative padding makes the rect larger than its parent.
        /// </summary>
        private static void Stretch(RectTransform rect, float padding)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }
    }
}
