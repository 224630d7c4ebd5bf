/*
 * Runs one phase of a motor-and-health check that spans process restarts. It first checks the
 * phase name, the gameplay mode and the actor's admission. It then either records baseline
 * inventory values ("prepare") or checks that HP came back exactly from the earlier save. Next it
 * deals native and environmental damage, checks that a held authority reservation blocks damage
 * and that tampered native life is reprojected, moves the controller into a clear column, and
 * sends synthetic keyboard input to test flight (creative) or flight denial (survival). The phase
 * ends with a save that stores pose and generation for the next run; the last phase instead checks
 * that a disabled root ignores damage.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// A coroutine whose phase must be "prepare", "restore-empty", "restore-placed" or
        /// "restore-recovered"; any other value fails the first check.
        /// </summary>
        private static IEnumerator RunMotorHealthPhase(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            string phase)
        {
            RequireCatalog(
                phase == "prepare"
                || phase == "restore-empty"
                || phase == "restore-placed"
                || phase == "restore-recovered",
                "Unknown motor/health phase.");
            // The creative flag picks the expected mode and the expected damage: creative HP never
            // drops, survival HP loses the full amounts.
            bool creative = report.creativePersistence;
            RequireCatalog(
                root.GameplayMode == (creative
                    ? WorldGameplayMode.CreativeDeveloperFlight
                    : WorldGameplayMode.SurvivalStandardMovement),
                "Motor/health mode differs from requested mode.");
            // Reads the private session field by name through reflection; it must be admitted and
            // bound to the root's own actor.
            OfflineWorldReadySession admission = GetPrivateField<OfflineWorldReadySession>(
                root,
                "_identitySession");
            RequireCatalog(
                admission is not null
                    && admission.IsAdmitted
                    && admission.Actor == root.ActorEntityId,
                "Motor/health owner not admitted.");
            OwnerPoseProbeRow ownerPoseProof = ObserveOwnerPoseStartup(root, report, phase);
            // The controller stays disabled through the damage and reposition checks, and a frame
            // passes in that state before they start.
            root.Controller.enabled = false;
            yield return null;

            if (phase == "prepare")
            {
                // Only "prepare" runs without a restored save; it records the identity, pack and
                // inventory values that every later phase compares against.
                RequireCatalog(
                    !root.HasRestoredSave,
                    "Prepare unexpectedly restored a save.");
                report.actorId = root.ActorEntityId.Value;
                report.packId = root.ActivePackId.Value;
                report.packSetHash = root.ActivePackSetHash.ToString();
                report.creativeInventory = CreativeInventoryIdentity(root);
                report.inventoryRevision = root.Inventory.Revision;
            }
            else
            {
                // A restore phase needs the generation and HP that the previous process stored in
                // the report at its save, so an HP that differs by even one point fails.
                RequireCatalog(
                    root.HasRestoredSave
                        && root.SaveGeneration == report.generation
                        && MotorHealthValue(root) == report.healthAfter,
                    "Canonical HP not restored exactly across process restart.");
                report.motorHealthRestoreChecks++;
            }
            // Holds for both branches; in "prepare" it compares values recorded just above, so it
            // only bites after a restart.
            RequireCatalog(
                CreativeInventoryIdentity(root) == report.creativeInventory
                    && root.Inventory.Revision == report.inventoryRevision,
                "Motor/health changed stock across restart.");
            // Kept so that the final check can prove the input sequence triggered no save.
            ulong inputBaselineGeneration = root.SaveGeneration;
            report.healthBefore = MotorHealthValue(root);
            VoxelPlayPlayer nativePlayer = (VoxelPlayPlayer)root.Controller.player;
            // Example: HP 100 in survival gives 93, in creative it stays 100; native life must
            // mirror the canonical value in both cases.
            nativePlayer.DamageToPlayer(7);
            RequireCatalog(
                MotorHealthValue(root) == report.healthBefore - (creative ? 0 : 7)
                    && nativePlayer.life == MotorHealthValue(root),
                "Native direct damage mismatch/double subtraction.");
            // A temporary voxel definition that deals 9 damage is fed to the non-public
            // CheckDamage through reflection; survival HP 100 then reads 100 - (7 + 9) = 84.
            VoxelDefinition producerDefinition = ScriptableObject.CreateInstance<VoxelDefinition>();
            try
            {
                producerDefinition.playerDamage = 9;
                producerDefinition.playerDamageDelay = 1f;
                MethodInfo checkDamage = typeof(VoxelPlayCharacterControllerBase)
                    .GetMethod(
                        "CheckDamage",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                checkDamage.Invoke(root.Controller, new object[] { producerDefinition });
                RequireCatalog(
                    MotorHealthValue(root) == report.healthBefore - (creative ? 0 : 7 + 9)
                        && nativePlayer.life == MotorHealthValue(root),
                    "Native environmental producer mismatch.");
            }
            finally
            {
                // Destroyed in finally so the temporary asset does not outlive a failed check.
                UnityEngine.Object.Destroy(producerDefinition);
            }
            AbilityAuthority abilityAuthority = GetPrivateField<AbilityAuthority>(root, "_abilityAuthority");
            // HP after the two accepted hits; from here it is the expected value for the rest of
            // the phase and becomes healthAfter.
            int beforeDenied = MotorHealthValue(root);
            RequireCatalog(
                abilityAuthority.TryReserveMutations(out IDisposable restoreReservation),
                "Unable to reserve authority fixture.");
            // While the reservation is held, 11 native damage must change neither value; the using
            // block releases it afterwards.
            using (restoreReservation)
            {
                nativePlayer.DamageToPlayer(11);
                RequireCatalog(
                    MotorHealthValue(root) == beforeDenied
                        && nativePlayer.life == beforeDenied,
                    "Reserved authority allowed native fallback damage.");
            }
            // Writes native life directly, then waits a frame; the value must return to
            // beforeDenied, so the canonical HP overrides the native field.
            nativePlayer.life = 999;
            yield return null;
            RequireCatalog(
                nativePlayer.life == beforeDenied,
                "Native HP tamper was not reprojected.");

            VoxelPlay4PlayerInput input = root.Environment.input
                as VoxelPlay4PlayerInput;
            CharacterController collision = root.Controller
                .GetComponent<CharacterController>();
            RequireCatalog(
                input != null && collision != null
                    && collision.enabled && collision.detectCollisions,
                "Owned input/collision motor missing.");
            Vector3 startPosition = root.Controller.transform.position;
            bool clearAscent = false;
            // Tries offsets 3, 11, 19, …, 67 above the start, nine candidates in all, and stops at
            // the first clear one.
            for (int offset = 3;
                offset <= 67;
                offset += 8)
            {
                root.Controller.MoveTo(startPosition + Vector3.up * offset);
                // Syncs transforms so that the physics queries below see the teleported collider
                // rather than its old place.
                Physics.SyncTransforms();
                clearAscent = true;
                Bounds probeCenter = collision.bounds;
                // Sweeps a sphere of the collider's radius 10 units upward; any hit that is not
                // part of the controller's own hierarchy marks the column blocked.
                RaycastHit[] hits = Physics.SphereCastAll(
                    probeCenter.center,
                    collision.radius,
                    Vector3.up,
                    10f);
                foreach (RaycastHit hit in hits)
                {
                    clearAscent &= hit.collider.transform.IsChildOf(root.Controller.transform);
                }
                probeCenter = collision.bounds;
                // Builds a capsule from half a height below to half a height above the bounds
                // centre; any overlap with a foreign collider also blocks.
                Vector3 capsuleStart = probeCenter.center
                    - Vector3.up * collision.height * 0.5f;
                probeCenter = collision.bounds;
                Collider[] contacts = Physics.OverlapCapsule(
                    capsuleStart,
                    probeCenter.center
                        + Vector3.up * collision.height * 0.5f,
                    collision.radius);
                foreach (Collider contact in contacts)
                {
                    clearAscent &= contact.transform.IsChildOf(root.Controller.transform);
                }
                if (clearAscent)
                {
                    break;
                }
            }
            // If none of the nine offsets was clear, the flag from the last try is false and the
            // phase fails.
            RequireCatalog(clearAscent, "No bounded clear motor input column.");
            // Faces the camera along world forward and applies the look, so movement starts from a
            // known heading before the controller is enabled.
            root.Environment.cameraMain.transform.rotation
                = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            root.Controller.UpdateLook();
            root.Controller.enabled = true;
            // Saves the input settings, current keyboard and native focus; the finally block puts
            // each back.
            InputSettings previousInputSettings = InputSystem.settings;
            InputSettings.BackgroundBehavior previousBackground
                = previousInputSettings.backgroundBehavior;
            Keyboard previousCurrentKeyboard = Keyboard.current;
            // IgnoreFocus lets queued events be processed even when the application window lacks
            // focus.
            previousInputSettings.backgroundBehavior
                = InputSettings.BackgroundBehavior.IgnoreFocus;
            // A synthetic keyboard that receives every queued state below.
            Keyboard flightKeyboard = InputSystem.AddDevice<Keyboard>();
            bool previousNativeFocus = input.focused;
            input.focused = true;
            try
            {
                Debug.Log(
                    "IXDEZA_MOTOR_F before "
                    + MotorFlightDiagnostic(root, input, flightKeyboard));
                // Pressing F toggles flight; two frames pass with a log after each, and then
                // flying must equal creative: on in creative, denied in survival.
                InputSystem.QueueStateEvent(
                    flightKeyboard,
                    new KeyboardState(Key.F));
                yield return null;
                Debug.Log(
                    "IXDEZA_MOTOR_F frame1 "
                    + MotorFlightDiagnostic(root, input, flightKeyboard));
                yield return null;
                Debug.Log(
                    "IXDEZA_MOTOR_F frame2 "
                    + MotorFlightDiagnostic(root, input, flightKeyboard));
                RequireCatalog(
                    root.Controller.isFlying == creative,
                    "Owned F admission/mode denial failed: "
                    + MotorFlightDiagnostic(root, input, flightKeyboard));
                // An empty state releases every key before the next step.
                InputSystem.QueueStateEvent(
                    flightKeyboard,
                    new KeyboardState());
                yield return null;

                if (creative)
                {
                    float ingressY = root.Controller.transform.position.y;
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState(Key.Space));
                    // Waits up to two seconds of real time for Space to register as the held Up
                    // button.
                    float ascentDeadline
                        = Time.realtimeSinceStartup + 2f;
                    while (!input.GetButton(InputButtonNames.Up)
                        && Time.realtimeSinceStartup < ascentDeadline)
                    {
                        yield return null;
                    }
                    RequireCatalog(
                        input.GetButton(InputButtonNames.Up),
                        "Space did not reach held native Up.");
                    // After 0.3 s of holding Up, the controller must have risen more than 0.5
                    // units.
                    yield return new WaitForSeconds(0.3f);
                    float ascendedY = root.Controller.transform.position.y;
                    report.flightRise = ascendedY - ingressY;
                    RequireCatalog(
                        report.flightRise > 0.5f,
                        "Native Space ascent failed: " + report.flightRise);
                    // The new state swaps Space for LeftCtrl; within 0.15 s the controller must
                    // drop more than 0.3 units below the height it reached.
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState(Key.LeftCtrl));
                    yield return new WaitForSeconds(0.15f);
                    report.flightDescent = ascendedY
                        - root.Controller.transform.position.y;
                    RequireCatalog(
                        report.flightDescent > 0.3f,
                        "Native Ctrl descent failed.");
                    // E opens the bag; after two frames the HUD must suppress gameplay input while
                    // flight stays on.
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState(Key.E));
                    yield return null;
                    yield return null;

                    IxdeZaGameplayHud playerUi = GetPrivateField<IxdeZaGameplayHud>(
                        root,
                        "_playerUi");
                    RequireCatalog(
                        playerUi.GameplayInputSuppressed
                            && root.Controller.isFlying,
                        "Bag did not pause admitted flight.");
                    float pausedY = root.Controller.transform.position.y;
                    // Space held while the bag is open may move the controller less than 0.1 units
                    // vertically.
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState(Key.Space));
                    yield return new WaitForSeconds(0.15f);
                    RequireCatalog(
                        Mathf.Abs(root.Controller.transform.position.y - pausedY)
                            < 0.1f,
                        "Bag capture allowed native flight movement.");
                    // Keys are released first so that the next E is a fresh press, which closes
                    // the bag; flight must survive the close.
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState());
                    yield return null;
                    InputSystem.QueueStateEvent(
                        flightKeyboard,
                        new KeyboardState(Key.E));
                    yield return null;
                    yield return null;
                    RequireCatalog(
                        !playerUi.InputCaptured && root.Controller.isFlying,
                        "Bag close lost admitted flight.");
                    report.flightInputChecks++;
                }
                else
                {
                    // In survival, flight must be unsupported, a request to enable it must return
                    // false, and the controller must neither manage nor be in flight.
                    RequireCatalog(
                        !root.SupportsCreativeFlight
                            && !root.TrySetCreativeFlight(true)
                            && !root.Controller.manageFly
                            && !root.Controller.isFlying,
                        "Standard bypassed flight denial.");
                    report.flightDeniedChecks++;
                }

                // An optional extra flight phase that reuses the same synthetic keyboard and
                // input.
                if (report.naturalFlight)
                {
                    yield return RunNaturalFlightPhase(
                        root,
                        report,
                        flightKeyboard,
                        input);
                }
                // Nothing in the input sequence may change inventory, trigger a save, or move HP
                // away from beforeDenied.
                RequireCatalog(
                    root.Inventory.Revision == report.inventoryRevision
                        && root.SaveGeneration == inputBaselineGeneration
                        && CreativeInventoryIdentity(root)
                            == report.creativeInventory
                        && MotorHealthValue(root) == beforeDenied,
                    "Motor input changed inventory/generation or canonical HP.");
                // The value the next restore phase expects to find after restart.
                report.healthAfter = beforeDenied;
                report.motorHealthChecks++;
                Debug.Log(
                    "IXDEZA_MOTOR_HEALTH PASS phase=" + phase
                        + " creative=" + creative
                        + " hp=" + report.healthBefore + "->" + beforeDenied
                        + " rise=" + report.flightRise
                        + " descent=" + report.flightDescent
                        + " synthetic=true");
                if (phase == "restore-recovered")
                {
                    // The last phase makes no save; with the root disabled, 30 native damage must
                    // leave both HP values at beforeDenied.
                    root.enabled = false;
                    nativePlayer.DamageToPlayer(30);
                    RequireCatalog(
                        MotorHealthValue(root) == beforeDenied
                            && nativePlayer.life == beforeDenied,
                        "Disabled root allowed native fallback damage.");
                    report.complete = true;
                }
                else
                {
                    // The controller is stopped so that the pose compared across the synchronous
                    // save cannot drift.
                    root.Controller.enabled = false;
                    Vector3 beforeSavePosition = root.Controller.transform.position;
                    RequireCatalog(
                        root.SaveNow(),
                        "Motor/health save failed: " + root.StatusMessage);
                    Vector3 afterSavePosition = root.Controller.transform.position;
                    RequireCatalog(
                        afterSavePosition.Equals(beforeSavePosition),
                        "Pose moved during synchronous save.");
                    // The saved pose goes into both the report and the pose proof, marked as an
                    // ordinary save.
                    report.savedOwnerX = ownerPoseProof.savedX =
                        beforeSavePosition.x;
                    report.savedOwnerY = ownerPoseProof.savedY =
                        beforeSavePosition.y;
                    report.savedOwnerZ = ownerPoseProof.savedZ =
                        beforeSavePosition.z;
                    ownerPoseProof.saved = true;
                    ownerPoseProof.captureKind = "ordinary-save";
                    report.ownerPoseSaves++;
                    // Stored so that the next process's restore check can match it against the
                    // restored generation.
                    report.generation = root.SaveGeneration;
                }
            }
            finally
            {
                // Runs when the try block exits, whether normally or through a failed check: turns
                // flight off, stops the controller and restores focus.
                root.TrySetCreativeFlight(false);
                root.Controller.enabled = false;
                input.focused = previousNativeFocus;
                // The synthetic keyboard is removed only if it is still registered.
                if (flightKeyboard.added)
                {
                    InputSystem.RemoveDevice(flightKeyboard);
                }
                // The earlier keyboard is made current again only if it is still registered; then
                // the background behaviour is restored.
                if (previousCurrentKeyboard is not null
                    && previousCurrentKeyboard.added)
                {
                    previousCurrentKeyboard.MakeCurrent();
                }
                previousInputSettings.backgroundBehavior
                    = previousBackground;
            }
        }
    }
}
