/*
 * Holds small value types and strict command-line switch parsers for the offline runtime.
 * IxdeZaTalkTopic pairs a dialogue label and choice kind with an action run against a figure. Both
 * switch parsers read either an ArgumentsOverride array or the supplied arguments, and return true
 * only for one exact opt-in value. The whole-world parser also classifies why whole-world startup
 * is refused and maps that refusal to a message. IxdeZaFormulaEditorExecutionResult reports an
 * accepted or rejected formula edit through two factory methods.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Simulation;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public readonly struct IxdeZaTalkTopic
    {
        public IxdeZaTalkTopic(string label, Action<IxdeZaFigure> run,
            IxdeZaDialogueChoiceKind kind = IxdeZaDialogueChoiceKind.Ordinary)
        {
            Label = label;
            Run = run;
            Kind = kind;
        }

        public string Label { get; }
        public IxdeZaDialogueChoiceKind Kind { get; }
        public Action<IxdeZaFigure> Run { get; }
    }

    /// <summary>
    /// Strict switch parsing. Exactly one "--ixdeza-world-memory=whole-world-64m-v1" turns the
    /// feature on. A bare switch, any other value or a repeat throws rather than being ignored.
    /// </summary>
    internal static class IxdeZaWholeWorldMemoryLaunchOptions
    {
        /// <summary>
        /// When non-null this replaces the arguments passed to Resolve entirely, so even an empty
        /// array means no switches.
        /// </summary>
        internal static string[] ArgumentsOverride;
        const string Name = "--ixdeza-world-memory";
        const string Prefix = Name + "=";
        const string Value = Prefix + "whole-world-64m-v1";
        internal static bool Resolve(string[] arguments)
        {
            var requested = false;
            // ArgumentsOverride wins over the real arguments, and null for both means no switches.
            // The prefix includes "=", so a longer name such as "--ixdeza-world-memory-x" is
            // ignored.
            foreach (string argument in ArgumentsOverride ?? arguments ?? Array.Empty<string>())
                if (argument == Name)
                    throw new ArgumentException("Whole-world memory requires '=whole-world-64m-v1'.");
                else if (argument != null && argument.StartsWith(Prefix, StringComparison.Ordinal))
                {
                    // A second matching argument throws even when both copies are the exact valid
                    // value.
                    if (requested || argument != Value) throw new ArgumentException(
                        "Whole-world memory requires one explicit '=whole-world-64m-v1'.");
                    requested = true;
                }
            return requested;
        }
        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides the result: not
        /// requested, unsupported route, already initialized, not playing, invalid inputs, then the
        /// size comparison. An initialized world therefore reports TooLate even when not playing.
        /// </summary>
        internal static WholeWorldColdPoolRefusal Classify(bool requested, bool playing, bool editor,
            int maxChunks, int editorPrewarm, bool initialized, bool supportedRoute)
        {
            if (!requested) return WholeWorldColdPoolRefusal.NotRequested;
            if (!supportedRoute) return WholeWorldColdPoolRefusal.UnsupportedRoute;
            if (initialized) return WholeWorldColdPoolRefusal.TooLate;
            if (!playing) return WholeWorldColdPoolRefusal.UnsupportedRoute;
            // && binds tighter than ||, so a negative prewarm is invalid only in the editor, while
            // a non-positive chunk count is invalid everywhere.
            if (maxChunks <= 0 || editor && editorPrewarm < 0) return WholeWorldColdPoolRefusal.InvalidConfiguration;
            const int postedFloorSlots = 1820;
            // In the editor only the smaller of the chunk count and the prewarm counts. For
            // example, maxChunks 4000 with prewarm 500 requests 500, which is at most 1820 and
            // yields Unproven, while a player build with 4000 yields OverCap.
            var startupFloorRequest = editor ? Math.Min(maxChunks, editorPrewarm) : maxChunks;
            // Every path through Classify returns a refusal value; a request within the limit
            // still ends as Unproven.
            return startupFloorRequest <= postedFloorSlots ? WholeWorldColdPoolRefusal.Unproven : WholeWorldColdPoolRefusal.OverCap;
        }
        /// <summary>
        /// Any value not matched below, including NotRequested, falls through to the Unproven
        /// message.
        /// </summary>
        internal static string Message(WholeWorldColdPoolRefusal refusal) =>
            refusal == WholeWorldColdPoolRefusal.OverCap
                ? "Whole-world startup refused: OverCap. The startup voxel field floor exceeds the shared 64 MiB cap."
                : refusal == WholeWorldColdPoolRefusal.UnsupportedRoute
                    ? "Whole-world startup refused: UnsupportedRoute. This route has no qualified whole-world envelope."
                    : refusal == WholeWorldColdPoolRefusal.TooLate
                        ? "Whole-world startup refused: TooLate. Existing native world debt cannot be admitted retroactively."
                        : refusal == WholeWorldColdPoolRefusal.InvalidConfiguration
                            ? "Whole-world startup refused: InvalidConfiguration. The selector or startup inputs are unsupported."
                            : "Whole-world startup refused: Unproven. Complete world/pool/native memory is unqualified.";
    }

    /// <summary>
    /// Applies the same strict rules to the initial mesher switch. The bare name throws, any other
    /// '=' value or a repeat throws, and unrelated arguments are ignored.
    /// </summary>
    internal static class IxdeZaInitialMesherLaunchOptions
    {
        /// <summary>
        /// Takes precedence over the arguments passed to Resolve, exactly as in the whole-world
        /// parser.
        /// </summary>
        internal static string[] ArgumentsOverride;
        const string Value = "--ixdeza-root-initial-mesher=1";
        internal static bool Resolve(string[] arguments)
        {
            bool requested = false;
            foreach (string argument in ArgumentsOverride ?? arguments ?? Array.Empty<string>())
                if (argument == "--ixdeza-root-initial-mesher") throw new ArgumentException("Initial mesher construction requires '=1'.");
                else if (argument != null && argument.StartsWith(
                    "--ixdeza-root-initial-mesher=", StringComparison.Ordinal))
                {
                    if (requested || argument != Value)
                        throw new ArgumentException("Initial mesher construction requires one explicit " + Value + ".");
                    requested = true;
                }
            return requested;
        }
    }

    /// <summary>
    /// Only the two factories construct it, because the constructor is private. Success stores the
    /// default error value, while Rejected may still carry a draft and revisions.
    /// </summary>
    internal readonly struct IxdeZaFormulaEditorExecutionResult
    {
        IxdeZaFormulaEditorExecutionResult(bool accepted, FormulaAuthorityError error,
            AbilityFormulaBlueprint canonicalDraft, uint progressionRevision, uint loadoutRevision)
        {
            Accepted = accepted;
            Error = error;
            CanonicalDraft = canonicalDraft;
            ProgressionRevision = progressionRevision;
            LoadoutRevision = loadoutRevision;
        }

        public bool Accepted { get; }
        public FormulaAuthorityError Error { get; }
        public AbilityFormulaBlueprint CanonicalDraft { get; }
        public uint ProgressionRevision { get; }
        public uint LoadoutRevision { get; }

        public static IxdeZaFormulaEditorExecutionResult Success(AbilityFormulaBlueprint canonicalDraft,
            uint progressionRevision, uint loadoutRevision) =>
            new IxdeZaFormulaEditorExecutionResult(true, default, canonicalDraft, progressionRevision, loadoutRevision);

        /// <summary>
        /// The draft defaults to null and both revisions to zero, so a zero revision alone does not
        /// tell a rejection from an accepted edit; read Accepted first.
        /// </summary>
        public static IxdeZaFormulaEditorExecutionResult Rejected(FormulaAuthorityError error,
            AbilityFormulaBlueprint canonicalDraft = null, uint progressionRevision = 0u, uint loadoutRevision = 0u) =>
            new IxdeZaFormulaEditorExecutionResult(false, error, canonicalDraft, progressionRevision, loadoutRevision);
    }
}
