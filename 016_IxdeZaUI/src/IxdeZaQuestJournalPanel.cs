/*
 * Builds a centred quest notebook from IxdeZaQuestUiEntry values, with its fixed labels in English
 * or Vietnamese as chosen by a flag. Each Bind stores the entries and the tracked id, disposes the
 * old buttons and destroys the old content. It then adds a heading, an empty hint when there are
 * no entries, one block of text and buttons per entry, and a Close button. Tracking and closing
 * are only raised as events. The tracked marker shown changes only when the caller binds again
 * with a new id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    /// <summary>
    /// The quest notebook window: one card a quest with its steps, rewards and action, a Track
    /// button for each open quest and a Close button. Rebuilt whole on every Bind.
    /// </summary>
    public sealed class IxdeZaQuestJournalPanel : MonoBehaviour
    {
        /// <summary>
        /// Handles of the buttons in the current build; Clear disposes them before their content
        /// object is destroyed.
        /// </summary>
        private readonly List<IxdeZaUiButtonHandle> _buttons = new List<IxdeZaUiButtonHandle>();
        private RectTransform _content;

        public event Action CloseRequested;
        public event Action<string> TrackRequested;

        /// <summary>The quests last bound, in the order shown.</summary>
        public IReadOnlyList<IxdeZaQuestUiEntry> Entries { get; private set; } = Array.Empty<IxdeZaQuestUiEntry>();
        public string TrackedId { get; private set; }

        /// <summary>Heading colour of each quest kind; story quests are gold.</summary>
        public static Color KindColor(IxdeZaQuestKind kind)
        {
            switch (kind)
            {
                case IxdeZaQuestKind.Story: return IxdeZaUiTheme.Gold;
                case IxdeZaQuestKind.Commission: return new Color32(95, 200, 255, 255);
                default: return new Color32(140, 226, 96, 255);
            }
        }

        public void Bind(List<IxdeZaQuestUiEntry> entries, string trackedId, bool vietnamese, string emptyHint)
        {
            // Holds the caller's list itself, not a copy; a null list becomes a new empty one.
            Entries = entries ?? new List<IxdeZaQuestUiEntry>();
            // Matched with ==, so when trackedId is null any entry with a null Id shows as tracked
            // and gets no Track button.
            TrackedId = trackedId;
            Clear();
            AddText(vietnamese ? "Sổ nhiệm vụ" : "Quest notebook", 20, FontStyle.Bold);
            if (Entries.Count == 0)
            {
                // emptyHint replaces the built-in text only when it is not null; an empty string
                // shows an empty line.
                AddText(emptyHint ?? (vietnamese ? "Chưa có nhiệm vụ nào." : "No quest yet."), 14, FontStyle.Normal);
            }

            foreach (var entry in Entries)
            {
                var heading = new System.Text.StringBuilder();
                // ◆ marks the tracked quest and ◇ the rest; a tracked, finished quest in English
                // reads "◆ Title (done)".
                heading.Append(entry.Id == trackedId ? "◆ " : "◇ ").Append(entry.Title);
                if (entry.Completed) heading.Append(vietnamese ? " (xong)" : " (done)");
                // The heading colour from KindColor overrides the primary colour that AddText set.
                AddText(heading.ToString(), 16, FontStyle.Bold).color = KindColor(entry.Kind);
                if (!string.IsNullOrEmpty(entry.Summary)) AddText(entry.Summary, 13, FontStyle.Normal);
                foreach (var step in entry.Steps)
                {
                    // A finished step is prefixed with a tick, an open one with a bullet.
                    AddText((step.Done ? "✓ " : "• ") + step.Text, 13, FontStyle.Normal);
                }

                if (!string.IsNullOrEmpty(entry.Detail)) AddText(entry.Detail, 13, FontStyle.Italic);
                // Rewards are joined with ", " using each item's text; a null or empty list adds
                // no line.
                if (entry.Rewards != null && entry.Rewards.Count > 0)
                {
                    AddText((vietnamese ? "Phần thưởng: " : "Rewards: ") + string.Join(", ", entry.Rewards), 13, FontStyle.Normal);
                }

                // A Track button is offered only for an open quest that is not already the tracked
                // one.
                if (!entry.Completed && entry.Id != trackedId)
                {
                    // Copied so each lambda raises its own entry's id.
                    string id = entry.Id;
                    AddButton((vietnamese ? "Theo dõi: " : "Track: ") + entry.Title, () => TrackRequested?.Invoke(id), true);
                }

                // The entry's own button needs both a label and a delegate; ActionEnabled picks
                // the Normal or Disabled state.
                if (!string.IsNullOrEmpty(entry.ActionLabel) && entry.Action != null)
                {
                    AddButton(entry.ActionLabel, entry.Action, entry.ActionEnabled);
                }
            }

            AddButton(vietnamese ? "Đóng" : "Close", () => CloseRequested?.Invoke(), true);
        }

        private void Clear()
        {
            foreach (var button in _buttons) button.Dispose();
            _buttons.Clear();
            if (_content != null) DestroyImmediate(_content.gameObject);
            var contentObject = new GameObject("Quest Journal Content", typeof(RectTransform), typeof(VerticalLayoutGroup));
            contentObject.transform.SetParent(transform, false);
            _content = (RectTransform)contentObject.transform;
            // Centre-anchored at a fixed 640 by 560, and nothing in this class changes that size.
            _content.anchorMin = new Vector2(0.5f, 0.5f);
            _content.anchorMax = new Vector2(0.5f, 0.5f);
            _content.sizeDelta = new Vector2(640f, 560f);
        }

        private Text AddText(string value, int size, FontStyle style)
        {
            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(_content, false);
            var text = textObject.GetComponent<Text>();
            text.font = IxdeZaUiTheme.LoadBodyFont();
            text.fontSize = size;
            text.fontStyle = style;
            text.color = IxdeZaUiTheme.TextPrimary;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.text = value;
            return text;
        }

        private void AddButton(string label, Action onClick, bool enabled)
        {
            var button = IxdeZaUiComponents.CreateButton(_content, "Button", label, onClick);
            button.SetState(enabled ? IxdeZaUiVisualState.Normal : IxdeZaUiVisualState.Disabled);
            _buttons.Add(button);
        }
    }
}
