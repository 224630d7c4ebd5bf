/*
 * Holds one immutable dialogue choice: its label, kind, and the action to run when picked, with
 * the label validated at construction.
 */
using System;

namespace IxdeZa.UI
{
    /// <summary>
    /// default(IxdeZaDialogueChoice) skips this constructor, leaving Label null.
    /// </summary>
    public readonly struct IxdeZaDialogueChoice
    {
        public IxdeZaDialogueChoice(
            string label,
            IxdeZaDialogueChoiceKind kind,
            Action choose)
        {
            // Null, empty and whitespace-only labels all throw; kind and choose go unchecked, so
            // Choose may be null.
            if (string.IsNullOrWhiteSpace(label))
            {
                throw new ArgumentException("A choice needs a label.", nameof(label));
            }

            Label = label;
            Kind = kind;
            Choose = choose;
        }

        public string Label { get; }
        public IxdeZaDialogueChoiceKind Kind { get; }
        public Action Choose { get; }
    }
}
