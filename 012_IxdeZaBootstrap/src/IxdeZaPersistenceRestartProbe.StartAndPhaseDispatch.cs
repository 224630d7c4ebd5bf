/*
 * Runs one phase of a restart persistence probe as a Unity startup coroutine. It reads
 * command-line options, checks that the chosen probe modes combine legally and match the modes the
 * earlier process saved in the report, and on the menu route clicks through the launch shell to
 * create or reopen a world in an isolated catalog. It then waits for the composition root to
 * become ready, picks a mode- and phase-specific runner, and steps any runner enumerator through
 * FlattenPhase. The report loaded at the start and one deadline are shared by all these steps, and
 * every failure ends in Complete with false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so each yield return null below waits
        /// one frame. C# forbids yield return inside a try that has a catch clause. That is why
        /// each fallible step stores its failure text in a local inside try/catch and calls
        /// Complete only after the block ends.
        /// </summary>
        private IEnumerator Start()
        {
            // Keeps the player updating while its window lacks focus, so the frame-driven waits
            // and deadline checks below keep advancing when the probe runs unattended.
            Application.runInBackground = true;
            var phase = GetArgument(PhaseArgumentPrefix);
            var reportPath = GetArgument(ReportArgumentPrefix);
            var pack = GetArgument(PackArgumentPrefix);
            // An absent or empty pack option falls back to Survival.
            if (string.IsNullOrEmpty(pack))
            {
                pack = "Survival";
            }
            ContentKey expectedPack;
            // Only these three names are accepted, compared case-sensitively. Any other name fails
            // before LoadReport runs, so Complete receives a fresh ProbeReport instead of the
            // loaded one.
            switch (pack)
            {
                case "Basic":
                    expectedPack = BuiltInWorldPackIds.Basic;
                    break;
                case "Survival":
                    expectedPack = BuiltInWorldPackIds.Survival;
                    break;
                case "Isekai":
                    expectedPack = BuiltInWorldPackIds.Isekai;
                    break;
                default:
                    Complete(reportPath, new ProbeReport(), false,
                        "Unsupported probe pack: " + pack);
                    yield break;
            }

            // The loaded report carries state from the previous process, such as mode flags, world
            // slot, world ID and identities. Only the phase is overwritten before the checks below
            // compare against the rest.
            var report = LoadReport(reportPath);
            report.phase = phase;
            // Each boolean option counts as set only when its value equals true, ignoring case. A
            // missing option or any other value is false.
            var menuRoute = string.Equals(GetArgument(MenuArgumentPrefix), "true", StringComparison.OrdinalIgnoreCase);
            var projectilePersistence = string.Equals(
                GetArgument(ProjectileArgumentPrefix),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var doorPersistence = string.Equals(
                GetArgument(DoorArgumentPrefix),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var creativePersistence = string.Equals(
                GetArgument("--ixdeza-persistence-creative="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var creativeCatalog = string.Equals(
                GetArgument("--ixdeza-persistence-creative-catalog="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var standardCatalog = string.Equals(
                GetArgument("--ixdeza-persistence-standard-catalog="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var motorHealth = string.Equals(
                GetArgument("--ixdeza-persistence-motor-health="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            var nativePick = string.Equals(
                GetArgument("--ixdeza-persistence-native-pick="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            // Each mode below follows the same order: reject incompatible combinations, then,
            // outside prepare, require the flag to equal the saved one, then store the current
            // value. Storing must come after the comparison, because until then report still holds
            // the previous run's flag.
            if (nativePick)
            {
                // Native pick runs on the menu route with no other mode flag and no creative item
                // or tool option. Creative persistence is not excluded here.
                if (!menuRoute || creativeCatalog || standardCatalog || motorHealth ||
                    projectilePersistence || doorPersistence ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-item=")) ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-tool=")))
                {
                    Complete(reportPath, report, false,
                        "Native pick requires the isolated Standard/Creative menu route without other probe modes.");
                    yield break;
                }
            }
            if (phase != "prepare" && report.nativePick != nativePick)
            {
                Complete(reportPath, report, false,
                    "Native pick probe mode changed across restart.");
                yield break;
            }
            report.nativePick = nativePick;
            var naturalFlight = string.Equals(
                GetArgument("--ixdeza-persistence-natural-flight="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            // Natural flight needs both the motor/health and creative flags set. Whether those
            // modes are compatible is checked further down, so this line only tests that they are
            // present.
            if (naturalFlight && (!motorHealth || !creativePersistence))
            {
                Complete(reportPath, report, false,
                    "Natural flight requires the Creative motor/health menu probe.");
                yield break;
            }
            if (phase != "prepare" && report.naturalFlight != naturalFlight)
            {
                Complete(reportPath, report, false,
                    "Natural flight probe mode changed across restart.");
                yield break;
            }
            report.naturalFlight = naturalFlight;
            var naturalStreaming = string.Equals(
                GetArgument("--ixdeza-persistence-natural-streaming="),
                "true",
                StringComparison.OrdinalIgnoreCase);
            // Because && binds tighter than ||, this fails in two cases: streaming is asked for
            // without natural flight, or, outside prepare, the streaming flag differs from the
            // saved one.
            if (naturalStreaming && !naturalFlight || phase != "prepare" &&
                report.naturalStreaming != naturalStreaming)
            {
                Complete(reportPath, report, false,
                    "Natural streaming requires unchanged natural-flight mode across restart.");
                yield break;
            }
            report.naturalStreaming = naturalStreaming;
            if (motorHealth)
            {
                // Unlike native pick, motor/health does not exclude creative persistence, which
                // natural flight depends on.
                if (!menuRoute || creativeCatalog || standardCatalog ||
                    projectilePersistence || doorPersistence ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-item=")) ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-tool=")))
                {
                    Complete(reportPath, report, false,
                        "Motor/health probe requires the isolated menu route without catalog/material/tool probes.");
                    yield break;
                }
            }
            if (phase != "prepare" && report.motorHealth != motorHealth)
            {
                Complete(reportPath, report, false,
                    "Motor/health probe mode changed across restart.");
                yield break;
            }
            report.motorHealth = motorHealth;
            if (standardCatalog)
            {
                // Standard catalog also excludes creative persistence, so the Mode Creative button
                // is never clicked for it.
                if (!menuRoute || creativePersistence || creativeCatalog ||
                    projectilePersistence || doorPersistence ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-item=")) ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-tool=")))
                {
                    Complete(reportPath, report, false,
                        "Standard catalog denial probing requires the Standard menu route without other probe modes.");
                    yield break;
                }
            }
            if (phase != "prepare" && report.standardCatalog != standardCatalog)
            {
                Complete(reportPath, report, false,
                    "Standard catalog probe mode changed across restart.");
                yield break;
            }
            report.standardCatalog = standardCatalog;
            if (creativeCatalog)
            {
                // Creative catalog needs creative persistence and forbids an item or tool
                // selection. The menu-route requirement for creative persistence is enforced by
                // the creative check further down.
                if (!creativePersistence ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-item=")) ||
                    !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-tool=")))
                {
                    Complete(reportPath, report, false,
                        "Creative catalog probing requires Creative mode without material/tool selection.");
                    yield break;
                }
            }
            if (phase != "prepare" && report.creativeCatalog != creativeCatalog)
            {
                Complete(reportPath, report, false,
                    "Creative catalog probe mode changed across restart.");
                yield break;
            }
            report.creativeCatalog = creativeCatalog;
            // Item and tool options are only accepted together with creative persistence; giving
            // either without it fails.
            if (!creativePersistence &&
                (!string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-item=")) ||
                 !string.IsNullOrEmpty(GetArgument("--ixdeza-persistence-creative-tool="))))
            {
                Complete(reportPath, report, false,
                    "Creative item/tool selection requires Creative persistence probing.");
                yield break;
            }
            if (creativePersistence && (!menuRoute || projectilePersistence || doorPersistence))
            {
                Complete(reportPath, report, false,
                    "Creative probe requires the menu route and cannot combine probe modes.");
                yield break;
            }
            if (phase != "prepare" && report.creativePersistence != creativePersistence)
            {
                Complete(reportPath, report, false,
                    "Persistence probe mode changed across restart.");
                yield break;
            }
            report.creativePersistence = creativePersistence;
            // Projectile and door modes may run without the menu route, but never together.
            if (projectilePersistence && doorPersistence)
            {
                Complete(reportPath, report, false,
                    "Projectile and door persistence probes are mutually exclusive.");
                yield break;
            }
            // Basic is reachable only on the non-menu route. On the menu route, prepare also fails
            // if the shell offers a Pack Basic button.
            if (menuRoute && pack == "Basic")
            {
                Complete(reportPath, report, false,
                    "Basic is a shared content dependency, not a new-world menu choice.");
                yield break;
            }
            var catalogPath = GetArgument(CatalogArgumentPrefix);
            // These flags are stored only after every compatibility and restart check has passed.
            report.menuRoute = menuRoute;
            report.projectilePersistence = projectilePersistence;
            report.doorPersistence = doorPersistence;
            // Later phases refuse to continue unless report.fixture is true; the menu route sets
            // it here.
            if (menuRoute)
            {
                report.fixture = true;
            }
            // One deadline bounds every wait that follows: the root lookup, the shell wait,
            // startup, the Isekai readiness waits and the observe-startup loop. The phase work
            // loop at the end does not check it.
            var deadline = Time.realtimeSinceStartup + TimeoutSeconds;
            IxdeZaOfflineCompositionRoot root = null;

            if (menuRoute)
            {
                // The menu route needs an explicit catalog file, because later steps read the
                // world slot entry and world ID from that path.
                if (string.IsNullOrWhiteSpace(catalogPath))
                {
                    Complete(reportPath, report, false,
                        "Persistence menu probe catalog path is required.");
                    yield break;
                }
                // Polls once per frame, since the root may not exist yet when this coroutine
                // begins.
                while (root == null && Time.realtimeSinceStartup < deadline)
                {
                    root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                    yield return null;
                }
                if (root == null)
                {
                    Complete(reportPath, report, false, "Composition root was not found.");
                    yield break;
                }
                var shell = root.InteractiveLaunchShell;
                // Waits until either the interactive shell appears or the root becomes ready on
                // its own.
                while (shell == null && !root.IsReady && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    shell = root.InteractiveLaunchShell;
                }
                // A ready root means the runtime started without the menu this route must drive.
                // That case fails, and so does a missing shell.
                if (root.IsReady || shell == null)
                {
                    Complete(reportPath, report, false,
                        "Persistence menu probe requires the normal interactive launch shell.");
                    yield break;
                }
                string menuFailure = null;
                try
                {
                    // Done before any button is clicked, so that every later menu action runs with
                    // the given catalog path configured.
                    root.ConfigureInteractiveWorldCatalogForTests(catalogPath);
                    if (phase == "prepare")
                    {
                        var initialCatalog = new IxdeZaOfflineWorldCatalog(catalogPath);
                        // A separate catalog object reads the same path, and prepare refuses a
                        // catalog that already holds entries.
                        if (initialCatalog.ReadEntries().Count != 0)
                        {
                            throw new InvalidOperationException("Prepare phase requires an empty isolated world catalog.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Only the exception type and message are kept for these menu steps, unlike
                    // the phase work loop below, which keeps the full text.
                    menuFailure = exception.GetType().Name + ": " + exception.Message;
                }
                if (menuFailure != null)
                {
                    Complete(reportPath, report, false, menuFailure);
                    yield break;
                }
                // Gives the shell one frame after the catalog setup before its buttons are looked
                // up. Another one-frame gap follows the first click.
                yield return null;
                try
                {
                    // Prepare opens the create-world form; every other phase opens the world list.
                    if (phase == "prepare")
                    {
                        var create = FindRequiredButton(shell.transform, "Button Create World");
                        create.onClick.Invoke();
                    }
                    else
                    {
                        var open = FindRequiredButton(shell.transform, "Button Open Worlds");
                        open.onClick.Invoke();
                    }
                }
                catch (Exception exception)
                {
                    menuFailure = exception.GetType().Name + ": " + exception.Message;
                }
                if (menuFailure != null)
                {
                    Complete(reportPath, report, false, menuFailure);
                    yield break;
                }
                yield return null;
                try
                {
                    if (phase == "prepare")
                    {
                        var input = FindRequiredComponent<InputField>(shell.transform, "World Name Input");
                        input.text = MenuWorldName;
                        // Checked once the form is open: the new-world content choices must not
                        // include Basic. By this point pack can only be Survival or Isekai.
                        // Enum.Parse throws for a name the enum lacks, and that exception lands in
                        // the catch below.
                        if (shell.GetComponentsInChildren<Button>().Any(button => button.name == "Pack Basic"))
                        {
                            throw new InvalidOperationException("Basic must not be a new-world menu choice.");
                        }
                        // The shell's new-world content choice takes the requested pack.
                        shell.SelectNewWorldContent((IxdeZaBuiltInPack)Enum.Parse(typeof(IxdeZaBuiltInPack), pack));
                        // The Creative mode button is clicked before the confirm button, which is
                        // the last click of the form.
                        if (creativePersistence)
                        {
                            var selectCreative = FindRequiredButton(shell.transform, "Mode Creative");
                            selectCreative.onClick.Invoke();
                        }
                        var confirm = FindRequiredButton(shell.transform, "Button Confirm Create World");
                        confirm.onClick.Invoke();
                    }
                    else
                    {
                        // The slot saved by prepare is passed with the catalog path to
                        // ResolveCatalogEntryIndex, and the returned number is part of the entry
                        // button's name.
                        var slot = ResolveCatalogEntryIndex(catalogPath, report.worldSlot);
                        var entryButton = FindRequiredButton(shell.transform, "World Entry Button " + slot);
                        entryButton.onClick.Invoke();
                    }
                }
                catch (Exception exception)
                {
                    menuFailure = exception.GetType().Name + ": " + exception.Message;
                }
                if (menuFailure != null)
                {
                    Complete(reportPath, report, false, menuFailure);
                    yield break;
                }
            }

            // Logged on every route before the phase-specific waiting. On the non-menu route root
            // is still null here.
            Debug.Log("IXDEZA_PERSISTENCE_STARTUP " + DescribeStartupWait(root));
            // observe-startup never reports success. It ends with false either when the root has
            // disabled itself without becoming ready, in which case the startup description
            // becomes the message, or when the deadline passes.
            if (phase == "observe-startup")
            {
                if (!menuRoute)
                {
                    Complete(reportPath, report, false,
                        "Startup observation requires the opt-in menu route.");
                    yield break;
                }
                while (Time.realtimeSinceStartup < deadline)
                {
                    if (root != null && root.enabled == false && root.IsReady == false)
                    {
                        Complete(reportPath, report, false,
                            DescribeStartupWait(root));
                        yield break;
                    }
                    yield return null;
                }
                Complete(reportPath, report, false,
                    "Startup observation deadline elapsed; no acceptance result.");
                yield break;
            }
            // Diagnostics repeat every 5 seconds for the first 30 seconds of waiting, then every
            // 30 seconds. Starting at 0, logs land near 5, 10, 15, 20, 25 and 30, then 60 and 90,
            // because at 30 the elapsed time is no longer under 30.
            var startupDiagnosticStart = Time.realtimeSinceStartup;
            var nextStartupDiagnostic = startupDiagnosticStart + 5f;
            // The root's generation work is private and found by name once, before the wait.
            var generationBusy = typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // generationBusy is only invoked on the menu route, because the && short-circuits, and
            // its boxed result is unboxed to bool.
            while (Time.realtimeSinceStartup < deadline)
            {
                // On the non-menu route the root is first looked up in this loop.
                if (root == null)
                {
                    root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                }
                // A menu launch is entered once the root's generation work, the entry's warmup
                // among it, is done: the HUD is built then.
                if (root != null && root.IsReady && !(menuRoute && (bool)generationBusy.Invoke(root, null)))
                {
                    break;
                }
                // A disabled root is treated as a failed startup and ends the probe at once
                // instead of waiting out the deadline.
                if (root != null && root.enabled == false)
                {
                    Complete(reportPath, report, false,
                        DescribeStartupWait(root));
                    yield break;
                }
                if (Time.realtimeSinceStartup >= nextStartupDiagnostic)
                {
                    Debug.Log("IXDEZA_PERSISTENCE_STARTUP " + DescribeStartupWait(root));
                    nextStartupDiagnostic = Time.realtimeSinceStartup +
                                            (Time.realtimeSinceStartup - startupDiagnosticStart < 30f ? 5f : 30f);
                }
                yield return null;
            }
            // The loop ends either by the break or at the deadline, and only root presence and
            // readiness decide the outcome here.
            if (root == null || !root.IsReady)
            {
                Complete(reportPath, report, false,
                    DescribeStartupWait(root));
                yield break;
            }

            if (projectilePersistence)
            {
                // Done once the root is ready, before any Isekai wait or phase runner.
                SuspendTimedProjectileScheduler(root);
            }
            NaturalCraftingResourceSearchResult craftingResources = null;
            NaturalBasicResourceSearchResult basicResources = null;
            // The natural resource searches run only for prepare in the default mode, and their
            // results go to RunPrepare. Every other mode or phase leaves both results null.
            if (phase == "prepare" && !projectilePersistence && !doorPersistence &&
                !creativePersistence && !standardCatalog && !motorHealth && !nativePick)
            {
                craftingResources = new NaturalCraftingResourceSearchResult();
                try
                {
                    // The out arguments write straight into the result object's fields, so one
                    // call fills both gold values and the coal value. Its return value becomes
                    // Success.
                    craftingResources.Success = TryFindNaturalCraftingOres(
                        root,
                        out craftingResources.FirstGold,
                        out craftingResources.SecondGold,
                        out craftingResources.Coal);
                }
                catch (Exception exception)
                {
                    Complete(reportPath, report, false,
                        exception.GetType().Name + ": " + exception.Message);
                    yield break;
                }
                if (!craftingResources.Success)
                {
                    Complete(reportPath, report, false,
                        "InvalidOperationException: The active terrain did not naturally generate two Basic Gold ores and one Coal within the bounded search area.");
                    yield break;
                }
                basicResources = new NaturalBasicResourceSearchResult();
                // FindNaturalBasicResources fills basicResources as it advances. It is stepped by
                // hand so that each of its yields reaches Unity while an exception from MoveNext
                // can still be caught, which yield inside try/catch would not allow.
                var basicSearch = FindNaturalBasicResources(root, basicResources);
                while (true)
                {
                    bool searchAdvanced;
                    object searchYield = null;
                    string searchFailure = null;
                    try
                    {
                        searchAdvanced = basicSearch.MoveNext();
                        if (searchAdvanced)
                        {
                            searchYield = basicSearch.Current;
                        }
                    }
                    catch (Exception exception)
                    {
                        // C# definite assignment requires searchAdvanced to be set on every path,
                        // so the catch sets it even though the failure exits first.
                        searchAdvanced = false;
                        searchFailure = exception.GetType().Name + ": " + exception.Message;
                    }
                    if (searchFailure != null)
                    {
                        Complete(reportPath, report, false, searchFailure);
                        yield break;
                    }
                    if (!searchAdvanced)
                    {
                        break;
                    }
                    // Hands Unity whatever the search yielded, so Unity waits on that value before
                    // the next step.
                    yield return searchYield;
                }
            }
            // Isekai worlds wait before phase work. The projectile mode uses
            // WaitForIsekaiGenerationSaveReady, and every other Isekai case uses
            // EnsureIsekaiGeneratedStructureReady. Both get the shared deadline and are driven
            // with the same manual MoveNext pattern.
            if (expectedPack == BuiltInWorldPackIds.Isekai && projectilePersistence)
            {
                var generationReady = WaitForIsekaiGenerationSaveReady(root, deadline);
                while (true)
                {
                    bool advanced;
                    object generationYield = null;
                    string generationFailure = null;
                    try
                    {
                        advanced = generationReady.MoveNext();
                        if (advanced)
                        {
                            generationYield = generationReady.Current;
                        }
                    }
                    catch (Exception exception)
                    {
                        advanced = false;
                        generationFailure = exception.GetType().Name + ": " + exception.Message;
                    }
                    if (generationFailure != null)
                    {
                        Complete(reportPath, report, false, generationFailure);
                        yield break;
                    }
                    if (!advanced)
                    {
                        break;
                    }
                    yield return generationYield;
                }
            }
            else if (expectedPack == BuiltInWorldPackIds.Isekai)
            {
                var structureReady = EnsureIsekaiGeneratedStructureReady(root, deadline);
                while (true)
                {
                    bool advanced;
                    object structureYield = null;
                    string structureFailure = null;
                    try
                    {
                        advanced = structureReady.MoveNext();
                        if (advanced)
                        {
                            structureYield = structureReady.Current;
                        }
                    }
                    catch (Exception exception)
                    {
                        advanced = false;
                        structureFailure = exception.GetType().Name + ": " + exception.Message;
                    }
                    if (structureFailure != null)
                    {
                        Complete(reportPath, report, false, structureFailure);
                        yield break;
                    }
                    if (!advanced)
                    {
                        break;
                    }
                    yield return structureYield;
                }
            }

            // work stays null for runners that finish synchronously. Runners that return an
            // enumerator are stepped after this try, because their yields cannot sit inside it.
            IEnumerator work = null;
            try
            {
                if (menuRoute)
                {
                    // The active pack of the launched world must equal the pack given on the
                    // command line.
                    if (root.ActivePackId != expectedPack)
                    {
                        throw new InvalidOperationException("The persistence menu route launched a different world pack than requested.");
                    }
                    // The probe expects exactly 36 inventory slots; any other count fails.
                    if (root.Inventory.SlotCount != 36)
                    {
                        throw new InvalidOperationException("Expected the current 36-slot inventory.");
                    }
                    VerifyGameplayHud();
                    if (root.ActivePackId == BuiltInWorldPackIds.Survival)
                    {
                        VerifySurvivalTerrain(root, report, phase);
                    }
                    // Prepare records the world slot. Later phases reuse the saved slot, so the
                    // world ID is read from the same catalog entry in every process.
                    if (phase == "prepare")
                    {
                        report.worldSlot = ResolvePreparedWorldSlot(catalogPath);
                    }
                    // Prepare saves this world ID, and later phases require an ordinal match with
                    // it.
                    var restoredWorldId = ReadWorldId(catalogPath, report.worldSlot);
                    if (phase == "prepare")
                    {
                        report.worldId = restoredWorldId;
                    }
                    else if (!string.Equals(report.worldId, restoredWorldId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The restored stable world ID changed across processes.");
                    }
                }

                if (phase != "prepare")
                {
                    // Every later phase compares actor, pack, pack set hash and the fixture flag
                    // with the saved report. The sample voxel and item content keys are compared
                    // only in the default mode, where no other probe flag is set.
                    if (report.actorId != root.ActorEntityId.Value ||
                        report.packId != root.ActivePackId.Value ||
                        report.packSetHash != root.ActivePackSetHash.ToString() ||
                        !report.fixture ||
                        (!projectilePersistence && !doorPersistence && !creativePersistence && !standardCatalog && !motorHealth && !nativePick &&
                         (report.voxelContentKey !=
                             root.Content.GetDeclaration(root.SampleVoxelContent).Key.Value ||
                          report.itemContentKey !=
                             root.Content.GetDeclaration(root.SampleItemContent).Key.Value)))
                    {
                        throw new InvalidOperationException("The restored actor, pack, or fixture content identity changed across processes.");
                    }
                }

                // The streaming observation phases take precedence over every mode flag. The
                // combined condition given to RequireCatalog asks for the menu route with natural
                // streaming, motor/health and creative persistence all set.
                if (phase == "observe-streaming" || phase == "observe-streaming-planned" ||
                    phase == "observe-natural-flight")
                {
                    RequireCatalog(menuRoute && naturalStreaming && motorHealth && creativePersistence,
                        "Retained streaming observation requires the isolated Creative natural-streaming menu route.");
                    work = ReplayNaturalStreaming(
                        root,
                        report,
                        phase == "observe-streaming-planned",
                        phase == "observe-natural-flight");
                }
                else if (nativePick)
                {
                    // Order matters where flags can coexist. Creative catalog always comes with
                    // creative persistence, and natural flight with both motor/health and
                    // creative, so the more specific mode is tested before creative persistence.
                    work = RunNativePickPhase(root, report, phase);
                }
                else if (motorHealth)
                {
                    work = RunMotorHealthPhase(root, report, phase);
                }
                else if (standardCatalog)
                {
                    work = RunStandardCatalogPhase(root, report, phase);
                }
                else if (creativeCatalog)
                {
                    work = RunCreativeCatalogPhase(root, report, phase);
                }
                else if (creativePersistence)
                {
                    // This runner returns nothing, so it finishes inside this try.
                    RunCreativePhase(root, report, phase);
                }
                else switch (phase)
                {
                    // With no mode flag, the phase name picks one of four steps. The projectile
                    // and door flags choose their own variant of each step, and only some variants
                    // return an enumerator.
                    case "prepare":
                        if (projectilePersistence)
                        {
                            RunProjectilePrepare(root, report);
                        }
                        else if (doorPersistence)
                        {
                            RunDoorPrepare(root, report);
                        }
                        else
                        {
                            work = RunPrepare(root, report, craftingResources, basicResources);
                        }
                        break;
                    case "restore-empty":
                        if (projectilePersistence)
                        {
                            RunProjectileRestorePending(root, report);
                        }
                        else if (doorPersistence)
                        {
                            RunDoorRestoreOpenThenClose(root, report);
                        }
                        else
                        {
                            RunRestoreEmpty(root, report);
                        }
                        break;
                    case "restore-placed":
                        if (projectilePersistence)
                        {
                            RunProjectileRetire(root, report);
                        }
                        else if (doorPersistence)
                        {
                            work = RunDoorRestoreClosedThenBreak(root, report);
                        }
                        else
                        {
                            work = RunRestorePlaced(root, report);
                        }
                        break;
                    case "restore-recovered":
                        if (projectilePersistence)
                        {
                            RunProjectileVerifyRetired(root, report);
                        }
                        else if (doorPersistence)
                        {
                            RunDoorVerifyRemoved(root, report);
                        }
                        else
                        {
                            RunRestoreRecovered(root, report);
                        }
                        break;
                    // The mode runners above accept any phase string; only this switch rejects an
                    // unknown name.
                    default:
                        throw new InvalidOperationException("Unknown persistence probe phase: " + phase + ".");
                }
            }
            catch (Exception exception)
            {
                // Failures from setup or from synchronous runners also go to the allocator failure
                // diagnostics before the report is completed.
                IxdeZaAllocatorFailureDiagnostics.NotifyFailure(exception);
                Complete(reportPath, report, false, exception.GetType().Name + ": " + exception.Message);
                yield break;
            }

            // The using declaration disposes the flattened enumerator when Start leaves this
            // block, including on a failure exit. That runs FlattenPhase's finally, which disposes
            // every nested enumerator still on its stack.
            if (work != null)
            {
                using IEnumerator<object> phaseSteps = FlattenPhase(work);
                while (true)
                {
                    bool advanced;
                    object yielded = null;
                    string phaseFailure = null;
                    try
                    {
                        // Checked before every step, so if the runtime stops mid-phase the probe
                        // fails with the root's status message and the runner is not stepped
                        // again.
                        if (!root.IsReady)
                        {
                            throw new InvalidOperationException("Runtime stopped during persistence probe: " +
                                                                root.StatusMessage);
                        }
                        advanced = phaseSteps.MoveNext();
                        if (advanced)
                        {
                            yielded = phaseSteps.Current;
                        }
                    }
                    catch (Exception exception)
                    {
                        advanced = false;
                        // Keeps the full exception text with its stack trace, which for nested
                        // runners shows the frame that threw.
                        phaseFailure = exception.ToString();
                    }
                    if (phaseFailure != null)
                    {
                        Complete(reportPath, report, false, phaseFailure);
                        yield break;
                    }
                    if (!advanced)
                    {
                        break;
                    }
                    yield return yielded;
                }
            }

            // Success is written only after every work step ran and the root was ready before each
            // one.
            Complete(reportPath, report, true, string.Empty);
        }

        /// <summary>
        /// Flattens nested enumerators depth-first with an explicit stack, so a runner can yield a
        /// sub-enumerator and have its steps run in place. For example, if the outer yields an
        /// enumerator that yields null twice, the result yields null, null and then resumes the
        /// outer one.
        /// </summary>
        private static IEnumerator<object> FlattenPhase(IEnumerator phase)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(phase);
            try
            {
                while (stack.Count > 0)
                {
                    var current = stack.Peek();
                    // A finished enumerator is popped and disposed, and the one below it resumes
                    // on the next pass.
                    if (!current.MoveNext())
                    {
                        stack.Pop();
                        (current as IDisposable)?.Dispose();
                        continue;
                    }

                    var nested = current.Current as IEnumerator;
                    // CustomYieldInstruction implements IEnumerator but is passed on to Unity
                    // instead, so Unity evaluates its wait condition. Null, YieldInstruction and
                    // other values also pass through unchanged.
                    if (nested != null && !(current.Current is CustomYieldInstruction))
                    {
                        stack.Push(nested);
                        continue;
                    }
                    yield return current.Current;
                }
            }
            finally
            {
                // Runs when the flattened iterator is disposed before it finishes, disposing the
                // enumerators still open from innermost to outermost.
                while (stack.Count > 0)
                {
                    (stack.Pop() as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds one string over all slots in index order, using "-" for an empty slot and
        /// key=quantity otherwise, joined by "|". Three slots where only the middle one holds 5 of
        /// key k give -|k=5|-.
        /// </summary>
        private static string CreativeInventoryIdentity(IxdeZaOfflineCompositionRoot root)
        {
            return string.Join("|", Enumerable.Range(0, root.Inventory.SlotCount)
                .Select(index =>
                {
                    var stack = root.Inventory.GetSlot(index);
                    return stack.IsEmpty
                        ? "-"
                        : root.Content.GetDeclaration(stack.Item).Key.Value + "=" + stack.Quantity;
                }));
        }
    }
}
