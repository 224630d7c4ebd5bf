/*
 * Runs a coroutine that tests creative flight against naturally generated terrain in two
 * scenarios, tree canopy first and then cave ceiling. For each one it finds a roof voxel, or
 * reuses the one recorded for that scenario in an earlier row, and moves the player beneath it. It
 * then drives real movement by queuing synthetic keyboard and gamepad states and yielding frames
 * so the input system and physics can respond. It checks ascent, crossing or stopping at the roof,
 * and descent, and confirms the roof's canonical value and chunk revision did not change. Each
 * pass appends a row to the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// The controller must already be flying when this starts. Each RequireCatalog call asserts
        /// a condition and carries the message describing what went wrong.
        /// </summary>
        private static IEnumerator RunNaturalFlightPhase(IxdeZaOfflineCompositionRoot root, ProbeReport report, Keyboard keyboard, VoxelPlay4PlayerInput input)
        {
            RequireCatalog(
                root.Controller.isFlying && root.SupportsCreativeFlight,
                "Natural flight owner not admitted.");
            var character = root.Controller.GetComponent<CharacterController>();
            // The backend is read through a private field so the roof's canonical voxel value can
            // be read before and after flight and compared.
            var backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            // Scenario 0 is the canopy case, where the roof name contains "leaves". Scenario 1 is
            // the cave case, where the roof must be solid and not leaves.
            for (var scenario = 0; scenario < 2; ++scenario)
            {
                var canopy = scenario == 0;
                // An empty KeyboardState releases any keys still held from the previous scenario.
                // The following yield lets the input system apply that release before the player
                // is moved.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return null;
                // A row from an earlier phase for the same scenario pins the test to that exact
                // roof, so a later run re-checks the same voxel. When several match, LastOrDefault
                // takes the most recent one.
                var retained = report.naturalFlightRows.LastOrDefault(row => row.canopy == canopy);
                if (retained != null)
                {
                    // height is the capsule top's offset above the transform. Example: centerY
                    // 20.5 and height 1.8 give y = 20.5 - 0.5 - 1.8 - 0.8 = 17.4. That leaves the
                    // capsule top 0.8 below the roof underside at 20.0, inside the 0.25 to 1.2 gap
                    // checked later.
                    var height = character.bounds.max.y - root.Controller.transform.position.y;
                    root.Controller.MoveTo(new Vector3(
                        retained.centerX,
                        retained.centerY - 0.5f - height - 0.8f,
                        retained.centerZ));
                    SetNaturalFlightLook(root, Vector3.forward);
                }
                // The search polls every 0.25 s for up to 30 s of real time, because chunks near
                // the pose may not be populated yet. The deadline is checked only after a wait, so
                // an empty result falls through to the RequireCatalog call after the loop.
                var searchDeadline = Time.realtimeSinceStartup + 30f;
                List<NaturalFlightRoof> roofs;
                while (true)
                {
                    roofs = new List<NaturalFlightRoof>();
                    if (retained == null)
                    {
                        roofs = FindNaturalFlightRoofs(root, canopy);
                    }
                    else
                    {
                        var center = new Vector3(retained.centerX, retained.centerY, retained.centerZ);
                        // The retained roof is accepted only if its voxel lies in an existing
                        // populated chunk (no chunk is created). Its leaf-ness must match the
                        // scenario, and cave roofs must also be solid.
                        if (root.Environment.GetVoxelIndex(center, out var chunk, out var index, createChunkIfNotExists: false)
                            && chunk != null
                            && chunk.isPopulated && chunk.voxels[index].hasContent && chunk.voxels[index].type != null
                            && (chunk.voxels[index].type.name.IndexOf("leaves", StringComparison.OrdinalIgnoreCase) >= 0) == canopy
                            && (canopy || chunk.voxels[index].isSolid)
                        )
                        {
                            // Pose is the position the player was just moved to. PassThrough is
                            // true only when the voxel is not solid and neither the type nor its
                            // prefab supplies colliders.
                            roofs.Add(new NaturalFlightRoof
                            {
                                Center = center,
                                Pose = root.Controller.transform.position,
                                Chunk = chunk,
                                Cell = index,
                                Name = chunk.voxels[index].type.name,
                                PassThrough = !chunk.voxels[index].isSolid && !chunk.voxels[index].type.generateColliders && !chunk.voxels[index].type.prefabUsesCollider
                            });
                        }
                    }
                    if (roofs.Count > 0) break;
                    yield return new WaitForSeconds(0.25f);
                    if (Time.realtimeSinceStartup >= searchDeadline) break;
                }
                Debug.Log(
                    "IXDEZA_NATURAL_DISCOVERY phase=" + report.phase +
                    " canopy=" + canopy +
                    " candidates=" + roofs.Count +
                    " seed=" + root.Environment.world.seed);
                RequireCatalog(roofs.Count > 0, "No natural canopy/cave candidates.");
                NaturalFlightRoof accepted = null;
                RaycastHit upwardHit = default;
                RaycastHit firstFloorHit = default;
                var route = Vector3.zero;
                // At most 24 candidates are tried, and each gets up to 4 s to be rendered and
                // cooked before moving on. The first candidate that passes every check is
                // accepted.
                foreach (var roof in roofs.Take(24))
                {
                    root.Controller.MoveTo(roof.Pose);
                    SetNaturalFlightLook(root, Vector3.forward);
                    var settleDeadline = Time.realtimeSinceStartup + 4f;
                    while (Time.realtimeSinceStartup < settleDeadline)
                    {
                        // SyncTransforms makes the MoveTo position visible to the raycasts and
                        // overlap checks within the same frame.
                        Physics.SyncTransforms();
                        if (roof.Chunk != null && roof.Chunk.isRendered && NaturalFlightBodyClear(root, character))
                        {
                            // A pass-through canopy needs no collider hits, only a clear capsule
                            // and a clear column for the ascent.
                            if (roof.PassThrough && NaturalFlightColumnClear(root, character))
                            {
                                accepted = roof;
                                break;
                            }
                            if (!roof.PassThrough && roof.Chunk.hasColliderMesh)
                            {
                                // For a solid roof, an upward ray of up to 3 units must hit the
                                // candidate's own chunk collider. The point 0.05 inside the hit
                                // surface, stepping back along the normal, must resolve to exactly
                                // the candidate cell, which proves the collider belongs to that
                                // voxel.
                                if (Physics.Raycast(
                                        character.bounds.center, Vector3.up, out upwardHit, 3f,
                                        ~0, QueryTriggerInteraction.Ignore)
                                    && upwardHit.collider.GetComponent<VoxelChunk>() == roof.Chunk
                                    && root.Environment.GetVoxelIndex(
                                        upwardHit.point - upwardHit.normal * 0.05f,
                                        out var roofChunk, out var roofCell, createChunkIfNotExists: false)
                                    && roofChunk == roof.Chunk && roofCell == roof.Cell)
                                {
                                    // The floor ray must hit an upward-facing voxel surface
                                    // (normal.y > 0.5) no higher than 0.1 above the capsule
                                    // bottom. FindNaturalFlightRoute must also supply the
                                    // horizontal direction used for cave travel.
                                    if (Physics.Raycast(
                                        character.bounds.center, Vector3.down, out firstFloorHit,
                                        9f, ~0, QueryTriggerInteraction.Ignore)
                                        && firstFloorHit.collider.GetComponent<VoxelChunk>() != null
                                        && firstFloorHit.normal.y > 0.5f
                                        && firstFloorHit.point.y <= character.bounds.min.y + 0.1f
                                        && FindNaturalFlightRoute(root, character, out route))
                                    {
                                        accepted = roof;
                                        break;
                                    }
                                }
                            }
                        }
                        yield return null;
                    }
                    if (accepted != null) break;
                }
                RequireCatalog(accepted != null, "No cooked natural canopy/cave with an enclosed clear route.");
                VoxelAddress address;
                VoxelValue retainedValue = default;
                // The roof must map to a canonical address that the backend can read. roofValue,
                // read just after, is the baseline compared once the flight ends.
                RequireCatalog(root.TryGetAddress(accepted.Chunk, accepted.Cell, out address) && backend.TryRead(address, out retainedValue), "Natural roof missing canonical mapping.");
                VoxelValue roofValue = default;
                backend.TryRead(address, out roofValue);
                if (retained != null)
                {
                    // On a later run the content key under the retained roof must equal the key
                    // recorded earlier.
                    var key = root.Content.GetDeclaration(roofValue.Content).Key;
                    RequireCatalog(key.Value == retained.roofKey, "Cold natural roof key differs from retained sample.");
                }
                // The revision is captured before any movement so that the final check can detect
                // any write to the roof's chunk.
                var revision = root.GetChunkRevision(address);
                var routeDistance = 0f;
                NaturalCaveTravelRow caveTravel = null;
                // The cave scenario first tests horizontal travel: out with D, back with A, then
                // fine return with a virtual analog stick.
                if (!canopy)
                {
                    var pose = root.Controller.transform.position;
                    caveTravel = new NaturalCaveTravelRow
                    {
                        phase = report.phase,
                        seed = root.Environment.world.seed,
                        start = pose,
                        roof = accepted.Center,
                        direction = route
                    };
                    report.naturalCaveTravelRows.Add(caveTravel);
                    // Looking along cross(route, up) makes the camera's right vector equal route.
                    // For example, route (1,0,0) gives a look of (0,0,1), whose right is +x, so
                    // holding D strafes along the route.
                    SetNaturalFlightLook(root, Vector3.Cross(route, Vector3.up));
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.D));
                    var outboundDeadline = Time.realtimeSinceStartup + 3f;
                    // Progress is measured as displacement projected onto route, so sideways drift
                    // does not count. Movement stops once the projection reaches 2.4.
                    while (Vector3.Dot(root.Controller.transform.position - pose, route) < 2.4f)
                    {
                        RequireCatalog(Time.realtimeSinceStartup < outboundDeadline, "Cave outbound movement timed out.");
                        yield return null;
                    }
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                    // After the key is released, the loop waits until the native horizontal axis
                    // decays to zero, so coasting ends before the distance is measured.
                    do
                    {
                        yield return null;
                    }
                    while (Mathf.Abs(input.horizontalAxis) > 0.01f && Time.realtimeSinceStartup < outboundDeadline);
                    RequireCatalog(Mathf.Abs(input.horizontalAxis) <= 0.01f, "Cave outbound input did not release.");
                    caveTravel.outbound = root.Controller.transform.position;
                    routeDistance = Vector3.Dot(root.Controller.transform.position - pose, route);
                    caveTravel.outboundDistance = routeDistance;
                    Debug.Log("IXDEZA_NATURAL_ROUTE direction=" + route + " delta=" + (root.Controller.transform.position - pose) +
                        " cameraRight=" + root.Environment.cameraMain.transform.right + " nativeAxis=" + input.horizontalAxis + " velocity=" + character.velocity + " flying=" + root.Controller.isFlying + " focused=" + input.focused);
                    // The window of 1 to 4 allows for overshoot past the 2.4 stop while the motion
                    // decelerates.
                    RequireCatalog(routeDistance > 1f && routeDistance < 4f,
                        "Native cave route did not travel within preflighted corridor: " + routeDistance);
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.A));
                    var returnDeadline = Time.realtimeSinceStartup + 3f;
                    // The A key drives the player back until the projection is 0.6 or less.
                    // Residual error is left for the analog step.
                    while (Vector3.Dot(root.Controller.transform.position - pose, route) > 0.6f)
                    {
                        RequireCatalog(Time.realtimeSinceStartup < returnDeadline, "Cave return movement timed out.");
                        yield return null;
                    }
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                    do
                    {
                        yield return null;
                    }
                    while (Mathf.Abs(input.horizontalAxis) > 0.01f && Time.realtimeSinceStartup < returnDeadline);
                    RequireCatalog(Mathf.Abs(input.horizontalAxis) <= 0.01f, "Cave return input did not release.");
                    caveTravel.keyboardReturn = root.Controller.transform.position;
                    // A temporary gamepad is added for small analog corrections. The pad that was
                    // current before is restored in the finally block.
                    var previousPad = Gamepad.current;
                    var pad = InputSystem.AddDevice<Gamepad>();
                    try
                    {
                        var analogDeadline = Time.realtimeSinceStartup + 3f;
                        while (true)
                        {
                            var displacement = Vector3.Dot(root.Controller.transform.position - pose, route);
                            // A stick of 0.25 is pushed against the sign of the displacement until
                            // it is within 0.08. For example, a displacement of 0.3 gives
                            // leftStick.x = -0.25.
                            if (Mathf.Abs(displacement) <= 0.08f) break;
                            RequireCatalog(Time.realtimeSinceStartup < analogDeadline,
                                "Cave analog return timed out.");
                            InputSystem.QueueStateEvent(pad, new GamepadState
                            {
                                leftStick = new Vector2(-Mathf.Sign(displacement) * 0.25f, 0f)
                            });
                            yield return null;
                        }
                        InputSystem.QueueStateEvent(pad, new GamepadState());
                        do
                        {
                            yield return null;
                        }
                        while (Mathf.Abs(input.horizontalAxis) > 0.01f && Time.realtimeSinceStartup < analogDeadline);
                        RequireCatalog(Mathf.Abs(input.horizontalAxis) <= 0.01f, "Cave analog input did not release.");
                    }
                    finally
                    {
                        // This runs on any exit from the try block, so the virtual pad never stays
                        // registered.
                        InputSystem.RemoveDevice(pad);
                        if (previousPad != null && previousPad.added)
                            previousPad.MakeCurrent();
                    }
                    caveTravel.returned = root.Controller.transform.position;
                    caveTravel.returnError = Vector3.Distance(caveTravel.returned, pose);
                    caveTravel.outboundDistance = routeDistance;
                    caveTravel.velocity = character.velocity;
                    // complete records whether the return landed within 0.4 of the start. The
                    // RequireCatalog call below enforces the same bound.
                    caveTravel.complete = caveTravel.returnError < 0.4f;
                    Debug.Log("IXDEZA_CAVE_TRAVEL " + JsonUtility.ToJson(caveTravel));
                    RequireCatalog(Vector3.Distance(root.Controller.transform.position, pose) < 0.4f,
                        "Native cave route did not return to initial roof sample.");
                    // After travel, the upward ray must again resolve to the exact accepted cell,
                    // so the player ended beneath the same roof.
                    RequireCatalog(
                        Physics.Raycast(character.bounds.center, Vector3.up, out upwardHit, 3f, ~0, QueryTriggerInteraction.Ignore)
                        && upwardHit.collider.GetComponent<VoxelChunk>() == accepted.Chunk
                        && root.Environment.GetVoxelIndex(upwardHit.point - upwardHit.normal * 0.05f, out var returnedChunk, out var returnedCell, createChunkIfNotExists: false)
                        && returnedChunk == accepted.Chunk && returnedCell == accepted.Cell,
                        "Returned cave pose lost exact natural roof.");
                }
                // The gap is measured from the roof underside (Center.y - 0.5) to the capsule top.
                // Both scenarios must start with a gap between 0.25 and 1.2.
                var initialGap = (accepted.Center.y - 0.5f) - character.bounds.max.y;
                RequireCatalog(initialGap > 0.25f && initialGap < 1.2f, "Natural roof initial gap invalid.");
                var origin = root.Controller.transform.position;
                // Holding Space must register as the native Up button within 1 s. Flight then
                // continues for 0.3 s before the rise is measured.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
                var ascentDeadline = Time.realtimeSinceStartup + 1f;
                while (!input.GetButton(InputButtonNames.Up) && Time.realtimeSinceStartup < ascentDeadline) yield return null;
                RequireCatalog(input.GetButton(InputButtonNames.Up), "Natural ascent did not reach held native input.");
                yield return new WaitForSeconds(0.3f);
                var rise = root.Controller.transform.position.y - origin.y;
                Debug.Log("IXDEZA_NATURAL_MOVE canopy=" + canopy + " origin=" + origin +
                    " end=" + root.Controller.transform.position + " rise=" + rise + " velocity=" + character.velocity);
                // A pass-through canopy must be fully crossed: the capsule bottom ends above the
                // roof's top face at Center.y + 0.5.
                if (accepted.PassThrough)
                {
                    RequireCatalog(rise > 3f && character.bounds.min.y > accepted.Center.y + 0.5f,
                        "Whole capsule failed to cross natural non-collidable canopy.");
                }
                else
                {
                    // A solid ceiling must stop the ascent, with the capsule top no more than 0.15
                    // above the ceiling hit point.
                    RequireCatalog(rise > 0.2f && character.bounds.max.y <= upwardHit.point.y + 0.15f,
                        "Native flight failed to stop beneath natural cave ceiling.");
                }
                var beforeDescent = root.Controller.transform.position.y;
                // LeftCtrl drives descent for 0.1 s. The player must drop more than 0.2 while
                // still flying and with collisions enabled.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftCtrl));
                yield return new WaitForSeconds(0.1f);
                var retreat = beforeDescent - root.Controller.transform.position.y;
                RequireCatalog(retreat > 0.2f && root.Controller.isFlying && character.detectCollisions,
                    "Natural descent/collision motor failed.");
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return null;
                VoxelValue afterValue = default;
                // Flight must leave the roof's canonical value and its chunk revision unchanged.
                RequireCatalog(backend.TryRead(address, out afterValue) && afterValue == roofValue &&
                    root.GetChunkRevision(address) == revision, "Natural flight mutated roof/revision.");
                // centerX, centerY and centerZ are what a later phase reads back as the retained
                // roof. floor is left empty for the canopy case, because no floor ray is needed
                // there.
                var row = new NaturalFlightProbeRow
                {
                    phase = report.phase,
                    seed = root.Environment.world.seed.ToString(),
                    roofKey = root.Content.GetDeclaration(roofValue.Content).Key.Value,
                    center = accepted.Center.ToString(),
                    floor = canopy ? "" : firstFloorHit.point.ToString(),
                    routeDirection = route.ToString(),
                    canopy = canopy,
                    centerX = accepted.Center.x,
                    centerY = accepted.Center.y,
                    centerZ = accepted.Center.z,
                    passThrough = accepted.PassThrough,
                    rise = rise,
                    retreat = retreat,
                    routeDistance = routeDistance,
                    roofRevision = revision
                };
                report.naturalFlightRows.Add(row);
                Debug.Log("IXDEZA_NATURAL_FLIGHT PASS " + JsonUtility.ToJson(row));
            }
            // The streaming route runs only once, after both scenarios, and only in the "prepare"
            // phase when streaming is requested.
            if (report.naturalStreaming && report.phase == "prepare")
                yield return RunNaturalStreamingRoute(root, report, keyboard, true);
        }
    }
}
