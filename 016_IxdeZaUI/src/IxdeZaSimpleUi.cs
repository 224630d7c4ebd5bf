/*
 * Value types and a selector the offline menu uses to describe worlds. IxdeZaOfflineWorldRequest
 * validates and normalizes one world action. A create request carries a new name and an optional
 * character name; every other action carries a saved slot. IxdeZaWorldEntry describes a listed
 * saved world under the same 48-character name limit. IxdeZaOnboardingGuide maps the snapshot's
 * current objective step to the key of a hint to display.
 */
using System;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.UI
{
    /// <summary>
    /// Immutable intent for one explicitly requested offline World Pack
    /// action. The synchronous driver must own application shutdown and
    /// repository IO before applying the chosen action.
    /// </summary>
    public readonly struct IxdeZaOfflineWorldRequest
    {
        /// <summary>
        /// Both limits count UTF-16 characters after trimming. World names over the limit are
        /// rejected, while character names are cut to fit.
        /// </summary>
        public const int MaximumWorldNameLength = 48;
        public const int MaximumCharacterNameLength = 24;

        /// <summary>
        /// Parameters after pack default to an infinite Sandbox world with no preset, so a load
        /// request need only pass the action, a null or blank name, the slot and the pack.
        /// </summary>
        public IxdeZaOfflineWorldRequest(
            IxdeZaOfflineWorldAction action,
            string worldName,
            string worldSlot,
            IxdeZaBuiltInPack pack,
            Core.Kernel.WorldGameplayMode mode = Core.Kernel.WorldGameplayMode.Sandbox,
            bool infinite = true,
            ContentKey? presetKey = null,
            string characterName = null)
        {
            if (!Enum.IsDefined(typeof(IxdeZaOfflineWorldAction), action))
            {
                throw new ArgumentOutOfRangeException(nameof(action));
            }

            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack))
            {
                throw new ArgumentOutOfRangeException(nameof(pack));
            }

            // Only Sandbox and Adventure are accepted here; any other mode value throws.
            if (mode != Core.Kernel.WorldGameplayMode.Sandbox &&
                mode != Core.Kernel.WorldGameplayMode.Adventure)
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }

            // Blank or null inputs become empty strings before the checks below, so a
            // whitespace-only value counts as absent.
            string normalizedName = Normalize(worldName);
            string normalizedSlot = Normalize(worldSlot);

            // CreateNew needs a name of 1 to 48 characters and no slot; every other action needs a
            // slot and no name, so a request never carries both.
            if (action == IxdeZaOfflineWorldAction.CreateNew)
            {
                if (normalizedName.Length == 0)
                {
                    throw new ArgumentException(
                        "A new world name is required.",
                        nameof(worldName));
                }

                if (normalizedName.Length > MaximumWorldNameLength)
                {
                    throw new ArgumentException(
                        $"A world name cannot exceed {MaximumWorldNameLength} characters.",
                        nameof(worldName));
                }

                if (normalizedSlot.Length != 0)
                {
                    throw new ArgumentException(
                        "A new world request cannot include a saved-world slot.",
                        nameof(worldSlot));
                }
            }
            else
            {
                if (normalizedSlot.Length == 0)
                {
                    throw new ArgumentException(
                        "A saved-world slot is required.",
                        nameof(worldSlot));
                }

                if (normalizedName.Length != 0)
                {
                    throw new ArgumentException(
                        "A load request cannot include a new world name.",
                        nameof(worldName));
                }
            }

            Action = action;
            WorldName = normalizedName;
            WorldSlot = normalizedSlot;
            Pack = pack;
            Mode = mode;
            Infinite = infinite;
            PresetKey = presetKey;
            // A character name is kept only for CreateNew; other actions always store an empty
            // string, whatever was passed.
            CharacterName = action == IxdeZaOfflineWorldAction.CreateNew
                ? NormalizeCharacterName(characterName)
                : string.Empty;
        }

        /// <summary>
        /// Removes control characters, trims, then cuts to 24 characters and trims the cut end. For
        /// example, "  Ana\tBel " becomes "AnaBel", and a 30-character name whose 24th character is
        /// a space ends up 23 characters long.
        /// </summary>
        public static string NormalizeCharacterName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(value.Length);

            foreach (char character in value)
            {
                if (!char.IsControl(character))
                {
                    builder.Append(character);
                }
            }

            string name = builder.ToString().Trim();

            // Truncation happens after trimming, so the limit applies to the visible content
            // rather than to surrounding spaces.
            if (name.Length > MaximumCharacterNameLength)
            {
                return name.Substring(0, MaximumCharacterNameLength).TrimEnd();
            }

            return name;
        }

        public IxdeZaOfflineWorldAction Action { get; }
        public string WorldName { get; }
        public string WorldSlot { get; }
        public IxdeZaBuiltInPack Pack { get; }
        public Core.Kernel.WorldGameplayMode Mode { get; }
        public bool Infinite { get; }
        public ContentKey? PresetKey { get; }
        public string CharacterName { get; }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim();
        }
    }

    /// <summary>
    /// Read-only metadata for one locally ingested World Pack. A false
    /// CanLoad represents a non-fatal indexing or ingestion problem.
    /// </summary>
    public sealed class IxdeZaWorldEntry
    {
        public IxdeZaWorldEntry(
            string worldSlot,
            string displayName,
            IxdeZaBuiltInPack pack,
            bool canLoad,
            string statusMessage = null,
            Core.Kernel.WorldGameplayMode mode = Core.Kernel.WorldGameplayMode.Sandbox)
        {
            // Unlike the request, an entry always requires both a slot and a display name. Both
            // are stored trimmed, and the trimmed name must fit the 48-character world limit.
            if (string.IsNullOrWhiteSpace(worldSlot))
            {
                throw new ArgumentException(
                    "A saved-world slot is required.",
                    nameof(worldSlot));
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException(
                    "A world display name is required.",
                    nameof(displayName));
            }

            if (!Enum.IsDefined(typeof(IxdeZaBuiltInPack), pack))
            {
                throw new ArgumentOutOfRangeException(nameof(pack));
            }

            if (mode != Core.Kernel.WorldGameplayMode.Sandbox &&
                mode != Core.Kernel.WorldGameplayMode.Adventure)
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
            string normalizedName = displayName.Trim();

            if (normalizedName.Length >
                IxdeZaOfflineWorldRequest.MaximumWorldNameLength)
            {
                throw new ArgumentException(
                    $"A world display name cannot exceed {IxdeZaOfflineWorldRequest.MaximumWorldNameLength} characters.",
                    nameof(displayName));
            }

            WorldSlot = worldSlot.Trim();
            DisplayName = normalizedName;
            Pack = pack;
            Mode = mode;
            CanLoad = canLoad;
            // A missing status message becomes an empty string, so StatusMessage is never null.
            StatusMessage = string.IsNullOrWhiteSpace(statusMessage)
                ? string.Empty
                : statusMessage.Trim();
        }

        public string WorldSlot { get; }
        public string DisplayName { get; }
        public IxdeZaBuiltInPack Pack { get; }
        public Core.Kernel.WorldGameplayMode Mode { get; }
        public bool CanLoad { get; }
        public string StatusMessage { get; }
    }

    /// <summary>
    /// Contextual, not required, onboarding hints. Final copy belongs to a
    /// localization catalog keyed by this recommendation; the UI must not
    /// equate it with quest completion or direct the player with a marker.
    /// </summary>
    public static class IxdeZaOnboardingGuide
    {
        public static readonly ContentKey StepFormulaInspect =
            ContentKey.Parse("isekai:ui/quest.formula_onboarding.inspect");
        public static readonly ContentKey StepFormulaDraft =
            ContentKey.Parse("isekai:ui/quest.formula_onboarding.draft");
        public static readonly ContentKey StepFormulaCompile =
            ContentKey.Parse("isekai:ui/quest.formula_onboarding.compile");

        public static readonly ContentKey FormulaOnboardingInspect =
            ContentKey.Parse(
                "ixdeza:ui/onboarding.formula_inspect");
        public static readonly ContentKey FormulaOnboardingDraft =
            ContentKey.Parse(
                "ixdeza:ui/onboarding.formula_draft");
        public static readonly ContentKey FormulaOnboardingCompile =
            ContentKey.Parse(
                "ixdeza:ui/onboarding.formula_compile");

        /// <summary>
        /// Throws on a null snapshot; otherwise it always returns a key, falling back to
        /// OnboardingQuest for any unrecognized step.
        /// </summary>
        public static ContentKey Select(
            IxdeZaPlayerUiSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            ContentKey step = snapshot.ObjectiveStepKey;

            // Each formula stage accepts either the quest step key or the matching onboarding hint
            // key, so a snapshot carrying either form gets the same hint.
            if (step == StepFormulaCompile ||
                step == FormulaOnboardingCompile)
            {
                return FormulaOnboardingCompile;
            }

            if (step == StepFormulaDraft ||
                step == FormulaOnboardingDraft)
            {
                return FormulaOnboardingDraft;
            }

            if (step == StepFormulaInspect ||
                step == FormulaOnboardingInspect)
            {
                return FormulaOnboardingInspect;
            }

            // Guild commission stages are checked from the latest stage backwards, and each one
            // maps to a single hint key.
            if (step == BuiltInLocalizationKeys
                    .GuildFirstCommissionComplete)
            {
                return BuiltInLocalizationKeys.OnboardingComplete;
            }

            if (step == BuiltInLocalizationKeys
                    .GuildFirstCommissionTurnIn)
            {
                return BuiltInLocalizationKeys.OnboardingTurnIn;
            }

            if (step == BuiltInLocalizationKeys
                    .GuildFirstCommissionResolve)
            {
                // During the resolve stage the hint depends on whether something is targeted: the
                // ability hint with a target, the monster hint without one.
                return snapshot.Target.HasTarget
                    ? BuiltInLocalizationKeys.OnboardingAbility
                    : BuiltInLocalizationKeys.OnboardingMonster;
            }

            if (step == BuiltInLocalizationKeys
                    .GuildFirstCommissionCraft)
            {
                return BuiltInLocalizationKeys.OnboardingCraft;
            }

            if (step == BuiltInLocalizationKeys
                    .GuildFirstCommissionGather)
            {
                return BuiltInLocalizationKeys.OnboardingGather;
            }

            return BuiltInLocalizationKeys.OnboardingQuest;
        }
    }
}
