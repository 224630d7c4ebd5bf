using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// Small builders that the station, bench and container windows share: objects placed by their
    /// top-left corner in the parent, themed texts, icons, buttons and a vertical scroll list.
    /// </summary>
    public static class IxdeZaStationUi
    {
        /// <summary>A UI object with a RectTransform and the given components, on its parent's layer.</summary>
        public static GameObject Object(string name, Transform parent, params Type[] components)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            foreach (Type component in components)
            {
                if (gameObject.GetComponent(component) == null) gameObject.AddComponent(component);
            }

            if (parent != null)
            {
                gameObject.layer = parent.gameObject.layer;
                gameObject.transform.SetParent(parent, false);
            }

            return gameObject;
        }

        /// <summary>Places a rect by its top-left corner, x to the right and y downward from the parent's top-left.</summary>
        public static void Rect(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        public static Text Text(Transform parent, string name, int size, float x, float y, float width, float height)
        {
            var text = Object(name, parent, typeof(Text)).GetComponent<Text>();
            Rect(text.rectTransform, x, y, width, height);
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>A square item icon; clear until a texture is set.</summary>
        public static RawImage Icon(Transform parent, string name, float x, float y, float size)
        {
            var icon = Object(name, parent, typeof(RawImage)).GetComponent<RawImage>();
            Rect(icon.rectTransform, x, y, size, size);
            icon.color = Color.clear;
            icon.raycastTarget = false;
            return icon;
        }

        /// <summary>A plate button; a null label leaves it without a label text.</summary>
        public static Button Button(Transform parent, string name, string label, int size,
            float x, float y, float width, float height, Action onClick)
        {
            var buttonObject = Object(name, parent, typeof(Image), typeof(Button));
            Rect((RectTransform)buttonObject.transform, x, y, width, height);
            var image = buttonObject.GetComponent<Image>();
            image.color = IxdeZaUiTheme.SurfaceRaised;
            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            if (label != null)
            {
                var text = Text(buttonObject.transform, "Label", size, 0f, 0f, width, height);
                text.alignment = TextAnchor.MiddleCenter;
                text.text = label;
            }

            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>A vertical scroll list whose content rows are placed by <see cref="Rect"/>.</summary>
        public static ScrollRect Scroll(Transform parent, string name, float width)
        {
            var scrollObject = Object(name, parent, typeof(Image), typeof(ScrollRect));
            Rect((RectTransform)scrollObject.transform, 0f, 0f, width, 0f);
            scrollObject.GetComponent<Image>().color = Color.clear;
            var viewport = Object("Viewport", scrollObject.transform, typeof(Image), typeof(Mask));
            var viewportRect = (RectTransform)viewport.transform;
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = viewportRect.offsetMax = Vector2.zero;
            viewport.GetComponent<Mask>().showMaskGraphic = false;
            var content = (RectTransform)Object("Content", viewport.transform).transform;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var scroll = scrollObject.GetComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return scroll;
        }
    }
}
