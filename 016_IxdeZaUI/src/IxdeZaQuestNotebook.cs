/*
 * Immutable view data for a quest notebook card and its checklist lines. The constructor turns
 * missing optional values into empty strings or empty lists, so later reads need no null checks.
 * CurrentStep picks the first unfinished step. AppendSignature writes every shown field into a
 * shared StringBuilder as one line, so matching content gives matching text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxdeZa.UI
{
    // One checklist line inside a quest card.
    public readonly struct IxdeZaQuestStepUi
    {
        public IxdeZaQuestStepUi(string text, bool done)
        {
            // A null text becomes empty, so display and signature never see null.
            Text = text ?? string.Empty;
            Done = done;
        }

        public string Text { get; }
        public bool Done { get; }
    }

    // One row of the quest notebook — a card.
    public sealed class IxdeZaQuestUiEntry
    {
        public IxdeZaQuestUiEntry(string id, IxdeZaQuestKind kind, string title,
            string summary = null,
            IReadOnlyList<IxdeZaQuestStepUi> steps = null,
            string chapter = null, string detail = null,
            IReadOnlyList<string> rewards = null, bool completed = false,
            string actionLabel = null, Action action = null, bool actionEnabled = true)
        {
            // The id is required: null or empty throws ArgumentException.
            Id = !string.IsNullOrEmpty(id)
                ? id
                : throw new ArgumentException("A quest needs an id.", nameof(id));
            Kind = kind;
            // With no title, the id is shown instead; title null and id "q1" gives Title "q1".
            Title = title ?? id;
            Summary = summary ?? string.Empty;
            // Missing steps or rewards become empty arrays, which lets CurrentStep and
            // AppendSignature loop directly.
            Steps = steps ?? Array.Empty<IxdeZaQuestStepUi>();
            Chapter = chapter ?? string.Empty;
            Detail = detail ?? string.Empty;
            Rewards = rewards ?? Array.Empty<string>();
            Completed = completed;
            // The label and action are kept as given, null included.
            ActionLabel = actionLabel;
            Action = action;
            ActionEnabled = actionEnabled;
        }

        public string Id { get; }
        public IxdeZaQuestKind Kind { get; }
        public string Chapter { get; }
        public string Title { get; }
        public string Summary { get; }
        public IReadOnlyList<IxdeZaQuestStepUi> Steps { get; }
        public string Detail { get; }
        public IReadOnlyList<string> Rewards { get; }
        public bool Completed { get; }
        public string ActionLabel { get; }
        public Action Action { get; }
        public bool ActionEnabled { get; }

        // First step that is not done yet — the quest's current line.
        public string CurrentStep
        {
            get
            {
                // Steps are scanned in list order; with done, open, open, the second step's text
                // is returned.
                for (var i = 0; i < Steps.Count; i++)
                {
                    if (!Steps[i].Done)
                        return Steps[i].Text;
                }
                // There is no current line when no steps exist or all are done.
                return null;
            }
        }

        internal void AppendSignature(StringBuilder signature)
        {
            // Fields are joined by '|', with Kind written as its number. A null label appends
            // nothing, and the Action delegate is not written.
            signature.Append(Id).Append('|').Append((int)Kind).Append('|').Append(Chapter)
                .Append('|').Append(Title).Append('|').Append(Summary).Append('|')
                .Append(Detail).Append('|').Append(Completed)
                .Append('|').Append(ActionLabel).Append('|').Append(ActionEnabled);
            foreach (var step in Steps)
                signature.Append('|').Append(step.Done ? '1' : '0').Append(step.Text);
            foreach (var reward in Rewards)
                signature.Append('|').Append(reward);
            // The newline closes this entry, so several entries can share one builder.
            signature.Append('\n');
        }
    }
}
