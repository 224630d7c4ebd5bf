/*
 * Tests the melee, hitscan and timed-projectile item authorities and the bow draw rule against one
 * scripted arena. Arena holds the content pack, inventories and ability actors, and it also
 * answers every world query the authorities ask, so its Visible flag alone decides line of sight
 * and what a trace hits. Each test builds a fresh arena, gives the attacker an item through Hold,
 * and executes requests that carry the current revisions and a sequence number. It then reads the
 * target's health back through the ability authority. Projectile tests move the ability clock with
 * AdvanceTo before each Advance of the projectile.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using Xunit;

namespace IxdeZa.Tests.Simulation;

public class CombatTests
{
    /// <summary>
    /// The two actors every test uses; only the attacker gets an inventory.
    /// </summary>
    static readonly EntityId Attacker = new(1), Target = new(2);

    /// <summary>
    /// The world queries give fixed answers: every target is legal, aim and launch origins are the
    /// body position, sweeps never hit and blasts always reach the target.
    /// </summary>
    sealed class Arena : IMeleeWorldQuery, IHitscanWorldQuery, ITimedProjectileLaunchQuery, ITimedProjectileWorldQuery
    {
        /// <summary>
        /// Health is declared with 0, 100 and 100; the tests expect the target at 100 before any
        /// hit, since 30 damage leaves 70.
        /// </summary>
        public readonly ActiveWorldPackSet Pack = TestPack.Enable(new WorldPackDefinition(TestPack.Manifest(),
            new[]
            {
                TestPack.Declare("stat/health", ContentKind.Stat), TestPack.Declare("item/sword", ContentKind.Item),
                TestPack.Declare("item/gun", ContentKind.Item), TestPack.Declare("item/ammo", ContentKind.Item),
                TestPack.Declare("item/bomb", ContentKind.Item),
            },
            stats: new[] { new WorldStatDefinition(TestPack.Key("stat/health"), 0, 100, 100) }));
        public readonly AbilityAuthority Abilities;
        public readonly InventoryStore Inventories = new();
        public bool Visible = true;
        public ContentHandle Health => Pack.Handle("stat/health");

        public Arena()
        {
            Abilities = new AbilityAuthority(Pack);
            Abilities.RegisterActor(Attacker, new AbilityVector(0, 0, 0));
            // The target stands 2 units along x, the same distance the trace reports for its
            // entity hit.
            Abilities.RegisterActor(Target, new AbilityVector(2, 0, 0));
            Inventories.Create(Attacker, 9, 9);
        }

        /// <summary>
        /// Each TryAdd needs the inventory's current revision, so the second add uses the snapshot
        /// the first returned. The returned snapshot supplies the revision and hotbar slot that
        /// requests must carry.
        /// </summary>
        public InventorySnapshot Hold(string item, ushort quantity = 1, string? extra = null)
        {
            Inventories.TryGetSnapshot(Attacker, out var inventory);
            Assert.True(Inventories.TryAdd(Attacker, inventory.Revision, new ItemStack(Pack.Handle(item), quantity), 99, out inventory, out _));
            if (extra != null) Assert.True(Inventories.TryAdd(Attacker, inventory.Revision, new ItemStack(Pack.Handle(extra), 5), 99, out inventory, out _));
            return inventory;
        }

        /// <summary>
        /// The lookup's result is ignored; the value is whatever the out parameter holds.
        /// </summary>
        public int TargetHealth() { Abilities.TryGetResourceValue(Target, Health, out int value); return value; }
        /// <summary>
        /// Requests carry the target's ability revision, and a hit changes it, so each request
        /// reads it fresh.
        /// </summary>
        public uint TargetRevision() { Abilities.TryGetActor(Target, out var target); return target.AbilityState.Revision; }

        public bool IsLegalTarget(EntityId actor, EntityId target) => true;
        public bool HasLineOfSight(EntityId actor, AbilityVector origin, EntityId target, AbilityVector position) => Visible;
        public bool TryGetAimOrigin(EntityId actor, AbilityVector bodyPosition, out AbilityVector origin) { origin = bodyPosition; return true; }
        /// <summary>
        /// With Visible false the trace reports a miss at the full range.
        /// </summary>
        public bool TryTrace(EntityId actor, AbilityVector origin, AbilityVector direction, double range, out HitscanHit hit)
        { hit = Visible ? new HitscanHit(HitscanHitKind.Entity, 2, Target) : new HitscanHit(HitscanHitKind.Miss, range); return true; }
        public bool TryGetLaunchOrigin(EntityId actor, AbilityVector bodyPosition, double collisionRadius, out AbilityVector origin) { origin = bodyPosition; return true; }
        public bool TrySweep(EntityId owner, AbilityVector start, AbilityVector end, double radius, out TimedProjectileSweep hit) { hit = new TimedProjectileSweep(false, 1); return true; }
        public bool TryGetBlastExposure(EntityId owner, EntityId target, AbilityVector center, AbilityVector targetPosition, out bool exposed) { exposed = true; return true; }
    }

    [Fact]
    public void MeleeSwingDamagesTheTargetAndRefusesAReplayedSequence()
    {
        var arena = new Arena();
        var inventory = arena.Hold("item/sword");
        using var melee = new MeleeItemAuthority(arena.Pack, arena.Inventories, arena.Abilities, arena.Health,
            new[] { new MeleeItemDefinition(arena.Pack.Handle("item/sword"), 30, 3, 10) }, arena);

        // Sequence 1 at tick 0 is accepted and deals the defined 30, so health goes from 100 to 70
        // without being lethal.
        var hit = melee.Execute(Attacker, new MeleeItemRequest(Target, arena.TargetRevision(), inventory.Revision, inventory.SelectedHotbarSlot, 1), 0);
        Assert.Equal(MeleeItemStatus.Accepted, hit.Status);
        Assert.Equal(30, hit.ActualDamage);
        Assert.Equal(70, arena.TargetHealth());
        Assert.False(hit.IsLethal);

        // The same sequence number is refused as a replay even with fresh revisions.
        var replay = melee.Execute(Attacker, new MeleeItemRequest(Target, arena.TargetRevision(), inventory.Revision, inventory.SelectedHotbarSlot, 1), 0);
        Assert.Equal(MeleeItemStatus.ReplayedSequence, replay.Status);
        arena.Abilities.AdvanceTo(5);
        // A new sequence at tick 5 gets Conflict, the state the variable name calls cooling.
        var cooling = melee.Execute(Attacker, new MeleeItemRequest(Target, arena.TargetRevision(), inventory.Revision, inventory.SelectedHotbarSlot, 2), 5);
        Assert.Equal(MeleeItemStatus.Conflict, cooling.Status);
        arena.Visible = false;
        arena.Abilities.AdvanceTo(10);
        // At tick 10, with line of sight gone, the swing is Invalid and health stays at 70.
        var hidden = melee.Execute(Attacker, new MeleeItemRequest(Target, arena.TargetRevision(), inventory.Revision, inventory.SelectedHotbarSlot, 3), 10);
        Assert.Equal(MeleeItemStatus.Invalid, hidden.Status);
        Assert.Equal(70, arena.TargetHealth());
    }

    [Fact]
    public void HitscanConsumesAmmunitionAndDamagesWhatTheTraceHits()
    {
        var arena = new Arena();
        // One gun and 5 ammunition.
        var inventory = arena.Hold("item/gun", 1, "item/ammo");
        var hitscan = new HitscanItemAuthority(arena.Pack, arena.Inventories, arena.Abilities, arena.Health,
            new[] { new HitscanItemDefinition(arena.Pack.Handle("item/gun"), arena.Pack.Handle("item/ammo"), 25, 50, 5) }, arena);

        // One shot deals 25, taking health from 100 to 75, and uses one round, leaving 4.
        var shot = hitscan.Execute(Attacker, new HitscanItemRequest(new AbilityVector(1, 0, 0), inventory.Revision, inventory.SelectedHotbarSlot, 1), 0);
        Assert.Equal(HitscanItemStatus.Accepted, shot.Status);
        Assert.Equal(HitscanHitKind.Entity, shot.Hit.Kind);
        Assert.Equal(75, arena.TargetHealth());
        Assert.Equal(4, Count(shot.Inventory!, arena.Pack.Handle("item/ammo")));
    }

    [Fact]
    public void TimedProjectileFliesUntilItsFuseAndBlastsTheTarget()
    {
        var arena = new Arena();
        // Three bombs; the throw leaves 2.
        var inventory = arena.Hold("item/bomb", 3);
        var bombs = new TimedProjectileItemAuthority(arena.Pack, arena.Inventories, arena.Abilities, arena.Health,
            new[] { new TimedProjectileItemDefinition(arena.Pack.Handle("item/bomb"), 40, 5, 10, 9.8, 0.2, 10, 3) }, arena);

        var thrown = bombs.Execute(Attacker, new TimedProjectileItemRequest(new AbilityVector(1, 0, 0), inventory.Revision, inventory.SelectedHotbarSlot, 1), 0);
        Assert.Equal(TimedProjectileItemStatus.Accepted, thrown.Status);
        Assert.Equal(2, Count(thrown.Inventory!, arena.Pack.Handle("item/bomb")));
        var id = thrown.Projectile!.InstanceId;

        // The projectile advances on the ability authority's clock, as the program steps both.
        arena.Abilities.AdvanceTo(1);
        var flying = bombs.Advance(id, 1, arena);
        Assert.Equal(TimedProjectileItemStatus.Accepted, flying.Status);
        Assert.Null(flying.Detonation);
        TimedProjectileAdvanceDecision step = flying;
        // Stops at the first detonation or after tick 3, whichever comes first.
        for (ulong tick = 2; tick <= 3 && step.Detonation is null; tick++) { arena.Abilities.AdvanceTo(tick); step = bombs.Advance(id, tick, arena); }
        Assert.True(step.Detonation is not null, step.Status + " " + step.Message);
        Assert.True(arena.TargetHealth() < 100);
    }

    [Fact]
    public void TimedProjectileDetonationThroughOwnedIOReportsTheBlastDamage()
    {
        // The account's bootstrap is the sum of the control quotes of the account and the pool;
        // 65536 more bytes are added on top.
        long bootstrap = CoreMemoryAccount.QuoteControl(8) + ProjectileCapturePool.QuoteControl(8);
        var account = CoreMemoryAccount.Create(bootstrap + 65536, 8, bootstrap);
        Assert.Equal(CoreMemoryStatus.Success, ProjectileCapturePool.TryCreate(account, out var pool));
        Assert.Equal(CoreMemoryStatus.Success, TimedProjectileOwnedIO.TryCreate(account, 1, 1, 4, 4, 4, out var io));
        var arena = new Arena();
        var inventory = arena.Hold("item/bomb", 3);
        var bombs = new TimedProjectileItemAuthority(arena.Pack, arena.Inventories, arena.Abilities, arena.Health,
            new[] { new TimedProjectileItemDefinition(arena.Pack.Handle("item/bomb"), 40, 5, 10, 9.8, 0.2, 10, 3) }, arena);
        var id = bombs.Execute(Attacker, new TimedProjectileItemRequest(new AbilityVector(1, 0, 0), inventory.Revision, inventory.SelectedHotbarSlot, 1), 0).Projectile!.InstanceId;

        TimedProjectileAdvanceDecision? step = null;
        for (ulong tick = 1; tick <= 3 && step?.Detonation is null; tick++)
        {
            arena.Abilities.AdvanceTo(tick);
            // A new capture is taken on every tick, after the clock moves. The using block
            // disposes it once the advance has read it.
            Assert.Equal(CoreMemoryStatus.Success, bombs.TryCaptureProjectiles(pool, out var capture));
            using (capture) step = io.AdvanceWithCaptureThroughOwnedIO(bombs, id, tick, arena, in capture);
        }
        Assert.True(step!.Detonation is not null, step.Status + " " + step.Message);
        Assert.True(arena.TargetHealth() < 100);
        // The detonation reports damage to the target equal to the health it lost, 100 minus what
        // remains.
        Assert.Contains(step.Detonation!.Damage, hit => hit.Target.AbilityState.Actor == Target && hit.ActualDamage == 100 - arena.TargetHealth());
    }

    [Fact]
    public void BowDrawRisesWithHoldTimeAndLoosesOnlyPastTheLeastDraw()
    {
        // A 0.05 second hold is below the least draw, so the arrow cannot be loosed.
        Assert.False(BowDrawRule.CanLoose(BowDrawRule.Draw(0.05f)));
        float half = BowDrawRule.Draw(0.45f);
        // A 0.45 second hold gives a draw of 0.75, which can be loosed.
        Assert.Equal(0.75f, half, 3);
        Assert.True(BowDrawRule.CanLoose(half));
        Assert.True(BowDrawRule.IsFull(BowDrawRule.Draw(BowDrawRule.FullDrawSeconds)));
        // At draw 0.5 a base of 40 gives 18, or 35 as a critical, and the launch speed is 28.
        Assert.Equal(18, BowDrawRule.Damage(40, 0.5f));
        Assert.Equal(35, BowDrawRule.Damage(40, 0.5f, critical: true));
        Assert.Equal(28f, BowDrawRule.LaunchSpeed(0.5f), 3);
    }

    /// <summary>
    /// Sums the quantities over all slots holding the item, so split stacks are counted together.
    /// </summary>
    static int Count(InventorySnapshot inventory, ContentHandle item)
    {
        int total = 0;
        for (int i = 0; i < inventory.SlotCount; i++)
            if (inventory.GetSlot(i).Item == item) total += inventory.GetSlot(i).Quantity;
        return total;
    }
}
