/*
 * Drives a Unity player along scripted native flight routes with a virtual keyboard to check that
 * voxel world streaming keeps its forced near region ready, and supplies geometry probes for
 * picking flight routes and roofs. ReplayNaturalStreaming restores a retained run, swaps in a
 * virtual keyboard with input focus forced on, hands control to RunNaturalStreamingRoute or
 * RunNaturalFlightPhase, and puts the input state back in a finally block. The route flies out
 * along x and back, pausing every 16 units to wait for the near region and log an observation into
 * a report row. Save generation and inventory revision are captured before a run and compared
 * after it, so every replay must leave persistence untouched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that reruns a retained probe. Without naturalFlightOnly there must be exactly
        /// one incomplete "prepare" streaming row, because Single throws on zero or several; that
        /// row is the failed run to reproduce, and its seed must match the restored world.
        /// </summary>
        private static IEnumerator ReplayNaturalStreaming(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            bool planAltitude = false,
            bool naturalFlightOnly = false)
        {
            var selectedSeed = naturalFlightOnly
                ? report.naturalFlightRows.First(value => value.phase == "prepare").seed
                : report.naturalStreamingRows.Single(value =>
                    value.phase == "prepare" && !value.complete).seed;
            RequireCatalog(
                root.HasRestoredSave &&
                root.GameplayMode == IxdeZa.Core.Kernel.WorldGameplayMode.AdventureSurvivalChangeDetection &&
                root.ActorEntityId.Value == report.actorId &&
                root.ActivePackId.Value == report.packId &&
                root.Environment.world.seed.ToString() == selectedSeed,
                "Streaming replay must restore the retained world/owner/mode/seed.");
            // Flight must be granted before any movement, since the route checks isFlying on every
            // frame.
            RequireCatalog(root.TrySetCreativeFlight(true), "Retained streaming replay flight denied.");
            // Snapshot of generation and revision; the check after the finally block compares
            // against these to prove the replay wrote nothing.
            var save = root.SaveGeneration;
            var inventory = root.Inventory.Revision;
            if (!naturalFlightOnly)
            {
                var row = report.naturalStreamingRows.Single(value =>
                    value.phase == "prepare" && !value.complete);
                // Return to the retained last checkpoint and give the native
                // world loader a bounded wait for its near region.
                root.Controller.MoveTo(row.lastCheckpoint);
                // Faces +x when the retained start lies at x ≤ 0 and −x otherwise, the same rule
                // the route uses for its outbound heading.
                SetNaturalFlightLook(root, row.start.x <= 0f ? Vector3.right : Vector3.left);
                var loadDeadline = Time.realtimeSinceStartup + 15f;
                // The do-while always yields at least one frame, then stops on readiness or after
                // 15 real seconds; the forcedReady check below decides pass or fail.
                do { yield return null; }
                  while (!root.Environment.IsForcedChunksReady() &&
                         Time.realtimeSinceStartup < loadDeadline);
                // Recheck the retained failure at that checkpoint.
                report.streamingFailureRecheck =
                    ObserveStreamingCheckpoint(root);
                RequireCatalog(report.streamingFailureRecheck.forcedReady,
                    "Retained streaming destination near region did not " +
                    "become ready: " +
                    JsonUtility.ToJson(report.streamingFailureRecheck));
                Debug.Log("IXDEZA_STREAMING_RECHECK " +
                    JsonUtility.ToJson(report.streamingFailureRecheck));
            }
            // The current keyboard, background behaviour and input focus are saved so the finally
            // block can restore them exactly.
            var previous = Keyboard.current;
            var inputSettings = InputSystem.settings;
            var background = inputSettings.backgroundBehavior;
            var input = (IxdeZa.Integrations.VoxelPlay4.VoxelPlay4PlayerInput)
                root.Environment.input;
            var previousFocus = input.focused;
            // IgnoreFocus keeps the virtual keyboard's queued events processed even when the
            // application window has no focus.
            inputSettings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
            var keyboard = InputSystem.AddDevice<Keyboard>();
            try
            {
                input.focused = true;
                if (naturalFlightOnly)
                {
                    yield return RunNaturalFlightPhase(
                        root, report, keyboard, input);
                }
                else
                {
                    yield return RunNaturalStreamingRoute(
                        root, report, keyboard, planAltitude);
                }
            }
            finally
            {
                // Queues an all-released state before removing the device so no key is left held;
                // a negative time stamps the event with the current time.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
                InputSystem.RemoveDevice(keyboard);
                // The earlier keyboard is made current again only if it is still added to the
                // input system.
                if (previous != null && previous.added) previous.MakeCurrent();
                input.focused = previousFocus;
                inputSettings.backgroundBehavior = background;
            }
            RequireCatalog(root.SaveGeneration == save &&
                root.Inventory.Revision == inventory,
                "Read-only streaming replay mutated persistence/inventory.");
        }

        /// <summary>
        /// Flies a two-leg out-and-back route above the last canopy row and records streaming
        /// coverage in a new report row. The row is added before any checks, so a failure still
        /// leaves its partial data in the report.
        /// </summary>
        private static IEnumerator RunNaturalStreamingRoute(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            Keyboard keyboard,
            bool planAltitude = true)
        {
            var row = new NaturalStreamingProbeRow {
                phase = report.phase,
                seed = root.Environment.world.seed.ToString(),
            };
            report.naturalStreamingRows.Add(row);
            var canopy = report.naturalFlightRows.Last(value => value.canopy);
            // Releases every key and waits a frame so no stale W press moves the actor during the
            // teleport.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
            yield return null;
            var altitude = canopy.centerY + 32f;
            // With planAltitude, terrain is sampled 49 times at 8-unit steps (0 to 384 units)
            // along the route, keeping the altitude 32 above the highest sample. Example: canopy
            // centreY 60 gives 92; a sample of 75 raises it to 107.
            if (planAltitude)
            {
                var planDirection = canopy.centerX <= 0f ? Vector3.right : Vector3.left;
                // Use the native terrain authority so retained streaming probes
                // expose terrain clearance failures instead of relying on an
                // arbitrary source actor altitude that can fall into a cave.
                for (var sample = 0; sample <= 48; ++sample)
                    altitude = Mathf.Max(
                        altitude,
                        root.Environment.GetTerrainHeight(
                            canopy.centerX + planDirection.x * sample * 8f,
                            canopy.centerZ) + 32f);
            }
            root.Controller.MoveTo(new Vector3(
                canopy.centerX,
                altitude,
                canopy.centerZ));
            // The start is read back from the transform rather than the requested point, so later
            // distances use where the actor really is.
            row.start = root.Controller.transform.position;
            var save = root.SaveGeneration;
            var inventory = root.Inventory.Revision;
            var motor = root.Controller.GetComponent<CharacterController>();
            RequireCatalog(root.Environment.enableGeneration &&
                root.Environment.forceChunkDistance > 0,
                "Streaming coverage requires enabled native near-region generation.");
            // Chunk positions already populated before flight; any populated chunk outside this
            // set counts as newly streamed in.
            var initial = new HashSet<Vector3>(root.Environment.GetChunks()
                .Where(c => c != null && c.isPopulated)
                .Select(c => (Vector3)c.position));
            var newlyPopulated = new HashSet<Vector3>();
            var direction = row.start.x <= 0f ? Vector3.right : Vector3.left;
            // Leg 0 flies 384 units along the heading; leg 1 flies back the distance leg 0
            // actually covered, so the actor should end near its start. Progress is the projection
            // on the heading, so sideways drift does not count.
            for (var leg = 0; leg < 2; ++leg)
            {
                var legStart = root.Controller.transform.position;
                var heading = leg == 0 ? direction : -direction;
                var distance = leg == 0 ? 384f : row.outboundDistance;
                SetNaturalFlightLook(root, heading);
                // Each leg has 90 real seconds; the check inside the loop fails the route once
                // this passes.
                var deadline = Time.realtimeSinceStartup + 90f;
                var nextCheckpoint = 16f;
                var lastProgress = 0f;
                var lastMovement = Time.realtimeSinceStartup;
                InputSystem.QueueStateEvent(keyboard,
                    new KeyboardState(Key.W), -1);
                while (Vector3.Dot(
                    root.Controller.transform.position - legStart,
                    heading) < distance)
                {
                    row.lastPosition = root.Controller.transform.position;
                    row.velocity = motor.velocity;
                    row.forwardHeld = keyboard.wKey.isPressed;
                    var progress = Vector3.Dot(
                        row.lastPosition - legStart, heading);
                    // Only progress growth above 0.01 resets the stall clock, so jitter in place
                    // still counts as stalled.
                    if (progress > lastProgress + .01f)
                    {
                        lastProgress = progress;
                        lastMovement = Time.realtimeSinceStartup;
                    }
                    row.stalledSeconds = Time.realtimeSinceStartup - lastMovement;
                    // A capsule slightly narrower than the motor is cast 2 units ahead; halfLine
                    // is the centre-to-hemisphere offset, e.g. height 2, radius 0.5 gives 0.5. The
                    // actor's own child colliders are dropped and the nearest hit is kept.
                    var capsuleBounds = motor.bounds;
                    var centre = capsuleBounds.center;
                    var halfLine = Mathf.Max(0f, (motor.height - motor.radius * 2f) * 0.5f);
                    var physicalHits = Physics.CapsuleCastAll(
                        centre - Vector3.up * halfLine,
                        centre + Vector3.up * halfLine,
                        motor.radius * .95f,
                        heading,
                        2f,
                        ~0,
                        QueryTriggerInteraction.Ignore)
                        .Where(hit => !hit.collider.transform.IsChildOf(
                            root.Controller.transform))
                        .OrderBy(hit => hit.distance)
                        .ToArray();
                    // An empty name means nothing is ahead; point and normal are only overwritten
                    // when there is a hit, so they may hold an earlier frame's values.
                    row.blockingCollider = physicalHits.Length == 0 ? "" :
                        physicalHits[0].collider.name;
                    if (physicalHits.Length != 0)
                    {
                        row.blockingPoint = physicalHits[0].point;
                        row.blockingNormal = physicalHits[0].normal;
                    }
                    // A stall fails the route only after 2 seconds with an obstacle ahead; a stall
                    // in open air is left for the leg deadline to catch.
                    RequireCatalog(row.stalledSeconds < 2f || physicalHits.Length == 0,
                        "Native route blocked by physical collision: " +
                        JsonUtility.ToJson(row));
                    RequireCatalog(Time.realtimeSinceStartup < deadline,
                        "Long native flight route timed out: " +
                        JsonUtility.ToJson(row));
                    RequireCatalog(root.IsReady && root.Controller.isFlying &&
                        motor.enabled && motor.detectCollisions,
                        "Long native route lost admitted flight/collisions.");
                    // Position is fixed within one iteration, so a checkpoint fires only while
                    // progress is below the leg distance. Leg 0 thus fires at 16..368, 23 times,
                    // and two legs give at least the 46 required below.
                    if (Vector3.Dot(root.Controller.transform.position - legStart,
                        heading) >= nextCheckpoint)
                    {
                        // Release input and observe the near region only after
                        // the actor has reached the checkpoint.
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
                        // The frame wait lets the key release take effect before the checkpoint
                        // position is recorded.
                        yield return null;
                        var readyDeadline = Time.realtimeSinceStartup + 15f;
                        row.lastCheckpoint = root.Controller.transform.position;
                        var nearRegionReady = false;
                        // Readiness is tested before yielding, so an already-ready region costs no
                        // extra frame; otherwise polling stops after 15 seconds.
                        do
                        {
                            nearRegionReady = root.Environment.IsForcedChunksReady();
                            if (nearRegionReady) break;
                            yield return null;
                        }
                        while (Time.realtimeSinceStartup < readyDeadline);
                        var snapshot = ObserveStreamingCheckpoint(root);
                        row.observations.Add(snapshot);
                        // Both the poll and the snapshot must report readiness; missing terrain
                        // columns and empty body chunks below are only tallied, not failed.
                        RequireCatalog(nearRegionReady && snapshot.forcedReady,
                            "Native streaming near region remained unknown: " +
                            JsonUtility.ToJson(snapshot));
                        row.forcedRegionCheckpoints++;
                        if (!snapshot.terrainColumnReady) row.missingTerrainColumnCheckpoints++;
                        if (!snapshot.bodyChunkExists) row.emptyBodyChunkCheckpoints++;
                        foreach (var chunk in root.Environment.GetChunks())
                            if (chunk != null && chunk.isPopulated &&
                                    !initial.Contains((Vector3)chunk.position))
                                newlyPopulated.Add((Vector3)chunk.position);
                        row.checkpoints++;
                        row.newlyPopulatedChunks = newlyPopulated.Count;
                        nextCheckpoint += 16f;
                        // Waiting for readiness is not a stall: restart the
                        // progress epoch before moving on.
                        lastMovement = Time.realtimeSinceStartup;
                        lastProgress = Vector3.Dot(
                            root.Controller.transform.position - legStart,
                            heading);
                        InputSystem.QueueStateEvent(keyboard,
                            new KeyboardState(Key.W), -1);
                    }
                    yield return null;
                }
                // Releases W at the end of the leg and waits a frame so the reported stop position
                // has settled.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
                yield return null;
                if (leg == 0)
                {
                    row.outbound = root.Controller.transform.position;
                    row.outboundDistance = Vector3.Dot(
                        row.outbound - row.start, direction);
                    // Counts 16-unit x cells crossed; e.g. start.x 10 and outbound.x 396 gives
                    // floor(24.75) − floor(0.625) = 24, exactly the minimum required below.
                    row.xChunkBoundaries = Mathf.Abs(
                        Mathf.FloorToInt(row.outbound.x / 16f) -
                        Mathf.FloorToInt(row.start.x / 16f));
                }
                else row.returned =
                    root.Controller.transform.position;
            }
            // Straight-line distance back to the start; it must stay under 2 units for the return
            // to count.
            row.returnError = Vector3.Distance(row.returned, row.start);
            RequireCatalog(row.outboundDistance >= 384f &&
                row.xChunkBoundaries >= 24 &&
                row.checkpoints >= 46 &&
                row.forcedRegionCheckpoints == row.checkpoints &&
                row.observations.Count == row.checkpoints &&
                row.newlyPopulatedChunks > 0 &&
                row.returnError < 2f,
                "Long streaming route coverage/return failed: " +
                JsonUtility.ToJson(row));
            RequireCatalog(root.SaveGeneration == save &&
                root.Inventory.Revision == inventory,
                "Native flight streaming mutated inventory/generation.");
            // Complete is set only after every check passes; rows left incomplete are the ones
            // ReplayNaturalStreaming selects for replay.
            row.complete = true;
            Debug.Log("IXDEZA_NATURAL_STREAMING PASS " +
                JsonUtility.ToJson(row));
        }

        /// <summary>
        /// Tries right, left, forward and back in that order and returns the first direction where
        /// the full-size capsule sweeps 4 units without hitting a foreign collider. Each of the
        /// nine half-unit samples must also have a voxel-chunk roof within 3 units above and a
        /// voxel-chunk floor within 9 below whose normal y ≥ 0.5, so the floor slopes at most 60°.
        /// With no such direction it returns false and a zero vector.
        /// </summary>
        private static bool FindNaturalFlightRoute(
            IxdeZaOfflineCompositionRoot root,
            CharacterController motor,
            out Vector3 direction)
        {
            var position = motor.transform.TransformPoint(motor.center);
            var halfLine = Mathf.Max(0f, (motor.height - motor.radius * 2f) * .5f);
            var candidates = new[] { Vector3.right, Vector3.left,
                Vector3.forward, Vector3.back };
            foreach (var candidate in candidates)
            {
                var broadBlocked = false;
                foreach (var hit in Physics.CapsuleCastAll(
                    position - Vector3.up * halfLine,
                    position + Vector3.up * halfLine,
                    motor.radius, candidate, 4f, ~0,
                    QueryTriggerInteraction.Ignore))
                    if (!hit.collider.transform.IsChildOf(root.Controller.transform))
                        broadBlocked = true;
                if (broadBlocked) continue;
                // Every sample along the leg needs a voxel roof above and a
                // walkable voxel floor below.
                var clearShelf = true;
                for (var distance = 0f; distance <= 4f; distance += .5f)
                {
                    var section = position + candidate * distance;
                    if (Physics.Raycast(section, Vector3.up, out var roof, 3f,
                            ~0, QueryTriggerInteraction.Ignore) &&
                            roof.collider.GetComponent<VoxelChunk>() != null &&
                            Physics.Raycast(section, Vector3.down, out var floor,
                            9f, ~0, QueryTriggerInteraction.Ignore) &&
                            floor.collider.GetComponent<VoxelChunk>() != null &&
                            floor.normal.y >= .5f) continue;
                    clearShelf = false;
                    break;
                }
                if (clearShelf)
                {
                    direction = candidate;
                    return true;
                }
            }
            direction = default;
            return false;
        }

        /// <summary>
        /// Gives the actor and the main camera the same rotation before UpdateLook; forward must be
        /// non-zero for LookRotation.
        /// </summary>
        private static void SetNaturalFlightLook(
            IxdeZaOfflineCompositionRoot root, Vector3 forward)
        {
            var rotation = Quaternion.LookRotation(forward, Vector3.up);
            root.Controller.transform.rotation = rotation;
            root.Environment.cameraMain.transform.rotation = rotation;
            root.Controller.UpdateLook();
        }

        /// <summary>
        /// Collects at most 96 roof candidates, scanning populated chunks nearest the actor first.
        /// Canopy mode takes voxels whose type name contains "leaves"; otherwise it takes solid
        /// non-leaf voxels at least 3 units below terrain height, so only underground roofs
        /// qualify.
        /// </summary>
        private static List<NaturalFlightRoof> FindNaturalFlightRoofs(
            IxdeZaOfflineCompositionRoot root, bool canopy)
        {
            var rows = new List<NaturalFlightRoof>();
            var motor = root.Controller.GetComponent<CharacterController>();
            // Keep probe observations sparse and retain only a bounded
            // candidate set.  Terrain checks use exact voxel addresses and
            // no Raycast.
            var actorRoof = motor.bounds.max.y -
                root.Controller.transform.position.y;
            var actor = root.Controller.transform.position;
            foreach (var chunk in root.Environment.GetChunks()
                .OrderBy(value => Vector3.SqrMagnitude((Vector3)value.position - actor)))
                if (chunk != null && chunk.isPopulated)
                    for (var cell = 0;
                        cell < chunk.voxels.Length && rows.Count < 96;
                        ++cell)
                    {
                        var voxel = chunk.voxels[cell];
                        if (!voxel.hasContent || voxel.type == null) continue;
                        var name = voxel.type.name;
                        var leaf = name.IndexOf("leaves",
                            StringComparison.OrdinalIgnoreCase) >= 0;
                        if (canopy != leaf) continue;
                        if (!canopy && !voxel.isSolid) continue;
                        var passThrough = !voxel.isSolid &&
                            !voxel.type.generateColliders &&
                            !voxel.type.prefabUsesCollider;
                        // Pose puts the actor's top 0.8 under the voxel's lower face, assuming
                        // unit voxels. Example: centre y 20 and actorRoof 1.8 give pose.y 16.9 and
                        // top 18.7, with the lower face at 19.5.
                        var voxelCenter = (Vector3)root.Environment.GetVoxelPosition(
                            chunk, cell);
                        if (!canopy && voxelCenter.y >=
                            root.Environment.GetTerrainHeight(voxelCenter) - 3f)
                            continue;
                        var pose = new Vector3(voxelCenter.x,
                            voxelCenter.y - .5f - actorRoof - .8f,
                            voxelCenter.z);
                        // Underground candidates also need a loaded solid voxel in the column from
                        // just under the capsule's bottom down to 8 below the pose; otherwise they
                        // are skipped.
                        if (!canopy)
                        {
                            var terrainBlocksAscent = false;
                            for (var y = pose.y - motor.height + actorRoof - .2f;
                                y >= pose.y - 8f; y -= .4f)
                            {
                                var terrainPoint = new Vector3(pose.x, y, pose.z);
                                if (root.Environment.GetVoxelIndex(
                                        terrainPoint, out var terrain,
                                        out var terrainIndex, false) &&
                                    terrain != null && terrain.isPopulated &&
                                    terrain.voxels[terrainIndex].hasContent &&
                                    terrain.voxels[terrainIndex].isSolid)
                                {
                                    terrainBlocksAscent = true;
                                    break;
                                }
                            }
                            if (!terrainBlocksAscent) continue;
                        }
                        var clearPath = true;
                        // Samples every 0.4 from pose.y − 0.8 up to 0.6 under the voxel centre,
                        // e.g. 16.1 to 19.3 in nine steps. A sample in an unloaded chunk counts as
                        // blocked, just like a solid voxel.
                        for (var y = pose.y - .8f; y <= voxelCenter.y - .6f; y += .4f)
                        {
                            var pathPoint = new Vector3(pose.x, y, pose.z);
                            if (root.Environment.GetVoxelIndex(
                                    pathPoint, out var path,
                                    out var pathIndex, false) &&
                                path != null && path.isPopulated &&
                                !(path.voxels[pathIndex].hasContent &&
                                  path.voxels[pathIndex].isSolid))
                                continue;
                            clearPath = false;
                            break;
                        }
                        if (clearPath)
                            rows.Add(new NaturalFlightRoof {
                                Pose = pose, Center = voxelCenter,
                                Chunk = chunk, Cell = cell, Name = name,
                                PassThrough = passThrough
                            });
                    }
            return rows;
        }

        /// <summary>
        /// Sweeps the motor's capsule 7 units straight up from its current centre; any hit on a
        /// collider outside the actor's own hierarchy means the column is not clear.
        /// </summary>
        private static bool NaturalFlightColumnClear(
            IxdeZaOfflineCompositionRoot root, CharacterController motor)
        {
            var position = motor.transform.TransformPoint(motor.center);
            var halfLine = Mathf.Max(0f, (motor.height - motor.radius * 2f) * .5f);
            foreach (var hit in Physics.CapsuleCastAll(
                position - Vector3.up * halfLine,
                position + Vector3.up * halfLine, motor.radius,
                Vector3.up, 7f, ~0, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(root.Controller.transform))
                    return false;
            return true;
        }

        /// <summary>
        /// Overlap test at the current pose only, with no sweep; any collider outside the actor's
        /// hierarchy touching the capsule means the body is not clear.
        /// </summary>
        private static bool NaturalFlightBodyClear(
            IxdeZaOfflineCompositionRoot root, CharacterController motor)
        {
            var position = motor.transform.TransformPoint(motor.center);
            var halfLine = Mathf.Max(0f, (motor.height - motor.radius * 2f) * .5f);
            foreach (var hit in Physics.OverlapCapsule(
                position - Vector3.up * halfLine,
                position + Vector3.up * halfLine, motor.radius,
                ~0, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(root.Controller.transform))
                    return false;
            return true;
        }
    }
}
