/*
 * Validated, immutable snapshots for the player UI to display: a localized message, a bounded
 * resource bar, an active status effect and the current target. Each constructor throws on input
 * it cannot display, so every constructed value holds valid keys and in-range numbers. The static
 * None members are default instances, which skip those checks.
 */
using System;
using IxdeZa.Core.Content;

namespace IxdeZa.UI
{
    /// <summary>
    /// Small safe-to-display UI notification. Payload text must resolve from a
    /// localization catalog; transport/storage failures do not appear here.
    /// </summary>
    public readonly struct IxdeZaUiMessage
    {
        public IxdeZaUiMessage(
            ContentKey key,
            IxdeZaUiMessageSeverity severity)
        {
            // Any constructed message therefore has HasValue true; only a default instance such as
            // None bypasses this check.
            if (!key.IsValid)
            {
                throw new ArgumentException(
                    "UI message key must be valid.",
                    nameof(key));
            }

            if (!Enum.IsDefined(typeof(IxdeZaUiMessageSeverity), severity))
            {
                throw new ArgumentOutOfRangeException(nameof(severity));
            }

            Key = key;
            Severity = severity;
        }

        public ContentKey Key { get; }
        public IxdeZaUiMessageSeverity Severity { get; }
        public bool HasValue => Key.IsValid;

        public static IxdeZaUiMessage None => default;
    }

    public readonly struct IxdeZaResourceUiSnapshot
    {
        public IxdeZaResourceUiSnapshot(int current, int maximum)
        {
            // Maximum must be positive and Current must lie in 0..Maximum inclusive, so Normalized
            // of a constructed snapshot lies in 0..1.
            if (maximum <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }

            if (current < 0 || current > maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(current));
            }

            Current = current;
            Maximum = maximum;
        }

        public int Current { get; }
        public int Maximum { get; }
        /// <summary>
        /// For example, 30 of 120 gives 0.25. A default instance has Maximum 0 and yields 0 instead
        /// of dividing by zero.
        /// </summary>
        public float Normalized => Maximum <= 0 ? 0f : Current / (float)Maximum;
    }

    public readonly struct IxdeZaStatusUiSnapshot
    {
        public IxdeZaStatusUiSnapshot(
            ContentKey nameKey,
            uint remainingSeconds,
            byte stacks)
        {
            if (!nameKey.IsValid)
            {
                throw new ArgumentException(
                    "Status name key must be valid.",
                    nameof(nameKey));
            }

            // A status with no remaining time or no stacks is rejected, so expired or empty
            // effects cannot be constructed.
            if (remainingSeconds == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(remainingSeconds));
            }

            if (stacks == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(stacks));
            }

            NameKey = nameKey;
            RemainingSeconds = remainingSeconds;
            Stacks = stacks;
        }

        public ContentKey NameKey { get; }
        public uint RemainingSeconds { get; }
        public byte Stacks { get; }
    }

    public readonly struct IxdeZaTargetUiSnapshot
    {
        public IxdeZaTargetUiSnapshot(
            ContentKey nameKey,
            ContentKey promptKey,
            bool actionable,
            IxdeZaTargetPrimaryActionKind primaryAction =
                IxdeZaTargetPrimaryActionKind.Creature)
        {
            if (!nameKey.IsValid)
            {
                throw new ArgumentException(
                    "Target name key must be valid.",
                    nameof(nameKey));
            }

            if (!promptKey.IsValid)
            {
                throw new ArgumentException(
                    "Target prompt key must be valid.",
                    nameof(promptKey));
            }

            NameKey = nameKey;
            PromptKey = promptKey;
            Actionable = actionable;
            PrimaryAction = primaryAction;
            // This constructor carries no free text; name and prompt come only from the keys.
            DisplayName = null;
            PromptText = null;
        }

        /// <summary>
        /// Adds catalog-resolved text for content that deliberately has no
        /// portable target-name localization key, such as a Building's exact
        /// authored display name. Callers must not supply proof text,
        /// coordinates, internal identifiers, or content-file paths.
        /// </summary>
        public IxdeZaTargetUiSnapshot(
            ContentKey nameKey,
            ContentKey promptKey,
            bool actionable,
            IxdeZaTargetPrimaryActionKind primaryAction,
            string displayName,
            string promptText)
            : this(nameKey, promptKey, actionable, primaryAction)
        {
            // Whitespace-only text is stored as null, as in the key-only constructor, so null
            // consistently means no free text was supplied.
            DisplayName = string.IsNullOrWhiteSpace(displayName)
                ? null
                : displayName;

            PromptText = string.IsNullOrWhiteSpace(promptText)
                ? null
                : promptText;
        }

        public ContentKey NameKey { get; }
        public ContentKey PromptKey { get; }
        public bool Actionable { get; }
        public IxdeZaTargetPrimaryActionKind PrimaryAction { get; }
        public string DisplayName { get; }
        public string PromptText { get; }
        /// <summary>
        /// Every constructed target has a valid name key, so HasTarget is true for it; the
        /// onboarding selector uses this to choose between the ability and monster hints.
        /// </summary>
        public bool HasTarget => NameKey.IsValid;

        public static IxdeZaTargetUiSnapshot None => default;
    }
}
