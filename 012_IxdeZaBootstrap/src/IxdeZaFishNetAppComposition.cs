/*
 * Decides from command-line arguments whether the program was given an explicit launch, and parses
 * one optional corpus-field profile selection. IxdeZaLaunchGatePolicy.HasExplicitLaunch first
 * computes one flag per diagnostic argument group over the whole array, with several groups
 * depending on earlier ones, and then scans every argument. Arguments that belong to a complete
 * group are skipped, and any other "--ixdeza-" argument or "-runTests" counts as an explicit
 * launch. ShouldShowInteractiveShell combines that result with batch and dedicated-server state.
 * IxdeZaK1CorpusFieldProfile separately validates the corpus-field option with its prepare or
 * restore phase and prior-report path, and exposes identity strings that a restore checks against
 * a prior report.
 */
using System;
using System.IO;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Immutable selection built only through Parse, because the constructor is private.
    /// ProfileKey, RecipeIdentity and BindingIdentity depend only on Requested, so an unrequested
    /// profile reports empty strings for all three and an empty Phase.
    /// </summary>
    internal sealed class IxdeZaK1CorpusFieldProfile
    {
        /// <summary>
        /// The value after "=" must equal SupportedProfile exactly, by ordinal comparison, or Parse
        /// throws.
        /// </summary>
        private const string Option = "--ixdeza-authored-corpus-fields";
        internal const string SupportedProfile = "K1PropertyMicroV1";
        internal const string FloatPropertyKey = "k1_fixture:property/float_value";
        internal const string TextPropertyKey = "k1_fixture:property/text_value";
        /// <summary>
        /// These runtime ids are paired with the two property keys in BindingIdentity, so changing
        /// one changes the identity that a restore must match.
        /// </summary>
        internal const int FloatRuntimeId = 31001;
        internal const int TextRuntimeId = 31002;
        private IxdeZaK1CorpusFieldProfile(bool requested, string phase)
        { Requested = requested; Phase = phase; }
        public bool Requested { get; }
        public string ProfileKey => Requested ? SupportedProfile : string.Empty;
        public string Phase { get; }
        public string RecipeIdentity => Requested ? "K1PropertyMicroV1/recipe-1" : string.Empty;
        /// <summary>
        /// With Requested true this yields
        /// "k1_fixture:property/float_value=31001;k1_fixture:property/text_value=31002".
        /// </summary>
        public string BindingIdentity => Requested
            ? FloatPropertyKey + "=" + FloatRuntimeId + ";" + TextPropertyKey + "=" + TextRuntimeId
            : string.Empty;
        /// <summary>
        /// An empty key means nothing was selected and returns false. Any other key, including
        /// null, throws unless it is SupportedProfile, and even the supported key throws outside a
        /// diagnostic build. Only the supported key in a diagnostic build returns true.
        /// </summary>
        internal static bool ValidateNativePreparationSelection(string profileKey, bool diagnosticBuild)
        {
            if (profileKey == string.Empty) return false;
            if (!string.Equals(profileKey, SupportedProfile, StringComparison.Ordinal))
                throw new InvalidDataException("Unsupported native preparation field profile.");
            if (!diagnosticBuild)
                throw new InvalidDataException("Corpus fields require an Editor or Development build.");
            return true;
        }
        /// <summary>
        /// When the option is absent the phase and prior options are never read, so they cannot
        /// fail the parse. When it is requested, the checks run in this order: build type, then
        /// profile value, then phase, then prior path. The first failing check throws
        /// InvalidDataException.
        /// </summary>
        public static IxdeZaK1CorpusFieldProfile Parse(string[] args, bool diagnosticBuild)
        {
            if (args == null) throw new InvalidDataException("Diagnostic argument list is missing.");
            // ReadOption throws on a bare or repeated option, so a malformed corpus-field option
            // fails here even in a non-diagnostic build.
            string profile = ReadOption(args, Option, out bool requested);
            if (!requested) return new IxdeZaK1CorpusFieldProfile(false, string.Empty);
            if (!diagnosticBuild) throw new InvalidDataException("Corpus fields require an Editor or Development build.");
            if (!string.Equals(profile, SupportedProfile, StringComparison.Ordinal))
                throw new InvalidDataException("Unsupported authored corpus field profile.");
            string phase = ReadOption(args, "--ixdeza-authored-phase", out bool phasePresent);
            // An absent phase comes back as null and fails this check too. A second phase option
            // has already thrown inside ReadOption.
            if (phase != "prepare" && phase != "restore") throw new InvalidDataException(
                "Corpus fields require exactly one prepare or restore phase.");
            string priorPath = ReadOption(args, "--ixdeza-authored-prior", out bool priorPresent);
            // The prepare phase must have no prior option at all. The restore phase needs one
            // whose value is a rooted path, so a relative path fails.
            bool validShape = phase == "prepare"
                ? !priorPresent
                : priorPresent && Path.IsPathRooted(priorPath);
            if (!validShape) throw new InvalidDataException(
                "Corpus prior report does not match the selected phase.");
            return new IxdeZaK1CorpusFieldProfile(true, phase);
        }
        /// <summary>
        /// Takes identities read from a prior report and throws unless this profile is a requested
        /// restore and all three strings equal its own by ordinal comparison. Success returns
        /// nothing.
        /// </summary>
        public void ValidatePriorIdentity(string profileKey, string recipeIdentity,
            string bindingIdentity)
        {
            if (!Requested || Phase != "restore"
                || !string.Equals(profileKey, ProfileKey, StringComparison.Ordinal)
                || !string.Equals(recipeIdentity, RecipeIdentity, StringComparison.Ordinal)
                || !string.Equals(bindingIdentity, BindingIdentity, StringComparison.Ordinal))
                throw new InvalidDataException("Cold corpus profile, recipe or binding identity differs from prepare.");
        }
        /// <summary>
        /// Because the three identity strings come from Requested alone, two profiles match exactly
        /// when Requested and Phase match. A null other gives false.
        /// </summary>
        internal bool HasSameSelection(IxdeZaK1CorpusFieldProfile other)
            => other != null && Requested == other.Requested && Phase == other.Phase
                && ProfileKey == other.ProfileKey && RecipeIdentity == other.RecipeIdentity
                && BindingIdentity == other.BindingIdentity;
        /// <summary>
        /// Matches the bare name or "name=" only, so a longer option that shares the prefix is
        /// skipped. A bare name or an empty value throws, because the value would be empty. A
        /// repeat throws even if it has the same value. Returns null with present false when the
        /// option is absent. For example, "--ixdeza-authored-phase=restore" yields "restore".
        /// </summary>
        private static string ReadOption(string[] args, string name, out bool present)
        {
            present = false;
            string value = null;
            foreach (string argument in args)
            {
                // && binds tighter than ||, so this skips nulls and any argument that is neither
                // the exact name nor starts with "name=".
                if (argument == null || argument != name && !argument.StartsWith(name + "=", StringComparison.Ordinal)) continue;
                if (present) throw new InvalidDataException("Duplicate diagnostic option: " + name);
                present = true;
                // A bare name has length name.Length and "name=" has name.Length + 1, so both fail
                // here.
                if (argument.Length <= name.Length + 1) throw new InvalidDataException(
                    "Diagnostic option requires a value: " + name);
                value = argument.Substring(name.Length + 1);
            }
            return value;
        }
    }

    /// <summary>
    /// Stateless rules that decide whether the interactive shell is shown and which launch
    /// arguments count as diagnostic groups.
    /// </summary>
    public static class IxdeZaLaunchGatePolicy
    {
        /// <summary>
        /// The persistence prefixes below are compared case-insensitively. The menu prefix also
        /// decides whether the persistence group is active at all.
        /// </summary>
        private const string PersistenceProbePrefix = "--ixdeza-persistence-probe=";
        private const string PersistenceReportPrefix = "--ixdeza-persistence-report=";
        private const string PersistenceMenuPrefix = "--ixdeza-persistence-menu=";
        private const string PersistenceCatalogPrefix = "--ixdeza-persistence-catalog=";
        private const string PersistencePackPrefix = "--ixdeza-persistence-pack=";
        private const string PersistenceProjectilePrefix = "--ixdeza-persistence-projectile=";
        private const string PersistenceDoorPrefix = "--ixdeza-persistence-door=";
        private const string PersistenceCreativePrefix = "--ixdeza-persistence-creative=";
        /// <summary>
        /// The shell appears only when all three flags are false. For example, any batch run
        /// returns false whatever the arguments.
        /// </summary>
        public static bool ShouldShowInteractiveShell(bool isBatchMode, bool isDedicatedServer, bool hasExplicitLaunch)
        {
            return !isBatchMode && !isDedicatedServer && !hasExplicitLaunch;
        }
        /// <summary>
        /// Throws ArgumentNullException for a null array. Each flag is computed over the whole
        /// array before the scan, and later groups build on earlier ones. Backend is required by
        /// design, extraction, anchor, world and quarter turns. Extraction is required by trace and
        /// relight, relight by neighbourhood, admission and publication, and publication by
        /// producer, which in turn is required by finite bundle and tree witness.
        /// </summary>
        public static bool HasExplicitLaunch(string[] arguments)
        {
            if (arguments == null) throw new System.ArgumentNullException(nameof(arguments));
            // Only the first menu argument counts, and it must carry the value "true" in any case.
            bool persistenceProbe = IsInteractivePersistenceProbe(arguments);
            bool designSampleReport = HasNonemptyArgument(arguments, "--ixdeza-design-samples-report=")
                && HasNonemptyArgument(arguments, "--ixdeza-design-samples-catalog=");
            // Array.Find takes the first world-id argument only. Further world-id arguments are
            // not counted here, and the scan skips them whenever the group is valid.
            string worldArgument = System.Array.Find(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-perf-world-id=", System.StringComparison.Ordinal));
            // The world id must parse as a non-empty Guid, and at least one argument must read
            // exactly "--ixdeza-authored-perf-designs=on" or "=off".
            bool authoredPerfReport = HasNonemptyArgument(arguments, "--ixdeza-authored-perf-report=")
                && HasNonemptyArgument(arguments, "--ixdeza-authored-perf-catalog=")
                && worldArgument != null
                && System.Guid.TryParse(worldArgument.Substring(
                    "--ixdeza-authored-perf-world-id=".Length), out System.Guid authoredPerfWorld)
                && authoredPerfWorld != System.Guid.Empty
                && System.Array.Exists(arguments, argument =>
                    argument == "--ixdeza-authored-perf-designs=on"
                    || argument == "--ixdeza-authored-perf-designs=off");
            // Inside the parentheses && binds first, so this reads as prepare, or restore together
            // with a non-empty prior. Unlike Parse, a prior given with prepare does not fail this
            // group, and repeated phases are not counted here.
            bool authoredBackend = HasNonemptyArgument(arguments, "--ixdeza-authored-report=")
                && HasNonemptyArgument(arguments, "--ixdeza-authored-catalog=")
                && (System.Array.Exists(arguments, argument =>
                        argument == "--ixdeza-authored-phase=prepare")
                    || System.Array.Exists(arguments, argument =>
                        argument == "--ixdeza-authored-phase=restore")
                    && HasNonemptyArgument(arguments, "--ixdeza-authored-prior="));
            // The design group needs exactly one design argument, and its value must be accepted
            // by ContentKey.TryParse.
            string[] designArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-design=", System.StringComparison.Ordinal));
            bool authoredDesign = authoredBackend && designArguments.Length == 1
                && ContentKey.TryParse(designArguments[0].Substring(
                    "--ixdeza-authored-design=".Length), out _);
            // Needs "--ixdeza-authored-payload=true" at least once and
            // "--ixdeza-authored-all-chunk-payloads=true" exactly once. Both are exact,
            // case-sensitive matches.
            bool authoredExtraction = authoredBackend && System.Array.Exists(arguments, argument =>
                    argument == "--ixdeza-authored-payload=true")
                && System.Array.FindAll(arguments, argument =>
                    argument == "--ixdeza-authored-all-chunk-payloads=true").Length == 1;
            bool authoredPayloadDiagnostics = false;
            string[] traceArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-vegetation-trace-chunk=",
                    System.StringComparison.Ordinal));
            // Needs exactly one trace argument whose target
            // IxdeZaNativeVegetationTrace.TryParseTarget accepts.
            bool authoredVegetationTrace = authoredExtraction && traceArguments.Length == 1
                && IxdeZaNativeVegetationTrace.TryParseTarget(traceArguments[0].Substring(
                    "--ixdeza-authored-vegetation-trace-chunk=".Length), out _);
            string[] anchorArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-anchor=", System.StringComparison.Ordinal));
            // The anchor is accepted only with a single phase argument, which must be prepare, and
            // a value that TryParseAuthoredAnchor reads as three integers.
            bool authoredAnchor = authoredBackend && anchorArguments.Length == 1
                && System.Array.FindAll(arguments, argument =>
                    argument != null && argument.StartsWith(
                        "--ixdeza-authored-phase=", System.StringComparison.Ordinal)).Length == 1
                && System.Array.Exists(arguments, argument =>
                    argument == "--ixdeza-authored-phase=prepare")
                && TryParseAuthoredAnchor(anchorArguments[0].Substring(
                    "--ixdeza-authored-anchor=".Length), out _, out _, out _);
            string[] worldArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-world-id=", System.StringComparison.Ordinal));
            // Exactly one world-id argument is allowed, and its Guid must not be Guid.Empty.
            bool persistedWorld = authoredBackend && worldArguments.Length == 1
                && System.Guid.TryParse(worldArguments[0].Substring(
                    "--ixdeza-authored-world-id=".Length), out System.Guid persistedWorldId)
                && persistedWorldId != System.Guid.Empty;
            // Collected once and reused below, where the neighbourhood, admission and publication
            // groups also require relightArguments[0] to name CapturedTerrainPairV1.
            string[] relightArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-relight-profile=", System.StringComparison.Ordinal));
            // CapturedTerrainPairV1 is accepted unless the phase is prepare and some argument
            // starts with "--ixdeza-authored-prior". That prefix has no "=", so a bare
            // "--ixdeza-authored-prior" also blocks it. The two scope-redraw profiles are
            // accepted only with the restore phase. In every case exactly one phase argument must
            // be given.
            bool relightDiagnostic = authoredExtraction && relightArguments.Length == 1
                && System.Array.FindAll(arguments, argument =>
                    argument != null && argument.StartsWith(
                        "--ixdeza-authored-phase=", System.StringComparison.Ordinal)).Length == 1
                && (relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedTerrainPairV1"
                    && !(System.Array.Exists(arguments, argument =>
                            argument == "--ixdeza-authored-phase=prepare")
                        && System.Array.Exists(arguments, argument => argument != null && argument.StartsWith(
                            "--ixdeza-authored-prior", System.StringComparison.Ordinal)))
                    || (relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedScopeRedrawV1"
                         || relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedTerrainScopeRedrawV1")
                        && System.Array.Exists(arguments, argument =>
                            argument == "--ixdeza-authored-phase=restore"));
            string[] neighborhoodArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-relight-neighborhood=",
                    System.StringComparison.Ordinal));
            // A neighbourhood is accepted only with the terrain-pair profile, and its target must
            // pass the same parser as the vegetation trace.
            bool pairNeighborhood = relightDiagnostic && neighborhoodArguments.Length == 1
                && relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedTerrainPairV1"
                && IxdeZaNativeVegetationTrace.TryParseTarget(neighborhoodArguments[0]
                    .Substring("--ixdeza-authored-relight-neighborhood=".Length), out _);
            // Only the count of quarter-turn arguments is checked here, and the value is checked
            // in the scan. So "--ixdeza-authored-quarter-turns=7" sets this flag, is not skipped,
            // and makes the launch explicit.
            bool quarterTurn = authoredBackend && System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-quarter-turns=", System.StringComparison.Ordinal)).Length == 1;
            string[] admissionArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-admission-diagnostic=",
                    System.StringComparison.Ordinal));
            // Admission needs the exact ExistingPendingNeighboursV1 value, the terrain-pair
            // profile and the prepare phase.
            bool admissionDiagnostic = relightDiagnostic && admissionArguments.Length == 1
                && admissionArguments[0] == "--ixdeza-authored-admission-diagnostic=ExistingPendingNeighboursV1"
                && relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedTerrainPairV1"
                && System.Array.Exists(arguments, argument =>
                    argument == "--ixdeza-authored-phase=prepare");
            string[] publicationArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-publication-profile=",
                    System.StringComparison.Ordinal));
            // Publication is refused when any admission argument is present.
            bool publicationDiagnostic = relightDiagnostic
                && publicationArguments.Length == 1
                && publicationArguments[0]
                    == "--ixdeza-authored-publication-profile=BoundedExistingNeighboursV1"
                && relightArguments[0] == "--ixdeza-authored-relight-profile=CapturedTerrainPairV1"
                && admissionArguments.Length == 0;
            // Any publication argument, valid or not, clears admission. When both are given, both
            // flags end up false, so both arguments survive the scan and the launch counts as
            // explicit.
            if (publicationArguments.Length != 0) admissionDiagnostic = false;
            string[] producerArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-producer-profile=",
                    System.StringComparison.Ordinal));
            // Producer depends on publication, so it inherits the terrain-pair and no-admission
            // rules.
            bool producerDiagnostic = publicationDiagnostic && producerArguments.Length == 1
                && producerArguments[0]
                    == "--ixdeza-authored-producer-profile=BoundedNativeProducersV1";
            string[] finiteBundleArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-finite-bundle=",
                    System.StringComparison.Ordinal));
            // A finite bundle needs the producer group, the prepare phase and a rooted path after
            // the prefix.
            bool finiteBundleDiagnostic = producerDiagnostic
                && finiteBundleArguments.Length == 1
                && System.Array.Exists(arguments, argument =>
                    argument == "--ixdeza-authored-phase=prepare")
                && System.IO.Path.IsPathRooted(finiteBundleArguments[0].Substring(
                    "--ixdeza-authored-finite-bundle=".Length));
            string[] treeWitnessArguments = System.Array.FindAll(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-authored-tree-witness-chunk=", System.StringComparison.Ordinal));
            // A tree witness is accepted only when no vegetation-trace argument is present, and
            // its target must pass IxdeZaNativeTreeLightingWitness.TryParseTarget.
            bool authoredTreeWitnessDiagnostics = authoredExtraction && producerDiagnostic
                && treeWitnessArguments.Length == 1 && traceArguments.Length == 0
                && IxdeZaNativeTreeLightingWitness.TryParseTarget(treeWitnessArguments[0]
                    .Substring("--ixdeza-authored-tree-witness-chunk=".Length), out _);
            // Unlike the authored groups, these prefixes match case-insensitively. Both report and
            // catalog need a non-empty value.
            bool offlinePlayerDiagnostics = System.Array.Exists(arguments, argument =>
                    argument != null && argument.StartsWith(
                        "--ixdeza-design-player-report=", System.StringComparison.OrdinalIgnoreCase)
                    && argument.Length > "--ixdeza-design-player-report=".Length)
                && System.Array.Exists(arguments, argument =>
                    argument != null && argument.StartsWith(
                        "--ixdeza-design-player-catalog=", System.StringComparison.OrdinalIgnoreCase)
                    && argument.Length > "--ixdeza-design-player-catalog=".Length);
            // Only the report is required. A catalog argument is consumed in the scan only when a
            // valid report is present.
            bool offlineInputDiagnostics = System.Array.Exists(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-owner-input-report=", System.StringComparison.OrdinalIgnoreCase)
                && argument.Length > "--ixdeza-owner-input-report=".Length);
            // Only the report is required. Catalog, route and phase arguments are consumed in the
            // scan only when a valid report is present.
            bool terrainTravelDiagnostics = System.Array.Exists(arguments, argument =>
                argument != null && argument.StartsWith(
                    "--ixdeza-terrain-travel-report=", System.StringComparison.OrdinalIgnoreCase)
                && argument.Length > "--ixdeza-terrain-travel-report=".Length);
            // Only arguments that no recognised group consumed can mark an explicit launch. A
            // complete diagnostic group leaves no trace of its own, while an incomplete or
            // duplicated group leaves its --ixdeza- arguments, and these then return true.
            for (int i = 0; i < arguments.Length; i++)
            {
                string value = arguments[i];
                // Null or whitespace entries never mark an explicit launch.
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Every argument with either prefix is skipped, so repeats and even an
                // empty-valued copy are consumed once the group is valid.
                if (designSampleReport && (value.StartsWith(
                    "--ixdeza-design-samples-report=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-design-samples-catalog=", System.StringComparison.Ordinal)))
                    continue;
                if (authoredPerfReport && (value.StartsWith(
                    "--ixdeza-authored-perf-report=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-perf-catalog=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-perf-world-id=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-perf-designs=", System.StringComparison.Ordinal)))
                    continue;
                // Any value after these prefixes is consumed, so an extra
                // "--ixdeza-authored-phase=" with some other value is skipped once the backend
                // group is valid.
                if (authoredBackend && (value.StartsWith(
                    "--ixdeza-authored-phase=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-report=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-catalog=", System.StringComparison.Ordinal)
                    || value.StartsWith(
                        "--ixdeza-authored-prior=", System.StringComparison.Ordinal)))
                    continue;
                if (authoredDesign && value.StartsWith(
                    "--ixdeza-authored-design=", System.StringComparison.Ordinal))
                    continue;
                // The payload argument is consumed whenever the backend group is valid, even when
                // the extraction group is not.
                if (authoredBackend
                    && value == "--ixdeza-authored-payload=true") continue;
                // Exact equality with the single matched argument consumes only that one argument.
                if (finiteBundleDiagnostic && value == finiteBundleArguments[0]) continue;
                if (authoredExtraction && value
                    == "--ixdeza-authored-all-chunk-payloads=true") continue;
                if (authoredPayloadDiagnostics && value
                    == "--ixdeza-authored-corpus-fields=K1PropertyMicroV1") continue;
                if (authoredBackend && authoredVegetationTrace && value
                    == traceArguments[0]) continue;
                if (authoredTreeWitnessDiagnostics && value == treeWitnessArguments[0]) continue;
                // Each quarter-turn argument is checked on its own, so only a single digit from 0
                // to 3 is consumed.
                if (quarterTurn && IsAuthoredQuarterTurnArgument(value)) continue;
                if (relightDiagnostic && value == relightArguments[0]) continue;
                if (pairNeighborhood && value == neighborhoodArguments[0]) continue;
                if (persistedWorld && value == worldArguments[0]) continue;
                if (authoredAnchor && value == anchorArguments[0]) continue;
                if (admissionDiagnostic && value == admissionArguments[0]) continue;
                if (publicationDiagnostic && value == publicationArguments[0]) continue;
                if (producerDiagnostic && value == producerArguments[0]) continue;
                if (offlinePlayerDiagnostics && (value.StartsWith(
                    "--ixdeza-design-player-report=", System.StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(
                        "--ixdeza-design-player-catalog=",
                        System.StringComparison.OrdinalIgnoreCase))) continue;
                if (offlineInputDiagnostics && (value.StartsWith(
                    "--ixdeza-owner-input-report=", System.StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(
                        "--ixdeza-owner-input-catalog=",
                        System.StringComparison.OrdinalIgnoreCase))) continue;
                // Once the menu argument enables the probe, every argument with a
                // persistence-probe prefix is consumed, whatever its value.
                if (persistenceProbe && IsPersistenceProbeDiagnosticArgument(value)) continue;
                if (terrainTravelDiagnostics && (value.StartsWith(
                    "--ixdeza-terrain-travel-report=", System.StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(
                        "--ixdeza-terrain-travel-catalog=",
                        System.StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(
                        "--ixdeza-terrain-travel-route=",
                        System.StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(
                        "--ixdeza-terrain-travel-phase=",
                        System.StringComparison.OrdinalIgnoreCase))) continue;
                // The first leftover argument with an "--ixdeza-" prefix in any case, or exactly
                // "-runTests" in any case, returns true at once. Other arguments, such as engine
                // flags, are ignored.
                if (value.StartsWith("--ixdeza-", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, "-runTests", System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // No leftover argument, including an empty array, means no explicit launch.
            return false;
        }
        /// <summary>
        /// Needs a value after the prefix, so "--ixdeza-authored-report=" alone does not count.
        /// </summary>
        private static bool HasNonemptyArgument(string[] arguments, string prefix)
            => System.Array.Exists(arguments, argument =>
                argument != null && argument.StartsWith(prefix, System.StringComparison.Ordinal)
                && argument.Length > prefix.Length);
        /// <summary>
        /// The argument must be the prefix followed by exactly one character from '0' to '3'. For
        /// example, "=2" passes, while "=4" and "=12" fail.
        /// </summary>
        private static bool IsAuthoredQuarterTurnArgument(string argument)
            => argument.StartsWith(
                    "--ixdeza-authored-quarter-turns=",
                    System.StringComparison.Ordinal)
                && argument.Length == "--ixdeza-authored-quarter-turns=".Length + 1
                && argument["--ixdeza-authored-quarter-turns=".Length] >= '0'
                && argument["--ixdeza-authored-quarter-turns=".Length] <= '3';
        /// <summary>
        /// Only the first argument with the menu prefix decides the result. For example, "=false"
        /// followed later by "=true" gives false.
        /// </summary>
        private static bool IsInteractivePersistenceProbe(string[] arguments)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                string value = arguments[i];
                if (string.IsNullOrWhiteSpace(value)
                    || !value.StartsWith(PersistenceMenuPrefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                return string.Equals(value.Substring(PersistenceMenuPrefix.Length), "true",
                    System.StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
        /// <summary>
        /// Splits on commas into exactly three parts, each read as an integer with only a leading
        /// sign allowed, in invariant culture. "10,-4,7" gives x 10, y -4 and z 7. "1, 2,3" fails
        /// because the space is not allowed, and overflowing values fail too. The outputs are
        /// meaningful only when the result is true.
        /// </summary>
        internal static bool TryParseAuthoredAnchor(string value, out int x, out int y, out int z)
        {
            x = y = z = 0;
            if (string.IsNullOrEmpty(value)) return false;
            string[] parts = value.Split(',');
            return parts.Length == 3
                && int.TryParse(parts[0], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out x)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out y)
                && int.TryParse(parts[2], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out z);
        }
        /// <summary>
        /// The creative item, tool and catalog prefixes need their own entries, because "creative-"
        /// does not start with PersistenceCreativePrefix, which ends in "creative=". The
        /// allocator-failure report is also consumed as part of this group.
        /// </summary>
        private static bool IsPersistenceProbeDiagnosticArgument(string argument)
        {
            return argument.StartsWith(PersistenceProbePrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceReportPrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceMenuPrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceCatalogPrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistencePackPrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceProjectilePrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceDoorPrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(PersistenceCreativePrefix, System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-creative-item=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-creative-tool=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-creative-catalog=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-standard-catalog=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-motor-health=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-native-pick=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-natural-flight=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-persistence-natural-streaming=",
                    System.StringComparison.OrdinalIgnoreCase)
                || argument.StartsWith(
                    "--ixdeza-allocator-failure-report=",
                    System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
