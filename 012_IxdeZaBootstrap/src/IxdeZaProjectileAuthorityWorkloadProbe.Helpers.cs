using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaProjectileAuthorityWorkloadProbe
    {
        private const uint TicksPerSecond = 20;
        private const int Warmup = 3, Samples = 16;
        private static readonly (int owners, int targets)[] Cases = { (1, 1), (4, 4), (16, 16) };

        /// <summary>
        /// Runs the active pack's first timed projectile item through fresh Core actors and
        /// inventories for each case, against the prepared natural world at the centre (the
        /// controller's, or the recorded one given as "x,y,z"). Each sample launches one
        /// projectile per owner, advances the logical clock tick by tick until every fuse has
        /// blown, and times the launch, the motion ticks and the blast tick apart. Fixture setup
        /// is not timed. The finished report is handed to complete.
        /// </summary>
        private static IEnumerator<object> Measure(IxdeZaOfflineCompositionRoot root, Action<Report> complete, string recordedCenter)
        {
            var environment = root.Environment;
            var report = new Report
            {
                editor = Application.isEditor, unity = Application.unityVersion, processor = SystemInfo.processorType,
                pack = root.ActivePackId.ToString(), seed = environment.world.seed, ticksPerSecond = TicksPerSecond,
                controllerPosition = root.Controller.transform.position,
            };
            complete(report);
            var pack = typeof(IxdeZaOfflineCompositionRoot).GetField("_activePack", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(root) as ActiveWorldPackSet;
            Require(pack?.CombatProfile != null, "Active pack with a combat profile required.");
            report.packHash = pack.PackSetHash.ToString();
            TimedProjectileItemDefinition definition = default;
            bool declared = false;
            foreach (var row in BuiltInNativeItemDefinitions.RangedItems)
            {
                if (row.Kind != BuiltInNativeItemDefinitions.RangedKind.TimedProjectile || !root.Content.TryResolve(row.ItemKey, out ContentHandle handle)) continue;
                // Seconds become ticks as the runtime converts them: rounded up, never below 1.
                report.cooldownTicks = (uint)Math.Max(1d, Math.Ceiling(row.CooldownSeconds * TicksPerSecond));
                report.fuseTicks = (uint)Math.Max(1d, Math.Ceiling(row.FuseSeconds * TicksPerSecond));
                definition = new TimedProjectileItemDefinition(handle, row.Damage, row.Radius, row.LaunchSpeed, row.Gravity, row.CollisionRadius, report.cooldownTicks, report.fuseTicks);
                declared = true;
                report.item = row.ItemKey.Value; report.damage = row.Damage; report.blastRadius = row.Radius;
                report.launchSpeed = row.LaunchSpeed; report.gravity = row.Gravity; report.collisionRadius = row.CollisionRadius;
                break;
            }
            Require(declared, "The active pack declares no timed projectile item.");

            report.position = string.IsNullOrEmpty(recordedCenter) ? report.controllerPosition : IxdeZaProjectileWorkloadProbe.ParseCenter(recordedCenter);
            report.replayedCenter = !string.IsNullOrEmpty(recordedCenter);
            // The natural chunks a fuse's flight and blast can reach are generated up front, so
            // the measured ticks never wait on the world.
            double reach = Math.Min(32d, report.launchSpeed * report.fuseTicks / TicksPerSecond + report.blastRadius + 1d);
            long preparation = Stopwatch.GetTimestamp();
            for (double y = report.position.y - reach; y <= report.position.y + reach + 16d; y += 16d)
            for (double z = report.position.z - reach; z <= report.position.z + reach + 16d; z += 16d)
            for (double x = report.position.x - reach; x <= report.position.x + reach + 16d; x += 16d)
            {
                var point = new VoxelPlay.Vector3d(x, y, z);
                environment.ChunkCheckArea(point, Vector3.zero, false);
                if (environment.GetChunk(point, true) != null) report.preparedChunks++;
            }
            report.preparationMs = Milliseconds(preparation);
            yield return null;

            report.byteCounterSupported = IxdeZaProjectileWorkloadProbe.ByteCounterWorks();
            var health = pack.CombatProfile.Health;
            var cases = new List<Case>();
            using (var world = new IxdeZaTimedProjectileWorldQuery(environment, actor => null, (owner, target) => true))
            {
                // Without a recorded centre, the controller's is raised a metre at a time, within
                // the prepared reach, until the launch check clears every owner of the widest ring
                // (whose points hold the smaller rings'): 3 m from the player an owner can stand in
                // bamboo, a tree or a wall.
                int widest = Cases[Cases.Length - 1].owners;
                for (int lift = 0; !report.replayedCenter && lift < reach; lift++, report.position += Vector3.up)
                {
                    var at = new AbilityVector(report.position.x, report.position.y, report.position.z);
                    bool clear = true;
                    for (int index = 0; index < widest; index++) clear &= world.TryGetLaunchOrigin(new EntityId(1UL), Ring(at, index, widest, 3d), definition.CollisionRadius, out _);
                    if (clear) break;
                }
                var center = new AbilityVector(report.position.x, report.position.y, report.position.z);
                foreach (var (ownerCount, targetCount) in Cases)
                {
                    var result = new Case { owners = ownerCount, targets = targetCount, warmup = Warmup };
                    var launch = new List<double>(); var motion = new List<double>(); var blast = new List<double>();
                    var blastQueries = new List<double>(); var blastCapture = new List<double>(); var blastOther = new List<double>();
                    long launchBytes = 0, motionBytes = 0, blastBytes = 0;
                    for (int sample = 0; sample < Warmup + Samples; sample++)
                    {
                        bool measured = sample >= Warmup;
                        // A fresh fixture per sample: owners in a ring around the centre, targets
                        // in an inner ring, each owner holding one projectile.
                        var actors = new AbilityAuthority(pack);
                        var inventories = new InventoryStore();
                        var owners = new EntityId[ownerCount]; var targets = new EntityId[targetCount];
                        for (int index = 0; index < ownerCount; index++)
                        {
                            owners[index] = new EntityId((ulong)index + 1UL);
                            actors.RegisterActor(owners[index], Ring(center, index, ownerCount, 3d));
                            inventories.Create(owners[index], 9, 9);
                            inventories.TryGetSnapshot(owners[index], out var empty);
                            Require(inventories.TryAdd(owners[index], empty.Revision, new ItemStack(definition.Item, 1), 99, out _, out _), "Projectile item could not be supplied.");
                        }
                        for (int index = 0; index < targetCount; index++)
                        {
                            targets[index] = new EntityId((ulong)(ownerCount + index) + 1UL);
                            actors.RegisterActor(targets[index], Ring(center, index, targetCount, 1.5d));
                        }
                        var authority = new TimedProjectileItemAuthority(pack, inventories, actors, health, new[] { definition }, world, 1024, TicksPerSecond, 256);
                        // A blast reaches owners as well as targets, so the health of both is counted.
                        long healthBefore = TotalHealth(actors, owners, health) + TotalHealth(actors, targets, health);
                        var query = new CountingQuery(world);
                        ulong tick = 0;

                        long bytes = GC.GetAllocatedBytesForCurrentThread();
                        long begin = Stopwatch.GetTimestamp();
                        Require(world.TryBeginBatch(out var launchBatch), "Launch batch could not be captured.");
                        var live = new List<TimedProjectileSnapshot>();
                        using (launchBatch)
                            for (int index = 0; index < ownerCount; index++)
                            {
                                inventories.TryGetSnapshot(owners[index], out var held);
                                // Thrown level and outwards from the centre, so the projectile
                                // flies and falls onto the ground beyond its owner.
                                var at = Ring(center, index, ownerCount, 3d);
                                var direction = new AbilityVector(at.X - center.X, 0d, at.Z - center.Z);
                                var decision = authority.Execute(owners[index], new TimedProjectileItemRequest(direction, held.Revision, held.SelectedHotbarSlot, 1UL), tick);
                                Require(decision.Status == TimedProjectileItemStatus.Accepted && decision.Projectile != null, "Launch refused: " + decision.Message);
                                live.Add(decision.Projectile);
                            }
                        if (measured) { launch.Add(Milliseconds(begin)); launchBytes += GC.GetAllocatedBytesForCurrentThread() - bytes; }

                        int damageRecords = 0, stopped = 0;
                        while (live.Count > 0)
                        {
                            tick++;
                            // Every fuse blows at its tick, so the flight is bounded.
                            Require(tick <= report.fuseTicks + 1UL, "A projectile outlived its fuse.");
                            actors.AdvanceTo(tick);
                            bool blastTick = false;
                            foreach (var projectile in live) blastTick |= projectile.DetonatesAt <= tick;
                            int sweeps = query.sweeps, exposures = query.exposures; long exposureTicks = query.exposureTicks;
                            bytes = GC.GetAllocatedBytesForCurrentThread();
                            begin = Stopwatch.GetTimestamp();
                            Require(world.TryBeginBatch(out var batch), "Advance batch could not be captured.");
                            double capture = Milliseconds(begin);
                            for (int index = live.Count - 1; index >= 0; index--)
                            {
                                var decision = authority.Advance(live[index].InstanceId, tick, query);
                                Require(decision.Status == TimedProjectileItemStatus.Accepted, "Advance refused: " + decision.Message);
                                if (decision.Detonation != null)
                                {
                                    damageRecords += decision.Detonation.Damage.Count;
                                    live.RemoveAt(index);
                                }
                                else
                                {
                                    if (decision.Projectile.IsStopped && !live[index].IsStopped) stopped++;
                                    live[index] = decision.Projectile;
                                }
                            }
                            long disposeBegin = Stopwatch.GetTimestamp();
                            batch.Dispose();
                            capture += Milliseconds(disposeBegin);
                            double total = Milliseconds(begin);
                            long used = GC.GetAllocatedBytesForCurrentThread() - bytes;
                            result.sweeps += measured ? query.sweeps - sweeps : 0;
                            result.exposures += measured ? query.exposures - exposures : 0;
                            if (!measured) continue;
                            if (!blastTick) { motion.Add(total); motionBytes += used; continue; }
                            double queries = (query.exposureTicks - exposureTicks) * 1000d / Stopwatch.Frequency;
                            blast.Add(total); blastBytes += used;
                            blastQueries.Add(queries); blastCapture.Add(capture); blastOther.Add(Math.Max(0d, total - queries - capture));
                        }
                        if (measured)
                        {
                            result.damageRecords += damageRecords;
                            result.stoppedBeforeFuse += stopped;
                            result.actualDamage += (int)(healthBefore - TotalHealth(actors, owners, health) - TotalHealth(actors, targets, health));
                        }
                        yield return null;
                    }
                    result.samples = Samples;
                    bool supported = report.byteCounterSupported;
                    // A one-tick fuse leaves no motion ticks, which gives an empty metric.
                    Metric Summary(List<double> values, long bytes, bool counted) => values.Count == 0 ? new Metric { bytesPerSample = -1d } : Statistics(values, bytes, counted);
                    result.launch = Summary(launch, launchBytes, supported);
                    result.motion = Summary(motion, motionBytes, supported);
                    result.blast = Summary(blast, blastBytes, supported);
                    // The split of the blast tick is timed, not counted in bytes.
                    result.blastQueries = Summary(blastQueries, 0, false);
                    result.blastCapture = Summary(blastCapture, 0, false);
                    result.blastOther = Summary(blastOther, 0, false);
                    cases.Add(result);
                }
            }
            report.cases = cases.ToArray();
            report.success = true;
        }

        /// <summary>Point index of count on a level ring of the given radius around the centre.</summary>
        private static AbilityVector Ring(AbilityVector center, int index, int count, double radius)
        {
            double angle = 2d * Math.PI * index / count;
            return new AbilityVector(center.X + Math.Cos(angle) * radius, center.Y, center.Z + Math.Sin(angle) * radius);
        }
    }
}
