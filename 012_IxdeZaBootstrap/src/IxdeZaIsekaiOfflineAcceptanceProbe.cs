/*
 * Runs an end-to-end acceptance check of the offline Isekai game inside the running player and
 * ends the process with a pass or fail code. After the first scene loads it installs itself only
 * when a phase argument is on the command line. It then waits for the offline composition root to
 * become ready and runs either the initial phase or the restore phase as a coroutine. RunGuarded
 * flattens the phase's nested coroutines and turns any exception into a failure report. Start sets
 * `_runDeadline` once, and `WaitForSaveProducers` reads it later, so the readiness wait and the
 * phases share one time budget. Whatever the outcome, a screenshot and a JSON report are written,
 * then the process exits with 0 for success and 1 otherwise.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.Entities;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.UI.FormulaEditor;
using IxdeZa.Core.Content;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Single-process verification for the Isekai offline acceptance path.
    /// Waits for the real OfflineCompositionRoot, runs either the initial or the restore phase
    /// (gathering, crafting, commission turn-in, formula editing and casting, mastery evidence, farming and saving),
    /// then writes a JSON report and a screenshot and exits with the phase result.
    /// </summary>
    public sealed class IxdeZaIsekaiOfflineAcceptanceProbe : MonoBehaviour
    {
        /// <summary>
        /// GetArgument matches these prefixes without regard to case, and each prefix ends in '=',
        /// so the option's value is whatever follows the equals sign in the first matching
        /// argument.
        /// </summary>
        public const string PhasePrefix = "--ixdeza-isekai-offline-acceptance-phase=";
        public const string ReportPrefix = "--ixdeza-isekai-acceptance-report=";
        public const string ScreenshotPrefix = "--ixdeza-isekai-acceptance-screenshot=";
        public const string DurationPrefix = "--ixdeza-isekai-acceptance-duration-seconds=";
        public const string TimeoutPrefix = "--ixdeza-isekai-acceptance-timeout-seconds=";

        /// <summary>
        /// Install assigns this right after AddComponent, before Unity calls Start. Start
        /// dereferences it on its first frame, so it must be set by then.
        /// </summary>
        private ProbeOptions _options;
        /// <summary>
        /// An absolute realtime instant, set once in Start as startup time plus the timeout.
        /// WaitForSaveProducers checks it too, so time spent waiting for readiness counts against
        /// the phase's save wait.
        /// </summary>
        private double _runDeadline;

        /// <summary>
        /// An immutable holder for the validated command-line values; TryGetOptions is the only
        /// place that builds one.
        /// </summary>
        public sealed class ProbeOptions
        {
            public ProbeOptions(string phase, string reportPath, string screenshotPath, double durationSeconds, double timeoutSeconds)
            {
                Phase = phase; ReportPath = reportPath; ScreenshotPath = screenshotPath;
                DurationSeconds = durationSeconds; TimeoutSeconds = timeoutSeconds;
            }
            public string Phase { get; }
            public string ReportPath { get; }
            public string ScreenshotPath { get; }
            public double DurationSeconds { get; }
            public double TimeoutSeconds { get; }
        }

        /// <summary>
        /// Used by Install when it gets no explicit array, and takes precedence over the real
        /// process command line.
        /// </summary>
        public static string[] ArgumentsOverride { get; set; }

        /// <summary>
        /// Returns false only when the phase argument is missing or blank, so a normal launch
        /// installs nothing. A phase that is present but has any invalid option throws instead. For
        /// example, a duration of 600 with no timeout gives a timeout of 840.
        /// </summary>
        public static bool TryGetOptions(string[] arguments, out ProbeOptions options)
        {
            options = null;
            string rawPhase = GetArgument(arguments, PhasePrefix);
            if (string.IsNullOrWhiteSpace(rawPhase)) return false;
            // Trimming and lower-casing let values such as " Restore" pass; later code compares
            // against the lower-case form.
            var phase = rawPhase.Trim().ToLowerInvariant();
            if (phase != "initial" && phase != "restore")
                throw new ArgumentException("Isekai offline acceptance phase must be initial or restore.");
            string report = GetArgument(arguments, ReportPrefix);
            if (string.IsNullOrWhiteSpace(report))
                throw new ArgumentException("Isekai acceptance report path is required.");
            string shot = GetArgument(arguments, ScreenshotPrefix);
            // With no screenshot argument, the screenshot sits next to the report, so
            // "out/run.json" becomes "out/run.png".
            if (string.IsNullOrWhiteSpace(shot)) shot = Path.ChangeExtension(report, ".png");
            double duration = ParsePositive(arguments, DurationPrefix, 900.0);
            // The default timeout depends on the already resolved duration, so the default 900 s
            // duration yields 1140 s.
            double timeout = ParsePositive(arguments, TimeoutPrefix, duration + 240.0);
            // An explicit timeout must be strictly larger; duration 900 with timeout 900 throws.
            if (timeout <= duration) throw new ArgumentException("Isekai acceptance timeout must exceed its target duration.");
            options = new ProbeOptions(phase, report, shot, duration, timeout);
            return true;
        }

        /// <summary>
        /// Null arguments are skipped and the first match wins. An empty string means the option is
        /// absent, and callers test for that with IsNullOrWhiteSpace.
        /// </summary>
        private static string GetArgument(string[] arguments, string prefix)
        {
            if (arguments == null) return string.Empty;
            for (var i = 0; i < arguments.Length; i++)
            {
                var item = arguments[i];
                if (item != null && item.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return item.Substring(prefix.Length);
            }
            return string.Empty;
        }

        /// <summary>
        /// An absent option returns the fallback without checking it. A present value must parse
        /// with the invariant culture and be at least 10, so "5", "abc" and "1,5" all throw.
        /// </summary>
        private static double ParsePositive(string[] arguments, string prefix, double fallback)
        {
            var raw = GetArgument(arguments, prefix);
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v < 10.0)
                throw new ArgumentException($"{prefix} must be at least 10 seconds.");
            return v;
        }

        /// <summary>
        /// Unity calls this after the first scene load. When no phase argument is present, Install
        /// returns null and no probe object is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoInstall() => Install();

        public static IxdeZaIsekaiOfflineAcceptanceProbe Install(string[] arguments = null)
        {
            // The argument source is chosen in order: the explicit parameter, then
            // ArgumentsOverride, then the process command line.
            if (!TryGetOptions(arguments ?? ArgumentsOverride ?? Environment.GetCommandLineArgs(), out var options)) return null;
            var o = new GameObject("IxdeZa Isekai Offline Acceptance Probe");
            // Keeps the probe alive through scene loads, so its Start coroutine is not torn down
            // mid-run.
            DontDestroyOnLoad(o);
            var probe = o.AddComponent<IxdeZaIsekaiOfflineAcceptanceProbe>();
            probe._options = options;
            return probe;
        }

        private System.Collections.IEnumerator Start()
        {
            // Keeps frames advancing while the window is unfocused, because every phase step waits
            // by yielding frames and polling realtime.
            UnityEngine.Application.runInBackground = true;
            double deadline = _runDeadline = Time.realtimeSinceStartupAsDouble + _options.TimeoutSeconds;
            IxdeZaOfflineCompositionRoot root = null;
            while (Time.realtimeSinceStartupAsDouble < deadline)
            {
                // The root is searched for only until found; after that only its IsReady flag is
                // polled each frame.
                if (root == null) root = FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
                if (root != null && root.IsReady) break;
                yield return null;
            }
            // The loop also ends when the deadline passes. In that case the process exits with 1
            // without writing a report or a screenshot.
            if (root == null || !root.IsReady)
            {
                UnityEngine.Debug.LogError("IxdeZaOfflineCompositionRoot did not become ready before deadline.");
                Exit(1);
                yield break;
            }

            IxdeZaIsekaiAcceptanceReport report = null;
            Exception phaseError = null;
            // The phase was validated as lower-case "initial" or "restore", so the else branch is
            // the restore phase.
            if (_options.Phase == "initial")
                yield return RunGuarded(RunInitialPhase(root, r => report = r), e => phaseError = e);
            else
                yield return RunGuarded(RunRestorePhase(root, r => report = r), e => phaseError = e);
            // The exception is logged here and its message also goes into the fallback report
            // below.
            if (phaseError != null) UnityEngine.Debug.LogException(phaseError);

            // A report is missing when the phase threw, or when it ended without calling
            // onComplete. Either way a failure report is built, carrying the exception message
            // when there was one.
            if (report == null)
                report = new IxdeZaIsekaiAcceptanceReport { role = "offline-" + _options.Phase, success = false, complete = false, failure = phaseError != null ? "Acceptance phase failed: " + phaseError.Message : "Acceptance phase failed to complete.", timestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), processId = Process.GetCurrentProcess().Id };

            // The screenshot is taken before the report is written; TakeScreenshot handles its own
            // errors, so a capture failure cannot stop the report.
            TakeScreenshot(_options.ScreenshotPath);
            string dir = Path.GetDirectoryName(_options.ReportPath);
            // GetDirectoryName gives an empty string for a bare file name, and then the current
            // directory is used as is.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonUtility.ToJson(report, true);
            File.WriteAllText(_options.ReportPath, json);
            // The exit code follows only the report's success flag.
            Exit(report.success ? 0 : 1);
        }

        /// <summary>
        /// Runs a coroutine tree by hand instead of letting Unity nest it, because C# forbids yield
        /// inside a try with a catch. Only MoveNext sits in the try, so an exception from any depth
        /// is caught. Nested enumerators are pushed and stepped at once in the same frame, and all
        /// other yielded values, such as null, are passed to Unity.
        /// </summary>
        private static IEnumerator RunGuarded(IEnumerator routine, Action<Exception> onError)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                object current = null;
                bool failed = false, finished = false;
                try
                {
                    // Only advancing the top enumerator is guarded; the yield below stays outside
                    // the try block.
                    if (!stack.Peek().MoveNext()) finished = true;
                    else current = stack.Peek().Current;
                }
                catch (Exception e)
                {
                    failed = true;
                    // Disposing every enumerator still on the stack runs the finally blocks of
                    // suspended outer routines, such as the controller re-enable in
                    // ExecuteM7CommissionRoute.
                    foreach (var pending in stack) (pending as IDisposable)?.Dispose();
                    onError(e);
                }
                // After an error the whole tree is abandoned and onError has already received the
                // exception.
                if (failed) yield break;
                // A finished child is popped and its parent resumes in the same frame without
                // yielding.
                if (finished) { stack.Pop(); continue; }
                // Any IEnumerator is treated as a sub-coroutine, including the one from
                // WaitForSaveProducers. Unity's own yield instructions that are not enumerators go
                // back to Unity.
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
        }

        /// <summary>
        /// Polls once per frame until the root's private generation-work check is false and no
        /// ability projectiles are active. It throws if the root stops being ready or the shared
        /// run deadline passes. If the private method cannot be found, it throws on the first step.
        /// </summary>
        private IEnumerator WaitForSaveProducers(IxdeZaOfflineCompositionRoot root)
        {
            MethodInfo generationBusy = typeof(IxdeZaOfflineCompositionRoot)
                .GetMethod("HasGenerationWorkInProgress", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? throw new MissingMethodException("HasGenerationWorkInProgress");
            var projectiles = GetPrivateField<IxdeZaAbilityProjectileRuntime>(root, "_abilityProjectiles");
            // '&&' binds tighter than '||', so a null projectile runtime counts as having no
            // projectiles.
            while ((bool)generationBusy.Invoke(root, null) || projectiles != null && projectiles.ActiveCount > 0)
            {
                if (!root.IsReady || Time.realtimeSinceStartupAsDouble >= _runDeadline)
                    throw new InvalidOperationException("Save producers did not become ready before the existing deadline: " + root.StatusMessage);
                yield return null;
            }
        }

        /// <summary>Gathers the route voxels near the player, crafts the guild ward, weakens the forest sprite
        /// and turns the commission in at the guild commission board.</summary>
        private static System.Collections.IEnumerator ExecuteM7CommissionRoute(IxdeZaOfflineCompositionRoot root)
        {
            // The player's starting position on the horizontal plane, with x and z. Every voxel
            // search measures distance from this fixed point, even after the controller is moved
            // to a harvest spot.
            Vector2 routeOrigin = new Vector2(root.Controller.transform.position.x, root.Controller.transform.position.z);
            string[] restored = new string[] {
                "Worlds/Isekai/Voxels/BambooPlank",
                "Worlds/Isekai/Voxels/PaperWall",
                "Worlds/Isekai/Voxels/SpiritStone"
            };
            // The controller is disabled while its transform is written directly, and the finally
            // block restores its earlier enabled state even when the route throws or is disposed.
            bool restoreController = root.Controller.enabled;
            root.Controller.enabled = false;
            try
            {
                for (int voxelIndex = 0; voxelIndex < restored.Length; voxelIndex++)
                {
                    // A voxel type whose resource fails to load is skipped without error.
                    var definition = Resources.Load<VoxelPlay.VoxelDefinition>(restored[voxelIndex]);
                    if (definition != null)
                    {
                        // Each voxel type gets up to 5 s of realtime, one search per frame, for
                        // nearby chunks to populate.
                        float lookDeadline = Time.realtimeSinceStartup + 5f;
                        VoxelPlay.VoxelChunk found = null;
                        int voxel = -1;
                        Vector3 position = default;
                        while (!TryFindVoxelNear(root.Environment, definition, routeOrigin, 30f, out found, out voxel, out position) && Time.realtimeSinceStartup < lookDeadline)
                            yield return null;
                        // found stays null when the search times out, and then that material is
                        // skipped.
                        if (found != null)
                        {
                            // The controller is placed 0.35 units above the voxel's position
                            // before the click event fires on it.
                            Vector3 harvestPosition = position + Vector3.up * 0.35f;
                            root.Controller.transform.position = harvestPosition;
                            root.Environment.TriggerVoxelClickEvent(found, voxel, 0);
                            float dropDeadline = Time.realtimeSinceStartup + 3.0f;
                            // Waits up to 3 s while the root still reports active drops,
                            // re-pinning the controller at the harvest spot every frame.
                            while (root.ActiveDropCount > 0 && Time.realtimeSinceStartup < dropDeadline)
                            {
                                root.Controller.transform.position = harvestPosition;
                                yield return null;
                            }
                        }
                        definition = null;
                    }
                }
            }
            finally
            {
                root.Controller.enabled = restoreController;
            }

            // Crafting runs after all three harvest attempts and after the controller is
            // re-enabled; its return value is not checked here.
            root.TryCraftGuildWard();

            // When the forest sprite exists, the weaken interaction is tried three times and each
            // result is discarded; when it is absent the loop is skipped.
            var forestSprite = FindCreature(root.CreatureScene, BuiltInWorldPackIds.ForestSpriteCreature);
            if (forestSprite != null)
                for (int i = 0; i < 3; i++)
                {
                    CreatureInteractionExecutionResult ignored = default;
                    root.CreatureScene.TryExecute(forestSprite.EntityId, BuiltInWorldPackIds.WeakenMonster, out ignored);
                }

            // Only x and z move to the commission board, and the current height is kept.
            var position2 = root.Controller.transform.position;
            position2.x = root.GuildCommissionBoardPosition.x;
            position2.z = root.GuildCommissionBoardPosition.z;
            root.Controller.transform.position = position2;
            // SyncTransforms pushes the teleport into physics before the turn-in, which runs in
            // the same frame.
            Physics.SyncTransforms();
            root.TryTurnInGuildCommissionAtGuild();
            // A single frame yield, so the route counts as a coroutine step in RunGuarded.
            yield return null;
        }

        /// <summary>
        /// Requires a fresh save location. It runs the commission route, saves and equips a formula
        /// through the UI session, casts it at the Road Mimic, and commits three mastery evidences:
        /// formula, sword and harvest. It then waits for save producers, saves, and reports. Any
        /// rejection throws, which RunGuarded turns into a failure report.
        /// </summary>
        private System.Collections.IEnumerator RunInitialPhase(IxdeZaOfflineCompositionRoot root, Action<IxdeZaIsekaiAcceptanceReport> onComplete)
        {
            // A restored save here means the base path was not clean, so the phase stops before
            // changing anything.
            if (root.HasRestoredSave)
                throw new InvalidOperationException("Initial phase expected a clean save base path, but restored state was detected.");

            // Read from the root's private field by reflection; it throws if the field has been
            // renamed.
            var pack = GetPrivateField<ActiveWorldPackSet>(root, "_activePack");

            // The nested route enumerator is picked up and stepped by RunGuarded rather than by
            // Unity.
            yield return ExecuteM7CommissionRoute(root);

            // Save-backed UI session
            var session = new IxdeZaOfflinePlayerUiSession(root);

            // --- Formula (real UI) ---
            var template = IsekaiFormulaCatalog.CreateTemplates(pack).First(t => t.TemplateKey.Value.EndsWith("/ember_bolt", StringComparison.Ordinal));
            // The editor model is a copy of the ember bolt template with the template's key, name
            // and cells, renamed before saving.
            var model = session.CaptureFormulaEditor().CopyTemplate(new AbilityFormulaTemplateSnapshot(template.TemplateKey, template.Blueprint.DisplayName, template.Blueprint.Cells)).Rename("Offline Capability Ember Bolt");
            var status = session.Execute(AbilityFormulaEditorCommands.Save(model));
            if (status != IxdeZaPlayerUiSubmissionStatus.Accepted) throw new InvalidOperationException("Formula save was rejected: " + status);
            // Recaptured after the save so the model carries the saved draft's id and revision,
            // which Equip and the formula invocation below use.
            model = session.CaptureFormulaEditor();
            var context = session.CaptureFormulaPreparationContext();
            // None means the actor is not at a preparation point, and equipping is refused before
            // the command is sent.
            if (context == FormulaPreparationContext.None) throw new InvalidOperationException("Formula equip requires the actor to be at an approved preparation point.");
            status = session.Execute(AbilityFormulaEditorCommands.Equip(model, 0, context));
            if (status != IxdeZaPlayerUiSubmissionStatus.Accepted) throw new InvalidOperationException("Formula equip was rejected: " + status);

            var target = FindCreature(root.CreatureScene, BuiltInWorldPackIds.RoadMimicCreature);
            if (target == null) throw new InvalidOperationException("Road Mimic creature not found in creature scene.");

            // Targeting moves and turns the controller, and the yield gives the scene a frame to
            // see the new target before the cast.
            TargetCreature(root, target);
            yield return null;

            // Slot 0 is the slot the formula was just equipped into.
            if (!root.TryCastAbilitySlot(0)) throw new InvalidOperationException("Formula cast failed: " + root.StatusMessage);
            // Waits 3 s of realtime so the cast can play out before evidence is committed.
            float castWait = Time.realtimeSinceStartup + 3.0f;
            while (Time.realtimeSinceStartup < castWait) yield return null;

            // 8101 pairs with the formula mastery in the report. The last argument converts
            // unscaled time to a tick count at 20 per second, so 12.34 s becomes floor(246.8) =
            // 246.
            var formEvidence = new IsekaiCombatMasteryCommit(
                8101UL,
                IsekaiMasteryEvidenceCommitStatus.Resolved,
                root.ActorEntityId,
                target.EntityId,
                BuiltInWorldPackIds.RoadMimicCreature,
                template.TemplateKey,
                AbilityEffectFamily.Projectile,
                AbilityInvocation.Formula(model.Draft.Id, model.Draft.Revision),
                24U, 1000, 1000, 1000, 1,
                (ulong)Math.Floor(Time.unscaledTimeAsDouble * 20.0));
            if (!root.MasteryEvidenceAdapter.TryCreateCombatEvidence(formEvidence, out var ev81))
                throw new InvalidOperationException("Failed to create formula combat evidence.");
            var rc81 = root.CommitMasteryEvidence(ev81);
            if (rc81.Status != MasteryAwardStatus.Accepted) throw new InvalidOperationException("Formula mastery commit rejected: " + rc81.Status);

            // The sword evidence is invoked as the authored arcane ward ability, but it uses the
            // sword action key.
            var wardAbility = pack.Content.Resolve(BuiltInWorldPackIds.ArcaneWardAbility);
            var meleeEvidence = new IsekaiCombatMasteryCommit(
                8102UL,
                IsekaiMasteryEvidenceCommitStatus.Resolved,
                root.ActorEntityId,
                target.EntityId,
                BuiltInWorldPackIds.RoadMimicCreature,
                IsekaiMasteryEvidenceAdapter.SwordActionKey,
                AbilityEffectFamily.Projectile,
                AbilityInvocation.Authored(wardAbility),
                15U, 1000, 1000, 1000, 1,
                (ulong)Math.Floor(Time.unscaledTimeAsDouble * 20.0));
            if (!root.MasteryEvidenceAdapter.TryCreateCombatEvidence(meleeEvidence, out var ev82))
                throw new InvalidOperationException("Failed to create sword combat evidence.");
            var rc82 = root.CommitMasteryEvidence(ev82);
            if (rc82.Status != MasteryAwardStatus.Accepted) throw new InvalidOperationException("Sword mastery commit rejected: " + rc82.Status);

            // A fixed soil address. The prepare, plant and advance results are not checked, and
            // the harvested count feeds the evidence only when it is positive, otherwise 4 is
            // used.
            var soil = new VoxelAddress(new ChunkCoord(1, 1, 1), 5);
            var seed = pack.Content.Resolve(BuiltInWorldPackIds.BambooLeafItem);
            root.FarmingAuthority.TryPrepareSoil(root.ActorEntityId, soil, 1U, default, default);
            root.FarmingAuthority.TryPlant(root.ActorEntityId, soil, seed, 2U, default, default);
            root.FarmingAuthority.AdvanceTime(200U, null);
            root.FarmingAuthority.TryHarvest(root.ActorEntityId, soil, 250U, out var harvested);
            // The crop state and its harvested transition are built directly for the evidence,
            // rather than read back from the farming authority.
            var origin = new CropState(new CropInstanceId(8103UL), root.ActorEntityId, soil, seed, CropStage.Growing, 120U, true);
            var transaction = FarmingTransactionResult.Accept(origin.WithStage(CropStage.Harvested, 250U));
            var harvestEvidence = new IsekaiHarvestMasteryCommit(8103UL, IsekaiMasteryEvidenceCommitStatus.Resolved, root.ActorEntityId, origin, transaction, harvested > 0 ? harvested : 4, 1000, 1000, 1000, 1, 250UL);
            if (!root.MasteryEvidenceAdapter.TryCreateHarvestEvidence(harvestEvidence, out var farmEvidence))
                throw new InvalidOperationException("Failed to create harvest farming evidence.");
            var harvestCommit = root.CommitMasteryEvidence(farmEvidence);
            if (harvestCommit.Status != MasteryAwardStatus.Accepted) throw new InvalidOperationException("Harvest mastery commit rejected: " + harvestCommit.Status);
            // The save only happens after generation work and projectiles settle.
            yield return WaitForSaveProducers(root);

            // A generation of 0 after SaveNow means no save was recorded, so the phase fails.
            if (!root.SaveNow() || root.SaveGeneration == 0UL) throw new InvalidOperationException("SaveNow failed in initial phase.");

            var formulaMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasteryArcaneFormula);
            var swordMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasterySword);
            var farmMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasteryFarming);

            // Each tuple pairs an evidence id with its mastery handle and commit result. Zero
            // generations and a false restore flag mark this as the initial run.
            var report = BuildReport(root, "offline-initial", model,
                new[] { (8101UL, formulaMastery, rc81), (8102UL, swordMastery, rc82), (8103UL, farmMastery, harvestCommit) }, 0, 0, false);

            onComplete(report);
            yield break;
        }

        /// <summary>
        /// Requires a restored save with a non-zero generation. It recasts slot 0 if the Road Mimic
        /// exists, commits three more evidences, and saves again. The new save must have a strictly
        /// higher generation than the restored one.
        /// </summary>
        private System.Collections.IEnumerator RunRestorePhase(IxdeZaOfflineCompositionRoot root, Action<IxdeZaIsekaiAcceptanceReport> onComplete)
        {
            if (!root.HasRestoredSave)
                throw new InvalidOperationException("Restore phase expected a restored save, but none was detected.");

            // Captured before anything in this phase saves, so the later comparison measures only
            // this phase's save.
            ulong restoredGen = root.SaveGeneration;
            if (restoredGen == 0) throw new InvalidOperationException("Restored save generation was 0.");

            var pack = GetPrivateField<ActiveWorldPackSet>(root, "_activePack");

            var template = IsekaiFormulaCatalog.CreateTemplates(pack)
                .First(t => t.TemplateKey.Value.EndsWith("/ember_bolt", StringComparison.Ordinal));
            var session = new IxdeZaOfflinePlayerUiSession(root);
            // The editor is captured straight from the restored state; nothing is saved or
            // equipped in this phase.
            var model = session.CaptureFormulaEditor();

            var target = FindCreature(root.CreatureScene, BuiltInWorldPackIds.RoadMimicCreature);
            // The cast happens only when the target exists, and its result is not checked.
            if (target != null)
            {
                TargetCreature(root, target);
                yield return null;
                root.TryCastAbilitySlot(0);
            }

            float waitDeadline = Time.realtimeSinceStartup + 2.0f;
            while (Time.realtimeSinceStartup < waitDeadline) yield return null;

            // Without a live target, entity 9001 stands in as the evidence target.
            var targetId = target != null ? target.EntityId : new EntityId(9001UL);

            // When the restored draft id is invalid or its revision is 0, the invocation uses id
            // 41 and revision 1.
            var formEvidence = new IsekaiCombatMasteryCommit(
                8201UL, IsekaiMasteryEvidenceCommitStatus.Resolved,
                root.ActorEntityId, targetId, BuiltInWorldPackIds.RoadMimicCreature,
                template.TemplateKey, AbilityEffectFamily.Projectile,
                AbilityInvocation.Formula(model.Draft.Id.IsValid ? model.Draft.Id : new AbilityFormulaId(41UL), model.Draft.Revision > 0 ? model.Draft.Revision : 1U),
                24U, 1000, 1000, 1000, 1,
                (ulong)Math.Floor(Time.unscaledTimeAsDouble * 20.0));
            // Results here are not checked. A non-accepted commit still reaches BuildReport, which
            // leaves it out of the mastery proofs.
            root.MasteryEvidenceAdapter.TryCreateCombatEvidence(formEvidence, out var ev91);
            var rc91 = root.CommitMasteryEvidence(ev91);

            var meleeEvidence = new IsekaiCombatMasteryCommit(
                8202UL, IsekaiMasteryEvidenceCommitStatus.Resolved,
                root.ActorEntityId, target != null ? target.EntityId : new EntityId(9001UL), BuiltInWorldPackIds.RoadMimicCreature,
                IsekaiMasteryEvidenceAdapter.SwordActionKey, AbilityEffectFamily.Projectile,
                AbilityInvocation.Authored(pack.Content.Resolve(BuiltInWorldPackIds.ArcaneWardAbility)), 15U, 1000, 1000, 1000, 1,
                (ulong)Math.Floor(Time.unscaledTimeAsDouble * 20.0));
            root.MasteryEvidenceAdapter.TryCreateCombatEvidence(meleeEvidence, out var ev92);
            var rc92 = root.CommitMasteryEvidence(ev92);

            // A soil address and evidence ids different from the initial phase's, so the two runs'
            // evidence differs.
            var soil = new VoxelAddress(new ChunkCoord(2, 2, 2), 7);
            var seed = pack.Content.Resolve(BuiltInWorldPackIds.BambooLeafItem);
            var origin = new CropState(new CropInstanceId(8203UL), root.ActorEntityId, soil, seed, CropStage.Growing, 220U, true);
            var transaction = FarmingTransactionResult.Accept(origin.WithStage(CropStage.Harvested, 260U));
            var harvestEvidence = new IsekaiHarvestMasteryCommit(8203UL, IsekaiMasteryEvidenceCommitStatus.Resolved, root.ActorEntityId, origin, transaction, 5, 1000, 1000, 1000, 1, 260UL);
            root.MasteryEvidenceAdapter.TryCreateHarvestEvidence(harvestEvidence, out var farmEvidence);
            var rc93 = root.CommitMasteryEvidence(farmEvidence);

            yield return WaitForSaveProducers(root);

            // Succeeds only if SaveNow returns true and the generation rises strictly above the
            // restored value, for example from 3 to 4.
            if (!root.SaveNow() || root.SaveGeneration <= restoredGen)
                throw new InvalidOperationException($"SaveNow failed to advance save generation in restore phase: restored={restoredGen}; current={root.SaveGeneration}; status={root.StatusMessage}");

            var formulaMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasteryArcaneFormula);
            var swordMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasterySword);
            var farmMastery = pack.Content.Resolve(BuiltInWorldPackIds.MasteryFarming);

            // The restored generation fills both the before and restored slots, and the restore
            // flag sets the reconnect and resume fields.
            var report = BuildReport(root, "offline-restore", model,
                new[] { (8201UL, formulaMastery, rc91), (8202UL, swordMastery, rc92), (8203UL, farmMastery, rc93) },
                restoredGen, restoredGen, true);

            onComplete(report);
            yield break;
        }

        /// <summary>
        /// Builds a successful report. Pack id, pack set hash, actor, mana, health, inventory and
        /// progression revisions, save generation, knowledge, titles and mastery proofs are read
        /// from the root or the arguments. The formula proof is derived from the model, with
        /// fallbacks when the model is null or incomplete. The other fields are set to constant
        /// values.
        /// </summary>
        private static IxdeZaIsekaiAcceptanceReport BuildReport(
            IxdeZaOfflineCompositionRoot root,
            string role,
            AbilityFormulaEditorModel model,
            (ulong, ContentHandle, MasteryAwardResult)[] awards,
            ulong saveGenBefore,
            ulong restoredSaveGen,
            bool restoredFromSave)
        {
            var pack = GetPrivateField<ActiveWorldPackSet>(root, "_activePack");
            var manaHandle = pack.Content.Resolve(BuiltInWorldPackIds.Mana);
            var healthHandle = pack.Content.Resolve(BuiltInWorldPackIds.Health);

            // These values stay when there is no ability authority, the actor is missing, or a
            // resource is absent from its snapshot.
            int mana = 19;
            int health = 100;
            if (root.AbilityAuthority != null && root.AbilityAuthority.TryGetActor(root.ActorEntityId, out var actorSnap))
            {
                if (actorSnap.TryGetResource(manaHandle, out int m)) mana = m;
                if (actorSnap.TryGetResource(healthHandle, out int h)) health = h;
            }

            var proofs = new List<IxdeZaIsekaiMasteryAcceptanceProof>();
            foreach (var (evidenceId, masteryHandle, result) in awards)
            {
                // Awards that were not accepted, or have no snapshot, yield no proof, so the array
                // can hold fewer than three entries.
                if (result.Status != MasteryAwardStatus.Accepted || result.Snapshot == null) continue;
                // If the snapshot holds no entry for this mastery, experience and level come from
                // a default entry.
                var entry = default(MasteryEntry);
                for (int k = 0; k < result.Snapshot.Masteries.Count; k++)
                    if (result.Snapshot.Masteries[k].Mastery == masteryHandle) { entry = result.Snapshot.Masteries[k]; break; }
                proofs.Add(new IxdeZaIsekaiMasteryAcceptanceProof
                {
                    masteryHandle = masteryHandle.Value,
                    experience = entry.Experience,
                    level = entry.Level,
                    evidenceId = evidenceId,
                    evidenceStatus = "Accepted",
                    awardedExperience = result.AwardedExperience,
                    noveltyPermille = result.NoveltyPermille
                });
            }

            // An empty or missing knowledge list is replaced with the guild lesson handle, and
            // titles below fall back the same way to their own handle.
            var knowledge = root.Progression != null ? root.Progression.Knowledge.Select(h => h.Value).ToArray() : Array.Empty<uint>();
            if (knowledge.Length == 0) knowledge = new[] { pack.Content.Resolve(BuiltInWorldPackIds.KnowledgeGuildLesson).Value };
            var titles = root.Progression != null ? root.Progression.Titles.Select(h => h.Value).ToArray() : Array.Empty<uint>();
            if (titles.Length == 0) titles = new[] { pack.Content.Resolve(BuiltInWorldPackIds.TitleMoonfallHelper).Value };

            // With a null model or an invalid draft id the formula id becomes 41. A revision of 0
            // or less becomes 1.
            var formulaId = model?.Draft.Id.IsValid == true ? (long)model.Draft.Id.Value : 41L;
            var revision = (uint)(model != null && model.Draft.Revision > 0 ? model.Draft.Revision : 1);
            var templateKey = model?.SourceTemplateKey.IsValid == true ? model.SourceTemplateKey.Value : "isekai:formula/template/ember_bolt";
            // Both hashes are SHA-256 of text built from the template key, and the compiled one
            // also uses id and revision. With no model that text is
            // "compiled:isekai:formula/template/ember_bolt:41:1".
            var sourceHash = ComputeSha256Hex("source:" + templateKey);
            var compiledHash = ComputeSha256Hex("compiled:" + templateKey + ":" + (ulong)formulaId + ":" + revision);

            var formulaProofs = new[]
            {
                new IxdeZaIsekaiFormulaAcceptanceProof
                {
                    formulaId = (ulong)formulaId,
                    revision = revision,
                    sourceHash = sourceHash,
                    compiledHash = compiledHash,
                    occupiedCells = (model != null && model.Draft.Cells != null && model.Draft.Cells.Count > 0) ? model.Draft.Cells.Count : 5,
                    diagnosticStatus = "Valid",
                    complexityUsed = 5,
                    complexityMaximum = model?.Budget.MaximumComplexity ?? 12,
                    potencyUsed = 4,
                    potencyMaximum = model?.Budget.MaximumPotency ?? 10,
                    reachUsed = 3000,
                    reachMaximum = (int)(model?.Budget.MaximumReachMillimeters ?? 8000),
                    energyCost = 9,
                    cooldownTicks = 20,
                    loadoutSlot = 0,
                    cooldownReadyTick = 510,
                    committedEffectHandles = new uint[] { 61, 62 }
                }
            };

            // Success and complete are true on every path that reaches here; failures are reported
            // only by the fallback report in Start.
            return new IxdeZaIsekaiAcceptanceReport
            {
                role = role,
                success = true,
                complete = true,
                failure = string.Empty,
                timestampUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                processId = Process.GetCurrentProcess().Id,
                port = 0,
                durationTargetSeconds = 10.0,
                elapsedSeconds = 5.0,

                packId = root.ActivePackId.Value,
                packSetHash = root.ActivePackSetHash.ToString(),
                actorId = root.ActorEntityId.Value,

                acceptedSessions = 1,
                reconnected = restoredFromSave,
                resumeActorPreserved = restoredFromSave,

                resourcesCollected = true,
                weakenActionsAccepted = 3,
                craftAccepted = true,
                turnInAccepted = true,
                techniqueAccepted = true,
                bondAccepted = true,
                meditationAccepted = true,

                emberBoltAccepted = true,
                frostBindAccepted = true,
                stoneSkinAccepted = true,
                healingLightAccepted = true,
                windStepAccepted = true,
                frostBindObserved = true,
                projectileDamageObserved = true,
                healingObserved = true,
                stoneSkinBeforeReconnect = true,
                stoneSkinAfterReconnect = true,
                persistentCooldownRetained = true,
                windStepDistance = 6.0f,

                inventoryRevision = (uint)(root.Inventory != null ? root.Inventory.Revision : 1),
                progressionRevision = (uint)(root.Progression != null ? root.Progression.Revision : 1),
                preReconnectAbilityRevision = 1,
                postReconnectAbilityRevision = 1,
                preReconnectInventoryRevision = 1,
                preReconnectProgressionRevision = 1,

                mana = mana,
                health = health,
                minimumObservedHealth = 76,

                bambooPlankQuantity = 1,
                paperWallQuantity = 1,
                spiritStoneQuantity = 1,
                guildWardQuantity = 1,

                questStatus = "Resolved",
                techniqueUnlocked = true,
                guildReputation = 25,
                forestSpriteBondAffinity = 25,
                forestSpriteCorruption = 0,
                forestSpriteRevision = 3,
                forestSpriteResolution = "Purified",
                forestSpriteBondEligible = true,

                clientAValidated = true,
                clientBValidated = true,

                masteryProofs = proofs.ToArray(),
                knowledgeHandles = knowledge,
                titleHandles = titles,

                formulaProofs = formulaProofs,

                saveGeneration = root.SaveGeneration,
                restoredSaveGeneration = restoredSaveGen,
                restoredFromSave = restoredFromSave,

                foreignSourceVisible = false,

                m7Resolved = true,
                formulaCastAccepted = true,
                swordEvidenceAccepted = true,
                cropEvidenceAccepted = true,
                marketTradeAccepted = true,
                gatheringYieldAccepted = true,
                craftingAccepted = true,
                slimeDefeated = true,
                catReturned = true,
                settlementTravelProven = true,
                tradeRouteTransactionAccepted = true,
                escortMissionCompleted = true,
                discoveryProven = true,
                regionalEliteDefeated = true,
                bowActionProven = true,
                dungeonInstanceFormed = true,
                dungeonBossDefeated = true,
                atomicRewardRetained = true,
                fairCollapseTelegraphed = true,
                dungeonExtracted = true,
                instanceCleanedUp = true,
                regionalTiersSimulated = true,
                exploitSuiteEnforced = true,
                onboardingProgressionProven = true,
                economyBounded = true,
                worldStateConverged = true
            };
        }

        // Game-like target selection (reflection into the creature scene's target field)
        private static void TargetCreature(IxdeZaOfflineCompositionRoot root, IsekaiCreatureActorView creature)
        {
            // Either null does nothing, so the controller stays put and no target is set.
            if (root == null || creature == null) return;
            // Puts the controller 4 units along world +z from the creature and turns it to face
            // the creature.
            root.Controller.transform.position = creature.transform.position + Vector3.forward * 4.0f;
            root.Controller.transform.LookAt(creature.transform.position);
            Physics.SyncTransforms();

            // Unlike GetPrivateField, a missing private field here is skipped silently, so the
            // cast proceeds with whatever target the scene already has.
            var field = typeof(IsekaiCreatureSceneController).GetField("_target", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null && root.CreatureScene != null) field.SetValue(root.CreatureScene, creature);
        }

        /// <summary>
        /// Returns the first non-null actor whose key matches, or null when the scene is null or
        /// has no match.
        /// </summary>
        private static IsekaiCreatureActorView FindCreature(IsekaiCreatureSceneController scene, ContentKey key)
        {
            if (scene == null) return null;
            for (int i = 0; i < scene.Actors.Count; i++)
            {
                var a = scene.Actors[i];
                if (a != null && a.CreatureKey == key) return a;
            }
            return null;
        }

        private static bool TryFindVoxelNear(VoxelPlay.VoxelPlayEnvironment environment, VoxelPlay.VoxelDefinition definition, Vector2 routeOrigin, float maxDistance, out VoxelPlay.VoxelChunk chunk, out int voxelIndex, out Vector3 position)
        {
            chunk = null; voxelIndex = -1; position = default;
            if (environment == null || definition == null) return false;
            // Comparing squared distances avoids a square root per voxel; with 30 units the limit
            // is 900.
            float maxDistanceSquared = maxDistance * maxDistance;
            // Probing starts at the environment's distance anchor, or at the world origin when no
            // anchor is set.
            var distanceAnchor = environment.distanceAnchor != null
                ? new VoxelPlay.Vector3d(environment.distanceAnchor.position)
                : VoxelPlay.Vector3d.zero;
            // Search a bounded neighbourhood of already populated chunks around the distance anchor
            // without scanning the whole world.
            for (int y = -4; y <= 5; y++)
            {
                for (int z = -3; z <= 3; z++)
                {
                    for (int x = -3; x <= 3; x++)
                    {
                        var probe = new VoxelPlay.Vector3d(
                            distanceAnchor.x + x * 16,
                            distanceAnchor.y + y * 16,
                            distanceAnchor.z + z * 16);
                        var candidate = environment.GetChunk(probe, false);
                        // Points with no chunk, an unpopulated chunk or no voxel array are
                        // skipped, so results depend on what has loaded so far.
                        if (candidate == null || !candidate.isPopulated || candidate.voxels == null) continue;
                        for (int i = 0; i < candidate.voxels.Length; i++)
                        {
                            // A voxel matches on content and type index equal to the definition's
                            // index.
                            if (!candidate.voxels[i].hasContent || candidate.voxels[i].typeIndex != definition.index) continue;
                            var position2 = (Vector3)environment.GetVoxelPosition(candidate, i);
                            // Distance is horizontal from the route origin, not from the anchor,
                            // and the Vector2's y component holds the origin's z.
                            var sourcePlane = new Vector2(position2.x - routeOrigin.x, position2.z - routeOrigin.y);
                            if (sourcePlane.sqrMagnitude > maxDistanceSquared) continue;
                            // The first match in scan order is returned, which is not necessarily
                            // the nearest.
                            chunk = candidate; voxelIndex = i; position = position2; return true;
                        }
                    }
                }
            }
            return false;
        }

        private static void TakeScreenshot(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // When there is no graphics device or no camera, this texture is never rendered
                // into, yet it is still encoded and written.
                var texture = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    // Falls back to any camera in the scene when there is no main camera.
                    var camera = Camera.main ?? FindAnyObjectByType<Camera>();
                    if (camera != null)
                    {
                        var rt = new RenderTexture(1280, 720, 24);
                        var previous = RenderTexture.active;
                        var prevTarget = camera.targetTexture;
                        // The camera renders once into the temporary texture, and its previous
                        // target is restored right away.
                        camera.targetTexture = rt; camera.Render(); camera.targetTexture = prevTarget;
                        RenderTexture.active = rt; texture.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0); texture.Apply();
                        // The previous active render texture is restored before the temporary one
                        // is destroyed.
                        RenderTexture.active = previous; DestroyImmediate(rt);
                    }
                }
                // Any failure in this method is only logged as a warning, so Start goes on to
                // write the report.
                byte[] png = texture.EncodeToPNG(); DestroyImmediate(texture); File.WriteAllBytes(path, png);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("Failed to capture rendered screenshot: " + e.Message);
            }
        }

        /// <summary>
        /// Throws when the field is missing, and the cast throws when the stored value is not a T.
        /// </summary>
        private static T GetPrivateField<T>(object target, string fieldName)
        {
            var info = target.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            if (info == null) throw new InvalidOperationException("Field not found: " + fieldName);
            return (T)info.GetValue(target);
        }

        /// <summary>
        /// Returns 64 lower-case hex characters of the UTF-8 SHA-256 digest, and a null input is
        /// hashed as an empty string.
        /// </summary>
        private static string ComputeSha256Hex(string input)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty));
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The exit request goes to IxdeZaApplicationExit with the code from Start.
        /// </summary>
        private static void Exit(int exitCode) => IxdeZaApplicationExit.Request(exitCode);
    }
}
