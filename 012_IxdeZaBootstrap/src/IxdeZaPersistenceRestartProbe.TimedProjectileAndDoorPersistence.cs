/*
 * Runs a timed projectile and a door through save and cold-restart phases and checks that their
 * state survives each restart, plus coroutines that wait for Isekai landmark generation and edit
 * one generated voxel. Each projectile phase checks that the root's restored save generation
 * matches `report.generation` from the previous phase, does its work, saves, and writes the new
 * generation back. The projectile phases are, in order: seed and save, verify and re-save,
 * detonate once and save, then confirm the retirement stayed. The door phases place and open a
 * door, then verify and close it, then confirm the voxel is empty. The `ProbeReport` holds every
 * value a later phase compares against. Private runtime objects on the composition root are
 * reached by reflection through `GetPrivateField`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        private static void SeedTimedProjectileForColdRestart(IxdeZaOfflineCompositionRoot root, ProbeReport report)
        {
            // The authority is read from a private field by reflection. A null result means the
            // field exists but holds null or an object of another type.
            TimedProjectileItemAuthority projectileAuthority = GetPrivateField<TimedProjectileItemAuthority>(root, "_timedProjectileAuthority");
            if (projectileAuthority == null || root.AbilityAuthority == null)
                throw new InvalidOperationException("Timed projectile persistence runtime is unavailable.");

            // This tick is the base for both the checkpoint capture and the restore, so
            // `DetonatesAt - currentTick` below gives the fuse remaining at seeding time.
            ulong currentTick = root.AbilityAuthority.CurrentTick;

            // The capture serves as a cleanliness check and supplies the configuration hash and
            // ticks-per-second that the handcrafted checkpoint must reuse.
            TimedProjectileCheckpoint checkpoint = projectileAuthority.CaptureCheckpoint(currentTick);
            // A clean authority has no projectiles, no recorded uses and a next instance id of 1.
            // The fixture hard-codes instance 1 and sequence 1, so any earlier state would collide
            // with them.
            if (checkpoint.Projectiles.Count != 0 || checkpoint.Uses.Count != 0 || checkpoint.NextInstanceId != 1UL)
                throw new InvalidOperationException("Projectile cold-restart fixture requires a clean projectile authority.");

            BuiltInNativeItemDefinitions.RangedItemRow flare = BuiltInNativeItemDefinitions.RangedItems
                .Single(item => item.Kind == BuiltInNativeItemDefinitions.RangedKind.TimedProjectile);
            AbilityActorRuntimeSnapshot actor = root.AbilityAuthority.CaptureActors().Single(item => item.AbilityState.Actor == root.ActorEntityId);
            // The fuse is converted from seconds to ticks, rounding up and never below 1. For
            // example, 2.5 s at 20 ticks/s gives 50, and 0.01 s at 20 ticks/s gives ceil(0.2) = 1.
            uint fuseTicks = (uint)Math.Max(1d, Math.Ceiling(flare.FuseSeconds * checkpoint.TicksPerSecond));
            // The projectile starts 1000 units above the actor, at the actor's X and Z.
            AbilityVector origin = new AbilityVector(actor.Position.X, actor.Position.Y + 1000d, actor.Position.Z);
            // The checkpoint holds a single projectile with instance id 1 and zero velocity, so
            // the next instance id is set to 2. A use record gives the actor sequence 1. The final
            // check in this method confirms that the restored projectile is stopped and the
            // sequence is 1.
            TimedProjectileCheckpoint savedCheckpoint = new TimedProjectileCheckpoint(
                checkpoint.ConfigurationHash,
                checkpoint.TicksPerSecond,
                2UL,
                new[]
                {
                    new TimedProjectileCheckpointEntry(
                        1UL,
                        root.ActorEntityId,
                        flare.ItemKey,
                        origin,
                        default(AbilityVector),
                        fuseTicks,
                        true)
                },
                new[]
                {
                    new TimedProjectileUseCheckpoint(root.ActorEntityId, 1UL, 0u)
                });
            projectileAuthority.RestoreCheckpoint(savedCheckpoint, currentTick);
            // `Single` asserts that the restore produced exactly one live projectile.
            TimedProjectileSnapshot restored = projectileAuthority.CaptureProjectiles().Single();

            report.projectileSeeded = true;
            report.projectileInstanceId = restored.InstanceId;
            report.projectileItemContentKey = flare.ItemKey.Value;
            report.projectileLastSequence = projectileAuthority.GetLastSequence(root.ActorEntityId);
            // `checked` turns a negative difference (which wraps as a ulong) or a value above uint
            // range into an `OverflowException`. This value becomes the upper bound for every
            // later remaining-fuse check.
            report.projectilePrepareRemainingFuseTicks = checked((uint)(restored.DetonatesAt - currentTick));
            report.projectileLastObservedRemainingFuseTicks = report.projectilePrepareRemainingFuseTicks;
            // The position is recorded so that later processes can compare it within a 1e-9
            // tolerance.
            report.projectileX = restored.Position.X;
            report.projectileY = restored.Position.Y;
            report.projectileZ = restored.Position.Z;
            if (!restored.IsStopped || report.projectileLastSequence != 1UL)
                throw new InvalidOperationException("Projectile cold-restart fixture did not publish the expected stopped instance/use state.");
        }

        private static void SuspendTimedProjectileScheduler(IxdeZaOfflineCompositionRoot root)
        {
            const string fieldName = "_timedProjectileAdvanceBudget";
            // The field lookup goes through the declared root type, not the runtime type. A
            // missing field fails loudly rather than silently leaving the scheduler's budget
            // untouched.
            FieldInfo field = typeof(IxdeZaOfflineCompositionRoot).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(typeof(IxdeZaOfflineCompositionRoot).FullName, fieldName);

            // The value is a boxed int zero, so the field's type must accept an int through
            // reflection, or `SetValue` throws.
            field.SetValue(root, 0);
        }

        private static void RunProjectilePrepare(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            // Prepare must start from an empty save. A restored save would carry earlier
            // projectile state, and the clean-authority check in seeding would fail.
            if (root.HasRestoredSave)
                throw new InvalidOperationException("Projectile prepare phase expected a clean save base path.");

            // Actor, pack and pack-set identity are recorded alongside the fixture flag for the
            // later phases.
            report.actorId = root.ActorEntityId.Value;
            report.packId = root.ActivePackId.Value;
            report.packSetHash = root.ActivePackSetHash.ToString();
            report.fixture = true;
            SeedTimedProjectileForColdRestart(root, report);

            // The generation is captured before saving, so the save can be shown to have published
            // a strictly newer generation, not just returned true.
            ulong initialGeneration = root.SaveGeneration;
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
            if (root.SaveGeneration <= initialGeneration)
                throw new InvalidOperationException("Projectile prepare did not publish a newer save generation.");
            report.generation = root.SaveGeneration;
        }

        private static void RunProjectileRestorePending(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            // This phase runs only after a restart that loaded exactly the generation the prepare
            // phase recorded.
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation)
                throw new InvalidOperationException("Projectile save generation was not restored in the second process.");

            VerifyTimedProjectileRestored(root, report);

            // Re-saving the restored state proves the projectile can be written again from a
            // restored authority, not just read. The new generation is what the retire phase
            // expects.
            ulong beforeReSave = root.SaveGeneration;
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
            if (root.SaveGeneration <= beforeReSave)
                throw new InvalidOperationException("Restored projectile was not republished before the next cold restart.");
            report.generation = root.SaveGeneration;
        }

        private static void RunProjectileRetire(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation)
                throw new InvalidOperationException("Pending projectile generation was not restored in the third process.");

            // The retire phase verifies the projectile again, which also rebases and records its
            // remaining fuse, before it advances the projectile.
            TimedProjectileSnapshot restored = VerifyTimedProjectileRestored(root, report);
            RetireTimedProjectileExactlyOnce(root, report, restored);

            // Retirement must be persisted as a newer generation so the final phase can prove the
            // detonated projectile stays gone after loading.
            ulong beforeRetirementSave = root.SaveGeneration;
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
            if (root.SaveGeneration <= beforeRetirementSave)
                throw new InvalidOperationException("Projectile retirement was not persisted as a newer generation.");
            report.generation = root.SaveGeneration;
        }

        private static void RunProjectileVerifyRetired(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            if (!root.HasRestoredSave || root.SaveGeneration != report.generation)
                throw new InvalidOperationException("Retired projectile generation was not restored in the final process.");

            // Only this final check sets `complete`. Any earlier throw leaves the report
            // incomplete.
            VerifyTimedProjectileRetirementPersisted(root, report);
            report.complete = true;
        }

        private static TimedProjectileSnapshot VerifyTimedProjectileRestored(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            // These report fields are written only by seeding. If they are missing, the report did
            // not come from a successful prepare phase.
            if (!report.projectileSeeded ||
                report.projectileInstanceId == 0UL ||
                string.IsNullOrWhiteSpace(report.projectileItemContentKey))
                throw new InvalidOperationException("Projectile cold-restart fixture identity is missing.");

            TimedProjectileItemAuthority projectileAuthority = GetPrivateField<TimedProjectileItemAuthority>(root, "_timedProjectileAuthority");
            if (projectileAuthority == null || root.AbilityAuthority == null)
                throw new InvalidOperationException("Timed projectile persistence runtime was not restored.");

            // Exactly one projectile must exist after restore. Zero means it was lost, and more
            // than one means it was duplicated.
            IReadOnlyList<TimedProjectileSnapshot> projectiles = projectileAuthority.CaptureProjectiles();
            if (projectiles.Count != 1)
                throw new InvalidOperationException("Expected exactly one restored projectile, found " + projectiles.Count + ".");
            TimedProjectileSnapshot projectile = projectiles[0];
            // The item is compared by content key string, not by handle, because handles are
            // resolved again in each process.
            ContentKey itemKey = root.Content.GetDeclaration(projectile.Item).Key;
            // Identity, owner, item, stopped state, position within 1e-9 and the actor's last use
            // sequence must all match what seeding recorded.
            if (projectile.InstanceId != report.projectileInstanceId ||
                projectile.Owner != root.ActorEntityId ||
                itemKey.Value != report.projectileItemContentKey ||
                !projectile.IsStopped ||
                Math.Abs(projectile.Position.X - report.projectileX) > 1e-9 ||
                Math.Abs(projectile.Position.Y - report.projectileY) > 1e-9 ||
                Math.Abs(projectile.Position.Z - report.projectileZ) > 1e-9 ||
                projectileAuthority.GetLastSequence(root.ActorEntityId) != report.projectileLastSequence)
                throw new InvalidOperationException("Restored projectile identity, motion, owner or sequence changed across process restart.");

            ulong currentTick = root.AbilityAuthority.CurrentTick;
            // The fuse must still be in the future at the current tick. Otherwise the projectile
            // would already be due to detonate when observed.
            if (projectile.DetonatesAt <= currentTick)
                throw new InvalidOperationException("Restored projectile fuse expired before the cold-restart probe could observe it.");
            uint remainingFuseTicks = checked((uint)(projectile.DetonatesAt - currentTick));
            // The remaining fuse may stay the same or shrink, but may not grow past the value seen
            // in prepare. With 50 ticks at prepare, 50 or 30 pass, while 51 or 0 fail.
            if (remainingFuseTicks == 0 || remainingFuseTicks > report.projectilePrepareRemainingFuseTicks)
                throw new InvalidOperationException("Restored projectile fuse was not rebased to a valid remaining duration.");

            // The last observed value and the number of passed checks are recorded in the report.
            report.projectileLastObservedRemainingFuseTicks = remainingFuseTicks;
            report.projectileRestoreChecks += 1;
            return projectile;
        }

        private static void RetireTimedProjectileExactlyOnce(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            TimedProjectileSnapshot projectile)
        {
            TimedProjectileItemAuthority projectileAuthority = GetPrivateField<TimedProjectileItemAuthority>(root, "_timedProjectileAuthority");
            IxdeZaTimedProjectileWorldQuery worldQuery = GetPrivateField<IxdeZaTimedProjectileWorldQuery>(root, "_timedProjectileWorldQuery");
            if (projectileAuthority == null || worldQuery == null)
                throw new InvalidOperationException("Timed projectile detonation runtime is unavailable.");

            // The ability clock is moved to the detonation tick first, then the projectile is
            // advanced to that same tick. The detonation is expected exactly at the saved fuse
            // boundary.
            root.AbilityAuthority.AdvanceTo(projectile.DetonatesAt);
            TimedProjectileAdvanceDecision detonation = projectileAuthority.Advance(
                projectile.InstanceId,
                projectile.DetonatesAt,
                worldQuery);
            // The advance must be accepted and must carry a detonation for the seeded instance,
            // and the authority must hold no projectiles afterward.
            if (detonation.Status != TimedProjectileItemStatus.Accepted ||
                detonation.Detonation == null ||
                detonation.Detonation.Projectile.InstanceId != report.projectileInstanceId ||
                projectileAuthority.CaptureProjectiles().Count != 0)
                throw new InvalidOperationException("Restored projectile did not detonate and retire exactly at its saved fuse boundary.");

            // Repeating the same advance must return `UnknownInstance`. This shows the retired
            // instance cannot detonate a second time.
            TimedProjectileAdvanceDecision duplicate = projectileAuthority.Advance(
                projectile.InstanceId,
                projectile.DetonatesAt,
                worldQuery);
            if (duplicate.Status != TimedProjectileItemStatus.UnknownInstance)
                throw new InvalidOperationException("Retired projectile accepted a duplicate detonation advance.");

            // Both flags are checked by the final phase as well as the live authority state.
            report.projectileRetired = true;
            report.projectileReplayRejected = true;
        }

        private static void VerifyTimedProjectileRetirementPersisted(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            TimedProjectileItemAuthority projectileAuthority = GetPrivateField<TimedProjectileItemAuthority>(root, "_timedProjectileAuthority");
            // After the final restart there must be no projectile, and the actor's last sequence
            // must still be 1. A retired projectile must not reset or advance the use sequence.
            if (projectileAuthority == null ||
                projectileAuthority.CaptureProjectiles().Count != 0 ||
                projectileAuthority.GetLastSequence(root.ActorEntityId) != report.projectileLastSequence ||
                !report.projectileRetired ||
                !report.projectileReplayRejected)
                throw new InvalidOperationException("Projectile retirement/sequence did not persist across the final cold restart.");

            report.projectileRetirementPersisted = true;
        }

        private static void RunDoorPrepare(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            if (root.HasRestoredSave)
                throw new InvalidOperationException("Door prepare phase expected a clean save base path.");

            // The first built-in door is used, and its inventory item is found through the asset
            // whose key is the door's closed state.
            BuiltInDoorStateDescriptor door = BuiltInDoorContentCatalog.Doors[0];
            BuiltInAssetEntry doorAsset = BuiltInContentCatalog.Assets.Single(entry => entry.Key == door.ClosedKey);
            report.actorId = root.ActorEntityId.Value;
            report.packId = root.ActivePackId.Value;
            report.packSetHash = root.ActivePackSetHash.ToString();
            report.fixture = true;
            report.doorClosedContentKey = door.ClosedKey.Value;
            report.doorOpenContentKey = door.OpenKey.Value;
            report.doorItemContentKey = doorAsset.ItemKey.Value;
            // Rotation 1 is written to the voxel below and compared after restart.
            report.doorRotation = 1;

            VoxelPlayEnvironment environment = root.Environment;
            // The chunk at world (8, 520, 8) is fetched unpopulated and emptied of voxels and
            // micro-voxels, then marked populated. The door then sits in a chunk with known, empty
            // contents.
            VoxelChunk chunk = environment.GetChunkUnpopulated(new Vector3d(8f, 520f, 8f));
            for (int i = 0; i < chunk.voxels.Length; i++)
            {
                chunk.voxels[i].Clear();
                chunk.ClearMicroVoxels(i);
            }
            chunk.isPopulated = true;
            // `GetVoxelIndex` reassigns `chunk` to the chunk that holds the voxel centre at (8.5,
            // 520.5, 8.5) and gives its local index. The root then turns that into a persistent
            // address.
            if (!environment.GetVoxelIndex(new Vector3d(8.5, 520.5, 8.5), out chunk, out int localIndex, false) ||
                !root.TryGetAddress(chunk, localIndex, out VoxelAddress address))
                throw new InvalidOperationException("Door persistence fixture address could not be resolved.");
            SetDoorAddress(report, address);

            VoxelPlay4Backend backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            ChunkRevisionStore revisions = GetPrivateField<ChunkRevisionStore>(root, "_chunkRevisions");
            ContentHandle closed = root.Content.Resolve(door.ClosedKey);
            // The closed door is written through the backend in a single-write commit, and a
            // failed commit message is rethrown.
            VoxelBackendResult placement = backend.Commit(
                address.Chunk,
                new[] { new VoxelWrite(address, new VoxelValue(closed)) });
            if (!placement.IsSuccess)
                throw new InvalidOperationException(placement.Message);
            // Rotation is set directly on the Voxel Play voxel after the commit. The chunk is then
            // registered as changed, redrawn and given an accepted revision.
            chunk.voxels[localIndex].SetTextureRotation(report.doorRotation);
            environment.RegisterChunkChanges(chunk);
            environment.ChunkRedraw(chunk);
            revisions.CommitAccepted(address.Chunk);

            VoxelStateInteractionService service = CreateDoorPersistenceService(root, backend, revisions);
            // Opening passes the chunk's current revision and the expected closed content. The
            // open state and the new revision are then captured and saved.
            VoxelStateInteractionResult opened = service.Execute(
                root.ActorEntityId,
                address,
                revisions.GetRevision(address.Chunk),
                closed,
                VoxelInteractionAction.Open);
            if (!opened.IsAccepted)
                throw new InvalidOperationException(opened.Message);

            report.doorRevision = revisions.GetRevision(address.Chunk);
            // The restore-check counter starts at 0 here and is raised by the later door phases.
            report.doorRestoreChecks = 0;
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
        }

        private static void RunDoorRestoreOpenThenClose(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            // The door is found again from the saved content keys, and its address is rebuilt from
            // the report's coordinates.
            BuiltInDoorStateDescriptor door = ResolveDoorDescriptor(report);
            VoxelAddress address = GetDoorAddress(report);
            VoxelPlay4Backend backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            ChunkRevisionStore revisions = GetPrivateField<ChunkRevisionStore>(root, "_chunkRevisions");
            ContentHandle open = root.Content.Resolve(door.OpenKey);
            VoxelValue value = default;
            // The voxel must be readable, non-empty and hold the open door content resolved in
            // this process.
            if (!backend.TryRead(address, out value) || value.IsEmpty || value.Content != open)
                throw new InvalidOperationException("Open door state did not survive the first cold restart.");
            // The revision must be unchanged by the restart, because the close below is issued
            // against `report.doorRevision`.
            if (revisions.GetRevision(address.Chunk) != report.doorRevision)
                throw new InvalidOperationException("Door chunk revision changed across the first cold restart.");
            AssertDoorRotation(root, report, address);

            VoxelStateInteractionService service = CreateDoorPersistenceService(root, backend, revisions);
            // The close carries the revision and the open content recorded from the previous
            // phase. The new revision is recorded and saved for the final check.
            VoxelStateInteractionResult closed = service.Execute(
                root.ActorEntityId,
                address,
                report.doorRevision,
                open,
                VoxelInteractionAction.Close);
            if (!closed.IsAccepted)
                throw new InvalidOperationException(closed.Message);
            report.doorRevision = revisions.GetRevision(address.Chunk);
            report.doorRestoreChecks = 1;
            if (!root.SaveNow())
                throw new InvalidOperationException(root.StatusMessage);
        }

        private static void RunDoorVerifyRemoved(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            VoxelAddress address = GetDoorAddress(report);
            VoxelPlay4Backend backend = GetPrivateField<VoxelPlay4Backend>(root, "_backend");
            VoxelValue value = default;
            // The final phase expects an empty voxel at the door address, not a closed door.
            if (!backend.TryRead(address, out value) || !value.IsEmpty)
                throw new InvalidOperationException("Broken door state reappeared after the final cold restart.");
            // The revision is read through the root here, not through the reflected revision
            // store.
            if (root.GetChunkRevision(address) != report.doorRevision)
                throw new InvalidOperationException("Door chunk revision changed across the final cold restart.");
            // The current quantity of the door item must equal `report.doorRecoveredQuantity`.
            if (Quantity(root, ContentKey.Parse(report.doorItemContentKey)) != report.doorRecoveredQuantity)
                throw new InvalidOperationException("Recovered door item quantity changed across the final cold restart.");

            VoxelChunk chunk = GetDoorChunk(root, address);
            // Any non-null placeholder left at the door's local index counts as residue and fails
            // the check.
            if (chunk.placeholders != null && chunk.placeholders.TryGetValue(address.LocalIndex, out VoxelPlaceholder residualPlaceholder) &&
                residualPlaceholder != null)
                throw new InvalidOperationException("Broken door left a placeholder after the final cold restart.");

            report.doorRestoreChecks = 3;
            report.doorRemovalPersisted = true;
            report.complete = true;
        }

        private static VoxelStateInteractionService CreateDoorPersistenceService(
            IxdeZaOfflineCompositionRoot root,
            VoxelPlay4Backend backend,
            ChunkRevisionStore revisions)
        {
            // The service uses the built-in door transition catalog, the constant 5, and fixed
            // callbacks. These callbacks ignore the actor and address and return 0 or true.
            return new VoxelStateInteractionService(
                backend,
                revisions,
                IxdeZaBuiltInPalette.CreateDoorTransitionCatalog(root.Content),
                5d,
                (actor, address) => 0d,
                (actor, address) => true,
                (actor, address, destination) => true);
        }

        private static BuiltInDoorStateDescriptor ResolveDoorDescriptor(ProbeReport report)
        {
            // Both keys are matched with ordinal comparison, and `Single` throws unless exactly
            // one door matches.
            return BuiltInDoorContentCatalog.Doors.Single(door =>
                string.Equals(door.ClosedKey.Value, report.doorClosedContentKey, StringComparison.Ordinal) &&
                string.Equals(door.OpenKey.Value, report.doorOpenContentKey, StringComparison.Ordinal));
        }

        private static VoxelChunk GetDoorChunk(
            IxdeZaOfflineCompositionRoot root,
            VoxelAddress address)
        {
            // The chunk's centre in world space is 16 × coordinate + 8 on each axis. Chunk Y 32
            // gives 520, the height used by the door fixture.
            Vector3d position = new Vector3d(
                (float)(address.Chunk.X * 16 + 8),
                (float)(address.Chunk.Y * 16 + 8),
                (float)(address.Chunk.Z * 16 + 8));
            VoxelChunk chunk = root.Environment.GetChunk(position, true);
            // The chunk must load, be populated and have voxels, and the local index must fall
            // inside the voxel array. Otherwise the error message names the address.
            if (chunk == null || !chunk.isPopulated || chunk.voxels == null ||
                address.LocalIndex < 0 || address.LocalIndex >= chunk.voxels.Length)
                throw new InvalidOperationException("Door persistence chunk could not be loaded at " + address + ".");
            return chunk;
        }

        private static void AssertDoorRotation(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            VoxelAddress address)
        {
            VoxelChunk chunk = GetDoorChunk(root, address);
            // The rotation is read from the Voxel Play voxel, not from the backend value, because
            // it was written there directly.
            int restoredRotation = chunk.voxels[address.LocalIndex].GetTextureRotation();
            if (restoredRotation != report.doorRotation)
                throw new InvalidOperationException("Door quarter-turn orientation changed across cold restart.");
        }

        private static void SetDoorAddress(ProbeReport report, VoxelAddress address)
        {
            // The address is split into plain fields so the report can carry it to later phases.
            // `GetDoorAddress` rebuilds it from the same fields.
            report.doorChunkX = address.Chunk.X;
            report.doorChunkY = address.Chunk.Y;
            report.doorChunkZ = address.Chunk.Z;
            report.doorLocalIndex = address.LocalIndex;
        }

        private static VoxelAddress GetDoorAddress(ProbeReport report)
        {
            return new VoxelAddress(
                new ChunkCoord(report.doorChunkX, report.doorChunkY, report.doorChunkZ),
                report.doorLocalIndex);
        }

        private static T GetPrivateField<T>(object target, string fieldName) where T : class
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            // The lookup uses the target's runtime type and only instance non-public fields
            // declared on that type. `as T` returns null when the type does not match, so callers
            // must check for null.
            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(target.GetType().FullName, fieldName);
            return field.GetValue(target) as T;
        }

        private static IEnumerator WaitForIsekaiGenerationSaveReady(
            IxdeZaOfflineCompositionRoot root,
            float deadline)
        {
            IsekaiLandmarkGenerator landmark = GetIsekaiLandmark(root);
            // Polls once per frame until generation stops or the real-time deadline in seconds
            // passes.
            while (landmark.IsGenerationInProgress && Time.realtimeSinceStartup < deadline)
                yield return null;
            // A fault is reported before a timeout, so a faulted run is not mistaken for a slow
            // one.
            if (landmark.HasGenerationFault)
                throw new InvalidOperationException("Isekai landmark generation faulted before projectile persistence could save.");
            if (landmark.IsGenerationInProgress)
                throw new InvalidOperationException("Isekai landmark generation did not finish before the projectile persistence deadline.");
        }

        private static IEnumerator EnsureIsekaiGeneratedStructureReady(
            IxdeZaOfflineCompositionRoot root,
            float deadline)
        {
            IsekaiLandmarkGenerator landmark = GetIsekaiLandmark(root);
            // If gathering node positions are missing, the area around the Moonfall centre is
            // explored and worked with an unbounded budget in the same call.
            if (!landmark.HasGatheringNodePositions)
            {
                Vector3 center = landmark.MoonfallCenterPosition;
                landmark.ExploreArea(new Vector3d(center.x, center.y, center.z), false, long.MaxValue);
                landmark.DoWork(long.MaxValue);
            }
            if (!landmark.HasGatheringNodePositions)
                throw new InvalidOperationException("Isekai landmark generation did not complete before the generated-structure edit probe.");

            // Deferred voxel writes are waited on per frame, because the generated structure may
            // still be writing after generation reports it is done.
            while (GetPendingDeferredVoxelWriteCount(root.Environment) > 0 && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (GetPendingDeferredVoxelWriteCount(root.Environment) > 0)
                throw new InvalidOperationException("Isekai generated-structure deferred writes did not drain before the probe deadline.");
        }

        private static IEnumerator PrepareIsekaiGeneratedStructureEdit(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report)
        {
            // The target address is resolved and its voxel must already hold the landmark's shrine
            // stone type before any edit.
            VoxelAddress address = ResolveIsekaiGeneratedStructureEditAddress(root);
            VoxelChunk chunk = GetOrLoadChunk(root.Environment, address);
            VoxelDefinition expectedShrine = GetIsekaiLandmark(root).shrineStone;
            if (expectedShrine == null || chunk == null ||
                !chunk.voxels[address.LocalIndex].hasContent ||
                chunk.voxels[address.LocalIndex].typeIndex != expectedShrine.index)
                throw new InvalidOperationException("The deterministic Moonfall guild foundation target was not generated as Shrine Stone.");

            SetGeneratedStructureAddress(report, address);
            report.generatedStructureVoxelContentKey = BuiltInWorldPackIds.ShrineStoneVoxel.Value;
            // The revision before the edit is taken so the break can be shown to advance it.
            uint revisionBefore = root.GetChunkRevision(address);
            // The coroutine waits for the break-and-pickup coroutine, then checks that the voxel
            // in the same chunk reference is now empty.
            yield return BreakAndPickup(root, address);
            if (chunk.voxels[address.LocalIndex].hasContent)
                throw new InvalidOperationException("The generated Moonfall guild edit did not clear its Shrine Stone voxel.");

            // The revision must strictly increase. The recorded value is what later checks compare
            // against.
            report.generatedStructureChunkRevision = root.GetChunkRevision(address);
            if (report.generatedStructureChunkRevision <= revisionBefore)
                throw new InvalidOperationException("The generated Moonfall guild edit did not advance its chunk revision.");
            report.generatedStructureEdited = true;
        }
    }
}
