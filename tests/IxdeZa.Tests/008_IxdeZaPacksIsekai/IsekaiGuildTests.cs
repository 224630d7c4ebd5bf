/*
 * Covers the adventurer guild at two levels. IsekaiAdventurerGuild works as pure functions on a
 * member value: Take, NoteKill, Report, Promote and HandOver each return the next member, or the
 * same member when the step is not allowed. The guild service on IsekaiWorld returns a status for
 * each action and checks the inventory and progression revisions the caller passes in. Each world
 * test builds a fresh IsekaiWorld, so no state is shared between tests. CompleteGuildCommission is
 * the setup step that unlocks the technique-gated actions.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai;
using IxdeZa.Packs.Isekai.Runtime;
using Xunit;
using Guild = IxdeZa.Packs.Isekai.Runtime.IsekaiAdventurerGuild;

namespace IxdeZa.Tests.PacksIsekai;

public class IsekaiGuildTests
{
    [Fact]
    public void AMemberTakesReportsAndIsPromoted()
    {
        // Active holds the index of the taken quest, here quest 0.
        var member = Guild.Take(Guild.NewMember, 0);
        Assert.Equal(0, member.Active);
        // Three MeadowSlime kills with the flag set to true are enough for ReadyToReport on quest
        // 0.
        for (var i = 0; i < 3; i++) member = Guild.NoteKill(member, Guild.MeadowSlime, true);
        Assert.True(Guild.ReadyToReport(member, 0));

        member = Guild.Report(member, out var first);
        // The first report pays 30 coins and 10 points and is marked FirstClear; each of the three
        // repeats below pays 20 coins, so the bonus is paid once.
        Assert.Equal(new[] { 30, 10 }, new[] { first.Coins, first.Points });
        Assert.True(first.FirstClear);
        for (var run = 0; run < 3; run++)
        {
            member = Guild.Take(member, 0);
            for (var i = 0; i < 3; i++) member = Guild.NoteKill(member, Guild.MeadowSlime, true);
            member = Guild.Report(member, out var again);
            Assert.Equal(20, again.Coins);
        }

        // After four reports the rank is still F, so Report never promotes; only Promote does, and
        // a second Promote with no further reports leaves the rank at E.
        Assert.Equal(Guild.Rank.F, member.Rank);
        member = Guild.Promote(member);
        Assert.Equal(Guild.Rank.E, member.Rank);
        Assert.Equal(Guild.Rank.E, Guild.Promote(member).Rank);
    }

    [Fact]
    public void TheBoardRefusesWhatTheMemberMayNotTakeOrReport()
    {
        // IndexOf returns -1 when the id is missing; the goblin quest is refused to a new member,
        // and the member comes back unchanged.
        var goblins = IndexOf("goblin_scouts");
        Assert.Equal(Guild.NewMember, Guild.Take(Guild.NewMember, goblins));
        var busy = Guild.Take(Guild.NewMember, 0);
        // A member with an active quest can't take another one, and a kill of a creature that
        // isn't part of the active quest changes nothing.
        Assert.Equal(busy, Guild.Take(busy, 1));
        Assert.Equal(busy, Guild.NoteKill(busy, Guild.GoblinScout, true));
        Assert.False(Guild.ReadyToReport(busy, 99));
        // Reporting with no active quest returns the member unchanged and an empty reward through
        // the out value.
        var unchanged = Guild.Report(Guild.NewMember, out var nothing);
        Assert.Equal(Guild.NewMember, unchanged);
        Assert.Equal(0, nothing.Coins);

        // A delivery quest is not ready after it is taken; it becomes ready only after HandOver,
        // and IsRecipient recognises the receiving figure by its name.
        var delivery = Guild.Take(Guild.NewMember, IndexOf("rice_delivery"));
        Assert.False(Guild.ReadyToReport(delivery, 3));
        Assert.True(Guild.IsRecipient(delivery, "Đầu bếp ngự thiện"));
        Assert.True(Guild.ReadyToReport(Guild.HandOver(delivery), 0));
    }

    [Fact]
    public void TheGuildCommissionIsCraftedTurnedInAndTeachesTheWard()
    {
        var world = new IsekaiWorld();
        // CompleteGuildCommission runs the whole path from crafting to turn-in. Afterwards the
        // ward technique is learned and the crafted ward item has been consumed, so its count is
        // zero.
        var result = world.CompleteGuildCommission();

        Assert.Equal(IsekaiGuildActionStatus.Accepted, result.Status);
        Assert.Contains(world.Pack.Content.Resolve(BuiltInWorldPackIds.ArcaneWardTechnique), world.Progression.Techniques);
        Assert.Equal(0, Count(world, BuiltInWorldPackIds.GuildWardItem));
    }

    [Fact]
    public void GuildActionsAreRefusedWithTheirReason()
    {
        var world = new IsekaiWorld();
        // An empty inventory with the current revision gives InsufficientItems, while a stale
        // revision gives RevisionMismatch even though items are also missing. This shows the
        // revision is checked before the items.
        Assert.Equal(IsekaiGuildActionStatus.InsufficientItems, world.Guild.CraftGuildWard(world.Actor, world.Inventory.Revision).Status);
        Assert.Equal(IsekaiGuildActionStatus.RevisionMismatch, world.Guild.CraftGuildWard(world.Actor, world.Inventory.Revision + 1).Status);
        world.Handoff.EnsureActor(world.Actor);
        // EnsureActor runs first on the handoff state, and with that in place the turn-in is
        // refused as QuestNotReady.
        Assert.Equal(IsekaiGuildActionStatus.QuestNotReady,
            world.Guild.TurnInGuildCommission(world.Actor, world.Inventory.Revision, world.Progression.Revision).Status);
        // Meditation and bonding both need the ward technique, which only the commission teaches,
        // so both report TechniqueLocked on a fresh world.
        Assert.Equal(IsekaiGuildActionStatus.TechniqueLocked, world.Guild.Meditate(world.Actor, world.Progression.Revision).Status);
        Assert.Equal(IsekaiGuildActionStatus.TechniqueLocked,
            world.Guild.FormForestSpriteBond(world.Actor, world.Progression.Revision, world.ForestSprite).Status);
        // An id that matches no actor is refused as OwnerNotFound.
        Assert.Equal(IsekaiGuildActionStatus.OwnerNotFound, world.Guild.Meditate(new EntityId(99UL), 0).Status);
    }

    [Fact]
    public void AForestSpriteBondNeedsThePacifiedSpriteAndFormsOnce()
    {
        var world = new IsekaiWorld();
        world.CompleteGuildCommission();
        var revision = world.Progression.Revision;
        // An unknown entity id gives MonsterNotFound, and an existing creature that isn't the
        // forest sprite gives InvalidBondTarget.
        Assert.Equal(IsekaiGuildActionStatus.MonsterNotFound, world.Guild.FormForestSpriteBond(world.Actor, revision, new EntityId(77UL)).Status);
        Assert.Equal(IsekaiGuildActionStatus.InvalidBondTarget, world.Guild.FormForestSpriteBond(world.Actor, revision, world.RoadMimic).Status);

        var bond = world.Guild.FormForestSpriteBond(world.Actor, revision, world.ForestSprite);
        Assert.Equal(IsekaiGuildActionStatus.Accepted, bond.Status);
        Assert.Single(bond.Progression.Bonds);
        // The retry uses the fresh revision returned by the first bond, so the refusal comes from
        // the bond that already exists and not from a stale revision.
        Assert.Equal(IsekaiGuildActionStatus.BondAlreadyFormed,
            world.Guild.FormForestSpriteBond(world.Actor, bond.Progression.Revision, world.ForestSprite).Status);
    }

    [Fact]
    public void MeditationRestoresManaUntilItIsFull()
    {
        var world = new IsekaiWorld();
        world.CompleteGuildCommission();
        // The test relies on the commission leaving mana below its maximum, because a successful
        // meditation must end above this value.
        var spent = world.Creatures.GetActorStat(world.Actor, BuiltInWorldPackIds.Mana);
        var meditated = world.Guild.Meditate(world.Actor, world.Progression.Revision);
        Assert.Equal(IsekaiGuildActionStatus.Accepted, meditated.Status);
        Assert.True(meditated.ResourceResult.CurrentValue > spent);

        var full = world.Pack.GetStat(BuiltInWorldPackIds.Mana).Maximum;
        // With mana set to the stat's Maximum, meditation is refused as ManaAlreadyFull.
        world.Creatures.SetActorStat(world.Actor, BuiltInWorldPackIds.Mana, full);
        Assert.Equal(IsekaiGuildActionStatus.ManaAlreadyFull, world.Guild.Meditate(world.Actor, world.Progression.Revision).Status);
    }

    /// <summary>
    /// This is a linear search over Guild.Quests by Id; it returns -1 when no quest matches.
    /// </summary>
    static int IndexOf(string id)
    {
        for (var i = 0; i < Guild.Quests.Count; i++) if (Guild.Quests[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Adds up the quantity of every non-empty slot whose item equals the resolved handle, so
    /// stacks split across several slots count as one total.
    /// </summary>
    static int Count(IsekaiWorld world, ContentKey item)
    {
        var handle = world.Pack.Content.Resolve(item);
        var count = 0;
        for (var i = 0; i < world.Inventory.SlotCount; i++)
        {
            var stack = world.Inventory.GetSlot(i);
            if (!stack.IsEmpty && stack.Item == handle) count += stack.Quantity;
        }
        return count;
    }
}
